using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.Core.Services;

/// <summary>
/// Hands one hub over to a prepared replacement PC. The old hub, drained and marked
/// RetirementPending, exports a password package and is sealed as Retired; the prepared
/// destination inspects it, imports it offline (ImportPending, then Imported) and activates it.
/// The package is a zip holding a clear header, the manifest (retirement, LAN identity, portable
/// policy, source snapshot and asset list) and the assets (a password workspace backup, the LAN
/// server certificate, the device-access registry and the reservation evidence), each encrypted
/// with the handover asset cipher and bound to the transfer id and its own name.
/// </summary>
public sealed class ReplacementPcHandoverService
{
    private const int PackageVersion = 1;
    private const int MaximumHeader = 16 * 1024;
    /// <summary>
    /// The manifest carries the source snapshot, which backups bound at 128 MiB, plus the identity.
    /// </summary>
    private const int MaximumManifest = 256 * 1024 * 1024;
    private const int MaximumSmallAsset = 16 * 1024 * 1024;
    private const string BackupName = "workspace-backup.bin";
    private const string CertificateName = "lan-server.pfx";
    private const string AccessPrefix = "access/";
    private const string ReservationPrefix = "reservations/";
    private const string DeviceIdKey = "garrilin.device.id";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly JsonDocumentStore _store;
    private readonly ReplacementPcIdentityBoundary _identity;
    private readonly Func<Task> _stopAndDrain;
    private readonly ReplacementPcPortablePolicyBoundary? _policy;

    public ReplacementPcHandoverService(
        JsonDocumentStore store,
        ReplacementPcIdentityBoundary identity,
        Func<Task> stopAndDrain,
        ReplacementPcPortablePolicyBoundary? policy)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentNullException.ThrowIfNull(stopAndDrain);
        _store = store;
        _identity = identity;
        _stopAndDrain = stopAndDrain;
        _policy = policy;
        HubGate = new ReplacementPcHubGate(store.Paths);
    }

    public ReplacementPcHubGate HubGate { get; }

    private string EvidencePath => Path.Combine(HubGate.Folder, "import-evidence.bin");

    /// <summary>
    /// Export and import both need the protected policy owner; without it nothing is changed.
    /// </summary>
    public ReplacementPcPortablePolicyBoundary RequirePortablePolicyBoundary() =>
        _policy ?? throw new InvalidOperationException("Handover requires the protected portable policy owner. Nothing was changed.");

    /// <summary>
    /// Turns this unconfigured workspace into a prepared destination: a new installation id, the
    /// empty output folder as its signed root, and the DestinationPrepared state. Its LAN
    /// credentials must still be empty; only the database and the handover state are written.
    /// </summary>
    public async Task<ReplacementPcDestination> PrepareDestinationAsync(string outputRoot, CancellationToken token = default)
    {
        if (string.IsNullOrWhiteSpace(outputRoot) || !Path.IsPathFullyQualified(outputRoot))
            throw new ArgumentException("A fully qualified output folder is required.");
        outputRoot = Path.GetFullPath(outputRoot);
        WorkspaceBackupArchive.RejectReparseAncestors(outputRoot);
        // A missing folder is allowed and created below. An existing file, or a folder with any
        // entry, is refused.
        if (File.Exists(outputRoot) || Directory.Exists(outputRoot) && Directory.EnumerateFileSystemEntries(outputRoot).Any())
            throw new IOException("Choose a separate empty output folder for the replacement.");
        ReplacementPcIdentityPolicy.RequireEmpty(await _identity.ReadAsync(token));
        await using var gate = await HubGate.LockAsync(token);
        // The state is checked under the gate lock, so two preparations cannot both pass.
        if ((await HubGate.ReadLockedAsync(token)).State != ReplacementPcHubState.Unconfigured)
            throw new InvalidOperationException("Only an unconfigured profile can become a replacement destination.");
        Directory.CreateDirectory(outputRoot);
        var destination = new ReplacementPcDestination(Guid.NewGuid(), outputRoot);
        // Only SignedRootFolder changes in the stored data set.
        await _store.SaveAsync(await _store.LoadAsync(token) with { SignedRootFolder = outputRoot }, token);
        await HubGate.WriteLockedAsync(new ReplacementPcHubStatus(ReplacementPcHubState.DestinationPrepared, destination), token);
        return destination;
    }

    /// <summary>
    /// Runs after the hub was drained and marked RetirementPending for this exact destination (or
    /// Retired, to export the same handover again). The package is written beside its path and
    /// moved into place, never over an existing file; only then is the hub sealed as Retired.
    /// </summary>
    public async Task<ReplacementPcHandoverEvidence> RetireAndExportAsync(
        string path, string password, ReplacementPcDestination destination, CancellationToken token = default)
    {
        var policyBoundary = RequirePortablePolicyBoundary();
        ArgumentNullException.ThrowIfNull(destination);
        // The same 12-character minimum is enforced when reading a package.
        if (password is null || password.Length < 12)
            throw new ArgumentException("Use a handover password of at least 12 characters.");
        if (!Path.IsPathFullyQualified(path))
            throw new ArgumentException("An absolute package path is required.");
        path = Path.GetFullPath(path);
        WorkspaceBackupArchive.RejectReparseAncestors(path);
        if (File.Exists(path)) throw new IOException("Handover package already exists; it will not be overwritten.");
        // The hub is drained first; the offline lease below is taken only afterwards.
        await _stopAndDrain();
        // Holding the runtime lease proves no hub still serves this workspace and keeps one from
        // starting until the package is sealed.
        await using var offline = HubGate.AcquireOfflineLease();
        var status = await HubGate.ReadStatusAsync(token);
        // Retired is accepted so the same handover can be exported again. Destination is compared
        // by record equality.
        if (status.State is not (ReplacementPcHubState.RetirementPending or ReplacementPcHubState.Retired) || status.Destination != destination)
            throw new InvalidOperationException("Retirement for this exact destination must be recorded before export.");
        var identity = ReplacementPcIdentityPolicy.Copy(await _identity.ReadAsync(token));
        // An empty device id stops the export before any file is written.
        if (identity[DeviceIdKey].Length == 0)
            throw new InvalidDataException("This hub has no LAN device identity to hand over.");
        var access = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var name in new[] { "access.json", "configured.bin" })
        {
            // Either registry file may be absent. Only files that exist are packaged, and none at
            // all selects the legacy default.
            var accessPath = Path.Combine(Path.GetFullPath(_store.Paths.RootFolder), "lan-device-department-access-v1", name);
            WorkspaceBackupArchive.RejectReparseAncestors(accessPath);
            if (File.Exists(accessPath)) access.Add(name, await ReadSmallFileAsync(accessPath, token));
        }
        // A captured registry makes the destination authoritative; without one the source's
        // legacy default of all departments is carried as such.
        var policy = new ReplacementPcPortablePolicy(
            PackageVersion,
            (await policyBoundary.ReadAsync(token)).OnlineReservationsEnabled,
            access.Count == 0 ? ReplacementPcDepartmentAccessEvidence.SourceLegacyDefaultAll : ReplacementPcDepartmentAccessEvidence.AuthoritativeRegistry,
            RequireNewReservationClaims: true);
        // The policy is checked against the captured registry files before anything is written.
        ReplacementPcPortablePolicyValidation.Validate(policy, access);
        var reservations = await ReplacementPcReservationEvidenceArchive.CaptureAsync(_store.Paths, _store.DataProtector, token);
        var certificatePath = Path.Combine(Path.GetFullPath(_store.Paths.RootFolder), CertificateName);
        WorkspaceBackupArchive.RejectReparseAncestors(certificatePath);
        if (!File.Exists(certificatePath))
            throw new InvalidDataException("The LAN server certificate is missing; paired tablets could not trust the replacement.");
        var certificate = await ReadSmallFileAsync(certificatePath, token);

        var backup = Path.Combine(HubGate.Folder, Guid.NewGuid().ToString("N") + ".backup.tmp");
        // The temporary zip sits beside the final path, so the move below stays within one folder.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // The snapshot and the backup are taken under one asset ownership, so they describe
            // the same workspace state.
            LANBEVIADataSet snapshot;
            await using (var ownership = await _store.AcquireAssetOwnershipAsync(token))
            {
                var owned = _store.WithAssetOwnership(ownership);
                snapshot = await owned.LoadAsync(token);
                await new WorkspaceBackupArchive(owned, owned.DataProtector).CreateAsync(backup, password, token);
            }
            var retirement = new ReplacementPcRetirement(
                status.Retirement?.TransferId ?? Guid.NewGuid(),
                destination.InstallationId,
                identity[DeviceIdKey],
                Hash(certificate),
                await FileHashAsync(backup, token),
                DateTimeOffset.UtcNow);
            var assets = new List<PackageAsset>();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using (var archive = ZipFile.Open(temporary, ZipArchiveMode.Create))
            {
                async Task AddAsync(string name, Stream source, long length, string hash)
                {
                    // Entry names have a fixed width: "assets/" (7) + six digits + ".bin" (4) = 17
                    // characters. The reader rejects any asset entry of another length. The digits
                    // follow insertion order, so the backup is always assets/000000.bin.
                    var entry = $"assets/{assets.Count:D6}.bin";
                    // The cipher context uses the asset's logical name, not its entry name,
                    // matching the context the reader builds from the manifest.
                    await WriteEntryAsync(archive, entry, source, password, Context(retirement.TransferId, name), token);
                    assets.Add(new PackageAsset(name, entry, length, hash));
                }
                await using (var input = new FileStream(backup, FileMode.Open, FileAccess.Read, FileShare.Read))
                    await AddAsync(BackupName, input, input.Length, retirement.BackupSha256);
                await AddAsync(CertificateName, new MemoryStream(certificate), certificate.Length, retirement.CertificateSha256);
                foreach (var (name, bytes) in access.OrderBy(pair => pair.Key, StringComparer.Ordinal))
                    await AddAsync(AccessPrefix + name, new MemoryStream(bytes), bytes.Length, Hash(bytes));
                foreach (var (name, bytes) in reservations.OrderBy(pair => pair.Key, StringComparer.Ordinal))
                    await AddAsync(ReservationPrefix + name, new MemoryStream(bytes), bytes.Length, Hash(bytes));
                var manifest = new Manifest(PackageVersion, retirement, destination, identity, policy, snapshot, assets);
                var manifestBytes = JsonSerializer.SerializeToUtf8Bytes(manifest, Json);
                // An oversized manifest aborts the export. The temporary zip is deleted and the
                // hub is not sealed.
                if (manifestBytes.Length > MaximumManifest) throw new InvalidDataException("Handover manifest is too large.");
                await WriteEntryAsync(archive, "manifest.bin", new MemoryStream(manifestBytes), password, Context(retirement.TransferId, "manifest"), token);
                // The header is stored in the clear, so a reader can learn the transfer id and
                // manifest bounds before decrypting anything.
                await using (var output = archive.CreateEntry("handover.json", CompressionLevel.NoCompression).Open())
                    await JsonSerializer.SerializeAsync(output, new Header(PackageVersion, retirement.TransferId, manifestBytes.Length, Hash(manifestBytes)), Json, token);
            }
            // The move never replaces a file that appeared at path after the earlier check; it
            // throws instead. The temporary zip is then deleted and the hub is not sealed.
            File.Move(temporary, path, overwrite: false);
            // The package exists now, so the seal is written even if the caller cancels.
            await using (var gate = await HubGate.LockAsync(CancellationToken.None))
            {
                var current = await HubGate.ReadLockedAsync(CancellationToken.None);
                // The state must still be the one read before export started. If it changed, the
                // package stays in place but the hub is not sealed.
                if (current.State != status.State || current.Destination != destination)
                    throw new InvalidOperationException("Handover state changed during export. Preserve the package and resolve the evidence.");
                await HubGate.WriteLockedAsync(new ReplacementPcHubStatus(ReplacementPcHubState.Retired, destination, retirement), CancellationToken.None);
            }
            // Export evidence has no archived reservation root; only an import records one.
            return Evidence(new Manifest(PackageVersion, retirement, destination, identity, policy, snapshot, assets), null);
        }
        finally
        {
            // After a successful move the temporary zip no longer exists; only failed runs leave
            // one to delete.
            if (File.Exists(backup)) File.Delete(backup);
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Decrypts the package and verifies every asset without changing anything.
    /// </summary>
    public async Task<ReplacementPcHandoverEvidence> InspectAsync(string path, string password, CancellationToken token = default)
        => Evidence((await ReadPackageAsync(path, password, null, token)).Manifest, null);

    /// <summary>
    /// Imports a verified package into this prepared destination while its hub stays offline: the
    /// workspace backup is restored (keeping this destination's output folder), then the LAN
    /// certificate, device-access registry, archived reservation evidence, LAN identity and
    /// reservation policy are written, and the protected import evidence is recorded last. An
    /// interrupted import of the same transfer resumes from ImportPending.
    /// </summary>
    public async Task<ReplacementPcHandoverEvidence> ImportAsync(
        string path, string password, ReplacementPcConfirmation confirmation, CancellationToken token = default)
    {
        var policyBoundary = RequirePortablePolicyBoundary();
        ArgumentNullException.ThrowIfNull(confirmation);
        await _stopAndDrain();
        await using var offline = HubGate.AcquireOfflineLease();
        var backup = Path.Combine(HubGate.Folder, Guid.NewGuid().ToString("N") + ".backup.tmp");
        try
        {
            var package = await ReadPackageAsync(path, password, backup, token);
            var manifest = package.Manifest;
            var retirement = manifest.Retirement;
            // Record equality over transfer id, destination installation id and source device id.
            if (confirmation != Confirmation(retirement))
                throw new InvalidOperationException("Confirm this exact source and destination before importing.");
            await using (var gate = await HubGate.LockAsync(token))
            {
                var status = await HubGate.ReadLockedAsync(token);
                // A package is accepted by a freshly prepared destination, or by one already
                // ImportPending for this exact transfer id.
                if (status.Destination != manifest.Destination ||
                    !(status.State == ReplacementPcHubState.DestinationPrepared ||
                      status.State == ReplacementPcHubState.ImportPending && status.Retirement?.TransferId == retirement.TransferId))
                    throw new InvalidOperationException("This package belongs to another destination or handover. Nothing was imported.");
                var current = await _identity.ReadAsync(token);
                // On resume the identity may already be the manifest's. Otherwise it must still be
                // empty.
                if (!ReplacementPcIdentityPolicy.Equal(current, manifest.Identity)) ReplacementPcIdentityPolicy.RequireEmpty(current);
                // ImportPending is recorded before any workspace file changes, so an interrupted
                // import resumes only for this same transfer.
                await HubGate.WriteLockedAsync(new ReplacementPcHubStatus(ReplacementPcHubState.ImportPending, manifest.Destination, retirement), token);
            }
            await new WorkspaceBackupArchive(_store, _store.DataProtector).RestoreAsync(backup, password, token);
            var root = Path.GetFullPath(_store.Paths.RootFolder);
            await WriteFileAsync(Path.Combine(root, CertificateName), package.Certificate, token);
            // The marker goes first, as the registry store writes it, so a registry never stands
            // without it.
            foreach (var (name, bytes) in package.Access.OrderBy(pair => pair.Key == "access.json"))
                await WriteFileAsync(Path.Combine(root, "lan-device-department-access-v1", name), bytes, token);
            // Reservations are archived as evidence, not revived: the portable policy requires new
            // claims on the replacement.
            var archived = Path.Combine(HubGate.Folder, "reservation-evidence", retirement.TransferId.ToString("N"));
            WorkspaceBackupArchive.RejectReparseAncestors(archived);
            // On a resumed import an existing archive is kept as is. Verification below runs
            // either way, so a partial archive still fails.
            if (!Directory.Exists(archived))
                await ReplacementPcReservationEvidenceArchive.WriteAsync(archived, package.Reservations, _store.DataProtector, token);
            await ReplacementPcReservationEvidenceArchive.VerifyAsync(archived, package.Reservations, _store.DataProtector, token);
            var identity = await _identity.ReadAsync(token);
            if (!ReplacementPcIdentityPolicy.Equal(identity, manifest.Identity))
            {
                ReplacementPcIdentityPolicy.RequireEmpty(identity);
                // The exchange succeeds only if the identity still equals the value just read, so
                // a concurrent write is never overwritten.
                if (!await _identity.CompareExchangeAsync(identity, manifest.Identity, token))
                    throw new InvalidOperationException("LAN credentials changed during import. Nothing was overwritten; retry the import.");
            }
            // The policy is stored before the import evidence exists, since from then on a missing
            // imported policy blocks the destination instead of reading as disabled.
            var policy = await policyBoundary.ReadAsync(token);
            var desired = new ReplacementPcOperationalPolicy(manifest.Policy.OnlineReservationsEnabled);
            if (!await policyBoundary.CompareExchangeAsync(policy, desired, token))
                throw new InvalidOperationException("Reservation policy changed during import. Retry the import.");
            var evidence = Evidence(manifest, archived);
            // The database hash is taken after the restore and all writes, and is kept in the
            // Imported status.
            var databaseHash = await FileHashAsync(_store.Paths.DatabasePath, token);
            // The evidence is written before the state becomes Imported. ReadImportedEvidenceAsync
            // only looks for it once the state is Imported or Activated.
            await WriteFileAsync(EvidencePath, _store.DataProtector.Protect(JsonSerializer.SerializeToUtf8Bytes(evidence, Json)), token);
            await using (var gate = await HubGate.LockAsync(token))
            {
                var status = await HubGate.ReadLockedAsync(token);
                // Record equality: the whole retirement must match the one recorded at
                // ImportPending.
                if (status.State != ReplacementPcHubState.ImportPending || status.Retirement != retirement)
                    throw new InvalidOperationException("Handover state changed during import. Recovery is required.");
                await HubGate.WriteLockedAsync(new ReplacementPcHubStatus(ReplacementPcHubState.Imported, manifest.Destination, retirement, databaseHash), token);
            }
            return evidence;
        }
        finally { if (File.Exists(backup)) File.Delete(backup); }
    }

    /// <summary>
    /// Activates the imported replacement named by the confirmation once its import evidence and
    /// LAN identity still match; activating an already activated hub again does nothing.
    /// </summary>
    public async Task ActivateImportedAsync(ReplacementPcConfirmation confirmation, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(confirmation);
        await _stopAndDrain();
        await using var offline = HubGate.AcquireOfflineLease();
        // This read throws unless the hub is Imported or Activated.
        var retirement = (await ReadImportedEvidenceAsync(token)).Retirement;
        if (confirmation != Confirmation(retirement))
            throw new InvalidOperationException("Confirm activation of this exact imported hub.");
        // A missing device-id key blocks activation just as a changed one does.
        if (!(await _identity.ReadAsync(token)).TryGetValue(DeviceIdKey, out var deviceId) || deviceId != retirement.SourceDeviceId)
            throw new InvalidDataException("The imported LAN identity is missing or changed. Activation is blocked.");
        await using var gate = await HubGate.LockAsync(token);
        var status = await HubGate.ReadLockedAsync(token);
        if (status.Retirement != retirement || status.State is not (ReplacementPcHubState.Imported or ReplacementPcHubState.Activated))
            throw new InvalidOperationException("Only this exact imported replacement can be activated.");
        // An already Activated hub is left unchanged, so repeating activation does nothing.
        if (status.State == ReplacementPcHubState.Imported)
            await HubGate.WriteLockedAsync(status with { State = ReplacementPcHubState.Activated }, token);
    }

    /// <summary>
    /// Reads the protected import evidence of an imported or activated replacement; it must belong
    /// to the handover recorded in the hub state.
    /// </summary>
    public async Task<ReplacementPcHandoverEvidence> ReadImportedEvidenceAsync(CancellationToken token = default)
    {
        var status = await HubGate.ReadStatusAsync(token);
        if (status.State is not (ReplacementPcHubState.Imported or ReplacementPcHubState.Activated))
            throw new InvalidOperationException("This profile holds no completed handover import.");
        WorkspaceBackupArchive.RejectReparseAncestors(EvidencePath);
        byte[] bytes;
        await using (var input = new FileStream(EvidencePath, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            // The evidence carries the snapshot, so it is bounded by the manifest limit plus 4096
            // bytes. That total still fits the int cast below.
            if (input.Length > MaximumManifest + 4096) throw new InvalidDataException("Import evidence is too large.");
            bytes = new byte[(int)input.Length];
            await input.ReadExactlyAsync(bytes, token);
        }
        try
        {
            // Only NoOpLocalDataProtector skips the check that the bytes carry protection.
            if (_store.DataProtector is not NoOpLocalDataProtector && !_store.DataProtector.IsProtected(bytes))
                throw new InvalidDataException("Import evidence protection is missing.");
            var evidence = JsonSerializer.Deserialize<ReplacementPcHandoverEvidence>(_store.DataProtector.Unprotect(bytes), Json)
                ?? throw new InvalidDataException("Empty import evidence.");
            // The evidence must carry exactly the retirement recorded in the hub status.
            if (evidence.Retirement is null || evidence.OriginalSnapshot is null || evidence.Retirement != status.Retirement)
                throw new InvalidDataException("Import evidence does not belong to this hub's handover.");
            return evidence;
        }
        catch (Exception exception) when (exception is JsonException or CryptographicException)
        {
            throw new InvalidDataException("Import evidence is unreadable.", exception);
        }
    }

    /// <summary>
    /// Verifies the header, the manifest and every asset against the manifest's lengths and
    /// hashes; the workspace backup is copied to backupCopy when one is given. A wrong password or
    /// any changed byte fails before anything is returned.
    /// </summary>
    private static async Task<Package> ReadPackageAsync(string path, string password, string? backupCopy, CancellationToken token)
    {
        if (password is null || password.Length < 12)
            throw new ArgumentException("Enter the handover password of at least 12 characters.");
        if (!Path.IsPathFullyQualified(path))
            throw new ArgumentException("An absolute package path is required.");
        path = Path.GetFullPath(path);
        WorkspaceBackupArchive.RejectReparseAncestors(path);
        using var archive = ZipFile.OpenRead(path);
        try
        {
            // Names must be unique so that each name looked up below resolves to exactly one
            // entry.
            if (archive.Entries.Select(entry => entry.FullName).Distinct(StringComparer.Ordinal).Count() != archive.Entries.Count)
                throw new InvalidDataException("Handover package has duplicate entries.");
            var headerEntry = RequiredEntry(archive, "handover.json");
            if (headerEntry.Length > MaximumHeader) throw new InvalidDataException("Handover package header is too large.");
            Header? header;
            await using (var input = headerEntry.Open())
                header = await JsonSerializer.DeserializeAsync<Header>(input, Json, token);
            // The header is read unencrypted. It only names the version, the transfer id and the
            // manifest's length (1 to 256 MiB) and hash.
            if (header is not { Version: PackageVersion } || header.TransferId == Guid.Empty ||
                header.ManifestLength is <= 0 or > MaximumManifest || !IsHash(header.ManifestSha256))
                throw new InvalidDataException("Unsupported handover package.");
            using var manifestBytes = new MemoryStream();
            await using (var input = RequiredEntry(archive, "manifest.bin").Open())
                await ReplacementPcHandoverAssetCipher.VerifyAndCopyAsync(input, manifestBytes, password,
                    Context(header.TransferId, "manifest"), header.ManifestLength, header.ManifestSha256, token);
            var manifest = JsonSerializer.Deserialize<Manifest>(manifestBytes.ToArray(), Json)
                ?? throw new InvalidDataException("Empty handover manifest.");
            var retirement = manifest.Retirement;
            // These checks tie the manifest to the header's transfer, to its own destination, and
            // to the LAN identity it carries.
            if (manifest.Version != PackageVersion || retirement is null || manifest.Destination is null ||
                manifest.Policy is null || manifest.OriginalSnapshot is null || manifest.Assets is null || manifest.Identity is null ||
                retirement.TransferId != header.TransferId ||
                manifest.Destination.InstallationId == Guid.Empty ||
                manifest.Destination.InstallationId != retirement.DestinationInstallationId ||
                !Path.IsPathFullyQualified(manifest.Destination.OutputRoot) ||
                string.IsNullOrEmpty(retirement.SourceDeviceId) ||
                ReplacementPcIdentityPolicy.Copy(manifest.Identity)[DeviceIdKey] != retirement.SourceDeviceId ||
                archive.Entries.Count != manifest.Assets.Count + 2)
                throw new InvalidDataException("Handover manifest scope is invalid.");
            byte[]? certificate = null;
            var backupFound = false;
            var access = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            var reservations = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var asset in manifest.Assets)
            {
                if (asset is null || string.IsNullOrEmpty(asset.Name) || !names.Add(asset.Name) ||
                    asset.Entry is not { Length: 17 } || !asset.Entry.StartsWith("assets/", StringComparison.Ordinal) ||
                    asset.Length < 0 || !IsHash(asset.Sha256))
                    throw new InvalidDataException("Handover package has an invalid asset record.");
                await using var input = RequiredEntry(archive, asset.Entry).Open();
                var context = Context(retirement.TransferId, asset.Name);
                if (asset.Name == BackupName)
                {
                    // Without backupCopy, the backup is still decrypted and verified but
                    // discarded. CreateNew fails rather than overwrite an existing file.
                    await using (var output = backupCopy is null ? Stream.Null : new FileStream(backupCopy, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        await ReplacementPcHandoverAssetCipher.VerifyAndCopyAsync(input, output, password, context, asset.Length, asset.Sha256, token);
                    // Asset names are unique, so only one backup entry can set this, and only when
                    // its hash matches the retirement.
                    backupFound = asset.Sha256 == retirement.BackupSha256;
                    continue;
                }
                // Size is bounded before decrypting into memory. Only the backup is exempt,
                // because it streams to a file.
                if (asset.Length > MaximumSmallAsset) throw new InvalidDataException("A handover asset is too large.");
                using var buffer = new MemoryStream();
                await ReplacementPcHandoverAssetCipher.VerifyAndCopyAsync(input, buffer, password, context, asset.Length, asset.Sha256, token);
                if (asset.Name == CertificateName) certificate = buffer.ToArray();
                else if (asset.Name.StartsWith(AccessPrefix, StringComparison.Ordinal)) access.Add(asset.Name[AccessPrefix.Length..], buffer.ToArray());
                else if (asset.Name.StartsWith(ReservationPrefix, StringComparison.Ordinal)) reservations.Add(asset.Name[ReservationPrefix.Length..], buffer.ToArray());
                else throw new InvalidDataException("Handover package has an unknown asset.");
            }
            if (!backupFound || certificate is null || Hash(certificate) != retirement.CertificateSha256)
                throw new InvalidDataException("Handover package lacks its retired workspace backup or LAN certificate.");
            ReplacementPcPortablePolicyValidation.Validate(manifest.Policy, access);
            ReplacementPcReservationEvidenceArchive.Validate(reservations);
            return new Package(manifest, certificate, access, reservations);
        }
        catch (Exception exception) when (exception is JsonException or CryptographicException or EndOfStreamException)
        {
            throw new InvalidDataException("The handover package is damaged or changed, or the password is wrong.", exception);
        }
    }

    /// <summary>
    /// ToDictionary throws on duplicate asset names, which ReadPackageAsync already rejects.
    /// </summary>
    private static ReplacementPcHandoverEvidence Evidence(Manifest manifest, string? archivedReservationRoot) =>
        new(manifest.Retirement, manifest.OriginalSnapshot)
        {
            PortablePolicy = manifest.Policy,
            ArchivedReservationFileCount = manifest.Assets.Count(asset => asset.Name.StartsWith(ReservationPrefix, StringComparison.Ordinal)),
            ArchivedReservationRoot = archivedReservationRoot,
            PreservedEvidenceFiles = manifest.Assets.ToDictionary(asset => asset.Name, asset => asset.Sha256, StringComparer.Ordinal)
        };

    private static ReplacementPcConfirmation Confirmation(ReplacementPcRetirement retirement) =>
        new(retirement.TransferId, retirement.DestinationInstallationId, retirement.SourceDeviceId);

    /// <summary>
    /// Binds each encrypted entry to this transfer and its own name, so entries cannot be swapped
    /// within a package or between packages.
    /// </summary>
    private static string Context(Guid transferId, string name) => $"LANBEVIA-HANDOVER-{PackageVersion}\0{transferId:N}\0{name}";

    private static async Task WriteEntryAsync(ZipArchive archive, string entry, Stream source, string password, string context, CancellationToken token)
    {
        await using var output = archive.CreateEntry(entry, CompressionLevel.NoCompression).Open();
        await ReplacementPcHandoverAssetCipher.EncryptAsync(source, output, password, context, token);
    }

    private static ZipArchiveEntry RequiredEntry(ZipArchive archive, string name) =>
        archive.GetEntry(name) ?? throw new InvalidDataException("A handover package entry is missing.");

    private static async Task<byte[]> ReadSmallFileAsync(string path, CancellationToken token)
    {
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (input.Length > MaximumSmallAsset) throw new InvalidDataException("A handover file is too large.");
        // The cast is in range because the length was bounded to 16 MiB just above.
        var bytes = new byte[(int)input.Length];
        await input.ReadExactlyAsync(bytes, token);
        return bytes;
    }

    /// <summary>
    /// Writes through a flushed temporary file and a move, so the target holds either its old
    /// bytes or all of the new ones.
    /// </summary>
    private static async Task WriteFileAsync(string path, byte[] bytes, CancellationToken token)
    {
        WorkspaceBackupArchive.RejectReparseAncestors(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // WriteThrough and Flush(true) push the bytes to disk before the move publishes them.
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                await output.WriteAsync(bytes, token);
                output.Flush(true);
            }
            // Cancelling here leaves the target untouched. The temporary file is deleted in
            // finally.
            token.ThrowIfCancellationRequested();
            // Unlike the package export, this replaces an existing target, which lets a resumed
            // import rewrite its files.
            File.Move(temporary, path, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    private static async Task<string> FileHashAsync(string path, CancellationToken token)
    {
        WorkspaceBackupArchive.RejectReparseAncestors(path);
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(await SHA256.HashDataAsync(input, token));
    }

    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>
    /// A SHA-256 digest is 32 bytes, so 64 hex digits. Either letter case passes this check.
    /// </summary>
    private static bool IsHash(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);

    private sealed record Header(int Version, Guid TransferId, long ManifestLength, string ManifestSha256);

    private sealed record PackageAsset(string Name, string Entry, long Length, string Sha256);

    private sealed record Manifest(
        int Version,
        ReplacementPcRetirement Retirement,
        ReplacementPcDestination Destination,
        Dictionary<string, string> Identity,
        ReplacementPcPortablePolicy Policy,
        LANBEVIADataSet OriginalSnapshot,
        IReadOnlyList<PackageAsset> Assets);

    private sealed record Package(
        Manifest Manifest,
        byte[] Certificate,
        Dictionary<string, byte[]> Access,
        Dictionary<string, byte[]> Reservations);
}
