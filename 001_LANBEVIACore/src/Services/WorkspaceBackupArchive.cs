/*
 * Packs a workspace's dataset and the files it references into a ZIP archive, and restores such
 * archives, or an older plain-entry layout, back into the workspace. Each archive entry is a
 * sequence of protected, numbered frames. Creation validates the dataset, streams each source
 * through WriteProtectedAsync, then writes a protected snapshot listing every asset. Restore
 * verifies every frame and hash into a staging folder and rebases stored paths. PublishAsync then
 * swaps four prepared folder generations into place before writing the database, guarded by an
 * on-disk journal that RecoverPublicationCoreAsync uses to roll back or finish an interrupted
 * publication.
 */
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.IO.Compression;

namespace LANBEVIA.Core.Services;

public sealed partial class WorkspaceBackupArchive
{
    /// <summary>
    /// Nine bytes at offsets 0–8 of every clear envelope; ReadProtectedAsync rejects any decrypted
    /// frame that does not begin with them.
    /// </summary>
    private static readonly byte[] EnvelopeMagic = "DSIGNBKP3"u8.ToArray();
    /// <summary>
    /// Web defaults shape the header, snapshot, journal and the bytes hashed by Context, so
    /// changing them changes every context hash and earlier archives would fail their frame checks.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Case-insensitive on Windows and exact elsewhere; PublicationGates also uses it, so two
    /// spellings of one Windows database path share a gate.
    /// </summary>
    private static readonly StringComparer PathComparer = OperatingSystem.IsWindows()
        ? StringComparer.OrdinalIgnoreCase
        : StringComparer.Ordinal;
    private readonly JsonDocumentStore _store;
    /// <summary>
    /// Device-bound protector for the journal, recovery archives and device-mode backups; drafts on
    /// disk are always re-protected with it, even when the archive itself uses a password.
    /// </summary>
    private readonly ILocalDataProtector _protector;
    /// <summary>
    /// Plaintext bytes per frame and the read buffer size; a protected frame may exceed it by at
    /// most 4096 bytes before it is rejected.
    /// </summary>
    private const int BlockSize = 1024 * 1024;
    /// <summary>
    /// Clear-size cap of 134,217,728 bytes for snapshot JSON, the legacy store, the committed
    /// database and recovery metadata; bounded reads allow 4096 extra bytes for protection.
    /// </summary>
    private const int MaximumSnapshot = 128 * 1024 * 1024;
    /// <summary>
    /// Drafts are held whole in memory while they are validated and re-protected, so they get a
    /// smaller 16 MiB cap.
    /// </summary>
    private const int MaximumDraft = 16 * 1024 * 1024;
    /// <summary>
    /// 107,374,182,400 bytes per file; the L suffix keeps the product in long, since it overflows
    /// int.
    /// </summary>
    private const long MaximumAsset = 100L * 1024 * 1024 * 1024;
    private const int MaximumJournal = 64 * 1024;
    /// <summary>
    /// Written into every journal and required verbatim by RecoverPublicationCoreAsync, so a
    /// journal carrying any other value is rejected.
    /// </summary>
    private const string JournalContext = "GARRILIN-RESTORE-PUBLICATION-1";
    /// <summary>
    /// Root folders that a restore replaces wholesale. Their order fixes the first three
    /// Publications and so indices 0–2 of the journal's Generations; the content folder is index 3.
    /// </summary>
    private static readonly string[] ActiveGroups =
    [
        "signing-drafts",
        "signature-manifests",
        "audit"
    ];
    /// <summary>
    /// One gate per full database path for the whole process, shared by every instance and by the
    /// static RunWhenRestoreResolvedAsync.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> PublicationGates = new(PathComparer);

    public WorkspaceBackupArchive(JsonDocumentStore store, ILocalDataProtector protector)
    {
        _store = store;
        _protector = protector;
        MissingFiles = [];
    }

    /// <summary>
    /// The journal's existence marks a publication that has started but is not yet rolled back or
    /// cleaned up; it is one fixed file for every batch.
    /// </summary>
    private string JournalPath => Path.Combine(Path.GetFullPath(_store.Paths.RootFolder), "backups", "restore-publication.bin");
    private SemaphoreSlim PublicationGate => PublicationGates.GetOrAdd(Path.GetFullPath(_store.Paths.DatabasePath), _ => new SemaphoreSlim(1, 1));
    /// <summary>
    /// True while a journal file exists; throws InvalidDataException if any ancestor of the journal
    /// path is a link or junction.
    /// </summary>
    public bool HasPendingRestorePublication
    {
        get
        {
            RejectReparseAncestors(JournalPath);
            return Exists(JournalPath);
        }
    }

    /// <summary>
    /// After CreateAsync, the source paths absent at backup time; after a restore, the original
    /// paths that could not be placed. A failed restore leaves the earlier value.
    /// </summary>
    public IReadOnlyList<string> MissingFiles { get; private set; }

    /// <summary>
    /// Runs operation only when no restore journal exists and skips it silently otherwise. It takes
    /// asset ownership for the database path and then the publication gate, the order the instance
    /// methods use, and holds both while operation runs.
    /// </summary>
    public static async Task RunWhenRestoreResolvedAsync(
        LANBEVIAPathPolicy paths,
        Func<Task> operation,
        CancellationToken cancellationToken = default)
    {
        await using var ownership = await DocumentAssetTransaction.AcquireForPathAsync(paths.DatabasePath, cancellationToken).ConfigureAwait(false);
        var gate = PublicationGates.GetOrAdd(Path.GetFullPath(paths.DatabasePath), _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Built from paths directly because a static method has no JournalPath; it must stay
            // identical to that property.
            var journal = Path.Combine(Path.GetFullPath(paths.RootFolder), "backups", "restore-publication.bin");
            RejectReparseAncestors(journal);
            if (!Exists(journal)) await operation().ConfigureAwait(false);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Writes a new archive to destination, which must not already exist. Without a password every
    /// frame uses the device protector; with one, a key derived from a fresh 16-byte salt stored in
    /// the header.
    /// </summary>
    public async Task CreateAsync(
        string destination,
        string? password = null,
        CancellationToken cancellationToken = default)
    {
        // Without ownership, acquire it, repeat the call on a store copy that carries it, and copy
        // that run's MissingFiles back to this instance.
        if (!_store.HasAssetOwnership)
        {
            await using var ownership = await _store.AcquireAssetOwnershipAsync(cancellationToken);
            var archive = new WorkspaceBackupArchive(_store.WithAssetOwnership(ownership), _protector);
            await archive.CreateAsync(destination, password, cancellationToken);
            MissingFiles = archive.MissingFiles;
            return;
        }
        // Settles any interrupted restore first, so the dataset and folders read below are a
        // finished generation rather than a half-moved one.
        await RecoverPendingRestoreAsync(cancellationToken);
        var data = await _store.LoadAsync(cancellationToken);
        ValidateData(data);
        // Device mode stores an empty salt; password mode stores 16 random bytes as base64, which
        // restore decodes to derive the same key.
        var header = NewHeader(
            password is null ? "device" : "password",
            password is null ? [] : RandomNumberGenerator.GetBytes(16));
        // Disposal at the end of the method zeroes the derived key.
        using var portable = password is null
            ? null
            : new PasswordProtector(password, Convert.FromBase64String(header.Salt));
        var protection = portable as ILocalDataProtector ?? _protector;
        // Sorted so entry numbers follow path order, giving the same numbering for the same set of
        // paths.
        var sources = Sources(data).OrderBy(path => path, PathComparer).ToArray();
        // Absent sources are recorded in the snapshot rather than failing, except for unsynced
        // queue payloads and recurring originals, which throw below before any archive file is
        // created.
        MissingFiles = sources.Where(path => !Exists(path)).ToArray();
        if (data.SyncQueue.Any(item => item.State is not SyncState.Synced &&
            !string.IsNullOrWhiteSpace(item.PayloadPath) &&
            !Exists(item.PayloadPath!)))
            throw new IOException("A queued signed file is missing. Repair it before creating a backup.");
        if (data.RecurringWeekSnapshots.Any(item => !Exists(item.Template.UnsignedCopyPath)))
            throw new IOException("A published weekly original is missing. Repair it before creating a backup.");
        // The archive is built beside destination under a random .tmp name; the finally block
        // deletes it after any failure.
        var temporary = TemporaryArchive(destination);
        try
        {
            using (var archive = ZipFile.Open(temporary, ZipArchiveMode.Create))
            {
                await WriteHeaderAsync(archive, header, cancellationToken);
                var assets = new List<BackupAsset>();
                // Only sources present now are opened; those counted missing above produce no
                // entry.
                foreach (var source in sources.Where(Exists))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Re-checked just before opening, so a link created after Sources ran is still
                    // refused.
                    RejectReparseAncestors(source);
                    // Paths under the root keep their relative form, e.g. root/signed/a.pdf
                    // becomes signed/a.pdf. A path outside the root starts with .. and fails
                    // IsAllowedRelative; as the fourth asset, /other/a.pdf becomes
                    // external/000003/a.pdf.
                    var relative = Path.GetRelativePath(Path.GetFullPath(_store.Paths.RootFolder), source).Replace('\\', '/');
                    if (!IsAllowedRelative(relative)) relative = $"external/{assets.Count:D6}/{LANBEVIAPathPolicy.SanitizePathSegment(Path.GetFileName(source))}";
                    // Sequential names such as files/000000.bin, exactly the 16-character form
                    // IsAssetEntry demands on restore.
                    var entryName = $"files/{assets.Count:D6}.bin";
                    // Draft bytes are unwrapped from device protection before archiving and
                    // re-wrapped with the device protector on restore, so inside the archive they
                    // sit under the archive's protection only.
                    var draft = IsDraftPath(relative);
                    await using var input = OpenRead(source);
                    Stream clear = input;
                    if (draft)
                    {
                        // The raw limit leaves 4096 bytes for protector overhead; the decrypted
                        // size is checked against MaximumDraft separately.
                        var raw = await ReadBoundedAsync(input, MaximumDraft + 4096, cancellationToken);
                        var bytes = _protector.IsProtected(raw) ? _protector.Unprotect(raw) : raw;
                        if (bytes.Length > MaximumDraft) throw new InvalidDataException("Signing draft is too large.");
                        ValidateDraft(bytes, relative);
                        clear = new MemoryStream(bytes);
                    }
                    await using var output = archive.CreateEntry(entryName, CompressionLevel.Fastest).Open();
                    // The context ties every frame to this archive's header and entry name, so
                    // frames moved to another entry or archive fail verification.
                    var result = await WriteProtectedAsync(clear, output, protection, Context(header, "asset:" + entryName), cancellationToken);
                    // For each unsynced queue item whose payload is this file, a recorded
                    // PayloadHash must equal the hash of the bytes just written; a mismatch aborts
                    // the backup.
                    foreach (var queued in data.SyncQueue.Where(item =>
                        item.State is not SyncState.Synced &&
                        !string.IsNullOrWhiteSpace(item.PayloadPath) &&
                        PathComparer.Equals(Path.GetFullPath(item.PayloadPath!), source)))
                        if (!string.IsNullOrWhiteSpace(queued.PayloadHash) &&
                            !string.Equals(queued.PayloadHash, result.Hash, StringComparison.OrdinalIgnoreCase))
                            throw new IOException("A queued signed file changed during backup. Retry when signing and sync are idle.");
                    await clear.DisposeAsync();
                    // Length and hash describe the clear bytes that were framed, which for a draft
                    // are the decrypted JSON.
                    assets.Add(new BackupAsset(source, relative, entryName, result.Length, result.Hash, draft));
                }
                // Written after all assets: the dataset, the original root used later for
                // rebasing, every asset record and the missing list.
                var snapshotBytes = JsonSerializer.SerializeToUtf8Bytes(
                    new BackupSnapshot(data, Path.GetFullPath(_store.Paths.RootFolder), assets, MissingFiles),
                    JsonOptions);
                if (snapshotBytes.Length > MaximumSnapshot) throw new InvalidDataException("Backup snapshot is too large.");
                await using var manifest = archive.CreateEntry("snapshot.bin", CompressionLevel.Fastest).Open();
                using var snapshotStream = new MemoryStream(snapshotBytes);
                await WriteProtectedAsync(snapshotStream, manifest, protection, Context(header, "snapshot"), cancellationToken);
            }
            // Runs after the using block has closed the ZIP, so destination appears only when
            // complete; an existing destination makes the move throw.
            File.Move(temporary, destination, overwrite: false);
        }
        finally { if (Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Builds a device-protected evidence archive of whatever can be read. Damaged-data or
    /// recoverable IO errors while loading are recorded in load instead of thrown, and the database
    /// file plus every file in the listed folders are still copied; permission failures propagate.
    /// </summary>
    public async Task CreateRecoverySafetyAsync(
        string destination,
        CancellationToken cancellationToken = default)
    {
        if (!_store.HasAssetOwnership)
        {
            await using var ownership = await _store.AcquireAssetOwnershipAsync(cancellationToken);
            var archive = new WorkspaceBackupArchive(_store.WithAssetOwnership(ownership), _protector);
            await archive.CreateRecoverySafetyAsync(destination, cancellationToken);
            return;
        }
        await RecoverPendingRestoreAsync(cancellationToken);
        var load = new List<string>();
        LANBEVIADataSet? data;
        try
        {
            data = await _store.LoadAsync(cancellationToken);
            ValidateData(data);
        }
        catch (Exception exception) when (IsDamagedData(exception) || IsRecoverableReadError(exception))
        {
            data = null;
            load.Add(exception.Message);
        }
        // The database file is included even when it could not be parsed.
        var sources = new HashSet<string>(PathComparer)
        {
            Path.GetFullPath(_store.Paths.DatabasePath)
        };
        if (data is not null) sources.UnionWith(Sources(data));
        // Folder trees are added whether or not the dataset loaded, so files no record points at
        // are captured too.
        foreach (var folder in new[] { "working", "sync-queue", "signed", "pending-output", "restored-content", "signing-drafts", "signature-manifests", "audit", "sync-conflicts" })
            sources.UnionWith(TreeFiles(Path.Combine(_store.Paths.RootFolder, folder)));
        // Recovery archives carry an empty salt and always use the device protector.
        var header = NewHeader("device-recovery", []);
        var temporary = TemporaryArchive(destination);
        try
        {
            using (var archive = ZipFile.Open(temporary, ZipArchiveMode.Create))
            {
                await WriteHeaderAsync(archive, header, cancellationToken);
                var assets = new List<RecoveryAsset>();
                foreach (var source in sources.OrderBy(path => path, PathComparer))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    RejectReparseAncestors(source);
                    var entry = $"evidence/{assets.Count:D6}.bin";
                    System.IO.FileStream input;
                    // A file that cannot be opened gets a record holding the error and no ZIP
                    // entry.
                    try { input = OpenRead(source); }
                    catch (Exception exception) when (IsRecoverableReadError(exception))
                    {
                        assets.Add(new RecoveryAsset(source, entry, exception.Message));
                        continue;
                    }
                    await using (input)
                    await using (var output = archive.CreateEntry(entry, CompressionLevel.Fastest).Open())
                    {
                        string? error = null;
                        // The callback ends reading at a recoverable read error and keeps its
                        // message; WriteProtectedAsync still writes a final frame for the bytes
                        // read so far, so a partly read file yields a valid, shorter entry.
                        await WriteProtectedAsync(
                            input,
                            output,
                            _protector,
                            Context(header, "evidence:" + entry),
                            cancellationToken,
                            message => error = message);
                        assets.Add(new RecoveryAsset(source, entry, error));
                    }
                }
                var metadata = JsonSerializer.SerializeToUtf8Bytes(
                    new { assets, load }, JsonOptions);
                if (metadata.Length > MaximumSnapshot)
                    throw new InvalidDataException("Recovery evidence metadata is too large.");
                await using var recovery = archive.CreateEntry("recovery.bin").Open();
                using var metadataStream = new MemoryStream(metadata);
                await WriteProtectedAsync(
                    metadataStream, recovery, _protector,
                    Context(header, "recovery"), cancellationToken);
            }
            File.Move(temporary, destination, overwrite: false);
        }
        finally { if (Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Lets a caller learn whether to ask for a password before calling RestoreAsync.
    /// </summary>
    public static bool RequiresPassword(string path)
    {
        RejectReparseAncestors(path);
        using var archive = ZipFile.OpenRead(path);
        return ReadHeader(archive).Mode == "password";
    }

    /// <summary>
    /// Restores an archive made by CreateAsync. Every asset is decrypted, bounded by its recorded
    /// length and hash-checked into a fresh staging folder before anything in the workspace
    /// changes. beforePublish runs after staging and before the journal is written.
    /// </summary>
    public async Task RestoreAsync(
        string path,
        string? password = null,
        CancellationToken cancellationToken = default,
        Func<CancellationToken, Task>? beforePublish = null)
    {
        await RecoverPendingRestoreAsync(cancellationToken);
        RejectReparseAncestors(path);
        using var archive = ZipFile.OpenRead(path);
        // Rejects duplicate names and more than 100,002 entries before any entry is looked up by
        // name.
        ValidateEntries(archive);
        var header = ReadHeader(archive);
        // Password archives need a password; device archives ignore a supplied one.
        if (header.Mode == "password" && password is null) throw new CryptographicException("The backup password is required.");
        using var portable = header.Mode == "password" ? new PasswordProtector(password!, Convert.FromBase64String(header.Salt)) : null;
        var protection = portable as ILocalDataProtector ?? _protector;
        BackupSnapshot snapshot;
        using var snapshotBytes = new MemoryStream();
        await using (var input = RequiredEntry(archive, "snapshot.bin").Open())
            await ReadProtectedAsync(input, snapshotBytes, protection, Context(header, "snapshot"), MaximumSnapshot, cancellationToken);
        // Malformed JSON and a null result both surface as InvalidDataException.
        try { snapshot = JsonSerializer.Deserialize<BackupSnapshot>(snapshotBytes.ToArray(), JsonOptions) ?? throw new InvalidDataException("Backup snapshot is invalid."); }
        catch (JsonException exception) { throw new InvalidDataException("Backup snapshot is invalid.", exception); }
        // Dataset records and every asset record are checked before any asset entry is read.
        ValidateSnapshot(snapshot);
        // The batch id names both the staging folder and the restored-content folder.
        var batch = Guid.NewGuid().ToString("N");
        var staging = CreateStaging(batch);
        // Set when publication failed and its rollback failed too; staging then holds generations
        // the journal still refers to.
        var retainStaging = false;
        try
        {
            var verified = new List<StagedAsset>();
            foreach (var asset in snapshot.Assets)
            {
                var staged = Path.Combine(staging, "assets", verified.Count.ToString("D6"));
                Directory.CreateDirectory(Path.GetDirectoryName(staged)!);
                await using var input = RequiredEntry(archive, asset.Entry).Open();
                (long length, string hash) result;
                // Drafts are capped at the smaller of the recorded length and MaximumDraft,
                // validated against their path and re-protected with the device protector before
                // staging.
                if (asset.ProtectedDraft)
                {
                    using var clear = new MemoryStream();
                    result = await ReadProtectedAsync(input, clear, protection, Context(header, "asset:" + asset.Entry), Math.Min(asset.Length, MaximumDraft), cancellationToken);
                    var bytes = clear.ToArray();
                    ValidateDraft(bytes, asset.RelativePath);
                    await File.WriteAllBytesAsync(staged, _protector.Protect(bytes), cancellationToken);
                }
                else
                {
                    await using var output = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    // The recorded length caps the bytes accepted, so an entry carrying more data
                    // than its record fails inside ReadProtectedAsync.
                    result = await ReadProtectedAsync(input, output, protection, Context(header, "asset:" + asset.Entry), asset.Length, cancellationToken);
                }
                // The frames' final record already proved internal consistency; this ties the
                // result to the snapshot's record of the source file.
                if (result.length != asset.Length || !string.Equals(result.hash, asset.Hash, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("A backup file did not pass checksum verification.");
                verified.Add(new StagedAsset(asset, staged));
            }
            try
            {
                await PublishAsync(snapshot, verified, staging, batch, beforePublish, cancellationToken);
            }
            catch (AggregateException)
            {
                retainStaging = true;
                throw;
            }
        }
        finally { if (!retainStaging && !Exists(JournalPath)) DeleteStaging(staging); }
    }

    /// <summary>
    /// Restores the older layout: a store JSON entry, device-protected or clear, plus plain ZIP
    /// entries named by workspace-relative paths. Hashes are computed from the staged files, and
    /// the snapshot gets an empty original root so RebaseText falls back to suffix matching.
    /// </summary>
    public async Task RestoreLegacyAsync(
        string path,
        CancellationToken cancellationToken = default,
        Func<CancellationToken, Task>? beforePublish = null)
    {
        await RecoverPendingRestoreAsync(cancellationToken);
        RejectReparseAncestors(path);
        using var archive = ZipFile.OpenRead(path);
        ValidateEntries(archive);
        byte[] payload;
        await using (var input = RequiredEntry(archive, "lanbevia-store.json").Open())
            payload = await ReadBoundedAsync(input, MaximumSnapshot + 4096, cancellationToken);
        JsonObject root;
        LANBEVIADataSet data;
        try
        {
            var bytes = _protector.IsProtected(payload) ? _protector.Unprotect(payload) : payload;
            if (bytes.Length > MaximumSnapshot) throw new InvalidDataException("Legacy snapshot is too large.");
            root = JsonNode.Parse(bytes) as JsonObject ?? throw new InvalidDataException("Legacy backup must contain a database object.");
            data = root.Deserialize<LANBEVIADataSet>(JsonOptions) ?? throw new InvalidDataException("Legacy database is invalid.");
            ValidateData(data);
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            throw new InvalidDataException("Legacy database is invalid or damaged.", exception);
        }

        var batch = Guid.NewGuid().ToString("N");
        var staging = CreateStaging(batch);
        var retainStaging = false;
        try
        {
            var verified = new List<StagedAsset>();
            var assets = new List<BackupAsset>();
            foreach (var entry in archive.Entries.Where(entry =>
                         entry.FullName != "lanbevia-store.json" && !entry.FullName.EndsWith('/')))
            {
                // Each name must pass IsAllowedRelative and must not fall under external/, and the
                // ZIP's declared length must be within MaximumAsset.
                if (!IsAllowedRelative(entry.FullName) || entry.FullName.StartsWith("external/", StringComparison.Ordinal) || entry.Length > MaximumAsset)
                    throw new InvalidDataException("Legacy backup contains an unsupported file path.");
                var staged = Path.Combine(staging, "assets", assets.Count.ToString("D6"));
                Directory.CreateDirectory(Path.GetDirectoryName(staged)!);
                await using var input = entry.Open();
                var draft = IsDraftPath(entry.FullName);
                long length;
                string hash;
                if (draft)
                {
                    var raw = await ReadBoundedAsync(input, MaximumDraft + 4096, cancellationToken);
                    var bytes = _protector.IsProtected(raw) ? _protector.Unprotect(raw) : raw;
                    ValidateDraft(bytes, entry.FullName);
                    length = bytes.Length;
                    hash = Convert.ToHexString(SHA256.HashData(bytes));
                    await File.WriteAllBytesAsync(staged, _protector.Protect(bytes), cancellationToken);
                }
                else
                {
                    // Other entries are copied straight to staging, then measured and hashed from
                    // the staged copy.
                    await using (var output = File.Open(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        await input.CopyToAsync(output, cancellationToken);
                    length = new FileInfo(staged).Length;
                    await using var saved = OpenRead(staged);
                    hash = Convert.ToHexString(await SHA256.HashDataAsync(saved, cancellationToken));
                }
                // The entry name serves as original path, relative path and entry, so mapping
                // lookups match only paths stored in exactly that form.
                var asset = new BackupAsset(entry.FullName, entry.FullName, entry.FullName, length, hash, draft);
                assets.Add(asset);
                verified.Add(new StagedAsset(asset, staged));
            }
            var snapshot = new BackupSnapshot(data, string.Empty, assets, []);
            // Legacy mode skips the files/NNNNNN.bin rule, since entry names here are workspace
            // paths.
            ValidateSnapshot(snapshot, legacy: true);
            try
            {
                await PublishAsync(snapshot, verified, staging, batch, beforePublish, cancellationToken);
            }
            catch (AggregateException)
            {
                retainStaging = true;
                throw;
            }
        }
        finally { if (!retainStaging && !Exists(JournalPath)) DeleteStaging(staging); }
    }

    /// <summary>
    /// Turns a verified staging set into a restored dataset and prepared folder generations, then
    /// hands them to PublishJournaledAsync. Drafts return to their canonical place under the root;
    /// every other file goes under restored-content/&lt;batch&gt;.
    /// </summary>
    private async Task PublishAsync(
        BackupSnapshot snapshot,
        List<StagedAsset> verified,
        string staging,
        string batch,
        Func<CancellationToken, Task>? beforePublish,
        CancellationToken token)
    {
        var root = Path.GetFullPath(_store.Paths.RootFolder);
        var content = Path.Combine(root, "restored-content", batch);
        var preparedContent = Path.Combine(staging, "content");
        Directory.CreateDirectory(preparedContent);
        // For batch b, signed/x.pdf maps to root/restored-content/b/signed/x.pdf, while
        // signing-drafts/<id>.json maps to root/signing-drafts/<id>.json.
        var mapping = verified.ToDictionary(
            item => item.Asset.OriginalPath,
            item => IsDraftPath(item.Asset.RelativePath)
                ? Path.Combine(root, item.Asset.RelativePath.Replace('/', Path.DirectorySeparatorChar))
                : Path.Combine(content, item.Asset.RelativePath.Replace('/', Path.DirectorySeparatorChar)),
            PathComparer);
        var missing = new HashSet<string>(snapshot.MissingFiles, PathComparer);

        // Resolution order: the exact original path; then, with a known original root, a folder
        // under it that contains at least one asset; then, for legacy snapshots, the single asset
        // whose relative path ends the stored path.
        string? RebaseText(string? oldPath)
        {
            if (string.IsNullOrWhiteSpace(oldPath)) return oldPath;
            if (mapping.TryGetValue(oldPath, out var mapped)) return mapped;
            var portablePath = oldPath.Replace('\\', '/');
            var oldRoot = snapshot.OriginalRoot.Replace('\\', '/').TrimEnd('/');
            // Forward slashes and case-insensitive matching, so C:\Data\x and c:/data/x both fall
            // under a root of C:\Data.
            if (oldRoot.Length > 0 && portablePath.StartsWith(oldRoot + "/", StringComparison.OrdinalIgnoreCase))
            {
                var relative = portablePath[(oldRoot.Length + 1)..];
                // Covers folder paths such as a conflict's MetadataFolder: sync-conflicts/c1 is
                // accepted when some asset lies below sync-conflicts/c1/.
                if (IsAllowedRelative(relative) && verified.Any(item => item.Asset.RelativePath.StartsWith(relative + "/", StringComparison.Ordinal)))
                    return Path.Combine(content, relative.Replace('/', Path.DirectorySeparatorChar));
            }
            if (oldRoot.Length == 0)
            {
                // SingleOrDefault returns null when nothing matches and throws
                // InvalidOperationException when two assets match, which ends the restore.
                var exactlyOne = verified.SingleOrDefault(item => portablePath.EndsWith("/" + item.Asset.RelativePath, StringComparison.OrdinalIgnoreCase));
                if (exactlyOne is not null) return mapping[exactlyOne.Asset.OriginalPath];
            }
            // Unplaceable paths get a stable placeholder under content/missing named by the hex
            // SHA-256 of the UTF-8 path; no file is created there.
            missing.Add(oldPath);
            return Path.Combine(content, "missing", Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(oldPath))));
        }

        // StoreBaseline is cleared, SignedRootFolder comes from the current installation rather
        // than the backup, and every delivery receipt loses its saved-output time.
        var restored = snapshot.Data with
        {
            StoreBaseline = null,
            SignedRootFolder = (await LoadCurrentOrEmptyAsync(token)).SignedRootFolder,
            Documents = snapshot.Data.Documents.Select(document =>
            {
                var restoredDocument = document with
                {
                    WorkingCopyPath = RebaseText(document.WorkingCopyPath),
                    UnsignedCopyPath = RebaseText(document.UnsignedCopyPath),
                    SignedCopyPath = RebaseText(document.SignedCopyPath)
                };
                // Pending only for signed documents whose signed file was in the backup;
                // ValidateData has ensured SignedCopyPath is non-null for ContainsKey.
                restoredDocument = restoredDocument with { OutputDeliveryPending = document.SignedAt.HasValue &&
                                                         mapping.ContainsKey(document.SignedCopyPath!) };
                return restoredDocument;
            }).ToArray(),
            SyncQueue = snapshot.Data.SyncQueue.Select(item => item with { PayloadPath = RebaseText(item.PayloadPath) }).ToArray(),
            SyncConflicts = snapshot.Data.SyncConflicts.Select(conflict => conflict with
            {
                LocalSnapshotPath = RebaseText(conflict.LocalSnapshotPath),
                RemoteSnapshotPath = RebaseText(conflict.RemoteSnapshotPath),
                MetadataFolder = RebaseText(conflict.MetadataFolder)
            }).ToArray(),
            RecurringWeekSnapshots = snapshot.Data.RecurringWeekSnapshots.Select(item => item with
            {
                Template = item.Template with
                {
                    WorkingCopyPath = RebaseText(item.Template.WorkingCopyPath),
                    UnsignedCopyPath = RebaseText(item.Template.UnsignedCopyPath),
                    SignedCopyPath = RebaseText(item.Template.SignedCopyPath)
                }
            }).ToArray(),
            RecurringWeekOutputs = snapshot.Data.RecurringWeekOutputs.Select(item => item with
            {
                Path = RebaseText(item.Path) ?? item.Path,
                // Superseded-output receipts belong to the source machine and are not restored.
                SupersededOutputs = []
            }).ToArray(),
            RecurringWeekPreviews = snapshot.Data.RecurringWeekPreviews.Select(item => item with
            {
                Path = RebaseText(item.Path) ?? item.Path
            }).ToArray(),
            DeliveryReceipts = snapshot.Data.DeliveryReceipts
                .Select(receipt => receipt with { OutputSavedAt = null })
                .ToArray()
        };
        _protector.Protect(JsonSerializer.SerializeToUtf8Bytes(restored, JsonOptions));

        // Each group gets a prepared folder even when empty, because PublishJournaledAsync throws
        // when a prepared generation is missing.
        foreach (var group in ActiveGroups)
            Directory.CreateDirectory(Path.Combine(staging, "publication", group));
        foreach (var item in verified)
        {
            token.ThrowIfCancellationRequested();
            var asset = item.Asset;
            // Conflict JSON files are rewritten in staging before copying, so embedded paths point
            // at restored locations.
            if (asset.RelativePath.StartsWith("sync-conflicts/", StringComparison.Ordinal) && asset.RelativePath.EndsWith(".json", StringComparison.Ordinal))
            {
                var json = JsonNode.Parse(await File.ReadAllBytesAsync(item.Path, token));
                RebaseJsonPaths(json, path => RebaseText(path) ?? path);
                await File.WriteAllBytesAsync(item.Path, JsonSerializer.SerializeToUtf8Bytes(json, JsonOptions), token);
            }
            // Files in an active group land under staging/publication/<group>, that group's
            // prepared generation; all others go to staging/content.
            var destination = Path.Combine(
                ActiveGroup(asset.RelativePath) is null ? preparedContent : Path.Combine(staging, "publication"),
                asset.RelativePath.Replace('/', Path.DirectorySeparatorChar));
            RejectReparseAncestors(destination);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(item.Path, destination);
        }
        // The whole signing-drafts folder is swapped, so live files there that are not canonical
        // drafts, which backups never carry, are copied forward to survive.
        foreach (var file in TreeFiles(Path.Combine(root, "signing-drafts")))
        {
            var relative = Path.GetRelativePath(root, file).Replace('\\', '/');
            if (!IsDraftPath(relative))
            {
                var destination = Path.Combine(staging, "publication", relative.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Copy(file, destination);
            }
        }
        // Forcing each enumeration throws on a link or junction inside a live group before any
        // folder is moved.
        foreach (var group in ActiveGroups)
        {
            var directory = Path.Combine(root, group);
            RejectReparseAncestors(directory);
            _ = TreeFiles(directory).ToArray();
        }
        RejectReparseAncestors(content);
        RejectReparseAncestors(_store.Paths.DatabasePath);
        // Last point at which the caller can abort with nothing in the workspace changed.
        if (beforePublish is not null) await beforePublish(token);
        await PublishJournaledAsync(restored, batch, token);
        MissingFiles = missing.ToArray();
    }

    public async Task RecoverPendingRestoreAsync(CancellationToken cancellationToken = default)
    {
        await using var ownership = await _store.AcquireAssetOwnershipAsync(cancellationToken);
        var gate = PublicationGate;
        await gate.WaitAsync(cancellationToken);
        try { await RecoverPublicationCoreAsync(cancellationToken); }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Prepared, live and rollback folders for the three groups and then the batch's content
    /// folder. Recovery rebuilds this list from the journal's batch, so its order must match
    /// Generations.
    /// </summary>
    private Publication[] Publications(string batch)
    {
        var root = Path.GetFullPath(_store.Paths.RootFolder);
        var staging = Path.Combine(root, "backups", "restore-" + batch);
        return ActiveGroups
            .Select(group => new Publication(Path.Combine(staging, "publication", group), Path.Combine(root, group), Path.Combine(staging, "rollback", group)))
            .Append(new Publication(Path.Combine(staging, "content"), Path.Combine(root, "restored-content", batch), Path.Combine(staging, "rollback", "content")))
            .ToArray();
    }

    /// <summary>
    /// Stored as protected JSON; DatabaseCommitted becomes true only after the database write
    /// succeeded.
    /// </summary>
    private sealed record RestoreJournal(
        string Context,
        int Version,
        string Root,
        string Batch,
        string? OriginalDatabaseHash,
        string ExpectedSnapshotHash,
        IReadOnlyList<GenerationHashes> Generations,
        bool DatabaseCommitted = false);
    /// <summary>
    /// Original is the live folder's hash before publication, null if it did not exist; Expected is
    /// the prepared folder's hash.
    /// </summary>
    private sealed record GenerationHashes(string? Original, string? Expected);

    /// <summary>
    /// Writes the journal, moves each prepared folder into place while parking any live one, writes
    /// the database, then marks the journal committed. On failure, recovery rolls everything back;
    /// if that also fails, an AggregateException carries both errors and the journal stays.
    /// </summary>
    private async Task PublishJournaledAsync(LANBEVIADataSet restored, string batch, CancellationToken token)
    {
        await using var ownership = await _store.AcquireAssetOwnershipAsync(token);
        var store = _store.WithAssetOwnership(ownership);
        var gate = PublicationGate;
        await gate.WaitAsync(token);
        try
        {
            // A journal left by an earlier run is resolved first, so at most one exists.
            await RecoverPublicationCoreAsync(token);
            var publications = Publications(batch);
            var generations = new List<GenerationHashes>();
            foreach (var publication in publications)
            {
                // A leftover rollback folder would make recovery ambiguous, so publication refuses
                // to start.
                if (Exists(publication.Previous)) throw new InvalidDataException("Restore rollback folder already exists.");
                var original = generations;
                var originalHash = await DirectoryHashAsync(publication.Target, token);
                var prepared = await DirectoryHashAsync(publication.Prepared, token)
                    ?? throw new InvalidDataException("Restore generation is missing.");
                original.Add(new GenerationHashes(originalHash, prepared));
            }
            // The content target must not exist yet; recovery requires its Original to be null.
            if (generations[^1].Original is not null) throw new InvalidDataException("Restore content generation already exists.");
            var root = Path.GetFullPath(_store.Paths.RootFolder);
            var journal = new RestoreJournal(
                JournalContext, 1, root, batch,
                await DatabaseHashAsync(token), SnapshotHash(restored), generations);
            // The journal is flushed to disk before the first move, so a crash at any later point
            // leaves it for recovery.
            await WriteJournalAsync(journal, token);
            var committed = false;
            try
            {
                foreach (var publication in publications)
                {
                    token.ThrowIfCancellationRequested();
                    RejectReparseAncestors(publication.Target);
                    Directory.CreateDirectory(Path.GetDirectoryName(publication.Target)!);
                    // Per folder, the live target is parked before prepared moves in; which
                    // folders exist tells recovery how far this got.
                    if (Exists(publication.Target)) { Directory.CreateDirectory(Path.GetDirectoryName(publication.Previous)!); Directory.Move(publication.Target, publication.Previous); }
                    Directory.Move(publication.Prepared, publication.Target);
                }
                await store.RestoreSnapshotAsync(restored, token);
                // CancellationToken.None keeps cancellation from leaving a written database with
                // an uncommitted journal flag.
                await WriteJournalAsync(
                    journal with { DatabaseCommitted = true },
                    CancellationToken.None,
                    replace: true);
                committed = true;
            }
            catch (Exception exception)
            {
                // With the database unchanged, recovery moves the folders back; its own failure is
                // combined with the original error.
                try { await RecoverPublicationCoreAsync(CancellationToken.None); }
                catch (Exception rollback) { throw new AggregateException("Restore publication needs startup recovery. Original generations and journal are retained.", exception, rollback); }
                throw;
            }
            finally
            {
                // After a commit, recovery verifies the new folders and deletes staging, including
                // the parked old generations, then the journal.
                if (committed) await RecoverPublicationCoreAsync(CancellationToken.None);
            }
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Reads and checks the journal, chooses rollback or completion, verifies every folder against
    /// recorded hashes, moves folders back when rolling back, then deletes staging and the journal.
    /// Any mismatch throws and leaves everything on disk.
    /// </summary>
    private async Task RecoverPublicationCoreAsync(CancellationToken token)
    {
        RejectReparseAncestors(JournalPath);
        if (!Exists(JournalPath)) return;
        byte[] payload;
        await using (var input = OpenRead(JournalPath))
            payload = await ReadBoundedAsync(input, MaximumJournal + 4096, token);
        if (_protector is not NoOpLocalDataProtector && !_protector.IsProtected(payload))
            throw new CryptographicException("Restore journal protection is missing.");
        var document = _protector.Unprotect(payload);
        if (document.Length > MaximumJournal) throw new InvalidDataException("Restore journal is too large.");
        RestoreJournal journal;
        try { journal = JsonSerializer.Deserialize<RestoreJournal>(document, JsonOptions) ?? throw new InvalidDataException("Restore journal is invalid."); }
        catch (JsonException exception) { throw new InvalidDataException("Restore journal is invalid.", exception); }
        // Accepts only version 1 for this root, a lowercase 32-digit batch id, valid hashes, and
        // four generations whose content entry has no original.
        if (journal.Context is not JournalContext || journal.Version is not 1 ||
            journal.Root != Path.GetFullPath(_store.Paths.RootFolder) ||
            !Guid.TryParseExact(journal.Batch, "N", out var parsedBatch) ||
            journal.Batch != parsedBatch.ToString("N") ||
            journal.OriginalDatabaseHash is not null && !IsHash(journal.OriginalDatabaseHash) ||
            !IsHash(journal.ExpectedSnapshotHash) ||
            journal.Generations is not { Count: 4 } ||
            journal.Generations.Any(item => item is null || item.Original is not null && !IsHash(item.Original) || !IsHash(item.Expected)) ||
            journal.Generations[^1].Original is not null)
            throw new InvalidDataException("Restore journal scope or hashes are invalid.");
        var publications = Publications(journal.Batch);
        var staging = Path.Combine(journal.Root, "backups", "restore-" + journal.Batch);
        RejectReparseAncestors(staging);
        // Enumerating staging refuses links or junctions inside it before anything moves.
        _ = TreeFiles(staging).ToArray();
        RejectReparseAncestors(_store.Paths.DatabasePath);
        // The database is committed last; an unchanged database means the publication is rolled back.
        var rollback = !journal.DatabaseCommitted &&
                       await DatabaseHashAsync(token) == journal.OriginalDatabaseHash;
        // A crash after two folder moves but before the database write leaves the database hash
        // equal to the original, so rollback is chosen. Otherwise the database must parse and its
        // snapshot hash must equal the expected one; a database that is neither original nor
        // restored throws.
        if (!rollback)
        {
            var database = _store.Paths.DatabasePath;
            if (!Exists(database)) throw new InvalidDataException("Restore database generation is unknown; originals are retained.");
            byte[] wire;
            await using (var input = OpenRead(database)) wire = await ReadBoundedAsync(input, MaximumSnapshot + 4096, token);
            if (_protector is not NoOpLocalDataProtector && !_protector.IsProtected(wire))
                throw new CryptographicException("Committed restore database protection is missing.");
            var restored = _protector.IsProtected(wire) ? _protector.Unprotect(wire) : wire;
            if (restored.Length > MaximumSnapshot) throw new InvalidDataException("Restore database is too large.");
            LANBEVIADataSet data;
            try { data = JsonSerializer.Deserialize<LANBEVIADataSet>(restored, JsonOptions) ?? throw new InvalidDataException("Restore database is invalid."); }
            catch (JsonException exception) { throw new InvalidDataException("Restore database generation is unknown.", exception); }
            ValidateData(data);
            if (SnapshotHash(data) != journal.ExpectedSnapshotHash)
                throw new InvalidDataException("Restore database generation is unknown; originals are retained.");
        }
        var rollbacks = new List<Publication>();
        // Committed: target must equal Expected and prepared must be gone. Rolling back a parked
        // original: it must match, and either target holds Expected with prepared gone, or the
        // crash fell between the two moves and prepared still holds Expected. A new target without
        // original must hold Expected. Anything else must still equal its original.
        for (var index = 0; index < publications.Length; index++)
        {
            var publication = publications[index];
            var generation = journal.Generations[index];
            var targetHash = await DirectoryHashAsync(publication.Target, token);
            RejectReparseAncestors(publication.Prepared);
            RejectReparseAncestors(publication.Previous);
            if (!rollback)
            {
                if (targetHash != generation.Expected || Exists(publication.Prepared))
                    throw new InvalidDataException("Committed restore files do not match the journal.");
            }
            else if (Exists(publication.Previous))
            {
                if (generation.Original is null ||
                    await DirectoryHashAsync(publication.Previous, token) != generation.Original ||
                    (targetHash is not null
                        ? targetHash != generation.Expected || Exists(publication.Prepared)
                        : await DirectoryHashAsync(publication.Prepared, token) != generation.Expected))
                    throw new InvalidDataException("Restore rollback generation is ambiguous.");
                rollbacks.Add(publication);
            }
            else if (generation.Original is null && targetHash is not null)
            {
                if (targetHash != generation.Expected || Exists(publication.Prepared)) throw new InvalidDataException("Restore content generation is ambiguous.");
                rollbacks.Add(publication);
            }
            else if (targetHash != generation.Original)
            {
                throw new InvalidDataException("Original restore files are missing or changed.");
            }
        }
        // Undone in reverse order: the new target returns to prepared, then the parked original
        // returns to target.
        foreach (var publication in rollbacks.AsEnumerable().Reverse())
        {
            token.ThrowIfCancellationRequested();
            if (Exists(publication.Target)) { Directory.CreateDirectory(Path.GetDirectoryName(publication.Prepared)!); Directory.Move(publication.Target, publication.Prepared); }
            if (Exists(publication.Previous)) Directory.Move(publication.Previous, publication.Target);
        }
        // The journal is deleted last, so a crash during rollback leaves it for another attempt.
        DeleteStaging(staging);
        File.Delete(JournalPath);
    }

    /// <summary>
    /// Writes a unique temp file with write-through and an explicit disk flush before it takes the
    /// journal's name. The first write moves without overwrite and fails if a journal exists; the
    /// commit update replaces it.
    /// </summary>
    private async Task WriteJournalAsync(RestoreJournal journal, CancellationToken token, bool replace = false)
    {
        RejectReparseAncestors(JournalPath);
        var clear = JsonSerializer.SerializeToUtf8Bytes(journal, JsonOptions);
        // Bounded so RecoverPublicationCoreAsync's bounded read can load it again.
        if (clear.Length > MaximumJournal) throw new InvalidDataException("Restore journal is too large.");
        var protectedJournal = _protector.Protect(clear);
        if (protectedJournal.Length > MaximumJournal + 4096)
            throw new InvalidDataException("Restore journal protector overhead is too large.");
        var temporary = JournalPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var output = new FileStream(
                             temporary,
                             FileMode.CreateNew,
                             FileAccess.Write,
                             FileShare.None,
                             4096,
                             FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await output.WriteAsync(protectedJournal, token);
                await output.FlushAsync(token);
                output.Flush(flushToDisk: true);
            }
            token.ThrowIfCancellationRequested();
            if (replace) File.Replace(temporary, JournalPath, destinationBackupFileName: null);
            else File.Move(temporary, JournalPath, overwrite: false);
        }
        finally { if (Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Hash of the raw stored bytes, protected or not; null when there is no database file.
    /// </summary>
    private async Task<string?> DatabaseHashAsync(CancellationToken token)
    {
        RejectReparseAncestors(_store.Paths.DatabasePath);
        if (!Exists(_store.Paths.DatabasePath)) return null;
        await using var input = OpenRead(_store.Paths.DatabasePath);
        return Convert.ToHexString(await SHA256.HashDataAsync(input, token));
    }

    /// <summary>
    /// Null when the path is absent, an exception when it is a file, and SHA-256 of empty input for
    /// an empty folder, so absent and empty differ. Empty subfolders add nothing.
    /// </summary>
    private static async Task<string?> DirectoryHashAsync(string path, CancellationToken token)
    {
        RejectReparseAncestors(path);
        var attributes = Attributes(path);
        if (attributes is null) return null;
        if (!attributes.Value.HasFlag(FileAttributes.Directory)) throw new InvalidDataException("Restore generation is not a directory.");
        // Taking 100,001 detects a tree over the limit without enumerating all of it; ordinal
        // sorting of slash paths makes the hash independent of enumeration order.
        var files = TreeFiles(path).Take(100001).OrderBy(file => Path.GetRelativePath(path, file).Replace('\\', '/'), StringComparer.Ordinal).ToArray();
        if (files.Length > 100000) throw new InvalidDataException("Restore generation has too many files.");
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var file in files)
        {
            token.ThrowIfCancellationRequested();
            var relative = Path.GetRelativePath(path, file).Replace('\\', '/');
            // Each file adds the 4-byte little-endian length of its UTF-8 relative path, the path,
            // then its SHA-256; for a/b.json that is 08 00 00 00, eight path bytes and 32 digest
            // bytes.
            var relativeBytes = System.Text.Encoding.UTF8.GetBytes(relative);
            var length = new byte[4];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(length, relativeBytes.Length);
            hash.AppendData(length);
            hash.AppendData(relativeBytes);
            await using var input = OpenRead(file);
            hash.AppendData(await SHA256.HashDataAsync(input, token));
        }
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>
    /// StoreBaseline is cleared before hashing, so a database whose baseline differs still matches
    /// the restored dataset.
    /// </summary>
    private static string SnapshotHash(LANBEVIADataSet data) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
            data with { StoreBaseline = null }, JsonOptions)));
    private static bool IsHash(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);

    /// <summary>
    /// Here it supplies SignedRootFolder; damaged-data errors give an empty dataset, while IO and
    /// permission errors propagate.
    /// </summary>
    private async Task<LANBEVIADataSet> LoadCurrentOrEmptyAsync(CancellationToken token)
    {
        try
        {
            var data = await _store.LoadAsync(token);
            ValidateData(data);
            return data;
        }
        catch (Exception exception) when (IsDamagedData(exception))
        {
            // Restore can intentionally replace a damaged database. Never
            // carry over an unreadable installation root from the damaged file.
            return new LANBEVIADataSet();
        }
    }

    private static bool IsDamagedData(Exception exception) =>
        exception is JsonException or CryptographicException or InvalidDataException or ArgumentException;

    /// <summary>
    /// IO failures worth recording rather than aborting; permission failures are excluded even when
    /// they arrive as IOException.
    /// </summary>
    private static bool IsRecoverableReadError(Exception exception) =>
        exception is IOException && !IsPermissionFailure(exception);

    /// <summary>
    /// Recursive through inner exceptions; the HResult mask keeps the low 16 bits, so 0x80070005
    /// yields 5.
    /// </summary>
    private static bool IsPermissionFailure(Exception exception) =>
        exception is UnauthorizedAccessException or System.Security.SecurityException ||
        (exception.HResult & 0xFFFF) == 5 ||
        (exception.InnerException is not null && IsPermissionFailure(exception.InnerException));

    /// <summary>
    /// Collects full paths the dataset references plus files under fixed folders; blank paths are
    /// skipped, duplicates merge under PathComparer, and each path is link-checked.
    /// </summary>
    private IEnumerable<string> Sources(LANBEVIADataSet data)
    {
        var files = new HashSet<string>(PathComparer);
        foreach (var document in data.Documents)
        {
            foreach (var value in new[]
            {
                document.WorkingCopyPath,
                document.UnsignedCopyPath,
                document.SignedCopyPath
            })
                if (!string.IsNullOrWhiteSpace(value))
                    files.Add(Path.GetFullPath(value));
            if (!string.IsNullOrWhiteSpace(document.WorkingCopyPath) &&
                File.Exists(LocalWordSourcePolicy.PathFor(document)))
                foreach (var asset in LocalWordSourcePolicy.AssetPathsFor(document))
                    if (File.Exists(asset))
                        files.Add(asset);
        }
        foreach (var item in data.SyncQueue.Where(item => item.State != SyncState.Synced))
            if (!string.IsNullOrWhiteSpace(item.PayloadPath))
                files.Add(Path.GetFullPath(item.PayloadPath));
        foreach (var item in data.RecurringWeekSnapshots)
            files.Add(Path.GetFullPath(item.Template.UnsignedCopyPath));
        // Outputs and previews are added whether or not the file exists; absent ones end up in
        // MissingFiles.
        foreach (var output in data.RecurringWeekOutputs.Concat(data.RecurringWeekPreviews))
            files.Add(Path.GetFullPath(output.Path));
        foreach (var directory in new[] { "signing-drafts", "signature-manifests", "audit", "sync-conflicts", "pending-output" })
            foreach (var file in TreeFiles(Path.Combine(_store.Paths.RootFolder, directory)))
                // Only canonical draft files are taken from signing-drafts.
                if (directory != "signing-drafts" || IsDraftPath(Path.GetRelativePath(_store.Paths.RootFolder, file).Replace('\\', '/')))
                    files.Add(file);
        foreach (var file in files) RejectReparseAncestors(file);
        return files;
    }

    /// <summary>
    /// Every collection must be non-null, records and required path fields non-null, recurring
    /// originals non-blank, ids unique per collection, and delivery proofs valid and unique by key
    /// and revision. Later code dereferences these fields relying on it.
    /// </summary>
    private static void ValidateData(LANBEVIADataSet data)
    {
        if (data.Documents is null || data.SyncQueue is null || data.SyncConflicts is null ||
            data.DeliveryReceipts is null || data.DeletedDocumentIds is null || data.SectorNames is null || data.SectorVisibility is null ||
            data.SectorIcons is null || data.SectorParents is null || data.DeletedSectorIds is null ||
            data.DepartmentFolderRenames is null ||
            data.RecurringWeekSnapshots is null || data.RecurringWeekOutputs is null ||
            data.RecurringWeekPreviews is null || data.RecurringWeekDeliveryProofs is null ||
            data.RecurringTaskDefinitions is null || data.RecurringTaskOccurrences is null ||
            data.RecurringTaskSubmissions is null ||
            data.RecurringSubmissionDecisions is null ||
            data.RecurringSubmissionReceipts is null ||
            data.RecurringWeekSnapshots.Any(item =>
                item is null || item.Key is null || item.Template is null ||
                string.IsNullOrWhiteSpace(item.Template.UnsignedCopyPath) ||
                item.Template.WorkingCopyPath is null || item.Template.SignedCopyPath is null ||
                item.Definitions is null || item.Definitions.Any(definition => definition is null)) ||
            data.RecurringWeekOutputs.Any(item => item is null ||
                item.Key is null || string.IsNullOrWhiteSpace(item.Path)) ||
            data.RecurringWeekPreviews.Any(item => item is null ||
                item.Key is null || string.IsNullOrWhiteSpace(item.Path)) ||
            data.RecurringWeekSnapshots.Select(item => item.Id).Distinct().Count() != data.RecurringWeekSnapshots.Count ||
            data.RecurringWeekOutputs.Select(item => item.Id).Distinct().Count() != data.RecurringWeekOutputs.Count ||
            data.RecurringWeekPreviews.Select(item => item.Id).Distinct().Count() != data.RecurringWeekPreviews.Count ||
            data.RecurringWeekDeliveryProofs.Any(item => !RecurringDeliveryReceiptPolicy.IsValidProof(item)) ||
            data.RecurringWeekDeliveryProofs.Select(item => (item.Key, item.Revision)).Distinct().Count() != data.RecurringWeekDeliveryProofs.Count ||
            data.Documents.Any(document => document is null || document.WorkingCopyPath is null ||
                document.UnsignedCopyPath is null || document.SignedCopyPath is null) ||
            data.SyncQueue.Any(item => item is null || item.PayloadPath is null) ||
            data.SyncConflicts.Any(item => item is null || item.LocalSnapshotPath is null ||
                item.RemoteSnapshotPath is null || item.MetadataFolder is null) ||
            data.DeliveryReceipts.Any(item => item is null) ||
            data.Documents.Select(document => document.Id).Distinct().Count() != data.Documents.Count ||
            data.SyncQueue.Select(item => item.Id).Distinct().Count() != data.SyncQueue.Count)
            throw new InvalidDataException("Backup database has invalid records.");
    }

    /// <summary>
    /// Rejects null parts or more than 100,000 assets, then checks each asset record.
    /// </summary>
    private static void ValidateSnapshot(BackupSnapshot snapshot, bool legacy = false)
    {
        if (snapshot.Data is null || snapshot.OriginalRoot is null || snapshot.Assets is null || snapshot.MissingFiles is null || snapshot.Assets.Count > 100000)
            throw new InvalidDataException("Backup snapshot is invalid or too large.");
        ValidateData(snapshot.Data);
        var originals = new HashSet<string>(PathComparer);
        var relatives = new HashSet<string>(PathComparer);
        var entries = new HashSet<string>(StringComparer.Ordinal);
        foreach (var asset in snapshot.Assets)
        {
            // Original and relative paths must be unique under PathComparer and entries exactly;
            // the draft flag must agree with the path. Conflict JSON is capped because
            // PublishAsync reads it whole.
            if (asset is null || string.IsNullOrEmpty(asset.OriginalPath) || !originals.Add(asset.OriginalPath) ||
                !IsAllowedRelative(asset.RelativePath) || !relatives.Add(asset.RelativePath) || !entries.Add(asset.Entry) ||
                (!legacy && !IsAssetEntry(asset.Entry)) ||
                asset.Length < 0 || asset.Length > MaximumAsset ||
                asset.Hash is null || asset.Hash.Length != 64 || !asset.Hash.All(Uri.IsHexDigit) ||
                asset.ProtectedDraft != IsDraftPath(asset.RelativePath) ||
                (asset.ProtectedDraft && asset.Length > MaximumDraft) ||
                (asset.RelativePath.StartsWith("sync-conflicts/", StringComparison.Ordinal) && asset.RelativePath.EndsWith(".json", StringComparison.Ordinal) && asset.Length > MaximumSnapshot))
                throw new InvalidDataException("Backup contains an invalid file record.");
        }
    }

    /// <summary>
    /// Default options make property names case-sensitive; the DocumentId in N form must name the
    /// file.
    /// </summary>
    private static void ValidateDraft(byte[] bytes, string relative)
    {
        try
        {
            var draft = JsonSerializer.Deserialize<SigningDraft>(bytes);
            if (draft is null || draft.Confirmation is null || draft.Revision is null ||
                !relative.EndsWith($"/{draft.DocumentId:N}.json", StringComparison.Ordinal))
                throw new InvalidDataException("Signing draft does not match its canonical path.");
        }
        catch (JsonException exception) { throw new InvalidDataException("Signing draft is invalid.", exception); }
    }

    /// <summary>
    /// Exactly 16 characters: files/ (6), six digits (6), .bin (4), as CreateAsync writes for the
    /// first million assets.
    /// </summary>
    private static bool IsAssetEntry(string path) => path is { Length: 16 } &&
        path.StartsWith("files/", StringComparison.Ordinal) &&
        path.EndsWith(".bin", StringComparison.Ordinal) &&
        path.AsSpan(6, 6).IndexOfAnyExceptInRange('0', '9') < 0;

    /// <summary>
    /// Needs at least two slash-separated segments, none empty, dot or dot-dot, free of control and
    /// reserved characters and unchanged by SanitizePathSegment, under a known first folder.
    /// signed/a.pdf passes; a.pdf, ../x and audit/other.jsonl fail.
    /// </summary>
    private static bool IsAllowedRelative(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Contains('\\') || Path.IsPathRooted(path)) return false;
        var parts = path.Split('/');
        if (parts.Length < 2 || parts.Any(part => part is "" or "." or ".." ||
                                                   part.Any(character => character < ' ' || @"<>:""\|?*".Contains(character)) ||
                                                   part != LANBEVIAPathPolicy.SanitizePathSegment(part))) return false;
        return parts[0] switch
        {
            "signing-drafts" => IsDraftPath(path),
            "signature-manifests" => path.EndsWith(".json", StringComparison.Ordinal),
            "audit" => path == "audit/signature-audit.jsonl",
            "pending-output" or "sync-conflicts" or "recurring-originals" or "working" or "sync-queue" or "signed" or "restored-content" or "external" => true,
            _ => false
        };
    }

    /// <summary>
    /// signing-drafts/ plus 32 hex digits and .json (37 characters). Reformatting the parsed id and
    /// comparing rejects uppercase digits, which parsing alone accepts.
    /// </summary>
    private static bool IsDraftPath(string? path)
    {
        var parts = path?.Split('/') ?? [];
        return parts.Length == 2 &&
               parts[0] == "signing-drafts" &&
               parts[1].Length == 37 &&
               Guid.TryParseExact(parts[1][..32], "N", out var documentId) &&
               parts[1] == $"{documentId:N}.json";
    }

    /// <summary>
    /// Null sends a restored file to the content folder.
    /// </summary>
    private static string? ActiveGroup(string relative) => relative switch
    {
        _ when relative.StartsWith("signing-drafts/", StringComparison.Ordinal) => "signing-drafts",
        _ when relative.StartsWith("signature-manifests/", StringComparison.Ordinal) => "signature-manifests",
        _ when relative == "audit/signature-audit.jsonl" => "audit",
        _ => null
    };

    private static FileAttributes? Attributes(string path)
    {
        try { return File.GetAttributes(path); }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
    }

    /// <summary>
    /// Walks from the full path up to the file-system root and throws when any existing component
    /// is a reparse point; components that do not exist yet are skipped.
    /// </summary>
    public static void RejectReparseAncestors(string path)
    {
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
        {
            if (Attributes(current) is { } attributes && attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                // On Android, /data/user/0 is a symlink to /data/data; the
                // target must itself pass every ancestor check.
                if (OperatingSystem.IsAndroid() && current == "/data/user/0")
                {
                    var target = new DirectoryInfo(current).LinkTarget;
                    if (IsAndroidAppDataAlias(
                            android: true,
                            path: current,
                            attributes: attributes,
                            target: target,
                            targetAttributes: target == "/data/data" ? Attributes(target) : null))
                    {
                        // The target's ancestors are checked recursively, and the walk then
                        // continues with the alias's parent.
                        RejectReparseAncestors(target!);
                        continue;
                    }
                }
                throw new InvalidDataException("Backup paths must not traverse symbolic links or junctions.");
            }
        }
    }

    /// <summary>
    /// Both flags must be set on the alias, and the target must be a directory that is not itself a
    /// link.
    /// </summary>
    private static bool IsAndroidAppDataAlias(
        bool android,
        string path,
        FileAttributes attributes,
        string? target,
        FileAttributes? targetAttributes) =>
        android && path == "/data/user/0" &&
        target == "/data/data" &&
        attributes >= 0 &&
        attributes.HasFlag(FileAttributes.Directory | FileAttributes.ReparsePoint) &&
        targetAttributes is { } storedAttributes &&
        storedAttributes.HasFlag(FileAttributes.Directory) &&
        !storedAttributes.HasFlag(FileAttributes.ReparsePoint);

    /// <summary>
    /// Lazy: even the ancestor check waits until enumeration begins, which is why callers wanting
    /// only the checks force it with ToArray. A missing folder yields nothing.
    /// </summary>
    private static IEnumerable<string> TreeFiles(string folder)
    {
        RejectReparseAncestors(folder);
        if (Attributes(folder) is null) yield break;
        foreach (var entry in Directory.EnumerateFileSystemEntries(folder))
        {
            var attributes = File.GetAttributes(entry);
            if (attributes.HasFlag(FileAttributes.ReparsePoint)) throw new InvalidDataException("Backup folders must not contain symbolic links or junctions.");
            if (attributes.HasFlag(FileAttributes.Directory))
                foreach (var child in TreeFiles(entry)) yield return child;
            else yield return Path.GetFullPath(entry);
        }
    }

    /// <summary>
    /// The same location Publications and recovery derive from the batch id.
    /// </summary>
    private string CreateStaging(string batch)
    {
        var staging = Path.Combine(Path.GetFullPath(_store.Paths.RootFolder), "backups", "restore-" + batch);
        RejectReparseAncestors(staging);
        Directory.CreateDirectory(staging);
        return staging;
    }

    /// <summary>
    /// Walks the tree first so a link or junction inside aborts before the recursive delete.
    /// </summary>
    private static void DeleteStaging(string path)
    {
        RejectReparseAncestors(path);
        if (!Exists(path)) return;
        _ = TreeFiles(path).ToArray();
        Directory.Delete(path, recursive: true);
    }

    private static string TemporaryArchive(string destination)
    {
        RejectReparseAncestors(destination);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
        return destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
    }

    /// <summary>
    /// Other processes may read but not write while a file is copied or hashed.
    /// </summary>
    private static FileStream OpenRead(string path) => new(path, FileMode.Open, FileAccess.Read, FileShare.Read, BlockSize, FileOptions.SequentialScan | FileOptions.Asynchronous);
    /// <summary>
    /// Throws as soon as the total would pass maximum; for the journal that is 65,536 + 4,096 =
    /// 69,632 bytes.
    /// </summary>
    private static async Task<byte[]> ReadBoundedAsync(Stream input, int maximum, CancellationToken token)
    {
        using var bytes = new MemoryStream();
        var buffer = new byte[64 * 1024];
        int read;
        while ((read = await input.ReadAsync(buffer, token)) > 0)
        {
            if (bytes.Length + read > maximum) throw new InvalidDataException("Backup record exceeds its size limit.");
            bytes.Write(buffer, 0, read);
        }
        return bytes.ToArray();
    }
    /// <summary>
    /// 100,002 is 100,000 assets plus the header and snapshot entries.
    /// </summary>
    private static void ValidateEntries(ZipArchive archive)
    {
        if (archive.Entries.Count > 100002 || archive.Entries.Select(entry => entry.FullName).Distinct(StringComparer.Ordinal).Count() != archive.Entries.Count)
            throw new InvalidDataException("Backup has duplicate entries or too many files.");
    }
    private static ZipArchiveEntry RequiredEntry(ZipArchive archive, string name) => archive.GetEntry(name) ?? throw new InvalidDataException("A backup entry is missing.");
    /// <summary>
    /// A random id gives two archives of the same data different frame contexts.
    /// </summary>
    private static BackupHeader NewHeader(string mode, byte[] salt) => new(3, mode, Convert.ToBase64String(salt), Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Stored as plain JSON because restore needs the mode and salt before it can derive any key.
    /// </summary>
    private static async Task WriteHeaderAsync(ZipArchive archive, BackupHeader header, CancellationToken token)
    {
        await using var output = archive.CreateEntry("backup.json").Open();
        await JsonSerializer.SerializeAsync(output, header, JsonOptions, token);
    }

    /// <summary>
    /// 32-byte SHA-256 over the header and a role such as snapshot or asset:files/000002.bin.
    /// </summary>
    private static byte[] Context(BackupHeader header, string role) =>
        SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { header, role }, JsonOptions));
    /// <summary>
    /// Magic at 0–8, context at 9–40, little-endian index at 41–48, kind at 49 (0 data, 1 final),
    /// payload from 50; a full 1 MiB chunk gives 1,048,626 bytes.
    /// </summary>
    private static byte[] Envelope(byte[] context, long index, byte kind, ReadOnlySpan<byte> payload)
    {
        var output = new byte[50 + payload.Length];
        EnvelopeMagic.CopyTo(output, 0);
        context.CopyTo(output, 9);
        System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(output.AsSpan(41, 8), index);
        output[49] = kind;
        payload.CopyTo(output.AsSpan(50));
        return output;
    }

    /// <summary>
    /// A 4-byte little-endian length, then the protected bytes, at most 1,052,672.
    /// </summary>
    private static async Task WriteFrameAsync(Stream output, byte[] bytes, CancellationToken token)
    {
        if (bytes.Length > BlockSize + 4096) throw new InvalidDataException("Backup protector overhead is too large.");
        var prefix = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(prefix, bytes.Length);
        await output.WriteAsync(prefix, token);
        await output.WriteAsync(bytes, token);
    }

    /// <summary>
    /// One data frame per read, hashing clear bytes, then a final frame of 8-byte length plus
    /// 32-byte digest. Empty input writes only the final frame. With unreadableSource, a
    /// recoverable read error is reported and the entry finalized.
    /// </summary>
    private static async Task<(long Length, string Hash)> WriteProtectedAsync(
        Stream input,
        Stream output,
        ILocalDataProtector protection,
        byte[] context,
        CancellationToken token,
        Action<string>? unreadableSource = null)
    {
        var buffer = new byte[BlockSize];
        long total = 0;
        long index = 0;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        while (true)
        {
            int read;
            try { read = await input.ReadAsync(buffer, token); }
            catch (Exception exception) when (unreadableSource is not null && IsRecoverableReadError(exception))
            {
                unreadableSource(exception.Message);
                break;
            }
            if (read == 0) break;
            if (total + read > MaximumAsset) throw new InvalidDataException("Backup file is too large.");
            hash.AppendData(buffer, 0, read);
            total += read;
            // Incrementing per frame means dropped or reordered frames break the sequence check on
            // read.
            await WriteFrameAsync(output, protection.Protect(Envelope(context, index++, 0, buffer.AsSpan(0, read))), token);
        }
        var digest = hash.GetHashAndReset();
        var final = new byte[8 + digest.Length];
        System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(final, total);
        digest.CopyTo(final, 8);
        // 50 + 8 + 32 = 90 bytes, the exact final size ReadProtectedAsync requires.
        await WriteFrameAsync(output, protection.Protect(Envelope(context, index, 1, final)), token);
        return (total, Convert.ToHexString(digest));
    }

    /// <summary>
    /// A 2.5 MiB file read in full chunks arrives as data frames 0–2 (1, 1 and 0.5 MiB) and final
    /// frame 3, whose length and hash must match and after which the stream must end.
    /// </summary>
    private static async Task<(long length, string hash)> ReadProtectedAsync(Stream input, Stream output, ILocalDataProtector protection, byte[] context, long maximum, CancellationToken token)
    {
        var prefix = new byte[4];
        long total = 0;
        long index = 0;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        try
        {
            while (true)
            {
                await input.ReadExactlyAsync(prefix, token);
                var encryptedLength = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(prefix);
                // Below 50 no envelope fits; above the limit WriteFrameAsync would not have
                // written it.
                if (encryptedLength is < 50 or > BlockSize + 4096) throw new InvalidDataException("Invalid encrypted backup frame.");
                var payload = new byte[encryptedLength];
                await input.ReadExactlyAsync(payload, token);
                if (protection is not NoOpLocalDataProtector && !protection.IsProtected(payload))
                    throw new CryptographicException("Backup protection is damaged.");
                var clear = protection.Unprotect(payload);
                if (clear.Length < 50 || !clear.AsSpan(0, 9).SequenceEqual(EnvelopeMagic) ||
                    !CryptographicOperations.FixedTimeEquals(clear.AsSpan(9, 32), context) ||
                    System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(clear.AsSpan(41, 8)) != index++)
                    throw new InvalidDataException("Backup frame context or sequence is invalid.");
                if (clear[49] == 1)
                {
                    var digest = hash.GetHashAndReset();
                    if (clear.Length != 90 || System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(clear.AsSpan(50, 8)) != total ||
                        !CryptographicOperations.FixedTimeEquals(clear.AsSpan(58, 32), digest) || input.ReadByte() != -1)
                        throw new InvalidDataException("Backup final length or hash is invalid.");
                    return (total, Convert.ToHexString(digest));
                }
                // Data frames must be kind 0, non-empty, at most BlockSize, and keep the total
                // within maximum.
                if (clear[49] != 0 || clear.Length == 50 || clear.Length > BlockSize + 50 || total + clear.Length - 50 > maximum)
                    throw new InvalidDataException("Backup entry exceeds its declared size.");
                total += clear.Length - 50;
                hash.AppendData(clear, 50, clear.Length - 50);
                await output.WriteAsync(clear.AsMemory(50), token);
            }
        }
        catch (EndOfStreamException exception)
        {
            // Ending mid-frame or before the final frame counts as truncation.
            throw new InvalidDataException("Backup is truncated or missing its authenticated final record.", exception);
        }
    }

    /// <summary>
    /// Replaces non-blank strings under keys ending in Path or equal to metadataFolder, ignoring
    /// case, and recurses elsewhere; keys are copied first so assignment inside the loop is
    /// allowed.
    /// </summary>
    private static void RebaseJsonPaths(JsonNode? node, Func<string?, string?> rebase)
    {
        if (node is JsonObject obj)
        {
            foreach (var key in obj.Select(property => property.Key).ToArray())
            {
                if ((key.EndsWith("Path", StringComparison.OrdinalIgnoreCase) || key.Equals("metadataFolder", StringComparison.OrdinalIgnoreCase)) &&
                    obj[key] is JsonValue value && value.TryGetValue<string>(out var path) && !string.IsNullOrWhiteSpace(path))
                    obj[key] = rebase(path);
                else RebaseJsonPaths(obj[key], rebase);
            }
        }
        else if (node is JsonArray array) foreach (var child in array) RebaseJsonPaths(child, rebase);
    }

    /// <summary>
    /// Mode is device, password or device-recovery; Salt is empty except in password mode.
    /// </summary>
    private sealed record BackupHeader(int Version, string Mode, string Salt, string Id);

    private sealed record BackupAsset(
        string OriginalPath,
        string RelativePath,
        string Entry,
        long Length,
        string? Hash,
        bool ProtectedDraft);

    /// <summary>
    /// OriginalRoot is empty for legacy archives, which turns on suffix matching in RebaseText.
    /// </summary>
    private sealed record BackupSnapshot(
        LANBEVIADataSet Data,
        string? OriginalRoot,
        IReadOnlyList<BackupAsset> Assets,
        IReadOnlyList<string> MissingFiles);
    private sealed record RecoveryAsset(string OriginalPath, string Entry, string? Error);
    private sealed record StagedAsset(BackupAsset Asset, string Path);

    /// <summary>
    /// Previous is where the live folder is parked during publication.
    /// </summary>
    private sealed class Publication(string prepared, string target, string previous)
    {
        public string Prepared { get; } = prepared;
        public string Target { get; } = target;
        public string Previous { get; } = previous;
    }

    /// <summary>
    /// AES-GCM keyed by PBKDF2-SHA256 with 600,000 iterations; output is a 12-byte random nonce,
    /// 16-byte tag, then ciphertext, adding 28 bytes. A wrong password fails the tag check on
    /// Unprotect.
    /// </summary>
    private sealed class PasswordProtector : ILocalDataProtector, IDisposable
    {
        private readonly byte[] _key;
        public PasswordProtector(string password, byte[] salt)
        {
            if (password.Length < 12 || salt.Length != 16) throw new ArgumentException("Use a backup password of at least 12 characters.");
            _key = Rfc2898DeriveBytes.Pbkdf2(password, salt, 600_000, HashAlgorithmName.SHA256, 32);
        }
        /// <summary>
        /// Only a length test; the GCM tag is what authenticates.
        /// </summary>
        public bool IsProtected(ReadOnlySpan<byte> payload) => payload.Length >= 12 + 16;
        public byte[] Protect(ReadOnlySpan<byte> payload)
        {
            var output = new byte[payload.Length + 28];
            RandomNumberGenerator.Fill(output.AsSpan(0, 12));
            using var gcm = new AesGcm(_key, 16);
            gcm.Encrypt(output.AsSpan(0, 12), payload, output.AsSpan(28), output.AsSpan(12, 16));
            return output;
        }
        public byte[] Unprotect(ReadOnlySpan<byte> payload)
        {
            if (payload.Length < 28) throw new CryptographicException("Invalid backup protection.");
            var output = new byte[payload.Length - 28];
            using var gcm = new AesGcm(_key, 16);
            gcm.Decrypt(payload[..12], payload[28..], payload[12..28], output);
            return output;
        }
        /// <summary>
        /// Zeroes the key once the protector is disposed.
        /// </summary>
        public void Dispose() => CryptographicOperations.ZeroMemory(_key);
    }
}
