/*
 * Saves and reads two signing comfort flags in MAUI preferences. Each flag reads as false when it
 * has never been set.
 */
using Microsoft.Maui.Storage;

namespace LANBEVIA.App.Services;

public sealed record SigningComfortOptions(bool WorksiteTouch = false, bool DurableSaveHaptics = false);
public sealed class SigningComfortSettings(IPreferences preferences)
{
    /// <summary>
    /// Renaming either key makes previously saved choices read as false again.
    /// </summary>
    private const string WorksiteKey = "garrilin.local.signing.worksite-touch", HapticsKey = "garrilin.local.signing.durable-save-haptics";
    public SigningComfortOptions Read() => new(preferences.Get(WorksiteKey, false), preferences.Get(HapticsKey, false));
    public void Write(SigningComfortOptions options) { preferences.Set(WorksiteKey, options.WorksiteTouch); preferences.Set(HapticsKey, options.DurableSaveHaptics); }
}
