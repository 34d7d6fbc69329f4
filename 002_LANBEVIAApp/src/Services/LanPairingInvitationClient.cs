/*
 * Runs the client side of invitation pairing: it builds an invitation from a public profile or a
 * given one, sends a hello with a fresh nonce and a commitment to the device key, then checks the
 * server's challenge and answers with an HMAC proof keyed by the code. The proof method and
 * Dispose share one lock, and Dispose wipes the code and device key bytes, so afterwards both
 * Hello and the proof method throw ObjectDisposedException.
 */
using System.Security.Cryptography;

namespace LANBEVIA.App.Services;
/// <summary>Client-side single-use proof.  The QR/human code is never transmitted.</summary>
public sealed class LanPairingInvitationClient : IDisposable
{
    public static string CreateCodeCommitment(string? code, string observedTlsCertificateFingerprint) => LanPairingInvitationCrypto.CodeCommitment(code ?? string.Empty, observedTlsCertificateFingerprint);
    public LanPairingInvitationClient(LanPairingInvitationPublicProfile profile, string? code, string observedTlsCertificateFingerprint, string deviceId, string deviceKey, TimeProvider? clock = null) : this(InvitationFromProfile(profile, code, observedTlsCertificateFingerprint), deviceId, deviceKey, clock) { }
    /// <summary>
    /// Rejects a profile whose fingerprint differs from the certificate seen on the TLS connection,
    /// whose times are not UTC, or whose span is not exactly the store's invitation lifetime. Any
    /// ArgumentException from these checks or from code normalization becomes
    /// LanPairingInvitationRejectedException, so the caller cannot tell which check failed.
    /// </summary>
    private static LanPairingInvitation InvitationFromProfile(LanPairingInvitationPublicProfile profile, string? code, string observedTlsCertificateFingerprint)
    {
        try
        {
            ArgumentNullException.ThrowIfNull(profile);
            LanPairingInvitationCrypto.ValidateId(profile.InvitationId);
            LanPairingInvitationCrypto.ValidateHash(profile.CertificateFingerprint);
            LanPairingInvitationCrypto.ValidateHash(observedTlsCertificateFingerprint);
            if (!LanPairingInvitationCrypto.EqualHash(profile.CertificateFingerprint, observedTlsCertificateFingerprint)) throw new LanPairingInvitationRejectedException();
            if (profile.CreatedAt.Offset != TimeSpan.Zero || profile.ExpiresAt.Offset != TimeSpan.Zero || profile.ExpiresAt - profile.CreatedAt != LanPairingInvitationStore.InvitationLifetime) throw new LanPairingInvitationRejectedException();
            return new LanPairingInvitation(profile.InvitationId, LanPairingInvitationCrypto.NormalizeCode(code), observedTlsCertificateFingerprint.ToUpperInvariant(), profile.CreatedAt, profile.ExpiresAt);
        }
        catch (ArgumentException) { throw new LanPairingInvitationRejectedException(); }
    }
    /// <summary>
    /// Holds the ASCII bytes of the normalized code, used as the HMAC key, and the raw 32-byte
    /// device key; both are zeroed on Dispose.
    /// </summary>
    private readonly byte[] _code, _deviceKey;
    private readonly string _pin;
    private readonly DateTimeOffset _expires;
    private readonly TimeProvider _clock;
    private readonly LanPairingInvitationHello _hello;
    private readonly object _gate = new();
    /// <summary>
    /// Holds the latest clock reading seen. Time used for the expiry checks never moves back past
    /// it, so a clock stepped backwards cannot reopen an expired window.
    /// </summary>
    private DateTimeOffset _observedAt;
    private bool _disposed;
    public LanPairingInvitationClient(LanPairingInvitation invitation, string deviceId, string deviceKey, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(invitation);
        LanPairingInvitationCrypto.ValidateId(invitation.InvitationId);
        LanPairingInvitationCrypto.ValidateHash(invitation.CertificateFingerprint);
        LanPairingInvitationCrypto.ValidateHash(deviceKey);
        if (invitation.CreatedAt.Offset != TimeSpan.Zero || invitation.ExpiresAt.Offset != TimeSpan.Zero || invitation.ExpiresAt - invitation.CreatedAt != LanPairingInvitationStore.InvitationLifetime) throw new ArgumentException("Invalid invitation lifetime.");
        // The 32 random bytes become 64 hex characters, the length ValidateHello requires for the
        // nonce. KeyCommitment also validates deviceId.
        _hello = new LanPairingInvitationHello(1, invitation.InvitationId, Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), deviceId, LanPairingInvitationCrypto.KeyCommitment(deviceId, deviceKey));
        _code = System.Text.Encoding.ASCII.GetBytes(LanPairingInvitationCrypto.NormalizeCode(invitation.Code));
        _deviceKey = Convert.FromHexString(deviceKey);
        _pin = invitation.CertificateFingerprint.ToUpperInvariant(); _expires = invitation.ExpiresAt; _clock = clock ?? TimeProvider.System; _observedAt = _clock.GetUtcNow();
    }
    public LanPairingInvitationHello Hello { get { lock (_gate) { ObjectDisposedException.ThrowIf(_disposed, this); return _hello; } } }
    public LanPairingInvitationProof AuthenticateServerAndCreateProof(LanPairingInvitationChallenge challenge, string observedTlsCertificateFingerprint)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            try
            {
                LanPairingInvitationCrypto.ValidateChallenge(challenge);
                var now = _clock.GetUtcNow();
                // Example: if the last reading was 10:00:05 and the clock now reports 10:00:03,
                // now stays 10:00:05.
                if (now < _observedAt) now = _observedAt;
                _observedAt = now;
                // Record equality compares the echoed hello field by field. Now must be before
                // both expiries, and the challenge may expire no later than the invitation and no
                // more than ChallengeLifetime from now. Both fingerprints must match the pin, and
                // the server's HMAC must verify before any client proof is made.
                if (challenge.Hello != _hello || now >= _expires || now >= challenge.ExpiresAt || challenge.ExpiresAt > _expires || challenge.ExpiresAt > now + LanPairingInvitationStore.ChallengeLifetime
                    || !LanPairingInvitationCrypto.EqualHash(_pin, observedTlsCertificateFingerprint) || !LanPairingInvitationCrypto.EqualHash(_pin, challenge.CertificateFingerprint)
                    || !LanPairingInvitationCrypto.EqualHash(challenge.ServerProof, LanPairingInvitationCrypto.Proof(_code, challenge, "server"))) throw new LanPairingInvitationRejectedException();
                // The role label "client" makes this proof differ from the server proof over the
                // same transcript.
                return new LanPairingInvitationProof(1, challenge.ChallengeId, _hello.InvitationId, Convert.ToHexString(_deviceKey), LanPairingInvitationCrypto.Proof(_code, challenge, "client"));
            }
            catch (ArgumentException) { throw new LanPairingInvitationRejectedException(); }
        }
    }
    public void Dispose() { lock (_gate) { if (_disposed) return; CryptographicOperations.ZeroMemory(_code); CryptographicOperations.ZeroMemory(_deviceKey); _disposed = true; } }
}
