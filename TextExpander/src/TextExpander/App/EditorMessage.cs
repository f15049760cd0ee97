namespace TextExpander.App;

// Messages the editor web page sends *back* to the C# host.

internal sealed record EditorMessage(string Type, int Id, string Html, string Plain);
