
/*
 * Defines the records for an invitation approval status exchange, plus helpers that validate them
 * and compute HMAC proofs. A hello carries a ticket, ids and a client nonce. A challenge wraps a
 * hello with a challenge id, certificate fingerprint, server nonce and two UTC expiries. Mac
 * validates the challenge and key, then writes a role, a state, an optional pairing code and every
 * challenge field except ServerProof into a buffer. It hashes that buffer under the key, so the
 * same inputs yield the same hex proof.
 */
namespace LANBEVIA.App.Services;

public sealed record LanInvitationStatusHello(
    string Ticket,
    string PendingId,
    string InvitationId,
    string DeviceId,
    string ClientNonce)
{
    public override string ToString() => "Invitation approval lookup " + PendingId;
}

public sealed record LanInvitationStatusChallenge(
    string ChallengeId,
    LanInvitationStatusHello Hello,
    string CertificateFingerprint,
    string ServerNonce,
    DateTimeOffset TicketExpiresAt,
    DateTimeOffset ExpiresAt,
    string ServerProof);

public sealed record LanInvitationStatusProof(
    string ChallengeId,
    LanInvitationStatusHello Hello,
    string ClientProof);

public sealed record LanInvitationStatusResult(
    string ChallengeId,
    LanInvitationApprovalState State,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.Never)]
    string? PairingCode,
    string ServerProof)
{
    public override string ToString() => $"Invitation approval result {State}";
}

public sealed record LanInvitationApprovalCheck(
    LanInvitationApprovalState State,
    LanInvitationVerifiedBootstrap? Bootstrap);

internal static class LanInvitationBootstrapCrypto
{
    /// <summary>
    /// Produces 32 bytes from the cryptographic generator as 64 uppercase hex characters.
    /// </summary>
    internal static string RandomSecret() =>
        Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));

    internal static void ValidateHello(LanInvitationStatusHello hello)
    {
        ArgumentNullException.ThrowIfNull(hello);
        LanPairingInvitationCrypto.ValidateHash(hello.Ticket);
        LanPairingInvitationCrypto.ValidateId(hello.PendingId);
        LanPairingInvitationCrypto.ValidateId(hello.InvitationId);
        LanPairingInvitationCrypto.ValidateDeviceId(hello.DeviceId);
        // On top of the shared device-id check, the device id must also parse as a Guid.
        if (!Guid.TryParse(hello.DeviceId, out _))
            throw new ArgumentException("Invalid device identity.");
        LanPairingInvitationCrypto.ValidateHash(hello.ClientNonce);
    }

    internal static void ValidateChallenge(LanInvitationStatusChallenge challenge)
    {
        ArgumentNullException.ThrowIfNull(challenge);
        ValidateHello(challenge.Hello);
        LanPairingInvitationCrypto.ValidateId(challenge.ChallengeId);
        LanPairingInvitationCrypto.ValidateHash(challenge.CertificateFingerprint);
        LanPairingInvitationCrypto.ValidateHash(challenge.ServerNonce);
        // Both expiries must be set and have a zero offset, and the status expiry may not fall
        // after the ticket expiry.
        if (challenge.TicketExpiresAt == default || challenge.TicketExpiresAt.Offset != TimeSpan.Zero
            || challenge.ExpiresAt == default || challenge.ExpiresAt.Offset != TimeSpan.Zero
            || challenge.ExpiresAt > challenge.TicketExpiresAt)
            throw new ArgumentException("Invalid status expiry.");
    }

    internal static string Mac(
        string key,
        LanInvitationStatusChallenge challenge,
        string role,
        LanInvitationApprovalState state = LanInvitationApprovalState.Pending,
        string? pairingCode = null)
    {
        ValidateChallenge(challenge);
        LanPairingInvitationCrypto.ValidateHash(key);
        using var buffer = new MemoryStream();
        // leaveOpen is true, so disposing the writer flushes into the buffer without closing it
        // before it is hashed below.
        using (var writer = new BinaryWriter(buffer, System.Text.Encoding.UTF8, true))
        {
            // BinaryWriter length-prefixes each string, so adjacent fields stay distinct, and hex
            // fields go in as raw bytes.
            writer.Write("GARRILIN-INVITATION-BOOTSTRAP-HMAC-1");
            writer.Write(role);
            writer.Write(challenge.ChallengeId);
            writer.Write(Convert.FromHexString(challenge.Hello.Ticket));
            writer.Write(challenge.Hello.PendingId);
            writer.Write(challenge.Hello.InvitationId);
            writer.Write(challenge.Hello.DeviceId);
            writer.Write(Convert.FromHexString(challenge.CertificateFingerprint));
            writer.Write(Convert.FromHexString(challenge.Hello.ClientNonce));
            writer.Write(Convert.FromHexString(challenge.ServerNonce));
            writer.Write(challenge.TicketExpiresAt.UtcTicks);
            writer.Write(challenge.ExpiresAt.UtcTicks);
            writer.Write((int)state);
            // A null pairing code is written as an empty string, so null and "" give the same MAC.
            writer.Write(pairingCode ?? "");
        }
        var keyBytes = Convert.FromHexString(key);
        try
        {
            return Convert.ToHexString(System.Security.Cryptography.HMACSHA256.HashData(
                keyBytes,
                buffer.GetBuffer().AsSpan(0, checked((int)buffer.Length))));
        }
        finally
        {
            // The decoded key bytes are wiped whether hashing succeeds or throws.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(keyBytes);
        }
    }

    internal static bool IsPairingCode(string? value)
    {
        // Only exactly six ASCII digits pass, and null fails because the Length comparison is
        // false.
        return value?.Length == 6 && value.All(char.IsAsciiDigit);
    }
}
