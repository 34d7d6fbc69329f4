/*
 * Immutable calendar rule data: a kind, a weekday bit mask, an optional date range and exact
 * dates, with the holiday-exclusion flag left out of JSON when false.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace LANBEVIA.Core.Models;

public sealed record CalendarSchedule
{
    public CalendarScheduleKind Kind { get; init; }
    public int WeekdayMask { get; init; }
    public DateOnly? StartDate { get; init; }
    public DateOnly? EndDate { get; init; }
    public IReadOnlyList<DateOnly> ExactDates { get; init; } = [];

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ExcludeAustrianPublicHolidays { get; init; }
}
