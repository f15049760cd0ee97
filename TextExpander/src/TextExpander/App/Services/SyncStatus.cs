namespace TextExpander.App.Services;

/// <summary>The sync state the Settings pane binds to.</summary>
sealed record SyncStatus(
    string? Email = null,
    bool Syncing = false,
    bool SigningIn = false,
    DateTimeOffset? LastSynced = null,
    string? Error = null);
