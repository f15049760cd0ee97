using System.Net;
using System.Text.RegularExpressions;

namespace TextExpander.Core;

/// <summary>
/// The HTML page that shows a snippet's preview.
/// </summary>
public static partial class PreviewDocument
{
    /// <summary>
    /// Scripts, frames and fetches are all blocked; only images from anywhere or data URIs and
    /// inline styles load.
    /// </summary>
    private const string Policy = "default-src 'none'; img-src * data:; style-src 'unsafe-inline'";

    /// <summary>
    /// HTML text is shown with its own formatting; any other text is encoded and shown in a block that keeps its
    /// spacing and line breaks. Placeholders are highlighted. <paramref name="dark"/> picks the dark colour set.
    /// </summary>
    public static string Build(string snippetText, bool dark)
    {
        // HTML goes through the paste preparation so the preview matches what is pasted.
        var body = HtmlText.IsHtml(snippetText)
            ? HtmlText.PrepareForPaste(snippetText)
            : $"<div class=\"plain\">{WebUtility.HtmlEncode(snippetText)}</div>";
        // The lookbehind skips any match preceded by an unclosed "<", so placeholders inside tag
        // attributes stay unwrapped.
        body = PlaceholderInText().Replace(body, "<span class=\"ph\">$0</span>");   // negative lookbehind keeps it out of href="…{{EMAIL}}…"
        return Page(body, dark, Policy);
    }

    /// <summary>
    /// The full page around <paramref name="body"/>, with the given content security policy and extra
    /// <paramref name="style"/> rules appended to the stylesheet.
    /// </summary>
    internal static string Page(string body, bool dark, string policy, string style = "")
    {
        string ph = dark ? "rgba(153, 235, 255, 0.18)" : "rgba(0, 95, 184, 0.12)";
        string scheme = dark ? "dark" : "light";
        string background = dark ? "#2c2c2c" : "#ffffff";
        string text = dark ? "#ffffff" : "#1b1b1b";
        string link = dark ? "#99ebff" : "#003e92";
        string border = dark ? "rgba(255, 255, 255, 0.2)" : "rgba(0, 0, 0, 0.15)";
        // In dark mode, elements with their own background get dark text, since their fixed light
        // fills would make white text unreadable.
        string inverted = dark ? "\n  [style*=\"background\"] { color: #1b1b1b; }" : "";
        // The $$ raw string makes single braces literal CSS, and only {{...}} is interpolated.
        return $$"""
               <!doctype html>
               <html>
               <head>
               <meta charset="utf-8">
               <meta http-equiv="Content-Security-Policy" content="{{policy}}">
               <style>
                 :root { color-scheme: {{scheme}}; }
                 html, body { margin: 0; background: {{background}}; }
                 body { padding: 8px 12px; color: {{text}}; font: 14px/1.5 "Segoe UI Variable Text", "Segoe UI", sans-serif; overflow-wrap: anywhere; }
                 a { color: {{link}}; }
                 img { max-width: 100%; height: auto; }
                 table { border-collapse: collapse; }
                 td, th { border: 1px solid {{border}}; padding: 4px 8px; }
                 .plain { white-space: pre-wrap; }
                 .ph { background: {{ph}}; border-radius: 4px; padding: 0 3px; }{{inverted}}{{style}}
               </style>
               </head>
               <body>{{body}}</body>
               </html>
               """;
    }

    [GeneratedRegex(@"(?<!<[^>]*)\{\{[^}]+\}\}")] private static partial Regex PlaceholderInText();
}
