/*
 * Each test builds its own TestWorkspace and the services it needs, acts through them, and then
 * reloads the store to check queue states, dashboard counts, inbox rows and conflict resolutions.
 * The inbox never reads the store itself: a local Load function wraps a fresh snapshot in
 * OperationalExceptionsInput on every call. Each Project call therefore sees the data as it stands
 * after the step before it, and ExecuteAsync gets the same loader.
 */
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;

namespace LANBEVIA.Tests;

/// <summary>
/// The operational exceptions inbox, the sync dashboard and conflict review over a
/// workspace, with the sync services as MauiProgram registers them.
/// </summary>
[Collection("Essentials")]
public sealed class OperationalTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so Install runs before every test in this class.
    /// </summary>
    public OperationalTests() => CloudEssentialsForTests.Install();

    [Fact]
    public async Task FailedDeliveryIsListedOnDashboardAndInboxAndRetryRequeuesIt()
    {
        using var workspace = new TestWorkspace();
        // The signed document brings the queue item that the later steps look up by its
        // DocumentId.
        var signed = await CloudTestDocuments.SignedPdfAsync(workspace);
        // An unpaired tablet: every push to the PC fails and is recorded in the queue.
        var lan = new LanSyncService(workspace.Store, new MemoryCloudPreferences(), isHubOverride: false, protector: NoOpLocalDataProtector.Instance);
        var cloud = new CloudSyncService(workspace.Store, new HttpClient(), new MemoryCloudPreferences(), DropboxApiEndpoints.Default);
        var sync = new OfflineSyncOrchestrator(workspace.Store, new AlwaysOnline(), new CustomerSyncTransport(lan, cloud));
        var dashboard = new SyncDashboardService(new SyncDiagnosticsService(workspace.Store), cloud, lan);
        var inbox = new OperationalExceptionsService();
        // ContinueWith gets the token, so a cancelled token cancels the continuation instead of
        // building an input.
        Task<OperationalExceptionsInput> Load(CancellationToken token) =>
            workspace.Store.LoadAsync(token).ContinueWith(data => new OperationalExceptionsInput(data.Result), token);

        // With no paired PC, the flush leaves the signed document's delivery in the Failed state.
        await sync.FlushPendingAsync();
        // The Id of this queue item ties together the inbox row, the retry call and the state
        // checks below.
        var failed = (await workspace.Store.LoadAsync()).SyncQueue.First(item => item.DocumentId == signed.Id && item.State == SyncState.Failed);
        // This snapshot is taken before the retry, so the later count can be compared with it.
        // Example: 2 failed files here should become 1.
        var before = await dashboard.CreateAsync();
        Assert.True(before.FailedFiles > 0 && before.RepairRecommended);
        Assert.False(string.IsNullOrWhiteSpace(before.LastError));
        // Single requires exactly one inbox row that points at this queue item.
        var row = inbox.Project(await Load(default)).Single(row => row.Target.QueueItemId == failed.Id);
        Assert.True(row.CanRetry);
        // MainPage's retry acts on Queue rows; the inbox titles them as a delivery problem.
        Assert.Equal(OperationalExceptionKind.Queue, row.Target.Kind);
        Assert.Equal("Delivery needs attention", row.Title);

        // The retry MainPage passes for a queue row.
        Task Retry(OperationalExceptionTarget target, CancellationToken token) => sync.RetryFailedItemAsync(target.QueueItemId!.Value, token);
        // For a Retry action, ExecuteAsync calls the Retry delegate with the row's target. The
        // last delegate is passed as a no-op.
        await inbox.ExecuteAsync(row, OperationalExceptionAction.Retry, Load, Retry, (_, _) => Task.CompletedTask);

        // After the retry the item is Pending again. It is not sent yet, because no flush runs
        // after the retry.
        Assert.Equal(SyncState.Pending, (await workspace.Store.LoadAsync()).SyncQueue.Single(item => item.Id == failed.Id).State);
        Assert.Equal(before.FailedFiles - 1, (await dashboard.CreateAsync()).FailedFiles);
        // The requeued item no longer appears among the inbox rows, so its key is gone.
        Assert.DoesNotContain(inbox.Project(await Load(default)), listed => listed.Key == row.Key);
        // Executing the same row again fails as stale, because its key is no longer in the
        // reloaded data.
        await Assert.ThrowsAsync<StaleOperationalExceptionException>(() =>
            inbox.ExecuteAsync(row, OperationalExceptionAction.Retry, Load, Retry, (_, _) => Task.CompletedTask));
    }

    [Fact]
    public async Task FailedDeliveryIsSentAgainOnceItsBackoffHasPassed()
    {
        using var workspace = new TestWorkspace();
        var signed = await CloudTestDocuments.SignedPdfAsync(workspace);
        // The delivery failed an hour ago, longer than its backoff; nothing else is pending.
        var data = await workspace.Store.LoadAsync();
        // Every queue item is rewritten, not just the signed one. Each becomes Failed after one
        // attempt, with UpdatedAt an hour in the past.
        await workspace.Store.SaveAsync(data with { SyncQueue = data.SyncQueue.Select(item => item with
        {
            State = SyncState.Failed, Attempts = 1, LastError = "PC was not reachable.", UpdatedAt = DateTimeOffset.UtcNow.AddHours(-1)
        }).ToArray() });
        // The PC's automatic sync, with the sync services as MauiProgram registers them.
        await using var lan = new LanSyncService(workspace.Store, new MemoryCloudPreferences(), isHubOverride: true, protector: NoOpLocalDataProtector.Instance);
        var cloud = new CloudSyncService(workspace.Store, new HttpClient(), new MemoryCloudPreferences(), DropboxApiEndpoints.Default);
        var sync = new OfflineSyncOrchestrator(workspace.Store, new AlwaysOnline(), new CustomerSyncTransport(lan, cloud));

        // FlushPendingAsync returns a count, and a nonzero count shows that the backed-off item
        // was picked up.
        Assert.NotEqual(0, await sync.FlushPendingAsync());
        Assert.Equal(SyncState.Synced, (await workspace.Store.LoadAsync()).SyncQueue.Single(item => item.Id == signed.LastSignedQueueItemId).State);
    }

    [Fact]
    public async Task WorkflowExceptionIsListedWithoutRetryUntilASupervisorResolvesIt()
    {
        using var workspace = new TestWorkspace();
        var document = await workspace.ImportWithFieldsAsync();
        // The reason text given here comes back unchanged as the row's Detail.
        await workspace.Workflow.ReportExceptionAsync(document.Id, "Anna", "Machine was broken", new DateOnly(2026, 12, 14));
        var inbox = new OperationalExceptionsService();
        Task<OperationalExceptionsInput> Load(CancellationToken token) =>
            workspace.Store.LoadAsync(token).ContinueWith(data => new OperationalExceptionsInput(data.Result), token);

        // Workflow exception rows are found by the "workflow:" prefix of their key.
        var row = inbox.Project(await Load(default)).Single(row => row.Key.StartsWith("workflow:"));
        Assert.Equal(document.Id, row.Target.DocumentId);
        Assert.Equal("Machine was broken", row.Detail);
        Assert.False(row.CanRetry);
        // Retry is refused on a row whose CanRetry is false, so the delegates passed here are
        // never meant to run.
        await Assert.ThrowsAsync<InvalidOperationException>(() => inbox.ExecuteAsync(row,
            OperationalExceptionAction.Retry, Load, (_, _) => Task.CompletedTask, (_, _) => Task.CompletedTask));

        await workspace.Workflow.ResolveExceptionAsync(document.Id, "Supervisor");
        Assert.DoesNotContain(inbox.Project(await Load(default)), listed => listed.Key == row.Key);
    }

    [Fact]
    public async Task ConflictReviewKeepsRemoteForOneAndLocalForTheRest()
    {
        using var workspace = new TestWorkspace();
        var document = await workspace.ImportWithFieldsAsync();
        var now = DateTimeOffset.UtcNow;
        // Both conflicts are for the same document but have opposite newer sides. The remote-newer
        // one is summarised as a cloud copy even though its Source is "LAN".
        var remoteNewer = new SyncConflict { DocumentId = document.Id, Source = "LAN", LocalUpdatedAt = now.AddHours(-1), RemoteUpdatedAt = now };
        var localNewer = new SyncConflict { DocumentId = document.Id, Source = "LAN", LocalUpdatedAt = now, RemoteUpdatedAt = now.AddHours(-1) };
        var data = await workspace.Store.LoadAsync();
        await workspace.Store.SaveAsync(data with { SyncConflicts = [remoteNewer, localNewer] });
        var review = new SyncConflictReviewService(workspace.Store);

        var pending = await review.CreateSnapshotAsync();
        Assert.Equal(2, pending.PendingCount);
        Assert.Equal("Cloud copy is newer", pending.Items.Single(item => item.ConflictId == remoteNewer.Id).Summary);
        // The file name comes from the imported document, not from the conflict record.
        Assert.Equal("contract.pdf", pending.Items[0].FileName);
        // Conflict rows in the inbox never offer a retry.
        Assert.All(new OperationalExceptionsService().Project(new OperationalExceptionsInput(await workspace.Store.LoadAsync()))
            .Where(row => row.Target.Kind == OperationalExceptionKind.Conflict), row => Assert.False(row.CanRetry));

        await workspace.Workflow.ResolveConflictAsync(remoteNewer.Id, "Keep tablet/cloud");
        // Only the conflict still pending is counted. The one resolved on the line above is
        // skipped, which gives 1.
        Assert.Equal(1, await workspace.Workflow.ResolveConflictsKeepLocalAsync());
        // An unknown conflict id is rejected rather than ignored.
        await Assert.ThrowsAsync<InvalidOperationException>(() => workspace.Workflow.ResolveConflictAsync(Guid.NewGuid(), "Keep Windows"));

        var resolved = await review.CreateSnapshotAsync();
        Assert.False(resolved.HasPendingConflicts);
        // An explicit resolution is stored with the exact text that was passed in, while the bulk
        // call records "Kept local".
        Assert.Equal("Keep tablet/cloud", resolved.Items.Single(item => item.ConflictId == remoteNewer.Id).Resolution);
        Assert.Equal("Kept local", resolved.Items.Single(item => item.ConflictId == localNewer.Id).Resolution);
    }

    /// <summary>
    /// The network status is fixed at online, so flush outcomes depend only on the transport.
    /// </summary>
    private sealed class AlwaysOnline : INetworkStatus
    {
        public bool IsOnline => true;
    }
}
