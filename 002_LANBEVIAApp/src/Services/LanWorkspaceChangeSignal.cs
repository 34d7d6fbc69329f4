/*
 * Publishes an epoch-plus-sequence change counter for a workspace folder. FileSystemWatcher events
 * whose top-level folder is not excluded call Pulse, which increments the sequence and completes
 * the current signal task. Callers pass the epoch and sequence they last saw. WaitAsync returns at
 * once if the caller is stale or watching is off, otherwise it waits for the next pulse, the
 * timeout or cancellation. Each instance picks a fresh epoch, so sequences from an earlier
 * instance never match.
 */
namespace LANBEVIA.App.Services;

/// <summary>
/// Epoch+sequence.
/// </summary>
public sealed record LanChangeNotice(string Epoch, long Sequence, bool Changed, bool Supported = true);

internal sealed class LanWorkspaceChangeSignal : IDisposable
{
    /// <summary>
    /// Guards _sequence, _changed and _disposed so that a pulse and the task swap happen together.
    /// </summary>
    private readonly object _gate = new();
    private readonly string _epoch;
    private long _sequence;
    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiting code from running inline on the thread that
    /// completes the task.
    /// </summary>
    private TaskCompletionSource _changed = NewSignal();
    private readonly FileSystemWatcher _watcher;
    private bool _disposed;

    public bool IsWatching { get; private set; }
    private static TaskCompletionSource NewSignal() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    public LanWorkspaceChangeSignal(string folder)
    {
        _epoch = Guid.NewGuid().ToString("N");

        void PublishIfRelevant(string path)
        {
            // Only the first segment of the path relative to the folder decides whether the change
            // counts.
            if (IsCatalogRelevant(Path.GetRelativePath(folder, path)))
                Pulse();
        }

        try
        {
            _watcher = new(folder) { IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite };
            _watcher.Changed += (_, args) => PublishIfRelevant(args.FullPath);
            _watcher.Created += (_, args) => PublishIfRelevant(args.FullPath);
            _watcher.Deleted += (_, args) => PublishIfRelevant(args.FullPath);
            // Both names are checked, so moving an entry into or out of an excluded folder still
            // pulses.
            _watcher.Renamed += (_, args) => { PublishIfRelevant(args.OldFullPath); PublishIfRelevant(args.FullPath); };
            // Pulses so current waiters wake; afterwards WaitAsync returns immediately and
            // snapshots report Supported = false.
            _watcher.Error += (_, _) => { IsWatching = false; Pulse(); };
            _watcher.EnableRaisingEvents = true;
            IsWatching = true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            // Polling remains the safe fallback.
            IsWatching = false;
        }
    }

    // Must stay an exact classifier for every catalog/read-model authority.
    private static bool IsCatalogRelevant(string path)
        => path.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)[0] is not
            "lan-upload-sessions-v1" and not "lan-downloads" and not "signing-drafts" and
            not "settings-history" and not "publication-readiness-v1" and not "task-reservations-v1" and
            not "sync-queue" and not "signature-manifests" and not "audit" and not "logs" and not "diagnostics";

    /// <summary>Test/status snapshot of the current publication sequence.</summary>
    public LanChangeNotice Snapshot(string epoch = "", long sequence = -1)
    {
        // The defaults never match, because the epoch is 32 hex chars and the sequence starts at
        // 0, so Changed is true. The lock is reentrant, so WaitAsync can call this while holding
        // _gate.
        lock (_gate) return new(_epoch, _sequence, epoch != _epoch || sequence != _sequence, IsWatching && !_disposed);
    }

    public void Pulse()
    {
        TaskCompletionSource current;
        lock (_gate)
        {
            if (_disposed) return;
            // The sequence increment and the task swap happen under the lock; the old task is
            // completed outside it.
            _sequence++;
            current = _changed;
            _changed = NewSignal();
        }
        current.TrySetResult();
    }

    public async Task<LanChangeNotice> WaitAsync(
        string epoch, long sequence, TimeSpan timeout, CancellationToken token)
    {
        Task? task;
        lock (_gate)
        {
            token.ThrowIfCancellationRequested();
            if (_disposed)
                throw new OperationCanceledException("LAN receiver stopped.", token);
            // A stale epoch or sequence means the caller already missed a change, so it returns
            // without waiting.
            if (!IsWatching || epoch != _epoch || sequence != _sequence || timeout == TimeSpan.Zero)
                return Snapshot(epoch, sequence);
            // Capturing the task under the lock means a Pulse just after this point still
            // completes the task being awaited.
            task = _changed.Task;
        }
        // A timeout is swallowed and reported as a snapshot; cancellation propagates as
        // OperationCanceledException.
        try { await task.WaitAsync(timeout, token).ConfigureAwait(false); }
        catch (TimeoutException) { /* timeout is not completion; caller owns idempotent retry */ }
        return Snapshot(epoch, sequence);
    }

    public void Dispose()
    {
        TaskCompletionSource current;
        lock (_gate)
        {
            if (_disposed) return;
            // Later Pulse calls return early, and completing the current task below releases any
            // waiter.
            _disposed = true;
            IsWatching = false;
            current = _changed;
        }
        // _watcher is null when construction failed inside the try.
        _watcher?.Dispose();
        current.TrySetResult();
    }
}
