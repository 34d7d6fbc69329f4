/*
 * Wraps a workspace backup archive built from the document store and a data protector, and puts
 * new archives under a backups folder in the store's root with unique time-stamped names. A
 * restore first completes any interrupted restore, then picks the manifest or legacy format by
 * looking inside the zip. It lets the archive write a recovery safety copy through a callback, and
 * afterwards saves the archive and safety paths in preferences. RequeueOutputDeliveryAsync changes
 * one document's flag while holding the store's asset ownership.
 */
using System.IO.Compression;

namespace LANBEVIA.App.Services;

// Creates timestamped workspace backups in the app folder and restores them,
// keeping a recovery safety copy of the current workspace.
public sealed class BackupService(LANBEVIA.Core.Storage.JsonDocumentStore store,
    LANBEVIA.Core.Storage.ILocalDataProtector protector)
{
    private readonly LANBEVIA.Core.Services.WorkspaceBackupArchive _archive = new(store, protector);

    public BackupService(LANBEVIA.Core.Storage.JsonDocumentStore store)
        : this(store, LANBEVIA.Core.Storage.NoOpLocalDataProtector.Instance)
    {
    }

    public string BackupFolder => Path.Combine(store.Paths.RootFolder, "backups");

    public IReadOnlyList<string> MissingFiles => _archive.MissingFiles;
    public bool HasPendingRestorePublication => _archive.HasPendingRestorePublication;
    public static bool RequiresPassword(string path) => LANBEVIA.Core.Services.WorkspaceBackupArchive.RequiresPassword(path);

    public Task RecoverPendingRestoreAsync(CancellationToken cancellationToken = default)
        => _archive.RecoverPendingRestoreAsync(cancellationToken);

    public async Task<string> CreateAsync(CancellationToken cancellationToken = default, string? password = null)
    {
        var path = BackupPath("backup");
        await _archive.CreateAsync(path, password, cancellationToken);
        return path;
    }

    public async Task RestoreAsync(string backupPath,
        CancellationToken cancellationToken = default, string? password = null)
    {
        await RecoverPendingRestoreAsync(cancellationToken);
        LANBEVIA.Core.Services.WorkspaceBackupArchive.RejectReparseAncestors(backupPath);
        bool manifestEntryExists;
        // Only the presence of a backup.json manifest entry is checked here; archives without it
        // take the legacy path, which ignores the password.
        using (var zip = ZipFile.OpenRead(backupPath))
        {
            manifestEntryExists = zip.GetEntry("backup.json") is not null;
        }
        string? safety = null;
        // The callback stores the generated safety path in the local when the archive invokes it;
        // if it is never invoked, safety stays null.
        Task CreateSafety(CancellationToken token) => _archive.CreateRecoverySafetyAsync(
            safety = BackupPath("recovery-safety"), token);
        // Each restore first writes a recovery safety archive of the current workspace.
        if (manifestEntryExists)
            await _archive.RestoreAsync(backupPath, password, cancellationToken,
                CreateSafety);
        else
            await _archive.RestoreLegacyAsync(backupPath, cancellationToken,
                CreateSafety);
        // Reached only when the restore call returns without throwing, so a failed restore leaves
        // the previously recorded paths in place.
        Preferences.Default.Set("garrilin.last.restore.backup", backupPath);
        Preferences.Default.Set("garrilin.last.restore.safety", safety);
    }

    /// <summary>
    /// Marks a signed document's output delivery as pending again, so the next output pass files
    /// its signed PDF into the output folder once more.
    /// </summary>
    public async Task RequeueOutputDeliveryAsync(Guid documentId, AuditActor actor,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // Held for the whole load-modify-save sequence and released by await using when the method
        // exits.
        await using var ownership = await store.AcquireAssetOwnershipAsync(cancellationToken);
        var owned = store.WithAssetOwnership(ownership);
        var data = await owned.LoadAsync(cancellationToken);
        // A missing id and an unsigned document both throw; a document already pending returns
        // without saving, so its UpdatedAt is left unchanged.
        var document = data.Documents.FirstOrDefault(item => item.Id == documentId && item.SignedAt.HasValue)
            ?? throw new InvalidOperationException("The signed document is no longer available.");
        if (document.OutputDeliveryPending) return;
        await owned.SaveAsync(data with
        {
            Documents = data.Documents.Select(item => item.Id == documentId
                ? item with { OutputDeliveryPending = true, UpdatedAt = DateTimeOffset.UtcNow }
                : item).ToArray()
        }, cancellationToken);
    }

    /// <summary>
    /// Local time to the second plus a 32-hex-digit Guid, so two archives of the same kind made
    /// within one second still get different names.
    /// </summary>
    private string BackupPath(string kind) =>
        Path.Combine(BackupFolder, $"GarriLin-{kind}-{DateTimeOffset.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.zip");
}

/// <summary>Who asked for an operation, for the audit trail.</summary>
public sealed record AuditActor(string Role, string Name)
{
    public static AuditActor Staff(string name) => new("Staff", name);
}
