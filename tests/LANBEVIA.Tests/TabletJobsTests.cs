using LANBEVIA.App.Services;
using LANBEVIA.Core.Storage;
using static LANBEVIA.Tests.TestWorkspace;

namespace LANBEVIA.Tests;

/// <summary>Pairing and tablet mode on the tablet: a hub LanSyncService on loopback (isolated test mode) and the tablet through MainPage's own handlers on the platform stand-in.</summary>
[Collection("Essentials")]
public sealed class TabletJobsTests
{
    /// <summary>Pair by address and code, sync, department tiles → a department's document → operator banner → back to departments.</summary>
    [Fact]
    public async Task TabletModeOpensADepartmentDocumentShowsTheOperatorAndGoesBack()
    {
        using var hubSpace = new TestWorkspace();
        var host = hubSpace.StartHost(tablet: true);
        var hub = new LanSyncService(hubSpace.Store, isHubOverride: true, protector: NoOpLocalDataProtector.Instance);
        try
        {
            await hub.StartServerAsync();
            await hubSpace.Workflow.SetSectorNameAsync(1, "Finance");
            await hubSpace.ImportWithFieldsAsync("Finance");
            PairByAddressAndCode(host, hub);

            var tiles = Wait(host, "click MobileRefreshButton", screen => screen.Contains("1 document ready"));
            Assert.Contains("MobileDepartmentsView", tiles);
            var document = host.Execute("pick MobileDepartmentsView Finance");
            Assert.Contains("MobileDocumentTitleLabel \"Finance - contract.pdf\"", document);
            Assert.Contains("MobileToolbarSignButton", document);

            host.Execute("click MobileWorkflowButton");
            Assert.Contains("Change operator", host.Pending);
            host.Execute("answer 3");
            Assert.Contains("MobileOperatorLabel \"Anna Berger\"", host.Execute("answer Anna Berger"));

            var departments = host.Execute("click MobileToolbarBackButton");
            Assert.Contains("MobileDepartmentsView", departments);
            Assert.DoesNotContain("MobileDocumentToolbar", departments);
        }
        finally
        {
            StopHost(host);
            await hub.DisposeAsync();
        }
    }

    /// <summary>Tablet settings: the Advanced row opens the full settings surface as a page of its own.</summary>
    [Fact]
    public void TabletSettingsAdvancedOpensTheFullSettings()
    {
        using var workspace = new TestWorkspace();
        var host = workspace.StartHost(tablet: true);
        try
        {
            host.Execute("click MobileSettingsButton");
            Assert.Contains("Button SettingsSectionOperations \"Operations\"", host.Execute("click Open@1"));
        }
        finally
        {
            StopHost(host);
        }
    }

    /// <summary>The hub renames and removes a paired tablet.</summary>
    [Fact]
    public async Task HubRenamesAndRemovesAPairedTablet()
    {
        await using var pair = await LanSyncTests.LanPair.StartAsync();
        pair.Tablet.ApplyPairingPayload(pair.LoopbackPayload());
        await pair.Tablet.CheckPeerAsync();

        pair.Hub.RenameDevice(pair.Tablet.DeviceId, "Kitchen tablet");
        Assert.Equal("Kitchen tablet", Assert.Single(pair.Hub.ApprovedDevices).DisplayName);
        pair.Hub.RemoveDevice(pair.Tablet.DeviceId);

        Assert.Empty(pair.Hub.ApprovedDevices);
    }

    /// <summary>Settings → Pair tablet → Manual LAN entry with the hub's loopback address and code; the hub approves the tablet.</summary>
    internal static void PairByAddressAndCode(Host.Host host, LanSyncService hub)
    {
        host.Execute("click MobileSettingsButton");
        host.Execute("click \"Pair tablet\"");
        host.Execute("click \"Manual LAN entry\"");
        host.Execute("answer 127.0.0.1:" + hub.PrimaryEndpoint().Split(':')[^1]);
        Wait(host, "answer " + hub.ManualPairingCode, _ => host.Pending?.Contains("Approve the tablet") == true);
        host.Execute("answer ok");
        hub.ApproveDevice(Assert.Single(hub.ApprovedDevices).DeviceId);
        host.Execute("back");
    }
}
