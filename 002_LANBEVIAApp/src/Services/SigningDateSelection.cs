/*
 * Parses a stored signing date in several fixed formats, falling back to a given date, and formats
 * dates back as day.month.year.
 */
using System.Globalization;

namespace LANBEVIA.App.Services;

public static class SigningDateSelection
{
    /// <summary>
    /// Null or unparseable text yields the fallback, and both paths drop the time part; the format
    /// Display writes is one Restore accepts.
    /// </summary>
    public static DateTime Restore(string? text, DateTime fallback) =>
        DateTime.TryParseExact(
            text,
            ["dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd", "yyyy-MM-dd HH:mm"],
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var restored)
            ? restored.Date
            : fallback.Date;

    public static string Display(DateTime date) =>
        date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
}
