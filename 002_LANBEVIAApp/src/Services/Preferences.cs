namespace LANBEVIA.App.Services;

// App-local settings.
// Test builds may use GARRILIN_APPDATA_ROOT so simulator settings cannot leak
// into a clean production-like run on the same machine.
internal static class Preferences
{
    /// <summary>
    /// Forwards to ApplicationPreferences so every setting in the app follows the same store
    /// selection.
    /// </summary>
    public static Microsoft.Maui.Storage.IPreferences Default => ApplicationPreferences.Default;
}
