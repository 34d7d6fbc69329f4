/*
 * Builds a support package: it loads the stored data set, writes a JSON summary of device, app,
 * sync settings, sectors, documents and the sync queue into a scratch folder under the cache
 * directory, and copies in the audit and crash logs when they exist. It then zips that folder into
 * a timestamped archive and deletes the folder. The scratch folder is rebuilt on every call, so
 * the archive holds only the files from the current run. The caller gets back the archive path and
 * owns the zip file from then on.
 */
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;
using System.IO.Compression;
using System.Text.Json;

namespace LANBEVIA.App.Services;

public sealed class SupportPackageService
{
    /// <summary>
    /// Preference key read to report the last cloud sync time; an empty string is reported when it
    /// has never been stored.
    /// </summary>
    private const string CloudLastSyncPreferenceKey = "garrilin.cloud.lastSyncUtc";
    private readonly JsonDocumentStore _store;
    private readonly INetworkStatus _networkStatus;
    private readonly LanSyncService _lanSync;
    private readonly CloudSyncService _cloudSync;
    private readonly CrashLogService _crashLog;

    public SupportPackageService(
        JsonDocumentStore store,
        INetworkStatus networkStatus,
        LanSyncService lanSync,
        CloudSyncService cloudSync,
        CrashLogService crashLog)
    {
        _store = store;
        _networkStatus = networkStatus;
        _lanSync = lanSync;
        _cloudSync = cloudSync;
        _crashLog = crashLog;
    }

    /// <summary>
    /// Returns the full path of the new zip in the cache directory. The steps run in order: data
    /// load, folder reset, summary write, log copies, zip, folder delete.
    /// </summary>
    public async Task<string> CreateAsync(CancellationToken cancellationToken = default)
    {
        var data = await _store.LoadAsync(cancellationToken);
        var folder = Path.Combine(FileSystem.CacheDirectory, "GarriLinSupport");
        // Clears leftovers from an earlier run, for example one that failed before its cleanup, so
        // stale files never enter this archive.
        if (Directory.Exists(folder))
        {
            Directory.Delete(folder, true);
        }

        Directory.CreateDirectory(folder);
        // Anonymous object serialized as is; the Web defaults used below write member names in
        // camelCase, so Model appears as "model".
        var summary = new
        {
            generatedAtUtc = DateTimeOffset.Now,
            DeviceInfo.Current.Model,
            DeviceInfo.Current.Manufacturer,
            DeviceInfo.Current.Platform,
            DeviceInfo.Current.VersionString,
            AppInfo.Current.Name,
            BuildNumber = AppVersionDisplay.InformationalVersion,
            online = _networkStatus.IsOnline,
            lanConfigured = _lanSync.HasPeerAddress,
            lanPeer = Redact(_lanSync.PeerAddress),
            cloudConfigured = _cloudSync.IsConfigured,
            cloudEndpoint = Redact(_cloudSync.Endpoint),
            cloudLastSyncUtc = Preferences.Default.Get(CloudLastSyncPreferenceKey, string.Empty),
            sectors = data.Documents
                .GroupBy(document => document.Sector)
                .OrderBy(group => group.Key)
                .Select(group => new
                {
                    sector = group.Key,
                    total = group.Count(),
                    pending = group.Count(document => document.Status == LANBEVIA.Core.Models.DocumentStatus.ReadyToSign && !document.TabletDisabled),
                    signedToday = group.Count(document => document.SignedAt?.Date == DateTimeOffset.Now.Date),
                    recurring = group.Count(document => document.RecurrenceEnabled),
                    tabletDisabled = group.Count(document => document.TabletDisabled),
                    latestSignedAt = group.Max(document => document.SignedAt)
                }),
            documents = data.Documents.Select(document => new
            {
                document.Id,
                document.OriginalFileName,
                document.Sector,
                document.Status,
                document.TabletDisabled,
                document.CreatedAt,
                document.UpdatedAt,
                document.SignedAt,
                areaCount = document.Areas.Count,
                signatureAreaCount = document.Areas.Count(area => area.Kind is SignatureAreaKind.Signature),
                confirmationCount = document.Confirmations.Count,
                latestSigner = document.Confirmations.OrderByDescending(confirmation => confirmation.ConfirmedAt).FirstOrDefault()?.SignerName
            }),
            syncQueue = data.SyncQueue.Select(item => new
            {
                item.Id,
                item.DocumentId,
                item.Operation,
                item.State,
                item.Attempts,
                item.LastError,
                item.CreatedAt,
                item.UpdatedAt
            })
        };

        await File.WriteAllTextAsync(
            Path.Combine(folder, "support-summary.json"),
            JsonSerializer.Serialize(summary, new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true }),
            cancellationToken);

        // Written with the same serializer options as the summary, so this file repeats the
        // summary JSON as text.
        await File.WriteAllTextAsync(
            Path.Combine(folder, "diagnostics.txt"),
            BuildDiagnosticsText(summary),
            cancellationToken);

        // Optional logs are copied only if present, and overwrite any copy already in the folder.
        if (File.Exists(_store.Paths.AuditLogPath))
        {
            File.Copy(_store.Paths.AuditLogPath, Path.Combine(folder, "signature-audit.jsonl"), true);
        }

        if (File.Exists(_crashLog.CrashLogPath))
        {
            File.Copy(_crashLog.CrashLogPath, Path.Combine(folder, "crash-errors.log"), true);
        }

        // The name carries the timestamp to the second, so two packages made in the same second
        // share a name; the earlier one is deleted first, since creating a zip onto an existing
        // file throws.
        var zipPath = Path.Combine(FileSystem.CacheDirectory, $"DocGarriLin-support-{DateTimeOffset.Now:yyyyMMdd-HHmmss}.zip");
        if (File.Exists(zipPath))
        {
            File.Delete(zipPath);
        }

        // includeBaseDirectory false puts the files at the zip root rather than under a
        // GarriLinSupport folder.
        ZipFile.CreateFromDirectory(folder, zipPath, CompressionLevel.Optimal, includeBaseDirectory: false);
        Directory.Delete(folder, true);
        return zipPath;
    }

    private static string Redact(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var trimmed = value.Trim();
        return trimmed.Length <= 8
            ? "***"
            : trimmed[..4] + "..." + trimmed[^4..];
    }

    private static string BuildDiagnosticsText(object summary)
        => JsonSerializer.Serialize(summary, new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true });
}
