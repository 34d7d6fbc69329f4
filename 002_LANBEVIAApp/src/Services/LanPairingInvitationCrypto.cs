/*
 * Provides the shared cryptography and validation for invitation pairing: generating and
 * normalizing codes, SHA-256 commitments to the device key and to the code, and HMAC-SHA256 proofs
 * over a challenge transcript. Each hash input is written with BinaryWriter after a fixed label,
 * so strings carry a length prefix while byte arrays are written raw. The validators throw
 * ArgumentException, which the client turns into a rejection.
 */
using System.Security.Cryptography;
using System.Text;

namespace LANBEVIA.App.Services;

public static class LanPairingInvitationCrypto
{
    public const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    // 60 random bits. Leading/trailing whitespace from QR text is rejected.
    public static string GenerateCode() => new(RandomNumberGenerator.GetBytes(12).Select(value => Alphabet[value & 31]).ToArray());
    /// <summary>
    /// Accepts lowercase by upper-casing it, e.g. "0a1b2c3d4e5f" becomes "0A1B2C3D4E5F". Letters
    /// outside the alphabet, such as I, L, O or U, throw.
    /// </summary>
    public static string NormalizeCode(string? code)
    {
        if (code is null || code.Length != 12) throw new ArgumentException("Invitation must contain twelve Crockford symbols.");
        var normalized = code.ToUpperInvariant(); if (normalized.Any(character => !Alphabet.Contains(character))) throw new ArgumentException("Invalid invitation symbol.");
        return normalized;
    }
    /// <summary>
    /// The hex device key is decoded to 32 raw bytes before hashing, so upper-case and lower-case
    /// spellings of a key give the same commitment.
    /// </summary>
    internal static string KeyCommitment(string deviceId, string deviceKey)
    {
        ValidateDeviceId(deviceId); ValidateHash(deviceKey);
        using var stream = new MemoryStream(); using (var writer = new BinaryWriter(stream, Encoding.UTF8, true)) { writer.Write("GARRILIN-PAIRING-DEVICE-KEY-1"); writer.Write(deviceId); writer.Write(Convert.FromHexString(deviceKey)); }
        return Convert.ToHexString(SHA256.HashData(stream.ToArray()));
    }
    internal static string CodeCommitment(string code, string certificateFingerprint)
    {
        ValidateHash(certificateFingerprint); var normalized = NormalizeCode(code);
        using var stream = new MemoryStream();
        // Hashes only the written part of the buffer and zeroes it in finally, since the buffer
        // holds the plain code.
        try { using (var writer = new BinaryWriter(stream, Encoding.UTF8, true)) { writer.Write("GARRILIN-PAIRING-CODE-LOOKUP-1"); writer.Write(Convert.FromHexString(certificateFingerprint)); writer.Write(normalized); } return Convert.ToHexString(SHA256.HashData(stream.GetBuffer().AsSpan(0, checked((int)stream.Length)))); }
        finally { CryptographicOperations.ZeroMemory(stream.GetBuffer().AsSpan(0, checked((int)stream.Length))); }
    }
    internal static string ServerProof(string code, LanPairingInvitationChallenge challenge) => Proof(code, challenge, "server");
    internal static string ClientProof(string code, LanPairingInvitationChallenge challenge) => Proof(code, challenge, "client");
    /// <summary>
    /// Normalizes the code before using it as the key, then wipes the temporary byte copy.
    /// </summary>
    private static string Proof(string code, LanPairingInvitationChallenge challenge, string role)
    {
        var codeBytes = Encoding.ASCII.GetBytes(NormalizeCode(code));
        try { return Proof(codeBytes, challenge, role); }
        finally { CryptographicOperations.ZeroMemory(codeBytes); }
    }
    /// <summary>
    /// Signs a transcript of the role, both versions, the ids, the fingerprint, both nonces, the
    /// device id, the key commitment and the expiry ticks. Changing any field or swapping the role
    /// yields a different tag.
    /// </summary>
    internal static string Proof(ReadOnlySpan<byte> code, LanPairingInvitationChallenge challenge, string role)
    {
        ValidateChallenge(challenge);
        using var stream = new MemoryStream(); using (var writer = new BinaryWriter(stream, Encoding.UTF8, true)) { writer.Write("GARRILIN-PAIRING-INVITATION-HMAC-1"); writer.Write(role); writer.Write(challenge.Version); writer.Write(challenge.ChallengeId); writer.Write(challenge.Hello.Version); writer.Write(challenge.Hello.InvitationId); writer.Write(Convert.FromHexString(challenge.CertificateFingerprint)); writer.Write(Convert.FromHexString(challenge.Hello.ClientNonce)); writer.Write(Convert.FromHexString(challenge.ServerNonce)); writer.Write(challenge.Hello.DeviceId); writer.Write(Convert.FromHexString(challenge.Hello.DeviceKeyCommitment)); writer.Write(challenge.ExpiresAt.UtcTicks); }
        return Convert.ToHexString(HMACSHA256.HashData(code, stream.ToArray()));
    }
    /// <summary>
    /// Decodes both sides before comparing, so differences in case don't matter. A value that isn't
    /// 64 hex characters makes the result false rather than throwing.
    /// </summary>
    internal static bool EqualHash(string? left, string? right) => IsHash(left) && IsHash(right) && CryptographicOperations.FixedTimeEquals(Convert.FromHexString(left!), Convert.FromHexString(right!));
    private static bool IsHash(string? hash) => hash is { Length: 64 } && hash.All(Uri.IsHexDigit);
    internal static void ValidateHello(LanPairingInvitationHello? hello)
    {
        ArgumentNullException.ThrowIfNull(hello); if (hello.Version != 1) throw new ArgumentException("Unsupported invitation version."); ValidateId(hello.InvitationId); ValidateHash(hello.ClientNonce); ValidateDeviceId(hello.DeviceId); ValidateHash(hello.DeviceKeyCommitment);
    }
    internal static void ValidateChallenge(LanPairingInvitationChallenge? challenge)
    {
        ArgumentNullException.ThrowIfNull(challenge); if (challenge.Version != 1 || challenge.ExpiresAt.Offset != TimeSpan.Zero) throw new ArgumentException("Invalid challenge version or expiry.");
        ValidateId(challenge.ChallengeId); ValidateHello(challenge.Hello); ValidateHash(challenge.CertificateFingerprint); ValidateHash(challenge.ServerNonce);
    }
    internal static void ValidateDeviceId(string? deviceId)
    {
        // Allows 1 to 128 ASCII letters, digits, '.', '_' or '-', starting with a letter or digit;
        // e.g. "pc-01" passes and "-pc" fails.
        if (deviceId is null || deviceId.Length is < 1 or > 128 || !char.IsAsciiLetterOrDigit(deviceId[0]) || deviceId.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not ('.' or '_' or '-'))) throw new ArgumentException("Invalid device identity.");
    }
    internal static void ValidateHash(string? hash) { if (!IsHash(hash)) throw new ArgumentException("Invalid SHA-256 identity."); }
    internal static void ValidateId(string? id)
    {
        // Only the lowercase 32-digit form is accepted, because the parsed GUID must print back as
        // the same string. Upper-case hex and Guid.Empty both throw.
        if (id is not { Length: 32 } || !Guid.TryParseExact(id, "N", out var guid) || guid == Guid.Empty || guid.ToString("N") != id) throw new ArgumentException("Invalid invitation identity.");
    }
}
