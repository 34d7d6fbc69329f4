/*
 * Decides when an occurrence is due or overdue, which ISO week bucket a date falls in, and how one
 * definition expands into the dated occurrences of a single week. CreateOccurrences validates the
 * definition, builds the week key, then walks Monday to Sunday and emits an open occurrence for
 * each day the schedule selects and the definition binds to fields. Ids are hashed from identity
 * strings, so repeated calls give the same ids.
 */
using System.Security.Cryptography;
using System.Globalization;
using System.Text;
using LANBEVIA.Core.Models;

namespace LANBEVIA.Core.Services;

/// <summary>Pure policy for the reusable templates, dated tasks and owned week buckets.</summary>
public static class RecurringTaskPolicy
{
    public static bool IsDue(RecurringTaskOccurrence occurrence, DateOnly today)
        => occurrence.Resolution == RecurringTaskResolution.Open && occurrence.ScheduledDate <= today;

    /// <summary>
    /// Overdue means strictly before today; an open task scheduled today is due but not overdue.
    /// </summary>
    public static bool IsOverdue(RecurringTaskOccurrence occurrence, DateOnly today)
        => IsDue(occurrence, today) && occurrence.ScheduledDate < today;

    public static RecurringWeekKey WeekKey(Guid seriesId, string revision, int departmentId, DateOnly date)
    {
        if (seriesId == Guid.Empty || string.IsNullOrWhiteSpace(revision) || departmentId <= 0)
        {
            throw new ArgumentException("A recurring week needs a series, template revision and department.");
        }

        // The ISO year can differ from the calendar year when a late-December day falls in week 1.
        var dateTime = date.ToDateTime(TimeOnly.MinValue);
        return new RecurringWeekKey(
            seriesId,
            revision,
            departmentId,
            ISOWeek.GetYear(dateTime),
            ISOWeek.GetWeekOfYear(dateTime));
    }

    public static IReadOnlyList<RecurringTaskOccurrence> CreateOccurrences(
        RecurringTaskDefinition definition,
        string revision,
        int departmentId,
        CalendarSchedule schedule,
        DateOnly weekDate)
    {
        if (definition.Id == Guid.Empty
            || definition.DayAreaBindings.Keys.Any(day => day is < 0 or > 6))
        {
            throw new ArgumentException("A recurring task needs a stable identity and valid weekdays.", nameof(definition));
        }

        var normalized = CalendarSchedulePolicy.Normalize(schedule);
        var key = WeekKey(definition.SeriesId, revision, departmentId, weekDate);
        var offset = ((int)weekDate.DayOfWeek + 6) % 7;
        // Clamping keeps FromDayNumber in range near DateOnly's limits.
        var monday = Math.Max(DateOnly.MinValue.DayNumber, weekDate.DayNumber - offset);
        var sunday = Math.Min(DateOnly.MaxValue.DayNumber, monday + 6);
        var occurrences = new List<RecurringTaskOccurrence>();
        for (var dayNumber = monday; dayNumber <= sunday; dayNumber++)
        {
            var date = DateOnly.FromDayNumber(dayNumber);
            // DayOfWeek numbers Sunday 0 through Saturday 6, the range checked above.
            if (!Selected(normalized, date) || !definition.DayAreaBindings.TryGetValue((int)date.DayOfWeek, out var required))
            {
                continue;
            }

            var areaIds = required.Distinct().ToArray();
            // Throwing here discards the whole week, so callers get all occurrences or none.
            if (areaIds.Length == 0 || areaIds.Contains(Guid.Empty))
            {
                throw new ArgumentException("A scheduled task needs valid fields.", nameof(definition));
            }

            occurrences.Add(new RecurringTaskOccurrence
            {
                Id = StableId($"occurrence|{definition.Id:D}|{key.SeriesId:D}|{key.TemplateRevision}|{departmentId}|{key.IsoYear}|{key.IsoWeek}|{date:yyyy-MM-dd}"),
                DefinitionId = definition.Id,
                WeekKey = key,
                ScheduledDate = date,
                RequiredAreaIds = areaIds,
                Resolution = RecurringTaskResolution.Open
            });
        }

        return occurrences;
    }

    /// <summary>
    /// The same string gives the same Guid, built from the first 16 bytes of its SHA-256.
    /// </summary>
    internal static Guid StableId(string identity)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(identity));
        return new Guid(hash.AsSpan(0, 16));
    }

    /// <summary>
    /// MinValue has no previous day, so it is compared with the schedule's first date instead.
    /// </summary>
    private static bool Selected(CalendarSchedule schedule, DateOnly date)
        => date == DateOnly.MinValue
            ? CalendarSchedulePolicy.FirstDate(schedule) == date
            : CalendarSchedulePolicy.NextDate(schedule, date.AddDays(-1)) == date;
}
