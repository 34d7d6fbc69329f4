using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;
using LANBEVIA.App.Services;
using SkiaSharp;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Numerics;
using ZXing.Net.Maui;
using ZXingBarcodeFormat = ZXing.Net.Maui.BarcodeFormat;
#if WINDOWS
using Microsoft.UI;
using Microsoft.UI.Windowing;
using WindowsFilePickerSettings = Windows.Storage.Pickers.FileOpenPicker;
using WindowsFolderPickerSettings = Windows.Storage.Pickers.FolderPicker;
using WindowsPickerLocationId = Windows.Storage.Pickers.PickerLocationId;
using WindowsPickerViewMode = Windows.Storage.Pickers.PickerViewMode;
using WindowsFileSavePickerSettings = Windows.Storage.Pickers.FileSavePicker;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
#endif
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Platform;
using Microsoft.Maui.Storage;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;

namespace LANBEVIA.App;

public partial class MainPage : ContentPage
{
    private async Task ConfigureCloudSyncAsync()
    {
        if (!WorkingCloudSyncEnabled)
        {
            await ConfigureGoogleDriveSyncAsync();
            return;
        }

        var provider = await ChooseCloudProviderForSyncAsync();
        if (provider is null)
            return;

        if (provider.StartsWith("Google Drive", StringComparison.Ordinal))
        {
            await ConfigureGoogleDriveSyncAsync();
            return;
        }

        if (provider.Contains("Dropbox", StringComparison.OrdinalIgnoreCase))
        {
            await ConfigureDropboxSyncAsync();
            return;
        }

        if (provider.Contains("LAN", StringComparison.OrdinalIgnoreCase))
        {
            _appSettings.CloudProvider = provider;
            MessageLabel.Text = LanOnlySelectedMessageText();
            return;
        }

        var endpoint = await DisplayPromptAsync(
            CloudSyncTitleText(),
            CloudSyncEndpointPromptText(),
            Texts.Next,
            Texts.Cancel,
            CloudSyncEndpointPlaceholderText(),
            initialValue: CloudSyncInitialEndpoint());
        if (endpoint is null)
            return;

        if (endpoint.Trim().StartsWith("gdrive:", StringComparison.OrdinalIgnoreCase) ||
            endpoint.Trim().StartsWith("googledrive:", StringComparison.OrdinalIgnoreCase))
        {
            await ConfigureGoogleDriveSyncAsync();
            return;
        }

        var token = await DisplayPromptAsync(
            CloudSyncTitleText(),
            CloudSyncTokenPromptText(),
            Texts.Save,
            Texts.Cancel,
            CloudSyncTokenPlaceholderText(),
            initialValue: _cloudSync.AccessToken);
        if (token is null)
            return;

        var candidate = _cloudSync.CreateSetupCandidate();
        candidate.Endpoint = endpoint;
        candidate.AccessToken = token;
        await _cloudSync.ApplyValidatedSetupAsync(candidate);
        _appSettings.CloudProvider = provider;

        var pulled = await _cloudSync.PullFromCloudThenUploadManifestAsync();
        if (DeviceInfo.Platform == DevicePlatform.WinUI)
            await _workflow.EnsureSignedDocumentsInOutputFolderAsync();
        await RefreshAsync(_selectedDocument?.Id);
        MessageLabel.Text = CloudSyncReadyMessageText(pulled);
        await FlushWhenOnlineAsync();
    }

    private (string Value, string Caption)[] CloudProviderOptions()
    {
        return
        [
            ("Google Drive", "Google Drive"),
            ("Dropbox", "Dropbox"),
            ("Cloud/WebDAV", "Cloud/WebDAV"),
            ("OneDrive folder via WebDAV", SafeText("OneDrive folder via WebDAV", "OneDrive-Ordner über WebDAV", "OneDrive-mappa WebDAV-on")),
            ("SFTP/NAS gateway", SafeText("SFTP/NAS gateway", "SFTP/NAS-Gateway", "SFTP/NAS-átjáró")),
            ("LAN only", SafeText("LAN only", "Nur LAN", "Csak LAN"))
        ];
    }

    private string CloudProviderValue(string caption)
    {
        return CloudProviderOptions().FirstOrDefault(option => option.Caption == caption).Value;
    }

    private string CloudProviderCaption(string value)
    {
        return CloudProviderOptions().FirstOrDefault(option => option.Value == value).Caption ?? value;
    }

    private async Task<string?> ChooseCloudProviderForSyncAsync()
    {
        var current = _appSettings.CloudProvider;
        var product = CloudProviderTitleText();
        var cancel = Texts.Cancel;
        var google = CloudProviderCaption("Google Drive");
        var dropbox = CloudProviderCaption("Dropbox");
        var webdav = CloudProviderCaption("Cloud/WebDAV");
        var onedrive = CloudProviderCaption("OneDrive folder via WebDAV");
        var nas = CloudProviderCaption("SFTP/NAS gateway");
        var lanOnly = CloudProviderCaption("LAN only");
        var keepCurrent = CurrentCloudProviderText(current);
        var selected = await DisplayActionSheet(product, cancel, null, google, dropbox, webdav, onedrive, nas, lanOnly, keepCurrent);
        if (string.IsNullOrWhiteSpace(selected) || selected == cancel)
            return null;
        return selected == keepCurrent ? current : CloudProviderValue(selected);
    }

    private async Task ConfigureLegacyDropboxSyncAsync()
    {
        if (!WorkingCloudSyncEnabled)
        {
            await ShowLanPrimaryGuidanceAsync();
            return;
        }

        if (_cloudSync.IsDropbox && _cloudSync.IsConfigured && !DropboxNeedsReconnect())
        {
            var syncNow = DropboxSyncNowActionText();
            var changeFolder = DropboxChangeFolderActionText();
            var reconnect = DropboxReconnectActionText();
            var action = await DisplayActionSheet("Dropbox", Texts.Cancel, null, syncNow, changeFolder, reconnect);
            if (string.IsNullOrWhiteSpace(action) || action == Texts.Cancel)
                return;

            if (action == syncNow)
            {
                await PerformDropboxSyncAsync();
                return;
            }

            if (action == changeFolder)
            {
                var currentFolder = string.IsNullOrWhiteSpace(_cloudSync.Endpoint) ? "dropbox:/GarriLin" : _cloudSync.Endpoint;
                var folderOnly = await DisplayPromptAsync(
                    "Dropbox",
                    DropboxFolderPromptText(),
                    Texts.Save,
                    Texts.Cancel,
                    "dropbox:/GarriLin",
                    initialValue: currentFolder);
                if (folderOnly is null)
                    return;

                var candidate = _cloudSync.CreateSetupCandidate();
                candidate.Endpoint = NormalizeDropboxEndpoint(folderOnly);
                await _cloudSync.ApplyValidatedSetupAsync(candidate);
                _appSettings.CloudProvider = "Dropbox";
                await PerformDropboxSyncAsync();
                return;
            }
        }

        var prompt = DropboxNeedsReconnect()
            ? "Dropbox needs to be connected again."
            : "Connect Dropbox for cloud sync.";
        if (!await DisplayAlert("Dropbox", prompt, Texts.Next, Texts.Cancel))
            return;

        var appKey = await DisplayPromptAsync(
            "Dropbox",
            DropboxAppKeyPromptText(),
            Texts.Next,
            Texts.Cancel,
            "Dropbox app key",
            initialValue: _appSettings.DropboxAppKey);
        if (appKey is null)
            return;

        var setupCandidate = _cloudSync.CreateSetupCandidate();
        setupCandidate.Endpoint = string.IsNullOrWhiteSpace(_cloudSync.Endpoint) || !_cloudSync.Endpoint.StartsWith("dropbox:", StringComparison.OrdinalIgnoreCase)
            ? "dropbox:/GarriLin"
            : _cloudSync.Endpoint;
        var folder = await DisplayPromptAsync(
            "Dropbox",
            DropboxFolderPromptText(),
            Texts.Next,
            Texts.Cancel,
            "dropbox:/GarriLin",
            initialValue: setupCandidate.Endpoint);
        if (folder is null)
            return;
        setupCandidate.Endpoint = NormalizeDropboxEndpoint(folder);

        if (!string.IsNullOrWhiteSpace(appKey))
        {
            var preValidation = setupCandidate.ValidateDropboxSetupInputs(appKey, setupCandidate.Endpoint, "");
            if (!preValidation.Passed)
            {
                await DisplayAlert("Dropbox", DropboxSetupValidationText(preValidation), "OK");
                return;
            }

            var verifier = CreatePkceVerifier();
            var challenge = CreatePkceChallenge(verifier);
            var scopes = "files.metadata.read files.metadata.write files.content.read files.content.write";
            var authUrl = $"https://www.dropbox.com/oauth2/authorize?client_id={Uri.EscapeDataString(appKey.Trim())}&response_type=code&token_access_type=offline&scope={Uri.EscapeDataString(scopes)}&code_challenge={Uri.EscapeDataString(challenge)}&code_challenge_method=S256";
            if (!await DisplayAlert("Dropbox", DropboxLoginMessageText(), Texts.Next, Texts.Cancel))
                return;

            await Launcher.Default.OpenAsync(authUrl);
            var code = await DisplayPromptAsync(
                "Dropbox",
                DropboxAuthorizationCodePromptText(),
                Texts.Save,
                Texts.Cancel,
                DropboxAuthorizationMode,
                initialValue: "");
            if (string.IsNullOrWhiteSpace(code))
                return;
            var validation = setupCandidate.ValidateDropboxSetupInputs(appKey, setupCandidate.Endpoint, code);
            if (!validation.Passed)
            {
                await DisplayAlert("Dropbox", DropboxSetupValidationText(validation), "OK");
                return;
            }

            await setupCandidate.ExchangeDropboxAuthorizationCodeAsync(appKey, code, verifier);
        }
        else
        {
            await DisplayAlert("Dropbox", DropboxManualTokenMessageText(), "OK");
            var token = await DisplayPromptAsync(
                "Dropbox",
                DropboxTokenPromptText(),
                Texts.Save,
                Texts.Cancel,
                "Dropbox access token",
                initialValue: _cloudSync.AccessToken);
            if (string.IsNullOrWhiteSpace(token))
                return;
            setupCandidate.SetManualDropboxToken(token);
        }

        await _cloudSync.ApplyValidatedSetupAsync(setupCandidate);
        _appSettings.DropboxAppKey = appKey;
        _appSettings.CloudProvider = "Dropbox";
        await PerformDropboxSyncAsync();
    }

    private async Task PerformLegacyDropboxSyncAsync()
    {
        if (!WorkingCloudSyncEnabled)
            return;

        MarkCloudSyncStarted();
        try
        {
            await _cloudSync.CheckConnectionAsync();
            var pulled = await _cloudSync.PullFromCloudThenUploadManifestAsync();
            if (DeviceInfo.Platform == DevicePlatform.WinUI)
                await _workflow.EnsureSignedDocumentsInOutputFolderAsync();
            MarkCloudSyncSuccess();
            await RefreshAsync(_selectedDocument?.Id);
            MessageLabel.Text = CloudSyncReadyMessageText(pulled);
            await FlushWhenOnlineAsync();
        }
        catch (Exception error)
        {
            MarkCloudSyncFailure(error);
            throw;
        }
    }

    private async Task DisconnectLegacyDropboxAsync()
    {
        if (!WorkingCloudSyncEnabled)
            return;

        if (!await VerifyAdminPinAsync())
            return;

        var dropboxSelected = IsDropboxConnectedForUi() || _cloudSync.IsDropbox || !string.IsNullOrWhiteSpace(_cloudSync.AccessToken);
        if (!dropboxSelected)
        {
            MessageLabel.Text = DropboxDisconnectedMessageText();
            UpdateCloudStatus();
            return;
        }

        var confirm = await DisplayAlert("Dropbox", DisconnectDropboxConfirmText(), DisconnectDropboxButtonText(), Texts.Cancel);
        if (!confirm)
            return;

        await _cloudSync.DisconnectDropboxAsync(_networkStatus.IsOnline);
        _lastCloudSyncError = null;
        _appSettings.CloudProvider = "Google Drive";
        MarkCloudSyncFailure(null);
        UpdateCloudStatus();
        MessageLabel.Text = DropboxDisconnectedMessageText();
    }

private static string NormalizeDropboxEndpoint(string? value)
    {
        var folder = string.IsNullOrWhiteSpace(value) ? "GarriLin" : value.Trim();
        if (folder.StartsWith("dropbox:", StringComparison.OrdinalIgnoreCase))
            folder = folder[8..].Trim();
        folder = folder.Replace("\\", "/", StringComparison.Ordinal).Trim('/');
        return string.IsNullOrWhiteSpace(folder) ? "dropbox:/GarriLin" : "dropbox:/" + folder;
    }

private string DropboxSetupValidationText(DropboxSetupValidation validation)
    {
        var title = _language switch
        {
            AppLanguage.German => "Dropbox Einrichtung",
            AppLanguage.Hungarian => "Dropbox beállítás",
            _ => "Dropbox setup"
        };
        var lines = validation.Steps.Select(step => $"{(step.Passed ? "OK" : "Missing")}: {step.Name} - {step.Detail}");
        return title + "\n\n" + string.Join(Environment.NewLine, lines);
    }

private static string CreatePkceVerifier()
    {
        Span<byte> bytes = stackalloc byte[32];
        System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);
        return Base64UrlEncode(bytes);
    }

private static string CreatePkceChallenge(string verifier)
    {
        return Base64UrlEncode(System.Security.Cryptography.SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
    }

private static string Base64UrlEncode(ReadOnlySpan<byte> bytes)
    {
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    private async Task ExportSupportPackageAsync()
    {
        var path = await _supportPackage.CreateAsync();
        MessageLabel.Text = SupportPackageCreatedText(path);
        await DisplayAlert(SupportPackageTitleText(), SupportPackageCreatedText(path), "OK");
    }

    private async Task OpenSyncDashboardAsync()
    {
        var queue = _data.SyncQueue;
        var pending = queue.Count(item => item.State != SyncState.Synced);
        var synced = queue.Count(item => item.State == SyncState.Synced);
        var failed = queue.Count(item => item.State == SyncState.Failed);
        var conflicts = _data.SyncConflicts.Count(conflict => conflict.Resolution == "Pending");
        var total = queue.Count;
        var percent = total == 0 ? 100 : (int)Math.Round((double)synced / total * 100);
        var oldestPending = queue
            .Where(item => item.State != SyncState.Synced)
            .OrderBy(item => item.CreatedAt)
            .FirstOrDefault();
        var totalPayloadBytes = queue.Sum(item => item.PayloadSizeBytes);
        var operationRows = queue
            .GroupBy(item => item.Operation)
            .OrderByDescending(group => group.Count(item => item.State != SyncState.Synced))
            .ThenBy(group => group.Key)
            .Take(10)
            .Select(group => new InfoListItem(
                "Queue: " + group.Key,
                $"{group.Count(item => item.State != SyncState.Synced)} waiting | {group.Count(item => item.State == SyncState.Failed)} failed | {group.Count(item => item.State == SyncState.Synced)} synced"));

        var rows = new List<InfoListItem>
        {
            new("Network", _networkStatus.IsOnline ? Texts.Online : Texts.Offline),
            new("LAN", LanStatusText()),
            new("Last LAN sync", LastMobileSyncDisplayText(_language.ToString())),
            new("Google Drive backup", GoogleDriveStatusText()),
            new("Last verified backup", _googleArchive.LastVerifiedAt),
            new("Sync progress", $"{percent}% complete | {synced} synced | {pending} pending | {failed} failed"),
            new("Oldest waiting item", oldestPending is null ? "None" : $"{oldestPending.Operation} | {QueueAgeText(oldestPending.CreatedAt)} old"),
            new("Payload total", FormatByteSize(totalPayloadBytes)),
            new("Conflicts", $"{conflicts} pending conflicts. Local unsynced edits are preserved until resolved."),
            new("Approved tablets", $"{_lanSync.ApprovedDevices.Count(device => device.Approved)} approved, {_lanSync.ApprovedDevices.Count(device => !device.Approved)} pending")
        };
        if (UseSeparateGoogleArchive)
        {
            rows.Add(new InfoListItem("Google Drive archive",
                _googleArchive.IsUploading ? "Verifying upload" :
                string.IsNullOrEmpty(_googleArchive.LastError) ? "Ready" : _googleArchive.LastError));
        }
        rows.AddRange(operationRows);
        rows.AddRange(queue
            .OrderByDescending(item => item.UpdatedAt)
            .Take(SectorOptionCount)
            .Select(item => new InfoListItem(QueueItemTitle(item),
                QueueItemDetail(item))));
        rows.AddRange(_data.SyncConflicts
            .OrderByDescending(conflict => conflict.DetectedAt)
            .Take(25)
            .Select(conflict => new InfoListItem("Conflict: " + conflict.LocalFileName,
                $"{conflict.Source} | Local: {conflict.LocalUpdatedAt:g} | Remote: {conflict.RemoteUpdatedAt:g} | {conflict.Resolution}")));

        await Navigation.PushModalAsync(new InfoListPage(
            "Sync dashboard",
            "LAN delivery, signed-PDF backup, and pending work.",
            rows,
            null,
            new[]
            {
                new InfoListAction("Retry failed sync", async () =>
                {
                    var retried = await _sync.RetryFailedAsync();
                    await FlushWhenOnlineAsync(forceSync: true);
                    await RefreshAsync(_selectedDocument?.Id);
                    MessageLabel.Text = $"Retry queued: {retried}";
                    await Navigation.PopModalAsync();
                    await OpenSyncDashboardAsync();
                }),
                new InfoListAction("Keep local for conflicts", async () =>
                {
                    var resolved = await _workflow.ResolveConflictsKeepLocalAsync();
                    await RefreshAsync(_selectedDocument?.Id);
                    MessageLabel.Text = $"Conflicts resolved: {resolved}";
                    await Navigation.PopModalAsync();
                    await OpenSyncDashboardAsync();
                }),
                new InfoListAction("Resolve one conflict", async () =>
                {
                    await ResolveOneConflictAsync();
                    await Navigation.PopModalAsync();
                    await OpenSyncDashboardAsync();
                }),
                new InfoListAction("Refresh", async () =>
                {
                    await RefreshAsync(_selectedDocument?.Id);
                    await Navigation.PopModalAsync();
                    await OpenSyncDashboardAsync();
                })
            },
            "Close"));
    }

    private string QueueItemTitle(SyncQueueItem item)
    {
        var name = _data.Documents.FirstOrDefault(candidate => candidate.Id == item.DocumentId)?.OriginalFileName
                   ?? item.DocumentId.ToString("N")[..8];
        return $"{item.Operation} - {name}";
    }
}
