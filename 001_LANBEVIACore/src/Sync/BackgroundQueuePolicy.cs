/*
 * Decides from a loaded data set whether background upload work exists or is due. Private drafts
 * and deleted documents are never counted.
 */
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.Core.Sync;

public static class BackgroundQueuePolicy
{
    public static bool ConnectionReady(
        string? endpoint,
        bool configured,
        bool reconnect,
        bool pendingPairing,
        bool lanPeer) =>
        lanPeer;

    public static bool HasPendingUploads(LANBEVIADataSet data) =>
        PendingUploads(data).Any();

    public static bool HasDueUploads(LANBEVIADataSet data, DateTimeOffset now) =>
        PendingUploads(data).Any(item =>
            item.State != SyncState.Failed ||
            item.UpdatedAt.Add(SyncDiagnosticsService.BackoffDelay(item.Attempts)) <= now);

    private static IEnumerable<SyncQueueItem> PendingUploads(LANBEVIADataSet data)
    {
        var excluded = data.Documents.Where(document => document.IsPrivateDraft)
            .Select(document => document.Id)
            .Concat(data.DeletedDocumentIds)
            .ToHashSet();
        // Items in any state except Synced count as pending.
        return data.SyncQueue.Where(item =>
            item.State != SyncState.Synced &&
            !excluded.Contains(item.DocumentId));
    }
}
