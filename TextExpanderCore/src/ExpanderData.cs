/*
 * Holds everything the store persists as one JSON document: the on and off switch, the trigger,
 * excluded apps, the picker hotkey, snippets, deletion records and optional sync state. Each
 * member carries the default used for a fresh install.
 */
using System.Text.Json.Serialization;
using TextExpander.Core.Sync;

namespace TextExpander.Core;

public sealed class ExpanderData
{
    public const char DefaultTrigger = ';';

    public int Version { get; set; } = 1;

    public bool ShowPlainTextPreview { get; set; }

    /// <summary>
    /// Left out of the JSON when null, so data without sync state writes no Sync key.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SyncState? Sync { get; set; }

    public bool Enabled { get; set; } = true;

    public string TriggerChar { get; set; } = DefaultTrigger.ToString();

    [JsonIgnore]
    public char Trigger => SnippetRules.IsValidTrigger(TriggerChar) ? TriggerChar[0] : DefaultTrigger;

    public List<string> ExcludedApps { get; set; } = [];

    public string PickerHotkey { get; set; } = Hotkey.Choices[0];

    public List<Snippet> Snippets { get; set; } = [];

    public Dictionary<string, long> SnippetDeletions { get; set; } = [];

    public static ExpanderData CreateDefault()
    {
        // All four seed snippets share this one Unix-millisecond timestamp.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return new ExpanderData
        {
            Snippets =
            [
                new Snippet { Shortcut = "br", ExpandedText = "<p>Best regards,</p><p>[Your Name]</p>", CreatedAt = now },
                new Snippet { Shortcut = "ty", ExpandedText = "Thank you for reaching out.", CreatedAt = now },
                new Snippet { Shortcut = "gm", ExpandedText = "Good morning!", CreatedAt = now },
                new Snippet { Shortcut = "wip", ExpandedText = "Work in progress. I will update you soon.", CreatedAt = now }
            ]
        };
    }
}
