/*
 * Keeps resumable uploads on disk, one folder per device and binding under root. A session is
 * opened or resumed from a frozen request, filled by appending hash-checked chunks to one part
 * file per asset, then finalized by checking each whole file's size and SHA-256 and writing
 * proof.json. Delivery opens the finalized files under a lock file, and release deletes the folder
 * once the PC has saved the output. Open, chunk writes and finalize run one at a time under one
 * gate, and every call after open must present the session id stored in session.json.
 */
using System.Security.Cryptography;
using System.Text.Json;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.App.Services;

/// <summary>
/// Hub-side resumable signed uploads. One session per device and binding lives in its own folder:
/// the frozen request, one part file per asset (appended chunk by chunk, each chunk hash-checked)
/// and, once every asset is complete and hashes to its descriptor, the proof.
/// </summary>
internal sealed class LanUploadSessionStore(string root, TimeProvider clock, LanUploadLimits? limits = null)
{
    /// <summary>
    /// Default limits apply when none are given; ChunkBytes and MaximumSessions both come from
    /// here.
    /// </summary>
    private readonly LanUploadLimits _limits = limits ?? new LanUploadLimits();
    /// <summary>
    /// Serializes open, chunk writes and finalize within this instance, so two callers cannot
    /// append to the same part file or both create a session folder at once.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// The folder name comes from the device and the normalized binding, so the same device
    /// uploading for the same binding lands in the same folder and can resume.
    /// </summary>
    private string Folder(string device, LanUploadBinding binding) =>
        Path.Combine(root, LanUploadSessionValidation.Key(device, LanUploadSessionValidation.Binding(binding)));

    /// <summary>
    /// Each asset role has one part file named after the role; its length is the count of bytes
    /// accepted so far.
    /// </summary>
    private static string AssetPath(string folder, LanUploadAssetRole role) => Path.Combine(folder, role + ".part");

    public async Task<LanUploadSession> OpenAsync(string device, LanUploadRequest request, CancellationToken token)
    {
        // Validation and freezing run before the gate, so a malformed request is refused without
        // touching disk.
        LanUploadSessionValidation.Device(device);
        var frozen = LanUploadSessionValidation.Freeze(request, _limits);
        var descriptor = LanUploadSessionValidation.DescriptorHash(frozen);
        await _gate.WaitAsync(token);
        try
        {
            var folder = Folder(device, frozen.Binding);
            var saved = await ReadRequestAsync(folder, token);
            // A different descriptor under the same binding starts over; the same one resumes.
            if (saved is null || LanUploadSessionValidation.DescriptorHash(saved.Value.Request) != descriptor)
            {
                // A stale or mismatched session is deleted first, taking its part files with it,
                // so it is not counted against the limit below.
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
                // Counts every session folder under root; e.g. with MaximumSessions 8 and 8
                // folders present, a new upload is refused until one is released.
                if (Directory.Exists(root) && Directory.GetDirectories(root).Length >= _limits.MaximumSessions)
                    throw new IOException("Too many open uploads on the PC. Retry later.");
                Directory.CreateDirectory(folder);
                // A fresh session id means chunk writes or finalize calls still carrying the
                // previous id now fail in RequireAsync.
                saved = (Guid.NewGuid(), frozen);
                await File.WriteAllBytesAsync(Path.Combine(folder, "session.json"),
                    JsonSerializer.SerializeToUtf8Bytes(new Saved(saved.Value.SessionId, frozen), LanUploadSessionValidation.Json), token);
            }
            // Offsets come from the part files, so a resumed session tells the client where each
            // asset stopped.
            return Session(folder, saved.Value.SessionId, saved.Value.Request, descriptor);
        }
        finally { _gate.Release(); }
    }

    public async Task<long> WriteChunkAsync(string device, LanUploadBinding binding, Guid sessionId, LanUploadAssetRole role,
        long offset, Stream body, int count, string? hash, CancellationToken token)
    {
        await _gate.WaitAsync(token);
        try
        {
            // Fails when the saved session id differs, e.g. after OpenAsync restarted the session
            // with a new descriptor.
            var (folder, request) = await RequireAsync(device, binding, sessionId, token);
            // Once proof exists the files are frozen and no chunk may change them.
            if (File.Exists(Path.Combine(folder, "proof.json"))) throw new InvalidDataException("The upload is already finalized.");
            var asset = request.Assets.SingleOrDefault(item => item.Role == role) ?? throw new InvalidDataException("Unknown upload asset.");
            var bytes = new byte[count];
            // The body is read in full before any check, so a refused chunk still leaves the
            // stream positioned after it.
            await body.ReadExactlyAsync(bytes, token);
            var path = AssetPath(folder, role);
            // The part file length is the only record of progress.
            var verified = File.Exists(path) ? new FileInfo(path).Length : 0;
            // Any refusal returns the current length instead of throwing, so the client learns
            // where to resume; e.g. with 4096 bytes on disk a chunk at offset 0 returns 4096
            // unchanged, as does a chunk at 4096 that would run past asset.SizeBytes or whose hash
            // differs.
            if (count <= 0 || count > _limits.ChunkBytes || offset != verified || offset + count > asset.SizeBytes ||
                !string.Equals(LanUploadSessionValidation.Hash(bytes), hash, StringComparison.OrdinalIgnoreCase))
                return verified;
            await using (var output = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.None))
            {
                await output.WriteAsync(bytes, token);
                // Flushed before the new length is reported, so the returned offset counts only
                // data written out of the stream's buffer.
                await output.FlushAsync(token);
            }
            // E.g. 4096 bytes already on disk plus a 1024-byte chunk returns 5120.
            return verified + count;
        }
        finally { _gate.Release(); }
    }

    public async Task<LanUploadProof> FinalizeAsync(string device, LanUploadBinding binding, Guid sessionId, CancellationToken token)
    {
        await _gate.WaitAsync(token);
        try
        {
            var (folder, request) = await RequireAsync(device, binding, sessionId, token);
            var proofPath = Path.Combine(folder, "proof.json");
            // A repeated finalize returns the stored proof unchanged, so the call can be retried.
            if (File.Exists(proofPath))
                return JsonSerializer.Deserialize<LanUploadProof>(await File.ReadAllBytesAsync(proofPath, token), LanUploadSessionValidation.Json)!;
            foreach (var asset in request.Assets)
            {
                var path = AssetPath(folder, asset.Role);
                // Every asset must be exactly its declared size before its hash is taken.
                if (!File.Exists(path) || new FileInfo(path).Length != asset.SizeBytes)
                    throw new InvalidDataException("The upload is incomplete.");
                await using var stream = File.OpenRead(path);
                if (!string.Equals(Convert.ToHexString(await SHA256.HashDataAsync(stream, token)), asset.Hash, StringComparison.OrdinalIgnoreCase))
                {
                    // The stream is disposed before deletion so the file can be removed; that
                    // asset then restarts from offset 0 on the next open.
                    await stream.DisposeAsync();
                    File.Delete(path);
                    throw new InvalidDataException("An uploaded file did not match its checksum. Upload it again.");
                }
            }
            // Version 1 proof binds session, device, binding, descriptor hash and asset list,
            // stamped with the injected clock's time.
            var proof = new LanUploadProof(1, sessionId, device, request.Binding, LanUploadSessionValidation.DescriptorHash(request),
                request.Assets, clock.GetUtcNow());
            await File.WriteAllBytesAsync(proofPath, JsonSerializer.SerializeToUtf8Bytes(proof, LanUploadSessionValidation.Json), token);
            return proof;
        }
        finally { _gate.Release(); }
    }

    public async Task<LanFinalizedUpload> AcquireFinalizedAsync(string device, LanUploadBinding binding, Guid sessionId, CancellationToken token)
    {
        // Runs outside the gate; proof.json must already exist.
        var (folder, request) = await RequireAsync(device, binding, sessionId, token);
        var proofPath = Path.Combine(folder, "proof.json");
        if (!File.Exists(proofPath)) throw new InvalidDataException("Finalize the upload before delivery.");
        var proof = JsonSerializer.Deserialize<LanUploadProof>(await File.ReadAllBytesAsync(proofPath, token), LanUploadSessionValidation.Json)!;
        // The lock file is opened with FileShare.None, so a second delivery of the same session
        // fails to open it while the first still holds it.
        var gate = new FileStream(Path.Combine(folder, ".deliver.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var paths = request.Assets.ToDictionary(asset => asset.Role, asset => AssetPath(folder, asset.Role));
        // Neither these streams nor the lock are disposed here; the returned LanFinalizedUpload
        // carries them.
        var streams = paths.ToDictionary(pair => pair.Key, pair => (Stream)File.OpenRead(pair.Value));
        return new LanFinalizedUpload(proof, request.Envelope, streams, paths, gate);
    }

    /// <summary>The session folder is removed once its output is saved and receipted on the PC.</summary>
    public async Task ReleaseDeliveredAsync(string device, LanUploadBinding binding, Guid sessionId, SyncDeliveryReceipt receipt,
        string outputPath, CancellationToken token, DocumentAssetTransaction.Ownership? ownership = null)
    {
        // A wrong session id throws here before the receipt is looked at.
        var (folder, _) = await RequireAsync(device, binding, sessionId, token);
        // Without a saved-output time or the output file the folder is kept, so the upload can be
        // delivered again.
        if (receipt.OutputSavedAt is null || !File.Exists(outputPath)) return;
        Directory.Delete(folder, true);
    }

    private async Task<(string Folder, LanUploadRequest Request)> RequireAsync(string device, LanUploadBinding binding, Guid sessionId,
        CancellationToken token)
    {
        LanUploadSessionValidation.Device(device);
        var folder = Folder(device, binding);
        var saved = await ReadRequestAsync(folder, token);
        // Missing, oversized or differently identified session records all report the session as
        // closed.
        if (saved is null || saved.Value.SessionId != sessionId) throw new InvalidDataException("The upload session is no longer open.");
        return (folder, saved.Value.Request);
    }

    private static async Task<(Guid SessionId, LanUploadRequest Request)?> ReadRequestAsync(string folder, CancellationToken token)
    {
        var path = Path.Combine(folder, "session.json");
        // A record larger than MaximumRecordBytes is treated as absent rather than read.
        if (!File.Exists(path) || new FileInfo(path).Length > LanUploadSessionValidation.MaximumRecordBytes) return null;
        var saved = JsonSerializer.Deserialize<Saved>(await File.ReadAllBytesAsync(path, token), LanUploadSessionValidation.Json);
        return saved is null ? null : (saved.SessionId, saved.Request);
    }

    private LanUploadSession Session(string folder, Guid sessionId, LanUploadRequest request, string descriptor) =>
        new(sessionId, descriptor, _limits.ChunkBytes,
            request.Assets.Select(asset => new LanUploadOffset(asset.Role,
                File.Exists(AssetPath(folder, asset.Role)) ? new FileInfo(AssetPath(folder, asset.Role)).Length : 0)).ToArray(),
            File.Exists(Path.Combine(folder, "proof.json")));

    /// <summary>
    /// Shape of session.json: the id issued at open and the frozen request.
    /// </summary>
    private sealed record Saved(Guid SessionId, LanUploadRequest Request);
}
