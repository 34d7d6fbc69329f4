/*
 * Partial page logic that guards workspace backup and restore runs, builds presentation refreshes,
 * calendar rows, signing review layout and localized dialogs. A bitmask of busy flags
 * (WorkspacePresentationBusyState) feeds both the eligibility predicate captured before a deferred
 * refresh and the local-day refresh check. Backup maintenance first cancels pairing, then refuses
 * to start while any save, signing or sync is in flight. While it runs it holds _restoringBackup,
 * disables input and pauses both archives, and runs the work through the exclusive sync cycle.
 * Cloud status reads can be pinned to one snapshot per pass on the calling thread. Dialog helpers
 * wrap customer prompt, confirmation and choice records, with text localized through
 * CustomerUiText for the current _language.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;

namespace LANBEVIA.App;

public partial class MainPage
{
    /// <summary>
    /// Runs a backup create or restore with every competing activity stopped. If completed is
    /// given, it runs after the operation succeeds, while input is still disabled and archives are
    /// still paused. All state changes made here are undone in the finally block, even when the
    /// operation or completed throws.
    /// </summary>
    private async Task RunWorkspaceBackupMaintenanceAsync(
        Func<CancellationToken, Task> operation,
        Func<Task>? completed = null,
        bool allowOpenDocument = false)
    {
        // Pairing is cancelled before the busy check, so a running guided pairing does not block
        // the backup.
        await CancelGuidedPairingAsync();
        // Any unsaved field edit, unfinished field save, gesture, delivery or archive upload
        // blocks the run. Because _restoringBackup is tested here, a second call made while one is
        // running also throws. allowOpenDocument lets a caller proceed with the tablet signing
        // document still open.
        if (_restoringBackup || _signingInProgress
            || (!allowOpenDocument && TabletSigningDocumentOpen)
            || _fieldGestureActive || _fieldSaveTask is { IsCompleted: false }
            || _pendingFieldEdits.Values.Any(changes => changes.Count > 0)
            || _outputDeliveryRunning || _googleArchiveRunning || _dropboxArchiveRunning)
        {
            throw new InvalidOperationException(
                "Finish the current document save or sync before creating or restoring a backup.");
        }

        _restoringBackup = true;
        var inputWasEnabled = IsEnabled;
        IsEnabled = false;
        var unresolvedRecovery = false;
        // Captured before StopAutoCloudSyncLoop, so the finally block restarts the loop only if a
        // loop token existed when the run began.
        var resumeSync = _autoCloudSyncCts is not null;
        StopAutoCloudSyncLoop();
        _editorSyncDelay?.Cancel();
        _googleArchive.SetPaused(true);
        _dropboxArchive.SetPaused(true);
        var requestedOperation = operation;
        // Wraps the caller's work so the recovery check runs inside the exclusive cycle, after any
        // sync that was holding it has finished, rather than before waiting for it.
        operation = async cancellationToken =>
        {
            if (_backup.HasPendingRestorePublication
                || _workspaceRecoveryNeeded)
            {
                throw new InvalidOperationException(SafeText(
                    "Finish the interrupted backup recovery first.",
                    "Zuerst die unterbrochene Backup-Wiederherstellung abschließen.",
                    "Először fejezze be a megszakadt biztonsági mentés helyreállítását."));
            }

            await requestedOperation(cancellationToken);
        };
        try
        {
            await _automaticSyncCycle.RunExclusiveAsync(operation);
            // Cleared before completed runs, so the completion callback does not see a restore in
            // progress and its refreshes are not blocked by it.
            _restoringBackup = false;
            if (completed is not null)
            {
                await completed();
            }
        }
        finally
        {
            // Restores input to its earlier enabled state rather than forcing it on. The sync loop
            // is restarted only if the workspace is still active.
            if (!unresolvedRecovery)
            {
                _restoringBackup = false;
                _googleArchive.SetPaused(false);
                _dropboxArchive.SetPaused(false);
                IsEnabled = inputWasEnabled;
                if (resumeSync && IsWorkspaceActive)
                {
                    StartAutoCloudSyncLoop();
                }
            }
        }
    }

    /// <summary>
    /// Created lazily on first use and seeded with the date the presentation was last built for.
    /// </summary>
    private LANBEVIA.App.Services.LocalDayPresentationRefresh LocalDayPresentation
        => _localDayPresentation ??= new LANBEVIA.App.Services.LocalDayPresentationRefresh(
            _presentationLocalDate);

    /// <summary>
    /// Combines each running activity into one flag set. Inactive is added when the workspace is
    /// not active, so callers can treat an inactive workspace as one more kind of busy.
    /// </summary>
    private WorkspacePresentationBusy WorkspacePresentationBusyState()
    {
        var result = WorkspacePresentationBusy.None;
        if (_cloudSyncing) result |= WorkspacePresentationBusy.Cloud;
        if (_mobileRefreshRunning) result |= WorkspacePresentationBusy.Manual;
        if (_autoCloudSyncRunning) result |= WorkspacePresentationBusy.Automatic;
        if (_outputDeliveryRunning) result |= WorkspacePresentationBusy.Output;
        if (_workflowCommandRunning) result |= WorkspacePresentationBusy.Workflow;
        if (_deletingDocument) result |= WorkspacePresentationBusy.Delete;
        if (_updateOperationRunning) result |= WorkspacePresentationBusy.Update;
        if (_restoringBackup) result |= WorkspacePresentationBusy.Restore;
        if (_syncActivity is not null) result |= WorkspacePresentationBusy.Sync;
        if (_cloudSync.ActiveDownloads > 0) result |= WorkspacePresentationBusy.Downloads;
        if (!IsWorkspaceActive) result |= WorkspacePresentationBusy.Inactive;

        return result;
    }

    /// <summary>
    /// Snapshots the current UI state and returns a predicate that is true only if nothing relevant
    /// has changed since. A foreground capture tolerates every busy flag present at capture time. A
    /// background capture tolerates only Cloud, Automatic and Output, and among those only the ones
    /// already set. For example, a background capture while Cloud and Workflow are busy gives
    /// allowedBusy = Cloud, so the predicate fails while Workflow is still running.
    /// </summary>
    private Func<bool> CaptureWorkspacePresentationEligibility(bool background)
    {
        var document = _selectedDocument;
        var draft = _activeSigningDraft;
        var signing = _signingInProgress;
        var tabletOpen = TabletSigningDocumentOpen;
        var modals = Navigation.ModalStack.ToArray();
        var recurrenceMask = _recurrencePreviewWeekdayMask;
        var placement = _pendingRecurringPlacement;
        var drawMode = _fieldDrawMode;
        var allowedBusy = WorkspacePresentationBusyState();
        if (background)
        {
            allowedBusy &= WorkspacePresentationBusy.Cloud
                | WorkspacePresentationBusy.Automatic
                | WorkspacePresentationBusy.Output;
        }

        // Signing, drafts, tablet document, recurrence preview, pending placement and draw mode
        // are accepted only for a foreground capture that already had the same state, compared by
        // reference for objects. A background capture also requires that no modal page is open.
        return () => ReferenceEquals(_selectedDocument, document)
            && EditorCanSync()
            && (WorkspacePresentationBusyState() & ~allowedBusy)
                == WorkspacePresentationBusy.None
            && (!_signingInProgress || (!background && signing))
            && (_activeSigningDraft is null || (!background && ReferenceEquals(_activeSigningDraft, draft)))
            && (!TabletSigningDocumentOpen || (!background && tabletOpen))
            && Navigation.ModalStack.SequenceEqual(modals)
            && (!background || modals.Length == 0)
            && (!_recurrencePreviewWeekdayMask.HasValue
                || (!background && _recurrencePreviewWeekdayMask == recurrenceMask))
            && (_pendingRecurringPlacement is null
                || (!background && ReferenceEquals(_pendingRecurringPlacement, placement)))
            && (!_fieldDrawMode || (!background && drawMode));
    }

    /// <summary>
    /// Shows the planned schedule and, once the document has signature weeks, the signed summary.
    /// Empty parts are dropped from the join, so a blank planned text with signed text "X" gives
    /// just "X".
    /// </summary>
    private void UpdateCalendarDetailLabels(LANBEVIADocument? document)
    {
        var planned = document is null ? ""
            : CalendarDocumentPresentation.Planned(document, _language.ToString(), true);
        if (document is not null && DocumentWeekIdentity.For(document).SignatureWeeks.Count > 0)
        {
            planned = string.Join(" | ", new[]
            {
                planned,
                CalendarDocumentPresentation.Signed(document, _language.ToString())
            }.Where(value => value.Length > 0));
        }
        foreach (var label in new[]
        {
            SelectedDocumentCalendarLabel,
            MobileDocumentCalendarLabel
        })
        {
            // Either label can be null, for example before its layout is built, and is then
            // skipped.
            if (label == null) continue;
            label.Text = planned;
            // An empty text hides the label. The same text becomes the screen-reader description.
            label.IsVisible = planned.Length > 0;
            SemanticProperties.SetDescription(label, planned);
        }
    }

    /// <summary>
    /// Stricter than the busy mask: it also waits for document and presentation refreshes already
    /// in progress, and requires no modal page, no signing state and no draw mode.
    /// </summary>
    private bool CanRefreshLocalDayPresentation()
    {
        return !_signingInProgress
            && !_fieldGestureActive
            && !_cloudSyncing
            && !_mobileRefreshRunning
            && !_workspacePresentationRefreshing
            && !_refreshingDocuments
            && !_autoCloudSyncRunning
            && !_outputDeliveryRunning
            && !_workflowCommandRunning
            && !_deletingDocument
            && !_updateOperationRunning
            && !_restoringBackup
            && _activeSigningDraft is null
            && !TabletSigningDocumentOpen
            && !_recurrencePreviewWeekdayMask.HasValue
            && _pendingRecurringPlacement is null
            && !_fieldDrawMode
            && _syncActivity is null
            && _cloudSync.ActiveDownloads == 0
            && Navigation.ModalStack.Count == 0
            && EditorCanSync();
    }

    /// <summary>
    /// Offers today's date and the current eligibility to the refresher, and passes a rebuild
    /// callback for it to use.
    /// </summary>
    private void RefreshLocalDayPresentation()
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        LocalDayPresentation.TryRefresh(
            today,
            CanRefreshLocalDayPresentation(),
            () =>
            {
                var previous = _presentationLocalDate;
                // The new date is stored before the rebuild so the sector panel and document list
                // use it. If the rebuild throws, the previous date is put back before the
                // exception is rethrown.
                _presentationLocalDate = today;
                try
                {
                    using (BeginDesktopPresentationPass())
                    {
                        ConfigureSectorPanel();
                        RefreshDocuments(_selectedDocument?.Id);
                        UpdateTopStatusBar(refreshDesktopInterface: true);
                    }
                }
                catch
                {
                    _presentationLocalDate = previous;
                    throw;
                }
            });
    }

    /// <summary>
    /// A null selection returns an empty list without calling the workflow service. Otherwise the
    /// recurrence is configured for every sector given, with the per-weekday area lists.
    /// </summary>
    private static Task<IReadOnlyList<LANBEVIADocument>> SaveCalendarRecurrenceAsync(
        LANBEVIA.Core.Services.DocumentWorkflowService workflow,
        Guid documentId,
        IReadOnlyList<string> sectors,
        LANBEVIA.Core.Models.CalendarSchedule? selection,
        IReadOnlyDictionary<int, IReadOnlyList<Guid>> dayAreas)
        => selection is null
            ? Task.FromResult<IReadOnlyList<LANBEVIADocument>>([])
            : workflow.ConfigureCalendarRecurrenceForSectorsAsync(
                documentId,
                sectors,
                selection,
                dayAreas);

    private static InfoListItem CalendarHistoryRow(LANBEVIADocument document, string language)
    {
        // Uses the most recent confirmation's time, falling back to the document's SignedAt. If
        // neither exists, the date column is empty.
        var latest = document.Confirmations.OrderByDescending(confirmation =>
            confirmation.ConfirmedAt).FirstOrDefault();
        var signed = latest?.ConfirmedAt ?? document.SignedAt;
        var signedDate = signed is { } value
            ? CustomerUiText.Format(
                "{0:d}", language, DateOnly.FromDateTime(value.Date))
            : "";
        return new InfoListItem(
            $"{DepartmentDisplay.FromStoredName(document.Sector)} - {document.OriginalFileName}",
            $"{LANBEVIA.App.Services.CalendarDocumentPresentation.Signed(document, language)} | {signedDate} | {LatestSigningOrigin(document.Confirmations)} | {CustomerUiText.Get("Confirmations", language)}: {document.Confirmations.Count} | {CustomerUiText.Get("Saved", language)}: {document.SignedCopyPath}");
    }

    /// <summary>
    /// Builds one summary per planned week date. Weekday numbers come from DayOfWeek (Sunday = 0)
    /// and select that day's recurring areas.
    /// </summary>
    private static InfoListItem CalendarOverviewRow(LANBEVIADocument document, string language)
    {
        var days = LANBEVIA.App.Services.CalendarDocumentPresentation
            .PlannedWeekDates(document)
            .Select(date =>
            {
                var areas = RecurringAreaIdsForDay(document, (int)date.DayOfWeek).ToArray();
                // An area counts as signed if any confirmation covers it. With 3 areas and 1
                // covered, the state reads "1/3 pending". A day with no areas shows "No fields".
                var signed = areas.Count(id =>
                    document.Confirmations.Any(confirmation =>
                        ConfirmationCoversArea(document, confirmation, id)));
                var state = areas.Length == 0
                    ? CustomerUiText.Get("No fields", language)
                    : signed >= areas.Length
                        ? CustomerUiText.Get("Done", language)
                        : CustomerUiText.Format("{0}/{1} pending", language, signed, areas.Length);
                return CustomerUiText.Format("{0:ddd} {0:d}", language, date) + ": " + state;
            })
            .DefaultIfEmpty(CustomerUiText.Get("No scheduled days", language));
        return new InfoListItem(
            DepartmentDisplay.FromStoredName(document.Sector) + " - " + document.OriginalFileName,
            LANBEVIA.App.Services.CalendarDocumentPresentation.Planned(document, language, true) + " | "
            + LANBEVIA.App.Services.CalendarDocumentPresentation.Signed(document, language) + " | "
            + string.Join(" | ", days));
    }

    /// <summary>
    /// While a status pass is active on this same managed thread, the snapshot values are returned,
    /// so one UI pass sees consistent answers. Other threads, or no pass, read the live service.
    /// </summary>
    private bool IsCloudConfiguredForUi
        => _cloudUiStatusPass is { } pass
            && pass.ThreadId == Environment.CurrentManagedThreadId
            ? pass.IsConfigured
            : _cloudSync.IsConfigured;

    private bool IsArchiveConfiguredForUi
        => _cloudUiStatusPass is { } pass
            && pass.ThreadId == Environment.CurrentManagedThreadId
            ? pass.IsArchiveConfigured
            : _googleArchive.HasConfiguredConnectionMetadata;

    /// <summary>
    /// Only a hub with archive connection metadata shows the Google archive as a separate target.
    /// </summary>
    private bool UseSeparateGoogleArchiveForUi
        => _lanSync.IsHub && IsArchiveConfiguredForUi;

    /// <summary>
    /// Returns null when a pass is already active, so only the outermost caller receives a pass
    /// object and nested calls reuse its snapshot.
    /// </summary>
    private CloudUiStatusPass? BeginCloudUiStatusPass()
    {
        return _cloudUiStatusPass is not null
            ? null
            : _cloudUiStatusPass = new CloudUiStatusPass(this);
    }

    /// <summary>
    /// Opens only on Windows. On other platforms it returns without doing anything.
    /// </summary>
    private async Task OpenConfirmationSettingsAsync()
    {
        if (Microsoft.Maui.Devices.DeviceInfo.Platform != Microsoft.Maui.Devices.DevicePlatform.WinUI)
        {
            return;
        }
        await Navigation.PushModalAsync(new ConfirmationSettingsPage(
            (int)_language,
            _appSettings.LightModeEnabled,
            _data.SigningConfirmationText,
            _data.CheckboxConfirmationText,
            async (signing, checkbox) =>
            {
                await _workflow.SetConfirmationTextsAsync(signing, checkbox);
                await RefreshAsync(_selectedDocument?.Id);
                ScheduleEditorSync();
            },
            () => Navigation.PopModalAsync()));
    }

    /// <summary>
    /// The statement scrolls in the star row, while the buttons sit in the auto row below it, so
    /// they stay visible however long the statement is.
    /// </summary>
    internal static Grid CreateSigningReviewLayout(
        string statement,
        string prompt,
        bool hasChecks,
        View checklist,
        Button cancel,
        Button next)
    {
        // A blank or whitespace statement hides both this label and the prompt above it. The
        // checklist border appears only when hasChecks is true.
        var statementLabel = new Label
        {
            AutomationId = "SigningStatementReadOnly",
            Text = statement,
            IsVisible = !string.IsNullOrWhiteSpace(statement),
            FontSize = 19,
            LineHeight = 1.18,
            LineBreakMode = LineBreakMode.WordWrap,
            TextColor = Color.FromArgb("#182230")
        };
        var content = new VerticalStackLayout
        {
            Spacing = 20,
            Children =
            {
                new Label
                {
                    Text = prompt,
                    IsVisible = statementLabel.IsVisible,
                    FontSize = 16,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Color.FromArgb("#182230")
                },
                statementLabel,
                new Border
                {
                    IsVisible = hasChecks,
                    Padding = 12,
                    BackgroundColor = Color.FromArgb("#ECFDF3"),
                    Stroke = Color.FromArgb("#86EFAC"),
                    Content = checklist
                }
            }
        };
        var actions = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 10,
            Children = { cancel }
        };
        // Cancel takes column 0 by default. Next goes in column 1, and both columns are equal
        // width.
        actions.Add(next, 1, 0);
        var layout = new Grid
        {
            Padding = 24,
            MaximumWidthRequest = 760,
            HorizontalOptions = LayoutOptions.Fill,
            RowDefinitions =
            {
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)
            },
            RowSpacing = 20,
            Children =
            {
                new ScrollView
                {
                    AutomationId = "SigningReviewScroll",
                    Content = content,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Default
                }
            }
        };
        layout.Add(actions, 0, 1);
        return layout;
    }

    /// <summary>
    /// Same order as the confirmation settings: save, refresh with the current selection, then
    /// schedule an editor sync.
    /// </summary>
    private async Task SaveCompanyNameAsync(string name)
    {
        await _workflow.SetCompanyNameAsync(name);
        await RefreshAsync(_selectedDocument?.Id);
        ScheduleEditorSync();
    }

    /// <summary>
    /// Labels not yet created are skipped. Each existing label gets the stored name.
    /// </summary>
    private void ApplyCompanyName()
    {
        foreach (var label in new[]
                 {
                     _desktopCompanyName,
                     _tabletCompanyName,
                     StartupCompanyNameLabel
                 })
        {
            if (label is not null)
            {
                ApplyCompanyNameToLabel(label, _data.CompanyName);
            }
        }
    }

    /// <summary>
    /// A blank or whitespace name hides the label instead of leaving empty space.
    /// </summary>
    internal static void ApplyCompanyNameToLabel(Label label, string name)
    {
        label.Text = name;
        label.IsVisible = !string.IsNullOrWhiteSpace(name);
    }

    /// <summary>
    /// Unpacks the prompt record into the page's built-in prompt overload. A maximum length of -1
    /// means no length limit there.
    /// </summary>
    private Task<string?> DisplayPromptAsync(CustomerPrompt prompt)
        => DisplayPromptAsync(
            prompt.Title,
            prompt.Message,
            prompt.Accept,
            prompt.Cancel,
            prompt.Placeholder,
            prompt.MaxLength,
            initialValue: prompt.InitialValue);

    private Task<bool> DisplayAlert(CustomerConfirmation confirmation)
        => DisplayAlert(
            confirmation.Title,
            confirmation.Message,
            confirmation.Accept,
            confirmation.Cancel);

    /// <summary>
    /// The sheet has no destructive button and shows each option's Value as its text.
    /// </summary>
    private Task<string?> DisplayActionSheet(CustomerChoices choices)
        => DisplayActionSheet(
            choices.Title,
            choices.Cancel,
            null,
            choices.Options.Select(option => option.Value).ToArray());

    /// <summary>
    /// Each calibration prompt shows an example value and allows at most 8 characters. The stated
    /// ranges are part of the message only; no check on them is made here.
    /// </summary>
    private CustomerPrompt PdfHorizontalCorrectionPrompt()
        => new(
            PdfCalibrationTitleText(),
            CustomerDialogText("Horizontal correction percent (-10 to 10)"),
            Texts.Save,
            Texts.Cancel,
            "0.5",
            8,
            "");

    private CustomerPrompt PdfVerticalCorrectionPrompt()
        => new(
            PdfCalibrationTitleText(),
            CustomerDialogText("Vertical correction percent (-10 to 10)"),
            Texts.Save,
            Texts.Cancel,
            "0",
            8,
            "");

    private CustomerPrompt PdfScaleCorrectionPrompt()
        => new(
            PdfCalibrationTitleText(),
            CustomerDialogText("Scale correction percent (-20 to 20). Use 0 for position only."),
            Texts.Save,
            Texts.Cancel,
            "0",
            8,
            "");

    private CustomerPrompt DocumentSearchPrompt()
        => new(
            CustomerDialogText("Document search"),
            CustomerDialogText("Search by department, filename, signer, status, or date."),
            CustomerDialogText("Search"),
            Texts.Cancel,
            CustomerDialogText("Search"),
            -1,
            "");

    private CustomerConfirmation CleanResetConfirmation()
        => new(
            CleanResetTitleText(),
            CustomerDialogText("Clears local documents, departments, pairing, Dropbox settings, queue, templates, and preferences. Signed output folders stay in place."),
            CustomerDialogText("Reset"),
            Texts.Cancel);

    private CustomerPrompt CleanResetTokenPrompt()
        => new(
            CleanResetTitleText(),
            CustomerDialogText("Type RESET to confirm."),
            CustomerDialogText("Reset"),
            Texts.Cancel,
            null,
            DesktopInitialPreviewPages,
            "");

    private CustomerConfirmation SaveAreaTemplateConfirmation()
        => new(
            CustomerDialogText("Templates"),
            CustomerDialogText("Save the selected document boxes as a reusable template?"),
            Texts.Save,
            Texts.Cancel);

    private CustomerConfirmation SaveDepartmentTemplateConfirmation()
        => new(
            CustomerDialogText("Department template"),
            CustomerDialogText("Save department names, tablet visibility, and tablet header as a reusable setup?"),
            Texts.Save,
            Texts.Cancel);

    private CustomerPrompt DepartmentTemplateNamePrompt()
        => new(
            CustomerDialogText("Department template"),
            CustomerDialogText("Template name"),
            Texts.Save,
            Texts.Cancel,
            CustomerDialogText("Setup template"),
            -1,
            "");

    /// <summary>
    /// Pre-fills the current retention in days and shows 90 as the placeholder.
    /// </summary>
    private CustomerPrompt CloudRetentionPrompt(int retention)
        => new(
            CustomerDialogText("Cloud cleanup"),
            CustomerDialogText("Keep old signed workflow metadata for how many days?"),
            Texts.Save,
            Texts.Cancel,
            "90",
            -1,
            retention.ToString());

    private CustomerPrompt AdminPinSetupPrompt()
        => new(
            AdminPinTitleText(),
            CustomerDialogText("Set an admin PIN with at least 4 characters."),
            Texts.Save,
            Texts.Cancel,
            "PIN",
            -1,
            "");

    private CustomerChoices AdminRoleChoices()
        => new(
            CustomerDialogText("Role"),
            Texts.Cancel,
            new("Admin", CustomerRoleCaption("Admin")),
            new("Signer", CustomerRoleCaption("Signer")));

    private CustomerChoices RecurringWeekdayChoices()
        => new(
            RecurringSigningText(),
            Texts.Cancel,
            new("Monday-Friday", CustomerDialogText("Monday-Friday")),
            new("Every day", CustomerDialogText("Every day")),
            new("Custom", CustomerDialogText("Custom")));

    /// <summary>
    /// Today's date in yyyy-MM-dd form is both the placeholder and the initial text.
    /// </summary>
    private CustomerPrompt RecurringFirstDatePrompt(DateTime today)
        => new(
            RecurringSigningText(),
            CustomerDialogText("First signing date (yyyy-MM-dd):"),
            Texts.Save,
            Texts.Cancel,
            today.ToString("yyyy-MM-dd"),
            -1,
            today.ToString("yyyy-MM-dd"));

    /// <summary>
    /// The numbering shown here (7 = Sunday) is converted by ParseCustomWeekdayMask.
    /// </summary>
    private CustomerPrompt CustomWeekdaysPrompt()
        => new(
            RecurringSigningText(),
            CustomerDialogText("Weekdays: 1=Mon, 2=Tue, 3=Wed, 4=Thu, 5=Fri, 6=Sat, 7=Sun"),
            Texts.Save,
            Texts.Cancel,
            "1,2,3,4,5",
            -1,
            "1,2,3,4,5");

    private string CustomerDialogText(string caption)
        => CustomerUiText.Get(caption, _language.ToString());

    private string CustomerDialogFormat(string caption, params object[] values)
        => CustomerUiText.Format(caption, _language.ToString(), values);

    private string DocumentSearchResultsTitleText(string query)
        => CustomerDialogFormat("Results for: {0}", query);

    /// <summary>
    /// Only Admin and Signer are translated. Any other role text is returned unchanged.
    /// </summary>
    private string CustomerRoleCaption(string role)
        => role is "Admin" or "Signer" ? CustomerDialogText(role) : role;

    private string AdminPinSavedMessageText(string role)
        => CustomerDialogFormat("Admin PIN saved. Role: {0}", CustomerRoleCaption(role));

    /// <summary>
    /// The singular caption is used only when count is exactly 1, and days likewise below.
    /// </summary>
    private string PdfAlignmentCorrectedMessageText(int count)
        => CustomerDialogFormat(
            count == 1 ? "PDF alignment corrected: {0} field." : "PDF alignment corrected: {0} field(s).",
            count);

    private string CloudRetentionSavedMessageText(int days)
        => CustomerDialogFormat(
            days == 1 ? "Cloud retention set to {0} day." : "Cloud retention set to {0} days.",
            days);

    /// <summary>
    /// Case-insensitive, so "reset" is accepted. Surrounding spaces are not trimmed, so " RESET"
    /// fails.
    /// </summary>
    private static bool IsCleanResetConfirmation(string value)
        => string.Equals(value, "RESET", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Parsing follows DateOnly.TryParse with the current culture. The caller decides what to do
    /// when it returns false.
    /// </summary>
    private static bool TryParseRecurringFirstDate(string value, out DateOnly date)
        => DateOnly.TryParse(value, out date);

    /// <summary>
    /// A null choice or Cancel gives 0, and so does any text the switch does not know. chooseCustom
    /// is awaited only for Custom. Day numbers follow DayOfWeek, with 0 = Sunday.
    /// </summary>
    private async Task<int> ResolveRecurringWeekdayMaskAsync(
        string? choice,
        Func<Task<int>> chooseCustom)
    {
        return choice is null || choice == Texts.Cancel
            ? 0
            : RecurringWeekdayChoices().Resolve(choice) switch
            {
                "Every day" => WeekdayMask([0, 1, 2, 3, 4, 5, 6]),
                "Custom" => await chooseCustom(),
                "Monday-Friday" => WeekdayMask([1, 2, 3, 4, 5]),
                _ => 0
            };
    }

    /// <summary>
    /// Splits on commas, semicolons and spaces, ignores non-numbers and values outside 1 to 7, and
    /// maps 7 to 0. For example, "1, 7;9 x 3" gives tokens 1,7,9,x,3, then numbers 1,7,9,0,3, then
    /// kept days 1,7,3, then mask days 1,0,3. Duplicates are removed before building the mask.
    /// </summary>
    private static int ParseCustomWeekdayMask(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return 0;
        }

        return WeekdayMask(value
            .Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries
                | StringSplitOptions.TrimEntries)
            .Select(token => int.TryParse(token, out var day) ? day : 0)
            .Where(day => day is >= 1 and <= 7)
            .Select(day => day == 7 ? 0 : day)
            .Distinct()
            .ToArray());
    }

    /// <summary>
    /// Shows the screen as a modal list page with its actions and close caption.
    /// </summary>
    private Task ShowCustomerInfoScreenAsync(CustomerInfoScreen screen)
        => Navigation.PushModalAsync(new InfoListPage(
            screen.Title,
            screen.Subtitle,
            screen.Items,
            actions: screen.Actions,
            closeText: screen.CloseText));
}
