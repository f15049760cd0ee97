/*
 * Checks PreviewDocument.Build, which wraps snippet text in a page with a locked-down content
 * security policy and a light or dark color scheme. Plain text is HTML-encoded and its {{...}}
 * placeholders are wrapped in spans.
 */
using TextExpander.Core;

namespace TextExpander.Core.Tests;

public sealed class PreviewTests
{
    [Fact]
    public void PlainTextIsEncodedAndPlaceholdersOutsideTagsAreMarked()
    {
        var page = PreviewDocument.Build("1 < 2\n{{name}}", dark: false);

        Assert.Contains("<div class=\"plain\">1 &lt; 2\n<span class=\"ph\">{{name}}</span></div>", page);
        Assert.Contains("default-src 'none'", page);
        Assert.Contains("color-scheme: light", page);
    }

    [Fact]
    public void HtmlIsShownAsPastedWithAttributePlaceholdersLeftAlone()
    {
        var page = PreviewDocument.Build("<p><a href=\"mailto:{{mail}}\">{{mail}}</a></p>", dark: true);

        // In HTML input the placeholder inside the href attribute stays as it is. Only the one in
        // the element's text is wrapped.
        Assert.Contains("<body><a href=\"mailto:{{mail}}\"><span class=\"ph\">{{mail}}</span></a></body>", page);
        Assert.Contains("color-scheme: dark", page);
    }
}
