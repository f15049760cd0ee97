using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

namespace TextExpander.Core;

public sealed record Placeholder(PlaceholderKind Kind, string Key, string Label, IReadOnlyList<string> Options);

/// <summary>
/// <c>{{...}}</c> in snippet text: parsing it out to build the fill dialog, and substituting values back in.
/// </summary>
public static partial class Placeholders
{
    public static bool HasAny(string text) => Pattern().IsMatch(text);

    /// <summary>
    /// One fill field per distinct placeholder, in the order they first appear. The dialog fills every occurrence of
    /// a {{key}} with a single value, so the same key twice asks once.
    /// </summary>
    public static IReadOnlyList<Placeholder> Parse(string text)
    {
        HashSet<string> seen = new(StringComparer.Ordinal);
        List<Placeholder> all = [];
        foreach (Match match in Pattern().Matches(text))
        {
            // Surrounding spaces are ignored, so "{{ name }}" and "{{name}}" share one field.
            var key = match.Groups[1].Value.Trim();
            // Keys compare ordinally, so "Name" and "name" are separate fields.
            if (seen.Add(key)) all.Add(ParseOne(key));
        }
        return all;
    }

    /// <summary>
    /// Replaces each {{key}} with its value. In HTML text the value is HTML-encoded, so a typed <c>"</c> or
    /// <c>&lt;</c> doesn't become markup; in plain text it's inserted as typed.
    /// Every instance of one key takes the same value.
    /// </summary>
    public static string Fill(string text, IReadOnlyDictionary<string, string> values)
    {
        var html = HtmlText.IsHtml(text);
        return Pattern().Replace(text, match =>
        {
            var key = match.Groups[1].Value.Trim();
            // A key with no value is replaced by an empty string, not left as "{{key}}".
            var value = values.TryGetValue(key, out var v) ? v : "";
            return html ? WebUtility.HtmlEncode(value) : value;
        });
    }

    /// <summary>A date in the culture's short date format.</summary>
    public static string FormatDate(DateOnly date, CultureInfo culture) => date.ToString("d", culture);

    private static Placeholder ParseOne(string key)
    {
        // Prefixes are case-sensitive; "Date:" is treated as a text field whose label is what
        // follows the colon.
        if (key.StartsWith("date:", StringComparison.Ordinal))
            return new Placeholder(PlaceholderKind.Date, key, OrDefault(key[5..].Trim(), "Date"), []);

        if (key.StartsWith("dropdown:", StringComparison.Ordinal))
        {
            // {{dropdown:label:a|b}}: the options follow the label.
            var body = key[9..];
            var separator = body.IndexOf(':');
            // Without a second colon there are no options, so it falls back to a text field.
            if (separator < 0)
                return new Placeholder(PlaceholderKind.Text, key, OrDefault(body.Trim(), key), []);

            var options = body[(separator + 1)..].Split('|')
                .Select(o => o.Trim()).Where(o => o.Length > 0).ToArray();
            return new Placeholder(PlaceholderKind.Dropdown, key, OrDefault(body[..separator].Trim(), "Select"), options);
        }

        // Any other "prefix:label" shows only the part after the first colon as its label.
        var colon = key.IndexOf(':');
        var label = colon >= 0 ? key[(colon + 1)..].Trim() : key;
        return new Placeholder(PlaceholderKind.Text, key, OrDefault(label, key), []);
    }

    private static string OrDefault(string value, string fallback) => value.Length > 0 ? value : fallback;

    /// <summary>
    /// The key can't contain "}", so "{{a}b}}" doesn't match.
    /// </summary>
    [GeneratedRegex(@"\{\{([^}]+)\}\}")] private static partial Regex Pattern();
}
