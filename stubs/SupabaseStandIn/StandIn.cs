// Stand-in for Supabase's Auth and REST APIs: the routes the app's sync calls, in memory.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Json;

namespace SupabaseStandIn;

public static class StandIn
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        builder.Services.Configure<JsonOptions>(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        var app = builder.Build();
        var anonKey = app.Configuration["AnonKey"] ?? "local-anon-key";
        var accounts = new Accounts(app.Configuration["AccountEmail"] ?? "you@example.test");
        var store = new Store();

        // Every call carries the project's key, except the browser's visit to authorize.
        app.Use(async (context, next) =>
        {
            if (context.Request.Path != "/auth/v1/authorize" && context.Request.Headers["apikey"] != anonKey)
            {
                await Results.Json(new { message = "Invalid API key" }, statusCode: 401).ExecuteAsync(context);
                return;
            }
            await next(context);
        });

        // Sign-in: no provider page; the browser goes straight back with a one-time code.
        app.MapGet("/auth/v1/authorize", (string? redirect_to, string? code_challenge, string? code_challenge_method) =>
        {
            // Supabase Auth also accepts the plain code challenge method; this stub refuses
            // anything but s256 with a 400.
            if (redirect_to is null || code_challenge is null || !"s256".Equals(code_challenge_method, StringComparison.OrdinalIgnoreCase))
                return Results.Json(new { error = "invalid_request", error_description = "redirect_to and an s256 code_challenge are required" }, statusCode: 400);
            var code = accounts.NewCode(code_challenge);
            return Results.Redirect(redirect_to + (redirect_to.Contains('?') ? "&" : "?") + "code=" + Uri.EscapeDataString(code));
        });

        app.MapPost("/auth/v1/token", (string? grant_type, JsonElement body) =>
        {
            Session? session = grant_type switch
            {
                "pkce" => accounts.Exchange(Text(body, "auth_code"), Text(body, "code_verifier")),
                "refresh_token" => accounts.Refresh(Text(body, "refresh_token")),
                _ => null,
            };
            if (session is null)
                return Results.Json(new
                {
                    error = "invalid_grant",
                    error_description = grant_type == "refresh_token"
                        ? "Invalid Refresh Token: Refresh Token Not Found"
                        : "invalid flow state, no valid flow state found",
                }, statusCode: 400);
            return Results.Json(new
            {
                access_token = session.AccessToken,
                token_type = "bearer",
                expires_in = Accounts.Lifetime,
                expires_at = session.ExpiresAt,
                refresh_token = session.RefreshToken,
                user = new { id = session.UserId, email = accounts.Email },
            });
        });

        app.MapPost("/auth/v1/logout", (HttpRequest request) =>
            accounts.End(Bearer(request)) ? Results.NoContent() : Unauthorized());

        app.MapGet("/rest/v1/snippets", (HttpRequest request) =>
        {
            if (accounts.Find(Bearer(request)) is not { } session) return Unauthorized();
            var rows = store.Rows(session.UserId);
            var query = request.Query;
            if (query["revision"].ToString() is { Length: > 0 } filter)
            {
                // PostgREST accepts many operators on any column; this stub understands only gt.
                // on revision and rejects any other revision filter with a 400.
                if (!filter.StartsWith("gt.", StringComparison.Ordinal) || !long.TryParse(filter["gt.".Length..], out var after))
                    return Results.Json(new { message = $"unsupported filter revision={filter}" }, statusCode: 400);
                rows = rows.Where(r => r.Revision > after);
            }
            var order = query["order"].ToString();
            // PostgREST accepts any column and direction in order; this stub allows only
            // revision.asc, and an empty order still sorts by revision.
            if (order is not ("" or "revision.asc"))
                return Results.Json(new { message = $"unsupported order {order}" }, statusCode: 400);
            rows = rows.OrderBy(r => r.Revision);
            if (int.TryParse(query["limit"], out var limit)) rows = rows.Take(limit);
            return Results.Json(rows.ToList());
        });

        app.MapPost("/rest/v1/rpc/push_snippets", (HttpRequest request, PushBody body) =>
        {
            if (accounts.Find(Bearer(request)) is not { } session) return Unauthorized();
            return Results.Json(store.Push(session.UserId, body.Changes ?? []));
        });

        return app;
    }

    private static IResult Unauthorized() => Results.Json(new { message = "JWT expired or invalid" }, statusCode: 401);

    private static string? Bearer(HttpRequest request) =>
        request.Headers.Authorization.ToString() is { } value && value.StartsWith("Bearer ", StringComparison.Ordinal)
            ? value["Bearer ".Length..] : null;

    private static string? Text(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;

    internal static string Challenge(string verifier) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

public sealed record Change(string Id, string Shortcut, string ExpandedText, long CreatedAt, long UpdatedAt, bool Deleted);

public sealed record Row(string Id, string Shortcut, string ExpandedText, long CreatedAt, long UpdatedAt, bool Deleted, long Revision);

public sealed record PushBody(List<Change>? Changes);

internal sealed record Session(string UserId, string AccessToken, string RefreshToken, long ExpiresAt);
