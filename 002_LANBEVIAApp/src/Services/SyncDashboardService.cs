/*
 * Summarises sync state for a dashboard. It combines a diagnostics snapshot with the LAN and cloud
 * services into one record: connection labels, queue counts, last successful sync time and an
 * error text.
 */
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Sync;

namespace LANBEVIA.App.Services;

public sealed class SyncDashboardService(SyncDiagnosticsService diagnostics, CloudSyncService cloudSync,
    LanSyncService lanSync, GoogleDriveSignedArchiveService? archive = null)
{
    public async Task<SyncDashboardSnapshot> CreateAsync(string lastError = "", CancellationToken cancellationToken = default)
    {
        var diagnostic = await diagnostics.CreateSnapshotAsync(cancellationToken);
        // The cast to nullable makes FirstOrDefault return null, not a default timestamp, when
        // nothing has synced.
        var lastSync = diagnostic.RecentItems.Where(item => item.State == SyncState.Synced)
            .Select(item => (DateTimeOffset?)item.UpdatedAt).OrderByDescending(value => value).FirstOrDefault();
        // Takes the first non-blank error among the failed items, in the order diagnostics returns
        // them.
        var recentError = diagnostic.RecentItems.Where(item => item.State == SyncState.Failed)
            .Select(item => item.LastError).FirstOrDefault(error => !string.IsNullOrWhiteSpace(error)) ?? "";
        // LAN shows Connected for a hub or a connected peer. When working cloud is disabled, a hub
        // shows the optional archive state and other devices show PC only. An error passed in by
        // the caller overrides the recent failed-item error. The alert flag is set by any failed
        // item or by a caller error.
        return new SyncDashboardSnapshot(
            lanSync.IsHub || (lanSync.HasPeerAddress && lanSync.PeerStatus.IsConnected(DateTimeOffset.UtcNow))
                ? "Connected" : "Not connected",
            !AppSyncRoutingPolicy.WorkingCloudEnabled
                ? (lanSync.IsHub
                    ? (archive?.IsConfigured == true ? "Connected" : "Optional, not configured")
                    : "PC only")
                : (cloudSync.IsConfigured ? "Configured" : "Not configured"),
            diagnostic.PendingCount + diagnostic.FailedCount, diagnostic.PendingCount,
            diagnostic.FailedCount, lastSync,
            string.IsNullOrWhiteSpace(lastError) ? recentError : lastError,
            diagnostic.FailedCount > 0 || !string.IsNullOrWhiteSpace(lastError));
    }
}
