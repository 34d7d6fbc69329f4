/*
 * Immutable record holding an invitation's id, creation and expiry times, and certificate
 * fingerprint.
 */
#nullable enable
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LANBEVIA.App.Services;

public sealed record LanPairingInvitationPublicProfile(
    string InvitationId,
    DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt,
    string CertificateFingerprint);
