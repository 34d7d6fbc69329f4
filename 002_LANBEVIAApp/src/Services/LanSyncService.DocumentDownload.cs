/*
 * Fetches one document from the paired PC, checks it against the local copy and saves the merged
 * result. It also checks a peer request's department access against the local store, and runs the
 * invitation proof-recovery exchange with its integrity checks. The download holds two semaphores
 * in order: the pull gate around the whole call, then the workspace-settings gate around the local
 * load and save. Both the download and the access check hold asset ownership while they read or
 * write the store. They release it in finally blocks before rethrowing any captured error.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;

namespace LANBEVIA.App.Services;

public sealed partial class LanSyncService : IReceiptedSyncTransport, ISyncTransport, IRecurringSyncTransport, IAsyncDisposable
{
    /// <summary>
    /// Returns null when this instance is the hub, no peer address is known, or the transport is
    /// unavailable. It throws when the peer rejects the request or when the document can no longer
    /// be safely replaced.
    /// </summary>
    public async Task<LANBEVIADocument?> DownloadDocumentAsync(Guid documentId, CancellationToken cancellationToken = default)
    {
        if (_isHub || !HasPeerAddress) return null;
        // Allows one pull at a time; the outer finally releases it on every path after this wait
        // succeeds.
        await _clientPullGate.WaitAsync(cancellationToken);
        try
        {
            ThrowIfWorkspaceQuarantined();
            // Both snapshots are taken before the network call and compared again after the local
            // load. A certificate or approval change during the awaits then aborts the save.
            var fingerprintSnapshot = PeerCertificateFingerprint;
            var approvalSnapshot = PeerApprovalToken;
            LanSyncResponse? response;
            try
            {
                response = await SendToAnyPeerAsync(new LanSyncRequest
                {
                    Command = "pull",
                    FileDocumentId = documentId,
                    RecurringProtocolVersion = 1,
                    PairingCode = PairingCode,
                    ApprovalToken = approvalSnapshot,
                    DeviceId = DeviceId,
                    DeviceName = DeviceName
                }, cancellationToken);
            }
            catch (SyncTransportUnavailableException)
            {
                return null;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
            // An unsuccessful response is surfaced as an access failure carrying the server's
            // message.
            if (!response.Success) throw new UnauthorizedAccessException(response.Message);
            // SingleOrDefault throws if the response holds two entries with this id, so duplicates
            // fail rather than picking one.
            var incoming = response.Data?.Documents.SingleOrDefault(entry => entry.Id == documentId);
            var file = response.Files.SingleOrDefault(file => file.DocumentId == documentId);
            // Both the metadata and the file must be present, and the document must still be
            // ReadyToSign, enabled for tablets, not a private draft, not superseded and not listed
            // as deleted.
            if (incoming is null || file is null || incoming.Status != DocumentStatus.ReadyToSign ||
                incoming.TabletDisabled || incoming.IsPrivateDraft || incoming.SupersededByDocumentId is not null ||
                response.Data!.DeletedDocumentIds.Contains(documentId))
                throw new StoreConflictException("This document is no longer ready on the PC. Return to the department list and sync.");
            // Taken only after the network round trip, so the pull does not hold the settings gate
            // while waiting on the peer.
            await _workspaceSettingsGate.WaitAsync(cancellationToken);
            DocumentAssetTransaction.Ownership? ownership = null;
            LANBEVIADocument? updated = null;
            Exception? error = null;
            try
            {
                ownership = await _store.AcquireAssetOwnershipAsync(cancellationToken);
                var store = _store.WithAssetOwnership(ownership);
                var local = await store.LoadAsync(cancellationToken);
                // The download only refreshes a row that already exists locally; it never adds a
                // new document.
                var existing = local.Documents.SingleOrDefault(row => row.Id == documentId) ?? throw new StoreConflictException("The local document changed. Open it again.");
                if (fingerprintSnapshot != PeerCertificateFingerprint || approvalSnapshot != PeerApprovalToken)
                    throw new StoreConflictException("The sync connection changed. Open the document again.");
                // If the local copy already has confirmations, the incoming copy must carry the
                // same signing time, the same non-empty queue item, and a matching payload hash
                // and size, plus a compatible retained pull. Otherwise the incoming copy must be
                // unconfirmed, no local change may be pending, and both local files must match the
                // PC's content and template hashes and sizes.
                var safeToReplace = existing.Confirmations.Count > 0
                    ? existing.SignedAt is not null && existing.SignedAt == incoming.SignedAt &&
                      existing.LastSignedQueueItemId != Guid.Empty &&
                      existing.LastSignedQueueItemId == incoming.LastSignedQueueItemId &&
                      LanSecurity.IsValidDeviceKey(existing.SignedPayloadHash) && existing.SignedPayloadSizeBytes > 0 &&
                      string.Equals(existing.SignedPayloadHash, incoming.SignedPayloadHash, StringComparison.OrdinalIgnoreCase) &&
                      existing.SignedPayloadSizeBytes == incoming.SignedPayloadSizeBytes &&
                      await IsCompatibleRetainedPullAsync(
                          existing, incoming, file, local, cancellationToken,
                          IsDeliveredPendingLayoutUpdate(existing, incoming, local, response.Data!), ownership)
                    : incoming.Confirmations.Count == 0 && !HasLocalPendingChange(local, documentId) &&
                      await MatchesSigningFileAsync(existing.WorkingCopyPath, file.ContentHash, file.SizeBytes, ownership, cancellationToken) &&
                      await MatchesSigningFileAsync(existing.UnsignedCopyPath, file.TemplateHash, file.TemplateBytes, ownership, cancellationToken);
                if (!safeToReplace)
                    throw new StoreConflictException("The document changed on the PC. Return to the department list and sync before signing.");
                // Local file paths and the delivery-pending flag are kept; every other field comes
                // from the PC.
                updated = incoming with { WorkingCopyPath = existing.WorkingCopyPath, UnsignedCopyPath = existing.UnsignedCopyPath, SignedCopyPath = existing.SignedCopyPath, OutputDeliveryPending = existing.OutputDeliveryPending };
                // Last cancellation and quarantine checks before the store is written.
                cancellationToken.ThrowIfCancellationRequested();
                ThrowIfWorkspaceQuarantined();
                // Swaps only the row with this id, merges delivery receipts with the peer's, and
                // applies the workspace settings carried in the response.
                await store.SaveAsync(WorkspaceSettingsUpdate.Apply(local with { Documents = local.Documents.Select(row => row.Id == documentId ? updated : row).ToArray(), DeliveryReceipts = DeliveryReceiptPolicy.Merge(local.DeliveryReceipts, response.Data!.DeliveryReceipts) }, response.Data!), cancellationToken);
                RecordPeerSync();
            }
            catch (Exception caught)
            {
                // Captured rather than thrown so the ownership and the settings gate are released
                // first.
                error = caught;
            }
            finally
            {
                if (ownership is not null) await ownership.DisposeAsync();
                _workspaceSettingsGate.Release();
            }
            if (error is not null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
            return updated;
        }
        finally
        {
            _clientPullGate.Release();
        }
    }

    /// <summary>
    /// Loads the local store under asset ownership and looks up the document named by the upload
    /// request's binding, falling back to the upload binding, then Guid.Empty. It hands the row, or
    /// null if none matches, to the department access check.
    /// </summary>
    private async Task ValidateAssetAccessAsync(
        LanSyncRequest request, CancellationToken cancellationToken)
    {
        DocumentAssetTransaction.Ownership? ownership = null;
        Exception? error = null;
        try
        {
            ownership = await _store.AcquireAssetOwnershipAsync(cancellationToken).ConfigureAwait(false);
            var local = await _store.WithAssetOwnership(ownership).LoadAsync(cancellationToken)
                .ConfigureAwait(false);
            var documentId = request.UploadRequest?.Binding.DocumentId ??
                request.UploadBinding?.DocumentId ?? Guid.Empty;
            var requested = local.Documents.SingleOrDefault(
                document => document.Id == documentId);
            await RequireDepartmentAccessAsync(
                request, local, requested, ownership, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception caught)
        {
            // Held until ownership is disposed, then rethrown with its original stack.
            error = caught;
        }
        finally
        {
            if (ownership is not null) await ownership.DisposeAsync();
        }
        if (error is not null)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
    }

    private async Task<LanInvitationProofRecoveryResponse> SendProofRecoveryAsync(
        LanInvitationSavedProofAttempt attempt, bool cancel, CancellationToken token)
    {
        RequireRecoveryDevice(attempt);
        // The proof field starts blank. It is filled in below by a copy holding a MAC computed
        // over this request under the saved device key with the "client" label.
        var request = new LanInvitationProofRecoveryRequest(
            LanInvitationOriginalProofReference.From(attempt.Proof, attempt.Challenge.Hello.DeviceId),
            attempt.Challenge.Hello.DeviceId,
            attempt.Challenge.Hello.ClientNonce,
            attempt.Challenge.CertificateFingerprint,
            LanInvitationBootstrapCrypto.RandomSecret(),
            cancel,
            "");
        request = request with
        {
            ClientProof = LanInvitationProofRecoveryCrypto.Mac(
                attempt.Proof.DeviceKey, request, "client")
        };
        try
        {
            var exchange = await SendInvitationFrameAsync(attempt.Endpoint,
                    request.CertificateFingerprint, new LanInvitationRequest
                    {
                        Command = "invitation-proof-recover",
                        ProofRecovery = request
                    }, token)
                .ConfigureAwait(false);
            // Confirms the reply answers this command over the expected certificate before its
            // fields are read.
            RequireCancellationExchange(exchange, "invitation-proof-recover", request.CertificateFingerprint);
            var response = exchange.Response.ProofRecovery;
            var pending = response.Pending;
            // Rejects the reply unless it echoes the recovery nonce and reports exactly one of
            // cancelled or pending. A cancel request must come back cancelled, and the server MAC
            // must verify over the request, the outcome and the server time.
            if (response.RecoveryNonce != request.RecoveryNonce
                || response.Cancelled == (pending is not null) || (cancel && !response.Cancelled)
                || !LanPairingInvitationCrypto.EqualHash(
                    response.ServerProof,
                    LanInvitationProofRecoveryCrypto.Mac(
                        attempt.Proof.DeviceKey, request, "server", pending, response.Cancelled,
                        exchange.Response.ServerUtcTime)))
                throw new LanPairingInvitationRejectedException();
            if (pending is not null)
            {
                // A returned pending proof must match the saved invitation, challenge, device and
                // observed certificate pin. Both of its times must be UTC, exactly one invitation
                // lifetime apart, proved no later than the server time and not yet expired.
                LanPairingInvitationCrypto.ValidateId(pending.PendingId);
                LanPairingInvitationCrypto.ValidateHash(pending.BootstrapTicket);
                if (pending.InvitationId != attempt.Proof.InvitationId
                    || pending.ChallengeId != attempt.Proof.ChallengeId
                    || pending.DeviceId != request.DeviceId
                    || !LanSecurity.KeysMatch(pending.CertificateFingerprint, exchange.ObservedPin)
                    || pending.ProvedAt.Offset != TimeSpan.Zero
                    || pending.ExpiresAt.Offset != TimeSpan.Zero
                    || pending.ExpiresAt - pending.ProvedAt
                        != LanPairingInvitationStore.InvitationLifetime
                    || pending.ProvedAt > exchange.Response.ServerUtcTime
                    || pending.ExpiresAt <= exchange.Response.ServerUtcTime)
                    throw new LanPairingInvitationRejectedException();
            }
            return response;
        }
        catch (LanInvitationRemoteUnavailableException)
        {
            // Already the unavailable type, so it passes through without being wrapped again.
            throw;
        }
        catch (Exception caught) when (caught is IOException or SocketException or TimeoutException)
        {
            // If the I/O failure came from cancellation, the caller sees the cancellation instead
            // of an unavailable remote.
            token.ThrowIfCancellationRequested();
            throw new LanInvitationRemoteUnavailableException(caught);
        }
    }
}
