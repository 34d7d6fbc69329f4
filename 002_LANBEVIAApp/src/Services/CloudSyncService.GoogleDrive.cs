/*
 * Moves files and folders to and from three kinds of cloud storage: Dropbox, Google Drive, and a
 * plain HTTP endpoint that receives WebDAV MKCOL requests. For Google Drive, a relative path is
 * resolved one segment at a time into folder ids, which are cached in _googleDriveFolderIds and
 * created when missing. Uploads are multipart, or resumable above 5 MiB, and carry an optional
 * If-Match ETag. For Dropbox, folders are created prefix by prefix and remembered in
 * _ensuredDropboxFolders, listings are paged by cursor, and file arguments travel in a header.
 * Connection state is recorded in _preferences under the "garrilin.cloud.connection" keys.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;

namespace LANBEVIA.App.Services;

public sealed partial class CloudSyncService : IBatchSyncTransport, IReceiptedSyncTransport
{
    /// <summary>
    /// Sends Dropbox and Google Drive paths to their own folder helpers and returns. Every other
    /// endpoint gets an MKCOL request. 405 and 409 replies end the call without error, as do
    /// success codes, so a folder that already exists does not fail it; any other status throws
    /// from EnsureSuccessStatusCode.
    /// </summary>
    private async Task EnsureFolderAsync(string relativePath, CancellationToken cancellationToken)
    {
        if (IsDropbox)
        {
            await EnsureDropboxFolderAsync(relativePath, cancellationToken);
            return;
        }
        if (IsGoogleDrive)
        {
            await EnsureGoogleDriveFolderAsync(relativePath, cancellationToken);
            return;
        }

        using var request = CreateRequest(new HttpMethod("MKCOL"), relativePath);
        using var response = await SendCloudRequestAsync(request, cancellationToken);
        if (response.IsSuccessStatusCode ||
            response.StatusCode == System.Net.HttpStatusCode.MethodNotAllowed ||
            response.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            return;
        }

        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Builds a request for the plain endpoint. A token that already starts with "Basic " or
    /// "Bearer " is split at its first space into scheme and parameter, so "Basic xyz" gives scheme
    /// "Basic" and parameter "xyz". Any other non-blank token is sent as a Bearer credential. A
    /// blank token leaves the request with no Authorization header.
    /// </summary>
    private HttpRequestMessage CreateRequest(HttpMethod method, string relativePath)
    {
        var request = new HttpRequestMessage(method, BuildUri(relativePath));
        if (!string.IsNullOrWhiteSpace(AccessToken))
        {
            var token = AccessToken.Trim();
            if (token.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase) ||
                token.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                var separator = token.IndexOf(' ');
                request.Headers.Authorization = new AuthenticationHeaderValue(token[..separator], token[(separator + 1)..]);
            }
            else
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
        }

        return request;
    }

    private Uri BuildUri(string relativePath)
    {
        var root = CleanPreferenceValue(Endpoint).TrimEnd('/');
        var path = relativePath.TrimStart('/').Replace("\\", "/", StringComparison.Ordinal);
        return new Uri(root + "/" + path);
    }

    /// <summary>
    /// Refreshes the token, resolves the root folder id (an empty path returns it directly), then
    /// reads that folder's metadata. Only when every step succeeds does it record "Connected" and a
    /// UTC round-trip timestamp. A failure throws from EnsureGoogleDriveSuccessAsync, which may
    /// record "Expired" instead.
    /// </summary>
    private async Task CheckGoogleDriveConnectionAsync(CancellationToken cancellationToken)
    {
        await RefreshGoogleAccessTokenIfNeededAsync(cancellationToken);
        var folderId = await EnsureGoogleDriveFolderAsync("", cancellationToken);
        if (string.IsNullOrWhiteSpace(folderId))
        {
            throw new InvalidOperationException("Google Drive folder is not available.");
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, $"https://www.googleapis.com/drive/v3/files/{Uri.EscapeDataString(folderId)}?fields=id,name,mimeType,trashed");
        AddGoogleDriveAuthorization(request);
        using var response = await SendCloudRequestAsync(request, cancellationToken);
        await EnsureGoogleDriveSuccessAsync(response, "check Google Drive", cancellationToken);
        _preferences.Set("garrilin.cloud.connection.reason", "Connected");
        _preferences.Set("garrilin.cloud.connection.changed", DateTimeOffset.UtcNow.ToString("O"));
    }

    /// <summary>
    /// Returns null when the name lookup finds no file, or when the media request answers 404.
    /// Otherwise the body is copied into a temporary file, and that file's stream is handed to the
    /// caller, who must dispose it.
    /// </summary>
    private async Task<Stream?> TryDownloadGoogleDriveStreamAsync(string relativePath, CancellationToken cancellationToken)
    {
        var fileId = await FindGoogleDriveFileIdAsync(relativePath, false, cancellationToken);
        if (string.IsNullOrWhiteSpace(fileId))
        {
            return null;
        }

        await RefreshGoogleAccessTokenIfNeededAsync(cancellationToken);
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri($"https://www.googleapis.com/drive/v3/files/{Uri.EscapeDataString(fileId)}?alt=media"));
        AddGoogleDriveAuthorization(request);
        // ResponseHeadersRead lets the body stream instead of being buffered. Because the response
        // is disposed when this method returns, the whole body has to be copied before the return.
        using var response = await SendCloudRequestAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return null;
        }
        await EnsureGoogleDriveSuccessAsync(response, "download from Google Drive", cancellationToken);

        var temporaryFolder = Path.Combine(_store.Paths.RootFolder, "cloud-downloads");
        Directory.CreateDirectory(temporaryFolder);
        // A fresh GUID name together with FileMode.CreateNew means the method never opens or
        // overwrites an existing file.
        var temporaryPath = Path.Combine(temporaryFolder, Guid.NewGuid().ToString("N") + ".download");
        FileStream? temporary = null;
        try
        {
            // DeleteOnClose removes the temporary file as soon as the returned stream is disposed,
            // including on the error path below.
            temporary = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read, bufferSize: 64 * 1024, FileOptions.DeleteOnClose | FileOptions.SequentialScan | FileOptions.Asynchronous);
            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            await source.CopyToAsync(temporary, cancellationToken);
            // Rewinds the stream so the caller reads from the first byte rather than from the end
            // of the copy.
            temporary.Position = 0;
            return temporary;
        }
        catch
        {
            // The stream is disposed on failure, which also deletes the file, and the original
            // exception is then rethrown unchanged.
            if (temporary is not null)
            {
                await temporary.DisposeAsync();
            }
            throw;
        }
    }

    /// <summary>
    /// Discards the resulting file id and passes no verified id, so the core method always looks
    /// the file up by name.
    /// </summary>
    private Task PutGoogleDriveFileAsync(string relativePath, Stream source, string? contentType, CancellationToken cancellationToken, string? expectedETag = null, IReadOnlyDictionary<string, string>? archiveProperties = null)
        => PutGoogleDriveFileCoreAsync(relativePath, source, contentType, cancellationToken, expectedETag, archiveProperties, null);

    /// <summary>
    /// Creates the parent folders as needed, then uses verifiedFileId, or else a lookup by name, to
    /// choose between creating a file (POST) and updating one (PATCH). Metadata always carries the
    /// name and, when supplied, appProperties. "parents" is set only on create, so an update keeps
    /// the file where it is. The method returns the file id from the response, or from a lookup
    /// after a resumable upload.
    /// </summary>
    private async Task<string> PutGoogleDriveFileCoreAsync(string relativePath, Stream source, string? contentType, CancellationToken cancellationToken, string? expectedETag, IReadOnlyDictionary<string, string>? archiveProperties, string? verifiedFileId)
    {
        var cleanPath = NormalizeCloudPath(relativePath);
        var parent = Path.GetDirectoryName(cleanPath)?.Replace("\\", "/", StringComparison.Ordinal) ?? "";
        var parentId = await EnsureGoogleDriveFolderAsync(parent, cancellationToken);
        var name = Path.GetFileName(cleanPath);
        var existingId = verifiedFileId ?? await FindGoogleDriveFileIdAsync(cleanPath, false, cancellationToken);
        var metadata = new Dictionary<string, object?>
        {
            ["name"] = name
        };
        if (archiveProperties is not null)
        {
            metadata["appProperties"] = archiveProperties;
        }
        if (string.IsNullOrWhiteSpace(existingId))
        {
            metadata["parents"] = new[] { parentId };
        }

        var metadataJson = JsonSerializer.Serialize(metadata, JsonOptions);
        // Size is checked only on seekable streams. 5 * 1024 * 1024 is 5,242,880 bytes, so a 6 MB
        // seekable file goes resumable, while a non-seekable stream of any size goes multipart.
        if (source.CanSeek && source.Length > 5 * 1024 * 1024)
        {
            await PutResumableGoogleFileAsync(relativePath, source, contentType, metadataJson, existingId, expectedETag, cancellationToken);
            // A resumable upload does not return an id here, so a newly created file is found
            // afterwards by name. If that lookup also fails, an IOException is thrown.
            return existingId ?? await FindGoogleDriveFileIdAsync(cleanPath, false, cancellationToken)
                ?? throw new IOException("The uploaded file could not be found.");
        }

        // A new boundary for each request keeps the multipart separator distinct for every upload.
        var boundary = "garrilin_" + Guid.NewGuid().ToString("N");
        // The multipart/related body holds the JSON metadata part first and the media part second.
        using var content = new MultipartContent("related", boundary);
        content.Add(new StringContent(metadataJson, Encoding.UTF8, "application/json"));
        var file = new StreamContent(source);
        file.Headers.ContentType = new MediaTypeHeaderValue(string.IsNullOrWhiteSpace(contentType) ? "application/octet-stream" : contentType);
        content.Add(file);

        var uri = string.IsNullOrWhiteSpace(existingId)
            ? new Uri("https://www.googleapis.com/upload/drive/v3/files?uploadType=multipart&fields=id,name")
            : new Uri($"https://www.googleapis.com/upload/drive/v3/files/{Uri.EscapeDataString(existingId)}?uploadType=multipart&fields=id,name");
        await RefreshGoogleAccessTokenIfNeededAsync(cancellationToken);
        using var request = new HttpRequestMessage(string.IsNullOrWhiteSpace(existingId) ? HttpMethod.Post : new HttpMethod("PATCH"), uri);
        // When an expected ETag is given, it becomes If-Match. A 412 reply is then turned into
        // CloudRevisionConflictException by EnsureGoogleDriveSuccessAsync.
        if (expectedETag is not null)
        {
            request.Headers.TryAddWithoutValidation("If-Match", expectedETag);
        }

        AddGoogleDriveAuthorization(request);
        request.Content = content;
        using var response = await SendCloudRequestAsync(request, cancellationToken);
        await EnsureGoogleDriveSuccessAsync(response, "upload to Google Drive", cancellationToken);
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        return document.RootElement.GetProperty("id").GetString()
            ?? throw new IOException("Google Drive did not return the uploaded file ID.");
    }

    /// <summary>
    /// Walks the path one segment at a time, building the cumulative key: "a/b" checks "a" first,
    /// then "a/b". A cached id is reused; otherwise the method queries for a child folder of that
    /// name under the current parent and creates it if none exists. The root id is written under ""
    /// on every call, so the cache entry for the empty path follows the current root.
    /// </summary>
    private async Task<string> EnsureGoogleDriveFolderAsync(string relativePath, CancellationToken cancellationToken)
    {
        await EnsureCloudMainFolderAsync(cancellationToken);
        var rootId = GoogleDriveRootId();
        _googleDriveFolderIds[""] = rootId;
        var cleanPath = NormalizeCloudPath(relativePath);
        if (string.IsNullOrWhiteSpace(cleanPath))
        {
            return rootId;
        }

        var currentPath = "";
        var parentId = rootId;
        foreach (var part in cleanPath.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            currentPath = string.IsNullOrWhiteSpace(currentPath) ? part : currentPath + "/" + part;
            if (_googleDriveFolderIds.TryGetValue(currentPath, out var cachedId))
            {
                parentId = cachedId;
                continue;
            }

            var existingId = await FindGoogleDriveChildAsync(parentId, part, true, cancellationToken);
            parentId = string.IsNullOrWhiteSpace(existingId)
                ? await CreateGoogleDriveFolderAsync(parentId, part, cancellationToken)
                : existingId;
            _googleDriveFolderIds[currentPath] = parentId;
        }
        return parentId;
    }

    /// <summary>
    /// An empty path resolves to the root id. For any other path the parent folders are ensured
    /// first, which creates them if absent even during a lookup, and then the last segment is
    /// searched for as a file or a folder, as the flag says.
    /// </summary>
    private async Task<string?> FindGoogleDriveFileIdAsync(string relativePath, bool folder, CancellationToken cancellationToken)
    {
        var cleanPath = NormalizeCloudPath(relativePath);
        if (string.IsNullOrWhiteSpace(cleanPath))
        {
            return GoogleDriveRootId();
        }

        var parent = Path.GetDirectoryName(cleanPath)?.Replace("\\", "/", StringComparison.Ordinal) ?? "";
        var parentId = await EnsureGoogleDriveFolderAsync(parent, cancellationToken);
        return await FindGoogleDriveChildAsync(parentId, Path.GetFileName(cleanPath), folder, cancellationToken);
    }

    /// <summary>
    /// The query matches an exact, escaped name directly under the parent, filters on the folder
    /// MIME type or its absence, and excludes trashed items. An example query is 'root' in parents
    /// and name = 'notes' and mimeType != 'application/vnd.google-apps.folder' and trashed = false.
    /// pageSize=2 is just enough to spot duplicates: two hits throw, one returns its id, none
    /// returns null.
    /// </summary>
    private async Task<string?> FindGoogleDriveChildAsync(string parentId, string name, bool folder, CancellationToken cancellationToken)
    {
        await RefreshGoogleAccessTokenIfNeededAsync(cancellationToken);
        var mimeFilter = folder ? " and mimeType = 'application/vnd.google-apps.folder'" : " and mimeType != 'application/vnd.google-apps.folder'";
        var query = $"'{EscapeGoogleDriveQuery(parentId)}' in parents and name = '{EscapeGoogleDriveQuery(name)}'{mimeFilter} and trashed = false";
        var uriText = "https://www.googleapis.com/drive/v3/files?pageSize=2&fields=files(id,name,mimeType)&q=" + Uri.EscapeDataString(query);
        using var request = new HttpRequestMessage(HttpMethod.Get, uriText);
        AddGoogleDriveAuthorization(request);
        using var response = await SendCloudRequestAsync(request, cancellationToken);
        await EnsureGoogleDriveSuccessAsync(response, "find Google Drive item", cancellationToken);
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        var listing = await JsonSerializer.DeserializeAsync<GoogleDriveFileList>(stream, JsonOptions, cancellationToken);
        var matches = listing?.Files ?? new List<GoogleDriveFile>();
        if (matches.Count > 1)
        {
            throw new InvalidOperationException("Google Drive contains more than one matching DocGarriLin item: \"" + name + "\".");
        }
        return matches.FirstOrDefault()?.Id;
    }

    /// <summary>
    /// Creates one folder under the given parent and returns the id Drive assigns. A response
    /// without an id throws instead of returning null.
    /// </summary>
    private async Task<string> CreateGoogleDriveFolderAsync(string parentId, string name, CancellationToken cancellationToken)
    {
        await RefreshGoogleAccessTokenIfNeededAsync(cancellationToken);
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri("https://www.googleapis.com/drive/v3/files?fields=id,name"));
        AddGoogleDriveAuthorization(request);
        request.Content = new StringContent(JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["name"] = name,
            ["mimeType"] = "application/vnd.google-apps.folder",
            ["parents"] = new[] { parentId }
        }, JsonOptions), Encoding.UTF8, "application/json");

        using var response = await SendCloudRequestAsync(request, cancellationToken);
        await EnsureGoogleDriveSuccessAsync(response, "create Google Drive folder", cancellationToken);
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        var folder = await JsonSerializer.DeserializeAsync<GoogleDriveFile>(stream, JsonOptions, cancellationToken);
        return folder?.Id ?? throw new InvalidOperationException("Google Drive did not return a folder id.");
    }

    /// <summary>
    /// Prefers the main folder id held in _googleDriveMainFolderId and falls back to the folder
    /// configured in the endpoint.
    /// </summary>
    private string GoogleDriveRootId()
        => _googleDriveMainFolderId ?? ConfiguredGoogleDriveRootId();

    /// <summary>
    /// Takes everything after the first colon of Endpoint as the folder reference, so "x:abc" gives
    /// "abc". An endpoint with no colon passes "", which ends up as "root".
    /// </summary>
    private string ConfiguredGoogleDriveRootId()
    {
        var endpoint = Endpoint;
        return CleanGoogleDriveFolderId(endpoint.Contains(':', StringComparison.Ordinal) ? endpoint.Split(':', 2)[1] : "");
    }

    private static string CleanGoogleDriveFolderId(string value)
    {
        var folderId = CleanPreferenceValue(value).Trim().Trim('/');
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return "root";
        }

        const string marker = "/folders/";
        var markerIndex = folderId.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (markerIndex >= 0)
        {
            folderId = folderId[(markerIndex + marker.Length)..];
        }

        var queryIndex = folderId.IndexOfAny(new[] { '?', '&', '#' });
        if (queryIndex >= 0)
        {
            folderId = folderId[..queryIndex];
        }

        return string.IsNullOrWhiteSpace(folderId) ? "root" : folderId.Trim().Trim('/');
    }

    /// <summary>
    /// Always uses the Bearer scheme for Google Drive. One leading "Bearer " is stripped so the
    /// prefix is never sent twice.
    /// </summary>
    private void AddGoogleDriveAuthorization(HttpRequestMessage request)
    {
        var token = AccessToken.Trim();
        if (token.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            token = token[("Bearer ".Length)..].Trim();
        }

        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    /// <summary>
    /// A 412 is checked before the success test and becomes CloudRevisionConflictException. A 401
    /// clears the stored expiry time and records "Expired" with a timestamp. A 429, or a 403 that
    /// IsGoogleRateLimitAsync reports as rate limiting, throws IOException. Every other failure
    /// throws InvalidOperationException whose text joins the action with a status-specific hint.
    /// </summary>
    private async Task EnsureGoogleDriveSuccessAsync(HttpResponseMessage response, string action, CancellationToken cancellationToken)
    {
        if (response.StatusCode == System.Net.HttpStatusCode.PreconditionFailed)
        {
            throw new CloudRevisionConflictException();
        }
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            _preferences.Remove(GoogleTokenExpiresAtPreferenceKey);
            _preferences.Set("garrilin.cloud.connection.reason", "Expired");
            _preferences.Set("garrilin.cloud.connection.changed", DateTimeOffset.UtcNow.ToString("O"));
        }

        var busy = response.StatusCode == System.Net.HttpStatusCode.TooManyRequests ||
            (response.StatusCode == System.Net.HttpStatusCode.Forbidden && await IsGoogleRateLimitAsync(response, cancellationToken));
        if (busy)
        {
            throw new IOException("Google Drive is busy. Sync will retry automatically.");
        }
        var message = response.StatusCode switch
        {
            System.Net.HttpStatusCode.Unauthorized => "Google Drive is not authorized. Connect Google Drive again.",
            System.Net.HttpStatusCode.Forbidden => "Google Drive permission is missing. Allow DocGarriLin file read/write access.",
            System.Net.HttpStatusCode.BadRequest => "Google Drive rejected the request. Check the selected folder.",
            _ => "Check the Google Drive connection and try again."
        };
        throw new InvalidOperationException("Google Drive could not " + action + ". " + message);
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped. The other order would double the
    /// backslashes just added. For example, it's becomes it\'s, and a\b becomes a\\b.
    /// </summary>
    private static string EscapeGoogleDriveQuery(string value)
        => value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("'", "\\'", StringComparison.Ordinal);

    /// <summary>
    /// Dropbox reports path errors as 409, so 409 and 404 both mean "no file" and return null.
    /// Unlike the Drive download, the whole body is buffered in a MemoryStream, rewound, and
    /// returned for the caller to dispose.
    /// </summary>
    private async Task<Stream?> TryDownloadDropboxStreamAsync(string relativePath, CancellationToken cancellationToken)
    {
        await EnsureCloudMainFolderAsync(cancellationToken);
        await RefreshDropboxAccessTokenIfNeededAsync(cancellationToken);
        using var request = CreateDropboxContentRequest(_dropboxEndpoints.Content("2/files/download"), relativePath);
        using var response = await SendCloudRequestAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound ||
            response.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            return null;
        }

        await EnsureDropboxSuccessAsync(response, "download from Dropbox", cancellationToken);
        var memory = new MemoryStream();
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        await source.CopyToAsync(memory, cancellationToken);
        memory.Position = 0;
        return memory;
    }

    /// <summary>
    /// Creates the parent folders first, then uploads with overwrite mode, no autorename, and mute
    /// set, so an existing file at the path is replaced rather than renamed. The override arguments
    /// replace the default path-only header, and the stream replaces the empty body.
    /// </summary>
    private async Task PutDropboxFileAsync(string relativePath, Stream source, CancellationToken cancellationToken)
    {
        await RefreshDropboxAccessTokenIfNeededAsync(cancellationToken);
        var cleanPath = NormalizeCloudPath(relativePath);
        var parent = Path.GetDirectoryName(cleanPath)?.Replace("\\", "/", StringComparison.Ordinal) ?? "";
        await EnsureDropboxFolderAsync(parent, cancellationToken);

        using var request = CreateDropboxContentRequest(_dropboxEndpoints.Content("2/files/upload"), cleanPath, new Dictionary<string, object?>
        {
            ["path"] = DropboxPath(cleanPath),
            ["mode"] = "overwrite",
            ["autorename"] = false,
            ["mute"] = true
        });
        request.Content = new StreamContent(source);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        using var response = await SendCloudRequestAsync(request, cancellationToken);
        await EnsureDropboxSuccessAsync(response, "upload to Dropbox", cancellationToken);
    }

    /// <summary>
    /// The Dropbox root folder is created first, then each prefix of the path beneath it. Root
    /// "/App" with path "a/b" creates "/App/a" and then "/App/a/b", and folders already seen skip
    /// the network through the cache.
    /// </summary>
    private async Task EnsureDropboxFolderAsync(string relativePath, CancellationToken cancellationToken)
    {
        await EnsureCloudMainFolderAsync(cancellationToken);
        var root = DropboxRootPath();
        await CreateDropboxFolderPathAsync(root, cancellationToken);
        var cleanPath = NormalizeCloudPath(relativePath);
        if (string.IsNullOrWhiteSpace(cleanPath))
        {
            return;
        }

        var current = root.TrimEnd('/');
        foreach (var part in cleanPath.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            current = current + "/" + part;
            await CreateDropboxFolderPathAsync(current, cancellationToken);
        }
    }

    /// <summary>
    /// Lists at most one entry of the root folder to prove the token and the path work. A 409 whose
    /// body mentions "not_found" creates the root instead of failing. Any other failure throws with
    /// the status code, reason phrase and, if present, the response body.
    /// </summary>
    private async Task CheckDropboxConnectionAsync(CancellationToken cancellationToken)
    {
        await EnsureCloudMainFolderAsync(cancellationToken);
        await RefreshDropboxAccessTokenIfNeededAsync(cancellationToken);
        var root = DropboxRootPath();
        using var request = new HttpRequestMessage(HttpMethod.Post, _dropboxEndpoints.Api("2/files/list_folder"));
        AddDropboxAuthorization(request);
        request.Content = new StringContent(JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["path"] = root,
            ["recursive"] = false,
            ["include_deleted"] = false,
            ["limit"] = 1
        }, JsonOptions), Encoding.UTF8, "application/json");

        using var response = await SendCloudRequestAsync(request, cancellationToken);
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (response.StatusCode == System.Net.HttpStatusCode.Conflict && body.Contains("not_found", StringComparison.OrdinalIgnoreCase))
        {
            await CreateDropboxFolderPathAsync(root, cancellationToken);
            return;
        }

        var detail = string.IsNullOrWhiteSpace(body)
            ? $"{(int)response.StatusCode} {response.ReasonPhrase}"
            : $"{(int)response.StatusCode} {response.ReasonPhrase}: {body}";
        throw new InvalidOperationException("Dropbox connection failed. " + detail);
    }

    /// <summary>
    /// Skips an empty path, "/", and paths already in _ensuredDropboxFolders. A success or a 409
    /// marks the folder as ensured, so an existing folder counts as created.
    /// </summary>
    private async Task CreateDropboxFolderPathAsync(string path, CancellationToken cancellationToken)
    {
        await RefreshDropboxAccessTokenIfNeededAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(path) || path == "/")
        {
            return;
        }
        if (_ensuredDropboxFolders.Contains(path))
        {
            return;
        }

        for (var attempt = 0; ; attempt++)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, _dropboxEndpoints.Api("2/files/create_folder_v2"));
            AddDropboxAuthorization(request);
            request.Content = new StringContent(JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["path"] = path,
                ["autorename"] = false
            }, JsonOptions), Encoding.UTF8, "application/json");

            using var response = await SendCloudRequestAsync(request, cancellationToken);
            if (response.IsSuccessStatusCode || response.StatusCode == System.Net.HttpStatusCode.Conflict)
            {
                _ensuredDropboxFolders.Add(path);
                return;
            }
            // Retries a 429 for attempts 0 to 3, so at most five requests go out. The wait is the
            // Retry-After delta, or its date minus now, or else 2^attempt seconds (1, 2, 4, 8). It
            // is raised to at least one second. A wait over 30 seconds is not slept but falls
            // through to EnsureDropboxSuccessAsync.
            if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests && attempt < 4)
            {
                var delay = response.Headers.RetryAfter?.Delta ?? response.Headers.RetryAfter?.Date - DateTimeOffset.UtcNow ?? TimeSpan.FromSeconds(1 << attempt);
                if (delay < TimeSpan.FromSeconds(1))
                {
                    delay = TimeSpan.FromSeconds(1);
                }
                if (delay <= TimeSpan.FromSeconds(30))
                {
                    await Task.Delay(delay, cancellationToken);
                    continue;
                }
            }
            await EnsureDropboxSuccessAsync(response, "create Dropbox folder", cancellationToken);
        }
    }

    /// <summary>
    /// Lists the Dropbox root recursively, up to 2000 entries per page, and follows
    /// list_folder/continue while has_more is true and a cursor came back. Entries from every page
    /// are collected into one list.
    /// </summary>
    private async Task<IReadOnlyList<DropboxListEntry>> ListDropboxFilesAsync(string relativePath, CancellationToken cancellationToken)
    {
        await RefreshDropboxAccessTokenIfNeededAsync(cancellationToken);
        var entries = new List<DropboxListEntry>();
        var cursor = "";
        var hasMore = true;
        while (hasMore)
        {
            HttpRequestMessage request;
            if (string.IsNullOrWhiteSpace(cursor))
            {
                var root = DropboxRootPath();
                request = new HttpRequestMessage(HttpMethod.Post, _dropboxEndpoints.Api("2/files/list_folder"));
                request.Content = new StringContent(System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, object?>
                {
                    ["path"] = root,
                    ["recursive"] = true,
                    ["include_deleted"] = false,
                    ["limit"] = 2000
                }, JsonOptions), Encoding.UTF8, "application/json");
            }
            else
            {
                request = new HttpRequestMessage(HttpMethod.Post, _dropboxEndpoints.Api("2/files/list_folder/continue"));
                request.Content = new StringContent(System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, object?>
                {
                    ["cursor"] = cursor
                }, JsonOptions), Encoding.UTF8, "application/json");
            }

            // Disposes each page's request once its response is read, since a new request is built
            // on every pass of the loop.
            using (request)
            {
                AddDropboxAuthorization(request);
                using var response = await SendCloudRequestAsync(request, cancellationToken);
                await EnsureDropboxSuccessAsync(response, "list Dropbox folder", cancellationToken);
                await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
                var listing = await System.Text.Json.JsonSerializer.DeserializeAsync<DropboxListFolderResponse>(stream, JsonOptions, cancellationToken);
                if (listing?.Entries is not null)
                {
                    entries.AddRange(listing.Entries);
                }
                cursor = listing?.Cursor ?? "";
                hasMore = listing?.HasMore == true && !string.IsNullOrWhiteSpace(cursor);
            }
        }
        return entries;
    }

    /// <summary>
    /// Content endpoints read their arguments from the Dropbox-API-Arg header as JSON. By default
    /// that is just the mapped path. The body starts empty with an octet-stream type, and upload
    /// callers replace it.
    /// </summary>
    private HttpRequestMessage CreateDropboxContentRequest(Uri uri, string relativePath, Dictionary<string, object?>? overrideArgs = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, uri);
        AddDropboxAuthorization(request);
        var args = overrideArgs ?? new Dictionary<string, object?> { ["path"] = DropboxPath(relativePath) };
        request.Headers.Add("Dropbox-API-Arg", JsonSerializer.Serialize(args, HeaderJsonOptions));
        request.Content = new ByteArrayContent([]);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        return request;
    }

    /// <summary>
    /// The token is cleaned, and cleaned again after one leading "Bearer " is stripped, so the
    /// header always carries a single Bearer scheme.
    /// </summary>
    private void AddDropboxAuthorization(HttpRequestMessage request)
    {
        var token = CleanDropboxAccessToken(AccessToken);
        if (token.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            token = CleanDropboxAccessToken(token[("Bearer ".Length)..]);
        }
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }
}
