/*
 * Works out tablet workflow progress: which signature or done areas a document still needs on a
 * date, how many of a department's documents are due, completed or in exception on a date, and how
 * far a signed document has got toward delivery. PendingFields feeds the date-only Department
 * overload. The dataset overload reuses that overload for documents without recurring tasks and
 * then counts scheduled occurrence groups itself. DeliveryStage reads only receipts whose payload
 * hash matches the document's signed hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.Core.Services;

public static class WorkflowProgress
{
    public static IReadOnlyList<SignatureArea> PendingFields(LANBEVIADocument document, DateOnly date)
    {
        // A parseable RecurrenceWorkDate overrides the passed date, so the weekday lookup follows
        // the document's planned work day.
        var plannedDate = DateOnly.TryParse(document.RecurrenceWorkDate, out var recurrenceDate) ? recurrenceDate : date;
        // Weekday groups win over single area ids. With neither, ids is empty, so a
        // recurrence-enabled document has no pending areas. A Monday gives key 1, since DayOfWeek
        // counts Sunday as 0.
        var ids = document.RecurrenceDayAreaGroups.TryGetValue((int)plannedDate.DayOfWeek, out var groupIds)
            ? groupIds
            : document.RecurrenceDayAreaIds.TryGetValue((int)plannedDate.DayOfWeek, out var id)
                ? [id]
                : [];
        // An area covered by any existing confirmation counts as done, whatever date that
        // confirmation has.
        var completed = document.Confirmations.SelectMany(confirmation => SignatureFieldCoverage.Areas(document, confirmation))
            .Select(area => area.Id).ToHashSet();
        return document.Areas
            .Where(area => area.Kind is SignatureAreaKind.Signature or SignatureAreaKind.Done)
            .Where(area => !document.RecurrenceEnabled || ids.Contains(area.Id))
            .Where(area => !completed.Contains(area.Id))
            .OrderBy(area => area.PageNumber).ThenBy(area => area.Y).ThenBy(area => area.X)
            .ToArray();
    }

    public static DepartmentWorkflowSummary Department(IEnumerable<LANBEVIADocument> documents, DateOnly date)
    {
        var visible = documents.Where(document => !document.IsPrivateDraft && !document.SupersededByDocumentId.HasValue && !document.TabletDisabled)
            .Where(document => SignedToday(document, date) || document.Status is DocumentStatus.Draft or DocumentStatus.ReadyToSign && CalendarSchedulePolicy.IsDue(document, date))
            .OrderBy(document => document.WorkflowOrder).ThenBy(document => document.OriginalFileName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // A document stays open if it was not signed that day. It also stays open if it was signed
        // but is non-recurring with pending fields, or recurring with a parseable work date that
        // is still due and has pending fields.
        var remaining = visible.Where(document => !SignedToday(document, date) || !document.RecurrenceEnabled && PendingFields(document, date).Count > 0 || document.RecurrenceEnabled && DateOnly.TryParse(document.RecurrenceWorkDate, out _) && CalendarSchedulePolicy.IsDue(document, date) && PendingFields(document, date).Count > 0).ToArray();
        // Completed is visible minus remaining. Exceptions are counted only among remaining
        // documents.
        return new DepartmentWorkflowSummary(visible.Length, visible.Length - remaining.Length, remaining.Count(document => DocumentWorkflowService.HasOpenException(document, date)), remaining) { CompletedDocuments = visible.Except(remaining).ToArray() };
    }

    public static DepartmentWorkflowSummary Department(IEnumerable<LANBEVIADocument> documents, DateOnly date, LANBEVIADataSet data)
    {
        var visible = documents.Where(document => !document.IsPrivateDraft && !document.SupersededByDocumentId.HasValue && !document.TabletDisabled).ToArray();
        // With no recurring-task documents, the result is just the date-only overload on the
        // filtered set.
        if (!visible.Any(document => document.RecurringTasksEnabled))
        {
            return Department(visible, date);
        }

        var recurring = Department(visible.Where(document => !document.RecurringTasksEnabled), date);
        var completed = recurring.CompletedDocuments.ToList();
        var remaining = recurring.Remaining.ToList();
        var due = recurring.Due;
        var exceptions = recurring.Exceptions;
        // Only accepted submissions count, grouped by occurrence id.
        var accepted = data.RecurringSubmissionDecisions.Where(item => item.Disposition == RecurringAdmissionDisposition.Accepted).Select(item => item.SubmissionId).ToHashSet();
        var submissions = data.RecurringTaskSubmissions.Where(item => accepted.Contains(item.Id)).ToLookup(item => item.OccurrenceId);
        foreach (var document in visible.Where(document => document.RecurringTasksEnabled))
        {
            // Occurrences of this document's series and department up to the date are grouped by
            // week key and scheduled date. A group is skipped unless it is scheduled for the date
            // or has a submission confirmed on it.
            foreach (var scheduledWeek in data.RecurringTaskOccurrences.Where(item => item.WeekKey.SeriesId == document.RecurrenceSeriesId && item.WeekKey.DepartmentId == document.RecurrenceDepartmentId && item.ScheduledDate <= date).GroupBy(item => (item.WeekKey, item.ScheduledDate)))
            {
                var weekSubmissions = scheduledWeek.SelectMany(item => submissions[item.Id]).ToArray();
                if (scheduledWeek.Key.ScheduledDate != date && !weekSubmissions.Any(item => DateOnly.FromDateTime(item.Confirmation.ConfirmedAt.LocalDateTime) == date))
                {
                    continue;
                }

                var items = scheduledWeek.Select(item => RecurringTaskPresentation.ForOccurrence(data, item.Id, date)).ToArray();
                // Each qualifying group adds one to due, so one document can count several times.
                due++;
                if (items.Any(item => item.Stage is RecurringTaskStage.Exception or RecurringTaskStage.BiologicalEvidenceRequired) || DocumentWorkflowService.HasOpenException(document, date))
                {
                    exceptions++;
                }

                // A group is complete only if it has at least one submission confirmed on the date
                // and every item is completed with no exception or evidence stage.
                if (weekSubmissions.Length > 0 && items.All(item => item.IsCompleted && item.Stage is not (RecurringTaskStage.Exception or RecurringTaskStage.BiologicalEvidenceRequired)) && weekSubmissions.Any(item => DateOnly.FromDateTime(item.Confirmation.ConfirmedAt.LocalDateTime) == date))
                {
                    // The completed entry is a signed copy of the first item's document. It
                    // carries the latest confirmation time and all of the group's confirmations.
                    completed.Add(items[0].Document with { Status = DocumentStatus.Signed, SignedAt = weekSubmissions.Max(item => item.Confirmation.ConfirmedAt), Confirmations = weekSubmissions.Select(item => item.Confirmation).ToArray() });
                }
                else
                {
                    remaining.Add(document);
                }
            }
        }

        return new DepartmentWorkflowSummary(due, completed.Count, exceptions, remaining) { CompletedDocuments = completed };
    }

    private static bool SignedToday(LANBEVIADocument document, DateOnly date) =>
        document.SignedAt is { } signedAt && DateOnly.FromDateTime(signedAt.LocalDateTime) == date;

    public static string DeliveryStage(LANBEVIADocument document, LANBEVIADataSet data)
    {
        if (!document.SignedAt.HasValue)
        {
            return "NotSigned";
        }

        // If the signed hash is blank, no receipt matches and the result is SignedOnDevice.
        var receipts = data.DeliveryReceipts.Where(receipt =>
            receipt.DocumentId == document.Id &&
            !string.IsNullOrWhiteSpace(document.SignedPayloadHash) &&
            string.Equals(receipt.PayloadHash, document.SignedPayloadHash, StringComparison.OrdinalIgnoreCase)).ToArray();
        // Stages are checked from the furthest: saved PC output, then PC receipt, then cloud.
        if (receipts.Any(receipt => receipt.Destination == "PC" && receipt.OutputSavedAt.HasValue))
        {
            return "OutputSaved";
        }

        if (receipts.Any(receipt => receipt.Destination == "PC"))
        {
            return "PcReceived";
        }

        return receipts.Any(receipt => receipt.Destination == "Cloud") ? "CloudStored" : "SignedOnDevice";
    }
}
