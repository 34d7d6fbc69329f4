/*
 * Builds and runs a resumable, chunked upload of a signed queue item's files to a PC.
 * CreatePlanAsync hashes the payload and any working, unsigned and manifest files while holding a
 * document asset transaction, then freezes them into a request plus a role-to-path map.
 * TransferAsync re-freezes that request and re-hashes every local file to confirm nothing changed.
 * It then opens a session through the transport and sends each distinct asset from the PC's
 * verified offset. Last, it checks the finalize proof and the delivery receipt against the frozen
 * request, and any mismatch throws.
 */
using System.Text.Json.Serialization;
using System.Buffers.Binary;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.App.Services;

public static class LanSignedUploadTransfer
{
    public static async Task<LanSignedUploadPlan> CreatePlanAsync(LANBEVIADocument document, SyncQueueItem item, string templateRevision, string? manifestPath = null, CancellationToken token = default, DocumentAssetTransaction.Ownership? participant = null)
    {
        token.ThrowIfCancellationRequested();
        // Only "signed" queue items with a valid payload hash, a positive size and a payload file
        // on disk can be planned.
        if (item.Operation != "signed" || !LanUploadSessionValidation.IsHash(item.PayloadHash) || item.PayloadSizeBytes <= 0 || !File.Exists(item.PayloadPath))
        {
            throw new InvalidDataException("The immutable signed queue payload is required. Queue entry retained.");
        }
        // The transaction stays acquired until the method returns, so it covers both the
        // projection and the hashing of every asset.
        await using var transaction = await DocumentAssetTransaction.AcquireForPathAsync(item.PayloadPath, token, participant).ConfigureAwait(false);
        // Projection failures are rethrown as InvalidDataException, with the original kept as the
        // inner exception.
        try { document = QueuedSigningSnapshot.ProjectDocument(document, item); }
        catch (InvalidOperationException e) { throw new InvalidDataException("Frozen signing metadata is invalid. Queue entry retained.", e); }
        var paths = new Dictionary<LanUploadAssetRole, string> { [LanUploadAssetRole.Payload] = Path.GetFullPath(item.PayloadPath) };
        // The working and unsigned copies are optional and are added only when the projected
        // document names an existing file; a named manifest that is missing throws instead.
        if (!string.IsNullOrWhiteSpace(document.WorkingCopyPath) && File.Exists(document.WorkingCopyPath)) paths.Add(LanUploadAssetRole.Working, Path.GetFullPath(document.WorkingCopyPath));
        if (!string.IsNullOrWhiteSpace(document.UnsignedCopyPath) && File.Exists(document.UnsignedCopyPath)) paths.Add(LanUploadAssetRole.Unsigned, Path.GetFullPath(document.UnsignedCopyPath));
        if (manifestPath is not null)
        {
            if (!File.Exists(manifestPath)) throw new FileNotFoundException("Queued signature manifest is missing.", manifestPath);
            paths.Add(LanUploadAssetRole.Manifest, Path.GetFullPath(manifestPath));
        }
        var assets = new List<LanUploadAsset>();
        // Keyed by full path, case-insensitive on Windows, so two roles that point at one file are
        // hashed once and share the same hash and size.
        var identities = new Dictionary<string, (string Hash, long Size)>(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        foreach (var (role, path) in paths)
        {
            // Runs for every role, even when the file's identity is already cached.
            LANBEVIA.Core.Services.WorkspaceBackupArchive.RejectReparseAncestors(path);
            if (!identities.TryGetValue(path, out var identity))
            {
                await using var input = Open(path);
                // Each distinct file must be non-empty and no larger than the per-asset limit.
                if (input.Length <= 0 || input.Length > new LanUploadLimits().MaximumAssetBytes) throw new InvalidDataException("Local signed upload asset is empty or too large.");
                identity = (Convert.ToHexString(await SHA256.HashDataAsync(input, token).ConfigureAwait(false)), input.Length);
                identities.Add(path, identity);
            }
            assets.Add(new LanUploadAsset(role, Path.GetFileName(path), identity.Hash, identity.Size));
        }
        // The binding ties the upload to the document, queue item, payload hash and size, and
        // template revision. The envelope carries the projected document with the queue item.
        var request = LanUploadSessionValidation.Freeze(new LanUploadRequest(new LanUploadBinding(item.DocumentId, item.Id, item.PayloadHash, item.PayloadSizeBytes, templateRevision), assets, new LanUploadEnvelope(document, item)), new LanUploadLimits());
        // TransferAsync uses this read-only map to reopen each role's file.
        return new(request, new ReadOnlyDictionary<LanUploadAssetRole, string>(paths));
    }

    public static async Task<SyncDeliveryReceipt> TransferAsync(LanSignedUploadPlan plan, ILanSignedUploadTransport transport, string deviceId, CancellationToken token = default, DocumentAssetTransaction.Ownership? participant = null)
    {
        token.ThrowIfCancellationRequested();
        LanUploadSessionValidation.Device(deviceId);
        // Freezing again checks the plan against new limits, not only at the time the plan was
        // built.
        var request = LanUploadSessionValidation.Freeze(plan.Request, new LanUploadLimits());
        await using var transaction = await DocumentAssetTransaction.AcquireForPathAsync(plan.Paths[LanUploadAssetRole.Payload], token, participant).ConfigureAwait(false);
        // Streams are keyed by asset id, and the finally block disposes every one, including when
        // a later check throws.
        var streams = new Dictionary<string, FileStream>(StringComparer.Ordinal);
        try
        {
            // Assets that share an asset id, meaning one file under several roles, are opened and
            // verified once.
            foreach (var asset in request.Assets.DistinctBy(LanUploadSessionValidation.AssetId))
            {
                var input = Open(plan.Paths[asset.Role]);
                streams.Add(LanUploadSessionValidation.AssetId(asset), input);
                // The stream is registered before this check, so it is still disposed if the
                // file's size or hash no longer matches the plan.
                if (input.Length != asset.SizeBytes || Convert.ToHexString(await SHA256.HashDataAsync(input, token).ConfigureAwait(false)) != asset.Hash) throw new InvalidDataException("Local queued asset changed. Queue entry retained.");
                input.Position = 0;
            }
            // All local verification finishes before any network session is opened.
            var session = await transport.OpenAsync(request, token).ConfigureAwait(false);
            VerifySession(request, session);
            // One buffer is reused for every chunk. Its size comes from the session, which
            // VerifySession limits to 16,384 to 1,048,576 bytes.
            var buffer = new byte[session.ChunkBytes];
            foreach (var asset in request.Assets.DistinctBy(LanUploadSessionValidation.AssetId))
            {
                // Sending resumes at the PC's verified byte count for this role. For duplicate
                // assets, only the first role is sent, and VerifySession has already required all
                // duplicates to report the same offset.
                var offset = session.Offsets.Single(value => value.Role == asset.Role).VerifiedBytes;
                var input = streams[LanUploadSessionValidation.AssetId(asset)];
                input.Position = offset;
                while (offset < asset.SizeBytes)
                {
                    // Example: for a 100,000-byte asset with 65,536-byte chunks from offset 0, the
                    // first chunk is 65,536 bytes and the second is 34,464.
                    var count = (int)Math.Min(buffer.Length, asset.SizeBytes - offset);
                    await input.ReadExactlyAsync(buffer.AsMemory(0, count), token).ConfigureAwait(false);
                    var hash = LanUploadSessionValidation.Hash(buffer.AsSpan(0, count));
                    var acknowledged = await transport.WriteChunkAsync(request.Binding, session.SessionId, asset.Role, offset, buffer.AsMemory(0, count), hash, token).ConfigureAwait(false);
                    // The PC must acknowledge exactly the end of the chunk just sent, and that
                    // value becomes the start of the next chunk.
                    if (acknowledged != offset + count) throw new InvalidDataException("PC chunk acknowledgement has an unexpected offset.");
                    offset = acknowledged;
                }
            }
            var proof = await transport.FinalizeAsync(request.Binding, session.SessionId, token).ConfigureAwait(false);
            // The proof must echo version 1, this session, the deviceId argument as the
            // authenticated device, the binding, the descriptor hash, the same asset list in the
            // same order, and a set finalize time.
            if (proof is null || proof.Version != 1 || proof.SessionId != session.SessionId || proof.AuthenticatedDeviceId != deviceId || proof.Binding != request.Binding || proof.DescriptorHash != LanUploadSessionValidation.DescriptorHash(request) || proof.Assets is null || !proof.Assets.SequenceEqual(request.Assets) || proof.FinalizedAt == default) throw new InvalidDataException("PC finalized upload proof does not match the frozen queue.");
            var receipt = await transport.DeliverAsync(request.Binding, session.SessionId, token).ConfigureAwait(false) ?? throw new IOException("PC output receipt is missing. Queue entry retained.");
            LANBEVIA.Core.Sync.DeliveryReceiptPolicy.Verify(receipt, request.Envelope.QueueItem);
            // A receipt counts only if its destination is "PC" and it has an output saved time.
            if (receipt.Destination != "PC" || receipt.OutputSavedAt is null) throw new IOException("The PC has not saved this signed file to its output destination. Queue entry retained.");
            return receipt;
        }
        finally { foreach (var stream in streams.Values) await stream.DisposeAsync().ConfigureAwait(false); }
    }

    /// <summary>
    /// Opens read-only with read sharing, after the same reparse-ancestor check used during
    /// planning.
    /// </summary>
    private static FileStream Open(string path)
    {
        LANBEVIA.Core.Services.WorkspaceBackupArchive.RejectReparseAncestors(path);
        return new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65_536, FileOptions.SequentialScan | FileOptions.Asynchronous);
    }

    /// <summary>
    /// Validates the PC's session descriptor before any chunk is sent.
    /// </summary>
    private static void VerifySession(LanUploadRequest request, LanUploadSession session)
    {
        // Requires a non-empty session id, a matching descriptor hash, a chunk size within range,
        // and one non-null offset per asset with distinct roles.
        if (session is null || session.SessionId == Guid.Empty || session.DescriptorHash != LanUploadSessionValidation.DescriptorHash(request) || session.ChunkBytes < 16_384 || session.ChunkBytes > 1_048_576 || session.Offsets is null || session.Offsets.Count != request.Assets.Count || session.Offsets.Any(value => value is null) || session.Offsets.Select(value => value.Role).Distinct().Count() != request.Assets.Count) throw new InvalidDataException("Invalid PC upload session descriptor.");
        foreach (var asset in request.Assets)
        {
            var bytes = (session.Offsets.SingleOrDefault(value => value.Role == asset.Role) ?? throw new InvalidDataException("Missing PC asset offset.")).VerifiedBytes;
            // A partial offset must be a whole number of chunks. With 65,536-byte chunks, 131,072
            // is accepted, but 100,000 is accepted only if it equals the asset size. A finalized
            // session must report every asset as complete.
            if (bytes < 0 || bytes > asset.SizeBytes || (bytes != asset.SizeBytes && bytes % session.ChunkBytes != 0) || session.Finalized && bytes != asset.SizeBytes) throw new InvalidDataException("Invalid PC verified asset offset.");
            // Roles that share an asset id must report the same verified byte count, because only
            // one of them is sent.
            foreach (var duplicate in request.Assets.Where(candidate => LanUploadSessionValidation.AssetId(candidate) == LanUploadSessionValidation.AssetId(asset)))
                if (session.Offsets.Single(value => value.Role == duplicate.Role).VerifiedBytes != bytes) throw new InvalidDataException("PC duplicate asset offsets disagree.");
        }
    }
}
