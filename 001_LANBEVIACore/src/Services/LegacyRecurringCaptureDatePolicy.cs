using LANBEVIA.Core.Models;

namespace LANBEVIA.Core.Services;

/// <summary>
/// Restores the calendar date for name-prefixed captures created by pre-binding builds.
/// </summary>
/// <remarks>
/// The filename date does not identify which checked field was signed when several
/// recurring fields share the same day schedule. Ambiguous documents must remain
/// unmatched instead of reviving an arbitrary older field.
/// </remarks>
public static class LegacyRecurringCaptureDatePolicy
{
    public static bool TryScheduledDate(LANBEVIADocument document, Guid areaId, out DateOnly date)
    {
        date = default;
        // Ids that are empty or unknown are rejected before any schedule lookup.
        if (areaId == Guid.Empty || !document.Areas.Any(area => area.Id == areaId))
        {
            return false;
        }
        if (!CalendarSchedulePolicy.TryWorkDate(document.RecurrenceWorkDate, out var workDate))
        {
            return false;
        }

        // Days come from both the group bindings and the single-Id bindings, using 0 = Sunday up
        // to 6 = Saturday, as in DayOfWeek.
        var scheduledDays = document.RecurrenceDayAreaGroups
            .Where(pair => pair.Value is not null && pair.Value.Contains(areaId))
            .Select(pair => pair.Key)
            .Concat(document.RecurrenceDayAreaIds
                .Where(pair => pair.Value == areaId)
                .Select(pair => pair.Key))
            .Distinct()
            .ToArray();
        if (scheduledDays.Any(day => day is < 0 or > 6))
        {
            return false;
        }
        // Reject an explicit schedule that does not contain the observed work date before
        // applying the single-open-slot fallback below.
        if (scheduledDays.Length > 1 && !scheduledDays.Contains((int)workDate.DayOfWeek))
        {
            return false;
        }
        // When no day is bound, or the work day is one of the bound days, the work date itself is
        // used.
        if (scheduledDays.Length == 0 || scheduledDays.Contains((int)workDate.DayOfWeek))
        {
            date = workDate;
        }
        else
        {
            // Choose the occurrence belonging to the current recurrence cycle.
            var weekStart = workDate.DayNumber - ((int)workDate.DayOfWeek + 6) % 7;
            var firstScheduledDayNumber = weekStart + (scheduledDays[0] + 6) % 7;
            // Work dates near the DateOnly range ends could otherwise give a day number outside
            // it, and FromDayNumber would throw.
            if (firstScheduledDayNumber < DateOnly.MinValue.DayNumber || firstScheduledDayNumber > DateOnly.MaxValue.DayNumber)
            {
                return false;
            }
            date = DateOnly.FromDayNumber(firstScheduledDayNumber);
        }

        if (document.RecurrenceSchedule is not { } schedule)
        {
            // Without a schedule, a mask of 0 allows every weekday; otherwise the date's weekday
            // bit must be set.
            return document.RecurrenceWeekdayMask == 0 ||
                   (document.RecurrenceWeekdayMask & 1 << (int)date.DayOfWeek) != 0;
        }
        try
        {
            return CalendarSchedulePolicy.IsScheduledDate(schedule, date) ||
                   date == workDate && scheduledDays.Contains((int)workDate.DayOfWeek);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// True if today's weekday binds at least one field that still exists in the document.
    /// </summary>
    internal static bool HasCurrentDayBinding(LANBEVIADocument document, DateOnly workDate)
    {
        var day = (int)workDate.DayOfWeek;
        var assignedFields = document.RecurrenceDayAreaGroups.TryGetValue(day, out var group)
            && group is not null
                ? group
                : Array.Empty<Guid>();
        if (document.RecurrenceDayAreaIds.TryGetValue(day, out var legacyId))
        {
            assignedFields = assignedFields.Append(legacyId).ToArray();
        }
        return assignedFields.Any(id =>
            id != Guid.Empty &&
            document.Areas.Any(area => area.Id == id));
    }

    public static void RequireAllowed(LANBEVIADocument document, SignatureConfirmation confirmation)
    {
        // The check applies only when recurrence is on and recurring tasks are off.
        if (!document.RecurrenceEnabled || document.RecurringTasksEnabled)
        {
            return;
        }
        if (confirmation.CheckedAreaIds is null)
        {
            throw new InvalidOperationException("The recurring capture has no valid checked-field list.");
        }
        // Use the device-local confirmation day, never the UTC filename day. A local
        // capture late in the day can otherwise become one calendar day too early.
        var today = DateOnly.FromDateTime(confirmation.ConfirmedAt.DateTime);
        // Existing captures may not have CheckedAreaIds. Their physical signature
        // area can be located by the binding identifier that is always recorded.
        var referencedFieldIds = SignatureFieldCoverage.Areas(document, confirmation)
            .Where(area => area.Kind is SignatureAreaKind.Signature or SignatureAreaKind.Done)
            .Select(area => area.Id);

        // The confirmation's own area comes first, then the checked fields and the referenced
        // signature fields. Each Id is checked once, and one bad Id rejects the whole capture.
        foreach (var fieldId in confirmation.CheckedAreaIds
            .Prepend(confirmation.AreaId)
            .Concat(referencedFieldIds)
            .Distinct())
        {
            if (!TryScheduledDate(document, fieldId, out var scheduledDate))
            {
                throw new InvalidOperationException("The recurring field has no valid scheduled date.");
            }
            if (scheduledDate > today)
            {
                throw new InvalidOperationException("A future recurring day cannot be signed.");
            }
        }
    }
}
