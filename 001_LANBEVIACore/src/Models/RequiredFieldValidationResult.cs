/*
 * Holds the number of required fields and the ids of missing areas.
 */
namespace LANBEVIA.Core.Models;

public sealed record RequiredFieldValidationResult(int RequiredCount, IReadOnlyList<Guid> MissingAreaIds)
{
    /// <summary>
    /// Depends only on MissingAreaIds; RequiredCount plays no part.
    /// </summary>
    public bool IsComplete => MissingAreaIds.Count == 0;
}
