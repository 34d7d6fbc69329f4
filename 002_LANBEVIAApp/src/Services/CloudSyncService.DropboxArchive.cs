using System.Diagnostics;
using System.Security.Cryptography;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using LANBEVIA.Core;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;

namespace LANBEVIA.App.Services;

public sealed partial class CloudSyncService : IBatchSyncTransport, IReceiptedSyncTransport {
    private async Task<bool> PollDropboxPairingCoreAsync(LanSyncService lan, CancellationToken cancellationToken) {
        // Nothing to pair outside Dropbox, so polling reports done.
        if (!IsDropbox) return true;
        // Without a connection, polling is done only when no pairing is pending.
        if (!IsConfigured) return !HasPendingDropboxPairing;
        // Serializes polls so the read, change and save of pairing state never interleave.
        await _pairingGate.WaitAsync(cancellationToken);
        try {
            // Phone side: true means paired or nothing pending, false means keep polling.
            if (!_isWindowsHub) {
                var invitationJson = _preferences.Get(DropboxPendingKey, "");
                if (string.IsNullOrEmpty(invitationJson)) return true;
                var invitation = JsonSerializer.Deserialize<DropboxPairingInvitation>(invitationJson, JsonOptions)
                    ?? throw new InvalidOperationException("Pair again using a new PC code.");
                if (!string.Equals(invitation.Endpoint, Endpoint, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Pairing belongs to another Dropbox folder. Enter a new PC code.");
                var decision = await DownloadJsonIfExistsAsync<DropboxPairingDecision>(DropboxDecisionPath(invitation.Code), cancellationToken);
                // Code, PC, device id and key must all match an approved decision, so a stale
                // decision or one for another device is ignored.
                if (decision != null && decision.Code == invitation.Code && decision.PcId == invitation.PcId &&
                    decision.DeviceId == lan.DeviceId && LanSecurity.KeysMatch(decision.DeviceKey, lan.PairingDeviceKey) && decision.Approved) {
                    lan.ClearPeerConnection();
                    _preferences.Remove(DropboxPendingKey);
                    return true;
                }
                // Expiry is checked only after the decision is read, so an approval written before
                // expiry still completes pairing.
                if (invitation.ExpiresAt <= DateTimeOffset.UtcNow) throw new InvalidOperationException("Pairing code expired. Create a new code on the PC.");
                return false;
            }

            // Expired invitations are left out here and removed from storage by the save below.
            var activeInvitations = Invitations().Where(item => item.Invitation.ExpiresAt > DateTimeOffset.UtcNow).ToList();
            // Iterates a snapshot because the list is changed inside the loop.
            foreach (var tracked in activeInvitations.ToArray()) {
                var invitation = tracked.Invitation;
                if (invitation.PcId != lan.DeviceId || !string.Equals(invitation.Endpoint, Endpoint, StringComparison.OrdinalIgnoreCase)) continue;
                var request = await DownloadJsonIfExistsAsync<DropboxPairingRequest>(DropboxRequestPath(invitation.Code), cancellationToken);
                if (request == null || request.Code != invitation.Code || !Guid.TryParse(request.DeviceId, out var candidateId) || !LanSecurity.IsValidDeviceKey(request.DeviceKey))
                    continue;
                // An invitation binds to the first device that answers it. Requests from any other
                // device are ignored.
                if (!string.IsNullOrEmpty(tracked.DeviceId) && tracked.DeviceId != request.DeviceId) continue;
                if (string.IsNullOrEmpty(tracked.DeviceId)) {
                    // The binding is saved at once so it survives a failure later in this pass.
                    activeInvitations[activeInvitations.IndexOf(tracked)] = tracked with { DeviceId = request.DeviceId };
                    SaveInvitations(activeInvitations);
                }
                LanApprovedDevice device;
                try { device = lan.RegisterCloudDevice(request.DeviceId, request.DeviceName, request.DeviceKey); }
                catch (UnauthorizedAccessException) { continue; }
                var expected = new DropboxPairingDecision(invitation.Code, invitation.PcId, device.DeviceId, device.DeviceKey, device.Approved);
                // The decision is rewritten only when the stored one differs from the expected
                // one.
                if (await DownloadJsonIfExistsAsync<DropboxPairingDecision>(DropboxDecisionPath(invitation.Code), cancellationToken) != expected)
                    await PutPairingJsonAsync(DropboxDecisionPath(invitation.Code), expected, cancellationToken);
                // An approved invitation is removed so it cannot pair again. An unapproved one is
                // kept for later polls.
                if (device.Approved) activeInvitations.RemoveAll(item => item.Invitation.Code == invitation.Code);
            }
            SaveInvitations(activeInvitations);
            return true;
        } finally {
            _pairingGate.Release();
        }
    }

    private List<TrackedDropboxInvitation> Invitations() =>
        JsonSerializer.Deserialize<List<TrackedDropboxInvitation>>(_preferences.Get(DropboxInvitationsKey, "[]"), JsonOptions) ?? [];

    private void SaveInvitations(List<TrackedDropboxInvitation> invitations) =>
        _preferences.Set(DropboxInvitationsKey, JsonSerializer.Serialize(invitations, JsonOptions));

    private Task PutPairingJsonAsync<T>(string path, T value, CancellationToken cancellationToken) =>
        PutBytesAsync(path, JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions), "application/json", cancellationToken);

    internal IReadOnlyDictionary<string, string> DropboxArchiveConnectionValues() =>
        DropboxArchiveConnectionKeys.ToDictionary(key => key, key => _preferences.Get(key, ""));

    internal async Task VerifyDropboxSignedArchiveFolderAsync(CancellationToken token) {
        if (!IsDropbox || !IsConfigured) throw new InvalidOperationException("Connect Dropbox backup first.");
        var folder = Endpoint["dropbox:".Length..];
        // An empty folder name or "/" is the Dropbox root, which needs no existence check.
        var path = folder.Length == 0 ? "/" : DropboxSignedArchiveService.ParseFolder(folder);
        if (path == "/") return;
        using var metadata = await ReadDropboxArchiveMetadataAsync(path, token) ?? throw new InvalidOperationException("Choose an existing Dropbox backup folder.");
        if (metadata.RootElement.GetProperty(".tag").GetString() != "folder") throw new InvalidOperationException("Choose a Dropbox folder, not a file.");
    }

    internal async Task PrepareDropboxSignedArchiveRootAsync(CancellationToken token) {
        // The chosen folder must already exist before the archive root is created under it.
        await VerifyDropboxSignedArchiveFolderAsync(token);
        await EnsureDropboxArchiveFolderAsync(DropboxRootPath(), token);
    }

    internal async Task<DropboxArchiveRemoteFile> UploadDropboxSignedPdfArchiveAsync(
        LANBEVIADocument document,
        string relativePath,
        long length,
        string contentHash,
        DropboxArchiveProgress? previous,
        CancellationToken token) {
        ArgumentNullException.ThrowIfNull(document);
        if (!IsDropbox || !IsConfigured) throw new InvalidOperationException("Connect Dropbox backup first.");
        if (!document.SignedAt.HasValue) throw new InvalidOperationException("Only signed PDFs can be backed up.");
        if (length <= 0) throw new InvalidOperationException("Signed PDF is empty.");
        if (!DropboxSignedArchiveService.IsValidContentHash(contentHash)) throw new InvalidOperationException("Signed PDF hash is invalid.");
        // An upload session is reused only from the Uploading stage. Session() throws when
        // resuming finds none stored.
        string? activeUploadSession = previous is { Stage: DropboxArchiveStage.Uploading } ? previous.UploadSession : null;
        string Session() => activeUploadSession ?? throw new InvalidOperationException("Dropbox upload session is missing.");
        // 8 MiB = 8,388,608 bytes per append.
        const long chunkLength = 8L * 1024 * 1024;
        var root = DropboxRootPath();
        var destinationPath = DropboxSignedArchiveService.ArchivePath(root, relativePath);
        var temporaryPath = DropboxSignedArchiveService.TemporaryArchivePath(root, relativePath, contentHash);
        try {
            // An existing file at the destination counts as the result, so a backup that already
            // finished is never uploaded again.
            using var metadata = await ReadDropboxArchiveMetadataAsync(destinationPath, token);
            if (metadata != null) return ParseDropboxArchiveFile(metadata.RootElement, destinationPath);
        } catch (IOException) when (previous is { Stage: DropboxArchiveStage.Committing, RemoteRevision: { } revision }) {
            return new DropboxArchiveRemoteFile(previous.RemoteId ?? temporaryPath, revision, previous.Length, contentHash);
        }

        // Every identity field must match for saved progress to be reused. Any mismatch starts a
        // new session from offset 0.
        bool resumable = previous != null && previous.Destination == Endpoint && previous.LocalDocumentId == document.Id &&
            previous.Path == relativePath && previous.Length == length && previous.ContentHash == contentHash;
        bool committing = resumable && previous!.Stage == DropboxArchiveStage.Committing;
        try {
            if (committing) {
                await RefreshDropboxAccessTokenIfNeededAsync(token);
                using var request = new HttpRequestMessage(HttpMethod.Post, _dropboxEndpoints.Api("2/files/copy_v2"));
                AddDropboxAuthorization(request);
                request.Content = new StringContent(JsonSerializer.Serialize(new DropboxCopyArchiveRequest(
                    temporaryPath,
                    destinationPath,
                    Autorename: true,
                    AllowOwnershipTransfer: false)), Encoding.UTF8, "application/json");
                using var response = await _httpClient.SendAsync(request, token);
                var body = await response.Content.ReadAsStringAsync(token);
                // When the copy fails with a conflict at the destination, a file already there is
                // taken as the result. Any other failure is raised by the check below.
                if (!response.IsSuccessStatusCode &&
                    (body.Contains("to/conflict/file", StringComparison.OrdinalIgnoreCase) ||
                    body.Contains("to/conflict/folder", StringComparison.OrdinalIgnoreCase))) {
                    using var finalMetadata = await ReadDropboxArchiveMetadataAsync(destinationPath, token);
                    if (finalMetadata != null) return ParseDropboxArchiveFile(finalMetadata.RootElement, destinationPath);
                }
                await EnsureDropboxArchiveSuccessAsync(response, token);
                using var committed = JsonDocument.Parse(body);
                return ParseDropboxArchiveFile(committed.RootElement.GetProperty("metadata"), destinationPath);
            }

            await RefreshDropboxAccessTokenIfNeededAsync(token);
            if (!resumable) {
                using var session = new HttpRequestMessage(HttpMethod.Post, _dropboxEndpoints.Api("2/files/upload_session/start"));
                AddDropboxAuthorization(session);
                session.Content = new StringContent(string.Empty, Encoding.UTF8, "application/octet-stream");
                session.Headers.TryAddWithoutValidation("Dropbox-API-Arg", JsonSerializer.Serialize(new DropboxUploadSessionStartArgument(false)));
                using var response = await _httpClient.SendAsync(session, token);
                await EnsureDropboxArchiveSuccessAsync(response, token);
                using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
                activeUploadSession = body.RootElement.GetProperty("session_id").GetString();
                if (string.IsNullOrWhiteSpace(activeUploadSession)) throw new InvalidOperationException("Dropbox did not return an upload session.");
            }
            var uploadSession = Session();

            ulong offset = resumable ? previous!.BytesUploaded : 0;
            // Saved progress only ever advances by whole chunks, so an offset that is past the end
            // or not a multiple of 8 MiB cannot come from this loop and is rejected.
            if (offset > (ulong)length || offset % (ulong)chunkLength != 0) throw new InvalidOperationException("Dropbox upload progress is invalid.");
            using var input = new FileStream(document.SignedCopyPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan);
            if (input.Length != length) throw new IOException("The signed PDF changed. Dropbox backup will resume after it settles.");
            // This guard runs before the remaining size is cast to long for the stream position.
            if ((ulong)length - offset > Int64.MaxValue) throw new InvalidOperationException("The remaining PDF size is invalid.");
            input.Position = (long)offset;
            var bytes = new byte[chunkLength];
            // Only whole 8 MiB chunks are appended and the last 1 to 8 MiB always goes with
            // finish. A 20 MiB PDF appends at offsets 0 and 8 MiB, then finishes at 16 MiB with 4
            // MiB; a 16 MiB PDF appends once and finishes with 8 MiB.
            while ((ulong)length - offset > (ulong)chunkLength) {
                int read = await input.ReadAtLeastAsync(bytes, bytes.Length, false, token);
                if (read != bytes.Length) throw new IOException("Could not read the signed PDF.");
                // Cancellation is checked again before each network append.
                token.ThrowIfCancellationRequested();
                await RefreshDropboxAccessTokenIfNeededAsync(token);
                using var append = new HttpRequestMessage(HttpMethod.Post, _dropboxEndpoints.Content("2/files/upload_session/append_v2"));
                AddDropboxAuthorization(append);
                append.Content = new ByteArrayContent(bytes);
                append.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                append.Headers.TryAddWithoutValidation("Dropbox-API-Arg", JsonSerializer.Serialize(
                    new DropboxUploadSessionAppendArgument(new DropboxUploadSessionCursor(uploadSession, (long)offset), false)));
                using var appendResponse = await _httpClient.SendAsync(append, token);
                await EnsureDropboxArchiveSuccessAsync(appendResponse, token);
                offset += (ulong)chunkLength;
            }
            // At most 8 MiB remains here, so the checked cast to int cannot overflow.
            int remaining = checked((int)((ulong)length - offset));
            byte[] finalBytes = new byte[remaining];
            if (await input.ReadAtLeastAsync(finalBytes, remaining, false, token) != remaining) throw new IOException("Could not read the signed PDF.");
            await RefreshDropboxAccessTokenIfNeededAsync(token);
            using var finish = new HttpRequestMessage(HttpMethod.Post, _dropboxEndpoints.Content("2/files/upload_session/finish"));
            AddDropboxAuthorization(finish);
            finish.Content = new ByteArrayContent(finalBytes);
            finish.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            finish.Headers.TryAddWithoutValidation("Dropbox-API-Arg", JsonSerializer.Serialize(new DropboxUploadSessionFinishArgument(
                new DropboxUploadSessionCursor(uploadSession, (long)offset),
                new DropboxUploadCommitInfo(temporaryPath, "add", false, false))));
            using (var finishResponse = await _httpClient.SendAsync(finish, token)) {
                await EnsureDropboxArchiveSuccessAsync(finishResponse, token);
            }
            // After finish, the session is committed to the temporary path and must not be reused.
            activeUploadSession = null;
            using var copy = new HttpRequestMessage(HttpMethod.Post, _dropboxEndpoints.Api("2/files/copy_v2"));
            AddDropboxAuthorization(copy);
            copy.Content = new StringContent(JsonSerializer.Serialize(new DropboxCopyArchiveRequest(temporaryPath, destinationPath, Autorename: true)), Encoding.UTF8, "application/json");
            using var copyResponse = await _httpClient.SendAsync(copy, token);
            await EnsureDropboxArchiveSuccessAsync(copyResponse, token);
            using var copiedJson = JsonDocument.Parse(await copyResponse.Content.ReadAsStringAsync(token));
            return ParseDropboxArchiveFile(copiedJson.RootElement.GetProperty("metadata"), destinationPath);
        } catch (OperationCanceledException) {
            throw new IOException("Dropbox backup paused. It will resume when connected.");
        } catch (HttpRequestException) {
            throw new IOException("Dropbox connection failed. The backup will resume when connected.");
        } catch (ObjectDisposedException) {
            throw new IOException("Dropbox backup paused while the signed PDF was being read.");
        } catch (InvalidOperationException error) when (error.InnerException?.GetType().Name == "ObjectDisposedException") {
            throw new IOException("Dropbox backup paused while the signed PDF was being read.");
        }
    }

    // Repeat of EnsureDropboxArchiveFolderAsync; the build keeps the fuller copy in CloudSyncService.Contexts.cs.
#if LEGACY_REPEAT
    private async Task EnsureDropboxArchiveFolderAsync(string path, CancellationToken token) {
        await RefreshDropboxAccessTokenIfNeededAsync(token);
        using var request = new HttpRequestMessage(HttpMethod.Post, _dropboxEndpoints.Api("2/files/create_folder_v2"));
        AddDropboxAuthorization(request);
        request.Content = new StringContent(JsonSerializer.Serialize(new DropboxSignedArchiveRequest(path)), Encoding.UTF8, "application/json");
        using var response = await _httpClient.SendAsync(request, token);
        var body = await response.Content.ReadAsStringAsync(token);
        // A create that fails because the folder already exists counts as success.
        if (!response.IsSuccessStatusCode && !body.Contains("conflict", StringComparison.OrdinalIgnoreCase) && !body.Contains("exists", StringComparison.OrdinalIgnoreCase)) {
            await EnsureDropboxArchiveSuccessAsync(response, token);
        }
    }
#endif

    private async Task<DropboxArchiveRemoteFile?> ReadDropboxArchiveFileAsync(string path, CancellationToken token) {
        using var document = await ReadDropboxArchiveMetadataAsync(path, token);
        return document == null ? null : ParseDropboxArchiveFile(document.RootElement, path);
    }

    private static DropboxArchiveRemoteFile ParseDropboxArchiveFile(JsonElement root, string expectedPath, bool tagged = true) {
        // The path is compared in lower case against path_lower. A copy that lands elsewhere, such
        // as an autorenamed name, is rejected as IOException so the backup stays pending instead
        // of recording the wrong file.
        if ((tagged && root.GetProperty(".tag").GetString() != "file") ||
            !string.Equals(root.GetProperty("path_lower").GetString(), expectedPath.ToLowerInvariant(), StringComparison.Ordinal))
            throw new IOException("Dropbox returned a different archive location. Backup remains pending.");
        var id = root.GetProperty("id").GetString();
        var rev = root.GetProperty("rev").GetString();
        var hash = root.GetProperty("content_hash").GetString();
        var size = root.GetProperty("size").GetInt64();
        // Metadata without an id, a revision, a 64-character hex hash or a positive size cannot be
        // verified.
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(rev) || hash is not { Length: 64 } || hash.Any(c => !Char.IsAsciiHexDigit(c)) || size <= 0)
            throw new IOException("Dropbox did not return verifiable PDF metadata. Backup remains pending.");
        return new DropboxArchiveRemoteFile(id, rev, size, hash.ToLowerInvariant());
    }

    private async Task<JsonDocument?> ReadDropboxArchiveMetadataAsync(string path, CancellationToken token) {
        await RefreshDropboxAccessTokenIfNeededAsync(token);
        using var request = new HttpRequestMessage(HttpMethod.Post, _dropboxEndpoints.Api("2/files/get_metadata"));
        AddDropboxAuthorization(request);
        request.Content = new StringContent(JsonSerializer.Serialize(new PathRequestBody<string, bool>(path, false)), Encoding.UTF8, "application/json");
        using var response = await _httpClient.SendAsync(request, token);
        var body = await response.Content.ReadAsStringAsync(token);
        // Only a 409 with a path not_found error means the file is missing. Every other 409 is
        // raised as a failure.
        if (response.StatusCode == HttpStatusCode.Conflict) {
            using var conflict = JsonDocument.Parse(body);
            if (conflict.RootElement.TryGetProperty("error", out var error) && error.TryGetProperty(".tag", out var tag) && tag.GetString() == "path" &&
                error.TryGetProperty("path", out var pathError) && pathError.TryGetProperty(".tag", out var pathTag) && pathTag.GetString() == "not_found")
                return null;
        }
        await EnsureDropboxArchiveSuccessAsync(response, token);
        return JsonDocument.Parse(body);
    }

    private async Task EnsureDropboxArchiveSuccessAsync(HttpResponseMessage response, CancellationToken token) {
        // The expired reason and time are recorded before the shared check handles the response.
        if (response.StatusCode == HttpStatusCode.Unauthorized) {
            _preferences.Set("garrilin.cloud.connection.reason", "Expired");
            _preferences.Set("garrilin.cloud.connection.changed", DateTimeOffset.UtcNow.ToString("O"));
        }
        await EnsureDropboxSuccessAsync(response, "archive the signed PDF", token);
    }

    /// <summary>
    /// Dropbox content_hash form: SHA-256 over the concatenated SHA-256 digests of each 4 MiB
    /// block. ReadAtLeastAsync fills a whole block unless the stream ends, so only the last block
    /// can be short. The lowercase hex matches what ParseDropboxArchiveFile returns.
    /// </summary>
    internal static async Task<string> DropboxArchiveContentHashAsync(Stream input, CancellationToken token) {
        using var combined = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] block = new byte[4 * 1024 * 1024];
        while (true) {
            int read = await input.ReadAtLeastAsync(block, block.Length, false, token);
            if (read == 0) break;
            combined.AppendData(SHA256.HashData(block.AsSpan(0, read)));
        }
        return Convert.ToHexString(combined.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>
    /// For example, baseline.json maps to baseline.history.json next to it.
    /// </summary>
    private string DriveCheckpointPath => Path.ChangeExtension(CloudBaselinePath, ".history.json");

    private async Task<string?> TryGetDriveStartCursorAsync(CancellationToken cancellationToken) {
        await RefreshGoogleAccessTokenIfNeededAsync(cancellationToken);
        using var request = new HttpRequestMessage(HttpMethod.Get,
            "https://www.googleapis.com/drive/v3/changes/startPageToken" +
            "?fields=startPageToken&supportsAllDrives=true");
        using var response = await SendCloudRequestAsync(request, cancellationToken);
        // 404 and 501 mean no cursor is available. The caller then reads without a checkpoint.
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.NotImplemented) return null;
        await EnsureGoogleDriveSuccessAsync(response, "check sync changes", cancellationToken);
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        return json.RootElement.GetProperty("startPageToken").GetString();
    }

    // The Drive change check of a checkpoint with ManifestId and Commit, which DriveHistoryCheckpoint doesn't
    // hold: kept out of the build (see README); ReadDriveHistoryAsync uses CheckForProviderChangesAsync (.13).
#if FOREIGN_FRAGMENT
    private async Task<string?> TryGetUnchangedDriveCursorAsync(DriveHistoryCheckpoint checkpoint, CancellationToken cancellationToken) {
        await RefreshGoogleAccessTokenIfNeededAsync(cancellationToken);
        var query = System.Web.HttpUtility.ParseQueryString(string.Empty);
        query["pageToken"] = checkpoint.Cursor;
        query["pageSize"] = "1000";
        query["fields"] = "nextPageToken,newStartPageToken,changes(fileId,removed,file(id,parents))";
        query["supportsAllDrives"] = "true";
        query["includeItemsFromAllDrives"] = "true";
        query["spaces"] = "drive";
        using var request = new HttpRequestMessage(HttpMethod.Get, "https://www.googleapis.com/drive/v3/changes?" + query);
        using var response = await SendCloudRequestAsync(request, cancellationToken);
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.NotImplemented) return null;
        await EnsureGoogleDriveSuccessAsync(response, "check sync changes", cancellationToken);
        // Changes to the manifest, the commit or the shared sync set invalidate the checkpoint.
        var tracked = new HashSet<string>(StringComparer.Ordinal) { checkpoint.ManifestId, checkpoint.Commit.Id };
        string? sharedFolderId = null;
        if (checkpoint.Commit.SharedRootId is { } syncSetId) {
            if (IsValidDriveFileId(syncSetId)) tracked.Add(syncSetId);
            using var syncSetRequest = new HttpRequestMessage(HttpMethod.Get,
                $"https://www.googleapis.com/drive/v3/files/{syncSetId}?fields=parents&supportsAllDrives=true");
            using var syncSetResponse = await SendCloudRequestAsync(syncSetRequest, cancellationToken);
            await EnsureGoogleDriveSuccessAsync(syncSetResponse, "read shared sync folder", cancellationToken);
            using var syncSetJson = JsonDocument.Parse(await syncSetResponse.Content.ReadAsStringAsync(cancellationToken));
            if (syncSetJson.RootElement.TryGetProperty("parents", out var parents) &&
                parents.ValueKind == JsonValueKind.Array && parents.EnumerateArray()
                    .Select(value => value.GetString()).OfType<string>().FirstOrDefault(value =>
                        !string.Equals(value, checkpoint.FolderId, StringComparison.Ordinal)) is { } sharedParent &&
                IsValidDriveFileId(sharedParent)) {
                sharedFolderId = sharedParent;
                tracked.Add(sharedParent);
            }
        }
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        // Any relevant change forces a full read by returning null.
        if (json.RootElement.TryGetProperty("changes", out var changes) &&
            changes.ValueKind == JsonValueKind.Array && changes.EnumerateArray().Any(value => {
                var change = JsonSerializer.Deserialize<DriveChange>(value.GetRawText(), JsonOptions);
                return IsDriveHistoryChange(change, checkpoint.FolderId, sharedFolderId, tracked);
            })) return null;
        if (json.RootElement.TryGetProperty("error", out _)) throw new IOException("Drive returned an invalid change response.");
        // Only one page of up to 1000 changes is inspected. When more pages exist, the checkpoint
        // is not reused.
        if (json.RootElement.TryGetProperty("nextPageToken", out _)) return null;
        // Without newStartPageToken the old cursor is kept, and the caller then skips saving.
        return json.RootElement.TryGetProperty("newStartPageToken", out var newStart) ? newStart.GetString() : checkpoint.Cursor;
    }
#endif

    private static bool IsDriveHistoryChange(DriveChange? change, string folderId, string? sharedFolderId, HashSet<string> trackedIds) {
        // A change without a file id cannot be ruled out, so it counts as relevant.
        if (string.IsNullOrWhiteSpace(change?.FileId) || trackedIds.Contains(change.FileId)) return true;
        if (change.Removed) return false;
        // A change without parents cannot be placed outside the folders, so it also counts.
        var parents = change.File?.Parents;
        return parents == null || parents.Contains(folderId, StringComparer.Ordinal) ||
            (sharedFolderId != null && parents.Contains(sharedFolderId, StringComparer.Ordinal));
    }

    /// <summary>All Drive requests pass through this retry gate. Google reports rate limits as 429
    /// or as HTTP 403 with a rateLimit reason, even when absent from Retry-After. Replaying requests
    /// uses the same bounded policy everywhere; unchanged requests replay byte-identical bodies.</summary>
    private async Task<HttpResponseMessage> SendCloudRequestAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
        await SendCloudRequestAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken);

    private async Task<HttpResponseMessage> SendCloudRequestAsync(
        HttpRequestMessage request,
        HttpCompletionOption completion,
        CancellationToken cancellationToken) {
        // Hosts other than Google bypass the retry loop and Google authorization.
        if (request.RequestUri?.Host != "www.googleapis.com")
            return await _httpClient.SendAsync(request, completion, cancellationToken);
        // A configured base URL (a local stand-in) takes the place of www.googleapis.com.
        if (GoogleApiBaseUrl.Length > 0) request.RequestUri = new Uri(new Uri(GoogleApiBaseUrl), request.RequestUri.PathAndQuery);
        // Only string and byte-array bodies can be buffered and sent again. Any other body is sent
        // once and its response is returned as is.
        bool replayable = request.Content == null || request.Content is StringContent or ByteArrayContent;
        byte[]? body = replayable && request.Content != null ? await request.Content.ReadAsByteArrayAsync(cancellationToken) : null;
        bool refreshed = false;
        for (int attempt = 0; ; attempt++) {
            // The first attempt sends the original message. Later attempts send a clone, because a
            // request message can be sent only once.
            using var retry = attempt == 0 ? null : CloneGoogleRequest(request, body);
            var current = retry ?? request;
            AddGoogleDriveAuthorization(current);
            var started = Stopwatch.StartNew();
            HttpResponseMessage? response;
            try {
                TraceGoogleRequest(current, "started");
                response = await _httpClient.SendAsync(current, completion, cancellationToken);
                TraceGoogleRequest(current, $"HTTP {(int)response.StatusCode} after {started.ElapsedMilliseconds} ms");
            } catch (OperationCanceledException) {
                TraceGoogleRequest(current, $"{(cancellationToken.IsCancellationRequested ? "canceled" : "timed out")} after {started.ElapsedMilliseconds} ms");
                throw;
            } catch (HttpRequestException) when (attempt < 2 && replayable && request.Method == HttpMethod.Get) {
                await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt)), cancellationToken); continue;
            }
            // A 401 forces one token refresh by dropping the stored expiry. That retry also counts
            // toward the limit of three sends.
            if (response.StatusCode == HttpStatusCode.Unauthorized && !refreshed && replayable &&
                    (!string.IsNullOrEmpty(GoogleRefreshToken) || _preferences.Get("garrilin.cloud.google.native", "") == "true")) {
                response.Dispose(); _preferences.Remove(GoogleTokenExpiresAtPreferenceKey); refreshed = true; await RefreshGoogleAccessTokenIfNeededAsync(cancellationToken); continue;
            }
            bool rateLimited = response.StatusCode == HttpStatusCode.TooManyRequests ||
                (response.StatusCode == HttpStatusCode.Forbidden && await IsGoogleRateLimitAsync(response, cancellationToken));
            bool safeMethod = request.Method == HttpMethod.Get || request.Method == HttpMethod.Head || request.Method == new HttpMethod("PATCH");
            // Stop on the third attempt or a non-replayable body. Otherwise retry on a rate limit,
            // or on a 5xx for the listed methods.
            if (attempt >= 2 || !replayable || (!rateLimited && (!safeMethod || response.StatusCode < HttpStatusCode.InternalServerError))) return response;
            // Retry-After wins. Without it, attempt 0 waits 1000–1249 ms and attempt 1 waits
            // 2000–2249 ms.
            var delay = response.Headers.RetryAfter?.Delta ?? response.Headers.RetryAfter?.Date - DateTimeOffset.UtcNow ?? TimeSpan.FromMilliseconds(Math.Pow(2, attempt) * 1000 + Random.Shared.Next(250));
            // A server asking for more than a minute gets its response returned instead of
            // blocking the caller.
            if (delay > TimeSpan.FromMinutes(1)) return response;
            response.Dispose();
            // A Retry-After date already in the past gives a negative delay, which is clamped to
            // zero.
            await Task.Delay(delay < TimeSpan.Zero ? TimeSpan.Zero : delay, cancellationToken);
        }
    }

    private static void TraceGoogleRequest(HttpRequestMessage request, string state) {
    }

    private static HttpRequestMessage CloneGoogleRequest(HttpRequestMessage original, byte[]? body) {
        var clone = new HttpRequestMessage(original.Method, original.RequestUri);
        foreach (var (name, values) in original.Headers) clone.Headers.TryAddWithoutValidation(name, values);
        if (body != null) {
            clone.Content = new ByteArrayContent(body);
            // Content headers such as Content-Type belong to the body and are copied separately
            // from the request headers.
            foreach (var (name, values) in original.Content!.Headers) clone.Content.Headers.TryAddWithoutValidation(name, values);
        }
        return clone;
    }

    /// <summary>
    /// A body that is not JSON, or has no listed rate-limit reason, counts as a plain 403 and is
    /// not retried.
    /// </summary>
    private static async Task<bool> IsGoogleRateLimitAsync(HttpResponseMessage response, CancellationToken cancellationToken) {
        try {
            using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            return json.RootElement.ValueKind == JsonValueKind.Object && json.RootElement.TryGetProperty("error", out var error) &&
                error.ValueKind == JsonValueKind.Object && error.TryGetProperty("errors", out var errors) && errors.ValueKind == JsonValueKind.Array &&
                errors.EnumerateArray().Any(item => item.ValueKind == JsonValueKind.Object && item.TryGetProperty("reason", out var reason) &&
                    reason.ValueKind == JsonValueKind.String && reason.GetString() is "rateLimitExceeded" or "userRateLimitExceeded" or "sharingRateLimitExceeded");
        } catch (JsonException) { return false; }
    }

    private async Task<LANBEVIADataSet?> ReadDriveCommittedManifestAsync(CancellationToken cancellationToken) =>
        (await ReadDriveHistoryAsync(cancellationToken)).Data;

    private async Task<(LANBEVIADataSet? Data, IReadOnlyList<Guid> Parents)> ReadDriveHistoryAsync(CancellationToken cancellationToken) {
        await _driveHistoryGate.WaitAsync(cancellationToken);
        try {
            var scope = CloudBaselinePath;
            // A new baseline path means another sync scope, so cache and checkpoint from the old
            // one are dropped.
            if (_driveCommitCacheScope != scope) {
                _driveCommitCache.Clear(); _driveCommitCacheBytes = 0;
                _driveCommitCacheScope = scope;
                _driveCheckpoint = null;
                _driveCheckpointLoaded = false;
            }
            if (!_driveCheckpointLoaded) {
                // The flag is set before reading so a corrupt or unreadable file is tried once,
                // not on every call.
                _driveCheckpointLoaded = true;
                if (File.Exists(DriveCheckpointPath)) {
                    try {
                        var loaded = JsonSerializer.Deserialize<DriveHistoryCheckpoint>(
                            await File.ReadAllTextAsync(DriveCheckpointPath, cancellationToken), JsonOptions);
                        if (IsValidDriveCheckpoint(loaded) && IsCheckpointTrusted(loaded)) _driveCheckpoint = loaded;
                    } catch (JsonException) { } catch (IOException) { }
                }
            }
            // Trust is checked again on every call, so a checkpoint loaded earlier can still be
            // discarded.
            if (_driveCheckpoint != null && !IsCheckpointTrusted(_driveCheckpoint)) _driveCheckpoint = null;
            var pin = TrustedCheckpointFingerprint;
            // Fast path: the saved checkpoint is served only when Drive reports nothing relevant
            // since its cursor.
            if (_driveCheckpoint is { } checkpoint && await CheckForProviderChangesAsync(checkpoint, cancellationToken) is { } nextCursor) {
                // Scope and pin are checked again after each await, so a switch made meanwhile
                // never writes into the new scope.
                CheckHistoryReadScope(scope, pin, cancellationToken);
                await TryPublishSharedCheckpointAsync(checkpoint, scope, cancellationToken);
                CheckHistoryReadScope(scope, pin, cancellationToken);
                // The checkpoint is written only when the cursor moved.
                if (nextCursor != checkpoint.Cursor) await SaveDriveCheckpointAsync(checkpoint with { Cursor = nextCursor }, scope, pin, cancellationToken);
                _knownDriveCommits = checkpoint.Parents;
                return (checkpoint.Data, checkpoint.Parents);
            }

            // Resolve the change checkpoint before reading data. Any Drive mutation after the start
            // invalidates the checkpoint, so no complete scan can disappear unseen afterward.
            var cursor = await TryGetDriveStartCursorAsync(cancellationToken);
            var data = await ReadCommittedManifestAsync(cursor, cancellationToken);
            CheckHistoryReadScope(scope, pin, cancellationToken);
            return (data, _knownDriveCommits.ToArray());
        } finally {
            _driveHistoryGate.Release();
        }
    }
}
