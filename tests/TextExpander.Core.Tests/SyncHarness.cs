using Microsoft.AspNetCore.Builder;
using TextExpander.Core.Sync;

namespace TextExpander.Core.Tests;

/// <summary>The Supabase stand-in on a free loopback port, for one test.</summary>
internal sealed class StandInServer : IAsyncDisposable
{
    public const string AnonKey = "test-anon-key";

    private readonly WebApplication _app;

    private StandInServer(WebApplication app) => _app = app;

    public string Url => _app.Urls.First();

    public HttpClient Http { get; } = new();

    public SupabaseAuth Auth => new(Http, Url, AnonKey);

    public static async Task<StandInServer> StartAsync()
    {
        var app = SupabaseStandIn.StandIn.Build(["--urls", "http://127.0.0.1:0", "--AnonKey", AnonKey]);
        await app.StartAsync();
        return new StandInServer(app);
    }

    /// <summary>What the "browser" was shown at the end of the last sign-in.</summary>
    public Task<string>? BrowserPage { get; private set; }

    /// <summary>Signs in the way the app does, with an HTTP GET that follows the redirects as the browser.</summary>
    public Task<SyncSession> SignInAsync(CancellationToken cancel = default) =>
        Auth.SignInWithGoogleAsync(uri =>
        {
            BrowserPage = Http.GetStringAsync(uri);
            return Task.CompletedTask;
        }, cancel);

    public SupabaseSyncServer ServerFor(SyncSession session) =>
        new(Http, Url, AnonKey, _ => Task.FromResult(session.AccessToken));

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        await _app.DisposeAsync();
    }
}

/// <summary>One device's store, as the app keeps it, for the sync engine.</summary>
internal sealed class Device : ISyncLocal
{
    public SyncSnapshot Data { get; set; } = new([], null, new Dictionary<string, long>());

    /// <summary>Runs between the network and the commit, as an edit on the device would.</summary>
    public Action? BeforeCommit { get; set; }

    public List<Snippet> Snippets => [.. Data.Snippets];

    public Task<SyncSnapshot> ReadAsync() => Task.FromResult(Data);

    public Task UpdateAsync(Func<SyncSnapshot, SyncSnapshot> update)
    {
        BeforeCommit?.Invoke();
        Data = update(Data) ?? Data;
        return Task.CompletedTask;
    }

    /// <summary>Edits the snippets the way the app's settings window saves them.</summary>
    public void Edit(Action<List<Snippet>> edit, long now = 1000)
    {
        var after = Data.Snippets.Select(s => s.Clone()).ToList();
        edit(after);
        var deletions = new Dictionary<string, long>(Data.Deletions);
        SnippetSync.NoteEdits(Data.Snippets, after, deletions, now);
        Data = Data with { Snippets = after, Deletions = deletions };
    }

    public string Show() => string.Join(", ", Data.Snippets.Select(s => $"{s.Shortcut}={s.ExpandedText}"));
}
