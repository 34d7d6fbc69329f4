/*
 * Turns a recurring-task submission into a sync queue entry whose hash and size are taken from its
 * frozen JSON form, and checks a queued entry against a fresh rebuild.
 */
using System.Security.Cryptography;
using System.Text.Json;
using LANBEVIA.Core.Models;

namespace LANBEVIA.Core.Sync;

public static class RecurringDeliveryQueue
{
    public const string Operation = "recurring-field";

    public static SyncQueueItem Create(RecurringTaskSubmission submission, Guid documentId)
    {
        // Checked area Ids are deduplicated and sorted, so the same set in any order gives one
        // hash.
        var frozen = Services.RecurringSubmissionPolicy.Freeze(submission) with
        {
            Confirmation = submission.Confirmation with
            {
                CheckedAreaIds = submission.Confirmation.CheckedAreaIds.Distinct().Order().ToArray()
            }
        };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(frozen);
        // SHA-256 as uppercase hex, 64 characters.
        var hash = Convert.ToHexString(SHA256.HashData(bytes));
        return new SyncQueueItem
        {
            Id = submission.Id,
            DocumentId = documentId,
            Operation = Operation,
            PayloadHash = hash,
            PayloadSizeBytes = bytes.Length,
            CreatedAt = submission.Confirmation.ConfirmedAt
        };
    }

    public static void Verify(SyncQueueItem item, RecurringTaskSubmission submission, Guid documentId)
    {
        var expected = Create(submission, documentId);
        // Any field differing from the rebuild, or a non-empty payload path, rejects the entry.
        if (item.Id != expected.Id ||
            item.DocumentId != expected.DocumentId ||
            item.Operation != Operation ||
            item.PayloadHash != expected.PayloadHash ||
            item.PayloadSizeBytes != expected.PayloadSizeBytes ||
            item.PayloadPath != "")
            throw new InvalidOperationException("The queued task no longer matches its captured submission.");
    }
}
