using LANBEVIA.App.Platforms;
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Platform;
using Microsoft.Win32;
#if WINDOWS
using Windows.Storage.Pickers;
#endif

namespace LANBEVIA.App;

public partial class MainPage : ContentPage
{
    private void RefreshContextualCommands()
    {
        if (_contextualCommandsHost is null) return;
        // The view is rebuilt only when language or light mode changes; both are fixed in its
        // constructor, so a change in either needs a new instance.
        var presentation = ((int)_language, _appSettings.LightModeEnabled);
        if (_contextualPresentation != presentation)
        {
            // The old view is cancelled before being replaced so its running command sees the
            // token fire; draining is not awaited to keep this method synchronous.
            _contextualCommands?.Cancel();
            _ = _contextualCommands?.DrainAsync();
            _contextualCommands = new ContextualCommandsView(ExecuteContextualWorkCommandAsync, presentation.Item1, presentation.Item2);
            _contextualCommandsHost.Children.Clear();
            _contextualCommandsHost.Add(_contextualCommands);
            _contextualPresentation = presentation;
        }
        var document = _selectedDocument;
        // Readiness is judged as if the document were published: the private-draft flag is cleared
        // and a tablet block only counts for non-drafts, so a draft can show whether it would be
        // ready once published.
        var readiness = document is null ? null : DocumentReadinessAnalyzer.Analyze(document with
        {
            IsPrivateDraft = false,
            TabletDisabled = !document.IsPrivateDraft && document.TabletDisabled
        }, _data, CreateReadinessOptions(false));
        // Any pending or failed field save, an active gesture, signing or a restore blocks the
        // commands and shows the finish-save message instead.
        var busy = _fieldSaveFailure is not null || _fieldGestureActive
            || _fieldSaveTask is { IsCompleted: false } || _signingInProgress || _restoringBackup;
        _contextualCommands.SetInput(new ContextualCommandInput(document, readiness?.ReadyForTablet == true,
            _networkStatus.IsOnline && (_lanSync.IsHub || _lanSync.HasPeerAddress),
            document is not null && !document.OutputDeliveryPending && File.Exists(document.SignedCopyPath),
            busy ? SafeText("Finish the current save.", "Aktuellen Speichervorgang abschließen.", "Fejezze be a mentést.") : null)
        {
            NeedsPublication = document is not null && _appSettings.RequireTabletRelease && !document.TabletReleaseApproved,
            HasPendingWork = document is not null && WorkflowProgress.PendingFields(document, DateOnly.FromDateTime(DateTime.Today)).Count > 0
        });
    }

    private async Task ExecuteContextualWorkCommandAsync(ContextualWorkCommand command,
        LANBEVIADocument document, CancellationToken token)
    {
        // Each command re-checks that its document is still the one selected and that no signing,
        // restore or unsynced editor state is in the way, because selection can change between the
        // button press and this call.
        token.ThrowIfCancellationRequested();
        if (_selectedDocument?.Id != document.Id || _signingInProgress || _restoringBackup || !EditorCanSync()) return;
        try
        {
            switch (command)
            {
                case ContextualWorkCommand.Prepare:
                    SetInterfaceTab(1);
                    if (document.Areas.FirstOrDefault() is { } first) await JumpToPreviewPageAsync(first.PageNumber);
                    break;
                // The guarded case must stay before the plain Publish case: non-drafts are
                // released to the tablet, drafts fall through to the publish path below.
                case ContextualWorkCommand.Publish when !document.IsPrivateDraft:
                    await PreparePackageAsync();
                    ScheduleEditorSync();
                    break;
                case ContextualWorkCommand.Publish:
                    // Draft publication needs the admin PIN and no protocol warnings; the warnings
                    // are joined into one error so all are shown at once.
                    if (!await VerifyAdminPinAsync()) break;
                    var warnings = PublicationProtocolWarnings(document);
                    if (warnings.Length > 0) throw new InvalidOperationException(string.Join(Environment.NewLine, warnings));
                    await CheckOutputFolderReadinessAsync(true);
                    token.ThrowIfCancellationRequested();
                    // The output folder check awaits user interaction, so the selection is
                    // re-checked before publishing.
                    if (_selectedDocument?.Id != document.Id) break;
                    var original = await _workflow.PublishDraftAsync(document.Id, token);
                    // Publishing yields a different document, so the refresh selects the returned
                    // id rather than the draft's.
                    await RefreshAsync(original.Id, false);
                    ScheduleEditorSync();
                    break;
                case ContextualWorkCommand.Deliver:
                    // Delivery runs with a default token so cancelling the commands view does not
                    // abort a transfer already started.
                    await FlushWhenOnlineAsync(false, processRemovableTransfer: true, token: default);
                    break;
                case ContextualWorkCommand.Repair:
                    await OpenOperationalExceptionsAsync();
                    break;
                case ContextualWorkCommand.CompareOutput:
                    await OpenSavedPdfComparisonAsync(document, token);
                    break;
                case ContextualWorkCommand.OpenOutput:
                    if (!File.Exists(document.SignedCopyPath))
                        throw new FileNotFoundException("Signed PDF is missing.");
                    if (!await Launcher.Default.OpenAsync(new OpenFileRequest(document.OriginalFileName, new ReadOnlyFile(document.SignedCopyPath))))
                        throw new IOException(SafeText("The PDF could not be opened.", "PDF konnte nicht geöffnet werden.", "A PDF nem nyitható meg."));
                    break;
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex) { await ShowErrorAsync(ex); }
    }

    private static SyncDeliveryReceipt? ComparisonReceipt(LANBEVIADocument document, LANBEVIADataSet data)
        => data.DeliveryReceipts.LastOrDefault(item => item.DocumentId == document.Id && item.QueueItemId == document.LastSignedQueueItemId);

    private async Task OpenSavedPdfComparisonAsync(LANBEVIADocument document, CancellationToken token = default)
    {
        var data = await _workflow.LoadAsync(token);
        var current = data.Documents.Single(item => item.Id == document.Id);
        var receipt = ComparisonReceipt(current, data);
        // Only the hub can request a fresh receipt, and only by re-pushing the exact queue item
        // recorded as the last signed one.
        if (receipt is null && _lanSync.IsHub)
        {
            var queue = data.SyncQueue.SingleOrDefault(item => item.Id == current.LastSignedQueueItemId
                && item.DocumentId == current.Id && item.Operation == "signed");
            if (queue is not null) receipt = await _lanSync.PushWithReceiptAsync(current, queue, token);
        }
        // Comparison requires a receipt that confirms the output was saved; a receipt without a
        // save time is rejected like a missing one.
        if (receipt?.OutputSavedAt is null)
            throw new IOException(SafeText(
                "A verified saved-output receipt is required.",
                "Ein bestätigter Ausgabe-Speichernachweis ist erforderlich.",
                "Igazolt kimeneti mentési bizonylat szükséges."));
        // Opening the session runs on the thread pool so PDF loading does not block the UI thread.
        var session = await Task.Run(
            () => SavedPdfComparisonSession.OpenAsync(current, _paths.GetSignedRootFolder(data.SignedRootFolder), receipt, null, token),
            token);
        await SavedPdfComparisonPage.ShowAsync(session, (int)_language, _appSettings.LightModeEnabled,
            page => Navigation.PushModalAsync(page), () => Navigation.PopModalAsync(), token);
    }

    private async Task<OperationalExceptionsInput> LoadOperationalExceptionsAsync(
        CancellationToken token)
    {
        var data = await _workflow.LoadAsync(token);
        var options = CreateReadinessOptions(true);
        // Readiness is computed only for current, unsigned documents; superseded or already signed
        // ones are left out.
        var readiness = await Task.Run(() => data.Documents
            .Where(document => document.SupersededByDocumentId is null && document.SignedAt is null)
            .ToDictionary(document => document.Id, document =>
                DocumentReadinessAnalyzer.Analyze(document, data, options)), token);
        var archives = new List<OperationalDestinationFailure>();
        if (!string.IsNullOrEmpty(_googleArchive.LastError))
            archives.Add(new OperationalDestinationFailure(null, "Google Drive",
                _googleArchive.LastError));
        if (!string.IsNullOrEmpty(DropboxArchiveStatus.Error))
            archives.Add(new OperationalDestinationFailure(null, "Dropbox",
                DropboxArchiveStatus.Error));
        return new OperationalExceptionsInput(data) { Readiness = readiness, Archives = archives };
    }

    private async Task OpenOperationalExceptionsAsync()
    {
        await OperationalExceptionsPage.ShowAsync(new OperationalExceptionsPage(
            _operationalExceptions, LoadOperationalExceptionsAsync, RetryOperationalExceptionAsync,
            OpenOperationalExceptionTargetAsync, (int)_language, _appSettings.LightModeEnabled),
            page => Navigation.PushModalAsync(page), () => Navigation.PopModalAsync(), default);
        // The page may have changed data, so the list is refreshed keeping the current selection.
        await RefreshAsync(_selectedDocument?.Id, false);
    }

    private async Task RetryOperationalExceptionAsync(OperationalExceptionTarget target, CancellationToken token)
    {
        if (_signingInProgress || _restoringBackup || !EditorCanSync())
            throw new InvalidOperationException("Finish the current save.");
        // A declined PIN ends the retry quietly without error.
        if (!await VerifyAdminPinAsync()) return;
        token.ThrowIfCancellationRequested();
        switch (target.Kind)
        {
            case OperationalExceptionKind.Queue when target.QueueItemId is { } queueId:
                await _sync.RetryFailedItemAsync(queueId, token);
                // Resetting the next LAN sync time lets the automatic sync pick up the retried
                // item straight away.
                _nextAutomaticLanSync = default;
                break;
            case OperationalExceptionKind.Output when target.DocumentId is { } documentId:
                await Task.Run(() => _backup.RequeueOutputDeliveryAsync(documentId,
                    AuditActor.Staff(_lanSync.DeviceName), token), token);
                break;
            case OperationalExceptionKind.Archive when target.Destination == "Dropbox":
                await RunDropboxArchiveTickAsync(token, true);
                break;
            case OperationalExceptionKind.Archive when target.Destination == "Google Drive":
                // Clearing the next attempt time makes the tick run now instead of waiting for its
                // back-off.
                _nextGoogleArchiveAttempt = default;
                await RunGoogleDriveArchiveTickAsync(token);
                break;
            // Kinds without an automatic retry, such as conflicts or readiness, must be fixed from
            // their detail view.
            default:
                throw new InvalidOperationException("Open this item to review the required change.");
        }
    }

    private async Task OpenOperationalExceptionTargetAsync(OperationalExceptionTarget target,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var data = await _workflow.LoadAsync(token);
        if (target.Kind == OperationalExceptionKind.Conflict && target.ConflictId is { } conflictId)
        {
            var conflict = data.SyncConflicts.Single(item => item.Id == conflictId);
            await Navigation.PushModalAsync(new InfoListPage(
                SafeText("Retained versions", "Erhaltene Versionen", "Megőrzött verziók"),
                conflict.LocalFileName,
                [new InfoListItem("PC", conflict.LocalSnapshotPath),
                    new InfoListItem(conflict.Source, conflict.RemoteSnapshotPath)],
                actions: [new InfoListAction(SafeText("Review", "Prüfen", "Ellenőrzés"), async () =>
                {
                    if (!await VerifyAdminPinAsync()) return;
                    var local = SafeText("Keep PC", "PC-Version behalten", "PC-verzió megtartása");
                    var remote = SafeText("Keep device", "Geräteversion behalten", "Eszközverzió megtartása");
                    var both = SafeText("Keep both", "Beide behalten", "Mindkettő megtartása");
                    var resolution = await DisplayActionSheet(conflict.LocalFileName, Texts.Cancel, null,
                        local, remote, both);
                    // Cancel or dismissing the sheet returns a value matching none of the three
                    // choices, so nothing is resolved.
                    if (resolution != local && resolution != remote && resolution != both) return;
                    // The resolution strings passed to the workflow are fixed English keys,
                    // independent of the displayed language.
                    await _workflow.ResolveConflictAsync(conflict.Id, resolution == local ? "Keep Windows"
                        : resolution == remote ? "Keep tablet/cloud" : "Keep both", token);
                    await Navigation.PopModalAsync();
                })]));
            return;
        }
        if (target.DocumentId is { } documentId &&
            data.Documents.SingleOrDefault(document => document.Id == documentId) is { } document)
        {
            // Selecting the document first lets the readiness fixes act on it.
            _selectedDocument = document;
            if (target.Kind == OperationalExceptionKind.Readiness)
                await OpenReadinessFixesAsync();
            else
                await Navigation.PushModalAsync(new InfoListPage(
                    document.OriginalFileName, DepartmentName(document.Sector),
                    [new InfoListItem(SafeText("Delivery", "Übertragung", "Átvitel"), DeliveryText(document)),
                        new InfoListItem(SafeText("File", "Datei", "Fájl"), target.EvidencePath)]));
        }
        else if (target.Kind == OperationalExceptionKind.Archive && target.Destination == "Dropbox")
            await ConfigureDropboxArchiveAsync();
        else if (target.Kind == OperationalExceptionKind.Archive && target.Destination == "Google Drive")
            await ConfigureGoogleDriveArchiveAsync();
    }

    private async Task<bool> RenamePairedDeviceAsync(string deviceId)
    {
        var device = _lanSync.ApprovedDevices.FirstOrDefault(item => item.DeviceId == deviceId);
        // Returns false when the device is no longer in the approved list, so the caller need not
        // refresh.
        if (device is null) return false;
        var title = SafeText("Rename device", "Gerät umbenennen", "Eszköz átnevezése");
        var name = await DisplayPromptAsync(title,
            $"{device.DeviceName}\nID: {device.DeviceId}", SafeText("Save", "Speichern", "Mentés"),
            SafeText("Cancel", "Abbrechen", "Mégse"), SafeText("Device name", "Gerätename", "Eszköznév"),
            80, initialValue: device.CustomerName ?? string.Empty);
        // Null means the prompt was cancelled; an empty string is still passed on to the rename.
        if (name is null) return false;
        // Rename rejects names over the limit with ArgumentException and unknown devices with
        // InvalidOperationException; each maps to its own message.
        try { _lanSync.RenameDevice(deviceId, name); return true; }
        catch (ArgumentException)
        {
            await DisplayAlert(title, SafeText("Use up to 80 visible characters.", "Verwenden Sie höchstens 80 sichtbare Zeichen.", "Legfeljebb 80 látható karaktert adjon meg."), "OK");
            return false;
        }
        catch (InvalidOperationException)
        {
            await DisplayAlert(title, SafeText("This device is no longer paired. Refresh the list.", "Dieses Gerät ist nicht mehr gekoppelt. Aktualisieren Sie die Liste.", "Ez az eszköz már nincs párosítva. Frissítse a listát."), "OK");
            return false;
        }
    }

    /// <summary>
    /// Returns -1 when no usable height is known, which clears the request so the preview sizes
    /// itself. Only a positive finite request with a positive finite available space is kept,
    /// capped at the space. Example: requested 900, available 640 gives 640; requested 0 or NaN
    /// gives -1.
    /// </summary>
    private static double ClampDesktopPreviewHeight(double? requested, double available)
        => requested is > 0 and var height && double.IsFinite(height) && available > 0 && double.IsFinite(available)
            ? Math.Min(height, available) : -1;

    private void ApplyDesktopPreviewHeight()
    {
        if (DeviceInfo.Platform != DevicePlatform.WinUI) return;
        var workspace = PreviewViewportBorder.Parent as Grid;
        // Available height is the workspace height minus the preview's top offset, a fixed 16
        // margin, one row gap and the border's vertical padding. Example: 1000 - 120 - 16 - 8 - 24
        // = 832.
        var available = workspace is null ? 0
            : workspace.Height - PreviewViewportBorder.Y - 16 - workspace.RowSpacing
              - PreviewViewportBorder.Padding.VerticalThickness;
        var height = ClampDesktopPreviewHeight(_desktopPreviewHeight, available);
        // The 0.5 tolerance avoids re-assigning an equal height, which would trigger another
        // layout pass for no visible change.
        if (Math.Abs(PreviewSurface.HeightRequest - height) > 0.5) PreviewSurface.HeightRequest = height;
    }

    private void ConfigureWorkspacePresentation()
    {
        _presentationState = _presentationStore.Read();
        _viewports.Restore(_presentationState.Viewports);
        // A one-shot timer restarted on every change saves presentation state once, a second after
        // the last change.
        _presentationSaveTimer = Dispatcher.CreateTimer();
        _presentationSaveTimer.Interval = TimeSpan.FromSeconds(1);
        _presentationSaveTimer.IsRepeating = false;
        _presentationSaveTimer.Tick += (_, _) => SaveWorkspacePresentation();
        MessageLabel.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == Label.TextProperty.PropertyName)
            {
                // Tooltip and screen-reader text follow the message label so long messages cut off
                // on screen stay readable.
                ToolTipProperties.SetText(MessageLabel, MessageLabel.Text);
                SemanticProperties.SetDescription(MessageLabel, MessageLabel.Text);
            }
        };
    }

    private void ScheduleWorkspacePresentationSave()
    {
        _presentationSaveTimer?.Stop();
        _presentationSaveTimer?.Start();
    }

    private void SaveWorkspacePresentation()
    {
        _presentationSaveTimer?.Stop();
        RememberViewport();
        _presentationState = _presentationState with
        {
            SelectedDocumentId = _searchReturnDocumentId ?? _selectedDocument?.Id,
            Viewports = _viewports.Snapshot(),
            DocumentsWidth = DeviceInfo.Platform == DevicePlatform.WinUI
                && DocumentsColumn.Width is { IsAbsolute: true, Value: var width } ? width : _presentationState.DocumentsWidth,
            PreviewHeight = DeviceInfo.Platform == DevicePlatform.WinUI ? _desktopPreviewHeight
                : _presentationState.PreviewHeight
        };
        _presentationStore.Save(_presentationState);
    }

    private void OnDocumentsScrolled(object? sender, ItemsViewScrolledEventArgs args)
    {
        // The index is bounds-checked because scroll events can report -1 or an index past a
        // shrunk list.
        if (args.FirstVisibleItemIndex >= 0 && args.FirstVisibleItemIndex < Documents.Count)
            _documentListAnchor = Documents[args.FirstVisibleItemIndex].Document.Id;
    }

    private void RestoreDocumentListAnchor(Guid? anchor)
    {
        if (anchor is null) return;
        // Scrolling is deferred until the refreshed rows are in place; if the anchored row is
        // gone, nothing scrolls.
        Dispatcher.Dispatch(() =>
        {
            var row = Documents.FirstOrDefault(candidate => candidate.Document.Id == anchor);
            if (row is not null)
                DocumentsView.ScrollTo(row, position: ScrollToPosition.Start, animate: false);
        });
    }

    private void RefreshSearchResults()
    {
        using var _ = _performance.Measure("Search documents");
        var searching = !string.IsNullOrWhiteSpace(_documentSearchText);
        // Leaving a search restores the document selected before it, when one was remembered.
        var selectedId = searching ? _selectedDocument?.Id : _searchReturnDocumentId ?? _selectedDocument?.Id;
        RefreshDocuments(selectedId);
        if (searching) return;
        // The remembered zoom and area are restored only for the returned document, and only after
        // the search is cleared.
        if (selectedId is { } visibleId && _viewports.Read(visibleId) is { } viewport)
        {
            _previewZoom = viewport.Zoom;
            _selectedAreaId = viewport.AreaId;
            DrawSelectedDocument();
        }
        RestoreDocumentListAnchor(_searchReturnListAnchor);
        // The return point is used once, then cleared so a later search starts fresh.
        _searchReturnDocumentId = _searchReturnListAnchor = null;
    }

    private void ApplyCommandAccessibility()
    {
        foreach (var control in new View[] { TopOpenSignedButton, TopImportButton, TopSyncButton,
            TopSettingsButton, TopWorkflowButton, NavMenuButton, CommandSignNowButton,
            QuickOutputPreviewButton, MobileSettingsButton, MobileBackToSectorsButton,
            MobileToolbarSignButton, MobileSyncButton })
        {
            // Every listed control must be a Button; the cast throws otherwise.
            SemanticProperties.SetDescription(control, ((Button)control).Text);
            ToolTipProperties.SetText(control, ((Button)control).Text);
        }
        SemanticProperties.SetDescription(DocumentSearchEntry, DocumentSearchEntry.Placeholder);
        SemanticProperties.SetDescription(LanguagePicker, Texts.Language);
        ToolTipProperties.SetText(TopVersionLabel, LANBEVIA.App.Services.AppVersionDisplay.DetailLabel);
        ToolTipProperties.SetText(NavVersionLabel, LANBEVIA.App.Services.AppVersionDisplay.DetailLabel);
    }

    private void SuspendPreviewPaging()
    {
        CancelInterfacePreviewReflow();
        // The paging source is cancelled, disposed and nulled so a later paging run starts with a
        // new source and window.
        _previewPagingCts?.Cancel();
        _previewPagingCts?.Dispose();
        _previewPagingCts = null;
        _previewPagingWindow = null;
    }
}
