using LANBEVIA.Core.Models;

namespace LANBEVIA.Core.Services;

/// <summary>
/// ISO-week projection of the document's calendar schedule.
/// No new model shape; sourced from `RecurrenceWorkDate` and confirmation
/// `ConfirmedAt` timestamps.
/// </summary>
public sealed record DocumentWeekIdentity(
    IsoWeekIdentity? PlannedWeek,
    IReadOnlyList<IsoWeekIdentity> SignatureWeeks)
{
    /// <summary>Maps the calendar schedule's `RecurrenceWorkDate`
    /// to an ISO-week coordinate. Each `SignatureConfirmation.ConfirmedAt`
    /// (falling back to `SignedAt`) maps to its own week; the signature
    /// weeks are distinct and ordered by their Monday.</summary>
    public static DocumentWeekIdentity For(LANBEVIADocument document)
    {
        // An unparseable or absent work date yields no planned week rather than failing.
        var plannedWeek = CalendarSchedulePolicy.TryWorkDate(document.RecurrenceWorkDate, out var workDate)
            ? IsoWeekIdentity.FromDate(workDate)
            : (IsoWeekIdentity?)null;

        // Confirmations take precedence; SignedAt is consulted only when there are none, and with
        // neither the list is empty.
        IEnumerable<IsoWeekIdentity> signatureWeeks = document.Confirmations.Count > 0
            ? document.Confirmations.Select(
                static confirmation => IsoWeekIdentity.FromRecordedTime(confirmation.ConfirmedAt))
            : document.SignedAt is { } signedAt
                ? [IsoWeekIdentity.FromRecordedTime(signedAt)]
                : [];

        // Distinct relies on IsoWeekIdentity equality, so several confirmations in one week
        // collapse to one entry. Sorting by Monday keeps weeks across a year boundary in date
        // order.
        return new DocumentWeekIdentity(plannedWeek, signatureWeeks.Distinct().OrderBy(static week => week.Monday).ToArray());
    }
}
