/*
 * Builds localized text and date lists for a document's recurrence: its planned ISO week, optional
 * work date and signature weeks. Planned and Signed share Week for the "label number/year" text,
 * and PlannedWeekDates expands the planned week into days using a stored schedule or the
 * document's weekday mask.
 */
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;

namespace LANBEVIA.App.Services;

public static class CalendarDocumentPresentation
{
    public static string Week(IsoWeekIdentity week, string language)
    {
        return $"{CustomerUiText.Get("Week", language)} {week.WeekNumber}/{week.WeekYear}";
    }

    public static string Planned(LANBEVIADocument document, string language, bool includeDate = true)
    {
        // With recurrence off, the result is empty text, even if a planned week exists.
        if (!document.RecurrenceEnabled)
        {
            return "";
        }

        if (DocumentWeekIdentity.For(document).PlannedWeek is not IsoWeekIdentity week)
        {
            return CustomerUiText.Get("Invalid planned date", language);
        }

        // The date suffix is added only when it is requested and the stored work date parses.
        var date = includeDate && CalendarSchedulePolicy.TryWorkDate(document.RecurrenceWorkDate, out var parsedDate)
            ? $" | {CustomerUiText.Format("{0:d}", language, parsedDate)}"
            : "";
        return $"{CustomerUiText.Get("Planned", language)} {Week(week, language)}{date}";
    }

    public static string Signed(LANBEVIADocument document, string language)
    {
        var weeks = DocumentWeekIdentity.For(document).SignatureWeeks;
        if (weeks.Count == 0)
        {
            return CustomerUiText.Get("No signatures yet", language);
        }

        return $"{CustomerUiText.Get("Signed", language)} {string.Join(", ", weeks.Select(week => Week(week, language)))}";
    }

    public static IReadOnlyList<DateOnly> PlannedWeekDates(LANBEVIADocument document)
    {
        if (DocumentWeekIdentity.For(document).PlannedWeek is not IsoWeekIdentity week)
        {
            return Array.Empty<DateOnly>();
        }

        if (document.RecurrenceSchedule is { } storedSchedule)
        {
            try
            {
                var schedule = CalendarSchedulePolicy.Normalize(storedSchedule);
                // Exact-date schedules keep their dates that fall in the planned week. Other
                // schedules keep each weekday inside the start and end range whose DayOfWeek bit
                // is set (Sunday is bit 0, so mask 2 keeps only Monday), and drop Austrian public
                // holidays when asked.
                return schedule.Kind == CalendarScheduleKind.ExactDates
                    ? schedule.ExactDates.Where(date => IsoWeekIdentity.FromDate(date) == week).ToArray()
                    : WeekDates(week).Where(date => date >= schedule.StartDate &&
                        (schedule.EndDate is null || date <= schedule.EndDate) &&
                        (schedule.WeekdayMask & (1 << (int)date.DayOfWeek)) != 0 &&
                        (!schedule.ExcludeAustrianPublicHolidays || !AustrianHolidayCalendar.IsPublicHoliday(date))).ToArray();
            }
            catch (ArgumentException)
            {
                // A stored schedule that Normalize rejects yields no dates; the document mask is
                // not used instead.
                return Array.Empty<DateOnly>();
            }
        }

        return WeekDates(week)
            .Where(date => (document.RecurrenceWeekdayMask & (1 << (int)date.DayOfWeek)) != 0)
            .ToArray();
    }

    private static IEnumerable<DateOnly> WeekDates(IsoWeekIdentity week)
    {
        // The count is capped so AddDays never passes DateOnly.MaxValue.
        return Enumerable.Range(0, Math.Min(7, DateOnly.MaxValue.DayNumber - week.Monday.DayNumber + 1))
            .Select(offset => week.Monday.AddDays(offset));
    }
}
