/*
 * Runs the recurring-task setup panel and the weekly workbench on the main page.
 * ShowRecurringTaskPreparationAsync opens a preparation session, builds its view and returns a
 * task that completes only when FinishRecurringTaskPreparation runs, with either the definitions
 * or null. The session, its completion source, its view and any pending field placement live in
 * shared fields. View callbacks and awaited steps compare their captured session with
 * _taskPreparation, so late calls from a closed or replaced session do nothing. The workbench
 * lists each week's occurrences, opens one for signing, records missed items, and closes or
 * reopens weeks after a confirmation dialog.
 */
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.App;

public partial class MainPage
{
    private Task<IReadOnlyList<RecurringTaskDefinition>?> ShowRecurringTaskPreparationAsync(
        LANBEVIADocument document,
        CalendarSchedule schedule,
        IReadOnlyList<RecurringTaskDefinition> definitions)
    {
        // Ends any earlier session first, so its awaiting caller receives null and the shared
        // fields are cleared before the new ones are set.
        FinishRecurringTaskPreparation(null);
        var session = new RecurringTaskPreparationSession(document, schedule, definitions);
        // RunContinuationsAsynchronously keeps the awaiting caller from resuming inline inside
        // TrySetResult while FinishRecurringTaskPreparation is still tearing down the panel.
        var completion = new TaskCompletionSource<IReadOnlyList<RecurringTaskDefinition>?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _taskPreparation = session;
        _taskPreparationCompletion = completion;
        // Seeds the preview weekday mask from the schedule; FinishRecurringTaskPreparation resets
        // it to null.
        _recurrencePreviewWeekdayMask = session.Schedule.WeekdayMask;
        // Each callback captures this session. The refresh and rehearsal callbacks ignore calls
        // once another session has replaced it, and field placement and finishing perform the same
        // check themselves.
        _taskPreparationView = new RecurringTaskPreparationView(
            session,
            _language.ToString(),
            kind => _ = PlaceRecurringTaskFieldAsync(session, kind),
            () =>
            {
                if (ReferenceEquals(session, _taskPreparation)) RefreshRecurringTaskPreparation();
            },
            () => TryFinishRecurringTaskPreparation(session),
            () =>
            {
                if (ReferenceEquals(session, _taskPreparation))
                    _ = ShowRecurringTaskRehearsalAsync(session);
            });
        RecurringPanelTitleLabel.Text = RecurringSigningText();
        RecurringPanelCancelButton.Text = Texts.Cancel;
        RecurringPanelOptionsStack.Children.Clear();
        RecurringPanelOptionsStack.Children.Add(_taskPreparationView);
        // With a footer grid, the view's next-day and preview buttons move into footer columns 2
        // and 1 and Cancel shrinks to one column. FinishRecurringTaskPreparation removes them
        // again and restores a span of 3.
        if (RecurringPanelFooter is not null)
        {
            var nextDayButton = _taskPreparationView.NextDayButton;
            (nextDayButton.Parent as Layout)?.Children.Remove(nextDayButton);
            Grid.SetColumnSpan(RecurringPanelCancelButton, 1);
            var previewButton = _taskPreparationView.PreviewButton;
            if (previewButton is not null)
            {
                (previewButton.Parent as Layout)?.Children.Remove(previewButton);
                // The label moves to the tooltip and the accessibility description, turning the
                // preview button into a 44 by 44 icon-only button.
                ToolTipProperties.SetText(previewButton, previewButton.Text);
                SemanticProperties.SetDescription(previewButton, previewButton.Text);
                previewButton.Text = "";
                previewButton.Padding = 0; previewButton.WidthRequest = previewButton.HeightRequest = 44;
                RecurringPanelFooter.Add(previewButton, 1, 0);
            }
            RecurringPanelFooter.Add(nextDayButton, 2, 0);
        }
        RecurringSetupPanel.IsVisible = true;
        SetRecurringPanelContextVisible(true);
        RefreshRecurringTaskPreparation();
        ResetRecurringPanelScroll();
        // Stays pending until FinishRecurringTaskPreparation completes it.
        return completion.Task;
    }

    private void SetRecurringPanelContextVisible(bool visible)
    {
        RecurringPanelSubtitleLabel.IsVisible = visible;
        // Hides the status label's parent container rather than the label itself.
        if (RecurringPanelStatusLabel.Parent is View status) status.IsVisible = visible;
    }

    private void ResetRecurringPanelScroll()
    {
        // The scroll task is not awaited; the reset happens without animation.
        if (RecurringPanelOptionsStack.Parent is ScrollView scroll)
            scroll.ScrollToAsync(0, 0, false);
    }

    /// <summary>
    /// Keeps the session tied to the selected document. A different Id ends the session with null.
    /// The same Id on a different instance, such as after a reload, swaps the document into the
    /// session and refreshes the view and preview areas.
    /// </summary>
    private void ReconcileRecurringTaskPreparation()
    {
        var session = _taskPreparation;
        if (session is null) return;
        if (_selectedDocument?.Id != session.Document.Id)
        {
            FinishRecurringTaskPreparation(null);
            return;
        }
        if (!ReferenceEquals(session.Document, _selectedDocument))
        {
            session.UpdateDocument(_selectedDocument);
            _taskPreparationView?.Refresh();
            UpdateRecurringTaskPreviewBindings(session);
        }
    }

    private async Task ShowRecurringTaskRehearsalAsync(RecurringTaskPreparationSession session)
    {
        // Only one rehearsal or placement runs at a time, and only for the current session with a
        // preparation that passes validation.
        if (!ReferenceEquals(session, _taskPreparation) || _pendingRecurringPlacement is not null
            || !ValidateRecurringPreparationForUi(session))
        {
            return;
        }
        _taskPreparationView?.SetPlacementPending(true);
        try
        {
            // Uses the document's RecurrenceDepartmentId when it is positive; otherwise it looks
            // the department up by sector name. No match yields the default key, which then fails
            // the check below.
            var department = session.Document.RecurrenceDepartmentId > 0 ? session.Document.RecurrenceDepartmentId
                : _data.SectorNames.FirstOrDefault(pair =>
                    DepartmentDisplay.NamesEqual(pair.Value, session.Document.Sector)).Key;
            if (department <= 0) throw new InvalidOperationException("Choose the document's department before previewing.");
            var date = CalendarSchedulePolicy.FirstDate(session.Schedule);
            // Steps forward at most 7 days to the first date whose DayOfWeek number equals
            // SelectedDay, and stops at DateOnly.MaxValue to avoid overflow. Example: a first date
            // on Monday (1) with SelectedDay 3 takes two steps to Wednesday.
            for (var index = 0; index < 7 && (int)date.DayOfWeek != session.SelectedDay && date != DateOnly.MaxValue; index++)
                date = date.AddDays(1);
            var rehearsalData = await RecurringTaskRehearsal.CreateAsync(
                _data, session, department, date);
            // The session may have been closed while the rehearsal data was loading.
            if (!ReferenceEquals(session, _taskPreparation)) return;
            await Navigation.PushModalAsync(new RecurringTabletRehearsalPage(
                rehearsalData, date, department, _language.ToString(), _previewService,
                session.SelectedTaskId));
        }
        catch (Exception error)
        {
            // Errors are shown only while the session is still current; otherwise they are
            // dropped.
            if (ReferenceEquals(session, _taskPreparation)) await ShowErrorAsync(error);
        }
        finally
        {
            if (ReferenceEquals(session, _taskPreparation))
                _taskPreparationView?.SetPlacementPending(false);
        }
    }

    private void RefreshRecurringTaskPreparation()
    {
        // Runs first because reconciling can end the session, which the guard below then catches.
        ReconcileRecurringTaskPreparation();
        if (_taskPreparation is not { } session) return;
        UpdateRecurringTaskPreviewBindings(session);
        RecurringPanelSubtitleLabel.Text = session.SelectedTaskName + " · " + DayName(session.SelectedDay);
        RecurringPanelStatusLabel.Text = RecurringPanelPlacedCountText(session.SelectedDay, session.ActiveAreaIds.Count);
        RedrawSignatureAreas();
    }

    private void UpdateRecurringTaskPreviewBindings(RecurringTaskPreparationSession session)
    {
        // Rebuilt from scratch across all definitions, skipping bound area ids that no longer
        // exist in the document.
        _recurrencePreviewDayAreaIds.Clear();
        foreach (var binding in session.Definitions.SelectMany(task => task.DayAreaBindings))
        {
            foreach (var areaId in binding.Value
                .Where(id => session.Document.Areas.Any(area => area.Id == id)))
                AddRecurrencePreviewArea(binding.Key, areaId);
        }
    }

    private async Task PlaceRecurringTaskFieldAsync(
        RecurringTaskPreparationSession session, SignatureAreaKind kind)
    {
        // Only one placement can be pending at a time, and only for the current session.
        if (!ReferenceEquals(session, _taskPreparation) || _pendingRecurringPlacement is not null)
            return;
        // The request carries the document id, day and field kind. Its completion resolves with
        // the tapped area, or with null when it is cancelled or the session finishes.
        var request = new RecurringPlacementRequest(
            session.Document.Id, session.SelectedDay, kind,
            new TaskCompletionSource<SignatureArea?>(TaskCreationOptions.RunContinuationsAsynchronously));
        _pendingRecurringPlacement = request;
        _taskPreparationView?.SetPlacementPending(true);
        RecurringPanelStatusLabel.Text = MessageLabel.Text = RecurringTapToPlaceMessage(
            session.SelectedDay, kind);
        try
        {
            // Waits until the placement is completed elsewhere. FinishRecurringTaskPreparation
            // completes it with null.
            var area = await request.Completion.Task;
            if (!ReferenceEquals(session, _taskPreparation)) return;
            // The selected document may have changed during the wait, so reconciling here can end
            // the session.
            ReconcileRecurringTaskPreparation();
            if (!ReferenceEquals(session, _taskPreparation)) return;
            if (area is not null)
            {
                session.AssignField(area.Id);
                _lastOverlayStamp = null;
            }
        }
        catch (Exception error)
        {
            await ShowErrorAsync(error);
        }
        finally
        {
            // Clears the pending slot only if it still holds this request, because
            // FinishRecurringTaskPreparation may already have cleared it.
            if (ReferenceEquals(request, _pendingRecurringPlacement)) _pendingRecurringPlacement = null;
            if (ReferenceEquals(session, _taskPreparation))
            {
                _taskPreparationView?.SetPlacementPending(false);
                RefreshRecurringTaskPreparation();
            }
        }
    }

    private void FinishRecurringTaskPreparation(
        IReadOnlyList<RecurringTaskDefinition>? definitions)
    {
        // The completion field guards the method, so a second call does nothing.
        if (_taskPreparationCompletion is not { } completion) return;
        _taskPreparationCompletion = null;
        _taskPreparation = null;
        if (_taskPreparationView?.NextDayButton.Parent is Grid parent)
            parent.Children.Remove(_taskPreparationView.NextDayButton);
        if (_taskPreparationView?.PreviewButton?.Parent is Grid previewParent)
            previewParent.Children.Remove(_taskPreparationView.PreviewButton);
        Grid.SetColumnSpan(RecurringPanelCancelButton, 3);
        _taskPreparationView = null;
        // Cancelling the placement with null lets PlaceRecurringTaskFieldAsync resume. Because
        // _taskPreparation is already null, its finally block skips the refresh.
        var placement = _pendingRecurringPlacement;
        _pendingRecurringPlacement = null;
        placement?.Completion.TrySetResult(null);
        _recurrencePreviewWeekdayMask = null;
        _recurrencePreviewDayAreaIds.Clear();
        HideRecurringSetupPanel();
        RedrawSignatureAreas();
        // The caller is completed last, after the panel and overlays have been reset.
        completion.TrySetResult(definitions);
    }

    private IReadOnlyList<RecurringTaskPresentationItem> RecurringWorkbenchItems()
    {
        // Takes the distinct week keys, keeps only those in the selected sector when a filter is
        // set, and expands each week into presentation items as of _presentationLocalDate.
        return _data.RecurringTaskOccurrences.Select(item => item.WeekKey).Distinct()
            .Where(key => string.IsNullOrWhiteSpace(_selectedSectorFilter) ||
                (_data.SectorNames.TryGetValue(key.DepartmentId, out var name)
                    && DepartmentDisplay.NamesEqual(name, _selectedSectorFilter)))
            .SelectMany(key => RecurringTaskPresentation.ForWeek(
                _data, key, _presentationLocalDate))
            .ToArray();
    }

    private void ShowRecurringWorkbench()
    {
        // The workbench is not shown while a preparation or a field placement is active.
        if (_taskPreparation is not null || _pendingRecurringPlacement is not null) return;
        var items = RecurringWorkbenchItems();
        var language = _language.ToString();
        var view = new RecurringWorkbenchView(items, language, id =>
        {
            if (_recurringWorkbench is not null) _ = OpenRecurringWorkbenchTaskAsync(id);
        }, () =>
        {
            if (_selectedDocument is { } document)
                _ = ConfigureRecurringSigningAsync(document);
        }, _recurringWorkbench?.SelectedWeek ?? _recurringSigningTask?.WeekKey, key =>
            _ = ResolveRecurringWeekAsync(key, false),
            key => _ = ResolveRecurringWeekAsync(key, true));
        _recurringWorkbench = view;
        RecurringPanelTitleLabel.Text = SafeText("Weekly work", "Wochenübersicht", "Heti munka");
        RecurringPanelSubtitleLabel.Text = "";
        RecurringPanelStatusLabel.Text = "";
        RecurringPanelCancelButton.Text = SafeText("Close", "Schließen", "Bezárás");
        RecurringPanelOptionsStack.Children.Clear();
        RecurringPanelOptionsStack.Children.Add(view);
        RecurringSetupPanel.IsVisible = true;
        SetRecurringPanelContextVisible(false);
        ResetRecurringPanelScroll();
    }

    private void RefreshRecurringWorkbench()
    {
        if (_recurringWorkbench is { } view && RecurringSetupPanel.IsVisible)
        {
            // A language change rebuilds the whole view, since the view is created for one
            // language; otherwise the items are updated in place.
            if (view.Language != _language.ToString()) ShowRecurringWorkbench();
            else view.Update(RecurringWorkbenchItems());
        }
    }

    private async Task OpenRecurringWorkbenchTaskAsync(Guid occurrenceId)
    {
        // Refuses while signing, during a field gesture, or while field edits are still queued.
        if (_recurringWorkbench is not { } view || _signingInProgress || _fieldGestureActive
            || _pendingFieldEdits.Values.Any(item => item.Count > 0)) return;
        try
        {
            // Waits for an in-flight field save so the reload below sees saved data.
            var fieldSave = _fieldSaveTask;
            if (fieldSave is not null && !fieldSave.IsCompleted) await fieldSave;
            var data = await _workflow.LoadAsync();
            // Stops if the workbench was replaced during loading or the occurrence no longer
            // exists.
            if (!ReferenceEquals(view, _recurringWorkbench)
                || !data.RecurringTaskOccurrences.Any(item => item.Id == occurrenceId)) return;
            RememberViewport();
            _data = data;
            // The lines below read _selectedDocument and _recurringSigningTask without null
            // checks, so they depend on this call.
            OpenRecurringTaskProjection(occurrenceId);
            var occurrence = _data.RecurringTaskOccurrences.Single(item => item.Id == occurrenceId);
            // Focuses the selected area if it belongs to the document, else the first area the
            // occurrence requires.
            var projectedArea = _selectedDocument.Areas.FirstOrDefault(item =>
                item.Id == _selectedAreaId)
                ?? _selectedDocument.Areas.FirstOrDefault(item =>
                    occurrence.RequiredAreaIds.Contains(item.Id));
            if (projectedArea is not null) QueueRecurringPreviewFocus(projectedArea);
            DrawSelectedDocument();
            RefreshRightInspector();
            RefreshRecurringWorkbench();
            // Removes buttons left in the options stack, such as an earlier missed-record button,
            // before a new one may be added.
            RecurringPanelOptionsStack.Children.OfType<Button>().ToList().ForEach(item =>
                RecurringPanelOptionsStack.Children.Remove(item));
            MessageLabel.Text = _recurringSigningTask.TaskName + " | "
                + _recurringSigningTask.ScheduledDate.ToString("dd.MM.yyyy");
            // Recording as missed is offered only for Due or Overdue occurrences.
            if (_recurringSigningTask.Stage is RecurringTaskStage.Due
                or RecurringTaskStage.Overdue)
            {
                var missed = SafeText("Record as missed", "Als nicht erledigt erfassen", "Elmaradtként rögzítés");
                RecurringPanelStatusLabel.Text = _recurringSigningTask.TaskName;
                if (RecurringPanelStatusLabel.Parent is View status) status.IsVisible = true;
                var missedButton = new Button
                {
                    AutomationId = "RecurringMarkMissed",
                    Text = missed,
                    ImageSource = "ui_square_check_normal.png",
                    HeightRequest = 40,
                    FontSize = 12,
                    CornerRadius = 4,
                };
                missedButton.Clicked += async (_, _) =>
                {
                    // Ignored if the workbench was replaced or another occurrence has been opened
                    // since.
                    if (!ReferenceEquals(view, _recurringWorkbench) || _recurringOccurrenceId != occurrenceId)
                        return;
                    try
                    {
                        // Save confirms; Cancel or dismissing the dialog leaves the occurrence
                        // unchanged.
                        if (!await DisplayAlert(missed,
                                _recurringSigningTask.TaskName + " | "
                                + occurrence.ScheduledDate.ToString("dd.MM.yyyy"),
                                Texts.Save, Texts.Cancel))
                            return;
                        await _recurringWeeks.MarkMissedAsync(occurrenceId);
                        await RefreshAsync(_selectedDocument?.Id);
                    }
                    catch (Exception error) { await ShowErrorAsync(error); }
                };
                RecurringPanelOptionsStack.Children.Add(missedButton);
            }
        }
        catch (Exception error) { await ShowErrorAsync(error); }
    }

    private async Task ResolveRecurringWeekAsync(RecurringWeekKey key, bool reopen)
    {
        // Ignored while signing is in progress or when no workbench is open.
        if (_recurringWorkbench is null || _signingInProgress) return;
        var action = reopen ? SafeText("Reopen week", "Woche wieder öffnen", "Hét újranyitása")
            : SafeText("Close week", "Woche abschließen", "Hét lezárása");
        try
        {
            var occurrences = RecurringTaskPresentation.ForWeek(_data, key, _presentationLocalDate);
            // Lists each occurrence of the week by name, date and stage so the user can confirm
            // the close or reopen.
            var records = string.Join("\n", occurrences.Select(item =>
                item.TaskName + " | " + item.ScheduledDate.ToString("dd.MM.yyyy") + " | "
                + RecurringSigningStageText(item)));
            if (!await DisplayAlert(action, records, Texts.Save, Texts.Cancel)) return;
            if (reopen) await _recurringWeeks.ReopenWeekAsync(key);
            else await _recurringWeeks.CloseWeekAsync(key);
            await RefreshAsync(_selectedDocument?.Id);
        }
        catch (Exception error) { await ShowErrorAsync(error); }
    }
}
