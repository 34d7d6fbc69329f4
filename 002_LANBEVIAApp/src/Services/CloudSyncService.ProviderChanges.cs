/*
 * Reads JSON from whichever cloud provider is configured, and checks Google Drive's change feed
 * for activity on the files a history checkpoint tracks. DownloadJsonIfExistsAsync sends a read to
 * Dropbox, to Google Drive, or to a plain HTTP request, and returns default when the object is
 * absent. CheckForProviderChangesAsync pages through Drive changes starting at the checkpoint
 * cursor. It returns a fresh start token only when no tracked id appears and paging ends cleanly;
 * any doubt yields null.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Threading;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using LANBEVIA.Core.Sync;

namespace LANBEVIA.App.Services;

public sealed partial class CloudSyncService : IBatchSyncTransport, IReceiptedSyncTransport
{
    /// <summary>
    /// A missing object yields default(T). For Dropbox and Drive, the download helper signals this
    /// with a null stream; for HTTP, it is a 404. Dropbox is tested first, so it wins when both
    /// provider flags are set.
    /// </summary>
    public async Task<T?> DownloadJsonIfExistsAsync<T>(string relativePath, CancellationToken cancellationToken = default)
    {
        if (IsDropbox)
        {
            await using var dropbox = await TryDownloadDropboxStreamAsync(relativePath, cancellationToken).ConfigureAwait(false);
            return dropbox == null ? default : await JsonSerializer.DeserializeAsync<T>(dropbox, JsonOptions, cancellationToken).ConfigureAwait(false);
        }

        if (IsGoogleDrive)
        {
            await using var stream = await TryDownloadGoogleDriveStreamAsync(relativePath, cancellationToken).ConfigureAwait(false);
            return stream == null ? default : await JsonSerializer.DeserializeAsync<T>(stream, JsonOptions, cancellationToken).ConfigureAwait(false);
        }

        using var request = CreateRequest(HttpMethod.Get, relativePath);
        using var response = await SendCloudRequestAsync(request, cancellationToken).ConfigureAwait(false);
        // Only 404 counts as absence; any other failing status throws from EnsureSuccessStatusCode
        // instead of returning default.
        if (response.StatusCode == HttpStatusCode.NotFound) return default;
        response.EnsureSuccessStatusCode();
        await using var jsonStream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        return await JsonSerializer.DeserializeAsync<T>(jsonStream, JsonOptions, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A null result means the watch window could not be shown free of tracked changes. That
    /// happens for a blank folder id, a repeated page token, an invalidated token, a tracked
    /// change, or a last page with no newStartPageToken.
    /// </summary>
    private async Task<string?> CheckForProviderChangesAsync(
        DriveHistoryCheckpoint checkpoint,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(checkpoint.FolderId)) return null;
        // The tracked set holds the checkpoint's file ids, its folder and any shared folder,
        // compared ordinally. A change to any of them aborts the check.
        var tracked = checkpoint.Files.Select(file => file.Id).ToHashSet(StringComparer.Ordinal);
        tracked.Add(checkpoint.FolderId);
        var sharedFolderId = checkpoint.SharedFolderId;
        // With a trusted fingerprint but no stored shared folder id, the "history-checkpoints"
        // child of the Drive root is looked up so that its changes are tracked too.
        if (TrustedCheckpointFingerprint != null && string.IsNullOrWhiteSpace(sharedFolderId))
            sharedFolderId = await FindCheckpointChildAsync(
                GoogleDriveRootId(),
                "history-checkpoints",
                true,
                cancellationToken).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(sharedFolderId)) tracked.Add(sharedFolderId);
        // Only a fully drained, non-cyclic traversal that ends in a
        // newStartPageToken handoff is trusted.
        var visited = new HashSet<string>(StringComparer.Ordinal);
        var pageToken = checkpoint.Cursor;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Meeting a token a second time means the paging has cycled, so the check gives up
            // instead of looping forever.
            if (!visited.Add(pageToken)) return null;
            // The refresh runs before every page, so a long drain can keep its access token
            // current.
            await RefreshGoogleAccessTokenIfNeededAsync(cancellationToken).ConfigureAwait(false);
            // includeRemoved makes deletions of tracked files show up as changes. The fields
            // parameter trims each entry to its id, removal flag and parents, plus the two tokens.
            using var request = new HttpRequestMessage(HttpMethod.Get,
                "https://www.googleapis.com/drive/v3/changes?pageSize=1000" +
                "&fields=changes(fileId,removed,file(parents)),nextPageToken,newStartPageToken" +
                "&supportsAllDrives=true&includeItemsFromAllDrives=true&includeRemoved=true" +
                $"&pageToken={Uri.EscapeDataString(pageToken)}");
            using var response = await SendCloudRequestAsync(request, cancellationToken).ConfigureAwait(false);
            // Google reports an invalidated startPageToken as 400 / notFound / gone.
            // Those, and 501, are treated as a missing watch window. Other
            // errors (authentication, network, Drive unavailability) remain opaque
            // operational failures rather than being mistaken for branch evidence.
            if (response.StatusCode == HttpStatusCode.BadRequest ||
                response.StatusCode == HttpStatusCode.NotFound ||
                response.StatusCode == HttpStatusCode.Gone ||
                response.StatusCode == HttpStatusCode.NotImplemented) return null;
            // Any other failing status is passed to EnsureGoogleDriveSuccessAsync rather than read
            // as a change.
            await EnsureGoogleDriveSuccessAsync(response, "check sync changes", cancellationToken).ConfigureAwait(false);
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            var page = await JsonSerializer.DeserializeAsync<DriveChangesPage>(stream, JsonOptions, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // A null page or a null change list makes this comparison true, so it aborts like a
            // real change. Entries without a file id never abort.
            if (page?.Changes?.Any(change =>
                    change.FileId is { } changedId &&
                    tracked.Contains(changedId)) != false)
                return null;
            // For example, a page with nextPageToken "B" loops again using "B". A page with no
            // next token but newStartPageToken "C" ends the loop and returns "C".
            pageToken = page?.NextPageToken ?? "";
            if (string.IsNullOrEmpty(pageToken))
                return string.IsNullOrWhiteSpace(page?.NewStartPageToken) ? null : page.NewStartPageToken;
        }
    }
}
