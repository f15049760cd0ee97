using System.Net;
using System.Text.RegularExpressions;

namespace TextExpander.Core;

/// <summary>
/// Handling of snippet text that is an HTML fragment.
/// </summary>
public static partial class HtmlText
{
    /// <summary>True when the text contains anything that looks like a tag. "5 < 7 or 7 > 5" is deliberately not one.</summary>
    public static bool IsHtml(string text) => OpeningTag().IsMatch(text);

    /// <summary>Flattens markup into the text you'd expect to type, for showing somewhere that can't render it.</summary>
    public static string ToPlainText(string html)
    {
        // Comments and style or script bodies go first so their content never reaches the output
        // as text.
        var text = Invisible().Replace(html, "");
        text = MarkupWhitespace().Replace(text, " ");   // the indentation around tags would otherwise show up as leading spaces on every line
        // Done after whitespace is collapsed, so these newlines survive while source line breaks
        // do not.
        text = LineBreak().Replace(text, "\n");
        // The table case has to run before the generic one, which would turn </tr> into a newline mid-row.
        text = LastCellEnd().Replace(text, "");
        text = CellEnd().Replace(text, "\t");
        // One or more consecutive block ends become a single newline, so nested closers like
        // </li></ul></div> don't stack blank lines.
        text = BlockEnds().Replace(text, "\n");
        text = AnyTag().Replace(text, "");
        // Decoded before de-padding, so " &nbsp; " is handled too.
        text = WebUtility.HtmlDecode(text).Replace('\u00A0', ' ');
        text = SpacesAroundNewline().Replace(text, "\n");
        // Only spaces and newlines are trimmed; a tab from a cell at either end stays.
        return text.Trim(' ', '\n');
    }

    /// <summary>
    /// The fragment to put on the clipboard: the editor's wrapping element and contenteditable attributes are
    /// removed, a lone paragraph is unwrapped, and other paragraphs without a style get a zero margin.
    /// </summary>
    public static string PrepareForPaste(string html)
    {
        string text = html.Trim();

        Match wrapper = EditorWrapper().Match(text);
        // Without the editor's wrapper the text goes on unchanged.
        if (wrapper.Success)
            text = wrapper.Groups["inner"].Value.Trim();

        text = ContentEditable().Replace(text, "");

        Match single = LoneParagraph().Match(text);
        // The inner markup is returned as is, without the zero-margin step below.
        if (single.Success) return single.Groups["inner"].Value;

        // Only the opening tag name is replaced, so "<p class=x>" becomes "<p style=\"margin:0\"
        // class=x>"; the lookahead keeps <pre> and <param> out.
        return UnstyledParagraph().Replace(text, "<p style=\"margin:0\"");
    }

    [GeneratedRegex("<[a-zA-Z][^>]*>")] private static partial Regex OpeningTag();

    [GeneratedRegex(@"<!--.*?-->|<(style|script)\b[^>]*>.*?</\1\s*>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex Invisible();

    [GeneratedRegex(@"[ \t\r\n\f]+")] private static partial Regex MarkupWhitespace();

    [GeneratedRegex(@"<br\s*/?>", RegexOptions.IgnoreCase)] private static partial Regex LineBreak();

    /// <summary>
    /// The lookahead leaves &lt;/tr&gt; in place for BlockEnds, so a row "a|b" becomes "a\tb\n"
    /// with no trailing tab.
    /// </summary>
    [GeneratedRegex(@"</t[dh]\s*>\s*(?=</tr\s*>)", RegexOptions.IgnoreCase)] private static partial Regex LastCellEnd();

    [GeneratedRegex(@"</t[dh]\s*>", RegexOptions.IgnoreCase)] private static partial Regex CellEnd();

    [GeneratedRegex(@"(?:</(?:p|div|li|h[1-6]|tr|blockquote|pre)\s*>\s*)+", RegexOptions.IgnoreCase)]
    private static partial Regex BlockEnds();

    [GeneratedRegex(@"<[^>]*>")] private static partial Regex AnyTag();

    [GeneratedRegex(@" *\n *")] private static partial Regex SpacesAroundNewline();

    // The editor's wrapping element.
    [GeneratedRegex(
        @"^<div\b[^>]*\bclass\s*=\s*""[^""]*\bck-(?:content|editor__editable)\b[^""]*""[^>]*>(?<inner>.*)</div>$",
        RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex EditorWrapper();

    [GeneratedRegex(@"\s+contenteditable\s*=\s*(?:""[^""]*""|'[^']*'|[^\s>]+)", RegexOptions.IgnoreCase)]
    private static partial Regex ContentEditable();

    // A single paragraph with no other paragraph inside it.
    [GeneratedRegex(@"^<p\b[^>]*>(?<inner>(?:(?!</?p\b).)*)</p>$", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex LoneParagraph();

    [GeneratedRegex(@"<p(?=[\s>])(?![^>]*\bstyle\s*=)", RegexOptions.IgnoreCase)] private static partial Regex UnstyledParagraph();
}
