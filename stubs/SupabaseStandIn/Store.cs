// Stand-in for the Supabase database's snippets table and its push_snippets function, in memory.
namespace SupabaseStandIn;

internal sealed class Store
{
    private readonly Lock _lock = new();
    private readonly Dictionary<string, Dictionary<string, Row>> _rows = [];
    private readonly Dictionary<string, long> _revisions = [];

    /// <summary>A snapshot of one account's rows.</summary>
    public IEnumerable<Row> Rows(string userId)
    {
        lock (_lock)
        {
            return _rows.TryGetValue(userId, out var rows) ? rows.Values.ToList() : [];
        }
    }

    /// <summary>Stores each change in order under the account's next revision; a deletion keeps its row.</summary>
    public List<Row> Push(string userId, IEnumerable<Change> changes)
    {
        lock (_lock)
        {
            if (!_rows.TryGetValue(userId, out var rows)) _rows[userId] = rows = [];
            var stored = new List<Row>();
            foreach (var change in changes)
            {
                var revision = _revisions[userId] = _revisions.GetValueOrDefault(userId) + 1;
                var row = rows.TryGetValue(change.Id, out var old) && change.Deleted
                    ? old with { UpdatedAt = change.UpdatedAt, Deleted = true, Revision = revision }
                    : new Row(change.Id, change.Shortcut, change.ExpandedText, change.CreatedAt, change.UpdatedAt, change.Deleted, revision);
                rows[change.Id] = row;
                stored.Add(row);
            }
            return stored;
        }
    }
}
