/*
 * Immutable records for recurring task submissions, the decisions made on them, and weekly
 * snapshots that freeze a template with its task definitions.
 */
namespace LANBEVIA.Core.Models;

public sealed record RecurringTaskSubmission(Guid Id, Guid OccurrenceId, SignatureConfirmation Confirmation, string TemplateRevision);

public sealed record RecurringSubmissionDecision(
    Guid SubmissionId,
    RecurringAdmissionDisposition Disposition,
    DateTimeOffset DecidedAt,
    string Reason)
{
    /// <summary>
    /// Id simply returns SubmissionId; a decision has no identity of its own.
    /// </summary>
    public Guid Id => SubmissionId;
}

public sealed record RecurringWeekSnapshot(
    RecurringWeekKey Key,
    LANBEVIADocument Template,
    IReadOnlyList<RecurringTaskDefinition> Definitions)
{
    /// <summary>
    /// Only the key fields feed the Id, so Template and Definitions never change it; invariant
    /// formatting keeps the text independent of culture.
    /// </summary>
    public Guid Id => LANBEVIA.Core.Services.RecurringTaskPolicy.StableId(FormattableString.Invariant(
        $"week-original|{Key.SeriesId:D}|{Key.TemplateRevision}|{Key.DepartmentId}|{Key.IsoYear}|{Key.IsoWeek}"));
}
