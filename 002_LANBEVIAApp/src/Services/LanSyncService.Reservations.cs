/*
 * Adds the hub-side replacement-PC handover and reservation-review operations and the device-side
 * task-reservation calls to the LAN sync service. On the hub, guarded methods tie handover and
 * identity reset to the actual store root and protected identity. Reservation reviews and
 * acquisitions use protected JSON reservation stores under the workspace's "task-reservations-v1"
 * folder. On a device, reserve and release requests go to the peer after a health and capability
 * check. Static helpers derive reservation keys and decide whether captured fields or signing
 * files match stored state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Reservations;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;

namespace LANBEVIA.App.Services;

public sealed partial class LanSyncService : IReceiptedSyncTransport, ISyncTransport, IRecurringSyncTransport, IAsyncDisposable
{
    /// <summary>
    /// Builds the facade only on the hub, and only when the given identity is the same preferences
    /// instance as _lanPreferences (reference equality, so an equal copy fails). The store root
    /// must also equal the identity's workspace root once both are made absolute and stripped of
    /// trailing separators, compared case-insensitively. For example, "C:\Data\" and "c:\data"
    /// match.
    /// </summary>
    public ReplacementPcLanFacade CreateReplacementPcFacade(
        ReplacementPcProtectedIdentityPreferences identity)
    {
        if (!IsHub || !ReferenceEquals(_lanPreferences, identity) ||
            !string.Equals(
                Path.GetFullPath(_store.Paths.RootFolder)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                Path.GetFullPath(identity.WorkspaceRoot)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "Handover must bind the actual hub store and the same protected LAN identity owner.");
        }
        return new ReplacementPcLanFacade(this, _store, identity);
    }

    /// <summary>
    /// Returns null on a device, or when the preferences are not the protected identity type.
    /// Otherwise it pairs the store root with the device id currently held in the protected
    /// boundary, which a later reset call must echo back.
    /// </summary>
    public async Task<ReplacementPcCustomerResetIdentity?> ReadReplacementPcCustomerResetIdentityAsync(
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        if (!IsHub || _lanPreferences is not ReplacementPcProtectedIdentityPreferences boundary)
        {
            return null;
        }

        var values = await boundary.Boundary.ReadAsync(token);
        return new ReplacementPcCustomerResetIdentity(
            _store.Paths.RootFolder,
            values[DeviceIdPreferenceKey]);
    }

    /// <summary>
    /// Checks run in order, and nothing is changed until all pass: hub role, protected identity, a
    /// fully qualified workspace path that normalizes to the store root, an Unconfigured handover
    /// state, and a stored device id still equal to the expected one. If the id was read and has
    /// changed since, the call throws as stale.
    /// </summary>
    public async Task ResetReplacementPcIdentityAfterConfirmedCustomerResetAsync(
        string expectedWorkspaceRoot,
        string expectedDeviceId,
        CancellationToken token = default)
    {
        // IsPathFullyQualified is tested first so that GetFullPath never resolves a relative path
        // against the process's current directory.
        if (!IsHub || _lanPreferences is not ReplacementPcProtectedIdentityPreferences identity ||
            !Path.IsPathFullyQualified(expectedWorkspaceRoot) ||
            !string.Equals(
                Path.GetFullPath(expectedWorkspaceRoot)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                Path.GetFullPath(_store.Paths.RootFolder)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "Confirmed reset must name the actual protected desktop workspace.");
        }
        var status = await ReadReplacementPcStatusAsync(token);
        if (status.State != ReplacementPcHubState.Unconfigured ||
            (await identity.Boundary.ReadAsync(token))[DeviceIdPreferenceKey] !=
            expectedDeviceId)
        {
            throw new InvalidOperationException(
                "Reset confirmation is stale or this profile owns handover evidence. Nothing was reset.");
        }

        // Holding _serverStartGate keeps a server start from running while the server is stopped
        // and its certificate is removed; the finally always releases it.
        await _serverStartGate.WaitAsync(token);
        try
        {
            await StopServerAndDrainAsync();
            await identity.ResetAfterConfirmedCustomerResetAsync(expectedDeviceId, () =>
            {
                var path = Path.Combine(_store.Paths.RootFolder, "lan-server.pfx");
                // The ancestor check runs before File.Delete, so if it throws the certificate file
                // is left in place.
                WorkspaceBackupArchive.RejectReparseAncestors(path);
                File.Delete(path);
                // The cached certificate is disposed and cleared under the same lock used for
                // certificate access, so no disposed instance stays cached after the file is gone.
                lock (_certificateGate)
                {
                    _serverCertificate?.Dispose();
                    _serverCertificate = null;
                }
                return Task.CompletedTask;
            }, token);
        }
        finally
        {
            _serverStartGate.Release();
        }
    }

    /// <summary>
    /// Each call builds a fresh workflow, so the hub and quarantine checks in
    /// CreateReservationReviewWorkflow run every time.
    /// </summary>
    public Task<IReadOnlyList<TaskReservationEvidence>> ListReservationReviewsAsync(
        CancellationToken token = default) =>
        CreateReservationReviewWorkflow().ListAsync(token);

    public Task<ReservationReviewPreview> ReadReservationReviewAsync(
        string evidenceId,
        CancellationToken token = default) =>
        CreateReservationReviewWorkflow().ReadAsync(evidenceId, token);

    /// <summary>
    /// The revision counter is bumped atomically, and only after AcceptAsync returns; if acceptance
    /// throws, the counter is unchanged.
    /// </summary>
    public async Task<RecurringDeliveryAcknowledgement> AcceptReservationReviewAsync(
        string evidenceId,
        CancellationToken token = default)
    {
        var acknowledgement = await CreateReservationReviewWorkflow()
            .AcceptAsync(evidenceId, token)
            .ConfigureAwait(false);
        Interlocked.Increment(ref _receivedDocumentRevision);
        return acknowledgement;
    }

    /// <summary>
    /// Throws on a device or a quarantined workspace. The new store points at the same folder as
    /// the Reservations property and also requires protected storage. The workflow is given
    /// _receivePushGate, so it shares that gate instance with push receiving.
    /// </summary>
    private ReservationReviewWorkflow CreateReservationReviewWorkflow()
    {
        if (!_isHub)
        {
            throw new InvalidOperationException("Review retained captures on the PC.");
        }
        ThrowIfWorkspaceQuarantined();
        return new ReservationReviewWorkflow(
            isHost: true,
            _store,
            new JsonTaskReservationStore(
                Path.Combine(_store.Paths.RootFolder, "task-reservations-v1"),
                _reservationProtector,
                requireProtectedStorage: true),
            _receivePushGate,
            ResolveReservationReviewActorAsync);
    }

    /// <summary>
    /// At most two matching records are loaded, which is enough to tell a unique device from a
    /// duplicated id. Approval needs exactly one match that is flagged Approved and has a valid
    /// key. For example, two records with the same id give Length 2 and no approval. An unapproved
    /// actor gets AllowAll false without any store lookup.
    /// </summary>
    private async Task<ReservationReviewActorAccess> ResolveReservationReviewActorAsync(
        string deviceId,
        DocumentAssetTransaction.Ownership ownership,
        CancellationToken token)
    {
        LanApprovedDevice[] matching;
        lock (_approvedDevicesGate)
        {
            matching = LoadApprovedDevices()
                .Where(device => device.DeviceId == deviceId)
                .Take(2)
                .ToArray();
        }

        var approved = matching.Length == 1 && matching[0].Approved &&
                       LanSecurity.IsValidDeviceKey(matching[0].DeviceKey);
        var access = approved
            ? await DepartmentAccessStore.GetAsync(deviceId, token,
                ownership).ConfigureAwait(false)
            : new LanDeviceDepartmentAccess { DeviceId = deviceId, AllowAll = false };
        return new ReservationReviewActorAccess(approved, access);
    }

    /// <summary>
    /// True only on the hub and only when the stored value is exactly "1"; a missing key defaults
    /// to "0".
    /// </summary>
    public bool OnlineReservationsEnabled =>
        _isHub && _lanPreferences.Get(ReservationEnabledKey, "0") == "1";

    /// <summary>
    /// Created lazily once; the ??= sits inside the lock so that concurrent first reads build a
    /// single service. Its options always say Enabled, so whether reservations are offered is
    /// controlled by OnlineReservationsEnabled, not by this instance.
    /// </summary>
    OnlineTaskReservationService Reservations
    {
        get
        {
            lock (_reservationGate)
            {
                return _reservations ??= new OnlineTaskReservationService(
                    new JsonTaskReservationStore(
                        Path.Combine(_store.Paths.RootFolder,
                            "task-reservations-v1"),
                        _reservationProtector,
                        requireProtectedStorage: true),
                    _registryClock,
                    new TaskReservationOptions(Enabled: true));
            }
        }
    }

    /// <summary>
    /// Enabling throws before the preference is written when only the no-op protector is available.
    /// It also builds the reservation service first, so a construction failure leaves the setting
    /// at its old value. Disabling writes "0" without these checks.
    /// </summary>
    public void SetOnlineReservationsEnabled(bool enabled)
    {
        if (!_isHub)
        {
            throw new InvalidOperationException("Configure task reservations on the PC.");
        }
        if (enabled)
        {
            if (_reservationProtector is NoOpLocalDataProtector)
            {
                throw new CryptographicException(
                    "Protected local storage is unavailable. " +
                    "Task reservations were not enabled.");
            }
            _ = Reservations;
        }
        _lanPreferences.Set(ReservationEnabledKey, enabled ? "1" : "0");
    }

    /// <summary>
    /// Single throws if the occurrence or its week snapshot is missing or duplicated. The area must
    /// be listed as required and must appear exactly once in the week's template as a Signature or
    /// Text field, or access is refused. The key then combines template id, department, ISO year
    /// and week, scheduled date, area and template revision.
    /// </summary>
    static TaskReservationKey ReservationKey(
        LANBEVIADataSet data,
        Guid occurrenceId,
        Guid areaId)
    {
        var occurrence = data.RecurringTaskOccurrences.Single(
            item => item.Id == occurrenceId);
        var week = data.RecurringWeekSnapshots.Single(
            item => item.Key == occurrence.WeekKey);
        var areas = week.Template.Areas.Where(area => area.Id == areaId).Take(2)
            .ToArray();
        if (!occurrence.RequiredAreaIds.Contains(areaId) || areas.Length != 1 ||
            areas[0].Kind is not (SignatureAreaKind.Signature
                or SignatureAreaKind.Text))
        {
            throw new UnauthorizedAccessException(
                "This field is not assigned to the scheduled task.");
        }
        return new TaskReservationKey(
            week.Template.Id,
            occurrence.WeekKey.DepartmentId,
            occurrence.WeekKey.IsoYear,
            occurrence.WeekKey.IsoWeek,
            occurrence.ScheduledDate,
            areaId,
            occurrence.WeekKey.TemplateRevision);
    }

    /// <summary>
    /// The scope is the week's template cut down to the occurrence's required areas, with
    /// recurrence turned off, so coverage is judged only against those fields.
    /// </summary>
    static bool ReservationFieldIsCompleted(
        LANBEVIADataSet data,
        RecurringTaskOccurrence occurrence,
        Guid areaId)
    {
        var week = data.RecurringWeekSnapshots.Single(
            item => item.Key == occurrence.WeekKey);
        var scope = week.Template with
        {
            RecurrenceEnabled = false,
            Areas = week.Template.Areas.Where(
                area => occurrence.RequiredAreaIds.Contains(area.Id)).ToArray()
        };
        // A submission counts as accepted only when it has exactly one decision and that decision
        // is Accepted. Two decisions, even both Accepted, exclude it.
        var accepted = data.RecurringSubmissionDecisions.GroupBy(
                item => item.SubmissionId)
            .Where(group => group.Count() == 1 &&
                            group.Single().Disposition ==
                            RecurringAdmissionDisposition.Accepted)
            .Select(group => group.Key)
            .ToHashSet();
        // Submissions whose id appears more than once are dropped. The rest must be non-empty,
        // accepted, for this occurrence and template revision, carry a confirmation with the same
        // id and checked areas, and target a Signature or Text area in scope before coverage of
        // areaId is tested.
        return data.RecurringTaskSubmissions.GroupBy(item => item.Id)
            .Where(group => group.Count() == 1).Select(group => group.Single())
            .Where(item =>
                item.Id != Guid.Empty &&
                accepted.Contains(item.Id) &&
                item.OccurrenceId == occurrence.Id &&
                item.TemplateRevision ==
                occurrence.WeekKey.TemplateRevision &&
                item.Confirmation is { } confirmation &&
                confirmation.CheckedAreaIds is not null &&
                item.Id == item.Confirmation.Id &&
                item.Confirmation.ExpectedDocumentRevision ==
                    occurrence.WeekKey.TemplateRevision &&
                scope.Areas.Any(area => area.Id == item.Confirmation.AreaId &&
                    area.Kind is SignatureAreaKind.Signature or
                        SignatureAreaKind.Text))
            .Any(item => SignatureFieldCoverage.Covers(
                scope, item.Confirmation, areaId));
    }

    /// <summary>
    /// Device-only: returns null on the hub, without a peer address, or when the peer does not
    /// advertise "online-task-reservation-v1". Network failures become
    /// TaskReservationConnectionException unless the token was cancelled, in which case the
    /// original exception propagates. A refused request throws with the peer's message.
    /// </summary>
    public async Task<TaskReservationCapture?> ReserveRecurringFieldAsync(
        Guid occurrenceId,
        Guid areaId,
        CancellationToken token = default)
    {
        if (_isHub || !HasPeerAddress)
        {
            return null;
        }
        try
        {
            await CheckPeerAsync(token).ConfigureAwait(false);
        }
        catch (Exception error) when (
            IsReservationNetworkFailure(error) && !token.IsCancellationRequested)
        {
            throw new TaskReservationConnectionException(error);
        }
        if (PeerCapabilities?.Supports("online-task-reservation-v1") != true)
        {
            return null;
        }

        LanSyncResponse response;
        try
        {
            response = await SendToAnyPeerAsync(new LanSyncRequest
            {
                Command = "reservation-acquire",
                PairingCode = PairingCode,
                ApprovalToken = PeerApprovalToken,
                DeviceId = DeviceId,
                DeviceName = DeviceName,
                ReservationOccurrenceId = occurrenceId,
                ReservationAreaId = areaId
            }, token).ConfigureAwait(false);
        }
        catch (Exception error) when (
            IsReservationNetworkFailure(error) && !token.IsCancellationRequested)
        {
            throw new TaskReservationConnectionException(error);
        }
        if (!response.Success)
        {
            throw new InvalidOperationException(response.Message);
        }
        return response.ReservationClaim;
    }

    /// <summary>
    /// Recursion lets wrapped failures count: an InvalidOperationException whose inner exception is
    /// a SocketException is a network failure. An aggregate counts only if every inner exception
    /// does, so one IOException beside an ArgumentException gives false.
    /// </summary>
    static bool IsReservationNetworkFailure(Exception error) => error switch
    {
        IOException or TimeoutException or System.Net.Sockets.SocketException => true,
        InvalidOperationException { InnerException: { } inner } =>
            IsReservationNetworkFailure(inner),
        AggregateException aggregate => aggregate.InnerExceptions.All(
            IsReservationNetworkFailure),
        _ => false
    };

    /// <summary>
    /// Returns without contacting the peer on the hub, for offline captures, and for claims issued
    /// under a different PC certificate than the current peer's. Unlike acquisition, network errors
    /// here are not wrapped, and a refusal becomes IOException.
    /// </summary>
    public async Task ReleaseRecurringReservationAsync(
        Guid occurrenceId,
        Guid areaId,
        TaskReservationCapture claim,
        CancellationToken token = default)
    {
        if (_isHub || claim.CapturedOffline ||
            !LanSecurity.KeysMatch(
                claim.PcCertificateFingerprint,
                PeerCertificateFingerprint))
        {
            return;
        }
        var response = await SendToAnyPeerAsync(new LanSyncRequest
        {
            Command = "reservation-release",
            PairingCode = PairingCode,
            ApprovalToken = PeerApprovalToken,
            DeviceId = DeviceId,
            DeviceName = DeviceName,
            ReservationOccurrenceId = occurrenceId,
            ReservationAreaId = areaId,
            ReservationClaim = claim
        }, token).ConfigureAwait(false);
        if (!response.Success)
        {
            throw new IOException(response.Message);
        }
    }

    /// <summary>
    /// Hub-side check when a recurring submission arrives. It is skipped when reservations are
    /// disabled or the submission id is already stored, so a resent submission is not reviewed
    /// twice.
    /// </summary>
    async Task ReviewRecurringReservationAsync(
        LanSyncRequest request,
        LANBEVIADataSet data,
        RecurringTaskOccurrence occurrence,
        CancellationToken token)
    {
        if (!OnlineReservationsEnabled || data.RecurringTaskSubmissions.Any(
            item => item.Id == request.RecurringSubmission!.Id))
        {
            return;
        }
        var submission = request.RecurringSubmission!;
        var key = ReservationKey(
            data, occurrence.Id, submission.Confirmation.AreaId);
        var claim = submission.Confirmation.ReservationClaim;
        // A claim is trusted only if its fingerprint matches this hub's own server certificate. A
        // claim from another PC gives validClaim false, so the capture is recorded as offline with
        // no lease id or revision.
        var validClaim = claim is not null &&
            LanSecurity.KeysMatch(
                claim.PcCertificateFingerprint,
                LanSecurity.Fingerprint(ServerCertificate));
        var evidence = await Reservations.ReviewAsync(
            key,
            new TaskReservationActor(request.DeviceId, true),
            new TaskReservationSubmission(
                submission.Id,
                JsonSerializer.SerializeToUtf8Bytes(submission, JsonOptions),
                CapturedOffline: claim is null || claim.CapturedOffline ||
                                           !validClaim,
                LeaseId: validClaim ? claim!.LeaseId : null,
                LeaseRevision: validClaim ? claim!.Revision : null),
            token).ConfigureAwait(false);
        // Throwing IOException makes the receive fail while the review evidence stays stored for
        // later review.
        if (evidence.NeedsReview)
        {
            throw new IOException(
                $"Task reservation needs review: {evidence.Reason}. " +
                "The capture is retained on this device and on the PC.");
        }
    }

    /// <summary>
    /// Returns false without reading the file when it is missing, the hash fails the device-key
    /// format check, or the length is zero or negative. Otherwise both the length and a
    /// case-insensitive hash must match.
    /// </summary>
    async Task<bool> MatchesSigningFileAsync(
        string path,
        string hash,
        long length,
        DocumentAssetTransaction.Ownership ownership,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(path) || !LanSecurity.IsValidDeviceKey(hash) || length <= 0)
        {
            return false;
        }
        var identity = await FileIdentityAsync(path, cancellationToken, ownership);
        return identity.Length == length && string.Equals(identity.Hash, hash,
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only non-recurring documents with a queued signing snapshot and at least one confirmation
    /// qualify. Captured field values must match, and the incoming layout must match the snapshot's
    /// projection of it.
    /// </summary>
    static bool MatchesOrdinaryCapturedSigningSteps(
        LANBEVIADocument existing,
        LANBEVIADocument incoming,
        SyncQueueItem queue)
    {
        if (existing.RecurrenceEnabled || incoming.RecurrenceEnabled ||
            queue.SigningSnapshot is null || incoming.Confirmations.Count == 0 ||
            !DocumentSigningRevision.CapturedFieldsMatch(
                existing, incoming, incoming.Confirmations))
        {
            return false;
        }

        if (!DocumentSigningRevision.LayoutMatches(QueuedSigningSnapshot.ProjectDocument(
            incoming, queue), incoming))
        {
            return false;
        }

        // ToDictionary throws if incoming areas repeat an id. Each existing area must exist in the
        // incoming document, equal in every property except page, position, size and lock state.
        // An area moved from X 10 to X 20 still matches; a changed Kind does not. Extra incoming
        // areas are not checked.
        var byId = incoming.Areas.ToDictionary(area => area.Id);
        return existing.Areas.All(area => byId.TryGetValue(area.Id, out var working) &&
            area with
            {
                PageNumber = working.PageNumber,
                X = working.X,
                Y = working.Y,
                Width = working.Width,
                Height = working.Height,
                IsLocked = false
            } == working with { IsLocked = false });
    }

    public async Task CheckPeerAsync(CancellationToken cancellationToken = default)
    {
        if (_isHub || !HasPeerAddress)
        {
            return;
        }
        // The fingerprint is read once, so the legacy flag is recorded against the peer that was
        // actually checked even if the peer changes during the awaits.
        var peerFingerprint = PeerCertificateFingerprint;
        bool legacy;
        lock (_statusGate)
        {
            legacy = _legacyHealthPeerFingerprint == peerFingerprint;
        }
        var response = await SendHealthRequestAsync(
            legacy ? "pull" : "health", cancellationToken);
        // A peer that rejects "health" as an unknown command is retried with "pull". The legacy
        // flag is remembered for this fingerprint only when that pull succeeds with data.
        if (!legacy && !response.Success && response.Message == UnknownCommandMessage)
        {
            response = await SendHealthRequestAsync("pull", cancellationToken);
            legacy = true;
            if (response.Success && response.Data is not null)
            {
                lock (_statusGate)
                {
                    _legacyHealthPeerFingerprint = peerFingerprint;
                }
            }
        }
        if (!response.Success || (legacy && response.Data is null))
        {
            throw new InvalidOperationException(response.Message);
        }
        // An empty document is checked against the peer's capabilities, so this step tests
        // protocol compatibility without depending on any real document.
        var compatibility = LanProtocolCompatibility.CheckDocument(
            new LANBEVIADocument(), PeerCapabilities);
        if (!compatibility.IsCompatible)
        {
            throw new InvalidOperationException(
                LanProtocolText.Describe(compatibility, 0));
        }
    }
}
