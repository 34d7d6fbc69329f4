using LANBEVIA.App;
using LANBEVIA.App.Services;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.Tests;

/// <summary>Jobs 14 and 18 on the tablet: a hub LanSyncService on loopback (isolated test mode) and the tablet through MainPage's own handlers on the platform stand-in.</summary>
[Collection("Essentials")]
public sealed class TabletJobsTests
{
    /// <summary>Job 18: pair by address and code, sync, department tiles → a department's document → operator banner → back to departments.</summary>
    [Fact]
    public async Task TabletModeOpensADepartmentDocumentShowsTheOperatorAndGoesBack()
    {
        using var hubSpace = new TestWorkspace();
        Environment.SetEnvironmentVariable("GARRILIN_ISOLATED_TEST", "1");
        Environment.SetEnvironmentVariable("GARRILIN_APPDATA_ROOT", Path.Combine(hubSpace.Root, "tablet-data"));
        CloudEssentialsForTests.ClearAppPreferences();
        var host = Host.Host.Start(MauiProgram.CreateMauiApp, Path.Combine(hubSpace.Root, "tablet"), tablet: true, TextWriter.Null);
        var hub = new LanSyncService(hubSpace.Store, isHubOverride: true, protector: NoOpLocalDataProtector.Instance);
        try
        {
            await hub.StartServerAsync();
            await hubSpace.Workflow.SetSectorNameAsync(1, "Finance");
            await hubSpace.ImportWithFieldsAsync("Finance");
            var port = hub.PrimaryEndpoint().Split(':')[^1];

            host.Execute("click MobileSettingsButton");
            host.Execute("click \"Pair tablet\"");
            host.Execute("click \"Manual LAN entry\"");
            host.Execute("answer 127.0.0.1:" + port);
            Wait(host, "answer " + hub.ManualPairingCode, () => host.Pending?.Contains("Approve the tablet") == true);
            host.Execute("answer ok");
            hub.ApproveDevice(Assert.Single(hub.ApprovedDevices).DeviceId);
            host.Execute("back");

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
            host.Stop();
            await hub.DisposeAsync();
            Environment.SetEnvironmentVariable("GARRILIN_ISOLATED_TEST", null);
            Environment.SetEnvironmentVariable("GARRILIN_APPDATA_ROOT", null);
        }
    }

    /// <summary>Job 14: the hub renames and removes a paired tablet.</summary>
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

    private static string Wait(Host.Host host, string command, Func<string, bool> done)
    {
        var screen = host.Execute(command);
        for (var i = 0; i < 30 && !done(screen); i++)
        {
            Thread.Sleep(500);
            screen = host.Show();
        }
        return screen;
    }

    private static string Wait(Host.Host host, string command, Func<bool> done) => Wait(host, command, _ => done());
}
