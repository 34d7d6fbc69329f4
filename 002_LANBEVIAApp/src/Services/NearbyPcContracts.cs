using System.Net;
using System.Net.Sockets;

namespace LANBEVIA.App.Services;

/// <summary>How a nearby PC was found; every source is only an unauthenticated hint.</summary>
public enum NearbyPcSource
{
    Udp,
    DnsSd,
    Manual
}

/// <summary>One way of finding nearby PCs; RunAsync publishes hints until the token ends it.</summary>
public interface INearbyPcDiscoveryAdapter
{
    string Name { get; }
    Task RunAsync(Action<NearbyPcEvent> publish, CancellationToken token);
}

/// <summary>
/// Browses _garrilin._tcp. services; the returned session stops browsing when disposed and no
/// callback runs after its disposal has finished.
/// </summary>
public interface IDnsSdBrowser
{
    IAsyncDisposable Start(Action<DnsSdServiceRecord> found, Action<string> lost, Action<Exception> failed);
}

/// <summary>
/// Native DNS-SD registration owned by <see cref="DnsSdAdvertisementLease"/>: each begin reports
/// once through its callback (null on success), and Release frees the native descriptor.
/// </summary>
public interface IDnsSdAdvertisementBackend
{
    void BeginRegister(Action<Exception?> completed);
    void BeginUnregister(Action<Exception?> completed);
    void CancelPendingRegister();
    void Release();
}

/// <summary>IPv4 sockets of the UDP nearby-PC probe.</summary>
public static class NearbyPcUdpAddressing
{
    /// <summary>An unbound IPv4 datagram socket; the caller sets address reuse and binds it.</summary>
    public static Socket CreateReceiver() =>
        new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

    /// <summary>An IPv4 datagram socket on an ephemeral port that may send to broadcast addresses.</summary>
    public static Socket CreateBroadcastSender()
    {
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            socket.EnableBroadcast = true;
            socket.Bind(new IPEndPoint(IPAddress.Any, 0));
            return socket;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }
}
