using System.ComponentModel;
using TextExpander.Core;

namespace TextExpander.App;

/// <summary>One snippet row: "!trigger, preview…". Implements ToString so the list view's AutomationProperties.Name
/// announces the row's visible text to Narrator.</summary>
public sealed class SnippetRow(Snippet snippet, char trigger) : INotifyPropertyChanged
{
    private const int PreviewLength = 120;

    private char _trigger = trigger;

    public event PropertyChangedEventHandler? PropertyChanged;

    public Snippet Snippet { get; } = snippet;

    public string Display => $"{_trigger}{Snippet.Shortcut}";

    public string Preview
    {
        get
        {
            var plain = HtmlText.IsHtml(Snippet.ExpandedText)
                ? HtmlText.ToPlainText(Snippet.ExpandedText)
                : Snippet.ExpandedText;
            plain = plain.ReplaceLineEndings(" ");
            return plain.Length <= PreviewLength ? plain : plain[..PreviewLength] + "…";
        }
    }

    public override string ToString() => Display + ", " + Preview;

    /// <summary>Called when the trigger character changes while the list is open — only the visible text changes.</summary>
    public void Refresh(char trigger)
    {
        _trigger = trigger;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }
}
