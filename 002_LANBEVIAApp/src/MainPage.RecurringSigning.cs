using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Publications;
using LANBEVIA.Core.Storage;
using QRCoder;
using Microsoft.Maui.Controls;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
#if WINDOWS
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Text.Json;
using Windows.Graphics.Imaging;
using Windows.Storage.Pickers;
using WinPointerDeviceType = Windows.Devices.Input.PointerDeviceType;
using WinPointerPoint = Windows.UI.Input.PointerPoint;
using WinPointerUpdateKind = Windows.UI.Input.PointerUpdateKind;
#endif
namespace LANBEVIA.App;

public partial class MainPage : ContentPage
{
    private SignatureArea PreferredRecurringSignatureArea(SignatureArea? selected)
    {
        var task = _recurringSigningTask;
        if (task is null) return null;
        var active = task.Document.Areas.Where(area => task.ActiveAreaIds.Contains(area.Id)).ToArray();
        // A selected text field that is still active wins outright.
        if (selected is { Kind: SignatureAreaKind.Text } && active.Any(area => area.Id == selected.Id)) return selected;
        // Fallback order: a text field on the selected page, any text field, the selected
        // checkbox, then any checkbox. Returns null when nothing is active.
        return active.FirstOrDefault(area => area.Kind == SignatureAreaKind.Text && area.PageNumber == selected?.PageNumber)
            ?? active.FirstOrDefault(area => area.Kind == SignatureAreaKind.Text) ?? active.FirstOrDefault(area => area.Kind == SignatureAreaKind.Done && area.Id == selected?.Id) ?? active.FirstOrDefault(area => area.Kind == SignatureAreaKind.Done);
    }
    private SignatureArea[] RecurringSigningChecks()
    {
        var task = _recurringSigningTask;
        // Only checkboxes required by the current occurrence count, in reading order of page, then
        // top to bottom, then left to right. Single throws if the occurrence id is missing or
        // duplicated.
        return task is null ? Array.Empty<SignatureArea>() : task.Document.Areas
            .Where(area => area.Kind == SignatureAreaKind.Done && _data.RecurringTaskOccurrences.Single(item => item.Id == task.OccurrenceId).RequiredAreaIds.Contains(area.Id))
            .OrderBy(area => area.PageNumber).ThenBy(area => area.Y).ThenBy(area => area.X)
            .ToArray();
    }
    private bool ShouldShowRecurringCompletion()
    {
        var task = _recurringSigningTask;
        // Completion is shown only once the task is both completed and at a stage past signing;
        // other completed stages keep the signing view.
        return task?.IsCompleted == true &&
            task.Stage is
                RecurringTaskStage.WaitingForPc or
                RecurringTaskStage.ReceivedByPc;
    }
    private IReadOnlyList<SignatureArea> PendingSigningNavigationFields()
    {
        var task = _recurringSigningTask;
        // Outside a recurring task, pending fields come from the document's own workflow for
        // today's date.
        if (task is null) return _selectedDocument is null ? Array.Empty<SignatureArea>() : WorkflowProgress.PendingFields(_selectedDocument, DateOnly.FromDateTime(DateTime.Now));
        return task.Document.Areas
            .Where(area => task.ActiveAreaIds.Contains(area.Id))
            .OrderBy(area => area.PageNumber).ThenBy(area => area.Y).ThenBy(area => area.X)
            .ToArray();
    }
    private void UpdateRecurringSigningHeader()
    {
        var task = _recurringSigningTask;
        if (task is null) return;
        MobileDocumentTitleLabel.Text = task.TaskName;
        // Progress counts checks when the task has required checks, otherwise fields; for example
        // 3 of 5 required checks shows "3 / 5 checks".
        MobileDocumentCalendarLabel.Text = $"{task.ScheduledDate:dd.MM.yyyy} | {SafeText("Week", "KW", "Hét")} {task.WeekKey.IsoWeek} | {(task.RequiredCheckCount > 0 ? task.CompletedCheckCount : task.CompletedFieldCount)} / {(task.RequiredCheckCount > 0 ? task.RequiredCheckCount : task.RequiredFieldCount)} {(task.RequiredCheckCount > 0 ? SafeText("checks", "Prüfungen", "ellenőrzés") : SafeText("fields", "Felder", "mező"))}";
        MobileDocumentCalendarLabel.IsVisible = true; MessageLabel.Text = RecurringSigningStageText(task);
    }
    private string RecurringSigningStageText(RecurringTaskPresentationItem task) => task.Stage switch
    {
        RecurringTaskStage.ReceivedByPc => SafeText("Received by PC", "Vom PC empfangen", "A PC átvette") + (task.IsBackedUp ? " · " + SafeText("Backup verified", "Backup geprüft", "Biztonsági másolat ellenőrizve") : ""), RecurringTaskStage.WaitingForPc => SafeText("Completed · waiting for PC", "Abgeschlossen · wartet auf PC", "Kész · vár a PC-re"), RecurringTaskStage.NeedsReview => SafeText("Needs review", "Prüfung erforderlich", "Ellenőrzés szükséges"), RecurringTaskStage.Overdue => SafeText("Overdue", "Überfällig", "Lejárt"), RecurringTaskStage.Planned => SafeText("Planned", "Geplant", "Tervezett"), RecurringTaskStage.Missed => SafeText("Missed", "Nicht erledigt", "Elmaradt"), RecurringTaskStage.Closed => SafeText("Closed", "Abgeschlossen", "Lezárt"), RecurringTaskStage.PartiallyCompleted => SafeText("Partly completed", "Teilweise abgeschlossen", "Részben kész"), _ => SafeText("Due", "Fällig", "Esedékes")
    };
    /// <summary>
    /// The presentation cache is created lazily and queried for the presentation date, not the
    /// current clock.
    /// </summary>
    private IReadOnlyList<RecurringTaskPresentationItem> AvailableRecurringTasks(int departmentId) => (_recurringTaskPresentationCache ??= new()).ForDate(_data, _presentationLocalDate)
        .Where(task => task.WeekKey.DepartmentId == departmentId && task.Document.RecurringTasksEnabled &&
            _lanSync.PeerAllowsDepartment(_data, task.WeekKey.DepartmentId) && PublishedDocumentWithdrawalPolicy.CanStartNewWork(_data, task.Document) && DepartmentVisibilityPolicy.IsDocumentVisible(_data, task.Document.Sector) && !task.Document.TabletDisabled && (!_appSettings.RequireTabletRelease || task.Document.TabletReleaseApproved) &&
            DocumentAvailability.IsLocalCopyReady(task.Document)).ToArray();
    private async Task<bool> OpenTabletDepartmentTasksAsync(int departmentId, IReadOnlyList<LANBEVIADocument> sectorDocuments)
    {
        var tasks = AvailableRecurringTasks(departmentId);
        // False means there are no recurring tasks, so the caller can fall back to its ordinary
        // document list.
        if (tasks.Count == 0) return false;
        var page = new TabletWorkPage(DepartmentName(SectorName(departmentId)), tasks, sectorDocuments.Where(document => !document.RecurringTasksEnabled && IsDocumentAvailableOnTabletToday(document)).ToArray(), new TabletWorkLabels(SafeText("Today", "Heute", "Ma"), SafeText("Overdue", "Überfällig", "Lejárt"), SafeText("Back", "Zurück", "Vissza"), SafeText("Open", "Öffnen", "Megnyitás"), SafeText("checks", "Prüfungen", "ellenőrzés"), SafeText("Week", "KW", "Hét")) { Fields = SafeText("fields", "Felder", "mező") });
        await Navigation.PushModalAsync(page);
        // A dismissed page still returns true because the department view was handled.
        var choice = await page.Result; if (choice is null) return true;
        // Data is reloaded after the modal so the chosen occurrence or document reflects changes
        // made while it was open.
        _data = await _workflow.LoadAsync();
        if (choice.OccurrenceId is { } occurrenceId)
        {
            OpenRecurringTaskProjection(occurrenceId);
        }
        else
        {
            // A plain document choice clears any recurring context so the header and opacity logic
            // treat it as a normal document.
            _recurringOccurrenceId = null; _recurringSigningTask = null;
            _selectedDocument = _data.Documents.SingleOrDefault(document => document.Id == choice.DocumentId);
            _selectedAreaId = PreferredAreaIdForDocument(_selectedDocument);
        }
        if (_selectedDocument is null) return true;
        await ShowAndroidDocumentModeAsync(); RefreshDocuments(_selectedDocument.Id); UpdateRecurringSigningHeader();
        var field = _selectedDocument.Areas.FirstOrDefault(area => area.Id == _selectedAreaId);
        if (field is not null) await JumpToPreviewPageAsync(field.PageNumber);
        return true;
    }
    private async Task PresentSavedRecurringTaskAsync(RecurringTaskPresentationItem capturedTask)
    {
        _data = await _workflow.LoadAsync();
        QueueAutomaticBackupIfEnabled();
        // If the user moved to another task or document while the save ran, state is reconciled
        // without redrawing or jumping the preview.
        if (_recurringOccurrenceId != capturedTask.OccurrenceId ||
            _selectedDocument?.Id != capturedTask.Document.Id) { ReconcileRecurringSigningTask(); return; }
        ReconcileRecurringSigningTask();
        var task = _recurringSigningTask;
        if (task is null) return;
        if (ShouldShowRecurringCompletion()) { UpdateRecurringSigningHeader(); ShowAndroidSignedComplete(task.Document); return; }
        RefreshDocuments(task.Document.Id); UpdateRecurringSigningHeader();
        // The jump is made only if the same task and document are still selected after the awaits
        // above.
        if (_recurringOccurrenceId == task.OccurrenceId && _selectedDocument?.Id == task.Document.Id && _selectedDocument.Areas.FirstOrDefault(field => field.Id == _selectedAreaId) is { } selectedField) await JumpToPreviewPageAsync(selectedField.PageNumber);
    }

    private async Task ConfigureRecurringSigningAsync(LANBEVIADocument document)
    {
        // This guard prevents a second configuration or one that would overlap a signature in
        // progress.
        if (_recurringConfigurationRunning || _signingInProgress) return;
        _recurringConfigurationRunning = true;
        try
        {
            ClearRecurrencePreview(true);
            _selectedDocument = document; _selectedAreaId = PreferredAreaIdForDocument(document);
            await RefreshAsync(document.Id, false);
            var calendar = new RecurringCalendarPage(new RecurringCalendarSelection(document, DateOnly.FromDateTime(DateTime.Today), _language.ToString()));
            await Navigation.PushModalAsync(calendar);
            var schedule = await calendar.Result; if (schedule is null) return;
            var prepared = await _workflow.PrepareRecurringTaskPlanAsync(document.Id, schedule);
            document = prepared.Document; _selectedDocument = document;
            // A private draft can be hidden by the Ready filter or the current search, so both are
            // widened here so the freshly prepared document stays visible in the list.
            if (document.IsPrivateDraft && _documentQueueFilter == DocumentQueueFilter.Ready) _documentQueueFilter = DocumentQueueFilter.All; if (document.IsPrivateDraft && !DocumentMatchesSearch(document, _documentSearchText)) { DocumentSearchEntry.Text = string.Empty; _documentSearchCts?.Cancel(); _searchReturnListAnchor = _searchReturnDocumentId = null; }
            await RefreshAsync(document.Id, false);
            var definitions = await ShowRecurringTaskPreparationAsync(document, schedule, prepared.Definitions);
            if (definitions is null) return;
            // The preparation dialog can change the selected document; if it now points at a
            // different document than the one prepared, publishing stops rather than applying
            // these definitions to it.
            document = _selectedDocument ?? document;
            if (document.Id != prepared.Document.Id) return;
            var validation = ValidateRecurringPreparation(document, schedule, definitions);
            // Blocking errors abort the whole publish; the catch below shows this message and the
            // finally clears the preview.
            if (validation.BlockingErrors.Count > 0) throw new InvalidOperationException("Review the task fields, dates and overlaps before publishing.");
            // Overlaps are only a warning: with none, the user is not asked and acknowledged is
            // true; otherwise the user's answer is passed on to the publish call.
            bool acknowledged = validation.OverlapWarnings.Count == 0 ||
                await DisplayAlert(RecurringSigningText(), SafeText("Some fields overlap. Publish these positions?", "Einige Felder überlappen. Diese Positionen veröffentlichen?", "Egyes mezők átfedik egymást. Közzéteszi ezeket a pozíciókat?"), SafeText("Publish", "Veröffentlichen", "Közzététel"), Texts.Cancel);
            if (!acknowledged) return;
            var sectors = await AskRecurringSectorsAsync(document);
            if (sectors.Count == 0) return;
            // Data is reloaded before resolving department ids so names map against the current
            // catalog, including departments deleted since the page opened.
            _data = await _workflow.LoadAsync();
            var departments = ResolveRecurringDepartmentIds(_data, sectors);
            var keys = await _workflow.PublishRecurringTaskPlanAsync(document.Id, departments, schedule, definitions,
                CalendarSchedulePolicy.FirstDate(schedule), acknowledged);
            // The cached schedule is invalidated before the weeks are ensured so newly published
            // series produce their weekly occurrences immediately.
            _lanSync.InvalidateRecurringSchedule();
            await _lanSync.EnsureRecurringWeeksAsync();
            _data = await _workflow.LoadAsync();
            // Each returned key must match exactly one document by series and department; Single
            // throws if the reload did not produce it.
            var seriesDocuments = keys.Select(key => _data.Documents.Single(item => item.RecurrenceSeriesId == key.SeriesId && item.RecurrenceDepartmentId == key.DepartmentId)).ToArray();
            // The copy for the document's own department is preferred, falling back to the first
            // published copy.
            _selectedDocument = seriesDocuments.FirstOrDefault(item => DepartmentDisplay.NamesEqual(item.Sector, document.Sector)) ?? seriesDocuments[0];
            MessageLabel.Text = RecurrenceConfiguredMessage(seriesDocuments.Length, departments.Count, _language.ToString());
            await RefreshAsync(_selectedDocument.Id, false);
            await FlushWhenOnlineAsync(false, false);
        }
        catch (Exception error) { await ShowErrorAsync(error); }
        finally { ClearRecurrencePreview(true); _recurringConfigurationRunning = false; }
    }

    private RecurringValidationResult ValidateRecurringPreparation(LANBEVIADocument document,
        CalendarSchedule schedule, IReadOnlyList<RecurringTaskDefinition> definitions) =>
            RecurringPublishValidation.Validate(definitions, document.Areas, schedule,
                _pagedPreviewSession?.Preview.Pages.Count ??
                (_pageLayers.Count > 0 ? _pageLayers.Count : int.MaxValue), false);
    private static IReadOnlyList<int> ResolveRecurringDepartmentIds(LANBEVIADataSet data,
        IReadOnlyList<string> names)
    {
        // The same department name can belong to more than one id. Resolve by
        // equality only and reject a name that does not match exactly one id.
        var catalog = data.SectorNames.Keys
            .Concat(Enumerable.Range(1, SectorOptionCount))
            .Distinct()
            .Where(id => id > 0 && !data.DeletedSectorIds.Contains(id))
            .Select(id => (Id: id,
                Name: data.SectorNames.GetValueOrDefault(id, $"Department {id}")))
            .ToArray();
        return names.Select(name =>
        {
            var matches = catalog.Where(item =>
                    DepartmentDisplay.NamesEqual(item.Name, name))
                .Select(item => item.Id).ToArray();
            return matches.Length == 1 ? matches[0] :
                throw new InvalidOperationException(
                    "A selected department is no longer available.");
        }).Distinct().ToArray();
    }
    private bool ValidateRecurringPreparationForUi(
        RecurringTaskPreparationSession session)
    {
        var validation = ValidateRecurringPreparation(session.Document, session.Schedule,
            session.Definitions);
        if (validation.BlockingErrors.Count == 0) return true;
        RecurringPanelStatusLabel.Text = MessageLabel.Text = SafeText(
            "Check task names and fields for every scheduled day.",
            "Aufgabennamen und Felder für jeden geplanten Tag prüfen.",
            "Ellenőrizze a feladatneveket és mezőket minden ütemezett napon.");
        return false;
    }
    private void TryFinishRecurringTaskPreparation(RecurringTaskPreparationSession session)
    {
        // The session is checked again after reconciling because reconciliation can replace or end
        // the current preparation.
        if (!ReferenceEquals(session, _taskPreparation)) return;
        ReconcileRecurringTaskPreparation();
        if (!ReferenceEquals(session, _taskPreparation)) return;
        if (!ValidateRecurringPreparationForUi(session)) return;
        FinishRecurringTaskPreparation(session.Definitions);
    }
    private double RecurringPreparationOpacity(Guid areaId)
    {
        // Areas outside the active set of a preparation or signing task are dimmed rather than
        // hidden.
        if (_taskPreparation is { } preparation && !preparation.ActiveAreaIds.Contains(areaId)) return .35;
        if (_recurringSigningTask is { } signing && !signing.ActiveAreaIds.Contains(areaId)) return .35;
        return 1;
    }
}
