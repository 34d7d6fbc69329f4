using LANBEVIA.Core.Models;

namespace LANBEVIA.App.Services;

/// <summary>
/// What a guided first-document promotion found before it wrote anything, so an uncommitted
/// promotion can be rolled back: the previous document, readiness and publication-list bytes, the
/// peer route state, and the ids only this promotion added. PreviousDepartments holds the
/// service's private peer department assignment.
/// </summary>
internal sealed record GuidedPrimaryPromotion(
    PublicationReadinessBinding Binding,
    LANBEVIADocument? PreviousDocument,
    Guid? AddedDocumentId,
    Guid? WeekId,
    Guid[] DefinitionIds,
    Guid[] OccurrenceIds,
    int[] SectorIds,
    IReadOnlyList<LanPublicationAssignment> PreviousPublications,
    object? PreviousDepartments,
    byte[]? PreviousAssignments,
    byte[]? PreviousReadiness)
{
    /// <summary>JSON of the document as saved by the promotion; null when a week carries it.</summary>
    public string? PreparedDocument { get; init; }
    /// <summary>JSON of the week the promotion added; null when none was added.</summary>
    public string? PreparedWeek { get; init; }
    public Guid? OperationId { get; init; }
    public Guid? QueueOperationId { get; init; }
}
