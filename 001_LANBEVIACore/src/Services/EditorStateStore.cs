/*
 * Keeps each pending item as a JSON file named after its Guid, passed through an optional data
 * protector. A single semaphore serializes writes, reads and deletes. Each write goes to a
 * uniquely named temporary file that is then moved over the target, so a crash part-way through
 * leaves the previous record in place. FieldEditRecovery decides whether a saved record still fits
 * the document it belongs to.
 */
using System.Text.Json;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.Core.Services;

public sealed record FieldEditRecovery(
    Guid DocumentId,
    string FileHash,
    DateTimeOffset? SignedAt,
    IReadOnlyList<Models.SignatureArea> BaseFields,
    IReadOnlyList<Models.SignatureArea> PendingFields,
    DateTimeOffset SavedAt,
    Guid StorageId = default)
{
    /// <summary>
    /// The signing time and file hash must match. The areas must then either still equal the base
    /// the edits started from, or already contain every pending field.
    /// </summary>
    public bool CanRecover(Models.LANBEVIADocument document, string fileHash) =>
        document.SignedAt == SignedAt && fileHash == FileHash &&
        (document.Areas.SequenceEqual(BaseFields) ||
            PendingFields.All(field => document.Areas.Contains(field)));
}

/// <summary>Protects unsaved edits, so process or power loss does not lose work.</summary>
public sealed class EditorStateStore(
    string folder,
    ILocalDataProtector? protector = null)
{
    private string Folder { get; } = folder;
    private readonly ILocalDataProtector _protector =
        protector ?? NoOpLocalDataProtector.Instance;
    /// <summary>
    /// One slot, so a read never sees a half-replaced file and two writes for the same id cannot
    /// overlap.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    private string PathFor(Guid id) => Path.Combine(Folder, id.ToString("N") + ".json");

    public async Task WriteAsync<T>(Guid id, T value)
    {
        await _gate.WaitAsync();
        // The random suffix keeps concurrent temporary names distinct. The ".tmp" ending also
        // keeps them out of ReadAllAsync's "*.json" scan.
        string path = PathFor(id), temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(Folder);
            byte[] bytes = _protector.Protect(JsonSerializer.SerializeToUtf8Bytes(value));
            await using (var stream = new FileStream(
                temporary,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                8192,
                FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                await stream.WriteAsync(bytes);
                await stream.FlushAsync();
                // Forces the bytes to the physical disk before the move makes this file the live
                // record.
                stream.Flush(flushToDisk: true);
            }
            // The move replaces any earlier record for this id in one step, so a partial file is
            // never left under the final name.
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            try
            {
                // The temporary file remains only if an earlier step threw before or during the
                // move.
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException)
            {
                // The recovery record, not a stale temporary file, is the source of truth.
            }
            _gate.Release();
        }
    }

    public async Task<IReadOnlyList<T>> ReadAllAsync<T>()
    {
        await _gate.WaitAsync();
        try
        {
            if (!Directory.Exists(Folder))
            {
                return Array.Empty<T>();
            }
            var items = new List<T>();
            foreach (string path in Directory.EnumerateFiles(Folder, "*.json"))
            {
                byte[] bytes = await File.ReadAllBytesAsync(path);
                T? value = JsonSerializer.Deserialize<T>(
                    _protector.IsProtected(bytes) ? _protector.Unprotect(bytes) : bytes);
                // Files that deserialize to null are skipped rather than returned.
                if (value is not null)
                {
                    items.Add(value);
                }
            }
            return items;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task DeleteAsync(Guid id)
    {
        await _gate.WaitAsync();
        try
        {
            // Deleting an id that has no file does not throw.
            File.Delete(PathFor(id));
        }
        finally
        {
            _gate.Release();
        }
    }
}
