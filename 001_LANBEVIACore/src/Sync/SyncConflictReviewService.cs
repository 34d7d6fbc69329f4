/*
 * Loads the stored data set and turns its sync conflicts into a review snapshot, joining each
 * conflict to its document by id for a display name and sector. The static CreateSnapshot does all
 * the work, so it can run on a data set already in memory. The async method only loads the data
 * and then calls it. The pending and resolved counts are taken from the finished item list.
 */
using LANBEVIA.Core.Storage;

namespace LANBEVIA.Core.Sync;

public sealed class SyncConflictReviewService
{
    private readonly JsonDocumentStore _store;

    public SyncConflictReviewService(JsonDocumentStore store)
    {
        _store = store;
    }

    public async Task<SyncConflictReviewSnapshot> CreateSnapshotAsync(CancellationToken cancellationToken = default)
    {
        var data = await _store.LoadAsync(cancellationToken);
        return CreateSnapshot(data);
    }

    public static SyncConflictReviewSnapshot CreateSnapshot(LANBEVIADataSet data)
    {
        // A bool sorted descending puts true first, so conflicts whose Resolution is exactly
        // "Pending" (case-sensitive) come before all others, newest DetectedAt first within each
        // group.
        var items = data.SyncConflicts
            .OrderByDescending(conflict => conflict.Resolution == "Pending")
            .ThenByDescending(conflict => conflict.DetectedAt)
            .Select(conflict =>
            {
                // This is a linear search for each conflict. When no document matches, document
                // stays null, the file name falls back and Department becomes an empty string.
                var document = data.Documents.FirstOrDefault(item => item.Id == conflict.DocumentId);
                // A non-blank LocalFileName wins, then the document's OriginalFileName, then
                // "Unknown document".
                var fileName = string.IsNullOrWhiteSpace(conflict.LocalFileName)
                    ? document?.OriginalFileName ?? "Unknown document"
                    : conflict.LocalFileName;
                // Only a strictly later remote time counts as newer, so equal timestamps report
                // the local copy as newer.
                var summary = conflict.RemoteUpdatedAt > conflict.LocalUpdatedAt
                    ? "Cloud copy is newer"
                    : "Local copy is newer";
                return new SyncConflictReviewItem(
                    conflict.Id,
                    conflict.DocumentId,
                    fileName,
                    document?.Sector ?? "",
                    conflict.Source,
                    conflict.LocalUpdatedAt,
                    conflict.RemoteUpdatedAt,
                    conflict.Resolution,
                    conflict.Resolution == "Pending",
                    summary);
            })
            .ToArray();

        // Every item lands in exactly one of the two counts, so PendingCount plus ResolvedCount
        // always equals Items.Count.
        return new SyncConflictReviewSnapshot(
            items.Count(item => item.IsPending),
            items.Count(item => !item.IsPending),
            items);
    }
}

public sealed record SyncConflictReviewSnapshot(
    int PendingCount,
    int ResolvedCount,
    IReadOnlyList<SyncConflictReviewItem> Items)
{
    public bool HasPendingConflicts => PendingCount > 0;
}

public sealed record SyncConflictReviewItem(
    Guid ConflictId,
    Guid DocumentId,
    string FileName,
    string Department,
    string Source,
    DateTimeOffset LocalUpdatedAt,
    DateTimeOffset RemoteUpdatedAt,
    string Resolution,
    bool IsPending,
    string Summary);
