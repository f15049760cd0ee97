using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TextExpander.Core.Sync;

/// Merges this device's snippets with the server's, with no manual mode.
///
///   1. Read locally and fingerprint every snippet as it stood at the start.
///   2. Pull server changes page by page. A server row whose fingerprint
///      matches a local snippet that isn't Known yet is adopted instead of
///      uploaded, so an install's snippets from before sign-in don't become
///      a second copy of something already synced.
///   3. Collect local edits and deletions as changes.
///   4. Push, batching under 50 rows / 2 MB of text.
///   5. Keep the latest row per id by revision.
///   6. Commit through ISyncLocal.UpdateAsync. Snippets edited or deleted
///      locally while the network ran are left alone.
///
/// Revision advances past every pulled row, and past pushed rows only while
/// they are contiguous.
public static class SnippetSync {
    private const int PageSize = 50;
    private const int BatchSize = 50;
    private const long BatchText = 2_000_000;

    public static async Task<SyncResult> RunAsync(
        ISyncLocal local,
        ISyncServer server,
        string userId,
        Func<long>? now = null,
        CancellationToken cancel = default)
    {
        now ??= () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        var start = await local.ReadAsync();
        var saved = start.State;
        // Saved state is reused only for the same user. Otherwise Known starts empty, so every
        // local snippet is either adopted or uploaded. Known is copied so that commit-time edits
        // don't alter `saved`.
        var state = (saved?.UserId == userId)
            ? new SyncState { UserId = userId, Revision = saved.Revision, Known = new(saved.Known) }
            : new SyncState { UserId = userId };
        var startPrints = new Dictionary<string, string>();
        foreach (var s in start.Snippets)
            startPrints[s.Id] = Fingerprint(s);

        // ---- 2. Pull ----
        var pulled = new List<SnippetRow>();
        var since = state.Revision;
        while (true)
        {
            var page = await server.PullAsync(since, PageSize, cancel);
            pulled.AddRange(page);
            if (page.Count < PageSize) break;
            // The next page continues from the last row's revision. A page shorter than PageSize
            // ends the pull, including an empty one.
            since = page[^1].Revision;
        }

        // ---- Adoption candidates ----
        var serverByPrint = new Dictionary<string, SnippetRow>();
        // Only live server rows with ids unknown locally can be adopted. If two such rows share a
        // fingerprint, the later one wins.
        foreach (var row in pulled)
            if (!row.Deleted && !startPrints.ContainsKey(row.Id))
                serverByPrint[Fingerprint(row.Shortcut, row.ExpandedText)] = row;

        // ---- 3. Changes ----
        var localIds = start.Snippets.Select(s => s.Id).ToHashSet();
        var adopted = new HashSet<string>();
        var changes = new List<SnippetChange>();

        foreach (var sn in start.Snippets)
        {
            var print = startPrints[sn.Id];
            var unchanged = state.Known.TryGetValue(sn.Id, out var knownPrint)
                && knownPrint == print;
            if (unchanged) continue;
            // Removing the match means each server row is adopted by at most one local snippet.
            // Already-Known snippets are never adopted; they are uploaded as edits.
            if (!state.Known.ContainsKey(sn.Id) && serverByPrint.Remove(print, out _))
                adopted.Add(sn.Id);
            else
                changes.Add(new SnippetChange(sn.Id, sn.Shortcut, sn.ExpandedText, sn.CreatedAt,
                    sn.UpdatedAt ?? (knownPrint != null ? now() : sn.CreatedAt), false));
        }
        foreach (var id in state.Known.Keys.Where(id => !localIds.Contains(id)))
        {
            // A Known id missing locally becomes a tombstone. It takes the recorded deletion time,
            // or now if none was recorded.
            changes.Add(new SnippetChange(id, "", "", 0,
                start.Deletions.TryGetValue(id, out var t) ? t : now(), true));
        }

        // ---- 4. Push ----
        var pushed = new List<SnippetRow>();
        for (var i = 0; i < changes.Count;)
        {
            // A batch always takes at least one change, so a text over BatchText still goes up
            // alone. For example, 1.5 MB followed by 0.6 MB splits into two batches.
            var end = i + 1;
            var size = (long)changes[i].ExpandedText.Length;
            while (end < changes.Count && end - i < BatchSize
                && size + changes[end].ExpandedText.Length <= BatchText)
                size += changes[end++].ExpandedText.Length;
            pushed.AddRange(await server.PushAsync(changes.GetRange(i, end - i), cancel));
            i = end;
        }

        // ---- 5. Latest-per-id by revision; consume contiguity ----
        var latest = new Dictionary<string, SnippetRow>();
        foreach (var row in pulled.Concat(pushed))
            if (!latest.TryGetValue(row.Id, out var prev) || row.Revision > prev.Revision)
                latest[row.Id] = row;

        // Pulled rows cover everything up to their revision, so the maximum is safe to take.
        foreach (var row in pulled)
            state.Revision = Math.Max(state.Revision, row.Revision);
        // Pushed revisions count only while they continue without a gap. For example, from 10 with
        // 11, 12 and 14 pushed, Revision becomes 12, and 13 is pulled next time.
        foreach (var r in pushed.Select(r => r.Revision).Order())
            if (r == state.Revision + 1) state.Revision = r;

        // ---- 6. Commit ----
        await local.UpdateAsync(current =>
        {
            // Returning null leaves the store untouched when the account changed while the network
            // ran.
            if (current.State?.UserId != saved?.UserId) return null;   // signed out mid-sync

            var byId = new Dictionary<string, Snippet>();
            foreach (var s in current.Snippets)
                byId[s.Id] = s.Clone();

            // True when the snippet is as it stood at the start of the sync
            // (or is still absent, having been absent then too).
            bool UnchangedSinceStart(string id) =>
                !byId.TryGetValue(id, out var e) ? !startPrints.ContainsKey(id)
                    : startPrints.TryGetValue(id, out var p) && Fingerprint(e) == p;

            // The local duplicate is dropped. The adopted server row, absent at the start, is
            // added below under its own id.
            foreach (var id in adopted)
                if (UnchangedSinceStart(id))
                    byId.Remove(id);

            foreach (var row in latest.Values)
            {
                // Known follows the server even when a local edit is kept, so the next sync sees
                // the difference and uploads it.
                if (row.Deleted) state.Known.Remove(row.Id);
                else state.Known[row.Id] = Fingerprint(row.Shortcut, row.ExpandedText);
                if (!UnchangedSinceStart(row.Id)) continue;
                if (row.Deleted) { byId.Remove(row.Id); continue; }
                // Skip the rewrite when content and timestamp already match.
                if (byId.TryGetValue(row.Id, out var existing)
                    && Fingerprint(existing) == state.Known[row.Id]
                    && existing.UpdatedAt == row.UpdatedAt) continue;
                byId[row.Id] = new Snippet
                {
                    Id = row.Id, Shortcut = row.Shortcut, ExpandedText = row.ExpandedText,
                    CreatedAt = row.CreatedAt, UpdatedAt = row.UpdatedAt,
                };
            }

            // A tombstone survives only while its id is still Known, absent locally, and not yet
            // confirmed deleted by the server.
            var deletions = current.Deletions
                .Where(d => !byId.ContainsKey(d.Key)
                    && !(latest.TryGetValue(d.Key, out var l) && l.Deleted)
                    && state.Known.ContainsKey(d.Key))
                .ToDictionary(d => d.Key, d => d.Value);

            // Current order is kept, and new snippets are appended.
            var listed = current.Snippets.Where(s => byId.ContainsKey(s.Id))
                .Select(s => byId[s.Id]).ToList();
            listed.AddRange(byId.Values.Where(s => !listed.Contains(s)));

            return new SyncSnapshot(listed, state, deletions);
        });

        return new SyncResult(changes.Count, pulled.Count);
    }

    /// Set UpdatedAt on anything new or whose shortcut or text differs from
    /// `before`, and record a tombstone for what's gone.
    public static void NoteEdits(IReadOnlyList<Snippet> before, IEnumerable<Snippet> after,
        IDictionary<string, long> deletions, long now)
    {
        var old = new Dictionary<string, Snippet>();
        foreach (var s in before) old[s.Id] = s;
        var remaining = new HashSet<string>();
        foreach (var s in after)
        {
            remaining.Add(s.Id);
            if (!old.TryGetValue(s.Id, out var prev) || prev.Shortcut != s.Shortcut
                || prev.ExpandedText != s.ExpandedText) s.UpdatedAt = now;
        }
        // An id present in `before` but missing from `after` gets a tombstone at `now`.
        foreach (var id in old.Keys.Where(id => !remaining.Contains(id))) deletions[id] = now;
    }

    /// Uppercase hex of the first 12 bytes of SHA-256(shortcut NUL expandedText).
    public static string Fingerprint(string shortcut, string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(shortcut + "\0" + text)), 0, 12);

    private static string Fingerprint(Snippet snippet) =>
        Fingerprint(snippet.Shortcut, snippet.ExpandedText);
}
