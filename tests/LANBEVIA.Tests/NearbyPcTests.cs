using System.Net;
using System.Net.NetworkInformation;
using System.Text.Json.Nodes;
using LANBEVIA.App.Services;

namespace LANBEVIA.Tests;

/// <summary>
/// Job 19: how a tablet finds its PC. The hub answers the text probe GARRILIN_DISCOVER_V1 on UDP
/// 54732 (only outside the isolated test mode); the binary NearbyPcDiscovery probe of the Nearby PCs
/// picker has no responder in the program, so it is not tested here.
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
}
