/*
 * Holds the session tokens and the exception that sync calls raise, so callers can tell a session
 * due for refresh from one needing a new sign-in.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using TextExpander.Core;

namespace TextExpander.Core.Sync;

public sealed record SyncSession(
    string AccessToken, string RefreshToken, long ExpiresAt, string UserId, string Email)
{
    /// <summary>
    /// Compares Unix seconds: with ExpiresAt 1000, this turns true from 941, a minute early.
    /// </summary>
    public bool Expiring => DateTimeOffset.UtcNow.ToUnixTimeSeconds() > ExpiresAt - 60;
}

/// Carries the HTTP status and whether the session needs a new sign-in.
public sealed class SyncException(string message, HttpStatusCode? status = null) : Exception(message)
{
    public HttpStatusCode? Status { get; } = status;
    /// <summary>
    /// A 400 counts only when its message mentions refresh, in any letter case.
    /// </summary>
    public bool SignedOut => Status == HttpStatusCode.Unauthorized
        || (Status == HttpStatusCode.BadRequest && Message.Contains("refresh", StringComparison.OrdinalIgnoreCase));
}
