/*
 * Publishes and merges the shared cloud manifest and fetches signed PDF payloads, working against
 * Dropbox, Google Drive or any other endpoint reached through CreateRequest. A manifest upload
 * holds the manifest gate and reads the remote manifest with its revision. It three-way merges
 * local changes against that manifest, using a saved baseline, then writes conditionally on the
 * revision and retries on conflict; the published result becomes the next baseline. Signed
 * payloads go to a temporary file and are checked against the stored hash and size before being
 * written into place under asset ownership. Cloud operations share one gate and a quarantine flag,
 * and failed downloads are tracked with backoff.
 */
using CsvHelper;
using CsvHelper.Configuration;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;
using System.Buffers.Binary;
using System.Net;
using System.Net.Http;
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LANBEVIA.App.Services;

#pragma warning disable CA1416

public sealed partial class CloudSyncService : IBatchSyncTransport, IReceiptedSyncTransport
{
    /// <summary>
    /// Moves a Dropbox path with autorename off, so the target name is used exactly as given or the
    /// move fails.
    /// </summary>
    private async Task MoveDropboxPathAsync(string source, string target, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, _dropboxEndpoints.Api("2/files/move_v2"));
        AddDropboxAuthorization(request);
        request.Content = new StringContent(JsonSerializer.Serialize(new { from_path = source, to_path = target, autorename = false }, HeaderJsonOptions), Encoding.UTF8, "application/json");
        using var response = await SendCloudRequestAsync(request, cancellationToken);
        // A 409 whose source lookup is not_found counts as success only if the target already
        // exists, so repeating a move that already happened does not fail; every other response
        // goes through EnsureDropboxSuccessAsync.
        if (response.StatusCode == HttpStatusCode.Conflict && DropboxErrorIs(await response.Content.ReadAsStringAsync(cancellationToken), "from_lookup/not_found") && await DropboxPathExistsAsync(target, cancellationToken)) return;
        await EnsureDropboxSuccessAsync(response, "organise the GarriLin folder", cancellationToken);
    }

    /// <summary>
    /// Renames a Drive item; the parent parameters are added only when the parents differ, so equal
    /// parents give a pure rename. The access token is refreshed before the request is built.
    /// </summary>
    private async Task MoveDriveItemAsync(string id, string name, string oldParent, string newParent, CancellationToken cancellationToken)
    {
        await RefreshGoogleAccessTokenIfNeededAsync(cancellationToken);
        var url = $"https://www.googleapis.com/drive/v3/files/{Uri.EscapeDataString(id)}?fields=id,name&supportsAllDrives=true";
        if (oldParent != newParent) url += "&addParents=" + Uri.EscapeDataString(newParent) + "&removeParents=" + Uri.EscapeDataString(oldParent);
        using var request = new HttpRequestMessage(HttpMethod.Patch, url);
        AddGoogleDriveAuthorization(request);
        request.Content = new StringContent(JsonSerializer.Serialize(new { name }, JsonOptions), Encoding.UTF8, "application/json");
        using var response = await SendCloudRequestAsync(request, cancellationToken);
        await EnsureGoogleDriveSuccessAsync(response, "organise the GarriLin folder", cancellationToken);
    }

    /// <summary>
    /// Candidate sources are tried in order: the content-addressed payloads/{id}/{hash}.pdf path
    /// when the hash is valid, then the signed copy path, then the legacy path. Returns false when
    /// none yields a file. A size or hash mismatch throws IOException before anything is written,
    /// so the target is left as it was.
    /// </summary>
    private async Task<bool> TryDownloadSignedPayloadAsync(
        LANBEVIADocument document,
        string target,
        CancellationToken cancellationToken)
    {
        // Each call gets a fresh GUID file name, so concurrent downloads cannot collide; the
        // finally block deletes the file whether the download succeeded, returned false or threw.
        var temporaryDirectory = Path.Combine(
            _store.Paths.RootFolder,
            "verified-downloads");
        Directory.CreateDirectory(temporaryDirectory);
        var temporary = Path.Combine(
            temporaryDirectory,
            Guid.NewGuid().ToString("N") + ".pdf");
        try
        {
            // A valid hash must be exactly 64 hex digits, the length of a SHA-256 hex string.
            // Without one, the content-addressed path is skipped and the payload is written
            // unverified.
            var hashed = document.SignedPayloadHash.Length == 64 &&
                document.SignedPayloadHash.All(Uri.IsHexDigit);
            var downloaded = hashed &&
                await TryDownloadFileAsync(
                    $"payloads/{document.Id:N}/{document.SignedPayloadHash}.pdf",
                    temporary,
                    cancellationToken);
            // A rooted or blank SignedCopyPath is not used as a remote key; the path is derived
            // with CloudSignedPath instead.
            var remote = Path.IsPathRooted(document.SignedCopyPath) ||
                string.IsNullOrWhiteSpace(document.SignedCopyPath)
                    ? CloudSignedPath(document)
                    : document.SignedCopyPath;
            if (!downloaded)
                downloaded = await TryDownloadFileAsync(remote, temporary, cancellationToken);
            var legacyRemote = LegacyCloudSignedPath(document);
            // The legacy path is requested only when it differs from the path just tried, which
            // avoids a duplicate request for the same file.
            if (!downloaded && !string.Equals(remote, legacyRemote, StringComparison.Ordinal))
                downloaded = await TryDownloadFileAsync(
                    legacyRemote,
                    temporary,
                    cancellationToken);
            if (!downloaded) return false;
            if (hashed)
            {
                await using var verified = File.OpenRead(temporary);
                // The size check applies only when a positive size is recorded; zero skips it. The
                // hash comparison ignores case because Convert.ToHexString returns uppercase.
                if (document.SignedPayloadSizeBytes > 0 &&
                    verified.Length != document.SignedPayloadSizeBytes)
                    throw new IOException("Cloud document size did not match. The existing output was kept.");
                var actual = Convert.ToHexString(
                    await SHA256.HashDataAsync(verified, cancellationToken));
                if (!string.Equals(actual, document.SignedPayloadHash, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Cloud document checksum did not match. The existing output was kept.");
            }
            // The verification stream was disposed at the end of its block, so the file is
            // reopened from the start; ownership is acquired only after verification and is held
            // for the whole write.
            await using var source = File.OpenRead(temporary);
            await using var ownership = await _store.AcquireAssetOwnershipAsync(cancellationToken);
            await SyncedFileWriter.WriteAsync(
                source,
                target,
                cancellationToken,
                ownership);
            return true;
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// The file name is the SHA-256 hex of Endpoint plus "|" plus the credential fingerprint, so
    /// each endpoint and account pair keeps its own baseline. Switching accounts therefore never
    /// merges against another account's state. The value is recomputed on every access.
    /// </summary>
    private string CloudBaselinePath => Path.Combine(_store.Paths.RootFolder, "cloud-baselines",
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Endpoint + "|" + StableCredentialFingerprint()))) + ".json");

    private async Task SaveCloudBaselineAsync(
        LANBEVIADataSet manifest,
        CancellationToken cancellationToken)
    {
        await using var ownership = await _store.AcquireAssetOwnershipAsync(cancellationToken);
        // The cloud-baselines folder is created on demand; the write goes through SyncedFileWriter
        // under the ownership just acquired.
        var path = CloudBaselinePath; Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var stream = new MemoryStream(JsonSerializer.SerializeToUtf8Bytes(manifest, JsonOptions));
        await SyncedFileWriter.WriteAsync(stream, path, cancellationToken, ownership);
    }
    /// <summary>
    /// Returns null when no baseline exists yet, and callers treat that as having no prior cloud
    /// state. A malformed file raises JsonException.
    /// </summary>
    private async Task<LANBEVIADataSet?> LoadCloudBaselineAsync(CancellationToken cancellationToken) => File.Exists(CloudBaselinePath)
        ? JsonSerializer.Deserialize<LANBEVIADataSet>(await File.ReadAllTextAsync(CloudBaselinePath, cancellationToken), JsonOptions)
        : null;
    /// <summary>
    /// Copies only the department and company settings into an otherwise default dataset. Comparing
    /// two such projections as JSON detects settings changes while ignoring documents.
    /// </summary>
    private static LANBEVIADataSet CloudSettings(LANBEVIADataSet data) => new()
    {
        SectorNames = data.SectorNames,
        SectorVisibility = data.SectorVisibility,
        SectorParents = data.SectorParents,
        SectorIcons = data.SectorIcons,
        SectorTileColors = data.SectorTileColors,
        DeletedSectorIds = data.DeletedSectorIds,
        TabletHeaderText = data.TabletHeaderText,
        CompanyName = data.CompanyName,
        LogoFileName = data.LogoFileName,
        LogoImageBase64 = data.LogoImageBase64,
        DepartmentFolderRenames = data.DepartmentFolderRenames,
        SigningConfirmationText = data.SigningConfirmationText,
        CheckboxConfirmationText = data.CheckboxConfirmationText
    };

    /// <summary>
    /// Overlays the department settings onto data, normalizing tile colors through
    /// DepartmentTileColorPolicy. Unlike CloudSettings, it leaves TabletHeaderText, LogoFileName
    /// and LogoImageBase64 as they are in data.
    /// </summary>
    private static LANBEVIADataSet WithDepartmentSettings(LANBEVIADataSet data, LANBEVIADataSet departments) => data with
    {
        CompanyName = departments.CompanyName,
        SigningConfirmationText = departments.SigningConfirmationText,
        CheckboxConfirmationText = departments.CheckboxConfirmationText,
        SectorNames = departments.SectorNames,
        SectorVisibility = departments.SectorVisibility,
        SectorParents = departments.SectorParents,
        SectorIcons = departments.SectorIcons,
        SectorTileColors = DepartmentTileColorPolicy.NormalizeMap(departments.SectorTileColors),
        DeletedSectorIds = departments.DeletedSectorIds,
        DepartmentFolderRenames = departments.DepartmentFolderRenames
    };

    private LANBEVIADataSet MergeCloudPublication(
        LANBEVIADataSet incoming,
        LANBEVIADataSet remote,
        LANBEVIADataSet? baseline,
        LANBEVIADataSet? archiveFolderPlan)
    {
        // The primary hub is the only user interface that can deliberately
        // edit department/company settings.  A tablet may upload document
        // state from an older cached manifest, but cannot make unrelated
        // settings disappear or revert: for a tablet, department/company
        // settings always come from the latest manifest.
        if (!_isWindowsHub)
            incoming = WithDepartmentSettings(incoming, remote);
        // ToDictionary throws ArgumentException if the remote manifest holds two documents with
        // the same Id.
        var previousById = remote.Documents.ToDictionary(document => document.Id);
        // For a document whose signed state matches the remote copy exactly, the remote
        // SignedCopyPath is kept. Matching means SignedAt is present and equal, the hash is equal
        // ignoring case, and size and last queue item are equal. This is skipped when this service
        // already published that same UpdatedAt revision.
        incoming = incoming with
        {
            Documents = incoming.Documents.Select(document =>
                previousById.TryGetValue(document.Id, out var previous) &&
                !string.IsNullOrWhiteSpace(previous.SignedCopyPath) &&
                document.SignedAt.HasValue &&
                document.SignedAt == previous.SignedAt &&
                string.Equals(document.SignedPayloadHash, previous.SignedPayloadHash, StringComparison.OrdinalIgnoreCase) &&
                document.SignedPayloadSizeBytes == previous.SignedPayloadSizeBytes &&
                document.LastSignedQueueItemId == previous.LastSignedQueueItemId &&
                (!_publishedDocumentRevisions.TryGetValue(document.Id, out var published) ||
                 published != document.UpdatedAt)
                    ? document with { SignedCopyPath = previous.SignedCopyPath }
                    : document).ToArray()
        };
        // A hub on Dropbox or Google Drive with an archive folder plan then gets its archive paths
        // maintained on the merged result; every other case returns the merge unchanged.
        var merged = MergeManifest(incoming, remote, baseline);
        return _isWindowsHub && archiveFolderPlan is not null && (IsDropbox || IsGoogleDrive)
            ? WithMaintainedArchivePaths(merged, archiveFolderPlan)
            : merged;
    }

    /// <summary>
    /// Only the hub publishes its own settings, and only when a baseline exists to compare against.
    /// An upload is triggered when the local settings projection differs from the baseline
    /// projection as JSON.
    /// </summary>
    private async Task PublishLocalCloudSettingsAsync(CancellationToken cancellationToken)
    {
        if (!_isWindowsHub) return;
        var baseline = await LoadCloudBaselineAsync(cancellationToken);
        if (baseline is null) return;
        var current = CloudSettings(await _store.LoadAsync(cancellationToken));
        var priorSettings = CloudSettings(baseline);
        if (!JsonNode.DeepEquals(
            JsonSerializer.SerializeToNode(current, JsonOptions),
            JsonSerializer.SerializeToNode(priorSettings, JsonOptions)))
            await UploadManifestCoreAsync(cancellationToken, publishOwnSettings: true);
    }

    /// <summary>
    /// Writes the merged settings into the local store only if the local settings still equal what
    /// was published. If they changed during the upload, the newer local edit is kept. Loading and
    /// saving happen under one ownership, so no other asset writer can slip in between.
    /// </summary>
    private async Task AdoptPublishedSettingsAsync(
        LANBEVIADataSet publishedLocal,
        LANBEVIADataSet merged,
        CancellationToken cancellationToken)
    {
        if (!_isWindowsHub) return;
        await using var ownership = await _store.AcquireAssetOwnershipAsync(cancellationToken);
        var ownedStore = _store.WithAssetOwnership(ownership);
        var localNow = await ownedStore.LoadAsync(cancellationToken);
        if (JsonNode.DeepEquals(
            JsonSerializer.SerializeToNode(CloudSettings(localNow), JsonOptions),
            JsonSerializer.SerializeToNode(CloudSettings(publishedLocal), JsonOptions)))
            await ownedStore.SaveAsync(
                WorkspaceSettingsUpdate.Apply(localNow, merged),
                cancellationToken);
    }

    private async Task UploadManifestConditionallyAsync(LANBEVIADataSet incoming,
        CancellationToken cancellationToken, LANBEVIADataSet? archiveFolderPlan)
    {
        // The gate serializes manifest uploads in this service, so two uploads never read and
        // write against the same revision.
        await _manifestGate.WaitAsync(cancellationToken);
        try
        {
            if (IsGoogleDrive)
            {
                // Google Drive uses its own commit path and never enters the revision retry loop
                // below.
                await UploadDriveCommitAsync(incoming, cancellationToken, archiveFolderPlan);
                return;
            }
            // Optimistic concurrency loop. A revision conflict on attempts 0 to 3 waits 50, 100,
            // 150 and 200 ms before rereading. A conflict on attempt 4 fails the exception filter
            // and propagates, so the loop always returns or throws.
            for (var attempt = 0; attempt < 5; attempt++)
            {
                var (remote, revision) = await ReadVersionedManifestAsync(cancellationToken);
                var baseline = File.Exists(CloudBaselinePath) ? JsonSerializer.Deserialize<LANBEVIADataSet>(await File.ReadAllTextAsync(CloudBaselinePath, cancellationToken), JsonOptions) : null;
                // With no remote manifest, the incoming data is published as is; there is nothing
                // to merge against.
                var merged = remote is null ? incoming : MergeCloudPublication(incoming, remote, baseline, archiveFolderPlan);
                // When merging changes nothing, no write is made, but settings are still adopted
                // and the baseline is refreshed, so the next merge starts from what is published.
                if (remote is not null && JsonNode.DeepEquals(JsonSerializer.SerializeToNode(merged, JsonOptions), JsonSerializer.SerializeToNode(remote, JsonOptions)))
                {
                    await AdoptPublishedSettingsAsync(incoming, merged, cancellationToken);
                    await SaveCloudBaselineAsync(merged, cancellationToken);
                    return;
                }
                var payload = JsonSerializer.SerializeToUtf8Bytes(merged, JsonOptions); try
                {
                    // The read revision is passed along so that a remote change since the read
                    // surfaces as CloudRevisionConflictException rather than being overwritten.
                    await SaveManifestAsync(payload, revision, cancellationToken);
                    await AdoptPublishedSettingsAsync(incoming, merged, cancellationToken);
                    // The baseline is saved only after a successful write, so a failed upload
                    // leaves the previous baseline for the next three-way merge.
                    await SaveCloudBaselineAsync(merged, cancellationToken);
                    return;
                }
                catch (CloudRevisionConflictException) when (attempt < 4)
                {
                    await Task.Delay(50 * (attempt + 1), cancellationToken);
                }
            }
        }
        finally { _manifestGate.Release(); }
    }

    /// <summary>
    /// Placeholders are resolved both ways, the second pass using the already resolved incoming,
    /// before StoreSnapshotMerge.Merge runs from the root path. A missing baseline becomes an empty
    /// dataset, so every field is treated as new on both sides. Delivery receipts are merged
    /// separately by DeliveryReceiptPolicy.
    /// </summary>
    public static LANBEVIADataSet MergeManifest(LANBEVIADataSet incoming, LANBEVIADataSet remote, LANBEVIADataSet? baseline)
    {
        incoming = ReplaceRecoveryPlaceholders(incoming, remote);
        remote = ReplaceRecoveryPlaceholders(remote, incoming);
        var merged = JsonSerializer.Deserialize<LANBEVIADataSet>(StoreSnapshotMerge.Merge(JsonSerializer.SerializeToNode(baseline ?? new LANBEVIADataSet(), JsonOptions),
            JsonSerializer.SerializeToNode(incoming, JsonOptions),
            JsonSerializer.SerializeToNode(remote, JsonOptions), ""), JsonOptions)!;
        // Deletions win over edits and tombstones are only ever added. For example, if incoming
        // deletes A and remote deletes B, both leave Documents and DeletedDocumentIds becomes {A,
        // B}.
        var deleted = incoming.DeletedDocumentIds.Concat(remote.DeletedDocumentIds).ToHashSet();
        return merged with
        {
            Documents = merged.Documents.Where(d => !deleted.Contains(d.Id)).ToArray(),
            DeletedDocumentIds = deleted.ToArray(),
            DeliveryReceipts = DeliveryReceiptPolicy.Merge(
                remote.DeliveryReceipts,
                incoming.DeliveryReceipts)
        };
    }

    /// <summary>
    /// Swaps in the published version of each document that CloudRecoveryPolicy.CanReplace allows
    /// and keeps every other document. Duplicate Ids in published make ToDictionary throw.
    /// </summary>
    private static LANBEVIADataSet ReplaceRecoveryPlaceholders(
        LANBEVIADataSet current,
        LANBEVIADataSet published)
    {
        var publishedById = published.Documents.ToDictionary(
            document => document.Id);
        return current with
        {
            Documents = current.Documents.Select(document =>
                publishedById.TryGetValue(document.Id, out var existing) &&
                CloudRecoveryPolicy.CanReplace(current, document, existing)
                    ? existing
                    : document).ToArray()
        };
    }

    /// <summary>
    /// Returns (null, null) when the manifest is absent. Otherwise a revision is required, and an
    /// IOException is thrown if none came back, so an upload never proceeds without a revision to
    /// condition on. The cloud main folder is ensured before any read.
    /// </summary>
    private async Task<(LANBEVIADataSet? Remote, string? Revision)> ReadVersionedManifestAsync(CancellationToken cancellationToken)
    {
        await EnsureCloudMainFolderAsync(cancellationToken);
        if (IsDropbox)
        {
            await RefreshDropboxAccessTokenIfNeededAsync(cancellationToken);
            using var request = CreateDropboxContentRequest(_dropboxEndpoints.Content("2/files/download"), ManifestName, null);
            using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (response.StatusCode == HttpStatusCode.NotFound) return (null, null);
            // A 409 whose error is path/not_found means a first run with no manifest. Any other
            // 409 is handed to EnsureDropboxSuccessAsync, and EnsureSuccessStatusCode then rejects
            // any remaining non-success status.
            if (response.StatusCode == HttpStatusCode.Conflict && DropboxErrorIs(await response.Content.ReadAsStringAsync(cancellationToken), "path/not_found")) return (null, null);
            if (response.StatusCode == HttpStatusCode.Conflict) await EnsureDropboxSuccessAsync(response, "read sync changes", cancellationToken);
            response.EnsureSuccessStatusCode();
            // The ETag is read first and replaced by the rev field of the Dropbox-API-Result
            // header when present. Single throws if that header is repeated.
            var revision = response.Headers.ETag?.ToString(); if (IsDropbox && response.Headers.TryGetValues("Dropbox-API-Result", out var values)) { using var result = JsonDocument.Parse(values.Single()); revision = result.RootElement.GetProperty("rev").GetString(); } if (string.IsNullOrWhiteSpace(revision)) throw new IOException("Cloud did not return a file revision. The manifest was not overwritten.");
            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            return (await JsonSerializer.DeserializeAsync<LANBEVIADataSet>(source, JsonOptions, cancellationToken), revision);
        }
        if (IsGoogleDrive)
        {
            // A missing Drive file ID means no manifest exists yet, so no download request is
            // made.
            var fileId = await FindGoogleDriveFileIdAsync(ManifestName, false, cancellationToken);
            if (fileId is null) return (null, null);
            await RefreshGoogleAccessTokenIfNeededAsync(cancellationToken);
            using var drive = new HttpRequestMessage(HttpMethod.Get, "https://www.googleapis.com/drive/v3/files/" + Uri.EscapeDataString(fileId) + "?alt=media");
            AddGoogleDriveAuthorization(drive);
            using var driveResponse = await _httpClient.SendAsync(drive, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            // A 404 here means the file vanished between the lookup and the download, and it is
            // treated the same as absence.
            if (driveResponse.StatusCode == HttpStatusCode.NotFound) return (null, null);
            driveResponse.EnsureSuccessStatusCode();
            var driveRevision = driveResponse.Headers.ETag?.ToString();
            if (string.IsNullOrWhiteSpace(driveRevision)) throw new IOException("Cloud did not return a file revision. The manifest was not overwritten.");
            await using var driveSource = await driveResponse.Content.ReadAsStreamAsync(cancellationToken);
            return (await JsonSerializer.DeserializeAsync<LANBEVIADataSet>(driveSource, JsonOptions, cancellationToken), driveRevision);
        }
        using var fileRequest = CreateRequest(HttpMethod.Get, ManifestName);
        using var fileResponse = await _httpClient.SendAsync(fileRequest, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (fileResponse.StatusCode == HttpStatusCode.NotFound) return (null, null);
        fileResponse.EnsureSuccessStatusCode();
        // Other endpoints rely on the ETag alone as the revision.
        var fileRevision = fileResponse.Headers.ETag?.ToString();
        if (string.IsNullOrWhiteSpace(fileRevision)) throw new IOException("Cloud did not return a file revision. The manifest was not overwritten.");
        await using var stream = await fileResponse.Content.ReadAsStreamAsync(cancellationToken);
        return (await JsonSerializer.DeserializeAsync<LANBEVIADataSet>(stream, JsonOptions, cancellationToken), fileRevision);
    }

    /// <summary>
    /// Returns false for a body that is not JSON or has no string error_summary, so an unparseable
    /// error never matches. For example, expected "path/not_found" matches "path/not_found/..." but
    /// not "path/not_foundx".
    /// </summary>
    private static bool DropboxErrorIs(string details, string expected)
    {
        try
        {
            using var document = JsonDocument.Parse(details);
            if (!document.RootElement.TryGetProperty("error_summary", out var summary) ||
                summary.ValueKind != JsonValueKind.String) return false;
            var value = summary.GetString() ?? "";
            // Dropbox appends the precise leaf error, for example
            // "path/conflict/file", after the routed API family. Match the
            // top-level prefix so a changed folder cannot be mistaken for a
            // harmless missing file or an ordinary first-run absence.
            return value == expected || value.StartsWith(expected + "/", StringComparison.Ordinal);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    internal void QuarantineWorkspace()
    {
        // Volatile.Write makes the flag visible to other threads. Once it is set, every operation
        // run through RunCloudOperationAsync throws before its action starts.
        Volatile.Write(ref _workspaceQuarantined, true);
    }

    private void ThrowIfWorkspaceQuarantined()
    {
        // Quarantine is reported as OperationCanceledException, so callers see it as a
        // cancellation.
        if (Volatile.Read(ref _workspaceQuarantined))
            throw new OperationCanceledException(
                "Restore recovery is unresolved. Restart DocGarriLin to retry recovery.");
    }

    /// <summary>
    /// Runs a caller's operation under the same gate and quarantine check as internal cloud work;
    /// the one token serves both the wait and the operation.
    /// </summary>
    public Task RunExclusiveAsync(Func<CancellationToken, Task> operation, CancellationToken cancellationToken = default)
        => RunCloudOperationAsync(() => operation(cancellationToken), cancellationToken);

    private async Task RunCloudOperationAsync(Func<Task> action, CancellationToken cancellationToken)
    {
        await _cloudOperationGate.WaitAsync(cancellationToken);
        // The quarantine check runs only after the gate is taken, and the finally block releases
        // the gate even when the check throws.
        try { ThrowIfWorkspaceQuarantined(); await action(); } finally { _cloudOperationGate.Release(); }
    }

    private async Task<T> RunCloudOperationAsync<T>(Func<Task<T>> action, CancellationToken cancellationToken)
    {
        await _cloudOperationGate.WaitAsync(cancellationToken);
        try { ThrowIfWorkspaceQuarantined(); return await action(); } finally { _cloudOperationGate.Release(); }
    }
    /// <summary>
    /// Returns a snapshot ordered by next retry time, so the soonest retry comes first.
    /// </summary>
    public IReadOnlyList<CloudDownloadFailure> DownloadFailures =>
        _downloadFailures.Values.OrderBy(failure => failure.NextRetryAt).ToArray();
    /// <summary>
    /// Setting NextRetryAt to MinValue makes each failure due at once while keeping its attempt
    /// count. TryUpdate compares against the enumerated value, so an entry replaced concurrently is
    /// not overwritten.
    /// </summary>
    public void RetryFailedDownloads()
    {
        foreach (var (id, failure) in _downloadFailures)
            _downloadFailures.TryUpdate(id,
                failure with { NextRetryAt = DateTimeOffset.MinValue }, failure);
    }
    /// <summary>
    /// Attempts keep counting only while the document revision (UpdatedAt) is unchanged; a new
    /// revision restarts at 1. For example, a third failure at the same revision sets attempts to 3
    /// and the next retry to now plus BackoffDelay(3).
    /// </summary>
    private void RecordDownloadFailure(LANBEVIADocument document, string message)
    {
        var attempts = _downloadFailures.TryGetValue(document.Id, out var previous) &&
            previous.Revision == document.UpdatedAt
                ? previous.Attempts + 1
                : 1;
        _downloadFailures[document.Id] = new CloudDownloadFailure(
            document.Id, document.OriginalFileName, message, document.UpdatedAt,
            attempts, DateTimeOffset.UtcNow.Add(SyncDiagnosticsService.BackoffDelay(attempts)));
        SetDownloadState(document.Id, "Failed");
    }
    /// <summary>
    /// Counts the documents whose download state is exactly "Downloading".
    /// </summary>
    public int ActiveDownloads => _downloadStates.Count(pair => pair.Value == "Downloading");
}
