namespace TextExpander.Core.Sync;

/// <summary>
/// Uploaded counts changes sent, including deletions. Downloaded counts pulled rows.
/// </summary>
public sealed record SyncResult(int Uploaded, int Downloaded);
