/*
 * Routes the Dropbox and Google Drive commands either to the working cloud-sync connection or to
 * the PC's signed-PDF archives, and runs the archive upload passes. Status, connect, disconnect
 * and sync calls check WorkingCloudSyncEnabled, and for Dropbox also the provider, before choosing
 * a path. Archive passes run only on the LAN hub and share a running flag with the status text,
 * which is refreshed before and after each pass. Setup builds a candidate from prompts, applies
 * it, then runs a pass at once. A start-up command file can do the Google Drive setup without
 * prompts, and the oldest pending sync conflict can be resolved by hand.
 */
using System.Text.Json;
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace LANBEVIA.App;

// Dropbox and Google Drive: status, connect, disconnect and the archive passes. With working cloud
// sync on, Dropbox means the cloud-sync connection (the Legacy* members); otherwise it is the PC's
// signed-PDF archive.
public partial class MainPage
{
    /// <summary>
    /// Both conditions must hold: with working cloud sync on but a provider other than Dropbox, the
    /// Dropbox status and disconnect calls read the archive, not the cloud-sync connection.
    /// </summary>
    private bool UsesLegacyDropbox => WorkingCloudSyncEnabled && _cloudSync.IsDropbox;

    private bool IsDropboxConnectedForUi() =>
        UsesLegacyDropbox ? IsLegacyDropboxConnectedForUi() : DropboxArchiveStatus.Connected;

    private bool DropboxNeedsReconnectForUi() =>
        UsesLegacyDropbox ? LegacyDropboxNeedsReconnectForUi() : DropboxArchiveStatus.Reconnect;

    /// <summary>
    /// The order of checks sets priority. A non-hub device always gets "PC only". A running upload
    /// hides reconnect and error states, and reconnect is shown before an error. A pending count
    /// appears only after a scan; for example, Scanned with Pending 3 gives "pending (3)", while
    /// Pending 3 before any scan falls through to the synced text.
    /// </summary>
    private string DropboxStatusText()
    {
        if (UsesLegacyDropbox) return LegacyDropboxStatusText();
        var archive = DropboxArchiveStatus;
        if (!_lanSync.IsHub)
            return SafeText("Dropbox backup: PC only", "Dropbox-Sicherung: nur PC", "Dropbox biztonsági mentés: csak PC");
        if (_dropboxArchiveRunning || _dropboxArchive.IsUploading)
            return SafeText("Dropbox backup: uploading", "Dropbox-Sicherung: Upload läuft", "Dropbox biztonsági mentés: feltöltés");
        if (archive.Reconnect) return DropboxReconnectRequiredStatusText();
        if (!string.IsNullOrEmpty(archive.Error))
            return SafeText("Dropbox: retry needed", "Dropbox: erneut versuchen", "Dropbox: újrapróbálás szükséges");
        if (!archive.Connected) return DropboxNotSyncedStatusText();
        if (archive.Scanned && archive.Pending > 0)
            return SafeText($"Dropbox backup: pending ({archive.Pending})", $"Dropbox-Sicherung: ausstehend ({archive.Pending})", $"Dropbox biztonsági mentés: függőben ({archive.Pending})");
        return DropboxSyncedStatusText();
    }

    private Task RefreshDropboxConnectionIndicatorAsync()
    {
        if (UsesLegacyDropbox) return RefreshLegacyDropboxConnectionIndicatorAsync();
        UpdateCloudStatus();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only WorkingCloudSyncEnabled is checked here, not the provider. So with cloud sync on
    /// through Google Drive, connecting takes the cloud-sync path while the status above still
    /// reads the archive.
    /// </summary>
    private Task ConfigureDropboxSyncAsync() =>
        WorkingCloudSyncEnabled ? ConfigureLegacyDropboxSyncAsync() : ConfigureDropboxArchiveAsync();

    private Task DisconnectDropboxAsync() =>
        UsesLegacyDropbox ? DisconnectLegacyDropboxAsync() : DisconnectDropboxArchiveAsync();

    private async Task PerformDropboxSyncAsync()
    {
        if (UsesLegacyDropbox)
        {
            await PerformLegacyDropboxSyncAsync();
            return;
        }
        // The pass is forced so that it runs while offline is reported. The archive's LastError is
        // then raised as an IOException so the caller can show the real failure.
        await RunDropboxArchiveTickAsync(default, true);
        if (!string.IsNullOrEmpty(_dropboxArchive.LastError)) throw new IOException(_dropboxArchive.LastError);
        MessageLabel.Text = DropboxStatusText();
    }

    /// <summary>
    /// Connects the PC's signed-PDF archive: with an app key through the Dropbox sign-in and
    /// authorisation code, without one through a pasted access token.
    /// </summary>
    private async Task ConfigureDropboxArchiveAsync()
    {
        // Devices that are not the hub only see the status, because archive uploads run on the PC
        // alone.
        if (!_lanSync.IsHub)
        {
            await DisplayAlert("Dropbox", DropboxStatusText(), "OK");
            return;
        }
        // An archive that is already configured and healthy first offers a sync or a folder
        // change. Cancel or a dismissed sheet ends here, and only the folder change continues into
        // full setup.
        if (DropboxArchiveStatus.Configured && !DropboxArchiveStatus.Reconnect)
        {
            var syncNow = DropboxSyncNowActionText();
            var changeFolder = DropboxChangeFolderActionText();
            var action = await DisplayActionSheet("Dropbox", Texts.Cancel, null, syncNow, changeFolder);
            if (action == syncNow)
            {
                await PerformDropboxSyncAsync();
                return;
            }
            if (action != changeFolder) return;
        }
        // The admin PIN guards the setup path only; "sync now" above runs without it.
        if (!await VerifyAdminPinAsync()) return;
        var folder = await DisplayPromptAsync("Dropbox", DropboxFolderPromptText(), Texts.Next, Texts.Cancel,
            "/GarriLin", initialValue: string.IsNullOrEmpty(_dropboxArchive.FolderPath) ? "/GarriLin" : _dropboxArchive.FolderPath);
        if (folder is null) return;
        // Each prompt below returns before ApplyValidatedSetupAsync when it is cancelled, so a
        // half-filled candidate is never applied.
        var candidate = _dropboxArchive.CreateSetupCandidate();
        candidate.Endpoint = "dropbox:" + DropboxSignedArchiveService.ParseFolder(folder);
        var appKey = await DisplayPromptAsync("Dropbox", DropboxAppKeyPromptText(), Texts.Next, Texts.Cancel,
            "Dropbox app key", initialValue: _appSettings.DropboxAppKey);
        // A null result means the prompt was cancelled. A blank key is not a cancel: it selects
        // the pasted-token path below.
        if (appKey is null) return;
        if (!string.IsNullOrWhiteSpace(appKey))
        {
            // The verifier stays in memory for this call. Only its S256 challenge goes into the
            // browser URL, and the same verifier is passed to the code exchange so Dropbox can
            // match the two.
            var verifier = CreatePkceVerifier();
            var scopes = "files.metadata.read files.metadata.write files.content.read files.content.write";
            await Launcher.Default.OpenAsync($"https://www.dropbox.com/oauth2/authorize?client_id={Uri.EscapeDataString(appKey.Trim())}&response_type=code&token_access_type=offline&scope={Uri.EscapeDataString(scopes)}&code_challenge={Uri.EscapeDataString(CreatePkceChallenge(verifier))}&code_challenge_method=S256");
            var code = await DisplayPromptAsync("Dropbox", DropboxAuthorizationCodePromptText(), Texts.Save, Texts.Cancel, initialValue: "");
            if (string.IsNullOrWhiteSpace(code)) return;
            var validation = candidate.ValidateDropboxSetupInputs(appKey, candidate.Endpoint, code);
            if (!validation.Passed)
            {
                await DisplayAlert("Dropbox", DropboxSetupValidationText(validation), "OK");
                return;
            }
            await candidate.ExchangeDropboxAuthorizationCodeAsync(appKey, code, verifier);
            // The app key is saved only after the exchange returns. If the exchange throws, the
            // old key stays.
            _appSettings.DropboxAppKey = appKey;
        }
        else
        {
            var token = await DisplayPromptAsync("Dropbox", DropboxTokenPromptText(), Texts.Save, Texts.Cancel,
                "Dropbox access token", initialValue: "");
            if (string.IsNullOrWhiteSpace(token)) return;
            candidate.SetManualDropboxToken(token);
        }
        // After the candidate is applied, a forced pass runs right away. Any upload error
        // therefore reaches the user as an exception from this setup.
        await _dropboxArchive.ApplyValidatedSetupAsync(candidate);
        await PerformDropboxSyncAsync();
    }

    private async Task DisconnectDropboxArchiveAsync()
    {
        if (!await VerifyAdminPinAsync()) return;
        if (!await DisplayAlert("Dropbox", DisconnectDropboxConfirmText(), DisconnectDropboxButtonText(), Texts.Cancel)) return;
        await _dropboxArchive.DisconnectAsync();
        UpdateCloudStatus();
        MessageLabel.Text = DropboxDisconnectedMessageText();
    }

    /// <summary>
    /// One upload pass of the Dropbox archive on the PC; force runs it even while offline is
    /// reported, so a manual retry shows the real error.
    /// </summary>
    private async Task RunDropboxArchiveTickAsync(CancellationToken token, bool force)
    {
        // && binds tighter than ||, so an offline report skips the pass only when it is not
        // forced. Non-hub devices and a pass already running are always skipped.
        if (!_lanSync.IsHub || _dropboxArchiveRunning || !force && !_networkStatus.IsOnline) return;
        // The flag is set before the status refresh so the text shows "uploading". The finally
        // block clears it even when the flush throws or is cancelled.
        _dropboxArchiveRunning = true;
        UpdateCloudStatus();
        try { await _dropboxArchive.FlushAsync(token); }
        finally
        {
            _dropboxArchiveRunning = false;
            UpdateCloudStatus();
        }
    }

    /// <summary>
    /// One upload pass of the Google Drive archive on the PC. A failure waits a minute before the
    /// next automatic pass; clearing the next attempt time runs it now.
    /// </summary>
    private async Task RunGoogleDriveArchiveTickAsync(CancellationToken token)
    {
        // Automatic passes are held back until the retry time. The default value is always in the
        // past, so a cleared time lets the next call run.
        if (!_lanSync.IsHub || _googleArchiveRunning || DateTimeOffset.UtcNow < _nextGoogleArchiveAttempt) return;
        _googleArchiveRunning = true;
        UpdateCloudStatus();
        try
        {
            await _googleArchive.FlushAsync(token);
            // Success clears the retry time. Any error delays the next automatic pass: after a
            // failure at t, calls before t+1 min return at once.
            _nextGoogleArchiveAttempt = string.IsNullOrEmpty(_googleArchive.LastError)
                ? default
                : DateTimeOffset.UtcNow.AddMinutes(1);
        }
        finally
        {
            _googleArchiveRunning = false;
            UpdateCloudStatus();
        }
    }

    private Task ConfigureGoogleDriveSyncAsync() =>
        WorkingCloudSyncEnabled ? ConfigureGoogleDriveCloudSyncAsync() : ConfigureGoogleDriveArchiveAsync();

    /// <summary>
    /// Asks for the Drive folder id and an access token; null when either prompt is cancelled.
    /// </summary>
    private async Task<(string FolderId, string Token)?> PromptGoogleDriveConnectionAsync()
    {
        var folder = await DisplayPromptAsync("Google Drive", CloudSyncEndpointPromptText(), Texts.Next, Texts.Cancel, "gdrive:");
        // Blank input is treated like a cancel, so null covers both cases for callers.
        if (string.IsNullOrWhiteSpace(folder)) return null;
        var token = await DisplayPromptAsync("Google Drive", CloudSyncTokenPromptText(), Texts.Save, Texts.Cancel, CloudSyncTokenPlaceholderText());
        if (string.IsNullOrWhiteSpace(token)) return null;
        var folderId = folder.Trim();
        // Matching ignores case, so "GDrive:abc" becomes "abc". Only the whole input is trimmed,
        // so "gdrive: abc" keeps the leading space in " abc".
        foreach (var prefix in new[] { "gdrive:", "googledrive:" })
            if (folderId.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) folderId = folderId[prefix.Length..];
        return (folderId, token.Trim());
    }

    private async Task ConfigureGoogleDriveCloudSyncAsync()
    {
        if (await PromptGoogleDriveConnectionAsync() is not { } connection) return;
        var candidate = _cloudSync.CreateSetupCandidate();
        candidate.SetManualGoogleDriveToken(connection.FolderId, connection.Token);
        await _cloudSync.ApplyValidatedSetupAsync(candidate);
        _appSettings.CloudProvider = "Google Drive";
        // Cloud documents are pulled first and the manifest is uploaded afterwards. The list is
        // then refreshed and keeps the current selection.
        var pulled = await _cloudSync.PullFromCloudThenUploadManifestAsync();
        await RefreshAsync(_selectedDocument?.Id, false);
        MessageLabel.Text = CloudSyncReadyMessageText(pulled);
    }

    private async Task ConfigureGoogleDriveArchiveAsync()
    {
        if (!_lanSync.IsHub)
        {
            await DisplayAlert("Google Drive", GoogleDriveStatusText(), "OK");
            return;
        }
        if (IsArchiveConfiguredForUi && !GoogleDriveNeedsReconnectForUi())
        {
            var syncNow = DropboxSyncNowActionText();
            var reconnect = GoogleDriveButtonText();
            var action = await DisplayActionSheet("Google Drive", Texts.Cancel, null, syncNow, reconnect);
            if (action == syncNow)
            {
                // The retry time is cleared so a manual "sync now" is not blocked by the
                // one-minute wait after a failure.
                _nextGoogleArchiveAttempt = default;
                await RunGoogleDriveArchiveTickAsync(default);
                MessageLabel.Text = GoogleDriveStatusText();
                return;
            }
            if (action != reconnect) return;
        }
        if (!await VerifyAdminPinAsync()) return;
        if (await PromptGoogleDriveConnectionAsync() is not { } connection) return;
        await _googleArchive.ConnectAsync(connection.FolderId, connection.Token);
        // A new connection clears any wait left by the old one, so the first pass runs
        // immediately.
        _nextGoogleArchiveAttempt = default;
        await RunGoogleDriveArchiveTickAsync(default);
        MessageLabel.Text = GoogleDriveStatusText();
    }

    private async Task DisconnectGoogleDriveAsync()
    {
        if (!await VerifyAdminPinAsync()) return;
        if (!await DisplayAlert("Google Drive", DisconnectGoogleDriveButtonText() + "?", DisconnectGoogleDriveButtonText(), Texts.Cancel)) return;
        await _googleArchive.DisconnectAsync();
        UpdateCloudStatus();
        MessageLabel.Text = GoogleDriveStatusText();
    }

    /// <summary>
    /// A start with "--google-drive-command &lt;file&gt;" applies the Drive folder and token from that
    /// JSON file, writes the result next to it when asked, and may close the app afterwards.
    /// Returns true when the app is closing.
    /// </summary>
    private async Task<bool> TryApplyGoogleDriveCommandAsync()
    {
        var arguments = Environment.GetCommandLineArgs();
        var index = Array.IndexOf(arguments, "--google-drive-command");
        // The flag needs a following value. A flag in the last position is ignored, and the app
        // starts normally.
        if (index < 0 || index + 1 >= arguments.Length) return false;
        // A relative path is resolved against the process's current directory.
        var commandPath = Path.GetFullPath(arguments[index + 1]);
        GoogleDriveCommandPayload? payload = null;
        GoogleDriveCommandResult result;
        try
        {
            // Property names match regardless of case. A JSON null makes the payload null, which
            // is turned into an InvalidDataException and reported as a failed result.
            payload = JsonSerializer.Deserialize<GoogleDriveCommandPayload>(
                await File.ReadAllTextAsync(commandPath),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? throw new InvalidDataException("The Google Drive command is empty.");
            // The two flags are independent, so one file can set up the archive, the main sync,
            // both or neither. Neither still reports "Configured.".
            if (payload.ConfigureSignedArchive)
                await _googleArchive.ConnectAsync(payload.FolderId, payload.AccessToken);
            if (payload.ConfigureMainSync)
            {
                var candidate = _cloudSync.CreateSetupCandidate();
                candidate.SetManualGoogleDriveToken(payload.FolderId, payload.AccessToken);
                await _cloudSync.ApplyValidatedSetupAsync(candidate);
                _appSettings.CloudProvider = "Google Drive";
            }
            result = new GoogleDriveCommandResult(true, "Google Drive", "gdrive:" + payload.FolderId,
                "Configured.", DateTimeOffset.UtcNow.ToString("O"));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException
            or InvalidDataException or InvalidOperationException or ArgumentException or HttpRequestException)
        {
            // Only the listed exception types become a failed result; any other exception leaves
            // this method.
            result = new GoogleDriveCommandResult(false, "Google Drive", "", error.Message, DateTimeOffset.UtcNow.ToString("O"));
        }
        // A result file is written only when the payload was read. If reading or parsing failed,
        // payload is null and no result is written, even though the message label still shows the
        // error.
        if (!string.IsNullOrWhiteSpace(payload?.ResultPath))
            await File.WriteAllTextAsync(payload.ResultPath, JsonSerializer.Serialize(result));
        MessageLabel.Text = result.Message;
        // Exit happens whenever the payload asked for it, including after a failed configuration.
        if (payload?.ExitAfterConfigure != true) return false;
        Application.Current?.Quit();
        return true;
    }

    /// <summary>
    /// The Google OAuth client file is looked for beside the app, then in the app data folder.
    /// </summary>
    private static IEnumerable<string> GoogleOAuthClientCandidatePaths()
    {
        // The folder beside the app is yielded first, so a client file there takes priority over
        // one in app data.
        yield return Path.Combine(AppContext.BaseDirectory, "google-oauth-client.json");
        yield return Path.Combine(FileSystem.AppDataDirectory, "google-oauth-client.json");
    }

    /// <summary>
    /// Resolves the oldest pending conflict with the version the user picks.
    /// </summary>
    private async Task ResolveOneConflictAsync()
    {
        // Only conflicts marked "Pending" count, and the earliest DetectedAt is handled first; the
        // others wait for later calls.
        var conflict = _data.SyncConflicts.Where(item => item.Resolution == "Pending")
            .OrderBy(item => item.DetectedAt).FirstOrDefault();
        if (conflict is null)
        {
            // With nothing to resolve, the zero count is shown without asking for the admin PIN.
            MessageLabel.Text = "Conflicts resolved: 0";
            return;
        }
        if (!await VerifyAdminPinAsync()) return;
        var local = SafeText("Keep PC", "PC-Version behalten", "PC-verzió megtartása");
        var remote = SafeText("Keep device", "Geräteversion behalten", "Eszközverzió megtartása");
        var both = SafeText("Keep both", "Beide behalten", "Mindkettő megtartása");
        var resolution = await DisplayActionSheet(conflict.LocalFileName, Texts.Cancel, null, local, remote, both);
        // Cancel or a dismissed sheet resolves nothing.
        if (resolution != local && resolution != remote && resolution != both) return;
        // The shown labels are mapped to the resolution strings the workflow expects: PC becomes
        // "Keep Windows" and device becomes "Keep tablet/cloud".
        await _workflow.ResolveConflictAsync(conflict.Id, resolution == local ? "Keep Windows"
            : resolution == remote ? "Keep tablet/cloud" : "Keep both");
        await RefreshAsync(_selectedDocument?.Id, false);
        MessageLabel.Text = "Conflicts resolved: 1";
    }
}
