/*
 * Immutable summary of the sync queue: item counts by state, pending bytes, next retry, recent
 * items, last error.
 */
namespace LANBEVIA.Core.Sync;

using LANBEVIA.Core.Models;

public sealed record SyncDiagnosticsSnapshot(
    int PendingCount,
    int FailedCount,
    int SyncedCount,
    int DuplicatePayloadCount,
    long PendingBytes,
    DateTimeOffset? NextRetryAt,
    IReadOnlyList<SyncQueueItem> RecentItems)
{
    public string LastError { get; init; } = "";
}
