/*
 * Keeps the recurring-task catalog in sync between a paired device and the hub PC, and runs the
 * hub's side of the replacement-PC handover. On a device, the catalog is pulled conditionally by
 * hash. Each weekly original is downloaded into staging and checked before it replaces the local
 * copy. Then the catalog is imported and previews that are out of date are recomposed. Submissions
 * are delivered locally on the hub or sent to a peer, and both paths check the acknowledgement
 * with the receipt policy. The hub accepts incoming submissions only under asset ownership, after
 * approval, week, department and reservation checks. A hub runtime lease is taken before the
 * server starts and released once it has drained.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Formats.Asn1;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;

namespace LANBEVIA.App.Services;

public sealed partial class LanSyncService : IReceiptedSyncTransport, IRecurringSyncTransport, IAsyncDisposable
{
    /// <summary>
    /// The three cache fields are written only at the end, after every original is verified and the
    /// catalog is imported, so a failure anywhere earlier leaves the old cache and the next pull
    /// checks against it again.
    /// </summary>
    async Task PullRecurringCatalogAsync(CancellationToken token)
    {
        var current = await _store.LoadAsync(token);
        // The cached hash is sent only when the peer certificate, the store baseline and every
        // snapshot's unsigned copy on disk are unchanged since the last import; otherwise an empty
        // hash asks for the full catalog. With no snapshots, the All check is true.
        var conditional = _recurringCatalogPeer == PeerCertificateFingerprint
            && current.StoreBaseline == _recurringCatalogBaseline
            && current.RecurringWeekSnapshots.All(item => File.Exists(item.Template.UnsignedCopyPath));
        var response = await SendToAnyPeerAsync(new LanSyncRequest
        {
            Command = "recurring-catalog",
            RecurringProtocolVersion = RecurringProtocolVersion,
            PairingCode = PairingCode,
            ApprovalToken = PeerApprovalToken,
            DeviceId = DeviceId,
            DeviceName = DeviceName,
            RecurringCatalogHash = conditional ? _recurringCatalogHash : ""
        }, token);
        // The returned hash must pass the same format check as a device key. An unknown-command
        // reply means the PC does not support this command, so the error asks for an update
        // instead of showing the raw message.
        if (!response.Success || response.RecurringProtocolVersion != RecurringProtocolVersion
            || !LanSecurity.IsValidDeviceKey(response.RecurringCatalogHash))
            throw new IOException(response.Message == UnknownCommandMessage
                ? "Update the PC to download recurring tasks." : response.Message);
        var catalog = response.RecurringCatalog;
        // Publication assignments are stored before the catalog is examined, so they are kept even
        // when the reply carries no catalog.
        await RememberPublicationAssignmentsAsync(response, token, true);
        // A missing catalog is valid only as the answer to a conditional request that returned the
        // same hash; then only the previews of the existing local weeks are rechecked.
        if (catalog == null)
        {
            if (!conditional || response.RecurringCatalogHash != _recurringCatalogHash)
                throw new IOException("The PC task catalog is incomplete.");
            await RefreshRecurringPreviewsAsync(current.RecurringWeekSnapshots.Select(item => item.Key), token);
            return;
        }
        // Requires exactly one original per week. For example, 3 weeks with 3 originals where two
        // share a key passes the count test but fails the distinct-key test.
        if (response.RecurringOriginals == null
            || response.RecurringOriginals.Count != catalog.Weeks.Count
            || response.RecurringOriginals.Select(item => item.Key).Distinct().Count() != catalog.Weeks.Count)
            throw new IOException("The published weekly originals are incomplete.");
        foreach (var snapshot in catalog.Weeks)
        {
            var original = response.RecurringOriginals.SingleOrDefault(item => item.Key == snapshot.Key)
                ?? throw new IOException("A published weekly original is missing.");
            var target = RecurringTaskWorkflowService.SnapshotPath(_store.Paths, snapshot.Key);
            // A week is downloaded only when its local copy is missing or its content hash differs
            // from the published one.
            if (!File.Exists(target) || (await FileIdentityAsync(target, token)).Hash != original.Hash)
            {
                var folder = Path.Combine(_store.Paths.RootFolder, "recurring-incoming");
                Directory.CreateDirectory(folder);
                // A new GUID name means no existing file is reused for staging.
                var staging = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".pdf");
                try
                {
                    await DownloadPeerFileAsync(new LanSyncDocumentFile(
                        snapshot.Id, "weekly-original.pdf", "", original.Hash, original.Length, "", 0), false,
                        staging, snapshot.Key, token);
                    // The revision is recomputed with the template pointing at the staged file.
                    // The target is overwritten only if the result matches the week key's
                    // TemplateRevision, so a changed download never replaces an existing original.
                    var localTemplate = snapshot.Template with { UnsignedCopyPath = staging };
                    if (await RecurringTemplateRevision.CreateAsync(localTemplate, snapshot.Definitions, token)
                        != snapshot.Key.TemplateRevision)
                        throw new IOException("The downloaded weekly original changed. Local originals and ink are retained.");
                    await using var ownership = await _store.AcquireAssetOwnershipAsync(token);
                    await using var source = File.OpenRead(staging);
                    await SyncedFileWriter.WriteAsync(source, target, token, ownership);
                }
                finally
                {
                    // Runs on success and failure alike. It removes the staging file and any
                    // identity cached under its path.
                    if (File.Exists(staging)) File.Delete(staging);
                    _fileIdentities.TryRemove(staging, out _);
                }
            }
        }
        // The import runs only after every week's original is present and verified.
        await new RecurringCatalogImportService(_store).ApplyAsync(catalog, token);
        await RefreshRecurringPreviewsAsync(
            catalog.Weeks.Select(item => item.Key), token);
        _recurringCatalogHash = response.RecurringCatalogHash;
        _recurringCatalogPeer = PeerCertificateFingerprint;
        // The baseline is reloaded after the import has changed the store, so the next conditional
        // check compares against the state after the import.
        _recurringCatalogBaseline = (await _store.LoadAsync(token)).StoreBaseline;
    }

    /// <summary>
    /// A week is recomposed only when it has accepted submissions and its preview is missing, its
    /// file is gone, or its included set differs. For example, with {A,B} accepted and a preview
    /// built from {A}, the week is recomposed; a week with no accepted submissions is skipped.
    /// </summary>
    async Task RefreshRecurringPreviewsAsync(IEnumerable<RecurringWeekKey> keys, CancellationToken token)
    {
        var data = await _store.LoadAsync(token);
        var accepted = data.RecurringSubmissionDecisions.Where(item =>
            item.Disposition == RecurringAdmissionDisposition.Accepted)
            .Select(item => item.SubmissionId).ToHashSet();
        foreach (var key in keys)
        {
            var ids = data.RecurringTaskOccurrences.Where(item => item.WeekKey == key)
                .Select(item => item.Id).ToHashSet();
            var submissionIds = data.RecurringTaskSubmissions
                .Where(item => ids.Contains(item.OccurrenceId) && accepted.Contains(item.Id))
                .Select(item => item.Id).ToHashSet();
            var current = data.RecurringWeekPreviews.SingleOrDefault(item => item.Key == key);
            if (submissionIds.Count > 0 && (current == null || !File.Exists(current.Path)
                || !submissionIds.SetEquals(current.IncludedSubmissionIds)))
                await new RecurringWeekComposer(_store).ComposeLocalPreviewAsync(key, token);
        }
    }

    /// <summary>
    /// The hub delivers locally under its own DeviceId, and any other device sends the submission
    /// to a peer. Either acknowledgement must pass RecurringDeliveryReceiptPolicy.Verify before it
    /// is returned.
    /// </summary>
    public async Task<RecurringDeliveryAcknowledgement> PushRecurringAsync(
        RecurringTaskSubmission submission, RecurringTaskOccurrence occurrence,
        CancellationToken cancellationToken = default)
    {
        ThrowIfWorkspaceQuarantined();
        RecurringDeliveryAcknowledgement acknowledgement;
        if (_isHub)
            acknowledgement = await new RecurringPcDeliveryService(_store)
                .ReceiveAsync(submission, DeviceId, cancellationToken);
        else
        {
            var response = await SendToAnyPeerAsync(new LanSyncRequest
            {
                Command = "recurring-submit",
                RecurringProtocolVersion = RecurringProtocolVersion,
                PairingCode = PairingCode,
                ApprovalToken = PeerApprovalToken,
                DeviceId = DeviceId,
                DeviceName = DeviceName,
                RecurringSubmission = submission,
                RecurringWeek = occurrence.WeekKey
            }, cancellationToken);
            if (!response.Success)
                throw new InvalidOperationException(response.Message == UnknownCommandMessage
                    ? "Update the paired PC to receive recurring tasks."
                    : response.Message);
            // A success reply with a different protocol version or no acknowledgement is treated
            // as unconfirmed, not as delivered.
            if (response.RecurringProtocolVersion != RecurringProtocolVersion || response.RecurringAcknowledgement == null)
                throw new IOException("The PC did not confirm this task. Update the PC app and retry.");
            acknowledgement = response.RecurringAcknowledgement;
        }
        RecurringDeliveryReceiptPolicy.Verify(submission, occurrence, acknowledgement);
        return acknowledgement;
    }

    /// <summary>
    /// Only the hub handles this request. Each check after the protocol gate runs while asset
    /// ownership is held, so the loaded data cannot change between validation and delivery.
    /// </summary>
    async Task<LanSyncResponse> ReceiveRecurringSubmissionAsync(LanSyncRequest request, CancellationToken token)
    {
        if (!_isHub || request.RecurringProtocolVersion != RecurringProtocolVersion
            || request.RecurringSubmission == null || request.RecurringWeek == null)
            throw new InvalidOperationException("Update both apps to use recurring tasks.");
        await using var ownership = await _store.AcquireAssetOwnershipAsync(token);
        // The quarantine and approval checks are repeated after ownership is acquired, so they
        // reflect the state at the moment the lock is taken.
        ThrowIfWorkspaceQuarantined();
        RequireApprovedRecurringPeer(request);
        var owned = _store.WithAssetOwnership(ownership);
        var data = await owned.LoadAsync(token);
        // The occurrence must exist, and its week must equal the week the device captured against.
        // Both failures give the same message.
        var occurrence = data.RecurringTaskOccurrences.SingleOrDefault(item => item.Id == request.RecurringSubmission.OccurrenceId)
            ?? throw new InvalidOperationException("The captured task does not match its published week.");
        if (occurrence.WeekKey != request.RecurringWeek)
            throw new InvalidOperationException("The captured task does not match its published week.");
        // The template is null when no snapshot exists for the week. It is passed on as is to the
        // department check.
        var template = data.RecurringWeekSnapshots.SingleOrDefault(snapshot => snapshot.Key == occurrence.WeekKey)?.Template;
        await RequireRecurringDepartmentAccessAsync(request, data, occurrence.WeekKey, template, ownership, token);
        await ReviewRecurringReservationAsync(request, data, occurrence, token);
        var before = data.RecurringTaskSubmissions.Count;
        var acknowledgement = await new RecurringPcDeliveryService(owned)
            .ReceiveAsync(request.RecurringSubmission, request.DeviceId, token);
        // The revision is bumped only when delivery increased the stored submission count, so a
        // resubmission that stores nothing leaves it unchanged.
        if (before != (await owned.LoadAsync(token)).RecurringTaskSubmissions.Count)
            Interlocked.Increment(ref _receivedDocumentRevision);
        return new LanSyncResponse { Success = true, RecurringProtocolVersion = RecurringProtocolVersion,
            RecurringAcknowledgement = acknowledgement };
    }

    /// <summary>
    /// The device must be in the approved list, still approved, and presenting the stored key. The
    /// list is read under _approvedDevicesGate.
    /// </summary>
    void RequireApprovedRecurringPeer(LanSyncRequest request)
    {
        lock (_approvedDevicesGate)
        {
            var device = LoadApprovedDevices().SingleOrDefault(item => item.DeviceId == request.DeviceId);
            if (device == null || !device.Approved || !LanSecurity.KeysMatch(device.DeviceKey, request.DeviceKey))
                throw new UnauthorizedAccessException("This device is no longer approved on Windows.");
        }
    }
    /// <summary>
    /// An empty FileDocumentId gives the full pull; any other id scopes the pull to that document.
    /// The department filter runs before the compatibility filter.
    /// </summary>
    async Task<LanSyncResponse> CreatePullForPeerAsync(LanSyncRequest request, CancellationToken token)
    {
        var response = request.FileDocumentId == Guid.Empty
            ? await CreatePullResponseAsync(token)
            : await CreateScopedPullResponseAsync(request.FileDocumentId, token);
        response = await FilterDepartmentCatalogAsync(request, response, token);
        var data = response.Data;
        var precheck = data.Documents.Select(document => (document, check: LanProtocolCompatibility.CheckDocument(document, request.Capabilities))).ToArray();
        // A document is kept only if it is compatible with the peer's capabilities and either has
        // recurring tasks off or the peer speaks the same recurring protocol.
        var documents = precheck.Where(item => item.check.IsCompatible
            && (!item.document.RecurringTasksEnabled || request.RecurringProtocolVersion == RecurringProtocolVersion))
            .Select(item => item.document).ToArray();
        var ids = documents.Select(item => item.Id).ToHashSet();
        return await AddPublicationAssignmentsAsync(request, response with
        {
            RecurringProtocolVersion = RecurringProtocolVersion,
            CompatibilityWarnings = precheck.Where(item => !item.check.IsCompatible
                || item.document.RecurringTasksEnabled && request.RecurringProtocolVersion != RecurringProtocolVersion)
                .Select(item => new LanDocumentCompatibilityWarning(
                    item.document.Id, item.document.OriginalFileName,
                    item.check.IsCompatible ? "recurring-tasks-v1" : item.check.MissingFeature)).ToArray(),
            Files = response.Files.Where(item => ids.Contains(item.DocumentId)).ToArray(),
            Data = data with
            {
                Documents = documents,
                RecurringTaskDefinitions = [], RecurringTaskOccurrences = [],
                RecurringTaskSubmissions = [], RecurringSubmissionDecisions = [],
                RecurringSubmissionReceipts = [], RecurringWeekOutputs = [],
                RecurringWeekPreviews = [], RecurringWeekDeliveryProofs = [],
                RecurringWeekSnapshots = []
            }
        }, token);
    }

    /// <summary>
    /// A device that is not the hub keeps its current preferences. An existing protected owner is
    /// accepted only if it is bound to the same root paths and protector. Otherwise the existing
    /// host is adopted on the thread pool while the caller blocks until it finishes.
    /// </summary>
    public ILanSyncPreferences InitializeReplacementPc(ILocalDataProtector protector)
    {
        if (!IsHub)
            return _lanPreferences;
        if (_lanPreferences is ReplacementPcProtectedIdentityPreferences owner)
        {
            if (!owner.IsBoundTo(_store.Paths, protector))
                throw new InvalidOperationException(
                    "LAN preference owner belongs to another root or protector.");
            return owner;
        }
        return Task.Run(async() => await ReplacementPcProtectedIdentityPreferences.AdoptExistingHostAsync(
            _store.Paths, protector, _lanPreferences)).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Handover needs the protected owner; plain preferences throw.
    /// </summary>
    public ReplacementPcLanFacade CreateReplacementPcFacade() =>
        CreateReplacementPcFacade(_lanPreferences as ReplacementPcProtectedIdentityPreferences
            ?? throw new InvalidOperationException(
                "Inject the protected LAN preference owner before handover."));

    public Task<ReplacementPcHubStatus> ReadReplacementPcStatusAsync(
        CancellationToken token = default) =>
        new ReplacementPcHubGate(_store.Paths).ReadStatusAsync(token);

    /// <summary>
    /// Without a protected owner, reads come from the legacy reservation key. A missing key counts
    /// as "0"; any value other than "0" or "1" blocks migration. The write callback always throws.
    /// </summary>
    internal ReplacementPcPortablePolicyBoundary CreateReplacementPcPolicyBoundary()
    {
        if (_lanPreferences is ReplacementPcProtectedIdentityPreferences owner)
            return owner.PolicyBoundary;
        return new ReplacementPcPortablePolicyBoundary(token =>
        {
            token.ThrowIfCancellationRequested();
            var value = _lanPreferences.Get(ReservationEnabledKey, "0");
            if (value is not "0" and not "1")
                throw new InvalidDataException("Unknown authoritative reservation policy; migration is blocked.");
            return Task.FromResult(new ReplacementPcOperationalPolicy(value == "1"));
        }, (_, _, _) => throw new InvalidOperationException(
            "Import requires the protected policy CAS owner, not legacy preference setters."));
    }

    /// <summary>
    /// The lease is taken outside the lock because acquiring it is awaited. After the identity
    /// check, it is installed only if no lease appeared meanwhile and the server was not disposed.
    /// Otherwise the finally block disposes it, so at most one lease is held.
    /// </summary>
    async Task EnsureReplacementPcStartAllowedAsync(CancellationToken token)
    {
        if (!IsHub)
            return;
        lock (_serverLifecycleGate)
        {
            ObjectDisposedException.ThrowIf(_serverDisposed, this);
            if (_replacementPcRuntimeLease != null)
                return;
        }
        var lease = await new ReplacementPcHubGate(_store.Paths)
            .AcquireHubRuntimeLeaseAsync(token).ConfigureAwait(false);
        var installed = false;
        try
        {
            await VerifyActivatedReplacementIdentityAsync(token).ConfigureAwait(false);
            lock (_serverLifecycleGate)
            {
                ObjectDisposedException.ThrowIf(_serverDisposed, this);
                if (_replacementPcRuntimeLease == null)
                {
                    _replacementPcRuntimeLease = lease;
                    installed = true;
                }
            }
        }
        finally
        {
            if (!installed)
                lease.Dispose();
        }
    }

    /// <summary>
    /// Clears the lease whether or not the server had started.
    /// </summary>
    void ReleaseReplacementPcRuntimeLeaseAfterDrain()
    {
        lock (_serverLifecycleGate)
        {
            _replacementPcRuntimeLease?.Dispose();
            _replacementPcRuntimeLease = null;
        }
    }

    /// <summary>
    /// Releases the lease only while no listener exists, so a running server keeps its lease.
    /// </summary>
    void ReleaseReplacementPcFailedStartLease()
    {
        lock (_serverLifecycleGate)
        {
            if (_listener == null)
            {
                _replacementPcRuntimeLease?.Dispose();
                _replacementPcRuntimeLease = null;
            }
        }
    }

    internal Task StartReplacementPcServerAsync(CancellationToken token) =>
        StartServerAsync(token);

    /// <summary>
    /// The server is drained before the lease is released, so the lease stays held while in-flight
    /// work finishes.
    /// </summary>
    internal async Task StopReplacementPcServerAndDrainAsync()
    {
        await StopServerAndDrainAsync();
        ReleaseReplacementPcRuntimeLeaseAfterDrain();
    }
}
