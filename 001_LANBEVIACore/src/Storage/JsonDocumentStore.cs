using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Sync;

namespace LANBEVIA.Core.Storage;

/// <summary>
/// Keeps the workspace's LANBEVIADataSet as one JSON file, passed through the local data
/// protector. Writes replace the file atomically and are serialized per database path within the
/// process. A save merges three ways against the file as it is now, using the snapshot the data
/// was loaded from (StoreBaseline), so concurrent edits of other keys survive.
/// </summary>
public sealed class JsonDocumentStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> WriteGates =
        new(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
    private readonly DocumentAssetTransaction.Ownership? _ownership;

    public JsonDocumentStore(LANBEVIAPathPolicy paths, ILocalDataProtector? protector = null)
        : this(paths, protector ?? NoOpLocalDataProtector.Instance, null)
    {
        DocumentAssetTransaction.RegisterWorkspace(paths);
    }

    private JsonDocumentStore(LANBEVIAPathPolicy paths, ILocalDataProtector protector, DocumentAssetTransaction.Ownership? ownership)
    {
        Paths = paths;
        DataProtector = protector;
        _ownership = ownership;
    }

    public LANBEVIAPathPolicy Paths { get; }
    public ILocalDataProtector DataProtector { get; }

    /// <summary>True for a store view returned by WithAssetOwnership.</summary>
    public bool HasAssetOwnership => _ownership is not null;

    private SemaphoreSlim WriteGate => WriteGates.GetOrAdd(Path.GetFullPath(Paths.DatabasePath), _ => new SemaphoreSlim(1, 1));

    /// <summary>
    /// Takes the workspace's asset ownership. On an owned view this re-enters through the held
    /// ownership; a fresh ownership first resolves any interrupted asset transaction.
    /// </summary>
    public async Task<DocumentAssetTransaction.Ownership> AcquireAssetOwnershipAsync(CancellationToken cancellationToken = default)
    {
        var ownership = await DocumentAssetTransaction.AcquireAsync(Paths.DatabasePath, false, cancellationToken, _ownership);
        if (_ownership is not null) return ownership;
        try { await DocumentAssetTransaction.RecoverAsync(this, cancellationToken); }
        catch { await ownership.DisposeAsync(); throw; }
        return ownership;
    }

    /// <summary>Shared with other read-only owners, exclusive of asset ownership.</summary>
    public Task<DocumentAssetTransaction.Ownership> AcquireReadOnlyAssetOwnershipAsync(CancellationToken cancellationToken = default) =>
        DocumentAssetTransaction.AcquireAsync(Paths.DatabasePath, true, cancellationToken, _ownership);

    public JsonDocumentStore WithAssetOwnership(DocumentAssetTransaction.Ownership ownership) =>
        new(Paths, DataProtector, ownership);

    public void EnsureFolders()
    {
        Directory.CreateDirectory(Paths.RootFolder);
        Directory.CreateDirectory(Paths.WorkingFolder);
        Directory.CreateDirectory(Paths.QueueFolder);
        Directory.CreateDirectory(Paths.SignatureManifestFolder);
        Directory.CreateDirectory(Path.GetDirectoryName(Paths.AuditLogPath)!);
    }

    /// <summary>A missing database loads as an empty data set.</summary>
    public async Task<LANBEVIADataSet> LoadAsync(CancellationToken cancellationToken = default)
    {
        var data = await ReadAsync(cancellationToken);
        return data with { StoreBaseline = JsonSerializer.Serialize(data, Json) };
    }

    /// <summary>
    /// Data without a baseline (not loaded from this store) replaces the database; otherwise the
    /// changes since its load are merged into the current file, and a change both sides made
    /// differently throws StoreConflictException.
    /// </summary>
    public async Task SaveAsync(LANBEVIADataSet data, CancellationToken cancellationToken = default)
    {
        await WriteGate.WaitAsync(cancellationToken);
        try
        {
            if (!string.IsNullOrEmpty(data.StoreBaseline))
            {
                var latest = await ReadAsync(cancellationToken);
                var merged = StoreSnapshotMerge.Merge(
                    JsonNode.Parse(data.StoreBaseline),
                    JsonSerializer.SerializeToNode(data, Json),
                    JsonSerializer.SerializeToNode(latest, Json));
                data = merged.Deserialize<LANBEVIADataSet>(Json) ?? throw new InvalidDataException("The merged store is empty.");
            }
            await WriteAsync(data, cancellationToken);
        }
        finally { WriteGate.Release(); }
    }

    /// <summary>
    /// Stores a flush's queue over the current file. The flush's items replace the ones it loaded
    /// (originalIds) that are still stored, loaded items it dropped are removed, and items queued
    /// since its load are kept after them. Receipts are merged with the stored ones.
    /// </summary>
    public async Task SaveSyncProgressAsync(
        IReadOnlyList<SyncQueueItem> queue,
        IReadOnlySet<Guid> originalIds,
        CancellationToken cancellationToken,
        IReadOnlyList<SyncDeliveryReceipt> receipts)
    {
        await WriteGate.WaitAsync(cancellationToken);
        try
        {
            var latest = await ReadAsync(cancellationToken);
            var stored = latest.SyncQueue.Select(item => item.Id).ToHashSet();
            await WriteAsync(latest with
            {
                SyncQueue = queue.Where(item => stored.Contains(item.Id))
                    .Concat(latest.SyncQueue.Where(item => !originalIds.Contains(item.Id)))
                    .ToArray(),
                DeliveryReceipts = DeliveryReceiptPolicy.Merge(receipts, latest.DeliveryReceipts)
            }, cancellationToken);
        }
        finally { WriteGate.Release(); }
    }

    /// <summary>
    /// Loads, mutates and writes back while holding the write gate, so the mutation sees exactly the
    /// snapshot that gets written. Returning the same instance writes nothing.
    /// </summary>
    public async Task MutateAsync(
        Func<LANBEVIADataSet, CancellationToken, Task<LANBEVIADataSet>> mutation,
        CancellationToken cancellationToken = default)
    {
        await WriteGate.WaitAsync(cancellationToken);
        try
        {
            var current = await ReadAsync(cancellationToken);
            var next = await mutation(current, cancellationToken);
            if (!ReferenceEquals(next, current)) await WriteAsync(next, cancellationToken);
        }
        finally { WriteGate.Release(); }
    }

    /// <summary>Replaces the database with the snapshot as it is, without merging.</summary>
    public async Task RestoreSnapshotAsync(LANBEVIADataSet snapshot, CancellationToken cancellationToken = default)
    {
        await WriteGate.WaitAsync(cancellationToken);
        try { await WriteAsync(snapshot, cancellationToken); }
        finally { WriteGate.Release(); }
    }

    private async Task<LANBEVIADataSet> ReadAsync(CancellationToken cancellationToken)
    {
        byte[] raw;
        try
        {
            // Delete sharing lets a concurrent save move its new file over this one.
            await using var input = new FileStream(Paths.DatabasePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536, true);
            raw = new byte[input.Length];
            await input.ReadExactlyAsync(raw, cancellationToken);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return new LANBEVIADataSet();
        }
        // A store written before protection was enabled is read as it is and protected on its next save.
        var clear = DataProtector.IsProtected(raw) ? DataProtector.Unprotect(raw) : raw;
        return JsonSerializer.Deserialize<LANBEVIADataSet>(clear, Json)
               ?? throw new InvalidDataException("The document store is empty.");
    }

    private async Task WriteAsync(LANBEVIADataSet data, CancellationToken cancellationToken)
    {
        using var bytes = new MemoryStream(DataProtector.Protect(JsonSerializer.SerializeToUtf8Bytes(data, Json)));
        await DocumentAssetTransaction.WriteFileAsync(bytes, Path.GetFullPath(Paths.DatabasePath), cancellationToken);
    }
}
