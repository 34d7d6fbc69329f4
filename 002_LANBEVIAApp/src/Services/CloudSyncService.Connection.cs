/*
 * Connects the sync service to one of three back ends, chosen by the Endpoint preference prefix: a
 * Dropbox folder, a Google Drive folder, or a plain HTTP(S) store. Credentials, the connection
 * reason and the time it last changed live in preferences. Many public calls run through
 * RunCloudOperationAsync, while single-slot semaphores serialize token renewal, pairing and other
 * shared areas. Pushes inside a batch only mark the manifest, which the outermost
 * CompleteBatchAsync uploads once. A pull reads the remote manifest, downloads documents newer
 * than the local copy under the store's asset ownership, merges deletions, saves, and then
 * republishes the manifest.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;

namespace LANBEVIA.App.Services;

// Construction, connection state, the sync transport, OAuth token exchange and refresh, paths and small helpers.
public sealed partial class CloudSyncService : IBatchSyncTransport, IReceiptedSyncTransport
{
    /// <summary>
    /// Used only for refresh-token grants; the request sends the stored client id and secret.
    /// </summary>
    private const string GoogleTokenUri = "https://oauth2.googleapis.com/token";
    /// <summary>
    /// Holds "Connected", "Disconnected" or "Expired"; RequiresReconnect checks for "Expired".
    /// </summary>
    private const string ConnectionReasonKey = "garrilin.cloud.connection.reason";
    /// <summary>
    /// Stores the UTC time of the last change of the connection reason in round-trip "O" format.
    /// </summary>
    private const string ConnectionChangedKey = "garrilin.cloud.connection.changed";
    /// <summary>
    /// Each gate admits one holder at a time, because of the counts of 1, 1.
    /// </summary>
    private readonly SemaphoreSlim _cloudOperationGate = new(1, 1);
    private readonly SemaphoreSlim _departmentFolderGate = new(1, 1);
    private readonly SemaphoreSlim _mainFolderGate = new(1, 1);
    private readonly SemaphoreSlim _manifestGate = new(1, 1);
    private readonly SemaphoreSlim _driveHistoryGate = new(1, 1);
    private readonly SemaphoreSlim _pairingGate = new(1, 1);
    /// <summary>
    /// Serializes Dropbox and Google token renewal, so concurrent callers do not send two refresh
    /// requests; each refresh method checks expiry again after it enters.
    /// </summary>
    private readonly SemaphoreSlim _tokenGate = new(1, 1);
    /// <summary>
    /// Guards _batchDepth and _batchManifestDirty together, so the depth change and the dirty check
    /// in CompleteBatchAsync happen as one step.
    /// </summary>
    private readonly object _batchStateGate = new();
    /// <summary>
    /// Keyed by document id. FailedDownloads counts the entries, and a later successful download of
    /// that document removes its entry.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, CloudDownloadFailure> _downloadFailures = new();
    private readonly ConcurrentDictionary<Guid, string> _downloadStates = new();
    private readonly Dictionary<string, CachedDriveCommit> _driveCommitCache = new(StringComparer.Ordinal);
    private IReadOnlyList<Guid> _knownDriveCommits = Array.Empty<Guid>();
    private readonly ConcurrentDictionary<string, string> _googleDriveFolderIds = new(StringComparer.Ordinal);
    private readonly HashSet<string> _ensuredDropboxFolders = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps UploadReceiptKey to the hash last uploaded there. PutFileAsync skips a file whose hash
    /// matches, and PutBytesAsync removes the entry for its path.
    /// </summary>
    private readonly ConcurrentDictionary<string, UploadReceipt> _uploadedContent = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<Guid, DateTimeOffset> _publishedDocumentRevisions = new();
    private readonly HashSet<string> _migratedDepartments = new(StringComparer.Ordinal);

    public CloudSyncService(
        JsonDocumentStore store,
        HttpClient httpClient,
        ICloudSyncPreferences preferences,
        DropboxApiEndpoints dropboxEndpoints,
        bool? isHub = null)
    {
        _store = store;
        _httpClient = httpClient;
        _preferences = preferences;
        _dropboxEndpoints = dropboxEndpoints;
        // When isHub is not given, any Windows process acts as the hub. The hub applies department
        // folders and publishes its own settings; other devices take settings from the cloud.
        _isWindowsHub = isHub ?? OperatingSystem.IsWindows();
    }

    /// <summary>"dropbox:/folder", "gdrive:&lt;folderId&gt;" or an http(s) URL.</summary>
    public string Endpoint
    {
        // Both the getter and the setter clean the value, so a pasted endpoint with quotes or line
        // breaks is stored and read the same way.
        get => CleanPreferenceValue(_preferences.Get(EndpointPreferenceKey, ""));
        set => _preferences.Set(EndpointPreferenceKey, CleanPreferenceValue(value));
    }

    /// <summary>A raw token, or "Bearer …" / "Basic …" for a plain web store.</summary>
    public string AccessToken
    {
        get => CleanPreferenceValue(_preferences.Get(TokenPreferenceKey, ""));
        set => _preferences.Set(TokenPreferenceKey, CleanPreferenceValue(value));
    }

    public bool IsDropbox => Endpoint.StartsWith("dropbox:", StringComparison.OrdinalIgnoreCase);
    public bool IsGoogleDrive => Endpoint.StartsWith("gdrive:", StringComparison.OrdinalIgnoreCase);

    public bool IsConfigured
    {
        get
        {
            // For Dropbox, either an access token or a refresh token is enough, and the folder
            // part of the endpoint is not checked here. Google Drive likewise needs an access
            // token or a Google refresh token.
            if (IsDropbox) return !string.IsNullOrWhiteSpace(AccessToken) || !string.IsNullOrWhiteSpace(_preferences.Get(RefreshTokenPreferenceKey, ""));
            if (IsGoogleDrive) return !string.IsNullOrWhiteSpace(AccessToken) || !string.IsNullOrWhiteSpace(GoogleRefreshToken);
            return Uri.TryCreate(Endpoint, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }
    }

    /// <summary>Set when the provider refused the stored credentials; cleared by a successful connection.</summary>
    public bool RequiresReconnect => IsConfigured && _preferences.Get(ConnectionReasonKey, "") == "Expired";

    public int FailedDownloads => _downloadFailures.Count;

    /// <summary>
    /// On a tablet, PullCoreAsync takes department and company settings from this delegate when it
    /// returns a data set, and from the remote manifest otherwise.
    /// </summary>
    internal Func<LANBEVIADataSet?>? ConnectedHubSettings { get; set; }

    public event EventHandler? DownloadStatusChanged;
    public event EventHandler<LANBEVIADataSet>? WorkspaceSettingsChanged;

    private string GoogleRefreshToken => _preferences.Get(GoogleRefreshTokenPreferenceKey, "");

    /// <summary>
    /// Pairing counts as pending while a pending invitation is stored or any invitation is listed.
    /// </summary>
    private bool HasPendingDropboxPairing =>
        !string.IsNullOrEmpty(_preferences.Get(DropboxPendingKey, "")) || Invitations().Count > 0;

    public Task CheckConnectionAsync(CancellationToken cancellationToken = default)
        => RunCloudOperationAsync(() => CheckConnectionCoreAsync(cancellationToken), cancellationToken);

    /// <summary>
    /// Fails fast when nothing is configured, before any network call.
    /// </summary>
    private async Task CheckConnectionCoreAsync(CancellationToken cancellationToken)
    {
        if (!IsConfigured) throw new InvalidOperationException("Cloud sync is not configured.");
        if (IsDropbox)
        {
            await CheckDropboxConnectionAsync(cancellationToken);
            // The Dropbox and plain-store branches record Connected here; the Google Drive branch
            // returns without calling MarkConnected in this method.
            MarkConnected();
            return;
        }
        if (IsGoogleDrive)
        {
            await CheckGoogleDriveConnectionAsync(cancellationToken);
            return;
        }
        // For a plain web store, creating or confirming the root folder serves as the reachability
        // check.
        await EnsureFolderAsync("", cancellationToken);
        MarkConnected();
    }

    private void MarkConnected()
    {
        // Overwrites an earlier "Expired", so RequiresReconnect turns false after any successful
        // connection.
        _preferences.Set(ConnectionReasonKey, "Connected");
        _preferences.Set(ConnectionChangedKey, DateTimeOffset.UtcNow.ToString("O"));
    }

    public Task PushAsync(LANBEVIADocument document, SyncQueueItem item, CancellationToken cancellationToken = default)
        => RunCloudOperationAsync(() => LocalPushAsync(document, item, cancellationToken), cancellationToken);

    /// <summary>
    /// The receipt is built from the queue item after the push returns, not from a server reply;
    /// ReceivedAt is the local clock.
    /// </summary>
    public async Task<SyncDeliveryReceipt> PushWithReceiptAsync(LANBEVIADocument document, SyncQueueItem item, CancellationToken cancellationToken = default)
    {
        await PushAsync(document, item, cancellationToken);
        return new SyncDeliveryReceipt
        {
            DocumentId = document.Id,
            QueueItemId = item.Id,
            PayloadHash = item.PayloadHash,
            SizeBytes = item.PayloadSizeBytes,
            Destination = "Cloud",
            ReceivedAt = DateTimeOffset.UtcNow
        };
    }

    public Task BeginBatchAsync(CancellationToken cancellationToken = default)
    {
        // Batches nest. For example: Begin, Begin, Complete leaves the depth at 1 and uploads
        // nothing; the second Complete brings it to 0 and uploads if a push marked the manifest
        // dirty.
        lock (_batchStateGate) _batchDepth++;
        return Task.CompletedTask;
    }

    public async Task CompleteBatchAsync(CancellationToken cancellationToken = default)
    {
        bool upload;
        lock (_batchStateGate)
        {
            // An unmatched CompleteBatchAsync leaves the depth at 0 instead of going negative.
            if (_batchDepth > 0) _batchDepth--;
            upload = _batchDepth == 0 && _batchManifestDirty;
            // The flag is cleared under the lock, so two completions racing at depth 0 upload the
            // manifest only once.
            if (upload) _batchManifestDirty = false;
        }
        // Pushes inside the batch only marked the manifest dirty; it is uploaded once here.
        if (upload)
            await RunCloudOperationAsync(() => UploadManifestCoreAsync(cancellationToken, requireCloudSuccess: true), cancellationToken);
    }

    /// <summary>Background nudge: publishes changed hub settings and the manifest; failures wait for the next sync.</summary>
    public async Task KickAsync()
    {
        // An unconfigured service does nothing. Network, IO and invalid-state failures are
        // swallowed so the nudge never throws for them; other exception types still propagate.
        if (!IsConfigured) return;
        try
        {
            // Runs with CancellationToken.None, so a started nudge cannot be cancelled by the
            // caller.
            await RunCloudOperationAsync(() => PublishLocalCloudSettingsAsync(CancellationToken.None), CancellationToken.None);
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidOperationException)
        {
        }
    }

    public Task UploadManifestAsync(CancellationToken cancellationToken = default)
        => RunCloudOperationAsync(() => UploadManifestCoreAsync(cancellationToken, requireCloudSuccess: true), cancellationToken);

    private async Task UploadManifestCoreAsync(CancellationToken cancellationToken, bool requireCloudSuccess = false, bool publishOwnSettings = false)
    {
        // Without a configured back end, the manifest upload is a no-op and not an error.
        if (!IsConfigured) return;
        try
        {
            var local = await _store.LoadAsync(cancellationToken);
            // The publication leaves out private drafts and the local queue, and each document
            // goes through the resolver against the remote manifest.
            var incoming = await CloudPublicationAsync(local, cancellationToken);
            // Without publishOwnSettings the settings last published stay as they are, so a
            // document upload never carries unrelated settings edits with it.
            if (!publishOwnSettings && await LoadCloudBaselineAsync(cancellationToken) is { } baseline)
                incoming = WithDepartmentSettings(incoming, baseline) with
                {
                    TabletHeaderText = baseline.TabletHeaderText,
                    LogoFileName = baseline.LogoFileName,
                    LogoImageBase64 = baseline.LogoImageBase64
                };
            // The hub passes its full local data set along with the publication; other devices
            // pass null.
            await UploadManifestConditionallyAsync(incoming, cancellationToken, _isWindowsHub ? local : null);
        }
        catch (Exception exception) when (!requireCloudSuccess && exception is HttpRequestException or IOException)
        {
        }
    }

    /// <summary>The local data as the cloud sees it: no drafts, no local queue, cloud-relative file paths.</summary>
    private async Task<LANBEVIADataSet> CloudPublicationAsync(LANBEVIADataSet local, CancellationToken cancellationToken)
    {
        // For Google Drive no versioned manifest is read here, so the resolver receives no remote
        // manifest.
        var remote = IsGoogleDrive ? null : (await ReadVersionedManifestAsync(cancellationToken)).Remote;
        var resolver = new DocumentResolver
        {
            owner = this,
            remote = remote!,
            pending = local.SyncQueue.Where(item => item.State != SyncState.Removed && item.State != SyncState.Synced)
                .Select(item => item.DocumentId).ToHashSet()
        };
        // OfType drops documents for which the resolver returns null, so they are left out of the
        // published list.
        return local with
        {
            Documents = local.Documents.Where(document => !document.IsPrivateDraft)
                .Select(resolver.ResolveSyncedDocument).OfType<LANBEVIADocument>().ToArray(),
            SyncQueue = Array.Empty<SyncQueueItem>()
        };
    }

    /// <summary>
    /// Pulls the cloud manifest, downloads new or changed documents into the local store, then
    /// publishes the merged manifest. Returns how many documents were taken from the cloud.
    /// </summary>
    public Task<int> PullFromCloudThenUploadManifestAsync(CancellationToken cancellationToken = default)
        => RunCloudOperationAsync(() => PullCoreAsync(cancellationToken), cancellationToken);

    private async Task<int> PullCoreAsync(CancellationToken cancellationToken)
    {
        if (!IsConfigured) return 0;
        // The hub first applies department folders from its own stored data, before reading the
        // remote manifest.
        if (_isWindowsHub) await ApplyDepartmentFoldersAsync(await _store.LoadAsync(cancellationToken), cancellationToken);
        // Google Drive reads the committed manifest from its history; the other back ends read the
        // versioned manifest.
        var remote = IsGoogleDrive
            ? await ReadDriveCommittedManifestAsync(cancellationToken)
            : (await ReadVersionedManifestAsync(cancellationToken)).Remote;
        var pulled = 0;
        if (remote is not null)
        {
            // Asset ownership is held across loading, downloading and saving, and the owned store
            // view is used for both the load and the save. await using releases the ownership when
            // the block ends, even on failure.
            await using (var ownership = await _store.AcquireAssetOwnershipAsync(cancellationToken))
            {
                var owned = _store.WithAssetOwnership(ownership);
                var local = await owned.LoadAsync(cancellationToken);
                var documents = local.Documents.ToList();
                // Documents deleted on this device and private drafts are never downloaded.
                foreach (var cloudDocument in remote.Documents.Where(document => !local.DeletedDocumentIds.Contains(document.Id) && !document.IsPrivateDraft))
                {
                    var index = documents.FindIndex(document => document.Id == cloudDocument.Id);
                    var existing = index >= 0 ? documents[index] : null;
                    // Only a strictly newer cloud UpdatedAt triggers a download. Local 10:00
                    // against cloud 10:00 is skipped, while cloud 10:01 is downloaded.
                    if (existing is not null && existing.UpdatedAt >= cloudDocument.UpdatedAt) continue;
                    SetDownloadState(cloudDocument.Id, "Downloading");
                    try
                    {
                        // An existing working-copy path is reused, so the download overwrites the
                        // known file; a new document gets a fresh path from the store.
                        var workingPath = existing?.WorkingCopyPath is { Length: > 0 } known
                            ? known
                            : _store.Paths.CreateWorkingCopyPath(cloudDocument.Id, cloudDocument.OriginalFileName);
                        Directory.CreateDirectory(Path.GetDirectoryName(workingPath)!);
                        // A failed download is accepted when a file already exists at the working
                        // path; only a failed download with no local file fails this document.
                        if (!await TryDownloadFileAsync(cloudDocument.WorkingCopyPath, workingPath, cancellationToken) && !File.Exists(workingPath))
                            throw new IOException("The document file is not in the cloud yet.");
                        // The existing signed path is kept unless a new signed copy downloads
                        // successfully below.
                        var signedPath = existing?.SignedCopyPath ?? "";
                        if (cloudDocument.SignedAt is { } signedAt)
                        {
                            var folder = _store.Paths.GetSignedFolder(local.SignedRootFolder, cloudDocument, signedAt);
                            Directory.CreateDirectory(folder);
                            // The file name comes from the cloud signed path; when that has none,
                            // the id in "N" format plus ".pdf" is used.
                            var target = Path.Combine(folder, Path.GetFileName(cloudDocument.SignedCopyPath) is { Length: > 0 } name ? name : cloudDocument.Id.ToString("N") + ".pdf");
                            if (await TryDownloadSignedPayloadAsync(cloudDocument, target, cancellationToken)) signedPath = target;
                        }
                        // The document takes the cloud's fields but keeps local file paths; the
                        // unsigned copy path always comes from the existing local document.
                        var merged = cloudDocument with
                        {
                            WorkingCopyPath = workingPath,
                            UnsignedCopyPath = existing?.UnsignedCopyPath ?? "",
                            SignedCopyPath = signedPath
                        };
                        // Replaces the local entry at its index, or appends a document that was
                        // not yet known.
                        if (index >= 0) documents[index] = merged; else documents.Add(merged);
                        _downloadFailures.TryRemove(cloudDocument.Id, out _);
                        SetDownloadState(cloudDocument.Id, "Downloaded");
                        pulled++;
                    }
                    catch (Exception exception) when (exception is IOException or HttpRequestException or InvalidOperationException)
                    {
                        // IO, HTTP and invalid-state failures mark only this document as failed,
                        // and the loop continues with the next one. Any other exception ends the
                        // pull before anything is saved.
                        RecordDownloadFailure(cloudDocument, exception.Message);
                    }
                }
                // Documents deleted remotely are removed, and the deletion ids of both sides are
                // merged, so a deleted id stays deleted on both.
                var updated = local with
                {
                    Documents = documents.Where(document => !remote.DeletedDocumentIds.Contains(document.Id)).ToArray(),
                    DeletedDocumentIds = local.DeletedDocumentIds.Union(remote.DeletedDocumentIds).ToArray()
                };
                // A tablet takes department and company settings from the cloud.
                if (!_isWindowsHub) updated = WithDepartmentSettings(updated, ConnectedHubSettings?.Invoke() ?? remote);
                // The merged data is saved while asset ownership is still held.
                await owned.SaveAsync(updated, cancellationToken);
                // The settings event fires only after the save, so handlers see data that is
                // already stored.
                if (!_isWindowsHub) WorkspaceSettingsChanged?.Invoke(this, CloudSettings(updated));
            }
        }
        // The manifest is republished even when no remote manifest was found. Only the hub
        // publishes its own settings here; other devices keep the settings last published.
        await UploadManifestCoreAsync(cancellationToken, requireCloudSuccess: true, publishOwnSettings: _isWindowsHub);
        return pulled;
    }

    private void SetDownloadState(Guid documentId, string state)
    {
        // Overwrites the earlier state, and the event fires on every change, without arguments
        // that name the document.
        _downloadStates[documentId] = state;
        DownloadStatusChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task DisconnectDropboxAsync(bool online)
    {
        // Runs with CancellationToken.None, so a started disconnect cannot be cancelled.
        await RunCloudOperationAsync(async () =>
        {
            // Online, the token is revoked at Dropbox first; offline it is only forgotten here.
            if (online && IsDropbox && !string.IsNullOrWhiteSpace(AccessToken))
            {
                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Post, _dropboxEndpoints.Api("2/auth/token/revoke"));
                    AddDropboxAuthorization(request);
                    // The revoke reply is not inspected; the local credentials below are forgotten
                    // whatever the status.
                    using var response = await _httpClient.SendAsync(request);
                }
                catch (HttpRequestException) { }
            }
            // Clears the endpoint, tokens, expiry, pending pairing and invitations. The Dropbox
            // app key preference is not in this list and stays stored.
            foreach (var key in new[] { EndpointPreferenceKey, TokenPreferenceKey, RefreshTokenPreferenceKey, TokenExpiresAtPreferenceKey, DropboxPendingKey, DropboxInvitationsKey })
                _preferences.Remove(key);
            _preferences.Set(ConnectionReasonKey, "Disconnected");
            _preferences.Set(ConnectionChangedKey, DateTimeOffset.UtcNow.ToString("O"));
            // Drops cached folder ids, receipts and similar per-connection state, so a later
            // connection starts fresh.
            ResetConnectionCaches();
        }, CancellationToken.None);
    }

    public DropboxSetupValidation ValidateDropboxSetupInputs(string appKey, string endpoint, string code)
    {
        // The app key passes only when it is non-empty after cleaning and made only of ASCII
        // letters and digits.
        var key = CleanPreferenceValue(appKey);
        var steps = new List<DropboxSetupStep>
        {
            new("App key", key.Length > 0 && key.All(char.IsAsciiLetterOrDigit), key.Length == 0 ? "Enter the Dropbox app key." : "App key format checked."),
        };
        // The folder must start with "dropbox:". A path after the prefix must parse, and an
        // ArgumentException fails the step; a bare "dropbox:" passes without parsing.
        var folderOk = endpoint.StartsWith("dropbox:", StringComparison.OrdinalIgnoreCase);
        try { if (folderOk && endpoint.Length > "dropbox:".Length) DropboxSignedArchiveService.ParseFolder(endpoint["dropbox:".Length..]); }
        catch (ArgumentException) { folderOk = false; }
        steps.Add(new("Folder", folderOk, folderOk ? "Dropbox folder accepted." : "Enter an absolute Dropbox folder path."));
        // The code step appears only when a code was entered; it needs at least 8 characters after
        // cleaning and no whitespace inside.
        if (!string.IsNullOrEmpty(code))
        {
            var cleanCode = CleanPreferenceValue(code);
            var codeOk = cleanCode.Length >= 8 && !cleanCode.Any(char.IsWhiteSpace);
            steps.Add(new("Authorization code", codeOk, codeOk ? "Authorization code accepted." : "Paste the whole code Dropbox showed."));
        }
        return new DropboxSetupValidation(steps);
    }

    /// <summary>PKCE code exchange at the Dropbox token endpoint (on the API host).</summary>
    public async Task ExchangeDropboxAuthorizationCodeAsync(string appKey, string code, string verifier, CancellationToken cancellationToken = default)
    {
        // The PKCE exchange sends the verifier and the app key as client_id and no client secret.
        using var request = new HttpRequestMessage(HttpMethod.Post, _dropboxEndpoints.Api("oauth2/token"))
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["code"] = CleanPreferenceValue(code),
                ["grant_type"] = "authorization_code",
                ["code_verifier"] = verifier,
                ["client_id"] = CleanPreferenceValue(appKey)
            })
        };
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureDropboxSuccessAsync(response, "confirm the authorization code", cancellationToken);
        var token = await response.Content.ReadFromJsonAsync<DropboxTokenResponse>(cancellationToken)
            ?? throw new InvalidOperationException("Dropbox returned no access token.");
        // The app key is stored because later refresh requests send it as client_id.
        _preferences.Set(DropboxAppKeyPreferenceKey, CleanPreferenceValue(appKey));
        SaveDropboxToken(token);
        // Runs only after the token was stored, since SaveDropboxToken throws first on an empty
        // access token.
        MarkConnected();
    }

    private void SaveDropboxToken(DropboxTokenResponse token)
    {
        // Throws before any preference changes, so an empty reply leaves the previous credentials
        // in place.
        if (string.IsNullOrWhiteSpace(token.AccessToken)) throw new InvalidOperationException("Dropbox returned no access token.");
        AccessToken = token.AccessToken;
        // The stored refresh token is replaced only when the reply carries one.
        if (!string.IsNullOrWhiteSpace(token.RefreshToken)) _preferences.Set(RefreshTokenPreferenceKey, token.RefreshToken);
        // Expiry is stored as an absolute UTC time: ExpiresIn 14400 gives now plus four hours.
        // With no expiry the key is removed, so TokenStillValid returns false and, if a refresh
        // token exists, every call renews.
        if (token.ExpiresIn > 0)
            _preferences.Set(TokenExpiresAtPreferenceKey, DateTimeOffset.UtcNow.AddSeconds(token.ExpiresIn).ToString("O"));
        else
            _preferences.Remove(TokenExpiresAtPreferenceKey);
    }

    /// <summary>
    /// A missing or unparsable expiry counts as invalid. A token counts as valid only with more
    /// than two minutes left: expiry 10:05 at 10:04 fails, because 10:05 is not after 10:06.
    /// </summary>
    private bool TokenStillValid(string expiresAtKey) =>
        !DateTimeOffset.TryParse(_preferences.Get(expiresAtKey, ""), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var expiresAt)
            ? false
            : expiresAt > DateTimeOffset.UtcNow.AddMinutes(2);

    private async Task RefreshDropboxAccessTokenIfNeededAsync(CancellationToken cancellationToken)
    {
        if (!IsDropbox) return;
        var refreshToken = _preferences.Get(RefreshTokenPreferenceKey, "");
        // A manual token has no refresh token and is used as it is until Dropbox refuses it.
        if (string.IsNullOrWhiteSpace(refreshToken) || TokenStillValid(TokenExpiresAtPreferenceKey)) return;
        // Checked again after the gate is entered, so callers that waited behind a successful
        // renewal return without a second request.
        await _tokenGate.WaitAsync(cancellationToken);
        try
        {
            if (TokenStillValid(TokenExpiresAtPreferenceKey)) return;
            using var request = new HttpRequestMessage(HttpMethod.Post, _dropboxEndpoints.Api("oauth2/token"))
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["grant_type"] = "refresh_token",
                    ["refresh_token"] = refreshToken,
                    ["client_id"] = _preferences.Get(DropboxAppKeyPreferenceKey, "")
                })
            };
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            // 400 or 401 means the refresh token was refused: the connection is marked Expired and
            // the user must reconnect. Other failures go through EnsureDropboxSuccessAsync.
            if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized)
            {
                _preferences.Set(ConnectionReasonKey, "Expired");
                _preferences.Set(ConnectionChangedKey, DateTimeOffset.UtcNow.ToString("O"));
                throw new InvalidOperationException("Dropbox sign-in expired. Connect Dropbox again.");
            }
            await EnsureDropboxSuccessAsync(response, "renew the sign-in", cancellationToken);
            SaveDropboxToken(await response.Content.ReadFromJsonAsync<DropboxTokenResponse>(cancellationToken)
                ?? throw new InvalidOperationException("Dropbox returned no access token."));
        }
        finally { _tokenGate.Release(); }
    }

    private async Task RefreshGoogleAccessTokenIfNeededAsync(CancellationToken cancellationToken)
    {
        if (!IsGoogleDrive) return;
        // Unlike the Dropbox path, expiry is checked before the refresh token, so a valid token
        // returns here even without a refresh token.
        if (TokenStillValid(GoogleTokenExpiresAtPreferenceKey)) return;
        var refreshToken = GoogleRefreshToken;
        if (string.IsNullOrWhiteSpace(refreshToken))
        {
            // A native sign-in token can only be renewed by signing in again; a manual token is
            // used until Drive refuses it.
            if (_preferences.Get("garrilin.cloud.google.native", "") == "true")
                throw new GoogleLoginRequiredException("Google Drive sign-in expired. Sign in to Google Drive again.");
            // A manual token without a refresh token is kept as it is, even when it has expired.
            return;
        }
        await _tokenGate.WaitAsync(cancellationToken);
        try
        {
            if (TokenStillValid(GoogleTokenExpiresAtPreferenceKey)) return;
            using var request = new HttpRequestMessage(HttpMethod.Post, GoogleTokenUri)
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["client_id"] = _preferences.Get(GoogleClientIdPreferenceKey, ""),
                    ["client_secret"] = _preferences.Get(GoogleClientSecretPreferenceKey, ""),
                    ["refresh_token"] = refreshToken,
                    ["grant_type"] = "refresh_token"
                })
            };
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            // Any non-success status marks the connection Expired and requires a new sign-in; no
            // status counts as temporary here.
            if (!response.IsSuccessStatusCode)
            {
                _preferences.Set(ConnectionReasonKey, "Expired");
                _preferences.Set(ConnectionChangedKey, DateTimeOffset.UtcNow.ToString("O"));
                throw new GoogleLoginRequiredException("Google Drive sign-in expired (HTTP " + (int)response.StatusCode + "). Connect Google Drive again.");
            }
            var token = await response.Content.ReadFromJsonAsync<GoogleTokenResponse>(cancellationToken);
            if (string.IsNullOrWhiteSpace(token?.AccessToken)) throw new GoogleLoginRequiredException("Google Drive returned no access token.");
            AccessToken = token.AccessToken;
            // Refresh replies may omit the refresh token; the stored one is then kept.
            if (!string.IsNullOrWhiteSpace(token.RefreshToken)) _preferences.Set(GoogleRefreshTokenPreferenceKey, token.RefreshToken);
            // When the reply gives no positive lifetime, 3600 seconds is assumed.
            _preferences.Set(GoogleTokenExpiresAtPreferenceKey, DateTimeOffset.UtcNow.AddSeconds(token.ExpiresIn > 0 ? token.ExpiresIn : 3600).ToString("O"));
        }
        finally { _tokenGate.Release(); }
    }

    private async Task EnsureDropboxSuccessAsync(HttpResponseMessage response, string action, CancellationToken cancellationToken)
    {
        // A successful response is returned untouched, and its body is left unread for the caller.
        if (response.IsSuccessStatusCode) return;
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        // 401 marks the connection Expired before throwing, so RequiresReconnect turns true.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            _preferences.Set(ConnectionReasonKey, "Expired");
            _preferences.Set(ConnectionChangedKey, DateTimeOffset.UtcNow.ToString("O"));
            throw new InvalidOperationException("Dropbox could not " + action + ". Dropbox is not authorized. Connect Dropbox again.");
        }
        string? summary = null;
        try
        {
            using var json = JsonDocument.Parse(body);
            // error_summary is used only when the body is a JSON object; bodies that are not JSON
            // are ignored.
            if (json.RootElement.ValueKind == JsonValueKind.Object && json.RootElement.TryGetProperty("error_summary", out var value)) summary = value.GetString();
        }
        catch (JsonException) { }
        var detail = $"{(int)response.StatusCode} {response.ReasonPhrase}" + (string.IsNullOrWhiteSpace(summary) ? "" : ": " + summary);
        // Throttling and server errors are temporary; the next sync retries them.
        if (response.StatusCode == HttpStatusCode.TooManyRequests || (int)response.StatusCode >= 500)
            throw new IOException("Dropbox is busy and could not " + action + ". Sync will retry automatically. " + detail);
        throw new InvalidOperationException("Dropbox could not " + action + ". " + detail);
    }

    /// <summary>
    /// Removes CR and LF anywhere, trims whitespace, strips surrounding single or double quotes,
    /// and trims again. A pasted `  "abc"\n` becomes abc.
    /// </summary>
    private static string CleanPreferenceValue(string? value) =>
        (value ?? "").Replace("\r", "", StringComparison.Ordinal).Replace("\n", "", StringComparison.Ordinal).Trim().Trim('"', '\'').Trim();

    private static string CleanDropboxAccessToken(string? value) => CleanPreferenceValue(value);

    /// <summary>
    /// Turns backslashes into slashes, trims each segment and drops empty ones: "\a\ b //c/"
    /// becomes "a/b/c".
    /// </summary>
    private static string NormalizeCloudPath(string? value) =>
        string.Join('/', (value ?? "").Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    /// <summary>The folder chosen in the endpoint, "" for the Dropbox root.</summary>
    private string SelectedDropboxRootPath()
    {
        // Takes the text after the "dropbox:" prefix; a non-Dropbox endpoint gives no folder.
        var folder = IsDropbox ? Endpoint["dropbox:".Length..].Trim() : "";
        folder = NormalizeCloudPath(folder);
        return folder.Length == 0 ? "" : "/" + folder;
    }

    /// <summary>The GarriLin main folder: the chosen folder itself when it is named GarriLin, else its GarriLin child.</summary>
    private string DropboxRootPath()
    {
        var selected = SelectedDropboxRootPath();
        // The last segment is compared ignoring case. "dropbox:/Work" gives "/Work" plus the main
        // folder name, and a selected folder that already has that name is used as it is.
        return Path.GetFileName(selected).Equals("GarriLin", StringComparison.OrdinalIgnoreCase) ? selected : selected + "/GarriLin";
    }

    private string DropboxPath(string relativePath)
    {
        var clean = NormalizeCloudPath(relativePath);
        // Relative paths hang below the main folder: "a\b" becomes the root path plus "/a/b", and
        // an empty path gives the root itself.
        return clean.Length == 0 ? DropboxRootPath() : DropboxRootPath() + "/" + clean;
    }

    /// <summary>
    /// The account behind the connection, not the current access token (which is renewed), so
    /// receipts and baselines survive token refreshes.
    /// </summary>
    private string StableCredentialFingerprint()
    {
        // Uses the first non-blank value in this order: Dropbox refresh token, Google refresh
        // token, Google session, access token.
        var basis = new[]
        {
            _preferences.Get(RefreshTokenPreferenceKey, ""), GoogleRefreshToken,
            _preferences.Get("garrilin.cloud.google.session", ""), AccessToken
        }.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";
        // SHA-256 over the UTF-8 basis, shortened to its first 32 hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(basis)))[..32];
    }

    /// <summary>"&lt;connection hash&gt;|&lt;path&gt;": the part before '|' names the connection.</summary>
    private string UploadReceiptKey(string relativePath) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Endpoint + "|" + StableCredentialFingerprint())))[..32]
            + "|" + NormalizeCloudPath(relativePath);

    /// <summary>
    /// Gives "working/" plus the id in "N" format, with the working copy's extension, or the
    /// original extension when that has none.
    /// </summary>
    private static string CloudWorkingPath(LANBEVIADocument document) =>
        $"working/{document.Id:N}{(Path.GetExtension(document.WorkingCopyPath) is { Length: > 0 } extension ? extension : document.OriginalExtension)}";

    /// <summary>
    /// Gives "templates/" plus the id, with the unsigned copy's extension, or ".pdf" when that has
    /// none.
    /// </summary>
    private static string CloudTemplatePath(LANBEVIADocument document) =>
        $"templates/{document.Id:N}{(Path.GetExtension(document.UnsignedCopyPath) is { Length: > 0 } extension ? extension : ".pdf")}";

    /// <summary>
    /// Uses the signed copy's file name, or otherwise the sanitized original name plus
    /// "-&lt;id&gt;.pdf".
    /// </summary>
    private static string SignedFileName(LANBEVIADocument document) =>
        Path.GetFileName(document.SignedCopyPath) is { Length: > 0 } name
            ? name
            : LANBEVIAPathPolicy.SanitizePathSegment(Path.GetFileNameWithoutExtension(document.OriginalFileName)) + $"-{document.Id:N}.pdf";

    /// <summary>Signed copies file under their department's archive folder.</summary>
    private string CloudSignedPath(LANBEVIADocument document) =>
        DepartmentArchivePath(document.Sector) + "/" + SignedFileName(document);

    /// <summary>The older layout, signed/&lt;department&gt;/&lt;file&gt;.</summary>
    private static string LegacyCloudSignedPath(LANBEVIADocument document) =>
        "signed/" + LANBEVIAPathPolicy.SanitizePathSegment(document.Sector) + "/" + SignedFileName(document);

    /// <summary>
    /// Every pairing file sits under "pairing/&lt;code&gt;/", with the code trimmed and sanitized.
    /// </summary>
    private static string DropboxDecisionPath(string code) => $"pairing/{LANBEVIAPathPolicy.SanitizePathSegment(code.Trim())}/decision.json";
    private static string DropboxRequestPath(string code) => $"pairing/{LANBEVIAPathPolicy.SanitizePathSegment(code.Trim())}/request.json";
    private static string DropboxInvitationPath(string code) => $"pairing/{LANBEVIAPathPolicy.SanitizePathSegment(code.Trim())}/invitation.json";
    private static string PairingRelayPath(string code) => $"pairing/{LANBEVIAPathPolicy.SanitizePathSegment(code.Trim())}/relay.json";

    /// <summary>Uploads a local file unless the same content was already uploaded to that path on this connection.</summary>
    private async Task PutFileAsync(string relativePath, string localPath, CancellationToken cancellationToken)
    {
        // The whole file is hashed first; the same stream is then rewound and uploaded, so the
        // stored hash describes the bytes that were sent.
        await using var source = File.OpenRead(localPath);
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(source, cancellationToken));
        var key = UploadReceiptKey(relativePath);
        // Skips the upload only when this connection already sent the same hash to the same path.
        if (_uploadedContent.TryGetValue(key, out var receipt) && receipt.Hash == hash) return;
        source.Position = 0;
        await PutStreamAsync(relativePath, source, "application/octet-stream", cancellationToken);
        // The receipt is written only after PutStreamAsync returns without throwing.
        _uploadedContent[key] = new UploadReceipt(hash, DateTimeOffset.UtcNow);
    }

    private async Task PutBytesAsync(string relativePath, byte[] bytes, string contentType, CancellationToken cancellationToken)
    {
        using var source = new MemoryStream(bytes);
        await PutStreamAsync(relativePath, source, contentType, cancellationToken);
        // The receipt is dropped after a byte upload, so a later PutFileAsync to that path uploads
        // again even if its hash matches the old receipt.
        _uploadedContent.TryRemove(UploadReceiptKey(relativePath), out _);
    }

    private async Task PutStreamAsync(string relativePath, Stream source, string contentType, CancellationToken cancellationToken)
    {
        if (IsDropbox)
        {
            await PutDropboxFileAsync(relativePath, source, cancellationToken);
            return;
        }
        if (IsGoogleDrive)
        {
            await PutGoogleDriveFileAsync(relativePath, source, contentType, cancellationToken);
            return;
        }
        // The plain store creates each parent in turn: "a/b/c.pdf" ensures "a" and then "a/b"
        // before the PUT.
        var parent = Path.GetDirectoryName(NormalizeCloudPath(relativePath))?.Replace('\\', '/') ?? "";
        var current = "";
        foreach (var part in parent.Split('/', StringSplitOptions.RemoveEmptyEntries))
            await EnsureFolderAsync(current = current.Length == 0 ? part : current + "/" + part, cancellationToken);
        using var request = CreateRequest(HttpMethod.Put, relativePath);
        request.Content = new StreamContent(source);
        request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
        using var response = await SendCloudRequestAsync(request, cancellationToken);
        // Any non-success status throws HttpRequestException.
        response.EnsureSuccessStatusCode();
    }

    /// <summary>A signed push needs its payload on disk; a payload missing while the signed copy exists is taken from that copy.</summary>
    private async Task EnsureSignedUploadFilesAsync(LANBEVIADocument document, SyncQueueItem item, CancellationToken cancellationToken)
    {
        // Acts only for "signed" queue items with a payload path whose file is gone.
        if (item.Operation != "signed" || string.IsNullOrWhiteSpace(item.PayloadPath) || File.Exists(item.PayloadPath)) return;
        if (string.IsNullOrWhiteSpace(document.SignedCopyPath) || !File.Exists(document.SignedCopyPath)) return;
        await using var source = File.OpenRead(document.SignedCopyPath);
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(source, cancellationToken));
        // The signed copy is copied only when its hash equals the queued payload hash, so a signed
        // file that changed afterwards is never substituted.
        if (!string.Equals(hash, item.PayloadHash, StringComparison.OrdinalIgnoreCase)) return;
        source.Position = 0;
        // The payload is written while asset ownership is held, like the pull's writes.
        await using var ownership = await _store.AcquireAssetOwnershipAsync(cancellationToken);
        await SyncedFileWriter.WriteAsync(source, item.PayloadPath, cancellationToken, ownership);
    }

    /// <summary>
    /// Matches by confirmation Id alone; content equality is left to SignatureConfirmationComparer.
    /// </summary>
    private static SignatureConfirmation? FindMatchingRevision(LANBEVIADocument document, SignatureConfirmation saved) =>
        document.Confirmations.FirstOrDefault(candidate => candidate.Id == saved.Id);

    public Task<DropboxPairingInvitation> ReadDropboxInvitationAsync(string code, CancellationToken cancellationToken = default)
        => RunCloudOperationAsync(() => ReadDropboxInvitationCoreAsync(code, cancellationToken), cancellationToken);

    private async Task<DropboxPairingInvitation> ReadDropboxInvitationCoreAsync(string code, CancellationToken cancellationToken)
    {
        if (!IsDropbox || !IsConfigured) throw new InvalidOperationException("Connect Dropbox first.");
        var invitation = await DownloadJsonIfExistsAsync<DropboxPairingInvitation>(DropboxInvitationPath(code), cancellationToken);
        // The stored code must equal the trimmed code, the invitation must name the current
        // endpoint (case ignored), and it must not have expired.
        if (invitation is null || !string.Equals(invitation.Code, code.Trim(), StringComparison.Ordinal))
            throw new InvalidOperationException("Pairing code not found. Check the code on the PC.");
        if (!string.Equals(invitation.Endpoint, Endpoint, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Pairing belongs to another Dropbox folder. Enter a new PC code.");
        if (invitation.ExpiresAt <= DateTimeOffset.UtcNow) throw new InvalidOperationException("Pairing code expired. Create a new code on the PC.");
        return invitation;
    }

    /// <summary>Phone side: answers the PC's invitation with this device's key and waits for approval.</summary>
    public Task RequestDropboxPairingAsync(string code, LanSyncService lan, CancellationToken cancellationToken = default)
        => RunCloudOperationAsync(async () =>
        {
            var invitation = await ReadDropboxInvitationCoreAsync(code, cancellationToken);
            // The pairing gate serializes writes of requests and the pending invitation against
            // other pairing steps.
            await _pairingGate.WaitAsync(cancellationToken);
            try
            {
                await PutPairingJsonAsync(DropboxRequestPath(invitation.Code),
                    new DropboxPairingRequest(invitation.Code, lan.DeviceId, lan.DeviceName, lan.PairingDeviceKey, DateTimeOffset.UtcNow),
                    cancellationToken);
                // Storing the invitation makes HasPendingDropboxPairing true until disconnect
                // removes it.
                _preferences.Set(DropboxPendingKey, JsonSerializer.Serialize(invitation, JsonOptions));
            }
            finally { _pairingGate.Release(); }
        }, cancellationToken);

    /// <summary>Reads the pairing payload a PC left in the cloud under a short code.</summary>
    public Task<string> ReadPairingRelayPayloadAsync(string code, CancellationToken cancellationToken = default)
        => RunCloudOperationAsync(async () =>
        {
            // A relay is checked only for its code and expiry, with no endpoint check as
            // invitations have.
            var relay = await DownloadJsonIfExistsAsync<CloudPairingRelay>(PairingRelayPath(code), cancellationToken);
            if (relay is null || !string.Equals(relay.Code, code.Trim(), StringComparison.Ordinal))
                throw new InvalidOperationException("Pairing code not found. Check the code on the PC.");
            if (relay.ExpiresAt <= DateTimeOffset.UtcNow) throw new InvalidOperationException("Pairing code expired. Create a new code on the PC.");
            return relay.PairingPayload;
        }, cancellationToken);

    private const string SharedCheckpointName = "history-checkpoints/checkpoint.json";

    /// <summary>
    /// The hub publishes its verified Drive history as a signed checkpoint, so other clients can
    /// start from it instead of replaying every commit. Anything missing skips publishing.
    /// </summary>
    private async Task TryPublishSharedCheckpointAsync(DriveHistoryCheckpoint checkpoint, string scope, CancellationToken cancellationToken)
    {
        // Only the hub publishes, and only with a signing identity and a trusted fingerprint;
        // otherwise it returns quietly.
        if (!_isWindowsHub || CheckpointIdentity is not { } identity || TrustedCheckpointFingerprint is not { } fingerprint) return;
        if (checkpoint.Files.Count > MaxSharedCatalogFiles) return;
        // The published body carries the trusted fingerprint and no shared folder id, and it is
        // this body that is signed.
        var body = JsonSerializer.SerializeToUtf8Bytes(checkpoint with { PublisherFingerprint = fingerprint, SharedFolderId = null }, JsonOptions);
        if (body.Length > MaxSharedBodyBytes) return;
        // The digest joins the scope with the body hash, so the same checkpoint is uploaded once
        // per scope until it changes.
        var digest = scope + "|" + Convert.ToHexString(SHA256.HashData(body));
        if (_publishedSharedCheckpoint == digest) return;
        if (!identity.TrySignDriveCheckpoint(body, fingerprint, out var certificate, out var signature)) return;
        await PutBytesAsync(SharedCheckpointName, JsonSerializer.SerializeToUtf8Bytes(new SharedCheckpointEnvelope(body, certificate, signature), JsonOptions), "application/json", cancellationToken);
        // The digest is recorded only after the upload, so a failed upload is tried again on the
        // next call.
        _publishedSharedCheckpoint = digest;
        TraceSharedCheckpoint("published", checkpoint.Files.Count, body.Length);
    }

    private async Task<SharedCheckpointRead?> TryReadSharedCheckpointAsync(
        string folderId, IReadOnlyList<DriveCommitFile> commitFiles, string cursor, string? fingerprint, string scope,
        DriveHistoryCheckpoint? current, string? sharedFolderId, CancellationToken cancellationToken)
    {
        // Every rejection in this method returns null instead of throwing, including a missing
        // file, oversized data, bad JSON and a failed check.
        if (fingerprint is null || string.IsNullOrWhiteSpace(sharedFolderId) || string.IsNullOrWhiteSpace(cursor)) return null;
        await using var stream = await TryDownloadGoogleDriveStreamAsync(SharedCheckpointName, cancellationToken);
        // The envelope size is capped before parsing, and the body is capped again after.
        if (stream is null || stream.Length > MaxSharedEnvelopeBytes) return null;
        SharedCheckpointEnvelope? envelope;
        try { envelope = await JsonSerializer.DeserializeAsync<SharedCheckpointEnvelope>(stream, JsonOptions, cancellationToken); }
        catch (JsonException) { return null; }
        if (envelope is null || envelope.Body.Length > MaxSharedBodyBytes) return null;
        try
        {
            using var certificate = X509CertificateLoader.LoadCertificate(envelope.Certificate);
            // The certificate must carry the expected fingerprint, and the body must carry a valid
            // RSA-PSS SHA-256 signature over DriveCheckpointHash of the body.
            if (!LanSecurity.KeysMatch(fingerprint, LanSecurity.Fingerprint(certificate))) return null;
            using var key = certificate.GetRSAPublicKey();
            if (key is null || !key.VerifyHash(LanSyncService.DriveCheckpointHash(envelope.Body), envelope.Signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) return null;
        }
        catch (CryptographicException) { return null; }
        DriveHistoryCheckpoint? history;
        try { history = JsonSerializer.Deserialize<DriveHistoryCheckpoint>(envelope.Body, JsonOptions); }
        catch (JsonException) { return null; }
        // Runs after the signature check and before the checkpoint's contents are compared with
        // the commit files.
        CheckHistoryReadScope(scope, fingerprint, cancellationToken);
        // Only a checkpoint of this very history folder whose files all still stand unchanged seeds the fold.
        if (!IsValidDriveCheckpoint(history) || history!.FolderId != folderId || history.Files.Count > MaxSharedCatalogFiles ||
            !CanExtendDriveHistory(commitFiles, history.Files.ToDictionary(file => file.Id))) return null;
        // A local checkpoint that already covers more commits wins.
        if (current is not null && current.Files.Count >= history.Files.Count && CanExtendDriveHistory(commitFiles, current.Files.ToDictionary(file => file.Id))) return null;
        // Returns the checkpoint marked with the verified fingerprint, together with the body
        // size.
        return new SharedCheckpointRead(history with { PublisherFingerprint = fingerprint }, envelope.Body.Length);
    }

    /// <summary>Where Drive requests go instead of https://www.googleapis.com; empty for Google itself.</summary>
    internal string GoogleApiBaseUrl { get; init; } = "";

    /// <summary>
    /// Returns the current preference value for each archive connection key.
    /// </summary>
    internal IReadOnlyDictionary<string, string> GoogleDriveArchiveConnectionValues() =>
        GoogleDriveArchiveConnectionKeys.ToDictionary(key => key, key => _preferences.Get(key, ""));

    /// <summary>Checks that the chosen Drive folder opens and its GarriLin folder is in place.</summary>
    internal async Task PrepareGoogleDriveSignedArchiveRootAsync(CancellationToken token)
    {
        if (!IsGoogleDrive || !IsConfigured) throw new InvalidOperationException("Connect Google Drive backup first.");
        await CheckGoogleDriveConnectionAsync(token);
    }

    /// <summary>
    /// Uploads one frozen signed PDF to the archive path unless a copy with the same bytes is
    /// already there, then reads the stored file back to verify size and SHA-256. A different file
    /// at that path is kept and the backup stays pending.
    /// </summary>
    internal async Task<DropboxArchiveRemoteFile> UploadGoogleDriveSignedPdfArchiveAsync(
        LANBEVIADocument document, string relativePath, long length, string sha256, CancellationToken token)
    {
        if (!IsGoogleDrive || !IsConfigured) throw new InvalidOperationException("Connect Google Drive backup first.");
        var existing = await FindGoogleDriveFileIdAsync(relativePath, false, token);
        if (existing is not null)
        {
            // An existing file with the same size and hash is returned as it is, and no upload
            // takes place.
            var (size, hash, version) = await ReadArchiveContentAsync(existing, token);
            if (size == length && string.Equals(hash, sha256, StringComparison.OrdinalIgnoreCase))
                return new DropboxArchiveRemoteFile(existing, version ?? "", size, hash);
            throw new IOException("The Google Drive copy has different content. It was kept; backup remains pending.");
        }
        string id;
        // The upload tags the file with the document id and the lowercase SHA-256.
        await using (var stream = File.OpenRead(document.SignedCopyPath))
            id = await PutGoogleDriveFileCoreAsync(relativePath, stream, "application/pdf", token, null,
                new Dictionary<string, string> { ["garrilinDocumentId"] = document.Id.ToString("N"), ["garrilinSha256"] = sha256.ToLowerInvariant() }, null);
        // The stored file is read back; a size or hash mismatch throws, so the archive entry stays
        // pending.
        var (storedSize, storedHash, storedVersion) = await ReadArchiveContentAsync(id, token);
        if (storedSize != length || !string.Equals(storedHash, sha256, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Google Drive verification failed. The PDF remains pending.");
        return new DropboxArchiveRemoteFile(id, storedVersion ?? "", storedSize, storedHash);
    }

    private static void TraceSharedCheckpoint(string stage, int files, int decodedBytes)
    {
    }

    /// <summary>State of one downloaded document while its local signed output is checked.</summary>
    private sealed partial class DocumentStateContext
    {
        public DocumentFiles DocumentContext = new();
        public bool currentLocalOutput;
        public string signedFolder = "";
        public DateTimeOffset signedAt;
    }

    private sealed class DocumentFiles
    {
        public string signedPath = "";
        public string reusableWorkingPath = "";
        public LANBEVIADocument cloudDocument = new();
    }
}

/// <summary>Confirmations count as equal when every serialized field matches.</summary>
internal static class SignatureConfirmationComparer
{
    /// <summary>
    /// Both values are serialized with the default options as the same declared type, so equal
    /// field values give identical strings; a null candidate is never equal.
    /// </summary>
    public static bool Equals(SignatureConfirmation saved, SignatureConfirmation? candidate) =>
        candidate is not null && JsonSerializer.Serialize(saved) == JsonSerializer.Serialize(candidate);
}
