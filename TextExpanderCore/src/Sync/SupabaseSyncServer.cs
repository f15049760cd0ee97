using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace TextExpander.Core.Sync;

/// <summary>
/// The engine's server over Supabase: the REST API's <c>snippets</c> table for pulls and its
/// <c>push_snippets</c> database function for pushes. The access token is asked for before each
/// request, so a long sync can refresh on the way.
/// </summary>
public sealed class SupabaseSyncServer(
    HttpClient http, string url, string anonKey, Func<CancellationToken, Task<string>> accessToken) : ISyncServer
{
    private readonly string _rest = url.TrimEnd('/') + "/rest/v1/";

    public async Task<IReadOnlyList<SnippetRow>> PullAsync(long after, int limit, CancellationToken cancel)
    {
        using var request = await RequestAsync(HttpMethod.Get,
            $"snippets?revision=gt.{after}&order=revision.asc&limit={limit}", cancel);
        return await SendAsync(request, cancel);
    }

    public async Task<IReadOnlyList<SnippetRow>> PushAsync(IReadOnlyList<SnippetChange> changes, CancellationToken cancel)
    {
        using var request = await RequestAsync(HttpMethod.Post, "rpc/push_snippets", cancel);
        request.Content = JsonContent.Create(new PushRequest(changes), SupabaseJson.Default.PushRequest);
        return await SendAsync(request, cancel);
    }

    private async Task<HttpRequestMessage> RequestAsync(HttpMethod method, string path, CancellationToken cancel)
    {
        var request = new HttpRequestMessage(method, _rest + path);
        request.Headers.Add("apikey", anonKey);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await accessToken(cancel));
        return request;
    }

    private async Task<IReadOnlyList<SnippetRow>> SendAsync(HttpRequestMessage request, CancellationToken cancel)
    {
        using var response = await http.SendAsync(request, cancel);
        await SupabaseError.ThrowIfFailedAsync(response, cancel);
        return await response.Content.ReadFromJsonAsync(SupabaseJson.Default.ListSnippetRow, cancel) ?? [];
    }
}
