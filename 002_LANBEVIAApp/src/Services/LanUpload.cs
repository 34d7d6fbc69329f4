/*
 * Validates and normalises LAN upload descriptors, and holds a finished upload's opened asset
 * streams until they are disposed. LanFinalizedUpload bundles the proof, envelope, per-role asset
 * streams and paths with a gate file stream. Disposing it closes the asset streams and then the
 * gate. LanUploadSessionValidation holds static checks. Freeze runs Binding, asset, FileName and
 * metadata checks in turn, then round-trips the request through JSON to return a normalised copy.
 * DescriptorHash and Key derive uppercase SHA-256 hex identifiers from that same JSON form, so
 * changing the serializer options changes every identifier.
 */
using LANBEVIA.Core.Models;
using System.Collections.ObjectModel;
using System.Text.Json;

namespace LANBEVIA.App.Services;

/// <summary>
/// Immutable authenticated envelope. No LAN code receives a Document,
/// service or persistence root; transaction/IO seams are remote-only.
/// </summary>
public sealed class LanFinalizedUpload : IAsyncDisposable
{
    /// <summary>
    /// Held for the lifetime of the finalized upload and disposed last, after every asset stream.
    /// </summary>
    private readonly FileStream _gate;
    /// <summary>
    /// Makes a second DisposeAsync call return without touching any stream again.
    /// </summary>
    private bool _disposed;

    internal LanFinalizedUpload(
        LanUploadProof proof,
        LanUploadEnvelope envelope,
        IDictionary<LanUploadAssetRole, Stream> assets,
        IDictionary<LanUploadAssetRole, string> paths,
        FileStream gate)
    {
        Proof = proof;
        Envelope = envelope;
        // ReadOnlyDictionary wraps the caller's dictionary rather than copying it, so later
        // changes to the passed dictionary still show through.
        Assets = new ReadOnlyDictionary<LanUploadAssetRole, Stream>(assets);
        AssetPaths = new ReadOnlyDictionary<LanUploadAssetRole, string>(paths);
        _gate = gate;
    }

    public LanUploadProof Proof { get; }
    public LanUploadEnvelope Envelope { get; }
    public IReadOnlyDictionary<LanUploadAssetRole, Stream> Assets { get; }
    public IReadOnlyDictionary<LanUploadAssetRole, string> AssetPaths { get; }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
            return;

        // Set before any stream is disposed, so a throw partway through still leaves the object
        // marked and a retry does nothing.
        _disposed = true;
        try
        {
            // If one stream's dispose throws, the remaining asset streams are skipped, but the
            // finally block still disposes the gate.
            foreach (Stream stream in Assets.Values)
                await stream.DisposeAsync();
        }
        finally
        {
            await _gate.DisposeAsync();
        }
    }
}

/// <summary>
/// Static, portability-safe validation primitives. Instance/preflight rules
/// remain with the store because they inspect, install or remove private files.
/// </summary>
internal static class LanUploadSessionValidation
{
    /// <summary>
    /// 8 * 1024 * 1024 = 8,388,608 bytes.
    /// </summary>
    internal const int MaximumRecordBytes = 8 * 1024 * 1024;
    /// <summary>
    /// 4,194,304 bytes; Freeze rejects canonical request JSON longer than this.
    /// </summary>
    internal const int MaximumRequestBytes = 4 * 1024 * 1024;
    /// <summary>
    /// Web defaults use camelCase property names, and every hash and key below is taken over JSON
    /// produced with these options.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Convert.ToHexString yields 64 uppercase hex characters for a SHA-256 digest.
    /// </summary>
    internal static string Hash(ReadOnlySpan<byte> bytes) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
    /// <summary>
    /// Accepts either letter case; callers uppercase the value afterwards so ordinal comparisons
    /// match.
    /// </summary>
    internal static bool IsHash(string? hash) => hash is { Length: 64 } && hash.All(Uri.IsHexDigit);

    internal static void Device(string device)
    {
        // Rejects blank names, names over 128 chars, surrounding whitespace, control characters,
        // slashes and colons.
        if (string.IsNullOrWhiteSpace(device) || device.Length > 128 || device != device.Trim() ||
            device.Any(c => char.IsControl(c) || c is '/' or '\\' or ':'))
            throw new InvalidDataException("Invalid authenticated device identity.");
    }

    internal static LanUploadBinding Binding(LanUploadBinding binding)
    {
        if (binding is null || binding.DocumentId == Guid.Empty || binding.QueueItemId == Guid.Empty ||
            !IsHash(binding.PayloadHash) || binding.PayloadSizeBytes <= 0 ||
            string.IsNullOrWhiteSpace(binding.TemplateRevision) || binding.TemplateRevision.Length > 128 ||
            binding.TemplateRevision != binding.TemplateRevision.Trim() ||
            binding.TemplateRevision.Any(c => char.IsControl(c) || c is '/' or '\\' or ':'))
            throw new InvalidDataException("Invalid upload binding or template revision.");
        // Returns a copy with an uppercase hash so it compares ordinally equal to the uppercased
        // asset hashes in Freeze.
        return binding with { PayloadHash = binding.PayloadHash.ToUpperInvariant() };
    }

    internal static void Limits(LanUploadLimits limits)
    {
        // Chunk must be 16 KiB to 1 MiB; asset at most 512 MiB; session at most 2 GiB; store
        // between session and 8 GiB. Session/chunk + 4 must not exceed 32768: 2 GiB with 64 KiB
        // chunks gives 32768 + 4 and fails, while 128 KiB chunks give 16388 and pass.
        if (limits.ChunkBytes < 16 * 1024 || limits.ChunkBytes > 1024 * 1024 ||
            limits.MaximumAssetBytes <= 0 || limits.MaximumAssetBytes > 512L * 1024 * 1024 ||
            limits.MaximumSessionBytes <= 0 || limits.MaximumSessionBytes > 2147483648L ||
            limits.MaximumStoreBytes < limits.MaximumSessionBytes ||
            limits.MaximumStoreBytes > 2147483648L * 4 ||
            limits.MaximumSessionBytes / limits.ChunkBytes + 4 > 32768 ||
            limits.MaximumSessions is < 1 or > 256 ||
            limits.IncompleteLifetime <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(limits));
    }

    internal static LanUploadRequest Freeze(LanUploadRequest request, LanUploadLimits limits)
    {
        // Checks every object the later steps dereference before using any of them.
        if (request is null || request.Assets is null ||
            request.Envelope?.Document is null || request.Envelope.QueueItem is null)
            throw new InvalidDataException("Missing upload descriptors or frozen metadata.");
        LanUploadBinding binding = Binding(request.Binding);
        // Requires one to four assets, each with a defined role, a valid hash and a size within
        // MaximumAssetBytes, and no role used twice.
        if (request.Assets.Count is < 1 or > 4 || request.Assets.Any(asset =>
                asset is null || !Enum.IsDefined(asset.Role) || !IsHash(asset.Hash) ||
                asset.SizeBytes <= 0 || asset.SizeBytes > limits.MaximumAssetBytes) ||
            request.Assets.Select(asset => asset.Role).Distinct().Count() != request.Assets.Count)
            throw new InvalidDataException("Invalid upload asset descriptors.");
        foreach (LanUploadAsset asset in request.Assets)
            FileName(asset.FileName);
        // Sorting by role makes the serialized form independent of the order the client sent the
        // assets in.
        LanUploadAsset[] assets = [.. request.Assets.OrderBy(asset => asset.Role).Select(asset =>
            asset with { Hash = asset.Hash.ToUpperInvariant() })];
        // Roles are already distinct, so there is at most one payload; a missing payload is
        // rejected below.
        LanUploadAsset? payload = assets.SingleOrDefault(asset => asset.Role == LanUploadAssetRole.Payload);
        // UniqueBytes counts identical hash+size pairs once: two 100-byte assets with the same
        // hash count as 100 bytes.
        if (payload is null || payload.Hash != binding.PayloadHash ||
            payload.SizeBytes != binding.PayloadSizeBytes ||
            UniqueBytes(assets) > limits.MaximumSessionBytes)
            throw new InvalidDataException("Payload or session size does not match its immutable binding.");
        SyncQueueItem item = request.Envelope.QueueItem;
        LANBEVIADocument document = request.Envelope.Document;
        // The item and document hashes were not normalised, so they are compared
        // case-insensitively against the uppercased binding hash.
        if (item.Id != binding.QueueItemId || item.DocumentId != binding.DocumentId ||
            document.Id != binding.DocumentId || item.Operation != "signed" ||
            !string.Equals(item.PayloadHash, binding.PayloadHash, StringComparison.OrdinalIgnoreCase) ||
            item.PayloadSizeBytes != binding.PayloadSizeBytes ||
            !string.Equals(document.SignedPayloadHash, binding.PayloadHash, StringComparison.OrdinalIgnoreCase) ||
            document.SignedPayloadSizeBytes != binding.PayloadSizeBytes ||
            document.Areas is null || document.Confirmations is null)
            throw new InvalidDataException("Frozen queue metadata does not match the upload binding.");
        try
        {
            // Any InvalidOperationException from projecting or capturing the snapshot is rethrown
            // as InvalidDataException.
            QueuedSigningSnapshot.ProjectDocument(document, item);
            QueuedSigningSnapshot? signingSnapshot = item.SigningSnapshot;
            // A stored snapshot must equal a fresh capture and match the document's signing time
            // exactly; no stored snapshot skips this check.
            if (signingSnapshot is not null &&
                (!signingSnapshot.Equals(QueuedSigningSnapshot.Capture(document, item)) ||
                 !document.SignedAt.HasValue || !signingSnapshot.SignedAt.EqualsExact(document.SignedAt.Value)))
                throw new InvalidDataException(
                    "Upload metadata differs from its captured signing snapshot.");
        }
        catch (InvalidOperationException exception)
        {
            throw new InvalidDataException("Invalid frozen signing snapshot.", exception);
        }
        // Serializes the normalised binding and the sorted assets, not the caller's originals.
        byte[] canonical = JsonSerializer.SerializeToUtf8Bytes(
            request with { Binding = binding, Assets = assets }, Json);
        if (canonical.Length > MaximumRequestBytes)
            throw new InvalidDataException("Frozen upload metadata is too large.");
        // Deserializing the bytes builds a new object graph that shares no references with the
        // caller's request.
        return JsonSerializer.Deserialize<LanUploadRequest>(canonical, Json)!;
    }

    internal static long UniqueBytes(IEnumerable<LanUploadAsset> assets)
        => assets.DistinctBy(AssetId).Sum(asset => asset.SizeBytes);
    /// <summary>
    /// Invariant culture keeps the digits unlocalised, giving for example "&lt;64 hex
    /// chars&gt;-1024".
    /// </summary>
    internal static string AssetId(LanUploadAsset asset) => asset.Hash.ToUpperInvariant() + "-" + asset.SizeBytes.ToString(System.Globalization.CultureInfo.InvariantCulture);

    internal static string DescriptorHash(LanUploadRequest request)
    {
        // Attempt counters and volatile diagnostics cannot turn an idempotent replay into a conflict.
        SyncQueueItem item = request.Envelope.QueueItem;
        // State, Attempts, LastError, UpdatedAt (reset to CreatedAt) and PayloadLastWriteTimeUtc
        // are replaced with fixed values before hashing, so requests differing only in these
        // fields get the same hash.
        return Hash(JsonSerializer.SerializeToUtf8Bytes(request with { Envelope = request.Envelope with {
            QueueItem = item with { State = SyncState.Pending, Attempts = 0, LastError = string.Empty,
                UpdatedAt = item.CreatedAt, PayloadLastWriteTimeUtc = null } } }, Json));
    }

    /// <summary>
    /// The same device and binding always produce the same key; the v = 1 field is part of the
    /// hashed JSON.
    /// </summary>
    internal static string Key(string device, LanUploadBinding binding)
        => Hash(JsonSerializer.SerializeToUtf8Bytes(new { v = 1, device, binding }, Json));

    internal static void FileName(string name)
    {
        // Rejects characters Windows forbids in file names, a trailing dot, surrounding
        // whitespace, "." and "..".
        if (string.IsNullOrWhiteSpace(name) || name.Length > 200 || name != name.Trim() || name.EndsWith('.') ||
            name is "." or ".." || name.Any(c => char.IsControl(c) || "<>:\"/\\|?*".Contains(c)))
            throw new InvalidDataException("Asset filename must be a safe leaf name.");
        // The stem is the text before the first dot, so "con.txt" and "COM1.log" are rejected
        // while "COM10" and "COM0" pass.
        string stem = name.Split('.')[0].ToUpperInvariant();
        if (stem is "CON" or "PRN" or "AUX" or "NUL" || Enumerable.Range(1, 9).Any(i => stem == "COM" + i || stem == "LPT" + i))
            throw new InvalidDataException("Reserved asset filename.");
    }
}
