namespace TextExpander.Core.Sync;

/// <summary>
/// What the device remembers between syncs.
/// </summary>
public sealed class SyncState
{
    /// <summary>Sequence number at the end of the last sync. Zero = never synced.</summary>
    public long Revision { get; set; }
    /// <summary>
    /// Empty until set by the sync code.
    /// </summary>
    public string UserId { get; set; } = "";

    /// <summary>
    /// snippet id → fingerprint of the content last synced.
    /// </summary>
    public Dictionary<string, string> Known { get; set; } = new();
}
