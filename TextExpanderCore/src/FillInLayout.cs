using System.Net;
using System.Text.RegularExpressions;

namespace TextExpander.Core;

/// <summary>
/// The layout of a fill-in template as an ordered sequence of parts.
/// </summary>
public static partial class FillInLayout
{
    /// <summary>
    /// The template as <see cref="TemplatePart"/>s: scan the literal text with
    /// the <c>{{…}}</c> pattern, emitting a <see cref="FieldPart"/> per
    /// occurrence whose trimmed content is a declared field Key (other
    /// directive-looking text stays literal) and <see cref="TextPart"/> runs
    /// for the literal text between them. Declared fields that no occurrence
    /// matched are appended at the end as a label line plus a
    /// first-occurrence <see cref="FieldPart"/>.
    /// </summary>
    public static IReadOnlyList<TemplatePart> Build(string template)
    {
        bool isHtml = HtmlText.IsHtml(template);

        // First occurrence per key, decoded once up front in HTML mode.
        var declared = new Dictionary<string, Placeholder>(StringComparer.Ordinal);
        foreach (var p in Placeholders.Parse(template))
        {
            Placeholder decoded = isHtml
                ? p with
                {
                    Label = WebUtility.HtmlDecode(p.Label),
                    Options = [.. p.Options.Select(WebUtility.HtmlDecode)],
                }
                : p;
            // Keys are matched against the visible text, so in HTML mode the lookup key is
            // decoded. TryAdd keeps the first occurrence's label and options when a key repeats.
            declared.TryAdd(isHtml ? WebUtility.HtmlDecode(p.Key) : p.Key, decoded);
        }

        // In HTML mode the literal text is the visible text (HTML tags dropped,
        // entities decoded), and occurrences are matched on it.
        string source = isHtml ? HtmlText.ToPlainText(template) : template.ReplaceLineEndings("\n");

        var parts = new List<TemplatePart>();
        var placed = new HashSet<string>(StringComparer.Ordinal);
        int cursor = 0;

        foreach (Match m in Pattern().Matches(source))
        {
            if (m.Index > cursor)
                parts.Add(new TextPart(source[cursor..m.Index]));
            // The cursor advances past every match, including unrecognized ones, which are emitted
            // whole as literal text.
            cursor = m.Index + m.Length;

            if (declared.TryGetValue(m.Groups[1].Value.Trim(), out var placeholder))
                parts.Add(new FieldPart(placeholder, placed.Add(placeholder.Key)));
            else
                parts.Add(new TextPart(m.Value)); // unrecognized placeholder text stays literal
        }
        if (cursor < source.Length)
            parts.Add(new TextPart(source[cursor..]));

        foreach (var ph in declared.Values.Where(p => !placed.Contains(p.Key)))
        {
            // A field labelled "Name" yields "\nName: " followed by its field.
            parts.Add(new TextPart($"\n{ph.Label}: "));
            parts.Add(new FieldPart(ph, IsFirst: true));
        }

        return parts;
    }

    /// <summary>
    /// The content cannot be empty or contain '}', so "{{}}" never matches and stays literal.
    /// </summary>
    [GeneratedRegex(@"\{\{([^}]+)\}\}")]
    private static partial Regex Pattern();
}
