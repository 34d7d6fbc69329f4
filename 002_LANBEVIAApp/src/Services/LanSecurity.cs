/*
 * Supplies what a LAN link with a peer relies on: capability records that each side advertises, a
 * check of whether a document can be handled by a peer, localized messages for that check, and
 * certificate pinning for TLS. CheckDocument compares a document's settings and fields with a
 * peer's capabilities and returns the first missing feature, which LanProtocolText.Describe turns
 * into a user message. LanSecurity makes a self-signed RSA certificate, reduces a certificate to a
 * hex SHA-256 fingerprint, and builds client SslStreams that accept a server certificate only when
 * its fingerprint equals the pinned one. DuplexSocketStream joins a read stream and a write stream
 * into one, and LanSignedUploadPlan pairs an upload request with a file path per asset role.
 */
using System.Collections.Concurrent;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using LANBEVIA.Core.Models;

namespace LANBEVIA.App.Services;

public sealed class LanPeerWorkspaceConflictException : InvalidOperationException
{
    public LanPeerWorkspaceConflictException()
        : base("Saved workspace belongs to another PC. Reconnect to its original PC before changing the connection.")
    {
    }
}

public sealed record LanProtocolCapabilities
{
    /// <summary>
    /// Records built with an object initializer start at major version 1 with no features unless
    /// the initializer sets them.
    /// </summary>
    public LanProtocolCapabilities()
    {
        MajorVersion = 1;
        Features = Array.Empty<string>();
    }

    public int MajorVersion { get; init; }
    public int MinorVersion { get; init; }
    public IReadOnlyList<string> Features { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Major version must be 1 to 999, minor 0 to 9999, and at most 64 distinct features of 1 to 64
    /// characters each, using only lowercase ASCII letters, digits and hyphens; for example
    /// "Signature-Ink" fails on its capitals. The null check covers a null list set through init.
    /// </summary>
    internal bool IsWellFormed => MajorVersion is > 0 and < 1_000 &&
        MinorVersion is >= 0 and < 10_000 &&
        Features is not null &&
        Features.Count <= 64 &&
        Features.All(static feature => feature is { Length: > 0 and <= 64 } &&
            feature.All(static character => character is >= 'a' and <= 'z' or >= '0' and <= '9' or '-')) &&
        Features.Distinct(StringComparer.Ordinal).Count() == Features.Count;

    /// <summary>
    /// Major version 1 comes from the constructor; the array is wrapped read-only so callers cannot
    /// cast it back and change the shared list.
    /// </summary>
    public static LanProtocolCapabilities Current { get; } = new()
    {
        MinorVersion = 6,
        Features = Array.AsReadOnly(new[]
        {
            "signature-ink",
            "name",
            "date",
            "text",
            "checkbox",
            "recurring-tasks-v1",
            "resumable-download-v1",
            "output-receipt-v1",
            "date-observation-v1",
            "change-notify-v1",
            "delta-pull-v1",
            "resumable-signed-upload-v1",
            "publication-readiness-v1",
            "signing-step-roles-v1",
            "online-task-reservation-v1"
        })
    };

    /// <summary>
    /// Minor version is ignored; a peer that is malformed or on another major version supports
    /// nothing, so a peer at major 2 gets false for every feature.
    /// </summary>
    public bool Supports(string feature) =>
        IsWellFormed && MajorVersion == Current.MajorVersion && Features.Contains(feature, StringComparer.Ordinal);
}

public sealed record LanProtocolCompatibility(
    bool IsCompatible,
    string MissingFeature = "",
    bool ProtocolMismatch = false)
{
    /// <summary>
    /// Checks run in a fixed order and stop at the first failure: protocol mismatch, signing-step
    /// roles, each area in document order, then recurring tasks. A null peer is treated as unknown,
    /// so only the signing-step and unknown-field checks can fail for it.
    /// </summary>
    public static LanProtocolCompatibility CheckDocument(
        LANBEVIADocument document,
        LanProtocolCapabilities? peer)
    {
        if (peer is not null &&
            (!peer.IsWellFormed || peer.MajorVersion != LanProtocolCapabilities.Current.MajorVersion))
        {
            return new LanProtocolCompatibility(false, ProtocolMismatch: true);
        }

        // For a null peer the condition peer?.Supports(...) != true holds, so a document that
        // needs signing-step roles fails even without peer capabilities.
        if (LANBEVIA.Core.Services.SigningStepPolicy.RequiresCapability(document) &&
            peer?.Supports("signing-step-roles-v1") != true)
        {
            return new LanProtocolCompatibility(false, "signing-step-roles-v1");
        }

        foreach (var area in document.Areas)
        {
            string requiredFeature = area.Kind switch
            {
                SignatureAreaKind.Signature => "signature-ink",
                SignatureAreaKind.Name => "name",
                SignatureAreaKind.Date => "date",
                SignatureAreaKind.Text => "text",
                SignatureAreaKind.Done => "checkbox",
                _ => "unknown-field"
            };
            // An area kind outside the five known ones fails whatever the peer supports.
            if (requiredFeature is "unknown-field" || (peer is not null && !peer.Supports(requiredFeature)))
            {
                return new LanProtocolCompatibility(false, requiredFeature);
            }
        }

        if (document.RecurringTasksEnabled && peer is not null && !peer.Supports("recurring-tasks-v1"))
        {
            return new LanProtocolCompatibility(false, "recurring-tasks-v1");
        }

        return new LanProtocolCompatibility(true);
    }
}

public sealed record LanDocumentCompatibilityWarning(Guid DocumentId, string FileName, string MissingFeature);

public static class LanProtocolText
{
    /// <summary>
    /// Language 1 gives German, 2 gives Hungarian and any other value gives English; a compatible
    /// result gives an empty string, and the mismatch text omits the feature name.
    /// </summary>
    public static string Describe(LanProtocolCompatibility result, int language = 0) =>
        result.IsCompatible
            ? ""
            : language switch
            {
                1 => result.ProtocolMismatch
                    ? "Aktualisieren Sie beide Apps. Die LAN-Versionen sind nicht kompatibel."
                    : "Aktualisieren Sie die App. Ein Dokumentfeld wird nicht unterstützt: " + result.MissingFeature,
                2 => result.ProtocolMismatch
                    ? "Frissítse mindkét alkalmazást. A LAN-verziók nem kompatibilisek."
                    : "Frissítse az alkalmazást. Nem támogatott dokumentummező: " + result.MissingFeature,
                _ => result.ProtocolMismatch
                    ? "Update both apps. Their LAN versions are incompatible."
                    : "Update the app. A document field is not supported: " + result.MissingFeature
            };

    /// <summary>
    /// The property pattern also treats a null observation as no warning and returns an empty
    /// string.
    /// </summary>
    public static string ClockWarning(LanClockObservation observation, int language) =>
        observation is not { IsWarning: true }
            ? ""
            : language switch
            {
                1 => "Das Datum des Geräts weicht vom PC ab. Prüfen Sie das Datum. Gespeicherte Unterschriften bleiben unverändert.",
                2 => "Az eszköz dátuma eltér a PC dátumától. Ellenőrizze a dátumot. A mentett aláírások változatlanok maradnak.",
                _ => "Device date differs from the PC. Check the date. Saved signatures remain unchanged."
            };
}

public static class LanSecurity
{
    /// <summary>
    /// The hash covers the raw certificate bytes and yields 64 uppercase hex characters, so the
    /// result passes IsValidDeviceKey.
    /// </summary>
    public static string Fingerprint(X509Certificate certificate) =>
        Convert.ToHexString(SHA256.HashData(certificate.GetRawCertData()));

    /// <summary>
    /// 64 hex characters encode 32 bytes; upper and lower case are both accepted, and null gives
    /// false.
    /// </summary>
    public static bool IsValidDeviceKey(string? key) =>
        key?.Length == 64 && key.All(Uri.IsHexDigit);

    /// <summary>
    /// Both values are validated before parsing, so FromHexString cannot throw here; comparing
    /// bytes makes "ab" and "AB" equal, and FixedTimeEquals takes the same time wherever the bytes
    /// differ.
    /// </summary>
    public static bool KeysMatch(string? expected, string? provided) =>
        IsValidDeviceKey(expected) &&
        IsValidDeviceKey(provided) &&
        CryptographicOperations.FixedTimeEquals(Convert.FromHexString(expected!), Convert.FromHexString(provided!));

    public static SslStream CreateClientStream(Stream transport, string fingerprint) =>
        CreatePinnedClientStream(transport, fingerprint, null);

    /// <summary>
    /// Chain and host-name errors are ignored: the pinned fingerprint alone decides. The mismatch
    /// callback runs only when a certificate was presented and did not match, not when none was
    /// sent. Disposing the returned stream also disposes the transport.
    /// </summary>
    internal static SslStream CreatePinnedClientStream(
        Stream transport,
        string fingerprint,
        Action? pinMismatch) =>
        new(
            transport,
            leaveInnerStreamOpen: false,
            userCertificateValidationCallback: (_, certificate, _, _) =>
            {
                if (certificate is null) return false;
                if (KeysMatch(fingerprint, Fingerprint(certificate))) return true;
                pinMismatch?.Invoke();
                return false;
            });

    /// <summary>
    /// Builds a 3072-bit RSA end-entity certificate signed with SHA-256 and PKCS#1 v1.5, valid from
    /// one day before creation for five years.
    /// </summary>
    public static X509Certificate2 CreateCertificate()
    {
        using var key = RSA.Create(3072);
        var request = new CertificateRequest(
            "CN=GarriLin LAN",
            key,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment,
            true));

        using var generated = request.CreateSelfSigned(
            DateTimeOffset.UtcNow.AddDays(-1),
            DateTimeOffset.UtcNow.AddYears(5));
        // Re-importing the PFX with an empty password yields a certificate whose private key is
        // held as KeyStorageFlags set, independent of the key and generated certificate disposed
        // on return.
        return X509CertificateLoader.LoadPkcs12(
            generated.Export(X509ContentType.Pfx, ""),
            "",
            KeyStorageFlags);
    }

    /// <summary>
    /// Windows keeps the key in the user key set; elsewhere it is ephemeral and not written to a
    /// key store. Both are exportable, so the certificate can be exported again with its private
    /// key.
    /// </summary>
    public static X509KeyStorageFlags KeyStorageFlags =>
        OperatingSystem.IsWindows()
            ? X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable
            : X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet;
}

sealed class LanPinMismatchException : AuthenticationException
{
    public LanPinMismatchException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}

/// <summary>
/// Reads go to input, and writes and flushes go to output; the stream cannot seek or report a
/// length. Dispose is not overridden, so disposing it leaves both inner streams open.
/// </summary>
sealed class DuplexSocketStream(Stream input, Stream output) : Stream
{
    public override bool CanRead => input.CanRead;
    public override bool CanWrite => output.CanWrite;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() => output.Flush();
    public override int Read(byte[] buffer, int offset, int count) => input.Read(buffer, offset, count);
    public override void Write(byte[] buffer, int offset, int count) => output.Write(buffer, offset, count);
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}

/// <summary>
/// The constructor is internal, so only this assembly can create a plan, and the per-role paths are
/// visible only inside it.
/// </summary>
public sealed class LanSignedUploadPlan
{
    internal LanSignedUploadPlan(
        LanUploadRequest request,
        IReadOnlyDictionary<LanUploadAssetRole, string> paths)
    {
        Request = request;
        Paths = paths;
    }

    public LanUploadRequest Request { get; }
    internal IReadOnlyDictionary<LanUploadAssetRole, string> Paths { get; }
}
