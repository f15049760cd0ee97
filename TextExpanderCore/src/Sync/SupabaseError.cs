using System.Net.Http;
using System.Text.Json;

namespace TextExpander.Core.Sync;

/// <summary>Turns a Supabase answer that isn't a success into a <see cref="SyncException"/>.</summary>
internal static class SupabaseError
{
    public static async Task ThrowIfFailedAsync(HttpResponseMessage response, CancellationToken cancel)
    {
        if (response.IsSuccessStatusCode) return;
        var body = await response.Content.ReadAsStringAsync(cancel);
        throw new SyncException(MessageOf(body) ?? $"The sync server answered {(int)response.StatusCode} {response.ReasonPhrase}.",
            response.StatusCode);
    }

    /// <summary>The REST API says "message"; the Auth API says "msg", "error_description" or "error".</summary>
    private static string? MessageOf(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            foreach (var name in (string[])["message", "msg", "error_description", "error"])
                if (doc.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
                    return value.GetString();
            return null;
        }
        catch (JsonException)
        {
            return body.Length > 0 ? body : null;
        }
    }
}
