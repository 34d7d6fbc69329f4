/*
 * Immutable display snapshot of one scheduled occurrence of a recurring task, carrying its date,
 * overdue and completion state, stage, week key, active areas and document, plus init-only
 * definition, backup and field-count values.
 */
using LANBEVIA.Core.Models;

namespace LANBEVIA.Core.Services;

public sealed record RecurringTaskPresentationItem(
    Guid OccurrenceId,
    string TaskName,
    DateOnly ScheduledDate,
    bool IsOverdue,
    IReadOnlyList<Guid> ActiveAreaIds,
    int CompletedCheckCount,
    int RequiredCheckCount,
    bool IsCompleted,
    RecurringTaskStage Stage,
    RecurringWeekKey WeekKey,
    LANBEVIADocument Document)
{
    public Guid DefinitionId { get; init; }
    public bool IsBackedUp { get; init; }
    public int CompletedFieldCount { get; init; }
    public int RequiredFieldCount { get; init; }
}
