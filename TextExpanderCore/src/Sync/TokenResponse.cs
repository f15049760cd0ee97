namespace TextExpander.Core.Sync;

/// <summary>The auth server's token answer; <see cref="ExpiresAt"/> is in Unix seconds.</summary>
internal sealed record TokenResponse(string AccessToken, string RefreshToken, long ExpiresAt, TokenUser User);

/// <summary>The signed-in account within a <see cref="TokenResponse"/>.</summary>
internal sealed record TokenUser(string Id, string? Email);
