/*
 * Picks the preference store on each access. A current replacement-PC binding takes precedence;
 * otherwise the platform store is wrapped in a new wrapper on every call. In isolated test mode, a
 * cached JSON-file store is used under the folder named by an environment variable.
 */
namespace LANBEVIA.App.Services;

internal static class ApplicationPreferences
{
    private static Microsoft.Maui.Storage.IPreferences? _isolated;

    public static Microsoft.Maui.Storage.IPreferences Default
    {
        get
        {
            if (ReplacementPcApplicationPreferenceBinding.Current is { } replacementPcBinding)
                return replacementPcBinding;
            if (!IsolatedTestPreferences.Enabled)
                return new ReplacementPcResetSafePreferences(Microsoft.Maui.Storage.Preferences.Default);
            string? root = Environment.GetEnvironmentVariable("GARRILIN_APPDATA_ROOT");
            if (string.IsNullOrWhiteSpace(root)) throw new InvalidOperationException("Isolated tests require a data folder.");
            // Created once and cached, so a later change to the environment variable has no effect
            // for the rest of the process.
            return _isolated ??= new ReplacementPcResetSafePreferences(
                new IsolatedAppPreferences(Path.Combine(Path.GetFullPath(root), "test-settings.json")));
        }
    }
}
