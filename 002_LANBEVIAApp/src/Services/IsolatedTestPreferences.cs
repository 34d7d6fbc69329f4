/*
 * Holds cloud and LAN sync preference values in an in-memory concurrent dictionary, so they are
 * never persisted and are lost with the instance.
 */
using LANBEVIA.Core;

namespace LANBEVIA.App.Services;

internal sealed class IsolatedTestPreferences : ICloudSyncPreferences, ILanSyncPreferences
{
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _values = new();

    /// <summary>
    /// Only the exact value "1" enables it; an unset variable or any other value leaves it
    /// disabled.
    /// </summary>
    public static bool Enabled
        => string.Equals(Environment.GetEnvironmentVariable("GARRILIN_ISOLATED_TEST"), "1", StringComparison.Ordinal);

    public string Get(string key, string defaultValue)
        => _values.TryGetValue(key, out var value) ? value : defaultValue;

    public void Set(string key, string value)
        => _values[key] = value;

    public void Remove(string key)
        => _values.TryRemove(key, out _);
}
