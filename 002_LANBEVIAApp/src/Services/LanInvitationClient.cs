/*
 * Holds the client-side state for LAN pairing invitations: the server reply shape, a pending
 * pairing proposal, a clock that follows server time, and an encrypted journal of proof attempts
 * that are still unresolved. The clock starts from a server time paired with a monotonic
 * timestamp, and later replies can only move that anchor forward. The journal runs each read or
 * change in one pass under a workspace write lease: it decrypts and validates the file, applies
 * the change, then either deletes the file when the list is empty or rewrites it through a
 * temporary file that replaces the original.
 */
using System.Buffers.Binary;
using System.Net.Security;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using LANBEVIA.Core.Devices;
using LANBEVIA.Core.Services;

namespace LANBEVIA.App.Services;

/// <summary>
/// Version, Command, ServerUtcTime and Error are marked JsonRequired, so a reply missing any of
/// them fails to deserialize even though Version has an initializer; every payload property is
/// optional.
/// </summary>
public sealed record LanInvitationResponse
{
    [JsonRequired] public int Version { get; init; } = 1;
    [JsonRequired] public string Command { get; init; } = "";
    [JsonRequired] public DateTimeOffset ServerUtcTime { get; init; }
    [JsonRequired] public LanInvitationError Error { get; init; }
    public LanPairingInvitationPublicProfile? Profile { get; init; }
    public LanPairingInvitationChallenge? Challenge { get; init; }
    public LanInvitationPendingReceipt? Pending { get; init; }
    public LanInvitationStatusChallenge? StatusChallenge { get; init; }
    public LanInvitationStatusResult? StatusResult { get; init; }
    public LanInvitationCancelChallenge? CancelChallenge { get; init; }
    public LanInvitationCancelAck? CancelAck { get; init; }
    public LanInvitationProofRecoveryResponse? ProofRecovery { get; init; }
}

public sealed class LanInvitationPairingProposal
{
    /// <summary>
    /// The constructor is internal, so only this assembly can build a proposal; the two flags below
    /// are constants, so every proposal reports that it needs approval and is not yet approved.
    /// </summary>
    internal LanInvitationPairingProposal(string endpoint, string fingerprint,
        string deviceId, string deviceKey, LanInvitationPendingReceipt pending)
    {
        Endpoint = endpoint; CertificateFingerprint = fingerprint;
        DeviceId = deviceId; DeviceKey = deviceKey; Pending = pending;
    }
    public string Endpoint { get; }
    public string CertificateFingerprint { get; }
    public string DeviceId { get; }
    /// <summary>
    /// JsonIgnore keeps the device key out of serialized output, and ToString below prints only the
    /// pending id.
    /// </summary>
    [JsonIgnore] public string DeviceKey { get; }
    public LanInvitationPendingReceipt Pending { get; }
    public bool NeedsWindowsApproval => true;
    public bool Approved => false;
    public override string ToString() => "Pending invitation proposal " + Pending.PendingId;
}

/// <summary>Wall-clock anchor plus monotonic elapsed time for invitation validity.</summary>
public sealed class LanInvitationVerificationClock : TimeProvider
{
    private readonly TimeProvider _monotonicClock;
    private readonly object _gate = new();
    /// <summary>
    /// _serverUtc and _receivedTimestamp together form the anchor, and _gate makes sure they are
    /// read and replaced as one pair.
    /// </summary>
    private DateTimeOffset _serverUtc;
    private long _receivedTimestamp;

    public LanInvitationVerificationClock(DateTimeOffset serverUtc,
        TimeProvider monotonicClock, long receivedTimestamp)
    {
        ArgumentNullException.ThrowIfNull(monotonicClock);
        _monotonicClock = monotonicClock;
        ValidateAnchor(serverUtc, receivedTimestamp);
        _serverUtc = serverUtc; _receivedTimestamp = receivedTimestamp;
    }

    /// <summary>
    /// A new anchor is never earlier than the old anchor projected to the same timestamp. For
    /// example, with an anchor of 12:00:00 and a reply 5 s later that says 12:00:03, the anchor
    /// becomes 12:00:05; if the reply says 12:00:08, it becomes 12:00:08.
    /// </summary>
    public void ObserveServerResponse(DateTimeOffset serverUtc, long receivedTimestamp)
    {
        lock (_gate)
        {
            ValidateAnchor(serverUtc, receivedTimestamp);
            var localElapsed = At(receivedTimestamp);
            _serverUtc = serverUtc > localElapsed ? serverUtc : localElapsed;
            _receivedTimestamp = receivedTimestamp;
        }
    }

    public override DateTimeOffset GetUtcNow()
    {
        lock (_gate) return At(_monotonicClock.GetTimestamp());
    }
    public override long GetTimestamp() => _monotonicClock.GetTimestamp();
    public override long TimestampFrequency => _monotonicClock.TimestampFrequency;

    /// <summary>
    /// Projects a timestamp to wall-clock time as the anchor plus the monotonic time elapsed since
    /// it was taken. A timestamp older than the anchor throws, so a reply received before the
    /// current anchor cannot be observed.
    /// </summary>
    private DateTimeOffset At(long timestamp)
    {
        if (timestamp < _receivedTimestamp)
            throw new InvalidOperationException("Invitation monotonic clock moved backwards.");
        return _serverUtc + _monotonicClock.GetElapsedTime(_receivedTimestamp, timestamp);
    }

    /// <summary>
    /// The anchor must be a non-default UTC time with zero offset, the clock frequency must be
    /// positive, and the received timestamp must not be later than the monotonic clock's current
    /// reading.
    /// </summary>
    private void ValidateAnchor(DateTimeOffset serverUtc, long receivedTimestamp)
    {
        if (serverUtc == default || serverUtc.Offset != TimeSpan.Zero ||
            _monotonicClock.TimestampFrequency <= 0 ||
            receivedTimestamp > _monotonicClock.GetTimestamp())
            throw new ArgumentException("Invalid invitation clock anchor.");
    }
}

internal sealed record LanInvitationSavedProofAttempt(string AttemptId,
    string Endpoint, string CodeCommitment,
    LanPairingInvitationChallenge Challenge, LanPairingInvitationProof Proof)
{
    /// <summary>
    /// Exposes the attempt's identity fields without the proof itself.
    /// </summary>
    internal LanInvitationUnresolvedProofInfo Info =>
        new(AttemptId, Endpoint, Challenge.CertificateFingerprint, Proof.InvitationId);
}

/// <summary>Protected private cache of recoverable invitation proofs.</summary>
internal sealed class LanInvitationProofJournal
{
    /// <summary>
    /// This 1 MiB limit caps the protected file both when it is read and before it is written.
    /// </summary>
    private const int MaximumBytes = 1_048_576;
    private readonly string _path, _binding;
    private readonly LANBEVIA.Core.Storage.ILocalDataProtector _protector;

    internal LanInvitationProofJournal(LANBEVIA.Core.Storage.LANBEVIAPathPolicy paths,
        LANBEVIA.Core.Storage.ILocalDataProtector protector)
    {
        // A missing protector or the no-op protector is rejected, so proofs are never kept in
        // plain form.
        if (protector is null or LANBEVIA.Core.Storage.NoOpLocalDataProtector)
            throw new CryptographicException(
                "Invitation proof recovery requires protected local storage.");
        _protector = protector;
        // The binding is a SHA-256 hex of the full database path, uppercased on Windows so that
        // paths differing only by case give the same value. A saved file whose binding does not
        // match this workspace is rejected on read.
        var workspace = Path.GetFullPath(paths.DatabasePath);
        if (OperatingSystem.IsWindows()) workspace = workspace.ToUpperInvariant();
        _binding = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(workspace)));
        var folder = Path.Combine(paths.RootFolder, "lan-invitation-unresolved-v1");
        WorkspaceBackupArchive.RejectReparseAncestors(folder);
        Directory.CreateDirectory(folder);
        _path = Path.Combine(folder, "state.bin");
    }

    /// <summary>
    /// Does not write; it returns a copy of the stored attempts.
    /// </summary>
    internal Task<LanInvitationSavedProofAttempt[]> ReadAsync(CancellationToken token) =>
        RunAsync<LanInvitationSavedProofAttempt[]>(rows => [.. rows], false, token);

    /// <summary>
    /// Allows only one stored attempt at a time; a second add throws until RemoveAsync has drained
    /// the first.
    /// </summary>
    internal Task AddAsync(LanInvitationSavedProofAttempt attempt, CancellationToken token) =>
        RunAsync(rows =>
        {
            if (rows.Count != 0)
                throw new IOException("Drain the existing invitation proof before sending another.");
            rows.Add(attempt);
            return true;
        }, true, token);

    /// <summary>
    /// Removing an unknown id changes nothing, but the journal is still rewritten, or deleted if it
    /// is empty.
    /// </summary>
    internal Task RemoveAsync(string attemptId, CancellationToken token) =>
        RunAsync(rows =>
        {
            rows.RemoveAll(a => a.AttemptId == attemptId);
            return true;
        }, true, token);

    /// <summary>
    /// The lease is held for the whole read-change-write cycle, so concurrent callers cannot
    /// interleave changes. A missing file is treated as an empty list.
    /// </summary>
    private async Task<T> RunAsync<T>(Func<List<LanInvitationSavedProofAttempt>, T> operation,
        bool write, CancellationToken token)
    {
        LANBEVIA.Core.Storage.DocumentAssetTransaction.Ownership? lockOwner = null;
        FileStream? stream = null;
        string? tempPath = null;
        try
        {
            // Waits up to 30 s for the lease; a null result means another holder kept it and is
            // reported as busy.
            lockOwner = await LANBEVIA.Core.Services.WorkspaceWriteLease
                .TryAcquireAsync(_path, TimeSpan.FromSeconds(30), token)
                .ConfigureAwait(false);
            if (lockOwner is null)
                throw new IOException("Unresolved invitation state is busy.");
            var existed = Exists(_path);
            var attempts = new List<LanInvitationSavedProofAttempt>();
            if (existed)
            {
                stream = LANBEVIA.Core.Storage.BoundedAtomicFile.OpenExisting(_path, MaximumBytes);
                var data = await LANBEVIA.Core.Storage.BoundedAtomicFile
                    .ReadAllAsync(stream, MaximumBytes, token).ConfigureAwait(false);
                var document = _protector.Unprotect(data);
                SavedJournal journal;
                try
                {
                    journal = JsonSerializer.Deserialize<SavedJournal>(document, Json) ??
                        throw new JsonException();
                }
                finally { CryptographicOperations.ZeroMemory(document); }
                if (journal.Version != 1 || journal.WorkspaceBinding != _binding)
                    throw new InvalidDataException("Unsupported unresolved invitation state.");
                attempts = journal.Attempts ?? throw new InvalidDataException("Invalid journal.");
            }
            // Stored rows are checked before the operation sees them, so a corrupt journal fails
            // every call, reads included.
            Validate(attempts);
            var result = operation(attempts);
            if (!write) return result;
            // An empty list deletes the file instead of saving an empty journal. The read stream
            // is closed first so that the delete is not blocked by an open handle.
            if (attempts.Count == 0)
            {
                if (stream is not null)
                {
                    stream.Dispose(); stream = null;
                    File.Delete(_path);
                }
                return result;
            }
            var next = new SavedJournal(1, _binding, attempts);
            using var plain = new MemoryStream();
            await JsonSerializer.SerializeAsync(plain, next, Json, token)
                .ConfigureAwait(false);
            // Plaintext may be up to 4 MiB before protection, but the protected result must still
            // fit the 1 MiB limit.
            if (plain.Length > 4L << 20) throw new IOException("Invitation journal is too large.");
            var protectedBytes = _protector.Protect(plain.ToArray());
            if (protectedBytes.Length > MaximumBytes)
                throw new IOException("Protected invitation journal is too large.");
            // The read handle is released before the temporary file replaces the journal path.
            stream?.Dispose(); stream = null;
            tempPath = LANBEVIA.Core.Storage.BoundedAtomicFile.CreateTemporaryPath(_path);
            await using (var tempStream = LANBEVIA.Core.Storage.BoundedAtomicFile
                .OpenPrivateTemporary(tempPath))
            {
                await tempStream.WriteAsync(protectedBytes, token).ConfigureAwait(false);
                await tempStream.FlushAsync(token).ConfigureAwait(false);
            }
            if (DesktopInstallation.IsWindows)
                File.SetAttributes(tempPath, FileAttributes.Hidden);
            File.Move(tempPath, _path, true);
            // Clearing tempPath after the move stops the finally block from deleting what is now
            // the live journal.
            tempPath = null;
            if (DesktopInstallation.IsWindows) File.SetAttributes(_path, FileAttributes.Hidden);
            return result;
        }
        finally
        {
            stream?.Dispose();
            // Cleanup of a leftover temporary file is best effort, so its errors do not replace
            // the original exception.
            try { if (tempPath is not null) File.Delete(tempPath); } catch (DirectoryNotFoundException) { } catch (FileNotFoundException) { } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (ArgumentException) { } catch (NotSupportedException) { } catch (SecurityException) { }
            if (lockOwner is not null)
                await lockOwner.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Allows at most 16 rows, with no nulls and no duplicate attempt ids. Each proof must match
    /// its challenge's invitation id and challenge id, and the device key commitment recomputed
    /// from the device id and the proof's key must equal the one in the challenge hello.
    /// </summary>
    private static void Validate(List<LanInvitationSavedProofAttempt> rows)
    {
        if (rows is null || rows.Count > 16 || rows.Any(a => a is null) ||
            rows.Select(a => a.AttemptId).Distinct().Count() != rows.Count)
            throw new InvalidDataException("Invalid unresolved invitation scope.");
        foreach (var row in rows)
        {
            LanPairingInvitationCrypto.ValidateId(row.AttemptId);
            LanPairingInvitationCrypto.ValidateHash(row.CodeCommitment);
            LanPairingInvitationCrypto.ValidateChallenge(row.Challenge);
            // The endpoint must be 1 to 512 characters long, with no control or whitespace
            // characters.
            if (row.Endpoint is not { Length: >= 1 and <= 512 } ||
                row.Endpoint.Any(c => char.IsControl(c) || char.IsWhiteSpace(c)))
                throw new InvalidDataException("Invalid unresolved proof identity.");
            if (row.Proof.InvitationId != row.Challenge.Hello.InvitationId ||
                row.Proof.ChallengeId != row.Challenge.ChallengeId ||
                !LanPairingInvitationCrypto.EqualHash(
                    row.Challenge.Hello.DeviceKeyCommitment,
                    LanPairingInvitationCrypto.KeyCommitment(
                        row.Challenge.Hello.DeviceId, row.Proof.DeviceKey)))
                throw new InvalidDataException("Invalid unresolved proof identity.");
            LanPairingInvitationCrypto.ValidateHash(row.Proof.ClientProof);
        }
    }
    /// <summary>
    /// Returns false only when the file or its directory is missing; any other error from
    /// GetAttributes propagates.
    /// </summary>
    private static bool Exists(string path)
    {
        WorkspaceBackupArchive.RejectReparseAncestors(path);
        try { File.GetAttributes(path); return true; }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
    }
    /// <summary>
    /// Uses web defaults, rejects unknown JSON members and limits nesting depth to 8, so a file
    /// with extra or deeply nested content fails to load.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        MaxDepth = 8
    };
    private sealed record SavedJournal(int Version, string WorkspaceBinding,
        List<LanInvitationSavedProofAttempt> Attempts);
}
