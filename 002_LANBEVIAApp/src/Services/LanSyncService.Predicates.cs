/*
 * Holds the checks used by the LAN sync service. Some compare a stored document with a local
 * snapshot through their JSON forms, some test files against an expected hash and length, and some
 * match queue items and delivery receipts to a request. EndpointRace probes candidate endpoints of
 * a paired PC at the same time. Its probes share a deadline token, a semaphore that caps
 * concurrent probes, a completion source that the first verified probe fills, and a queue that
 * collects failures. Discovery runs beside the probes and probes only an endpoint that is not
 * excluded and not already scheduled.
 */
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace LANBEVIA.App.Services;

public sealed partial class LanSyncService : IReceiptedSyncTransport, ISyncTransport, IRecurringSyncTransport, IAsyncDisposable
{
    private async Task EnsureDocumentUnchangedAsync(string conflictScope, LANBEVIADocument local, CancellationToken cancellationToken)
    {
        LANBEVIADataSet data = await _store.LoadAsync(cancellationToken);
        // Both the connection scope and the stored copy must match. If the document is no longer
        // stored, FirstOrDefault yields null, which serializes to "null" and so differs from any
        // local document.
        if (conflictScope != PeerCertificateFingerprint || JsonSerializer.Serialize(data.Documents.FirstOrDefault((LANBEVIADocument item) => item.Id == local.Id), JsonOptions) != JsonSerializer.Serialize(local, JsonOptions))
        {
            throw new IOException("The document or sync connection changed. Retry sync.");
        }
    }

    private async Task<bool> FileMatchesAsync(string path, string hash, long length, bool requireIdentity, DocumentAssetTransaction.Ownership participant, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // With requireIdentity set, the hash must pass IsValidDeviceKey and the length must be
        // positive. Without it, an empty hash or a length of zero or less acts as a wildcard
        // below.
        if (!File.Exists(path) || requireIdentity && (!LanSecurity.IsValidDeviceKey(hash) || length <= 0L))
        {
            return false;
        }

        try
        {
            FileIdentity identity = await FileIdentityAsync(path, cancellationToken, participant);
            cancellationToken.ThrowIfCancellationRequested();
            // For example, with hash "" and length 0 this returns true for any existing file whose
            // identity can be read.
            return (string.IsNullOrEmpty(hash) || string.Equals(identity.Hash, hash, StringComparison.OrdinalIgnoreCase)) && (length <= 0L || identity.Length == length);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // I/O and access errors count as a mismatch. Other exceptions, cancellation among
            // them, propagate.
            return false;
        }
    }

    private static bool IsOpenSignedItem(SyncQueueItem item, LANBEVIADocument local)
    {
        // An item is open when it is not yet Synced. Here it must also be a signed operation for
        // this document.
        return item.DocumentId == local.Id && item.Operation == "signed" && item.State != SyncState.Synced;
    }

    private static bool HasSavedPcReceipt(SyncDeliveryReceipt[] receipts, LANBEVIADocument local, Guid id, string hash, long size)
    {
        // A receipt proves delivery only if it has an OutputSavedAt time and its size and
        // case-insensitive hash equal those of the queued payload.
        return receipts.Any((SyncDeliveryReceipt receipt) =>
            receipt.DocumentId == local.Id
            && receipt.QueueItemId == id
            && receipt.Destination == "PC"
            && receipt.OutputSavedAt.HasValue
            && receipt.SizeBytes == size
            && string.Equals(receipt.PayloadHash, hash, StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsOpenItem(SyncQueueItem item, LANBEVIADocument local)
    {
        return item.DocumentId == local.Id && item.State != SyncState.Synced;
    }

    private static bool IsSavedSignedItem(SyncQueueItem item, SyncDeliveryReceipt[] receipts, LANBEVIADocument local)
    {
        // Checks the item's own payload hash and size, so a receipt for an earlier payload of the
        // same item does not count.
        return item.Operation == "signed" && HasSavedPcReceipt(receipts, local, item.Id, item.PayloadHash, item.PayloadSizeBytes);
    }

    private static bool IsRequestDocument(LANBEVIADocument document, LanSyncRequest request)
    {
        return document.Id == request.Document.Id;
    }

    private static bool IsPcReceiptForRequest(SyncDeliveryReceipt receipt, LanSyncRequest request)
    {
        return receipt.QueueItemId == request.QueueItem.Id && receipt.Destination == "PC";
    }

    private static bool IsConfirmationMissingFromRequest(SignatureConfirmation c, LanSyncRequest request)
    {
        // A confirmation with the same Id but different content counts as missing, because the
        // whole serialized form must match.
        return !request.Document.Confirmations.Any((SignatureConfirmation incoming) =>
            incoming.Id == c.Id && JsonSerializer.Serialize(incoming, JsonOptions) == JsonSerializer.Serialize(c, JsonOptions));
    }

    private static bool IsConfirmationUnchanged(SignatureConfirmation incoming, LANBEVIADocument existing)
    {
        // Same comparison as above, run against confirmations already stored on the existing
        // document.
        return existing.Confirmations.Any((SignatureConfirmation current) =>
            current.Id == incoming.Id && JsonSerializer.Serialize(current, JsonOptions) == JsonSerializer.Serialize(incoming, JsonOptions));
    }

    private static bool IsConfirmationInRequest(SignatureConfirmation current, LanSyncRequest request)
    {
        return request.Document.Confirmations.Any((SignatureConfirmation incoming) =>
            current.Id == incoming.Id && JsonSerializer.Serialize(current, JsonOptions) == JsonSerializer.Serialize(incoming, JsonOptions));
    }

    private static bool ShouldKeepQueueItem(SyncQueueItem item, LanSyncRequest request, bool historicalRevision)
    {
        // The request's own queue item is always dropped. Any other item is dropped only when the
        // revision is not historical, the request's document has recurrence enabled, and the item
        // is an unsynced signed item of that document. An item that is already Synced is always
        // kept.
        return item.Id != request.QueueItem.Id
            && (historicalRevision
                || !request.Document.RecurrenceEnabled
                || item.DocumentId != request.Document.Id
                || item.Operation != "signed"
                || item.State == SyncState.Synced);
    }

    private static bool TryRepairLegacySignedPdf(string signedPath, string workingPath, LANBEVIADocument document, DateTimeOffset signedAt)
    {
        return LegacySignedPdfRepair.TryRepair(signedPath, workingPath, document, signedAt);
    }

    private static bool HasDocumentId(LANBEVIADocument document, Guid id)
    {
        return document.Id == id;
    }

    private async Task<IReadOnlyList<LanGuidedDocumentTarget>> LoadGuidedTargetsAsync(LanGuidedApprovedPeer peer, CancellationToken ct)
    {
        // The peer is checked again after the pull, so a peer whose approval lapsed while pulling
        // is not used.
        await ReverifyGuidedPeerAsync(peer, ct).ConfigureAwait(false);
        LanSyncService stage = RequireGuidedPeer(peer).Stage;
        await stage.PullFromPeerAsync(ct).ConfigureAwait(false);
        RequireGuidedPeer(peer);
        // Ownership stays held until the method returns. ToArray forces the targets to be built
        // while the data and ownership are still current.
        await using DocumentAssetTransaction.Ownership ownership = await stage._store.AcquireAssetOwnershipAsync(ct).ConfigureAwait(false);
        LANBEVIADataSet data = await stage._store.WithAssetOwnership(ownership).LoadAsync(ct).ConfigureAwait(false);
        // Only publications bound to this device id whose PC fingerprint matches the peer's
        // certificate become targets.
        return stage._peerPublications
            .Where((LanPublicationAssignment assignment) =>
                assignment.Binding.DeviceId == peer.DeviceId
                && LanSecurity.KeysMatch(assignment.Binding.PcCertificateFingerprint, peer.CertificateFingerprint))
            .Select((LanPublicationAssignment assignment) => CreateGuidedDocumentTargetFromData(data, assignment))
            .ToArray();
    }

    /// <summary>
    /// Every probe shares these fields. The caller must set them before starting any probe.
    /// </summary>
    private sealed class EndpointRace
    {
        public CancellationTokenSource deadline;
        public SemaphoreSlim slots;
        public LanSyncService owner;
        public LanSyncRequest health;
        public LanSyncRequest request;
        public TaskCompletionSource<(string, LanSyncResponse)> winner;
        public ConcurrentQueue<Exception> errors;
        public IReadOnlyList<string> endpoints;
        public string excludedEndpoint;
        public string[] scheduled;

        internal async Task ProbeAsync(string endpoint, bool preferred)
        {
            try
            {
                if (!preferred)
                {
                    // A non-preferred endpoint waits 100 ms, which gives the preferred endpoint a
                    // head start.
                    await Task.Delay(100, deadline.Token);
                }

                // The slot is released in the finally block only after it has been acquired. A
                // wait cancelled by the deadline therefore releases nothing.
                await slots.WaitAsync(deadline.Token);
                try
                {
                    using CancellationTokenSource attempt = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token);
                    // Each probe gets at most 1.5 seconds, and the shared deadline still applies.
                    attempt.CancelAfter(TimeSpan.FromSeconds(1.5));
                    LanSyncResponse response;
                    try
                    {
                        response = await owner.SendWithObservationAsync(endpoint, health, attempt.Token);
                    }
                    catch (OperationCanceledException) when (!deadline.IsCancellationRequested)
                    {
                        // Only the per-probe timer firing leads here. When the deadline itself is
                        // cancelled, that cancellation falls through to the silent catch below.
                        throw new TimeoutException("PC connection check timed out at " + endpoint + ".");
                    }

                    if (!LanSecurity.KeysMatch(request.CertificateFingerprint, response.ObservedCertificateFingerprint))
                    {
                        // The certificate actually observed must match the pinned fingerprint, or
                        // the response is rejected even though it arrived.
                        throw new LanPinMismatchException("The PC identity does not match the paired PC.", null);
                    }

                    owner.EnsureCurrentPeer(request, deadline.Token);
                    // The peer is confirmed as current before the result is offered. TrySetResult
                    // keeps the first winner and ignores later successes.
                    winner.TrySetResult((endpoint, response));
                }
                finally
                {
                    slots.Release();
                }
            }
            catch (OperationCanceledException) when (deadline.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // Every failure except deadline cancellation is queued, so the caller can report
                // why all endpoints failed.
                errors.Enqueue(ex);
            }
        }

        internal async Task DiscoverAsync()
        {
            try
            {
                if (endpoints.Count > 0)
                {
                    // When known endpoints exist, discovery waits 250 ms and lets them answer
                    // first.
                    await Task.Delay(250, deadline.Token);
                }

                LanDiscoveryResult discovered = await owner._discoverPeer(TimeSpan.FromSeconds(2), deadline.Token, request.CertificateFingerprint);
                if (discovered is not null
                    && LanSecurity.KeysMatch(request.CertificateFingerprint, discovered.CertificateFingerprint)
                    && !string.Equals(discovered.Endpoint, excludedEndpoint, StringComparison.OrdinalIgnoreCase)
                    && !scheduled.Contains(discovered.Endpoint, StringComparer.OrdinalIgnoreCase))
                {
                    // A newly discovered endpoint is probed as preferred, so it skips the 100 ms
                    // delay.
                    await ProbeAsync(discovered.Endpoint, true);
                }
            }
            catch (OperationCanceledException) when (deadline.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                errors.Enqueue(ex);
            }
        }

        internal Task ProbeAt(string endpoint, int index)
        {
            // Only the first scheduled endpoint is preferred.
            return ProbeAsync(endpoint, index == 0);
        }
    }
}
