/*
 * Checks a document's field layout and recurring schedule and reduces the result to a score, a
 * pass flag and a one-line summary. `Analyze` first validates each area on its own: page number,
 * size, bounds, minimum size and edge distance. It then compares every pair of areas on the same
 * page for overlap and duplicate placement. Finally, for recurring documents, it checks that each
 * selected weekday has assigned fields that exist. Blockers make the report fail, while warnings
 * only lower the score.
 */
using LANBEVIA.Core.Models;

namespace LANBEVIA.App;

public static class DocumentQualityAnalyzer
{
    public static DocumentQualityReport Analyze(LANBEVIADocument document)
    {
        var issues = new List<DocumentQualityIssue>();
        // The areas are copied once so the index-based pair loop and the id lookups work on the
        // same fixed list.
        var areas = document.Areas.ToArray();
        foreach (var area in areas)
        {
            // Positions are fractions of the page. The bounds test below requires X and Y plus
            // size to stay within 0 to 1.
            if (area.PageNumber < 1)
                Add(issues, QualitySeverity.Blocker, "Invalid page", $"{AreaName(area)} is assigned to page {area.PageNumber}.");

            if (area.Width <= 0 || area.Height <= 0)
            {
                Add(issues, QualitySeverity.Blocker, "Invalid size", AreaName(area) + " has no usable size.");
                // Skips the rest of the checks for this area, since bounds and minimum size mean
                // nothing without a size. The area still takes part in the pair checks below.
                continue;
            }

            if (area.X < 0 || area.Y < 0 || area.X + area.Width > 1 || area.Y + area.Height > 1)
                Add(issues, QualitySeverity.Blocker, "Outside page", $"{AreaName(area)} extends outside page {area.PageNumber}.");

            var minimum = MinimumSize(area.Kind);
            if (area.Width < minimum.Width || area.Height < minimum.Height)
                Add(issues, QualitySeverity.Warning, "Small field", AreaName(area) + " may be difficult to sign or tap.");

            // Flags any side closer than 1% of the page. An area at X 0.005 gets this warning and,
            // if X is negative, the "Outside page" blocker as well.
            if (area.X < 0.010 || area.Y < 0.010 || 1 - (area.X + area.Width) < 0.010 || 1 - (area.Y + area.Height) < 0.010)
                Add(issues, QualitySeverity.Warning, "Near page edge", AreaName(area) + " is very close to a page edge.");
        }

        for (var left = 0; left < areas.Length; left++)
        {
            // Each unordered pair is visited once, so overlapping areas are reported once and
            // never against themselves.
            for (var right = left + 1; right < areas.Length; right++)
            {
                var first = areas[left];
                var second = areas[right];
                if (first.PageNumber != second.PageNumber)
                    continue;
                // The overlap is measured against the smaller area, so a small field mostly inside
                // a large one is still caught. Exact duplicates score 1.0 and so get this warning
                // as well as "Duplicate placement".
                if (OverlapRatio(first, second) >= 0.35)
                    Add(issues, QualitySeverity.Warning, "Overlapping fields", $"{AreaName(first)} overlaps {AreaName(second)} on page {first.PageNumber}.");
                if (Math.Abs(first.X - second.X) < 0.003 && Math.Abs(first.Y - second.Y) < 0.003 &&
                    Math.Abs(first.Width - second.Width) < 0.003 && Math.Abs(first.Height - second.Height) < 0.003)
                    Add(issues, QualitySeverity.Warning, "Duplicate placement", AreaName(first) + " and " + AreaName(second) + " use the same position.");
            }
        }

        if (document.RecurrenceEnabled)
        {
            var days = DaysFromMask(document.RecurrenceWeekdayMask).ToArray();
            // An empty mask is a blocker, and the loop below then has no days to check.
            if (days.Length == 0)
                Add(issues, QualitySeverity.Blocker, "Recurring schedule", "No recurring days are selected.");
            foreach (var day in days)
            {
                var assigned = RecurringAreaIdsForDay(document, day).ToArray();
                if (assigned.Length == 0)
                    Add(issues, QualitySeverity.Blocker, "Recurring fields", DayName(day) + " has no assigned field.");
                else
                {
                    // Counts assigned ids that match no area in the document, for example fields
                    // that were deleted after the schedule was set.
                    var missing = assigned.Count(areaId => areas.All(area => area.Id != areaId));
                    if (missing > 0)
                        Add(issues, QualitySeverity.Blocker, "Recurring fields", $"{DayName(day)} references {missing} missing field(s).");
                }
            }
        }

        var blockers = issues.Count(issue => issue.Severity == QualitySeverity.Blocker);
        var warnings = issues.Count(issue => issue.Severity == QualitySeverity.Warning);
        // Each blocker costs 25 points and each warning costs 5, floored at 0. For example, 1
        // blocker and 2 warnings give 100 - 25 - 10 = 65, and 5 blockers give 0.
        var score = Math.Clamp(100 - blockers * 25 - warnings * 5, 0, 100);
        var summary = blockers > 0
            ? $"Needs fixes | {blockers} blocker(s) | Score {score}/100"
            : warnings > 0
                ? $"Usable with warnings | {warnings} warning(s) | Score {score}/100"
                : $"Clean layout | Score {score}/100";
        // A report passes whenever there are no blockers, whatever the score.
        return new DocumentQualityReport(score, blockers == 0, summary, issues);
    }

    private static void Add(List<DocumentQualityIssue> issues, QualitySeverity severity, string title, string detail) =>
        issues.Add(new DocumentQualityIssue(severity, title, detail));

    /// <summary>
    /// A signature field needs at least 14% of the page width and 4.5% of its height. Unlisted
    /// kinds share the default minimum.
    /// </summary>
    private static (double Width, double Height) MinimumSize(SignatureAreaKind kind) => kind switch
    {
        SignatureAreaKind.Signature => (0.14, 0.045),
        // SignatureAreaKind.DrawingBox => (0.10, 0.035),
        // SignatureAreaKind.Choice => (0.08, 0.03),
        SignatureAreaKind.Done => (0.035, 0.03),
        _ => (0.08, 0.03)
    };

    private static double OverlapRatio(SignatureArea first, SignatureArea second)
    {
        var left = Math.Max(first.X, second.X);
        var top = Math.Max(first.Y, second.Y);
        var right = Math.Min(first.X + first.Width, second.X + second.Width);
        var bottom = Math.Min(first.Y + first.Height, second.Y + second.Height);
        var width = Math.Max(0, right - left);
        var height = Math.Max(0, bottom - top);
        var intersection = width * height;
        var smaller = Math.Min(first.Width * first.Height, second.Width * second.Height);
        // The intersection is divided by the smaller area. For example, a 0.2 by 0.1 field at (0,
        // 0) and a 0.1 by 0.1 field at (0.15, 0) share 0.05 by 0.1 = 0.005 of the page. Dividing
        // by 0.01 gives 0.5. The guard returns 0 when either area has no size.
        return smaller <= 0 ? 0 : intersection / smaller;
    }

    private static IReadOnlyList<Guid> RecurringAreaIdsForDay(LANBEVIADocument document, int day)
    {
        // A non-empty group list for the day is preferred, with empty ids and duplicates removed.
        // Otherwise the single per-day id is used if set, and no id gives an empty list.
        if (document.RecurrenceDayAreaGroups.TryGetValue(day, out var areaIds) && areaIds.Count > 0)
            return areaIds.Where(areaId => areaId != Guid.Empty).Distinct().ToArray();
        return document.RecurrenceDayAreaIds.TryGetValue(day, out var fallback) && fallback != Guid.Empty
            ? [fallback]
            : [];
    }

    private static IEnumerable<int> DaysFromMask(int mask)
    {
        // Bit n of the mask selects day n in `DayOfWeek` numbering, so mask 3 yields days 0 and 1
        // (Sunday and Monday). Bits above 6 are ignored.
        for (var day = 0; day <= 6; day++)
            if ((mask & (1 << day)) != 0)
                yield return day;
    }

    private static string AreaName(SignatureArea area) => $"{area.Kind} field";
    private static string DayName(int day) => ((DayOfWeek)day).ToString();
}
