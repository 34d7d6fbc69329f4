/*
 * Keeps the authority's LAN pairing state in one encrypted registry: invitations, their
 * challenges, pending approvals, consumed-proof rows and request counters. Every operation goes
 * through RunAsync, which takes the document transaction and an exclusive lock file, reads and
 * validates the whole registry, expires rows against a clock that never moves backward, charges
 * the request budget, runs the operation and writes the registry back. A joiner moves from
 * CreateAsync's invitation through FindPublicProfileByCodeCommitmentAsync and BeginChallengeAsync
 * to ConsumeProofAsync, whose pending approval MarkWindowsApprovalAppliedAsync or
 * RejectPendingAsync then settles.
 */
using System.IO;
using System.Buffers;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.App.Services;

/// <summary>
/// Durable authority-side memory for the one-time LAN joiner invitation and
/// its bounded, replay-safe proof. The invitation file is encrypted with the
/// local data protector.
/// </summary>
public sealed partial class LanPairingInvitationStore
{
    /// <summary>
    /// Caps both the protected file and its decrypted plaintext; ReadAsync checks it before
    /// allocating and WriteAsync before saving.
    /// </summary>
    private const int MaximumRegistryBytes = 1024 * 1024;
    public const int MaximumActiveInvitations = 16, MaximumPendingApprovals = 32;
    private const int MaximumConsumedProofs = 64;
    /// <summary>
    /// The per-peer cap also limits the "windows-create" key used by CreateAsync; the global cap is
    /// shared by every call that passes a rate key.
    /// </summary>
    public const int MaximumChallengesPerInvitation = 4, MaximumRequestsPerPeerMinute = 10,
        MaximumRequestsPerMinute = 64;
    /// <summary>
    /// Also the lifetime of a pending approval and its consumed-proof row, counted from the moment
    /// the proof is accepted.
    /// </summary>
    public static readonly TimeSpan InvitationLifetime = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan ChallengeLifetime = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Web defaults give camelCase names; unknown properties or missing required members fail
    /// deserialization, which ReadAsync reports as an invalid schema.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true
    };

    private readonly string _folder, _path, _marker;
    private readonly ILocalDataProtector _protector;
    private readonly TimeProvider _clock;
    /// <summary>
    /// SHA-256 of the full database path, uppercased on Windows; stamped into each write so
    /// ReadAsync can refuse consumed proofs that belong to another workspace.
    /// </summary>
    private readonly string _recoveryWorkspaceBinding;

    public LanPairingInvitationStore(LANBEVIAPathPolicy paths, ILocalDataProtector protector, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(protector);
        if (protector is NoOpLocalDataProtector) throw new ArgumentException("Invitation secrets require the existing local data protector.");
        _protector = protector;
        _clock = clock ?? TimeProvider.System;
        var workspace = Path.GetFullPath(paths.DatabasePath);
        if (OperatingSystem.IsWindows()) workspace = workspace.ToUpperInvariant();
        _recoveryWorkspaceBinding = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(workspace)));
        _folder = Path.Combine(Path.GetFullPath(paths.RootFolder), "lan-pairing-invitations-v1");
        _path = Path.Combine(_folder, "state.bin");
        _marker = Path.Combine(_folder, "configured.bin");
        WorkspaceBackupArchive.RejectReparseAncestors(_folder);
        Directory.CreateDirectory(_folder);
    }

    /// <summary>
    /// ConsumedProofs and RecoveryWorkspaceBinding are not JsonRequired, so a file without them
    /// loads with an empty list and no binding.
    /// </summary>
    private sealed class Registry
    {
        [JsonRequired] public int Version { get; set; } = 1;
        [JsonRequired] public DateTimeOffset ObservedAt { get; set; }
        [JsonRequired] public List<InvitationRow> Invitations { get; set; } = new();
        [JsonRequired] public List<LanPairingInvitationChallenge> Challenges { get; set; } = new();
        [JsonRequired] public List<PendingRow> Pending { get; set; } = new();
        [JsonRequired] public List<RateRow> Rates { get; set; } = new();
        public List<ConsumedProofRow> ConsumedProofs { get; set; } = new();
        public string? RecoveryWorkspaceBinding { get; set; }
    }

    /// <summary>
    /// Pin holds the authority's uppercased TLS certificate fingerprint, against which each
    /// joiner's observed fingerprint is compared.
    /// </summary>
    private sealed record InvitationRow(string Id, string Code, string Pin, DateTimeOffset CreatedAt, DateTimeOffset ExpiresAt);
    private sealed record PendingRow(string Id, string InvitationId, string DeviceId, string Key,
        string Pin, DateTimeOffset ProvedAt, DateTimeOffset ExpiresAt);
    private sealed class RateRow
    {
        public RateRow(string key, DateTimeOffset start, int count) { Key = key; Start = start; Count = count; }
        public string Key { get; set; }
        public DateTimeOffset Start { get; set; }
        public int Count { get; set; }
    }

    public Task<LanPairingInvitation> CreateAsync(string certificateFingerprint,
        CancellationToken token = default, DocumentAssetTransaction.Ownership? participant = null)
    {
        LanPairingInvitationCrypto.ValidateHash(certificateFingerprint);
        return RunAsync((registry, now) =>
        {
            // Counts only unexpired invitations, since RunAsync has already swept expired ones
            // before the operation runs.
            if (registry.Invitations.Count >= MaximumActiveInvitations)
                throw new LanPairingInvitationRateLimitException();
            // The ID is a 32-character hex GUID; expiry is exactly InvitationLifetime after
            // creation, which Validate later requires.
            var created = new InvitationRow(Guid.NewGuid().ToString("N"),
                LanPairingInvitationCrypto.GenerateCode(), certificateFingerprint.ToUpperInvariant(),
                now, now + InvitationLifetime);
            registry.Invitations.Add(created);
            return new LanPairingInvitation(created.Id, created.Code, created.Pin, created.CreatedAt, created.ExpiresAt);
        }, "windows-create", token, participant);
    }

    private static string Peer(string? ip)
    {
        if (ip is not { Length: >= 1 and <= 64 } || !IPAddress.TryParse(ip, out var parsed))
            throw new ArgumentException("Use the actual socket remote IP address.");
        if (parsed.IsIPv4MappedToIPv6) parsed = parsed.MapToIPv4();
        return "peer:" + parsed;
    }

    public Task<LanPairingInvitationPublicProfile> FindPublicProfileByCodeCommitmentAsync(
        string codeCommitment, string observedTlsCertificateFingerprint,
        string remoteIpAddress, CancellationToken token = default,
        DocumentAssetTransaction.Ownership? participant = null) =>
        RunAsync((registry, _) =>
        {
            // Malformed input becomes a rejection instead of an ArgumentException, so RunAsync
            // still persists the cleanup and the request charge.
            RejectInvalid(() =>
            {
                LanPairingInvitationCrypto.ValidateHash(codeCommitment);
                LanPairingInvitationCrypto.ValidateHash(observedTlsCertificateFingerprint);
            });
            var match = new List<InvitationRow>();
            // Every invitation is tested with the non-short-circuit &, and exactly one match is
            // required; zero or several matches both reject.
            foreach (var candidate in registry.Invitations)
            {
                var sameCode = LanPairingInvitationCrypto.EqualHash(
                    codeCommitment, LanPairingInvitationCrypto.CodeCommitment(candidate.Code, candidate.Pin));
                var sameCertificate = LanPairingInvitationCrypto.EqualHash(candidate.Pin, observedTlsCertificateFingerprint);
                if (sameCode & sameCertificate) match.Add(candidate);
            }
            if (match.Count != 1) throw new LanPairingInvitationRejectedException();
            var invitation = match[0];
            return new LanPairingInvitationPublicProfile(
                invitation.Id, invitation.CreatedAt, invitation.ExpiresAt, invitation.Pin);
        }, Peer(remoteIpAddress), token, participant);

    public Task<LanPairingInvitationChallenge> BeginChallengeAsync(
        LanPairingInvitationHello hello, string observedTlsCertificateFingerprint,
        string remoteIpAddress, CancellationToken token = default,
        DocumentAssetTransaction.Ownership? participant = null) => RunAsync((registry, now) =>
    {
        RejectInvalid(() =>
        {
            LanPairingInvitationCrypto.ValidateHello(hello);
            LanPairingInvitationCrypto.ValidateHash(observedTlsCertificateFingerprint);
        });
        var invitation = registry.Invitations.SingleOrDefault(row => row.Id == hello.InvitationId)
            ?? throw new LanPairingInvitationRejectedException();
        if (!LanPairingInvitationCrypto.EqualHash(invitation.Pin, observedTlsCertificateFingerprint))
            throw new LanPairingInvitationRejectedException();
        // A client nonce may open only one challenge per invitation: a repeat is rejected, while a
        // fifth distinct nonce is a rate-limit error.
        var existing = registry.Challenges.Where(row => row.Hello.InvitationId == hello.InvitationId).ToArray();
        if (existing.Any(row => LanPairingInvitationCrypto.EqualHash(row.Hello.ClientNonce, hello.ClientNonce)))
            throw new LanPairingInvitationRejectedException();
        if (existing.Length >= MaximumChallengesPerInvitation)
            throw new LanPairingInvitationRateLimitException();
        var expires = now + ChallengeLifetime;
        // Example: an invitation with 30 seconds left yields a challenge that also expires in 30
        // seconds, not 60.
        if (expires > invitation.ExpiresAt) expires = invitation.ExpiresAt;
        var challenge = new LanPairingInvitationChallenge(
            1, Guid.NewGuid().ToString("N"), hello,
            invitation.Pin, Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), expires, "");
        // ServerProof is computed over the challenge as built with an empty ServerProof, then
        // filled in.
        challenge = challenge with
        {
            ServerProof = LanPairingInvitationCrypto.ServerProof(invitation.Code, challenge)
        };
        registry.Challenges.Add(challenge);
        return challenge;
    }, Peer(remoteIpAddress), token, participant);

    /// <summary>
    /// Rate-limited by the socket peer; the checks and state changes are in ConsumeProof.
    /// </summary>
    public Task<LanPairingPendingApproval> ConsumeProofAsync(
        LanPairingInvitationProof proof, string observedTlsCertificateFingerprint,
        string remoteIpAddress, CancellationToken token = default,
        DocumentAssetTransaction.Ownership? participant = null) => RunAsync(
        (registry, now) => ConsumeProof(registry, now, proof, observedTlsCertificateFingerprint),
        Peer(remoteIpAddress), token, participant);

    private static LanPairingPendingApproval ConsumeProof(
        Registry registry, DateTimeOffset now, LanPairingInvitationProof proof,
        string observedTlsCertificateFingerprint)
    {
        RejectInvalid(() =>
        {
            ArgumentNullException.ThrowIfNull(proof);
            if (proof.Version != 1)
                throw new ArgumentException("Unsupported proof version.");
            LanPairingInvitationCrypto.ValidateId(proof.InvitationId);
            LanPairingInvitationCrypto.ValidateId(proof.ChallengeId);
            LanPairingInvitationCrypto.ValidateHash(proof.DeviceKey);
            LanPairingInvitationCrypto.ValidateHash(proof.ClientProof);
            LanPairingInvitationCrypto.ValidateHash(observedTlsCertificateFingerprint);
        });
        var invitation = registry.Invitations.SingleOrDefault(row => row.Id == proof.InvitationId)
            ?? throw new LanPairingInvitationRejectedException();
        var challenge = registry.Challenges.SingleOrDefault(row =>
            row.ChallengeId == proof.ChallengeId && row.Hello.InvitationId == proof.InvitationId)
            ?? throw new LanPairingInvitationRejectedException();
        // Ties the proof to the certificate the joiner saw, to the key committed in its hello, and
        // to the invitation code through ClientProof.
        if (!LanPairingInvitationCrypto.EqualHash(invitation.Pin, observedTlsCertificateFingerprint)
            || !LanPairingInvitationCrypto.EqualHash(challenge.Hello.DeviceKeyCommitment,
                LanPairingInvitationCrypto.KeyCommitment(challenge.Hello.DeviceId, proof.DeviceKey))
            || !LanPairingInvitationCrypto.EqualHash(proof.ClientProof, LanPairingInvitationCrypto.ClientProof(invitation.Code, challenge)))
        {
            throw new LanPairingInvitationRejectedException();
        }
        // Caps are checked before anything changes, so a rate-limit error leaves the invitation
        // and its challenges usable.
        if (registry.Pending.Count >= MaximumPendingApprovals || registry.ConsumedProofs.Count >= MaximumConsumedProofs)
            throw new LanPairingInvitationRateLimitException();
        var pending = new PendingRow(Guid.NewGuid().ToString("N"), invitation.Id,
            challenge.Hello.DeviceId, proof.DeviceKey.ToUpperInvariant(), invitation.Pin,
            now, now + InvitationLifetime);
        // Removing the invitation and all its challenges makes the proof one-time: a later attempt
        // finds no invitation and is rejected, leaving only the consumed-proof recovery methods.
        registry.Invitations.Remove(invitation);
        registry.Challenges.RemoveAll(row => row.Hello.InvitationId == invitation.Id);
        registry.Pending.Add(pending);
        // The consumed row shares this PendingRow and keeps the hello's client nonce and a hash of
        // the proof, which recovery must reproduce.
        registry.ConsumedProofs.Add(new ConsumedProofRow(pending, proof.ChallengeId, challenge.Hello.ClientNonce,
            ConsumedProofHash(proof, pending.DeviceId, challenge.Hello.ClientNonce, pending.Pin)));
        return Pending(pending);
    }

    /// <summary>
    /// No rate key, but expiry cleanup still runs and is written.
    /// </summary>
    public Task<IReadOnlyList<LanPairingPendingApproval>> GetPendingAsync(
        CancellationToken token = default, DocumentAssetTransaction.Ownership? participant = null) =>
        RunAsync<IReadOnlyList<LanPairingPendingApproval>>((registry, _) =>
            Array.AsReadOnly(registry.Pending.Select(Pending).ToArray()), null, token, participant);

    public Task RejectPendingAsync(string pendingId, CancellationToken token = default,
        DocumentAssetTransaction.Ownership? participant = null)
    {
        // Validated outside RunAsync, so a malformed ID throws ArgumentException without touching
        // the registry.
        LanPairingInvitationCrypto.ValidateId(pendingId);
        return RunAsync((registry, _) =>
        {
            // The consumed row stays, flagged Rejected, so the joiner can still learn of the
            // rejection through recovery until the row expires.
            registry.Pending.RemoveAll(row => row.Id == pendingId);
            foreach (var consumed in registry.ConsumedProofs.Where(row => row.Pending.Id == pendingId))
                consumed.Rejected = true;
            return true;
        }, null, token, participant);
    }

    /// <summary>
    /// Finishes an approval only once the approved-key registry already lists this device ID and
    /// key; the pending row is removed while its consumed-proof row stays until expiry.
    /// </summary>
    public Task MarkWindowsApprovalAppliedAsync(
        string pendingId, IReadOnlyList<LanPairingApprovedIdentity> approvedDevices,
        CancellationToken token = default, DocumentAssetTransaction.Ownership? participant = null)
    {
        LanPairingInvitationCrypto.ValidateId(pendingId);
        return RunAsync((registry, _) =>
        {
            var row = registry.Pending.SingleOrDefault(b => b.Id == pendingId)
                ?? throw new LanPairingInvitationRejectedException();
            LanPairingWindowsApprovalPolicy.RequireCapacity(Pending(row), approvedDevices);
            if (!approvedDevices.Any(identity => identity.DeviceId == row.DeviceId
                && LanPairingInvitationCrypto.EqualHash(identity.DeviceKey, row.Key)))
            {
                throw new InvalidOperationException(
                    "Windows approval must already be durably applied to the existing approved-key registry.");
            }
            registry.Pending.Remove(row);
            return true;
        }, null, token, participant);
    }

    private static LanPairingPendingApproval Pending(PendingRow row) =>
        new(row.Id, row.InvitationId, row.DeviceId, row.Key, row.Pin, row.ProvedAt, row.ExpiresAt);

    /// <summary>
    /// ArgumentNullException derives from ArgumentException, so null input is converted as well.
    /// </summary>
    private static void RejectInvalid(Action validate)
    {
        try { validate(); }
        catch (ArgumentException) { throw new LanPairingInvitationRejectedException(); }
    }

    /// <summary>
    /// Serializes registry access: the document transaction on the state path is taken first, then
    /// the lock file, and both are released even when the operation throws. Changes made by
    /// operation persist only through the writes below.
    /// </summary>
    private async Task<T> RunAsync<T>(Func<Registry, DateTimeOffset, T> operation, string? rateKey,
        CancellationToken token, DocumentAssetTransaction.Ownership? participant)
    {
        var ownership = await DocumentAssetTransaction.AcquireForPathAsync(
            _path, token, participant).ConfigureAwait(false);
        try
        {
            await using var gate = await LockAsync(token).ConfigureAwait(false);
            var registry = await ReadAsync(token).ConfigureAwait(false);
            // Never trust process monotonic uptime across reboot. It may appear
            // to move backward, but could restart at a low value arbitrarily far
            // ahead of every saved wall-clock deadline. A gross backward wall
            // clock conservatively cannot prematurely expire anything.
            var now = _clock.GetUtcNow().ToUniversalTime();
            // Example: saved ObservedAt 10:00:00 and clock 09:55:00 give now = 10:00:00, so no
            // deadline is judged by a time earlier than one already recorded.
            if (now < registry.ObservedAt) now = registry.ObservedAt;
            registry.ObservedAt = now;
            registry.Invitations.RemoveAll(row => now >= row.ExpiresAt);
            // A challenge goes when it expires or when its invitation is gone, so consumed or
            // expired invitations take their challenges with them.
            registry.Challenges.RemoveAll(row => now >= row.ExpiresAt
                || !registry.Invitations.Any(invitation => invitation.Id == row.Hello.InvitationId));
            registry.Pending.RemoveAll(row => now >= row.ExpiresAt);
            // Consumed proofs outlive their pending row until the pending's own ExpiresAt, which
            // keeps recovery possible after rejection, cancellation or approval.
            registry.ConsumedProofs.RemoveAll(row => now >= row.Pending.ExpiresAt);
            // Windows are fixed: a rate row starts at its first charged request and is deleted 60
            // seconds later, resetting that count.
            registry.Rates.RemoveAll(row => now - row.Start >= TimeSpan.FromSeconds(60));
            // Charged before the operation runs, so rejected requests still count.
            if (rateKey != null) TakeRate(registry, rateKey, now);
            T value;
            // Other exception types skip the write, leaving the file as it was before this call.
            try { value = operation(registry, now); }
            // Failures must persist trustworthy expiry/rate cleanup.
            catch (Exception exception) when (exception is LanPairingInvitationRejectedException or LanPairingInvitationRateLimitException)
            {
                await WriteAsync(registry, token).ConfigureAwait(false);
                throw;
            }
            await WriteAsync(registry, token).ConfigureAwait(false);
            return value;
        }
        finally
        {
            if (ownership != null) await ownership.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Both budgets are checked before either is incremented, so a refusal by one does not consume
    /// the other. Example: with the peer count at 10 the call fails and the global count is
    /// unchanged.
    /// </summary>
    private static void TakeRate(Registry registry, string key, DateTimeOffset now)
    {
        var global = registry.Rates.SingleOrDefault(row => row.Key == "global");
        var peer = registry.Rates.SingleOrDefault(row => row.Key == key);
        // A stranger cannot consume one shell-wide listener's request budget;
        // stage both budgets transactionally so a global hit cannot burn its peer.
        if (global?.Count >= MaximumRequestsPerMinute || peer?.Count >= MaximumRequestsPerPeerMinute)
            throw new LanPairingInvitationRateLimitException();
        if (global == null) { global = new RateRow("global", now, 0); registry.Rates.Add(global); }
        if (peer == null) { peer = new RateRow(key, now, 0); registry.Rates.Add(peer); }
        global.Count++; peer.Count++;
    }

    /// <summary>
    /// Cross-process mutex: the .lock file is opened with FileShare.None and the returned stream
    /// holds the lock until disposed. It polls every 10 ms while opening fails with an IOException
    /// whose HResult low 16 bits are 11, 32 or 33; other I/O errors propagate.
    /// </summary>
    private async Task<FileStream> LockAsync(CancellationToken token)
    {
        var file = Path.Combine(_folder, ".lock");
        for (; ; )
        {
            token.ThrowIfCancellationRequested();
            WorkspaceBackupArchive.RejectReparseAncestors(file);
            try { return new FileStream(file, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.Asynchronous); }
            catch (IOException ex) when ((ex.HResult & 0xFFFF) is 11 or 32 or 33) { await Task.Delay(10, token).ConfigureAwait(false); }
        }
    }

    private async Task<Registry> ReadAsync(CancellationToken token)
    {
        // Marker and state file must exist together: neither means a fresh store, one without the
        // other means lost or partial state.
        var value = Exists(_path);
        var marker = Exists(_marker);
        if (!value && !marker) return new Registry();
        if (!value || !marker) throw new InvalidDataException("Configured invitation state is missing. Restore its verified local backup.");
        await using var markerStream = new FileStream(_marker, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (markerStream.Length != 1 || markerStream.ReadByte() != 1)
            throw new InvalidDataException("Invalid invitation configuration marker.");
        await using var input = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous);
        // Size is checked before the buffer is allocated.
        if (input.Length > MaximumRegistryBytes) throw new InvalidDataException("Invitation registry is too large.");
        var protectedBytes = new byte[(int)input.Length];
        await input.ReadExactlyAsync(protectedBytes, token).ConfigureAwait(false);
        if (!_protector.IsProtected(protectedBytes)) throw new CryptographicException("Invitation registry protection is missing.");
        var plaintext = _protector.Unprotect(protectedBytes);
        // plaintext is wiped on every exit from this block, including after a successful parse.
        try
        {
            if (plaintext.Length > MaximumRegistryBytes) throw new InvalidDataException("Invitation plaintext is too large.");
            var registry = JsonSerializer.Deserialize<Registry>(plaintext, Json)
                ?? throw new InvalidDataException("Empty invitation registry.");
            Validate(registry);
            // && binds tighter than ||: reject when a stored binding differs from this
            // workspace's, or when consumed proofs exist with no binding stored.
            if (registry.RecoveryWorkspaceBinding is { } bound &&
                bound != _recoveryWorkspaceBinding ||
                registry.ConsumedProofs.Count > 0 && registry.RecoveryWorkspaceBinding == null)
            {
                throw new InvalidDataException("Consumed invitation proofs belong to another workspace.");
            }
            return registry;
        }
        // A valid protected invitation must still satisfy the whole v1 schema.
        catch (JsonException) { throw new InvalidDataException("Invalid invitation registry schema."); }
        catch (ArgumentException) { throw new InvalidDataException("Invalid invitation registry identity."); }
        finally { CryptographicOperations.ZeroMemory(plaintext); }
    }

    private static void Validate(Registry registry)
    {
        // Count caps mirror the creation limits: 16 invitations × 4 challenges each, and at most
        // 64 peers from each of two overlapping global windows plus the "global" and
        // "windows-create" rate rows.
        if (registry.Version != 1 || registry.ObservedAt.Offset != TimeSpan.Zero
            || registry.Invitations == null || registry.Challenges == null || registry.Pending == null || registry.Rates == null
            || registry.Invitations.Count > MaximumActiveInvitations || registry.Challenges.Count > MaximumActiveInvitations * 4
            || registry.Pending.Count > MaximumPendingApprovals || registry.Rates.Count > MaximumRequestsPerMinute * 2 + 2
            || registry.Invitations.Any(row => row == null) || registry.Challenges.Any(row => row == null)
            || registry.Pending.Any(row => row == null) || registry.Rates.Any(row => row == null)
            || registry.Invitations.Select(row => row.Id).Distinct().Count() != registry.Invitations.Count
            || registry.Challenges.Select(row => row.ChallengeId).Distinct().Count() != registry.Challenges.Count
            || registry.Pending.Select(row => row.Id).Distinct().Count() != registry.Pending.Count
            || registry.Pending.Select(row => row.InvitationId).Distinct().Count() != registry.Pending.Count
            || registry.Rates.Select(row => row.Key).Distinct().Count() != registry.Rates.Count)
        {
            throw new InvalidDataException("Invalid invitation registry scope.");
        }
        foreach (var invitation in registry.Invitations)
        {
            LanPairingInvitationCrypto.ValidateId(invitation.Id);
            LanPairingInvitationCrypto.ValidateHash(invitation.Pin);
            // NormalizeCode must return the code unchanged; an invitation may not coexist with a
            // pending row made from it, because consumption removes the invitation.
            if (LanPairingInvitationCrypto.NormalizeCode(invitation.Code) != invitation.Code || invitation.CreatedAt.Offset != TimeSpan.Zero
                || invitation.ExpiresAt.Offset != TimeSpan.Zero || invitation.ExpiresAt - invitation.CreatedAt != InvitationLifetime
                || invitation.CreatedAt > registry.ObservedAt
                || registry.Pending.Any(pending => pending.InvitationId == invitation.Id))
            {
                throw new InvalidDataException("Invalid invitation lifetime or state.");
            }
        }
        foreach (var challenge in registry.Challenges)
        {
            LanPairingInvitationCrypto.ValidateChallenge(challenge);
            var invitation = registry.Invitations.SingleOrDefault(row => row.Id == challenge.Hello.InvitationId)
                ?? throw new InvalidDataException("Orphan invitation challenge.");
            // Challenge expiry may exceed neither its invitation's nor ObservedAt plus one minute,
            // and its fingerprint and server proof must match values recomputed from the
            // invitation.
            if (challenge.ExpiresAt > invitation.ExpiresAt || challenge.ExpiresAt > registry.ObservedAt + ChallengeLifetime
                || !LanPairingInvitationCrypto.EqualHash(challenge.CertificateFingerprint, invitation.Pin)
                || !LanPairingInvitationCrypto.EqualHash(challenge.ServerProof,
                    LanPairingInvitationCrypto.ServerProof(invitation.Code, challenge)))
            {
                throw new InvalidDataException("Invalid saved invitation challenge.");
            }
        }
        // Client nonces are compared uppercased, so two differing only in letter case count as
        // duplicates.
        if (registry.Challenges.GroupBy(row => row.Hello.InvitationId).Any(group =>
            group.Count() > MaximumChallengesPerInvitation || group.Select(row => row.Hello.ClientNonce.ToUpperInvariant()).Distinct().Count() != group.Count()))
        {
            throw new InvalidDataException("Duplicate or excessive challenges.");
        }
        foreach (var pending in registry.Pending)
        {
            LanPairingInvitationCrypto.ValidateId(pending.Id);
            LanPairingInvitationCrypto.ValidateId(pending.InvitationId);
            LanPairingInvitationCrypto.ValidateDeviceId(pending.DeviceId);
            LanPairingInvitationCrypto.ValidateHash(pending.Key);
            LanPairingInvitationCrypto.ValidateHash(pending.Pin);
            if (pending.ProvedAt.Offset != TimeSpan.Zero || pending.ExpiresAt.Offset != TimeSpan.Zero
                || pending.ExpiresAt - pending.ProvedAt != InvitationLifetime || pending.ProvedAt > registry.ObservedAt)
            {
                throw new InvalidDataException("Invalid pending approval lifetime.");
            }
        }
        ValidateConsumedProofs(registry);

        foreach (var row in registry.Rates)
        {
            // Other keys must be "peer:" plus an address that Peer maps back to the same key; a
            // malformed address makes Peer throw ArgumentException, which ReadAsync reports as an
            // invalid identity.
            if (row.Key is not { Length: >= 1 and <= 70 } || row.Key is not ("global" or "windows-create")
                && (!row.Key.StartsWith("peer:", StringComparison.Ordinal) || Peer(row.Key[5..]) != row.Key))
            {
                throw new InvalidDataException("Invalid rate identity.");
            }
            // Counts start at 1 because rows are created only when charged; "windows-create"
            // shares the per-peer limit.
            if (row.Start.Offset != TimeSpan.Zero || row.Start > registry.ObservedAt
                || row.Count < 1 || row.Count > (row.Key == "global" ? MaximumRequestsPerMinute : MaximumRequestsPerPeerMinute))
            {
                throw new InvalidDataException("Invalid rate state.");
            }
        }
    }

    /// <summary>
    /// Writes a new protected temporary file and moves it over state.bin only after flushing it to
    /// disk, so a failed write leaves the previous state file in place.
    /// </summary>
    private async Task WriteAsync(Registry registry, CancellationToken token)
    {
        // Stamping the binding on every write is what lets ReadAsync refuse consumed proofs
        // carried into another workspace.
        registry.RecoveryWorkspaceBinding = _recoveryWorkspaceBinding;
        var json = JsonSerializer.SerializeToUtf8Bytes(registry, Json);
        byte[] protectedBytes;
        try { protectedBytes = _protector.Protect(json); }
        finally { CryptographicOperations.ZeroMemory(json); }
        if (protectedBytes.Length > MaximumRegistryBytes || !_protector.IsProtected(protectedBytes))
            throw new CryptographicException("Invitation protection failed or exceeded its bound.");
        var temporary = Path.Combine(_folder, "state-" + Guid.NewGuid().ToString("N") + ".tmp");
        WorkspaceBackupArchive.RejectReparseAncestors(temporary);
        var createdMarker = false;
        try
        {
            // The marker is written and flushed before the first state file; if this call then
            // fails before state.bin exists, the catch deletes the marker so ReadAsync never finds
            // a marker alone.
            if (!Exists(_marker))
            {
                await using var marker = new FileStream(_marker, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.WriteThrough);
                createdMarker = true;
                await marker.WriteAsync(new byte[] { 1 }, token).ConfigureAwait(false);
                marker.Flush(true);
            }
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024,
                FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await output.WriteAsync(protectedBytes, token).ConfigureAwait(false);
                await output.FlushAsync(token).ConfigureAwait(false);
                output.Flush(true);
            }
            // A cancellation arriving after the flush still stops before the move, keeping the old
            // state.
            token.ThrowIfCancellationRequested();
            WorkspaceBackupArchive.RejectReparseAncestors(_path);
            File.Move(temporary, _path, true);
        }
        catch
        {
            if (createdMarker && !Exists(_path)) File.Delete(_marker);
            throw;
        }
        finally { if (Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Returns false only for a missing file or directory; any other error, such as denied access,
    /// propagates. The reparse check runs before each probe.
    /// </summary>
    private static bool Exists(string path)
    {
        WorkspaceBackupArchive.RejectReparseAncestors(path);
        try { File.GetAttributes(path); return true; }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
    }
}
