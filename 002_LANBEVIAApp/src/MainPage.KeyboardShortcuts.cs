using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using LANBEVIA.App.Services;
#if WINDOWS
using Microsoft.UI.Input;
#endif

namespace LANBEVIA.App;

public partial class MainPage : ContentPage
{
    private async void OnDocumentsChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Selection changes raised while the document list is being rebuilt are ignored, so the
        // rebuild does not trigger an open.
        if (_refreshingDocuments)
            return;
        using var measurement = _performance.Measure("Open document");
        var selectedId = (e.CurrentSelection.FirstOrDefault() as DocumentListItem)?.Document.Id;
        // Captured before any await so the viewport of the document being left is stored before
        // the selection state changes.
        RememberViewport();
        try
        {
            // Waits for a pending field save first so the reload below reads the saved field state
            // instead of racing it.
            if (_fieldSaveTask is not null)
                await _fieldSaveTask;
            _data = await _workflow.LoadAsync();
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(ex);
            return;
        }
        // Another selection may have arrived while the awaits above ran; only the handler whose
        // captured id still matches the current selection applies its result, so a slow earlier
        // load never overwrites a newer pick.
        if ((DocumentsView.SelectedItem as DocumentListItem)?.Document.Id != selectedId)
            return;
        _recurringOccurrenceId = null;
        _recurringSigningTask = null;
        _selectedDocument = _data.Documents.FirstOrDefault(x => x.Id == selectedId);
        if (_selectedDocument is not null && _viewports.Read(_selectedDocument.Id) is { } viewport)
        {
            _previewZoom = viewport.Zoom;
            _selectedAreaId = viewport.AreaId;
        }
        // True when no document is selected or the remembered area no longer exists in it; either
        // way a fallback area is chosen, so a deleted field never stays selected.
        if (_selectedDocument?.Areas.All(area => area.Id != _selectedAreaId) != false)
            _selectedAreaId = PreferredAreaIdForDocument(_selectedDocument);
        UpdateSignatureInkColorControls();
        DrawSelectedDocument();
        UpdateDocumentBatchControls();
        UpdateTopStatusBar(true);
        RefreshRightInspector();
        ScheduleWorkspacePresentationSave();
    }
#if WINDOWS
    private async void OnCanvasKeyDown(object? sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        try
        {
            if (e.Handled || Navigation.ModalStack.Count > 0)
                return;
            var pagePlatformView = Handler?.PlatformView as Microsoft.UI.Xaml.FrameworkElement;
            var focusedParent = (pagePlatformView?.XamlRoot is { } xamlRoot) ? Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(xamlRoot) : null;
            var controlDown = InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Control)
                .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
            // Ctrl+F is checked against the page element rather than the preview, so search focus
            // works from more places than the editing shortcuts below.
            if (controlDown && e.Key == Windows.System.VirtualKey.F)
            {
                if (!EditorKeyboardFocusPolicy.Allows(focusedParent, pagePlatformView, WindowsKeyboardParent, _ => false, e.Handled, hasModalStack: false))
                    return;
                DocumentSearchEntry.Focus();
                e.Handled = true;
                return;
            }
            if (!EditorKeyboardFocusPolicy.Allows(
                focusedParent,
                _previewScrollView?.Handler?.PlatformView,
                WindowsKeyboardParent,
                WindowsControlOwnsKeyboard,
                e.Handled,
                hasModalStack: false))
                return;
            if (_signingInProgress || _selectedDocument is null)
                return;
            // Arrow keys are only claimed when fields are selected; otherwise they stay unhandled
            // and keep their default behaviour.
            if (e.Key is Windows.System.VirtualKey.Left or Windows.System.VirtualKey.Right or Windows.System.VirtualKey.Up or Windows.System.VirtualKey.Down)
            {
                if (SelectedAreas().Count == 0)
                    return;
                e.Handled = true;
            }
            else if (e.Key == Windows.System.VirtualKey.Delete || (controlDown &&
                (e.Key == Windows.System.VirtualKey.V || e.Key == Windows.System.VirtualKey.Z ||
                 e.Key == Windows.System.VirtualKey.Y)))
            {
                e.Handled = true;
            }
            if (e.Key == Windows.System.VirtualKey.Escape)
            {
                CancelFieldPointer();
                _fieldCreationArmed = false;
                _fieldMarqueeMode = false;
                CancelLayoutPreview();
                UpdateFieldPlacementControls();
                e.Handled = true;
                return;
            }
            if (controlDown && e.Key == Windows.System.VirtualKey.C)
            {
                CopySelectedAreas();
                e.Handled = true;
                return;
            }
            if (controlDown && e.Key == Windows.System.VirtualKey.V)
            {
                await PasteCopiedAreasAsync();
                e.Handled = true;
                return;
            }
            if (controlDown && e.Key == Windows.System.VirtualKey.Z)
            {
                await UndoEditorChangeAsync();
                e.Handled = true;
                return;
            }
            if (controlDown && e.Key == Windows.System.VirtualKey.Y)
            {
                await RedoEditorChangeAsync();
                e.Handled = true;
                return;
            }
            if (e.Key == Windows.System.VirtualKey.Delete)
            {
                await DeleteSelectedAreasAsync();
                e.Handled = true;
                return;
            }
            var step = e.Key == Windows.System.VirtualKey.Up ? (0, -1) :
                e.Key == Windows.System.VirtualKey.Down ? (0, 1) :
                e.Key == Windows.System.VirtualKey.Left ? (-1, 0) :
                e.Key == Windows.System.VirtualKey.Right ? (1, 0) : (0, 0);
            if (step != (0, 0))
            {
                // Shift state is read fresh from the thread keyboard and passed as the nudge mode.
                var keyboard = InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Shift)
                    .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
                await NudgeSelectedFieldsAsync(step.Item1, step.Item2, keyboard);
                e.Handled = true;
            }
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(ex);
        }
    }
#endif
    private async Task<NearbyPcSelection?> SelectNearbyPcAsync()
    {
        // Scans whose drain failed last time are drained again before a new picker starts; one
        // that fails again throws and stays in the list for the next call.
        foreach (var scan in _undrainedNearbyScans.ToArray())
        {
            await scan.DrainAsync();
            _undrainedNearbyScans.Remove(scan);
        }
        var adapters = new List<INearbyPcDiscoveryAdapter> { new UdpNearbyPcDiscoveryAdapter(null) };
        var discovery = new NearbyPcDiscoveryService(adapters.ToArray());
        var picker = new NearbyPcPickerPage(
            discovery,
            static (_, token) =>
            {
                token.ThrowIfCancellationRequested();
                return Task.CompletedTask;
            },
            (int)_language,
            _appSettings.LightModeEnabled);
        await Navigation.PushModalAsync(picker);
        Exception? failure = null;
        NearbyPcSelection? result;
        try
        {
            // The picker's outcome is held back until the picker is cancelled, drained and closed,
            // so a failed selection does not leave the modal open or a scan running.
            try { result = await picker.Completion; }
            catch (Exception ex) { failure = ex; result = null; }
            picker.Cancel();
            try { await picker.DrainAsync(); }
            catch { _undrainedNearbyScans.Add(picker); throw; }
        }
        finally
        {
            // The picker may already have closed itself, so it is popped only if it is still on
            // the modal stack.
            if (Navigation.ModalStack.Contains(picker))
                await Navigation.PopModalAsync();
        }
        if (failure is not null)
            ExceptionDispatchInfo.Capture(failure).Throw();
        return result;
    }
}
