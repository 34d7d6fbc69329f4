/*
 * Settings actions, checks and repair lists, guided pairing and the automatic LAN passes all
 * report through MessageLabel and read the shared _appSettings, _lanSync and _data state. Settings
 * that need admin rights ask VerifyAdminPinAsync first and change nothing when the PIN fails. Most
 * tools push an InfoListPage modal whose actions pop it and then open the next page, or reopen the
 * same list with fresh data. Guided pairing keeps its lifetime, QR attempt and open flag in
 * fields, sets them before the session starts and clears them once its completion source finishes.
 * The LAN pass takes one branch on the hub PC and another on a tablet.
 */
using System.Globalization;
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Sync;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;

namespace LANBEVIA.App;

// Settings actions, guided pairing, the automatic LAN passes and smaller preview helpers.
public partial class MainPage
{
    /// <summary>
    /// The stored text is split on commas, semicolons and line breaks, then trimmed, with empty
    /// entries dropped. Duplicates that differ only in case are also dropped, and the first
    /// spelling is kept: "Anna; anna,\nBen" gives Anna and Ben.
    /// </summary>
    private IReadOnlyList<string> OperatorNameList() => _appSettings.OperatorNames
        .Split([',', ';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Distinct(StringComparer.CurrentCultureIgnoreCase)
        .ToArray();

    private string OperatorNamesSummaryText()
    {
        var names = OperatorNameList();
        // An empty list shows the localized word for none instead of an empty string.
        return names.Count == 0 ? SafeText("None", "Keine", "Nincs") : string.Join(", ", names);
    }

    /// <summary>
    /// The names offered when a signer is chosen, entered comma separated.
    /// </summary>
    private async Task ConfigureOperatorNamesAsync()
    {
        if (!await VerifyAdminPinAsync()) return;
        var names = await DisplayPromptAsync(
            SafeText("Operator names", "Bedienernamen", "Kezelők neve"),
            SafeText("Names separated by commas.", "Namen durch Kommas getrennt.", "Nevek vesszővel elválasztva."),
            Texts.Save, Texts.Cancel, maxLength: 2000, initialValue: string.Join(", ", OperatorNameList()));
        // A null result is a cancel and changes nothing. An empty entry is not null, so it is
        // saved and clears the list.
        if (names is null) return;
        // The names are saved in a normalized comma-and-space form. Duplicates are kept in the
        // stored text and are only removed when OperatorNameList reads it.
        _appSettings.OperatorNames = string.Join(", ", names
            .Split([',', ';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        MessageLabel.Text = SafeText("Operator names", "Bedienernamen", "Kezelők neve") + ": " + OperatorNamesSummaryText();
    }

    private Task TogglePlacementGridAsync()
    {
        // This toggle asks for no admin PIN. The document is redrawn at once so the grid appears
        // or disappears without a refresh.
        _appSettings.PlacementGridEnabled = !_appSettings.PlacementGridEnabled;
        DrawSelectedDocument();
        MessageLabel.Text = _appSettings.PlacementGridEnabled
            ? SafeText("Placement grid shown.", "Platzierungsraster angezeigt.", "Elhelyezési rács megjelenítve.")
            : SafeText("Placement grid hidden.", "Platzierungsraster ausgeblendet.", "Elhelyezési rács elrejtve.");
        // The work is synchronous, so a completed Task is returned.
        return Task.CompletedTask;
    }

    private async Task ToggleTabletReleaseApprovalAsync()
    {
        if (!await VerifyAdminPinAsync()) return;
        _appSettings.RequireTabletRelease = !_appSettings.RequireTabletRelease;
        // The lists are refreshed with the selected document's id so that the new release rule
        // shows right away.
        await RefreshAsync(_selectedDocument?.Id, false);
        MessageLabel.Text = _appSettings.RequireTabletRelease
            ? SafeText("Tablets show released documents only.", "Tablets zeigen nur freigegebene Dokumente.", "A tabletek csak a jóváhagyott dokumentumokat mutatják.")
            : SafeText("Tablets show every ready document.", "Tablets zeigen alle bereiten Dokumente.", "A tabletek minden kész dokumentumot mutatnak.");
    }

    private async Task ConfigureOnlineReservationsAsync()
    {
        if (!await VerifyAdminPinAsync()) return;
        // The target state is the opposite of the current one, and it is worked out before the
        // prompt so the question matches the direction of the change.
        var enable = !_lanSync.OnlineReservationsEnabled;
        if (!await DisplayAlert(
                SafeText("Online reservations", "Online-Reservierungen", "Online foglalások"),
                enable
                    ? SafeText("Let tablets reserve recurring tasks on this PC?", "Tablets dürfen wiederkehrende Aufgaben auf diesem PC reservieren?", "Foglalhatnak a tabletek ismétlődő feladatokat ezen a PC-n?")
                    : SafeText("Stop online reservations?", "Online-Reservierungen beenden?", "Leállítja az online foglalásokat?"),
                Texts.Save, Texts.Cancel))
            return;
        // The change is applied only after the operator confirms the prompt.
        _lanSync.SetOnlineReservationsEnabled(enable);
        MessageLabel.Text = SafeText("Online reservations", "Online-Reservierungen", "Online foglalások") + ": "
            + (enable ? SafeText("On", "Ein", "Be") : SafeText("Off", "Aus", "Ki"));
    }

    private async Task OpenReservationReviewAsync()
    {
        // The LAN service's own methods are passed to the page as delegates, so the page lists,
        // reads and accepts reviews itself. The PIN delegate ignores its argument.
        var page = new ReservationReviewPage(_lanSync.ListReservationReviewsAsync, _lanSync.ReadReservationReviewAsync,
            _lanSync.AcceptReservationReviewAsync, _ => VerifyAdminPinAsync(), (int)_language, _appSettings.LightModeEnabled);
        await Navigation.PushModalAsync(page);
        // The list loads only after the page has been pushed.
        await page.RefreshAsync();
        await page.Completion;
        // The page is popped only if it is still the top modal, so no other modal is removed by
        // mistake.
        if (Navigation.ModalStack.LastOrDefault() == page) await Navigation.PopModalAsync();
    }

    /// <summary>
    /// Starts a new empty workspace for another PC; the app must restart to load it.
    /// </summary>
    private async Task ChangeTabletPcWorkspaceAsync()
    {
        // Returns without a message when there is no tablet workspace store or when the PIN check
        // fails.
        if (_tabletPcWorkspace is null || !await VerifyAdminPinAsync()) return;
        if (!await DisplayAlert(LanSyncTitleText(),
                SafeText("Connect this tablet to another PC? The current PC work stays saved.",
                    "Dieses Tablet mit einem anderen PC verbinden? Die Arbeit des aktuellen PCs bleibt gespeichert.",
                    "Másik PC-hez csatlakoztatja a tabletet? A jelenlegi PC munkája mentve marad."),
                Texts.Next, Texts.Cancel))
            return;
        // The current peer PC name and the language code are passed to the new workspace. It
        // becomes the selected one, but it loads only after a restart.
        _tabletPcWorkspace.CreateAndSelect(_lanSync.PeerStatus.PcName, LanguageCode(_language));
        await ShowTabletPcRestartAsync();
    }

    /// <summary>
    /// Switches to the saved work of another PC, with that workspace's PIN when it has one.
    /// </summary>
    private async Task OpenSavedTabletPcWorkspacesAsync()
    {
        if (_tabletPcWorkspace is null) return;
        // The active workspace is left out, so the sheet offers only other PCs.
        var entries = _tabletPcWorkspace.SavedWorkspaces.Where(entry => entry.Id != _tabletPcWorkspace.ActiveId).ToArray();
        if (entries.Length == 0)
        {
            await DisplayAlert(LanSyncTitleText(), SafeText("No other PC work is saved.", "Keine weitere PC-Arbeit gespeichert.", "Nincs más mentett PC-munka."), "OK");
            return;
        }
        // An entry without a name is captioned with the first eight hex digits of its id in "N"
        // format, which has no hyphens.
        string Caption(TabletPcWorkspaceEntry entry) => string.IsNullOrWhiteSpace(entry.Name) ? entry.Id.ToString("N")[..8] : entry.Name;
        var choice = await DisplayActionSheet(LanSyncTitleText(), Texts.Cancel, null, entries.Select(Caption).ToArray());
        // The choice is matched back by its caption, so when two entries share a caption the first
        // one wins. A choice that matches no caption ends the method.
        if (entries.FirstOrDefault(entry => Caption(entry) == choice) is not { } selected) return;
        string? pin = null;
        // A PIN is asked only for a workspace that requires one. Cancelling the prompt leaves the
        // current workspace selected.
        if (_tabletPcWorkspace.RequiresPin(selected.Id))
        {
            pin = await DisplayPromptAsync(AdminPinTitleText(), AdminPinPromptText(), "OK", Texts.Cancel, "PIN");
            if (pin is null) return;
        }
        _tabletPcWorkspace.Select(selected.Id, pin: pin);
        await ShowTabletPcRestartAsync();
    }

    private Task ShowTabletPcRestartAsync()
    {
        // The automatic cloud sync loop is stopped before the restart page is shown. The page's
        // action quits the application so the newly selected workspace loads on the next start.
        StopAutoCloudSyncLoop();
        return Navigation.PushModalAsync(new TabletPcRestartPage((int)_language, () =>
        {
            // When Application.Current is null, nothing quits.
            Application.Current?.Quit();
            return Task.CompletedTask;
        }));
    }

    /// <summary>
    /// Each pop is awaited before the stack is checked again, and the loop ends when no modal is
    /// left.
    /// </summary>
    private async Task PopAllModalsAsync()
    {
        while (Navigation.ModalStack.Count > 0) await Navigation.PopModalAsync();
    }

    /// <summary>
    /// The completion callback here does nothing.
    /// </summary>
    private Task OpenHealthCheckAsync() => RunHealthCheckAsync(_ => Task.CompletedTask);

    /// <summary>
    /// Shows a fresh health snapshot and hands it to the caller afterwards.
    /// </summary>
    private async Task RunHealthCheckAsync(Func<GarriLinHealthSnapshot, Task> completed)
    {
        var language = _language.ToString();
        // The snapshot is taken before the page opens, so the page shows the state at that moment.
        var health = await _health.CreateSnapshotAsync();
        await Navigation.PushModalAsync(new InfoListPage(
            CustomerUiText.Get("Health check", language),
            CustomerUiText.Format("{0}/100", language, health.Score),
            [
                new("LAN", health.LanStatus),
                new("Cloud", health.CloudStatus),
                new(CustomerUiText.Get("Sync queue", language), $"{health.PendingSyncItems} pending | {health.FailedSyncItems} failed | {health.PendingConflicts} conflicts"),
                new(CustomerUiText.Get("Output folder", language), health.OutputFolder + " | " + (health.OutputFolderReady ? Texts.Ready : CustomerUiText.Get("Needs attention", language))),
                new(CustomerUiText.Get("App version", language), health.AppVersion + " build " + health.AppBuild),
                new(CustomerUiText.Get("Checked", language), CustomerUiText.FormatLocalDateTime(health.CheckedAt, language))
            ],
            null, null, CustomerUiText.Get("Close", language)));
        // The callback runs once the push has finished, not when the page is closed.
        await completed(health);
    }

    private Task OpenWorkflowTestAsync() => RunWorkflowTestAsync(_ => Task.CompletedTask);

    /// <summary>
    /// Runs the self test and lists each check; the action runs it again.
    /// </summary>
    private async Task RunWorkflowTestAsync(Func<GarriLinSelfTestReport, Task> completed)
    {
        // The subtitle stays in the status line while the self test runs.
        MessageLabel.Text = WorkflowTestSubtitleText();
        var report = await _selfTest.RunAsync();
        // The status line shows the overall result before the list of checks opens.
        MessageLabel.Text = WorkflowTestTitleText() + ": " + (report.Passed ? Texts.Ready : CustomerUiText.Get("Needs attention", _language.ToString()));
        await Navigation.PushModalAsync(new InfoListPage(
            WorkflowTestTitleText(),
            WorkflowTestSubtitleText(),
            report.Items.Select(item => new InfoListItem(item.Name, (item.Passed ? "OK" : "Failed") + " | " + item.Detail)).ToArray(),
            null,
            [new InfoListAction(CustomerUiText.Get("Sync now", _language.ToString()), ReturnToWorkflowTestAsync, true)],
            CustomerUiText.Get("Close", _language.ToString())));
        // As with the health check, the callback runs after the page has been pushed.
        await completed(report);
    }

    /// <summary>
    /// Moves every field of the selected or of all documents by the entered percentages.
    /// </summary>
    private async Task OpenPdfAlignmentCalibrationAsync()
    {
        // The selection is captured now, so the apply and report actions act on this document even
        // if the selection changes later.
        var selected = _selectedDocument;
        async Task ApplyAsync(IReadOnlyList<LANBEVIADocument> documents)
        {
            // The value is parsed in the current culture, and anything beyond the limit is
            // rejected. "2,5" under a German culture gives 2.5, returned as 0.025. "12" with a
            // limit of 10 gives null.
            static double? Percent(string? value, double limit) =>
                double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out var parsed) && Math.Abs(parsed) <= limit
                    ? parsed / 100 : null;
            // The prompts come in the order horizontal, vertical, scale. A cancel or an invalid
            // entry stops at that prompt, so no later prompt is shown and no field moves.
            if (Percent(await DisplayPromptAsync(PdfHorizontalCorrectionPrompt()), 10) is not { } x
                || Percent(await DisplayPromptAsync(PdfVerticalCorrectionPrompt()), 10) is not { } y
                || Percent(await DisplayPromptAsync(PdfScaleCorrectionPrompt()), 20) is not { } scale)
                return;
            var changed = 0;
            // The same scale is used for both axes: an entry of -5 becomes 1 + (-0.05) = 0.95. The
            // counts of changed fields are added up across all documents.
            foreach (var document in documents)
                changed += await _workflow.RecalibrateFieldsAsync(document.Id, x, y, 1 + scale, 1 + scale);
            // The calibration screen is closed before the refresh, so the status line shows on the
            // main page.
            await Navigation.PopModalAsync();
            await RefreshAsync(_selectedDocument?.Id);
            ScheduleEditorSync();
            MessageLabel.Text = PdfAlignmentCorrectedMessageText(changed);
        }
        // With no document selected, the selected-document and report actions do nothing. Applying
        // to all documents still works.
        await ShowCustomerInfoScreenAsync(PdfCalibrationScreen(
            selected,
            selected is null ? "" : DepartmentName(selected.Sector),
            () => selected is null ? Task.CompletedTask : ApplyAsync([selected]),
            () => ApplyAsync(_data.Documents),
            async () =>
            {
                await Navigation.PopModalAsync();
                await CreateDemoWorkflowAsync();
            },
            async () =>
            {
                if (selected is null) return;
                var path = await _workflow.CreateAlignmentReportAsync(selected.Id);
                MessageLabel.Text = AlignmentReportStatusText(path);
                await DisplayAlert(PdfCalibrationTitleText(), AlignmentReportCreatedText(path), "OK");
            }));
    }

    /// <summary>
    /// The start-of-day checks: output folder, connections, waiting uploads and today's work.
    /// </summary>
    private async Task OpenDailyChecklistAsync()
    {
        // The output folder readiness check runs before the counts are taken.
        await CheckOutputFolderReadinessAsync(false);
        var language = _language.ToString();
        // Items still in progress count as pending.
        var pending = _data.SyncQueue.Count(item => item.State is SyncState.Pending or SyncState.InProgress);
        var failed = _data.SyncQueue.Count(item => item.State == SyncState.Failed);
        await Navigation.PushModalAsync(new InfoListPage(
            DailyChecklistTitleText(),
            CustomerUiText.FormatLocalDateTime(DateTimeOffset.Now, language),
            [
                new(CustomerUiText.Get("Output folder", language), _paths.GetSignedRootFolder(_data.SignedRootFolder)),
                new("LAN", LanStatusText()),
                new("Cloud", CloudStatusText()),
                new(CustomerUiText.Get("Sync queue", language), $"{pending} pending | {failed} failed"),
                new(CustomerUiText.Get("Ready", language), _data.Documents.Count(IsDocumentAvailableOnTabletToday).ToString()),
                new(CustomerUiText.Get("Signed", language), _data.Documents.Count(IsSignedToday).ToString())
            ],
            null,
            [new InfoListAction(CustomerUiText.Get("Sync now", language), async () =>
            {
                // After a forced flush, the list is popped and built again so the counts are
                // recomputed.
                await FlushWhenOnlineAsync(true, forceSync: true);
                await Navigation.PopModalAsync();
                await OpenDailyChecklistAsync();
            }, true)],
            CustomerUiText.Get("Close", language)));
    }

    /// <summary>
    /// Lists the failed uploads and open conflicts with the repairs for them.
    /// </summary>
    private async Task OpenSyncRepairAssistantAsync()
    {
        // The data is reloaded first so the rows reflect the latest queue and conflicts.
        _data = await _workflow.LoadAsync();
        // Failed queue items come first, then pending conflicts. When there are neither, one row
        // shows the LAN and cloud status instead of an empty list.
        var rows = _data.SyncQueue.Where(item => item.State == SyncState.Failed)
            .Select(item => new InfoListItem(QueueItemTitle(item), QueueItemDetail(item)))
            .Concat(_data.SyncConflicts.Where(conflict => conflict.Resolution == "Pending")
                .Select(conflict => new InfoListItem("Conflict: " + conflict.LocalFileName, conflict.Source)))
            .DefaultIfEmpty(new InfoListItem(LanStatusText(), CloudStatusText()))
            .ToArray();
        // Closes the assistant and opens it again, so it is rebuilt from freshly loaded data after
        // each repair.
        async Task ReopenAsync()
        {
            await Navigation.PopModalAsync();
            await OpenSyncRepairAssistantAsync();
        }
        await Navigation.PushModalAsync(new InfoListPage(SyncRepairTitleText(), LanStatusText(), rows, null,
            [
                new InfoListAction("Retry failed sync", async () =>
                {
                    // Failed items are queued again, and a forced flush sends them before the list
                    // is rebuilt.
                    await _sync.RetryFailedAsync();
                    await FlushWhenOnlineAsync(forceSync: true);
                    await ReopenAsync();
                }, true),
                new InfoListAction("Keep local for conflicts", async () =>
                {
                    await _workflow.ResolveConflictsKeepLocalAsync();
                    await ReopenAsync();
                }),
                new InfoListAction(ConnectionRepairText.Title((int)_language), async () =>
                {
                    // The assistant is closed before the connection repair opens, so the two pages
                    // are not stacked.
                    await Navigation.PopModalAsync();
                    await OpenConnectionRepairAsync();
                })
            ],
            "Close"));
    }

    /// <summary>
    /// After a manual sync: when uploads still fail or the PC is not reached, the repair assistant
    /// opens; otherwise the state is shown when asked for.
    /// </summary>
    private async Task RunMobileRemediationAssistantAsync(bool showWhenHealthy)
    {
        _data = await _workflow.LoadAsync();
        // Any failed upload, or a PC that is not connected in the UI's view, opens the repair
        // assistant.
        if (_data.SyncQueue.Any(item => item.State == SyncState.Failed) || !LanConnectedForUi)
        {
            await OpenSyncRepairAssistantAsync();
            return;
        }
        // When all is well, a message appears only if the caller asked for one.
        if (showWhenHealthy) await DisplayAlert(SyncRepairTitleText(), LanStatusText(), "OK");
    }

    /// <summary>
    /// Each action pops this tools page before it opens its target, so the target is not stacked on
    /// top of the tools list.
    /// </summary>
    private Task OpenAdvancedToolsAsync() => Navigation.PushModalAsync(new InfoListPage(
        SafeText("Advanced tools", "Erweiterte Werkzeuge", "Speciális eszközök"),
        "",
        [],
        null,
        [
            new InfoListAction(NavDiagnosticsText(), async () => { await Navigation.PopModalAsync(); await OpenDiagnosticsAsync(); }),
            new InfoListAction("Sync dashboard", async () => { await Navigation.PopModalAsync(); await OpenSyncDashboardAsync(); }),
            new InfoListAction(CustomerUiText.Get("Health check", _language.ToString()), async () => { await Navigation.PopModalAsync(); await OpenHealthCheckAsync(); }),
            new InfoListAction(WorkflowTestTitleText(), async () => { await Navigation.PopModalAsync(); await OpenWorkflowTestAsync(); }),
            new InfoListAction(PdfCalibrationTitleText(), async () => { await Navigation.PopModalAsync(); await OpenPdfAlignmentCalibrationAsync(); }),
            new InfoListAction(SyncRepairTitleText(), async () => { await Navigation.PopModalAsync(); await OpenSyncRepairAssistantAsync(); }),
            new InfoListAction(SupportPackageTitleText(), async () => { await Navigation.PopModalAsync(); await ExportSupportPackageAsync(); })
        ],
        CustomerUiText.Get("Close", _language.ToString())));

    /// <summary>
    /// Gives confirmed areas over all areas: 3 of 5 confirmed is "3/5", and a document with no
    /// areas is "0/0".
    /// </summary>
    private static string CustomerTableState(LANBEVIADocument document) =>
        $"{document.Areas.Count(area => AreaIsConfirmed(document, area))}/{document.Areas.Count}";

    /// <summary>
    /// Cancels an open guided pairing and waits until its pages have closed and its work drained.
    /// </summary>
    private async Task CancelGuidedPairingAsync()
    {
        // This returns at once when no pairing is open. Otherwise it polls every 20 ms until the
        // finally block of the open attempt clears _guidedPairingOpen.
        _guidedPairingLifetime?.Cancel();
        while (_guidedPairingOpen) await Task.Delay(20);
    }

    /// <summary>
    /// Guided pairing from the settings: one attempt at a time; returns the committed outcome or
    /// null when it was cancelled.
    /// </summary>
    private async Task<GuidedPairingOutcome?> OpenGuidedPairingFromSettingsAsync()
    {
        // A second attempt, or one while pairing blocks the background resume, is refused with
        // null.
        if (_guidedPairingOpen || GuidedPairingBlocksBackgroundResume) return null;
        // The token source is kept in a field so CancelGuidedPairingAsync can reach it.
        var lifetime = _guidedPairingLifetime = new CancellationTokenSource();
        // Continuations run asynchronously, so code awaiting the outcome does not run inline on
        // whichever thread sets the result.
        var completion = new TaskCompletionSource<GuidedPairingOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);
        // "Scan invitation QR" reads the QR before any PC is known; the attempt hands that credential
        // to the pairing page's QR step once, instead of asking for a second scan.
        var qrAttempt = _guidedPairingQrAttempt = new GuidedPairingQrAttempt();
        // The scan-first delegate is given no PC, because no PC is known before the invitation QR
        // has been read.
        _guidedPairingScanFirst = async token => await ScanGuidedInvitationOwnedAsync(null!, token);
        // The first hook pauses the normal flow: automatic cycle, sync gate, sync and LAN sync. It
        // runs the draft-store work inside the cloud sync's exclusive section. The second hook
        // reads the QR through this attempt, and the third cancels and drains invitation scans.
        var hooks = new GuidedPairingHostHooks(
            token => GuidedPairingNormalFlowPause.AcquireAsync(_automaticSyncCycle, _syncGate, _sync, _lanSync,
                owned => PauseGuidedHostBackgroundCoreAsync(owned, false),
                (owned, ct) => _cloudSync.RunExclusiveAsync(cloudToken => _draftStore.RunExclusiveAsync(owned, cloudToken), ct),
                token),
            async (pc, token) => (await qrAttempt.ReadAsync(pc, async scanToken => await ScanGuidedInvitationOwnedAsync(pc, scanToken), token))!,
            CancelAndDrainGuidedInvitationOwnedAsync);
        // The open flag is set before the session starts, so a concurrent call is refused and a
        // cancel waits.
        _guidedPairingOpen = true;
        try
        {
            // The session is not awaited here. Its result comes only through the completion
            // source.
            _ = RunGuidedPairingSessionAsync(completion, hooks, (int)_language, _appSettings.LightModeEnabled,
                SigningComfort.Read().WorksiteTouch, lifetime);
            return await completion.Task;
        }
        finally
        {
            _guidedPairingOpen = false;
            _guidedPairingScanFirst = null;
            // Shared fields are cleared only if they still hold this attempt's objects. The token
            // source is disposed last.
            if (ReferenceEquals(_guidedPairingQrAttempt, qrAttempt)) _guidedPairingQrAttempt = null;
            if (ReferenceEquals(_guidedPairingLifetime, lifetime)) _guidedPairingLifetime = null;
            lifetime.Dispose();
        }
    }

    /// <summary>
    /// One guided pairing attempt: the production flow owns the PC, credential and document steps,
    /// the pairing page drives them, and a finished outcome is committed.
    /// </summary>
    private async Task<GuidedPairingOutcome> RunGuidedPairingAsync(GuidedPairingHostHooks hooks, int language, bool light,
        bool worksite, CancellationToken token)
    {
        // The device identity is made ready before the production flow starts.
        _lanSync.EnsureGuidedPairingDeviceIdentity(token);
        // The flow is disposed when the method leaves, including after a cancel or an exception.
        await using var flow = await GuidedPairingProductionFlow.StartAsync(_lanSync, hooks,
            ct => InvokeGuidedUiAsync(() => ChooseGuidedPcAsync(language, light, worksite, ct, _ => { })),
            (targets, ct) => InvokeGuidedUiAsync(() =>
            {
                var picker = new GuidedDocumentPickerPage(targets, language, light, worksite);
                return ShowGuidedChildPageAsync(picker, picker.Completion, picker.Cancel, ct);
            }),
            token);
        var page = new GuidedPairingPage(flow.Callbacks, DeviceInfo.Name, language, light, worksite);
        // The attempt is captured now because the field is cleared when the pairing ends.
        var qrAttempt = _guidedPairingQrAttempt;
        // Each change to the session is passed to the QR attempt, which hands a scanned credential
        // on to the QR step.
        page.Session.Changed += snapshot => qrAttempt?.Observe(page.Session, snapshot);
        var outcome = await InvokeGuidedUiAsync(() =>
            ShowGuidedChildPageAsync(page, page.Completion, () => _ = page.CancelAsync(), token));
        // Only a finished outcome is committed. A null outcome is returned without touching the
        // pairing state.
        if (outcome is not null) await flow.CommitAsync(outcome, token);
        return outcome;
    }

    /// <summary>
    /// The operation runs on the UI thread, called directly if the caller is already on it.
    /// </summary>
    private Task<T> InvokeGuidedUiAsync<T>(Func<Task<T>> operation) =>
        Dispatcher.IsDispatchRequired ? Dispatcher.DispatchAsync(operation) : operation();

    private void DispatchGuidedAction(Action action)
    {
        // Actions are queued to the UI thread when called from elsewhere, and run inline
        // otherwise.
        if (Dispatcher.IsDispatchRequired) Dispatcher.Dispatch(action);
        else action();
    }

    /// <summary>
    /// Closes the nearby pickers and pages opened after the given modal stack.
    /// </summary>
    private async Task PopToCurrentAsync(Task cancelled, HashSet<Page> existing)
    {
        // New-PC pickers are cancelled first. Then every modal not in the recorded set is popped
        // from the top until a recorded page, or an empty stack, is reached.
        CancelNewPcPickers(existing);
        while (Navigation.ModalStack.LastOrDefault() is { } top && !existing.Contains(top))
            await Navigation.PopModalAsync();
    }

    /// <summary>
    /// The current language, light mode and worksite touch setting are passed to the QR PC
    /// confirmation.
    /// </summary>
    private Task<NearbyPcSelection?> ValidateScanFirstAsync(NearbyPcSelection candidate, CancellationToken token) =>
        ConfirmGuidedQrPcAsync(candidate, (int)_language, _appSettings.LightModeEnabled,
            SigningComfort.Read().WorksiteTouch, token);

    /// <summary>
    /// Holds the received-document revision at the last hub refresh. It starts at 0.
    /// </summary>
    private long _refreshedReceivedRevision;

    /// <summary>
    /// Automatic LAN step: the tablet sends its queue and pulls from its PC; the PC files incoming
    /// signed work into the output folder and keeps the recurring weeks current.
    /// </summary>
    private async Task RunAutomaticLanSyncAsync(CancellationToken token)
    {
        // On the hub, recurring weeks are kept current and signed work is filed, and then the
        // method returns without any tablet steps.
        if (_lanSync.IsHub)
        {
            await _lanSync.EnsureRecurringWeeksAsync(token);
            // The delivery flag is cleared in the finally block, so it also resets when delivery
            // throws.
            _outputDeliveryRunning = true;
            int delivered;
            try { delivered = await _workflow.EnsureSignedDocumentsInOutputFolderAsync(token); }
            finally { _outputDeliveryRunning = false; }
            // Work the server received from tablets since the last refresh shows without leaving the page.
            var received = _lanSync.ReceivedDocumentRevision;
            // With nothing delivered and a revision of 7 against a stored 5, the page refreshes
            // and 7 is stored. The next pass, still at 7, skips the refresh.
            if (delivered > 0 || received != _refreshedReceivedRevision)
            {
                _refreshedReceivedRevision = received;
                await RefreshAsync(_selectedDocument?.Id, false);
            }
            return;
        }
        // A tablet takes part only while it is online and knows its PC's address.
        if (!_networkStatus.IsOnline || !_lanSync.HasPeerAddress) return;
        // Work that failed while the PC was unreachable is sent again once the PC answers.
        await _sync.ResumeAfterConnectionRecoveryAsync(token);
        // Pending items are flushed before pulling, so the PC has the tablet's work before it
        // sends its own.
        await _sync.FlushPendingAsync(token);
        var pulled = await _lanSync.PullFromPeerAsync(token);
        // The sync time is recorded even when nothing was pulled.
        RecordMobileSyncTimestamp();
        if (pulled > 0) await RefreshAsync(_selectedDocument?.Id, false);
        UpdateMobileSyncStatus();
    }

    /// <summary>
    /// Runs the LAN step unless a tablet has a document open for signing.
    /// </summary>
    private Task RunIncomingTabletSyncAsync(Func<CancellationToken, Task> runLanSync, CancellationToken token) =>
        TabletSigningDocumentOpen ? Task.CompletedTask : runLanSync(token);

    /// <summary>
    /// Checks the PC link of a tablet, which also reports departments and settings changed on the
    /// PC, unless department settings are being shown.
    /// </summary>
    private async Task RunDepartmentMetadataTickAsync(CancellationToken cancellation)
    {
        // Hubs, tablets without a peer address, open department settings and a check already
        // running all skip this tick.
        if (_lanSync.IsHub || !_lanSync.HasPeerAddress || _departmentSettingsSync.IsOpen || _departmentMetadataRunning) return;
        _departmentMetadataRunning = true;
        try { await _lanSync.CheckPeerAsync(cancellation); }
        finally { _departmentMetadataRunning = false; }
        // The status is updated only after a check that did not throw. An exception leaves it
        // unchanged and propagates.
        UpdateMobileLanStatus();
    }

    /// <summary>
    /// A change notice from the PC: the tablet pulls and shows the new state, unless a document is
    /// open for signing or the workspace is busy (then false: the caller retries).
    /// </summary>
    private async Task<bool> SynchronizeLanChangeAsync(bool quiet, bool showErrors, CancellationToken token)
    {
        // False asks the caller to retry later, and nothing has been pulled at that point.
        if (!IsWorkspaceActive || _restoringBackup || _signingInProgress || TabletSigningDocumentOpen) return false;
        try
        {
            await PullLanDocumentsIfAvailableAsync(quiet, token);
            await RefreshAsync(_selectedDocument?.Id, false);
        }
        catch (Exception error) when (!showErrors && error is not OperationCanceledException)
        {
            // With showErrors off, any error except a cancellation is recorded as a cloud sync
            // failure and true is returned. Otherwise the exception propagates.
            MarkCloudSyncFailure(error);
        }
        return true;
    }

    /// <summary>
    /// Centres the signing field of the reference page once the page has its final height.
    /// </summary>
    private void PositionSigningReference(ScrollView scroll, Grid? referencePage, double referenceAspectRatio,
        Guid? areaId, double layoutTolerance, ref bool positioned)
    {
        // The method waits until the page height equals its width times the aspect ratio, within
        // the tolerance. The ref flag makes it run only once.
        if (positioned || referencePage is null || scroll.Height <= 0 || referencePage.Width <= 0
            || Math.Abs(referencePage.Height - referencePage.Width * referenceAspectRatio) > layoutTolerance)
            return;
        var area = _selectedDocument?.Areas.FirstOrDefault(candidate => candidate.Id == areaId);
        // Area coordinates are fractions of the page height. With the page at Y 40 and height
        // 1000, and an area at Y 0.6 with height 0.1, the centre is 40 + 650 = 690.
        var centre = referencePage.Y + referencePage.Height * (area is null ? 0.5 : area.Y + area.Height / 2);
        positioned = true;
        // With a 600-high scroll view, 690 scrolls to 390, with no animation. Zero is the lowest
        // offset.
        _ = scroll.ScrollToAsync(0, Math.Max(0, centre - scroll.Height / 2), false);
    }

    /// <summary>
    /// Earlier offsets are clamped to the current scroll range. Content 800 wide in a view 1000
    /// wide allows only an offset of 0.
    /// </summary>
    private static Task RestoreEditorZoomScrollAsync(ScrollView scroll, double previousScrollX, double previousScrollY) =>
        scroll.ScrollToAsync(
            Math.Clamp(previousScrollX, 0, Math.Max(0, scroll.ContentSize.Width - scroll.Width)),
            Math.Clamp(previousScrollY, 0, Math.Max(0, scroll.ContentSize.Height - scroll.Height)),
            false);
}
