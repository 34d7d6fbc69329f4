/*
 * Checks a PC delivery reply against the local capture, records it in the store, and tells whether
 * a capture has a matching saved week. ApplyAsync loads the data set under asset ownership, runs
 * Verify, then merges proof, receipts and decision in one save. Verify and IsReceived share
 * IsValidProof and Matches, so a receipt counts only when revision, hash and the included list
 * agree.
 */
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.Core.Services;

public static class RecurringDeliveryReceiptPolicy
{
    public static void Verify(
        RecurringTaskSubmission submission,
        RecurringTaskOccurrence occurrence,
        RecurringDeliveryAcknowledgement? acknowledgement)
    {
        // The reply must name this submission and its occurrence, and the submission's template
        // revision must equal the revision in the occurrence's week key.
        if (acknowledgement is null ||
            acknowledgement.SubmissionId != submission.Id ||
            acknowledgement.OccurrenceId != submission.OccurrenceId ||
            occurrence.Id != submission.OccurrenceId ||
            submission.TemplateRevision != occurrence.WeekKey.TemplateRevision ||
            acknowledgement.Receipts is null)
            throw new InvalidOperationException("The PC reply does not match the captured task.");
        // A review reply must carry no saved week and no receipts, and it skips the proof checks
        // below.
        if (acknowledgement.Disposition == RecurringAdmissionDisposition.NeedsReview)
        {
            if (acknowledgement.SavedWeek is not null ||
                acknowledgement.Receipts.Count != 0)
                throw new InvalidOperationException(
                    "A conflicted capture cannot be acknowledged as signed.");
            return;
        }
        var proof = acknowledgement.SavedWeek;
        // Otherwise only Accepted passes, and it needs a valid proof for this week that lists the
        // submission, plus exactly one receipt matching it.
        if (acknowledgement.Disposition != RecurringAdmissionDisposition.Accepted ||
            !IsValidProof(proof) ||
            proof!.Key != occurrence.WeekKey ||
            !proof.IncludedSubmissionIds.Contains(submission.Id) ||
            acknowledgement.Receipts.Count != 1 ||
            !Matches(acknowledgement.Receipts[0], submission, proof))
            throw new InvalidOperationException("The PC has not confirmed a matching saved PDF.");
    }

    public static async Task ApplyAsync(
        JsonDocumentStore store,
        RecurringDeliveryAcknowledgement acknowledgement,
        CancellationToken token = default)
    {
        // Ownership spans the load, the checks and the save, so all three act on one data set.
        await using var ownership = await store.AcquireAssetOwnershipAsync(token);
        var owned = store.WithAssetOwnership(ownership);
        var data = await owned.LoadAsync(token);
        var submission = data.RecurringTaskSubmissions
            .SingleOrDefault(item => item.Id == acknowledgement.SubmissionId)
            ?? throw new InvalidOperationException("The PC reply does not match a local capture.");
        var occurrence = data.RecurringTaskOccurrences.Single(item =>
            item.Id == submission.OccurrenceId);
        Verify(submission, occurrence, acknowledgement);
        var proofs = data.RecurringWeekDeliveryProofs;
        if (acknowledgement.SavedWeek is { } incoming)
        {
            // Reusing a key and revision passes only with the same hash and the same ids compared
            // in sorted order, so a retry with identical content is allowed.
            if (proofs.Any(item => item.Key == incoming.Key &&
                item.Revision == incoming.Revision &&
                (item.Hash != incoming.Hash ||
                 !item.IncludedSubmissionIds.Order()
                    .SequenceEqual(incoming.IncludedSubmissionIds.Order()))))
                throw new InvalidOperationException(
                    "The saved-week revision was reused with different content.");
            incoming = incoming with { IncludedSubmissionIds = Array.AsReadOnly(
                incoming.IncludedSubmissionIds.ToArray()) };
            // The stored proof with that key and revision is replaced, which keeps one entry per
            // pair.
            proofs = proofs.Where(item => item.Key != incoming.Key ||
                item.Revision != incoming.Revision).Append(incoming).ToArray();
        }
        // Existing receipts come before the new ones when grouped by Id, so a duplicate keeps the
        // stored copy. Any earlier decision for this submission is replaced.
        await owned.SaveAsync(data with
        {
            RecurringWeekDeliveryProofs = proofs,
            RecurringSubmissionReceipts = data.RecurringSubmissionReceipts
                .Concat(acknowledgement.Receipts).GroupBy(item => item.Id)
                .Select(group => group.First()).ToArray(),
            RecurringSubmissionDecisions = data.RecurringSubmissionDecisions
                .Where(item => item.SubmissionId != submission.Id)
                .Append(new RecurringSubmissionDecision(
                    submission.Id,
                    acknowledgement.Disposition,
                    DateTimeOffset.UtcNow,
                    acknowledgement.Disposition == RecurringAdmissionDisposition.NeedsReview
                        ? "Another capture needs review."
                        : "Saved by PC.")).ToArray()
        }, token);
    }

    public static bool IsReceived(
        LANBEVIADataSet data,
        RecurringTaskSubmission submission,
        RecurringWeekKey key)
    {
        // Week outputs are mapped to proofs and checked alongside delivery proofs.
        var saved = data.RecurringWeekDeliveryProofs.Where(item => item.Key == key)
            .Concat(data.RecurringWeekOutputs.Where(item => item.Key == key)
                .Select(item => new RecurringSavedWeekProof(
                    item.Key,
                    item.Hash,
                    item.Revision,
                    item.IncludedSubmissionIds)));
        // True if any valid proof has a matching stored receipt.
        return saved.Any(proof =>
            IsValidProof(proof) &&
            data.RecurringSubmissionReceipts.Any(receipt =>
                Matches(receipt, submission, proof)));
    }

    /// <summary>
    /// A valid proof needs a positive revision, exactly 64 hex digits and a non-empty id list
    /// without Guid.Empty or repeats. For example, ids {A, A} give 1 distinct against a count of 2
    /// and fail.
    /// </summary>
    public static bool IsValidProof(RecurringSavedWeekProof? proof) =>
        proof is not null && proof.Key is not null && proof.Revision > 0 &&
        proof.Hash?.Length == 64 && proof.Hash.All(Uri.IsHexDigit) &&
        proof.IncludedSubmissionIds?.Count > 0 &&
        !proof.IncludedSubmissionIds.Contains(Guid.Empty) &&
        proof.IncludedSubmissionIds.Distinct().Count() == proof.IncludedSubmissionIds.Count;

    /// <summary>
    /// A receipt counts only if the proof also lists the submission.
    /// </summary>
    private static bool Matches(
        RecurringSubmissionReceipt? receipt,
        RecurringTaskSubmission submission,
        RecurringSavedWeekProof proof) =>
        receipt is not null &&
        receipt.SubmissionId == submission.Id &&
        receipt.OccurrenceId == submission.OccurrenceId &&
        receipt.OutputRevision == proof.Revision && receipt.OutputHash == proof.Hash &&
        proof.IncludedSubmissionIds.Contains(submission.Id);
}
