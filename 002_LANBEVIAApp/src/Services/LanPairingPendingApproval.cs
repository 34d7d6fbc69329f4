/*
 * Holds one pending pairing request: its ids, device key, certificate fingerprint, and when the
 * proof was made and when it expires. All of these are read-only once the constructor sets them.
 */
#nullable enable
using System.Collections.Concurrent;
using System.Text.Json.Serialization;

namespace LANBEVIA.App.Services;

public sealed class LanPairingPendingApproval
{
    public LanPairingPendingApproval(
        string pendingId,
        string invitationId,
        string deviceId,
        string deviceKey,
        string certificateFingerprint,
        DateTimeOffset provedAt,
        DateTimeOffset expiresAt)
    {
        PendingId = pendingId;
        InvitationId = invitationId;
        DeviceId = deviceId;
        DeviceKey = deviceKey;
        CertificateFingerprint = certificateFingerprint;
        ProvedAt = provedAt;
        ExpiresAt = expiresAt;
    }

    public string PendingId { get; }
    public string InvitationId { get; }
    public string DeviceId { get; }
    /// <summary>
    /// Left out of System.Text.Json serialization, so the key does not appear in serialized output.
    /// </summary>
    [JsonIgnore]
    public string DeviceKey { get; }
    public string CertificateFingerprint { get; }
    public DateTimeOffset ProvedAt { get; }
    public DateTimeOffset ExpiresAt { get; }
    /// <summary>
    /// Always false, and no member here can change it.
    /// </summary>
    public bool Approved => false;
    /// <summary>
    /// Only the pending id and device id appear in the text; the key and fingerprint are left out.
    /// </summary>
    public override string ToString() => "Pending Windows approval " + PendingId + " for " + DeviceId;
}
