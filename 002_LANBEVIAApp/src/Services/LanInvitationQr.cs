/*
 * Turns a pairing invitation into QR text and parses that text back into a credential. The
 * credential gives a scanner the host endpoint, certificate fingerprint, code and validity window.
 * Encode validates the credential, serializes it to JSON and writes it as unpadded URL-safe Base64
 * after a fixed prefix. Parse reverses these steps, checking size, alphabet and duplicate fields
 * before deserializing. Both directions run the same ValidateCredential, and callers see failures
 * as InvalidDataException.
 */
using System.Text.Json;

namespace LANBEVIA.App.Services;

/// <summary>An invitation credential carried by QR; it supplies the peer's endpoint and certificate fingerprint.</summary>
public sealed record LanInvitationQrCredential(
    int Version,
    string Endpoint,
    string CertificateFingerprint,
    string Code,
    string InvitationId,
    DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt)
{
    public override string ToString() => "Invitation QR credential " + InvitationId;
}

public static class LanInvitationQr
{
    public const string Prefix = "garrilin-invite-v1:";
    public const int MaximumEncodedCharacters = 2048;
    /// <summary>
    /// Strict reading: unknown properties fail, required constructor parameters must be present,
    /// and nesting depth is capped at 2.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        MaxDepth = 2,
    };

    /// <summary>
    /// Fixes the version at 1 and copies the invitation's fields. Only the endpoint comes from the
    /// caller.
    /// </summary>
    public static string Encode(string endpoint, LanPairingInvitation invitation)
        => Encode(new(1, endpoint, invitation.CertificateFingerprint, invitation.Code, invitation.InvitationId, invitation.CreatedAt, invitation.ExpiresAt));

    public static string Encode(LanInvitationQrCredential credential)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(ValidateCredential(credential), Json);
        // Base64url without padding: '+' and '/' become '-' and '_', and trailing '=' is dropped.
        // For example, a 10-byte payload gives 14 characters instead of 16.
        var encoded = Prefix + Convert.ToBase64String(payload).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        if (encoded.Length > MaximumEncodedCharacters) throw new InvalidDataException("Invitation QR is too large.");
        return encoded;
    }

    public static LanInvitationQrCredential Parse(string payload)
    {
        // The length cap is checked before any decoding, so oversized input fails cheaply. The
        // prefix match is ordinal, so a prefix in different case fails.
        if (payload is null || payload.Length > MaximumEncodedCharacters || !payload.StartsWith(Prefix, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Invalid invitation QR envelope.");
        }

        var encoded = payload[Prefix.Length..];
        // Only the Base64url alphabet is accepted, so standard '+', '/' and '=' are rejected here.
        if (encoded.Length == 0 || encoded.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_'))
        {
            throw new InvalidDataException("Invalid invitation QR encoding.");
        }

        try
        {
            // Restores padding by rounding the length up to a multiple of 4. For example, 14
            // characters become 16 with two '='.
            var bytes = Convert.FromBase64String(
                encoded.Replace('-', '+').Replace('_', '/').PadRight((encoded.Length + 3) / 4 * 4, '='));
            // The decoded byte count is capped before the JSON is parsed.
            if (bytes.Length > 1400) throw new InvalidDataException("Invitation QR is too large.");
            using var document = JsonDocument.Parse(bytes, new() { MaxDepth = 2 });
            // Rejects a non-object root and property names that repeat when case is ignored, such
            // as 'code' and 'Code'. The Web defaults match property names without regard to case,
            // so the serializer would otherwise accept both.
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || document.RootElement.EnumerateObject().Select(p => p.Name.ToUpperInvariant()).Distinct().Count()
                   != document.RootElement.EnumerateObject().Count())
            {
                throw new InvalidDataException("Duplicate invitation QR field.");
            }

            // Validated again after deserialization, so a parsed credential must meet the same
            // rules as an encoded one.
            return ValidateCredential(JsonSerializer.Deserialize<LanInvitationQrCredential>(bytes, Json));
        }
        catch (Exception exception) when (exception is JsonException or FormatException or ArgumentException)
        {
            throw new InvalidDataException("Invalid invitation QR data.");
        }
    }

    /// <summary>
    /// Returns the same instance on success so callers can chain it. An ArgumentException from the
    /// calls below becomes an InvalidDataException.
    /// </summary>
    internal static LanInvitationQrCredential ValidateCredential(LanInvitationQrCredential credential)
    {
        try
        {
            ArgumentNullException.ThrowIfNull(credential);
            LanPairingInvitationCrypto.ValidateId(credential.InvitationId);
            LanPairingInvitationCrypto.ValidateHash(credential.CertificateFingerprint);
            // The code must already be in normalized form. Both times must carry a zero offset,
            // and the gap between them must equal the store's invitation lifetime exactly.
            if (credential.Version != 1
                || credential.Code != LanPairingInvitationCrypto.NormalizeCode(credential.Code)
                || credential.CreatedAt == default
                || credential.CreatedAt.Offset != TimeSpan.Zero
                || credential.ExpiresAt.Offset != TimeSpan.Zero
                || credential.ExpiresAt - credential.CreatedAt != LanPairingInvitationStore.InvitationLifetime
                || credential.Endpoint is not { Length: >= 3 and <= 512 } endpoint
                || endpoint.Any(char.IsWhiteSpace)
                || endpoint.Any(char.IsControl)
                || !Uri.TryCreate("tcp://" + endpoint, UriKind.Absolute, out var uri)
                || string.IsNullOrEmpty(uri.Host)
                || uri.Port is < 1 or > 65535
                || uri.UserInfo.Length != 0
                || uri.AbsolutePath != "/"
                || uri.Query.Length != 0
                || uri.Fragment.Length != 0
                || !endpoint.Contains(':'))
            {
                throw new InvalidDataException("Invalid invitation QR credential.");
            }
            return credential;
        }
        catch (ArgumentException)
        {
            throw new InvalidDataException("Invalid invitation QR identity.");
        }
    }
}
