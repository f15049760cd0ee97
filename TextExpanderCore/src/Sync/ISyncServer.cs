using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TextExpander.Core.Sync;

// The cloud window of sync. Mirror image of ISyncLocal: the engine only ever
// speaks this shape, SupabaseSyncServer is one implementation, and InMemorySyncServer
// is the other. The local store keeps the id->seq mirror, so the server interface is
// exactly the contract's two write/read calls.
public interface ISyncServer {
    // Direction 1: apply pushed changes oldest-first. Returns the rows for the touched
    // snippets, which carry the seqs the server assigned, so the engine can update its
    // mirror and its cursor in one place.
    Task<IReadOnlyList<SnippetRow>> PushAsync(IReadOnlyList<SnippetChange> changes, CancellationToken cancel);

    // Direction 2 (and the seed query): everything with seq > after, oldest-first,
    // capped at limit. Looping it until a short page pulls everything.
    Task<IReadOnlyList<SnippetRow>> PullAsync(long after, int limit, CancellationToken cancel);
}
