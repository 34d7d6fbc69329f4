/*
 * Reports output-folder status without blocking callers. Read returns only the stored result for
 * the tracked folder. CheckAsync starts a background probe through the injected check delegate,
 * and that probe stores its result. Both share one Entry under _gate, so asking about a different
 * folder replaces the entry and its result. A one-slot semaphore lets one probe run at a time, and
 * results under thirty seconds old are reused unless forced. OutputStorageSpace reads the drive's
 * free space and turns any failure into null.
 */
namespace LANBEVIA.App.Services;

/// <summary>
/// Keeps output-folder status callable from layout/binding paths while the
/// actual filesystem probe runs as bounded-cardinality background work.
/// </summary>
internal sealed class OutputFolderReadiness
{
    private readonly Func<string, string> _check;
    private readonly object _gate = new();
    private readonly SemaphoreSlim _probeGate = new(1, 1);
    private readonly TimeProvider _time;
    private Entry? _entry;

    public OutputFolderReadiness(Func<string, string> check, TimeProvider? timeProvider = null)
    {
        _check = check;
        _time = timeProvider ?? TimeProvider.System;
    }

    /// <summary>Returns immediately; the stored result is the only UI consumer path.</summary>
    public string Read(string folder)
    {
        // The placeholder text is returned both when another folder is tracked and when this
        // folder's probe has not finished.
        lock (_gate) return _entry?.Folder == folder ? _entry.Result ?? "Checking output folder." : "Checking output folder.";
    }

    /// <summary>Schedules at most one check per folder. Normal polling is throttled.</summary>
    public Task<string> CheckAsync(string folder, bool force = false)
    {
        lock (_gate)
        {
            if (_entry?.Folder != folder) _entry = new Entry(folder);
            var entry = _entry;
            // An unfinished probe is handed back, so calls made while it runs start no second
            // probe.
            if (entry.Work is { IsCompleted: false }) return entry.Work;
            var age = _time.GetUtcNow() - entry.CheckedAt;
            // A negative age, as after the clock moves back, never counts as fresh. A result
            // checked 29 seconds ago is reused, but one 30 seconds old is probed again.
            if (!force && entry.Result is not null && age >= TimeSpan.Zero && age < TimeSpan.FromSeconds(30))
                return Task.FromResult(entry.Result);
            return entry.Work = Task.Run(() => ProbeAsync(entry));
        }
    }

    private async Task<string> ProbeAsync(Entry entry)
    {
        await _probeGate.WaitAsync().ConfigureAwait(false);
        try
        {
            string result;
            // An exception from the check becomes a status string, so a failing check still stores
            // a result.
            try { result = _check(entry.Folder); }
            catch (Exception ex) { result = $"Not writable: {entry.Folder} | {ex.Message}"; }
            lock (_gate)
            {
                entry.Result = result;
                entry.CheckedAt = _time.GetUtcNow();
            }
            return result;
        }
        finally { _probeGate.Release(); }
    }

    private sealed class Entry(string folder)
    {
        public string Folder { get; } = folder;
        public string? Result { get; set; }
        public DateTimeOffset CheckedAt { get; set; }
        public Task<string>? Work { get; set; }
    }
}

/// <summary>Best-effort free-space indicator for the local output drive.</summary>
internal static class OutputStorageSpace
{
    public static long? ReadAvailableBytes(string folder) => ReadAvailableBytes(folder, path =>
    {
        var root = Path.GetPathRoot(path);
        if (string.IsNullOrEmpty(root)) return null;
        var drive = new DriveInfo(root);
        return drive.IsReady ? drive.AvailableFreeSpace : null;
    });

    internal static long? ReadAvailableBytes(string folder, Func<string, long?> read)
    {
        try
        {
            var bytes = read(Path.GetFullPath(folder));
            // A negative byte count is treated like an unreadable one and returns null.
            return bytes is >= 0 ? bytes : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
