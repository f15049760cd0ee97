using System.Text.Json.Serialization;

namespace TextExpander.Core;

/// <summary>
/// One expansion: type the shortcut anywhere and it is replaced by the expanded text.
/// </summary>
public sealed class Snippet
{
    /// <summary>
    /// A new GUID per instance; deserialisation overwrites it when the file has one.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();

    public string Shortcut { get; set; } = "";

    /// <summary>Plain text or an HTML fragment; use <see cref="HtmlText.IsHtml"/> to tell which one a snippet is.</summary>
    public string ExpandedText { get; set; } = "";

    /// <summary>
    /// No unit is shown here; it defaults to 0 when unset.
    /// </summary>
    public long CreatedAt { get; set; }

    /// <summary>Omitted from the file while it is null.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? UpdatedAt { get; set; }

    /// <summary>
    /// Shallow copy, which suffices since every property is a string or number.
    /// </summary>
    public Snippet Clone() => (Snippet)MemberwiseClone();
}
