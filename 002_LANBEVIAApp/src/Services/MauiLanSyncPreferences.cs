/*
 * Stores LAN sync preference strings in the default MAUI Preferences store, passing each key and
 * default through unchanged.
 */
using LANBEVIA.Core;

namespace LANBEVIA.App.Services;

internal sealed class MauiLanSyncPreferences : ILanSyncPreferences
{
    public string Get(string key, string defaultValue)
        => Preferences.Default.Get(key, defaultValue);

    public void Set(string key, string value)
        => Preferences.Default.Set(key, value);
}
