namespace LANBEVIA.Core.Models;

/// <summary>
/// A template-bound recurring task. The definition is date-less; dates come from occurrences.
/// </summary>
public sealed record RecurringTaskDefinition
{
    /// <summary>Identity of this definition row.</summary>
    public required Guid Id { get; init; }

    /// <summary>Stable across copies of the series.</summary>
    public required Guid SeriesId { get; init; }

    /// <summary>Content identity of the bound template.</summary>
    public required Guid TemplateDocumentId { get; init; }

    /// <summary>Display label.</summary>
    public string Name { get; init; } = "";

    /// <summary>Which responsibility areas each weekday requires.</summary>
    public required IReadOnlyDictionary<int, IReadOnlyList<Guid>> DayAreaBindings { get; init; }
}
