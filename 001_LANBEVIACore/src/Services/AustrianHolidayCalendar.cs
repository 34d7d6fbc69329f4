/*
 * Answers holiday and workday questions for Austria from the PublicHoliday library. Each year's
 * holidays are built once into a frozen date-to-names map and cached for later calls.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using PublicHoliday;

namespace LANBEVIA.Core.Services;

/// <summary>
/// Immutable, per-year holiday snapshots keep workday checks allocation-free after warm-up.
/// </summary>
public static class AustrianHolidayCalendar
{
    private static readonly ConcurrentDictionary<int, FrozenDictionary<DateOnly, IReadOnlyList<string>>> Years = new();

    public static IReadOnlyDictionary<DateOnly, IReadOnlyList<string>> Holidays(int year)
    {
        // Years outside 1..9999 throw, which is the DateOnly year range.
        ArgumentOutOfRangeException.ThrowIfLessThan(year, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(year, 9999);
        // Holidays on the same date are grouped so that each date maps to one read-only list of
        // distinct names.
        return Years.GetOrAdd(year, static value => new AustriaPublicHoliday()
            .PublicHolidayNames(value)
            .GroupBy(holiday => DateOnly.FromDateTime(holiday.Key))
            .ToFrozenDictionary(
                group => group.Key,
                group => (IReadOnlyList<string>)Array.AsReadOnly(group.SelectMany(holiday => holiday.Value).Distinct().ToArray())));
    }

    public static bool IsPublicHoliday(DateOnly date) => Holidays(date.Year).ContainsKey(date);

    /// <summary>
    /// Saturdays and Sundays are never workdays, and other days are workdays unless they are public
    /// holidays.
    /// </summary>
    public static bool IsWorkday(DateOnly date) => date.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday) && !IsPublicHoliday(date);
}
