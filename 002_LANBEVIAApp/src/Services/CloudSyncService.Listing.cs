/*
 * Looks up single items and lists folder contents on two cloud storage providers for the sync
 * service. The Drive lookup builds a search query limited to one parent folder and returns the
 * first matching id. The Dropbox listing follows continuation cursors page by page and keeps only
 * file entries. Both refresh their provider's access token before each request, send it through
 * the shared cloud request helper, and check for success before reading JSON.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using LANBEVIA.Core.Sync;

namespace LANBEVIA.App.Services;

public sealed partial class CloudSyncService : IBatchSyncTransport, IReceiptedSyncTransport
{
    private async Task<string?> FindGoogleDriveFileIdAsync(
        string parentId,
        string name,
        bool folder,
        CancellationToken cancellationToken = default)
    {
        // The folder flag picks the mime-type filter, so a folder and a file with the same name
        // under one parent are told apart.
        var folderClause = folder
            ? " and mimeType = 'application/vnd.google-apps.folder'"
            : " and mimeType != 'application/vnd.google-apps.folder'";
        // The parent id and the name both pass through EscapeGoogleDriveQuery because they sit
        // inside single-quoted literals in the query; the whole query is then percent-encoded for
        // the URL.
        var query = $"'{EscapeGoogleDriveQuery(parentId)}' in parents and name = '{EscapeGoogleDriveQuery(name)}' and trashed = false{folderClause}";
        // pageSize=1 fetches a single match, so when several items share the name, which one comes
        // back depends on Drive's ordering.
        var uri = new Uri($"https://www.googleapis.com/drive/v3/files?q={Uri.EscapeDataString(query)}&fields=files(id,name)&pageSize=1&supportsAllDrives=true&includeItemsFromAllDrives=true");
        await RefreshGoogleAccessTokenIfNeededAsync(cancellationToken);

        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        AddGoogleDriveAuthorization(request);
        using var response = await SendCloudRequestAsync(request, cancellationToken);
        await EnsureGoogleDriveSuccessAsync(response, "list Google Drive files", cancellationToken);
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        var payload = await JsonSerializer.DeserializeAsync<GoogleDriveFileList>(stream, JsonOptions, cancellationToken);
        // Gives null when no item matches or the payload could not be read.
        return payload?.Files.FirstOrDefault()?.Id;
    }

    private async Task<IReadOnlyList<DropboxListEntry>> ListDropboxEntriesAsync(
        string relativePath,
        CancellationToken cancellationToken)
    {
        var entries = new List<DropboxListEntry>();
        // Records each cursor seen, so a server that hands back a repeated cursor cannot keep the
        // loop running forever.
        var visitedCursors = new HashSet<string>(StringComparer.Ordinal);
        string? cursor = null;

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The token refresh sits inside the loop, so each page of a long listing is checked
            // for a fresh token first.
            await RefreshDropboxAccessTokenIfNeededAsync(cancellationToken);

            using var request = new HttpRequestMessage(
                HttpMethod.Post,
                _dropboxEndpoints.Api(cursor is null ? "2/files/list_folder" : "2/files/list_folder/continue"));
            AddDropboxAuthorization(request);

            // The first request names the folder and asks for a non-recursive listing without
            // deleted items, up to 2000 entries per page; each later request carries only the
            // cursor.
            Dictionary<string, object?> body = cursor is null
                ? new Dictionary<string, object?>
                {
                    ["path"] = DropboxPath(relativePath),
                    ["recursive"] = false,
                    ["include_deleted"] = false,
                    ["limit"] = 2000
                }
                : new Dictionary<string, object?>
                {
                    ["cursor"] = cursor
                };
            request.Content = new StringContent(
                JsonSerializer.Serialize(body, JsonOptions),
                Encoding.UTF8,
                "application/json");

            using var response = await SendCloudRequestAsync(request, cancellationToken);
            // A 409 on the first page whose error_summary starts with path/not_found/ means the
            // folder does not exist, and that is returned as an empty list. Any other 409 falls
            // through to the success check.
            if (cursor is null && response.StatusCode == HttpStatusCode.Conflict)
            {
                var errorBody = await response.Content.ReadAsStringAsync(cancellationToken);
                using var errorDocument = JsonDocument.Parse(errorBody);
                if (errorDocument.RootElement.TryGetProperty("error_summary", out var errorSummary)
                    && errorSummary.ValueKind == JsonValueKind.String
                    && errorSummary.GetString()!.StartsWith("path/not_found/", StringComparison.Ordinal))
                {
                    return Array.Empty<DropboxListEntry>();
                }
            }

            await EnsureDropboxSuccessAsync(response, "list Dropbox files", cancellationToken);
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            var payload = await JsonSerializer.DeserializeAsync<DropboxListFolderResponse>(stream, JsonOptions, cancellationToken);
            if (payload?.Entries is null)
                throw new IOException("Dropbox returned an incomplete file list. Retry sync.");

            // Only entries tagged file are kept, matched case-insensitively, so folders and other
            // tags are dropped.
            entries.AddRange(payload.Entries.Where(entry => string.Equals(entry.Tag, "file", StringComparison.OrdinalIgnoreCase)));
            if (!payload.HasMore)
                return entries;

            // A blank or already-seen cursor while more pages remain ends the listing with an
            // IOException instead of looping.
            if (string.IsNullOrWhiteSpace(payload.Cursor) || !visitedCursors.Add(payload.Cursor))
                throw new IOException("Dropbox could not complete the file list. Retry sync.");

            cursor = payload.Cursor;
        }
    }
}
