/*
 * Forwards the Core's sync transport calls to the LAN sync service. Document pushes, receipted
 * pushes and recurring-task pushes pass straight through with their cancellation token, while the
 * batch begin and complete hooks finish at once without doing anything.
 */
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Sync;

namespace LANBEVIA.App.Services;

/// <summary>
/// Adapts the LAN sync service to the Core's sync transport interfaces.
/// </summary>
public sealed class CustomerSyncTransport : IBatchSyncTransport, IReceiptedSyncTransport, IRecurringSyncTransport
{
    private readonly LanSyncService _lanSync;

    public CustomerSyncTransport(LanSyncService lanSync, CloudSyncService cloudSync)
    {
        _lanSync = lanSync;
    }

    public Task PushAsync(LANBEVIADocument document, SyncQueueItem item, CancellationToken cancellationToken = default)
    {
        return _lanSync.PushAsync(document, item, cancellationToken);
    }

    /// <summary>
    /// Batch boundaries need no work here, so callers may start and finish batches without side
    /// effects.
    /// </summary>
    public Task BeginBatchAsync(CancellationToken cancellationToken = default)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// The receipt, which may be null, is returned from the LAN service unchanged.
    /// </summary>
    public Task<SyncDeliveryReceipt?> PushWithReceiptAsync(LANBEVIADocument document, SyncQueueItem item, CancellationToken cancellationToken = default)
    {
        return _lanSync.PushWithReceiptAsync(document, item, cancellationToken);
    }

    public Task CompleteBatchAsync(CancellationToken cancellationToken = default)
    {
        return Task.CompletedTask;
    }

    public Task<RecurringDeliveryAcknowledgement?> PushRecurringAsync(RecurringTaskSubmission submission, RecurringTaskOccurrence occurrence, CancellationToken cancellationToken = default)
    {
        return _lanSync.PushRecurringAsync(submission, occurrence, cancellationToken);
    }
}
