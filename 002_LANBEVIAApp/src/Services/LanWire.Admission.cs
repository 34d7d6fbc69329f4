/*
 * Two disk-backed helpers for sync. CapturedPdfAdmission copies incoming PDF bytes into a private
 * folder, indexes each copy by its SHA-256, later writes a destination only from a staged copy
 * whose hash matches the offered bytes, and deletes the folder on disposal. SyncConflictArchive
 * saves a local snapshot, a remote download and a metadata file in a new folder per conflict,
 * returning the SyncConflict that points to them and reusing an earlier record for the same remote
 * version.
 */
using System.Security.Cryptography;
using System.Text.Json;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.App.Services;

/// <summary>
/// Stages the incoming signed PDF and its original before verification; a later write accepts only
/// bytes identical to one of the staged (and therefore verified) files.
/// </summary>
internal sealed class CapturedPdfAdmission : IAsyncDisposable
{
    /// <summary>
    /// Passed through to SyncedFileWriter on every write.
    /// </summary>
    private readonly DocumentAssetTransaction.Ownership? _ownership;
    private readonly string _folder;
    /// <summary>
    /// Maps uppercase hex SHA-256 to staged path; staging the same bytes twice keeps the later
    /// path.
    /// </summary>
    private readonly Dictionary<string, string> _staged = new(StringComparer.OrdinalIgnoreCase);

    public CapturedPdfAdmission(JsonDocumentStore store, DocumentAssetTransaction.Ownership? ownership, LANBEVIADocument document)
    {
        _ownership = ownership;
        // The random suffix keeps two admissions of the same document from sharing a folder.
        _folder = Path.Combine(store.Paths.RootFolder, "lan-admission", $"{document.Id:N}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(_folder);
    }

    public async Task<string> StageFileAsync(string path, CancellationToken cancellationToken)
    {
        await using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous);
        return await StageAsync(source, cancellationToken);
    }

    public async Task<string> StageBytesAsync(byte[] bytes, CancellationToken cancellationToken)
    {
        using var source = new MemoryStream(bytes, false);
        return await StageAsync(source, cancellationToken);
    }

    private async Task<string> StageAsync(Stream source, CancellationToken cancellationToken)
    {
        var target = Path.Combine(_folder, Guid.NewGuid().ToString("N") + ".pdf");
        // CreateNew refuses to overwrite, and the output is closed before it is read back.
        await using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous))
            await source.CopyToAsync(output, cancellationToken);
        await using var staged = File.OpenRead(target);
        // The hash is taken from the file on disk rather than from the source stream, so the key
        // matches exactly what a later write will copy.
        _staged[Convert.ToHexString(await SHA256.HashDataAsync(staged, cancellationToken))] = target;
        return target;
    }

    /// <summary>Writes the staged copy whose bytes equal <paramref name="source"/>; any other content is refused.</summary>
    public async Task WriteAsync(Stream source, string path, CancellationToken cancellationToken)
    {
        // Reads source to its end; only its hash is used.
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(source, cancellationToken));
        if (!_staged.TryGetValue(hash, out var staged))
            throw new IOException("The received file differs from the verified upload. Retry sync.");
        // The staged copy is written, not the caller's stream.
        await using var verified = File.OpenRead(staged);
        await SyncedFileWriter.WriteAsync(verified, path, cancellationToken, _ownership);
    }

    public ValueTask DisposeAsync()
    {
        // IO and access errors during cleanup are swallowed so disposal does not throw; staged
        // files exist only until here.
        try { if (Directory.Exists(_folder)) Directory.Delete(_folder, true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return ValueTask.CompletedTask;
    }
}

/// <summary>
/// Keeps both sides of a sync conflict on disk (local snapshot, remote download and a metadata
/// file) so nothing is lost while the conflict waits for review.
/// </summary>
internal static class SyncConflictArchive
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static async Task<SyncConflict> PreserveAsync(string root, LANBEVIADocument local, LANBEVIADocument remote,
        string source, Func<string, Task> downloadRemote, IReadOnlyCollection<SyncConflict> existing, string scope,
        CancellationToken cancellationToken, bool allowSignedProtection = false)
    {
        // The same remote version of the same document is archived once, whatever its resolution.
        var known = existing.FirstOrDefault(conflict => conflict.DocumentId == local.Id && conflict.Source == source &&
            conflict.RemoteUpdatedAt == remote.UpdatedAt && File.Exists(conflict.RemoteSnapshotPath));
        // Reuse requires the earlier remote snapshot to still exist; if it was removed a new
        // archive is made.
        if (known is not null) return known;
        var id = Guid.NewGuid();
        var folder = Path.Combine(root, "sync-conflicts", id.ToString("N"));
        Directory.CreateDirectory(folder);
        var extension = Path.GetExtension(local.OriginalFileName);
        // The signed copy is archived only when the caller allows it and it exists, otherwise the
        // working copy.
        var localSource = allowSignedProtection && File.Exists(local.SignedCopyPath) ? local.SignedCopyPath : local.WorkingCopyPath;
        var localSnapshot = Path.Combine(folder, "local" + extension);
        // A missing local file leaves no snapshot, and the record then stores an empty local path.
        if (File.Exists(localSource)) File.Copy(localSource, localSnapshot, true);
        var remoteSnapshot = Path.Combine(folder, "remote" + Path.GetExtension(remote.OriginalFileName));
        // The callback writes the remote file at the given path.
        await downloadRemote(remoteSnapshot);
        // conflict.json keeps both document records together with the source and scope.
        await File.WriteAllTextAsync(Path.Combine(folder, "conflict.json"),
            JsonSerializer.Serialize(new { local, remote, source, scope }, Json), cancellationToken);
        return new SyncConflict
        {
            Id = id, DocumentId = local.Id, LocalFileName = local.OriginalFileName,
            LocalUpdatedAt = local.UpdatedAt, RemoteUpdatedAt = remote.UpdatedAt, Source = source,
            LocalSnapshotPath = File.Exists(localSnapshot) ? localSnapshot : "", RemoteSnapshotPath = remoteSnapshot,
            MetadataFolder = folder
        };
    }
}
