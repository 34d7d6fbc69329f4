/*
 * Lists, replays and publishes Google Drive sync history as manifest commit files. It also uploads
 * files through Drive's resumable-upload protocol, keeping an on-disk session receipt so an
 * interrupted transfer can continue. UploadDriveCommitAsync merges local data with the remote
 * manifest and the saved baseline, writes a new commit, re-reads the committed manifest, then
 * publishes it and saves the baseline. FoldDriveCommits replays commits in parent-before-child
 * order into one data set. Checkpoint and cache helpers share the _driveCheckpoint and
 * _driveCommitCache state, and CheckHistoryReadScope is re-run between steps so that work stops if
 * the baseline path or trusted fingerprint changes.
 */
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace LANBEVIA.App.Services;

public sealed partial class CloudSyncService : IBatchSyncTransport, IReceiptedSyncTransport
{
    /// <summary>
    /// Pages through the non-folder, non-trashed children of folderId, up to 1000 per request. A
    /// listing is accepted only if every page has a file list and Drive never reports
    /// incompleteSearch, because a partial listing would make history look shorter than it is.
    /// After paging, every entry must have an id and a name, and ids must be unique.
    /// </summary>
    private async Task<IReadOnlyList<DriveCommitFile>> ListDriveCommitFilesAsync(
        string folderId, CancellationToken cancellationToken)
    {
        List<DriveCommitFile> historyFiles = [];
        HashSet<string> visited = new(StringComparer.Ordinal);
        string? pageToken = null;
        do
        {
            string query = $"'{EscapeGoogleDriveQuery(folderId)}' in parents and trashed = false and mimeType != 'application/vnd.google-apps.folder'";
            string url = "https://www.googleapis.com/drive/v3/files?q=" + Uri.EscapeDataString(query) +
                "&fields=files(id,name,version),nextPageToken,incompleteSearch&pageSize=1000";
            if (pageToken is not null) url += "&pageToken=" + Uri.EscapeDataString(pageToken);
            // The token is refreshed before each page because a long listing can span many
            // requests.
            await RefreshGoogleAccessTokenIfNeededAsync(cancellationToken);
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            AddGoogleDriveAuthorization(request);
            using var response = await SendCloudRequestAsync(request, cancellationToken);
            await EnsureGoogleDriveSuccessAsync(response, "read sync changes", cancellationToken);
            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            DriveCommitFileList? page = await JsonSerializer.DeserializeAsync<DriveCommitFileList>(
                source, JsonOptions, cancellationToken);
            if (page?.Files is null || page.IncompleteSearch) throw new IOException("Google Drive history could not be fully listed.");
            historyFiles.AddRange(page.Files);
            pageToken = page?.NextPageToken;
            // A page token seen before means the server is cycling, so the listing fails instead
            // of looping forever.
            if (!string.IsNullOrEmpty(pageToken) && !visited.Add(pageToken))
                throw new IOException("Google Drive history listing repeated a page.");
        } while (!string.IsNullOrEmpty(pageToken));
        if (historyFiles.Any(file => file is null || string.IsNullOrWhiteSpace(file.Id) || string.IsNullOrWhiteSpace(file.Name))
            || historyFiles.Select(file => file.Id).Distinct(StringComparer.Ordinal).Count() != historyFiles.Count)
            throw new IOException("Google Drive history contains ambiguous files.");
        return historyFiles;
    }

    /// <summary>
    /// Stores the checkpoint beside the baseline: for a scope of "sync/baseline.json" the file is
    /// "sync/baseline.history.json". The JSON goes to a uniquely named candidate file first and
    /// then replaces the history file in one move. The scope is checked before writing, before the
    /// move and after it. _driveCheckpoint changes only after all three checks pass.
    /// </summary>
    async Task SaveDriveCheckpointAsync(
        DriveHistoryCheckpoint checkpoint, string scope, string pin, CancellationToken cancellationToken)
    {
        CheckHistoryReadScope(scope, pin, cancellationToken);
        string history = Path.ChangeExtension(scope, ".history.json");
        Directory.CreateDirectory(Path.GetDirectoryName(history)!);
        string temporary = history + "." + Guid.NewGuid().ToString("N") + ".candidate";
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 65_536, FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(stream, checkpoint, JsonOptions, cancellationToken);
            }
            CheckHistoryReadScope(scope, pin, cancellationToken);
            File.Move(temporary, history, true);
            CheckHistoryReadScope(scope, pin, cancellationToken);
            _driveCheckpoint = checkpoint;
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Returns true only when a previous file set is known, every current file has a version, and
    /// every known file still appears as an equal entry in the current listing. Files added since
    /// then are allowed. With an empty knownFiles, the result is true as long as all versions are
    /// present.
    /// </summary>
    internal static bool CanExtendDriveHistory(
        IReadOnlyList<DriveCommitFile> files,
        IReadOnlyDictionary<string, DriveCommitFile>? knownFiles)
    {
        if (knownFiles is null || files.Any(file => string.IsNullOrWhiteSpace(file.Version))) return false;
        HashSet<DriveCommitFile> current = files.ToHashSet();
        return knownFiles.Values.All(current.Contains);
    }

    /// <summary>
    /// A checkpoint is usable only if it has a cursor and every data collection is non-null.
    /// Parents must be distinct, and every file must have an id, a name and a version, with unique
    /// ids. The sorted Parents must also equal the sorted GUIDs parsed from the file names. For
    /// example, files "{id}.json" and "notes.txt" yield just [id], because names that are not GUIDs
    /// are dropped.
    /// </summary>
    static bool IsValidDriveCheckpoint(DriveHistoryCheckpoint? saved) =>
        saved is not null &&
        !string.IsNullOrWhiteSpace(saved.Cursor) &&
        saved.Data is { Documents: not null, SyncQueue: not null, SectorNames: not null,
            SectorVisibility: not null, SectorIcons: not null, SectorParents: not null,
            DeletedSectorIds: not null, DeletedDocumentIds: not null,
            DepartmentFolderRenames: not null, SyncConflicts: not null,
            DeliveryReceipts: not null } &&
        saved.Parents is not null &&
        saved.Files is not null &&
        saved.Parents.Count == saved.Parents.Distinct().Count() &&
        saved.Files.All(file => file is not null &&
            !string.IsNullOrWhiteSpace(file.Id) &&
            !string.IsNullOrWhiteSpace(file.Name) &&
            !string.IsNullOrWhiteSpace(file.Version)) &&
        saved.Files.Select(file => file.Id).Distinct(StringComparer.Ordinal).Count() == saved.Files.Count &&
        saved.Parents.OrderBy(id => id).SequenceEqual(saved.Files
            .Select(file => Guid.TryParse(Path.GetFileNameWithoutExtension(file.Name), out var id) ? id : Guid.Empty)
            .Where(id => id != Guid.Empty).OrderBy(id => id));

    /// <summary>
    /// Any existing entry for the file is removed first so its bytes stop counting. A file with no
    /// version, or one larger than the whole byte budget, is then left uncached. Otherwise, entries
    /// are evicted in dictionary enumeration order until there are fewer than 256 entries and the
    /// new size fits within MaxDriveCommitCacheBytes.
    /// </summary>
    void CacheDriveCommit(DriveCommitFile file, DriveManifestCommit commit, long size)
    {
        if (_driveCommitCache.Remove(file.Id, out var previous)) _driveCommitCacheBytes -= previous.Size;
        if (string.IsNullOrWhiteSpace(file.Version) || size > MaxDriveCommitCacheBytes) return;
        while (_driveCommitCache.Count >= 256 ||
            _driveCommitCacheBytes + size > MaxDriveCommitCacheBytes)
        {
            var evicted = _driveCommitCache.First();
            _driveCommitCache.Remove(evicted.Key);
            _driveCommitCacheBytes -= evicted.Value.Size;
        }
        _driveCommitCache[file.Id] = new CachedDriveCommit(file.Version, commit, size);
        _driveCommitCacheBytes += size;
    }

    /// <summary>
    /// The setter is the only public access; the identity supplies the fingerprint that checkpoints
    /// and scope pins are compared against.
    /// </summary>
    internal LanSyncService? CheckpointIdentity { private get; set; }

    /// <summary>
    /// Null when no identity is set. In that case CheckHistoryReadScope rejects any non-null pin.
    /// </summary>
    string? TrustedCheckpointFingerprint => CheckpointIdentity?.DriveCheckpointFingerprint;

    /// <summary>
    /// Callers capture scope and pin when they start. Calling this between awaits makes them abort
    /// with a retryable error once the baseline path or trusted fingerprint no longer matches, or
    /// once the workspace is quarantined or the token is cancelled.
    /// </summary>
    void CheckHistoryReadScope(string scope, string pin, CancellationToken token)
    {
        ThrowIfWorkspaceQuarantined();
        token.ThrowIfCancellationRequested();
        if (scope != CloudBaselinePath || pin != TrustedCheckpointFingerprint) throw new IOException("The sync connection changed. Retry sync.");
        token.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// A checkpoint with no publisher fingerprint is never trusted. Otherwise it is compared with
    /// KeysMatch against the trusted fingerprint, or against an empty string when none is set.
    /// </summary>
    bool IsCheckpointTrusted(DriveHistoryCheckpoint checkpoint)
    {
        if (checkpoint.PublisherFingerprint != null)
            return LanSecurity.KeysMatch(checkpoint.PublisherFingerprint, TrustedCheckpointFingerprint ?? "");
        return false;
    }

    /// <summary>
    /// Kahn-style topological replay. Only parents not already in the known set (seeded from the
    /// caller's parents) block a commit. Ready commits are dequeued by (commit Id, list index), so
    /// ties resolve by id and then by position. Each commit's Data is merged onto the running
    /// result against its own Baseline. With no commits, the seed is returned as given.
    /// </summary>
    static LANBEVIADataSet FoldDriveCommits(
        IReadOnlyList<DriveManifestCommit> commits, LANBEVIADataSet? seed = null,
        IReadOnlyList<Guid>? parents = null, CancellationToken cancellationToken = default)
    {
        // Parents form a DAG. Queue independent sibling edits by commit ID
        // so the result is deterministic.
        cancellationToken.ThrowIfCancellationRequested();
        // Parents supplied by the caller count as already applied, so commits built on them start
        // out ready.
        HashSet<Guid> known = new(parents ?? []);
        int[] remaining = new int[commits.Count];
        Dictionary<Guid, List<int>> children = [];
        PriorityQueue<int, (Guid Id, int Order)> ready = new();
        for (int index = 0; index < commits.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Distinct stops a parent listed twice from being counted twice, which would keep the
            // commit from ever reaching zero.
            foreach (Guid parent in commits[index].Parents.Distinct())
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (known.Contains(parent)) continue;
                remaining[index]++;
                if (!children.TryGetValue(parent, out var values)) children[parent] = values = [];
                values.Add(index);
            }
            // remaining[index] counts the unresolved parents; children maps each unresolved parent
            // id to the indices waiting on it.
            if (remaining[index] == 0) ready.Enqueue(index, (commits[index].Id, index));
        }
        LANBEVIADataSet? folded = seed;
        int visited = 0;
        while (ready.TryDequeue(out int index, out _))
        {
            cancellationToken.ThrowIfCancellationRequested();
            DriveManifestCommit commit = commits[index];
            // With no seed, the first ready commit starts from its own Baseline before its Data is
            // merged.
            folded ??= commit.Baseline;
            folded = MergeManifest(commit.Data, folded, commit.Baseline);
            cancellationToken.ThrowIfCancellationRequested();
            visited++;
            // A repeated commit id is still merged and counted, but it does not release children a
            // second time.
            if (!known.Add(commit.Id)) continue;
            if (children.Remove(commit.Id, out var releasedIndices))
                foreach (int child in releasedIndices)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (--remaining[child] == 0) ready.Enqueue(child, (commits[child].Id, child));
                }
        }
        cancellationToken.ThrowIfCancellationRequested();
        // Any commit whose parent never appeared is left unvisited. For example, commit B with
        // unknown parent X keeps remaining at 1, so visited ends at Count-1 and nothing is
        // returned.
        if (visited != commits.Count) throw new IOException("Google Drive sync history is incomplete. No data was overwritten.");
        return folded!;
    }

    /// <summary>
    /// Publishes local changes. With no remote history, incoming is used as is; otherwise it is
    /// merged three ways with the remote manifest and the baseline from the last sync. A commit is
    /// written only when the merged JSON tree differs from the remote one or no remote exists. The
    /// baseline is saved last, so a failure earlier leaves the previous baseline for the next
    /// merge.
    /// </summary>
    async Task UploadDriveCommitAsync(
        LANBEVIADataSet incoming, CancellationToken cancellationToken, LANBEVIADataSet? archiveFolderPlan)
    {
        var (remote, parents) = await ReadDriveHistoryAsync(cancellationToken);
        LANBEVIADataSet? baseline = File.Exists(CloudBaselinePath)
            ? JsonSerializer.Deserialize<LANBEVIADataSet>(await File.ReadAllTextAsync(CloudBaselinePath, cancellationToken), JsonOptions)
            : null;
        LANBEVIADataSet merged = (remote is null) ? incoming : MergeCloudPublication(incoming, remote, baseline, archiveFolderPlan);
        if (remote is null || !JsonNode.DeepEquals(JsonSerializer.SerializeToNode(merged, JsonOptions),
            JsonSerializer.SerializeToNode(remote, JsonOptions)))
        {
            // The commit records the parents returned with the remote data, the remote state (or
            // an empty set) as its Baseline, and merged as its Data.
            var commit = new DriveManifestCommit(Guid.NewGuid(), parents, remote ?? new(), merged);
            // The "N" format gives a 32-hex-digit file name, which the Guid parsing in
            // IsValidDriveCheckpoint reads back as the commit id.
            string commitName = $"manifest-commits/{commit.Id:N}.json";
            await PutBytesAsync(commitName, JsonSerializer.SerializeToUtf8Bytes(commit, JsonOptions),
                "application/json", cancellationToken);
            // The manifest is re-read after committing so that commits made concurrently by others
            // are folded into what gets published.
            merged = await ReadDriveCommittedManifestAsync(cancellationToken) ??
                throw new IOException("Google Drive did not confirm the sync change.");
        }
        await PutBytesAsync(ManifestName, JsonSerializer.SerializeToUtf8Bytes(merged, JsonOptions), "application/json", cancellationToken);
        await AdoptPublishedSettingsAsync(incoming, merged, cancellationToken);
        await SaveCloudBaselineAsync(merged, cancellationToken);
    }

    /// <summary>
    /// Null while no resumable upload is running; updated after each confirmed chunk.
    /// </summary>
    public CloudUploadProgress? UploadProgress { get; private set; }

    /// <summary>
    /// Uploads through a resumable session tied to the file's SHA-256 and length. The receipt file
    /// is named by a hash of UploadReceiptKey(relativePath). A saved session is reused only if its
    /// hash, length and URI still match. Otherwise a new session is created with POST, or with
    /// PATCH when existingId is given. The receipt is rewritten after every confirmed chunk and
    /// deleted when Drive reports completion.
    /// </summary>
    async Task PutResumableGoogleFileAsync(
        string relativePath, Stream source, string contentType, string metadata,
        string? existingId, string? expectedETag, CancellationToken cancellationToken)
    {
        // Length and Position are read and set, so the source must be seekable; hashing moves
        // Position, which is why the chunk loop seeks before each read.
        long length = source.Length;
        source.Position = 0;
        byte[] digest = await System.Security.Cryptography.SHA256.HashDataAsync(source, cancellationToken);
        string hash = Convert.ToHexString(digest);
        string directory = Path.Combine(_store.Paths.RootFolder, "cloud-transfers");
        Directory.CreateDirectory(directory);
        string receiptName =
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(UploadReceiptKey(relativePath))));
        string path = Path.Combine(directory, receiptName + ".json");
        DriveUploadSession? session = null;
        if (File.Exists(path))
        {
            try
            {
                session = JsonSerializer.Deserialize<DriveUploadSession>(
                    await File.ReadAllTextAsync(path, cancellationToken), JsonOptions);
            }
            catch (JsonException) { }
            // An unreadable receipt, or one for different content, is ignored and a fresh session
            // is started.
            if (session?.Hash != hash || session.Length != length || !IsGoogleUploadSession(session.Uri))
                session = null;
        }
        if (session is not null)
        {
            using var query = new HttpRequestMessage(HttpMethod.Put, session.Uri) { Content = new ByteArrayContent([]) };
            query.Content.Headers.ContentRange = new ContentRangeHeaderValue(length);
            await RefreshGoogleAccessTokenIfNeededAsync(cancellationToken);
            using var status = await SendCloudRequestAsync(query, cancellationToken);
            if (status.IsSuccessStatusCode) { File.Delete(path); UploadProgress = null; return; }
            // 404 or 410 means the session has expired, so the upload starts over with a new one.
            if (status.StatusCode is System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.Gone)
                session = null;
            else
            {
                if (status.StatusCode != System.Net.HttpStatusCode.PermanentRedirect)
                    await EnsureGoogleDriveSuccessAsync(status, "resume upload", cancellationToken);
                // A 308 reply carries the stored range; a missing Range header means nothing was
                // kept and the upload resumes from 0.
                session = session with { UploadedBytes = GoogleUploadOffset(status, length) };
            }
        }
        if (session is null)
        {
            string uploadUrl = "https://www.googleapis.com/upload/drive/v3/files" +
                (existingId is null ? string.Empty : "/" + Uri.EscapeDataString(existingId)) +
                "?uploadType=resumable&fields=id,name";
            using var request = new HttpRequestMessage(existingId is null ? HttpMethod.Post : HttpMethod.Patch, uploadUrl)
            { Content = new StringContent(metadata, Encoding.UTF8, "application/json") };
            request.Headers.TryAddWithoutValidation("X-Upload-Content-Type", contentType);
            request.Headers.TryAddWithoutValidation("X-Upload-Content-Length",
                length.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // If-Match makes Drive reject the update when the file has changed since expectedETag
            // was read.
            if (expectedETag is not null) request.Headers.TryAddWithoutValidation("If-Match", expectedETag);
            await RefreshGoogleAccessTokenIfNeededAsync(cancellationToken);
            using var start = await SendCloudRequestAsync(request, cancellationToken);
            await EnsureGoogleDriveSuccessAsync(start, "start upload", cancellationToken);
            string? location = start.Headers.Location?.AbsoluteUri;
            if (location is null || !IsGoogleUploadSession(location))
                throw new IOException("Google Drive did not return a valid upload session.");
            session = new DriveUploadSession(location, hash, length, 0);
        }
        // The receipt is saved before the first chunk, so a crash right after the session is
        // created can still resume it.
        await SaveDriveUploadSessionAsync(path, session, cancellationToken);
        UploadProgress = new(Path.GetFileName(relativePath), session.UploadedBytes, length);
        byte[] buffer = new byte[1024 * 1024];
        while (session.UploadedBytes < length)
        {
            source.Position = session.UploadedBytes;
            // Chunks are at most 1 MiB. For a 2.5 MiB file with 2 MiB confirmed, count is 524288.
            int count = (int)Math.Min(buffer.Length, length - source.Position);
            await source.ReadExactlyAsync(buffer.AsMemory(0, count), cancellationToken);
            using var request = new HttpRequestMessage(HttpMethod.Put, session.Uri)
            { Content = new ByteArrayContent(buffer, 0, count) };
            request.Content.Headers.ContentType = new(contentType);
            // The content range end is inclusive: the first full chunk is sent as bytes 0-1048575
            // out of the total length.
            request.Content.Headers.ContentRange = new(session.UploadedBytes, session.UploadedBytes + count - 1L, length);
            await RefreshGoogleAccessTokenIfNeededAsync(cancellationToken);
            using var response = await SendCloudRequestAsync(request, cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                if (session.UploadedBytes + count != length)
                    throw new IOException("Google Drive completed an upload before all bytes were sent.");
                File.Delete(path);
                UploadProgress = null;
                return;
            }
            if (response.StatusCode != System.Net.HttpStatusCode.PermanentRedirect)
                await EnsureGoogleDriveSuccessAsync(response, "upload file", cancellationToken);
            long offset = GoogleUploadOffset(response, length);
            // The confirmed offset must move forward and cannot pass the bytes just sent. After
            // sending bytes 1048576 to 2097151, offset must be in (1048576, 2097152].
            if (offset <= session.UploadedBytes || offset > session.UploadedBytes + count)
                throw new IOException("Google Drive did not confirm the uploaded bytes. Sync will retry.");
            session = session with { UploadedBytes = offset };
            await SaveDriveUploadSessionAsync(path, session, cancellationToken);
            UploadProgress = new(Path.GetFileName(relativePath), offset, length);
        }
        throw new IOException("Google Drive has not confirmed the completed file. Sync will retry.");
    }

    static bool IsGoogleUploadSession(string value) => Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
        uri.Scheme == Uri.UriSchemeHttps && uri.Host == "www.googleapis.com" && uri.Port == 443 &&
        uri.AbsolutePath.StartsWith("/upload/drive/", StringComparison.Ordinal);

    /// <summary>
    /// Converts Drive's inclusive Range header to the next byte to send: "bytes=0-1048575" gives
    /// 1048576. A missing header gives 0. Multiple values, another format, or an end outside [0,
    /// total) throw.
    /// </summary>
    static long GoogleUploadOffset(HttpResponseMessage response, long total)
    {
        if (!response.Headers.TryGetValues("Range", out var values)) return 0;
        string? value = values.SingleOrDefault();
        if (value?.StartsWith("bytes=0-", StringComparison.Ordinal) == true &&
            long.TryParse(value["bytes=0-".Length..], out long last) &&
            last >= 0 && last < total) return last + 1;
        throw new IOException("Google Drive returned an invalid upload progress response.");
    }

    /// <summary>
    /// Writes the receipt to a temporary file and then replaces the target, so a crash never leaves
    /// a half-written receipt at path.
    /// </summary>
    static async Task SaveDriveUploadSessionAsync(string path, DriveUploadSession session, CancellationToken cancellationToken)
    {
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(session, JsonOptions), cancellationToken);
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Finds one child of parentId with this exact name and of the requested type, folder or not,
    /// including shared drives. pageSize=2 exposes a second match either in the list or as a next
    /// page token. In that case, or when the search is incomplete, null is returned instead of
    /// guessing.
    /// </summary>
    async Task<string?> FindCheckpointChildAsync(string parentId, string name, bool folder, CancellationToken token)
    {
        string query = $"'{EscapeGoogleDriveQuery(parentId)}' in parents and name = '{EscapeGoogleDriveQuery(name)}' and trashed = false and mimeType {(folder ? "=" : "!=")} 'application/vnd.google-apps.folder'";
        await RefreshGoogleAccessTokenIfNeededAsync(token);
        using var request = new HttpRequestMessage(HttpMethod.Get,
            "https://www.googleapis.com/drive/v3/files?q=" + Uri.EscapeDataString(query) +
            "&fields=files(id,name),nextPageToken,incompleteSearch&pageSize=2&supportsAllDrives=true&includeItemsFromAllDrives=true");
        AddGoogleDriveAuthorization(request);
        using var response = await SendCloudRequestAsync(request, token);
        await EnsureGoogleDriveSuccessAsync(response, "find sync checkpoint", token);
        await using var stream = await response.Content.ReadAsStreamAsync(token);
        DriveCommitFileList? lookup = await JsonSerializer.DeserializeAsync<DriveCommitFileList>(stream, JsonOptions, token);
        if (lookup?.Files is not { Count: 1 } || lookup.IncompleteSearch || !string.IsNullOrEmpty(lookup.NextPageToken))
            return null;
        DriveCommitFile? match = lookup.Files[0];
        // The returned name is compared again exactly, and an entry without an id yields null.
        return match is not null && !string.IsNullOrWhiteSpace(match.Id) && match.Name == name ? match.Id : null;
    }

    /// <summary>
    /// Order is ignored; lists of equal length whose entries form the same set count as the same
    /// catalog.
    /// </summary>
    static bool SameDriveCatalog(IReadOnlyList<DriveCommitFile> left, IReadOnlyList<DriveCommitFile> right) =>
        left.Count == right.Count && left.ToHashSet().SetEquals(right);
}
