/*
 * Defines the contracts for pushing a queued document to a sync target. A base push has optional
 * extensions that return a delivery receipt, bracket pushes in a batch, or push recurring task
 * submissions for an acknowledgement.
 */
using LANBEVIA.Core.Models;

namespace LANBEVIA.Core.Sync;

public interface ISyncTransport
{
    Task PushAsync(LANBEVIADocument document, SyncQueueItem item, CancellationToken cancellationToken = default);
}

public enum BackgroundQueueResult
{
    Deferred,
    Complete,
    Retry
}

public interface IReceiptedSyncTransport : ISyncTransport
{
    Task<SyncDeliveryReceipt> PushWithReceiptAsync(LANBEVIADocument document, SyncQueueItem item, CancellationToken cancellationToken = default);
}

/// <summary>
/// Each extension derives from ISyncTransport, so a caller holding the base type can test for an
/// extension with a type check.
/// </summary>
public interface IBatchSyncTransport : ISyncTransport
{
    Task BeginBatchAsync(CancellationToken cancellationToken = default);

    Task CompleteBatchAsync(CancellationToken cancellationToken = default);
}

public interface IRecurringSyncTransport : ISyncTransport
{
    Task<RecurringDeliveryAcknowledgement> PushRecurringAsync(RecurringTaskSubmission submission, RecurringTaskOccurrence occurrence, CancellationToken cancellationToken = default);
}
