/*
 * Pauses a page's background work in a fixed order. It cancels the loop, awaits OpenAsync on both
 * gates together with the watch task, runs a no-op exclusive cycle, drains pending writes, and
 * then returns a lease. Disposing the lease runs the resume action and closes only the gates that
 * were closed beforehand. It then disposes the loop's CancellationTokenSource.
 */
using LANBEVIA.Core.Sync;

namespace LANBEVIA.App.Services;

/// <summary>
/// Deterministic page-owned stop/drain/resume.
/// </summary>
public static class MainPageBackgroundPause
{
    /// <summary>
    /// Cancels and awaits the registered loop, then holds both gates until every
    /// asynchronous start action runs. Dispose after the completed refresh.
    /// </summary>
    public static async Task<IAsyncDisposable> AcquireAsync(
        CancellationTokenSource? loop,
        Task? watch,
        SigningDocumentSyncGate signing,
        SigningDocumentSyncGate departments,
        AutomaticSyncCycle cycle,
        Func<Task> drainPendingWrites,
        Func<Task> resume)
    {
        ArgumentNullException.ThrowIfNull(signing);
        ArgumentNullException.ThrowIfNull(departments);
        ArgumentNullException.ThrowIfNull(cycle);
        ArgumentNullException.ThrowIfNull(drainPendingWrites);
        ArgumentNullException.ThrowIfNull(resume);
        // Recorded before OpenAsync so the lease restores each gate's earlier state instead of
        // always closing it.
        bool signingWasOpen = signing.IsOpen;
        bool departmentsWereOpen = departments.IsOpen;
        // Cancelling before the waits lets the watch task end instead of running on.
        loop?.Cancel();
        return await PrepareAsync();

        async Task<IAsyncDisposable> PrepareAsync()
        {
            await Task.WhenAll(
                signing.OpenAsync(),
                departments.OpenAsync(),
                WaitWatchAsync()).ConfigureAwait(false);
            // Uses CancellationToken.None, so this step cannot be abandoned part way by a caller
            // token.
            await cycle.RunExclusiveAsync(_ => Task.CompletedTask, CancellationToken.None)
                .ConfigureAwait(false);
            await drainPendingWrites().ConfigureAwait(false);
            return new Lease(loop, signing, departments,
                signingWasOpen, departmentsWereOpen, resume);
        }

        async Task WaitWatchAsync()
        {
            if (watch is null)
                return;
            try
            {
                // Cancellation is swallowed only when the loop was cancelled; any other exception
                // propagates out of AcquireAsync.
                await watch.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
                when (loop?.IsCancellationRequested == true)
            {
                // Cancellation came from this deterministic pause request.
            }
        }
    }

    private sealed class Lease : IAsyncDisposable
    {
        private CancellationTokenSource? _loop;
        private SigningDocumentSyncGate _signing;
        private SigningDocumentSyncGate _departments;
        private bool _signingWasOpen;
        private bool _departmentsWereOpen;
        private Func<Task> _resumeAction;
        private readonly object _gate = new();
        private Task? _resume;
        public Lease(CancellationTokenSource? loop, SigningDocumentSyncGate signing,
            SigningDocumentSyncGate departments, bool signingWasOpen,
            bool departmentsWereOpen, Func<Task> resume)
        {
            _loop = loop;
            _signing = signing;
            _departments = departments;
            _signingWasOpen = signingWasOpen;
            _departmentsWereOpen = departmentsWereOpen;
            _resumeAction = resume;
        }

        public ValueTask DisposeAsync()
        {
            lock (_gate)
                return new ValueTask(_resume ??= ResumeAsync());
        }

        private async Task ResumeAsync()
        {
            // If the resume action throws, the gates stay open and the loop source is not
            // disposed.
            await _resumeAction().ConfigureAwait(false);
            if (!_signingWasOpen)
                _signing.Close();
            if (!_departmentsWereOpen)
                _departments.Close();
            // The lease disposes the CancellationTokenSource passed to AcquireAsync, so the caller
            // must not reuse it after disposal.
            _loop?.Dispose();
        }
    }
}
