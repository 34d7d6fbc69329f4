/*
 * Runs a receiver through three supplied delegates: start once, run in the background, then
 * stop-and-drain once at the end. StartAsync and StopAsync are serialized by _gate. RequestStop
 * only cancels the shared _stop token and can be called at any time. _cancellationGate keeps
 * RequestStop away from the token source once StopAsync has disposed it. Volatile reads and writes
 * let the controller read state from other threads.
 */
namespace LANBEVIA.App.Services;

public sealed class WindowsTrayReceiverLifetime : IAsyncDisposable
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _cancellationGate = new();
    private readonly CancellationTokenSource _stop = new();
    private bool _cancellationDisposed;
    private Func<CancellationToken, Task> start;
    private Func<CancellationToken, Task> run;
    private Func<Task> stopAndDrain;
    private bool _drained;
    private int _started;
    private int _running;
    private Exception? _failure;
    private Task _completion = Task.CompletedTask;

    public WindowsTrayReceiverLifetime(
        Func<CancellationToken, Task> start,
        Func<CancellationToken, Task> run,
        Func<Task> stopAndDrain)
    {
        this.start = start;
        this.run = run;
        this.stopAndDrain = stopAndDrain;
    }

    public bool HasStarted => Volatile.Read(ref _started) != 0;
    public bool IsRunning => Volatile.Read(ref _running) != 0;
    public Exception? Failure => Volatile.Read(ref _failure);
    public Task Completion => Volatile.Read(ref _completion);

    public async Task StartAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (HasStarted) return;
            var token = _stop.Token;
            token.ThrowIfCancellationRequested();
            // Marked as started before start runs, so later calls never retry a failed start. If a
            // stop was requested earlier, the check above throws before marking or draining
            // anything.
            Volatile.Write(ref _started, 1);
            try
            {
                // Delegates run through Task.Run so that their synchronous parts stay off the
                // caller's context.
                await Task.Run(() => start(token), CancellationToken.None).ConfigureAwait(false);
                // A stop requested while start ran counts as a failure, so the receiver is drained
                // instead of being left running.
                token.ThrowIfCancellationRequested();
                Volatile.Write(ref _running, 1);
                Volatile.Write(ref _completion,
                    Task.Run(() => ObserveRunAsync(token), CancellationToken.None));
            }
            catch (Exception exception)
            {
                Volatile.Write(ref _failure, exception);
                RequestStop();
                await Task.Run(stopAndDrain, CancellationToken.None).ConfigureAwait(false);
                // Recorded so that StopAsync does not drain a second time.
                _drained = true;
                throw;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task ObserveRunAsync(CancellationToken token)
    {
        try
        {
            await run(token).ConfigureAwait(false);
            // If run returns without a stop request, that is treated as a failure. This method
            // never throws, so Completion always completes successfully.
            if (!token.IsCancellationRequested)
                Volatile.Write(ref _failure, new IOException(
                    "The LAN receiver worker stopped unexpectedly."));
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            Volatile.Write(ref _failure, exception);
        }
        finally
        {
            Volatile.Write(ref _running, 0);
        }
    }

    public void RequestStop()
    {
        lock (_cancellationGate)
        {
            // Cancelling a disposed token source throws, so once StopAsync has disposed it, later
            // requests do nothing.
            if (_cancellationDisposed) return;
            try
            {
                _stop.Cancel();
            }
            catch (AggregateException exception)
            {
                // A bad callback should not stop the shutdown's drain step.
                Volatile.Write(ref _failure, exception);
            }
        }
    }

    public async Task StopAsync()
    {
        RequestStop();
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Waiting for run to end before draining keeps stopAndDrain from overlapping the
            // worker. A receiver that never started is not drained.
            await Completion.ConfigureAwait(false);
            if (HasStarted && !_drained)
            {
                await Task.Run(stopAndDrain, CancellationToken.None).ConfigureAwait(false);
                _drained = true;
            }

            lock (_cancellationGate)
            {
                if (!_cancellationDisposed)
                {
                    _stop.Dispose();
                    _cancellationDisposed = true;
                }
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);
}
