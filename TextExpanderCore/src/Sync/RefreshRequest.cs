namespace TextExpander.Core.Sync;

/// <summary>Trades a refresh token for a new session.</summary>
internal sealed record RefreshRequest(string RefreshToken);
