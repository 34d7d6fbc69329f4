/*
 * Restores one settings-history value onto a document's field size or recurrence schedule, and
 * rejects the restore if the field would leave the page or the schedule would stop covering its
 * weekdays. An unpublished document is edited in place; a published one is copied to a private
 * draft, changed there and republished. Helpers follow supersession links forward to the head
 * document and back to the root, collect every document that shares a head, and refill missing
 * weekday area groups from the newest matching queued signing snapshots. The file also validates
 * history targets, edits signing-step metadata on fields that are not locked or captured, and
 * looks up published template revisions. Both public methods first re-enter through
 * WithAssetOwnershipAsync when the store lacks asset ownership.
 */
using System.Security.Cryptography;
using System.Text.Json;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;
using UglyToad.PdfPig;

namespace LANBEVIA.Core.Services;

public sealed partial class DocumentWorkflowService
{
    /// <summary>
    /// All checks that can reject the restore run before the first write. A rejection returns a
    /// Failed, RevisionRequired or NotAvailable result, and a completed restore returns null.
    /// </summary>
    private async Task<SettingsHistoryRestoreResult> ApplyHistoryDocumentSettingAsync(
        SettingsHistoryRestoreRequest request,
        LANBEVIADocument source,
        LANBEVIADataSet data,
        CancellationToken token)
    {
        LANBEVIADocument changed = source;
        // A Schedule target takes the requested schedule, which may be null to clear recurrence.
        // Every other target keeps the document's current schedule, so the weekday checks below
        // still run against it.
        CalendarSchedule? schedule = request.Target.Kind == SettingsHistoryKind.Schedule
            ? request.DesiredValue.Schedule
            : source.RecurrenceSchedule;
        if (request.Target.Kind == SettingsHistoryKind.FieldDefaults)
        {
            // Single throws unless exactly one area matches both the id and the kind.
            SignatureArea field = source.Areas.Single(area => area.Id == request.Target.FieldId
                && area.Kind == request.Target.FieldKind);
            // Only the size is restored. X and Y stay where they are, so the bounds check below
            // tests the old position with the restored size.
            SignatureArea replacement = field with
            {
                Width = request.DesiredValue.FieldDefaults!.Width,
                Height = request.DesiredValue.FieldDefaults.Height
            };
            replacement.Validate();
            // Positions and sizes are page fractions. An area at X 0.7 with a restored Width of
            // 0.4 would end at 1.1 and is rejected.
            if (replacement.X + replacement.Width > 1 || replacement.Y + replacement.Height > 1)
            {
                return new(SettingsHistoryRestoreStatus.Failed, null);
            }

            // The area is swapped by id, so area order is kept. The weekday checks below then see
            // the restored size.
            changed = source with
            {
                Areas = source.Areas.Select(area => area.Id == field.Id ? replacement : area).ToArray()
            };
        }
        // The schedule is normalized before it is used for group lookup, where
        // CalendarSchedulePolicy.Identity compares it with queued snapshots.
        if (schedule is not null) schedule = CalendarSchedulePolicy.Normalize(schedule);
        IReadOnlyDictionary<int, IReadOnlyList<Guid>> groups = HistoryCalendarGroups(data, source, schedule);
        IReadOnlyList<RecurringTaskDefinition> definitions = HistoryTaskDefinitions(data, source);
        if (source.RecurringTasksEnabled && schedule is not null)
        {
            using PdfDocument pdf = PdfDocument.Open(source.UnsignedCopyPath);
            // Documents with recurring tasks are checked against their task definitions and the
            // page count of the unsigned copy.
            if (!RecurringPublishValidation.Validate(definitions, changed.Areas, schedule, pdf.NumberOfPages, false).CanPublish)
                return new(SettingsHistoryRestoreStatus.RevisionRequired, null);
        }
        else if (schedule is not null)
        {
            // Bit n of WeekdayMask selects day n. With mask 5, days 0 and 2 each need a group
            // naming at least one existing Signature or Done area, or the restore needs a
            // revision.
            bool gapped = Enumerable.Range(0, 7).Where(day => (schedule.WeekdayMask & (1 << day)) != 0)
                .Any(day => !groups.TryGetValue(day, out IReadOnlyList<Guid>? areas) || !areas.Any(id =>
                    changed.Areas.Any(area => area.Id == id
                        && area.Kind is SignatureAreaKind.Signature or SignatureAreaKind.Done)));
            if (gapped) return new(SettingsHistoryRestoreStatus.RevisionRequired, null);
        }
        // Creating the private draft for a published document needs the unsigned copy on disk.
        if (HistoryPublished(source) && (string.IsNullOrWhiteSpace(source.UnsignedCopyPath)
            || !File.Exists(source.UnsignedCopyPath)))
        {
            return new(SettingsHistoryRestoreStatus.NotAvailable, null);
        }
        // Each later step continues from the id returned by the previous step, so edits stack on
        // the same working document.
        Guid workingId = HistoryPublished(source)
            ? (await CreatePrivateDraftAsync(source.Id, token)).Id
            : source.Id;
        if (request.Target.Kind == SettingsHistoryKind.FieldDefaults)
        {
            workingId = (await AddOrUpdateAreaAsync(workingId, changed.Areas
                .Single(area => area.Id == request.Target.FieldId), token)).Id;
        }
        if (request.Target.Kind == SettingsHistoryKind.Schedule)
        {
            // A null schedule clears all recurrence. A new schedule is applied here only for
            // documents without recurring tasks. Documents with recurring tasks get it through
            // publication or through the configure step further down.
            if (schedule is null) workingId = (await ClearHistoryScheduleAsync(workingId, token)).Id;
            else if (!source.RecurringTasksEnabled)
                workingId = (await ConfigureCalendarRecurrenceAsync(workingId, schedule, groups, token)).Id;
        }
        if (HistoryPublished(source))
        {
            if (source.RecurringTasksEnabled && schedule is not null)
            {
                // A published document with recurring tasks is republished through the task
                // publication service, starting from the schedule's first date, instead of
                // PublishDraftAsync.
                await new RecurringTaskPublicationService(_store).PublishAsync(workingId,
                    source.RecurrenceDepartmentId, schedule, definitions,
                    CalendarSchedulePolicy.FirstDate(schedule), false, token);
            }
            else await PublishDraftAsync(workingId, token);
        }
        else if (source.RecurringTasksEnabled && request.Target.Kind == SettingsHistoryKind.Schedule && schedule is not null)
        {
            // An unpublished document with recurring tasks gets the restored schedule here, after
            // any field change.
            await ConfigureCalendarRecurrenceAsync(workingId, schedule, groups, token);
        }
        return null;
    }
    /// <summary>
    /// Every recurrence field is reset to false, zero, null, Guid.Empty, an empty string or an
    /// empty map, and the update is labelled "recurrence-config".
    /// </summary>
    private Task<LANBEVIADocument> ClearHistoryScheduleAsync(Guid id, CancellationToken token) =>
        UpdateWorkflowAsync(id, document => document with
        {
            RecurrenceEnabled = false, RecurringTasksEnabled = false, RecurrenceSchedule = null,
            RecurrenceWeekdayMask = 0, RecurrenceDayAreaGroups = new Dictionary<int, IReadOnlyList<Guid>>(),
            RecurrenceDayAreaIds = new Dictionary<int, Guid>(),
            RecurrenceWorkDate = "", RecurrenceSequence = 0, RecurrenceTemplateDocumentId = Guid.Empty,
            RecurrenceSeriesId = Guid.Empty, RecurrenceTemplateRevision = "",
            RecurrenceDepartmentId = 0, RecurringOutputWeek = null, RecurringOutputRevision = 0
        }, "recurrence-config", token);
    /// <summary>
    /// A private draft never counts as published. Any other document counts once it leaves Draft
    /// status, is approved for tablet release, is signed, holds a confirmation or runs recurring
    /// tasks.
    /// </summary>
    private static bool HistoryPublished(LANBEVIADocument document) => !document.IsPrivateDraft
        && (document.Status != DocumentStatus.Draft || document.TabletReleaseApproved || document.SignedAt is not null
            || document.Confirmations.Count > 0 || document.RecurringTasksEnabled);
    /// <summary>
    /// Follows SupersededByDocumentId links forward. For A to B to C, both A and B resolve to C. A
    /// missing document or a revisited id returns null, so a cycle ends instead of looping.
    /// </summary>
    private static LANBEVIADocument? HistoryHead(LANBEVIADataSet data, Guid id)
    {
        HashSet<Guid> seen = [];
        while (seen.Add(id))
        {
            LANBEVIADocument? document = data.Documents.SingleOrDefault(item => item.Id == id);
            if (document is null) return null;
            if (document.SupersededByDocumentId is null) return document;
            id = document.SupersededByDocumentId.Value;
        }
        return null;
    }
    /// <summary>
    /// Walks back through the document that names the current one as its successor until none is
    /// left. Two such predecessors, or a revisited id, throw.
    /// </summary>
    private static LANBEVIADocument HistorySourceRoot(LANBEVIADataSet data, LANBEVIADocument document)
    {
        if (document.IsPrivateDraft) return document;
        HashSet<Guid> seen = [];
        while (seen.Add(document.Id))
        {
            LANBEVIADocument[] parents = data.Documents.Where(parent =>
                parent.SupersededByDocumentId == document.Id).ToArray();
            if (parents.Length == 0) return document;
            if (parents.Length > 1) throw new InvalidDataException("Ambiguous settings history source aliases.");
            document = parents[0];
        }
        throw new InvalidDataException("Cyclic settings history source aliases.");
    }
    /// <summary>
    /// Collects the id of every document whose forward chain ends at the given document. This is
    /// one head lookup per document.
    /// </summary>
    private static HashSet<Guid> HistoryFamily(LANBEVIADataSet data, LANBEVIADocument head) =>
        data.Documents.Where(document => HistoryHead(data, document.Id)?.Id == head.Id)
        .Select(document => document.Id).ToHashSet();
    /// <summary>
    /// A document with an empty template id is treated as its own template. Definitions must also
    /// match its series id.
    /// </summary>
    private static IReadOnlyList<RecurringTaskDefinition> HistoryTaskDefinitions(
        LANBEVIADataSet data, LANBEVIADocument document) => data.RecurringTaskDefinitions
        .Where(definition => definition.TemplateDocumentId == (document.RecurrenceTemplateDocumentId == Guid.Empty
            ? document.Id : document.RecurrenceTemplateDocumentId)
            && definition.SeriesId == document.RecurrenceSeriesId).ToArray();
    private static IReadOnlyDictionary<int, IReadOnlyList<Guid>> HistoryCalendarGroups(
        LANBEVIADataSet data, LANBEVIADocument document, CalendarSchedule? schedule)
    {
        // The group map is used when present. Otherwise each single legacy area id becomes a
        // one-element list.
        Dictionary<int, IReadOnlyList<Guid>> groups = document.RecurrenceDayAreaGroups.Count > 0
            ? document.RecurrenceDayAreaGroups.ToDictionary(pair => pair.Key, pair => pair.Value)
            : document.RecurrenceDayAreaIds.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<Guid>)new[] { pair.Value });
        if (schedule is null) return groups;
        HashSet<Guid> family = HistoryFamily(data, document);
        string identity = CalendarSchedulePolicy.Identity(schedule);
        // Snapshots are read newest first, and a day is filled only while it is missing, so the
        // newest matching snapshot wins each day.
        foreach (SyncQueueItem item in data.SyncQueue.OrderByDescending(item => item.UpdatedAt))
        {
            QueuedSigningSnapshot? queued = item.SigningSnapshot;
            // A snapshot counts only if it belongs to the same document family and its schedule
            // has the same identity.
            if (queued is null || !family.Contains(queued.DocumentId)
                || CalendarSchedulePolicy.Identity(queued.RecurrenceSchedule) != identity) continue;
            foreach (int day in Enumerable.Range(0, 7).Where(day =>
                (schedule.WeekdayMask & (1 << day)) != 0 && !groups.ContainsKey(day)))
            {
                // A snapshot's group list is preferred, then its legacy single id, otherwise
                // nothing.
                IReadOnlyList<Guid> candidate = queued.RecurrenceDayAreaGroups.TryGetValue(day, out var areas)
                    ? areas : queued.RecurrenceDayAreaIds.TryGetValue(day, out var legacy) ? [legacy] : [];
                // A candidate is used only when every id in it names an area that still exists on
                // the document.
                if (candidate.Count > 0 && candidate.All(id => document.Areas.Any(area => area.Id == id)))
                    groups[day] = candidate.ToArray();
            }
        }
        return groups;
    }
    /// <summary>
    /// Values are equal when their JSON text is identical, so any serialized difference, even in a
    /// nested field, makes them unequal.
    /// </summary>
    private static bool HistoryValuesEqual(SettingsHistoryValue a, SettingsHistoryValue b) =>
        JsonSerializer.Serialize(a) == JsonSerializer.Serialize(b);
    /// <summary>
    /// Returns 64 uppercase hex characters: the SHA-256 digest of the value's UTF-8 JSON.
    /// </summary>
    private static string HistoryHash(object value) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));
    private static void ValidateHistoryTarget(SettingsHistoryTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);
        // Department kinds need a positive department and every other kind needs zero. Only
        // FieldDefaults and Schedule may name a document, and Schedule must name one. Field id and
        // field kind must keep their defaults unless the kind is FieldDefaults. There, document
        // and field ids are either both set or both empty.
        if (!Enum.IsDefined(target.Kind) || !Enum.IsDefined(target.FieldKind) || target.DepartmentId < 0
            || ((target.Kind is SettingsHistoryKind.DepartmentName or SettingsHistoryKind.DepartmentVisibility)
                != target.DepartmentId > 0)
            || (target.Kind is not (SettingsHistoryKind.FieldDefaults or SettingsHistoryKind.Schedule)
                && target.DocumentId != Guid.Empty)
            || (target.Kind == SettingsHistoryKind.Schedule && target.DocumentId == Guid.Empty)
            || (target.Kind != SettingsHistoryKind.FieldDefaults && (target.FieldId != Guid.Empty || target.FieldKind != SignatureAreaKind.Signature))
            || (target.Kind == SettingsHistoryKind.FieldDefaults && (target.DocumentId == Guid.Empty) != (target.FieldId == Guid.Empty)))
            throw new ArgumentException("Settings history target is invalid.", nameof(target));
    }
    public async Task<LANBEVIADocument> UpdateSigningStepAsync(Guid documentId,
        SignatureArea original, SignatureArea proposed, CancellationToken token = default)
    {
        // Without asset ownership, the same call is rerun inside WithAssetOwnershipAsync.
        if (!_store.HasAssetOwnership)
        {
            return await WithAssetOwnershipAsync(service => service.UpdateSigningStepAsync(
                documentId, original, proposed, token), token);
        }
        LANBEVIADataSet data = await _store.LoadAsync(token);
        LANBEVIADocument document = data.Documents.Single(item => item.Id == documentId);
        // Record equality with the stored area detects a stale copy, including a field that was
        // deleted or changed since it was loaded.
        if (document.Areas.SingleOrDefault(item => item.Id == original.Id) != original)
        {
            throw new StoreConflictException("The selected field changed. Reload it before saving.");
        }
        // Only Signature and Done fields qualify. Resetting Role, PredecessorAreaIds and
        // RequireDifferentPredecessorName to their original values must give back the original, so
        // no other property may change.
        if ((original.Kind != SignatureAreaKind.Signature && original.Kind != SignatureAreaKind.Done)
            || proposed with
            {
                Role = original.Role,
                PredecessorAreaIds = original.PredecessorAreaIds,
                RequireDifferentPredecessorName = original.RequireDifferentPredecessorName
            } != original)
        {
            throw new ArgumentException("Only selected signing-step metadata can be changed.", nameof(proposed));
        }
        // Definitions from the live list and from every weekly snapshot that use this document as
        // their template.
        HashSet<Guid> definitions = data.RecurringTaskDefinitions
            .Concat(data.RecurringWeekSnapshots.SelectMany(week => week.Definitions))
            .Where(definition => definition.TemplateDocumentId == documentId)
            .Select(definition => definition.Id).ToHashSet();
        // True if any submission for an occurrence of those definitions confirmed this area or
        // checked it.
        bool heldSubmission = data.RecurringTaskSubmissions.Any(submission =>
            data.RecurringTaskOccurrences.Any(occurrence => occurrence.Id == submission.OccurrenceId
                && definitions.Contains(occurrence.DefinitionId)) && (submission.Confirmation.AreaId == original.Id
                    || submission.Confirmation.CheckedAreaIds.Contains(original.Id)));
        if (original.IsLocked || heldSubmission || document.Confirmations.Any(capture =>
            SignatureFieldCoverage.Covers(document, capture, original.Id)))
        {
            throw new InvalidOperationException("A locked or captured field cannot be changed.");
        }
        // The layout is validated with the proposed area swapped in before anything is saved.
        SigningStepCommitGuard.RequireAllowed(SigningStepPolicy.ValidateLayout(document with
        {
            Areas = document.Areas.Select(item => item.Id == original.Id ? proposed : item).ToArray()
        }));
        return await AddOrUpdateAreaAsync(documentId, proposed, token);
    }
    public async Task<string?> GetPublishedTemplateRevisionAsync(Guid documentId,
        CancellationToken token = default)
    {
        if (!_store.HasAssetOwnership)
        {
            return await WithAssetOwnershipAsync(service => service
                .GetPublishedTemplateRevisionAsync(documentId, token), token);
        }
        LANBEVIADataSet data = await _store.LoadAsync(token);
        return await PublishedRevisionAsync(data, RequirePublishedIdentity(data, documentId), token);
    }
    private static LANBEVIADocument RequirePublishedIdentity(LANBEVIADataSet data, Guid id)
    {
        // A deleted id is rejected even if its record is still in the list.
        if (id == Guid.Empty || data.DeletedDocumentIds.Contains(id))
            throw new InvalidOperationException("Published document was not found.");
        return data.Documents.SingleOrDefault(item => item.Id == id)
            ?? throw new InvalidOperationException("Published document was not found.");
    }
    private static void ValidateWithdrawalRevision(string revision)
    {
        // Requires exactly 64 hex digits of either case, the length HistoryHash produces.
        if (revision is not { Length: 64 } || revision.Any(character => !Uri.IsHexDigit(character)))
            throw new ArgumentException("An exact published template revision is required.", nameof(revision));
    }
}
