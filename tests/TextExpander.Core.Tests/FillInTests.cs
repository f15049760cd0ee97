/*
 * Tests the {{...}} fill-in placeholders: how Placeholders parses them into typed fields and fills
 * in values, how FillInLayout splits a template into text and field parts, and how FillInDocument
 * builds the HTML page with inputs, theme colors and a script nonce.
 */
using TextExpander.Core;

namespace TextExpander.Core.Tests;

public sealed class FillInTests
{
    [Fact]
    public void ParseGivesOneFieldPerKeyWithItsKind()
    {
        // Spaces inside the braces are trimmed, and the repeated "name" gives one field. Dropdown
        // options are trimmed and empty ones are dropped. A dropdown with no options and an
        // unknown "x:" prefix both become Text, labelled by what follows the colon.
        var fields = Placeholders.Parse("Hi {{ name }}, {{date:Due}} {{dropdown:Size:S| M |}} {{name}} {{dropdown:Bare}} {{x:Label}}");

        Assert.Equal(
            [
                new Placeholder(PlaceholderKind.Text, "name", "name", []),
                new Placeholder(PlaceholderKind.Date, "date:Due", "Due", []),
                new Placeholder(PlaceholderKind.Dropdown, "dropdown:Size:S| M |", "Size", ["S", "M"]),
                new Placeholder(PlaceholderKind.Text, "dropdown:Bare", "Bare", []),
                new Placeholder(PlaceholderKind.Text, "x:Label", "Label", []),
            ],
            fields,
            (a, b) => a.Kind == b.Kind && a.Key == b.Key && a.Label == b.Label && a.Options.SequenceEqual(b.Options));
        Assert.True(Placeholders.HasAny("{{a}}"));
        // Empty braces don't count as a placeholder.
        Assert.False(Placeholders.HasAny("{{}}"));
    }

    [Fact]
    public void FillReplacesEveryOccurrenceAndEncodesValuesInHtml()
    {
        var values = new Dictionary<string, string> { ["name"] = "<Ann & \"Bo\">" };

        // In plain text the value goes in as is, the spaced key fills the same field, and a key
        // with no value becomes empty; inside HTML the value is HTML-encoded.
        Assert.Equal("<Ann & \"Bo\"> and <Ann & \"Bo\">, ", Placeholders.Fill("{{name}} and {{ name }}, {{missing}}", values));
        Assert.Equal("<p>&lt;Ann &amp; &quot;Bo&quot;&gt;</p>", Placeholders.Fill("<p>{{name}}</p>", values));
    }

    [Fact]
    public void LayoutSplitsTextAndFieldsAndMarksFirstOccurrences()
    {
        var parts = FillInLayout.Build("Dear {{name}},\r\n{{other}} {{name}}");

        // CRLF becomes \n in the text parts, and only the first part for each key is marked first.
        Assert.Equal(["Dear ", "name:True", ",\n", "other:True", " ", "name:False"], parts.Select(Show));
    }

    [Fact]
    public void LayoutMatchesHtmlOnVisibleTextAndAppendsUnplacedFields()
    {
        // The key inside the attribute never shows as text, so its field goes at the end.
        var parts = FillInLayout.Build("<p>Hi {{a &amp; b}}</p><a href=\"mailto:{{mail}}\">x</a>");

        // The key is matched on visible text and keeps its raw "&amp;". The closing paragraph puts
        // a newline before "x", and the key that only appears inside the attribute is appended at
        // the end after a "mail: " label line.
        Assert.Equal(["Hi ", "a &amp; b:True", "\nx", "\nmail: ", "mail:True"], parts.Select(Show));
    }

    [Fact]
    public void DocumentPutsAnInputWhereEachFieldFirstAppears()
    {
        var page = FillInDocument.Build("Hi {{name}} <{{name}}> {{date:When}} {{dropdown:Pick:a|b}}", dark: false, "#0078d4", "#003e92", "n0nce");

        // Both occurrences of name point to input 0, and the text between the fields is escaped.
        Assert.Contains("Hi <span data-te-field=\"0\"></span> &lt;<span data-te-field=\"0\"></span>&gt;", page);
        Assert.Contains("\"kind\":\"date\"", page);
        Assert.Contains("\"kind\":\"dropdown\",\"key\":\"dropdown:Pick:a|b\",\"label\":\"Pick\",\"options\":[\"a\",\"b\"]", page);
        // The given nonce must appear in both the Content-Security-Policy and the script tag for
        // the script to run.
        Assert.Contains("script-src 'nonce-n0nce'", page);
        Assert.Contains("<script nonce=\"n0nce\">", page);
    }

    [Fact]
    public void DocumentGivesUnplacedHtmlFieldsAnEntryAfterTheText()
    {
        var page = FillInDocument.Build("<a href=\"{{url}}\">link</a> {{name}}", dark: true, "#fff", "#fff", "n");

        // The attribute keeps its key literally, and url, parsed first, is field 0. It gets its
        // own te-more paragraph, and dark: true switches the color scheme.
        Assert.Contains("<a href=\"{{url}}\">link</a> <span data-te-field=\"1\"></span>", page);
        Assert.Contains("<p class=\"te-more\">url: <span data-te-field=\"0\"></span></p>", page);
        Assert.Contains("color-scheme: dark", page);
    }

    /// <summary>
    /// Renders each part as its text, or as key:IsFirst, so a layout compares as a list of strings.
    /// </summary>
    private static string Show(TemplatePart part) => part switch
    {
        TextPart t => t.Text,
        FieldPart f => $"{f.Placeholder.Key}:{f.IsFirst}",
        _ => "?",
    };
}
