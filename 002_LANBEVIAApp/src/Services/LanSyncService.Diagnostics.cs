/*
 * Reports LAN connection health and manages the tablet's guided pairing route.
 * DiagnoseConnectionAsync records one step result per check in a fixed order, and its local Finish
 * marks any checks left unfilled as blocked. Guided pairing takes a single lease under
 * _peerRouteGate, snapshots the route preference values and builds a staging LanSyncService in a
 * fresh protected folder. Ending the lease calls RestorePreviousRouteDurablyAsync and then deletes
 * that folder. The guard methods refuse a selected PC when the workspace already holds data pinned
 * to a different PC, unless recovery evidence owned by the selected PC is supplied.
 */
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Sync;
namespace LANBEVIA.App.Services;

public sealed record LanPeerStatus(string PcName, DateTimeOffset? LastContactAt, DateTimeOffset? LastSyncedAt, bool Failed)
{
    /// <summary>
    /// Connected means not failed, a contact time is set, that time is not later than now, and it
    /// is less than 60 seconds old. For a contact at 12:00:00, now = 12:00:59 is connected, but
    /// 12:01:00 is not, and neither is a contact stamped later than now.
    /// </summary>
    public bool IsConnected(DateTimeOffset now) => !Failed && LastContactAt is { } until && now >= until && now - until < TimeSpan.FromSeconds(60);
}
public sealed record LanPublicationDeviceStatus(PublicationReadinessDecision Decision, DateTimeOffset? LastReportedAt);

public sealed partial class LanSyncService
{
    /// <summary>
    /// Runs the six connection checks in order. The hub checks only its own listener, identity and
    /// approvals; a tablet asks its paired PC for health, then for the catalog, and every check after
    /// the first failure is reported as blocked.
    /// </summary>
    public async Task<LanConnectionDiagnosis> DiagnoseConnectionAsync(CancellationToken token = default)
    {
        // The array position of each check is its step index, so the order of the Add calls below
        // must follow this order.
        LanConnectionCheck[] order = [LanConnectionCheck.PcService, LanConnectionCheck.Route, LanConnectionCheck.Identity,
            LanConnectionCheck.Approval, LanConnectionCheck.ContentCatalog, LanConnectionCheck.DocumentDownload];
        var steps = new List<LanConnectionStepResult>();
        // Each Add fills the check at index steps.Count, so each call moves to the next check. A
        // seventh call would index past the array.
        void Add(LanConnectionCheckStatus status, LanConnectionIssue issue = LanConnectionIssue.None) =>
            steps.Add(new LanConnectionStepResult(order[steps.Count], status, issue));
        // Pads every remaining check as Blocked. It reports the hub's primary endpoint on a hub
        // and the peer address on a tablet.
        LanConnectionDiagnosis Finish(int? count = null, int? bytes = null)
        {
            while (steps.Count < order.Length) Add(LanConnectionCheckStatus.Blocked);
            return new LanConnectionDiagnosis(_isHub, steps, count, bytes, _isHub ? PrimaryEndpoint() : PeerAddress);
        }
        if (_isHub)
        {
            bool listening;
            // The listener is read under the lifecycle gate so the check matches what server start
            // and stop last set.
            lock (_serverLifecycleGate) listening = _listener is not null;
            if (!listening) { Add(LanConnectionCheckStatus.Failed, LanConnectionIssue.PcServiceStopped); return Finish(); }
            // While the listener exists, PcService and Route both pass without any network probe.
            Add(LanConnectionCheckStatus.Passed);
            Add(LanConnectionCheckStatus.Passed);
            // Identity passes only if this PC's own certificate fingerprint is a valid device key.
            Add(LanSecurity.IsValidDeviceKey(LanSecurity.Fingerprint(ServerCertificate)) ? LanConnectionCheckStatus.Passed : LanConnectionCheckStatus.Failed);
            // With no approved device, Approval is NotChecked with NotPaired rather than Failed.
            Add(ApprovedDevices.Any(device => device.Approved) ? LanConnectionCheckStatus.Passed : LanConnectionCheckStatus.NotChecked,
                ApprovedDevices.Any(device => device.Approved) ? LanConnectionIssue.None : LanConnectionIssue.NotPaired);
            // The hub does not check ContentCatalog or DocumentDownload, so Finish has nothing
            // left to pad.
            Add(LanConnectionCheckStatus.NotChecked);
            Add(LanConnectionCheckStatus.NotChecked);
            return Finish();
        }
        // Without a peer address or a valid pinned fingerprint, PcService fails with NotPaired and
        // the other five checks are blocked.
        if (!HasPeerAddress || !LanSecurity.IsValidDeviceKey(PeerCertificateFingerprint))
        {
            Add(LanConnectionCheckStatus.Failed, LanConnectionIssue.NotPaired);
            return Finish();
        }
        LanSyncResponse health;
        try { health = await SendHealthRequestAsync("health", token).ConfigureAwait(false); }
        catch (LanPinMismatchException)
        {
            // A pin mismatch means the PC answered on its route, so PcService and Route pass and
            // Identity fails.
            Add(LanConnectionCheckStatus.Passed); Add(LanConnectionCheckStatus.Passed);
            Add(LanConnectionCheckStatus.Failed, LanConnectionIssue.CertificateMismatch);
            return Finish();
        }
        catch (SyncTransportUnavailableException error)
        {
            // Any other transport failure fails PcService. The issue comes from the inner
            // exception: a timeout gives Timeout, a TLS authentication error gives TlsUnavailable,
            // and anything else gives RouteUnavailable.
            Add(LanConnectionCheckStatus.Failed, error.InnerException switch
            {
                TimeoutException => LanConnectionIssue.Timeout,
                System.Security.Authentication.AuthenticationException => LanConnectionIssue.TlsUnavailable,
                _ => LanConnectionIssue.RouteUnavailable
            });
            return Finish();
        }
        // A health reply of any kind passes PcService, Route and Identity. Its Success flag
        // decides Approval.
        Add(LanConnectionCheckStatus.Passed); Add(LanConnectionCheckStatus.Passed); Add(LanConnectionCheckStatus.Passed);
        if (!health.Success)
        {
            // The rejection is classified in order: an authorized peer gives HealthRejected, a
            // message containing "approval" in any case gives PendingApproval, and anything else
            // gives InvalidPairingCode.
            Add(LanConnectionCheckStatus.Failed, health.AuthorizedPeer ? LanConnectionIssue.HealthRejected
                : health.Message.Contains("approval", StringComparison.OrdinalIgnoreCase) ? LanConnectionIssue.PendingApproval
                : LanConnectionIssue.InvalidPairingCode);
            return Finish();
        }
        Add(LanConnectionCheckStatus.Passed);
        // Exceptions from the catalog request are not caught here and reach the caller.
        var catalog = await SendHealthRequestAsync("pull", token).ConfigureAwait(false);
        if (!catalog.Success || catalog.Data is null) { Add(LanConnectionCheckStatus.Failed, LanConnectionIssue.ContentUnavailable); return Finish(); }
        Add(LanConnectionCheckStatus.Passed);
        var documents = catalog.Data.Documents.Count();
        // With no documents, DocumentDownload is NotChecked, the count is 0 and the byte size
        // stays null.
        if (documents == 0) { Add(LanConnectionCheckStatus.NotChecked, LanConnectionIssue.NoAssignedDocuments); return Finish(0); }
        // The first listed file is the download sample. No file fails the last check with
        // ContentMissing.
        var sample = catalog.Files.FirstOrDefault();
        Add(sample is null ? LanConnectionCheckStatus.Failed : LanConnectionCheckStatus.Passed,
            sample is null ? LanConnectionIssue.ContentMissing : LanConnectionIssue.None);
        // The size is clamped to int range, so a 3,000,000,000-byte sample reports 2,147,483,647.
        return Finish(documents, sample is null ? null : (int)Math.Min(sample.SizeBytes, int.MaxValue));
    }

    /// <summary>
    /// A hub serves only outside a handover. An activated replacement serves only with its protected
    /// identity owner, so it never answers tablets under an identity it did not import.
    /// </summary>
    private async Task VerifyActivatedReplacementIdentityAsync(CancellationToken token)
    {
        var status = await ReadReplacementPcStatusAsync(token).ConfigureAwait(false);
        // Only Unconfigured and Activated may serve, and Activated also requires protected
        // identity preferences. Any other case throws with the state named in the message.
        if (status.State is not (ReplacementPcHubState.Unconfigured or ReplacementPcHubState.Activated)
            || (status.State == ReplacementPcHubState.Activated && _lanPreferences is not ReplacementPcProtectedIdentityPreferences))
            throw new InvalidOperationException("Hub startup blocked by replacement-PC handover state: " + status.State);
    }

    /// <summary>
    /// Takes the single guided route of this tablet. The route preferences are snapshotted for the
    /// rollback, and the peer is staged in its own workspace until the primary document commits.
    /// </summary>
    public Task<LanGuidedPairingRouteLease> BeginGuidedPairingRouteAsync(CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        ThrowIfWorkspaceQuarantined();
        if (_isHub) throw new InvalidOperationException("Guided pairing runs on the tablet.");
        // These are the route keys restored on rollback. A missing key is snapshotted as an empty
        // string.
        string[] keys = [PeerAddressPreferenceKey, PeerEndpointsPreferenceKey, PairingCodePreferenceKey, PeerApprovalTokenPreferenceKey,
            "garrilin.lan.peer.certificate", "garrilin.lan.peer.name", "garrilin.lan.guided.deviceAlias", PeerDepartmentAssignmentKey];
        // A new GUID in "N" format gives each call its own stage folder.
        var stageRoot = Path.Combine(_store.Paths.RootFolder, "guided-stage", Guid.NewGuid().ToString("N"));
        ProtectGuidedDirectory(stageRoot);
        var stagePreferences = new IsolatedTestPreferences();
        // The stage carries this tablet's device id and device key into its isolated preferences.
        stagePreferences.Set(DeviceIdPreferenceKey, _lanPreferences.Get(DeviceIdPreferenceKey, ""));
        stagePreferences.Set("garrilin.lan.device.key", _lanPreferences.Get("garrilin.lan.device.key", ""));
        // The staging service uses its own store under the stage root and a discovery callback
        // that always yields null.
        var stage = new LanSyncService(new JsonDocumentStore(new LANBEVIAPathPolicy(stageRoot), _reservationProtector),
            stagePreferences, false, _registryClock, (_, _, _) => Task.FromResult<LanDiscoveryResult?>(null));
        lock (_peerRouteGate)
        {
            // The active-lease check and the snapshot happen under the same lock, so only one
            // lease can exist at a time.
            if (_guidedPairingLease is not null) throw new InvalidOperationException("Another guided route is active.");
            _guidedRouteSnapshot = new GuidedRouteSnapshot(keys.ToDictionary(key => key, key => _lanPreferences.Get(key, "")));
            // The lease records the route revision current when it was taken.
            _guidedPairingLease = new LanGuidedPairingRouteLease(this, _peerRouteRevision) { Stage = stage };
            return Task.FromResult(_guidedPairingLease);
        }
    }

    /// <summary>
    /// Ends the route: an uncommitted promotion is rolled back, then the stage folder is removed. A
    /// lease that no longer owns the route has nothing left to end.
    /// </summary>
    private async Task EndGuidedRouteCoreAsync(LanGuidedPairingRouteLease lease)
    {
        // Only the ownership check is held under the lock. Restore and delete run after it is
        // released.
        lock (_peerRouteGate)
            if (!ReferenceEquals(_guidedPairingLease, lease)) return;
        // The stage root is read before the restore runs, so the folder can still be deleted
        // afterwards.
        var stageRoot = lease.Stage?._store.Paths.RootFolder;
        await RestorePreviousRouteDurablyAsync(lease).ConfigureAwait(false);
        if (stageRoot is not null && Directory.Exists(stageRoot)) Directory.Delete(stageRoot, true);
    }

    /// <summary>
    /// A workspace that already holds work of another PC is never moved to the selected PC; only the
    /// same PC, an empty workspace or recovery evidence owned by the selected PC passes.
    /// </summary>
    private async Task GuardGuidedTenantAsync(string fingerprint, JsonDocumentStore store, CancellationToken token,
        GuidedRecoveryCredential? recovery)
    {
        var saved = PeerCertificateFingerprint;
        // The guard passes when no valid fingerprint is pinned or the pinned one matches the
        // selected PC.
        if (!LanSecurity.IsValidDeviceKey(saved) || LanSecurity.KeysMatch(saved, fingerprint)) return;
        var data = await store.LoadAsync(token).ConfigureAwait(false);
        // A workspace with no documents, queued sync items or recurring week snapshots counts as
        // empty and passes.
        if (!data.Documents.Any() && !data.SyncQueue.Any() && !data.RecurringWeekSnapshots.Any()) return;
        if (recovery is not null && await GuidedOwnedRecoveryAsync(store, fingerprint, recovery, token).ConfigureAwait(false)) return;
        throw new LanPeerWorkspaceConflictException();
    }

    public async Task GuardGuidedPairingSelectionAsync(string certificateFingerprint, CancellationToken token = default)
    {
        ThrowIfWorkspaceQuarantined();
        // The fingerprint format is checked before the workspace is inspected. Selection passes no
        // recovery credential.
        if (!DnsSdNearbyPcProtocol.Fingerprint(certificateFingerprint)) throw new ArgumentException("Invalid guided PC identity.");
        await GuardGuidedTenantAsync(certificateFingerprint, _store, token, null).ConfigureAwait(false);
    }

    public Task GuardGuidedPairingInvitationAsync(string endpoint, string code, string certificateFingerprint,
        CancellationToken token = default)
    {
        // Endpoint and code must be non-blank, and the code must have at most 128 characters and
        // no control characters. The fingerprint then goes through the selection guard.
        if (string.IsNullOrWhiteSpace(endpoint) || string.IsNullOrWhiteSpace(code) || code.Length > 128 || code.Any(char.IsControl))
            throw new ArgumentException("Invalid guided invitation.");
        return GuardGuidedPairingSelectionAsync(certificateFingerprint, token);
    }

    /// <summary>Creates a guided folder readable only by this user, refusing linked ancestors.</summary>
    private static void ProtectGuidedDirectory(string path)
    {
        // Linked ancestors are rejected before the directory is created.
        LANBEVIA.Core.Services.WorkspaceBackupArchive.RejectReparseAncestors(path);
        Directory.CreateDirectory(path);
        // Outside Windows the folder gets mode 0700, which is owner read, write and execute only.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }
}
