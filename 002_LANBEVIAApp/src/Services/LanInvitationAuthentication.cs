/*
 * Records for the cancellation exchange of a pending invitation: the client sends a hello, the PC
 * answers with a challenge that embeds that hello and a server proof, the client returns a proof
 * over the same challenge, and the PC ends with an acknowledgement saying whether the invitation
 * was cancelled.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LANBEVIA.App.Services;

/// <summary>
/// Opening message of a cancellation, naming the ticket, pending entry, invitation and device along
/// with a fresh client nonce.
/// </summary>
public sealed record LanInvitationCancelHello(
    string Ticket,
    string PendingId,
    string InvitationId,
    string DeviceId,
    string ClientNonce)
{
    /// <summary>
    /// Only PendingId appears in the string form, so any text built from this record leaves out the
    /// ticket and nonce.
    /// </summary>
    public override string ToString() => "Invitation cancellation lookup " + PendingId;
}

/// <summary>Challenge returned before the client proof of possession.</summary>
public sealed record LanInvitationCancelChallenge(
    string ChallengeId,
    LanInvitationCancelHello Hello,
    string CertificateFingerprint,
    string ServerNonce,
    DateTimeOffset TicketExpiresAt,
    DateTimeOffset ExpiresAt,
    string ServerProof);

/// <summary>Client completion of the cancellation proof.</summary>
public sealed record LanInvitationCancelProof(
    string ChallengeId,
    LanInvitationCancelHello Hello,
    string ClientProof);

/// <summary>PC acknowledgement of the cancellation.</summary>
public sealed record LanInvitationCancelAck(
    string ChallengeId,
    bool Cancelled,
    string ServerProof);
