/*
 * Publishing is allowed with no blocking errors and either no overlap warnings or acknowledged
 * overlaps.
 */
namespace LANBEVIA.Core.Services;

public sealed record RecurringValidationResult(
    IReadOnlyList<string> BlockingErrors,
    IReadOnlyList<string> OverlapWarnings,
    bool OverlapsAcknowledged)
{
    public bool CanPublish =>
        BlockingErrors.Count == 0 &&
        (OverlapWarnings.Count == 0 || OverlapsAcknowledged);
}
