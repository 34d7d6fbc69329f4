/*
 * Handles a capture sent by an authenticated device. It validates the capture's identity and
 * admits it against stored submissions under asset ownership. It then either returns a review
 * reply or composes the week's output and returns its proof with the one matching receipt, in the
 * shapes RecurringDeliveryReceiptPolicy.Verify accepts.
 */
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.Core.Services;

/// <summary>
/// A retry returns the composed-output identity or a terminal review decision.
/// </summary>
public sealed class RecurringPcDeliveryService(JsonDocumentStore store)
{
    public async Task<RecurringDeliveryAcknowledgement> ReceiveAsync(
        RecurringTaskSubmission submission,
        string authenticatedDeviceId,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(submission);
        // The device id is compared ordinally with the confirmation's, so differences in case or
        // whitespace reject the capture.
        if (string.IsNullOrWhiteSpace(authenticatedDeviceId) ||
            submission.Confirmation is null ||
            !string.Equals(submission.Confirmation.DeviceId, authenticatedDeviceId,
                StringComparison.Ordinal))
            throw new UnauthorizedAccessException(
                "The capture does not belong to this authenticated device.");
        // The submission and its confirmation must share a non-empty id and a template revision,
        // and a statement snapshot and date text must be present.
        if (submission.Id == Guid.Empty || submission.Id != submission.Confirmation.Id ||
            !submission.Confirmation.HasStatementSnapshot ||
            string.IsNullOrWhiteSpace(submission.Confirmation.DateText) ||
            submission.TemplateRevision != submission.Confirmation.ExpectedDocumentRevision)
            throw new InvalidOperationException(
                "The captured task identity is incomplete.");
        // The frozen copy replaces the argument for every later step.
        submission = RecurringSubmissionPolicy.Freeze(submission);
        await using var ownership = await store.AcquireAssetOwnershipAsync(token);
        var owned = store.WithAssetOwnership(ownership);
        var data = await owned.LoadAsync(token);
        var admission = RecurringSubmissionPolicy.Admit(
            data.RecurringTaskSubmissions, submission);
        if (admission.Disposition == RecurringAdmissionDisposition.Invalid)
            throw new InvalidOperationException(admission.Reason);
        // Any disposition other than the enum's default runs the field completion, then reloads so
        // the reads below see what it saved.
        if (admission.Disposition != default)
        {
            await new RecurringTaskWorkflowService(owned)
                .CompleteRecurringFieldAsync(
                    submission.OccurrenceId, submission.Confirmation, token);
            data = await owned.LoadAsync(token);
        }
        var occurrence = data.RecurringTaskOccurrences.Single(item =>
            item.Id == submission.OccurrenceId);
        // Single throws unless exactly one decision exists for the submission.
        var decision = data.RecurringSubmissionDecisions.Single(item =>
            item.SubmissionId == submission.Id);
        // A review decision ends here with no proof and no receipts, which is the shape the review
        // branch of Verify requires.
        if (decision.Disposition == RecurringAdmissionDisposition.NeedsReview)
            return new RecurringDeliveryAcknowledgement(
                submission.Id, occurrence.Id, decision.Disposition,
                null, Array.Empty<RecurringSubmissionReceipt>());
        if (decision.Disposition != RecurringAdmissionDisposition.Accepted)
            throw new InvalidOperationException(
                "The saved submission needs review before delivery.");
        var composer = new RecurringWeekComposer(owned);
        var output = await composer.ComposeAsync(occurrence.WeekKey, token);
        // The data is reloaded after composing, since the receipt lookup below must match the new
        // output's revision and hash.
        data = await owned.LoadAsync(token);
        var receipts = data.RecurringSubmissionReceipts
            .Where(item => item.SubmissionId == submission.Id &&
                item.OccurrenceId == occurrence.Id &&
                item.OutputRevision == output.Revision &&
                item.OutputHash == output.Hash)
            .GroupBy(item => item.Id).Select(group => group.First()).ToArray();
        // Duplicate receipts are collapsed by Id first. Exactly one must remain, and the output
        // must list the submission, or the method throws.
        if (receipts.Length != 1 || !output.IncludedSubmissionIds.Contains(submission.Id))
            throw new InvalidOperationException(
                "The saved recurring output has no matching receipt.");
        return new RecurringDeliveryAcknowledgement(
            submission.Id,
            occurrence.Id,
            RecurringAdmissionDisposition.Accepted,
            new RecurringSavedWeekProof(
                output.Key,
                output.Hash,
                output.Revision,
                Array.AsReadOnly(output.IncludedSubmissionIds.ToArray())),
            Array.AsReadOnly(receipts));
    }
}
