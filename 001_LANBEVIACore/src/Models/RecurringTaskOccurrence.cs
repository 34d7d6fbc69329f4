namespace LANBEVIA.Core.Models;

/// <summary>
/// A single occurrence of a recurring task on a specific date.
/// </summary>
public sealed record RecurringTaskOccurrence
{
    /// <summary>Identity of this occurrence.</summary>
    public required Guid Id { get; init; }

    /// <summary>The recurring task definition.</summary>
    public required Guid DefinitionId { get; init; }

    /// <summary>The week this occurrence belongs to.</summary>
    public required RecurringWeekKey WeekKey { get; init; }

    /// <summary>The date on which this occurrence is scheduled.</summary>
    public required DateOnly ScheduledDate { get; init; }

    /// <summary>Responsibility areas required for this occurrence.</summary>
    public IReadOnlyList<Guid> RequiredAreaIds { get; init; } = [];

    /// <summary>Current resolution state of this occurrence.</summary>
    public required RecurringTaskResolution Resolution { get; init; }
}
