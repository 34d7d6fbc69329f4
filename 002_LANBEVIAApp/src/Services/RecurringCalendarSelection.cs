using System.Globalization;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;

namespace LANBEVIA.App.Services;

/// <summary>
/// Holds the calendar picker state for a recurring or exact-date signing
/// schedule.
/// </summary>
public sealed class RecurringCalendarSelection
{
    private readonly HashSet<DateOnly> _dates = [];

    /// <summary>
    /// The month bounds are accepted but unused; the displayed month always starts at the first of
    /// today's month.
    /// </summary>
    public RecurringCalendarSelection(
        string language,
        DateOnly today,
        DateOnly firstMonth,
        DateOnly lastMonth)
    {
        Language = language;
        Today   = today;
        Month   = new DateOnly(today.Year, today.Month, 1);
    }

    /// <summary>
    /// Opens the picker on the document's stored schedule, so editing starts from what was saved;
    /// a document with none keeps its plain weekday mask, or the defaults.
    /// </summary>
    public RecurringCalendarSelection(LANBEVIADocument document, DateOnly today, string language)
        : this(language, today, today, today)
    {
        if (document.RecurrenceSchedule is not { } schedule)
        {
            if (document.RecurrenceWeekdayMask is > 0 and <= 127) WeekdayMask = document.RecurrenceWeekdayMask;
            return;
        }
        Kind = schedule.Kind;
        ExcludeAustrianPublicHolidays = schedule.ExcludeAustrianPublicHolidays;
        if (schedule.Kind == CalendarScheduleKind.ExactDates)
        {
            _dates.UnionWith(schedule.ExactDates);
            return;
        }
        WeekdayMask = schedule.WeekdayMask;
        StartDate = schedule.StartDate;
        HasEndDate = schedule.EndDate is not null;
        EndDate = schedule.EndDate ?? EndDate;
    }

    public string Language { get; }
    public CalendarScheduleKind Kind { get; set; } = CalendarScheduleKind.Weekdays;
    /// <summary>
    /// One bit per DayOfWeek, Sunday being bit 0, so the default 62 is Monday through Friday and
    /// 127 is every day.
    /// </summary>
    public int WeekdayMask { get; set; } = 62;
    public DateOnly? StartDate { get; set; }
    public DateOnly EndDate { get; set; }
    public bool HasEndDate { get; set; }
    public bool ExcludeAustrianPublicHolidays { get; set; } = true;
    public DateOnly Today { get; }
    /// <summary>
    /// DayOfWeek values in display order, starting from Monday and ending with Sunday as 0.
    /// </summary>
    public static IReadOnlyList<int> MondayFirstDays { get; }
        = [1, 2, 3, 4, 5, 6, 0];
    public DateOnly Month { get; private set; }
    public IReadOnlyList<DateOnly> SelectedDates
        => [.. _dates.Order()];

    /// <summary>
    /// Keeps the picker on a month that the shared schedule service can
    /// represent. DateOnly already validates days-in-month and leap dates.
    /// </summary>
    public bool CanMoveMonth(int offset)
    {
        // Absolute month index from year 1; the valid range runs from January of year 1 to
        // December of 9999.
        var total = Month.Month + (Month.Year - 1) * 12 + offset;
        return total is >= 1 and <= 9999 * 12;
    }

    public void MoveMonth(int offset)
    {
        if (CanMoveMonth(offset))
            Month = Month.AddMonths(offset);
    }

    public void MoveToMonth(int year, int month)
        => Month = new DateOnly(year, month, 1);

    public IReadOnlyList<DateOnly> WeekDates(
        int year,
        int week)
    {
        if (year is < 1 or > 9999)
            throw new ArgumentOutOfRangeException(nameof(year));
        if (week < 1
            || week > ISOWeek.GetWeeksInYear(year))
            throw new ArgumentOutOfRangeException(nameof(week));
        // A mask outside 1 through 127 selects no weekday or sets bits no day uses.
        if (WeekdayMask is <= 0 or > 127)
            throw new ArgumentException(
                "Choose signing weekdays.");
        var monday = DateOnly.FromDateTime(
            ISOWeek.ToDateTime(
                year,
                week,
                DayOfWeek.Monday));
        // The offset filter stops AddDays from going past DateOnly.MaxValue in the last ISO week
        // of 9999.
        return [.. Enumerable.Range(0, 7)
            .Where(offset =>
                offset <= DateOnly.MaxValue.DayNumber
                    - monday.DayNumber)
            .Select(monday.AddDays)
            .Where(date =>
                (WeekdayMask &
                 (1 << (int)date.DayOfWeek)) != 0
                && (!ExcludeAustrianPublicHolidays
                    || !AustrianHolidayCalendar
                        .IsPublicHoliday(date)))];
    }

    /// <summary>
    /// One tap adds the whole ISO week to an exact-date draft. Tapping it
    /// again removes only those displayed candidates, leaving dates added
    /// elsewhere unchanged.
    /// </summary>
    public void ToggleWeek(int year, int week)
    {
        if (Kind != CalendarScheduleKind.ExactDates)
            throw new InvalidOperationException(
                "Choose exact dates before selecting a week.");
        var dates = WeekDates(year, week);
        if (dates.Count == 0)
            throw new ArgumentException(
                "The week contains no selected signing day.");
        // Removes the week only when every candidate is already selected; a partial week is
        // completed instead.
        if (dates.All(_dates.Contains))
            _dates.ExceptWith(dates);
        else
            _dates.UnionWith(dates);
    }

    public void ToggleDate(DateOnly date)
    {
        // A selected date is always removable, even one no longer allowed; only allowed dates can
        // be added.
        if (!_dates.Remove(date) && IsAllowed(date))
            _dates.Add(date);
    }

    public bool IsSelected(DateOnly date)
        => Kind == CalendarScheduleKind.ExactDates
            ? _dates.Contains(date)
            : IsAllowed(date);

    /// <summary>
    /// Shows the same recurrence and optional holiday policy before any dates
    /// exist. Exact-date drafts retain their independent picks and use the
    /// shared normalizer's ceiling instead.
    /// </summary>
    public bool IsAllowed(DateOnly date)
        => (!ExcludeAustrianPublicHolidays
            || !AustrianHolidayCalendar.IsPublicHoliday(date))
           && (Kind == CalendarScheduleKind.ExactDates
               || (date >= StartDate
                   && (!HasEndDate || date <= EndDate)
                   && ((WeekdayMask
                        & (1 << (int)date.DayOfWeek)) != 0)));

    public CalendarSchedule BuildSchedule()
    {
        var schedule = Kind == CalendarScheduleKind.ExactDates
            ? new CalendarSchedule
            {
                Kind                          = Kind,
                ExactDates                    = SelectedDates,
                ExcludeAustrianPublicHolidays = ExcludeAustrianPublicHolidays,
            }
            : new CalendarSchedule
            {
                Kind                          = Kind,
                WeekdayMask                   = WeekdayMask,
                StartDate                     = StartDate,
                EndDate                       = HasEndDate ? EndDate : null,
                ExcludeAustrianPublicHolidays = ExcludeAustrianPublicHolidays,
            };
        // The result comes from the shared normalizer, not the raw draft.
        return CalendarSchedulePolicy.Normalize(schedule);
    }
}
