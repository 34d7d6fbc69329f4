/*
 * Builds, checks and merges delivery receipts for queued sync payloads. A receipt for a file is
 * made by hashing the file with SHA-256 and recording its length. It is then verified against the
 * queue item's document, item id, hash, size and destination. Merging keeps one receipt for each
 * queue item and destination pair.
 */
using LANBEVIA.Core.Models;
using System.Security.Cryptography;

namespace LANBEVIA.Core.Sync;

public static class DeliveryReceiptPolicy
{
    public static void Verify(SyncDeliveryReceipt receipt, SyncQueueItem item)
    {
        if (receipt.DocumentId != item.DocumentId ||
            receipt.QueueItemId != item.Id ||
            !string.Equals(receipt.PayloadHash, item.PayloadHash, StringComparison.OrdinalIgnoreCase) ||
            receipt.SizeBytes != item.PayloadSizeBytes ||
            string.IsNullOrWhiteSpace(receipt.Destination))
        {
            // A mismatch throws instead of returning false, so callers treat it as a failed
            // delivery.
            throw new IOException("Delivery acknowledgement does not match the signed file. Retry sync.");
        }
    }

    public static async Task<SyncDeliveryReceipt> ForFileAsync(
        SyncQueueItem item,
        string path,
        string destination,
        bool outputSaved,
        CancellationToken token = default)
    {
        await using var stream = File.OpenRead(path);
        var receipt = new SyncDeliveryReceipt
        {
            DocumentId = item.DocumentId,
            QueueItemId = item.Id,
            PayloadHash = Convert.ToHexString(await SHA256.HashDataAsync(stream, token)),
            SizeBytes = stream.Length,
            Destination = destination,
            OutputSavedAt = outputSaved ? DateTimeOffset.UtcNow : null
        };
        Verify(receipt, item);
        return receipt;
    }

    public static IReadOnlyList<SyncDeliveryReceipt> Merge(
        IEnumerable<SyncDeliveryReceipt> local,
        IEnumerable<SyncDeliveryReceipt> remote)
    {
        return local.Concat(remote)
            .GroupBy(receipt => (receipt.QueueItemId, receipt.Destination))
            .Select(group => group
                .OrderByDescending(receipt => receipt.OutputSavedAt ?? receipt.ReceivedAt)
                .First())
            .ToArray();
    }
}
