using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace LANBEVIA.App;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Startup sequence for the workspace. Every await can outlast the window, so
    /// _workspaceWindowActive is checked again after each long step, and the method stops once the
    /// window has been suspended.
    /// </summary>
    async Task InitializeWorkspaceCoreAsync()
    {
        if (_restoringBackup) return;
        if (!_workspaceWindowActive) return;
        if (_lanSync.IsHub && await TryOpenReplacementPcBeforeStartupAsync()) { IsEnabled = true; return; }
        if (!_workspaceRecoveryCompleted)
        {
            // Pending restore recovery runs once per page, on a worker thread so the UI stays
            // responsive. The flag is set only after it finishes, so a failure leaves it to be
            // retried on the next call.
            await Task.Run(() => _backup.RecoverPendingRestoreAsync());
            _workspaceRecoveryCompleted = true;
        }
        if (!_workspaceWindowActive)
            return;
        IsEnabled = true;
        AttachFieldSaveCloseGuard();
        // Removing before adding keeps repeated calls from subscribing the handler twice.
        Connectivity.Current.ConnectivityChanged -= OnConnectivityChanged;
        Connectivity.Current.ConnectivityChanged += OnConnectivityChanged;
        ApplyKioskMode();
        if (await TryApplyGoogleDriveCommandAsync())
            return;
        if (!_workspaceWindowActive) return;
        // A later call, such as a resume, must not start the server or run the initial transfers
        // again. It only restarts the cloud loop and refreshes, and skips the refresh while a
        // tablet has a document open for signing.
        if (_workspaceInitialLoadStarted)
        {
            StartAutoCloudSyncLoop();
            if (TabletSigningDocumentOpen) return;
            await RefreshAsync(_selectedDocument?.Id, false);
            return;
        }

        await _lanSync.StartServerAsync();
        if (!_workspaceWindowActive) return;
        // The flag is set only after the server has started and the window is still active, so a
        // suspend during startup lets the full load run again next time.
        _workspaceInitialLoadStarted = true;
        await StartWindowsReceiverLifetimeAsync();
        StartAutoCloudSyncLoop();
        // The saved selection is restored only on Windows and only on the first load.
        await RefreshAsync(_presentationRestorePending && DeviceInfo.Platform == DevicePlatform.WinUI ? _presentationState.SelectedDocumentId : null, false);
        if (!_workspaceWindowActive) return;
        // Cleared only after the refresh above has used the saved document id.
        _presentationRestorePending = false;
        await OfferFieldRecoveryAsync();
        if (!_workspaceWindowActive) return;
        if (DeviceInfo.Platform == DevicePlatform.WinUI)
            _appSettings.SetupRequired ??= FirstRunSetupPolicy.RequiresSetup(_appSettings.SetupRequired, _appSettings.IsSetupComplete, _data.Documents.Count > 0);

        var arguments = Environment.GetCommandLineArgs();
        var healthIndex = Array.IndexOf(arguments, "--update-health");
        // The health file is written only when a path follows the flag and resolves inside the
        // cache folder. The separator is appended before the prefix test, so with a cache folder
        // of C:\Cache a path in C:\Cache2 is rejected while C:\Cache\h.txt is accepted.
        if (healthIndex >= 0 && healthIndex + 1 < arguments.Length)
        {
            var healthFile = Path.GetFullPath(arguments[healthIndex + 1]);
            var allowedFolder = Path.GetFullPath(FileSystem.CacheDirectory).TrimEnd(Path.DirectorySeparatorChar);
            if (healthFile.StartsWith(allowedFolder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                await File.WriteAllTextAsync(healthFile, "ready");
        }

        await ShowAndroidStartupLogoAsync();
        if (!_workspaceWindowActive) return;

        // Local changes that are still pending are flushed before anything is pulled, then LAN,
        // then cloud. This order keeps pulled data from arriving ahead of unsent local edits.
        await RunStartupTransfersAsync(async token =>
        {
            if (await HasPendingLocalSyncAsync(token)) await FlushWhenOnlineAsync(false, true, token);
            await PullLanDocumentsIfAvailableAsync(quiet: false, cancellationToken: token);
            await PullCloudDocumentsIfAvailableAsync(quiet: false, cancellationToken: token, alreadyRunning: true);
        });
        if (!_workspaceWindowActive) return;
        await RefreshAsync(_selectedDocument?.Id);
        if (!_workspaceWindowActive) return;
        // The wizard opens at most once per page. Setting GARRILIN_SKIP_SETUP_WIZARD to exactly "1"
        // suppresses it.
        if (!_setupWizardShown && DeviceInfo.Platform == DevicePlatform.WinUI && ShouldOpenSetupWizardOnStartup()
            && !string.Equals(Environment.GetEnvironmentVariable("GARRILIN_SKIP_SETUP_WIZARD"), "1", StringComparison.Ordinal))
        {
            // Set before awaiting, so a second startup pass running during the wizard cannot open
            // it again.
            _setupWizardShown = true;
            await OpenSetupWizardAsync();
        }
        if (DeviceInfo.Platform != DevicePlatform.Android)
            await RunStartupTransfersAsync(async token =>
            {
                if (await HasPendingLocalSyncAsync(token)) await FlushWhenOnlineAsync(false, true, token);
            });
        if (!_workspaceWindowActive) return;
        await CheckForUpdatesOnStartupAsync();
    }

    void ApplyKioskMode() => DeviceDisplay.Current.KeepScreenOn = _appSettings.KioskModeEnabled;
    protected override void OnDisappearing()
    {
        ClearRecurringPreviewFocus();
        _editorSyncDelay?.Cancel();
        CancelFieldPointer();
        var session = _spinnerDiagnosticSession;
        if (session is not null) StopSpinnerDiagnostics(session, "page-disappearing");
        SaveWorkspacePresentation();
        _previewRenderCts?.Cancel();
        _previewRenderCts?.Dispose();
        _previewRenderCts = null;
        SuspendPreviewPaging();
        base.OnDisappearing();
    }

    internal bool IsWorkspaceActive => _workspaceWindowActive;

    internal void ResumeBackgroundSync()
    {
        _workspaceWindowActive = true;
        // While guided pairing blocks resume, the window is marked active but no sync work is
        // started.
        if (GuidedPairingBlocksBackgroundResume) return;
        if (!_workspaceInitialLoadStarted)
        {
            // Fire-and-forget: the initial load runs its own full startup, including the
            // connectivity subscription and the sync loop.
            _ = InitializeWorkspaceAsync();
            return;
        }

        _cloudStatusRefresh.Request();
        Connectivity.Current.ConnectivityChanged -= OnConnectivityChanged;
        Connectivity.Current.ConnectivityChanged += OnConnectivityChanged;
        if (_workspaceInitialLoadStarted) StartAutoCloudSyncLoop();
    }

    internal void SuspendBackgroundSync()
    {
        _workspaceWindowActive = false;
        StopAutoCloudSyncLoop();
        Connectivity.Current.ConnectivityChanged -= OnConnectivityChanged;
    }

    protected override void OnHandlerChanged()
    {
        base.OnHandlerChanged();
        _spinnerDiagnosticSession?.TryRecord("page-handler-changed");
#if WINDOWS
        if (Handler?.PlatformView is Microsoft.UI.Xaml.FrameworkElement rootElement)
        {
            var keyHandler = new Microsoft.UI.Xaml.Input.KeyEventHandler(OnCanvasKeyDown);
            // A new delegate for the same method and target compares equal, so this removal drops
            // a handler added by an earlier handler change and avoids duplicate key handling.
            rootElement.RemoveHandler(Microsoft.UI.Xaml.UIElement.PreviewKeyDownEvent, keyHandler);
            // handledEventsToo lets editor shortcuts see keys that child controls have already
            // marked handled.
            rootElement.AddHandler(Microsoft.UI.Xaml.UIElement.PreviewKeyDownEvent, keyHandler, handledEventsToo: true);
            if (rootElement is Microsoft.UI.Xaml.Controls.Control control)
            {
                // Keep accessible focus stops without giving the shell an
                // initial focus target that can be shown as an empty outline.
                control.IsTabStop = true;
                control.Focus(Microsoft.UI.Xaml.FocusState.Programmatic);
            }
            AttachFieldSaveCloseGuard();
        }
#endif
    }

#if WINDOWS
    static object? WindowsKeyboardParent(object? element)
        => element is Microsoft.UI.Xaml.DependencyObject dependency
            ? Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(dependency)
            : null;

    static bool WindowsControlOwnsKeyboard(object? element)
        => element is Microsoft.UI.Xaml.Controls.TextBox
            or Microsoft.UI.Xaml.Controls.RichEditBox
            or Microsoft.UI.Xaml.Controls.ComboBox
            or Microsoft.UI.Xaml.Controls.Primitives.ButtonBase
            or Microsoft.UI.Xaml.Controls.Primitives.RangeBase
            or Microsoft.UI.Xaml.Controls.ListViewBase
            or Microsoft.UI.Xaml.Controls.ToggleSwitch
            or Microsoft.UI.Xaml.Controls.DatePicker
            or Microsoft.UI.Xaml.Controls.TimePicker
            or Microsoft.UI.Xaml.Controls.CalendarDatePicker;
#endif

    void OnLanDeviceApprovalRequested(object? sender, LanApprovedDevice device)
    {
        if (DeviceInfo.Platform != DevicePlatform.WinUI || string.IsNullOrWhiteSpace(device.DeviceId))
            return;
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            await HandleDeviceApprovalRequiredAsync(device);
        });
    }

    async void OnImportClicked(object? sender, EventArgs e) => await ImportDocumentsFromPickerAsync();

    async Task ImportDocumentsFromPickerAsync()
    {
        try
        {
            var files = (await FilePicker.Default.PickMultipleAsync(new PickOptions
            {
                PickerTitle = Texts.FilePickerTitle,
                FileTypes = CreateDocumentFileTypes()
            })).ToArray();

            if (files.Length == 0) return;

            var sectors = await AskImportSectorsAsync();
            if (sectors.Count == 0)
            {
                return;
            }

            LANBEVIADocument? firstImported = null;
            var importCount = 0;
            using (_performance.Measure("Import document data"))
            {
                foreach (var file in files)
                {
                    // A Word file is prepared once and reused for every chosen sector. It is
                    // disposed when that file's iteration ends.
                    using var preparedWord = OfficeDocumentPreparationService.IsWordDocument(file.FullPath)
                        ? await _officePreparation.PrepareAsync(file.FullPath)
                        : null;
                    // Templates apply only to files that are not Word. Word files get their areas
                    // through the review gate instead.
                    var template = preparedWord is null
                        ? _templates.FindBestTemplate(file.FileName)
                        : null;
                    foreach (var sector in sectors)
                    {
                        // Each file is imported once per sector, so importCount is files times
                        // sectors when nothing fails. For example, 3 files into 2 sectors gives 6.
                        var imported = preparedWord is null
                            ? await _workflow.ImportDocumentAsync(file.FullPath, sector)
                            : await WordPreparationReviewGate.RunApprovedAsync(
                                preparedWord,
                                preparedWord.ReviewApproval,
                                (approved, token) => _wordSigning.ImportAsync(approved, sector, token));
                        if (template is not null && template.Areas.Count > 0)
                        {
                            imported = await _workflow.AddOrUpdateAreasAsync(
                                imported.Id,
                                template.Areas.Select(area => area with { Id = Guid.NewGuid() }).ToArray());
                        }
                        // The first document imported becomes the selection after the batch.
                        firstImported ??= imported;
                        importCount++;
                    }
                }
            }

            _selectedDocument = firstImported;
            MessageLabel.Text = ImportBatchMessage(importCount, files.Length, sectors.Count);
            await RefreshAsync(firstImported?.Id);
            ScheduleEditorSync();
        }
        catch (OperationCanceledException)
        {
            MessageLabel.Text = CustomerUiText.Get("Import cancelled.", _language.ToString());
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(ex);
        }
    }

    async void OnEditClicked(object? sender, EventArgs e)
    {
        if (!EnsureDocumentSelected())
        {
            return;
        }

        try
        {
            if (DeviceInfo.Platform == DevicePlatform.WinUI)
            {
                var document = _selectedDocument!;
                // A document that is released to tablets or already has confirmations is edited
                // through a private draft. The draft replaces the selection, so confirmed content
                // is not edited in place.
                if (document.TabletReleaseApproved || document.Confirmations.Count > 0)
                {
                    if (!document.IsPrivateDraft)
                    {
                        document = await _workflow.CreatePrivateDraftAsync(document.Id);
                        _selectedDocument = document;
                    }
                }

                var editorDocument = await _wordSigning.EditorDocumentAsync(document);
                var editingWord = OfficeDocumentPreparationService.IsWordDocument(editorDocument.WorkingCopyPath);
                var editorPage = new HybridDocumentEditorPage(
                    editorDocument,
                    _documentEditor,
                    _previewService,
                    async () =>
                    {
                        // The editor calls this on save. Word files are prepared again with a
                        // backup, other files are only marked as edited, and then the cache and
                        // data are reloaded before the sync is queued.
                        var updatedDocument = editingWord
                            ? await _wordSigning.PrepareExistingAsync(document.Id, keepFields: true)
                            : await _workflow.MarkDocumentContentEditedAsync(document.Id);
                        _selectedDocument = updatedDocument;
                        _previewService.ClearCache();
                        _data = await _workflow.LoadAsync();
                        await RefreshAsync(updatedDocument.Id);
                        await FlushWhenOnlineAsync(false, false);
                        MessageLabel.Text = "Document edited and queued for sync.";
                    });
                await Navigation.PushModalAsync(editorPage);
                MessageLabel.Text = "Document editor opened.";
                return;
            }

            // Off Windows, the working copy is handed to an external app and nothing in this
            // method records the edit.
            await Launcher.Default.OpenAsync(new OpenFileRequest(
                _selectedDocument!.OriginalFileName,
                new ReadOnlyFile(_selectedDocument.WorkingCopyPath)));

            MessageLabel.Text = Texts.EditOpenedMessage;
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(ex);
        }
    }

    async void OnSetFolderClicked(object? sender, EventArgs e)
    {
        try
        {
            await ChooseOutputFolderAsync();
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(ex);
        }
    }

    async Task ChooseOutputFolderAsync()
    {
        var current = _paths.GetSignedRootFolder(_data.SignedRootFolder);
        var folder = await _folderPicker.PickFolderAsync(current);
        // A typed-path prompt is offered only off Windows when the picker returns nothing. On
        // Windows a cancelled picker ends the method.
        if (folder is null && DeviceInfo.Platform != DevicePlatform.WinUI)
            folder = await DisplayPromptAsync(
                Texts.FolderTitle,
                Texts.FolderPrompt,
                Texts.Save,
                Texts.Cancel,
                current,
                -1,
                null,
                current);

        if (folder is null)
        {
            return;
        }

        // The destination is checked on a worker thread before it is saved. If the check throws,
        // the folder setting stays unchanged.
        await Task.Run(() => OutputDestinationCheck.Verify(folder, 0));
        await _workflow.SetSignedRootFolderAsync(folder);
        // Signed documents are placed into the newly chosen folder right after it is saved.
        await _workflow.EnsureSignedDocumentsInOutputFolderAsync();
        await RefreshAsync(_selectedDocument?.Id);
        MessageLabel.Text = string.Format(Texts.FolderSavedMessage, _data.SignedRootFolder);
    }

    async void OnLogoClicked(object? sender, EventArgs e)
    {
        try
        {
            var file = await FilePicker.Default.PickAsync(new PickOptions
            {
                PickerTitle = LogoPickerTitleText(),
                FileTypes = CreateLogoFileTypes()
            });

            if (file is null)
            {
                return;
            }

            await using var stream = File.OpenRead(file.FullPath);
            // The logo is buffered fully in memory before it is stored, so the picker stream is
            // closed when the method returns.
            using var memory = new MemoryStream();
            await stream.CopyToAsync(memory);
            await _workflow.SetLogoAsync(file.FileName, memory.ToArray());
            await RefreshAsync(_selectedDocument?.Id);
            MessageLabel.Text = LogoSavedMessageText();
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(ex);
        }
    }

    async void OnSyncClicked(object? sender, EventArgs e)
    {
        try
        {
            await SyncMobileSourcesAsync();
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(ex);
        }
    }

    async void OnMobileSyncClicked(object? sender, EventArgs e)
    {
        // Reentry guard: a second tap while a refresh is running is ignored.
        if (_mobileRefreshRunning)
            return;
        _mobileRefreshRunning = true;
        MobileRefreshButton.IsEnabled = false;
        if (sender is Button pressedButton)
            pressedButton.IsEnabled = false;
        UpdateMobileSyncStatus();
        Exception? failure = null;
        try
        {
            await SyncMobileSourcesAsync();
        }
        catch (Exception ex)
        {
            failure = ex;
        }
        finally
        {
            _mobileRefreshRunning = false;
            MobileRefreshButton.IsEnabled = true;
            if (sender is Button restoredButton) restoredButton.IsEnabled = true;
            UpdateMobileSyncStatus();
        }
        // The error is shown after the buttons are restored, and only if the window is still
        // active.
        if (failure is not null && IsWorkspaceActive)
            await ShowErrorAsync(failure);
    }

    async void OnMobileScanQrClicked(object? sender, EventArgs e)
    {
        try
        {
            await ScanPairingQrAsync();
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(ex);
        }
    }

    void OnMobileSettingsClicked(object? sender, EventArgs e) => OnSettingsClicked(sender, e);
}
