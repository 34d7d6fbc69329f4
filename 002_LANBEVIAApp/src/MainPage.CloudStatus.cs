/*
 * Builds the status text and colours shown on the main page for LAN peer sync, cloud sync and the
 * Google Drive and Dropbox backups, in English, German or Hungarian. The Mark* methods change the
 * shared sync state (_cloudSyncing, _syncActivity, _lastCloudSyncError, the failure counter and
 * the next automatic sync time) and then call UpdateCloudStatus. UpdateCloudStatus is the central
 * refresh: it writes the cloud and navigation labels, then updates the top bar, the right
 * inspector, the mobile status and any open SettingsPage. The text and colour helpers test that
 * state in a fixed order, so the first condition that matches decides what is shown. A successful
 * sync stores a round-trip timestamp in preferences, and the last-sync display methods parse it
 * back.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using LANBEVIA.App.Services;
using LANBEVIA.Core;
using LANBEVIA.Core.Models;
using System.Net.Http;
using System.Text.Json;

namespace LANBEVIA.App;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Chooses one of three LAN states. "Synced" needs all of these: the device is online, the peer
    /// counts as connected now, no queue item is outside Synced, and the last sync is at or after
    /// the last contact. For example, last contact 10:05 and last sync 10:00 shows only
    /// "connected".
    /// </summary>
    private void UpdateMobileLanStatus()
    {
        var colors = VisualThemePalette.Current(_appSettings.LightModeEnabled);
        // Counts every item that is not Synced, including Failed ones.
        var pending = _data.SyncQueue.Count(item => item.State != SyncState.Synced);
        MobileRefreshButton.Text = MobileRefreshActionText();
        var peer = _lanSync.PeerStatus;
        // A device that is offline never shows as connected, even if the peer was seen recently.
        var connected = _networkStatus.IsOnline && peer.IsConnected(DateTimeOffset.UtcNow);
        // The property pattern both checks LastSyncedAt for null and captures its value for the
        // comparison below.
        var synchronized = connected &&
            pending == 0 &&
            peer.LastSyncedAt is { } synchronizedAt &&
            peer.LastContactAt is not null &&
            synchronizedAt >= peer.LastContactAt.Value;
        MobileLanStatusLabel.Text = synchronized
            ? SafeText("LAN synced", "LAN synchronisiert", "LAN szinkronizálva")
            : connected
                ? SafeText("LAN connected", "LAN verbunden", "LAN csatlakoztatva")
                : SafeText("LAN not connected", "LAN nicht verbunden", "LAN nincs csatlakoztatva");
        // The colour depends only on connected, so "synced" and "connected" share a colour.
        MobileLanStatusLabel.TextColor = connected ? Color.FromArgb("#136F38") : colors.Muted;
    }

    /// <summary>
    /// UpdateCloudStatus calls this with refreshDesktopInterface false, which skips
    /// RefreshDesktopInterface at the end.
    /// </summary>
    private void UpdateTopStatusBar(bool refreshDesktopInterface = true)
    {
        // This runs before the null check, so the signed-document command is updated even when the
        // top bar labels do not exist.
        UpdateSignedDocumentCommand();
        if (TopDocumentStatusLabel is null)
        {
            return;
        }

        // The disposable pass stays open until the method returns. UpdateCloudStatus opens its own
        // pass and then calls this method, so the two passes nest.
        using var uiStatusPass = BeginCloudUiStatusPass();

        var queuedCount = _data.SyncQueue.Count(item => item.State != SyncState.Synced);
        // With a document selected, the label reads like "department | file name", using the
        // document's sector and original file name.
        TopDocumentStatusLabel.Text = _selectedDocument is null
            ? TopNoDocumentText()
            : DepartmentName(_selectedDocument.Sector) + " | " + _selectedDocument.OriginalFileName;
        TopDocumentStatusLabel.TextColor = _selectedDocument is null
            ? Color.FromArgb("#667085")
            : Color.FromArgb("#344054");
        // Copying the text into the tooltip and the semantic description keeps the full label
        // available on hover and to screen readers.
        ToolTipProperties.SetText(TopDocumentStatusLabel, TopDocumentStatusLabel.Text);
        SemanticProperties.SetDescription(TopDocumentStatusLabel, TopDocumentStatusLabel.Text);
        TopSyncStatusLabel.Text = LanStatusText();
        TopSyncStatusLabel.TextColor = LanStatusColor();
        // The spinner runs while either flag is set. MarkCloudSyncSuccess with clearActivity false
        // leaves both flags in place, so the spinner keeps running.
        TopSyncActivityIndicator.IsRunning = _cloudSyncing || _syncActivity is not null;
        RecordSpinnerStateChange();
        ToolTipProperties.SetText(TopSyncStatusLabel, TopSyncStatusLabel.Text);
        TopQueueStatusLabel.Text = TopQueueStatusText(queuedCount);
        // Any unsynced item switches the queue label to the warning colour. A count of zero uses
        // the success colour.
        TopQueueStatusLabel.TextColor = queuedCount > 0 ? Color.FromArgb("#9A3412") : Color.FromArgb("#136F38");
        if (refreshDesktopInterface)
        {
            RefreshDesktopInterface();
        }
    }

    /// <summary>
    /// Clearing the last error here removes retry and reconnect messages that depend on
    /// _lastCloudSyncError as soon as a new attempt starts.
    /// </summary>
    private void MarkCloudSyncStarted(string? activity = null)
    {
        _cloudSyncing = true;
        _syncActivity = activity;
        _lastCloudSyncError = null;
        UpdateCloudStatus();
    }

    /// <summary>
    /// Changes neither the error nor the stored timestamps, so stopping counts as neither a success
    /// nor a failure.
    /// </summary>
    private void MarkCloudSyncStopped()
    {
        _cloudSyncing = false;
        _syncActivity = null;
        UpdateCloudStatus();
    }

    /// <summary>
    /// With clearActivity false, the syncing flags stay set, so a longer run can record a success
    /// and keep showing activity.
    /// </summary>
    private void MarkCloudSyncSuccess(bool clearActivity = true)
    {
        if (clearActivity)
        {
            _cloudSyncing = false;
            _syncActivity = null;
        }

        _lastCloudSyncError = null;
        // The round-trip "O" format can be read back by DateTimeOffset.TryParse in the last-sync
        // display methods. Both the cloud key and the mobile key get the same value.
        var timestamp = DateTimeOffset.UtcNow.ToString("O");
        ApplicationPreferences.Default.Set(CloudLastSyncPreferenceKey, timestamp);
        ApplicationPreferences.Default.Set(MobileLastSyncPreferenceKey, timestamp);
        UpdateCloudStatus();
    }

    private void MarkCloudSyncFailure(Exception exception, bool clearActivity = true)
    {
        if (clearActivity)
        {
            _cloudSyncing = false;
            _syncActivity = null;
        }

        // A null exception clears the error and resets the counter, so nothing is scheduled for
        // backoff.
        _lastCloudSyncError = exception?.Message;
        if (exception is null)
        {
            _automaticSyncFailures = 0;
        }
        else
        {
            // The counter is capped at 6, so Delay never receives more than 6. A seventh failure
            // in a row still uses the delay for 6. The next automatic sync is then moved to now
            // plus that delay.
            _automaticSyncFailures = Math.Min(_automaticSyncFailures + 1, 6);
            _nextAutomaticSync = DateTimeOffset.UtcNow.Add(
                AutomaticSyncBackoff.Delay(_automaticSyncFailures));
        }

        UpdateCloudStatus();
    }

    // Drive and LAN callbacks can arrive while startup intentionally leaves the
    // workspace parked. Do not create state from a late cancellation/event.
    private bool CanRefreshCloudStatus() =>
        Volatile.Read(ref _workspaceWindowActive) &&
        Volatile.Read(ref _workspaceRecoveryCompleted) &&
        !Volatile.Read(ref _restoringBackup);

    /// <summary>
    /// The handler only requests a refresh; the actual update is left to _cloudStatusRefresh, so
    /// repeated events need not each redraw the labels.
    /// </summary>
    private void OnCloudDownloadStatusChanged(object? sender, EventArgs e)
    {
        _cloudStatusRefresh.Request();
    }

    /// <summary>
    /// Disposes the refresh helper first and then detaches the download event handler from
    /// _cloudSync.
    /// </summary>
    internal void DisposeCloudStatusUpdates()
    {
        _cloudStatusRefresh.Dispose();
        _cloudSync.DownloadStatusChanged -= OnCloudDownloadStatusChanged;
    }

    private void UpdateCloudStatus()
    {
        // A null label means the page controls are not built yet, so nothing is updated.
        if (CloudStatusLabel is null)
        {
            return;
        }

        using var uiStatusPass = BeginCloudUiStatusPass();

        CloudStatusLabel.Text = CloudStatusText();
        CloudStatusLabel.TextColor = CloudStatusColor();
        // The extra Dropbox label appears only when working cloud sync is on and the provider is
        // Dropbox.
        OptionalDropboxStatusLabel.IsVisible = WorkingCloudSyncEnabled && _cloudSync.IsDropbox;
        OptionalDropboxStatusLabel.Text = IsDropboxConnectedForUi()
            ? SafeText("Dropbox connected", "Dropbox verbunden", "Dropbox csatlakoztatva")
            : SafeText("Dropbox not connected", "Dropbox nicht verbunden", "Dropbox nincs csatlakoztatva");
        OptionalDropboxStatusLabel.TextColor = IsDropboxConnectedForUi()
            ? Color.FromArgb(_appSettings.LightModeEnabled ? "#136F38" : "#7CE0A6")
            : Color.FromArgb(_appSettings.LightModeEnabled ? "#B42318" : "#F8B4A7");
        // The cloud label is hidden on Windows. The navigation label below gets the same text on
        // every platform.
        CloudStatusLabel.IsVisible = DeviceInfo.Platform != DevicePlatform.WinUI;
        NavCloudStatusLabel.Text = CloudStatusText();
        // In light mode the navigation colour matches CloudStatusColor. In dark mode it depends
        // only on the Google archive, checked in this order: busy, last error, connected,
        // otherwise the error colour.
        NavCloudStatusLabel.TextColor = _appSettings.LightModeEnabled
            ? CloudStatusColor()
            : GoogleArchiveBusyForUi
                ? Color.FromArgb("#93C5FD")
                : !string.IsNullOrEmpty(_googleArchive.LastError)
                    ? Color.FromArgb("#F8B4A7")
                    : IsGoogleDriveConnectedForUi()
                        ? Color.FromArgb("#7CE0A6")
                        : Color.FromArgb("#F8B4A7");
        NavLastSyncLabel.Text = LastMobileSyncDisplayText(_language.ToString());
        NavVersionLabel.Text = AppVersionDisplay.ShortLabel;
        QuickOutputPreviewButton.Text = "\ue7B3";
        ToolTipProperties.SetText(
            QuickOutputPreviewButton,
            SafeText("Open signed PDF", "Signiertes PDF öffnen", "Aláírt PDF megnyitása"));
        ApplyDocumentListFocus();
        UpdateTopStatusBar(refreshDesktopInterface: false);
        RefreshRightInspector();
        UpdateMobileSyncStatus();
        // Only the topmost SettingsPage in the modal stack is updated. With none open, the ?.
        // calls below do nothing.
        var settingsPage = Navigation.ModalStack.OfType<SettingsPage>().LastOrDefault();
        settingsPage?.UpdateDropboxStatus(
            DropboxStatusText(),
            IsDropboxConnectedForUi(),
            _dropboxArchiveRunning,
            DropboxArchiveNeedsRetryForUi,
            DropboxArchiveStatus.Configured);
        settingsPage?.UpdateGoogleDriveStatus(
            GoogleDriveStatusText(),
            IsGoogleDriveConnectedForUi(),
            GoogleArchiveBusyForUi,
            GoogleArchiveNeedsRetryForUi,
            IsArchiveConfiguredForUi);
        settingsPage?.UpdateLanStatus(LanStatusText(), LanConnectedForUi, _cloudSyncing);
    }

    /// <summary>
    /// A non-blank detailOverride is placed before the normal text, separated by " | ".
    /// </summary>
    private void UpdateMobileSyncStatus(string? detailOverride = null)
    {
        if (MobileSyncStatusLabel is null)
        {
            return;
        }

        UpdateMobileLanStatus();
        var pending = _data.SyncQueue.Count(item => item.State != SyncState.Synced);
        var lastSync = LastMobileSyncDisplayText(_language.ToString());
        var colors = VisualThemePalette.Current(_appSettings.LightModeEnabled);
        MobileSyncStatusLabel.Text = string.IsNullOrWhiteSpace(detailOverride)
            ? TabletSyncStatusText(pending, lastSync)
            : detailOverride + " | " + TabletSyncStatusText(pending, lastSync);

        // When a separate Google archive is in use, its status is added to the end of the label.
        if (UseSeparateGoogleArchiveForUi)
        {
            MobileSyncStatusLabel.Text += " | " + GoogleDriveStatusText();
        }
        // Text colour priority: offline, then no LAN connection, then syncing, then pending
        // uploads, then the success colour.
        MobileSyncStatusLabel.TextColor = !_networkStatus.IsOnline
            ? Color.FromArgb("#9A3412")
            : !LanConnectedForUi
                ? Color.FromArgb("#B42318")
                : _cloudSyncing
                    ? Color.FromArgb("#0F5E8C")
                    : pending > 0
                        ? Color.FromArgb("#9A3412")
                        : Color.FromArgb("#136F38");
        // The light-mode background only separates offline, pending or LAN-missing, and all-clear.
        // Dark mode always uses the palette panel colour.
        MobileSyncStatusLabel.BackgroundColor = _appSettings.LightModeEnabled
            ? !_networkStatus.IsOnline
                ? Color.FromArgb("#FFF4ED")
                : pending > 0 || !LanConnectedForUi
                    ? Color.FromArgb("#FFF7ED")
                    : Color.FromArgb("#ECFDF3")
            : colors.Panel;
        RefreshTabletInterface();
    }

    /// <summary>
    /// Chooses the message in this order: offline, waiting for the PC, syncing, normal. Only the
    /// German offline text changes between singular and plural when pending is 1.
    /// </summary>
    private string TabletSyncStatusText(int pending, string lastSync)
    {
        if (!_networkStatus.IsOnline)
        {
            return _language switch
            {
                AppLanguage.German => $"Offline - {pending} {(pending == 1 ? "Übertragung wartet" : "Übertragungen warten")}. Zuletzt synchronisiert: {lastSync}",
                AppLanguage.Hungarian => $"Offline - {pending} feltöltés vár. Utolsó szinkron: {lastSync}",
                _ => $"Offline - {pending} uploads waiting. Last sync: {lastSync}"
            };
        }

        // Hub devices skip this branch. Only a non-hub device that has no LAN connection shows
        // "waiting for PC".
        if (!_lanSync.IsHub && !LanConnectedForUi)
        {
            return SafeText(
                $"LAN: waiting for PC | Pending: {pending}",
                $"LAN: wartet auf PC | Ausstehend: {pending}",
                $"LAN: várakozás a PC-re | Függőben: {pending}");
        }

        if (_cloudSyncing)
        {
            return _language switch
            {
                AppLanguage.German => $"Synchronisierung läuft... Ausstehend: {pending}",
                AppLanguage.Hungarian => $"Szinkron folyamatban... Függőben: {pending}",
                _ => $"Syncing... Pending uploads: {pending}"
            };
        }

        return _language switch
        {
            AppLanguage.German => $"Letzte Synchronisierung: {lastSync} | Ausstehend: {pending}",
            AppLanguage.Hungarian => $"Utolsó szinkron: {lastSync} | Függőben: {pending}",
            _ => $"Last synced: {lastSync} | Pending uploads: {pending}"
        };
    }

    /// <summary>
    /// German uses its own singular wording when count is 1. Every other case uses
    /// Texts.SyncedMessage with the count.
    /// </summary>
    private string SyncedMessageText(int count)
    {
        if (_language == AppLanguage.German)
        {
            return CustomerUiText.Format(
                count == 1 ? "{0} Eintrag synchronisiert." : Texts.SyncedMessage,
                _language.ToString(), count);
        }

        return CustomerUiText.Format(Texts.SyncedMessage, _language.ToString(), count);
    }

    /// <summary>
    /// Reads the cloud key written by MarkCloudSyncSuccess. A missing key, or any value that does
    /// not parse as a date, gives the localized "Never".
    /// </summary>
    private static string LastCloudSyncDisplayText(string language = "English")
    {
        if (DateTimeOffset.TryParse(
            ApplicationPreferences.Default.Get(CloudLastSyncPreferenceKey, ""), out var timestamp))
        {
            return CustomerUiText.FormatLocalDateTime(timestamp, language);
        }
        return CustomerUiText.Get("Never", language);
    }

    /// <summary>
    /// Writes only the mobile key and leaves the cloud last-sync time unchanged.
    /// </summary>
    private static void RecordMobileSyncTimestamp()
    {
        ApplicationPreferences.Default.Set(
            MobileLastSyncPreferenceKey,
            DateTimeOffset.UtcNow.ToString("O"));
    }

    /// <summary>
    /// Reads the mobile key, which both MarkCloudSyncSuccess and RecordMobileSyncTimestamp write.
    /// </summary>
    private static string LastMobileSyncDisplayText(string language = "English")
    {
        if (DateTimeOffset.TryParse(
            ApplicationPreferences.Default.Get(MobileLastSyncPreferenceKey, ""), out var timestamp))
        {
            return CustomerUiText.FormatLocalDateTime(timestamp, language);
        }
        return CustomerUiText.Get("Never", language);
    }

    /// <summary>
    /// With working cloud sync off, only the archive states are shown: Dropbox and Google Drive
    /// joined by " | " when Dropbox archiving is configured, otherwise Google Drive alone.
    /// </summary>
    private string CloudStatusText()
    {
        if (!WorkingCloudSyncEnabled)
        {
            return DropboxArchiveStatus.Configured
                ? DropboxStatusText() + " | " + GoogleDriveStatusText()
                : GoogleDriveStatusText();
        }

        // Active downloads outrank everything else, for example "Downloading (3)".
        if (_cloudSync.ActiveDownloads > 0)
        {
            return $"{SafeText("Downloading", "Wird heruntergeladen", "Letöltés")} ({_cloudSync.ActiveDownloads})";
        }

        // Any activity text is shown as it stands. When syncing without activity text, the next
        // branch shows "Checking changes".
        if (_syncActivity is not null)
        {
            return _syncActivity;
        }

        if (_cloudSyncing)
        {
            return _syncActivity ?? SafeText("Checking changes", "Änderungen werden geprüft", "Változások ellenőrzése");
        }

        // After the activity checks, the first match wins: failed downloads, then reconnect
        // prompts, then retry, offline and pending uploads. The last three apply only when cloud
        // is configured for the UI.
        if (_cloudSync.FailedDownloads > 0)
        {
            return SafeText("Download failed: retry Sync", "Download fehlgeschlagen: Sync wiederholen", "Sikertelen letöltés: szinkronizáljon újra");
        }
        if (DropboxNeedsReconnectForUi())
        {
            return DropboxReconnectRequiredStatusText();
        }
        if (GoogleDriveNeedsReconnectForUi())
        {
            return GoogleDriveReconnectRequiredStatusText();
        }
        if (IsCloudConfiguredForUi && CloudTransfersNeedRetry())
        {
            return SafeText("Sync needs retry", "Sync erneut versuchen", "Szinkronizálás újrapróbálása szükséges");
        }
        if (IsCloudConfiguredForUi && !_networkStatus.IsOnline)
        {
            return SafeText("Offline", "Offline", "Offline");
        }
        if (IsCloudConfiguredForUi && HasPendingLocalSync(_data))
        {
            return SafeText("Uploads pending", "Uploads ausstehend", "Feltöltések függőben");
        }

        if (IsDropboxConnectedForUi())
        {
            return DropboxSyncedStatusText();
        }

        if (IsGoogleDriveConnectedForUi())
        {
            return GoogleDriveSyncedStatusText();
        }
        if (_cloudSync.IsDropbox)
        {
            return DropboxNotSyncedStatusText();
        }
        // A blank endpoint also falls into the Google Drive "not synced" text.
        if (_cloudSync.IsGoogleDrive || string.IsNullOrWhiteSpace(_cloudSync.Endpoint))
        {
            return GoogleDriveNotSyncedStatusText();
        }

        return SafeText("Cloud not connected", "Cloud nicht verbunden", "Felhő nincs csatlakoztatva");
    }

    /// <summary>
    /// Same priority idea as CloudStatusText, limited to Dropbox: syncing, then reconnect, then
    /// retry when connected, then connected or not.
    /// </summary>
    private string LegacyDropboxStatusText()
    {
        if (_cloudSyncing && _cloudSync.IsDropbox)
        {
            return DropboxSyncingStatusText();
        }
        if (DropboxNeedsReconnectForUi())
        {
            return DropboxReconnectRequiredStatusText();
        }
        if (IsDropboxConnectedForUi() && CloudTransfersNeedRetry())
        {
            return SafeText("Dropbox: retry needed", "Dropbox: erneut versuchen", "Dropbox: újrapróbálás szükséges");
        }

        return !IsDropboxConnectedForUi()
            ? DropboxNotSyncedStatusText()
            : DropboxSyncedStatusText();
    }

    /// <summary>
    /// Non-hub devices always report "PC only". On the hub the order is: busy, reconnect, last
    /// error, not connected, pending, connected.
    /// </summary>
    private string GoogleDriveStatusText()
    {
        if (!_lanSync.IsHub)
        {
            return SafeText(
                "Google Drive backup: PC only",
                "Google-Drive-Sicherung: nur PC",
                "Google Drive biztonsági mentés: csak PC");
        }

        if (GoogleArchiveBusyForUi)
        {
            return SafeText(
                "Google Drive backup: uploading",
                "Google-Drive-Sicherung: Upload läuft",
                "Google Drive biztonsági mentés: feltöltés");
        }
        if (GoogleDriveNeedsReconnectForUi())
        {
            return SafeText(
                "Google Drive backup: reconnect required",
                "Google-Drive-Sicherung: erneut verbinden",
                "Google Drive biztonsági mentés: újracsatlakoztatás szükséges");
        }
        if (!string.IsNullOrEmpty(_googleArchive.LastError))
        {
            return SafeText(
                "Google Drive backup: retry needed",
                "Google-Drive-Sicherung: erneut versuchen",
                "Google Drive biztonsági mentés: újrapróbálás szükséges");
        }
        if (!IsGoogleDriveConnectedForUi())
        {
            return SafeText(
                "Google Drive backup not connected",
                "Google-Drive-Sicherung nicht verbunden",
                "Google Drive biztonsági mentés nincs csatlakoztatva");
        }
        // The pending count appears only after a scan has run. Before the first scan, a connected
        // archive reports as connected.
        if (_googleArchive.HasScanned && _googleArchive.PendingCount > 0)
        {
            return SafeText(
                $"Google Drive backup: pending ({_googleArchive.PendingCount})",
                $"Google-Drive-Sicherung: ausstehend ({_googleArchive.PendingCount})",
                $"Google Drive biztonsági mentés: függőben ({_googleArchive.PendingCount})");
        }

        return SafeText(
            "Google Drive backup connected",
            "Google-Drive-Sicherung verbunden",
            "Google Drive biztonsági mentés csatlakoztatva");
    }

    /// <summary>
    /// Any one of these is enough: failed downloads, a failed queue item, or a stored error
    /// message.
    /// </summary>
    private bool CloudTransfersNeedRetry() =>
        _cloudSync.FailedDownloads > 0 ||
        _data.SyncQueue.Any(item => item.State == SyncState.Failed) ||
        !string.IsNullOrWhiteSpace(_lastCloudSyncError);

    private Color CloudStatusColor()
    {
        // In archive mode the colour shows activity first. "Connected" needs no Dropbox retry, no
        // Google error, and at least one of the two services connected.
        if (!WorkingCloudSyncEnabled)
        {
            var activeArchive = GoogleArchiveBusyForUi || _dropboxArchiveRunning;
            var archiveConnected = !DropboxArchiveNeedsRetryForUi &&
                                   string.IsNullOrEmpty(_googleArchive.LastError) &&
                                   (IsGoogleDriveConnectedForUi() || IsDropboxConnectedForUi());

            return activeArchive
                ? Color.FromArgb("#0F5E8C")
                : archiveConnected
                    ? Color.FromArgb(_appSettings.LightModeEnabled ? "#136F38" : "#7CE0A6")
                    : Color.FromArgb("#B42318");
        }

        // The error colour is held back while a sync runs, so a retry in progress shows the
        // syncing colour.
        if (CloudTransfersNeedRetry() && !_cloudSyncing)
        {
            return Color.FromArgb("#B42318");
        }

        if (_cloudSyncing)
        {
            return Color.FromArgb("#0F5E8C");
        }

        // Either connected service is enough for the success colour.
        return !IsDropboxConnectedForUi() && !IsGoogleDriveConnectedForUi()
            ? Color.FromArgb("#B42318")
            : Color.FromArgb("#136F38");
    }

    /// <summary>
    /// Unlike CloudStatusColor, this button looks only at syncing, failed downloads and the Dropbox
    /// connection. Failed queue items and stored errors do not change it.
    /// </summary>
    private void ApplyDropboxButtonState(Button button)
    {
        var color = _cloudSyncing
            ? Color.FromArgb("#0F5E8C")
            : _cloudSync.FailedDownloads > 0
                ? Color.FromArgb("#B42318")
                : IsDropboxConnectedForUi()
                    ? Color.FromArgb("#136F38")
                    : Color.FromArgb("#B42318");

        button.BackgroundColor = color;
        button.BorderColor = color;
        button.TextColor = Colors.White;
    }

    /// <summary>
    /// The Google Drive button always takes the same colour as the cloud status label.
    /// </summary>
    private void ApplyGoogleDriveButtonState(Button button)
    {
        var color = CloudStatusColor();
        button.BackgroundColor = color;
        button.BorderColor = color;
        button.TextColor = Colors.White;
    }

    /// <summary>
    /// Requires working cloud sync, Dropbox as the provider, cloud configured for the UI, and no
    /// pending reconnect.
    /// </summary>
    private bool IsLegacyDropboxConnectedForUi() =>
        WorkingCloudSyncEnabled &&
        _cloudSync.IsDropbox &&
        IsCloudConfiguredForUi &&
        !DropboxNeedsReconnectForUi();

    /// <summary>
    /// Only the hub can show Google Drive as connected. The decision itself comes from
    /// DriveConnectionPresentationPolicy, using configuration, validation, internet access and the
    /// reconnect state.
    /// </summary>
    private bool IsGoogleDriveConnectedForUi() =>
        _lanSync.IsHub &&
        DriveConnectionPresentationPolicy.Connected(
            IsArchiveConfiguredForUi,
            _googleArchive.IsConnectionValidated,
            _networkStatus.HasInternetAccess,
            GoogleDriveNeedsReconnectForUi());

    /// <summary>
    /// Same reason test as the UI variant, but it checks the service's own IsConfigured instead of
    /// the UI flag.
    /// </summary>
    private bool DropboxNeedsReconnect() =>
        DropboxHasReconnectReason() && _cloudSync.IsConfigured;

    private bool LegacyDropboxNeedsReconnectForUi() =>
        DropboxHasReconnectReason() && IsCloudConfiguredForUi;

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the blank check guards only the message tests. A
    /// provider flag alone is also enough. Matching ignores case, so a message such as "HTTP 401"
    /// counts.
    /// </summary>
    private bool DropboxHasReconnectReason() =>
        _cloudSync.IsDropbox &&
        (_cloudSync.RequiresReconnect ||
         !string.IsNullOrWhiteSpace(_lastCloudSyncError) &&
         (_lastCloudSyncError.Contains("expired_access_token", StringComparison.OrdinalIgnoreCase) ||
          _lastCloudSyncError.Contains("401", StringComparison.OrdinalIgnoreCase) ||
          _lastCloudSyncError.Contains("invalid_access_token", StringComparison.OrdinalIgnoreCase)));

    private bool GoogleDriveNeedsReconnect() =>
        GoogleDriveHasReconnectReason() && _googleArchive.IsConfigured;

    private bool GoogleDriveNeedsReconnectForUi() =>
        GoogleDriveHasReconnectReason() && IsArchiveConfiguredForUi;

    /// <summary>
    /// The archive flag, or a last error containing either phrase in any case, counts as a reason
    /// to reconnect.
    /// </summary>
    private bool GoogleDriveHasReconnectReason() =>
        _googleArchive.RequiresReconnect ||
        _googleArchive.LastError.Contains("invalid_grant", StringComparison.OrdinalIgnoreCase) ||
        _googleArchive.LastError.Contains("not authorized", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// When working sync is off, or the provider or network conditions fail, the method only
    /// redraws the status.
    /// </summary>
    private async Task RefreshLegacyDropboxConnectionIndicatorAsync()
    {
        if (!WorkingCloudSyncEnabled)
        {
            UpdateCloudStatus();
            return;
        }

        if ((!_cloudSync.IsDropbox && !_cloudSync.IsGoogleDrive) || !_cloudSync.IsConfigured || !_networkStatus.IsOnline)
        {
            UpdateCloudStatus();
            return;
        }

        try
        {
            MarkCloudSyncStarted(null);
            // The connection check is cancelled after 8 seconds. That cancellation reaches the
            // catch below and counts as a failure, which increases the backoff.
            using var timeoutCancellation = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(8));
            await _cloudSync.CheckConnectionAsync(timeoutCancellation.Token);
            // On success the flags are cleared directly rather than through MarkCloudSyncSuccess,
            // so no last-sync timestamp is written.
            _cloudSyncing = false;
            _syncActivity = null;
            UpdateCloudStatus();
        }
        catch (Exception exception)
        {
            MarkCloudSyncFailure(exception);
        }
    }

    /// <summary>
    /// Index 1 gives German and 2 gives Hungarian. Any other index, including -1, falls back to
    /// English.
    /// </summary>
    private static AppLanguage LanguageFromIndex(int index) => index switch
    {
        1 => AppLanguage.German,
        2 => AppLanguage.Hungarian,
        _ => AppLanguage.English
    };

    private bool EnsureDocumentSelected()
    {
        if (_selectedDocument is not null)
        {
            return true;
        }

        // Shows the "select a document" message and returns false so the caller can stop.
        MessageLabel.Text = Texts.SelectDocumentMessage;
        return false;
    }

    /// <summary>
    /// Index 0, an unselected picker (-1) or any unknown index all map to Signature.
    /// </summary>
    private SignatureAreaKind SelectedAreaKind() => AreaKindPicker.SelectedIndex switch
    {
        1 => SignatureAreaKind.Name,
        2 => SignatureAreaKind.Text,
        3 => SignatureAreaKind.Date,
        4 => SignatureAreaKind.Done,
        _ => SignatureAreaKind.Signature
    };

    private string AreaKindLabel(SignatureAreaKind kind) => kind switch
    {
        SignatureAreaKind.Name => Texts.AreaName,
        SignatureAreaKind.Text => Texts.AreaText,
        SignatureAreaKind.Date => Texts.AreaDate,
        SignatureAreaKind.Done => Texts.AreaDone,
        _ => Texts.AreaSignature
    };

    /// <summary>
    /// Puts the localized colour name from SignatureInkColorName into the saved-colour message.
    /// </summary>
    private string SignatureInkColorSavedText(string color) => _language switch
    {
        AppLanguage.German => "Signaturfarbe gespeichert: " + SignatureInkColorName(color) + ".",
        AppLanguage.Hungarian => "Alairas szine mentve: " + SignatureInkColorName(color) + ".",
        _ => "Signature colour saved: " + SignatureInkColorName(color) + "."
    };

    /// <summary>
    /// The colour is normalized first. The three listed values get their own names, and any other
    /// value is named Black.
    /// </summary>
    private string SignatureInkColorName(string color) => NormalizeSignatureInkColorForUi(color) switch
    {
        "#145C9E" => _language switch
        {
            AppLanguage.German => "Blau",
            AppLanguage.Hungarian => "Kek",
            _ => "Blue"
        },
        "#136F38" => _language switch
        {
            AppLanguage.German => "Grun",
            AppLanguage.Hungarian => "Zold",
            _ => "Green"
        },
        "#B42318" => _language switch
        {
            AppLanguage.German => "Rot",
            AppLanguage.Hungarian => "Piros",
            _ => "Red"
        },
        _ => _language switch
        {
            AppLanguage.German => "Schwarz",
            AppLanguage.Hungarian => "Fekete",
            _ => "Black"
        }
    };
}
