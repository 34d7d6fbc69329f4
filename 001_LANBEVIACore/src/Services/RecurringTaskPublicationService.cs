/*
 * Publishes recurring task definitions for a document as a week of task occurrences, holding the
 * store's asset ownership for the whole operation. PublishAsync checks the document, department
 * and definitions, gives a private draft its own task IDs and series, and pins earlier weeks that
 * have no snapshot yet. It then saves the published document, definitions and occurrences in one
 * save and pins the new week. PublishForDepartmentsAsync validates once, derives a separate copy
 * document with its own IDs for each extra target department, writes each copy's PDFs and record,
 * and then calls PublishAsync for every copy and finally for the source's own department. Both
 * methods load and save only through the owned store view.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;
using UglyToad.PdfPig;

namespace LANBEVIA.Core.Services;

/// <summary>
/// The injected store is used only to acquire asset ownership and build the owned view that every
/// load and save goes through.
/// </summary>
public sealed class RecurringTaskPublicationService(JsonDocumentStore store)
{
    /// <summary>
    /// Returns the key of the week it pinned last. Validation failures throw
    /// InvalidOperationException before anything is saved; weeks pinned in the loop below happen
    /// before the main save.
    /// </summary>
    public async Task<RecurringWeekKey> PublishAsync(
        Guid documentId,
        int departmentId,
        CalendarSchedule schedule,
        IReadOnlyList<RecurringTaskDefinition> definitions,
        DateOnly weekDate,
        bool overlapsAcknowledged = false,
        CancellationToken token = default)
    {
        // Copies each definition's day-to-area bindings into new read-only collections, so later
        // changes to the caller's lists cannot alter definitions that were already validated and
        // hashed into the revision.
        definitions = Array.AsReadOnly(definitions.Select(item => item with
        {
            DayAreaBindings = new ReadOnlyDictionary<int, IReadOnlyList<Guid>>(
                item.DayAreaBindings.ToDictionary(
                    pair => pair.Key,
                    pair => (IReadOnlyList<Guid>)Array.AsReadOnly(pair.Value.ToArray())))
        }).ToArray());
        // Publication may translate a caller's draft ID into its released
        // container and identity, so it owns the asset gate directly.
        // RecurringTaskWorkflowService can then pin the completed week
        // without attempting a nested acquisition of the same async lock.
        await using var ownership = await store.AcquireAssetOwnershipAsync(
            token);
        // Every load and save below goes through this owned view, and the workflow service is
        // built on it too.
        var owned = store.WithAssetOwnership(ownership);
        var data = await owned.LoadAsync(token);
        // SingleOrDefault also throws if two stored documents share the ID.
        var document = data.Documents.SingleOrDefault(item => item.Id == documentId)
                       ?? throw new InvalidOperationException("The document is not available.");
        // Publication translates a private draft back into its released
        // template, so it must name the same department as its current lock
        // rather than opening an independent department queue.
        data = DepartmentHierarchy.RequireDepartment(data, departmentId);
        // && binds tighter than ||, so the name check applies only when the department has a
        // stored name: department 3 named "Kitchen" passes for sector "kitchen", while a
        // department with no stored name skips that clause.
        if (departmentId <= 0
            || data.DeletedSectorIds.Contains(departmentId)
            || (document.RecurrenceDepartmentId > 0
                && document.RecurrenceDepartmentId != departmentId)
            || data.SectorNames.TryGetValue(
                departmentId, out var departmentName)
            && !string.Equals(
                departmentName, document.Sector, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "Choose the document's department before publishing.");
        }
        // A document that has never been published acts as its own template; the series falls back
        // to the first definition's series, and to Guid.Empty when there are no definitions.
        var preparationTemplateId = document.RecurrenceTemplateDocumentId == Guid.Empty
            ? document.Id : document.RecurrenceTemplateDocumentId;
        var preparationSeries = document.RecurrenceSeriesId != Guid.Empty
            ? document.RecurrenceSeriesId
            : definitions.FirstOrDefault()?.SeriesId ?? Guid.Empty;
        // Every incoming definition must match both IDs. An empty list passes here but fails
        // later, because no occurrences can be created.
        if (definitions.Any(item =>
                item.SeriesId != preparationSeries
                || item.TemplateDocumentId != preparationTemplateId))
        {
            throw new InvalidOperationException(
                "The tasks belong to another document.");
        }
        LANBEVIADocument? source = null;
        // A draft can be published only while the released document it was copied from still
        // exists and has not been replaced.
        if (document.IsPrivateDraft)
        {
            source = data.Documents.SingleOrDefault(
                    item => item.Id == document.DraftSourceDocumentId)
                ?? throw new InvalidOperationException(
                    "The draft's released source is missing.");
            if (source.SupersededByDocumentId is not null)
                throw new InvalidOperationException(
                    "This version has already been replaced.");
        }
        // A draft becomes its own template, and its series is derived from the draft's ID, so
        // publishing the same draft again yields the same series.
        var templateId = document.IsPrivateDraft
            ? document.Id : preparationTemplateId;
        var series = document.IsPrivateDraft
            ? RecurringTaskPolicy.StableId(
                $"published-series|{document.Id:D}")
            : preparationSeries;
        if (document.IsPrivateDraft)
        {
            // A released master owns the stable identities that mobile offline
            // collections archive.  A draft textually copied from the master
            // must not publish those same Ids into its new container.
            definitions = definitions.Select(item => item with
            {
                Id = RecurringTaskPolicy.StableId(
                    $"published-task|{document.Id:D}|{item.Id:D}"),
                SeriesId = series,
                TemplateDocumentId = templateId
            }).ToArray();
        }
        // An incoming ID that is already stored must belong to the same series and template; such
        // matches are replaced further down rather than rejected.
        if (definitions.Any(incoming => data.RecurringTaskDefinitions.Any(
                existing => existing.Id == incoming.Id
                            && (existing.SeriesId != incoming.SeriesId
                                || existing.TemplateDocumentId
                                != incoming.TemplateDocumentId))))
        {
            throw new InvalidOperationException(
                "A task ID already belongs to another document.");
        }
        // A draft may be tablet-disabled, but a released document must not be, and no superseded
        // document can publish.
        if ((!document.IsPrivateDraft && document.TabletDisabled)
            || document.SupersededByDocumentId is not null)
            throw new InvalidOperationException(
                "Release the document before publishing its tasks.");
        // A document that already holds confirmations may publish only if recurring tasks were
        // already enabled on it.
        if (document.Confirmations.Count > 0 && !document.RecurringTasksEnabled)
            throw new InvalidOperationException(
                "Keep the completed record and prepare a clean template for the new tasks.");
        // The normalized schedule is the one used for validation, occurrence creation and the
        // fields stored on the document.
        var normalized = CalendarSchedulePolicy.Normalize(schedule);
        // The unsigned PDF is opened only for its page count, and it is disposed before any save.
        using (var unsigned = PdfDocument.Open(document.UnsignedCopyPath))
        {
            if (!RecurringPublishValidation.Validate(
                    definitions, document.Areas, normalized, unsigned.NumberOfPages,
                    overlapsAcknowledged).CanPublish)
                throw new InvalidOperationException(
                    "Review the task fields, dates and overlaps before publishing.");
        }
        // The master revision is logical: editing tasks must not invalidate
        // immutable weeks that were already released or completed under the
        // same master-document identity.
        var revision = await RecurringTemplateRevision.CreateAsync(
            document, definitions, token);
        // The week key is built from the final series and the revision of the final, possibly
        // re-identified, definitions.
        var weekKey = RecurringTaskPolicy.WeekKey(
            series, revision, departmentId, weekDate);
        var occurrences = definitions.SelectMany(
            item => RecurringTaskPolicy.CreateOccurrences(
                item, revision, departmentId, normalized, weekDate)).ToArray();
        // Also reached when definitions is empty, since then no occurrences exist.
        if (occurrences.Length == 0)
            throw new InvalidOperationException("This week has no scheduled tasks.");
        // Pins before the main save use data saved by earlier publications; prior weeks are looked
        // up under the preparation series, which for a draft is its master's series.
        var workflow = new RecurringTaskWorkflowService(owned);
        // Completed history must not appear to revert when a next task cycle
        // is published. When this department previously had saved progress but
        // no pinned week yet, capture that exact progress immutably before
        // replacing the current task master.
        foreach (var prior in data.RecurringTaskOccurrences
                     .Where(item => item.WeekKey.SeriesId == preparationSeries)
                     .Select(item => item.WeekKey)
                     .Distinct())
        {
            // Weeks that already have a snapshot are skipped, so each prior week is pinned only
            // once.
            if (data.RecurringWeekSnapshots.Any(item => item.Key == prior)) continue;
            await workflow.PinWeekAsync(prior, token);
        }
        // Reload after every week side effect and fold startup migrations
        // into the same atomic save as the new task cycle.
        data = await owned.LoadAsync(token);
        // Runs again because the reload replaced the data that the earlier check returned.
        data = DepartmentHierarchy.RequireDepartment(data, departmentId);
        // Area lists are merged per day across all definitions without duplicates: day 1 bound to
        // [x, y] in one task and [y, z] in another gives [x, y, z].
        var groupedAreas = definitions
            .SelectMany(item => item.DayAreaBindings)
            .GroupBy(pair => pair.Key)
            .ToDictionary(group => group.Key,
                group => (IReadOnlyList<Guid>)group
                    .SelectMany(pair => pair.Value).Distinct().ToArray());
        // The legacy single-area map keeps only the first area of each day and leaves out days
        // whose merged list is empty.
        var publishedDocument = document with
        {
            IsPrivateDraft = false,
            TabletDisabled = false,
            TabletReleaseApproved = true,
            RecurrenceEnabled = true,
            RecurringTasksEnabled = true,
            RecurrenceSeriesId = series,
            RecurrenceTemplateDocumentId = templateId,
            RecurrenceDepartmentId = departmentId,
            RecurrenceTemplateRevision = revision,
            RecurrenceSchedule = normalized,
            RecurrenceWeekdayMask = normalized.WeekdayMask,
            RecurrenceDayAreaGroups = groupedAreas,
            RecurrenceDayAreaIds = groupedAreas.Where(pair => pair.Value.Count > 0)
                .ToDictionary(pair => pair.Key, pair => pair.Value[0]),
            RecurrenceWorkDate = CalendarSchedulePolicy.FirstDate(normalized)
                .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            UpdatedAt = DateTimeOffset.UtcNow
        };
        // The IDs being published replace stored definitions with the same IDs; all other stored
        // definitions are kept.
        var taskIds = definitions.Select(item => item.Id).ToHashSet();
        // When a draft is published, its released source is tablet-disabled and marked as
        // superseded by the draft, with the same timestamp.
        var updated = data with
        {
            Documents = data.Documents.Select(item =>
                    item.Id == documentId
                        ? publishedDocument
                        : item.Id == source?.Id
                            ? item with { TabletDisabled = true,
                                SupersededByDocumentId = documentId,
                                UpdatedAt = publishedDocument.UpdatedAt }
                            : item)
                .ToArray(),
            // A draft may replace the definitions of its own previous edition
            // without dropping unrelated tasks from unrelated documents.
            RecurringTaskDefinitions = data.RecurringTaskDefinitions
                .Where(item => !taskIds.Contains(item.Id)).Concat(definitions).ToArray(),
            RecurringTaskOccurrences = data.RecurringTaskOccurrences
                .Concat(occurrences).GroupBy(item => item.Id).Select(group => group.First())
                .ToArray(),
            RecurringWorkflowSchemaVersion = Math.Max(2, data.RecurringWorkflowSchemaVersion)
        };
        if (source is not null)
        {
            // Adds replacement history only when a draft replaced a released source.
            updated = await DocumentWorkflowService.AddReplacementHistoryToPlanAsync(
                updated, source.Id, publishedDocument.Id, token);
        }
        // Document, definitions and occurrences are written in this single save; the new week is
        // pinned only afterwards, so if pinning fails the publication itself is already saved.
        await owned.SaveAsync(updated, token);
        await workflow.PinWeekAsync(weekKey, token);
        return weekKey;
    }

    /// <summary>
    /// Returns one week key per distinct department, in the order the departments were first given.
    /// </summary>
    public async Task<IReadOnlyList<RecurringWeekKey>> PublishForDepartmentsAsync(
        Guid documentId,
        IReadOnlyList<int> departmentIds,
        CalendarSchedule schedule,
        IReadOnlyList<RecurringTaskDefinition> definitions,
        DateOnly weekDate,
        bool overlapsAcknowledged = false,
        CancellationToken token = default)
    {
        definitions = Array.AsReadOnly(definitions.Select(item => item with
        {
            DayAreaBindings = new ReadOnlyDictionary<int, IReadOnlyList<Guid>>(
                item.DayAreaBindings.ToDictionary(
                    pair => pair.Key,
                    pair => (IReadOnlyList<Guid>)Array.AsReadOnly(pair.Value.ToArray())))
        }).ToArray());
        // Duplicates are removed while order is kept: [4, 4, 7] becomes [4, 7].
        var targets = departmentIds.Distinct().ToArray();
        if (targets.Length == 0)
            throw new InvalidOperationException("Choose at least one department.");
        await using var ownership = await store.AcquireAssetOwnershipAsync(
            token);
        var owned = store.WithAssetOwnership(ownership);
        var data = await owned.LoadAsync(token);
        var source = data.Documents.SingleOrDefault(item => item.Id == documentId)
                     ?? throw new InvalidOperationException(
                         "The document is not available.");
        // The reference is kept so that, after the hierarchy checks, a changed names dictionary
        // shows departments were added and must be saved.
        var departmentNames = data.SectorNames;
        foreach (var department in targets)
            data = DepartmentHierarchy.RequireDepartment(data, department);
        var template = source.RecurrenceTemplateDocumentId == Guid.Empty
            ? source.Id : source.RecurrenceTemplateDocumentId;
        var series = source.RecurrenceSeriesId != Guid.Empty
            ? source.RecurrenceSeriesId
            : definitions.FirstOrDefault()?.SeriesId ?? Guid.Empty;
        if (definitions.Any(item =>
                item.TemplateDocumentId != template || item.SeriesId != series))
            throw new InvalidOperationException("The tasks belong to another document.");
        // Same release rules as in PublishAsync, checked once here before any copy is written.
        if (source.SupersededByDocumentId is not null ||
            (!source.IsPrivateDraft && source.TabletDisabled))
            throw new InvalidOperationException(
                "Prepare the current document before publishing its tasks.");
        if (source.Confirmations.Count > 0 && !source.RecurringTasksEnabled)
            throw new InvalidOperationException(
                "Keep the completed record and prepare a clean template for the new tasks.");
        var normalized = CalendarSchedulePolicy.Normalize(schedule);
        using (var unsigned = PdfDocument.Open(source.UnsignedCopyPath))
        {
            if (!RecurringPublishValidation.Validate(
                    definitions, source.Areas, normalized,
                    unsigned.NumberOfPages, overlapsAcknowledged).CanPublish)
                throw new InvalidOperationException(
                    "Review the task fields, dates and overlaps before publishing.");
        }
        // Fails early, before any copy exists, using the literal revision "preflight" and only the
        // first target to check that the week yields at least one occurrence.
        if (!definitions.SelectMany(item => RecurringTaskPolicy.CreateOccurrences(
                    item, "preflight", targets[0], normalized, weekDate)).Any())
        {
            throw new InvalidOperationException("This week has no scheduled tasks.");
        }
        // Without a stored recurrence department, the first department whose name matches the
        // sector is used; if none matches, FirstOrDefault yields Key 0.
        var sourceDepartment = source.RecurrenceDepartmentId > 0
            ? source.RecurrenceDepartmentId
            : data.SectorNames.FirstOrDefault(pair => string.Equals(
                    pair.Value, source.Sector, StringComparison.OrdinalIgnoreCase)).Key;
        // The dictionary indexer throws KeyNotFoundException if the source department has no
        // stored name.
        if (targets.Contains(sourceDepartment)
            && !string.Equals(
                data.SectorNames[sourceDepartment], source.Sector,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "Choose the document's department before publishing.");
        }
        // A draft's released source must still exist and must not have been replaced.
        if (source.IsPrivateDraft)
        {
            var current = data.Documents.SingleOrDefault(item =>
                item.Id == source.DraftSourceDocumentId);
            if (current is null || current.SupersededByDocumentId is not null)
                throw new InvalidOperationException(
                    "The draft's released source is no longer current.");
        }
        // Each target other than the source's own department gets a plan: a copy document plus
        // copies of the definitions re-identified for that copy.
        var plans = targets.Where(department => department != sourceDepartment).Select(
            department =>
        {
            // The key depends only on the source ID and the department, so a retry finds the copy
            // a previous attempt saved.
            var key = RecurringTaskPolicy.StableId(
                $"department-plan|{source.Id:D}|{department}");
            // The copy starts unsigned and unconfirmed, is not tablet-approved, and points back to
            // the source through DraftSourceDocumentId.
            var copy = source with
            {
                Id = key,
                Sector = data.SectorNames[department],
                WorkingCopyPath = owned.Paths.CreateWorkingCopyPath(
                    key, source.OriginalFileName),
                RecurrenceDepartmentId = department,
                RecurrenceSeriesId = RecurringTaskPolicy.StableId(
                    $"department-series|{key:D}"),
                RecurrenceTemplateDocumentId = key, IsPrivateDraft = false,
                DraftSourceDocumentId = source.Id, TabletDisabled = false,
                TabletReleaseApproved = false, RecurringTasksEnabled = true,
                Confirmations = [], ConfirmationAreaBindings =
                    new Dictionary<Guid, IReadOnlyList<Guid>>(),
                SignedAt = null, SignedCopyPath = "", SignedPayloadHash = "",
                SignedPayloadSizeBytes = 0, OutputDeliveryPending = false,
                LastSignedQueueItemId = Guid.Empty, RecurringOutputWeek = null,
                WorkflowExceptions = [], Status = DocumentStatus.ReadyToSign,
                UpdatedAt = DateTimeOffset.UtcNow
            };
            // The copy's unsigned path is the ".template" file beside its own working file; both
            // are written from the source's unsigned PDF below.
            copy = copy with { UnsignedCopyPath = copy.WorkingCopyPath + ".template" };
            // Task IDs include the source, the original task and the department, so each
            // department's copy gets its own task identities.
            var definitionCopies = definitions.Select(item => item with
            {
                Id = RecurringTaskPolicy.StableId(
                    $"department-task|{source.Id:D}|{item.Id:D}|{department}"),
                SeriesId = copy.RecurrenceSeriesId,
                TemplateDocumentId = copy.Id
            }).ToArray();
            return (Document: copy, Definitions: definitionCopies);
        }).ToArray();
        // Every plan is checked before anything is written. A copy that already exists must be
        // active, derived from this source, for the same department, and its stored definitions
        // must give the same revision as the new ones; otherwise the whole call stops.
        foreach (var plan in plans)
        {
            var existing = data.Documents.SingleOrDefault(item =>
                item.Id == plan.Document.Id);
            // Because || short-circuits, the two revisions are computed only when all the cheaper
            // checks have passed.
            if (existing is not null
                && (existing.TabletDisabled || existing.SupersededByDocumentId
                        is not null
                    || existing.DraftSourceDocumentId != source.Id
                    || existing.RecurrenceDepartmentId
                        != plan.Document.RecurrenceDepartmentId
                    || await RecurringTemplateRevision.CreateAsync(
                        existing,
                        data.RecurringTaskDefinitions.Where(
                            item => item.TemplateDocumentId == existing.Id).ToArray(),
                        token)
                    != await RecurringTemplateRevision.CreateAsync(
                        source, plan.Definitions, token)))
            {
                throw new InvalidOperationException(
                    "This department's plan changed. Prepare a new draft before publishing.");
            }
            // A newly derived department copy must never adopt an ordinary source
            // PDF that survived a failed Bypass. Existing plans above already
            // proved that their current semantic retry owns the same copy.
            if (existing is null && File.Exists(plan.Document.WorkingCopyPath))
            {
                throw new IOException(
                    "The new department copy would replace an existing private file.");
            }
        }
        // Keys are gathered in publishing order and reordered at the end.
        var keys = new List<RecurringWeekKey>();
        // Persist departments added by the hierarchy check before any
        // department copy is written.
        if (!ReferenceEquals(departmentNames, data.SectorNames))
            await owned.SaveAsync(data, token);
        // Built over the owned view so that the nested PublishAsync calls use this same ownership.
        var publisher = new RecurringTaskPublicationService(owned);
        foreach (var plan in plans)
        {
            // Reloaded on each pass because the previous PublishAsync saved new data.
            var refreshed = await owned.LoadAsync(token);
            // Files and the document record are written only for a copy that is not stored yet; on
            // a retry the stored copy is reused and only published again.
            if (!refreshed.Documents.Any(item => item.Id == plan.Document.Id))
            {
                await using (var transaction = await DocumentAssetTransaction.BeginAsync(
                                 owned, plan.Document, token))
                {
                    await using var copySource = File.OpenRead(
                        source.UnsignedCopyPath);
                    await transaction.WriteAtomicallyAsync(
                        copySource, plan.Document.WorkingCopyPath, token);
                    // Rewinds the stream so the same source bytes are written to the copy's
                    // unsigned path as well.
                    copySource.Position = 0;
                    await transaction.WriteAtomicallyAsync(
                        copySource, plan.Document.UnsignedCopyPath, token);
                    // The copy's record is saved inside the transaction scope that wrote its
                    // files.
                    await owned.SaveAsync(refreshed with
                    {
                        Documents = [.. refreshed.Documents, plan.Document]
                    }, token);
                }
            }
            // Each copy publishes with its own definitions and department, but with the schedule
            // and week shared by all targets.
            keys.Add(await publisher.PublishAsync(
                plan.Document.Id, plan.Document.RecurrenceDepartmentId,
                normalized, plan.Definitions, weekDate,
                overlapsAcknowledged, token));
        }
        // The source's own department is published last, after all its copies.
        if (targets.Contains(sourceDepartment))
        {
            keys.Add(await publisher.PublishAsync(
                source.Id, sourceDepartment, normalized, definitions, weekDate,
                overlapsAcknowledged, token));
        }
        // Single requires exactly one key per department; the result follows the distinct targets'
        // order, not the publishing order.
        return Array.AsReadOnly(targets.Select(department =>
            keys.Single(key => key.DepartmentId == department)).ToArray());
    }
}
