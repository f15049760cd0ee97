/*
 * Checks SnippetSync.NoteEdits, which compares the before and after lists by Id. It stamps
 * UpdatedAt with now on each new snippet and each snippet whose text or shortcut changed, and
 * records each removed Id in the deletions map at now.
 */
using TextExpander.Core;
using TextExpander.Core.Sync;

namespace TextExpander.Core.Tests;

public sealed class NoteEditsTests
{
    [Fact]
    public void EditsAndNewSnippetsAreStampedAndRemovalsTombstoned()
    {
        Snippet[] before =
        [
            new Snippet { Id = "same", Shortcut = "a", ExpandedText = "A", UpdatedAt = 1 },
            new Snippet { Id = "text", Shortcut = "b", ExpandedText = "B" },
            new Snippet { Id = "key", Shortcut = "c", ExpandedText = "C" },
            new Snippet { Id = "gone", Shortcut = "d", ExpandedText = "D" },
        ];
        var after = before.Take(3).Select(s => s.Clone()).ToList();
        after[1].ExpandedText = "B2";
        after[2].Shortcut = "c2";
        after.Add(new Snippet { Id = "new", Shortcut = "e" });
        var deletions = new Dictionary<string, long>();

        SnippetSync.NoteEdits(before, after, deletions, now: 99);

        // "same" is untouched and keeps its UpdatedAt of 1. The changed text, the changed shortcut
        // and the new snippet all get 99.
        Assert.Equal([1L, 99L, 99L, 99L], after.Select(s => s.UpdatedAt ?? 0));
        Assert.Equal(new Dictionary<string, long> { ["gone"] = 99 }, deletions);
    }
}
