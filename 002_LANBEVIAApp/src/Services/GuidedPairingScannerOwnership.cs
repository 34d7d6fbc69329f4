
/*
 * Runs a single guided-pairing QR scan and tears it down exactly once, whether it finishes, fails
 * or is cancelled. ReadAsync starts RunAsync in the background, which shows the scanner, awaits
 * its Completion, then stops and closes it. The scanner's CancelAndDrainAsync is reached only
 * through one shared _stop task, which StopAsync delays until showing has settled.
 * CancelAndDrainAsync may come before, during or after a read, and the instance then refuses any
 * further read.
 */
namespace LANBEVIA.App.Services;

public sealed class GuidedPairingScannerOwnership
{
    private readonly IGuidedPairingQrScannerOwner _scanner;
    private readonly Func<Task> _show;
    private readonly Func<Task> _closeIfOwned;
    private readonly object _gate = new();
    private readonly CancellationTokenSource _cancel = new();
    /// <summary>
    /// Set once showing has finished or failed, or when no read will ever show, so StopAsync never
    /// cancels a scanner mid-show.
    /// </summary>
    private readonly TaskCompletionSource _showSettled = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private TaskCompletionSource<string>? _read;
    private Task? _stop;
    private Task? _drain;

    public GuidedPairingScannerOwnership(
        IGuidedPairingQrScannerOwner scanner,
        Func<Task> show,
        Func<Task> closeIfOwned)
    {
        _scanner = scanner ?? throw new ArgumentNullException(nameof(scanner));
        _show = show ?? throw new ArgumentNullException(nameof(show));
        _closeIfOwned = closeIfOwned ?? throw new ArgumentNullException(nameof(closeIfOwned));
    }

    public static IGuidedPairingQrScannerOwner Require(object page) =>
        page as IGuidedPairingQrScannerOwner
            ?? throw new NotSupportedException(
                "The scanner does not provide owned cancellation and native drain acknowledgement.");

    public Task<string> ReadAsync(CancellationToken token)
    {
        lock (_gate)
        {
            // A read after a read, or after a drain, throws.
            if (_read is not null || _drain is not null)
                throw new InvalidOperationException("Scanner ownership is single use.");
            _read = new(TaskCreationOptions.RunContinuationsAsynchronously);
            // Not awaited: every outcome reaches the caller through _read.
            _ = RunAsync(_read, token);
            return _read.Task;
        }
    }

    private async Task RunAsync(TaskCompletionSource<string> completion, CancellationToken token)
    {
        var linked = CancellationTokenSource.CreateLinkedTokenSource(token, _cancel.Token);
        try
        {
            // If either token is already cancelled, ScheduleStop runs right here and starts
            // stopping while showing may still be in progress.
            using var registration = linked.Token.Register(ScheduleStop);
            string? scanned = null;
            Exception? failure = null;
            try
            {
                linked.Token.ThrowIfCancellationRequested();
                try
                {
                    await _show().ConfigureAwait(false);
                }
                finally
                {
                    // In finally so a throwing show cannot leave StopAsync waiting forever.
                    _showSettled.TrySetResult();
                }

                linked.Token.ThrowIfCancellationRequested();
                scanned = await _scanner.Completion.ConfigureAwait(false);
                linked.Token.ThrowIfCancellationRequested();
            }
            catch (Exception ex)
            {
                failure = ex;
            }

            // Covers cancellation thrown before show was ever called.
            _showSettled.TrySetResult();

            try
            {
                Task stop;
                lock (_gate)
                    stop = _stop ??= StopAsync();
                await stop.ConfigureAwait(false);
                await _closeIfOwned().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A stop or close failure replaces the scan's own result or error.
                failure = ex;
            }

            if (failure is OperationCanceledException canceled)
                completion.TrySetCanceled(canceled.CancellationToken);
            else if (failure is not null)
                completion.TrySetException(failure);
            else
                completion.TrySetResult(scanned!);
        }
        finally
        {
            linked.Dispose();
        }
    }

    private async Task StopAsync()
    {
        await _showSettled.Task.ConfigureAwait(false);
        await _scanner.CancelAndDrainAsync().ConfigureAwait(false);
    }

    public Task CancelAndDrainAsync()
    {
        lock (_gate)
        {
            if (_drain is not null)
                return _drain;
            // Without a read nothing would settle showing, and StopAsync would hang.
            if (_read is null)
                _showSettled.TrySetResult();
            _cancel.Cancel();
            _stop ??= StopAsync();
            // Repeated calls get this same task.
            return _drain = DrainAsync(_read?.Task, _stop);
        }
    }

    private async Task DrainAsync(Task<string>? read, Task stop)
    {
        await stop.ConfigureAwait(false);
        if (read is not null)
        {
            try
            {
                // Cancellation is the expected end after a drain; any other read failure
                // propagates to the drain's caller.
                await read.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }
        else
        {
            // With no read, RunAsync never runs, so closing is done here.
            await _closeIfOwned().ConfigureAwait(false);
        }
        _cancel.Dispose();
    }

    private void ScheduleStop()
    {
        lock (_gate)
            _stop ??= StopAsync();
    }
}
