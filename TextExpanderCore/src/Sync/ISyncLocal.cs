using System;
using System.Threading.Tasks;

namespace TextExpander.Core.Sync;

// The app's window into sync state. ApplySync (the pure reducer) lives elsewhere and
// only the app calls it; this interface is just how the engine reads and updates
// whatever the app persists, without knowing how. The app's adapter wraps its
// SettingsStore and routes UpdateAsync through that store's single-writer queue, so no
// sync write can race or stomp a settings edit.
public interface ISyncLocal {
    // The snapshot ApplySync operates on: the sync keys (remote url/key/device, cursor,
    // and the id->seq mirror) out of whatever else the app keeps.
    Task<SyncSnapshot> ReadAsync();

    // Read-modify-write under the app's single-writer queue. The engine calls this in
    // one place for the cursor, in another for the mirror, and never around the queue,
    // so the two can't clobber each other.
    Task UpdateAsync(Func<SyncSnapshot, SyncSnapshot> update);
}
