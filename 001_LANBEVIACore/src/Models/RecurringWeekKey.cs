namespace LANBEVIA.Core.Models;

/// <summary>
/// Identifies a recurring task week within a series and store.
/// </summary>
/// <param name="SeriesId">Stable across copies of the series.</param>
/// <param name="TemplateRevision">Revision of the bound template.</param>
/// <param name="DepartmentId">Operational store.</param>
/// <param name="IsoYear">ISO-8601 week-based year.</param>
/// <param name="IsoWeek">ISO week number.</param>
public sealed record RecurringWeekKey(Guid SeriesId, string TemplateRevision, int DepartmentId, int IsoYear, int IsoWeek);
