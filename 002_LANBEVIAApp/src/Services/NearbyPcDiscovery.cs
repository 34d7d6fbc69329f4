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

/// <summary>
/// Binary UDP nearby-PC probe. A request is "GLNP", version 1, kind 1 and a 16-byte nonce; a
/// response echoes the nonce and carries the hub id, certificate fingerprint, TCP port, up to
/// eight IPv4 addresses, the PC name and app version. Only responses to a nonce this process sent
/// within <see cref="NonceLifetime"/> are accepted. Discovery is advisory only.
/// </summary>
public static class NearbyPcDiscovery
{
    public const int Port = 54732;
    public const int SocketPollMilliseconds = 250;
    public const int MaxDatagramBytes = 512;
    public static readonly TimeSpan ProbeInterval = TimeSpan.FromSeconds(1);
    public static readonly TimeSpan NonceLifetime = TimeSpan.FromSeconds(10);
    const byte Version = 1, RequestKind = 1, ResponseKind = 2, MaximumAddresses = 8;
    static readonly byte[] Magic = "GLNP"u8.ToArray();
    static readonly ConcurrentDictionary<Guid, DateTimeOffset> Pending = new();

    public sealed record Request(Guid Nonce)
    {
        public bool TryEncode(out byte[] datagram)
        {
            datagram = [.. Magic, Version, RequestKind, .. Nonce.ToByteArray()];
            return true;
        }

        /// <summary>Reads a probe as <see cref="TryEncode"/> writes it; anything else yields false.</summary>
        public static bool TryDecode(byte[] datagram, out Request request)
        {
            request = datagram is { Length: 22 } && datagram.AsSpan(0, 4).SequenceEqual(Magic) && datagram[4] == Version
                && datagram[5] == RequestKind ? new Request(new Guid(datagram.AsSpan(6))) : null;
            return request is not null;
        }
    }

    public sealed record Response(Guid Nonce, string HubId, string DisplayName, string CertificateFingerprint,
        string AppVersion, int TcpPort, IReadOnlyList<IPAddress> Addresses)
    {
        /// <summary>One hint for the first address; <see cref="AcceptMatchingResponses"/> yields one response per address.</summary>
        public NearbyPcHint ToCandidate() => new(DnsSdNearbyPcProtocol.Endpoint(Addresses[0], TcpPort), DisplayName,
            CertificateFingerprint, HubId, AppVersion, "udp-" + HubId, NearbyPcSource.Udp);

        public bool TryEncode(out byte[] datagram)
        {
            datagram = null;
            try
            {
                var advertisement = NearbyPcAdvertisement.Create(HubId, DisplayName, CertificateFingerprint, AppVersion, TcpPort);
                if (Addresses.Count is 0 or > MaximumAddresses || Addresses.Any(a => a.AddressFamily != AddressFamily.InterNetwork || !DnsSdNearbyPcProtocol.Usable(a)))
                    return false;
                var name = Encoding.UTF8.GetBytes(advertisement.DisplayName);
                var version = Encoding.UTF8.GetBytes(advertisement.AppVersion);
                var port = new byte[2];
                BinaryPrimitives.WriteUInt16BigEndian(port, (ushort)TcpPort);
                datagram = [.. Magic, NearbyPcDiscovery.Version, ResponseKind, .. Nonce.ToByteArray(),
                    .. Guid.ParseExact(advertisement.HubId, "N").ToByteArray(), .. Convert.FromHexString(advertisement.CertificateFingerprint),
                    .. port, (byte)Addresses.Count, .. Addresses.SelectMany(a => a.GetAddressBytes()),
                    (byte)name.Length, .. name, (byte)version.Length, .. version];
                return datagram.Length <= MaxDatagramBytes;
            }
            catch (ArgumentException) { return false; }
        }
    }

    /// <summary>Creates a probe for a 32-hex-digit nonce and remembers the nonce for matching replies.</summary>
    public static bool TryCreateRequest(string nonce, out Request request)
    {
        request = null;
        if (!Guid.TryParseExact(nonce, "N", out var value)) return false;
        var now = DateTimeOffset.UtcNow;
        // Expired nonces are dropped here, so the table only holds the probes of the last seconds.
        foreach (var old in Pending.Where(p => now - p.Value > NonceLifetime).ToArray()) Pending.TryRemove(old);
        Pending[value] = now;
        request = new Request(value);
        return true;
    }

    /// <summary>
    /// Decodes one datagram; a malformed datagram, a request, or a reply to an unknown or expired
    /// nonce yields nothing. A valid reply yields one response per advertised address.
    /// </summary>
    public static IEnumerable<Response> AcceptMatchingResponses(byte[] datagram)
    {
        if (!TryDecode(datagram, out var response) ||
            !Pending.TryGetValue(response.Nonce, out var sent) || DateTimeOffset.UtcNow - sent > NonceLifetime)
            return [];
        return response.Addresses.Select(address => response with { Addresses = [address] }).ToArray();
    }

    static bool TryDecode(byte[] datagram, out Response response)
    {
        response = null;
        if (datagram is null || datagram.Length > MaxDatagramBytes) return false;
        var data = datagram.AsSpan();
        if (data.Length < 73 || !data[..4].SequenceEqual(Magic) || data[4] != Version || data[5] != ResponseKind) return false;
        var nonce = new Guid(data[6..22]);
        var hubId = new Guid(data[22..38]).ToString("N");
        var fingerprint = Convert.ToHexString(data[38..70]);
        var port = BinaryPrimitives.ReadUInt16BigEndian(data[70..72]);
        int count = data[72], offset = 73;
        if (count is 0 or > MaximumAddresses || data.Length < offset + count * 4 + 1) return false;
        var addresses = new List<IPAddress>();
        for (var i = 0; i < count; i++, offset += 4) addresses.Add(new IPAddress(data.Slice(offset, 4)));
        if (!TryText(data, ref offset, out var name) || !TryText(data, ref offset, out var version) || offset != data.Length) return false;
        try
        {
            var advertisement = NearbyPcAdvertisement.Create(hubId, name, fingerprint, version, port);
            if (addresses.Any(a => !DnsSdNearbyPcProtocol.Usable(a))) return false;
            response = new Response(nonce, advertisement.HubId, advertisement.DisplayName,
                advertisement.CertificateFingerprint, advertisement.AppVersion, port, addresses);
            return true;
        }
        catch (ArgumentException) { return false; }
    }

    static bool TryText(ReadOnlySpan<byte> data, ref int offset, out string value)
    {
        value = null;
        if (offset >= data.Length || offset + 1 + data[offset] > data.Length) return false;
        try { value = new UTF8Encoding(false, true).GetString(data.Slice(offset + 1, data[offset])); }
        catch (DecoderFallbackException) { return false; }
        offset += 1 + data[offset];
        return true;
    }
}
