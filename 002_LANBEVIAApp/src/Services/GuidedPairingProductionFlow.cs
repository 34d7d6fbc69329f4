/*
 * Runs one guided pairing attempt. StartAsync pauses normal flows and opens a route lease before
 * it builds the flow. Each of the Callbacks, except the cancel one, runs through TrackAsync, so it
 * is linked to the flow's token and recorded in _pending. PairAsync checks the credential against
 * the chosen PC, proposes, polls approval and applies the verified candidate to the route, and
 * later callbacks require that same approval back. Closing either drains and disposes the route
 * after a commit, or cancels the invitation, drains and disposes; DisposeAsync then releases the
 * pause handle and the token source.
 */
using LANBEVIA.Core.Models;

namespace LANBEVIA.App.Services;

/// <summary>Owns one guided attempt's cancellation and drains PC/credential/document operations before caller cleanup completes.</summary>
public sealed class GuidedPairingProductionFlow : IAsyncDisposable
{
    private readonly LanSyncService _lan;
    private readonly GuidedPairingHostHooks _hooks;
    private readonly IAsyncDisposable _pausedFlows;
    /// <summary>
    /// Guards _pending, _closing, _cancelDrain and _dispose, so registration and draining never
    /// interleave.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Completion tasks of tracked operations still running; each removes itself when it settles.
    /// </summary>
    private readonly List<Task> _pending = [];
    /// <summary>
    /// Linked to the StartAsync token; cancelling it cancels every tracked operation through its
    /// own linked source.
    /// </summary>
    private readonly CancellationTokenSource _cancel;
    /// <summary>
    /// Replaced by PairAsync when a request with a new attempt id arrives, so callbacks read the
    /// field at run time.
    /// </summary>
    private LanGuidedPairingRouteLease _route;
    private GuidedPairingRequest? _request;
    private LanInvitationPairingProposal? _proposal;
    private LanGuidedApprovedPeer? _approved;
    /// <summary>
    /// Memoized so repeated cancel requests share one drain.
    /// </summary>
    private Task? _cancelDrain;
    private Task? _dispose;
    private bool _closing;
    private bool _committed;
    /// <summary>
    /// Set only after the credential checks pass; stays false if a proposal was stored but its QR
    /// check then threw.
    /// </summary>
    private bool _proposalCredentialVerified;
    public GuidedPairingCallbacks Callbacks { get; }
    private GuidedPairingProductionFlow(LanSyncService lan, GuidedPairingHostHooks hooks,
        IAsyncDisposable pausedFlows, LanGuidedPairingRouteLease route, CancellationToken token,
        Func<CancellationToken, Task<NearbyPcSelection>> choosePc,
        Func<IReadOnlyList<LanGuidedDocumentTarget>, CancellationToken, Task<LanGuidedDocumentTarget?>> chooseDocument)
    {
        _lan = lan; _hooks = hooks; _pausedFlows = pausedFlows; _route = route;
        _cancel = CancellationTokenSource.CreateLinkedTokenSource(token);
        Callbacks = new GuidedPairingCallbacks(ct => TrackAsync(choosePc, ct),
            (pc, ct) => TrackAsync(t => hooks.ScanInvitationQrAsync(pc, t), ct), (request, ct) => TrackAsync(t => PairAsync(request, t), ct),
            (approval, ct) => TrackAsync(async t =>
            {
                // Throws unless PairAsync has produced an approval equal to the one passed back.
                var b = RequireApproval(approval);
                var targets = await lan.PullGuidedPairingTargetsAsync(b, t).ConfigureAwait(false);
                var selected = await chooseDocument(targets, t).ConfigureAwait(false); t.ThrowIfCancellationRequested();
                // A null choice means no document was picked and is passed through as the result.
                if (selected is null) return null!;
                // The chosen target must be one of the targets just pulled, compared by binding.
                if (!targets.Any(item => item.Binding == selected.Binding)) throw new InvalidDataException("Select a current exact publication.");
                return new GuidedPairingDocumentTarget(selected.Binding, selected.DisplayName);
            }, ct),
            (approval, binding, ct) => TrackAsync(async t =>
            {
                RequireApproval(approval);
                var evidence = await _route.PreparePrimaryAsync(binding, t).ConfigureAwait(false);
                return new GuidedPairingReadinessEvidence(evidence.Entry, evidence.Admission);
            }, ct),
            CancelAndDrainAsync);
    }
    public static async Task<GuidedPairingProductionFlow> StartAsync(LanSyncService lan, GuidedPairingHostHooks hooks,
        Func<CancellationToken, Task<NearbyPcSelection>> choosePc,
        Func<IReadOnlyList<LanGuidedDocumentTarget>, CancellationToken, Task<LanGuidedDocumentTarget?>> chooseDocument,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(lan); ArgumentNullException.ThrowIfNull(hooks);
        ArgumentNullException.ThrowIfNull(choosePc); ArgumentNullException.ThrowIfNull(chooseDocument);
        // Normal flows must be paused and drained before the pairing route is opened.
        var paused = await hooks.PauseAndDrainNormalFlowsAsync(token).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Normal flow pause/drain was not acknowledged.");
        try { return new GuidedPairingProductionFlow(lan, hooks, paused, await lan.BeginGuidedPairingRouteAsync(token).ConfigureAwait(false), token, choosePc, chooseDocument); }
        catch { await paused.DisposeAsync().ConfigureAwait(false); throw; }
    }
    /// <summary>
    /// Registers the operation under the gate, refusing it once closing has begun, so every
    /// operation a drain must wait for is already in _pending when the drain snapshots it.
    /// </summary>
    private Task<T> TrackAsync<T>(Func<CancellationToken, Task<T>> operation, CancellationToken token)
    {
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        CancellationTokenSource linked;
        lock (_gate) { ObjectDisposedException.ThrowIf(_closing, this); linked = CancellationTokenSource.CreateLinkedTokenSource(token, _cancel.Token); _pending.Add(completion.Task); }
        _ = Run();
        return completion.Task;
        // The token is checked again after the operation, so a cancel that arrives mid-operation
        // discards its result. Exceptions go into the returned task and never escape Run.
        async Task Run() { using var _ = linked; try { linked.Token.ThrowIfCancellationRequested(); var value = await operation(linked.Token).ConfigureAwait(false); linked.Token.ThrowIfCancellationRequested(); completion.TrySetResult(value); } catch (OperationCanceledException e) { completion.TrySetCanceled(e.CancellationToken); } catch (Exception e) { completion.TrySetException(e); } finally { lock (_gate) _pending.Remove(completion.Task); } }
    }
    private async Task<GuidedPairingApproval> PairAsync(GuidedPairingRequest request, CancellationToken token)
    {
        // A different attempt id starts over: the old invitation is cancelled, the route lease is
        // replaced and the proposal and approval are forgotten.
        if (_request is not null && _request.AttemptId != request.AttemptId)
        {
            await _hooks.CancelAndDrainInvitationAsync(_request, _proposal).ConfigureAwait(false);
            await _route.DisposeAsync().ConfigureAwait(false);
            _route = await _lan.BeginGuidedPairingRouteAsync(token).ConfigureAwait(false);
            _proposal = null; _approved = null; _proposalCredentialVerified = false;
        }
        _request = request;
        // The proposal is made once per attempt; later calls while polling only re-guard the
        // selection.
        if (_proposal is null)
        {
            var code = request.Credential;
            LanInvitationQrCredential? qr = null;
            if (request.Method == GuidedPairingMethod.Qr)
            {
                qr = LanInvitationQr.Parse(request.Credential);
                // A QR must name the selected PC's endpoint and certificate fingerprint; its
                // embedded code is then used instead of the raw credential.
                if (!SameEndpoint(qr.Endpoint, request.Pc.Endpoint) || !LanSecurity.KeysMatch(qr.CertificateFingerprint, request.Pc.Hint.AdvertisedCertificateFingerprint))
                    throw new InvalidDataException("Invitation QR does not belong to the selected PC.");
                code = qr.Code;
            }
            await _lan.GuardGuidedPairingInvitationAsync(request.Pc.Endpoint, code, request.Pc.Hint.AdvertisedCertificateFingerprint, token).ConfigureAwait(false);
            _proposal = await _lan.ProposeInvitationPairingAsync(request.Pc.Endpoint, code, request.Pc.Hint.AdvertisedCertificateFingerprint, token).ConfigureAwait(false);
            // The proposal must carry the QR's invitation id and a ProvedAt in [CreatedAt,
            // ExpiresAt); with 10:00 to 10:05, a ProvedAt of 10:05 is rejected.
            if (qr is not null && (_proposal.Pending.InvitationId != qr.InvitationId || _proposal.Pending.ProvedAt < qr.CreatedAt || _proposal.Pending.ProvedAt >= qr.ExpiresAt))
                throw new InvalidDataException("Invitation QR and authenticated proposal differ.");
            _proposalCredentialVerified = true; token.ThrowIfCancellationRequested();
        }
        else await _lan.GuardGuidedPairingSelectionAsync(request.Pc.Hint.AdvertisedCertificateFingerprint, token).ConfigureAwait(false);
        // If a stored proposal failed its QR check, every retry in this attempt stops here.
        if (!_proposalCredentialVerified) throw new InvalidDataException("This proposal did not match the selected QR credential.");
        if (_approved is null)
        {
            var status = await _lan.CheckInvitationApprovalAsync(_proposal, token).ConfigureAwait(false);
            // While Windows has not decided, the caller gets WaitingForApproval and may call again
            // to poll.
            if (status.State == LanInvitationApprovalState.Pending) return PendingApproval(request);
            var verified = status.Bootstrap ?? throw new InvalidDataException("Authenticated Windows approval did not include a verified bootstrap.");
            // The approved bootstrap must match every identity field of the proposal, including
            // endpoint, fingerprint, device, pending and invitation ids and expiry.
            if (status.State != LanInvitationApprovalState.Approved || !SameEndpoint(verified.Endpoint, _proposal.Endpoint)
                || !LanSecurity.KeysMatch(verified.CertificateFingerprint, _proposal.CertificateFingerprint) || verified.DeviceId != _proposal.DeviceId
                || verified.PendingId != _proposal.Pending.PendingId || verified.InvitationId != _proposal.Pending.InvitationId
                || verified.ExpiresAt != _proposal.Pending.ExpiresAt)
                throw new InvalidDataException("Approved route differs from the selected invitation PC.");
            var candidate = new LanGuidedPairingCandidate(verified.Endpoint, verified.PairingCode, verified.CertificateFingerprint,
                request.Pc.Hint.AdvertisedHubId, request.DeviceName);
            _approved = await _route.VerifyAndApplyAsync(candidate, token).ConfigureAwait(false);
            // The route may still decline to apply the candidate; that is reported as pending too.
            if (_approved is null) return PendingApproval(request);
        }
        return Approval(_approved);
    }
    /// <summary>
    /// A pending result carries an empty device id and all three flags false.
    /// </summary>
    private static GuidedPairingApproval PendingApproval(GuidedPairingRequest request)
        => new(GuidedPairingApprovalStatus.WaitingForApproval, request.Pc.Endpoint, request.Pc.Hint.DisplayName,
            request.Pc.Hint.AdvertisedHubId, request.Pc.Hint.AdvertisedCertificateFingerprint, "", false, false, false);
    private static GuidedPairingApproval Approval(LanGuidedApprovedPeer peer)
        => new(GuidedPairingApprovalStatus.Approved, peer.Endpoint, peer.PcName, peer.HubId, peer.CertificateFingerprint, peer.DeviceId, true, true, true);
    private LanGuidedApprovedPeer RequireApproval(GuidedPairingApproval approval)
    {
        var approved = _approved ?? throw new UnauthorizedAccessException("Windows device approval is required.");
        // The caller's approval must equal, by the type's != operator, one rebuilt from the cached
        // peer.
        if (approval != Approval(approved)) throw new InvalidDataException("Guided approval identity changed.");
        return approved;
    }
    private static bool SameEndpoint(string left, string right)
        => Uri.TryCreate("tcp://" + left, UriKind.Absolute, out var a) && Uri.TryCreate("tcp://" + right, UriKind.Absolute, out var b)
        && a.Port == b.Port && a.IdnHost.Equals(b.IdnHost, StringComparison.OrdinalIgnoreCase) && a.UserInfo == b.UserInfo
        && a.AbsolutePath == b.AbsolutePath && a.Query == b.Query && a.Fragment == b.Fragment;
    /// <summary>
    /// Tracked like the callbacks; sets _committed only after the route commit succeeds, which
    /// makes closing skip the invitation cancel.
    /// </summary>
    public Task CommitAsync(GuidedPairingOutcome outcome, CancellationToken token = default)
        => TrackAsync(async ct =>
        {
            ArgumentNullException.ThrowIfNull(outcome); RequireApproval(outcome.Approval);
            if (outcome.Receipt.Binding != outcome.Document.Binding) throw new InvalidDataException("Outcome publication binding differs.");
            await _route.CommitAsync(outcome.Document.Binding, ct).ConfigureAwait(false); _committed = true; return true;
        }, token);
    /// <summary>Cancels and awaits the attempt before the caller closes its backend, invitation store, and Home.</summary>
    private Task CancelAndDrainAsync()
    {
        // The first call sets _closing, cancels the token and starts the drain; later calls return
        // that same task.
        lock (_gate) { if (_cancelDrain is not null) return _cancelDrain; _closing = true; _cancel.Cancel(); return _cancelDrain = CancelCoreAsync(); }
    }
    private async Task DrainOperationsAsync()
    {
        // Taken under the gate after _closing is set, so no operation can be added behind this
        // snapshot.
        Task[] operations; lock (_gate) operations = [.. _pending];
        // Failures are ignored here because each is already held by its own task.
        try { await Task.WhenAll(operations).ConfigureAwait(false); } catch { /* each operation retained exception */ }
    }
    private async Task CancelCoreAsync()
    {
        var request = _request; var proposal = _proposal;
        // Backend cancellation starts before the drain so in-flight backend work stops alongside
        // the tracked operations; a synchronous throw becomes a faulted task.
        Task backendDrain; try { backendDrain = _hooks.CancelAndDrainInvitationAsync(request, proposal); } catch (Exception e) { backendDrain = Task.FromException(e); }
        try
        {
            await Task.WhenAll(DrainOperationsAsync(), Await()).ConfigureAwait(false);
            // Called again with the fields as they are after draining, since a PairAsync that was
            // still running may have replaced the request or proposal.
            await _hooks.CancelAndDrainInvitationAsync(_request, _proposal).ConfigureAwait(false);
        }
        finally { await _route.DisposeAsync().ConfigureAwait(false); }
        async Task Await() { try { await backendDrain.ConfigureAwait(false); } catch { /* backend stores this failure for its drain caller */ } }
    }
    /// <summary>
    /// Only the first call starts DisposeCoreAsync; later calls wrap the same task.
    /// </summary>
    public ValueTask DisposeAsync() { lock (_gate) return new(_dispose ??= DisposeCoreAsync()); }
    public async Task DrainForCloseAsync()
    {
        // After a commit the invitation is left in place: only the token is cancelled, operations
        // drained and the route disposed.
        if (_committed) { lock (_gate) { _closing = true; _cancel.Cancel(); } await DrainOperationsAsync().ConfigureAwait(false); await _route.DisposeAsync().ConfigureAwait(false); return; }
        await CancelAndDrainAsync().ConfigureAwait(false);
    }
    /// <summary>
    /// The token source is disposed last because drained operations hold sources linked to its
    /// token.
    /// </summary>
    private async Task DisposeCoreAsync() { await DrainForCloseAsync().ConfigureAwait(false); await _pausedFlows.DisposeAsync().ConfigureAwait(false); _cancel.Dispose(); }
}
