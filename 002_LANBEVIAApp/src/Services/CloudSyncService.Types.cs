/*
 * Supports a cloud sync service that works with Dropbox and Google Drive. It verifies a Google
 * Drive archive by streaming it through a SHA-256 hash, and it defines the preference key groups
 * that make up a saved connection. It also rewrites folder prefixes in cloud paths and supplies
 * the record shapes and JSON settings for receipts, Drive change pages and manifest commits.
 */
using LANBEVIA.Core.Sync;
using LANBEVIA.Core.Storage;
using System.IO.Compression;
using System.Text.Json;
using QRCoder;

namespace LANBEVIA.App.Services;

public sealed partial class CloudSyncService : IBatchSyncTransport, IReceiptedSyncTransport
{
    /// <summary>
    /// Refreshes the Google token first, then downloads the file body by id. With
    /// ResponseHeadersRead the body is read as a stream, so a large archive is hashed chunk by
    /// chunk rather than held in memory.
    /// </summary>
    private async Task<(long Size, string Sha256, string Version)> ReadArchiveContentAsync(
        string id, CancellationToken cancellationToken)
    {
        await RefreshGoogleAccessTokenIfNeededAsync(cancellationToken);
        using var request = new HttpRequestMessage(
            HttpMethod.Get,
            $"https://www.googleapis.com/drive/v3/files/{Uri.EscapeDataString(id)}?alt=media");
        AddGoogleDriveAuthorization(request);
        using var response = await SendCloudRequestAsync(
            request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        await EnsureGoogleDriveSuccessAsync(response, "verify the signed archive", cancellationToken);
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(
            System.Security.Cryptography.HashAlgorithmName.SHA256);
        var buffer = new byte[81920];
        long length = 0;
        int read;
        // Each chunk feeds both the running hash and the byte count, so an empty file yields
        // length 0 and the hash of no data.
        while ((read = await stream.ReadAsync(buffer, cancellationToken)) > 0)
        {
            hash.AppendData(buffer, 0, read);
            length += read;
        }
        // Convert.ToHexString gives uppercase hex, so comparisons against this hash must match
        // that case; the version is the ETag header text, or null when the response has none.
        return (length, Convert.ToHexString(hash.GetHashAndReset()),
            response.Headers.ETag?.ToString());
    }

    /// <summary>
    /// The full set of preference keys that describe a cloud connection across both providers.
    /// </summary>
    private static readonly string[] ConnectionKeys =
    {
        "garrilin.cloud.endpoint", "garrilin.cloud.token", "garrilin.cloud.dropbox.refreshToken",
        "garrilin.cloud.dropbox.tokenExpiresAtUtc", "garrilin.dropbox.app.key",
        "garrilin.cloud.google.refreshToken", "garrilin.cloud.google.tokenExpiresAtUtc",
        "garrilin.cloud.google.clientId", "garrilin.cloud.google.clientSecret",
        "garrilin.cloud.google.native", "garrilin.cloud.google.session",
        "garrilin.cloud.google.native.account", "garrilin.cloud.connection.reason",
        "garrilin.cloud.connection.changed"
    };

    private static readonly string[] AppFolderNames =
    {
        "working", "templates", "signed", "payloads", "receipts", "pairing", "manifest-commits"
    };

    /// <summary>
    /// The subset of connection keys that belongs to a Dropbox connection.
    /// </summary>
    internal static readonly string[] DropboxArchiveConnectionKeys =
    {
        "garrilin.cloud.token", "garrilin.cloud.dropbox.refreshToken",
        "garrilin.cloud.dropbox.tokenExpiresAtUtc", "garrilin.dropbox.app.key",
        "garrilin.cloud.connection.reason", "garrilin.cloud.connection.changed", "garrilin.cloud.endpoint"
    };

    /// <summary>
    /// The subset of connection keys that belongs to a Google Drive connection, including the
    /// native sign-in and session entries.
    /// </summary>
    internal static readonly string[] GoogleDriveArchiveConnectionKeys =
    {
        "garrilin.cloud.token", "garrilin.cloud.google.refreshToken", "garrilin.cloud.google.clientSecret",
        "garrilin.cloud.google.clientId", "garrilin.cloud.google.tokenExpiresAtUtc",
        "garrilin.cloud.google.session", "garrilin.cloud.google.native",
        "garrilin.cloud.google.native.account", "garrilin.cloud.connection.reason",
        "garrilin.cloud.connection.changed", "garrilin.cloud.endpoint"
    };

    /// <summary>
    /// Only whole folder segments match: ("working/a.json", "working", "signed") gives
    /// "signed/a.json", while "working" alone or "workingx/a.json" comes back unchanged.
    /// </summary>
    internal static string ReplacePathPrefix(string path, string source, string target)
    {
        return !path.StartsWith(source + "/", StringComparison.Ordinal)
            ? path : target + path[source.Length..];
    }

    /// <summary>
    /// In-memory preferences: a missing key returns the caller's fallback, and removing an absent
    /// key does nothing.
    /// </summary>
    private sealed class SetupPreferences : ICloudSyncPreferences
    {
        private readonly Dictionary<string, string> _values = new();
        public string Get(string key, string fallback)
            => _values.GetValueOrDefault(key, fallback);
        public void Set(string key, string value) => _values[key] = value;
        public void Remove(string key) => _values.Remove(key);
    }

    private sealed record UploadReceipt(string Hash, DateTimeOffset UploadedAt);
    private sealed record TrackedDropboxInvitation(
        DropboxPairingInvitation Invitation, string DeviceId);

    private sealed record DriveChangesPage(
        IReadOnlyList<DriveChange> Changes, string? NextPageToken, string? NewStartPageToken);
    private sealed record DriveChange(string FileId, bool Removed, DriveChangedFile? File);
    private sealed record DriveChangedFile(IReadOnlyList<string>? Parents);
    private sealed record CachedDriveCommit(
        string Version, DriveManifestCommit Commit, long Size);
    private sealed record DriveManifestCommit(
        Guid Id, IReadOnlyList<Guid> Parents, LANBEVIADataSet Baseline, LANBEVIADataSet Data);

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; this copy also indents its
    /// output.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>
    /// Same web defaults without indentation, so the output stays compact.
    /// </summary>
    private static readonly JsonSerializerOptions HeaderJsonOptions =
        new(JsonSerializerDefaults.Web);
}
