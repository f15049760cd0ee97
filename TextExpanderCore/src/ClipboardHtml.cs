using System.Text;

namespace TextExpander.Core;

/// <summary>
/// The clipboard's "HTML Format" (CF_HTML): a header of byte offsets into the UTF-8 text, then
/// the document with the fragment marked.
/// </summary>
public static class ClipboardHtml
{
    private const string Header =
        "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";

    private const string Before = "<html><body>\r\n<!--StartFragment-->";

    private const string After = "<!--EndFragment-->\r\n</body></html>";

    /// <summary>The CF_HTML text around <paramref name="fragment"/>; every offset counts UTF-8 bytes.</summary>
    public static string Build(string fragment)
    {
        // The offsets are fixed-width, so the header's length is known before they are.
        int startHtml = string.Format(Header, 0, 0, 0, 0).Length;
        int startFragment = startHtml + Encoding.UTF8.GetByteCount(Before);
        int endFragment = startFragment + Encoding.UTF8.GetByteCount(fragment);
        int endHtml = endFragment + Encoding.UTF8.GetByteCount(After);
        return string.Format(Header, startHtml, endHtml, startFragment, endFragment) + Before + fragment + After;
    }
}
