/*
 * Carries a department's due, completed and exception counts with remaining documents;
 * CompletedDocuments defaults to empty.
 */
using LANBEVIA.Core.Models;

namespace LANBEVIA.Core.Services;

public sealed record DepartmentWorkflowSummary(
    int Due,
    int Completed,
    int Exceptions,
    IReadOnlyList<LANBEVIADocument> Remaining)
{
    public IReadOnlyList<LANBEVIADocument> CompletedDocuments { get; init; } = Array.Empty<LANBEVIADocument>();
}
