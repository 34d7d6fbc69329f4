/*
 * Decides whether an incoming recurring submission may be saved alongside those already stored,
 * without changing them, and works out which required fields of an occurrence are still uncovered.
 * Admit checks identity, then replays by submission ID, then template revision per occurrence,
 * then a second submission for the same field. PendingFieldIds counts only submissions whose
 * decisions say Accepted. Freeze and Equivalent treat the checked-area list as a copied,
 * order-free set.
 */
using LANBEVIA.Core.Models;
using System.Text.Json;

namespace LANBEVIA.Core.Services;

/// <summary>
/// PreservedSubmissionIds lists the submission IDs to keep after the decision.
/// </summary>
public sealed record RecurringAdmissionResult(
    RecurringAdmissionDisposition Disposition,
    IReadOnlyList<Guid> PreservedSubmissionIds,
    string Reason);

/// <summary>
/// Read-only admission of a recurring task submission against the submissions
/// already saved.
/// </summary>
public static class RecurringSubmissionPolicy
{
    public static RecurringAdmissionResult Admit(
        IReadOnlyList<RecurringTaskSubmission> existing, RecurringTaskSubmission incoming)
    {
        ArgumentNullException.ThrowIfNull(existing);
        ArgumentNullException.ThrowIfNull(incoming);
        // Existing IDs are kept in every outcome; only Accepted and Duplicate also append the
        // incoming ID.
        var preserved = existing.Select(item => item.Id).Distinct().ToArray();
        // Only the incoming submission is checked here: it needs non-empty IDs, a confirmation
        // with a non-empty area, and a revision.
        if (incoming.Id == Guid.Empty || incoming.OccurrenceId == Guid.Empty ||
            incoming.Confirmation is null || incoming.Confirmation.Id == Guid.Empty ||
            incoming.Confirmation.AreaId == Guid.Empty ||
            string.IsNullOrWhiteSpace(incoming.TemplateRevision))
            return new(RecurringAdmissionDisposition.Invalid, preserved,
                "The submission identity is incomplete.");
        var replay = existing.FirstOrDefault(item => item.Id == incoming.Id);
        // The same ID with equivalent content is a harmless retry; with different content it is
        // rejected rather than overwritten.
        if (replay is not null)
            return Equivalent(replay, incoming)
                ? new(RecurringAdmissionDisposition.Retry, preserved, "Already saved.")
                : new(RecurringAdmissionDisposition.Invalid, preserved,
                    "The submission ID was reused with different content.");
        // Once an occurrence has a saved submission, later ones must carry the same template
        // revision.
        if (existing.Any(item => item.OccurrenceId == incoming.OccurrenceId &&
                                 item.TemplateRevision != incoming.TemplateRevision))
            return new(RecurringAdmissionDisposition.Invalid, preserved,
                "The task belongs to another template revision.");
        // Duplicate is judged per occurrence and primary field, so a second submission on another
        // field of the same occurrence is Accepted.
        var duplicate = existing.Any(item => item.OccurrenceId == incoming.OccurrenceId &&
                                           item.Confirmation.AreaId == incoming.Confirmation.AreaId);
        return new(duplicate ? RecurringAdmissionDisposition.Duplicate : RecurringAdmissionDisposition.Accepted,
                   preserved.Append(incoming.Id).ToArray(), duplicate ? "Another submission already exists for this field." : "Saved locally.");
    }

    /// <summary>
    /// A required field stays pending until an accepted submission for the
    /// occurrence covers it.
    /// </summary>
    public static IReadOnlyList<Guid> PendingFieldIds(
        RecurringTaskOccurrence occurrence, LANBEVIADocument document,
        IReadOnlyList<RecurringTaskSubmission> submissions,
        IReadOnlyList<RecurringSubmissionDecision> decisions)
    {
        // A submission saved without an Accepted decision, such as one marked Duplicate, covers
        // nothing.
        var accepted = decisions.Where(decision => decision.Disposition == RecurringAdmissionDisposition.Accepted)
                                .Select(decision => decision.SubmissionId).ToHashSet();
        var scope = document with
        {
            // The frozen occurrence can be much narrower than the template, so
            // ordinary area validation must not see unrelated background fields.
            Areas = document.Areas.Where(area => occurrence.RequiredAreaIds.Contains(area.Id)).ToArray(),
            RecurrenceEnabled = false
        };
        // Coverage is whatever SignatureFieldCoverage.Areas reports for each accepted confirmation
        // against the narrowed document.
        var covered = submissions
            .Where(submission => submission.OccurrenceId == occurrence.Id &&
                                 accepted.Contains(submission.Id))
            .SelectMany(submission => SignatureFieldCoverage.Areas(scope, submission.Confirmation))
            .Select(area => area.Id)
            .ToHashSet();
        // The result keeps the order of RequiredAreaIds, including any repeats.
        return occurrence.RequiredAreaIds.Where(id => !covered.Contains(id)).ToArray();
    }

    /// <summary>
    /// ToArray copies the checked IDs, so later changes to the caller's list do not reach the
    /// frozen submission.
    /// </summary>
    internal static RecurringTaskSubmission Freeze(RecurringTaskSubmission submission)
        => submission with { Confirmation = submission.Confirmation with
        {
            CheckedAreaIds = Array.AsReadOnly(submission.Confirmation.CheckedAreaIds.ToArray())
        } };

    private static bool Equivalent(RecurringTaskSubmission first, RecurringTaskSubmission second)
    {
        // Duplicate check-box evidence is semantically one checked requirement.
        // Order is not evidence, so a retry difference is only its representation.
        RecurringTaskSubmission Normalize(RecurringTaskSubmission submission)
            => submission with { Confirmation = submission.Confirmation with
            {
                CheckedAreaIds = submission.Confirmation.CheckedAreaIds
                    .Distinct().Order().ToArray()
            } };
        // Comparing serialized UTF-8 JSON bytes means every other serialized property must match
        // exactly; checked IDs [B, A, A] and [A, B] match after normalizing.
        return JsonSerializer.SerializeToUtf8Bytes(Normalize(first))
            .SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(Normalize(second)));
    }
}
