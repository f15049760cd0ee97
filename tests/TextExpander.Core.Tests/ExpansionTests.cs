/*
 * Tests how ExpansionPlan decides between typing and pasting a snippet's text, and how it
 * normalizes line endings and builds the CF_HTML for HTML text. They also test HtmlText's check
 * for HTML, its flattening of HTML to plain text, and its preparation of a fragment for pasting.
 */
using System.Text;
using System.Text.RegularExpressions;
using TextExpander.Core;

namespace TextExpander.Core.Tests;

public sealed class ExpansionTests
{
    [Fact]
    public void ShortSingleLineTextIsTypedAsIs()
    {
        // Exactly MaxTypedLength characters on one line is still typed, with no HTML.
        var text = new string('a', ExpansionPlan.MaxTypedLength);

        Assert.Equal(new ExpansionPlan(text, null, Paste: false), ExpansionPlan.For(new Snippet { ExpandedText = text }));
    }

    [Fact]
    public void LongOrMultiLineTextIsPastedWithCrLf()
    {
        // 101 characters is already long enough to be pasted.
        Assert.True(ExpansionPlan.For(new string('a', 101)).Paste);
        // Each line ending, whether \n, \r\n or a lone \r, comes out as \r\n.
        Assert.Equal(new ExpansionPlan("a\r\nb\r\nc\r\nd", null, Paste: true), ExpansionPlan.For("a\nb\r\nc\rd"));
    }

    [Fact]
    public void HtmlIsPastedAsClipboardHtmlWhoseOffsetsPointAtTheFragment()
    {
        // "Grüße" takes more UTF-8 bytes than characters, so the byte slices below only line up if
        // the offsets count bytes.
        var plan = ExpansionPlan.For("<p>Grüße,</p><p>Ana</p>");

        Assert.True(plan.Paste);
        Assert.Equal("Grüße,\r\nAna", plan.Text);
        var bytes = Encoding.UTF8.GetBytes(plan.Html!);
        int Offset(string name) => int.Parse(Regex.Match(plan.Html!, name + @":(\d+)").Groups[1].Value);
        string Slice(int from, int to) => Encoding.UTF8.GetString(bytes, from, to - from);

        Assert.StartsWith("Version:", plan.Html);
        // Each paragraph in the pasted fragment gains a zero margin, and the plain-text
        // alternative joins the paragraphs with CRLF.
        Assert.Equal("<p style=\"margin:0\">Grüße,</p><p style=\"margin:0\">Ana</p>", Slice(Offset("StartFragment"), Offset("EndFragment")));
        Assert.StartsWith("<html>", Slice(Offset("StartHTML"), Offset("EndHTML")));
        Assert.Equal(bytes.Length, Offset("EndHTML"));
        Assert.EndsWith("<!--StartFragment-->", Slice(0, Offset("StartFragment")));
        Assert.StartsWith("<!--EndFragment-->", Slice(Offset("EndFragment"), bytes.Length));
    }

    [Fact]
    public void IsHtmlNeedsSomethingThatLooksLikeATag()
    {
        Assert.True(HtmlText.IsHtml("a <b>bold</b>"));
        // Angle brackets around spaces and digits don't make a tag.
        Assert.False(HtmlText.IsHtml("5 < 7 or 7 > 5"));
    }

    [Fact]
    public void ToPlainTextFlattensBlocksBreaksCellsAndEntities()
    {
        var html = """
            <!-- note --><style>p { color: red }</style>
            <ul><li>one</li><li>two &amp; three</li></ul>
            <p>line<br>break&nbsp;</p>
            <table><tr><td>a</td><td>b</td></tr><tr><td>c</td><td>d</td></tr></table>
            """;

        // The comment and style contents vanish, list items, paragraphs, br and rows become
        // newlines, cells are split by tabs, &amp; is decoded, and the trailing &nbsp; is dropped.
        Assert.Equal("one\ntwo & three\nline\nbreak\na\tb\nc\td", HtmlText.ToPlainText(html));
    }

    [Fact]
    public void PrepareForPasteUnwrapsTheEditorAndALoneParagraph()
    {
        Assert.Equal("Hi <b>there</b>",
            HtmlText.PrepareForPaste("<div class=\"ck-content\" contenteditable=\"true\"><p>Hi <b>there</b></p></div>"));
        // With several blocks nothing is unwrapped: the margin goes ahead of the existing
        // attributes, a paragraph that already has a style keeps it as is, pre is untouched and
        // the outer spaces are trimmed.
        Assert.Equal("<p style=\"margin:0\" class=\"x\">a</p><p style=\"color:red\">b</p><pre>c</pre>",
            HtmlText.PrepareForPaste(" <p class=\"x\">a</p><p style=\"color:red\">b</p><pre>c</pre> "));
    }
}
