/*
 * Holds immutable search criteria for signed documents; all but the date basis and text are
 * optional, and text starts empty rather than null.
 */
namespace LANBEVIA.Core.Services;

public sealed record SignedDocumentSearchFilter
{
    public SignedDocumentSearchDateBasis DateBasis { get; init; } = SignedDocumentSearchDateBasis.ScheduledWorkdayForRecurring;
    public DateOnly? FromDate { get; init; }
    public DateOnly? ToDate { get; init; }
    public int? IsoYear { get; init; }
    public int? IsoWeek { get; init; }
    public int? DepartmentId { get; init; }
    public string? DepartmentName { get; init; }
    public string Text { get; init; } = "";
    public string? FileName { get; init; }
    public string? Signer { get; init; }
}
