using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json.Nodes;
using LANBEVIA.App.Services;

namespace LANBEVIA.Tests;

/// <summary>
/// How a tablet finds its PC. The hub answers, on UDP 54732 (only outside the isolated test
/// mode), the text probe GARRILIN_DISCOVER_V1 and the binary NearbyPcDiscovery probe of the Nearby
/// PCs picker, whose answer goes to the picker's own port 54732.
/// </summary>
[Collection("Essentials")]
public sealed class NearbyPcTests
{
    [Fact]
    public async Task TabletPairsByTypedAddressAndCodeOnceThePcApprovesIt()
    {
        await using var pair = await LanSyncTests.LanPair.StartAsync();
        var endpoint = (string)JsonNode.Parse(pair.LoopbackPayload())!["endpoint"]!;

        Assert.Throws<InvalidOperationException>(() => pair.Tablet.ApplyManualPairingInput(endpoint, pair.Hub.ManualPairingCode.Split(':')[0]));
        Assert.True(pair.Tablet.ApplyManualPairingInput(endpoint, pair.Hub.ManualPairingCode));
        await Assert.ThrowsAsync<InvalidOperationException>(() => pair.Tablet.CheckPeerAsync());
        pair.Hub.ApproveDevice(pair.Tablet.DeviceId);
        await pair.Tablet.CheckPeerAsync();

        Assert.Contains(pair.Hub.ApprovedDevices, device => device.DeviceId == pair.Tablet.DeviceId && device.Approved);
    }

    [Fact]
    public async Task TabletWhoseSavedAddressFailsFindsTheHubByUdpDiscovery()
    {
        await using var pair = await LanSyncTests.LanPair.StartAsync(discoverable: true);
        var payload = JsonNode.Parse(pair.Hub.CreatePairingPayload())!;
        var port = ((string)payload["endpoint"]!).Split(':')[^1];
        var gone = new IPEndPoint(IPAddress.Loopback, 9).ToString();
        payload["endpoint"] = gone;
        payload["endpoints"] = new JsonArray(gone);
        pair.Tablet.ApplyPairingPayload(payload.ToJsonString());

        // The hub binds its discovery socket on a pool thread after StartServerAsync returns.
        for (var i = 0; i < 100 && !IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Any(local => local.Port == 54732); i++)
            await Task.Delay(50);
        var found = await pair.Tablet.DiscoverHubForPairingCodeAsync(pair.Hub.ManualPairingCode, TimeSpan.FromSeconds(3));
        Assert.EndsWith(":" + port, found?.Endpoint);
        await pair.Tablet.CheckPeerAsync();

        Assert.Contains(pair.Hub.ApprovedDevices, device => device.DeviceId == pair.Tablet.DeviceId && device.Approved);
    }

    [Fact]
    public async Task HubAnswersTheNearbyPcPickersProbe()
    {
        await using var pair = await LanSyncTests.LanPair.StartAsync();
        var payload = JsonNode.Parse(pair.Hub.CreatePairingPayload())!;
        int probePort;
        using (var free = new UdpClient(0)) probePort = ((IPEndPoint)free.Client.LocalEndPoint!).Port;
        using var stop = new CancellationTokenSource();
        // Hub and picker are two machines: the picker holds 54732, so the hub's loop listens on its
        // own port, given through the loop's port parameter.
        var hub = (Task)typeof(LanSyncService).GetMethod("DiscoveryLoopAsync", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(pair.Hub, [stop.Token, probePort])!;
        var hints = new ConcurrentQueue<NearbyPcHint>();
        var picker = new UdpNearbyPcDiscoveryAdapter([new IPEndPoint(IPAddress.Loopback, probePort)]).RunAsync(found => hints.Enqueue(found.Hint!), stop.Token);
        for (var i = 0; i < 100 && hints.IsEmpty; i++) await Task.Delay(50);
        stop.Cancel();
        await Task.WhenAll(hub, picker);

        var hint = Assert.Single(hints.DistinctBy(found => found.AdvertisedHubId));
        Assert.Equal((pair.Hub.DeviceId, pair.Hub.DeviceName, (string)payload["certificateFingerprint"]!),
            (hint.AdvertisedHubId, hint.DisplayName, hint.AdvertisedCertificateFingerprint));
        Assert.EndsWith(":" + ((string)payload["endpoint"]!).Split(':')[^1], hint.Endpoint);
    }
}
