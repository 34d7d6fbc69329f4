using System.Net;
using System.Text.Json.Nodes;
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.Tests;

/// <summary>
/// LAN service, pairing, sync and device department access: a PC hub and a tablet, each a LanSyncService built as MauiProgram builds it (its
/// own data root and JsonDocumentStore, no data protector), talking TLS over the loopback address.
/// GARRILIN_ISOLATED_TEST=1 (set for the life of each pair) makes the hub listen on loopback with a
/// random port and keeps the LAN preferences in memory.
/// </summary>
[Collection("Essentials")]
public sealed class LanSyncTests
{
    [Fact]
    public async Task HubStartsTlsServerAndYieldsPairingPayload()
    {
        await using var pair = await LanPair.StartAsync();

        var payload = JsonNode.Parse(pair.Hub.CreatePairingPayload())!;
        Assert.Matches("^[0-9]{6}$", (string)payload["pairingCode"]!);
        Assert.True(LanSecurity.IsValidDeviceKey((string)payload["certificateFingerprint"]!));
        var diagnosis = await pair.Hub.DiagnoseConnectionAsync();
        Assert.Equal(LanConnectionCheckStatus.Passed, diagnosis.Steps[0].Status);
    }

    [Fact]
    public async Task TabletAppliesPairingPayloadAndIsApprovedButWrongCodeIsRefused()
    {
        await using var pair = await LanPair.StartAsync();

        pair.Tablet.ApplyPairingPayload(pair.LoopbackPayload(code: "000000"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => pair.Tablet.CheckPeerAsync());
        Assert.DoesNotContain(pair.Hub.ApprovedDevices, device => device.DeviceId == pair.Tablet.DeviceId);

        pair.Tablet.ApplyPairingPayload(pair.LoopbackPayload());
        await pair.Tablet.CheckPeerAsync();
        Assert.Contains(pair.Hub.ApprovedDevices, device => device.DeviceId == pair.Tablet.DeviceId && device.Approved);
    }

    [Fact]
    public async Task TabletPullsPublishedDocumentAndSignedPushReachesHubOutputWithReceipt()
    {
        await using var pair = await LanPair.StartAsync();
        var output = Path.Combine(pair.HubSpace.Root, "output");
        await pair.HubSpace.Workflow.SetSignedRootFolderAsync(output);
        var published = await pair.HubSpace.ImportWithFieldsAsync();
        pair.Tablet.ApplyPairingPayload(pair.LoopbackPayload());

        Assert.Equal(1, await pair.Tablet.PullFromPeerAsync());
        var pulled = (await pair.TabletSpace.Store.LoadAsync()).Documents.Single(document => document.Id == published.Id);
        var signature = pulled.Areas.Single(area => area.Kind == SignatureAreaKind.Signature);
        var signed = await pair.TabletSpace.Workflow.ConfirmSignatureAsync(pulled.Id, new SignatureConfirmation
        {
            AreaId = signature.Id, SignerName = "Anna Berger", SignatureImageBase64 = TestWorkspace.SignatureInk(), DateText = "14.12.2026"
        });
        var item = (await pair.TabletSpace.Store.LoadAsync()).SyncQueue.Single(queued => queued.DocumentId == signed.Id);

        var receipt = await pair.Tablet.PushWithReceiptAsync(signed, item);

        Assert.Equal(item.Id, receipt.QueueItemId);
        Assert.NotNull(receipt.OutputSavedAt);
        var hubData = await pair.HubSpace.Store.LoadAsync();
        var hubCopy = hubData.Documents.Single(document => document.Id == published.Id);
        Assert.Equal(DocumentStatus.Signed, hubCopy.Status);
        Assert.StartsWith(output, hubCopy.SignedCopyPath);
        Assert.True(File.Exists(hubCopy.SignedCopyPath));
        Assert.Equal("OutputSaved", WorkflowProgress.DeliveryStage(hubCopy, hubData));
        // A receipt whose output is not saved yet shows the stage before it.
        Assert.Equal("PcReceived", WorkflowProgress.DeliveryStage(hubCopy, hubData with
        {
            DeliveryReceipts = [.. hubData.DeliveryReceipts.Select(stored => stored with { OutputSavedAt = null })]
        }));
    }

    /// <summary>Captures made offline on the tablet meet the hub's changes: each is refused with the PC's own message and files nothing.</summary>
    [Fact]
    public async Task HubRefusesCapturesOnAWithdrawnChangedOrSignedDocument()
    {
        await using var pair = await LanPair.StartAsync();
        var withdrawn = await pair.HubSpace.ImportWithFieldsAsync();
        var changed = await pair.HubSpace.ImportWithFieldsAsync();
        var signedOnPc = await pair.HubSpace.ImportWithFieldsAsync();
        pair.Tablet.ApplyPairingPayload(pair.LoopbackPayload());
        await pair.Tablet.PullFromPeerAsync();
        var captures = new List<(LANBEVIADocument Document, SyncQueueItem Item)>();
        foreach (var document in new[] { withdrawn, changed, signedOnPc })
        {
            // The tablet's signing records the revision it opened, as OnSignClicked does.
            var opened = (await pair.TabletSpace.Store.LoadAsync()).Documents.Single(row => row.Id == document.Id);
            var signed = await pair.TabletSpace.Workflow.ConfirmSignatureAsync(document.Id,
                Capture(document) with { ExpectedDocumentRevision = await DocumentSigningRevision.CreateAsync(opened) });
            captures.Add((signed, (await pair.TabletSpace.Store.LoadAsync()).SyncQueue.Single(queued => queued.DocumentId == document.Id)));
        }
        await pair.HubSpace.Workflow.SetTabletReleaseApprovedAsync(withdrawn.Id, true);
        await pair.HubSpace.Workflow.WithdrawPublishedDocumentAsync(withdrawn.Id, (await pair.HubSpace.Workflow.GetPublishedTemplateRevisionAsync(withdrawn.Id))!, "Outdated form", CancellationToken.None);
        await pair.HubSpace.Workflow.AddOrUpdateAreasAsync(changed.Id, SecondSignature);
        await pair.HubSpace.Workflow.ConfirmSignatureAsync(signedOnPc.Id, Capture(signedOnPc));
        var before = await pair.HubSpace.Store.LoadAsync();

        var messages = new List<string>();
        foreach (var (document, item) in captures)
            messages.Add((await Assert.ThrowsAsync<IOException>(() => pair.Tablet.PushWithReceiptAsync(document, item))).Message);

        Assert.StartsWith("This published template was withdrawn or replaced.", messages[0]);
        Assert.Equal("The document changed. Open the current version before signing.", messages[1]);
        Assert.Equal("This field is already signed.", messages[2]);
        var after = await pair.HubSpace.Store.LoadAsync();
        Assert.All(captures, capture => Assert.Equal(
            before.Documents.Single(row => row.Id == capture.Document.Id).Confirmations.Count,
            after.Documents.Single(row => row.Id == capture.Document.Id).Confirmations.Count));
        Assert.Empty(after.DeliveryReceipts);
    }

    /// <summary>A tablet's "Cannot complete" report reaches the hub's Exceptions list; a later report from a tablet that has not pulled the hub's resolution leaves it resolved.</summary>
    [Fact]
    public async Task TabletWorkflowReportShowsOnTheHubsExceptionsAndAStaleOneKeepsItsResolution()
    {
        await using var pair = await LanPair.StartAsync();
        var published = await pair.HubSpace.ImportWithFieldsAsync();
        pair.Tablet.ApplyPairingPayload(pair.LoopbackPayload());
        await pair.Tablet.PullFromPeerAsync();
        var reported = await pair.TabletSpace.Workflow.ReportExceptionAsync(published.Id, "Anna Berger", "Machine is down", new DateOnly(2026, 12, 14));
        var item = (await pair.TabletSpace.Store.LoadAsync()).SyncQueue.Single(queued => queued.Operation == "workflow-exception");

        await pair.Tablet.PushAsync(reported, item);

        var rows = new OperationalExceptionsService().Project(new OperationalExceptionsInput(await pair.HubSpace.Store.LoadAsync()));
        Assert.Contains(rows, row => row.Target.DocumentId == published.Id && row.Detail.Contains("Machine is down"));

        await pair.HubSpace.Workflow.ResolveExceptionAsync(published.Id, "Sara Supervisor");
        var stale = await pair.TabletSpace.Workflow.ReportExceptionAsync(published.Id, "Ben Meyer", "Belt is torn", new DateOnly(2026, 12, 14));
        await pair.Tablet.PushAsync(stale, (await pair.TabletSpace.Store.LoadAsync()).SyncQueue.Last(queued => queued.Operation == "workflow-exception"));

        var exceptions = (await pair.HubSpace.Store.LoadAsync()).Documents.Single(row => row.Id == published.Id).WorkflowExceptions;
        Assert.Equal(["Sara Supervisor", ""], exceptions.Select(exception => exception.ResolvedBy));
    }

    /// <summary>A conflict resolved on the tablet is not archived again while the hub keeps the same version of its document.</summary>
    [Fact]
    public async Task ResolvedConflictIsNotArchivedAgainForTheSameRemoteVersion()
    {
        await using var pair = await LanPair.StartAsync();
        var published = await pair.HubSpace.ImportWithFieldsAsync();
        pair.Tablet.ApplyPairingPayload(pair.LoopbackPayload());
        await pair.Tablet.PullFromPeerAsync();
        await pair.TabletSpace.Workflow.ConfirmSignatureAsync(published.Id, Capture(published));
        await pair.HubSpace.Workflow.AddOrUpdateAreasAsync(published.Id, SecondSignature);
        await pair.Tablet.PullFromPeerAsync();
        var conflict = Assert.Single((await pair.TabletSpace.Store.LoadAsync()).SyncConflicts);

        await pair.TabletSpace.Workflow.ResolveConflictAsync(conflict.Id, "Keep Windows");
        await pair.HubSpace.ImportWithFieldsAsync(); // the catalog changes, this document does not
        await pair.Tablet.PullFromPeerAsync();

        Assert.Equal("Keep Windows", Assert.Single((await pair.TabletSpace.Store.LoadAsync()).SyncConflicts).Resolution);
    }

    /// <summary>A signature field the hub adds to a published document, changing its layout.</summary>
    private static SignatureArea[] SecondSignature =>
        [new SignatureArea { Kind = SignatureAreaKind.Signature, PageNumber = 1, X = 0.1, Y = 0.85, Width = 0.35, Height = 0.1 }];

    private static SignatureConfirmation Capture(LANBEVIADocument document) => new()
    {
        AreaId = document.Areas.First(area => area.Kind == SignatureAreaKind.Signature).Id, SignerName = "Anna Berger",
        SignatureImageBase64 = TestWorkspace.SignatureInk(), DateText = "14.12.2026"
    };

    /// <summary>Departments under their default names, chosen from the hub's device-department list as MainPage offers it.</summary>
    [Fact]
    public async Task DeviceDepartmentAccessLimitsWhatTheTabletPulls()
    {
        await using var pair = await LanPair.StartAsync();
        var first = await pair.HubSpace.ImportWithFieldsAsync("Department 1");
        await pair.HubSpace.ImportWithFieldsAsync("Department 2");
        pair.Tablet.ApplyPairingPayload(pair.LoopbackPayload());
        await pair.Tablet.CheckPeerAsync();
        var access = await pair.Hub.GetDeviceDepartmentAccessAsync(pair.Tablet.DeviceId);
        var choice = LanDeviceDepartmentAccessPolicy.CreateChoices(await pair.HubSpace.Store.LoadAsync())
            .Single(item => item.Name == "Department 1");

        await pair.Hub.SetDeviceDepartmentAccessAsync(pair.Tablet.DeviceId, false, [choice.DepartmentId], access.Revision);
        await pair.Tablet.PullFromPeerAsync();

        var pulled = Assert.Single((await pair.TabletSpace.Store.LoadAsync()).Documents);
        Assert.Equal(first.Id, pulled.Id);
    }

    /// <summary>
    /// A started hub and an unpaired tablet, each over its own temporary workspace. The hub takes a
    /// real protector where its job needs one (reservations, handover); a discoverable hub starts
    /// outside the isolated mode, so it listens on the LAN and answers the UDP discovery probe.
    /// </summary>
    internal sealed class LanPair : IAsyncDisposable
    {
        private LanPair(ILocalDataProtector? hubProtector)
        {
            Environment.SetEnvironmentVariable("GARRILIN_ISOLATED_TEST", "1");
            CloudEssentialsForTests.Install();
            Hub = new LanSyncService(HubSpace.Store, isHubOverride: true, protector: hubProtector ?? NoOpLocalDataProtector.Instance);
            Tablet = new LanSyncService(TabletSpace.Store, isHubOverride: false, protector: NoOpLocalDataProtector.Instance);
        }

        public TestWorkspace HubSpace { get; } = new();
        public TestWorkspace TabletSpace { get; } = new();
        public LanSyncService Hub { get; }
        public LanSyncService Tablet { get; }

        public static async Task<LanPair> StartAsync(ILocalDataProtector? hubProtector = null, bool discoverable = false)
        {
            var pair = new LanPair(hubProtector);
            if (discoverable) Environment.SetEnvironmentVariable("GARRILIN_ISOLATED_TEST", null);
            await pair.Hub.StartServerAsync();
            return pair;
        }

        /// <summary>The hub's payload, pointed at its loopback listener (the payload lists LAN addresses only).</summary>
        public string LoopbackPayload(string? code = null)
        {
            var payload = JsonNode.Parse(Hub.CreatePairingPayload())!;
            var port = int.Parse(((string)payload["endpoint"]!).Split(':')[^1]);
            var endpoint = new IPEndPoint(IPAddress.Loopback, port).ToString();
            payload["endpoint"] = endpoint;
            payload["endpoints"] = new JsonArray(endpoint);
            if (code is not null) payload["pairingCode"] = code;
            return payload.ToJsonString();
        }

        public async ValueTask DisposeAsync()
        {
            await Tablet.DisposeAsync();
            await Hub.DisposeAsync();
            HubSpace.Dispose();
            TabletSpace.Dispose();
            Environment.SetEnvironmentVariable("GARRILIN_ISOLATED_TEST", null);
        }
    }
}
