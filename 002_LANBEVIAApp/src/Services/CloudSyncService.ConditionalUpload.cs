/*
 * Archives signed PDF copies to Dropbox and saves the sync manifest, using conditional writes so
 * that a concurrent remote change raises an error instead of being overwritten.
 * ArchiveDropboxFileAsync checks that the document is a finished signed PDF and reads the remote
 * file's metadata. It returns that metadata when the length and hash already match, and refuses to
 * replace a remote copy that differs from the recorded progress. Otherwise it uploads and re-reads
 * the metadata to verify the result. SaveManifestAsync writes to Dropbox, Google Drive or a plain
 * HTTP store, and turns a revision conflict into CloudRevisionConflictException.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using LANBEVIA.Core.Models;
using Microsoft.Maui.Storage;
using LANBEVIA.Core.Sync;

namespace LANBEVIA.App.Services;

public sealed partial class CloudSyncService : IBatchSyncTransport, IReceiptedSyncTransport
{
    private async Task<DropboxArchiveRemoteFile> ArchiveDropboxFileAsync(LANBEVIADocument document, string relativePath, long length, string contentHash, DropboxArchiveProgress? previous, CancellationToken token)
    {
        // The document must be signed, have at least one confirmation, have no pending output
        // delivery, not be a private draft, and have a .pdf extension on both the local copy and
        // the target path.
        if (!IsDropbox || !IsConfigured || !document.SignedAt.HasValue || document.Confirmations.Count == 0 || document.OutputDeliveryPending || document.IsPrivateDraft || !string.Equals(Path.GetExtension(document.SignedCopyPath), ".pdf", StringComparison.OrdinalIgnoreCase) || !relativePath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Only durable signed PDFs can be archived in Dropbox.");
        }

        string dropboxPath = DropboxPath(relativePath);
        DropboxArchiveRemoteFile existingFile = await ReadDropboxArchiveFileAsync(dropboxPath, token);
        // When a matching copy is already in place, nothing is uploaded, so a retry after an
        // interrupted run finishes without writing again.
        if (existingFile != null && existingFile.Length == length && existingFile.ContentHash == contentHash)
        {
            return existingFile;
        }

        // An existing remote file is replaced only if the saved progress describes exactly that
        // file, meaning the same path, id, revision, hash and length. The progress must also be
        // for the document's current recurring week at an older revision, and every submission id
        // in it must still be among the confirmations. Any other remote copy is treated as foreign
        // and left untouched.
        if (existingFile != null && (previous == null || previous.Path != relativePath || previous.RemoteId != existingFile.Id || previous.RemoteRevision != existingFile.Revision || previous.ContentHash != existingFile.ContentHash || previous.Length != existingFile.Length || document.RecurringOutputWeek == null || previous.Week != document.RecurringOutputWeek || previous.Revision >= document.RecurringOutputRevision || previous.SubmissionIds.Any((Guid id) => !document.Confirmations.Any(capture => capture.Id == id))))
        {
            throw new IOException("The Dropbox copy has different or newer content. It was kept; backup remains pending.");
        }

        // 157286400 bytes is 150 × 1024 × 1024, the largest size this code sends in one upload
        // request.
        if (length > 157286400)
        {
            throw new IOException("The signed PDF exceeds Dropbox's single-upload limit. Backup remains pending.");
        }

        string folder = dropboxPath[..dropboxPath.LastIndexOf('/')];
        await EnsureDropboxArchiveFolderAsync(folder, token);
        await RefreshDropboxAccessTokenIfNeededAsync(token);

        using var request = new HttpRequestMessage(HttpMethod.Post, _dropboxEndpoints.Content("2/files/upload"));
        AddDropboxAuthorization(request);
        // Update mode pins the upload to the revision just read, and strict_conflict makes Dropbox
        // reject it if the file changed since then. Add mode with autorename off fails if a file
        // appeared in the meantime. The content_hash entry lets Dropbox reject a body that does
        // not match the expected hash.
        request.Headers.Add("Dropbox-API-Arg", JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["path"] = dropboxPath,
            ["mode"] = (existingFile != null) ? new Dictionary<string, string>
            {
                [".tag"] = "update",
                ["update"] = existingFile.Revision
            } : (object)"add",
            ["autorename"] = false,
            ["strict_conflict"] = true,
            ["mute"] = true,
            ["content_hash"] = contentHash
        }, HeaderJsonOptions));

        // The local file is streamed straight into the request body; FileShare.Read lets other
        // readers open it during the upload.
        await using var copyStream = File.Open(document.SignedCopyPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        request.Content = new StreamContent(copyStream);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

        using var response = await _httpClient.SendAsync(request, token);
        await EnsureDropboxArchiveSuccessAsync(response, token);

        using var jsonDocument = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
        DropboxArchiveRemoteFile completedFile = ParseDropboxArchiveFile(jsonDocument.RootElement, dropboxPath, false);
        // Fresh metadata is compared with the upload response. A different id or revision means
        // another write landed after ours, and a different length or hash means the stored bytes
        // are not the expected PDF.
        DropboxArchiveRemoteFile uploadedFile = await ReadDropboxArchiveFileAsync(dropboxPath, token) ?? throw new IOException("Dropbox verification failed. The PDF remains pending.");
        if (completedFile.Id != uploadedFile.Id || completedFile.Revision != uploadedFile.Revision || uploadedFile.Length != length || uploadedFile.ContentHash != contentHash)
        {
            throw new IOException("Dropbox verification failed. The PDF remains pending.");
        }

        return uploadedFile;
    }

    private async Task SaveManifestAsync(byte[] payload, string? revision, CancellationToken cancellationToken)
    {
        if (IsDropbox)
        {
            await EnsureDropboxFolderAsync("", cancellationToken);
            // A null revision means the manifest should not exist yet; otherwise the write only
            // succeeds against that exact revision.
            object mode = (revision == null) ? ((object)"add") : new Dictionary<string, object>
            {
                [".tag"] = "update",
                ["update"] = revision
            };
            using var request = CreateDropboxContentRequest(_dropboxEndpoints.Content("2/files/upload"), ManifestName, new Dictionary<string, object>
            {
                ["path"] = DropboxPath(ManifestName),
                ["mode"] = mode,
                ["autorename"] = false,
                ["strict_conflict"] = true,
                ["mute"] = true
            });
            request.Content = new ByteArrayContent(payload);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

            using var response = await _httpClient.SendAsync(request, cancellationToken);
            // A path/conflict/file error is reported as a revision conflict. Any other failure
            // goes through the general success check.
            if (response.StatusCode == HttpStatusCode.Conflict && DropboxErrorIs(await response.Content.ReadAsStringAsync(cancellationToken), "path/conflict/file"))
            {
                throw new CloudRevisionConflictException();
            }

            await EnsureDropboxSuccessAsync(response, "save sync changes", cancellationToken);
            return;
        }

        if (IsGoogleDrive)
        {
            using var memoryStream = new MemoryStream(payload);
            await PutGoogleDriveFileAsync(ManifestName, memoryStream, "application/json", cancellationToken, revision, null);
            return;
        }

        using var putRequest = CreateRequest(HttpMethod.Put, ManifestName);
        // With no revision this sends If-None-Match: *, so the PUT only creates. Otherwise
        // If-Match carries the revision, and a mismatch returns 412.
        putRequest.Headers.TryAddWithoutValidation(revision == null ? "If-None-Match" : "If-Match", revision ?? "*");
        putRequest.Content = new ByteArrayContent(payload);
        putRequest.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

        using var putResponse = await _httpClient.SendAsync(putRequest, cancellationToken);
        if (putResponse.StatusCode == HttpStatusCode.PreconditionFailed)
        {
            throw new CloudRevisionConflictException();
        }

        putResponse.EnsureSuccessStatusCode();
    }
}
/// <summary>
/// Records a failed download for one document file, with its attempt count and when the next retry
/// is allowed.
/// </summary>
public sealed record CloudDownloadFailure(
Guid DocumentId,
string FileName,
string Message,
DateTimeOffset Revision,
int Attempts,
DateTimeOffset NextRetryAt);

/// <summary>
/// Signals that the remote copy changed since it was read, so the caller must pull before retrying.
/// </summary>
public sealed class CloudRevisionConflictException()
: IOException("Cloud changed during sync. Pull and retry.");
