namespace LANBEVIA.Core.Models;

/// <summary>
/// A snapshot of recurring tasks, submissions, receipts, and backup proofs as seen by a single store.
/// </summary>
/// <param name="Weeks">All weeks in the series.</param>
/// <param name="Occurrences">All task occurrences across all weeks.</param>
/// <param name="Submissions">All employee-origin fulfillment submissions.</param>
/// <param name="Decisions">Approval, rejection, or reallocation judgments.</param>
/// <param name="Receipts">Receipts recorded for submissions.</param>
/// <param name="SavedWeeks">Saved-week proofs.</param>
public sealed record RecurringTaskCatalog(
    IReadOnlyList<RecurringWeekSnapshot> Weeks,
    IReadOnlyList<RecurringTaskOccurrence> Occurrences,
    IReadOnlyList<RecurringTaskSubmission> Submissions,
    IReadOnlyList<RecurringSubmissionDecision> Decisions,
    IReadOnlyList<RecurringSubmissionReceipt> Receipts,
    IReadOnlyList<RecurringSavedWeekProof> SavedWeeks)
{
    /// <summary>All backup proofs recorded for those saves.</summary>
    public IReadOnlyList<RecurringWeekBackupProof> Backups { get; init; } = [];
}
