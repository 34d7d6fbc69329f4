/*
 * Immutable snapshot records for sync status display: LAN and cloud state, queue and file counts,
 * repair actions and the tablet offline queue.
 */
using System.Text.Json;

namespace LANBEVIA.App.Services;

public sealed record SyncDashboardSnapshot(
    string LanStatus,
    string CloudStatus,
    int QueueCount,
    int PendingFiles,
    int FailedFiles,
    DateTimeOffset? LastSuccessfulSync,
    string LastError,
    bool RepairRecommended);

public sealed record CloudRepairAction(string Id, string Label, bool Enabled);

public sealed record TabletOfflineQueueSnapshot(
    int WaitingDocuments,
    DateTimeOffset? LastSyncedAt,
    string ActionLabel);
