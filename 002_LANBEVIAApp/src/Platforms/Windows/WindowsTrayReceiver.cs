/*
 * Keeps a WinUI window's receiving session alive behind a tray icon by intercepting the native
 * close and handing close, open and quit requests to a controller as queued async commands. The
 * controller is built with this object as its surface, so it can show, hide or close the editor
 * and manage the tray icon. Queued commands are tracked in a lock-guarded list so that shutdown
 * can wait for them. Failures, whether thrown or left in the controller's LastError, go to Report.
 * Shutdown follows one of two paths: the window's Closed event stops the lifetime, detaches and
 * starts ShutdownCompletion, while DisposeAsync either awaits that task or runs the same stop,
 * drain and dispose sequence itself.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using LANBEVIA.App.Services;
using WinRT.Interop;
using Window = Microsoft.UI.Xaml.Window;

namespace LANBEVIA.App.Platforms.Windows;

public sealed class WindowsTrayReceiver : IWindowsTrayReceiverSurface, IAsyncDisposable
{
    private readonly Window _window;
    private readonly AppWindow _appWindow;
    private readonly WindowsTrayReceiverSettings _settings;
    private readonly WindowsTrayReceiverLifetime _lifetime;
    private readonly WindowsTrayDispatcher _dispatcher;
    private readonly WindowsTrayNotification _tray;
    private readonly Action<bool> _editorVisibilityChanged;
    private readonly Action<Exception>? _report;
    private bool _allowNativeClose;
    private bool _sessionEnding;
    private bool _closed;
    private bool _disposing;
    private bool _detached;

    public WindowsTrayReceiverController Controller { get; }
    public Exception? LastNativeError { get; private set; }

    /// <summary>
    /// A null language falls back to a function that always returns "en".
    /// </summary>
    public static WindowsTrayReceiver Attach(
        Window window,
        WindowsTrayReceiverSettings settings,
        WindowsTrayReceiverLifetime lifetime,
        Action<bool> editorVisibilityChanged,
        Func<string>? language = null,
        Action<Exception>? report = null) =>
        new(window, settings, lifetime, editorVisibilityChanged, language ?? (() => "en"), report);

    private readonly object _callbacksGate = new();
    private readonly List<Task> _callbacks = [];

    public Task ShutdownCompletion { get; private set; } = Task.CompletedTask;

    private WindowsTrayReceiver(
        Window window,
        WindowsTrayReceiverSettings settings,
        WindowsTrayReceiverLifetime lifetime,
        Action<bool> editorVisibilityChanged,
        Func<string> language,
        Action<Exception>? report)
    {
        // The window's DispatcherQueue is captured for later dispatch, so construction must run on
        // that window's thread.
        if (!window.DispatcherQueue.HasThreadAccess)
            throw new InvalidOperationException("Attach the tray receiver on the WinUI window thread.");

        _window = window;
        _appWindow = window.AppWindow;
        _settings = settings;
        _lifetime = lifetime;
        _dispatcher = new WindowsTrayDispatcher(window.DispatcherQueue);
        _editorVisibilityChanged = editorVisibilityChanged;
        _report = report;

        // The lambda calls language() on each use, so a later language change shows up in new tray
        // and controller text.
        var text = () => WindowsTrayReceiverText.For(language());
        Controller = new WindowsTrayReceiverController(lifetime, this, text);
        // The tray's open and quit callbacks go through Queue rather than calling the controller
        // directly, so they are tracked for shutdown and their errors are reported.
        _tray = new WindowsTrayNotification(
            WindowNative.GetWindowHandle(window), text,
            () => Queue(Controller.OpenAsync), () => Queue(Controller.QuitAsync),
            () => Queue(Controller.OpenAsync), OnTrayProcessExit, Report);
        _appWindow.Closing += OnClosing;
        _window.Closed += OnClosed;
    }

    private void OnClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        // A close passes straight through after CloseEditor, while the session is ending, or when
        // another handler has already cancelled it.
        if (_allowNativeClose || _sessionEnding || args.Cancel) return;
        var keepReceiving = _settings.KeepReceivingOnClose;
        // The setting is read once, so the interception check and the queued close see the same
        // value.
        if (!Controller.ShouldInterceptClose(keepReceiving)) return;
        args.Cancel = true;
        Queue(() => Controller.CloseAsync(keepReceiving));
    }

    public async Task ApplySettingAsync(bool keepReceiving)
    {
        // The setting is persisted only after the controller command succeeds.
        await Controller.ApplySettingAsync(keepReceiving).ConfigureAwait(false);
        _settings.KeepReceivingOnClose = keepReceiving;
    }
    public Task OpenAsync() => Controller.OpenAsync();
    public Task OpenAsync(CancellationToken token) => Controller.OpenAsync(token);
    public Task QuitAsync() => Controller.QuitAsync();

    public Task DispatchAsync(Action callback) => _dispatcher.InvokeAsync(callback);
    public bool TryAddTrayIcon(string status) => _tray.TryShow(status);
    public void UpdateTrayStatus(string status) => _tray.Update(status);
    public void RemoveTrayIcon() => _tray.Remove();

    /// <summary>
    /// Listeners are told the editor is hidden before the window disappears.
    /// </summary>
    public void HideEditor()
    {
        _editorVisibilityChanged(false);
        _appWindow.Hide();
    }

    public void ShowEditor()
    {
        // After Closed the window is gone, so this does nothing.
        if (_closed) return;
        _appWindow.Show();
        // A minimized window is restored so that showing it actually brings it into view.
        if (_appWindow.Presenter is OverlappedPresenter
            { State: OverlappedPresenterState.Minimized } presenter)
            presenter.Restore();
        _editorVisibilityChanged(true);
        _window.Activate();
    }

    public void CloseEditor()
    {
        if (_closed) return;
        // This makes OnClosing let the coming close through instead of intercepting it again.
        _allowNativeClose = true;
        _window.Close();
    }

    private void Queue(Func<Task> command)
    {
        lock (_callbacksGate)
        {
            // Once closing or disposal has started, new commands are dropped, so shutdown waits
            // only for commands that were already tracked.
            if (_closed || _disposing) return;
            _callbacks.RemoveAll(task => task.IsCompleted);
            var observed = ObserveCommandAsync(command);
            // A command that finished synchronously is not stored, and completed ones are pruned
            // above, so the list holds only pending work.
            if (!observed.IsCompleted) _callbacks.Add(observed);
        }
    }

    private async Task ObserveCommandAsync(Func<Task> command)
    {
        try
        {
            await command().ConfigureAwait(false);
            // The controller can record a failure in LastError without throwing, so it is checked
            // after each command.
            var controllerError = Controller.LastError;
            if (controllerError is not null) Report(controllerError);
        }
        catch (Exception error)
        {
            Report(error);
        }
    }

    private Task PendingCallbacks()
    {
        // Snapshot: commands queued after this call are not awaited.
        lock (_callbacksGate) return Task.WhenAll(_callbacks.ToArray());
    }

    private void OnClosed(object sender, WindowEventArgs args)
    {
        // Setting _closed first stops Queue, ShowEditor and CloseEditor before detaching and
        // before the controller is disposed.
        _closed = true;
        _lifetime.RequestStop();
        try { Detach(); }
        catch (Exception error) { Report(error); }
        // This is not awaited here; DisposeAsync awaits it.
        ShutdownCompletion = ObserveClosedShutdownAsync();
    }

    private async Task ObserveClosedShutdownAsync()
    {
        try
        {
            await PendingCallbacks().ConfigureAwait(false);
            await Controller.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception error) { Report(error); }
    }

    private void OnTrayProcessExit()
    {
        // Marks the session as ending so OnClosing stops intercepting the close.
        _sessionEnding = true;
        _lifetime.RequestStop();
    }

    private void Detach()
    {
        // Both OnClosed and DisposeAsync call this, so the flag makes a second call do nothing.
        if (_detached) return;
        _appWindow.Closing -= OnClosing;
        _window.Closed -= OnClosed;
        _tray.Dispose();
        _detached = true;
    }

    private void Report(Exception error)
    {
        LastNativeError = error;
        // A failing reporter is ignored, so Report never throws back into its caller.
        try { _report?.Invoke(error); } catch { }
    }

    public async ValueTask DisposeAsync()
    {
        // The window has already closed, so disposal reuses the shutdown that OnClosed started.
        if (_closed)
        {
            await ShutdownCompletion.ConfigureAwait(false);
            return;
        }

        _disposing = true;
        _lifetime.RequestStop();
        await PendingCallbacks().ConfigureAwait(false);
        await Controller.DisposeAsync().ConfigureAwait(false);
        // Detach touches window events and the tray, so it runs on the window thread.
        await _dispatcher.InvokeAsync(Detach).ConfigureAwait(false);
    }
}
