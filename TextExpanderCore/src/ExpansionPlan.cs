using System.Text.RegularExpressions;

namespace TextExpander.Core;

/// <summary>
/// How a snippet's text reaches the document. Short single-line text is
/// typed; anything longer or multi-line becomes a clipboard paste.
///
/// HTML snippets are always pasted, as HTML together with a plain-text
/// fallback.
/// </summary>
public sealed partial record ExpansionPlan(string Text, string? Html, bool Paste)
{
    public const int MaxTypedLength = 100;

    public static ExpansionPlan For(Snippet snippet) => For(snippet.ExpandedText);

    /// <summary>
    /// The one place that decides how any text reaches the field. Text that is
    /// pasted has its newlines written as carriage return and line feed.
    /// </summary>
    public static ExpansionPlan For(string source)
    {
        if (HtmlText.IsHtml(source))
        {
            var html = ClipboardHtml.Build(HtmlText.PrepareForPaste(source));
            return new ExpansionPlan(ToWindowsNewlines(HtmlText.ToPlainText(source)), html, Paste: true);
        }

        // Either newline character alone forces a paste, so a lone carriage return is never typed.
        // A 100-character line is typed; 101 characters are pasted.
        var paste = source.Length > MaxTypedLength || source.Contains('\n') || source.Contains('\r');
        // Typed text is passed through unchanged; only pasted text has its newlines rewritten.
        return new ExpansionPlan(paste ? ToWindowsNewlines(source) : source, null, paste);
    }

    private static string ToWindowsNewlines(string text) =>
        Newline().Replace(text, "\r\n");

    /// <summary>
    /// The two-character pair is listed first so "\r\n" becomes one line break, not two.
    /// </summary>
    [GeneratedRegex(@"\r\n|\r|\n")]
    private static partial Regex Newline();
}
