namespace TextExpander.Core;

/// <summary>
/// One parsed piece of an expansion template, in order: plain text, or a
/// fill-in placeholder. <see cref="FillInLayout"/> produces the sequence of
/// parts for a template.
/// </summary>
public abstract record TemplatePart;

/// <summary>A run of plain template text. Also synthesized by
/// <see cref="FillInLayout"/> as the label line for declared fields that no
/// placeholder occurrence matched.</summary>
public sealed record TextPart(string Text) : TemplatePart;

/// <summary>A placeholder occurrence. <paramref name="IsFirst"/> marks the first
/// occurrence of its Key.</summary>
public sealed record FieldPart(Placeholder Placeholder, bool IsFirst) : TemplatePart;
