/*
 * Tests DataStore's load and save against a data.json in a new temporary folder for each test,
 * which Dispose deletes with its contents. They cover the starter data when no file exists, a
 * round trip with and without sync state, the repairs Load makes to bad entries, and the fallback
 * when the JSON can't be parsed.
 */
using TextExpander.Core;
using TextExpander.Core.Sync;

namespace TextExpander.Core.Tests;

public sealed class DataStoreTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("te-store-").FullName;

    private string FilePath => Path.Combine(_folder, "data.json");

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void MissingFileGivesTheFourStarterSnippets()
    {
        var data = new DataStore(FilePath).Load();

        Assert.Equal(["br", "ty", "gm", "wip"], data.Snippets.Select(s => s.Shortcut));
        Assert.Equal(';', data.Trigger);
        // Loading the starter snippets writes nothing to disk.
        Assert.False(File.Exists(FilePath));
    }

    [Fact]
    public void SaveThenLoadRoundTripsAndLeavesANullSyncOut()
    {
        // The "sub" folder doesn't exist yet, so Save must create it before the read below can
        // succeed.
        var store = new DataStore(Path.Combine(_folder, "sub", "data.json"));
        var data = ExpanderData.CreateDefault();
        data.TriggerChar = "#";
        data.SnippetDeletions["gone"] = 42;
        store.Save(data);

        var text = File.ReadAllText(store.FilePath);
        // A null Sync is left out of the JSON, not written as null, and property names are camel
        // case.
        Assert.DoesNotContain("\"sync\"", text);
        Assert.Contains("\"expandedText\"", text);

        var loaded = store.Load();
        Assert.Equal('#', loaded.Trigger);
        Assert.Equal(data.Snippets.Select(s => (s.Id, s.Shortcut, s.ExpandedText)), loaded.Snippets.Select(s => (s.Id, s.Shortcut, s.ExpandedText)));
        Assert.Equal(42, loaded.SnippetDeletions["gone"]);
        Assert.Null(loaded.Sync);

        // A second save with sync state set checks that its user, revision and Known map survive a
        // round trip.
        loaded.Sync = new SyncState { UserId = "u1", Revision = 7, Known = { ["a"] = "F1" } };
        store.Save(loaded);
        var synced = store.Load().Sync!;
        Assert.Equal(("u1", 7L, "F1"), (synced.UserId, synced.Revision, synced.Known["a"]));
    }

    [Fact]
    public void LoadRepairsWhatItReads()
    {
        // Each entry is damaged in its own way: a two-character trigger, a blank app name, a
        // snippet with no id or text, a shortcut with a space, an empty shortcut, a null snippet
        // and a null Known.
        File.WriteAllText(FilePath, """
            {
              "triggerChar": "ab",
              "excludedApps": ["notepad.exe", " "],
              "snippets": [
                { "shortcut": "ok" },
                { "id": "keep", "shortcut": "two", "expandedText": "x" },
                { "shortcut": "has space", "expandedText": "x" },
                { "shortcut": "", "expandedText": "x" },
                null
              ],
              "sync": { "userId": "u", "revision": 3, "known": null }
            }
            """);

        var data = new DataStore(FilePath).Load();

        // The entry with a space, the one with an empty shortcut and the null entry are dropped;
        // the first snippet gets a fresh Guid id and empty text, and the given id "keep" is kept.
        Assert.Equal(["ok", "two"], data.Snippets.Select(s => s.Shortcut));
        Assert.True(Guid.TryParse(data.Snippets[0].Id, out _));
        Assert.Equal("", data.Snippets[0].ExpandedText);
        Assert.Equal("keep", data.Snippets[1].Id);
        Assert.Equal(";", data.TriggerChar);
        Assert.Equal(["notepad.exe"], data.ExcludedApps);
        Assert.Empty(data.Sync!.Known);
    }

    [Fact]
    public void UnreadableJsonIsKeptBesideTheFileAndDefaultsComeBack()
    {
        File.WriteAllText(FilePath, "{ not json");

        var data = new DataStore(FilePath).Load();

        Assert.Equal(4, data.Snippets.Count);
        // The unreadable text is copied unchanged to the file's path plus ".corrupt", and Load
        // still returns the four starter snippets.
        Assert.Equal("{ not json", File.ReadAllText(FilePath + ".corrupt"));
    }
}
