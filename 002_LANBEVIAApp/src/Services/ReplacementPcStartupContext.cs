using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.App.Services;

/// <summary>
/// Holds what one process startup resolved: the normal, tablet or selected replacement profile, its
/// paths and protector, and the single global preference binding.
/// </summary>
public sealed class ReplacementPcStartupContext : IDisposable
{
    public LANBEVIAPathPolicy Paths { get; }
    public ILocalDataProtector Protector { get; }
    // One-shot destination-profile startup plan; null for normal and tablet startup.
    public ReplacementPcDestinationProfileLaunchPlan? Selection { get; }
    public ReplacementPcDestinationProfileService PreservedProfileLocator { get; }
    public ReplacementPcProfilePreferences? ProfilePreferences { get; }
    public ReplacementPcProtectedIdentityPreferences? IdentityPreferences { get; }
    public TabletPcWorkspace? TabletWorkspace { get; private init; }
    private IDisposable? _preferenceBinding;
    public Func<ReplacementPcDestinationProfileLocation, ILocalDataProtector>
        ProfileProtectorFactory { get; }

    private ReplacementPcStartupContext(
        LANBEVIAPathPolicy paths,
        ILocalDataProtector protector,
        ReplacementPcDestinationProfileLaunchPlan? selection,
        Func<ReplacementPcDestinationProfileLocation, ILocalDataProtector> profileProtectorFactory,
        ReplacementPcProtectedIdentityPreferences? identityPreferences,
        ReplacementPcProfilePreferences? profilePreferences)
    {
        Paths = paths;
        Protector = protector;
        Selection = selection;
        // Keep the original profile parent even after UX continues in a
        // selected profile. Hub gating always describes the source PC and
        // its chosen preserved root, not the replacement's profile root.
        PreservedProfileLocator = new ReplacementPcDestinationProfileService(
            new LANBEVIAPathPolicy(
                selection?.Profile.Location.PreservedWorkspaceRoot ?? paths.RootFolder));
        IdentityPreferences = identityPreferences;
        ProfilePreferences = profilePreferences;
        ProfileProtectorFactory = profileProtectorFactory;
    }

    public static async Task<ReplacementPcStartupContext> ResolveAsync(
        IReadOnlyList<string> arguments,
        string normalRoot,
        Func<ReplacementPcDestinationProfileLocation, ILocalDataProtector> profileProtectorFactory,
        Func<ILocalDataProtector> normalProtectorFactory,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        ArgumentNullException.ThrowIfNull(profileProtectorFactory);
        ArgumentNullException.ThrowIfNull(normalProtectorFactory);
        if (!Path.IsPathFullyQualified(normalRoot))
            throw new ArgumentException(
                "An absolute normal workspace root is required.");
        // This method is the pre-hub startup classification boundary. Anything
        // not explicitly unprefixed normal startup remains in this explicit
        // branch; malformed and unknown replacement arguments must not become a
        // silent normal launch just because the first token has a different
        // prefix.
        if (arguments.Any(arg => arg is null))
            throw new ArgumentException("Startup arguments cannot contain missing values.");
        // Only when no argument carries the prefix is this normal startup; for example
        // "--replacement-x" alone still takes the strict branch below and fails.
        if (!arguments.Any(arg => arg.StartsWith(
            "--replacement", StringComparison.OrdinalIgnoreCase)))
        {
            var normalEmbedded = normalProtectorFactory() ?? throw new InvalidOperationException(
                "Normal startup requires its actual protector.");
            return new ReplacementPcStartupContext(
                new LANBEVIAPathPolicy(normalRoot), normalEmbedded, null,
                profileProtectorFactory, null, null);
        }
        // Exactly three flag and value pairs in fixed order; the values at 1, 3 and 5 are left for
        // the launcher to resolve.
        if (arguments.Count != 6
            || arguments[0] is not "--replacement-profile"
            || arguments[2] is not "--replacement-destination"
            || arguments[4] is not "--replacement-preserved-root")
            throw new ArgumentException(
                "Invalid replacement startup arguments. Normal startup is not a fallback.");
        ILocalDataProtector? selected = null;
        var plan = await ReplacementPcDestinationProfileLauncher.ResolveStartupAsync(
            arguments,
            profileKey => selected ??= profileProtectorFactory(profileKey),
            token) ?? throw new InvalidOperationException(
            "An explicit replacement selection is required.");
        // A selection resolved without creating a protector, or with the no-op protector, is
        // refused.
        if (selected is null or NoOpLocalDataProtector)
            throw new InvalidOperationException(
                "Selected destination requires actual local protection.");
        var identity = await ReplacementPcProtectedIdentityPreferences.OpenDestinationAsync(
            plan.Profile.Location, selected, token);
        // Reading the portable policy here makes a profile whose identity store cannot be read
        // fail during startup rather than later.
        await identity.ReadPortablePolicyAsync(token);
        var preferences = new ReplacementPcProfilePreferences(plan.Profile.Location, selected);
        return new ReplacementPcStartupContext(
            new LANBEVIAPathPolicy(plan.Profile.Location.WorkspaceRoot), selected, plan,
            profileProtectorFactory, identity, preferences);
    }

    public static ReplacementPcStartupContext ResolveTablet(
        string normalRoot,
        Func<ReplacementPcDestinationProfileLocation, ILocalDataProtector> profileProtectorFactory,
        ILocalDataProtector protector,
        IPreferences devicePreferences,
        Action<IReadOnlyList<string>>? flushPreferences = null)
    {
        // The context owns one device-local tablet workspace for the whole process.
        var workspace = TabletPcWorkspace.Open(
            normalRoot, devicePreferences, protector, flushPreferences);
        return new ReplacementPcStartupContext(
            workspace.Paths, protector, null, profileProtectorFactory, null, null)
        { TabletWorkspace = workspace };
    }

    public void BindApplicationPreferences()
    {
        // The tablet workspace takes precedence over a selected replacement profile.
        var preferences = (IPreferences?)TabletWorkspace?.ProfilePreferences ?? ProfilePreferences;
        if (preferences is null)
        {
            // A normal context cannot run after a profile binding is already installed in this
            // process.
            if (ReplacementPcApplicationPreferenceBinding.Current is not null)
                throw new InvalidOperationException(
                    "Normal services cannot join a selected replacement profile.");
            return;
        }
        // This one process-wide binding must be installed before the first
        // LANBEVIA preference service is created. It must not be hidden in the
        // supplementary profile store or chosen by a caller at the settings
        // call site; in either case sibling features could still read global
        // values.
        _preferenceBinding ??= ReplacementPcApplicationPreferenceBinding.Bind(preferences);
    }
    /// <summary>
    /// The order of precedence is tablet workspace, selected profile, isolated test store, and then
    /// the device store with the optional signed archive wrapper.
    /// </summary>
    public ICloudSyncPreferences CreateCloudPreferences(bool dropboxArchive = false) =>
        TabletWorkspace?.ProfilePreferences is { } tablet
            ? new TabletCloudPreferences(tablet)
            : ProfilePreferences is { } selected ? selected
            : IsolatedTestPreferences.Enabled ? new IsolatedTestPreferences()
            : dropboxArchive ? new DropboxSignedArchivePreferences(new MauiCloudSyncPreferences())
            : new MauiCloudSyncPreferences();
    public ILanSyncPreferences? CreateTabletLanPreferences() =>
        TabletWorkspace?.ProfilePreferences is { } tablet
            ? new TabletCloudPreferences(tablet) : null;
    public void Dispose()
    {
        // Release this process's global preference binding.
        _preferenceBinding?.Dispose();
        _preferenceBinding = null;
    }

    private sealed class TabletCloudPreferences(IPreferences source)
        : ICloudSyncPreferences, ILanSyncPreferences
    {
        /// <summary>
        /// Every call uses the default shared name, so tablet cloud and LAN settings share one
        /// store.
        /// </summary>
        public string Get(string key, string defaultValue) =>
            source.Get(key, defaultValue, null);
        public void Set(string key, string value) => source.Set(key, value, null);
        public void Remove(string key) => source.Remove(key, null);
    }
}
