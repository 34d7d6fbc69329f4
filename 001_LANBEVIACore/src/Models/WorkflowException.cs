/*
 * Immutable record of a reason reported for one work date, with the reporting operator and
 * optional resolution details.
 */
namespace LANBEVIA.Core.Models;

public sealed record WorkflowException
{
    /// <summary>
    /// A fresh Guid per new record; copies made with "with" keep it.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public DateOnly WorkDate { get; init; }
    public string Operator { get; init; } = "";
    public string Reason { get; init; } = "";
    public DateTimeOffset ReportedAt { get; init; } = DateTimeOffset.UtcNow;
    public string ResolvedBy { get; init; } = "";
    /// <summary>
    /// Null, like ResolvedBy being empty, unless set.
    /// </summary>
    public DateTimeOffset? ResolvedAt { get; init; }
}
