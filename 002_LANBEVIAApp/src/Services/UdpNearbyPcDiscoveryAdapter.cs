/*
 * Looks for nearby PCs over UDP on a background task that runs until its token is cancelled. At a
 * fixed interval it sends a fresh discovery probe to every configured IPv4 destination. Between
 * probes it waits on a socket bound to the discovery port, and it passes one event to the caller's
 * callback for each candidate built from an accepted response.
 */
using System.Net;
using System.Net.Sockets;

namespace LANBEVIA.App.Services;

public sealed class UdpNearbyPcDiscoveryAdapter : INearbyPcDiscoveryAdapter
{
    private readonly IPEndPoint[] _destinations;

    public UdpNearbyPcDiscoveryAdapter(IReadOnlyList<IPEndPoint>? destinations = null)
    {
        // With no destinations given, probes go to the limited broadcast address on the discovery
        // port. Port 0 and any non-IPv4 address are rejected here, before any socket exists.
        _destinations = (destinations ?? new[] { new IPEndPoint(IPAddress.Broadcast, NearbyPcDiscovery.Port) }).ToArray();
        if (_destinations.Length is 0 or > 16 ||
            _destinations.Any(d => d.AddressFamily != AddressFamily.InterNetwork || d.Port is < 1 or > 65535))
        {
            throw new ArgumentException("UDP discovery requires 1-16 IPv4 destinations.");
        }
    }

    public string Name => "UDP";

    public Task RunAsync(Action<NearbyPcEvent> publish, CancellationToken token)
        => Task.Run(() =>
        {
            using var receiver = NearbyPcUdpAddressing.CreateReceiver();
            // Address sharing must be set before Bind so this socket can use the discovery port
            // while another socket on the machine is bound to it.
            receiver.ExclusiveAddressUse = false;
            if (OperatingSystem.IsWindows()) receiver.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            receiver.Bind(new IPEndPoint(IPAddress.Any, NearbyPcDiscovery.Port));
            using var sender = NearbyPcUdpAddressing.CreateBroadcastSender();
            sender.DontFragment = true;
            receiver.Ttl = 1;
            receiver.ReceiveTimeout = NearbyPcDiscovery.SocketPollMilliseconds;
            // The buffer is at least 1024 bytes, or the protocol's maximum datagram size if that
            // is larger.
            var buffer = new byte[Math.Max(1024, NearbyPcDiscovery.MaxDatagramBytes)];
            // MinValue makes the first loop pass send a probe at once.
            var nextProbe = DateTimeOffset.MinValue;
            while (!token.IsCancellationRequested)
            {
                if (DateTimeOffset.UtcNow >= nextProbe)
                {
                    // Each probe carries a new id with 32 hex digits and no hyphens. If building
                    // or encoding it fails, nothing is sent, but the next attempt still waits a
                    // full interval.
                    if (NearbyPcDiscovery.TryCreateRequest(Guid.NewGuid().ToString("N"), out var request)
                        && request.TryEncode(out var probe))
                    {
                        foreach (var destination in _destinations)
                        {
                            // Send errors are caught per destination, so one failing address does
                            // not stop probes to the rest.
                            try { sender.SendTo(probe, destination); } catch (SocketException) { }
                        }
                    }
                    nextProbe = DateTimeOffset.UtcNow.Add(NearbyPcDiscovery.ProbeInterval);
                }
                // The receive timeout keeps this wait short so the loop returns to check
                // cancellation and the probe timer. Timeouts are swallowed, but other socket
                // errors and exceptions from publish end the task.
                try
                {
                    var remote = (EndPoint)new IPEndPoint(IPAddress.Any, 0);
                    var count = receiver.ReceiveFrom(buffer, ref remote);
                    // Non-IPv4 senders and datagrams whose source port is the discovery port
                    // itself are skipped before parsing.
                    if (((IPEndPoint)remote).Address.AddressFamily != AddressFamily.InterNetwork ||
                        ((IPEndPoint)remote).Port == NearbyPcDiscovery.Port) continue;
                    // The slice copies only the bytes received. Candidates are built in full
                    // before any is published.
                    var candidates = NearbyPcDiscovery.AcceptMatchingResponses(buffer[..count])
                        .Select(response => response.ToCandidate())
                        .ToArray();
                    foreach (var candidate in candidates) publish(new NearbyPcEvent(candidate));
                }
                catch (SocketException ex) when (ex.SocketErrorCode is SocketError.TimedOut or SocketError.WouldBlock) { }
            }
        }, CancellationToken.None);
}
