/*
 * Loads the data set and summarizes the sync queue for display. The summary covers counts by
 * state, likely duplicate entries, bytes not yet synced, the earliest retry time among failed
 * items, the newest error message and the ten most recently updated entries. InProgress entries
 * are counted together with Pending. Retry times come from BackoffDelay applied to each failed
 * entry's last update.
 */
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.Core.Sync;

public sealed class SyncDiagnosticsService
{
    private readonly JsonDocumentStore _store;

    public SyncDiagnosticsService(JsonDocumentStore store)
    {
        _store = store;
    }

    public async Task<SyncDiagnosticsSnapshot> CreateSnapshotAsync(CancellationToken cancellationToken = default)
    {
        var data = await _store.LoadAsync(cancellationToken);
        var queue = data.SyncQueue;
        var pending = queue.Count(item => item.State is SyncState.Pending or SyncState.InProgress);
        var failed = queue.Count(item => item.State == SyncState.Failed);
        var synced = queue.Count(item => item.State == SyncState.Synced);
        // Entries that share document, operation and a non-blank payload hash form a group, and
        // only groups with two or more entries are kept.
        var duplicateGroups = from item in queue
                              where !string.IsNullOrWhiteSpace(item.PayloadHash)
                              group item by $"{item.DocumentId:N}|{item.Operation}|{item.PayloadHash}" into @group
                              where @group.Count() > 1
                              select @group;
        // Each group adds its size minus one, capped by its unsynced members. For example, three
        // entries with one unsynced add min(2, 1) = 1.
        var duplicateCandidates = duplicateGroups.Sum(group => Math.Min(group.Count() - 1, group.Count(item => item.State != SyncState.Synced)));
        // Failed entries count as unsent too, and negative sizes are clamped to 0 so they cannot
        // shrink the total.
        var bytesPending = queue
            .Where(item => item.State != SyncState.Synced)
            .Sum(item => Math.Max(0, item.PayloadSizeBytes));
        // MinValue marks "no failed entries" and is turned into null in the snapshot.
        var nextRetryAt = queue
            .Where(item => item.State == SyncState.Failed)
            .Select(item => item.UpdatedAt.Add(BackoffDelay(item.Attempts)))
            .DefaultIfEmpty(DateTimeOffset.MinValue)
            .Min();
        var lastError = queue
            .Where(item => item.State != SyncState.Synced && !string.IsNullOrWhiteSpace(item.LastError))
            .OrderByDescending(item => item.UpdatedAt)
            .Select(item => item.LastError)
            .FirstOrDefault();

        return new SyncDiagnosticsSnapshot(
            pending,
            failed,
            synced,
            duplicateCandidates,
            bytesPending,
            nextRetryAt == DateTimeOffset.MinValue ? null : nextRetryAt,
            queue.OrderByDescending(item => item.UpdatedAt).Take(10).ToArray())
        {
            LastError = lastError ?? ""
        };
    }

    public static TimeSpan BackoffDelay(int attempts)
    {
        // The delay doubles per attempt from one minute and is capped at an hour. Attempts 0 or 1
        // give 1 minute, 3 gives 4, and 7 would give 64 but is clamped to 60.
        var minutes = Math.Clamp(Math.Pow(2, Math.Max(0, attempts - 1)), 1, 60);
        return TimeSpan.FromMinutes(minutes);
    }
}
