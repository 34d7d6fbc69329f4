/*
 * Defines the data records, callback bundle and host hooks for a guided pairing flow, plus a
 * helper that pauses normal sync writers while pairing runs. The pause helper first asks the host
 * to drain background work. It then enters a nested hold: the automatic cycle's exclusive section,
 * then the manual sync gate, then the offline orchestrator's exclusive section, then the supplied
 * writer hook, then an exclusive LAN pull. The returned disposable keeps that chain blocked until
 * it is disposed. Disposal hands back background ownership first and then lets the chain unwind.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Sync;

namespace LANBEVIA.App.Services;

public sealed record GuidedPairingReadinessEvidence(
    PublicationReadinessEntry Entry,
    PublicationReceiptAdmission Admission);

/// <summary>
/// DeviceName and Code are left out of JSON serialization, and the ToString override prints only
/// the stage, so logging a snapshot shows neither value.
/// </summary>
public sealed record GuidedPairingSnapshot(
    long Version,
    GuidedPairingStage Stage,
    GuidedPairingError Error,
    bool IsBusy,
    NearbyPcSelection? SelectedPc,
    GuidedPairingMethod Method,
    [property: JsonIgnore] string? DeviceName,
    [property: JsonIgnore] string? Code,
    bool HasQrCredential,
    GuidedPairingApproval? Approval,
    GuidedPairingDocumentTarget? Document,
    PublicationDeviceStatus? DocumentStatus)
{
    public override string ToString() => $"Guided pairing: {Stage}";
}

public sealed class GuidedPairingOutcome
{
    public GuidedPairingApproval Approval { get; }
    public GuidedPairingDocumentTarget Document { get; }
    public PublicationReadinessReceipt Receipt { get; }

    /// <summary>
    /// The constructor is internal, so only code in this assembly can build an outcome.
    /// </summary>
    internal GuidedPairingOutcome(
        GuidedPairingApproval approval,
        GuidedPairingDocumentTarget document,
        PublicationReadinessReceipt receipt)
    {
        Approval = approval;
        Document = document;
        Receipt = receipt;
    }
}

public sealed class GuidedPairingDrainException : Exception
{
    public GuidedPairingDrainException()
        : base("Parent pairing cancellation/rollback was not acknowledged.") { }
}

/// <summary>
/// Each constructor argument is required; a null delegate throws ArgumentNullException naming that
/// parameter.
/// </summary>
public sealed class GuidedPairingCallbacks
{
    public Func<CancellationToken, Task<NearbyPcSelection>> ChoosePcAsync { get; }
    public Func<NearbyPcSelection, CancellationToken, Task<string>> ScanQrAsync { get; }
    public Func<GuidedPairingRequest, CancellationToken, Task<GuidedPairingApproval>> PairAsync { get; }
    public Func<GuidedPairingApproval, CancellationToken, Task<GuidedPairingDocumentTarget>> SelectDocumentAsync { get; }
    public Func<GuidedPairingApproval, PublicationReadinessBinding, CancellationToken,
        Task<GuidedPairingReadinessEvidence>> CheckReadinessAsync { get; }
    public Func<Task> CancelAndDrainAsync { get; }

    public GuidedPairingCallbacks(
        Func<CancellationToken, Task<NearbyPcSelection>> choosePc,
        Func<NearbyPcSelection, CancellationToken, Task<string>> scanQr,
        Func<GuidedPairingRequest, CancellationToken, Task<GuidedPairingApproval>> pair,
        Func<GuidedPairingApproval, CancellationToken, Task<GuidedPairingDocumentTarget>> selectDocument,
        Func<GuidedPairingApproval, PublicationReadinessBinding, CancellationToken,
            Task<GuidedPairingReadinessEvidence>> checkReadiness,
        Func<Task> cancelAndDrain)
    {
        ChoosePcAsync = choosePc ?? throw new ArgumentNullException(nameof(choosePc));
        ScanQrAsync = scanQr ?? throw new ArgumentNullException(nameof(scanQr));
        PairAsync = pair ?? throw new ArgumentNullException(nameof(pair));
        SelectDocumentAsync = selectDocument ?? throw new ArgumentNullException(nameof(selectDocument));
        CheckReadinessAsync = checkReadiness ?? throw new ArgumentNullException(nameof(checkReadiness));
        CancelAndDrainAsync = cancelAndDrain ?? throw new ArgumentNullException(nameof(cancelAndDrain));
    }
}

public static class GuidedPairingNormalFlowPause
{
    /// <summary>
    /// Returns only after the innermost step of the nested hold has signaled, and the caller must
    /// dispose the result to resume normal flows. Any failure before that point undoes what was
    /// taken and rethrows.
    /// </summary>
    public static async Task<IAsyncDisposable> AcquireAsync(
        AutomaticSyncCycle cycle, SemaphoreSlim manualSyncGate, OfflineSyncOrchestrator orchestrator,
        LanSyncService primaryLan, Func<CancellationToken, Task<IAsyncDisposable>> pauseAndDrainBackground,
        Func<Func<CancellationToken, Task>, CancellationToken, Task> holdOtherWriters,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(cycle);
        ArgumentNullException.ThrowIfNull(orchestrator);
        ArgumentNullException.ThrowIfNull(manualSyncGate);
        ArgumentNullException.ThrowIfNull(primaryLan);
        ArgumentNullException.ThrowIfNull(holdOtherWriters);
        ArgumentNullException.ThrowIfNull(pauseAndDrainBackground);
        // A null disposable from the drain throws before any lock is entered, so nothing needs
        // undoing yet.
        var background = await pauseAndDrainBackground(token).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Background drain did not acknowledge ownership.");
        // Asynchronous continuations stop TrySetResult from running the waiting code inline on the
        // thread that signals. Without this, release.TrySetResult in ResumeAsync would unwind the
        // whole chain synchronously inside that call.
        var acquired = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var release = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // This task stays incomplete while the innermost delegate awaits release. The manual gate
        // is released in the finally block even when a token cancels.
        var holding = cycle.RunExclusiveAsync(async cycleToken =>
        {
            await manualSyncGate.WaitAsync(cycleToken).ConfigureAwait(false);
            try
            {
                await orchestrator.RunExclusiveAsync(uploadToken => holdOtherWriters(
                    async ownedToken =>
                    {
                        // The pull runs an empty body, so it completes before acquired is
                        // signaled. The outer orchestrator and writer holds are still held at that
                        // point.
                        await primaryLan.RunExclusivePullAsync(
                            _ => Task.CompletedTask,
                            ownedToken).ConfigureAwait(false);
                        acquired.TrySetResult();
                        await release.Task.ConfigureAwait(false);
                    }, uploadToken), cycleToken).ConfigureAwait(false);
            }
            finally { manualSyncGate.Release(); }
        }, token);
        try
        {
            // If the chain finishes first, awaiting it rethrows its exception. If it ended
            // cleanly, it never signaled, so an error is raised instead.
            if (await Task.WhenAny(acquired.Task, holding).ConfigureAwait(false) == holding)
            {
                await holding.ConfigureAwait(false);
                throw new InvalidOperationException("Writer ownership ended before pause acknowledgement.");
            }
            await acquired.Task.ConfigureAwait(false);
            // Cancellation is checked only after acquisition, so a cancel sends control into the
            // catch and its rollback.
            token.ThrowIfCancellationRequested();
            // If the chain has already completed after signaling, the hook did not keep the
            // delegate running and no hold is in place.
            if (holding.IsCompleted)
            {
                throw new InvalidOperationException("Writer hook did not retain the supplied operation.");
            }
            return new Pause(background, release, holding);
        }
        catch
        {
            // Rollback lets the innermost delegate return and waits for the chain, discarding its
            // errors so the original exception is rethrown. Background ownership is disposed last,
            // the reverse of acquisition.
            release.TrySetResult();
            try { await holding.ConfigureAwait(false); } catch { }
            await background.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    private sealed class Pause : IAsyncDisposable
    {
        private IAsyncDisposable? _background;
        private TaskCompletionSource? _release;
        private Task? _holding;
        private readonly object _gate = new();
        private Task? _dispose;
        public Pause(IAsyncDisposable background, TaskCompletionSource release, Task holding)
        {
            _background = background;
            _release = release;
            _holding = holding;
        }
        /// <summary>
        /// The lock makes repeated or concurrent disposals share one ResumeAsync task. For example,
        /// a second DisposeAsync call wraps the same task as the first.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            lock (_gate)
            {
                return new ValueTask(_dispose ??= ResumeAsync());
            }
        }
        /// <summary>
        /// Background ownership is returned before the writer chain is released, then disposal
        /// waits for the chain to finish. The fields are set only in the constructor, which is what
        /// the null-forgiving operators rely on.
        /// </summary>
        private async Task ResumeAsync()
        {
            await _background!.DisposeAsync().ConfigureAwait(false);
            _release!.TrySetResult();
            await _holding!.ConfigureAwait(false);
        }
    }
}

/// <summary>
/// Every hook is required; a null delegate throws ArgumentNullException naming that parameter.
/// </summary>
public sealed class GuidedPairingHostHooks
{
    public Func<CancellationToken, Task<IAsyncDisposable>> PauseAndDrainNormalFlowsAsync { get; }
    public Func<NearbyPcSelection, CancellationToken, Task<string>> ScanInvitationQrAsync { get; }
    public Func<GuidedPairingRequest, LanInvitationPairingProposal, Task> CancelAndDrainInvitationAsync
    { get; }

    public GuidedPairingHostHooks(
        Func<CancellationToken, Task<IAsyncDisposable>> pauseAndDrain,
        Func<NearbyPcSelection, CancellationToken, Task<string>> scanQr,
        Func<GuidedPairingRequest, LanInvitationPairingProposal, Task> cancelAndDrain)
    {
        PauseAndDrainNormalFlowsAsync = pauseAndDrain ??
            throw new ArgumentNullException(nameof(pauseAndDrain));
        ScanInvitationQrAsync = scanQr ?? throw new ArgumentNullException(nameof(scanQr));
        CancelAndDrainInvitationAsync = cancelAndDrain ??
            throw new ArgumentNullException(nameof(cancelAndDrain));
    }
}
