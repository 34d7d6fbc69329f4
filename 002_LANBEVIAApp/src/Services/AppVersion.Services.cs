/*
 * Builds plain plan, status and route objects for cloud repair, the tablet offline queue, customer
 * backup, cleanup, sync routing and diagnostics, and maps exceptions to user-facing text. The
 * classes do not call each other. Only CloudRepairActionService keeps a field, and it reads that
 * service's provider flags on each call. Both cloud-dependent choices check
 * AppSyncRoutingPolicy.WorkingCloudEnabled. With it off, repair shrinks to one reconnect action
 * and routing drops to LAN or the offline queue. The closing records only carry data.
 */
using LANBEVIA.Core.Storage;

namespace LANBEVIA.App.Services;

public sealed class CloudRepairActionService
{
    private readonly CloudSyncService _cloudSync;

    public CloudRepairActionService(CloudSyncService cloudSync) => _cloudSync = cloudSync;

    public IReadOnlyList<CloudRepairAction> CreateActions()
    {
        // With working cloud off, the single action always passes true and names Google Drive,
        // whatever provider is set.
        if (!LANBEVIA.Core.Sync.AppSyncRoutingPolicy.WorkingCloudEnabled)
        {
            return [new CloudRepairAction("Reconnect", "Connect Google Drive backup", true)];
        }

        // Google Drive wins when both provider flags are set, and with neither set the labels say
        // "Cloud".
        var provider = _cloudSync.IsGoogleDrive ? "Google Drive" : _cloudSync.IsDropbox ? "Dropbox" : "Cloud";
        // Reconnect always passes true, and every other action follows IsConfigured, so an
        // unconfigured service leaves Reconnect as the only true entry.
        return
        [
            new CloudRepairAction("Disconnect", $"Disconnect {provider}", _cloudSync.IsConfigured),
            new CloudRepairAction("Reconnect", $"Reconnect {provider}", true),
            new CloudRepairAction("UploadManifest", "Re-upload manifest", _cloudSync.IsConfigured),
            new CloudRepairAction("PullCloud", $"Pull from {provider}", _cloudSync.IsConfigured),
            new CloudRepairAction("Compare", "Compare local vs cloud", _cloudSync.IsConfigured),
            new CloudRepairAction("ResetFolder", "Reset cloud folder for this customer", _cloudSync.IsConfigured),
        ];
    }
}

public sealed class TabletOfflineQueueService
{
    public TabletOfflineQueueSnapshot Create(LANBEVIADataSet data)
    {
        // Only Pending entries count here, and only Synced entries feed lastSuccess.
        var pending = data.SyncQueue.Count(item => item.State is LANBEVIA.Core.Models.SyncState.Pending);
        // The nullable cast makes FirstOrDefault yield null rather than a default DateTimeOffset
        // when nothing has synced.
        var lastSuccess = data.SyncQueue
            .Where(item => item.State == LANBEVIA.Core.Models.SyncState.Synced)
            .OrderByDescending(item => item.UpdatedAt)
            .Select(item => (DateTimeOffset?)item.UpdatedAt)
            .FirstOrDefault();

        // Three pending gives "Sync now". Zero gives "Synced", even when lastSuccess is null.
        return new TabletOfflineQueueSnapshot(
            pending,
            lastSuccess,
            pending > 0 ? "Sync now" : "Synced");
    }
}

public sealed class CustomerBackupPlanService
{
    /// <summary>
    /// The logo counts as included when its base64 text is non-empty, and the department count
    /// comes from SectorNames.
    /// </summary>
    public CustomerBackupExportPlan CreatePlan(LANBEVIADataSet data, bool includeSecrets) =>
        new(
            DocumentCount: data.Documents.Count,
            DepartmentCount: data.SectorNames.Count,
            IncludesLogo: data.LogoImageBase64.Length > 0,
            IncludesSecrets: includeSecrets,
            Summary: includeSecrets
                ? "Settings and selected private tokens"
                : "Settings only. Private tokens excluded.");
}

public sealed class CleanupPlanService
{
    /// <summary>
    /// Days are held to 7 through 3650, so 0 becomes 7, 5000 becomes 3650 and 30 stays 30.
    /// </summary>
    public CleanupPlan CreatePlan(int retentionDays) =>
        new(
            Math.Clamp(retentionDays, 7, 3650),
            ["Temporary files", "Old sync queue entries", "Old backups", "Failed update downloads"]);
}

public sealed class SmartSyncPlannerService
{
    public SmartSyncRoute Choose(bool lanAvailable, bool cloudAvailable, bool internetAvailable)
    {
        // LAN is chosen whenever it is available, ahead of both cloud flags and the policy.
        if (lanAvailable)
        {
            return new SmartSyncRoute("LAN", "Fast local sync");
        }

        if (LANBEVIA.Core.Sync.AppSyncRoutingPolicy.WorkingCloudEnabled && cloudAvailable && internetAvailable)
        {
            return new SmartSyncRoute("Cloud", "Dropbox, Google Drive, or configured cloud sync");
        }

        return new SmartSyncRoute("OfflineQueue", "Save locally and upload after reconnection");
    }
}

public sealed class DiagnosticsPackagePlanService
{
    public DiagnosticsPackagePlan Create(bool includeCustomerFiles) =>
        new(
            ["Logs", "App version", "Sync status", "Configuration summary"],
            includeCustomerFiles);
}

public static class FriendlyErrorMessageService
{
    /// <summary>
    /// Checks run in order with case-insensitive substring matching, and the first match wins. A
    /// message holding both "bad request" and "Unauthorized" gets the rejected-setup text.
    /// Unmatched non-blank messages are returned unchanged, and blank ones get the generic retry
    /// text.
    /// </summary>
    public static string Translate(Exception exception)
    {
        var message = exception.Message;
        if (message.Contains("sharing violation", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("being used by another process", StringComparison.OrdinalIgnoreCase))
        {
            return "File is open in another program. Close it and retry.";
        }

        if (message.Contains("HTTP 400", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("400 Bad Request", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("bad request", StringComparison.OrdinalIgnoreCase))
        {
            return "Cloud login or folder setup was rejected. Disconnect and connect again.";
        }

        if (message.Contains("invalid_access_token", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("Unauthorized", StringComparison.OrdinalIgnoreCase))
        {
            return "Cloud login expired. Disconnect and connect again.";
        }

        return string.IsNullOrWhiteSpace(message)
            ? "The action could not be completed. Try again."
            : message;
    }
}

/// <summary>
/// Complete is set on its own and is not computed here from the steps' Passed values.
/// </summary>
public sealed record CustomerSetupStatus(
    IReadOnlyList<CustomerSetupStep> Steps,
    bool Complete);

public sealed record CustomerSetupStep(
    string Name,
    bool Passed,
    string Detail);

public sealed record UpdateSourceHealth(
    bool UpdateServerReachable,
    bool ManifestValid,
    bool WindowsPackageValid,
    bool AndroidPackageValid,
    DateTimeOffset LastChecked,
    string Endpoint,
    string LastError);

public sealed record ReleaseChannelOption(
    string Name,
    string Description,
    string Endpoint);
