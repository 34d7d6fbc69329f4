using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Networking;

namespace LANBEVIA.App;

// Localisation, refresh, editor sync and the transfer passes.
public partial class MainPage
{
    /// <summary>
    /// Picks the text for the current language. A missing Hungarian text falls back to English.
    /// </summary>
    private string SafeText(string english, string german, string? hungarian = null) => _language switch
    {
        AppLanguage.German => german,
        AppLanguage.Hungarian => hungarian ?? english,
        _ => english
    };

    private string UpdateText(string english) => CustomerUiText.Get(english, _language.ToString());

    private string UpdateFormat(string format, object value) =>
        CustomerUiText.Format(format, _language.ToString(), value);

    private static string FormatByteSize(long bytes) => bytes switch
    {
        >= 1024L * 1024 * 1024 => $"{bytes / (1024d * 1024 * 1024):0.#} GB",
        >= 1024L * 1024 => $"{bytes / (1024d * 1024):0.#} MB",
        >= 1024 => $"{bytes / 1024d:0.#} KB",
        _ => $"{bytes} B"
    };

    private static string QueueAgeText(DateTimeOffset createdAt)
    {
        var age = DateTimeOffset.UtcNow - createdAt;
        return age.TotalMinutes < 1 ? "<1 min"
            : age.TotalHours < 1 ? $"{(int)age.TotalMinutes} min"
            : age.TotalDays < 1 ? $"{(int)age.TotalHours} h"
            : $"{(int)age.TotalDays} d";
    }

    private static string QueueItemDetail(SyncQueueItem item) =>
        $"{item.State} | {QueueAgeText(item.CreatedAt)} | {FormatByteSize(item.PayloadSizeBytes)} | Attempts: {item.Attempts}"
        + (string.IsNullOrWhiteSpace(item.LastError) ? "" : " | " + item.LastError);

    /// <summary>
    /// Reads the saved language and fills the footer picker; the picker then switches the language.
    /// </summary>
    private void ConfigureLanguagePicker()
    {
        _language = LanguageFromIndex(InfoListPage.DesktopLanguageIndex(
            ApplicationPreferences.Default.Get("lanbevia.language", "en")));
        LanguagePicker.SelectedIndexChanged -= OnLanguagePickerChanged;
        LanguagePicker.ItemsSource = new[] { "English", "Deutsch", "Magyar" };
        LanguagePicker.SelectedIndex = (int)_language;
        LanguagePicker.SelectedIndexChanged += OnLanguagePickerChanged;
    }

    private async void OnLanguagePickerChanged(object? sender, EventArgs e)
    {
        if (LanguagePicker.SelectedIndex < 0 || LanguageFromIndex(LanguagePicker.SelectedIndex) == _language) return;
        try
        {
            ApplyLanguage(LanguageFromIndex(LanguagePicker.SelectedIndex));
            await RefreshAsync(_selectedDocument?.Id, false);
        }
        catch (Exception ex) { await ShowErrorAsync(ex); }
    }

    /// <summary>
    /// Switches the interface language and pushes the texts into the named controls. Icon-only
    /// desktop buttons keep their icon and get the text as tooltip.
    /// </summary>
    private void ApplyLanguage(AppLanguage language, bool save = true)
    {
        _language = language;
        if (save) ApplicationPreferences.Default.Set("lanbevia.language", LanguageCode(language));
        if (LanguagePicker.SelectedIndex != (int)language) LanguagePicker.SelectedIndex = (int)language;

        void Caption(Button button, string text)
        {
            if (!_interfaceIconOnly.Contains(button)) { button.Text = text; return; }
            ToolTipProperties.SetText(button, text);
            SemanticProperties.SetDescription(button, text);
        }

        DocumentsTitleLabel.Text = Texts.DocumentsTitle;
        EmptyTitleLabel.Text = Texts.EmptyTitle;
        EmptySubtitleLabel.Text = Texts.EmptySubtitle;
        QueueLabel.Text = Texts.QueueLabel;
        DocumentSearchEntry.Placeholder = DocumentSearchPlaceholderText();
        AreaKindPicker.Title = Texts.AreaTypeTitle;
        var kind = AreaKindPicker.SelectedIndex;
        AreaKindPicker.ItemsSource = new[] { Texts.AreaSignature, Texts.AreaName, Texts.AreaText, Texts.AreaDate, Texts.AreaDone };
        AreaKindPicker.SelectedIndex = Math.Max(0, kind);
        Caption(TopImportButton, Texts.ImportButton);
        Caption(TopSyncButton, Texts.SyncButton);
        Caption(SignButton, Texts.SignButton);
        Caption(CommandSignNowButton, Texts.SignButton);
        Caption(FitHeightButton, FitHeightText());
        Caption(FitWidthButton, FitWidthText());
        Caption(NavDashboardButton, NavDashboardText());
        Caption(NavDocumentsButton, NavDocumentsText());
        Caption(NavDepartmentsButton, NavDepartmentsText());
        Caption(NavRecurringButton, NavRecurringText());
        Caption(NavCloudButton, NavCloudText());
        Caption(NavDiagnosticsButton, NavDiagnosticsText());
        Caption(NavSettingsButton, NavSettingsText());
        Caption(NavUpdateButton, NavUpdateText());
        Caption(RightDepartmentsTabButton, NavDepartmentsText());
        Caption(RightDocumentTabButton, InspectorDocumentTabText());
        Caption(RightSyncTabButton, InspectorSyncTabText());
        Caption(PackEditorButton, MultiDocumentEditorShortText());
        foreach (var (button, text) in new (Button, string)[]
        {
            (EditorUndoButton, EditorUndoText()), (EditorRedoButton, EditorRedoText()),
            (EditorDeleteSelectedButton, EditorDeleteSelectedText()),
            (EditorNudgeUpButton, EditorNudgeUpText()), (EditorNudgeDownButton, EditorNudgeDownText()),
            (EditorNudgeLeftButton, EditorNudgeLeftText()), (EditorNudgeRightButton, EditorNudgeRightText()),
            (EditorAlignLeftButton, EditorAlignLeftText()), (EditorAlignRightButton, EditorAlignRightText()),
            (EditorAlignTopButton, EditorAlignTopText()), (EditorAlignBottomButton, EditorAlignBottomText()),
            (EditorSizeSmallerButton, EditorSizeSmallerText()), (EditorSizeBiggerButton, EditorSizeBiggerText()),
            (EditorCopyButton, EditorCopyText()), (EditorPasteButton, EditorPasteText()),
            (EditorMultiSelectButton, EditorMultiSelectText()), (EditorGuidesButton, EditorGuidesText())
        })
            Caption(button, text);
        UpdateSectorPanelLanguage();
    }

    /// <summary>
    /// Reloads the workspace and re-renders the list, departments, preview and status. Pending
    /// field saves finish first unless saveFirst is false, so the reload reads the saved fields.
    /// </summary>
    private async Task RefreshAsync(Guid? preferredSelectionId = null, bool saveFirst = true)
    {
        if (saveFirst) await WaitForFieldSavesAsync();
        await _workspaceRefresh.RunAsync(async () =>
        {
            _data = await _workflow.LoadAsync();
            await CheckOutputFolderReadinessAsync();
            _ = ObserveSettingsHistoryAsync();
            ApplySectorNamesFromData();
            ConfigureSectorPanel();
            RefreshDocuments(preferredSelectionId);
            ApplyCompanyName();
            ApplyLogo();
            UpdateCloudStatus();
            RefreshTabletInterface();
            RefreshRecurringWorkbench();
        });
    }

    /// <summary>
    /// Rebuilds the document rows for the given selection and draws the selected document. The
    /// rebuild's own selection changes are ignored by the list handler.
    /// </summary>
    private void RefreshDocuments(Guid? selectedDocumentId)
    {
        _refreshingDocuments = true;
        try { RefreshDocumentRows(selectedDocumentId); }
        finally { _refreshingDocuments = false; }
        UpdateSignatureInkColorControls();
        DrawSelectedDocument();
        UpdateAreaPageSummary();
    }

    /// <summary>
    /// Edits may be sent only after the editor has been quiet for the quiet period, with no
    /// gesture running and no field save pending.
    /// </summary>
    private bool EditorCanSync() =>
        _editorQuietPeriod.CanSync(DateTimeOffset.UtcNow, _fieldGestureActive,
            _fieldSaveTask is { IsCompleted: false } || _pendingFieldEdits.Values.Any(changes => changes.Count > 0));

    /// <summary>
    /// Debounced send after an edit: each call restarts the wait, and the send runs once the editor
    /// can sync and no signing or restore owns the workspace.
    /// </summary>
    private void ScheduleEditorSync()
    {
        _editorSyncDelay?.Cancel();
        var delay = _editorSyncDelay = new CancellationTokenSource();
        _ = SendWhenQuietAsync();

        async Task SendWhenQuietAsync()
        {
            try
            {
                do await Task.Delay(TimeSpan.FromMilliseconds(1500), delay.Token);
                while (!EditorCanSync() || _signingInProgress || _restoringBackup);
                await FlushWhenOnlineAsync(keepStatusMessage: true, showSendErrors: false);
            }
            catch (OperationCanceledException) { }
        }
    }

    private Task<LANBEVIADocument> SaveFieldAsync(Guid documentId, SignatureArea area) =>
        SaveFieldsAsync(documentId, [area]);

    /// <summary>
    /// Stages the fields and chains one save after the previous one, so saves reach the store in
    /// the order they were made. A failed save is rethrown to the awaiting caller.
    /// </summary>
    private Task<LANBEVIADocument> SaveFieldsAsync(Guid documentId, IReadOnlyList<SignatureArea> areas)
    {
        if (!_pendingFieldEdits.TryGetValue(documentId, out var pending))
            _pendingFieldEdits[documentId] = pending = new PendingFieldChanges();
        pending.Stage(areas);
        _editorQuietPeriod.Touch(DateTimeOffset.UtcNow);
        return _fieldSaveTask = SaveFieldEditsAsync(documentId, _fieldSaveTask);
    }

    /// <summary>
    /// Waits until the last chained field save has finished, including saves chained meanwhile.
    /// </summary>
    private async Task WaitForFieldSavesAsync()
    {
        // A save chained meanwhile retries the pending edits, so only the last save's failure is
        // reported, and only while edits are still unsaved.
        while (_fieldSaveTask is { } save)
        {
            try { await save; }
            catch when (!ReferenceEquals(save, _fieldSaveTask) || _pendingFieldEdits.Values.All(changes => changes.Count == 0)) { }
            if (ReferenceEquals(save, _fieldSaveTask)) return;
        }
    }

    private async Task PrepareFieldDeletionAsync()
    {
        CancelFieldPointer();
        CancelLayoutPreview();
        await WaitForFieldSavesAsync();
    }

    private static bool HasPendingLocalSync(LANBEVIADataSet data) =>
        data.SyncQueue.Any(item => item.State is SyncState.Pending or SyncState.InProgress);

    private async Task<bool> HasPendingLocalSyncAsync(CancellationToken token) =>
        HasPendingLocalSync(await _workflow.LoadAsync(token));

    /// <summary>
    /// Sends waiting work when a network is available: the offline queue to the paired PC, the
    /// cloud manifest, and on a forced or manual pass the signed archives and output delivery.
    /// </summary>
    private async Task FlushWhenOnlineAsync(bool showNoNetworkWarning = false, bool keepStatusMessage = false,
        CancellationToken token = default, bool includeLan = true, bool forceSync = false,
        bool processRemovableTransfer = false, bool announceSuccess = true, bool showSendErrors = true)
    {
        if (!_networkStatus.IsOnline)
        {
            if (showNoNetworkWarning) await DisplayAlert(Texts.SyncButton, Texts.OfflineSyncMessage, "OK");
            else if (!keepStatusMessage) MessageLabel.Text = Texts.OfflineSyncMessage;
            UpdateCloudStatus();
            return;
        }

        try
        {
            var sent = 0;
            if (includeLan && (_lanSync.IsHub || _lanSync.HasPeerAddress))
                sent = await _sync.FlushPendingAsync(token);
            if (WorkingCloudSyncEnabled && _cloudSync.IsConfigured)
                await _cloudSync.UploadManifestAsync();
            if (processRemovableTransfer && _lanSync.IsHub)
                await _workflow.EnsureSignedDocumentsInOutputFolderAsync(token);
            if (forceSync || processRemovableTransfer)
            {
                await _googleArchive.FlushAsync(token);
                await _dropboxArchive.FlushAsync(token);
            }
            _data = await _workflow.LoadAsync(token);
            if (sent > 0) RecordMobileSyncTimestamp();
            UpdateCloudStatus();
            if (announceSuccess && !keepStatusMessage) MessageLabel.Text = SyncedMessageText(sent);
        }
        catch (Exception error) when (!showSendErrors && error is not OperationCanceledException)
        {
            MarkCloudSyncFailure(error);
        }
    }

    private async Task PullLanDocumentsIfAvailableAsync(bool quiet = false, CancellationToken cancellationToken = default)
    {
        if (_lanSync.IsHub || !_lanSync.HasPeerAddress || !_networkStatus.IsOnline) return;
        var pulled = await _lanSync.PullFromPeerAsync(cancellationToken);
        RecordMobileSyncTimestamp();
        if (!quiet && pulled > 0) MessageLabel.Text = LanSyncPulledMessageText(pulled);
    }

    /// <summary>
    /// Pulls cloud documents when working cloud sync is set up. alreadyRunning leaves the status
    /// marks to the enclosing pass; forceImport first retries failed downloads.
    /// </summary>
    private async Task PullCloudDocumentsIfAvailableAsync(bool quiet = false, CancellationToken cancellationToken = default,
        bool alreadyRunning = false, bool forceImport = false)
    {
        if (!WorkingCloudSyncEnabled || !_cloudSync.IsConfigured || !_networkStatus.IsOnline) return;
        cancellationToken.ThrowIfCancellationRequested();
        if (forceImport) _cloudSync.RetryFailedDownloads();
        if (!alreadyRunning) MarkCloudSyncStarted();
        try
        {
            var pulled = await _cloudSync.PullFromCloudThenUploadManifestAsync();
            if (!alreadyRunning) MarkCloudSyncSuccess();
            if (!quiet && pulled > 0) MessageLabel.Text = CloudSyncPulledMessageText(pulled);
        }
        catch (Exception error)
        {
            MarkCloudSyncFailure(error);
            throw;
        }
    }

    private async Task UploadCloudManifestIfAvailableAsync(bool showErrors = false, bool announceSuccess = true)
    {
        if (!WorkingCloudSyncEnabled || !_cloudSync.IsConfigured || !_networkStatus.IsOnline) return;
        try
        {
            await _cloudSync.UploadManifestAsync();
            MarkCloudSyncSuccess();
            if (announceSuccess) MessageLabel.Text = SyncedMessageText(1);
        }
        catch (Exception error)
        {
            MarkCloudSyncFailure(error);
            if (showErrors) await ShowErrorAsync(error);
        }
    }

    /// <summary>
    /// Startup transfers run with a time limit; a failure is shown in the status instead of
    /// stopping the startup.
    /// </summary>
    private async Task RunStartupTransfersAsync(Func<CancellationToken, Task> transfers)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        try { await transfers(timeout.Token); }
        catch (Exception error) { MarkCloudSyncFailure(error); }
    }

    /// <summary>
    /// The manual sync: a tablet pulls from its PC and sends its queue, then the cloud is pulled;
    /// the PC sends the cloud manifest and its archives.
    /// </summary>
    private async Task SyncMobileSourcesAsync()
    {
        MarkCloudSyncStarted(SafeText("Checking changes", "Änderungen werden geprüft", "Változások ellenőrzése"));
        try
        {
            await PullLanDocumentsIfAvailableAsync();
            await FlushWhenOnlineAsync(true, true, forceSync: true);
            await PullCloudDocumentsIfAvailableAsync(alreadyRunning: true);
            MarkCloudSyncSuccess();
        }
        catch (Exception error)
        {
            MarkCloudSyncFailure(error);
            throw;
        }
        await RefreshAsync(_selectedDocument?.Id, false);
    }

    private async Task SyncNowAsync(bool showNoNetworkWarning)
    {
        if (!_networkStatus.IsOnline && !showNoNetworkWarning) { MessageLabel.Text = Texts.OfflineSyncMessage; return; }
        await SyncMobileSourcesAsync();
    }

    private void OnConnectivityChanged(object? sender, ConnectivityChangedEventArgs e)
    {
        Dispatcher.Dispatch(async () =>
        {
            UpdateNetworkStatus();
            if (e.NetworkAccess != NetworkAccess.Internet && e.NetworkAccess != NetworkAccess.Local
                || !IsWorkspaceActive || _restoringBackup)
                return;
            try
            {
                // Failures caused by the missing connection go back to pending and are sent now.
                await _sync.ResumeAfterConnectionRecoveryAsync();
                await FlushWhenOnlineAsync(keepStatusMessage: true, showSendErrors: false);
            }
            catch (Exception error) { MarkCloudSyncFailure(error); }
        });
    }

    private void UpdateNetworkStatus()
    {
        TopSyncStatusLabel.Text = LanStatusText();
        TopSyncStatusLabel.TextColor = LanStatusColor();
        UpdateMobileLanStatus();
    }

    /// <summary>
    /// Starts the background loop once: the LAN change watch and one automatic tick per polling
    /// interval until the loop is stopped.
    /// </summary>
    private void StartAutoCloudSyncLoop()
    {
        if (_autoCloudSyncCts is not null || _restoringBackup) return;
        var loop = _autoCloudSyncCts = new CancellationTokenSource();
        StartLanChangeWatch(loop.Token);
        _ = RunLoopAsync(loop.Token);

        async Task RunLoopAsync(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    await Task.Delay(AutomaticSyncCycle.PollingInterval(DeviceInfo.Platform == DevicePlatform.Android), token);
                    await RunAutomaticSyncTickAsync();
                }
            }
            catch (OperationCanceledException) { }
        }
    }

    private void StopAutoCloudSyncLoop()
    {
        var loop = _autoCloudSyncCts;
        _autoCloudSyncCts = null;
        loop?.Cancel();
    }

    /// <summary>
    /// One automatic pass: the managed LAN sync, the archive uploads and a queued backup. Failures
    /// push the next pass back by the automatic backoff.
    /// </summary>
    private async Task RunAutomaticSyncTickAsync()
    {
        if (_autoCloudSyncRunning || _restoringBackup || DateTimeOffset.UtcNow < _nextAutomaticSync) return;
        var token = _autoCloudSyncCts?.Token ?? CancellationToken.None;
        _autoCloudSyncRunning = true;
        try
        {
            await StartManagedLanSyncIfSafeAsync(token);
            if (_networkStatus.IsOnline)
            {
                await RunDropboxArchiveTickAsync(token, false);
                await RunGoogleDriveArchiveTickAsync(token);
            }
            await TryCreateQueuedAutomaticBackupAsync();
            _automaticSyncFailures = 0;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception error) { MarkCloudSyncFailure(error, clearActivity: false); }
        finally
        {
            _autoCloudSyncRunning = false;
            _cloudStatusRefresh.Request();
        }
    }

    private Task CheckForUpdatesOnStartupAsync() =>
        string.IsNullOrWhiteSpace(_appSettings.EffectiveUpdateEndpoint)
            ? Task.CompletedTask
            : CheckForUpdatesAsync(automatic: true);

    /// <summary>
    /// The tablet shows the customer logo and name from the loaded workspace once startup has it.
    /// </summary>
    private Task ShowAndroidStartupLogoAsync()
    {
        if (DeviceInfo.Platform == DevicePlatform.Android)
        {
            ApplyLogo();
            ApplyCompanyName();
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// The workspace logo replaces the product logo while one is stored.
    /// </summary>
    private void ApplyLogo()
    {
        if (string.IsNullOrWhiteSpace(_data.LogoImageBase64))
        {
            HeaderLogoImage.Source = "garrilin_logo.png";
            return;
        }
        var bytes = Convert.FromBase64String(_data.LogoImageBase64);
        HeaderLogoImage.Source = ImageSource.FromStream(() => new MemoryStream(bytes));
    }

    /// <summary>
    /// Copies department names received with the workspace into the local name preferences; a
    /// department the workspace names nothing reads its default name.
    /// </summary>
    private void ApplySectorNamesFromData()
    {
        foreach (var index in DepartmentIndices().Where(index => string.IsNullOrWhiteSpace(_data.SectorNames.GetValueOrDefault(index))))
            ApplicationPreferences.Default.Remove(SectorPreferencePrefix + index);
        foreach (var (index, name) in _data.SectorNames)
        {
            if (string.IsNullOrWhiteSpace(name)) continue;
            ApplicationPreferences.Default.Set(SectorPreferencePrefix + index, name);
            _committedSectorNames[index] = name;
        }
    }

    private bool IsPresentationDocument(LANBEVIADocument document) =>
        document.SignedAt is not null && !document.IsPrivateDraft && document.SupersededByDocumentId is null;

    private string OfflineReadinessText(LocalSigningReadiness? readiness) => readiness switch
    {
        null => SafeText("Checking offline files...", "Offline-Dateien werden geprüft...", "Offline fájlok ellenőrzése..."),
        { IsReady: true } => SafeText("Available offline", "Offline verfügbar", "Offline elérhető"),
        _ => SafeText($"Download required ({readiness.Status})", $"Download erforderlich ({readiness.Status})", $"Letöltés szükséges ({readiness.Status})")
    };

    private string OfflineAvailabilityText(LANBEVIADocument? document) =>
        document is null ? "" : OfflineReadinessText(_localSigningPreflight.GetCachedResult(document));

    /// <summary>
    /// Checks one document's local files in the background and refreshes the tablet label from the
    /// cached results when the check ends.
    /// </summary>
    private void QueueOfflineReadinessCheck(LANBEVIADocument document)
    {
        if (_offlineReadinessChecks.TryGetValue(document.Id, out var running) && !running.IsCompleted) return;
        _offlineReadinessChecks[document.Id] = CheckAsync();

        async Task CheckAsync()
        {
            try { await _localSigningPreflight.VerifyAsync(document); }
            catch (Exception) { }
            Dispatcher.Dispatch(() =>
            {
                _offlineReadinessChecks.Remove(document.Id);
                RefreshTabletOfflineAvailability(false);
            });
        }
    }
}
