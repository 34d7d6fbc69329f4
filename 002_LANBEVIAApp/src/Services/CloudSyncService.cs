/*
 * Manages the Dropbox or Google Drive connection and its folder layout. A new setup is tried on a
 * sandbox copy of the connection preferences, and its keys are copied into the live preferences
 * only after its connection check passes; if the copy or the follow-up step fails, the previous
 * values are restored. Each connection change clears the in-memory caches, so lookups and uploads
 * rebuild their state for the new account or folder. Department folders follow the data set:
 * recorded renames are replayed once each and legacy "signed/" folders are moved to the current
 * path. The main data folder is resolved once per connection behind a gate, and an existing data
 * area is moved into it when a manifest marks it.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;

namespace LANBEVIA.App.Services;

public sealed partial class CloudSyncService : IBatchSyncTransport, IReceiptedSyncTransport
{
    /// <summary>
    /// Holds the UploadReceiptKey("") scope for which the full import queue was last built, so a
    /// Drive hub queues its archive once per scope.
    /// </summary>
    private const string GooglePublicationScopePreferenceKey = "garrilin.cloud.google.publicationScope";
    /// <summary>
    /// Set only after EnsureCloudMainFolderAsync completes and cleared by ResetConnectionCaches, so
    /// a failed attempt is retried on the next call.
    /// </summary>
    private bool _mainFolderReady;
    /// <summary>
    /// Either the selected Drive folder itself, when it is named GarriLin, or the GarriLin child
    /// found or created inside it.
    /// </summary>
    private string? _googleDriveMainFolderId;
    private bool _workspaceQuarantined;
    private const string EndpointPreferenceKey = "garrilin.cloud.endpoint";
    private const string TokenPreferenceKey = "garrilin.cloud.token";
    /// <summary>
    /// Both Dropbox refresh keys are removed when any manual token is set, so a manual token is
    /// never paired with an earlier account's refresh state.
    /// </summary>
    private const string RefreshTokenPreferenceKey = "garrilin.cloud.dropbox.refreshToken";
    private const string TokenExpiresAtPreferenceKey = "garrilin.cloud.dropbox.tokenExpiresAtUtc";
    private const string DropboxAppKeyPreferenceKey = "garrilin.dropbox.app.key";
    private const string GoogleRefreshTokenPreferenceKey = "garrilin.cloud.google.refreshToken";
    private const string GoogleTokenExpiresAtPreferenceKey = "garrilin.cloud.google.tokenExpiresAtUtc";
    private const string GoogleClientIdPreferenceKey = "garrilin.cloud.google.clientId";
    private const string GoogleClientSecretPreferenceKey = "garrilin.cloud.google.clientSecret";
    /// <summary>
    /// A file with this name in the selected cloud folder is what marks that folder's contents as
    /// an existing data area to move into the main folder.
    /// </summary>
    private const string ManifestName = "garrilin-manifest.json";
    private readonly JsonDocumentStore _store;
    private readonly bool _isWindowsHub;
    private readonly HttpClient _httpClient;
    private readonly ICloudSyncPreferences _preferences;
    private readonly DropboxApiEndpoints _dropboxEndpoints;
    private int _batchDepth;
    private bool _batchManifestDirty;
    private const string DropboxInvitationsKey = "garrilin.dropbox.pairing.invitations";
    private const string DropboxPendingKey = "garrilin.dropbox.pairing.pending";
    private string? _driveCommitCacheScope;
    private long _driveCommitCacheBytes;
    /// <summary>
    /// 16 × 1024 × 1024 = 16,777,216 bytes; ResetConnectionCaches resets the running total together
    /// with the cache and its scope.
    /// </summary>
    private const long MaxDriveCommitCacheBytes = 16 * 1024 * 1024;
    private DriveHistoryCheckpoint? _driveCheckpoint;
    private bool _driveCheckpointLoaded;
    private const string SharedCheckpointPurpose = "GarriLin.GoogleDrive.CompleteHistory";
    private const string SharedCheckpointAlgorithm = "RSA-PSS-SHA256";
    /// <summary>
    /// Size limits: 12 MiB for a body, 18 MiB for an envelope, and at most 10,000 catalog files.
    /// </summary>
    private const int MaxSharedBodyBytes = 12 * 1024 * 1024;
    private const int MaxSharedEnvelopeBytes = 18 * 1024 * 1024;
    private const int MaxSharedCatalogFiles = 10_000;
    private string? _publishedSharedCheckpoint;
    /// <summary>
    /// Builds a service on a SetupPreferences sandbox that starts with copies of the live
    /// connection keys and shares the store, HTTP client and endpoints; changes made on it stay out
    /// of the live preferences until ApplyValidatedSetupAsync copies them back.
    /// </summary>
    internal CloudSyncService CreateSetupCandidate()
    {
        ThrowIfWorkspaceQuarantined();
        var sandbox = new SetupPreferences();
        foreach (var key in ConnectionKeys)
            sandbox.Set(key, _preferences.Get(key));
        return new CloudSyncService(
            _store,
            _httpClient,
            sandbox,
            _dropboxEndpoints,
            _isWindowsHub);
    }

    internal void SetManualDropboxToken(string token)
    {
        // The refresh token and its expiry are removed next, so no stored refresh state is applied
        // to this token. The reason and the round-trip ("O") UTC time record the change.
        AccessToken = token;
        _preferences.Remove(RefreshTokenPreferenceKey);
        _preferences.Remove(TokenExpiresAtPreferenceKey);
        _preferences.Set("garrilin.cloud.connection.reason", "Connected");
        _preferences.Set("garrilin.cloud.connection.changed", DateTimeOffset.UtcNow.ToString("O"));
    }

    internal void SetManualGoogleDriveToken(string folderId, string token)
    {
        // The "gdrive:" prefix on the endpoint marks a Drive connection. Dropbox refresh state,
        // Google refresh state and every native marker are removed, so a manual Drive token is
        // stored as non-native.
        Endpoint = "gdrive:" + CleanGoogleDriveFolderId(folderId);
        AccessToken = token;
        _preferences.Remove(RefreshTokenPreferenceKey);
        _preferences.Remove(TokenExpiresAtPreferenceKey);
        _preferences.Remove(GoogleRefreshTokenPreferenceKey);
        _preferences.Remove(GoogleTokenExpiresAtPreferenceKey);
        _preferences.Remove("garrilin.cloud.google.native");
        _preferences.Remove("garrilin.cloud.google.session");
        _preferences.Remove("garrilin.cloud.google.native.account");
        _preferences.Set("garrilin.cloud.connection.reason", "Connected");
        _preferences.Set("garrilin.cloud.connection.changed", DateTimeOffset.UtcNow.ToString("O"));
    }

    internal void SetNativeGoogleDriveToken(string folderId, string token, bool newConnection = false, string? accountName = null)
    {
        // Session and account are read before SetManualGoogleDriveToken, which removes both keys;
        // a new connection starts with empty values instead.
        var session = newConnection ? "" : _preferences.Get("garrilin.cloud.google.session", "");
        // A caller-supplied account name wins; only a null name falls back to the stored one, or
        // to "" for a new connection.
        accountName ??= newConnection ? "" : _preferences.Get("garrilin.cloud.google.native.account", "");
        SetManualGoogleDriveToken(folderId, token);
        _preferences.Set("garrilin.cloud.google.native", "true");
        _preferences.Set("garrilin.cloud.google.native.account", accountName);
        // An existing session id is kept across token renewals; otherwise a new Guid is written as
        // 32 hex digits ("N").
        _preferences.Set("garrilin.cloud.google.session", string.IsNullOrEmpty(session) ? Guid.NewGuid().ToString("N") : session);
        // The expiry is set 45 minutes ahead: a token stored at 10:00 UTC is recorded as expiring
        // at 10:45 UTC.
        _preferences.Set(GoogleTokenExpiresAtPreferenceKey, DateTimeOffset.UtcNow.AddMinutes(45).ToString("O"));
    }

    internal Task ApplyValidatedSetupAsync(CloudSyncService candidate, CancellationToken cancellationToken = default)
    {
        return RunCloudOperationAsync(() => ApplyValidatedSetupCoreAsync(candidate, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// The candidate's connection check runs before anything is written, so a failing check leaves
    /// the live preferences untouched. A snapshot of every connection key is taken for rollback.
    /// </summary>
    private async Task ApplyValidatedSetupCoreAsync(CloudSyncService candidate, CancellationToken cancellationToken)
    {
        await candidate.CheckConnectionAsync(cancellationToken);
        var previous = ConnectionKeys.ToDictionary(key => key, key => _preferences.Get(key));
        try
        {
            foreach (var key in ConnectionKeys)
            {
                var value = candidate._preferences.Get(key);
                // An empty value in the candidate means the key is absent, so it is removed here
                // and not stored as "".
                if (string.IsNullOrEmpty(value)) _preferences.Remove(key);
                else _preferences.Set(key, value);
            }
            ResetConnectionCaches();
            // Publication queueing sits inside the try, so a failure there also rolls the
            // connection back.
            await EnsureGoogleDrivePublicationQueuedCoreAsync(cancellationToken);
        }
        catch
        {
            // Rollback restores every key even after one write fails with IOException. If any key
            // could not be restored, the endpoint is removed so the service reads as unconfigured
            // instead of holding a mix of old and new keys, and a new IOException replaces the
            // original error.
            var rollbackFailed = false;
            foreach (var (key, value) in previous)
            {
                try
                {
                    if (string.IsNullOrEmpty(value)) _preferences.Remove(key);
                    else _preferences.Set(key, value);
                }
                catch (IOException)
                {
                    rollbackFailed = true;
                }
            }
            // Caches are reset again because the copy phase may already have filled or reset them
            // for the candidate's connection.
            ResetConnectionCaches();
            if (rollbackFailed)
            {
                _preferences.Remove(EndpointPreferenceKey);
                throw new IOException("The cloud connection could not be saved securely. Reconnect when secure storage is available.");
            }
            throw;
        }
    }

    /// <summary>
    /// Clears every per-connection cache: upload, revision and download state, resolved Dropbox and
    /// Drive folders, the main-folder flag, migrated departments and the Drive commit cache and
    /// checkpoint.
    /// </summary>
    private void ResetConnectionCaches()
    {
        _uploadedContent.Clear();
        _publishedDocumentRevisions.Clear();
        UploadProgress = null;
        _downloadStates.Clear();
        _downloadFailures.Clear();
        _ensuredDropboxFolders.Clear();
        _googleDriveFolderIds.Clear();
        _mainFolderReady = false;
        _googleDriveMainFolderId = null;
        _migratedDepartments.Clear();
        _knownDriveCommits = Array.Empty<Guid>();
        _driveCommitCache.Clear();
        _driveCommitCacheBytes = 0;
        _driveCommitCacheScope = null;
        _driveCheckpoint = null;
        _driveCheckpointLoaded = false;
    }

    internal Task EnsureGoogleDrivePublicationQueuedAsync(CancellationToken cancellationToken = default)
    {
        return RunCloudOperationAsync(() => EnsureGoogleDrivePublicationQueuedCoreAsync(cancellationToken), cancellationToken);
    }

    private async Task EnsureGoogleDrivePublicationQueuedCoreAsync(CancellationToken cancellationToken)
    {
        // Runs only on a Windows hub connected to a configured Google Drive. A stored scope equal
        // to the current one means this connection has already been queued.
        if (!_isWindowsHub || !IsGoogleDrive || !IsConfigured) return;
        var scope = UploadReceiptKey("");
        if (_preferences.Get(GooglePublicationScopePreferenceKey) == scope) return;
        var data = await _store.LoadAsync(cancellationToken);
        // Documents with any queue entry that is not Removed are skipped, so nothing already
        // pending is queued twice.
        var pending = data.SyncQueue
            .Where(item => item.State != SyncState.Removed)
            .Select(item => item.DocumentId)
            .ToHashSet();
        // Example: with three documents, where one is a private draft and one already has a
        // pending entry, one "import" item is appended for the third, provided its working copy
        // file exists.
        var queue = data.Documents
            .Where(document => !document.IsPrivateDraft
                && !data.DeletedDocumentIds.Contains(document.Id)
                && !pending.Contains(document.Id)
                && File.Exists(document.WorkingCopyPath))
            .Select(document => new SyncQueueItem
            {
                DocumentId = document.Id,
                Operation = "import",
                PayloadPath = document.WorkingCopyPath
            })
            .ToArray();
        if (queue.Length > 0)
            await _store.SaveAsync(data with
            {
                SyncQueue = data.SyncQueue.Concat(queue).ToArray()
            }, cancellationToken);
        // The scope is stored even when nothing was queued, so an empty archive is not rescanned
        // for this connection.
        _preferences.Set(GooglePublicationScopePreferenceKey, scope);
    }

    private static string DepartmentArchivePath(string department) => LANBEVIAPathPolicy.CloudDepartmentPath(department);
    /// <summary>
    /// Rewrites the first segment of a document's archive path to its current department folder,
    /// and only when that segment is a department path in folderPlan. Example: "~\P\x.pdf" with P
    /// active and Sector S becomes DepartmentArchivePath(S) + "/x.pdf", prefixed with "GarriLin/"
    /// unless it already starts with it. Paths with a single segment and documents without a sector
    /// are left unchanged.
    /// </summary>
    private static LANBEVIADataSet WithMaintainedArchivePaths(LANBEVIADataSet data, LANBEVIADataSet folderPlan)
    {
        // Departments are taken from the plan's sector names and document sectors, with blanks
        // dropped and case-insensitive duplicates removed.
        var departments = folderPlan.SectorNames.Values
            .Concat(folderPlan.Documents.Select(document => document.Sector))
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var activePaths = departments.Select(DepartmentArchivePath).ToHashSet(StringComparer.Ordinal);
        return data with
        {
            Documents = data.Documents.Select(document =>
            {
                if (document.Sector is null) return document;
                // Example: "~\P\x.pdf" becomes "P/x.pdf" and splits into ["P", "x.pdf"].
                var relative = document.SignedCopyPath.TrimStart('~').TrimStart('/', '\\').Replace('\\', '/');
                var parts = relative.Split('/', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length <= 1 || !activePaths.Contains(parts[0])) return document;
                parts[0] = DepartmentArchivePath(document.Sector);
                var normalized = string.Join('/', parts);
                return document with { SignedCopyPath = normalized.StartsWith("GarriLin/", StringComparison.Ordinal) ? normalized : "GarriLin/" + normalized };
            }).ToArray()
        };
    }

    internal async Task ApplyDepartmentFoldersAsync(LANBEVIADataSet data, CancellationToken cancellationToken)
    {
        // Only Dropbox and Google Drive connections have department folders. The gate stops two
        // calls from replaying renames at the same time.
        if (!IsConfigured || (!IsDropbox && !IsGoogleDrive)) return;
        await _departmentFolderGate.WaitAsync(cancellationToken);
        try
        {
        await EnsureCloudMainFolderAsync(cancellationToken);
        // The key uses the text before the first '|' in UploadReceiptKey("folders"), so completed
        // renames are tracked separately for each connection.
        var progressKey = "garrilin.cloud.department-renames." + UploadReceiptKey("folders").Split('|')[0];
        HashSet<Guid> completed;
        try
        {
            // Unreadable stored progress is treated as nothing completed, which lets all recorded
            // renames be replayed.
            completed = System.Text.Json.JsonSerializer.Deserialize<HashSet<Guid>>(_preferences.Get(progressKey, "[]")) ?? [];
        }
        catch (System.Text.Json.JsonException)
        {
            completed = [];
        }
        var activePaths = data.SectorNames.Values
            .Concat(data.Documents.Select(document => document.Sector))
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(DepartmentArchivePath)
            .ToHashSet(StringComparer.Ordinal);
        // Renames are replayed oldest first, so a chain A→B then B→C ends at C.
        foreach (var rename in data.DepartmentFolderRenames.OrderBy(item => item.CreatedAt))
        {
            if (completed.Contains(rename.Id)) continue;
            var target = DepartmentArchivePath(rename.NewName);
            // A rename is moved only when its old name is no longer in use. Example: Sales→Revenue
            // while some sector is still named Sales moves nothing, because Sales is still an
            // active department. Both the current path and the legacy "signed/" folder are moved.
            if (!activePaths.Contains(DepartmentArchivePath(rename.OldName)))
            {
                await MoveDepartmentFolderAsync(DepartmentArchivePath(rename.OldName), target, cancellationToken);
                await MoveDepartmentFolderAsync("signed/" + LANBEVIAPathPolicy.SanitizePathSegment(rename.OldName), target, cancellationToken);
            }
            // The rename is marked done even when it was skipped, and progress is saved after each
            // one, so a failure partway through resumes after the last finished rename.
            completed.Add(rename.Id);
            _preferences.Set(progressKey, System.Text.Json.JsonSerializer.Serialize(completed));
        }
        foreach (var department in data.SectorNames.Values.Concat(data.Documents.Select(document => document.Sector))
            .Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var target = DepartmentArchivePath(department!);
            var migrationKey = UploadReceiptKey(target);
            // The legacy "signed/" move is tried once per department and connection within a
            // session, because _migratedDepartments lives only in memory. Ensuring the folder then
            // runs every time.
            if (!_migratedDepartments.Contains(migrationKey))
            {
                await MoveDepartmentFolderAsync("signed/" + LANBEVIAPathPolicy.SanitizePathSegment(department!), target, cancellationToken);
                _migratedDepartments.Add(migrationKey);
            }
            await EnsureFolderAsync(target, cancellationToken);
        }
        }
        finally
        {
            _departmentFolderGate.Release();
        }
    }

    private async Task MoveDepartmentFolderAsync(string source, string target, CancellationToken cancellationToken)
    {
        // Paths that match exactly need no move. In Dropbox, paths that differ only in case need a
        // two-step move, because a direct rename to a case variant of the same path is not done
        // here.
        if (string.Equals(source, target, StringComparison.Ordinal)) return;
        if (IsDropbox)
        {
            await RefreshDropboxAccessTokenIfNeededAsync(cancellationToken);
            if (string.Equals(source, target, StringComparison.OrdinalIgnoreCase))
            {
                // The temporary name is the first 16 hex characters of SHA-256 over
                // "source|target". Because it is deterministic, a retry after a partial move finds
                // the same temporary folder and finishes the second step.
                var temporary = "pairing/department-rename-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source + "|" + target))).Substring(0, 16);
                if (await DropboxFolderExistsAsync(source, cancellationToken))
                {
                    await EnsureDropboxFolderAsync("pairing", cancellationToken);
                    await MoveDropboxPathAsync(DropboxPath(source), DropboxPath(temporary), cancellationToken);
                }
                if (await DropboxFolderExistsAsync(temporary, cancellationToken))
                    await MoveDropboxPathAsync(DropboxPath(temporary), DropboxPath(target), cancellationToken);
                _ensuredDropboxFolders.Clear();
                return;
            }
            // A missing source means nothing to move. An existing target makes it throw, so
            // neither folder is overwritten or merged.
            if (!await DropboxFolderExistsAsync(source, cancellationToken)) return;
            if (await DropboxFolderExistsAsync(target, cancellationToken))
                throw new IOException("The destination department folder already exists in Dropbox. Both folders were kept. Resolve the duplicate folder and retry sync.");
            await EnsureDropboxFolderAsync(Path.GetDirectoryName(target)?.Replace('\\', '/') ?? "", cancellationToken);
            using var request = new HttpRequestMessage(HttpMethod.Post, _dropboxEndpoints.Api("2/files/move_v2"));
            AddDropboxAuthorization(request);
            // autorename is false, so Dropbox does not choose a different name on a clash.
            request.Content = new StringContent(JsonSerializer.Serialize(new { from_path = DropboxPath(source), to_path = DropboxPath(target), autorename = false }, HeaderJsonOptions), Encoding.UTF8, "application/json");
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                var body = await response.Content.ReadAsStringAsync(cancellationToken);
                // A source that is not found while the target exists means an earlier attempt
                // already moved it, so it counts as success.
                if (DropboxErrorIs(body, "from_lookup/not_found") && await DropboxFolderExistsAsync(target, cancellationToken)) return;
            }
            await EnsureDropboxSuccessAsync(response, "rename the department folder", cancellationToken);
            // Cached folders and uploaded-content records refer to the old paths and are cleared
            // after a successful move.
            _ensuredDropboxFolders.Clear();
            _uploadedContent.Clear();
            return;
        }

        var sourceId = await FindExistingDriveFolderAsync(source, cancellationToken);
        if (sourceId is null) return;
        if (await FindExistingDriveFolderAsync(target, cancellationToken) is not null)
            throw new IOException("The destination department folder already exists in Google Drive. Both folders were kept. Resolve the duplicate folder and retry sync.");
        // The old parent falls back to GoogleDriveRootId() when the source's parent path cannot be
        // found.
        var oldParent = await FindExistingDriveFolderAsync(Path.GetDirectoryName(source)?.Replace('\\', '/') ?? "", cancellationToken) ?? GoogleDriveRootId();
        var newParent = await EnsureGoogleDriveFolderAsync(Path.GetDirectoryName(target)?.Replace('\\', '/') ?? "", cancellationToken);
        // Moving the item between parents under the target's last segment renames and re-parents
        // it in one call.
        await MoveDriveItemAsync(sourceId, Path.GetFileName(target), oldParent, newParent, cancellationToken);
        _googleDriveFolderIds.Clear();
        _uploadedContent.Clear();
    }

    /// <summary>
    /// Returns false only for Dropbox's "path/not_found" conflict; other failures are thrown by
    /// EnsureDropboxSuccessAsync. An entry that exists but is not a folder raises an IOException,
    /// not false.
    /// </summary>
    private async Task<bool> DropboxFolderExistsAsync(string path, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, _dropboxEndpoints.Api("2/files/get_metadata"));
        AddDropboxAuthorization(request);
        request.Content = new StringContent(JsonSerializer.Serialize(new { path = DropboxPath(path) }, HeaderJsonOptions), Encoding.UTF8, "application/json");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        if (response.StatusCode == HttpStatusCode.Conflict)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            if (DropboxErrorIs(body, "path/not_found")) return false;
        }
        await EnsureDropboxSuccessAsync(response, "check the department folder", cancellationToken);
        using var metadata = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        if (metadata.RootElement.GetProperty(".tag").GetString() != "folder") throw new IOException("A file is using the department folder name. Rename that file and retry sync.");
        return true;
    }

    /// <summary>
    /// Walks each segment down from GoogleDriveRootId(), looking only for folders. It returns null
    /// at the first missing segment, and returns the root id for an empty path.
    /// </summary>
    private async Task<string?> FindExistingDriveFolderAsync(string path, CancellationToken cancellationToken)
    {
        await EnsureCloudMainFolderAsync(cancellationToken);
        var parent = GoogleDriveRootId();
        foreach (var segment in NormalizeCloudPath(path).Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            var child = await FindGoogleDriveChildAsync(parent, segment, true, cancellationToken);
            if (child is null) return null;
            parent = child;
        }
        return parent;
    }

    private async Task EnsureCloudMainFolderAsync(CancellationToken cancellationToken)
    {
        // Checked before and after taking the gate, so concurrent callers wait for a single setup
        // and then return.
        if (_mainFolderReady || (!IsDropbox && !IsGoogleDrive)) return;
        await _mainFolderGate.WaitAsync(cancellationToken);
        try
        {
        if (_mainFolderReady) return;
        if (IsDropbox)
        {
            var selected = SelectedDropboxRootPath();
            var main = DropboxRootPath();
            // Moving is needed only when the selected Dropbox root differs from the main root,
            // compared case-insensitively.
            if (!string.Equals(selected, main, StringComparison.OrdinalIgnoreCase))
            {
                await RefreshDropboxAccessTokenIfNeededAsync(cancellationToken);
                await CreateDropboxFolderPathAsync(main, cancellationToken);
                // Data folders are moved only if a manifest sits in the selected folder; without
                // one, nothing there is treated as GarriLin data.
                IEnumerable<string> existingDataArea = await DropboxPathExistsAsync(selected.TrimEnd('/') + "/" + ManifestName, cancellationToken)
                    ? AppFolderNames.Append(ManifestName)
                    : [];
                foreach (var name in existingDataArea)
                {
                    var source = selected.TrimEnd('/') + "/" + name;
                    if (!await DropboxPathExistsAsync(source, cancellationToken)) continue;
                    var targetName = main + "/" + name;
                    // An entry that already exists in the main folder makes it throw before the
                    // move, leaving both copies in place.
                    if (await DropboxPathExistsAsync(targetName, cancellationToken))
                        throw new IOException("Two GarriLin data folders exist in Dropbox. Both were kept. Resolve the duplicate and retry sync.");
                    await MoveDropboxPathAsync(source, targetName, cancellationToken);
                }
            }
        }
        else
        {
            // The configured Drive id must refer to a folder; its metadata supplies the id and
            // name used below.
            var main = ConfiguredGoogleDriveRootId();
            await RefreshGoogleAccessTokenIfNeededAsync(cancellationToken);
            using var request = new HttpRequestMessage(HttpMethod.Get, "https://www.googleapis.com/drive/v3/files/" + Uri.EscapeDataString(main) + "?fields=id,name,mimeType&supportsAllDrives=true");
            AddGoogleDriveAuthorization(request);
            using var response = await SendCloudRequestAsync(request, cancellationToken);
            await EnsureGoogleDriveSuccessAsync(response, "open the GarriLin folder", cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            using var metadata = JsonDocument.Parse(body);
            if (metadata.RootElement.GetProperty("mimeType").GetString() != "application/vnd.google-apps.folder") throw new IOException("Choose a Google Drive folder.");
            var selected = metadata.RootElement.GetProperty("id").GetString()!;
            // A selected folder named GarriLin, in any case, is itself the main folder; otherwise a
            // GarriLin child is found or created.
            if (string.Equals(metadata.RootElement.GetProperty("name").GetString(), "GarriLin", StringComparison.OrdinalIgnoreCase))
            {
                _googleDriveMainFolderId = selected;
            }
            else
            {
            var garrilin = await FindGoogleDriveChildAsync(selected, "GarriLin", true, cancellationToken) ?? await CreateGoogleDriveFolderAsync(selected, "GarriLin", cancellationToken);
            IEnumerable<string> existingDataArea = await FindGoogleDriveChildAsync(selected, ManifestName, false, cancellationToken) is null
                ? []
                : AppFolderNames.Append(ManifestName);
            foreach (var name in existingDataArea)
            {
                // The manifest is looked up as a file, and every other data-area entry as a
                // folder.
                var folder = name != ManifestName;
                var source = await FindGoogleDriveChildAsync(selected, name, folder, cancellationToken);
                if (source is null) continue;
                if (await FindGoogleDriveChildAsync(garrilin, name, folder, cancellationToken) is not null)
                    throw new IOException("Two GarriLin data folders exist in Google Drive. Both were kept. Resolve the duplicate and retry sync.");
                await MoveDriveItemAsync(source, name, selected, garrilin, cancellationToken);
            }
                _googleDriveMainFolderId = garrilin;
            }
            // Resolved folder ids depended on the previous main folder, so they are dropped.
            _googleDriveFolderIds.Clear();
        }
        // Reached only when every step succeeded; an exception leaves the flag false so the next
        // call retries.
        _mainFolderReady = true;
        }
        finally
        {
            _mainFolderGate.Release();
        }
    }

    /// <summary>
    /// The path is sent as given, without DropboxPath, so callers pass full Dropbox paths. Unlike
    /// DropboxFolderExistsAsync, it returns true for files too, which lets it detect the manifest.
    /// </summary>
    private async Task<bool> DropboxPathExistsAsync(string path, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, _dropboxEndpoints.Api("2/files/get_metadata"));
        AddDropboxAuthorization(request);
        request.Content = new StringContent(JsonSerializer.Serialize(new { path }, HeaderJsonOptions), Encoding.UTF8, "application/json");
        using var response = await SendCloudRequestAsync(request, cancellationToken);
        if (response.StatusCode == HttpStatusCode.Conflict && DropboxErrorIs(await response.Content.ReadAsStringAsync(cancellationToken), "path/not_found")) return false;
        await EnsureDropboxSuccessAsync(response, "check the GarriLin folder", cancellationToken);
        return true;
    }
}
