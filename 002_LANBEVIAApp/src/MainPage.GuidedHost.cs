/*
 * Coordinates exclusive ownership of the page for guided pairing and maintenance work. It pauses
 * and drains background writers, owns one QR scanner modal at a time, runs one maintenance
 * operation at a time, and suspends and resumes that ownership across app lifecycle events. It
 * also builds the WinUI desktop layout. The methods share the _guidedHost* fields. Suspend caches
 * a single drain task, and resume clears the suspension only after that drain has completed
 * successfully. Once a drain fails, _guidedHostDrainFailed is set and blocks pausing, maintenance
 * and resume.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics.Converters;
using System.Text.Json;
using System.Threading.Channels;
using LANBEVIA.App.Services;
using LANBEVIA.Core.Sync;
using SkiaSharp;
using ZXing.Net.Maui;

namespace LANBEVIA.App;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// The guard rejects a second owner. When preparedMaintenance is true, an already-set
    /// _restoringBackup is allowed. The flags are then flipped and the sync token and LAN watcher
    /// are detached and handed to MainPageBackgroundPause. The first delegate performs the drain,
    /// and the second restores the captured state.
    /// </summary>
    private async Task<IAsyncDisposable> PauseGuidedHostBackgroundCoreAsync(CancellationToken token, bool preparedMaintenance)
    {
        token.ThrowIfCancellationRequested();
        if (_guidedHostBackgroundPaused || _guidedHostDrainFailed || (_restoringBackup && !preparedMaintenance) || _signingInProgress ||
            _fieldGestureActive || _deletingDocument || _workflowCommandRunning)
            throw new InvalidOperationException("A workspace writer or maintenance owner is already active.");
        // These values are snapshotted before anything changes so that the restore delegate can
        // put back exactly the prior input, restore and sync-loop state.
        var inputWasEnabled = IsEnabled;
        var restoringWasSet = _restoringBackup;
        var resumeLoop = _autoCloudSyncCts is not null;
        var syncCancellation = _autoCloudSyncCts;
        var lanWatcher = _lanChangeWatchTask;
        _guidedHostBackgroundPaused = true;
        _restoringBackup = true;
        IsEnabled = false;
        _autoCloudSyncCts = null;
        _lanChangeWatchTask = null;
        _editorSyncDelay?.Cancel();
        _googleArchive.SetPaused(true);
        _dropboxArchive.SetPaused(true);
        try
        {
            return await MainPageBackgroundPause.AcquireAsync(syncCancellation, lanWatcher, _signingDocumentSync, _departmentSettingsSync,
                _automaticSyncCycle, () => RunGuidedHostUiAsync(async () =>
                {
                    // The editor sync delay is cancelled a second time after field saves finish,
                    // so a delay started during the wait does not survive the drain.
                    await WaitForFieldSavesAsync();
                    _editorSyncDelay?.Cancel();
                    await Task.WhenAll(_offlineReadinessChecks.Values.ToArray());
                    var started = Stopwatch.GetTimestamp();
                    // Polls every 20 ms until every background writer flag is clear. After three
                    // minutes it throws, and the outer catch then marks the drain as failed.
                    while (_departmentMetadataRunning || _outputDeliveryRunning || _automaticBackupRunning ||
                        _googleArchiveRunning || _dropboxArchiveRunning || _googleArchive.IsUploading ||
                        _dropboxArchive.IsUploading || _autoCloudSyncRunning || _cloudSyncing ||
                        _mobileRefreshRunning || _refreshingDocuments)
                    {
                        if (Stopwatch.GetElapsedTime(started) > TimeSpan.FromMinutes(3))
                            throw new TimeoutException("Background writers did not acknowledge drain; maintenance ownership is retained.");
                        await Task.Delay(20);
                    }
                }), () => RunGuidedHostUiAsync(() =>
            {
                // Restoring is refused after a failed drain, so the page stays paused and
                // disabled.
                if (_guidedHostDrainFailed)
                    throw new InvalidOperationException("Background drain recovery is required.");
                // When a restart is required, the paused, disabled state is deliberately left in
                // place.
                if (TabletPcRestartRequired) return Task.CompletedTask;
                _restoringBackup = restoringWasSet;
                _guidedHostBackgroundPaused = false;
                // The archives stay paused only if a backup restore was already running before the
                // pause.
                _googleArchive.SetPaused(restoringWasSet);
                _dropboxArchive.SetPaused(restoringWasSet);
                IsEnabled = inputWasEnabled;
                // The sync loop is restarted only if it was running before and the workspace is
                // active, not lifecycle-suspended and not restoring.
                if (resumeLoop && IsWorkspaceActive && !_guidedHostLifecycleSuspended && !restoringWasSet) StartAutoCloudSyncLoop();
                return Task.CompletedTask;
            }));
        }
        catch (Exception error)
        {
            // The flags set above are not reverted here. Input stays disabled and the page stays
            // paused until recovery.
            _guidedHostDrainFailed = true;
            await RecordGuidedHostDrainFailureAsync(error);
            throw;
        }
    }

    /// <summary>
    /// Only one scanner owner may exist. The owner pushes the modal through the UI dispatcher and
    /// reads the scanned text. The finally block always cancels and drains it, even when the read
    /// succeeds.
    /// </summary>
    private async Task<string> ScanGuidedInvitationOwnedAsync(NearbyPcSelection pc, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (_guidedHostScanner is not null) throw new InvalidOperationException("An undrained scanner is already owned.");
        var page = new QrScannerPage(PairingQrTitleText(), Texts.Cancel);
        var ownership = GuidedPairingScannerOwnership.Require(page);
        var owner = _guidedHostScanner = new GuidedPairingScannerOwnership(ownership,
            () => RunGuidedHostUiAsync(() => Navigation.PushModalAsync(page)),
            () => RunGuidedHostUiAsync(async () =>
            {
                // Popping is a no-op if the page is already gone. It throws if another modal sits
                // on top, because PopModalAsync would remove that modal instead.
                if (!Navigation.ModalStack.Contains(page)) return;
                if (Navigation.ModalStack.LastOrDefault() != page)
                    throw new InvalidOperationException("Owned scanner is covered by another modal owner.");
                await Navigation.PopModalAsync();
            }));
        try { return await owner.ReadAsync(token); }
        finally
        {
            await owner.CancelAndDrainAsync();
            // The field is cleared only if it still refers to this owner, so a replacement owner
            // is never dropped.
            if (ReferenceEquals(_guidedHostScanner, owner)) _guidedHostScanner = null;
        }
    }

    /// <summary>
    /// Takes a local copy of the owner so that clearing afterwards cannot affect an owner
    /// registered during the await.
    /// </summary>
    private async Task DrainGuidedHostScannerAsync()
    {
        var owner = _guidedHostScanner;
        if (owner is null) return;
        await owner.CancelAndDrainAsync();
        if (ReferenceEquals(_guidedHostScanner, owner)) _guidedHostScanner = null;
    }

    private async Task CancelAndDrainGuidedInvitationOwnedAsync(
        GuidedPairingRequest request, LanInvitationPairingProposal? proposal)
    {
        await DrainGuidedHostScannerAsync();
        // One 20-second deadline is shared by both cancellation calls rather than giving each its
        // own.
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        if (proposal is not null)
            await _lanSync.CancelInvitationProposalAsync(proposal, deadline.Token);
        await _lanSync.CancelUnresolvedInvitationProofsAsync(deadline.Token);
    }

    /// <summary>
    /// The ??= makes repeated calls share one drain task. When a restart is required, it only waits
    /// on any running maintenance task.
    /// </summary>
    internal Task SuspendCancelGuidedForLifecycleAsync()
    {
        _guidedHostLifecycleSuspended = true;
        if (TabletPcRestartRequired)
            return _guidedHostLifecycleDrain ??= _guidedHostMaintenanceTask ?? Task.CompletedTask;
        // Fast path used when nothing is owned. The cached drain stays null, which lets resume
        // proceed.
        if (!_guidedPairingOpen && _guidedHostScanner is null && !_guidedHostBackgroundPaused &&
            _guidedHostMaintenanceTask is null && !_guidedHostDrainFailed)
            return Task.CompletedTask;
        return _guidedHostLifecycleDrain ??= SuspendCancelGuidedHostCoreAsync();
    }

    private async Task SuspendCancelGuidedHostCoreAsync()
    {
        try
        {
            await CancelGuidedPairingAsync();
            await DrainGuidedHostScannerAsync();
            var maintenance = _guidedHostMaintenanceTask;
            if (maintenance is not null)
            {
                var maintenanceCancellation = _guidedHostMaintenanceCancellation;
                maintenanceCancellation?.Cancel();
                // Cancellation is swallowed only when this token was cancelled. Any other fault
                // reaches the catch and marks the drain as failed.
                try { await maintenance; }
                catch (OperationCanceledException) when (maintenanceCancellation?.IsCancellationRequested == true) { }
            }
            // A pause still held after cancelling pairing and maintenance is treated as a failure
            // rather than being left silently.
            if (_guidedHostDrainFailed || _guidedHostBackgroundPaused)
                throw new InvalidOperationException("An unresolved maintenance owner must remain foreground-owned.");
        }
        catch (Exception error)
        {
            _guidedHostDrainFailed = true;
            await RecordGuidedHostDrainFailureAsync(error);
            throw;
        }
    }

    /// <summary>
    /// Runs operation on the thread pool as the single maintenance owner. It is rejected while
    /// guided pairing, a failed drain or a lifecycle suspension is active.
    /// </summary>
    internal Task RunMainPageMaintenanceOwnedAsync(
        Func<CancellationToken, Task> operation, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(operation);
        if (_guidedHostMaintenanceTask is not null || _guidedPairingOpen || _guidedHostDrainFailed || _guidedHostLifecycleSuspended)
            throw new InvalidOperationException("A maintenance or guided owner is already active.");
        // With asynchronous continuations, awaiters do not run inline inside TrySetResult on the
        // worker thread before the finally block clears the fields.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The linked source lets both the caller's token and lifecycle suspend cancel the
        // operation.
        var lifetime = _guidedHostMaintenanceCancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
        _guidedHostMaintenanceTask = completion.Task;
        // CancellationToken.None ensures the wrapper always starts, so the completion is always
        // set.
        _ = Task.Run(async () =>
        {
            try { await operation(lifetime.Token); completion.TrySetResult(); }
            catch (Exception error) { completion.TrySetException(error); }
            finally
            {
                lock (_fieldPersistenceGate)
                {
                    // The fields are cleared only if they still belong to this run, and this is
                    // done under _fieldPersistenceGate.
                    if (ReferenceEquals(_guidedHostMaintenanceTask, completion.Task))
                    {
                        _guidedHostMaintenanceTask = null;
                        _guidedHostMaintenanceCancellation = null;
                    }
                }
                lifetime.Dispose();
            }
        }, CancellationToken.None);
        return completion.Task;
    }

    /// <summary>
    /// Returns false while anything is still owned. A null drain or maintenance task passes,
    /// because the null-conditional comparison yields false. A faulted drain makes
    /// IsCompletedSuccessfully false, so false == false holds and resume is refused.
    /// </summary>
    internal bool TryResumeGuidedPairingForLifecycle()
    {
        if (TabletPcRestartRequired || _guidedHostDrainFailed || _guidedHostBackgroundPaused || _guidedPairingOpen ||
            _guidedHostScanner is not null || _restoringBackup || _guidedHostLifecycleDrain?.IsCompletedSuccessfully == false ||
            _guidedHostMaintenanceTask?.IsCompleted == false) return false;
        _guidedHostLifecycleSuspended = false;
        _guidedHostLifecycleDrain = null;
        _guidedHostMaintenanceTask = null;
        _guidedHostMaintenanceCancellation?.Dispose();
        _guidedHostMaintenanceCancellation = null;
        return true;
    }

    /// <summary>
    /// Runs the operation inline when already on the UI thread. Otherwise it dispatches the
    /// operation to the UI thread.
    /// </summary>
    private Task RunGuidedHostUiAsync(Func<Task> operation) =>
        Dispatcher.IsDispatchRequired ? Dispatcher.DispatchAsync(operation) : operation();

    /// <summary>
    /// Logs only the exception type name inside a fixed message, not the original exception or its
    /// text.
    /// </summary>
    private Task RecordGuidedHostDrainFailureAsync(Exception error) => _crashLog.RecordAsync(
        new InvalidOperationException($"Guided/maintenance drain failed ({error.GetType().Name}). Foreground ownership and resume guard are retained."));

    /// <summary>
    /// Available on WinUI only after the desktop interface exists. Nested calls on the same thread
    /// share one pass and increment Depth. A call from a different thread while a pass is open gets
    /// null.
    /// </summary>
    private IDisposable? BeginDesktopPresentationPass()
    {
        if (DeviceInfo.Platform != DevicePlatform.WinUI || _interfaceLeft is null) return null;
        var pass = _desktopPresentationPass;
        if (pass is not null && pass.ThreadId != Environment.CurrentManagedThreadId) return null;
        pass ??= _desktopPresentationPass = new();
        pass.Depth++;
        return new DesktopPresentationScope(this, pass);
    }

    /// <summary>
    /// Returns early on other platforms or once _interfaceLeft is set. The grid becomes a 72-unit
    /// header, a star content row and a 30-unit footer. Column 1 collapses to zero width.
    /// </summary>
    private void ConfigureDesktopInterface()
    {
        if (DeviceInfo.Platform != DevicePlatform.WinUI || _interfaceLeft is not null) return;
        _presentationState = WorkspaceInterfacePolicy.Migrate(_presentationState);
        _desktopPreviewHeight = null;
        AppRoot.RowDefinitions.Clear();
        AppRoot.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
        Grid.SetRow(MainContentGrid, 0);
        MainContentGrid.Padding = 0;
        MainContentGrid.ColumnSpacing = 0;
        MainContentGrid.RowDefinitions.Clear();
        foreach (var height in new[] { new GridLength(72), GridLength.Star, new GridLength(30) })
            MainContentGrid.RowDefinitions.Add(new RowDefinition { Height = height });
        MainContentGrid.ColumnDefinitions[1].Width = 0;
        Grid.SetRow(DocumentsPanel, 0);
        Grid.SetRowSpan(DocumentsPanel, 2);
        Grid.SetRow(PreviewPanel, 1);
        Grid.SetRow(SectorsPanel, 1);
        Grid.SetRowSpan(PreviewSplitter, 2);
        PreviewSplitter.ZIndex = 20;
        // Each of these borders loses padding, stroke, rounded shape and shadow, for a flat
        // desktop look.
        foreach (var border in new[] { DocumentsPanel, PreviewPanel, SectorsPanel, PreviewViewportBorder, TopCommandBar })
        {
            border.Padding = 0;
            border.StrokeThickness = 0;
            border.StrokeShape = new Rectangle();
            border.ClearValue(VisualElement.ShadowProperty);
        }
        ConfigureInterfaceHeader();
        ConfigureInterfaceLeftPanel();
        ConfigureInterfaceDepartments();
        ConfigureInterfacePreview();
        ConfigureInterfaceFooter();
        // AppRoot now has a single row, so every other child except the content grid and
        // navigation rail is placed in row 0.
        foreach (var child in AppRoot.Children.OfType<View>().Where(view => view != MainContentGrid && view != NavigationRail))
        {
            Grid.SetRow(child, 0);
            Grid.SetRowSpan(child, 1);
        }
        // Resizing reapplies the dimensions. Changes to the message text and to the preview size
        // trigger a refresh or reflow.
        MainContentGrid.SizeChanged += (_, _) => ApplyInterfaceDimensions();
        MessageLabel.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == Label.TextProperty.PropertyName) RefreshDesktopInterface();
        };
        PreviewSurface.SizeChanged += (_, _) => ReflowInterfacePreview();
        ApplyInterfaceDimensions();
        RefreshDesktopInterface();
    }

    /// <summary>
    /// Moves TopCommandBar into the header row across columns 2 and 3. It then builds a title block
    /// on the left and an auto-width command strip on the right.
    /// </summary>
    private void ConfigureInterfaceHeader()
    {
        DetachInterfaceView(TopCommandBar);
        Grid.SetRow(TopCommandBar, 0);
        Grid.SetColumn(TopCommandBar, 2);
        Grid.SetColumnSpan(TopCommandBar, 2);
        MainContentGrid.Children.Add(TopCommandBar);
        _interfaceTitle = InterfaceLabel("", 18, true, true);
        _interfaceTitle.AutomationId = "WorkspaceDocumentTitle";
        _interfaceSubtitle = InterfaceLabel("", 12, false, true);
        _interfaceSave = InterfaceLabel("", 11, false, true);
        var titleBlock = new VerticalStackLayout { Spacing = 4, VerticalOptions = LayoutOptions.Center };
        titleBlock.Children.Add(_interfaceTitle);
        titleBlock.Children.Add(_interfaceSubtitle);
        var commands = new HorizontalStackLayout { Spacing = 8, VerticalOptions = LayoutOptions.Center };
        commands.Children.Add(_interfaceSave);
        var workspaceButton = InterfaceButton("panels_top_left", "", (_, _) => SetInterfaceTab(1));
        ToolTipProperties.SetText(workspaceButton, "Field properties");
        MoveInterfaceView(DocumentListFocusButton, commands, 0); SetInterfaceIcon(DocumentListFocusButton, "focus", true);
        MoveInterfaceView(TopOpenSignedButton, commands, 0); SetInterfaceIcon(TopOpenSignedButton, "folder_check", true);
        MoveInterfaceView(TopEditButton, commands, 0); SetInterfaceIcon(TopEditButton, "pen_line", true);
        MoveInterfaceView(TopWorkflowButton, commands, 0); SetInterfaceIcon(TopWorkflowButton, "layers", true);
        // The workspace button goes at index 1 of the command strip, after whatever sits at index
        // 0 once the moves above are done.
        commands.Children.Insert(1, workspaceButton);
        // Errors are shown to the user rather than rethrown. The editor sync is scheduled only
        // after the package is prepared successfully.
        _interfaceSend = InterfaceButton("tablet", "", async (_, _) =>
        {
            try { await PreparePackageAsync(); ScheduleEditorSync(); }
            catch (Exception error) { await ShowErrorAsync(error); }
        });
        _interfaceSend.WidthRequest = 180;
        _interfaceSend.HeightRequest = 40;
        _interfaceSend.AutomationId = "SendToDevices";
        _contextualCommandsHost = new Grid { WidthRequest = 112, VerticalOptions = LayoutOptions.Center };
        commands.Children.Add(_contextualCommandsHost);
        commands.Children.Add(_interfaceSend);
        _interfaceSignedSearch = CreateSignedDocumentSearchButton();
        commands.Children.Add(_interfaceSignedSearch);
        var headerGrid = new Grid { ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star }, new ColumnDefinition { Width = GridLength.Auto } }, Padding = new Thickness(24, 8), ColumnSpacing = 12 };
        headerGrid.Add(titleBlock);
        // Puts the command strip in column 1, row 0, the auto-width column of the header grid.
        Microsoft.Maui.Controls.GridExtensions.Add(headerGrid, commands, 1, 0);
        TopCommandBar.Content = headerGrid;
    }
}
