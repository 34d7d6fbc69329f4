using System.Globalization;

namespace LANBEVIA.Core.Services;

/// <summary>
/// Identifies an ISO-8601 week independently of local calendar-year boundaries.
/// </summary>
/// <remarks>
/// ISO weeks span year boundaries, so formatting <see cref="Monday"/> by calendar year can disagree with the
/// displayed week-calendar year. This small value shares one Monday, year, and week definition
/// across document-wide signing, approval, and re-signing decisions.
/// </remarks>
public readonly record struct IsoWeekIdentity(int WeekYear, int WeekNumber, DateOnly Monday)
{
    public static IsoWeekIdentity FromDate(DateOnly date)
    {
        // ISOWeek accepts DateTime values, so the date is turned into a DateTime at midnight
        // first.
        var normalized = date.ToDateTime(TimeOnly.MinValue);
        // DayOfWeek counts Sunday as 0, so Sunday is shifted back 6 days to Monday; for example
        // Wed 2 gives an offset of 2.
        var mondayOffset = (int)date.DayOfWeek == 0 ? 6 : (int)date.DayOfWeek - 1;
        return new(ISOWeek.GetYear(normalized), ISOWeek.GetWeekOfYear(normalized), date.AddDays(-mondayOffset));
    }

    /// <summary>
    /// The offset's own calendar date is used, not a UTC conversion, so a late-evening record stays
    /// in its local week.
    /// </summary>
    public static IsoWeekIdentity FromRecordedTime(DateTimeOffset recorded) =>
        FromDate(DateOnly.FromDateTime(recorded.Date));
}
