using System.Text.Json.Serialization;

namespace TextExpander.App;

// Messages the C# host sends *to* the editor web page.

internal sealed record EditorLoad(string Type, string Content, int Id);

internal sealed record EditorColors(string Type, string Accent, string AccentText);

internal sealed record EditorFonts(string Type, string[] Fonts);
