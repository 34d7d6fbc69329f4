/*
 * Carries one pairing invitation (id, human code, pinned certificate fingerprint, creation and
 * expiry times) and the three pairing messages: the client's hello, the server's challenge that
 * echoes that hello, and the client's closing proof.
 */
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace LANBEVIA.App.Services;

public sealed class LanPairingInvitation
{
    public LanPairingInvitation(string invitationId, string code, string certificateFingerprint, DateTimeOffset createdAt, DateTimeOffset expiresAt)
    {
        InvitationId = invitationId;
        Code = code;
        CertificateFingerprint = certificateFingerprint;
        CreatedAt = createdAt;
        ExpiresAt = expiresAt;
    }

    public string InvitationId { get; }
    // Never include the human secret in generic serialization or state snapshots.
    [JsonIgnore]
    public string Code { get; }
    public string CertificateFingerprint { get; }
    public DateTimeOffset CreatedAt { get; }
    public DateTimeOffset ExpiresAt { get; }
    /// <summary>
    /// Leaves Code out, so logging the invitation does not expose the secret.
    /// </summary>
    public override string ToString() => $"Pairing invitation {InvitationId}, expires {ExpiresAt:O}";
}

public sealed record LanPairingInvitationHello(int Version, string InvitationId, string ClientNonce, string DeviceId, string DeviceKeyCommitment);
public sealed record LanPairingInvitationChallenge(int Version, string ChallengeId, LanPairingInvitationHello Hello, string CertificateFingerprint, string ServerNonce, DateTimeOffset ExpiresAt, string ServerProof);
public sealed record LanPairingInvitationProof(int Version, string ChallengeId, string InvitationId, string DeviceKey, string ClientProof)
{
    /// <summary>
    /// Replaces the record's generated text, which would otherwise list DeviceKey and ClientProof.
    /// </summary>
    public override string ToString() => "Pairing client proof for challenge " + ChallengeId;
}
