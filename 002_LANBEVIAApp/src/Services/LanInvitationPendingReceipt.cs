/*
 * Immutable record of a pending invitation. It holds the invitation, challenge and device ids, the
 * certificate fingerprint, the proof and expiry times, and an optional bootstrap ticket that
 * defaults to empty.
 */
namespace LANBEVIA.App.Services;

public sealed record LanInvitationPendingReceipt(
    string PendingId,
    string InvitationId,
    string ChallengeId,
    string DeviceId,
    string CertificateFingerprint,
    DateTimeOffset ProvedAt,
    DateTimeOffset ExpiresAt,
    string BootstrapTicket = "")
{
    /// <summary>
    /// Prints only the pending id, so the fingerprint and ticket stay out of logs and debug output.
    /// </summary>
    public override string ToString() => "Pending invitation receipt " + PendingId;
}
