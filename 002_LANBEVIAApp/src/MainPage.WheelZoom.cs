using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using LANBEVIA.Core.Models;
using LANBEVIA.App.Services;
#if WINDOWS
using Microsoft.UI.Xaml.Input;
#endif

namespace LANBEVIA.App;

public partial class MainPage : ContentPage
{
    private async Task<bool> StartManagedLanSyncIfSafeAsync(CancellationToken cancellation)
    {
        // Every condition here stops automatic sync: cancellation, an inactive workspace,
        // unfinished recovery, a backup restore, signing, an open tablet document, an editor that
        // cannot sync, a mobile refresh, or a field save still running.
        if (cancellation.IsCancellationRequested
            || !IsWorkspaceActive
            || !_workspaceRecoveryCompleted
            || _restoringBackup
            || _signingInProgress
            || TabletSigningDocumentOpen
            || !EditorCanSync()
            || _mobileRefreshRunning
            || (_fieldSaveTask is { IsCompleted: false }))
        {
            return false;
        }

        var eligible = await _automaticSyncCycle.RunAsync(
            () => RunManagedLanSyncAsync(cancellation),
            () => Task.CompletedTask,
            cancellation,
            false);
        // Reports success only when the cycle ran and the sync run left no next automatic LAN sync
        // scheduled, since RunManagedLanSyncAsync resets it before the tablet step.
        return eligible && _nextAutomaticLanSync == default;
    }

    private async Task RunManagedLanSyncAsync(CancellationToken cancellation)
    {
        await RunDepartmentMetadataTickAsync(cancellation);
        // The schedule is cleared after the metadata tick and before the tablet sync, so a value
        // set during the tablet step stays visible to the caller.
        _nextAutomaticLanSync = default;
        await RunIncomingTabletSyncAsync(
            RunAutomaticLanSyncAsync,
            cancellation);
    }

    private void BindMainWheelToPreviewZoom()
    {
#if WINDOWS
        Microsoft.UI.Xaml.UIElement? attached = null;
        _previewScrollView.HandlerChanged += (_, _) => AttachWheelHandler();

        void AttachWheelHandler()
        {
            // HandlerChanged can fire more than once; comparing with the last native view keeps
            // one wheel handler per platform view.
            if (_previewScrollView.Handler?.PlatformView
                is not Microsoft.UI.Xaml.UIElement native || native == attached)
            {
                return;
            }

            attached = native;

            // Passing true as the last argument lets the handler see wheel events that inner
            // elements already marked handled.
            native.AddHandler(
                Microsoft.UI.Xaml.UIElement.PointerWheelChangedEvent,
                new PointerEventHandler(async (_, args) =>
                {
                    try
                    {
                        var keyboard = Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(
                            Windows.System.VirtualKey.Control);
                        // Without Ctrl held, or while a field gesture is active, the event is left
                        // unhandled so normal scrolling goes on.
                        if (!keyboard.HasFlag(
                                Windows.UI.Core.CoreVirtualKeyStates.Down)
                            || _fieldGestureActive)
                        {
                            return;
                        }

                        args.Handled = true;
                        var pointer = args.GetCurrentPoint(native).Position;
                        foreach (var page in _pageLayers.Values)
                        {
                            if (page.Handler?.PlatformView is not Microsoft.UI.Xaml.UIElement pageNative)
                            {
                                continue;
                            }

                            var origin = pageNative.TransformToVisual(native)
                                .TransformPoint(new Windows.Foundation.Point(0, 0));
                            // Only the vertical position picks the page; the first page whose span
                            // contains the pointer gets the zoom.
                            if (pointer.Y < origin.Y || pointer.Y > origin.Y + page.Height)
                            {
                                continue;
                            }

                            // Each 120-unit wheel notch scales zoom by 1.12, so one notch up from
                            // 1.0 gives 1.12 and two notches give about 1.254; a notch down
                            // divides by 1.12. The page-relative point and the viewport point both
                            // go along so zoom can anchor on the cursor.
                            await ApplyEditorZoomAsync(
                                _previewZoom * Math.Pow(
                                    1.12,
                                    args.GetCurrentPoint(native).Properties.MouseWheelDelta / 120.0),
                                page,
                                new Point(pointer.X - origin.X, pointer.Y - origin.Y),
                                new Point(pointer.X, pointer.Y));
                            break;
                        }
                    }
                    catch (Exception error)
                    {
                        await ShowErrorAsync(error);
                    }
                }),
                true);
        }
#endif
    }

    private void FocusRecurringPreviewOverlay(
        ScrollView scroll,
        View content,
        (Border Border, AbsoluteLayout Layout, SignatureArea Area, string Name) overlay,
        RecurringPreviewFocus request)
    {
        var queued = false;

        void Detach()
        {
            scroll.Loaded -= Focus;
            scroll.SizeChanged -= Focus;
            content.SizeChanged -= Focus;
            overlay.Layout.SizeChanged -= Focus;
            overlay.Border.SizeChanged -= Focus;
        }

        async void Invoke()
        {
            if (!IsCurrentRecurringPreviewFocus(request)
                || scroll != _previewScrollView)
            {
                return;
            }

            try
            {
                await scroll.ScrollToAsync(
                    overlay.Border,
                    ScrollToPosition.Center,
                    false);
            }
            catch (Exception)
            {
            }
            finally
            {
                // The pending focus is cleared only if no newer request has replaced this one
                // during the scroll.
                if (ReferenceEquals(request, _pendingRecurringPreviewFocus))
                {
                    ClearRecurringPreviewFocus();
                }
            }
        }

        void Focus(object? sender, EventArgs args)
        {
            // Once dispatched, later size events are ignored, so the scroll runs at most once for
            // this request.
            if (queued)
            {
                return;
            }
            if (!IsCurrentRecurringPreviewFocus(request)
                || scroll != _previewScrollView)
            {
                ClearRecurringPreviewFocus();
                return;
            }

            var frame = overlay.Layout.Parent as View;
            // Layout is not ready while any size is zero, or while the content is shorter than the
            // bottom of the overlay's frame; the handlers stay attached for a later event.
            if (scroll.Height <= 0
                || scroll.Width <= 0
                || overlay.Layout.Height <= 0
                || overlay.Border.Height <= 0
                || overlay.Border.Width <= 0
                || frame is null
                || frame.Height <= 0)
                return;
            if (scroll.ContentSize.Height <= 0
                || scroll.ContentSize.Height < frame.Y + frame.Height)
                return;
            queued = true;
            Detach();
            _detachRecurringPreviewFocus = null;
            var dispatcher = scroll.Dispatcher;
            if (dispatcher is not null)
            {
                dispatcher.Dispatch(Invoke);
                return;
            }
            Invoke();
        }

        scroll.Loaded += Focus;
        scroll.SizeChanged += Focus;
        content.SizeChanged += Focus;
        overlay.Layout.SizeChanged += Focus;
        overlay.Border.SizeChanged += Focus;
        _detachRecurringPreviewFocus = Detach;
        // Runs once at once in case layout is already complete and no further size event would
        // come.
        Focus(null, EventArgs.Empty);
    }

    private static PreviewPageBounds MeasurePreviewPage(
        ScrollView scroll,
        VerticalStackLayout? stack,
        KeyValuePair<int, AbsoluteLayout> pair)
    {
        var paper = pair.Value.Parent as View;
        // Falls back to the paper's Y, or 0 without a paper, when the stack-based top cannot be
        // used.
        var top = paper?.Y ?? 0;
        if (stack is not null && paper is Border border)
        {
            TryGetInterfacePaperTop(scroll, stack, border, out top);
        }
        return new PreviewPageBounds(pair.Key, top, pair.Value.HeightRequest);
    }

    private Func<CancellationToken, Task> WithReplacementPcMaintenancePause(
        Func<CancellationToken, Task> operation) =>
        async ownedToken =>
        {
            // The maintenance gate is taken before the pause is acquired and released only in
            // finally, so two wrapped operations never overlap and a cancelled wait never releases
            // a gate it did not take.
            await _replacementPcMaintenanceGate.WaitAsync(ownedToken);
            try
            {
                await using var pause = await GuidedPairingNormalFlowPause.AcquireAsync(
                    _automaticSyncCycle,
                    _syncGate,
                    _sync,
                    _lanSync,
                    PauseReplacementPcHostBackgroundAsync,
                    (owned, ct) => _cloudSync.RunExclusiveAsync(
                        cloudToken => _draftStore.RunExclusiveAsync(owned, cloudToken),
                        ct),
                    ownedToken);
                // Cancellation is checked again after the pause is acquired, so the operation does
                // not start once the token fires during acquisition; the pause is still disposed
                // by the await using.
                ownedToken.ThrowIfCancellationRequested();
                await operation(ownedToken);
            }
            finally
            {
                _replacementPcMaintenanceGate.Release();
            }
        };
}
