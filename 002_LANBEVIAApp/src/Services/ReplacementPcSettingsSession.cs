/*
 * Keeps the replacement-PC handover steps and their results for one settings screen. A preferences
 * wrapper passes every call straight through, except that Clear keeps one local-data-protection
 * key. The session runs each mutating step one at a time through a single semaphore. It also
 * records the prepared profile, the selected destination, and the inspected and imported evidence.
 * Later steps require or re-check those values: saving a ticket needs a prepared profile, retiring
 * re-reads the selected ticket, importing re-inspects the package, and activating uses the
 * imported evidence.
 */
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.App.Services;

public sealed class ReplacementPcResetSafePreferences(IPreferences source) : IPreferences
{
    private const string LocalKey = "garrilin.localdata.v1.key";

    public bool ContainsKey(string key, string? sharedName = null) => source.ContainsKey(key, sharedName);
    public T Get<T>(string key, T defaultValue, string? sharedName = null) =>
        source.Get(key, defaultValue, sharedName);
    public void Set<T>(string key, T value, string? sharedName = null) => source.Set(key, value, sharedName);
    public void Remove(string key, string? sharedName = null) => source.Remove(key, sharedName);

    /// <summary>
    /// The key's value is read before clearing and written back afterwards, so a reset still keeps
    /// it.
    /// </summary>
    public void Clear(string? sharedName = null)
    {
        // A reset must not lose the local data protection key.
        var localKey = source.ContainsKey(LocalKey, sharedName) ? source.Get(LocalKey, "", sharedName) : null;
        source.Clear(sharedName);
        // Null means the key was absent, so nothing is written back and no empty value appears in
        // its place.
        if (localKey is not null)
            source.Set(LocalKey, localKey, sharedName);
    }
}

public sealed class ReplacementPcSettingsSession
{
    private readonly ReplacementPcLanFacade _facade;
    private readonly ReplacementPcDestinationProfileService _profiles;
    private readonly Func<ReplacementPcDestinationProfileLocation, ILocalDataProtector> _protectorFactory;
    private readonly ReplacementPcDestinationProfileLauncher? _launcher;
    /// <summary>
    /// When supplied, RunAsync hands each operation to this runner instead of calling it directly,
    /// while still holding the semaphore.
    /// </summary>
    private readonly Func<Func<CancellationToken, Task>, CancellationToken, Task>? _runSafeOperation;
    /// <summary>
    /// Has a count of one, so only one RunAsync operation runs at a time and later calls wait.
    /// ReadStatusAsync and ObserveImportedEvidenceAsync do not use it.
    /// </summary>
    private readonly SemaphoreSlim _operation = new(1, 1);

    public ReplacementPcSettingsSession(
        ReplacementPcLanFacade facade,
        ReplacementPcDestinationProfileService profiles,
        Func<ReplacementPcDestinationProfileLocation, ILocalDataProtector> protectorFactory,
        ReplacementPcDestinationProfileLauncher? launcher = null,
        Func<Func<CancellationToken, Task>, CancellationToken, Task>? runSafeOperation = null)
    {
        _facade = facade;
        _profiles = profiles;
        _protectorFactory = protectorFactory;
        _launcher = launcher;
        _runSafeOperation = runSafeOperation;
    }
    public ReplacementPcPreparedDestinationProfile? PreparedProfile { get; private set; }
    public ReplacementPcDestination? SelectedDestination { get; private set; }
    public ReplacementPcHandoverEvidence? InspectedEvidence { get; private set; }
    public ReplacementPcHandoverEvidence? ImportedEvidence { get; private set; }
    /// <summary>
    /// RestartAsync throws when this is false.
    /// </summary>
    public bool CanRestart => _launcher is not null;

    /// <summary>
    /// Adopts the profile from a verified startup selection only once, and only when its workspace
    /// and profile roots match this session's own roots.
    /// </summary>
    internal void BindSelectedStartup(ReplacementPcStartupContext startup)
    {
        // Compares full paths case-insensitively and ignores trailing separators, so "C:\Data\"
        // and "c:\data" count as the same.
        static bool Same(string left, string right) =>
            string.Equals(System.IO.Path.GetFullPath(left).TrimEnd('\\', '/'),
                          System.IO.Path.GetFullPath(right).TrimEnd('\\', '/'),
                          StringComparison.OrdinalIgnoreCase);
        ArgumentNullException.ThrowIfNull(startup);
        var selected = startup.Selection ?? throw new InvalidOperationException(
            "A verified selected startup plan is required.");
        // Rejects the binding if a profile was already prepared or bound, or if any of the three
        // root pairs differ.
        if (PreparedProfile is not null ||
            !Same(_facade.WorkspaceRoot, startup.Paths.RootFolder) ||
            !Same(selected.Profile.Location.WorkspaceRoot, _facade.WorkspaceRoot) ||
            !Same(_profiles.ProfilesRoot, startup.PreservedProfileLocator.ProfilesRoot))
            throw new InvalidOperationException(
                "Selected restart plan does not belong to this session's actual profile and preserved locator.");
        PreparedProfile = selected.Profile;
    }
    public void ClearInspection() => InspectedEvidence = null;
    public void ClearTicket() => SelectedDestination = null;

    public Task ReadTicketAsync(string ticketPath, CancellationToken token = default) => RunAsync(async ownedToken =>
    {
        // Cleared first, so a failed read leaves no stale destination selected.
        SelectedDestination = null;
        SelectedDestination = await ReplacementPcDestinationTicketFile.ReadAsync(ticketPath, ownedToken);
    }, token);

    public Task<ReplacementPcHubStatus> ReadStatusAsync(CancellationToken token = default) =>
        _facade.Handover.HubGate.ReadStatusAsync(token);

    /// <summary>
    /// Runs outside the semaphore, so it can overlap a running operation.
    /// </summary>
    public async Task ObserveImportedEvidenceAsync(CancellationToken token = default) =>
        ImportedEvidence = await _facade.Handover.ReadImportedEvidenceAsync(token);

    public Task PrepareAsync(string chosenOutputRoot, CancellationToken token = default) => RunAsync(async ownedToken =>
        PreparedProfile = await _profiles.PrepareAsync(chosenOutputRoot, _protectorFactory, ownedToken), token);

    public Task SaveTicketAsync(string ticketPath, CancellationToken token = default) => RunAsync(async ownedToken =>
    {
        var destination = PreparedProfile?.Destination ?? throw new InvalidOperationException("No prepared profile.");
        await ReplacementPcDestinationTicketFile.WriteAsync(ticketPath, destination, ownedToken);
        // Set only after the write succeeds, so an unwritten ticket never becomes the selection.
        SelectedDestination = destination;
    }, token);

    public Task RestartAsync(bool confirmed, CancellationToken token = default) => RunAsync(async ownedToken =>
    {
        if (!confirmed) throw new InvalidOperationException(
            "Confirm stopping this process and opening the exact prepared profile.");
        var profile = PreparedProfile ?? throw new InvalidOperationException("No prepared profile.");
        if (_launcher is null)
            throw new InvalidOperationException("Profile startup bindings have not been installed.");
        // The launcher gets the exact profile id, destination installation id and preserved
        // workspace root of the prepared profile.
        await _launcher.RestartAsync(new ReplacementPcDestinationProfileConfirmation(
            profile.Location.ProfileId, profile.Destination.InstallationId,
            profile.Location.PreservedWorkspaceRoot), ownedToken);
    }, token);

    public Task RetireAndExportAsync(
        string ticketPath,
        string packagePath,
        string password,
        bool confirmed,
        CancellationToken token = default) => RunAsync(async ownedToken =>
    {
        if (!confirmed) throw new InvalidOperationException(
            "Confirm retirement of this old PC for the exact destination ticket.");
        var selected = SelectedDestination ?? throw new InvalidOperationException(
            "Read the actual destination ticket before confirming retirement.");
        // The ticket file is read again at confirmation time. A ticket that differs from the one
        // selected earlier stops retirement before any export.
        var current = await ReplacementPcDestinationTicketFile.ReadAsync(ticketPath, ownedToken);
        if (current != selected)
            throw new InvalidDataException("Destination ticket changed after inspection. Retirement was not admitted.");
        await _facade.RetireAndExportAsync(packagePath, password, current, ownedToken);
    }, token);

    public Task InspectAsync(string packagePath, string password,
        CancellationToken token = default) => RunAsync(async ownedToken =>
    {
        // Cleared first, so a failed inspection cannot leave older evidence to be imported.
        InspectedEvidence = null;
        InspectedEvidence = await _facade.Handover.InspectAsync(packagePath, password, ownedToken);
    }, token);

    public Task ImportAsync(string packagePath, string password, bool confirmed,
        CancellationToken token = default) => RunAsync(async ownedToken =>
    {
        if (!confirmed) throw new InvalidOperationException(
            "Confirm this source and destination before importing.");
        var inspected = InspectedEvidence ?? throw new InvalidOperationException(
            "Inspect the actual package first.");
        // The package is inspected again, and its retirement must equal the one the user
        // inspected. The confirmation is still built from the earlier inspected evidence.
        var current = await _facade.Handover.InspectAsync(packagePath, password, ownedToken);
        if (current.Retirement != inspected.Retirement)
            throw new InvalidDataException("Selected handover package changed after inspection.");
        ImportedEvidence = await _facade.Handover.ImportAsync(
            packagePath, password, Confirmation(inspected), ownedToken);
    }, token);

    public Task ActivateAsync(bool confirmed, CancellationToken token = default) => RunAsync(async ownedToken =>
    {
        if (!confirmed) throw new InvalidOperationException(
            "Confirm activation of this exact imported hub.");
        // When no import was observed in this session, the stored imported evidence is read. It is
        // kept only after activation succeeds.
        var evidence = ImportedEvidence ?? await _facade.Handover.ReadImportedEvidenceAsync(ownedToken);
        await _facade.Handover.ActivateImportedAsync(Confirmation(evidence), ownedToken);
        ImportedEvidence = evidence;
    }, token);

    /// <summary>
    /// Builds the confirmation from the retirement's transfer id, destination installation id and
    /// source device id.
    /// </summary>
    public static ReplacementPcConfirmation Confirmation(ReplacementPcHandoverEvidence evidence) =>
        new(evidence.Retirement.TransferId, evidence.Retirement.DestinationInstallationId,
            evidence.Retirement.SourceDeviceId);

    private async Task RunAsync(Func<CancellationToken, Task> operation, CancellationToken token)
    {
        // If the token is cancelled while waiting, this throws before the try, so the semaphore is
        // not released without having been acquired.
        await _operation.WaitAsync(token);
        try
        {
            // The operation gets the caller's token, whether it runs directly or through the
            // runner.
            if (_runSafeOperation is not null)
            {
                await _runSafeOperation(operation, token);
                return;
            }
            await operation(token);
        }
        finally { _operation.Release(); }
    }
}
