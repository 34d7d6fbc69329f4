using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Platform;
using Microsoft.Maui.Storage;
#if WINDOWS
using Windows.Storage.Pickers;
using WinRT.Interop;
#endif
using LANBEVIA.App.Platforms.Windows;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;
using LANBEVIA.App.Services;
using System.Security.Cryptography;
using System.Text.Json;

namespace LANBEVIA.App;

public partial class MainPage : ContentPage
{
#if WINDOWS
    internal void AttachWindowsTrayReceiver(Microsoft.UI.Xaml.Window window)
    {
        // The receiver is attached only once per page. Later calls do nothing.
        if (_windowsTrayReceiver is not null)
        {
            return;
        }
        _windowsTraySettings = new WindowsTrayReceiverSettings();
        WindowsTrayReceiverLifetime receiverLifetime = new(
            async token =>
            {
                // Receiving in the tray is refused until workspace recovery and the initial load
                // have run and no backup restore is underway. The receiver lifetime gets this as a
                // failed start.
                if (!_workspaceRecoveryCompleted
                    || !_workspaceInitialLoadStarted
                    || _restoringBackup)
                {
                    throw new InvalidOperationException(
                        "Finish opening the workspace before closing to the tray.");
                }
                await _lanSync.StartServerAsync(token);
            },
            RunWindowsReceiverMaintenanceAsync,
            async () =>
            {
                // Shutdown order matters. Guided pairing is cancelled first, then background sync
                // and both cloud archives are paused on the UI thread, so no new work starts while
                // the LAN server and in-flight commands drain.
                await MainThread.InvokeOnMainThreadAsync(async () =>
                    await CancelGuidedPairingAsync());
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    SuspendBackgroundSync();
                    _contextualCommands?.Cancel();
                    _googleArchive.SetPaused(true);
                    _dropboxArchive.SetPaused(true);
                });
                // The LAN server stops before the contextual commands and the field save are
                // awaited, so no incoming transfer can queue more work behind them.
                await _lanSync.StopServerAndDrainAsync();
                ContextualCommandsView? contextualCommands = _contextualCommands;
                if (contextualCommands is not null)
                {
                    await contextualCommands.DrainAsync();
                }
                Task<LANBEVIADocument>? fieldSave = _fieldSaveTask;
                if (fieldSave is not null)
                {
                    await fieldSave;
                }
                // This no-op exclusive run acts as a barrier: it can only enter once any sync
                // already holding the exclusive section has finished.
                await _sync.RunExclusiveAsync(
                    _ => Task.CompletedTask,
                    CancellationToken.None);
                // The running flags are polled every 50 ms until the archive uploads and output
                // delivery finish, because these flags are the only completion signal used here.
                while (_googleArchiveRunning ||
                    _dropboxArchiveRunning ||
                    _outputDeliveryRunning)
                {
                    await Task.Delay(50);
                }
                // The activation pipe is disposed last, so another launch can still reach this
                // instance until everything above has drained.
                WindowsTrayReceiverActivationPipe? activationPipe = _windowsActivationPipe;
                if (activationPipe is not null)
                {
                    await activationPipe.DisposeAsync();
                }
            });
        _windowsReceiverLifetime = receiverLifetime;

        _windowsTrayReceiver = WindowsTrayReceiver.Attach(
            window,
            _windowsTraySettings,
            receiverLifetime,
            visible =>
            {
                // Background sync resumes on show only when guided pairing could resume for this
                // lifecycle. Hiding the window always suspends sync.
                if (visible)
                {
                    if (TryResumeGuidedPairingForLifecycle())
                    {
                        ResumeBackgroundSync();
                    }
                }
                else
                {
                    SuspendBackgroundSync();
                }
            },
            () => LanguageCode(_language),
            exception => { });
        // The pipe identity comes from the workspace root folder, so a second launch activates the
        // instance that uses the same profile.
        string profileIdentity = WindowsTrayReceiverProfileIdentity
            .Create(_paths.RootFolder);
        _windowsActivationPipe = new WindowsTrayReceiverActivationPipe(
            profileIdentity,
            token => MainThread.InvokeOnMainThreadAsync(async () =>
            {
                // A cancelled activation must not bring the window back.
                token.ThrowIfCancellationRequested();
                await _windowsTrayReceiver.OpenAsync(token);
            }));
        SetReplacementPcTrayMaintenancePause(
            PauseWindowsReceiverMaintenanceAsync);
        // This runs without being awaited. ObserveActivationPipeAsync absorbs start failures, so
        // the attach itself never fails because of the pipe.
        _ = ObserveActivationPipeAsync(_windowsActivationPipe);
    }
#endif

    private static async Task ObserveActivationPipeAsync(
        WindowsTrayReceiverActivationPipe pipe)
    {
        try
        {
            await pipe.StartAsync();
        }
        catch (Exception)
        {
        }
    }

    private async Task RunWindowsReceiverMaintenanceAsync(
        CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            // This cheap check avoids taking the semaphore while the user is working, signing or
            // restoring, or while the editor cannot sync.
            if (Volatile.Read(ref _windowsMaintenancePaused) == 0
                && !IsWorkspaceActive
                && !_restoringBackup
                && !_signingInProgress
                && EditorCanSync())
            {
                await _windowsMaintenanceCycle.WaitAsync(token);
                try
                {
                    // This re-checks after taking the cycle semaphore, because a pause owner or a
                    // backup restore may have started while this loop waited. The continue still
                    // releases the semaphore in finally, and it skips the 30 s delay. The next
                    // pass then fails the outer check and waits normally.
                    if (Volatile.Read(ref _windowsMaintenancePaused) != 0
                        || _restoringBackup)
                    {
                        continue;
                    }
                    await _lanSync.EnsureRecurringWeeksAsync(token);
                    await _workflow
                        .EnsureSignedDocumentsInOutputFolderAsync(token);
                    await _googleArchive.FlushAsync(token);
                    await _dropboxArchive.FlushAsync(token);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception)
                {
                    // A failed cycle must not terminate the receiver control loop.
                }
                finally
                {
                    _windowsMaintenanceCycle.Release();
                }
            }
            await Task.Delay(TimeSpan.FromSeconds(30), token);
        }
    }

    private async Task<IAsyncDisposable> PauseWindowsReceiverMaintenanceAsync(
        CancellationToken token)
    {
        // Only one pause owner can exist at a time. The flag goes from 0 to 1 atomically, so a
        // second caller fails instead of nesting.
        if (Interlocked.CompareExchange(ref _windowsMaintenancePaused, 1, 0) != 0)
        {
            throw new InvalidOperationException(
                "Tray maintenance already has a pause owner.");
        }
        try
        {
            // Taking the cycle semaphore waits for any maintenance cycle in progress. The returned
            // pause object holds the semaphore until it is disposed.
            await _windowsMaintenanceCycle.WaitAsync(token);
            return new WindowsMaintenancePause(this);
        }
        catch
        {
            // If the wait is cancelled or fails, the flag is cleared again so maintenance is not
            // left paused with no owner.
            Volatile.Write(ref _windowsMaintenancePaused, 0);
            throw;
        }
    }

    private async Task StartWindowsReceiverLifetimeAsync()
    {
        WindowsTrayReceiverLifetime? lifetime = _windowsReceiverLifetime;
        // The lifetime starts at most once. Later calls after it has started do nothing.
        if (lifetime is not null && !lifetime.HasStarted)
        {
            await lifetime.StartAsync();
        }
    }

    private bool WindowsTrayReceiverEnabled() =>
        _windowsTraySettings?.KeepReceivingOnClose == true;

    private async Task ToggleWindowsTrayReceiverAsync()
    {
#if WINDOWS
        if (_windowsTrayReceiver is null
            || _windowsTraySettings is null
            || !await VerifyAdminPinAsync())
        {
            return;
        }

        await _windowsTrayReceiver.ApplySettingAsync(
            !_windowsTraySettings.KeepReceivingOnClose);
#endif
    }

    private string WordPreparationText(string text) =>
        CustomerUiText.Get(text, LanguageCode(_language));

    private OfficeDocumentPreparationService CreateReviewedOfficePreparation() =>
        new(reviewBeforeUse: (prepared, token) =>
            MainThread.InvokeOnMainThreadAsync(() =>
                WordPreparationReviewPage.ShowAsync(
                    prepared,
                    (int)_language,
                    _appSettings.LightModeEnabled,
                    page => Navigation.PushModalAsync(page),
                    () => Navigation.PopModalAsync(),
                    token)));

    private async Task<bool> PrepareSelectedWordForSigningAsync()
    {
        LANBEVIADocument? document = _selectedDocument;
        // The return value answers "is this a Word document on Windows", not "did preparation
        // succeed". It is true even when a preparation for the same id is already running, because
        // the Add below returns false for a duplicate id.
        if (DeviceInfo.Platform != DevicePlatform.WinUI
            || document is null
            || !OfficeDocumentPreparationService.IsWordDocument(document.WorkingCopyPath)
            || !_preparingWordDocuments.Add(document.Id))
        {
            return document is not null
                && DeviceInfo.Platform == DevicePlatform.WinUI
                && OfficeDocumentPreparationService.IsWordDocument(document.WorkingCopyPath);
        }

        try
        {
            // Confirmation is asked only when fields exist, because their placement does not carry
            // over to the rendered PDF pages.
            if (document.Areas.Count > 0
                && !await DisplayAlert(
                    WordPreparationText("Word document"),
                    WordPreparationText(
                        "Prepare this Word document as PDF? Existing fields must be placed again on the rendered pages."),
                    WordPreparationText("Prepare PDF"),
                    WordPreparationText("Cancel")))
            {
                DrawEmptyPreview();
                MessageLabel.Text = WordPreparationText("Word preparation cancelled.");
                return true;
            }

            MessageLabel.Text = WordPreparationText("Preparing Word document...");
            LANBEVIADocument prepared = await _wordSigning
                .PrepareExistingAsync(document.Id,
                    keepFields: false);
            // The user may have selected another document during conversion. In that case the
            // result is kept in storage but not shown.
            if (_selectedDocument?.Id != document.Id)
            {
                return true;
            }

            // The preview cache is cleared before the reload, so the rendered PDF replaces any
            // cached Word preview. The refresh skips saving so the stale editor state is not
            // written back.
            _selectedDocument = prepared;
            _previewService.ClearCache();
            _data = await _workflow.LoadAsync();
            await RefreshAsync(prepared.Id, saveFirst: false);
            ScheduleEditorSync();
            return true;
        }
        catch (Exception error)
        {
            // An error for a document that is no longer selected is not shown over the current
            // one.
            if (_selectedDocument?.Id != document.Id)
            {
                return true;
            }
            DrawEmptyPreview();
            await ShowErrorAsync(error);
            return true;
        }
        finally
        {
            _preparingWordDocuments.Remove(document.Id);
        }
    }

    private string WorkflowTitle => SafeText("Workflow", "Arbeitsablauf", "Munkafolyamat");
    private string NextFieldText => SafeText("Next field", "Nächstes Feld", "Következő mező");
    private string HandoverText => SafeText("Shift handover", "Schichtübergabe", "Műszakátadás");
    private string SwitchOperatorText => SafeText("Change operator", "Bediener wechseln", "Kezelőváltás");

    private string DepartmentProgressText(DepartmentWorkflowSummary summary) =>
        SafeText($"{summary.Completed} of {summary.Due} completed today · {summary.Exceptions} exceptions",
            $"{summary.Completed} von {summary.Due} heute erledigt · {summary.Exceptions} Ausnahmen",
            $"Ma {summary.Completed}/{summary.Due} kész · {summary.Exceptions} kivétel");

    private string DeliveryText(LANBEVIADocument document) =>
        WorkflowProgress.DeliveryStage(document, _data) switch
        {
            "OutputSaved" => SafeText("Saved to output folder", "Im Ausgabeordner gespeichert", "Kimeneti mappába mentve"),
            "PcReceived" => SafeText("Received by PC · output pending", "Am PC empfangen · Ausgabe ausstehend", "PC-re érkezett · mentés függőben"),
            "CloudStored" => SafeText("Stored in cloud · awaiting PC", "In Cloud gespeichert · wartet auf PC", "Felhőben tárolva · PC-re vár"),
            "SignedOnDevice" => SafeText("Signed on device · delivery unconfirmed", "Am Gerät unterschrieben · Empfang unbestätigt", "Eszközön aláírva · átvétel nem igazolt"),
            _ => SafeText("Not signed", "Nicht unterschrieben", "Nincs aláírva")
        };

    private async void OnWorkflowClicked(object? sender, EventArgs e)
    {
        // A single flag guards all workflow commands, so a second tap while one runs or while
        // signing is ignored.
        if (_signingInProgress || _workflowCommandRunning)
        {
            return;
        }
        _workflowCommandRunning = true;
        try
        {
            string documentAction = SafeText("Selected document", "Ausgewähltes Dokument", "Kijelölt dokumentum");
            string departmentAction = SafeText("Today's work", "Heutige Aufgaben", "Mai feladatok");
            string end = SafeText("End operator session", "Bedienersitzung beenden", "Kezelői munkamenet lezárása");
            string? action = await DisplayActionSheet(
                WorkflowTitle,
                Texts.Cancel,
                null,
                documentAction,
                departmentAction,
                HandoverText,
                SwitchOperatorText,
                end);
            // Data is reloaded after the choice, so every action below works on current workflow
            // state.
            _data = await _workflow.LoadAsync();
            if (action == documentAction)
            {
                await OpenSelectedWorkflowAsync();
            }
            else if (action == departmentAction)
            {
                await OpenDepartmentWorkflowAsync();
            }
            else if (action == HandoverText)
            {
                await OpenHandoverAsync();
            }
            else if (action == SwitchOperatorText)
            {
                await ChangeOperatorAsync();
            }
            else if (action == end)
            {
                _operatorSession.End();
                UpdateOperatorBanner();
            }
        }
        catch (Exception error)
        {
            await ShowErrorAsync(error);
        }
        finally
        {
            _workflowCommandRunning = false;
        }
    }

    private InfoListAction WorkflowAction(string title, Func<Task> command, bool primary = false) =>
        new(title, async () =>
        {
            if (_workflowCommandRunning || _signingInProgress)
            {
                return;
            }
            _workflowCommandRunning = true;
            try
            {
                await command();
            }
            catch (Exception error)
            {
                await ShowErrorAsync(error);
            }
            finally
            {
                _workflowCommandRunning = false;
            }
        }, primary);

    private async Task OpenSelectedWorkflowAsync()
    {
        if (!EnsureDocumentSelected()) return;
        Guid id = _selectedDocument!.Id;
        // Single throws if the selected id is no longer in the loaded data, and ShowErrorAsync
        // then reports it.
        LANBEVIADocument document = _data.Documents.Single(item => item.Id == id);
        // "Today" is the local date. Pending fields and the daily summary are computed against it.
        DateOnly today = DateOnly.FromDateTime(DateTime.Now);
        IReadOnlyList<SignatureArea> pending = WorkflowProgress.PendingFields(document, today);
        List<InfoListItem> rows = new()
        {
            new(DepartmentName(document.Sector), document.OriginalFileName),
            new(SafeText("Delivery", "Übertragung", "Átvitel"), DeliveryText(document)),
            new(SafeText("Tablet order", "Tablet-Reihenfolge", "Tablet-sorrend"), document.WorkflowOrder.ToString()),
            new(SafeText("Version", "Version", "Verzió"),
                document.IsPrivateDraft ? SafeText("Private draft", "Privater Entwurf", "Privát vázlat")
                : document.SupersededByDocumentId.HasValue ? SafeText("Previous version", "Vorherige Version", "Korábbi verzió")
                : SafeText("Current version", "Aktuelle Version", "Aktuális verzió"))
        };
        rows.AddRange(pending.Select(area => new InfoListItem(
            $"{AreaKindLabel(area.Kind)} · {Texts.PageLabel} {area.PageNumber}",
            SafeText("Required", "Erforderlich", "Kötelező"))));
        rows.AddRange(document.WorkflowExceptions.Select(item =>
            new InfoListItem(
                item.ResolvedAt is null
                    ? SafeText("Exception open", "Offene Ausnahme", "Nyitott kivétel")
                    : SafeText("Exception resolved", "Ausnahme geklärt", "Kivétel rendezve"),
                $"{item.WorkDate:d} · {item.Operator}: {item.Reason}" +
                (item.ResolvedAt is null ? "" : $" · {item.ResolvedBy}"))));

        var actions = new List<InfoListAction>
        {
            WorkflowAction(NextFieldText, async () => { await Navigation.PopModalAsync(); await NextRequiredFieldAsync(); }),
            WorkflowAction(SafeText("Cannot complete", "Nicht durchführbar", "Nem végezhető el"), () => ReportWorkflowExceptionAsync(id))
        };
        if (DeviceInfo.Platform == DevicePlatform.WinUI)
        {
            actions.Add(WorkflowAction(SafeText("Edit private draft", "Privaten Entwurf bearbeiten", "Privát vázlat szerkesztése"), async () =>
            {
                if (!await VerifyAdminPinAsync()) return;
                LANBEVIADocument draft = await _workflow.CreatePrivateDraftAsync(id);
                await Navigation.PopModalAsync();
                await RefreshAsync(draft.Id, saveFirst: false);
            }));
            if (document.IsPrivateDraft)
            {
                actions.Add(WorkflowAction(SafeText("Publish to tablets", "Für Tablets veröffentlichen", "Közzététel tabletekre"), async () =>
                {
                    if (!await VerifyAdminPinAsync()) return;
                    LANBEVIADocument published = await _workflow.PublishDraftAsync(id);
                    await Navigation.PopModalAsync();
                    await RefreshAsync(published.Id, saveFirst: false);
                    await FlushWhenOnlineAsync(includeLan: false);
                }, primary: true));
            }
            actions.Add(WorkflowAction(SafeText("Set signing order", "Signierreihenfolge", "Aláírási sorrend"), async () =>
            {
                if (!await VerifyAdminPinAsync()) return;
                string? value = await DisplayPromptAsync(
                    WorkflowTitle,
                    SafeText("Position (0–10000)", "Position (0–10000)", "Pozíció (0–10000)"),
                    Texts.Save,
                    Texts.Cancel,
                    initialValue: document.WorkflowOrder.ToString(),
                    keyboard: Keyboard.Numeric);
                if (value is null) return;
                // Accepts 0 through 10000 inclusive. For example, "10000" is stored, while
                // "10001", "-1" and non-numbers are rejected with the message.
                if (!int.TryParse(value, out int order) || order is < 0 or > 10000)
                {
                    throw new InvalidOperationException(
                        SafeText("Enter a number from 0 to 10000.", "Zahl von 0 bis 10000 eingeben.", "Adjon meg egy számot 0 és 10000 között."));
                }
                await _workflow.SetWorkflowOrderAsync(id, order);
                await Navigation.PopModalAsync();
                await RefreshAsync(id, saveFirst: false);
                await FlushWhenOnlineAsync(includeLan: false);
            }));
            actions.Add(WorkflowAction(SafeText("Replace template", "Vorlage ersetzen", "Sablon cseréje"), () => ReplaceWorkflowTemplateAsync(id)));
            actions.Add(WorkflowAction(SafeText("Fix readiness", "Bereitschaft prüfen", "Készenlét javítása"), async () =>
            {
                await Navigation.PopModalAsync();
                await OpenReadinessFixesAsync();
            }));
            if (document.WorkflowExceptions.Any(item => item.ResolvedAt is null))
            {
                actions.Add(WorkflowAction(SafeText("Resolve exception", "Ausnahme klären", "Kivétel rendezése"), async () =>
                {
                    if (!await VerifyAdminPinAsync()) return;
                    string? supervisor = await DisplayPromptAsync(
                        WorkflowTitle,
                        SafeText("Supervisor name", "Name der Aufsicht", "Felügyelő neve"),
                        Texts.Save, Texts.Cancel);
                    // A blank supervisor name cancels, so an exception is never resolved without a
                    // name.
                    if (string.IsNullOrWhiteSpace(supervisor)) return;
                    await _workflow.ResolveExceptionAsync(id, supervisor);
                    await Navigation.PopModalAsync();
                    await RefreshAsync(id, saveFirst: false);
                    await FlushWhenOnlineAsync(includeLan: false);
                }));
            }
        }
        await Navigation.PushModalAsync(new InfoListPage(WorkflowTitle, document.OriginalFileName, rows, actions: actions, closeText: Texts.Cancel));
    }

    private async Task ReplaceWorkflowTemplateAsync(Guid id)
    {
        if (!await VerifyAdminPinAsync()) return;
        FileResult? file = await FilePicker.Default.PickAsync(new PickOptions { FileTypes = CreateDocumentFileTypes() });
        if (file is null) return;
        LANBEVIADocument current = (await _workflow.LoadAsync()).Documents.Single(item => item.Id == id);
        // Existing fields are copied only when the new file's field layout matches. The prompt
        // appears only when fields would be lost.
        bool compatible = DocumentWorkflowService.FieldLayoutMatches(current.WorkingCopyPath, file.FullPath);
        if (!compatible && current.Areas.Count > 0 &&
            !await DisplayAlert(
                WorkflowTitle,
                SafeText("Page layout changed. Existing fields will not be copied.", "Seitenlayout geändert. Vorhandene Felder werden nicht übernommen.", "Az oldalelrendezés megváltozott. A mezők nem lesznek átmásolva."),
                Texts.Next, Texts.Cancel))
        {
            return;
        }
        // The new content goes into a private draft. The published version on the tablets stays
        // unchanged until the draft is published.
        LANBEVIADocument draft = await _workflow.CreatePrivateDraftAsync(id);
        LANBEVIADocument updated = await _workflow.ReplaceDocumentContentAsync(draft.Id, file.FullPath, compatible, CancellationToken.None);
        await Navigation.PopModalAsync();
        await RefreshAsync(updated.Id, saveFirst: false);
    }

    private async Task ReportWorkflowExceptionAsync(Guid id)
    {
        string? operatorName = await ChooseSignerNameAsync();
        // An empty operator or reason cancels the report without recording anything.
        if (string.IsNullOrWhiteSpace(operatorName)) return;
        string? reason = await DisplayPromptAsync(
            WorkflowTitle,
            SafeText("Reason", "Grund", "Indok"),
            Texts.Save, Texts.Cancel, maxLength: 500);
        if (string.IsNullOrWhiteSpace(reason)) return;
        await _workflow.ReportExceptionAsync(id, operatorName, reason, DateOnly.FromDateTime(DateTime.Now));
        await Navigation.PopModalAsync();
        await RefreshAsync(id, saveFirst: false);
        if (DeviceInfo.Platform == DevicePlatform.Android) ShowAndroidSectorList();
        await FlushWhenOnlineAsync(includeLan: false);
    }

    private async Task OpenDepartmentWorkflowAsync()
    {
        // The active sector filter takes priority over the selected document's sector. The sheet
        // is shown only when neither gives a name.
        string sector = !string.IsNullOrWhiteSpace(_selectedSectorFilter)
            ? _selectedSectorFilter
            : _selectedDocument?.Sector ?? "";
        if (string.IsNullOrWhiteSpace(sector))
        {
            string? selected = await DisplayActionSheet(
                DepartmentWord(),
                Texts.Cancel,
                null,
                AllSectorNames().ToArray());
            if (selected is null || selected == Texts.Cancel) return;
            sector = selected;
        }
        DepartmentWorkflowSummary summary = WorkflowProgress.Department(
            _data.Documents.Where(document => DepartmentDisplay.NamesEqual(document.Sector, sector)),
            DateOnly.FromDateTime(DateTime.Now), _data);
        var actions = summary.Remaining
            .Select(document => WorkflowAction(document.OriginalFileName, async () =>
            {
                // On Android a document not available today only shows the reason and leaves the
                // list open.
                if (DeviceInfo.Platform == DevicePlatform.Android
                    && !IsDocumentAvailableOnTabletToday(document))
                {
                    await DisplayAlert(document.OriginalFileName, TabletDocumentAvailabilityReason(document), "OK");
                    return;
                }
                await Navigation.PopModalAsync();
                _selectedSectorFilter = sector;
                await RefreshAsync(document.Id, saveFirst: false);
                // Available documents on Android open in document mode. Every other case shows the
                // workflow details for the new selection.
                if (DeviceInfo.Platform == DevicePlatform.Android
                    && IsDocumentAvailableOnTabletToday(document))
                {
                    await ShowAndroidDocumentModeAsync();
                }
                else
                {
                    await OpenSelectedWorkflowAsync();
                }
            }))
            .ToArray();
        await Navigation.PushModalAsync(new InfoListPage(
            DepartmentName(sector),
            DepartmentProgressText(summary),
            summary.Remaining.Select(document => new InfoListItem(
                document.OriginalFileName,
                TabletDocumentAvailabilityReason(document))),
            actions: actions,
            closeText: Texts.Cancel));
    }
}
