
/*
 * Holds an invitation's endpoint, certificate fingerprint, device, pending and invitation ids,
 * expiry and pairing code, all copied from a pairing proposal when the object is built, and checks
 * expiry against an injected clock.
 */
namespace LANBEVIA.App.Services;

public sealed class LanInvitationVerifiedBootstrap
{
    private readonly TimeProvider _verificationClock;

    internal LanInvitationVerifiedBootstrap(
        LanInvitationPairingProposal proposal,
        string pairingCode,
        TimeProvider verificationClock)
    {
        Endpoint = proposal.Endpoint;
        CertificateFingerprint = proposal.CertificateFingerprint;
        DeviceId = proposal.DeviceId;
        PendingId = proposal.Pending.PendingId;
        InvitationId = proposal.Pending.InvitationId;
        ExpiresAt = proposal.Pending.ExpiresAt;
        PairingCode = pairingCode;
        _verificationClock = verificationClock;
    }

    public string Endpoint { get; }
    public string CertificateFingerprint { get; }
    public string DeviceId { get; }
    public string PendingId { get; }
    public string InvitationId { get; }
    public DateTimeOffset ExpiresAt { get; }
    /// <summary>
    /// System.Text.Json serialization leaves out the pairing code.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string PairingCode { get; }
    /// <summary>
    /// This is already true when the clock reads exactly ExpiresAt.
    /// </summary>
    public bool IsExpired => _verificationClock.GetUtcNow() >= ExpiresAt;

    public override string ToString() => "Verified invitation bootstrap " + PendingId;
}
