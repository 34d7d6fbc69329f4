/*
 * Validates signing schedules and answers date queries on them. A schedule is either a set of
 * exact dates or a weekday mask over an inclusive range. FirstDate, NextDate, IsScheduledDate and
 * Identity each re-run Normalize, so an invalid schedule throws ArgumentException there, and IsDue
 * turns that exception into not due.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using LANBEVIA.Core.Models;

namespace LANBEVIA.Core.Services;

/// <summary>
/// Validates and queries recurrent signing calendars without materializing an unbounded range.
/// </summary>
/// <remarks>
/// Weekday masks use one bit per <see cref="DayOfWeek"/>: Sunday = 1 through Saturday = 64.
/// Range endpoints are inclusive. <see cref="CalendarSchedule.ExcludeAustrianPublicHolidays"/>
/// removes Austrian public holidays from a range and rejects them among exact dates.
/// </remarks>
public static class CalendarSchedulePolicy
{
    public static CalendarSchedule Normalize(CalendarSchedule schedule)
    {
        ArgumentNullException.ThrowIfNull(schedule);
        if (schedule.Kind == CalendarScheduleKind.ExactDates)
        {
            if (schedule.StartDate is not null || schedule.EndDate is not null || (schedule.ExactDates?.Count is null or 0))
                throw new ArgumentException("Choose exact signing dates without a weekday range.", nameof(schedule));
            // Removing duplicates before sorting makes ExactDates[0] the earliest date; the mask
            // is rebuilt from the dates, e.g. a Monday and a Wednesday give 2 | 8 = 10.
            var unique = schedule.ExactDates.Distinct().OrderBy(date => date).ToArray();
            if (schedule.ExcludeAustrianPublicHolidays && unique.Any(AustrianHolidayCalendar.IsPublicHoliday))
                throw new ArgumentException("Selected dates include an Austrian public holiday.", nameof(schedule));
            return schedule with
            {
                ExactDates = unique,
                WeekdayMask = unique.Aggregate(0, (mask, date) => mask | 1 << (int)date.DayOfWeek),
            };
        }
        // Range schedules need the default Kind, a mask within 1..127, a start date, an end not
        // before it, and an ExactDates list that is non-null but empty.
        if (schedule.Kind != default
            || schedule.WeekdayMask is < 1 or > 127 || schedule.StartDate is null
            || schedule.EndDate is { } end && end < schedule.StartDate.Value
            || schedule.ExactDates is not { Count: 0 })
            throw new ArgumentException("Choose valid signing weekdays and a start date with an optional later end date.", nameof(schedule));
        // A range such as Saturdays only, from a Monday to the next Friday, passes those checks
        // but has no signing day.
        if (OnOrAfter(schedule, schedule.StartDate.Value) is null)
            throw new ArgumentException("The range contains no selected signing day.", nameof(schedule));
        return schedule;
    }

    public static DateOnly FirstDate(CalendarSchedule? schedule)
    {
        var normalized = Normalize(schedule!);
        return normalized.Kind == CalendarScheduleKind.ExactDates
            ? normalized.ExactDates![0]
            : OnOrAfter(normalized, normalized.StartDate!.Value)!.Value;
    }

    public static DateOnly? NextDate(CalendarSchedule schedule, DateOnly current)
    {
        var normalized = Normalize(schedule);
        // Starting the day after current leaves current out of the result; DateOnly.MaxValue has
        // no later day, so null is returned there.
        return current == DateOnly.MaxValue ? null : OnOrAfter(normalized, current.AddDays(1));
    }

    public static bool IsDue(LANBEVIADocument document, DateOnly localDate)
    {
        if (!document.RecurrenceEnabled) return true;
        // Without a schedule, an unparsable work date counts as due, and a parsed one is due once
        // it is on or before localDate.
        if (document.RecurrenceSchedule is null)
            return !DateOnly.TryParse(document.RecurrenceWorkDate, out var legacyDate) || legacyDate <= localDate;
        // With a schedule, the work date must be in strict yyyy-MM-dd form and not after
        // localDate.
        if (!TryWorkDate(document.RecurrenceWorkDate, out var workDate) || workDate > localDate)
            return false;
        try
        {
            // The work date is due if it is scheduled or if HasCurrentDayBinding accepts it.
            return IsScheduledDate(document.RecurrenceSchedule, workDate)
                || LegacyRecurringCaptureDatePolicy.HasCurrentDayBinding(document, workDate);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    public static bool IsScheduledDate(CalendarSchedule schedule, DateOnly date)
    {
        var normalized = Normalize(schedule);
        return normalized.Kind == CalendarScheduleKind.ExactDates
            ? normalized.ExactDates!.Contains(date)
            : date >= normalized.StartDate && (normalized.EndDate is null || date <= normalized.EndDate.Value)
                && (normalized.WeekdayMask & (1 << (int)date.DayOfWeek)) != 0
                && (!normalized.ExcludeAustrianPublicHolidays || !AustrianHolidayCalendar.IsPublicHoliday(date));
    }

    public static bool TryWorkDate(string? value, out DateOnly date)
        => DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

    /// <summary>
    /// Serializing the normalized form gives schedules that differ only in exact-date order or
    /// duplicates the same identity.
    /// </summary>
    public static string Identity(CalendarSchedule? schedule)
        => schedule is null ? "" : JsonSerializer.Serialize(Normalize(schedule));

    private static DateOnly? OnOrAfter(CalendarSchedule schedule, DateOnly from)
    {
        // Normalize sorts the exact dates, so the first one on or after from is the earliest; if
        // there is none, the result is null.
        if (schedule.Kind == CalendarScheduleKind.ExactDates)
            return schedule.ExactDates!.Where(date => date >= from).Select(static date => (DateOnly?)date).FirstOrDefault();
        var first = from > schedule.StartDate!.Value ? from : schedule.StartDate.Value;
        // Bound the weekday/public-holiday scan by the exact representable DateOnly offsets.
        for (int i = 0, days = DateOnly.MaxValue.DayNumber - first.DayNumber; i <= days; i++)
        {
            var candidate = first.AddDays(i);
            if (schedule.EndDate is { } end && candidate > end) return null;
            // A day matches when its weekday bit is set, e.g. Tuesday is 1 << 2 = 4, and it is not
            // an excluded public holiday.
            if ((schedule.WeekdayMask & (1 << (int)candidate.DayOfWeek)) == 0
                || schedule.ExcludeAustrianPublicHolidays && AustrianHolidayCalendar.IsPublicHoliday(candidate))
                continue;
            return candidate;
        }
        return null;
    }
}
