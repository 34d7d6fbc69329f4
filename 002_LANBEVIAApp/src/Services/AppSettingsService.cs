/*
 * Stores the app's settings as separate key/value entries through the app's Preferences wrapper
 * and caches nothing, so every get and set goes straight to the store. Each property gives its own
 * default for a missing key, and most setters normalize before writing: text is trimmed or
 * replaced by a default, numbers are clamped, and the release channel is folded to one of three
 * names. EffectiveUpdateEndpoint combines the channel and the manual endpoint to pick the update
 * feed. The admin PIN is kept only as a hash, which SetAdminPin writes and VerifyAdminPin compares
 * against.
 */
namespace LANBEVIA.App.Services;

public sealed class AppSettingsService
{
    private const string RoleKey = "garrilin.role";
    private const string PinHashKey = "garrilin.admin.pin.hash";
    private const string SetupCompleteKey = "garrilin.setup.complete";
    private const string WelcomeDismissedKey = "garrilin.setup.welcome.dismissed";
    private const string SetupRequiredKey = "garrilin.setup.required";
    private const string SetupSampleKey = "garrilin.setup.sample.document";
    private const string BackupEnabledKey = "garrilin.backup.enabled";
    private const string CloudProviderKey = "garrilin.cloud.provider";
    private const string DropboxAppKeyKey = "garrilin.dropbox.app.key";
    private const string UpdateEndpointKey = "garrilin.update.endpoint";
    private const string ReleaseChannelKey = "garrilin.update.release.channel";
    private const string KioskModeKey = "garrilin.kiosk.enabled";
    private const string CloudRetentionDaysKey = "garrilin.cloud.retention.days";
    private const string AppearanceModeKey = "garrilin.appearance.mode";
    private const string RequireTabletReleaseKey = "garrilin.tablet.release.required";
    private const string OperatorNamesKey = "garrilin.tablet.operator.names";
    private const string DailyDeadlineHourKey = "garrilin.daily.deadline.hour";
    private const string PlacementGridKey = "garrilin.placement.grid.enabled";

    public bool IsSetupComplete
    {
        get => Preferences.Default.Get(SetupCompleteKey, false);
        set => Preferences.Default.Set(SetupCompleteKey, value);
    }

    public bool WelcomeWizardDismissed
    {
        get => Preferences.Default.Get(WelcomeDismissedKey, false);
        set => Preferences.Default.Set(WelcomeDismissedKey, value);
    }

    /// <summary>
    /// Three states: a missing key reads as null, and assigning null deletes the key instead of
    /// storing false, so callers can tell "never set" from an explicit false.
    /// </summary>
    public bool? SetupRequired
    {
        get => Preferences.Default.ContainsKey(SetupRequiredKey)
            ? Preferences.Default.Get(SetupRequiredKey, false)
            : null;
        set
        {
            if (value.HasValue) Preferences.Default.Set(SetupRequiredKey, value.Value);
            else Preferences.Default.Remove(SetupRequiredKey);
        }
    }

    /// <summary>
    /// Empty or unparsable stored text reads back as Guid.Empty; writes use the default Guid text
    /// format, which TryParse accepts.
    /// </summary>
    public Guid SetupSampleDocumentId
    {
        get => Guid.TryParse(Preferences.Default.Get(SetupSampleKey, ""), out var id)
            ? id : Guid.Empty;
        set => Preferences.Default.Set(SetupSampleKey, value.ToString());
    }

    public bool AutomaticBackupEnabled
    {
        get => Preferences.Default.Get(BackupEnabledKey, true);
        set => Preferences.Default.Set(BackupEnabledKey, value);
    }

    public string Role
    {
        get => Preferences.Default.Get(RoleKey, "Admin");
        // Blank input is stored as the default role and other input is trimmed, e.g. "  Staff " is
        // written as "Staff"; the getter returns the stored text unchanged.
        set => Preferences.Default.Set(RoleKey, string.IsNullOrWhiteSpace(value) ? "Admin" : value.Trim());
    }

    public string CloudProvider
    {
        get => Preferences.Default.Get(CloudProviderKey, "Google Drive");
        set => Preferences.Default.Set(CloudProviderKey, string.IsNullOrWhiteSpace(value) ? "Google Drive" : value.Trim());
    }

    public string DropboxAppKey
    {
        get => Preferences.Default.Get(DropboxAppKeyKey, "");
        set => Preferences.Default.Set(DropboxAppKeyKey, value.Trim());
    }

    public string UpdateEndpoint
    {
        get => Preferences.Default.Get(UpdateEndpointKey, "");
        set => Preferences.Default.Set(UpdateEndpointKey, value.Trim());
    }

    public string ReleaseChannel
    {
        get => Preferences.Default.Get(ReleaseChannelKey, "Stable");
        // Writes go through RestoreReleaseChannel with an empty endpoint, so a null value becomes
        // Stable and any other value is matched without regard to case after trimming.
        set => Preferences.Default.Set(
            ReleaseChannelKey,
            RestoreReleaseChannel(value, ""));
    }

    // A missing channel falls back to Local when a manual endpoint is present;
    // any unknown channel becomes Stable.
    public static string RestoreReleaseChannel(
        string? channel,
        string? manualEndpoint)
    {
        if (channel is null)
            return string.IsNullOrWhiteSpace(manualEndpoint) ? "Stable" : "Local";
        // Examples: " test " gives "Test", "LOCAL" gives "Local", "beta" gives "Stable". Only a
        // null channel looks at manualEndpoint, so an empty-string channel gives Stable even when
        // an endpoint is set.
        if (string.Equals(channel.Trim(), "Test", StringComparison.OrdinalIgnoreCase))
            return "Test";
        return string.Equals(channel.Trim(), "Local", StringComparison.OrdinalIgnoreCase)
            ? "Local" : "Stable";
    }

    public bool KioskModeEnabled
    {
        get => Preferences.Default.Get(KioskModeKey, false);
        set => Preferences.Default.Set(KioskModeKey, value);
    }

    public int CloudRetentionDays
    {
        // Clamped to 7..3650 on both read and write, so a stored 2 written by other code still
        // reads back as 7; a missing key gives 90.
        get => Math.Clamp(Preferences.Default.Get(CloudRetentionDaysKey, 90), 7, 3650);
        set => Preferences.Default.Set(CloudRetentionDaysKey, Math.Clamp(value, 7, 3650));
    }

    public string AppearanceMode
    {
        // Light is the default. Any other value is stored as Dark.
        get => Preferences.Default.Get(AppearanceModeKey, "Light");
        set => Preferences.Default.Set(
            AppearanceModeKey,
            string.Equals(value, "Light", StringComparison.OrdinalIgnoreCase) ? "Light" : "Dark");
    }

    public bool LightModeEnabled => string.Equals(
        AppearanceMode, "Light", StringComparison.OrdinalIgnoreCase);

    public bool RequireTabletRelease
    {
        get => Preferences.Default.Get(RequireTabletReleaseKey, false);
        set => Preferences.Default.Set(RequireTabletReleaseKey, value);
    }

    public string OperatorNames
    {
        get => Preferences.Default.Get(OperatorNamesKey, "");
        set => Preferences.Default.Set(OperatorNamesKey, value.Trim());
    }

    public int DailyDeadlineHour
    {
        // Hour of day clamped to 0..23 on read and write with a default of 18; setting 24 stores
        // 23 and setting -1 stores 0.
        get => Math.Clamp(Preferences.Default.Get(DailyDeadlineHourKey, 18), 0, 23);
        set => Preferences.Default.Set(DailyDeadlineHourKey, Math.Clamp(value, 0, 23));
    }

    public bool PlacementGridEnabled
    {
        get => Preferences.Default.Get(PlacementGridKey, false);
        set => Preferences.Default.Set(PlacementGridKey, value);
    }

    public string EffectiveUpdateEndpoint
    {
        get
        {
            // The manual endpoint is used only on the Local channel and only when it is not blank;
            // Local with a blank endpoint falls through to the stable feed, as does every channel
            // other than Test.
            if (string.Equals(ReleaseChannel, "Local", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(UpdateEndpoint))
                return UpdateEndpoint;
            return string.Equals(ReleaseChannel, "Test", StringComparison.OrdinalIgnoreCase)
                ? "https://updates.example/releases/testing/updates.json"
                : "https://updates.example/releases/updates.json";
        }
    }

    public bool HasAdminPin => !string.IsNullOrWhiteSpace(Preferences.Default.Get(PinHashKey, ""));

    public void SetAdminPin(string pin)
    {
        // The PIN is trimmed before the length check and before hashing, so "  12  " fails as two
        // characters and " 1234 " is stored the same as "1234".
        if (string.IsNullOrWhiteSpace(pin) || pin.Trim().Length < 4)
            throw new InvalidOperationException("Admin PIN must have at least 4 characters.");

        Preferences.Default.Set(PinHashKey, Hash(pin.Trim()));
    }

    public bool VerifyAdminPin(string pin)
    {
        var stored = Preferences.Default.Get(PinHashKey, "");
        // With no stored hash, any input is accepted; otherwise the trimmed input is hashed the
        // same way and compared ordinally with the stored text.
        return string.IsNullOrWhiteSpace(stored)
            || string.Equals(stored, Hash(pin.Trim()), StringComparison.Ordinal);
    }

    /// <summary>
    /// Uppercase hexadecimal of the SHA-256 digest of the UTF-8 bytes, always 64 characters; the
    /// ordinal comparison in VerifyAdminPin depends on both sides using this exact form.
    /// </summary>
    private static string Hash(string value) => Convert.ToHexString(
        System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)));
}
