/*
 * Turns sync queue state into what a status view shows: a headline, the counts, the pending byte
 * total and up to ten recent items, each with a status line. One path takes a snapshot from the
 * diagnostics service, and the other computes the same counts straight from a loaded data set.
 * Both end in the same mapping, so their headline and status text rules match.
 */
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;

namespace LANBEVIA.App.Services;

public sealed class SyncQueuePresentationService
{
    private readonly SyncDiagnosticsService _diagnostics;

    public SyncQueuePresentationService(SyncDiagnosticsService diagnostics)
    {
        _diagnostics = diagnostics;
    }

    public async Task<SyncQueuePresentationSnapshot> CreateSnapshotAsync(
        CancellationToken cancellationToken = default)
        => CreateSnapshot(await _diagnostics.CreateSnapshotAsync(cancellationToken));

    /// <summary>
    /// Maps each recent item to a display item with its status text, and picks the headline by
    /// priority: failures first, then pending, then "Synced". With 2 failed and 5 pending the
    /// headline is "2 sync issue(s)", and the pending count is not shown in it.
    /// </summary>
    public static SyncQueuePresentationSnapshot CreateSnapshot(SyncDiagnosticsSnapshot snapshot)
    {
        var items = snapshot.RecentItems
            .Select(item => new SyncQueueDisplayItem(
                item.Id,
                item.DocumentId,
                item.Operation,
                item.State,
                item.Attempts,
                item.LastError,
                item.PayloadSizeBytes,
                item.UpdatedAt,
                CreateStatusText(item)))
            .ToArray();
        var headline = snapshot.FailedCount > 0
            ? $"{snapshot.FailedCount} sync issue(s)"
            : snapshot.PendingCount > 0
                ? $"{snapshot.PendingCount} pending"
                : "Synced";
        return new SyncQueuePresentationSnapshot(
            headline,
            snapshot.PendingCount,
            snapshot.FailedCount,
            snapshot.SyncedCount,
            snapshot.PendingBytes,
            snapshot.NextRetryAt,
            items);
    }

    /// <summary>
    /// Computes the counts locally and reuses the other overload, passing zero and null for the two
    /// values it does not compute.
    /// </summary>
    public static SyncQueuePresentationSnapshot CreateSnapshot(LANBEVIADataSet data)
    {
        // In-progress items count as pending, so an upload that is under way still keeps the
        // headline off "Synced".
        var pending = data.SyncQueue.Count(item => item.State is SyncState.Pending or SyncState.InProgress);
        var failed = data.SyncQueue.Count(item => item.State == SyncState.Failed);
        var synced = data.SyncQueue.Count(item => item.State == SyncState.Synced);
        // Failed items still count toward pending bytes, and negative payload sizes are clamped to
        // zero so they cannot lower the total.
        var pendingBytes = data.SyncQueue
            .Where(item => item.State != SyncState.Synced)
            .Sum(item => Math.Max(0, item.PayloadSizeBytes));
        // Only the ten most recently updated items are kept, newest first.
        var recent = data.SyncQueue
            .OrderByDescending(item => item.UpdatedAt)
            .Take(10)
            .ToArray();
        return CreateSnapshot(new SyncDiagnosticsSnapshot(
            pending,
            failed,
            synced,
            0,
            pendingBytes,
            null,
            recent));
    }

    /// <summary>
    /// A failed item shows its own error text when it has one, and "Needs retry" otherwise. Any
    /// state not listed falls back to its enum name.
    /// </summary>
    private static string CreateStatusText(SyncQueueItem item)
    {
        if (item.State == SyncState.Failed && !string.IsNullOrWhiteSpace(item.LastError))
        {
            return item.LastError;
        }

        return item.State switch
        {
            SyncState.Pending => "Waiting to upload",
            SyncState.InProgress => "Syncing",
            SyncState.Synced => "Synced",
            SyncState.Failed => "Needs retry",
            _ => item.State.ToString()
        };
    }
}
