/*
 * Moves queued sync items from the local JSON store to a transport and records the outcome of each
 * on the queue. A one-permit semaphore serializes flushing, retries, connection-recovery resets
 * and caller-supplied exclusive work; compaction and pruning do not take it. A flush loads the
 * store, compacts the queue, drops items whose document is a private draft, and pushes each
 * remaining item through a recurring, receipted or plain transport call. With a batch transport,
 * progress is saved once when the batch ends, and newly synced items are rolled back if batch
 * completion fails or is cancelled. Otherwise progress is saved after each success.
 */
using System.Security.Cryptography;
using System.Text.Json;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.Core.Sync;

public sealed class OfflineSyncOrchestrator
{
    /// <summary>
    /// Single permit shared by flush, RunExclusiveAsync, recovery reset and both retry methods, so
    /// none of them interleave their load-modify-save with another.
    /// </summary>
    private readonly SemaphoreSlim _flushGate = new(1, 1);
    private readonly JsonDocumentStore _store;
    private readonly INetworkStatus _networkStatus;
    private readonly ISyncTransport _transport;

    public OfflineSyncOrchestrator(
        JsonDocumentStore store,
        INetworkStatus networkStatus,
        ISyncTransport transport)
    {
        _store = store;
        _networkStatus = networkStatus;
        _transport = transport;
    }

    public async Task<int> FlushPendingAsync(CancellationToken cancellationToken = default)
    {
        // A zero timeout makes a concurrent flush return 0 at once instead of queueing behind the
        // running one.
        if (!await _flushGate.WaitAsync(0, cancellationToken))
        {
            return 0;
        }

        try
        {
            return await FlushPendingCoreAsync(cancellationToken);
        }
        finally
        {
            _flushGate.Release();
        }
    }

    /// <summary>
    /// Unlike a flush, this waits for the gate, so the operation never overlaps a flush or retry;
    /// its exceptions propagate after the permit is released.
    /// </summary>
    public async Task RunExclusiveAsync(
        Func<CancellationToken, Task> operation,
        CancellationToken cancellationToken = default)
    {
        await _flushGate.WaitAsync(cancellationToken);
        try
        {
            await operation(cancellationToken);
        }
        finally
        {
            _flushGate.Release();
        }
    }

    public async Task<int> ResumeAfterConnectionRecoveryAsync(
        CancellationToken cancellationToken = default)
    {
        await _flushGate.WaitAsync(cancellationToken);
        try
        {
            // Loading and saving go through an ownership-bound view of the store; the ownership is
            // disposed before the gate is released.
            await using var ownership =
                await _store.AcquireAssetOwnershipAsync(cancellationToken);
            var owned = _store.WithAssetOwnership(ownership);
            var data = await owned.LoadAsync(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            var changed = 0;
            var now = DateTimeOffset.UtcNow;
            // Only Failed items flagged for recovery become Pending, and the flag is cleared, so a
            // second call changes nothing until a flush fails them again; ToArray runs the lambda,
            // and with it the counter, before changed is read.
            var queue = data.SyncQueue.Select(item =>
            {
                if (item.State != SyncState.Failed || !item.RetryOnConnectionRecovery)
                    return item;
                changed++;
                return item with
                {
                    State = SyncState.Pending,
                    RetryOnConnectionRecovery = false,
                    LastError = "",
                    UpdatedAt = now
                };
            }).ToArray();
            if (changed > 0)
                await owned.SaveAsync(data with { SyncQueue = queue }, cancellationToken);
            return changed;
        }
        finally
        {
            _flushGate.Release();
        }
    }

    private async Task<int> FlushPendingCoreAsync(CancellationToken cancellationToken)
    {
        // When offline, nothing is loaded or saved.
        if (!_networkStatus.IsOnline)
        {
            return 0;
        }

        var data = await _store.LoadAsync(cancellationToken);
        // Document Ids must be unique, because ToDictionary throws on a duplicate key.
        var documents = data.Documents.ToDictionary(document => document.Id);
        // Items with no matching document stay in, since recurring items need none; Failed sorts
        // after everything else, then by creation time, e.g. Pending 10:05, Failed 10:00, Pending
        // 10:10 runs as 10:05, 10:10, 10:00.
        var queue = CompactQueue(data.SyncQueue)
            .Where(item => !documents.TryGetValue(item.DocumentId, out var document) ||
                !document.IsPrivateDraft)
            .OrderBy(item => item.State == SyncState.Failed ? 1 : 0)
            .ThenBy(item => item.CreatedAt)
            .ToList();
        // Attempt counts before this run, used to restore items when an unacknowledged batch is
        // rolled back.
        var originalAttempts = queue.ToDictionary(item => item.Id, item => item.Attempts);
        var receipts = data.DeliveryReceipts.ToList();
        // Ids from the uncompacted queue, handed to every progress save together with the working
        // list.
        var originalIds = data.SyncQueue.Select(item => item.Id).ToHashSet();
        var synced = 0;
        var newlySynced = new HashSet<Guid>();
        // Keys of payloads already delivered; a later import or signed item with the same key is
        // marked synced without a push.
        var completedPayloads = queue
            .Where(item => item.State == SyncState.Synced && !string.IsNullOrWhiteSpace(item.PayloadHash))
            .Select(DuplicateKey)
            .ToHashSet(StringComparer.Ordinal);
        var batchTransport = _transport as IBatchSyncTransport;
        // Without a batch transport nothing needs acknowledging, so the collected receipts are
        // always saved.
        var batchAcknowledged = batchTransport is null;
        // When a batch has any Pending item, Failed items wait for a later run instead of joining
        // the batch.
        var publishFreshBatch = batchTransport is not null &&
            queue.Any(item => item.State == SyncState.Pending);
        // This runs before the try, so if it throws, the finally that saves progress never runs.
        if (batchTransport is not null)
            await batchTransport.BeginBatchAsync(cancellationToken);

        try
        {
        // One timestamp for all backoff checks in this pass; state changes stamp their own time.
        var now = DateTimeOffset.UtcNow;
        for (var index = 0; index < queue.Count; index++)
        {
            var item = queue[index];
            cancellationToken.ThrowIfCancellationRequested();
            // A Failed item last updated at T is skipped until T plus the backoff for its attempt
            // count has passed.
            if (item.State == SyncState.Synced ||
                (publishFreshBatch && item.State == SyncState.Failed) ||
                item.State == SyncState.Failed && item.UpdatedAt.Add(SyncDiagnosticsService.BackoffDelay(item.Attempts)) > now)
                continue;
            // The shortcut applies only to import or signed items without a signing snapshot, and
            // never to signed items with a 64-character hash, which go the receipted way; Attempts
            // is left unchanged and synced is not increased.
            if (item.SigningSnapshot is null && item.Operation is "import" or "signed" &&
                !(item.Operation == "signed" && item.PayloadHash.Length == 64) &&
                !string.IsNullOrWhiteSpace(item.PayloadHash) &&
                completedPayloads.Contains(DuplicateKey(item)))
            {
                queue[index] = item with
                {
                    State = SyncState.Synced,
                    RetryOnConnectionRecovery = false,
                    LastError = "",
                    UpdatedAt = DateTimeOffset.UtcNow
                };
                // Recorded so a batch rollback also returns a shortcut item to Pending.
                newlySynced.Add(item.Id);
                continue;
            }
            documents.TryGetValue(item.DocumentId, out var document);
            // A missing document fails the item without the recovery flag, so only a manual retry
            // resets it; Attempts grows, lengthening the backoff.
            if (document is null && item.Operation != "recurring-field")
            {
                queue[index] = item with
                {
                    State = SyncState.Failed,
                    RetryOnConnectionRecovery = false,
                    LastError = "Document not found.",
                    Attempts = item.Attempts + 1,
                    UpdatedAt = DateTimeOffset.UtcNow
                };
                continue;
            }

            try
            {
                queue[index] = item with { State = SyncState.InProgress, UpdatedAt = DateTimeOffset.UtcNow };
                // For recurring items the document may be null, and that branch never uses
                // uploadDocument.
                var uploadDocument = item.Operation == "signed"
                    ? QueuedSigningSnapshot.ProjectDocument(document!, item)
                    : document!;
                if (item.Operation == "recurring-field")
                {
                    // A recurring item shares its Id with its submission; the Single calls throw
                    // when the occurrence is missing or duplicated, and the catch below marks the
                    // item Failed.
                    var submission = data.RecurringTaskSubmissions.SingleOrDefault(value => value.Id == item.Id)
                        ?? throw new InvalidOperationException("The captured task is missing. Its delivery entry is retained.");
                    var occurrence = data.RecurringTaskOccurrences
                        .Single(value => value.Id == submission.OccurrenceId);
                    var definition = RecurringTaskWorkflowService
                        .DefinitionFor(data, occurrence);
                    var template = RecurringTaskWorkflowService
                        .TemplateFor(data, occurrence, definition);
                    // The queue entry must still hash to the submission with the template Id as
                    // its document Id.
                    RecurringDeliveryQueue.Verify(item, submission, template.Id);
                    if (_transport is not IRecurringSyncTransport recurringTransport)
                        throw new InvalidOperationException("Update the paired PC to receive recurring tasks.");
                    var acknowledgement = await recurringTransport.PushRecurringAsync(
                        submission,
                        occurrence,
                        cancellationToken);
                    // Cancellation after the push stops the acknowledgement from being applied.
                    cancellationToken.ThrowIfCancellationRequested();
                    RecurringDeliveryReceiptPolicy.Verify(
                        submission,
                        occurrence,
                        acknowledgement);
                    await RecurringDeliveryReceiptPolicy.ApplyAsync(_store, acknowledgement, cancellationToken);
                }
                else if (item.Operation == "signed" && item.PayloadHash.Length == 64 &&
                    _transport is IReceiptedSyncTransport receiptTransport)
                {
                    var receipt = await receiptTransport.PushWithReceiptAsync(
                        uploadDocument,
                        item,
                        cancellationToken);
                    // A receipt that fails verification throws before it is kept, so the item ends
                    // Failed.
                    DeliveryReceiptPolicy.Verify(receipt, item);
                    receipts.Add(receipt);
                }
                else
                    await _transport.PushAsync(uploadDocument, item, cancellationToken);
                queue[index] = item with
                {
                    State = SyncState.Synced,
                    RetryOnConnectionRecovery = false,
                    Attempts = item.Attempts + 1,
                    LastError = "",
                    UpdatedAt = DateTimeOffset.UtcNow
                };
                // Adding the key lets a later identical payload in this same pass take the
                // shortcut.
                if (!string.IsNullOrWhiteSpace(item.PayloadHash))
                    completedPayloads.Add(DuplicateKey(item));
                synced++;
                newlySynced.Add(item.Id);
                // Per-item saves only without a batch; batch runs persist once, in the finally.
                if (batchTransport is null)
                    await _store.SaveSyncProgressAsync(queue, originalIds, cancellationToken, receipts);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Cancellation of this run's token returns the item to Pending with Attempts
                // unchanged; a cancellation from elsewhere falls to the general catch and counts
                // as a failure.
                queue[index] = item with
                {
                    State = SyncState.Pending,
                    RetryOnConnectionRecovery = false
                };
                throw;
            }
            catch (Exception exception)
            {
                // Only SyncTransportUnavailableException sets the recovery flag that
                // ResumeAfterConnectionRecoveryAsync later resets.
                queue[index] = item with
                {
                    State = SyncState.Failed,
                    RetryOnConnectionRecovery = exception is SyncTransportUnavailableException,
                    Attempts = item.Attempts + 1,
                    LastError = exception.Message,
                    UpdatedAt = DateTimeOffset.UtcNow
                };
            }
        }
        }
        finally
        {
            // Cancellation of a batch run returns every newly synced item to Pending with its
            // pre-run attempt count.
            if (batchTransport is not null && cancellationToken.IsCancellationRequested)
            {
                for (var index = 0; index < queue.Count; index++)
                    if (newlySynced.Contains(queue[index].Id))
                        queue[index] = queue[index] with
                        {
                            State = SyncState.Pending,
                            RetryOnConnectionRecovery = false,
                            Attempts = originalAttempts[queue[index].Id],
                            LastError = ""
                        };
            }
            try
            {
                if (batchTransport is not null)
                {
                    // This is still called after cancellation; a cancellation from it or the check
                    // after it lands in the next catch, which rolls the batch back and rethrows.
                    await batchTransport.CompleteBatchAsync(cancellationToken);
                    cancellationToken.ThrowIfCancellationRequested();
                    // Set only here, so receipts gathered in a batch run are saved only once the
                    // batch is acknowledged.
                    batchAcknowledged = true;
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                for (var index = 0; index < queue.Count; index++)
                    if (newlySynced.Contains(queue[index].Id))
                        queue[index] = queue[index] with
                        {
                            State = SyncState.Pending,
                            RetryOnConnectionRecovery = false,
                            Attempts = originalAttempts[queue[index].Id],
                            LastError = ""
                        };
                throw;
            }
            catch (Exception exception)
            {
                // A failed completion marks the batch's newly synced items Failed but keeps their
                // Attempts, already raised for pushed items and unchanged for shortcut items.
                for (var index = 0; index < queue.Count; index++)
                    if (newlySynced.Contains(queue[index].Id))
                        queue[index] = queue[index] with
                        {
                            State = SyncState.Failed,
                            RetryOnConnectionRecovery = exception is SyncTransportUnavailableException,
                            LastError = exception.Message,
                            UpdatedAt = DateTimeOffset.UtcNow
                        };
                throw;
            }
            finally
            {
                // Always saves, with CancellationToken.None so a cancelled run still records its
                // states; without acknowledgement the receipts stored before the run are kept.
                await _store.SaveSyncProgressAsync(
                    queue,
                    originalIds,
                    CancellationToken.None,
                    batchAcknowledged ? receipts : data.DeliveryReceipts);
            }
        }

        // Counts pushed items only, not shortcut ones.
        return synced;
    }

    /// <summary>
    /// Does not take the gate; returns how many entries compaction dropped and saves only when that
    /// is above zero.
    /// </summary>
    public async Task<int> CompactPendingAsync(CancellationToken cancellationToken = default)
    {
        var data = await _store.LoadAsync(cancellationToken);
        var queue = CompactQueue(data.SyncQueue).ToArray();
        var removed = data.SyncQueue.Count - queue.Length;
        if (removed > 0)
            await _store.SaveAsync(data with { SyncQueue = queue }, cancellationToken);
        return removed;
    }

    public async Task<bool> RetryFailedItemAsync(
        Guid itemId,
        CancellationToken cancellationToken = default)
    {
        await _flushGate.WaitAsync(cancellationToken);
        try
        {
            var data = await _store.LoadAsync(cancellationToken);
            // Returns false unless an item with this Id exists and is Failed; only that item is
            // reset.
            if (!data.SyncQueue.Any(item =>
                    item.Id == itemId && item.State == SyncState.Failed))
                return false;
            await _store.SaveAsync(data with
            {
                SyncQueue = data.SyncQueue.Select(item => item.Id != itemId ? item : item with
                {
                    State = SyncState.Pending,
                    RetryOnConnectionRecovery = false,
                    LastError = "",
                    UpdatedAt = DateTimeOffset.UtcNow
                }).ToArray()
            }, cancellationToken);
            return true;
        }
        finally
        {
            _flushGate.Release();
        }
    }

    public async Task<int> RetryFailedAsync(CancellationToken cancellationToken = default)
    {
        await _flushGate.WaitAsync(cancellationToken);
        try
        {
        var data = await _store.LoadAsync(cancellationToken);
        var changed = 0;
        // Resets every Failed item, flagged for recovery or not; ToArray runs the counter before
        // it is read.
        var queue = data.SyncQueue.Select(item =>
        {
            if (item.State != SyncState.Failed)
                return item;
            changed++;
            return item with
            {
                State = SyncState.Pending,
                RetryOnConnectionRecovery = false,
                LastError = "",
                UpdatedAt = DateTimeOffset.UtcNow
            };
        }).ToArray();
        if (changed > 0)
            await _store.SaveAsync(data with { SyncQueue = queue }, cancellationToken);
        return changed;
        }
        finally
        {
            _flushGate.Release();
        }
    }

    /// <summary>
    /// Does not take the gate; saves only when at least one Synced item exists.
    /// </summary>
    public async Task<int> PruneSyncedAsync(CancellationToken cancellationToken = default)
    {
        var data = await _store.LoadAsync(cancellationToken);
        var removed = data.SyncQueue.Count(item => item.State == SyncState.Synced);
        if (removed == 0)
        {
            return 0;
        }

        await _store.SaveAsync(data with
        {
            SyncQueue = data.SyncQueue.Where(item => item.State != SyncState.Synced).ToArray()
        }, cancellationToken);
        return removed;
    }

    /// <summary>
    /// The Guid uses the N format, 32 hex digits without hyphens, and keys are compared ordinally.
    /// </summary>
    private static string DuplicateKey(SyncQueueItem item) =>
        $"{item.DocumentId:N}|{item.Operation}|{item.PayloadHash}";

    /// <summary>
    /// Per compaction key, keeps every Synced item plus the one non-synced item with the latest
    /// UpdatedAt, then CreatedAt; e.g. Synced, Failed at 10:00 and Pending at 10:05 keep Synced and
    /// Pending, in original order.
    /// </summary>
    private static IReadOnlyList<SyncQueueItem> CompactQueue(
        IReadOnlyList<SyncQueueItem> queue)
    {
        var keepIds = new HashSet<Guid>();
        foreach (var group in queue.GroupBy(CompactionKey))
        {
            foreach (var synced in group.Where(item => item.State == SyncState.Synced).ToArray())
                keepIds.Add(synced.Id);
            var latest = group
                .Where(item => item.State != SyncState.Synced)
                .OrderByDescending(item => item.UpdatedAt)
                .ThenByDescending(item => item.CreatedAt)
                .ToArray();
            if (latest.Length > 0)
                keepIds.Add(latest[0].Id);
        }
        return queue.Where(item => keepIds.Contains(item.Id)).ToArray();
    }

    private static string CompactionKey(SyncQueueItem item)
    {
        // Signed snapshot items are keyed by their own Id, so compaction never merges them; other
        // items group by hash, or by payload path when there is no hash.
        if (item.SigningSnapshot is not null ||
            (item.Operation == "signed" && item.PayloadHash.Length == 64))
            return $"signed-snapshot|{item.Id:N}";
        if (!string.IsNullOrWhiteSpace(item.PayloadHash))
            return $"{item.DocumentId:N}|{item.Operation}|{item.PayloadHash}";
        return $"{item.DocumentId:N}|{item.Operation}|{item.PayloadPath}";
    }

}
