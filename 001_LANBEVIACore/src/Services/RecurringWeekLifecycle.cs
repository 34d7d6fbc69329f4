/*
 * Each method that changes data first acquires asset ownership from the JsonDocumentStore, works
 * through the owned view of the store, loads the whole data snapshot, checks its preconditions and
 * saves a new snapshot built with `with` expressions. EnsureWeekAsync checks the single released
 * template of a series against its recomputed revision, appends that week's occurrences that are
 * not yet stored, and pins the week through RecurringTaskWorkflowService.
 * EnsureScheduledWeeksAsync steps Monday by Monday up to a given day and calls EnsureWeekAsync for
 * each week that yields occurrences. CloseWeekAsync, MarkMissedAsync and ReopenWeekAsync then
 * change only the Resolution of stored occurrences.
 */
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.Core.Services;

/// <summary>
/// Idempotently materialises and explicitly closes/misses one immutable weekly
/// release boundary without inferring expiry from the system clock.
/// </summary>
public sealed class RecurringWeekLifecycle(JsonDocumentStore store)
{
    public async Task<RecurringWeekKey> EnsureWeekAsync(
        Guid seriesId,
        DateOnly scheduledDate,
        CancellationToken token = default)
    {
        // Ownership is held until the method returns, so the load, the save and the pin below all
        // run under the same acquisition.
        await using var ownership = await store.AcquireAssetOwnershipAsync(token);
        var owned = store.WithAssetOwnership(ownership);

        var data = await owned.LoadAsync(token);
        // SingleOrDefault throws if two released documents match the series; a null result becomes
        // the exception below.
        var document = data.Documents.SingleOrDefault(item =>
                           item.RecurringTasksEnabled &&
                           item.RecurrenceSeriesId == seriesId &&
                           !item.IsPrivateDraft &&
                           !item.TabletDisabled &&
                           !item.SupersededByDocumentId.HasValue) ??
                       throw new InvalidOperationException("The released recurring template is not available.");
        var definitions = data.RecurringTaskDefinitions
            .Where(item => item.SeriesId == seriesId &&
                           item.TemplateDocumentId == document.RecurrenceTemplateDocumentId)
            .ToArray();
        if (definitions.Length == 0 || document.RecurrenceSchedule is null)
        {
            throw new InvalidOperationException("Prepare the task fields and calendar first.");
        }

        // The revision is recomputed from the document and its definitions. A mismatch with the
        // stored revision means edits were made that have not been published, and occurrences are
        // never generated from such a state.
        var revision = await RecurringTemplateRevision.CreateAsync(document, definitions, token);
        if (revision != document.RecurrenceTemplateRevision)
        {
            throw new InvalidOperationException("The recurring template changed. Publish its new revision first.");
        }

        var key = RecurringTaskPolicy.WeekKey(seriesId, revision, document.RecurrenceDepartmentId, scheduledDate);
        var occurrences = definitions
            .SelectMany(definition => RecurringTaskPolicy.CreateOccurrences(
                definition,
                revision,
                key.DepartmentId,
                document.RecurrenceSchedule,
                scheduledDate))
            .ToArray();
        if (occurrences.Length == 0)
        {
            throw new InvalidOperationException("This week has no scheduled tasks.");
        }

        // Occurrences whose Id is already stored are skipped, and the save is skipped entirely
        // when none are new. Repeated calls for the same week therefore do not add duplicate Ids.
        var ids = data.RecurringTaskOccurrences.Select(item => item.Id).ToHashSet();
        if (occurrences.Any(item => !ids.Contains(item.Id)))
        {
            await owned.SaveAsync(data with
            {
                RecurringTaskOccurrences =
                    [..data.RecurringTaskOccurrences, ..occurrences.Where(item => !ids.Contains(item.Id))]
            }, token);
        }

        // The week is pinned even when nothing new was saved, through the same owned store.
        await new RecurringTaskWorkflowService(owned).PinWeekAsync(key, token);
        return key;
    }

    public async Task EnsureScheduledWeeksAsync(DateOnly today, CancellationToken token = default)
    {
        // This read takes no ownership; each EnsureWeekAsync call below acquires its own and
        // reloads the data.
        var data = await store.LoadAsync(token);
        foreach (var document in data.Documents.Where(item => item.RecurringTasksEnabled &&
                                                               !item.IsPrivateDraft &&
                                                               !item.TabletDisabled &&
                                                               !item.SupersededByDocumentId.HasValue &&
                                                               item.RecurrenceSchedule is not null))
        {
            var weeks = data.RecurringWeekSnapshots.Where(item =>
                    item.Key.SeriesId == document.RecurrenceSeriesId &&
                    item.Key.TemplateRevision == document.RecurrenceTemplateRevision)
                .ToArray();
            // With no stored weeks for this series and revision, the walk starts at the schedule's
            // first date. Otherwise it starts at the Monday of the latest ISO week already stored,
            // so that week is ensured again.
            var start = weeks.Length == 0
                ? CalendarSchedulePolicy.FirstDate(document.RecurrenceSchedule!)
                : weeks.Select(item => DateOnly.FromDateTime(
                    System.Globalization.ISOWeek.ToDateTime(
                        item.Key.IsoYear,
                        item.Key.IsoWeek,
                        DayOfWeek.Monday))).Max();
            // Moves back to Monday: (DayOfWeek + 6) % 7 counts days since Monday. For a Wednesday
            // (3) that is (3+6)%7 = 2 days; for a Sunday (0) it is 6.
            var monday = start.DayNumber - ((int)start.DayOfWeek + 6) % 7;
            var definitions = data.RecurringTaskDefinitions
                .Where(item => item.SeriesId == document.RecurrenceSeriesId &&
                               item.TemplateDocumentId == document.RecurrenceTemplateDocumentId)
                .ToArray();
            // Each step is one week, starting from a Monday. A week whose Monday falls after today
            // is not visited, while the week containing today is. Math.Max keeps the day number
            // from going below 0.
            for (var day = Math.Max(0, monday); day <= today.DayNumber; day += 7)
            {
                token.ThrowIfCancellationRequested();
                var date = DateOnly.FromDayNumber(day);
                // Weeks for which no definition yields an occurrence are skipped instead of
                // failing in EnsureWeekAsync. An exception from EnsureWeekAsync, such as a
                // revision mismatch, ends the whole run.
                if (definitions.Any(definition =>
                        RecurringTaskPolicy.CreateOccurrences(
                            definition,
                            document.RecurrenceTemplateRevision,
                            document.RecurrenceDepartmentId,
                            document.RecurrenceSchedule!,
                            date).Count > 0))
                {
                    await EnsureWeekAsync(document.RecurrenceSeriesId, date, token);
                }
            }
        }
    }

    public async Task CloseWeekAsync(RecurringWeekKey key, CancellationToken token = default)
    {
        await using var ownership = await store.AcquireAssetOwnershipAsync(token);
        var owned = store.WithAssetOwnership(ownership);
        var data = await owned.LoadAsync(token);
        var tasks = data.RecurringTaskOccurrences.Where(item => item.WeekKey == key).ToArray();
        if (tasks.Length == 0)
        {
            throw new InvalidOperationException("The recurring week is not available.");
        }

        // A week with no Open tasks is already resolved, so closing it again does nothing.
        if (tasks.All(item => item.Resolution != RecurringTaskResolution.Open))
        {
            return;
        }

        // Every task still Open must have reached the ReceivedByPc stage. Missed or Closed tasks
        // are not checked.
        if (tasks.Any(item => item.Resolution == RecurringTaskResolution.Open &&
                              RecurringTaskPresentation.ForOccurrence(data, item.Id, item.ScheduledDate).Stage !=
                              RecurringTaskStage.ReceivedByPc))
        {
            throw new InvalidOperationException("Save pending signatures, review conflicts and record missed tasks before closing the week.");
        }

        // The week is composed only when at least one submission belongs to one of its tasks.
        if (data.RecurringTaskSubmissions.Any(item => tasks.Any(task => task.Id == item.OccurrenceId)))
        {
            await new RecurringWeekComposer(owned).ComposeAsync(key, token);
        }

        // Reloaded so the save starts from the latest state, including anything ComposeAsync
        // changed, rather than from the earlier snapshot.
        data = await owned.LoadAsync(token);
        // Only Open tasks become Closed; Missed tasks keep their resolution.
        await owned.SaveAsync(data with
        {
            RecurringTaskOccurrences = data.RecurringTaskOccurrences.Select(item =>
                item.WeekKey == key &&
                item.Resolution == RecurringTaskResolution.Open
                    ? item with { Resolution = RecurringTaskResolution.Closed }
                    : item).ToArray()
        }, token);
    }

    public async Task MarkMissedAsync(Guid occurrenceId, CancellationToken token = default)
    {
        await using var ownership = await store.AcquireAssetOwnershipAsync(token);
        var owned = store.WithAssetOwnership(ownership);
        var data = await owned.LoadAsync(token);
        // Single throws when the Id is unknown.
        var occurrence = data.RecurringTaskOccurrences.Single(item => item.Id == occurrenceId);
        var captures = data.RecurringTaskSubmissions
            .Where(item => item.OccurrenceId == occurrenceId).ToArray();
        // A task cannot be marked Missed while its week task is Closed, while any of its
        // submissions is not yet received for its week, or while any decision on those submissions
        // still needs review.
        if (occurrence.Resolution == RecurringTaskResolution.Closed ||
            captures.Any(item => !RecurringDeliveryReceiptPolicy.IsReceived(
                data,
                item,
                occurrence.WeekKey)) ||
            data.RecurringSubmissionDecisions.Any(item =>
                captures.Any(capture => capture.Id == item.SubmissionId) &&
                item.Disposition == RecurringAdmissionDisposition.NeedsReview))
        {
            throw new InvalidOperationException(
                "Resolve pending delivery or review before recording missed work.");
        }

        var presentation = RecurringTaskPresentation.ForOccurrence(
            data,
            occurrenceId,
            occurrence.ScheduledDate);
        // Completion comes from the presentation stage, not from the stored resolution, so work
        // counted as done there is refused.
        if (presentation.IsCompleted)
        {
            throw new InvalidOperationException("Completed work cannot be marked missed.");
        }

        await owned.SaveAsync(data with
        {
            RecurringTaskOccurrences = data.RecurringTaskOccurrences.Select(item =>
                item.Id == occurrenceId
                    ? item with { Resolution = RecurringTaskResolution.Missed }
                    : item).ToArray()
        }, token);
    }

    public async Task ReopenWeekAsync(RecurringWeekKey key, CancellationToken token = default)
    {
        await using var ownership = await store.AcquireAssetOwnershipAsync(token);
        var owned = store.WithAssetOwnership(ownership);
        var data = await owned.LoadAsync(token);
        if (!data.RecurringTaskOccurrences.Any(item => item.WeekKey == key))
        {
            throw new InvalidOperationException("The recurring week is not available.");
        }

        // Both Closed and Missed tasks return to Open. A week that is already fully open is still
        // saved unchanged, and only an unknown week key is refused.
        await owned.SaveAsync(data with
        {
            RecurringTaskOccurrences = data.RecurringTaskOccurrences.Select(item =>
                item.WeekKey == key && item.Resolution != RecurringTaskResolution.Open
                    ? item with { Resolution = RecurringTaskResolution.Open }
                    : item).ToArray()
        }, token);
    }
}
