// Stand-in for Supabase Auth's sessions: one local account, one-time PKCE codes, rotating refresh tokens.
using System.Security.Cryptography;

namespace SupabaseStandIn;

/// <summary>
/// Nothing needed here; the comments on the lines below cover where this stub differs.
/// </summary>
internal sealed class Accounts(string email)
{
    public const int Lifetime = 3600;

    private readonly Lock _lock = new();
    private readonly string _userId = Guid.NewGuid().ToString();
    private readonly Dictionary<string, string> _challenges = [];
    private readonly Dictionary<string, Session> _byAccess = [];
    private readonly Dictionary<string, Session> _byRefresh = [];

    public string Email { get; } = email;

    public string NewCode(string challenge)
    {
        lock (_lock)
        {
            var code = Token();
            _challenges[code] = challenge;
            return code;
        }
    }

    /// <summary>A code works once, and only with the verifier behind its challenge.</summary>
    public Session? Exchange(string? code, string? verifier)
    {
        lock (_lock)
        {
            if (code is null || verifier is null || !_challenges.Remove(code, out var challenge)
                || StandIn.Challenge(verifier) != challenge)
                return null;
            return Open();
        }
    }

    /// <summary>A refresh token works once; the session it belonged to ends.</summary>
    public Session? Refresh(string? refreshToken)
    {
        lock (_lock)
        {
            if (refreshToken is null || !_byRefresh.TryGetValue(refreshToken, out var old)) return null;
            Close(old);
            return Open();
        }
    }

    public Session? Find(string? accessToken)
    {
        lock (_lock)
        {
            return accessToken is not null && _byAccess.TryGetValue(accessToken, out var session)
                && session.ExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? session : null;
        }
    }

    public bool End(string? accessToken)
    {
        lock (_lock)
        {
            if (Find(accessToken) is not { } session) return false;
            Close(session);
            return true;
        }
    }

    private Session Open()
    {
        var session = new Session(_userId, Token(), Token(), DateTimeOffset.UtcNow.ToUnixTimeSeconds() + Lifetime);
        _byAccess[session.AccessToken] = session;
        _byRefresh[session.RefreshToken] = session;
        return session;
    }

    private void Close(Session session)
    {
        _byAccess.Remove(session.AccessToken);
        _byRefresh.Remove(session.RefreshToken);
    }

    /// <summary>
    /// These access tokens are random opaque strings, unlike Supabase Auth, which issues JWTs whose
    /// claims a client can decode.
    /// </summary>
    private static string Token() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).Replace('+', '-').Replace('/', '_');
}
