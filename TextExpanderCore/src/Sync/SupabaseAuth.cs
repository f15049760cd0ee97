using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace TextExpander.Core.Sync;

/// <summary>
/// Supabase Auth for a desktop app: sign-in in the browser with PKCE and a loopback redirect,
/// token refresh and sign-out.
/// </summary>
public sealed class SupabaseAuth(HttpClient http, string url, string anonKey)
{
    private const string ClosePage =
        "<!doctype html><meta charset=\"utf-8\"><title>TextExpander</title><p>You can close this tab and go back to TextExpander.</p>";

    private readonly string _auth = url.TrimEnd('/') + "/auth/v1/";

    /// <summary>
    /// Opens the provider's sign-in page and waits for the browser to come back to a loopback
    /// listener with the code, which is then exchanged for a session. Cancelling ends the wait
    /// with <see cref="OperationCanceledException"/>.
    /// </summary>
    public async Task<SyncSession> SignInWithGoogleAsync(Func<Uri, Task> openBrowser, CancellationToken cancel)
    {
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        var redirect = $"http://{IPAddress.Loopback}:{FreePort()}/";

        using var listener = new HttpListener();
        listener.Prefixes.Add(redirect);
        listener.Start();
        string? code;
        string? error;
        try
        {
            await openBrowser(new Uri($"{_auth}authorize?provider=google&redirect_to={Uri.EscapeDataString(redirect)}"
                + $"&code_challenge={challenge}&code_challenge_method=s256"));
            var context = await listener.GetContextAsync().WaitAsync(cancel);
            code = context.Request.QueryString["code"];
            error = context.Request.QueryString["error_description"] ?? context.Request.QueryString["error"];
            var page = Encoding.UTF8.GetBytes(ClosePage);
            context.Response.ContentType = "text/html; charset=utf-8";
            context.Response.ContentLength64 = page.Length;
            await context.Response.OutputStream.WriteAsync(page, cancel);
            context.Response.Close();
        }
        finally
        {
            listener.Stop();
        }

        if (string.IsNullOrEmpty(code))
            throw new SyncException(error ?? "The sign-in didn't finish.");
        using var request = Request("token?grant_type=pkce");
        request.Content = JsonContent.Create(new PkceRequest(code, verifier), SupabaseJson.Default.PkceRequest);
        return await SessionAsync(request, cancel);
    }

    /// <summary>A new session for the same account, in exchange for the old one's refresh token.</summary>
    public async Task<SyncSession> RefreshAsync(SyncSession session, CancellationToken cancel)
    {
        using var request = Request("token?grant_type=refresh_token");
        request.Content = JsonContent.Create(new RefreshRequest(session.RefreshToken), SupabaseJson.Default.RefreshRequest);
        return await SessionAsync(request, cancel);
    }

    /// <summary>
    /// Ends the session on the server. The app has already forgotten it, so an answer that isn't
    /// a success, or no answer, changes nothing.
    /// </summary>
    public async Task SignOutAsync(SyncSession session)
    {
        using var request = Request("logout");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        try
        {
            using var response = await http.SendAsync(request);
        }
        catch (HttpRequestException)
        {
        }
    }

    private HttpRequestMessage Request(string path)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, _auth + path);
        request.Headers.Add("apikey", anonKey);
        return request;
    }

    private async Task<SyncSession> SessionAsync(HttpRequestMessage request, CancellationToken cancel)
    {
        using var response = await http.SendAsync(request, cancel);
        await SupabaseError.ThrowIfFailedAsync(response, cancel);
        var token = await response.Content.ReadFromJsonAsync(SupabaseJson.Default.TokenResponse, cancel)
            ?? throw new SyncException("The sign-in server sent no session.", response.StatusCode);
        return new SyncSession(token.AccessToken, token.RefreshToken, token.ExpiresAt, token.User.Id, token.User.Email ?? "");
    }

    private static int FreePort()
    {
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
