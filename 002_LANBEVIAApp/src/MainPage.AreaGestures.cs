/*
 * Handles the editor's interactions with signature-field overlays on the document preview: a
 * context flyout and an action sheet of quick commands, tap selection with optional multi-select,
 * and pan gestures that move or resize a field. Quick commands build a changed area record with
 * `with` expressions and send it through UpsertAreaFromQuickCommandAsync or
 * DeleteSignatureAreaAsync. Those wait for pending field saves, push an undo snapshot, persist
 * through _workflow, then redraw and schedule a sync. Drag gestures keep a start area and a
 * pending area in fields, reposition only the dragged Border while running, and save once on
 * completion. RedrawSignatureAreas skips work when an overlay stamp is unchanged, and shows the
 * pending area in place of the stored one so an in-progress edit stays visible.
 */
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using UglyToad.PdfPig;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Collections.Concurrent;

namespace LANBEVIA.App;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Each item's lambda captures the area record as it was when the flyout was attached, so every
    /// command acts on that snapshot rather than on the document's current copy. The signing-step
    /// entry is added only for Signature and Done kinds.
    /// </summary>
    private void AttachAreaContextFlyout(View target, SignatureArea area)
    {
        var menu = new MenuFlyout();
        menu.Add(CreateQuickCommandItem(QuickDeleteText(), async () => await DeleteSignatureAreaAsync(area.Id)));
        menu.Add(CreateQuickCommandItem(QuickDuplicateText(), async () => await UpsertAreaFromQuickCommandAsync(DuplicateArea(area))));
        menu.Add(CreateQuickCommandItem(QuickMovePageText(), async () => await MoveAreaToPageAsync(area)));
        menu.Add(CreateQuickCommandItem(area.IsLocked ? EditorUnlockText() : EditorLockText(), async () => await UpsertAreaFromQuickCommandAsync(area with { IsLocked = !area.IsLocked }, allowLocked: true)));
        if (area.Kind is SignatureAreaKind.Signature or SignatureAreaKind.Done)
            menu.Add(CreateQuickCommandItem(SigningStepSetupText, () => OpenSigningStepEditorAsync(area)));
        menu.Add(new MenuFlyoutSeparator());
        menu.Add(CreateQuickCommandItem(QuickMakeKindText(Texts.AreaSignature), async () => await UpsertAreaFromQuickCommandAsync(area with { Kind = SignatureAreaKind.Signature })));
        menu.Add(CreateQuickCommandItem(QuickMakeKindText(Texts.AreaName), async () => await UpsertAreaFromQuickCommandAsync(area with { Kind = SignatureAreaKind.Name })));
        menu.Add(CreateQuickCommandItem(QuickMakeKindText(Texts.AreaText), async () => await UpsertAreaFromQuickCommandAsync(area with { Kind = SignatureAreaKind.Text })));
        menu.Add(CreateQuickCommandItem(QuickMakeKindText(Texts.AreaDate), async () => await UpsertAreaFromQuickCommandAsync(area with { Kind = SignatureAreaKind.Date })));
        menu.Add(CreateQuickCommandItem(QuickMakeKindText(Texts.AreaDone), async () => await UpsertAreaFromQuickCommandAsync(area with { Kind = SignatureAreaKind.Done })));
        FlyoutBase.SetContextFlyout(target, menu);
    }

    /// <summary>
    /// Wraps a command so a click first clears the primary selection and any exception is shown
    /// through ShowErrorAsync instead of escaping the async event handler.
    /// </summary>
    private MenuFlyoutItem CreateQuickCommandItem(string text, Func<Task> action)
    {
        var item = new MenuFlyoutItem { Text = text };
        item.Clicked += async (_, _) =>
        {
            try
            {
                _selectedAreaId = null;
                await action();
            }
            catch (Exception ex)
            {
                await ShowErrorAsync(ex);
            }
        };
        return item;
    }

    /// <summary>
    /// Each overlay border gets its own recognizer bound to that area's Id, border and host, so the
    /// handler can reposition the right element without looking it up.
    /// </summary>
    private PanGestureRecognizer CreateAreaMoveRecognizer(Guid areaId, Border areaBorder, AbsoluteLayout overlayHost)
    {
        var pan = new PanGestureRecognizer();
        pan.PanUpdated += (sender, args) => OnAreaMovePanUpdated(sender, args, areaId, areaBorder, overlayHost);
        return pan;
    }

    /// <summary>
    /// In multi-select mode a tap toggles membership: if Add fails because the Id is already
    /// present, it is removed and the primary selection falls back to the last remaining entry, or
    /// null if none remain. For example, with {A, B} selected, tapping B leaves {A} with A primary.
    /// Outside multi-select the set is reset to just this area.
    /// </summary>
    private void SelectSignatureArea(Guid areaId)
    {
        // Called before the selection changes so the same tap falls inside the suppression window.
        SuppressPreviewTapBriefly();
        _selectedAreaId = areaId;
        if (_editorMultiSelectMode)
        {
            if (!_selectedAreaIds.Add(areaId))
            {
                _selectedAreaIds.Remove(areaId);
                _selectedAreaId = _selectedAreaIds.Count > 0 ? _selectedAreaIds.Last() : null;
            }
        }
        else
        {
            _selectedAreaIds.Clear();
            _selectedAreaIds.Add(areaId);
        }
        MessageLabel.Text = Texts.AreaSelectedMessage;
        RedrawSignatureAreas();
        RefreshRightInspector();
    }

    /// <summary>
    /// Each call restarts the window at 160 ms from now rather than adding to an existing deadline.
    /// </summary>
    private void SuppressPreviewTapBriefly()
    {
        _suppressPreviewTapUntil = DateTimeOffset.UtcNow.AddMilliseconds(160);
    }

    /// <summary>
    /// Sets the deadline to the current instant; drag handlers call this on every pan update, so
    /// the deadline keeps tracking the latest movement, and Completed then extends it with
    /// SuppressPreviewTapBriefly.
    /// </summary>
    private void SuppressPreviewTapDuringDrag()
    {
        _suppressPreviewTapUntil = DateTimeOffset.UtcNow;
    }

    private void RedrawSignatureAreas()
    {
        // No redraw while a field gesture is active; the dragged border is repositioned directly
        // instead.
        if (_fieldGestureActive) return;
        // Runs before the stamp is built because the task preparation's selected task and day are
        // part of the stamp.
        ReconcileRecurringTaskPreparation();
        // The stamp gathers every input that affects what is drawn, so an equal stamp means the
        // overlays already match and the rebuild can be skipped.
        var stamp = FieldOverlayStamp.Create(
            _selectedDocument,
            _selectedAreaId,
            _selectedAreaIds,
            _pendingResizedArea,
            _pendingMovedArea,
            _recurrencePreviewDayAreaIds,
            _editorMultiSelectMode,
            _language.ToString(),
            _taskPreparation is null ? null : $"{_taskPreparation.SelectedTaskId:N}/{_taskPreparation.SelectedDay}");
        if (_lastOverlayStamp == stamp) return;
        _lastOverlayStamp = stamp;
        if (_selectedDocument is not null)
        {
            // If both a resize and a move are pending, the resized area wins.
            var pendingArea = _pendingResizedArea ?? _pendingMovedArea;
            // The pending area replaces the stored one by Id only for drawing; the document itself
            // is unchanged until the save completes.
            var areas = pendingArea is null
                ? _selectedDocument.Areas
                : _selectedDocument.Areas.Select(area => area.Id == pendingArea.Id ? pendingArea : area).ToArray();
            DrawSignatureAreas(areas);
        }
        else
        {
            // With no document selected the overlays are drawn from an empty set.
            DrawSignatureAreas(Array.Empty<SignatureArea>());
        }
    }

    /// <summary>
    /// Walks backwards so RemoveAt does not shift children that have not been visited yet. Only
    /// children tagged with AreaOverlayStyleId are removed; other content in the host stays.
    /// </summary>
    private static void RemoveAreaOverlays(AbsoluteLayout overlayHost)
    {
        for (var index = overlayHost.Children.Count - 1; index >= 0; index--)
        {
            if (overlayHost.Children[index] is View view && view.StyleId == AreaOverlayStyleId)
                overlayHost.Children.RemoveAt(index);
        }
    }

    private async Task DeleteSignatureAreaAsync(Guid areaId)
    {
        // Waiting first keeps the delete from racing a move or resize save still in flight.
        await WaitForFieldSavesAsync();
        // On Android, or with no document selected, the command does nothing.
        if (DeviceInfo.Platform == DevicePlatform.Android || !EnsureDocumentSelected()) return;
        try
        {
            await PrepareFieldDeletionAsync();
            var area = _selectedDocument!.Areas.FirstOrDefault(item => item.Id == areaId);
            // A locked area blocks deletion. An Id that matches no area is not stopped here and is
            // passed on to the workflow.
            if (area?.IsLocked == true)
            {
                MessageLabel.Text = EditorLockedFieldMessageText();
                return;
            }
            SuppressPreviewTapBriefly();
            // The snapshot is taken before the mutation so undo can restore the deleted area.
            PushEditorUndoSnapshot();
            // The workflow returns the updated document, which replaces the local copy.
            _selectedDocument = await _workflow.DeleteAreaAsync(_selectedDocument.Id, areaId);
            _selectedAreaId = null;
            MessageLabel.Text = Texts.AreaDeletedMessage;
            RedrawSignatureAreas();
            UpdateAreaPageSummary();
            ScheduleEditorSync();
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(ex);
        }
    }

    /// <summary>
    /// The action sheet returns the chosen button's text, so commands are matched by string
    /// equality. The order of the checks below decides which commands still work on a locked area.
    /// </summary>
    private async Task ShowAreaQuickCommandsAsync(SignatureArea area)
    {
        if (DeviceInfo.Platform == DevicePlatform.Android || !EnsureDocumentSelected()) return;
        // The area is selected and redrawn before the sheet opens so it stays highlighted while
        // the user chooses.
        _selectedAreaId = area.Id;
        RedrawSignatureAreas();

        var delete = QuickDeleteText();
        var duplicate = QuickDuplicateText();
        var movePage = QuickMovePageText();
        var lockText = area.IsLocked ? EditorUnlockText() : EditorLockText();
        var signature = QuickMakeKindText(Texts.AreaSignature);
        var name = QuickMakeKindText(Texts.AreaName);
        var text = QuickMakeKindText(Texts.AreaText);
        var date = QuickMakeKindText(Texts.AreaDate);
        var done = QuickMakeKindText(Texts.AreaDone);
        var step = SigningStepSetupText;
        var action = await DisplayActionSheet(
            QuickCommandsTitleText(),
            Texts.Cancel,
            null,
            delete,
            duplicate,
            movePage,
            lockText,
            signature,
            name,
            text,
            date,
            done,
            step);

        try
        {
            // Checked before any lock guard, so a locked area can still open the signing-step
            // editor.
            if (action == step)
            {
                await OpenSigningStepEditorAsync(area);
                return;
            }
            // Delete does its own lock check inside DeleteSignatureAreaAsync.
            if (action == delete)
            {
                await DeleteSignatureAreaAsync(area.Id);
            }
            else if (action == duplicate)
            {
                if (area.IsLocked)
                {
                    MessageLabel.Text = EditorLockedFieldMessageText();
                    return;
                }
                await UpsertAreaFromQuickCommandAsync(DuplicateArea(area));
            }
            else if (action == movePage)
            {
                if (area.IsLocked)
                {
                    MessageLabel.Text = EditorLockedFieldMessageText();
                    return;
                }
                await MoveAreaToPageAsync(area);
            }
            else if (action == lockText)
            {
                await UpsertAreaFromQuickCommandAsync(area with { IsLocked = !area.IsLocked }, allowLocked: true);
            }
            else if (area.IsLocked)
            {
                MessageLabel.Text = EditorLockedFieldMessageText();
            }
            else if (action == signature)
            {
                await UpsertAreaFromQuickCommandAsync(area with { Kind = SignatureAreaKind.Signature });
            }
            else if (action == name)
            {
                await UpsertAreaFromQuickCommandAsync(area with { Kind = SignatureAreaKind.Name });
            }
            else if (action == text)
            {
                await UpsertAreaFromQuickCommandAsync(area with { Kind = SignatureAreaKind.Text });
            }
            else if (action == date)
            {
                await UpsertAreaFromQuickCommandAsync(area with { Kind = SignatureAreaKind.Date });
            }
            else if (action == done)
            {
                await UpsertAreaFromQuickCommandAsync(area with { Kind = SignatureAreaKind.Done });
            }
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(ex);
        }
    }

    private async Task MoveAreaToPageAsync(SignatureArea area)
    {
        // Uses the preview's page count when it is known, otherwise the area's own page number,
        // and never less than 1.
        var maxPage = Math.Max(1, _currentPreviewPageCount ?? area.PageNumber);
        // The arguments are title, message, accept, cancel, placeholder, a max length of -1, a
        // null keyboard and the current page as the initial value.
        var result = await DisplayPromptAsync(
            QuickMovePageText(),
            QuickMovePagePromptText(maxPage),
            Texts.Save,
            Texts.Cancel,
            "1",
            -1,
            null,
            area.PageNumber.ToString());
        // A null result means the prompt was cancelled, so nothing is saved.
        if (result is null) return;
        // Text that does not parse keeps the current page.
        if (!int.TryParse(result, out var pageNumber)) pageNumber = area.PageNumber;
        // For example, with maxPage 5, an input of 9 becomes 5 and an input of 0 becomes 1.
        pageNumber = Math.Clamp(pageNumber, 1, maxPage);
        await UpsertAreaFromQuickCommandAsync(area with { PageNumber = pageNumber });
    }

    private async Task UpsertAreaFromQuickCommandAsync(SignatureArea area, bool allowLocked = false)
    {
        // Same sequence as deletion: wait for pending saves, check the platform and document,
        // snapshot for undo, then persist.
        await WaitForFieldSavesAsync();
        if (DeviceInfo.Platform == DevicePlatform.Android || !EnsureDocumentSelected()) return;
        try
        {
            SuppressPreviewTapBriefly();
            PushEditorUndoSnapshot();
            // AddOrUpdateAreaAsync returns the whole updated document, which replaces the local
            // copy.
            _selectedDocument = await _workflow.AddOrUpdateAreaAsync(_selectedDocument!.Id, area);
            _selectedAreaId = null;
            MessageLabel.Text = Texts.AreaUpdatedMessage;
            RedrawSignatureAreas();
            UpdateAreaPageSummary();
            ScheduleEditorSync();
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(ex);
        }
    }

    /// <summary>
    /// Builds a new record rather than using `with`, so the Id is not copied from the source area.
    /// The copy is always unlocked.
    /// </summary>
    private static SignatureArea DuplicateArea(SignatureArea area)
    {
        // The offset is in page-ratio units, and ClampAreaPosition keeps the shifted copy within
        // the page for its size.
        const double margin = 0.03;
        var width = area.Width;
        var height = area.Height;
        return new SignatureArea
        {
            Kind = area.Kind,
            PageNumber = area.PageNumber,
            X = ClampAreaPosition(area.X + margin, width),
            Y = ClampAreaPosition(area.Y + margin, height),
            Width = width,
            Height = height,
            IsLocked = false
        };
    }

    private async void OnAreaMovePanUpdated(object? sender, PanUpdatedEventArgs args, Guid areaId, Border areaBorder, AbsoluteLayout overlayHost)
    {
        // The handler is async void, so the try block below is the only place its errors are
        // handled.
        if (DeviceInfo.Platform == DevicePlatform.Android || !EnsureDocumentSelected()) return;
        // Resize-handle pans set _isResizingArea, and move pans are ignored while it is set.
        if (_isResizingArea) return;

        try
        {
            SuppressPreviewTapDuringDrag();
            switch (args.StatusType)
            {
                case GestureStatus.Started:
                    SuppressPreviewTapDuringDrag();
                    _selectedAreaId = areaId;
                    // TotalX and TotalY are cumulative from the start of the gesture, so every
                    // Running update is computed from this starting copy, not from the previous
                    // pending position.
                    _moveStartArea = _selectedDocument!.Areas.FirstOrDefault(area => area.Id == areaId);
                    if (_moveStartArea?.IsLocked == true)
                    {
                        MessageLabel.Text = EditorLockedFieldMessageText();
                        _moveStartArea = null;
                        _pendingMovedArea = null;
                        return;
                    }
                    _pendingMovedArea = _moveStartArea;
                    break;
                case GestureStatus.Running:
                    SuppressPreviewTapDuringDrag();
                    if (_moveStartArea is null || overlayHost.Width <= 0 || overlayHost.Height <= 0) return;
                    // Pixel totals become fractions of the host size; for example, with an
                    // 800-wide host, TotalX 80 gives a deltaX of 0.1.
                    _pendingMovedArea = MoveArea(_moveStartArea, args.TotalX / overlayHost.Width, args.TotalY / overlayHost.Height);

                    // Only this border's bounds change during the drag, set from the area's ratio
                    // values, which avoids a full overlay rebuild on each update.
                    AbsoluteLayout.SetLayoutBounds(areaBorder, new Microsoft.Maui.Graphics.Rect(_pendingMovedArea.X, _pendingMovedArea.Y, _pendingMovedArea.Width, _pendingMovedArea.Height));
                    break;
                case GestureStatus.Completed:
                    SuppressPreviewTapBriefly();
                    if (_pendingMovedArea is not null)
                    {
                        PushEditorUndoSnapshot();
                        // The move is persisted once, on release, through SaveFieldAsync.
                        await SaveFieldAsync(_selectedDocument!.Id, _pendingMovedArea);
                        _selectedAreaId = _pendingMovedArea.Id;
                        MessageLabel.Text = Texts.AreaUpdatedMessage;
                        _moveStartArea = null;
                        _pendingMovedArea = null;
                        RedrawSignatureAreas();
                        UpdateAreaPageSummary();
                        ScheduleEditorSync();
                    }
                    break;
                // Clearing the pending area and redrawing puts the border back at its stored
                // position.
                case GestureStatus.Canceled:
                    _moveStartArea = null;
                    _pendingMovedArea = null;
                    RedrawSignatureAreas();
                    break;
            }
        }
        catch (Exception ex)
        {
            // State is reset so a failed save does not leave a pending area that later redraws
            // would keep showing.
            _moveStartArea = null;
            _pendingMovedArea = null;
            await ShowErrorAsync(ex);
        }
    }

    private async void OnResizeHandlePanUpdated(
        object? sender,
        PanUpdatedEventArgs args,
        Guid areaId,
        ResizeCorner corner,
        Border areaBorder,
        AbsoluteLayout overlayHost)
    {
        if (DeviceInfo.Platform == DevicePlatform.Android || !EnsureDocumentSelected()) return;

        try
        {
            SuppressPreviewTapBriefly();
            switch (args.StatusType)
            {
                case GestureStatus.Started:
                    // The flag is set before the lock check and is reset on every exit path below,
                    // including the lock, Canceled and catch paths.
                    _isResizingArea = true;
                    _selectedAreaId = areaId;
                    _resizeStartArea = _selectedDocument!.Areas.FirstOrDefault(area => area.Id == areaId);
                    if (_resizeStartArea?.IsLocked == true)
                    {
                        MessageLabel.Text = EditorLockedFieldMessageText();
                        _isResizingArea = false;
                        _resizeStartArea = null;
                        _pendingResizedArea = null;
                        return;
                    }
                    _pendingResizedArea = _resizeStartArea;
                    break;
                case GestureStatus.Running:
                    if (_resizeStartArea is null || overlayHost.Width <= 0 || overlayHost.Height <= 0) return;
                    // Deltas are relative to the size at gesture start, so the corner follows the
                    // pointer without accumulating error.
                    _pendingResizedArea = ResizeArea(_resizeStartArea, corner, args.TotalX / overlayHost.Width, args.TotalY / overlayHost.Height);

                    AbsoluteLayout.SetLayoutBounds(areaBorder, new Microsoft.Maui.Graphics.Rect(_pendingResizedArea.X, _pendingResizedArea.Y, _pendingResizedArea.Width, _pendingResizedArea.Height));
                    break;
                case GestureStatus.Completed:
                    if (_pendingResizedArea is not null)
                    {
                        PushEditorUndoSnapshot();
                        await SaveFieldAsync(_selectedDocument!.Id, _pendingResizedArea);
                        _selectedAreaId = _pendingResizedArea.Id;
                        MessageLabel.Text = Texts.AreaUpdatedMessage;
                        _resizeStartArea = null;
                        _pendingResizedArea = null;
                        RedrawSignatureAreas();
                        UpdateAreaPageSummary();
                        ScheduleEditorSync();
                    }
                    // Cleared even when nothing was pending, so move gestures work again after any
                    // completed resize.
                    _isResizingArea = false;
                    break;
                case GestureStatus.Canceled:
                    _isResizingArea = false;
                    _resizeStartArea = null;
                    _pendingResizedArea = null;
                    RedrawSignatureAreas();
                    break;
            }
        }
        catch (Exception ex)
        {
            _isResizingArea = false;
            _resizeStartArea = null;
            _pendingResizedArea = null;
            await ShowErrorAsync(ex);
        }
    }

    /// <summary>
    /// The corner maps to two flags: the left edge moves for TopLeft and BottomLeft, and the top
    /// edge moves for TopLeft and TopRight. The page aspect comes from the area's page layer, or
    /// from PreviewSurface when that page has none.
    /// </summary>
    private SignatureArea ResizeArea(SignatureArea area, ResizeCorner corner, double deltaX, double deltaY)
    {
        var aspect = PageAspect(_pageLayers.GetValueOrDefault(area.PageNumber) ?? PreviewSurface);
        return FieldPlacementGeometry.Resize(
            area,
            corner is ResizeCorner.TopLeft or ResizeCorner.BottomLeft,
            corner is ResizeCorner.TopLeft or ResizeCorner.TopRight,
            deltaX,
            deltaY,
            aspect,
            _fieldSnapEnabled);
    }

    /// <summary>
    /// Each coordinate is snapped and clamped to 0–1 first, then ClampAreaPosition limits it again
    /// using the area's size.
    /// </summary>
    private SignatureArea MoveArea(SignatureArea area, double deltaX, double deltaY)
    {
        return area with
        {
            X = ClampAreaPosition(SnapRatio(area.X + deltaX), area.Width),
            Y = ClampAreaPosition(SnapRatio(area.Y + deltaY), area.Height)
        };
    }

    private static double ClampAreaPosition(double value, double size)
    {
        return FieldPlacementGeometry.ClampPosition(value, size);
    }

    private double SnapRatio(double value)
    {
        // 0.005 is passed to Snap along with the snap setting, and the result is clamped to the
        // 0–1 ratio range.
        var snapped = FieldPlacementGeometry.Snap(value, _fieldSnapEnabled, 0.005);
        return Math.Clamp(snapped, 0d, 1d);
    }

    private TapGestureRecognizer CreatePreviewTapRecognizer()
    {
        var tap = new TapGestureRecognizer();
        tap.Tapped += OnPreviewTapped;
        return tap;
    }

    /// <summary>
    /// The page number is captured in the lambda so the shared handler knows which page was tapped.
    /// </summary>
    private TapGestureRecognizer CreatePageTapRecognizer(int pageNumber)
    {
        var tap = new TapGestureRecognizer();
        tap.Tapped += (sender, args) => OnPreviewPageTapped(sender, args, pageNumber);
        return tap;
    }
}
