/*
 * Handles the main page's document list actions, a modal editor for the documents of one
 * department, deletion, and the per-day choice of recurring signing areas. Changes go through
 * `_workflow`. Most editor actions then follow the same sequence: close the modal, apply the
 * change, reload `_data`, refresh the list, reopen the editor so it is rebuilt from the reloaded
 * data, and flush to peers quietly. Deletion is guarded by `_deletingDocument` and an admin PIN.
 * Recurring setup shares preview state (`_recurrencePreviewDayAreaIds`,
 * `_pendingRecurringPlacement`) with `ClearRecurrencePreview`, which resets it.
 */
using System.IO.Compression;
using System.Linq;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Animations;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Controls;
using Microsoft.Win32;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;
using SkiaSharp;
using ZXing;
using ZXing.Net.Maui;
using ZXing.Net.Maui.Controls;
using QRCoder;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using PdfSharpDocument = PdfSharp.Pdf.PdfDocument;
using PdfSharpOutlineStyle = PdfSharp.Pdf.PdfOutlineStyle;
using SizeF = Microsoft.Maui.Graphics.SizeF;
using Point = Microsoft.Maui.Graphics.Point;
using PointF = Microsoft.Maui.Graphics.PointF;
using Rect = Microsoft.Maui.Graphics.Rect;
using RectF = Microsoft.Maui.Graphics.RectF;

namespace LANBEVIA.App;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Offers to move on to another document in the same department that is available on the tablet
    /// today. It only runs on Android with a document selected. Candidates are ordered by
    /// `WorkflowOrder`, then by the oldest `UpdatedAt`; for example, documents with orders 2 and 1
    /// yield the one with order 1.
    /// </summary>
    private async Task SelectNextReadyDocumentInSectorAsync()
    {
        if (_selectedDocument is null || DeviceInfo.Platform != DevicePlatform.Android)
        {
            return;
        }

        // The current document is excluded by id, so a department with only this one available
        // document gives no next document and nothing happens.
        var next = _data.Documents
            .Where(document => DepartmentDisplay.NamesEqual(document.Sector, _selectedDocument.Sector))
            .Where(IsDocumentAvailableOnTabletToday)
            .Where(document => document.Id != _selectedDocument.Id)
            .OrderBy(document => document.WorkflowOrder)
            .ThenBy(document => document.UpdatedAt)
            .FirstOrDefault();
        if (next is null)
        {
            return;
        }

        // Declining keeps the current selection unchanged.
        if (!await DisplayAlert("Next document", next.OriginalFileName + " is ready in this department. Continue?", Texts.Next, Texts.Cancel))
        {
            return;
        }

        // The selection is swapped before the mode switch and the redraw run.
        _selectedDocument = next;
        await ShowAndroidDocumentModeAsync();
        DrawSelectedDocument();
    }

    /// <summary>
    /// The checkbox means "visible on tablet", while the stored flag is the inverse
    /// (`TabletDisabled`). When the stored flag already agrees with the new check state, the
    /// handler returns without writing, such as when the box is set while the list is rebuilt.
    /// </summary>
    private async void OnTabletEnabledChanged(object? sender, CheckedChangedEventArgs e)
    {
        if (sender is not CheckBox { BindingContext: DocumentListItem item } || item.Document.TabletDisabled == !e.Value)
        {
            return;
        }

        try
        {
            // Checking the box passes `false` (not disabled); unchecking passes `true`.
            var updated = await _workflow.SetTabletDisabledAsync(item.Document.Id, !e.Value);
            // The selected document is replaced with the returned copy so it does not keep the old
            // flag.
            if (_selectedDocument?.Id == updated.Id)
            {
                _selectedDocument = updated;
            }

            MessageLabel.Text = TabletVisibilityMessage(updated, e.Value);
            await RefreshAsync(_selectedDocument?.Id);
            await FlushWhenOnlineAsync(announceSuccess: false);
        }
        catch (Exception exception)
        {
            await ShowErrorAsync(exception);
        }
    }

    /// <summary>
    /// Opens the per-document action sheet. A document inside an active batch gets only the batch
    /// delete; otherwise it gets add-to-department, recurring signing, optional withdraw and a
    /// destructive delete.
    /// </summary>
    private async void OnDocumentContextTapped(object? sender, TappedEventArgs e)
    {
        if (sender is not Element { BindingContext: DocumentListItem item })
        {
            return;
        }

        var addToSector = AddToSectorText();
        var recurring = RecurringSigningText();
        var withdraw = SafeText("Withdraw from devices", "Von Geräten zurückziehen", "Visszavonás az eszközökről");
        var delete = DeleteDocumentFromSectorText();
        if (DocumentBatch.Active && DocumentBatch.Contains(item.Document.Id))
        {
            var batchDelete = SafeText(
                $"Delete {DocumentBatch.Count} selected documents",
                $"{DocumentBatch.Count} ausgewählte Dokumente löschen",
                $"{DocumentBatch.Count} kijelölt dokumentum törlése");
            var batchAction = await DisplayActionSheet(item.OriginalFileName, Texts.Cancel, batchDelete);
            if (batchAction == batchDelete)
            {
                await DeleteDocumentBatchAsync();
            }

            return;
        }

        var actions = new List<string>
        {
            addToSector,
            recurring
        };
        // Withdraw is offered only on the hub, for documents that are not private drafts and are
        // approved for tablet release.
        if (_lanSync.IsHub && !item.Document.IsPrivateDraft && item.Document.TabletReleaseApproved)
        {
            actions.Add(withdraw);
        }

        // The chosen label is matched against each action text; Cancel or a dismissed sheet
        // matches none and does nothing.
        var action = await DisplayActionSheet(item.OriginalFileName, Texts.Cancel, delete, actions.ToArray());
        if (action == withdraw)
        {
            await WithdrawDocumentFromDevicesAsync(item.Document);
        }
        else if (action == delete)
        {
            await DeleteDocumentFromSectorAsync(item.Document);
        }
        else if (action == addToSector)
        {
            await AddDocumentToSectorsAsync(item.Document);
        }
        else if (action == recurring)
        {
            await ConfigureRecurringSigningAsync(item.Document);
        }
    }

    private async void OnPackEditorClicked(object? sender, EventArgs e)
    {
        try
        {
            await OpenMultiDocumentEditorAsync();
        }
        catch (Exception exception)
        {
            await ShowErrorAsync(exception);
        }
    }

    /// <summary>
    /// Builds and shows the multi-document editor. Its department is the sector filter, else the
    /// selected document's sector, else empty, which means all documents.
    /// </summary>
    private async Task OpenMultiDocumentEditorAsync()
    {
        var department = string.IsNullOrWhiteSpace(_selectedSectorFilter)
            ? _selectedDocument?.Sector ?? ""
            : _selectedSectorFilter;
        var scopedDocuments = string.IsNullOrWhiteSpace(department)
            ? _data.Documents
            : _data.Documents.Where(document => DepartmentDisplay.NamesEqual(document.Sector, department)).ToArray();
        // Sorting puts tablet-enabled documents first (false sorts before true), then
        // ready-to-sign ones, then names ignoring case. Example: A (disabled), B (enabled, ready)
        // and C (enabled, not ready) come out as B, C, A.
        var documents = scopedDocuments
            .OrderBy(document => document.TabletDisabled)
            .ThenByDescending(document => document.Status == DocumentStatus.ReadyToSign)
            .ThenBy(document => document.OriginalFileName, StringComparer.OrdinalIgnoreCase)
            .Select(ToMultiDocumentEditorItem)
            .ToArray();
        var title = MultiDocumentEditorTitleText();
        var subtitle = MultiDocumentEditorSubtitleText(department, documents.Length);
        // The page receives localized labels and callbacks. The add-to-department and delete
        // callbacks close the modal and look the document up again by id in `_data`, because the
        // editor item only carries a projection.
        var page = new MultiDocumentEditorPage(
            title,
            subtitle,
            documents,
            MultiDocumentOpenText(),
            MultiDocumentTabletOnText(),
            MultiDocumentTabletOffText(),
            AddToSectorText(),
            MultiDocumentDuplicateText(),
            MultiDocumentCopyFieldsText(),
            DeleteDocumentFromSectorText(),
            Texts.Cancel,
            async item => await OpenEditorDocumentAsync(item.Id),
            async item => await ToggleEditorTabletAsync(item.Id, item.TabletEnabled),
            async item =>
            {
                await Navigation.PopModalAsync();
                var document = _data.Documents.FirstOrDefault(candidate => candidate.Id == item.Id);
                if (document is not null)
                {
                    await AddDocumentToSectorsAsync(document);
                    await RefreshAsync(document.Id);
                }
            },
            async item => await DuplicateEditorDocumentAsync(item.Id),
            async item => await CopyEditorFieldsToDepartmentAsync(item.Id),
            async item =>
            {
                await Navigation.PopModalAsync();
                var document = _data.Documents.FirstOrDefault(candidate => candidate.Id == item.Id);
                if (document is not null)
                {
                    await DeleteDocumentFromSectorAsync(document);
                }
            },
            async () =>
            {
                // The editor is closed before the import picker opens.
                await Navigation.PopModalAsync();
                await ImportDocumentsFromPickerAsync();
            },
            Texts.ImportButton,
            async () => await SetEditorDepartmentTabletVisibilityAsync(department, true),
            async () => await SetEditorDepartmentTabletVisibilityAsync(department, false),
            async () => await ShowEditorPackageSummaryAsync(department),
            MultiDocumentEnableAllText(),
            MultiDocumentDisableAllText(),
            MultiDocumentSummaryText());
        await Navigation.PushModalAsync(page);
    }

    /// <summary>
    /// A `DocumentListItem` is built only to reuse its file type and thumbnail colour;
    /// `TabletEnabled` is the inverse of `TabletDisabled`.
    /// </summary>
    private MultiDocumentEditorItem ToMultiDocumentEditorItem(LANBEVIADocument document)
    {
        var item = new DocumentListItem(document, StatusLabel(document.Status), SyncStatusLabel(document))
        {
            InterfaceLanguage = _language.ToString()
        };
        return new MultiDocumentEditorItem(
            document.Id,
            document.OriginalFileName,
            DepartmentName(document.Sector),
            item.FileType,
            item.ThumbnailColor,
            !document.TabletDisabled,
            MultiDocumentDetailText(document));
    }

    /// <summary>
    /// Opens the document's working copy in the system's handler, leaving the editor open. An id no
    /// longer present in `_data` is ignored.
    /// </summary>
    private async Task OpenEditorDocumentAsync(Guid documentId)
    {
        var document = _data.Documents.FirstOrDefault(candidate => candidate.Id == documentId);
        if (document is null)
        {
            return;
        }

        await Launcher.Default.OpenAsync(new OpenFileRequest(document.OriginalFileName, new ReadOnlyFile(document.WorkingCopyPath)));
        MessageLabel.Text = Texts.EditOpenedMessage;
    }

    /// <summary>
    /// After duplicating, `_data` is reloaded before refreshing and reopening, so the rebuilt
    /// editor lists the copy and the list selects it.
    /// </summary>
    private async Task DuplicateEditorDocumentAsync(Guid documentId)
    {
        await Navigation.PopModalAsync();
        var duplicated = await _workflow.DuplicateDocumentAsync(documentId);
        _data = await _workflow.LoadAsync();
        MessageLabel.Text = MultiDocumentDuplicatedMessage(duplicated);
        await RefreshAsync(duplicated.Id);
        await OpenMultiDocumentEditorAsync();
        await FlushWhenOnlineAsync(announceSuccess: false);
    }

    /// <summary>
    /// Copies this document's areas to the other documents of its department. It stops with a
    /// notice when there are no areas to copy.
    /// </summary>
    private async Task CopyEditorFieldsToDepartmentAsync(Guid documentId)
    {
        var document = _data.Documents.FirstOrDefault(candidate => candidate.Id == documentId);
        if (document is null)
        {
            return;
        }

        if (document.Areas.Count == 0)
        {
            await DisplayAlert(MultiDocumentCopyFieldsText(), MultiDocumentNoFieldsText(), "OK");
            return;
        }

        var confirmed = await DisplayAlert(
            MultiDocumentCopyFieldsText(),
            MultiDocumentCopyFieldsConfirmText(document),
            MultiDocumentApplyText(),
            Texts.Cancel);
        if (!confirmed)
        {
            return;
        }

        // The modal is closed only after confirmation, so cancelling leaves the editor open.
        await Navigation.PopModalAsync();
        var changed = await _workflow.CopyAreasToSectorDocumentsAsync(document.Id, document.Sector);
        _data = await _workflow.LoadAsync();
        MessageLabel.Text = MultiDocumentFieldsCopiedMessage(changed);
        await RefreshAsync(document.Id);
        await OpenMultiDocumentEditorAsync();
        await FlushWhenOnlineAsync(announceSuccess: false);
    }

    /// <summary>
    /// `tabletEnabled` is the item's current state and is passed as the new disabled flag, which
    /// flips it. For example, enabled (`true`) becomes disabled, and the message gets the new
    /// enabled state (`false`).
    /// </summary>
    private async Task ToggleEditorTabletAsync(Guid documentId, bool tabletEnabled)
    {
        await Navigation.PopModalAsync();
        var updated = await _workflow.SetTabletDisabledAsync(documentId, tabletEnabled);
        _data = await _workflow.LoadAsync();
        MessageLabel.Text = TabletVisibilityMessage(updated, !tabletEnabled);
        await RefreshAsync(updated.Id);
        await OpenMultiDocumentEditorAsync();
        await FlushWhenOnlineAsync(announceSuccess: false);
    }

    /// <summary>
    /// Shows or hides every document of one department on tablets. With no department (the
    /// all-documents editor), nothing happens and the modal stays open.
    /// </summary>
    private async Task SetEditorDepartmentTabletVisibilityAsync(string department, bool enabled)
    {
        if (string.IsNullOrWhiteSpace(department))
        {
            return;
        }

        await Navigation.PopModalAsync();
        // `enabled` true clears the disabled flag for the department; the returned count feeds the
        // message.
        var changed = await _workflow.SetTabletDisabledForSectorAsync(department, !enabled);
        _data = await _workflow.LoadAsync();
        MessageLabel.Text = MultiDocumentBulkVisibilityMessage(changed, enabled);
        await RefreshAsync(_selectedDocument?.Id);
        await OpenMultiDocumentEditorAsync();
        await FlushWhenOnlineAsync(announceSuccess: false);
    }

    /// <summary>
    /// Pushes a summary list on top of the editor without closing it, scoped the same way as the
    /// editor.
    /// </summary>
    private async Task ShowEditorPackageSummaryAsync(string department)
    {
        var documents = string.IsNullOrWhiteSpace(department)
            ? _data.Documents
            : _data.Documents.Where(document => DepartmentDisplay.NamesEqual(document.Sector, department)).ToArray();
        // Rows are sorted by name ignoring case; `DefaultIfEmpty` shows one placeholder row when
        // the department has no documents.
        var rows = documents
            .OrderBy(document => document.OriginalFileName, StringComparer.OrdinalIgnoreCase)
            .Select(document => new InfoListItem(document.OriginalFileName, MultiDocumentDetailText(document)))
            .DefaultIfEmpty(new InfoListItem(MultiDocumentEditorTitleText(), Texts.EmptySubtitle));
        var page = new InfoListPage(MultiDocumentSummaryText(), MultiDocumentEditorSubtitleText(department, documents.Count), rows, null, null, "Close");
        await Navigation.PushModalAsync(page);
    }

    /// <summary>
    /// An active batch takes precedence over the single selected document.
    /// </summary>
    private async void OnDeleteDocumentClicked(object? sender, EventArgs e)
    {
        if (DocumentBatch.Active)
        {
            await DeleteDocumentBatchAsync();
            return;
        }

        if (_selectedDocument is not null)
        {
            await DeleteDocumentFromSectorAsync(_selectedDocument);
        }
    }

    /// <summary>
    /// Deletes one document after an admin PIN and a confirmation. `_deletingDocument` and the
    /// disabled button stop a second tap from starting a parallel delete.
    /// </summary>
    private async Task DeleteDocumentFromSectorAsync(LANBEVIADocument document)
    {
        if (_deletingDocument)
        {
            return;
        }

        _deletingDocument = true;
        DeleteDocumentButton.IsEnabled = false;
        try
        {
            if (!await VerifyAdminPinAsync())
            {
                return;
            }

            if (!await DisplayAlert(DeleteDocumentFromSectorText(), DeleteDocumentFromSectorMessage(document), QuickDeleteText(), Texts.Cancel))
            {
                return;
            }

            var deletedSector = document.Sector;
            // The delete runs on a thread-pool task, off the UI thread.
            await Task.Run(() => _workflow.DeleteDocumentAsync(document.Id));
            if (_selectedDocument?.Id == document.Id)
            {
                // `_data` has not been reloaded yet, so the deleted document is excluded by id.
                // The next selection is the first remaining document of the same department by
                // name, or null when none is left.
                _selectedDocument = _data.Documents
                    .Where(candidate => candidate.Id != document.Id)
                    .Where(candidate => DepartmentDisplay.NamesEqual(candidate.Sector, deletedSector))
                    .OrderBy(candidate => candidate.OriginalFileName)
                    .FirstOrDefault();
                _selectedAreaId = PreferredAreaIdForDocument(_selectedDocument);
            }

            MessageLabel.Text = DocumentDeletedFromSectorMessage(document);
            await RefreshAsync(_selectedDocument?.Id);
            // The cloud manifest upload is quiet, so only the deletion message is shown.
            await UploadCloudManifestIfAvailableAsync(announceSuccess: false);
        }
        catch (Exception exception)
        {
            await ShowErrorAsync(exception);
        }
        finally
        {
            // The guard is cleared on every exit, including a failed PIN, a cancelled confirmation
            // or an error.
            _deletingDocument = false;
            UpdateDocumentBatchControls();
        }
    }

    /// <summary>
    /// Resets all recurring-preview state. Any pending area placement is completed with null so its
    /// awaiter resumes; `TrySetResult` also tolerates a completion that was already set. The redraw
    /// is skipped when no preview areas existed or `redraw` is false.
    /// </summary>
    private void ClearRecurrencePreview(bool redraw = true)
    {
        FinishRecurringTaskPreparation(null);
        _recurrencePreviewWeekdayMask = null;
        HideRecurringSetupPanel();
        _pendingRecurringPlacement?.Completion.TrySetResult(null);
        _pendingRecurringPlacement = null;
        if (_recurrencePreviewDayAreaIds.Count == 0)
        {
            return;
        }

        _recurrencePreviewDayAreaIds.Clear();
        if (redraw)
        {
            RedrawSignatureAreas();
        }
    }

    /// <summary>
    /// Asks for the scope of recurring signing. It returns the chosen department names; Cancel or a
    /// dismissed sheet gives an empty list, and "current" gives just the document's own sector.
    /// </summary>
    private async Task<IReadOnlyList<string>?> AskRecurringSectorsAsync(LANBEVIADocument document)
    {
        var current = RecurrenceCurrentSectorText();
        var one = RecurrenceOneSectorText();
        var selected = RecurrenceSelectedSectorsText();
        var all = RecurrenceAllSectorsText();
        var scope = await DisplayActionSheet(RecurringSigningText(), Texts.Cancel, null, current, one, selected, all);
        if (scope == all)
        {
            return AllSectorNames();
        }

        if (scope == one)
        {
            return await ShowSectorPickerAsync(one, document.Sector, singleSelection: true);
        }

        if (scope == selected)
        {
            return await ShowSectorPickerAsync(RecurrenceSelectedSectorsText(), document.Sector, singleSelection: false);
        }

        return scope == current ? [document.Sector] : [];
    }

    /// <summary>
    /// Prompts for custom weekdays and turns the reply into a weekday bit mask via
    /// `ParseCustomWeekdayMask`.
    /// </summary>
    private async Task<int> PromptCustomWeekdayMaskAsync()
    {
        var value = await DisplayPromptAsync(CustomWeekdaysPrompt());
        return ParseCustomWeekdayMask(value);
    }

    /// <summary>
    /// Collects the areas to use on one day. The returned document may be newer than the one passed
    /// in, because placing a new area can change the selected document. `Cancelled` means abort;
    /// `UseForRemainingDays` asks the caller to reuse this selection for later days.
    /// </summary>
    private async Task<(LANBEVIADocument Document, IReadOnlyList<Guid> AreaIds, bool Cancelled, bool UseForRemainingDays)> ChooseAreasForDayAsync(LANBEVIADocument document, int day)
    {
        // The selection is seeded from the day's existing assignment, dropping ids whose area no
        // longer exists as well as duplicates, and each one is marked in the preview.
        var selectedAreaIds = RecurringAreaIdsForDay(document, day)
            .Where(areaId => document.Areas.Any(area => area.Id == areaId))
            .Distinct()
            .ToList();
        foreach (var areaId in selectedAreaIds)
        {
            AddRecurrencePreviewArea(day, areaId);
        }

        // Each loop adds at most one area and shows the panel again until the user cancels, moves
        // to the next day or applies the selection to the remaining days.
        while (true)
        {
            var panelChoice = await ShowRecurringDayPanelAsync(document, day, selectedAreaIds);
            if (panelChoice.Action == RecurringPanelAction.Cancel)
            {
                return (document, [], true, false);
            }

            if (panelChoice.Action == RecurringPanelAction.NextDay)
            {
                return (document, selectedAreaIds, false, false);
            }

            if (panelChoice.Action == RecurringPanelAction.UseForRemainingDays)
            {
                return (document, selectedAreaIds, false, true);
            }

            SignatureArea? selectedArea = null;
            if (panelChoice.Action == RecurringPanelAction.NewSignature)
            {
                selectedArea = await WaitForRecurringAreaPlacementAsync(document, day, SignatureAreaKind.Signature);
                // After placement, `_selectedDocument` is used when set, because it may hold the
                // version that contains the new area.
                document = _selectedDocument ?? document;
            }
            else if (panelChoice.Action == RecurringPanelAction.NewCheck)
            {
                selectedArea = await WaitForRecurringAreaPlacementAsync(document, day, SignatureAreaKind.Done);
                document = _selectedDocument ?? document;
            }
            else if (panelChoice.Action == RecurringPanelAction.ExistingArea)
            {
                selectedArea = panelChoice.Area;
            }

            // A placement that gives no area, or an action that sets none, is treated as
            // cancelling the whole day.
            if (selectedArea is null)
            {
                return (document, [], true, false);
            }

            // An area chosen twice is listed once, but it is still previewed and selected again.
            if (!selectedAreaIds.Contains(selectedArea.Id))
            {
                selectedAreaIds.Add(selectedArea.Id);
            }

            AddRecurrencePreviewArea(day, selectedArea.Id);

            _selectedAreaId = selectedArea.Id;
            MessageLabel.Text = RecurringPreviewAssignedMessage(day, selectedArea);
            RedrawSignatureAreas();
        }
    }
}
