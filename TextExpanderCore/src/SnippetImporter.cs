using System.Text.Json;

namespace TextExpander.Core;

/// <summary>
/// Merges snippets from a file in the browser extension's export format into the app's data.
/// </summary>
public static class SnippetImporter
{
    // Extension exports pretty-printed JSON and hand-edited files can be sloppier.
    private static readonly JsonDocumentOptions ParseOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    /// <summary>
    /// Throws FormatException when <paramref name="json"/> isn't valid JSON or holds no snippet list.
    /// </summary>
    public static ImportResult Import(string json, ExpanderData data)
    {
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(json, ParseOptions);
        }
        catch (JsonException e)
        {
            throw new FormatException("The file isn't valid JSON.", e);
        }

        using (doc)
        {
            var (snippets, trigger) = FindSnippetList(doc.RootElement);
            // A valid "triggerChar" from the file wins over the current setting, so snippets are
            // checked against the trigger that will be in force after the import.
            char applied = trigger?[0] ?? data.Trigger;

            // Case-insensitive like the matcher's table, so "BRB" in the file updates an existing
            // "brb" instead of adding a snippet that could never be told apart while typing.
            var existing = new Dictionary<string, Snippet>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in data.Snippets)
                existing.TryAdd(s.Shortcut, s);
            var usedIds = data.Snippets.Select(s => s.Id).ToHashSet();

            int imported = 0, updated = 0, unchanged = 0, skipped = 0;
            foreach (var item in snippets.EnumerateArray())
            {
                if (!TryRead(item, applied, out var snippet)) { skipped++; continue; }

                if (existing.TryGetValue(snippet.Shortcut, out var have))
                {
                    // Only the expansion is compared; a matching shortcut with different text
                    // overwrites the app's text and keeps the app's id.
                    if (have.ExpandedText == snippet.ExpandedText) { unchanged++; continue; }
                    have.ExpandedText = snippet.ExpandedText;
                    updated++;
                    continue;
                }

                // Foreign IDs are kept; only a genuine id collision gets a fresh one.
                if (!usedIds.Add(snippet.Id))
                {
                    // The replacement id also goes into usedIds, so a later item carrying the same
                    // id gets a new one too.
                    snippet.Id = Guid.NewGuid().ToString();
                    usedIds.Add(snippet.Id);
                }

                data.Snippets.Add(snippet);
                // Registering the new shortcut makes a repeat later in the same file count as an
                // update or unchanged, not a second snippet.
                existing.Add(snippet.Shortcut, snippet);
                imported++;
            }

            // Applied after the loop, once the snippets have been checked against it.
            if (trigger != null)
                data.TriggerChar = trigger;

            // Trigger is null when the file had none or an invalid one, meaning the setting was
            // left alone.
            return new ImportResult(imported, updated, unchanged, skipped, trigger);
        }
    }

    /// <summary>Accepts a bare array or an object holding a "textSnippets" or "snippets" array.</summary>
    private static (JsonElement Snippets, string? Trigger) FindSnippetList(JsonElement root)
    {
        if (root.ValueKind == JsonValueKind.Array)
            return (root, null);

        if (root.ValueKind == JsonValueKind.Object)
        {
            if (TryGetArray(root, "textSnippets", out var list) ||
                TryGetArray(root, "snippets", out list))
            {
                // A non-string or missing "triggerChar" is treated as absent rather than failing
                // the import.
                string? trigger = root.TryGetProperty("triggerChar", out var t) &&
                                  t.ValueKind == JsonValueKind.String
                    ? t.GetString() : null;
                // An invalid trigger is dropped quietly, so the snippets still import under the
                // current trigger.
                return (list, SnippetRules.IsValidTrigger(trigger) ? trigger : null);
            }
        }

        throw new FormatException(
            "No snippets found. Use the extension's \"Export snippets\" button to create the file.");
    }

    private static bool TryGetArray(JsonElement obj, string name, out JsonElement array)
    {
        if (obj.TryGetProperty(name, out array) && array.ValueKind == JsonValueKind.Array)
            return true;
        array = default;
        return false;
    }

    private static bool TryRead(JsonElement item, char trigger, out Snippet? snippet)
    {
        snippet = null;
        if (item.ValueKind != JsonValueKind.Object) return false;

        string? shortcut = GetString(item, "shortcut");
        string? text = GetString(item, "expandedText");

        // An unusable or trigger-containing shortcut could never fire here anyway.
        if (text == null || !SnippetRules.IsUsableShortcut(shortcut) || shortcut!.Contains(trigger))
            return false;

        snippet = new Snippet
        {
            Id = GetString(item, "id") is { Length: > 0 } id ? id : Guid.NewGuid().ToString(),
            Shortcut = shortcut!,
            ExpandedText = text,
            CreatedAt = item.TryGetProperty("createdAt", out var c) &&
                        c.ValueKind == JsonValueKind.Number && c.TryGetInt64(out var ms)
                ? ms
                : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
        return true;
    }

    private static string? GetString(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
}
