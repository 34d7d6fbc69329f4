/*
 * Builds a health snapshot from one load of the local document store plus the current LAN, cloud
 * and archive service state. It counts sync queue items that are not synced, have failed, or are
 * in conflict, and checks the signed root folder. It subtracts capped penalties from 100 and pairs
 * the clamped score with LAN and cloud status text.
 */
using LANBEVIA.Core.Sync;

using LANBEVIA.Core.Storage;

namespace LANBEVIA.App.Services;

/// <summary>
/// Builds a small local health report. It intentionally performs only local
/// checks (paths, pairing state, queue/conflict counts, storage health).
/// </summary>
public sealed class GarriLinHealthService
{
    private readonly JsonDocumentStore _store;
    private readonly LanSyncService _lanSync;
    private readonly CloudSyncService _cloudSync;
    private readonly AppSettingsService _settings;
    private readonly GoogleDriveSignedArchiveService? _archive;

    public GarriLinHealthService(
        JsonDocumentStore store,
        LanSyncService lanSync,
        CloudSyncService cloudSync,
        AppSettingsService settings,
        GoogleDriveSignedArchiveService? archive = null)
    {
        _store = store;
        _lanSync = lanSync;
        _cloudSync = cloudSync;
        _settings = settings;
        _archive = archive;
    }

    public async Task<GarriLinHealthSnapshot> CreateSnapshotAsync(CancellationToken cancellationToken = default)
    {
        var data = await _store.LoadAsync(cancellationToken);
        // Anything not Synced counts here, so failed items are counted as pending too.
        var pending = data.SyncQueue.Count(item => item.State != LANBEVIA.Core.Models.SyncState.Synced);
        // An item counts as failed if its state is Failed or it has any non-blank LastError, even
        // if it has since synced.
        var failed = data.SyncQueue.Count(item => item.State == LANBEVIA.Core.Models.SyncState.Failed || !string.IsNullOrWhiteSpace(item.LastError));
        var conflicts = data.SyncConflicts.Count(conflict => conflict.Resolution == "Pending");
        var appFolder = _store.Paths.GetSignedRootFolder(data.SignedRootFolder);
        // If the folder is missing, this tries to create it, so taking a snapshot can create the
        // folder on disk.
        var folderReady = Directory.Exists(appFolder) || CanCreateFolder(appFolder);
        var cloudEnabled = AppSyncRoutingPolicy.WorkingCloudEnabled;
        var cloudReady = cloudEnabled && _cloudSync.IsConfigured;
        // A hub is always LAN-ready. Any other device needs a peer address and a peer status that
        // reports connected at the current UTC time.
        var lanReady = _lanSync.IsHub || (_lanSync.HasPeerAddress && _lanSync.PeerStatus.IsConnected(DateTimeOffset.UtcNow));

        // Each penalty has a cap, and the caps add up to 145, so the clamp below stops the score
        // going negative. For example, with everything ready, 3 pending, 1 failed and 2 conflicts:
        // 100 − 6 − 5 − 20 = 69.
        int score = 100;
        if (!folderReady) score -= 20;
        if (cloudEnabled && !cloudReady) score -= 15;
        if (!lanReady) score -= 10;
        if (pending > 0) score -= Math.Min(20, pending * 2);
        if (failed > 0) score -= Math.Min(25, failed * 5);
        if (cloudEnabled && _cloudSync.FailedDownloads > 0) score -= Math.Min(25, _cloudSync.FailedDownloads * 5);
        if (conflicts > 0) score -= Math.Min(30, conflicts * 10);
        return new GarriLinHealthSnapshot(
            Math.Clamp(score, 0, 100),
            lanReady ? "Configured" : _lanSync.HasPeerAddress ? "Waiting for PC" : "Not paired",
            !cloudEnabled ? ArchiveStatus() : cloudReady ? _cloudSync.FailedDownloads > 0 ? $"{_cloudSync.FailedDownloads} download(s) failed" : _cloudSync.IsDropbox ? "Dropbox configured" : "Cloud configured" : "Not configured",
            pending,
            failed,
            conflicts,
            appFolder,
            folderReady,
            _settings.AppearanceMode,
            AppVersionDisplay.Version,
            AppVersionDisplay.Build,
            DateTimeOffset.Now);
    }

    /// <summary>
    /// Checks run in this order, so a non-hub reports "PC only" without looking at the archive, and
    /// "Uploading" hides a needed reconnect or a last error. This text is used only when working
    /// cloud sync is disabled.
    /// </summary>
    private string ArchiveStatus() => !_lanSync.IsHub ? "PC only"
        : _archive is null || !_archive.IsConfigured ? "Optional, not configured"
        : _archive.IsUploading ? "Uploading"
        : _archive.RequiresReconnect ? "Reconnect"
        : !string.IsNullOrWhiteSpace(_archive.LastError) ? "Retry needed"
        : "Connected";

    /// <summary>
    /// Any exception from creating the folder gives false. On success the folder is left in place.
    /// </summary>
    private static bool CanCreateFolder(string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            return true;
        }
        catch
        {
            return false;
        }
    }
}

public sealed record GarriLinHealthSnapshot(int Score, string LanStatus, string CloudStatus, int PendingSyncItems, int FailedSyncItems, int PendingConflicts, string OutputFolder, bool OutputFolderReady, string AppearanceMode, string AppVersion, string AppBuild, DateTimeOffset CheckedAt);
