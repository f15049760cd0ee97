/*
 * The snippets, sync state and per-id tombstone times that SnippetSync reads and commits.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TextExpander.Core.Sync;

public sealed record SyncSnapshot(
    IReadOnlyList<Snippet> Snippets, SyncState? State, IReadOnlyDictionary<string, long> Deletions);
