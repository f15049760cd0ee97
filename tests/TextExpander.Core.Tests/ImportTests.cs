/*
 * Checks SnippetImporter.Import, which parses exported JSON (comments and trailing commas are
 * accepted), merges the snippets into the given ExpanderData in place and returns counts plus any
 * imported trigger. Entries are matched to local snippets by shortcut, ignoring case.
 */
using TextExpander.Core;

namespace TextExpander.Core.Tests;

public sealed class ImportTests
{
    [Fact]
    public void ExtensionExportIsMergedWithItsTrigger()
    {
        var data = new ExpanderData
        {
            Snippets =
            [
                new Snippet { Id = "mine", Shortcut = "brb", ExpandedText = "old" },
                new Snippet { Id = "taken", Shortcut = "ty", ExpandedText = "Thanks" },
            ],
        };
        var json = """
            {
              // exported
              "triggerChar": "#",
              "textSnippets": [
                { "id": "x1", "shortcut": "BRB", "expandedText": "be right back" },
                { "id": "x2", "shortcut": "ty", "expandedText": "Thanks" },
                { "id": "taken", "shortcut": "new", "expandedText": "fresh", "createdAt": 5 },
                { "id": "x4", "shortcut": "a#b", "expandedText": "x" },
                { "shortcut": "nothing" },
                "junk",
              ]
            }
            """;

        var result = SnippetImporter.Import(json, data);

        // "BRB" matches "brb", so its text is updated under the local Id "mine". "ty" is
        // identical, so it is unchanged. "new" is added. "a#b" holds the imported trigger, the
        // entry without text is dropped, and so is "junk", making three skipped.
        Assert.Equal(new ImportResult(Added: 1, Updated: 1, Unchanged: 1, Skipped: 3, TriggerChar: "#"), result);
        Assert.Equal("#", data.TriggerChar);
        Assert.Equal(("mine", "be right back"), (data.Snippets[0].Id, data.Snippets[0].ExpandedText));
        var added = data.Snippets[2];
        Assert.Equal(("new", "fresh", 5L), (added.Shortcut, added.ExpandedText, added.CreatedAt));
        // The imported Id "taken" already belongs to a local snippet, so the added copy gets
        // another Id but keeps its createdAt.
        Assert.NotEqual("taken", added.Id);
    }

    [Fact]
    public void ABareArrayOrASnippetsObjectIsRead()
    {
        var data = new ExpanderData();

        var bare = SnippetImporter.Import("""[{ "shortcut": "a", "expandedText": "A" }, { "shortcut": "A", "expandedText": "B" }]""", data);
        var wrapped = SnippetImporter.Import("""{ "triggerChar": "  ", "snippets": [{ "id": "i", "shortcut": "b", "expandedText": "B" }] }""", data);

        // In the bare array the second entry matches the first ignoring case, so it counts as an
        // update. A blank triggerChar is ignored, which leaves a null trigger in the result and
        // ";" in the data.
        Assert.Equal(new ImportResult(1, 1, 0, 0, null!), bare);
        Assert.Equal(new ImportResult(1, 0, 0, 0, null!), wrapped);
        Assert.Equal(["a:B", "b:B"], data.Snippets.Select(s => $"{s.Shortcut}:{s.ExpandedText}"));
        Assert.Equal(";", data.TriggerChar);
    }

    [Theory]
    [InlineData("{ nope")]
    [InlineData("""{ "other": [] }""")]
    [InlineData("42")]
    public void BadJsonOrNoListIsAFormatException(string json)
    {
        // Malformed JSON, an object without a snippet list, and a root that is neither object nor
        // array each end in FormatException.
        Assert.Throws<FormatException>(() => SnippetImporter.Import(json, new ExpanderData()));
    }
}
