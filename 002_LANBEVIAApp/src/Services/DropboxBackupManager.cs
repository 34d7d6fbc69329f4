/*
 * Stores cloud-sync settings by sending a fixed set of credential keys to platform secure storage
 * and all other keys to plain preferences. A secure key found only in plain preferences is moved
 * into secure storage when it is read. The file also provides two coordination helpers. One runs
 * asynchronous work one operation at a time and keeps only the newest request that is still
 * waiting. The other lets at most one UI refresh be dispatched at a time.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using LANBEVIA.Core;

namespace LANBEVIA.App.Services;

public sealed record DropboxSetupValidation(IReadOnlyList<DropboxSetupStep> Steps)
{
    /// <summary>
    /// True only when every step passed, so an empty step list also counts as passed.
    /// </summary>
    public bool Passed => Steps.All(step => step.Passed);
}

public sealed record DropboxSetupStep(string Name, bool Passed, string Detail);

public sealed record CloudSetupValidation(string Provider, IReadOnlyList<CloudSetupStep> Steps)
{
    public bool Passed => Steps.All(step => step.Passed);
}

public sealed record CloudSetupStep(string Name, bool Passed, string Detail);

public interface ICloudSyncPreferences
{
    string Get(string key, string defaultValue);
    /// <summary>
    /// Reads a key with an empty string as the default.
    /// </summary>
    string Get(string key) => Get(key, "");
    void Set(string key, string value);
    void Remove(string key);
}

internal sealed class MauiCloudSyncPreferences : ICloudSyncPreferences
{
    readonly ICloudSyncPreferences _legacy;
    readonly Func<string, string> _readSecure;
    readonly Func<string, string, bool> _writeSecure;
    readonly Action<string> _removeSecure;

    /// <summary>
    /// Keys in this set go through secure storage instead of plain preferences, and the match is
    /// exact and case-sensitive.
    /// </summary>
    static readonly HashSet<string> SecureKeys = new(StringComparer.Ordinal)
    {
        "garrilin.cloud.token", "garrilin.archive.google.token", "garrilin.archive.google.google.refreshToken",
        "garrilin.archive.google.google.clientSecret", "garrilin.cloud.dropbox.refreshToken",
        "garrilin.cloud.google.refreshToken", "garrilin.cloud.google.clientSecret"
    };

    public MauiCloudSyncPreferences()
        : this(new PlainPreferences(), ReadSecure, WriteSecure, RemoveSecure)
    {
    }

    /// <summary>
    /// Takes the fallback store and the secure-storage delegates as parameters, while the public
    /// constructor passes in plain preferences and the platform secure store.
    /// </summary>
    internal MauiCloudSyncPreferences(
        ICloudSyncPreferences legacy,
        Func<string, string> readSecure,
        Func<string, string, bool> writeSecure,
        Action<string> removeSecure)
    {
        _legacy = legacy;
        _readSecure = readSecure;
        _writeSecure = writeSecure;
        _removeSecure = removeSecure;
    }

    sealed class PlainPreferences : ICloudSyncPreferences
    {
        public string Get(string key, string defaultValue) => Preferences.Default.Get(key, defaultValue);
        public void Set(string key, string value) => Preferences.Default.Set(key, value);
        public void Remove(string key) => Preferences.Default.Remove(key);
    }

    public string Get(string key, string defaultValue)
    {
        if (!SecureKeys.Contains(key)) return _legacy.Get(key, defaultValue);

        string secure = _readSecure(key);
        if (!string.IsNullOrWhiteSpace(secure)) return secure;

        // Secure storage had nothing for this key, so look for an older value in plain
        // preferences. The plain copy is removed only after the secure write has been verified.
        string legacy = _legacy.Get(key, "");
        if (string.IsNullOrWhiteSpace(legacy)) return defaultValue;
        // If the migration write fails, Google archive keys throw instead of returning the
        // plain-stored value, while other keys still return it.
        if (_writeSecure(key, legacy)) _legacy.Remove(key);
        else if (key.StartsWith("garrilin.archive.google.", StringComparison.Ordinal))
            throw new IOException("Secure storage is unavailable. Reconnect Google Drive backup when secure storage is available.");
        return legacy;
    }

    public void Set(string key, string value)
    {
        if (SecureKeys.Contains(key))
        {
            // Secure keys are never written to plain preferences. A failed secure write throws and
            // leaves both stores as they were.
            if (_writeSecure(key, value))
            {
                _legacy.Remove(key);
                return;
            }
            throw new IOException("Secure storage is unavailable. The cloud connection was not changed.");
        }
        _legacy.Set(key, value);
    }

    public void Remove(string key)
    {
        // Removes the key from both stores so that a leftover plain copy cannot be migrated back
        // on the next Get.
        if (SecureKeys.Contains(key)) _removeSecure(key);
        _legacy.Remove(key);
    }

    static string ReadSecure(string key)
    {
        try
        {
            Task<string> task = Task.Run(async () => await SecureStorage.Default.GetAsync(key).ConfigureAwait(false));
            // Blocks for up to two seconds, and a timeout or exception returns an empty string,
            // which Get treats as not stored.
            return task.Wait(TimeSpan.FromSeconds(2)) ? task.Result ?? "" : "";
        }
        catch { return ""; }
    }

    static bool WriteSecure(string key, string value)
    {
        try
        {
            // Writes the value and reads it back, and reports success only if the stored value
            // matches exactly, with null stored as an empty string.
            Task<bool> task = Task.Run(async () =>
            {
                await SecureStorage.Default.SetAsync(key, value ?? "").ConfigureAwait(false);
                return string.Equals(
                    await SecureStorage.Default.GetAsync(key).ConfigureAwait(false),
                    value ?? "",
                    StringComparison.Ordinal);
            });
            return task.Wait(TimeSpan.FromSeconds(2)) && task.Result;
        }
        catch { return false; }
    }

    static void RemoveSecure(string key)
    {
        // Removal failures are ignored.
        try { SecureStorage.Default.Remove(key); } catch { }
    }

}

/// <summary>Serializes work for one asynchronous resource without dropping the newest request.</summary>
internal sealed class CoalescingAsyncOperation
{
    /// <summary>
    /// The lock guards both _pending and _active.
    /// </summary>
    readonly object _gate = new();
    Func<Task>? _pending;
    TaskCompletionSource? _active;

    public Task RunAsync(Func<Task> operation)
    {
        TaskCompletionSource active;
        lock (_gate)
        {
            // The newest operation replaces any that has not started yet. For example, if A is
            // running and B then C are requested, B is dropped, C runs after A, and all three
            // callers share one task that completes after C.
            _pending = operation;
            if (_active is not null) return _active.Task;
            _active = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            active = _active;
        }
        _ = DrainAsync(active);
        return active.Task;
    }

    async Task DrainAsync(TaskCompletionSource completion)
    {
        try
        {
            while (true)
            {
                Func<Task> operation;
                lock (_gate)
                {
                    // Clearing _active inside the lock once nothing is waiting means a later
                    // RunAsync starts a new drain instead of joining one that has finished.
                    if (_pending is null)
                    {
                        _active = null;
                        completion.TrySetResult();
                        return;
                    }
                    operation = _pending;
                    _pending = null;
                }
                await operation();
            }
        }
        catch (Exception ex)
        {
            // On a failure, queued work is discarded and every caller sharing the task sees the
            // exception.
            lock (_gate)
            {
                _pending = null;
                _active = null;
            }
            completion.TrySetException(ex);
        }
    }
}

/// <summary>Turns event bursts into at most one pending UI snapshot refresh.</summary>
internal sealed class CoalescingStatusRefresh : IDisposable
{
    /// <summary>
    /// Returns false when the refresh could not be scheduled.
    /// </summary>
    readonly Func<Action, bool> _dispatch;
    readonly Func<bool> _canRefresh;
    readonly Action _refresh;
    int _pending;
    int _disposed;

    public CoalescingStatusRefresh(
        Func<Action, bool> dispatch,
        Func<bool> canRefresh,
        Action refresh)
    {
        _dispatch = dispatch;
        _canRefresh = canRefresh;
        _refresh = refresh;
    }

    public void Request()
    {
        if (Volatile.Read(ref _disposed) != 0 || !_canRefresh()) return;
        // Only the caller that changes the flag from 0 to 1 dispatches, and other calls return
        // while a refresh is pending.
        if (Interlocked.CompareExchange(ref _pending, 1, 0) != 0) return;
        try
        {
            // The flag is reset when scheduling fails or throws, so a later request can try again.
            if (!_dispatch(Refresh)) Interlocked.Exchange(ref _pending, 0);
        }
        catch
        {
            Interlocked.Exchange(ref _pending, 0);
            throw;
        }
    }

    void Refresh()
    {
        // The flag is cleared before refreshing, so requests that arrive during the refresh
        // schedule another one.
        Interlocked.Exchange(ref _pending, 0);
        if (Volatile.Read(ref _disposed) == 0 && _canRefresh()) _refresh();
    }

    /// <summary>
    /// Only sets the flag, and a refresh that was already dispatched checks the flag and skips its
    /// work.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref _disposed, 1);
}
