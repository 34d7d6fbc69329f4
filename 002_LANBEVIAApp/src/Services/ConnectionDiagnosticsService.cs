/*
 * Builds the rows of the connection diagnostics screen. The rows draw on LAN sync, cloud sync,
 * settings, the path policy, the optional Drive archive, the data set's sync queue and an error
 * text passed in by the caller. CreateItems reads counts and live state fresh on each call,
 * BackupStatus picks one backup label, and NetworkLines reads the active IPv4 adapters from the
 * operating system. CreateTextReport turns the same rows into "Title: Detail" lines, so the screen
 * and the text report share one row builder.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;

namespace LANBEVIA.App.Services;

public sealed class ConnectionDiagnosticsService
{
    private readonly LanSyncService _lanSync;
    private readonly CloudSyncService _cloudSync;
    private readonly AppSettingsService _settings;
    private readonly LANBEVIAPathPolicy _paths;
    /// <summary>
    /// Null when no archive service is given. The last verified backup then reads "Never", and a
    /// hub reports "Optional, not configured".
    /// </summary>
    private readonly GoogleDriveSignedArchiveService? _archive;

    public ConnectionDiagnosticsService(LanSyncService lanSync, CloudSyncService cloudSync, AppSettingsService settings, LANBEVIAPathPolicy paths, GoogleDriveSignedArchiveService? archive = null)
    {
        _lanSync = lanSync;
        _cloudSync = cloudSync;
        _settings = settings;
        _paths = paths;
        _archive = archive;
    }

    public IReadOnlyList<InfoListItem> CreateItems(LANBEVIADataSet data, string lastCloudError)
    {
        var outputFolder = _paths.GetSignedRootFolder(data.SignedRootFolder);
        // Pending counts every item that is not Synced, so failed items appear in both totals. For
        // example, 3 Synced, 2 Failed and 1 other item give "3 pending | 2 failed".
        var pending = data.SyncQueue.Count(item => item.State != SyncState.Synced);
        var failed = data.SyncQueue.Count(item => item.State == SyncState.Failed);
        var approved = _lanSync.ApprovedDevices.Count(device => device.Approved);
        var pendingApproval = _lanSync.ApprovedDevices.Count(device => !device.Approved);
        var lines = NetworkLines().ToArray();

        // The LAN status checks the hub role first, then a peer address with a connection at the
        // current UTC time. An address with no live connection reads "Waiting for PC".
        var items = new List<InfoListItem>
        {
            new("App", $"{AppInfo.Current.Name} {AppVersionDisplay.DetailLabel}"),
            new("Device", $"{DeviceInfo.Current.Platform} | {DeviceInfo.Current.Manufacturer} {DeviceInfo.Current.Model} | OS {DeviceInfo.Current.VersionString}"),
            new("LAN", _lanSync.IsHub ? "PC ready" : _lanSync.HasPeerAddress && _lanSync.PeerStatus.IsConnected(DateTimeOffset.UtcNow) ? "Connected" : _lanSync.HasPeerAddress ? "Waiting for PC" : "Not paired"),
            new("LAN endpoint", _lanSync.IsHub ? _lanSync.PrimaryEndpoint() : _lanSync.HasPeerAddress ? _lanSync.PeerAddress : "Not paired"),
            new("Pairing", $"Code {_lanSync.PairingCode} | Approved tablets: {approved} | Waiting: {pendingApproval}"),
            new("Google Drive backup", BackupStatus()),
            new("Last verified backup", _archive?.LastVerifiedAt ?? "Never"),
            new("Sync queue", $"{pending} pending | {failed} failed | {data.SyncConflicts.Count(conflict => conflict.Resolution == "Pending")} conflicts"),
            new("Output folder", outputFolder),
            new("Last LAN error", string.IsNullOrWhiteSpace(lastCloudError) ? "None" : lastCloudError),
            new("Update source", _settings.EffectiveUpdateEndpoint),
            new("Network adapters", lines.Length == 0 ? "No active IPv4 adapter found." : string.Join(Environment.NewLine, lines.Take(8)))
        };
        return items;
    }

    /// <summary>
    /// Working cloud routing takes precedence over the archive. Otherwise only a hub reports
    /// archive state, checked in order: an upload in progress hides a reconnect need, and a
    /// reconnect need hides a stored error.
    /// </summary>
    private string BackupStatus()
    {
        if (AppSyncRoutingPolicy.WorkingCloudEnabled)
        {
            if (!_cloudSync.IsConfigured)
                return "Not connected";
            return MaskEndpoint(_cloudSync.Endpoint);
        }

        if (!_lanSync.IsHub)
            return "PC only";
        if (_archive is null || !_archive.IsConfigured)
            return "Optional, not configured";
        if (_archive.IsUploading)
            return "Uploading";
        if (_archive.RequiresReconnect)
            return "Reconnect";
        return string.IsNullOrWhiteSpace(_archive.LastError) ? "Connected" : "Retry needed";
    }

    public string CreateTextReport(LANBEVIADataSet data, string lastCloudError) => string.Join(Environment.NewLine, CreateItems(data, lastCloudError).Select(item => $"{item.Title}: {item.Detail}"));

    private static IReadOnlyList<string> NetworkLines()
    {
        var lines = new List<string>();
        try
        {
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces().Where(adapter => adapter.OperationalStatus == OperationalStatus.Up && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback))
            {
                var properties = adapter.GetIPProperties();
                var addresses = properties.UnicastAddresses
                    .Where(address => address.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(address => $"{address.Address}/{MaskBits(address.IPv4Mask)}")
                    .ToArray();
                if (addresses.Length == 0)
                    continue;
                var gateway = OperatingSystem.IsAndroid() ? "" : properties.GatewayAddresses.FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork)?.Address.ToString();
                lines.Add($"{adapter.Name}: {string.Join(", ", addresses)}" + (string.IsNullOrWhiteSpace(gateway) ? "" : $" | Gateway {gateway}"));
            }
        }
        catch (Exception ex)
        {
            lines.Add($"Network details unavailable: {ex.Message}");
        }
        return lines;
    }

    private static int MaskBits(System.Net.IPAddress? mask) => mask is null ? 0 : mask.GetAddressBytes().Sum(value => { var bits = 0; while (value != 0) { bits += value & 1; value >>= 1; } return bits; });

    /// <summary>
    /// Shortens an endpoint for display: "dropbox:Team/Docs" becomes "Dropbox:Team/Docs" and a bare
    /// "dropbox:" becomes "Dropbox". Any other value over 80 characters keeps its first 80 followed
    /// by "...".
    /// </summary>
    private static string MaskEndpoint(string? endpoint)
    {
        if (string.IsNullOrWhiteSpace(endpoint))
            return "Not configured";

        if (endpoint.StartsWith("dropbox:", StringComparison.OrdinalIgnoreCase))
        {
            var parts = endpoint.Split(':', 2);
            return parts.ElementAtOrDefault(1) is { } folder && !string.IsNullOrWhiteSpace(folder)
                ? $"Dropbox:{folder}"
                : "Dropbox";
        }

        return endpoint.Length <= 80 ? endpoint : $"{endpoint[..80]}...";
    }
}
