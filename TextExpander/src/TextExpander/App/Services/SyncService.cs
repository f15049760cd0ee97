using System.Net.Http;
using System.Text.Json;
using Microsoft.UI.Dispatching;
using TextExpander.Core.Sync;

namespace TextExpander.App.Services;

/// <summary>
/// Everything cloud sync does inside the app — owns the session, the 60-second timer and the
/// upload-on-edit timer, and turns failures into status the window and the tray show. The
/// algorithm itself is the shared <see cref="SnippetSync"/>; this is the Windows part around it:
/// opening the browser, saving the token with DPAPI, and the local store to push edits from.
/// </summary>
internal sealed class SyncService
{
    /// How often the timer syncs at all.
    private static readonly TimeSpan Every = TimeSpan.FromMinutes(1);
    /// How long after the last edit we wait before uploading — a burst of typing is one upload.
    private static readonly TimeSpan AfterEdit = TimeSpan.FromSeconds(3);

    private readonly ISyncLocal _local;
    private readonly DispatcherQueueTimer _timer;
    private readonly DispatcherQueueTimer _editTimer;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(60) };
    private readonly SupabaseAuth _auth = new(new HttpClient(), SyncConfig.ServerUrl, SyncConfig.AnonKey);
    private SyncSession? _session;
    private CancellationTokenSource? _signIn;
    private bool _syncing, _again;

    /// What the window and the tray render, straight away.
    public SyncStatus Status { get; private set; } = new(null, false, false, null, null);

    /// Sent on the UI thread whenever the status changes.
    public event EventHandler? StatusChanged;

    public SyncService(ISyncLocal local, DispatcherQueue dispatcher)
    {
        _local = local;
        _timer = dispatcher.CreateTimer();
        _timer.Interval = Every;
        _timer.Tick += (_, _) => _ = SyncAsync();

        _editTimer = dispatcher.CreateTimer();
        _editTimer.Interval = AfterEdit;
        _editTimer.IsRepeating = false;
        _editTimer.Tick += (_, _) => _ = SyncAsync();
    }

    /// <summary>Load the saved session and start the timer. No session → it stays off.</summary>
    public async Task StartAsync()
    {
        _session = await SessionStore.LoadAsync();
        if (_session is not null)
            SetStatus(new(_session.Email, false, false, null, null));
        _timer.Start();
        await SyncAsync();
    }

    /// <summary>
    /// A snippet was just edited — upload soon rather than waiting for the timer. Called on the
    /// UI thread.
    /// </summary>
    public void NoteEdit()
    {
        _editTimer.Stop();
        _editTimer.Start();
    }

    /// Reconcile now. A sync already running finishes first and then this runs again, so the
    /// last edit never waits for the next timer tick. No session — it's off, nothing to do.
    public async Task SyncAsync()
    {
        if (_session is null) return;
        if (_syncing)
        {
            _again = true;
            return;
        }
        _syncing = true;
        try
        {
            do
            {
                _again = false;
                await SyncOnceAsync();
            } while (_again && _session is not null);
        }
        finally
        {
            _syncing = false;
        }
    }

    private async Task SyncOnceAsync()
    {
        var session = _session!;
        SetStatus(Status with { Syncing = true });
        try
        {
            var server = new SupabaseSyncServer(_http, SyncConfig.ServerUrl, SyncConfig.AnonKey, FreshTokenAsync);
            await SnippetSync.RunAsync(_local, server, session.UserId);
            if (_session is not null)
                SetStatus(Status with { Syncing = false, LastSynced = DateTimeOffset.Now, Error = null });
        }
        catch (SyncException e) when (e.SignedOut)
        {
            await ForgetSignInAsync();
            SetStatus(new(null, false, false, null, "Signed out. Sign in again to keep syncing."));
        }
        catch (Exception e) when (e is HttpRequestException or SyncException or TaskCanceledException or JsonException)
        {
            SetStatus(Status with { Syncing = false, Error = e is TaskCanceledException ? "The sync server didn't answer." : e.Message });
        }
    }

    /// <summary>
    /// A token that's still valid, refreshed and saved if it's due — what the sync calls before
    /// every request, so a long sync runs on one sign-in.
    /// </summary>
    private async Task<string> FreshTokenAsync(CancellationToken cancel)
    {
        if (_session is null) throw new SyncException("Signed out.");
        if (_session.Expiring)
        {
            _session = await _auth.RefreshAsync(_session, cancel);
            await SessionStore.SaveAsync(_session);
        }
        return _session.AccessToken;
    }

    /// <summary>Start syncing as this account. Opens the browser and waits for the sign-in to come back.</summary>
    public async Task SignInAsync()
    {
        _signIn?.Cancel();
        var attempt = _signIn = new CancellationTokenSource();
        SetStatus(Status with { SigningIn = true, Error = null });
        try
        {
            var session = await _auth.SignInWithGoogleAsync(url =>
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
                return Task.CompletedTask;
            }, attempt.Token);
            _session = session;
            await SessionStore.SaveAsync(session);
            SetStatus(new(session.Email, false, false, null, null));
            App.Instance?.ShowMainWindow();
            await SyncAsync();
        }
        catch (OperationCanceledException)
        {
            if (attempt == _signIn) SetStatus(Status with { SigningIn = false });
        }
        catch (Exception e) when (e is HttpRequestException or SyncException or JsonException or System.Net.Sockets.SocketException)
        {
            SetStatus(Status with { SigningIn = false, Error = e.Message });
        }
    }

    /// <summary>Stop syncing and forget the session. The snippets stay, and become plain rows again.</summary>
    public async Task SignOutAsync()
    {
        var session = _session;
        await ForgetSignInAsync();
        SetStatus(new(null, false, false, null, null));
        if (session is not null) await _auth.SignOutAsync(session);
    }

    private async Task ForgetSignInAsync()
    {
        _session = null;
        _editTimer.Stop();
        SessionStore.Delete();
        await _local.UpdateAsync(current => current with { State = null, Deletions = new Dictionary<string, long>() });
    }

    private void SetStatus(SyncStatus status)
    {
        Status = status;
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }
}
