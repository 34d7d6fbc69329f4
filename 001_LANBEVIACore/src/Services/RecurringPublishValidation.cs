/*
 * Checks a recurring template before publishing and returns blocking messages separately from
 * overlap warnings. Validate first normalizes the schedule and then checks task and field
 * identities. It walks each task's bindings for the weekdays the schedule actually reaches (from
 * SelectedDays), recording which fields are used and by which task and day. Only those used fields
 * then get page, geometry and kind checks and a pairwise overlap test. Bad content never throws;
 * each problem becomes a message, and repeated blocking messages are collapsed.
 */
using LANBEVIA.Core.Models;

namespace LANBEVIA.Core.Services;

/// <summary>
/// Pure validation policy for a recurring template.
/// </summary>
public static class RecurringPublishValidation
{
    /// <summary>
    /// Validates a template captured from LanbeVia's recurring schema.
    /// PageCount defaults to int.MaxValue when the page count is not known.
    /// </summary>
    public static RecurringValidationResult Validate(
        IReadOnlyList<RecurringTaskDefinition> definitions,
        IReadOnlyList<SignatureArea> areas,
        CalendarSchedule schedule,
        int pageCount = int.MaxValue,
        bool overlapsAcknowledged = false)
    {
        // Null lists throw, while an invalid schedule returns a result with one block and no
        // overlaps, skipping every other check.
        ArgumentNullException.ThrowIfNull(definitions);
        ArgumentNullException.ThrowIfNull(areas);

        var blocks = new List<string>();
        var overlaps = new List<string>();

        CalendarSchedule selectedSchedule;
        try { selectedSchedule = CalendarSchedulePolicy.Normalize(schedule); }
        catch (ArgumentException)
        {
            return new RecurringValidationResult(["Choose valid signing dates."],
                Array.Empty<string>(), overlapsAcknowledged);
        }
        if (pageCount < 1) blocks.Add("The PDF has no available pages.");
        if (definitions.Count == 0) blocks.Add("Add at least one task.");
        // The block is raised for duplicate task IDs, empty IDs, or tasks spread over more than
        // one series or template document.
        if (definitions.Select(item => item.Id).Distinct().Count() != definitions.Count ||
            definitions.Any(item => item.Id == Guid.Empty || item.SeriesId == Guid.Empty ||
                                    item.TemplateDocumentId == Guid.Empty) ||
            definitions.Select(item => item.SeriesId).Distinct().Count() > 1 ||
            definitions.Select(item => item.TemplateDocumentId).Distinct().Count() > 1)
            blocks.Add("Task identities must belong to the same document series.");
        if (areas.Select(item => item.Id).Distinct().Count() != areas.Count ||
            areas.Any(item => item.Id == Guid.Empty))
            blocks.Add("Every PDF field needs a unique identity.");

        // Grouping keeps the first area per ID, so duplicate IDs, already reported above, do not
        // make ToDictionary throw.
        var byId = areas.GroupBy(item => item.Id)
                        .ToDictionary(group => group.Key, group => group.First());
        var selectedDays = SelectedDays(selectedSchedule);
        var assigned = new Dictionary<Guid, (Guid Task, int Day)>();
        var used = new HashSet<Guid>();
        foreach (var definition in definitions)
        {
            if (string.IsNullOrWhiteSpace(definition.Name))
                blocks.Add("Enter a name for each task.");
            // Weekdays use DayOfWeek numbering, 0 for Sunday through 6 for Saturday; bindings for
            // days the schedule never reaches are ignored below.
            if (definition.DayAreaBindings.Keys.Any(day => day is < 0 or > 6))
                blocks.Add("Task bindings contain an invalid weekday.");
            if (!definition.DayAreaBindings.Any(pair =>
                    selectedDays.Contains(pair.Key) && pair.Value.Count > 0))
                blocks.Add("Every named task needs fields on a selected day.");
            foreach (var (day, ids) in definition.DayAreaBindings.Where(pair => selectedDays.Contains(pair.Key)))
            {
                var fields = ids.Distinct().Where(byId.ContainsKey)
                                .Select(id => byId[id]).ToArray();
                // Raised when a day binds no IDs or any distinct ID is not among the areas; for
                // example, IDs {A, B} with only A present gives 1 field against 2 IDs.
                if (ids.Count == 0 || fields.Length != ids.Distinct().Count())
                    blocks.Add("Every scheduled task needs existing PDF fields.");
                if (!fields.Any(field => field.Kind is SignatureAreaKind.Signature or SignatureAreaKind.Done))
                    blocks.Add("Every task needs a signature or checkbox field.");
                foreach (var area in fields)
                {
                    used.Add(area.Id);
                    // A field may serve only one task on one weekday; the first binding is
                    // recorded and later conflicting ones only add the block.
                    if (assigned.TryGetValue(area.Id, out var previous) &&
                        (previous.Task != definition.Id || previous.Day != day))
                    {
                        blocks.Add("Use a separate PDF field for each task and day.");
                        continue;
                    }
                    assigned[area.Id] = (definition.Id, day);
                }
            }
        }
        // Each reached weekday needs some task with a non-empty binding, whether or not those IDs
        // exist as areas.
        foreach (var day in selectedDays)
            if (!definitions.Any(definition => definition.DayAreaBindings.TryGetValue(day, out var ids) &&
                                               ids.Count > 0))
                blocks.Add("A scheduled day has no fields to complete.");

        // Unbound areas, and areas bound only to unreached days, skip the page, geometry and
        // overlap checks.
        var fieldsToValidate = areas.Where(area => used.Contains(area.Id)).ToArray();
        foreach (var area in fieldsToValidate)
        {
            if (area.PageNumber < 1 || area.PageNumber > pageCount)
                blocks.Add("A field refers to a missing PDF page.");
            // Coordinates are fractions of the page, so X 0.8 with Width 0.3 reaches 1.1 and is
            // blocked, while X 0.7 with Width 0.3 fits exactly.
            if (!double.IsFinite(area.X) || !double.IsFinite(area.Y) ||
                !double.IsFinite(area.Width) || !double.IsFinite(area.Height) ||
                area.X < 0 || area.Y < 0 || area.Width <= 0 || area.Height <= 0 ||
                area.X + area.Width > 1 || area.Y + area.Height > 1)
                blocks.Add("Keep each field inside its PDF page.");
            if (!Enum.IsDefined(area.Kind)) blocks.Add("A field type is not supported.");
        }

        // Comparisons are strict, so fields that only share an edge (X 0 Width 0.5 beside X 0.5)
        // do not overlap; each overlapping pair adds its own warning.
        for (var first = 0; first < fieldsToValidate.Length; first++)
            for (var second = first + 1; second < fieldsToValidate.Length; second++)
            {
                var a = fieldsToValidate[first];
                var b = fieldsToValidate[second];
                if (a.PageNumber == b.PageNumber &&
                    a.X < b.X + b.Width && a.X + a.Width > b.X &&
                    a.Y < b.Y + b.Height && a.Y + a.Height > b.Y)
                    overlaps.Add($"Fields overlap on PDF page {a.PageNumber}.");
            }

        // Only blocks are de-duplicated; overlaps are returned as found, and the acknowledgement
        // flag is passed through unchanged.
        return new RecurringValidationResult(Array.AsReadOnly(blocks.Distinct().ToArray()),
            Array.AsReadOnly(overlaps.ToArray()), overlapsAcknowledged);
    }

    private static HashSet<int> SelectedDays(CalendarSchedule schedule)
    {
        // Exact dates contribute their own weekdays directly, without stepping through the
        // calendar.
        if (schedule.Kind == CalendarScheduleKind.ExactDates)
            return schedule.ExactDates.Select(date => (int)date.DayOfWeek).ToHashSet();

        var repeatingDays = Enumerable.Range(0, 7)
            .Where(day => (schedule.WeekdayMask & (1 << day)) != 0).ToHashSet();
        var days = new HashSet<int>();
        // For a repeating schedule, dates are stepped from the first one until all mask days have
        // been seen or NextDate yields null, so a mask day the range never reaches stays out of
        // the set.
        DateOnly? cursor = CalendarSchedulePolicy.FirstDate(schedule);
        // Stop as soon as every weekday of the recurring mask is represented.
        while (cursor is DateOnly date && !days.SetEquals(repeatingDays))
        {
            days.Add((int)date.DayOfWeek);
            cursor = CalendarSchedulePolicy.NextDate(schedule, date);
        }
        return days;
    }
}
