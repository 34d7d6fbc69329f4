/*
 * Carries the LAN sync wire between tablet and PC. On the PC, a request header is read, the JSON
 * body decoded and the sender admitted through the pairing code and a per-device key registry kept
 * in preferences. On the tablet, an endpoint list is built from the paired address, saved
 * endpoints and the last verified route, and each request travels over TLS pinned to the paired
 * certificate under a 30-second deadline. A route revision and fingerprint are checked before and
 * after sending, so a reply from a PC replaced by re-pairing is refused. Peer status fields are
 * shared under a status lock.
 */
using System.Buffers.Binary;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;

namespace LANBEVIA.App.Services;

/// <summary>
/// The LAN wire: every message is a 4-byte big-endian length followed by that many bytes of JSON.
/// A request whose first word is -1 is a binary frame: the JSON request follows with its own length
/// word, then exactly BinaryChunkCount raw body bytes. -2 opens an invitation exchange.
/// </summary>
public sealed partial class LanSyncService
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading for every wire message and
    /// the device registry.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly byte[] DriveCheckpointPurpose = "GARRILIN-DRIVE-CHECKPOINT-V1\0"u8.ToArray();
    /// <summary>
    /// Covers connect, TLS handshake, write and read of one request in SendAsync.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);
    private sealed record FileIdentity(string Hash, long Length, long LastWriteTicks);

    /// <summary>
    /// The caller has already read the first four bytes into header; for a binary frame the same
    /// buffer is reused for the JSON length.
    /// </summary>
    private static async Task<LanSyncRequest> ReadRequestAfterHeaderAsync(Stream stream, byte[] header, CancellationToken token)
    {
        var length = BinaryPrimitives.ReadInt32BigEndian(header);
        var binary = length == BinaryRequestMarker;
        if (binary)
        {
            await stream.ReadExactlyAsync(header, token);
            length = BinaryPrimitives.ReadInt32BigEndian(header);
        }
        // Zero, negative or oversized lengths are refused in ReadBodyAsync before any allocation.
        var request = JsonSerializer.Deserialize<LanSyncRequest>(await ReadBodyAsync(stream, length, token), JsonOptions)
            ?? throw new InvalidDataException("Invalid LAN request.");
        // A binary body is left on the stream for the handler, which reads exactly BinaryChunkCount bytes.
        if (binary && (request.BinaryChunkCount < 0 || request.BinaryChunkCount > MaxPayloadBytes))
            throw new InvalidDataException("Invalid LAN binary chunk.");
        // IsBinaryFrame comes from the wire marker, overriding any value in the JSON.
        return request with { IsBinaryFrame = binary };
    }

    private static async Task<byte[]> ReadBodyAsync(Stream stream, int length, CancellationToken token)
    {
        // E.g. header 00 00 01 00 gives 256 bytes; 0 and every negative value, the markers
        // included, are rejected.
        if (length <= 0 || length > MaxPayloadBytes) throw new InvalidDataException("Invalid LAN message size.");
        var body = new byte[length];
        await stream.ReadExactlyAsync(body, token);
        return body;
    }

    private static async Task WriteMessageAsync<T>(Stream stream, T message, CancellationToken token)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(message, JsonOptions);
        var header = new byte[4];
        // The prefix counts the UTF-8 bytes of the JSON, not characters.
        BinaryPrimitives.WriteInt32BigEndian(header, body.Length);
        await stream.WriteAsync(header, token);
        await stream.WriteAsync(body, token);
        await stream.FlushAsync(token);
    }

    private static async Task WriteRequestAsync(Stream stream, LanSyncRequest request, CancellationToken token)
    {
        // Only commands starting with upload-, compared case-sensitively, travel as binary frames.
        if (request.Command.StartsWith("upload-", StringComparison.Ordinal))
        {
            var marker = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(marker, BinaryRequestMarker);
            await stream.WriteAsync(marker, token);
            // BinaryChunkCount is overwritten with the real body length, so the receiver reads
            // exactly the bytes that follow.
            await WriteMessageAsync(stream, request with { BinaryChunkCount = request.BinaryBody.Length }, token);
            // An empty body sends no bytes, matching a chunk count of 0.
            if (!request.BinaryBody.IsEmpty) await stream.WriteAsync(request.BinaryBody, token);
            await stream.FlushAsync(token);
            return;
        }
        await WriteMessageAsync(stream, request, token);
    }

    /// <summary>
    /// Hub-side admission of a framed request: the pairing code must match, and the device must be
    /// approved under its device key. The pairing approval token approves a new device at once;
    /// without it a new device is registered for approval on the PC and refused until then.
    /// </summary>
    private void ValidatePairingCode(LanSyncRequest request)
    {
        // Checks run in order: hub role, pairing code, request shape, then the device registry.
        if (!_isHub) throw new UnauthorizedAccessException("This device does not serve tablets.");
        if (!FixedEquals(request.PairingCode, PairingCode))
            throw new UnauthorizedAccessException("Invalid pairing code. Scan the PC QR code again.");
        // The device id must be a GUID and the key well formed before the registry is read.
        if (!Guid.TryParse(request.DeviceId, out _) || !LanSecurity.IsValidDeviceKey(request.DeviceKey))
            throw new UnauthorizedAccessException("Invalid tablet pairing request.");
        LanApprovedDevice? requested = null;
        // Load, change and save of the registry happen under one lock, so concurrent requests
        // cannot overwrite each other's entries.
        lock (_approvedDevicesGate)
        {
            var devices = LoadApprovedDevices().ToList();
            var index = devices.FindIndex(device => device.DeviceId == request.DeviceId);
            // A device id stays bound to the key it first registered with; a different key is
            // refused even with a valid approval token.
            if (index >= 0 && !LanSecurity.KeysMatch(devices[index].DeviceKey, request.DeviceKey))
                throw new UnauthorizedAccessException("Tablet identity does not match. Pair this tablet again.");
            // A token approves only when it is non-empty and equal to PairingApprovalToken.
            var tokenApproves = request.ApprovalToken.Length > 0 && FixedEquals(request.ApprovalToken, PairingApprovalToken);
            // An already approved device is admitted with no further checks.
            if (index >= 0 && devices[index].Approved)
            {
                // Contact is recorded at most once a minute, so polling does not rewrite the list.
                if (_registryClock.GetUtcNow() - devices[index].LastSeenAt > TimeSpan.FromMinutes(1))
                {
                    devices[index] = devices[index] with { LastSeenAt = _registryClock.GetUtcNow() };
                    SaveApprovedDevices(devices);
                }
                return;
            }
            // The cap counts only approved devices and blocks only token approvals; e.g. with 20
            // approved, a new device bearing the token is refused, while one without it is still
            // registered as pending.
            if (tokenApproves && devices.Count(device => device.Approved) >= 20)
                throw new UnauthorizedAccessException("The twenty approved-device limit has been reached.");
            // A known but unapproved device keeps its entry and name and gains approval only from
            // the token; a new one is stored with its trimmed name and key.
            var device = index >= 0
                ? devices[index] with { Approved = tokenApproves, LastSeenAt = _registryClock.GetUtcNow() }
                : new LanApprovedDevice(request.DeviceId, request.DeviceName.Trim(), tokenApproves, _registryClock.GetUtcNow(), request.DeviceKey);
            if (index >= 0) devices[index] = device; else devices.Add(device);
            SaveApprovedDevices(devices);
            if (tokenApproves) return;
            // Only a device added by this call raises the approval event; a pending device that
            // retries does not raise it again.
            if (index < 0) requested = device;
        }
        // The event is raised after the registry lock is released.
        if (requested is not null) DeviceApprovalRequested?.Invoke(this, requested);
        // Every path that did not approve ends here, so a pending device is refused on each
        // request until it is approved on the PC.
        throw new UnauthorizedAccessException("Waiting for approval on the PC.");
    }

    /// <summary>
    /// Null never matches; FixedTimeEquals returns false for different byte lengths and otherwise
    /// takes the same time wherever the bytes differ.
    /// </summary>
    private static bool FixedEquals(string? provided, string expected) =>
        provided is not null && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(provided), Encoding.UTF8.GetBytes(expected));

    private IReadOnlyList<LanApprovedDevice> LoadApprovedDevices()
    {
        var json = _lanPreferences.Get(ApprovedDevicesPreferenceKey, "");
        // Empty, whitespace or unreadable JSON all load as no devices, and the next save replaces
        // the stored value.
        if (string.IsNullOrWhiteSpace(json)) return [];
        try { return JsonSerializer.Deserialize<LanApprovedDevice[]>(json, JsonOptions) ?? []; }
        catch (JsonException) { return []; }
    }

    /// <summary>
    /// The whole list is rewritten on every save.
    /// </summary>
    private void SaveApprovedDevices(IEnumerable<LanApprovedDevice> devices) =>
        _lanPreferences.Set(ApprovedDevicesPreferenceKey, JsonSerializer.Serialize(devices.ToArray(), JsonOptions));

    public void RenameDevice(string deviceId, string name)
    {
        // Null becomes empty, and a name that is empty after trimming clears CustomerName to null.
        name = (name ?? "").Trim();
        if (name.Length > MaxDeviceCustomerNameLength || name.Any(char.IsControl))
            throw new ArgumentException("Invalid device customer name.", nameof(name));
        lock (_approvedDevicesGate)
        {
            var devices = LoadApprovedDevices().ToList();
            var index = devices.FindIndex(device => device.DeviceId == deviceId);
            // A device removed meanwhile throws rather than being added back.
            if (index < 0) throw new InvalidOperationException("The device is no longer paired.");
            devices[index] = devices[index] with { CustomerName = name.Length == 0 ? null : name };
            SaveApprovedDevices(devices);
        }
    }

    public string LocalDeviceId => DeviceId;

    // ----- Peer route bookkeeping (tablet) -----

    private static (string Host, int Port) ParseEndpoint(string endpoint)
    {
        // E.g. "[fe80::1]:5000" gives host fe80::1 and port 5000, "[::1]" gets DefaultPort,
        // "pc:5000" splits at the colon, and an unbracketed IPv6 address with several colons is
        // kept whole with DefaultPort.
        var value = endpoint.Trim();
        if (value.StartsWith('['))
        {
            var close = value.IndexOf(']');
            if (close < 0) throw new FormatException("Invalid PC address.");
            var host = value[1..close];
            // int.Parse throws FormatException or OverflowException on a bad port; SplitEndpoints
            // catches both.
            return (host, close + 1 < value.Length && value[close + 1] == ':' ? int.Parse(value[(close + 2)..]) : DefaultPort);
        }
        var colon = value.LastIndexOf(':');
        // colon > 0 excludes a leading colon, which leaves the value whole with DefaultPort.
        return colon > 0 && value.IndexOf(':') == colon
            ? (value[..colon], int.Parse(value[(colon + 1)..]))
            : (value, DefaultPort);
    }

    /// <summary>
    /// E.g. "a:1, a:1;b" yields a:1 and b; entries with an empty host, an unparsable port or a port
    /// outside 1 to 65535 are dropped, and duplicates keep the first.
    /// </summary>
    private static IReadOnlyList<string> SplitEndpoints(string value) =>
        value.Split([',', ';', ' ', '\n', '\r', '\t'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(endpoint =>
            {
                try { var (host, port) = ParseEndpoint(endpoint); return host.Length > 0 && port is > 0 and <= 65535; }
                catch (FormatException) { return false; }
                catch (OverflowException) { return false; }
            })
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>
    /// JSON object text or the pairing link prefix, matched case-insensitively, counts as a pairing
    /// payload; the brace test is exact.
    /// </summary>
    private static bool LooksLikePairingPayload(string value) =>
        value.StartsWith('{') || value.StartsWith("garrilin://pair?", StringComparison.OrdinalIgnoreCase);

    private void SavePreferredPeerAddress(string endpoint) => _lanPreferences.Set(PeerAddressPreferenceKey, endpoint.Trim());

    /// <summary>
    /// Stored newline-separated, trimmed, without blanks or case-insensitive duplicates.
    /// </summary>
    private void SavePeerEndpoints(IEnumerable<string> endpoints) =>
        _lanPreferences.Set(PeerEndpointsPreferenceKey, string.Join("\n", endpoints.Select(endpoint => endpoint.Trim())
            .Where(endpoint => endpoint.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)));

    /// <summary>
    /// The preferred PeerAddress comes first, then saved endpoints in stored order.
    /// </summary>
    private IReadOnlyList<string> PeerEndpointCandidates() =>
        new[] { PeerAddress }.Concat(_lanPreferences.Get(PeerEndpointsPreferenceKey, "").Split('\n'))
            .Select(endpoint => endpoint.Trim()).Where(endpoint => endpoint.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    private void EnsureCurrentPeer(LanSyncRequest request, CancellationToken token)
    {
        lock (_peerRouteGate)
        {
            token.ThrowIfCancellationRequested();
            // A revision or certificate that moved since the request was stamped means the PC was
            // re-paired, so the reply is refused as a cancellation.
            if (request.PeerRouteRevision != _peerRouteRevision ||
                !LanSecurity.KeysMatch(request.CertificateFingerprint, PeerCertificateFingerprint))
                throw new OperationCanceledException("The paired PC changed.", token);
        }
    }

    public LanPeerStatus PeerStatus
    {
        // The name comes from preferences; contact, sync and failure are a snapshot taken under
        // the status lock.
        get { lock (_statusGate) return new LanPeerStatus(_lanPreferences.Get("garrilin.lan.peer.name", ""), _lastPeerContact, _lastPeerSync, _peerFailed); }
    }

    private void RecordPeerResponse(bool reached, string? pcName = null)
    {
        lock (_statusGate)
        {
            // A failure keeps the last contact time and only sets the flag.
            _peerFailed = !reached;
            if (reached) _lastPeerContact = _registryClock.GetUtcNow();
        }
        // The name is written outside the status lock and only when it is non-blank.
        if (reached && !string.IsNullOrWhiteSpace(pcName)) _lanPreferences.Set("garrilin.lan.peer.name", pcName.Trim());
    }

    private void RecordPeerSync()
    {
        // A sync also counts as contact, so both times get the same instant.
        lock (_statusGate) { _lastPeerSync = _lastPeerContact = _registryClock.GetUtcNow(); _peerFailed = false; }
    }

    private void ResetPeerStatus()
    {
        lock (_statusGate)
        {
            // Capabilities, the capability pin and compatibility warnings are cleared along with
            // the times, so a new peer starts with nothing learned.
            _lastPeerContact = _lastPeerSync = null;
            _peerFailed = false;
            _peerClock = null!;
            _peerCapabilities = null;
            _peerCapabilitiesPin = "";
            _peerCompatibilityWarnings = [];
        }
    }

    private static void TraceStage(string stage) => System.Diagnostics.Trace.WriteLine("LAN sync: " + stage);

    // ----- Client transport (tablet) -----

    /// <summary>
    /// Sends one request to one endpoint over TLS pinned to the request's fingerprint (the paired
    /// PC's by default) and reads the single reply. The observed certificate and the clock
    /// comparison are attached to the reply locally.
    /// </summary>
    private async Task<LanSyncResponse> SendAsync(string endpoint, LanSyncRequest request, CancellationToken token)
    {
        // An explicit fingerprint on the request overrides the paired PC; either way it must be a
        // well-formed key before connecting.
        var pin = string.IsNullOrEmpty(request.CertificateFingerprint) ? PeerCertificateFingerprint : request.CertificateFingerprint;
        if (!LanSecurity.IsValidDeviceKey(pin)) throw new InvalidOperationException("Scan the PC QR code to pair this device.");
        // Missing DeviceKey and Capabilities are filled from this device's defaults.
        request = request with
        {
            DeviceKey = request.DeviceKey.Length == 0 ? DeviceKey : request.DeviceKey,
            Capabilities = request.Capabilities ?? LanProtocolCapabilities.Current
        };
        var (host, port) = ParseEndpoint(endpoint);
        // The deadline links the caller's token with the 30-second limit.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(RequestTimeout);
        try
        {
            using var socket = new TcpClient();
            // Disposing the socket when the deadline fires aborts any connect, handshake or read
            // still waiting.
            using var abort = deadline.Token.Register(socket.Dispose);
            await socket.ConnectAsync(host, port, deadline.Token).ConfigureAwait(false);
            // Set by the pinned validation callback, so a pin failure can be told apart from other
            // TLS errors.
            var pinMismatch = false;
            using var tls = LanSecurity.CreatePinnedClientStream(socket.GetStream(), pin, () => pinMismatch = true);
            try
            {
                await tls.AuthenticateAsClientAsync(InvitationTlsOptions(host), deadline.Token).ConfigureAwait(false);
            }
            catch (AuthenticationException error) when (pinMismatch)
            {
                // Only a pin mismatch becomes LanPinMismatchException; other handshake failures
                // pass through unchanged.
                throw new LanPinMismatchException("The PC identity does not match the paired PC.", error);
            }
            await WriteRequestAsync(tls, request, deadline.Token).ConfigureAwait(false);
            var header = new byte[4];
            await tls.ReadExactlyAsync(header, deadline.Token).ConfigureAwait(false);
            // Exactly one length-prefixed reply is read, its length bounded by ReadBodyAsync.
            var body = await ReadBodyAsync(tls, BinaryPrimitives.ReadInt32BigEndian(header), deadline.Token).ConfigureAwait(false);
            var response = JsonSerializer.Deserialize<LanSyncResponse>(body, JsonOptions)
                ?? throw new IOException("The PC reply is empty.");
            var now = _registryClock.GetUtcNow();
            // The observed fingerprint comes from the live TLS certificate, overriding the JSON;
            // ClientClock flags skew over five minutes either way, e.g. server 10:07 against local
            // 10:00 is flagged, and no server time leaves it null.
            return response with
            {
                ObservedCertificateFingerprint = LanSecurity.Fingerprint(tls.RemoteCertificate!),
                ClientClock = response.ServerUtcTime is { } server
                    ? new LanClockObservation(now, (server - now).Duration() > TimeSpan.FromMinutes(5))
                    : null!
            };
        }
        catch (Exception error) when (deadline.IsCancellationRequested && error is not LanPinMismatchException)
        {
            // Any failure after the deadline fired becomes OperationCanceledException when the
            // caller cancelled, otherwise a TimeoutException naming the endpoint.
            token.ThrowIfCancellationRequested();
            throw new TimeoutException("LAN request timed out at " + endpoint + ".", error);
        }
    }

    /// <summary>
    /// Forwards unchanged to SendAsync.
    /// </summary>
    private Task<LanSyncResponse> SendWithObservationAsync(string endpoint, LanSyncRequest request, CancellationToken token) =>
        SendAsync(endpoint, request, token);

    private Task<LanSyncResponse> SendToAnyPeerAsync(LanSyncRequest request, CancellationToken token)
    {
        long revision;
        // The current revision is captured, so a route change during the send cancels the request.
        lock (_peerRouteGate) revision = _peerRouteRevision;
        return SendToExpectedPeerAsync(request, token, revision);
    }

    /// <summary>
    /// Tries the verified endpoint first, then every saved endpoint, then UDP discovery of the same
    /// PC certificate. Only transport failures move on to the next endpoint; a PC reply (even an
    /// unsuccessful one) is returned as it is.
    /// </summary>
    private async Task<LanSyncResponse> SendToExpectedPeerAsync(LanSyncRequest request, CancellationToken token, long revision)
    {
        // A quarantined workspace stops here before any network use.
        ThrowIfWorkspaceQuarantined();
        string fingerprint;
        IReadOnlyList<string> endpoints;
        lock (_peerRouteGate)
        {
            // A revision captured by the caller that is no longer current cancels before sending.
            if (revision != _peerRouteRevision) throw new OperationCanceledException("The paired PC changed.", token);
            fingerprint = PeerCertificateFingerprint;
            endpoints = PeerEndpointCandidates();
            // The last verified endpoint for this revision and certificate is moved to the front;
            // the rest keep their order.
            if (_verifiedRoute is { } route && route.Revision == revision && LanSecurity.KeysMatch(route.Fingerprint, fingerprint))
                endpoints = endpoints.Where(endpoint => !string.Equals(endpoint, route.Endpoint, StringComparison.OrdinalIgnoreCase))
                    .Prepend(route.Endpoint).ToArray();
        }
        if (!LanSecurity.IsValidDeviceKey(fingerprint)) throw new InvalidOperationException("Scan the PC QR code to pair this device.");
        // Stamping fingerprint and revision lets SendAsync pin that certificate and
        // EnsureCurrentPeer detect a re-pair.
        request = request with { CertificateFingerprint = fingerprint, PeerRouteRevision = revision };
        var errors = new List<Exception>();
        async Task<LanSyncResponse?> TryAsync(string endpoint)
        {
            try
            {
                var response = await SendAsync(endpoint, request, token).ConfigureAwait(false);
                // A reply that arrives after a re-pair throws here and is not caught by the filter
                // below.
                EnsureCurrentPeer(request, token);
                // The endpoint that answered becomes the verified route for this revision.
                lock (_peerRouteGate) _verifiedRoute = new VerifiedRoute(endpoint, fingerprint, request.PairingCode, revision, _registryClock.GetUtcNow());
                RecordPeerResponse(true, response.ServerName);
                RecordPeerProtocol(response, request.Command);
                return response;
            }
            catch (Exception error) when (!token.IsCancellationRequested &&
                error is IOException or SocketException or TimeoutException or AuthenticationException)
            {
                // Only IO, socket, timeout and TLS authentication failures move on to the next
                // endpoint, and only while the caller has not cancelled; anything else ends the
                // send.
                errors.Add(error);
                return null;
            }
        }
        foreach (var endpoint in endpoints)
            if (await TryAsync(endpoint).ConfigureAwait(false) is { } response) return response;
        // Discovery is skipped under isolated test preferences.
        if (!IsolatedTestPreferences.Enabled)
        {
            // Discovery waits up to two seconds for a PC presenting the same certificate.
            var discovered = await _discoverPeer(TimeSpan.FromSeconds(2), token, fingerprint).ConfigureAwait(false);
            // A discovered endpoint is tried only if its fingerprint matches and it was not
            // already in the list.
            if (discovered is not null && LanSecurity.KeysMatch(discovered.CertificateFingerprint, fingerprint) &&
                !endpoints.Contains(discovered.Endpoint, StringComparer.OrdinalIgnoreCase) &&
                await TryAsync(discovered.Endpoint).ConfigureAwait(false) is { } found)
            {
                lock (_peerRouteGate)
                    if (revision == _peerRouteRevision) SavePeerEndpoints(endpoints.Append(discovered.Endpoint));
                return found;
            }
        }
        // Reaching here marks the peer as failed.
        RecordPeerResponse(false);
        // A pin mismatch among the errors is reported in preference to the generic failure.
        if (errors.OfType<LanPinMismatchException>().FirstOrDefault() is { } mismatch) throw mismatch;
        // The first transport error is kept as the inner exception.
        throw new SyncTransportUnavailableException("The paired PC could not be reached.", errors.FirstOrDefault());
    }

    /// <summary>
    /// Health checks send the pairing code, the peer approval token, the device identity and the
    /// recurring protocol version through the same endpoint fallback.
    /// </summary>
    private Task<LanSyncResponse> SendHealthRequestAsync(string command, CancellationToken token) =>
        SendToAnyPeerAsync(new LanSyncRequest
        {
            Command = command, PairingCode = PairingCode, ApprovalToken = PeerApprovalToken,
            DeviceId = DeviceId, DeviceName = DeviceName, RecurringProtocolVersion = RecurringProtocolVersion
        }, token);
}
