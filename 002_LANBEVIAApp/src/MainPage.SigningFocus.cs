using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using LANBEVIA.App.Services;
using Microsoft.Maui.ApplicationModel;
#if WINDOWS
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.UI.Core;
using Windows.UI.ViewManagement;
using WinRT.Interop;
#endif
using Microsoft.Maui.Controls;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.App;

public partial class MainPage : ContentPage
{
    private async Task<bool> FocusSelectedSigningFieldAsync(
        SignatureArea field,
        CancellationToken cancellationToken = default)
    {
        _signingFieldFocusCancellation?.Cancel();
        var document = _selectedDocument;
        if (document is null || _selectedAreaId != field.Id ||
            _previewScrollView is not { Content: VerticalStackLayout stack } scroll ||
            _renderedPreviewKey?.DocumentId != document.Id ||
            !_fieldOverlays.TryGetValue(field.Id, out var overlay) ||
            !_pageLayers.TryGetValue(field.PageNumber, out var layer) ||
            !ReferenceEquals(layer, overlay.Item2))
        {
            return false;
        }

        var renderCancellation = _previewRenderCts;
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            renderCancellation is { IsCancellationRequested: false } ? renderCancellation.Token : CancellationToken.None);
        try
        {
            _signingFieldFocusCancellation = cancellation;
            cancellation.CancelAfter(TimeSpan.FromSeconds(3));
            var session = _pagedPreviewSession;
            var handler = scroll.Handler;
            var zoom = _previewZoom;
            var layers = _pageLayers.OrderBy(pair => pair.Key).ToArray();
            var applying = false;
            void Cancel(object? sender, EventArgs args)
            {
                if (applying)
                {
                    return;
                }

                SpinnerDiagnosticSession.CaptureCurrent("signing-step-preview-manual-interruption");
                cancellation.Cancel();
            }

            scroll.Unloaded += Cancel;
            scroll.HandlerChanged += Cancel;
            async void RequestScroll(object? sender, ScrollToRequestedEventArgs args)
            {
                await Task.Delay(30);
                if (ReferenceEquals(_signingFieldFocusCancellation, cancellation))
                {
                    Cancel(scroll, EventArgs.Empty);
                }
            }

            scroll.ScrollToRequested += RequestScroll;
            try
            {
                var settled = 0;
                while (session is not null &&
                       ReferenceEquals(scroll.RealParent, this) &&
                       ReferenceEquals(scroll.Content, stack) &&
                       ReferenceEquals(scroll.Handler, handler) &&
                       Handler?.PlatformView is not null &&
                       scroll.Handler?.PlatformView is not null &&
                       _pagedPreviewSession == session &&
                       _selectedDocument?.Id == document.Id &&
                       _selectedAreaId == field.Id &&
                       _renderedPreviewKey?.DocumentId == document.Id &&
                       _previewScrollView == scroll &&
                       ReferenceEquals(scroll.Content, stack) &&
                       Math.Abs(_previewZoom - zoom) < 0.0001 &&
                       _fieldOverlays.TryGetValue(field.Id, out overlay) &&
                       _pageLayers.TryGetValue(field.PageNumber, out layer) &&
                       ReferenceEquals(layer, overlay.Item2) &&
                       layers.SequenceEqual(_pageLayers.OrderBy(pair => pair.Key)))
                {
                    cancellation.Token.ThrowIfCancellationRequested();
                    settled = SigningFieldFocusLayoutReady(scroll, stack, layers, field, overlay.Item2, overlay.Item1)
                        ? settled + 1
                        : 0;
                    if (settled >= 2)
                    {
                        PageEntry.Text = field.PageNumber.ToString();
                        UpdateAreaPageSummary();
                        if (!(session is not null &&
                              ReferenceEquals(scroll.RealParent, this) &&
                              ReferenceEquals(scroll.Content, stack) &&
                              ReferenceEquals(scroll.Handler, handler) &&
                              Handler?.PlatformView is not null &&
                              scroll.Handler?.PlatformView is not null &&
                              _pagedPreviewSession == session &&
                              _selectedDocument?.Id == document.Id &&
                              _selectedAreaId == field.Id &&
                              _renderedPreviewKey?.DocumentId == document.Id &&
                              _previewScrollView == scroll &&
                              ReferenceEquals(scroll.Content, stack) &&
                              Math.Abs(_previewZoom - zoom) < 0.0001 &&
                              _fieldOverlays.TryGetValue(field.Id, out overlay) &&
                              _pageLayers.TryGetValue(field.PageNumber, out layer) &&
                              ReferenceEquals(layer, overlay.Item2) &&
                              layers.SequenceEqual(_pageLayers.OrderBy(pair => pair.Key))))
                        {
                            return false;
                        }

                        applying = true;
                        await scroll.ScrollToAsync(overlay.Item1, ScrollToPosition.Center, animated: false)
                            .WaitAsync(cancellation.Token);
                        if (!(session is not null &&
                              ReferenceEquals(scroll.RealParent, this) &&
                              ReferenceEquals(scroll.Content, stack) &&
                              ReferenceEquals(scroll.Handler, handler) &&
                              Handler?.PlatformView is not null &&
                              scroll.Handler?.PlatformView is not null &&
                              _pagedPreviewSession == session &&
                              _selectedDocument?.Id == document.Id &&
                              _selectedAreaId == field.Id &&
                              _renderedPreviewKey?.DocumentId == document.Id &&
                              _previewScrollView == scroll &&
                              ReferenceEquals(scroll.Content, stack) &&
                              Math.Abs(_previewZoom - zoom) < 0.0001 &&
                              _fieldOverlays.TryGetValue(field.Id, out overlay) &&
                              _pageLayers.TryGetValue(field.PageNumber, out layer) &&
                              ReferenceEquals(layer, overlay.Item2) &&
                              layers.SequenceEqual(_pageLayers.OrderBy(pair => pair.Key))))
                        {
                            return false;
                        }

                        QueuePreviewPageWindow(scroll);
                        return true;
                    }

                    await Task.Delay(30, cancellation.Token);
                }

                return false;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            finally
            {
                scroll.Unloaded -= Cancel;
                scroll.HandlerChanged -= Cancel;
                scroll.ScrollToRequested -= RequestScroll;
                if (ReferenceEquals(_signingFieldFocusCancellation, cancellation))
                {
                    _signingFieldFocusCancellation = null;
                }
            }
        }
        finally
        {
            cancellation?.Dispose();
        }
    }

    private static bool SigningFieldFocusLayoutReady(
        ScrollView scroll,
        VerticalStackLayout stack,
        KeyValuePair<int, AbsoluteLayout>[] layers,
        SignatureArea field,
        AbsoluteLayout host,
        Border target)
    {
        if (scroll.Width <= 0 || scroll.Height <= 0 ||
            host.Width <= 0 || host.Height <= 0 ||
            target.Width <= 0 || target.Height <= 0 ||
            scroll.ContentSize.Height <= 0)
        {
            return false;
        }

        var expected = FieldPlacementGeometry.ToPixels(field, host.Width, host.Height);
        if (Math.Abs(target.X - expected.X) > 1.5 ||
            Math.Abs(target.Y - expected.Y) > 1.5 ||
            Math.Abs(target.Width - expected.W) > 1.5 ||
            Math.Abs(target.Height - expected.H) > 1.5)
        {
            return false;
        }

        Border? previous = null;
        var previousTop = 0d;
        foreach (var pair in layers.Where(item => item.Key <= field.PageNumber))
        {
            if (pair.Value.Parent is not Border pagePanel ||
                !ReferenceEquals(pagePanel.Parent, stack) ||
                pagePanel.Width <= 0 || pagePanel.Height <= 0 ||
                Math.Abs(pagePanel.Width - pagePanel.WidthRequest) > 1.5 ||
                Math.Abs(pagePanel.Height - pagePanel.HeightRequest) > 1.5 ||
                !TryGetInterfacePaperTop(scroll, stack, pagePanel, out var paperTop))
            {
                return false;
            }

            if (previous is not null &&
                Math.Abs(paperTop - previousTop - previous.Height -
                    previous.Margin.Bottom - stack.Spacing - pagePanel.Margin.Top) > 1.5)
            {
                return false;
            }

            if (scroll.ContentSize.Height +
                scroll.Padding.VerticalThickness < paperTop + pagePanel.Height -
                1.5)
            {
                return false;
            }
            previous = pagePanel;
            previousTop = paperTop;
        }
        return true;
    }

    private string SigningStepSetupText => SafeText("Signing step", "Unterschriftenschritt", "Aláírási lépés");

    private async Task OpenSigningStepEditorAsync(SignatureArea field)
    {
        if (_lanSync.IsHub && _selectedDocument is not null && !await VerifyAdminPinAsync())
        {
            return;
        }

        await WaitForFieldSavesAsync();
        var data = await _workflow.LoadAsync();
        var document = data.Documents.Single(item => item.Id == _selectedDocument!.Id);
        switch (field.Kind)
        {
            case SignatureAreaKind.Signature:
                if (await SigningStepEditorPage.ShowAsync(document, field.Id,
                        async (request, token) =>
                        {
                            var updated = await _workflow.UpdateSigningStepAsync(
                                request.DocumentId,
                                request.OriginalField,
                                request.ProposedField,
                                token);
                            return updated.Areas.Single(item => item.Id == field.Id);
                        },
                        page => Navigation.PushModalAsync(page),
                        async page =>
                        {
                            if (Navigation.ModalStack.Contains(page))
                            {
                                await Navigation.PopModalAsync();
                            }
                        },
                        SigningStepCapturedFieldIds(data, document), (int)_language) is not null)
                {
                    await RefreshAsync(document.Id);
                    ScheduleEditorSync();
                }
                break;
        }
    }

    private static IReadOnlyCollection<Guid> SigningStepCapturedFieldIds(
        LANBEVIADataSet data,
        LANBEVIADocument document)
    {
        var captured = new HashSet<Guid>();
        void Add(LANBEVIADocument source, SignatureConfirmation confirmation)
        {
            foreach (var field in source.Areas)
            {
                if (field.Kind is SignatureAreaKind.Date ||
                    confirmation.AreaId == field.Id ||
                    confirmation.CheckedAreaIds.Contains(field.Id))
                {
                    captured.Add(field.Id);
                }
            }
        }

        foreach (var confirmation in document.Confirmations)
        {
            Add(document, confirmation);
        }

        var recurrenceDefinitionIds = data.RecurringTaskDefinitions.Concat(
                data.RecurringWeekSnapshots.SelectMany(week => week.Definitions))
            .Where(definition => definition.TemplateDocumentId == document.Id)
            .Select(definition => definition.Id)
            .ToHashSet();
        var occurrences = data.RecurringTaskOccurrences
            .Where(occurrence => recurrenceDefinitionIds.Contains(occurrence.DefinitionId))
            .ToDictionary(occurrence => occurrence.Id);
        foreach (var submission in data.RecurringTaskSubmissions)
        {
            if (occurrences.TryGetValue(submission.OccurrenceId, out var occurrence))
            {
                var template = data.RecurringWeekSnapshots.FirstOrDefault(week =>
                        week.Definitions.Any(definition =>
                            definition.Id == occurrence.DefinitionId))?.Template ??
                    document;
                Add(template, submission.Confirmation);
            }
        }

        foreach (var item in data.SyncQueue.Where(item =>
                     item.DocumentId == document.Id && item.SigningSnapshot is not null))
        {
            var source = QueuedSigningSnapshot.ProjectDocument(document, item);
            foreach (var confirmation in source.Confirmations)
            {
                Add(source, confirmation);
            }
        }

        return captured.Where(id => document.Areas.Any(area => area.Id == id)).Order().ToArray();
    }

    private void InitializeSpinnerDiagnostics()
    {
        if (!SpinnerDiagnosticSession.IsEnabled(Environment.GetEnvironmentVariable(
                "GARRILIN_SPINNER_DIAGNOSTICS")))
        {
            return;
        }

#if WINDOWS
        try
        {
            var dispatcher = Dispatcher;
            var session = new SpinnerDiagnosticSession(
                enabled: true,
                () => !dispatcher.IsDispatchRequired,
                CaptureSpinnerRuntimeState);
            _spinnerDiagnosticSession = session;
            _spinnerDiagnosticLayoutRootObserver = new SpinnerLayoutRootObserver(
                (value, layout, unload) => AttachSpinnerLayoutRoot(value, layout, unload, dispatcher),
                () => RecordUiDiagnostic(SpinnerUiActivityKind.NativeLayoutUpdated));
            _spinnerDiagnosticCts = new CancellationTokenSource();
            TopSyncActivityIndicator.HandlerChanged += OnSpinnerDiagnosticHandlerChanged;
            session.TryRecord("constructed");
            _spinnerDiagnosticLastRunning = TopSyncActivityIndicator.IsRunning;
            _ = FinishSpinnerDiagnosticsAsync(session, dispatcher, _spinnerDiagnosticCts.Token);
        }
        catch (Exception)
        {
            if (_spinnerDiagnosticSession is { } session)
            {
                StopSpinnerDiagnostics(session, "initialization-failed");
            }
        }
#endif
    }

    private void OnSpinnerDiagnosticHandlerChanged(object? sender, EventArgs args)
    {
        if (_spinnerDiagnosticSession is not { } session)
        {
            return;
        }

        Interlocked.Increment(ref _spinnerHandlerTransitions);
        session.TryRecord("spinner-handler-changed");
    }

    private void RecordSpinnerStateChange()
    {
        if (_spinnerDiagnosticSession is not { } session)
        {
            return;
        }

        var running = TopSyncActivityIndicator.IsRunning;
        if (_spinnerDiagnosticLastRunning == running)
        {
            return;
        }

        _spinnerDiagnosticLastRunning = running;
        session.TryRecord(running ? "sync-active" : "sync-idle");
    }

#if WINDOWS
    private object CaptureSpinnerRuntimeState()
    {
        var maui = TopSyncActivityIndicator;
        var handler = maui.Handler;
        var native = handler?.PlatformView;
        var ring = native as Microsoft.UI.Xaml.Controls.ProgressRing;
        var pageRoot = (Handler?.PlatformView as Microsoft.UI.Xaml.FrameworkElement)?.XamlRoot;
        var tree = ring is null ? null : SpinnerDiagnosticSession.InspectExistingTree(
            ring,
            node => Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount((Microsoft.UI.Xaml.DependencyObject)node),
            (node, index) => Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild((Microsoft.UI.Xaml.DependencyObject)node, index),
            node => node is not Microsoft.UI.Xaml.Controls.AnimatedVisualPlayer player
                ? null
                : new
                {
                    player.IsLoaded,
                    player.IsAnimatedVisualLoaded,
                    player.IsPlaying,
                    player.AutoPlay,
                    Visibility = player.Visibility.ToString(),
                    HasXamlRoot = player.XamlRoot is not null,
                    PageXamlRoot = pageRoot is not null && ReferenceEquals(player.XamlRoot, pageRoot),
                    SourceType = player.Source?.GetType().FullName
                });
        var windowTree = CaptureWindowAnimationState();
        return new
        {
            dispatcherDirectAccess = !Dispatcher.IsDispatchRequired,
            runtimeLinked = true,
            pageActive = _cloudSyncing,
            activityText = _syncActivity is not null,
            activeDownloads = _cloudSync.ActiveDownloads,
            workspaceWindowActive = _workspaceWindowActive,
            spinnerPresent = maui is not null,
            handlerAssigned = handler is not null,
            platformViewAssigned = native is not null,
            platformViewType = native?.GetType().FullName,
            platformViewIdentityHash = handler is not null ? RuntimeHelpers.GetHashCode(handler) : (int?)null,
            nativeIdentityHash = native is not null ? RuntimeHelpers.GetHashCode(native) : (int?)null,
            handlerTransitions = Volatile.Read(ref _spinnerHandlerTransitions),
            runningStateSynchronized = true,
            nativeRunning = ring?.IsActive,
            nativeIndeterminate = ring?.IsIndeterminate,
            loaded = ring?.IsLoaded,
            visibility = ring?.Visibility.ToString(),
            actualWidth = ring?.ActualWidth,
            actualHeight = ring?.ActualHeight,
            hasXamlRoot = ring?.XamlRoot is not null,
            pageXamlRoot = ring is not null && pageRoot is not null && ReferenceEquals(ring.XamlRoot, pageRoot),
            tree,
            windowTree,
            attachedToRoot = _spinnerDiagnosticLayoutRootObserver?.HasRoot == true
        };
    }
#endif
#if WINDOWS
    private SpinnerTreeProbe? CaptureWindowAnimationState()
    {
        if (_spinnerDiagnosticSession is null || Dispatcher.IsDispatchRequired)
        {
            return null;
        }

        if (this.GetParentWindow()?.Handler?.PlatformView is not Microsoft.UI.Xaml.Window { Content: { } root })
        {
            _spinnerDiagnosticLayoutRootObserver?.Observe(null);
            return null;
        }
        _spinnerDiagnosticLayoutRootObserver?.Observe(
            root is Microsoft.UI.Xaml.FrameworkElement element && element.IsLoaded && element.XamlRoot is not null
                ? element
                : null);
        return SpinnerDiagnosticSession.InspectWindowTree(
            root,
            node => Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount((Microsoft.UI.Xaml.DependencyObject)node),
            (node, index) => Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild((Microsoft.UI.Xaml.DependencyObject)node, index),
            node => node switch
            {
                Microsoft.UI.Xaml.Controls.ProgressRing ring => new
                {
                    type = nameof(Microsoft.UI.Xaml.Controls.ProgressRing),
                    ring.IsActive,
                    ring.IsIndeterminate,
                    ring.IsLoaded,
                    visibility = ring.Visibility.ToString(),
                    ring.ActualWidth,
                    ring.ActualHeight,
                    hasXamlRoot = ring.XamlRoot is not null
                },
                Microsoft.UI.Xaml.Controls.AnimatedVisualPlayer player => new
                {
                    type = nameof(Microsoft.UI.Xaml.Controls.AnimatedVisualPlayer),
                    player.IsLoaded,
                    player.IsAnimatedVisualLoaded,
                    player.IsPlaying,
                    player.AutoPlay,
                    visibility = player.Visibility.ToString(),
                    hasXamlRoot = player.XamlRoot is not null
                },
                _ => (object?)null
            });
    }
#endif

#if WINDOWS
    private static Action AttachSpinnerLayoutRoot(
        object value,
        Action onLayout,
        Action onUnloaded,
        IDispatcher dispatcher)
    {
        var root = (Microsoft.UI.Xaml.FrameworkElement)value;
        void Layout(object? sender, object args) => dispatcher.Dispatch(onLayout);
        void Unloaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs args) => dispatcher.Dispatch(onUnloaded);
        root.LayoutUpdated += Layout;
        try
        {
            root.Unloaded += Unloaded;
        }
        catch
        {
            root.LayoutUpdated -= Layout;
            throw;
        }

        return () =>
        {
            root.LayoutUpdated -= Layout;
            root.Unloaded -= Unloaded;
        };
    }
#endif
    private async Task FinishSpinnerDiagnosticsAsync(
        SpinnerDiagnosticSession session,
        IDispatcher dispatcher,
        CancellationToken token)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(1), token).ConfigureAwait(false);
            dispatcher.Dispatch(() => session.TryRecord("elapsed-1s"));
            await Task.Delay(TimeSpan.FromSeconds(9), token).ConfigureAwait(false);
            dispatcher.Dispatch(() => session.TryRecord("elapsed-10s"));
            await Task.Delay(TimeSpan.FromSeconds(80), token).ConfigureAwait(false);
            if (!dispatcher.Dispatch(() => StopSpinnerDiagnostics(session, "expired")))
            {
                StopSpinnerDiagnostics(session, "dispatcher-unavailable");
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
            StopSpinnerDiagnostics(session, "diagnostic-failed");
        }
    }

    private void StopSpinnerDiagnostics(SpinnerDiagnosticSession session, string reason)
    {
        if (Interlocked.CompareExchange(ref _spinnerDiagnosticSession, null, session) != session)
        {
            return;
        }

        try
        {
            Interlocked.Exchange(ref _spinnerDiagnosticLayoutRootObserver, null)?.Dispose();
            TopSyncActivityIndicator.HandlerChanged -= OnSpinnerDiagnosticHandlerChanged;
            var cts = Interlocked.Exchange(ref _spinnerDiagnosticCts, null);
            try
            {
                cts?.Cancel();
            }
            finally
            {
                cts?.Dispose();
            }
            if (session.Complete(reason) is { } report)
            {
                WriteSpinnerDiagnosticReportAsync(report);
            }
        }
        catch (Exception)
        {
        }
    }
}
