/*
 * Moves the editor between a visible window and tray-only mode while a LAN receiver keeps running,
 * and tears both down on quit or disposal. Public commands run one at a time under the _commands
 * semaphore. Every window and tray change goes through surface.DispatchAsync. QuitAsync and
 * DisposeAsync set _quitRequested and ask the lifetime to stop before queuing, so a CloseAsync
 * already holding the semaphore sees the stop and unwinds. The flags are volatile because they are
 * read outside the semaphore and inside dispatched callbacks.
 */
namespace LANBEVIA.App.Services;

public sealed class WindowsTrayReceiverController : IAsyncDisposable
{
    private WindowsTrayReceiverLifetime lifetime;
    private IWindowsTrayReceiverSurface surface;
    private Func<WindowsTrayReceiverText> text;
    private readonly SemaphoreSlim _commands = new(1, 1);
    private volatile bool _hidden;
    private volatile bool _quitRequested;
    private volatile bool _finished;
    private volatile bool _disposed;
    private bool _trayAdded;
    private Task _receiverCompletion = Task.CompletedTask;

    public WindowsTrayReceiverController(
        WindowsTrayReceiverLifetime lifetime,
        IWindowsTrayReceiverSurface surface,
        Func<WindowsTrayReceiverText> text)
    {
        this.lifetime = lifetime;
        this.surface = surface;
        this.text = text;
    }

    public bool IsEditorHidden => _hidden;
    public Exception? LastError { get; private set; }

    // First tray startup failure may have already exposed or hid the editor;
    // this completion is present only when the worker survived and owns cleanup.
    public Task ReceiverCompletion => _receiverCompletion;

    /// <summary>
    /// Close is intercepted while the controller is live and either the setting is on or the
    /// receiver has already started. In the second case, CloseAsync(false) can still stop a running
    /// receiver through QuitAsync.
    /// </summary>
    public bool ShouldInterceptClose(bool keepReceiving) =>
        !_finished && !_disposed && (keepReceiving || lifetime.HasStarted);

    public async Task CloseAsync(bool keepReceiving)
    {
        if (!keepReceiving)
        {
            await QuitAsync().ConfigureAwait(false);
            return;
        }

        await _commands.WaitAsync().ConfigureAwait(false);
        try
        {
            // When the editor is already hidden, an earlier close is still in effect, so this
            // close neither adds an icon nor starts the receiver again.
            if (_quitRequested || _finished || _disposed || _hidden) return;

            await surface.DispatchAsync(() =>
            {
                _trayAdded = surface.TryAddTrayIcon(text().Stopped);
            }).ConfigureAwait(false);
            // Without a tray icon the receiver is not started and the editor stays visible. The
            // error goes to LastError instead of being thrown.
            if (!_trayAdded)
            {
                LastError = new IOException(
                    "The Windows notification area is unavailable. The editor remains open.");
                return;
            }

            try
            {
                await lifetime.StartAsync().ConfigureAwait(false);
                // StartAsync returns quietly if an earlier attempt already started, even a failed
                // one. The running flag therefore decides here, and the recorded failure is
                // rethrown.
                if (!lifetime.IsRunning)
                    throw lifetime.Failure ?? new IOException("The LAN receiver did not start.");
                await surface.DispatchAsync(() =>
                {
                    // Rechecked on the UI thread, because a quit or disposal may have set its
                    // flag, or the receiver may have stopped, while this callback was queued.
                    if (_quitRequested || _disposed || !lifetime.IsRunning) return;
                    surface.UpdateTrayStatus(text().Running);
                    surface.HideEditor();
                    _hidden = true;
                }).ConfigureAwait(false);
                // When Start created the worker, the surface belongs to it. If
                // its first startup attempt failed, nobody else should wait for
                // this retry to finish on an otherwise-idle receiver.
                if (_receiverCompletion.IsCompleted) _receiverCompletion = WatchReceiverAsync();
            }
            catch (Exception exception)
            {
                // The tray status shows Running or Stopped depending on whether the receiver is
                // still up, and the editor is shown again.
                LastError = exception;
                await surface.DispatchAsync(() =>
                {
                    surface.UpdateTrayStatus(lifetime.IsRunning ? text().Running : text().Stopped);
                    surface.ShowEditor();
                    _hidden = false;
                }).ConfigureAwait(false);
            }
        }
        finally
        {
            _commands.Release();
        }
    }

    private async Task WatchReceiverAsync()
    {
        // Completion is the lifetime's run-observer task, which catches every exception, so this
        // await returns instead of throwing.
        await lifetime.Completion.ConfigureAwait(false);
        // After a quit or disposal, those paths own the window, so the watcher leaves it alone.
        if (_quitRequested || _disposed) return;
        LastError = lifetime.Failure;
        // The worker has released its own resources by the time this completes.
        // UI text/visibility is auxiliary and must never mask that retryable fact.
        try
        {
            await surface.DispatchAsync(() =>
            {
                if (_quitRequested || _disposed) return;
                surface.UpdateTrayStatus(text().Stopped);
                surface.ShowEditor();
                _hidden = false;
            }).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            LastError = exception;
        }
    }

    public Task OpenAsync() => OpenAsync(CancellationToken.None);

    /// <summary>
    /// Cancellation is honored only before the editor is handed to UI.
    /// </summary>
    public async Task OpenAsync(CancellationToken token)
    {
        // The first check avoids waiting behind a quit, and the second catches a quit that arrived
        // during the wait. The token cancels only that wait.
        if (_quitRequested || _finished || _disposed) return;

        await _commands.WaitAsync(token).ConfigureAwait(false);
        try
        {
            if (_quitRequested || _finished || _disposed) return;
            await surface.DispatchAsync(() =>
            {
                surface.ShowEditor();
                _hidden = false;
            }).ConfigureAwait(false);
        }
        finally
        {
            _commands.Release();
        }
    }

    public async Task ApplySettingAsync(bool keepReceiving)
    {
        // Only turning the setting off needs work: the editor is shown and the tray icon removed.
        // The receiver itself is left running.
        if (keepReceiving) return;
        await _commands.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_quitRequested || _finished || _disposed) return;
            await surface.DispatchAsync(() =>
            {
                if (_hidden) surface.ShowEditor();
                _hidden = false;
                RemoveTray();
            }).ConfigureAwait(false);
        }
        finally
        {
            _commands.Release();
        }
    }

    public async Task QuitAsync()
    {
        // Set before waiting, so a close that holds the semaphore skips hiding the editor and the
        // receiver begins unwinding at once.
        _quitRequested = true;
        lifetime.RequestStop();
        await _commands.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_finished || _disposed) return;
            try
            {
                await lifetime.StopAsync().ConfigureAwait(false);
                // Waits for the watcher, which returns early because _quitRequested is set, so it
                // cannot show the editor after the editor is closed.
                await ReceiverCompletion.ConfigureAwait(false);
                await surface.DispatchAsync(() =>
                {
                    RemoveTray();
                    _hidden = false;
                    _finished = true;
                    surface.CloseEditor();
                }).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                LastError = exception;
                // On a failed stop, the editor is shown with a Stopped status and the error is
                // recorded and rethrown. _finished stays false, so a later quit runs the stop
                // again.
                await surface.DispatchAsync(() =>
                {
                    surface.UpdateTrayStatus(text().Stopped);
                    surface.ShowEditor();
                    _hidden = false;
                }).ConfigureAwait(false);
                throw;
            }
        }
        finally
        {
            _commands.Release();
        }
    }

    private void RemoveTray()
    {
        // Touches the tray, so it runs on the UI thread, as each caller does through
        // DispatchAsync.
        if (!_trayAdded) return;
        surface.RemoveTrayIcon();
        _trayAdded = false;
    }

    public async ValueTask DisposeAsync()
    {
        // Explicit disposal is an abnormal teardown request. It must not finish
        // behind earlier same-process synchronization work without telling the
        // receiver to unwind.
        _quitRequested = true;
        lifetime.RequestStop();
        await _commands.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_disposed) return;
            await lifetime.DisposeAsync().ConfigureAwait(false);
            await ReceiverCompletion.ConfigureAwait(false);
            // Disposal stops and awaits the receiver and removes the tray icon, but leaves the
            // editor window open.
            if (_trayAdded) await surface.DispatchAsync(RemoveTray).ConfigureAwait(false);
            _disposed = true;
            _hidden = false;
        }
        finally
        {
            _commands.Release();
        }
    }
}
