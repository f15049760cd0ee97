namespace TextExpander.Core.Sync;

/// <summary>
/// One snippet row as held by the sync service; <see cref="Deleted"/> marks a removed snippet.
/// </summary>
public sealed record SnippetRow(
    string Id,
    string Shortcut,
    string ExpandedText,
    long CreatedAt,      // unix ms
    long UpdatedAt,      // unix ms
    bool Deleted,
    long Revision);

/// <summary>A row the device changed.</summary>
public sealed record SnippetChange(
    string Id,
    string Shortcut,
    string ExpandedText,
    long CreatedAt,
    long UpdatedAt,
    bool Deleted);
