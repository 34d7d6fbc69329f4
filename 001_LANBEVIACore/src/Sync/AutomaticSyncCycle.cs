/*
 * Serializes sync work on a single one-slot semaphore so that LAN and cloud passes never overlap.
 * The polling path tries the gate without waiting and reports false when it is busy. Scheduled
 * exclusive operations wait for the gate instead. When only LAN health is wanted, the check runs
 * in the background, and its failure is recorded rather than thrown. Exclusive operations wait for
 * that check before they run.
 */
namespace LANBEVIA.Core.Sync;

public sealed class AutomaticSyncCycle
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Holds the last background health check, which outlives the gate and is awaited by
    /// RunExclusiveAsync.
    /// </summary>
    private Task _lanHealthCheck = Task.CompletedTask;
    public Exception? LastLanHealthError { get; private set; }

    public async Task RunExclusiveAsync(
        Func<CancellationToken, Task> operation,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Waiting here keeps an exclusive operation from racing a health check that started
            // under an earlier RunAsync.
            await _lanHealthCheck.WaitAsync(cancellationToken);
            await operation(cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    public static TimeSpan PollingInterval(bool mobile) =>
        TimeSpan.FromSeconds(mobile ? 4 : 8);

    public static DateTimeOffset NextPollAt(DateTimeOffset startedAt, bool mobile) =>
        startedAt.Add(PollingInterval(mobile));

    public async Task<bool> RunAsync(
        Func<Task> lan,
        Func<Task> cloud,
        CancellationToken cancellationToken = default,
        bool lanHealthOnly = false)
    {
        // A zero timeout makes an overlapping poll give up at once with false instead of queuing
        // behind the gate.
        if (!await _gate.WaitAsync(0, cancellationToken)) return false;
        try
        {
            if (lanHealthOnly)
            {
                // A new check starts only after the previous one finishes. It is not awaited, so
                // the cloud step runs at the same time.
                if (_lanHealthCheck.IsCompleted) _lanHealthCheck = ObserveLanHealthAsync(lan, cancellationToken);
            }
            else
            {
                await lan();
            }
            // A full LAN pass can take a while, so cancellation is checked again before cloud work
            // starts.
            cancellationToken.ThrowIfCancellationRequested();
            await cloud();
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task ObserveLanHealthAsync(Func<Task> check, CancellationToken cancellationToken)
    {
        // Cleared first so a stale error from an earlier run is not reported after a successful
        // check.
        LastLanHealthError = null;
        try { await check(); }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception failure) { LastLanHealthError = failure; }
    }
}
