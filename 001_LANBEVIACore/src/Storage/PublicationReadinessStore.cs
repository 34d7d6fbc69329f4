/*
 * Keeps one JSON readiness record for each combination of PC certificate fingerprint, device and
 * document, named by a SHA-256 hash of those three values. Each public operation normalizes its
 * binding, takes DocumentAssetTransaction ownership of the record path and then an exclusive
 * folder lock file. It reads and checks the current record, then writes a replacement through a
 * temporary file. PublishAsync assigns a publication, RecordAsync adds device receipts in rising
 * sequence, and WithdrawAsync marks a withdrawal; the latter two need a record whose binding
 * matches exactly.
 */
using System.Security.Cryptography;
using System.Text.Json;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;

namespace LANBEVIA.Core.Storage;

public sealed class PublicationReadinessStore
{
    // Records larger than this bound are rejected before they are read into
    // memory or written to storage.
    private const int MaximumRecordBytes = 65_536;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string _folder;
    private readonly TimeProvider _clock;

    public PublicationReadinessStore(LANBEVIAPathPolicy paths, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // The root is made absolute once here, so a relative root is fixed to the current
        // directory at construction.
        _folder = Path.Combine(Path.GetFullPath(paths.RootFolder), "publication-readiness-v1");
        _clock = clock ?? TimeProvider.System;
        WorkspaceBackupArchive.RejectReparseAncestors(_folder);
    }

    public async Task<PublicationReadinessEntry?> PublishAsync(PublicationReadinessBinding binding, Guid? expectedPublicationId = null, CancellationToken token = default, DocumentAssetTransaction.Ownership? participant = null)
    {
        binding = PublicationReadinessPolicy.Normalize(binding);
        var path = RecordPath(binding);
        await using var ownership = await DocumentAssetTransaction.AcquireForPathAsync(path, token, participant);
        await using var gate = await LockAsync(token);
        var entry = await ReadAsync(path, token);
        // Publishing an identical binding again writes nothing and returns the stored entry
        // unchanged.
        if (entry?.Binding == binding) return entry;
        // A changed binding with the same publication id is accepted. A different id is accepted
        // only when the caller passes the stored id as expectedPublicationId. With no stored
        // record the left sides are null, so the call passes only when expectedPublicationId is
        // null too.
        if (entry?.Binding.PublicationId != binding.PublicationId && entry?.Binding.PublicationId != expectedPublicationId)
            throw new StoreConflictException("The publication changed. Reload before assigning a new publication identity.");
        // Receipt and withdrawal fields of the earlier entry are not carried over.
        entry = new PublicationReadinessEntry { Binding = binding, PublishedAt = _clock.GetUtcNow() };
        await WriteAsync(path, entry, token);
        return entry;
    }

    public async Task<PublicationReadinessEntry?> GetAsync(PublicationReadinessBinding binding, CancellationToken token = default, DocumentAssetTransaction.Ownership? participant = null)
    {
        var path = RecordPath(PublicationReadinessPolicy.Normalize(binding));
        await using var ownership = await DocumentAssetTransaction.AcquireForPathAsync(path, token, participant);
        await using var gate = await LockAsync(token);
        return await ReadAsync(path, token);
    }

    public async Task<PublicationReceiptWriteResult> RecordAsync(PublicationReadinessBinding expected, PublicationReadinessReceipt receipt, PublicationReceiptAdmission admission, CancellationToken token = default, DocumentAssetTransaction.Ownership? participant = null)
    {
        // Validation sees the raw inputs, before normalization.
        PublicationReadinessPolicy.ValidateReceipt(expected, receipt, admission);
        expected = PublicationReadinessPolicy.Normalize(expected);
        receipt = PublicationReadinessPolicy.NormalizeReceipt(receipt);
        var path = RecordPath(expected);
        await using var ownership = await DocumentAssetTransaction.AcquireForPathAsync(path, token, participant);
        await using var gate = await LockAsync(token);
        var current = await ReadAsync(path, token);
        // This throws when no record exists, so the null-forgiving access below never meets null.
        RequireCurrent(current, expected);
        if (current!.WithdrawnAt is not null) throw new StoreConflictException("The publication was withdrawn; device evidence is not current readiness.");
        var previous = current.LatestReceipt;
        if (previous is not null)
        {
            // An exact replay returns the true flag and writes nothing. Otherwise the id must
            // differ and the sequence must rise: after a stored sequence of 4, a receipt at 4 or
            // lower is refused and one at 5 is stored.
            if (previous == receipt) return new PublicationReceiptWriteResult(current, true);
            if (previous.Id == receipt.Id || previous.Sequence >= receipt.Sequence)
                throw new StoreConflictException("Conflicting or out-of-order publication receipt.");
        }
        var next = current with { LatestReceipt = receipt, PcReceivedAt = _clock.GetUtcNow() };
        await WriteAsync(path, next, token);
        return new PublicationReceiptWriteResult(next, false);
    }

    public async Task<PublicationReadinessEntry> WithdrawAsync(PublicationReadinessBinding binding, PublicationBlockReason reason = PublicationBlockReason.Withdrawn, CancellationToken token = default, DocumentAssetTransaction.Ownership? participant = null)
    {
        // IsDefined rejects numeric values outside the enum.
        if (!Enum.IsDefined(reason) || reason == PublicationBlockReason.None)
            throw new InvalidDataException("A withdrawal reason is required.");
        binding = PublicationReadinessPolicy.Normalize(binding);
        var path = RecordPath(binding);
        await using var ownership = await DocumentAssetTransaction.AcquireForPathAsync(path, token, participant);
        await using var gate = await LockAsync(token);
        var current = await ReadAsync(path, token);
        RequireCurrent(current, binding);
        // A repeated withdrawal keeps the first time and reason and writes nothing.
        if (current!.WithdrawnAt is not null) return current;
        var withdrawn = current with { WithdrawnAt = _clock.GetUtcNow(), WithdrawalReason = reason };
        await WriteAsync(path, withdrawn, token);
        return withdrawn;
    }

    private string RecordPath(PublicationReadinessBinding binding)
    {
        // Only fingerprint, device and document enter the hash, so the publication id does not
        // change the file name and a new publication replaces its scope's record. The 64 hex
        // digits keep caller text out of the path.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new
        {
            pc = binding.PcCertificateFingerprint,
            device = binding.DeviceId,
            document = binding.DocumentId
        }, Json);
        var digest = Convert.ToHexString(SHA256.HashData(bytes));
        return Path.Combine(_folder, digest + ".json");
    }

    private async Task<FileStream> LockAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        WorkspaceBackupArchive.RejectReparseAncestors(_folder);
        Directory.CreateDirectory(_folder);
        var path = Path.Combine(_folder, ".lock");
        while (true)
        {
            token.ThrowIfCancellationRequested();
            WorkspaceBackupArchive.RejectReparseAncestors(path);
            try
            {
                // FileShare.None makes the open itself the lock, across processes too. The caller
                // holds the stream until disposal, and the lock file stays in place afterwards.
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.Asynchronous);
            }
            catch (IOException ex) when ((ex.HResult & 0xFFFF) is 32 or 33 or 11)
            {
                // Opens failing with one of the listed low-word HResult codes wait 10 ms and retry
                // until success or cancellation; other IO errors propagate.
                await Task.Delay(10, token).ConfigureAwait(false);
            }
        }
    }

    private async Task<PublicationReadinessEntry?> ReadAsync(string path, CancellationToken token)
    {
        WorkspaceBackupArchive.RejectReparseAncestors(path);
        FileStream stream;
        try
        {
            stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, MaximumRecordBytes, FileOptions.Asynchronous);
        }
        catch (FileNotFoundException)
        {
            // PublishAsync treats a missing record as a fresh scope, while RequireCurrent turns it
            // into a conflict.
            return null;
        }
        await using var input = stream;
        // Length is checked before allocation, so the int cast cannot overflow.
        if (input.Length > MaximumRecordBytes) throw new InvalidDataException("Publication readiness record is too large.");
        var bytes = new byte[(int)input.Length];
        await input.ReadExactlyAsync(bytes, token).ConfigureAwait(false);
        PublicationReadinessEntry entry;
        try
        {
            // A JSON null literal is rejected just like malformed JSON.
            entry = JsonSerializer.Deserialize<PublicationReadinessEntry>(bytes, Json)
                    ?? throw new InvalidDataException("Empty publication readiness record.");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("Invalid publication readiness record.", ex);
        }
        PublicationReadinessPolicy.ValidateEntry(entry);
        var normalized = PublicationReadinessPolicy.Normalize(entry.Binding);
        // Recomputing the name from the stored binding rejects a record copied or renamed into
        // another scope's file.
        if (RecordPath(normalized) != path)
            throw new InvalidDataException("Publication readiness record is in a different device/PC/document scope.");
        return entry with
        {
            Binding = normalized,
            LatestReceipt = entry.LatestReceipt is null ? null : PublicationReadinessPolicy.NormalizeReceipt(entry.LatestReceipt)
        };
    }

    private static void RequireCurrent(PublicationReadinessEntry? current, PublicationReadinessBinding expected)
    {
        // Only the current publication assignment may receive a readiness write.
        if (current is null || current.Binding != expected)
            throw new StoreConflictException("No matching current publication assignment.");
    }

    private static async Task WriteAsync(string path, PublicationReadinessEntry entry, CancellationToken token)
    {
        PublicationReadinessPolicy.ValidateEntry(entry);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(entry, Json);
        if (bytes.Length > MaximumRecordBytes) throw new InvalidDataException("Publication readiness record is too large.");
        // The random suffix keeps concurrent or leftover temporary files apart, and CreateNew
        // refuses an existing one.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        WorkspaceBackupArchive.RejectReparseAncestors(path);
        WorkspaceBackupArchive.RejectReparseAncestors(temporary);
        try
        {
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, MaximumRecordBytes, FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await output.WriteAsync(bytes, token).ConfigureAwait(false);
                await output.FlushAsync(token).ConfigureAwait(false);
                // The data reaches the disk before the file takes the record's name.
                output.Flush(flushToDisk: true);
            }
            // A cancellation here stops before the move and leaves the previous record in place.
            token.ThrowIfCancellationRequested();
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // The temporary file still exists only when writing or the move failed or was
            // cancelled.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
