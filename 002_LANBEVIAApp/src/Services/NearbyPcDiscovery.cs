#nullable disable
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace LANBEVIA.App.Services;

/// <summary>Validated mDNS/DNS-SD announcement. Discovery is advisory only.</summary>
public sealed record NearbyPcAdvertisement(string HubId, string DisplayName, string CertificateFingerprint, string AppVersion, int Port)
{
    public static NearbyPcAdvertisement Create(string hubId, string name, string fingerprint, string version, int port)
    {
        // Every field is checked: hub ID as 32 hex digits without dashes, bounded name and
        // version, parseable version, port 1 to 65535.
        if (!Guid.TryParseExact(hubId, "N", out _) || !DnsSdNearbyPcProtocol.Clean(name, 128)
            || !DnsSdNearbyPcProtocol.Fingerprint(fingerprint) || !DnsSdNearbyPcProtocol.Clean(version, 32)
            || !Version.TryParse(version, out _) || port is < 1 or > 65535)
            throw new ArgumentException("A valid public hub ID, name, certificate fingerprint, app version and listening port are required.");
        // Hub ID lowered and fingerprint raised so equal values compare equal as strings.
        return new(hubId.ToLowerInvariant(), name, fingerprint.ToUpperInvariant(), version, port);
    }

    /// <summary>Endpoint-specific advertisement. The certificate fingerprint is carried in the DNS-SD TXT record.</summary>
    public DnsSdServiceRecord ToRecord(IPAddress address)
    {
        // Revalidates, since a record made with the constructor or a with-expression skips Create.
        Create(HubId, DisplayName, CertificateFingerprint, AppVersion, Port);
        if (!DnsSdNearbyPcProtocol.Usable(address)) throw new ArgumentException("A unicast address is required.");
        return new("GarriLin-" + HubId, "_garrilin._tcp.", [address], Port, new Dictionary<string, byte[]>
        {["v"] = Encoding.UTF8.GetBytes("1"), ["id"] = Encoding.UTF8.GetBytes(HubId),
         ["name"] = Encoding.UTF8.GetBytes(DisplayName), ["fp"] = Encoding.UTF8.GetBytes(CertificateFingerprint),
         ["app"] = Encoding.UTF8.GetBytes(AppVersion)});
    }
}

public sealed record NearbyPcHint(string Endpoint, string DisplayName, string AdvertisedCertificateFingerprint,
    string AdvertisedHubId, string AdvertisedAppVersion, string ServiceInstance, NearbyPcSource Source)
{
    /// <summary>
    /// Advertisements are unauthenticated, so a hint never proves identity or grants approval.
    /// </summary>
    public bool IsAuthenticated => false;
    public bool GrantsApproval => false;
}
/// <summary>Explicit user-driven selection; still only a hint.</summary>
public sealed record NearbyPcSelection(NearbyPcHint Hint) { public string Endpoint => Hint.Endpoint; public bool IsAuthenticated => false; public bool GrantsApproval => false; }
public sealed record NearbyPcEvent(NearbyPcHint? Hint = null, string? LostInstance = null);
public sealed record NearbyPcScanResult(IReadOnlyList<NearbyPcHint> Hints, IReadOnlyList<string> Failures);
public sealed class NearbyPcDiscoveryDrainException(string message, Exception inner) : Exception(message, inner);
