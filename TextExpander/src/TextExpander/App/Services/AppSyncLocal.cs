using TextExpander.Core.Sync;

namespace TextExpander.App.Services;

/// <summary>
/// The application's model as the sync engine's local state.
/// </summary>
internal sealed class AppSyncLocal(App app) : ISyncLocal
{
    public Task<SyncSnapshot> ReadAsync()
        => Task.FromResult(App.SyncSnapshotOf(app.Data));

    public Task UpdateAsync(Func<SyncSnapshot, SyncSnapshot> update)
    {
        app.ApplySynced(update);
        return Task.CompletedTask;
    }
}
