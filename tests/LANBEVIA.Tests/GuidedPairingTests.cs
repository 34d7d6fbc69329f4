using System.Text.Json.Nodes;
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;

namespace LANBEVIA.Tests;

/// <summary>
/// Guided pairing: the hub issues an invitation; the tablet, given its QR text, runs the
/// guided session over GuidedPairingProductionFlow as MainPage does; the hub approves the pending
/// request, the tablet commits the route and pulls a document of a department under its default
/// name. Both sides hold a real protector, which the invitation backend requires.
/// </summary>
[Collection("Essentials")]
public sealed class GuidedPairingTests
{
    [Fact]
    public async Task InvitationQrApprovedByHubPairsTheTablet()
    {
        await using var guided = await GuidedPair.StartAsync();
        await PairsAndPullsAsync(guided, await guided.Pair.HubSpace.ImportWithFieldsAsync("Department 1"));
    }

    /// <summary>The document's department is a created one that the tablet's store already holds under the same id.</summary>
    [Fact]
    public async Task GuidedPairingPromotesADocumentWhoseDepartmentTheTabletAlreadyHolds()
    {
        await using var guided = await GuidedPair.StartAsync();
        var finance = (await guided.Pair.HubSpace.Workflow.CreateDepartmentsAsync(0, ["Finance"]))[0];
        Assert.Equal([finance], await guided.Pair.TabletSpace.Workflow.CreateDepartmentsAsync(0, ["Finance"]));
        await PairsAndPullsAsync(guided, await guided.Pair.HubSpace.ImportWithFieldsAsync("Finance"));
        Assert.Equal("Finance", (await guided.Pair.TabletSpace.Store.LoadAsync()).SectorNames[finance]);
    }

    /// <summary>The invitation's QR scanned, the hub's approval awaited, the route committed and the published document pulled.</summary>
    private static async Task PairsAndPullsAsync(GuidedPair guided, LANBEVIADocument published)
    {
        var invitation = await guided.Pair.Hub.IssueInvitationAsync();
        var qr = LanInvitationQr.Encode(guided.Pc.Endpoint, invitation);
        LanPairingPendingApproval? announced = null;
        guided.Pair.Hub.InvitationApprovalRequested += (_, pending) => announced = pending;
        await using var flow = await guided.StartFlowAsync(qr);
        var session = new GuidedPairingSession(flow.Callbacks, "Tablet A");

        await session.ChoosePcAsync();
        session.SetMethod(GuidedPairingMethod.Qr);
        await session.ScanQrAsync();
        await session.SubmitAsync();

        Assert.Equal(GuidedPairingStage.AwaitingApproval, session.State.Stage);
        var pending = Assert.Single(await guided.Pair.Hub.GetPendingInvitationApprovalsAsync());
        Assert.Equal(pending.PendingId, announced?.PendingId);
        await guided.Pair.Hub.ApproveAsync(pending, "Tablet A");

        await session.SubmitAsync();
        Assert.Equal((GuidedPairingStage.Ready, GuidedPairingError.None), (session.State.Stage, session.State.Error));
        var outcome = (await session.Completion)!;
        Assert.Equal(published.Id, outcome.Document.Binding.DocumentId);
        await flow.CommitAsync(outcome);
        await flow.DisposeAsync();

        Assert.Equal(1, await guided.Tablet.PullFromPeerAsync());
    }

    [Fact]
    public async Task UnknownInvitationCodeIsRefused()
    {
        await using var guided = await GuidedPair.StartAsync();
        await guided.Pair.Hub.IssueInvitationAsync();
        await using var flow = await guided.StartFlowAsync("");
        var session = new GuidedPairingSession(flow.Callbacks, "Tablet A");

        await session.ChoosePcAsync();
        session.SetMethod(GuidedPairingMethod.Code);
        session.SetCode("000000000000");
        await session.SubmitAsync();

        Assert.Equal((GuidedPairingStage.Credentials, GuidedPairingError.InvitationUnavailable), (session.State.Stage, session.State.Error));
        Assert.Empty(await guided.Pair.Hub.GetPendingInvitationApprovalsAsync());
    }

    /// <summary>
    /// A LanPair whose hub holds a protector, and beside its tablet a protected tablet service over
    /// the same workspace (the guided route needs the protected owner), with the hub as a chosen PC.
    /// </summary>
    private sealed class GuidedPair : IAsyncDisposable
    {
        private GuidedPair(LanSyncTests.LanPair pair)
        {
            Pair = pair;
            Tablet = new LanSyncService(pair.TabletSpace.Store, isHubOverride: false, protector: SecureStorageForTests.Protector());
            Tablet.EnsureGuidedPairingDeviceIdentity();
            var payload = JsonNode.Parse(pair.LoopbackPayload())!;
            Pc = new NearbyPcSelection(new NearbyPcHint((string)payload["endpoint"]!, "Office PC",
                (string)payload["certificateFingerprint"]!, "", "", "manual-input", NearbyPcSource.Manual));
        }

        public LanSyncTests.LanPair Pair { get; }
        public LanSyncService Tablet { get; }
        public NearbyPcSelection Pc { get; }

        public static async Task<GuidedPair> StartAsync() =>
            new(await LanSyncTests.LanPair.StartAsync(SecureStorageForTests.Protector()));

        /// <summary>The flow as MainPage starts it: the scanner yields the given QR text, the picker the first target.</summary>
        public Task<GuidedPairingProductionFlow> StartFlowAsync(string qr) =>
            GuidedPairingProductionFlow.StartAsync(Tablet,
                new GuidedPairingHostHooks(_ => Task.FromResult<IAsyncDisposable>(new Resumed()), (_, _) => Task.FromResult(qr),
                    (_, _) => Task.CompletedTask),
                _ => Task.FromResult(Pc), (targets, _) => Task.FromResult(targets.FirstOrDefault()));

        public async ValueTask DisposeAsync()
        {
            await Tablet.DisposeAsync();
            await Pair.DisposeAsync();
        }

        private sealed class Resumed : IAsyncDisposable
        {
            public ValueTask DisposeAsync() => ValueTask.CompletedTask;
        }
    }
}
