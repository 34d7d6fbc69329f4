/*
 * Runs queued uploads in the background under a time budget of at most two minutes. Each run is
 * linked to the caller's token, and moving to the foreground cancels it. Inside one lock, the
 * coordinator allows a single active run and tracks whether the surface is in the foreground. A
 * run is deferred when the surface is foreground, offline, the connection is not ready or nothing
 * is due. Otherwise it flushes the queue and reloads the store to choose between Retry and
 * Complete.
 */
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.Core.Sync;

/// <summary>
/// Executes queue uploads while the surface is not in the foreground.
/// Foreground work cancels the same execution through a shared token.
/// One operating-system job has a hard two-minute ceiling.
/// </summary>
public sealed class BackgroundQueueCoordinator
{
    private readonly JsonDocumentStore _store;
    private readonly OfflineSyncOrchestrator _sync;
    private readonly INetworkStatus _network;
    private readonly Func<bool> _connectionReady;
    private readonly TimeSpan _executionBudget;
    private readonly object _gate = new();
    private bool _foreground;
    /// <summary>
    /// Non-null only while a run is executing; it doubles as the one-run-at-a-time flag.
    /// </summary>
    private CancellationTokenSource? _active;

    public BackgroundQueueCoordinator(
        JsonDocumentStore store,
        OfflineSyncOrchestrator sync,
        INetworkStatus network,
        Func<bool> connectionReady,
        TimeSpan? executionBudget = null)
    {
        _store = store;
        _sync = sync;
        _network = network;
        _connectionReady = connectionReady;
        _executionBudget = executionBudget ?? TimeSpan.FromMinutes(2);
        // A budget of zero or more than two minutes is rejected.
        if (_executionBudget <= TimeSpan.Zero || _executionBudget > TimeSpan.FromMinutes(2))
            throw new ArgumentOutOfRangeException(nameof(executionBudget));
    }

    public void SetForeground(bool foreground)
    {
        lock (_gate)
        {
            _foreground = foreground;
            // Cancels the active run so that foreground sync can take over the queue.
            if (foreground)
                _active?.Cancel();
        }
    }

    public async Task<BackgroundQueueResult> RunAsync(CancellationToken cancellationToken = default)
    {
        CancellationTokenSource run;
        lock (_gate)
        {
            // Defers rather than waits, so a second background job never overlaps foreground work
            // or another run.
            if (_foreground || _active is not null)
                return BackgroundQueueResult.Deferred;
            // The token ends on caller cancellation, on the foreground switch or when the budget
            // runs out.
            run = _active = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            run.CancelAfter(_executionBudget);
        }

        try
        {
            run.Token.ThrowIfCancellationRequested();
            if (!_network.IsOnline || !_connectionReady())
                return BackgroundQueueResult.Deferred;

            var data = await _store.LoadAsync(run.Token);
            if (!BackgroundQueuePolicy.HasDueUploads(data, DateTimeOffset.UtcNow))
                return BackgroundQueueResult.Deferred;

            run.Token.ThrowIfCancellationRequested();
            await _sync.FlushPendingAsync(run.Token);
            // The store is reloaded because the flush changed queue states; if anything is still
            // pending, the job asks to be retried.
            data = await _store.LoadAsync(run.Token);
            return BackgroundQueuePolicy.HasPendingUploads(data)
                ? BackgroundQueueResult.Retry
                : BackgroundQueueResult.Complete;
        }
        catch (OperationCanceledException) when (run.IsCancellationRequested)
        {
            // Only cancellations of this run land here. A foreground switch defers, while a
            // timeout or caller cancellation asks for a retry.
            lock (_gate) return _foreground ? BackgroundQueueResult.Deferred : BackgroundQueueResult.Retry;
        }
        finally
        {
            lock (_gate)
            {
                // Cleared and disposed under the lock so that SetForeground never cancels a
                // disposed source.
                _active = null;
                run.Dispose();
            }
        }
    }
}
