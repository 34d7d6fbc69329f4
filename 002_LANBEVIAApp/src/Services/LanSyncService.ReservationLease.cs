/*
 * Serves two kinds of peer requests on the LAN sync server: acquiring or releasing a short-lived
 * reservation on a recurring task field, and the steps of a signed binary upload session. Both
 * paths first require an approved recurring peer, and both reject clients that lack the needed
 * capability flag. A reservation request loads the data set while holding asset ownership, checks
 * department access, then asks Reservations to acquire or release and maps the resulting
 * disposition to a response or an exception. An upload request checks workspace quarantine and
 * department access, then dispatches on its command to SignedUploadSessions or
 * CompleteSignedUploadAsync.
 */
using System.Buffers.Binary;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Reservations;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;

namespace LANBEVIA.App.Services;

public sealed partial class LanSyncService : IReceiptedSyncTransport, ISyncTransport, IRecurringSyncTransport, IAsyncDisposable
{
    private async Task<LanSyncResponse> RedeemTaskReservationAsync(LanSyncRequest request, CancellationToken token)
    {
        RequireApprovedRecurringPeer(request);
        // With online reservations turned off, the request succeeds with no claim, so the caller
        // gets no lease to hold or release later.
        if (!OnlineReservationsEnabled)
        {
            return new LanSyncResponse
            {
                Success = true
            };
        }

        if (request.Capabilities?.Supports("online-task-reservation-v1") != true)
        {
            throw new InvalidOperationException("Update the device to use task reservations.");
        }

        // The await using keeps asset ownership for the whole method, so the load, the access
        // check and the reservation change all happen while it is held.
        await using var ownership = await _store.AcquireAssetOwnershipAsync(token).ConfigureAwait(false);
        var dataSet = await _store.WithAssetOwnership(ownership).LoadAsync(token).ConfigureAwait(false);

        // Single throws if the occurrence or its week snapshot is missing or appears more than
        // once, which fails the request.
        var occurrence = dataSet.RecurringTaskOccurrences.Single(value => value.Id == request.ReservationOccurrenceId);
        var template = dataSet.RecurringWeekSnapshots
            .Single(value => value.Key == occurrence.WeekKey)
            .Template;
        await RequireRecurringDepartmentAccessAsync(
            request,
            dataSet,
            occurrence.WeekKey,
            template,
            ownership,
            token).ConfigureAwait(false);
        var key = ReservationKey(dataSet, occurrence.Id, request.ReservationAreaId);
        // The completion check is skipped for releases, so a device can still give up its lease
        // after the field has been completed.
        if (request.Command != "reservation-release"
            && ReservationFieldIsCompleted(dataSet, occurrence, key.AreaId))
        {
            throw new InvalidOperationException("This field is already completed.");
        }

        var actor = new TaskReservationActor(request.DeviceId, true);
        // The revision read here is passed to TryAcquireAsync as the expected revision, so that
        // call works against the state as it stood when it was read.
        var current = await Reservations.GetAsync(key, actor, token).ConfigureAwait(false);
        TaskReservationChangeResult result;
        if (request.Command == "reservation-release")
        {
            var claim = request.ReservationClaim ?? throw new IOException("Reservation claim is missing.");
            // A claim can only be released on the PC whose server certificate fingerprint it
            // carries.
            if (!LanSecurity.KeysMatch(claim.PcCertificateFingerprint, LanSecurity.Fingerprint(ServerCertificate)))
            {
                throw new UnauthorizedAccessException("The reservation belongs to another PC.");
            }
            result = await Reservations.ReleaseAsync(
                key,
                actor,
                claim.LeaseId,
                claim.Revision,
                token).ConfigureAwait(false);
        }
        else
        {
            // New leases last five minutes.
            result = await Reservations.TryAcquireAsync(
                key,
                actor,
                current.Revision,
                TimeSpan.FromMinutes(5),
                token).ConfigureAwait(false);
        }

        // Acquired and Released both count as success; a claim is returned only when the result
        // snapshot still holds a lease, and it is stamped with this server's fingerprint.
        switch (result.Disposition)
        {
            case TaskReservationDisposition.Acquired:
            case TaskReservationDisposition.Released:
                return new LanSyncResponse
                {
                    Success = true,
                    ReservationClaim = result.Snapshot?.Lease is { } lease
                        ? new TaskReservationCapture(
                            lease.Id,
                            result.Snapshot.Revision,
                            LanSecurity.Fingerprint(ServerCertificate),
                            false)
                        : null
                };
        }

        // Any other disposition becomes an error, and Occupied gets its own message.
        throw new InvalidOperationException(result.Disposition == TaskReservationDisposition.Occupied
            ? "Another device is signing this field. Try again after it finishes."
            : "The reservation could not be confirmed. Try again.");
    }

    private async Task<LanSyncResponse> HandleUploadAsync(
        LanSyncRequest request,
        Stream body,
        CancellationToken token)
    {
        ThrowIfWorkspaceQuarantined();
        RequireApprovedRecurringPeer(request);
        await RequireUploadDepartmentAccessAsync(request, token).ConfigureAwait(false);
        // The request must be a binary frame and also advertise the resumable upload capability.
        if (!request.IsBinaryFrame || request.Capabilities?.Supports("resumable-signed-upload-v1") != true)
        {
            throw new InvalidDataException("Update both apps to use signed upload sessions.");
        }

        switch (request.Command)
        {
            case "upload-open":
                if (request.UploadRequest == null)
                {
                    throw new InvalidDataException("Upload metadata is missing.");
                }
                return new LanSyncResponse
                {
                    Success = true,
                    UploadSession = await SignedUploadSessions.OpenAsync(
                        request.DeviceId,
                        request.UploadRequest,
                        token)
                };
            case "upload-chunk":
                // The returned offset is sent back as the verified byte count.
                var offset = await SignedUploadSessions.WriteChunkAsync(
                    request.DeviceId,
                    RequiredBinding(request),
                    request.UploadSessionId,
                    request.UploadRole,
                    request.UploadOffset,
                    body,
                    request.BinaryChunkCount,
                    request.BinaryChunkHash,
                    token).ConfigureAwait(false);
                // The counter is updated atomically because several uploads can be handled at
                // once, and it only grows after the chunk write has returned.
                Interlocked.Add(ref _receivedBinaryUploadBytes, request.BinaryChunkCount);
                return new LanSyncResponse
                {
                    Success = true,
                    UploadVerifiedBytes = offset
                };
            case "upload-finalize":
                return new LanSyncResponse { Success = true, UploadProof = await SignedUploadSessions.FinalizeAsync(
                    request.DeviceId,
                    RequiredBinding(request),
                    request.UploadSessionId,
                    token) };
            // Delivery is handed off to CompleteSignedUploadAsync.
            case "upload-deliver":
                return await CompleteSignedUploadAsync(request, token).ConfigureAwait(false);
            default:
                throw new InvalidDataException("Invalid upload command.");
        }
    }
}
