/*
 * Creates and reopens isolated replacement-computer profiles kept in a sibling catalog folder
 * beside the preserved workspace. PrepareAsync reserves a new profile folder while holding an
 * exclusive catalog lock file, writes a preparing marker, initialises a fresh identity, has the
 * handover service prepare the destination, and finally writes launch-plan.json. ReadPreparedAsync
 * parses that plan and checks it against this service's preserved root. ResolveLaunchPlanAsync
 * also needs a matching operator confirmation and the hub status; while the profile is only
 * prepared, it verifies that the workspace is still untouched. Every path is fully qualified, is
 * not a filesystem root, and goes through WorkspaceBackupArchive.RejectReparseAncestors.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.Core.Services;

/// <summary>
/// A preserved profile's replacement ownership/restart plan.
/// </summary>
public sealed record ReplacementPcPreparedDestinationProfile(
    int Version,
    ReplacementPcDestinationProfileLocation Location,
    ReplacementPcDestination Destination,
    DateTimeOffset PreparedAtUtc);

/// <summary>
/// Explicit profile scope required before one replacement process may host,
/// import, recover, or inspect that profile.
/// </summary>
public sealed record ReplacementPcDestinationProfileLaunchPlan(
    ReplacementPcPreparedDestinationProfile Profile,
    ReplacementPcHubState State)
{
    public bool RequiresCurrentProcessStopAndDrain => true;
    public bool RequiresExplicitProfileBindings => true;
    /// <summary>
    /// Only Activated permits a hub start, and only ImportPending flags recovery. The other states
    /// ResolveLaunchPlanAsync accepts, DestinationPrepared and Imported, allow neither.
    /// </summary>
    public bool MayStartHub => State == ReplacementPcHubState.Activated;
    public bool MayGenerateLanIdentity => false;
    public bool RequiresRecovery => State == ReplacementPcHubState.ImportPending;
}

public sealed class ReplacementPcDestinationProfileService
{
    /// <summary>
    /// Any subdirectory of the catalog counts toward this cap, and nothing here removes one, so
    /// each prepared profile permanently uses a slot.
    /// </summary>
    public const int MaximumProfiles = 8;
    /// <summary>
    /// Enforced before a plan is written and again before one is read, which also bounds the read
    /// buffer.
    /// </summary>
    private const int MaximumPlanBytes = 16 * 1024;

    private static readonly System.Text.Json.JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string _preservedRoot;

    public string ProfilesRoot { get; }

    public ReplacementPcDestinationProfileService(LANBEVIAPathPolicy currentProfilePaths)
    {
        // The root is normalised first so CatalogRoot sees no trailing separator. For example,
        // C:\data\ws\ becomes C:\data\ws, giving the catalog C:\data\ws-replacement-profiles-v1.
        _preservedRoot = NormalizeRoot(currentProfilePaths.RootFolder);
        ProfilesRoot = CatalogRoot(_preservedRoot);
        WorkspaceBackupArchive.RejectReparseAncestors(_preservedRoot);
        WorkspaceBackupArchive.RejectReparseAncestors(ProfilesRoot);
    }

    /// <summary>
    /// Creates one empty profile under the catalog lock and writes its sealed
    /// output plan. The output root is only a write target.
    /// </summary>
    public async Task<ReplacementPcPreparedDestinationProfile> PrepareAsync(
        string chosenOutputRoot,
        Func<ReplacementPcDestinationProfileLocation, ILocalDataProtector> createProfileProtector,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(createProfileProtector);
        chosenOutputRoot = NormalizeRoot(chosenOutputRoot);
        // WithinOrSame appends a separator before the prefix test, so C:\data\ws2 is not treated
        // as inside C:\data\ws.
        if (WithinOrSame(chosenOutputRoot, _preservedRoot) || WithinOrSame(chosenOutputRoot, ProfilesRoot))
        {
            throw new InvalidOperationException("Choose a separate empty output folder outside the preserved profile and profile control folders.");
        }

        WorkspaceBackupArchive.RejectReparseAncestors(chosenOutputRoot);
        token.ThrowIfCancellationRequested();
        Directory.CreateDirectory(ProfilesRoot);
        // The lock is held until the method returns. This serialises the capacity check, folder
        // creation and plan writing across processes. catalog.lock is a file, so it is not counted
        // by the directory enumeration below.
        await using FileStream catalog = await LockCatalogAsync(token);
        if (Directory.EnumerateDirectories(ProfilesRoot).Count() >= MaximumProfiles)
        {
            throw new IOException("Replacement-profile capacity reached. Existing profiles will not be deleted or reused.");
        }

        Guid profileId = Guid.NewGuid();
        var location = new ReplacementPcDestinationProfileLocation(
            profileId,
            _preservedRoot,
            Path.Combine(ProfilesRoot, profileId.ToString("N")));
        // Re-derives the expected path from the preserved root and the id, the same check
        // ReadPreparedAsync applies later.
        ValidateLocation(location);
        if (Directory.Exists(location.ProfileRoot) || File.Exists(location.ProfileRoot))
        {
            throw new IOException("Reserved profile path already exists.");
        }

        Directory.CreateDirectory(location.ProfileRoot);
        // Written with CreateNew before anything else happens in the folder. If preparation stops
        // before the plan is written, the folder keeps this marker but has no launch-plan.json,
        // and ReadPreparedAsync fails to open the plan.
        await WriteNewAsync(
            Path.Combine(location.ProfileRoot, "preparing.json"),
            JsonSerializer.SerializeToUtf8Bytes(location, Json),
            token);
        ILocalDataProtector protector = createProfileProtector(location)
            ?? throw new InvalidOperationException("A profile-scoped data protector is required.");
        var identity = new ReplacementPcDestinationIdentityStore(location, protector);
        await identity.InitializeFreshAsync(token);
        var profileStore = new JsonDocumentStore(new LANBEVIAPathPolicy(location.WorkspaceRoot), protector);
        // The handover service is built over the profile's own workspace store and identity
        // boundary, not over the preserved workspace. PrepareDestinationAsync yields the
        // installation id and output root recorded in the plan.
        var hub = new ReplacementPcHandoverService(profileStore, identity.Boundary, () => Task.CompletedTask, null);
        ReplacementPcDestination destination = await hub.PrepareDestinationAsync(chosenOutputRoot, token);
        var prepared = new ReplacementPcPreparedDestinationProfile(
            Version: 1,
            location,
            destination,
            DateTimeOffset.UtcNow);
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(prepared, Json);
        // The size is checked before writing, so an oversized plan never reaches disk.
        // WriteNewAsync uses CreateNew, so an existing plan is never overwritten.
        if (bytes.Length > MaximumPlanBytes) throw new InvalidDataException("Replacement-profile plan is too large.");
        await WriteNewAsync(PlanPath(profileId), bytes, token);
        return prepared;
    }

    /// <summary>Read a sealed prepared-profile plan without gaining process ownership.</summary>
    public async Task<ReplacementPcPreparedDestinationProfile> ReadPreparedAsync(Guid profileId, CancellationToken token = default)
    {
        if (profileId == Guid.Empty) throw new ArgumentException("Choose a prepared profile ID.", nameof(profileId));
        string path = PlanPath(profileId);
        WorkspaceBackupArchive.RejectReparseAncestors(path);
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The length is checked before allocating, so a large file cannot force a large buffer,
        // and the int cast stays in range.
        if (stream.Length > MaximumPlanBytes) throw new InvalidDataException("Replacement-profile plan is too large.");
        var bytes = new byte[(int)stream.Length];
        await stream.ReadExactlyAsync(bytes, token);
        try
        {
            ReplacementPcPreparedDestinationProfile prepared = JsonSerializer.Deserialize<ReplacementPcPreparedDestinationProfile>(bytes, Json)
                ?? throw new InvalidDataException("Missing replacement-profile plan.");
            // The deserialiser can leave record members null, so they are checked explicitly.
            // Matching ProfileId and the preserved root rejects a plan copied into another profile
            // folder or taken from a different workspace.
            if (prepared.Version != 1 || prepared.Location == null || prepared.Destination == null
                || prepared.Location.ProfileId != profileId
                || !Same(prepared.Location.PreservedWorkspaceRoot, _preservedRoot)
                || prepared.Destination.InstallationId == Guid.Empty)
            {
                throw new InvalidDataException("Replacement-profile plan scope does not match this preserved profile.");
            }

            ValidateLocation(prepared.Location);
            // Used only as a check: a relative or root output path throws ArgumentException. That
            // escapes as is, because only JsonException is wrapped.
            _ = NormalizeRoot(prepared.Destination.OutputRoot);
            return prepared;
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("Invalid replacement-profile plan.", exception);
        }
    }

    /// <summary>Only an operator-confirmed prepared profile may own a replacement process.</summary>
    public async Task<ReplacementPcDestinationProfileLaunchPlan> ResolveLaunchPlanAsync(
        Guid profileId,
        ReplacementPcDestinationProfileConfirmation confirmation,
        Func<ReplacementPcDestinationProfileLocation, ILocalDataProtector> createProfileProtector,
        CancellationToken token = default)
    {
        ReplacementPcPreparedDestinationProfile prepared = await ReadPreparedAsync(profileId, token);
        // The confirmation must name the same profile, installation and preserved root. A
        // confirmation for any other prepared profile is refused before the protector is created.
        if (confirmation.ProfileId != profileId
            || confirmation.DestinationInstallationId != prepared.Destination.InstallationId
            || !Same(confirmation.PreservedWorkspaceRoot, _preservedRoot))
        {
            throw new InvalidOperationException("Confirm this exact preserved profile and prepared replacement destination.");
        }

        ILocalDataProtector protector = createProfileProtector(prepared.Location)
            ?? throw new InvalidOperationException("A profile-scoped data protector is required.");
        var identity = new ReplacementPcDestinationIdentityStore(prepared.Location, protector);
        IReadOnlyDictionary<string, string> values = await identity.ReadAsync(token);
        var store = new JsonDocumentStore(new LANBEVIAPathPolicy(prepared.Location.WorkspaceRoot), protector);
        var hubGate = new ReplacementPcHandoverService(store, identity.Boundary, () => Task.CompletedTask, null);
        ReplacementPcHubStatus status = await hubGate.HubGate.ReadStatusAsync(token);
        // ReplacementPcDestination is a record, so != compares InstallationId and OutputRoot by
        // value, and the strings are compared ordinally. Any state outside the four listed ones is
        // refused.
        if (status.Destination != prepared.Destination || status.State
            is not ReplacementPcHubState.DestinationPrepared
            and not ReplacementPcHubState.Imported
            and not ReplacementPcHubState.Activated
            and not ReplacementPcHubState.ImportPending)
        {
            throw new InvalidDataException("Prepared replacement state is missing, changed, or retired. Do not fall back to an automatic hub start.");
        }
        if (status.State == ReplacementPcHubState.DestinationPrepared)
        {
            // A workspace that is only prepared must still have no identity values.
            ReplacementPcIdentityPolicy.RequireEmpty(values);
            // The database is loaded under asset ownership, which is released when the method
            // returns.
            await using DocumentAssetTransaction.Ownership ownership = await store.AcquireAssetOwnershipAsync(token);
            LANBEVIADataSet database = await store.WithAssetOwnership(ownership).LoadAsync(token);
            // Three conditions must hold. The database may differ from a new LANBEVIADataSet only
            // in SignedRootFolder, which must equal the output root. No file other than the
            // database may exist outside the replacement-pc-handover-v1 folder.
            if (!Same(database.SignedRootFolder, prepared.Destination.OutputRoot)
                || JsonSerializer.Serialize(database with { SignedRootFolder = "" }, Json)
                    != JsonSerializer.Serialize(new LANBEVIADataSet(), Json)
                || SafeFiles(store.Paths.RootFolder, Path.Combine(store.Paths.RootFolder, "replacement-pc-handover-v1"))
                    .Any(path => !Same(Path.GetFullPath(path), Path.GetFullPath(store.Paths.DatabasePath))))
            {
                throw new InvalidOperationException("Prepared workspace changed or generated files before import. Preserve it; do not reset its credentials or customer data.");
            }
        }

        return new ReplacementPcDestinationProfileLaunchPlan(prepared, status.State);
    }

    public static void ValidateLocation(ReplacementPcDestinationProfileLocation location)
    {
        ArgumentNullException.ThrowIfNull(location);
        string preserved = NormalizeRoot(location.PreservedWorkspaceRoot);
        string profile = NormalizeRoot(location.ProfileRoot);
        // Comparing the normalised value with the raw one rejects trailing separators, relative
        // segments and other unnormalised forms. The profile root must be exactly the catalog
        // folder plus the 32-digit id.
        if (location.ProfileId == Guid.Empty || !Same(preserved, location.PreservedWorkspaceRoot)
            || !Same(profile, Path.Combine(CatalogRoot(preserved), location.ProfileId.ToString("N"))))
        {
            throw new InvalidDataException("Replacement-profile location escaped its reserved sibling scope.");
        }

        WorkspaceBackupArchive.RejectReparseAncestors(profile);
        WorkspaceBackupArchive.RejectReparseAncestors(preserved);
    }

    private string PlanPath(Guid id) => Path.Combine(ProfilesRoot, id.ToString("N"), "launch-plan.json");

    private async Task<FileStream> LockCatalogAsync(CancellationToken token)
    {
        string catalog = Path.Combine(ProfilesRoot, "catalog.lock");
        // Retries every 10 ms while the open fails with one of the listed HResult low-word codes.
        // Any other IOException propagates, and cancellation ends the wait. The lock file itself
        // is never deleted.
        while (true)
        {
            token.ThrowIfCancellationRequested();
            WorkspaceBackupArchive.RejectReparseAncestors(catalog);
            try { return new FileStream(catalog, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException exception) when ((exception.HResult & 0xFFFF) is 11 or 32 or 33)
            {
                await Task.Delay(10, token);
            }
        }
    }

    private static async Task WriteNewAsync(string path, byte[] bytes, CancellationToken token)
    {
        WorkspaceBackupArchive.RejectReparseAncestors(path);
        // CreateNew refuses an existing file. WriteThrough together with Flush(true) pushes the
        // bytes to disk before the method returns.
        await using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough);
        await output.WriteAsync(bytes, token);
        output.Flush(true);
    }

    private static string CatalogRoot(string preserved)
        => Path.Combine(Path.GetDirectoryName(preserved)!, Path.GetFileName(preserved) + "-replacement-profiles-v1");

    private static string NormalizeRoot(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
        {
            throw new ArgumentException("A fully qualified profile/output folder is required.");
        }

        string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Trimming both sides catches roots. For example, C:\ gives C: for both the full path and
        // the root, and / gives an empty string for both, so either is rejected.
        if (Same(full, Path.GetPathRoot(path)!.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)))
        {
            throw new ArgumentException("A filesystem root is not a profile/output folder.");
        }

        return full;
    }

    private static bool Same(string left, string right)
        => string.Equals(left, right, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>
    /// Both arguments are expected to be normalised without a trailing separator; otherwise the
    /// appended separator would double.
    /// </summary>
    private static bool WithinOrSame(string path, string folder)
        => Same(path, folder) || path.StartsWith(folder + Path.DirectorySeparatorChar,
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>
    /// Lazily yields only files, recursing into subdirectories and skipping the excluded folder at
    /// any depth. Each entry is checked for reparse ancestors before its attributes are read, and
    /// .Any stops at the first file it finds.
    /// </summary>
    private static IEnumerable<string> SafeFiles(string folder, string excludedFolder)
    {
        WorkspaceBackupArchive.RejectReparseAncestors(folder);
        foreach (string entry in Directory.EnumerateFileSystemEntries(folder))
        {
            WorkspaceBackupArchive.RejectReparseAncestors(entry);
            if (Same(entry, excludedFolder)) continue;
            if ((File.GetAttributes(entry) & FileAttributes.Directory) == 0) yield return entry;
            else foreach (string nested in SafeFiles(entry, excludedFolder)) yield return nested;
        }
    }
}
