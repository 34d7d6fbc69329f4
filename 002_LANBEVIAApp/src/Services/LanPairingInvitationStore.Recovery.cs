/*
 * Lets a joiner whose pairing reply was lost get back the authority's single decision on an
 * invitation it already consumed. ConsumeProof leaves a ConsumedProofRow beside each pending
 * approval. ResolveProofForRecoveryAsync rebuilds the accepted proof from that row and the
 * joiner's original client proof. RecoverProofAsync then replays approval, rejection or
 * cancellation, spending one new recovery nonce per call. RejectPendingAsync and
 * CancelPendingAsync flag the row, RunAsync drops it when its pending expiry passes, and
 * ValidateConsumedProofs checks each row on every read.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.App.Services;

// Joiner retry state cannot be authenticated by a still-sovereign pairing
// token.  The invitation registry is therefore its durable idempotency oracle:
// the exact original proof and a destination-specific high-entropy nonce must
// reproduce the authority's one decision, reject-then-cancel perform one rejection,
// and repeated recovery never forever holds the configured approval slots.
public sealed partial class LanPairingInvitationStore
{
    /// <summary>
    /// Outlives removal of its pending approval by rejection, cancellation or Windows approval;
    /// only RunAsync's sweep on Pending.ExpiresAt deletes it. Nonces lists recovery nonces already
    /// spent.
    /// </summary>
    private sealed class ConsumedProofRow
    {
        public ConsumedProofRow(PendingRow pending, string challengeId, string clientNonce, string proofHash)
        {
            Pending = pending; ChallengeId = challengeId;
            ClientNonce = clientNonce; ProofHash = proofHash; Nonces = new();
        }
        public PendingRow Pending { get; set; }
        public string ChallengeId { get; set; }
        public string ClientNonce { get; set; }
        public string ProofHash { get; set; }
        public List<string> Nonces { get; set; }
        public bool Rejected { get; set; }
        public bool Cancelled { get; set; }
    }

    /// <summary>
    /// Rebuilds the accepted proof without the joiner resending its device key: the key comes from
    /// the row, and the result stands only if hashing it with the same device ID, client nonce and
    /// PIN reproduces ProofHash. Every mismatch, including a version other than 1, gives the same
    /// rejection, and the call is charged to the peer and global budgets.
    /// </summary>
    internal Task<LanPairingInvitationProof> ResolveProofForRecoveryAsync(
        int version, string invitationId, string challengeId, string keyCommitment,
        string originalClientProof, string deviceId, string clientNonce, string pin,
        string remoteIp, CancellationToken token,
        DocumentAssetTransaction.Ownership? participant) => RunAsync((registry, _) =>
    {
        var row = registry.ConsumedProofs.SingleOrDefault(r => r.Pending.InvitationId == invitationId);
        if (row == null || row.ChallengeId != challengeId || version != 1
            || row.Pending.DeviceId != deviceId || !LanPairingInvitationCrypto.EqualHash(row.ClientNonce, clientNonce)
            || !LanPairingInvitationCrypto.EqualHash(row.Pending.Pin, pin)
            || !LanPairingInvitationCrypto.EqualHash(keyCommitment,
                LanPairingInvitationCrypto.KeyCommitment(deviceId, row.Pending.Key)))
        {
            throw new LanPairingInvitationRejectedException();
        }
        // originalClientProof is the only caller-supplied proof field; the ProofHash check below
        // decides whether it is the one that was consumed.
        var resolved = new LanPairingInvitationProof(version, challengeId, invitationId, row.Pending.Key, originalClientProof);
        if (!LanPairingInvitationCrypto.EqualHash(
            row.ProofHash, ConsumedProofHash(resolved, deviceId, clientNonce, pin)))
        {
            throw new LanPairingInvitationRejectedException();
        }
        return resolved;
    }, Peer(remoteIp), token, participant);

    /// <summary>
    /// Replays the outcome of a consumed proof. The approval is rebuilt from the stored row even
    /// after it left Pending; the third value tells whether it was still in Pending when this call
    /// began. No rate key is passed, so the nonce cap bounds this path instead.
    /// </summary>
    internal Task<(LanPairingPendingApproval Approval, bool Cancelled, bool RemovedPending)> RecoverProofAsync(
        LanPairingInvitationProof proof, string deviceId, string clientNonce, string recoveryNonce,
        bool cancel, string pin, string remoteIp, CancellationToken token,
        DocumentAssetTransaction.Ownership? participant) => RunAsync((registry, _) =>
    {
        var hash = ConsumedProofHash(proof, deviceId, clientNonce, pin);
        var row = registry.ConsumedProofs.SingleOrDefault(r => r.Pending.InvitationId == proof.InvitationId);
        if (row == null) throw new LanPairingInvitationRejectedException();
        // A rejected row answers only a cancel request, so after RejectPendingAsync the joiner can
        // close with a cancellation; a nonce already in Nonces is refused, making each recovery
        // nonce single-use.
        if (!LanPairingInvitationCrypto.EqualHash(row.ProofHash, hash)
            || row.Pending.DeviceId != deviceId || !LanPairingInvitationCrypto.EqualHash(row.Pending.Key, proof.DeviceKey)
            || !LanPairingInvitationCrypto.EqualHash(row.Pending.Pin, pin)
            || (row.Rejected && !cancel) || row.Nonces.Any(n => LanPairingInvitationCrypto.EqualHash(n, recoveryNonce)))
        {
            throw new LanPairingInvitationRejectedException();
        }
        // Example: after 16 recoveries the 17th is a rate-limit error and its nonce is not
        // recorded.
        if (row.Nonces.Count >= MaximumActiveInvitations) throw new LanPairingInvitationRateLimitException();
        row.Nonces.Add(recoveryNonce);
        // PendingRow is a record, so Contains compares by value, which matches even though the
        // rows were deserialized as separate objects.
        var wasPending = registry.Pending.Contains(row.Pending);
        if (cancel)
        {
            registry.Pending.RemoveAll(p => p.Id == row.Pending.Id);
            row.Cancelled = true;
        }
        return (Pending(row.Pending), row.Cancelled, wasPending);
    }, null, token, participant);

    /// <summary>
    /// Drops the pending approval and flags every consumed row bound to it; ValidateConsumedProofs
    /// then forbids a cancelled row from keeping a live pending twin.
    /// </summary>
    internal Task CancelPendingAsync(
        string pendingId, CancellationToken token, DocumentAssetTransaction.Ownership? participant) => RunAsync((registry, _) =>
    {
        registry.Pending.RemoveAll(p => p.Id == pendingId);
        foreach (var row in registry.ConsumedProofs.Where(r => r.Pending.Id == pendingId))
            row.Cancelled = true;
        return true;
    }, null, token, participant);

    private static string ConsumedProofHash(
        LanPairingInvitationProof proof, string deviceId, string clientNonce, string pin)
    {
        // Keep this sealed scope disjoint from the original client-proof MAC
        // scope. The latter is client-assertable, so it cannot prove possession
        // of the authority's retained TLS/PIN approval state after repair.
        var payload = JsonSerializer.SerializeToUtf8Bytes(
            new { scope = "LANBEVIA-INVITATION-CONSUMED-PROOF-1", proof, deviceId, clientNonce, pin = pin.ToUpperInvariant() });
        // Yields 64 uppercase hex characters; the PIN is uppercased first so letter case in the
        // fingerprint does not change the hash.
        return Convert.ToHexString(SHA256.HashData(payload));
    }

    /// <summary>
    /// Rejects null rows and duplicate invitation or pending IDs, so the SingleOrDefault lookups in
    /// the recovery methods find at most one row.
    /// </summary>
    private static void ValidateConsumedProofs(Registry registry)
    {
        var proofs = registry.ConsumedProofs;
        // An authenticated consumed-proof row may be the registry's only
        // survivor: by design it outlives the short-lived pending approval until
        // the recovery TTL.
        if (proofs == null || proofs.Count > MaximumConsumedProofs || proofs.Any(r => r == null)
            || proofs.Select(r => r.Pending.InvitationId).Distinct().Count() != proofs.Count
            || proofs.Select(r => r.Pending.Id).Distinct().Count() != proofs.Count)
        {
            throw new InvalidDataException("Invalid consumed invitation proof scope.");
        }
        foreach (var row in proofs)
        {
            var p = row.Pending;
            LanPairingInvitationCrypto.ValidateId(p.Id);
            LanPairingInvitationCrypto.ValidateId(p.InvitationId);
            LanPairingInvitationCrypto.ValidateDeviceId(p.DeviceId);
            LanPairingInvitationCrypto.ValidateHash(p.Key);
            LanPairingInvitationCrypto.ValidateHash(p.Pin);
            LanPairingInvitationCrypto.ValidateHash(row.ProofHash);
            LanPairingInvitationCrypto.ValidateId(row.ChallengeId);
            LanPairingInvitationCrypto.ValidateHash(row.ClientNonce);
            // Each row keeps the 5-minute lifetime, is not dated after ObservedAt, holds distinct
            // nonces, refers to an invitation no longer active, and any live pending with its ID
            // must equal it and be neither rejected nor cancelled.
            if (p.ProvedAt.Offset != TimeSpan.Zero || p.ExpiresAt.Offset != TimeSpan.Zero
                || p.ProvedAt > registry.ObservedAt || p.ExpiresAt - p.ProvedAt != InvitationLifetime
                || row.Nonces == null || row.Nonces.Count > MaximumActiveInvitations
                || row.Nonces.Distinct(StringComparer.OrdinalIgnoreCase).Count() != row.Nonces.Count
                || registry.Invitations.Any(i => i.Id == p.InvitationId)
                || registry.Pending.Any(active => active.Id == p.Id && (active != p || row.Rejected || row.Cancelled)))
            {
                throw new InvalidDataException("Invalid consumed invitation proof binding.");
            }
            foreach (var nonce in row.Nonces) LanPairingInvitationCrypto.ValidateHash(nonce);
        }
    }
}
