/*
 * Reads and writes the expander's settings and snippets as one JSON file at a fixed path. Load
 * returns fresh defaults when the file is missing, parses to null or fails to parse; in the last
 * case it first copies the bad file to a ".corrupt" sibling. Parsed data goes through Normalize,
 * so callers never get null lists or snippets with unusable shortcuts. Save writes a ".tmp"
 * sibling and then moves it over the target.
 */
using System.Text.Json;
using TextExpander.Core.Sync;

namespace TextExpander.Core;

public sealed class DataStore
{
    public DataStore(string filePath)
    {
        FilePath = filePath;
    }

    public string FilePath { get; }

    public bool Exists => File.Exists(FilePath);

    public ExpanderData Load()
    {
        if (!File.Exists(FilePath))
        {
            return ExpanderData.CreateDefault();
        }

        try
        {
            var data = JsonSerializer.Deserialize(File.ReadAllText(FilePath), CoreJsonContext.Default.ExpanderData);
            return Normalize(data ?? ExpanderData.CreateDefault());
        }
        catch (JsonException)
        {
            var backup = FilePath + ".corrupt";
            // Overwrites any earlier ".corrupt" copy, so only the latest unreadable file is kept.
            // The file itself stays in place until the next Save replaces it.
            File.Copy(FilePath, backup, overwrite: true);
            return ExpanderData.CreateDefault();
        }
    }

    public void Save(ExpanderData data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
        var temporary = FilePath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(data, CoreJsonContext.Default.ExpanderData));
        // The target is replaced only after the new content is fully written, so a write that
        // fails leaves the previous file readable.
        File.Move(temporary, FilePath, overwrite: true);
    }

    private static ExpanderData Normalize(ExpanderData data)
    {
        // Null lists are replaced first because the RemoveAll calls and the foreach below would
        // throw on a null.
        data.ExcludedApps ??= [];
        data.Snippets ??= [];
        data.SnippetDeletions ??= [];
        if (data.Sync is { } sync) sync.Known ??= [];
        data.ExcludedApps.RemoveAll(string.IsNullOrWhiteSpace);
        // A snippet whose shortcut could never expand is not loaded.
        data.Snippets.RemoveAll(s => s is null || !SnippetRules.IsUsableShortcut(s.Shortcut));
        foreach (var snippet in data.Snippets)
        {
            if (string.IsNullOrEmpty(snippet.Id))
            {
                snippet.Id = Guid.NewGuid().ToString();
            }

            snippet.ExpandedText ??= "";
        }

        if (!SnippetRules.IsValidTrigger(data.TriggerChar))
        {
            // An invalid trigger, such as an empty or multi-character string, is reset to the
            // default so that the saved value is valid again.
            data.TriggerChar = ExpanderData.DefaultTrigger.ToString();
        }

        return data;
    }
}
