using System.Net;
using TextExpander.Core.Sync;

namespace TextExpander.Core.Tests;

public sealed class SyncTests
{
    [Fact]
    public async Task AddEditAndDeleteReachTheOtherDevice()
    {
        await using var cloud = await StandInServer.StartAsync();
        var session = await cloud.SignInAsync();
        var laptop = new Device();
        var desktop = new Device();
        // Every sync runs with a clock fixed at 2000, so the only times that differ are those
        // passed to Device.Edit.
        async Task Sync(Device device) =>
            await SnippetSync.RunAsync(device, cloud.ServerFor(session), session.UserId, () => 2000);

        // CreatedAt travels with the row, as the desktop check below shows.
        laptop.Edit(s => s.Add(new Snippet { Id = "s1", Shortcut = "br", ExpandedText = "Best regards", CreatedAt = 5 }));
        await Sync(laptop);
        await Sync(desktop);
        Assert.Equal("br=Best regards", desktop.Show());
        Assert.Equal(5, desktop.Snippets[0].CreatedAt);

        desktop.Edit(s => s[0].ExpandedText = "Kind regards", now: 3000);
        await Sync(desktop);
        await Sync(laptop);
        Assert.Equal("br=Kind regards", laptop.Show());
        // The pulled row carries the desktop's edit time of 3000, not the sync clock of 2000.
        Assert.Equal(3000, laptop.Snippets[0].UpdatedAt);

        // Clearing the list turns the snippet into a deletion, which the next sync pushes.
        laptop.Edit(s => s.Clear(), now: 4000);
        await Sync(laptop);
        await Sync(desktop);
        Assert.Empty(desktop.Snippets);
        // Once its deletion is pushed, the laptop drops the tombstone, and after pulling it the
        // desktop no longer tracks the Id. Revision 3 matches the three pushed changes: the add,
        // the edit and the delete.
        Assert.Empty(laptop.Data.Deletions);
        Assert.Empty(desktop.Data.State!.Known);
        Assert.Equal(3, desktop.Data.State.Revision);
    }

    [Fact]
    public async Task SignInRefreshAndSignOut()
    {
        await using var cloud = await StandInServer.StartAsync();

        var session = await cloud.SignInAsync();
        Assert.Contains("close this tab", await cloud.BrowserPage!);
        Assert.Equal("you@example.test", session.Email);
        Assert.False(session.Expiring);

        // Refreshing keeps the same user but issues a new refresh token. The renewed access token
        // can pull, and the pull returns nothing because nothing has been pushed yet.
        var renewed = await cloud.Auth.RefreshAsync(session, CancellationToken.None);
        Assert.Equal(session.UserId, renewed.UserId);
        Assert.NotEqual(session.RefreshToken, renewed.RefreshToken);
        Assert.Empty(await cloud.ServerFor(renewed).PullAsync(0, 50, CancellationToken.None));
        // A refresh token works once, and a 400 about it means signing in again.
        var reused = await Assert.ThrowsAsync<SyncException>(() => cloud.Auth.RefreshAsync(session, CancellationToken.None));
        Assert.True(reused.SignedOut);

        // After sign-out the renewed access token is refused with 401, which SyncException reports
        // as signed out.
        await cloud.Auth.SignOutAsync(renewed);
        var after = await Assert.ThrowsAsync<SyncException>(() => cloud.ServerFor(renewed).PullAsync(0, 50, CancellationToken.None));
        Assert.Equal(HttpStatusCode.Unauthorized, after.Status);
        Assert.True(after.SignedOut);
    }

    [Fact]
    public async Task CancellingTheSignInEndsTheWait()
    {
        await using var cloud = await StandInServer.StartAsync();
        using var cancel = new CancellationTokenSource();

        // The browser callback opens nothing, so the sign-in would wait forever for its redirect
        // until the token cancels it.
        var waiting = cloud.Auth.SignInWithGoogleAsync(_ => Task.CompletedTask, cancel.Token);
        cancel.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => waiting);
    }

    [Fact]
    public async Task AWrongKeyIsRefusedWithTheServersMessage()
    {
        await using var cloud = await StandInServer.StartAsync();
        var session = await cloud.SignInAsync();
        // The wrong anon key still reaches the server despite the trailing slash. The server's own
        // error text becomes the exception message, and the refusal counts as signed out.
        var server = new SupabaseSyncServer(cloud.Http, cloud.Url + "/", "wrong", _ => Task.FromResult(session.AccessToken));

        var error = await Assert.ThrowsAsync<SyncException>(() => server.PushAsync([], CancellationToken.None));

        Assert.Equal("Invalid API key", error.Message);
        Assert.True(error.SignedOut);
    }

    [Fact]
    public async Task IdenticalSnippetsFromBeforeSignInAreAdoptedNotDoubled()
    {
        await using var cloud = await StandInServer.StartAsync();
        var session = await cloud.SignInAsync();
        var first = new Device();
        var second = new Device();
        first.Edit(s => s.Add(new Snippet { Id = "a", Shortcut = "ty", ExpandedText = "Thanks" }));
        second.Edit(s =>
        {
            s.Add(new Snippet { Id = "b", Shortcut = "ty", ExpandedText = "Thanks" });
            s.Add(new Snippet { Id = "c", Shortcut = "gm", ExpandedText = "Good morning" });
        });

        await SnippetSync.RunAsync(first, cloud.ServerFor(session), session.UserId);
        var result = await SnippetSync.RunAsync(second, cloud.ServerFor(session), session.UserId);

        // The second device's "ty" has the same shortcut and text as the first device's, so it
        // adopts Id "a" instead of uploading a copy. Only "gm" is uploaded, leaving two rows on
        // the server.
        Assert.Equal(1, result.Uploaded);
        // The adopted snippet ends up after the local-only one.
        Assert.Equal(["c", "a"], second.Snippets.Select(s => s.Id));
        Assert.Equal(2, (await cloud.ServerFor(session).PullAsync(0, 50, CancellationToken.None)).Count);
    }

    [Fact]
    public async Task AnEditMadeWhileTheSyncRunsIsKeptAndUploadedNextTime()
    {
        await using var cloud = await StandInServer.StartAsync();
        var session = await cloud.SignInAsync();
        var device = new Device();
        device.Edit(s => s.Add(new Snippet { Id = "a", Shortcut = "ty", ExpandedText = "Thanks" }));
        // BeforeCommit edits the snippet after the network round but before the commit, the way a
        // user editing during a sync would.
        device.BeforeCommit = () => device.Edit(s => s[0].ExpandedText = "Thank you", now: 5000);

        await SnippetSync.RunAsync(device, cloud.ServerFor(session), session.UserId);
        device.BeforeCommit = null;
        // The commit keeps the edit made during the sync instead of overwriting it with the pushed
        // version.
        Assert.Equal("ty=Thank you", device.Show());

        var next = await SnippetSync.RunAsync(device, cloud.ServerFor(session), session.UserId);
        // The kept edit, stamped 5000, is newer than what was pushed, so the next run uploads it.
        // A pull after revision 1 then returns just that row.
        Assert.Equal(1, next.Uploaded);
        var row = Assert.Single((await cloud.ServerFor(session).PullAsync(1, 50, CancellationToken.None)));
        Assert.Equal("Thank you", row.ExpandedText);
    }

    [Fact]
    public async Task MoreThanAPageIsPulledPageByPage()
    {
        await using var cloud = await StandInServer.StartAsync();
        var session = await cloud.SignInAsync();
        var writer = new Device();
        writer.Edit(s => s.AddRange(Enumerable.Range(0, 120).Select(i => new Snippet { Shortcut = $"s{i}", ExpandedText = $"{i}" })));
        await SnippetSync.RunAsync(writer, cloud.ServerFor(session), session.UserId);
        var reader = new Device();
        var counting = new Recorder(cloud.ServerFor(session));

        var result = await SnippetSync.RunAsync(reader, counting, session.UserId);

        Assert.Equal(120, result.Downloaded);
        // Pulls start after revisions 0, 50 and 100. The third page holds only 20 rows, and no
        // fourth pull follows.
        Assert.Equal([0L, 50L, 100L], counting.PulledAfter);
        Assert.Equal(120, reader.Snippets.Count);
        Assert.Equal(120, reader.Data.State!.Revision);
    }

    [Fact]
    public async Task RevisionAdvancesOnlyOverContiguousPushedRows()
    {
        // The device starts already synced at revision 10 for user "u", so its three new snippets
        // are pushed.
        var device = new Device { Data = new([], new SyncState { UserId = "u", Revision = 10 }, new Dictionary<string, long>()) };
        device.Edit(s => s.AddRange(new[] { "a", "b", "c" }.Select(id => new Snippet { Id = id, Shortcut = id })));
        // The pushed rows get revisions 11, 12 and 14. Because 13 was never seen, the stored
        // revision stops at 12, while all three Ids are still recorded as known.
        var server = new Scripted([11, 12, 14]);

        await SnippetSync.RunAsync(device, server, "u");

        Assert.Equal(12, device.Data.State!.Revision);
        Assert.Equal(3, device.Data.State.Known.Count);
    }

    [Fact]
    public async Task ABigPushIsSplitIntoBatches()
    {
        var device = new Device();
        device.Edit(s =>
        {
            s.AddRange(Enumerable.Range(0, 51).Select(i => new Snippet { Shortcut = $"s{i}" }));
            s.Add(new Snippet { Shortcut = "big", ExpandedText = new string('x', 1_500_000) });
            s.Add(new Snippet { Shortcut = "more", ExpandedText = new string('y', 600_000) });
        });
        var server = new Scripted([]);

        await SnippetSync.RunAsync(device, server, "u");

        // The first batch holds 50 small snippets. The 51st goes with the 1,500,000-character
        // snippet, and the 600,000-character snippet does not fit beside those, so it travels
        // alone.
        Assert.Equal([50, 2, 1], server.Batches);
    }

    /// <summary>Passes calls on to the real server and notes where each pull started.</summary>
    private sealed class Recorder(ISyncServer inner) : ISyncServer
    {
        /// <summary>
        /// Records the after value of each pull, in call order.
        /// </summary>
        public List<long> PulledAfter { get; } = [];

        public Task<IReadOnlyList<SnippetRow>> PushAsync(IReadOnlyList<SnippetChange> changes, CancellationToken cancel) =>
            inner.PushAsync(changes, cancel);

        public Task<IReadOnlyList<SnippetRow>> PullAsync(long after, int limit, CancellationToken cancel)
        {
            PulledAfter.Add(after);
            return inner.PullAsync(after, limit, cancel);
        }
    }

    /// <summary>A server with nothing to pull that gives pushed rows the revisions it is told.</summary>
    private sealed class Scripted(long[] revisions) : ISyncServer
    {
        /// <summary>
        /// Index of the next scripted revision. Once the scripted revisions run out, pushed rows
        /// get 0.
        /// </summary>
        private int _next;

        public List<int> Batches { get; } = [];

        public Task<IReadOnlyList<SnippetRow>> PushAsync(IReadOnlyList<SnippetChange> changes, CancellationToken cancel)
        {
            Batches.Add(changes.Count);
            // Echoes each change back as a row, handing out the scripted revisions in push order
            // across batches.
            IReadOnlyList<SnippetRow> rows = [.. changes.Select(c => new SnippetRow(c.Id, c.Shortcut, c.ExpandedText,
                c.CreatedAt, c.UpdatedAt, c.Deleted, _next < revisions.Length ? revisions[_next++] : 0))];
            return Task.FromResult(rows);
        }

        public Task<IReadOnlyList<SnippetRow>> PullAsync(long after, int limit, CancellationToken cancel) =>
            Task.FromResult<IReadOnlyList<SnippetRow>>([]);
    }
}
