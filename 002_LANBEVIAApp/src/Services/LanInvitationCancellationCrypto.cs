/*
 * Checks cancellation messages and derives the keyed proofs that bind the client, the PC and the
 * result to one challenge. ValidateHello reuses the status-hello rules, ValidateChallenge adds the
 * challenge fields on top of it, and Mac validates the challenge again before it serializes the
 * fields into a fixed byte layout and computes HMAC-SHA256 over it. TicketHash gives a SHA-256
 * digest of the decoded ticket bytes.
 */
using System.Security.Cryptography;
using System.Text;

namespace LANBEVIA.App.Services;

internal static class LanInvitationCancellationCrypto
{
    /// <summary>
    /// Maps the fields one to one onto a status hello, so a cancellation hello must meet exactly
    /// the same rules as a status hello.
    /// </summary>
    internal static void ValidateHello(LanInvitationCancelHello hello)
    {
        ArgumentNullException.ThrowIfNull(hello);
        LanInvitationBootstrapCrypto.ValidateHello(new LanInvitationStatusHello(
            hello.Ticket,
            hello.PendingId,
            hello.InvitationId,
            hello.DeviceId,
            hello.ClientNonce));
    }

    /// <summary>
    /// Both expiries must be in UTC, ExpiresAt must be set, and the challenge must not outlive its
    /// ticket: a challenge ending five minutes after its ticket is rejected. A default
    /// TicketExpiresAt also fails here, because any set ExpiresAt is later than it.
    /// </summary>
    internal static void ValidateChallenge(LanInvitationCancelChallenge challenge)
    {
        ArgumentNullException.ThrowIfNull(challenge);
        ValidateHello(challenge.Hello);
        LanPairingInvitationCrypto.ValidateId(challenge.ChallengeId);
        LanPairingInvitationCrypto.ValidateHash(challenge.CertificateFingerprint);
        LanPairingInvitationCrypto.ValidateHash(challenge.ServerNonce);
        if (challenge.ExpiresAt == default(DateTimeOffset) ||
            challenge.ExpiresAt.Offset != TimeSpan.Zero ||
            challenge.TicketExpiresAt.Offset != TimeSpan.Zero ||
            challenge.ExpiresAt > challenge.TicketExpiresAt)
            throw new ArgumentException("Invalid cancellation expiry.");
    }

    /// <summary>
    /// Hashes the raw bytes decoded from the hex ticket, not its text, and returns uppercase hex.
    /// </summary>
    internal static string TicketHash(string ticket)
    {
        LanPairingInvitationCrypto.ValidateHash(ticket);
        return Convert.ToHexString(SHA256.HashData(Convert.FromHexString(ticket)));
    }

    /// <summary>
    /// Role separates the proofs that different parties compute over one challenge, and cancelled
    /// binds the acknowledged outcome, so a proof for one role or outcome does not match another.
    /// </summary>
    internal static string Mac(string key, LanInvitationCancelChallenge challenge, string role, bool cancelled = false)
    {
        ValidateChallenge(challenge);
        LanPairingInvitationCrypto.ValidateHash(key);
        using var stream = new MemoryStream();
        // leaveOpen is true so the stream can still be read after the writer's disposal has
        // flushed it.
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            // Strings are written with a length prefix, which keeps adjacent text fields from
            // running into each other; the byte arrays below are written raw, with no prefix.
            writer.Write("GARRILIN-INVITATION-CANCEL-HMAC-1");
            writer.Write(role);
            writer.Write(challenge.ChallengeId);
            writer.Write(Convert.FromHexString(challenge.Hello.Ticket));
            writer.Write(challenge.Hello.PendingId);
            writer.Write(challenge.Hello.InvitationId);
            writer.Write(challenge.Hello.DeviceId);
            writer.Write(Convert.FromHexString(challenge.CertificateFingerprint));
            writer.Write(Convert.FromHexString(challenge.Hello.ClientNonce));
            writer.Write(Convert.FromHexString(challenge.ServerNonce));
            // Times are bound as 64-bit UTC tick counts, so the offset in which they were created
            // makes no difference.
            writer.Write(challenge.TicketExpiresAt.UtcTicks);
            writer.Write(challenge.ExpiresAt.UtcTicks);
            writer.Write(cancelled);
        }

        var keyBytes = Convert.FromHexString(key);
        // GetBuffer can be longer than the data, so only the first Length bytes are hashed. The
        // decoded key is wiped in finally even if hashing throws.
        try { return Convert.ToHexString(HMACSHA256.HashData(keyBytes, stream.GetBuffer().AsSpan(0, (int)stream.Length))); }
        finally { CryptographicOperations.ZeroMemory(keyBytes); }
    }
}
