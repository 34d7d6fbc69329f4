/*
 * Records signed fields on recurring weekly tasks, upgrades legacy recurring data to workflow
 * schema 2, and publishes frozen weekly snapshots of a recurring template. Each public operation
 * acquires asset ownership from the store, loads the dataset through the owned view, builds a
 * changed copy with record `with` expressions and saves it through the same view, so loading,
 * checking and saving all happen under one ownership scope. TemplateFor, DefinitionFor and
 * DefinitionsForWeek use a pinned week snapshot when one exists and fall back to live documents
 * and definitions otherwise. The revision string from RecurringTemplateRevision links these steps:
 * an occurrence's week key, a signer's expected revision and a pinned snapshot must all agree with
 * it, or the operation throws.
 */
using System.Collections.ObjectModel;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;
using UglyToad.PdfPig;

namespace LANBEVIA.Core.Services;

public sealed class RecurringTaskWorkflowService
{
    private readonly JsonDocumentStore store;
    public RecurringTaskWorkflowService(JsonDocumentStore store) { this.store = store; }

    /// <summary>
    /// Completes a field without touching the sync queue; CaptureForDeliveryAsync differs only in
    /// that the saved dataset also gets a RecurringDeliveryQueue entry for the new submission.
    /// </summary>
    public Task<RecurringTaskSubmission> CompleteRecurringFieldAsync(Guid occurrenceId, SignatureConfirmation confirmation, CancellationToken token = default) =>
        CompleteCoreAsync(occurrenceId, confirmation, false, token);
    public Task<RecurringTaskSubmission> CaptureForDeliveryAsync(Guid occurrenceId, SignatureConfirmation confirmation, CancellationToken token = default) =>
        CompleteCoreAsync(occurrenceId, confirmation, true, token);

    /// <summary>
    /// Every check below runs against the single dataset loaded under ownership, and nothing is
    /// written until all of them pass. Each rejection throws InvalidOperationException, except
    /// where an earlier submission is returned as it stands.
    /// </summary>
    private async Task<RecurringTaskSubmission> CompleteCoreAsync(Guid occurrenceId, SignatureConfirmation confirmation, bool queueForDelivery, CancellationToken token)
    {
        // The ownership is released only when the method ends, so the later SaveAsync still runs
        // under it.
        await using var ownership = await store.AcquireAssetOwnershipAsync(token);
        var owned = store.WithAssetOwnership(ownership);
        LANBEVIADataSet temp = await owned.LoadAsync(token);
        var occurrence = temp.RecurringTaskOccurrences.SingleOrDefault(item => item.Id == occurrenceId) ?? throw new InvalidOperationException("The recurring task is not available.");
        var definition = DefinitionFor(temp, occurrence);
        var template = TemplateFor(temp, occurrence, definition);
        // If the guard returns an existing submission for this occurrence and confirmation, that
        // result is returned at once, ahead of the due-date, binding, publishing and revision
        // checks below.
        if (SigningStepCommitGuard.RequiresEvidenceReview(temp, template, "recurring-field"))
        {
            if (SigningStepCommitGuard.MatchingRecurringRetry(temp, occurrenceId, confirmation) is { } existing)
                return existing;
            SigningStepCommitGuard.RequireNotRetired(temp, template, "recurring-field");
        }
        // The due check uses the clock date of ConfirmedAt in its own offset, because
        // DateTimeOffset.DateTime does no zone conversion; 23:30 at +02:00 stays on that calendar
        // day.
        if (!RecurringTaskPolicy.IsDue(occurrence, DateOnly.FromDateTime(confirmation.ConfirmedAt.DateTime)))
            throw new InvalidOperationException("This task is not open for signing.");
        if (!HasValidBindings(occurrence, definition))
            throw new InvalidOperationException("The task fields do not match the published template.");
        // The snapshot requirement applies only when the template enables recurring tasks; without
        // it, an unpinned week is checked against live data.
        if (template.RecurringTasksEnabled && !temp.RecurringWeekSnapshots.Any(item => item.Key == occurrence.WeekKey))
            throw new InvalidOperationException("The PC has not finished publishing this week.");
        if (template.IsPrivateDraft || template.TabletDisabled || template.SupersededByDocumentId.HasValue)
            throw new InvalidOperationException("This recurring document is not released for signing.");
        var definitions = DefinitionsForWeek(temp, occurrence.WeekKey);
        var revision = await RecurringTemplateRevision.CreateAsync(template, definitions, token);
        // Ordinal comparison against both the occurrence's stored revision and the signer's
        // expected revision, so signing on a stale screen fails even if the week key is current.
        if (!string.Equals(revision, occurrence.WeekKey.TemplateRevision, StringComparison.Ordinal) ||
            !string.Equals(revision, confirmation.ExpectedDocumentRevision, StringComparison.Ordinal))
            throw new InvalidOperationException("The recurring template changed. Open the current task before signing.");
        // Only areas this occurrence requires are eligible, so a field belonging to another
        // weekday cannot be selected or validated here.
        var areas = template.Areas.Where(area => occurrence.RequiredAreaIds.Contains(area.Id)).ToArray();
        var selected = areas.SingleOrDefault(area => area.Id == confirmation.AreaId) ?? throw new InvalidOperationException("The selected field does not belong to this task.");
        // When signing steps apply, the guard also receives the revision computed above.
        bool signingSteps = SigningStepPolicy.RequiresCapability(template);
        if (signingSteps)
            await SigningStepCommitGuard.CheckRecurringAsync(temp, occurrence, confirmation, token, revision);
        RecurringTaskSubmission? submission = null;
        switch (selected.Kind)
        {
            // Signature and Done are the only kinds accepted; a Done field needs no ink but goes
            // through the same checks.
            case SignatureAreaKind.Signature or SignatureAreaKind.Done:
                if (selected.Kind == SignatureAreaKind.Signature && !DocumentWorkflowService.HasUsableSignatureInk(confirmation.SignatureImageBase64)) throw new InvalidOperationException("Sign this field before completing it.");
                // A name is required whenever any required area is a Name field, whichever field
                // is being completed.
                if (areas.Any(area => area.Kind == SignatureAreaKind.Name) && string.IsNullOrWhiteSpace(confirmation.SignerName)) throw new InvalidOperationException("Enter the name required for this task.");
                // With signing steps, only Done areas of the selected field's role must be
                // checked; for example, with Done areas A (role 1) and B (role 2) and a role 1
                // field selected, only A must be in CheckedAreaIds. Without signing steps, every
                // required Done area must be checked.
                if (areas.Where(area => area.Kind == SignatureAreaKind.Done && (!signingSteps || area.Role == selected.Role)).Any(area => !confirmation.CheckedAreaIds.Contains(area.Id))) throw new InvalidOperationException("Complete every required check for this task before signing.");
                // Validation sees a copy of the template narrowed to the required areas and with
                // recurrence turned off, and only this one confirmation.
                SignatureOutputValidation.Validate(template with { Areas = areas, RecurrenceEnabled = false }, [confirmation]);
                // A stored submission with the same confirmation Id marks this call as a repeat;
                // its statement text and date text are reused below.
                submission = temp.RecurringTaskSubmissions.FirstOrDefault(item => item.Id == confirmation.Id);
                // A repeat keeps the statement text already stored with the earlier submission
                // rather than capturing it again from the current dataset.
                if (!confirmation.HasStatementSnapshot)
                    confirmation = submission is { }
                        ? confirmation with { HasStatementSnapshot = true, DisplayText = submission.Confirmation.DisplayText, CheckboxStatementText = submission.Confirmation.CheckboxStatementText }
                        : DocumentStatementPolicy.CaptureSnapshot(temp, confirmation);
                // Formatted to the minute with the invariant culture, so a client date text
                // written within the same minute as ConfirmedAt matches exactly.
                var actual = confirmation.ConfirmedAt.ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                // A blank date is filled from the earlier submission, or else the actual time. A
                // supplied date must equal the actual time only for a first submission, so a
                // repeat keeps the text it was first saved with.
                if (string.IsNullOrWhiteSpace(confirmation.DateText)) confirmation = confirmation with { DateText = submission?.Confirmation.DateText ?? actual };
                else if (submission is null && !string.Equals(confirmation.DateText, actual, StringComparison.Ordinal)) throw new InvalidOperationException("The date must match the actual signing time.");
                var frozen = RecurringSubmissionPolicy.Freeze(new RecurringTaskSubmission(confirmation.Id, occurrenceId, confirmation, revision));
                // Admission is judged against every stored submission. Invalid throws with the
                // policy's reason; Duplicate returns the submission found by Id, frozen again, and
                // saves nothing.
                var admission = RecurringSubmissionPolicy.Admit(temp.RecurringTaskSubmissions, frozen);
                if (admission.Disposition == RecurringAdmissionDisposition.Invalid) throw new InvalidOperationException(admission.Reason);
                if (admission.Disposition == RecurringAdmissionDisposition.Duplicate) { submission = RecurringSubmissionPolicy.Freeze(submission!); break; }
                // Cancellation is checked last, so a call cancelled after validation writes
                // nothing.
                token.ThrowIfCancellationRequested();
                // A first admission appends the frozen submission and a decision carrying the
                // disposition, reason and a UTC timestamp. The delivery variant also appends a
                // queue entry tied to the template Id.
                var dataset = temp with { RecurringTaskSubmissions = temp.RecurringTaskSubmissions.Append(frozen).ToArray(), RecurringSubmissionDecisions = temp.RecurringSubmissionDecisions.Append(new RecurringSubmissionDecision(frozen.Id, admission.Disposition, DateTimeOffset.UtcNow, admission.Reason)).ToArray(), SyncQueue = queueForDelivery ? temp.SyncQueue.Append(RecurringDeliveryQueue.Create(frozen, template.Id)).ToArray() : temp.SyncQueue };
                await owned.SaveAsync(dataset, token); submission = frozen; break;
            default: throw new InvalidOperationException("Choose a signature or checkmark field.");
        }
        // Every path that does not throw has assigned submission by this point.
        return submission!;
    }

    /// <summary>
    /// A pinned week returns its frozen template, with Sector replaced by the department's current
    /// name when one is known. Otherwise the first match is the template document itself, then a
    /// document of the same series derived from that template. Both searches accept a document
    /// whose department Id matches, or whose department Id is 0 and whose Sector matches the
    /// department's name ignoring case. For example, department 7 named "Kitchen" matches a
    /// document with department 0 and Sector "kitchen".
    /// </summary>
    internal static LANBEVIADocument TemplateFor(LANBEVIADataSet data, RecurringTaskOccurrence occurrence, RecurringTaskDefinition definition)
    {
        var frozen = data.RecurringWeekSnapshots.SingleOrDefault(item => item.Key == occurrence.WeekKey);
        if (frozen is not null)
        {
            return data.SectorNames.TryGetValue(occurrence.WeekKey.DepartmentId, out var name)
                ? frozen.Template with { Sector = name }
                : frozen.Template;
        }
        return data.Documents.FirstOrDefault(document =>
            document.Id == definition.TemplateDocumentId &&
            (document.RecurrenceDepartmentId == occurrence.WeekKey.DepartmentId ||
             (document.RecurrenceDepartmentId == 0 &&
              data.SectorNames.TryGetValue(occurrence.WeekKey.DepartmentId, out var name) &&
              string.Equals(name, document.Sector, StringComparison.OrdinalIgnoreCase))))
            ?? data.Documents.FirstOrDefault(document =>
                document.RecurrenceTemplateDocumentId == definition.TemplateDocumentId &&
                document.RecurrenceSeriesId == occurrence.WeekKey.SeriesId &&
                (document.RecurrenceDepartmentId == occurrence.WeekKey.DepartmentId ||
                 (document.RecurrenceDepartmentId == 0 &&
                  data.SectorNames.TryGetValue(occurrence.WeekKey.DepartmentId, out var name) &&
                  string.Equals(name, document.Sector, StringComparison.OrdinalIgnoreCase))))
            ?? throw new InvalidOperationException("The recurring original or department is missing.");
    }

    /// <summary>
    /// A pinned week returns its frozen definitions. Otherwise the result is the live definitions
    /// referenced by any occurrence of the week, each once, in live order.
    /// </summary>
    internal static IReadOnlyList<RecurringTaskDefinition> DefinitionsForWeek(LANBEVIADataSet data, RecurringWeekKey key)
    {
        var frozen = data.RecurringWeekSnapshots.SingleOrDefault(item => item.Key == key);
        if (frozen is not null) return frozen.Definitions;
        var ids = data.RecurringTaskOccurrences.Where(item => item.WeekKey == key)
            .Select(item => item.DefinitionId).ToHashSet();
        return data.RecurringTaskDefinitions.Where(item => ids.Contains(item.Id)).ToArray();
    }

    /// <summary>
    /// Returns without writing when the schema is already at version 2, and saving version 2 at the
    /// end keeps the upgrade from running twice. Occurrences are grouped by week key, and each
    /// group's revision comes from its first occurrence's template and definition.
    /// </summary>
    public async Task UpgradeLegacyAsync(CancellationToken token = default)
    {
        await using var ownership = await store.AcquireAssetOwnershipAsync(token);
        var owned = store.WithAssetOwnership(ownership);
        var temp = await owned.LoadAsync(token);
        if (temp.RecurringWorkflowSchemaVersion >= 2) return;
        var upgraded = RecurringTaskMigration.Upgrade(temp);
        // Issues are keyed by document Id, so each document keeps one issue and a later assignment
        // replaces an earlier one.
        var issues = upgraded.RecurringMigrationIssues.ToDictionary(issue => issue.DocumentId);
        var occurrences = upgraded.RecurringTaskOccurrences.ToDictionary(item => item.Id);
        var verified = new HashSet<Guid>();
        foreach (var group in upgraded.RecurringTaskOccurrences.GroupBy(item => item.WeekKey))
        {
            var occurrence = group.First();
            // Single sits outside the try, so an occurrence whose definition is missing or
            // duplicated aborts the whole upgrade before anything is saved.
            var definition = upgraded.RecurringTaskDefinitions.Single(item => item.Id == occurrence.DefinitionId);
            try
            {
                var revision = await RecurringTemplateRevision.CreateAsync(
                    TemplateFor(upgraded, occurrence, definition), DefinitionsForWeek(upgraded, group.Key), token);
                // Each occurrence in the week gets the computed revision and is marked verified;
                // only verified occurrences can receive legacy confirmations below.
                foreach (var item in group) { occurrences[item.Id] = item with { WeekKey = item.WeekKey with { TemplateRevision = revision } }; verified.Add(item.Id); }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // Listed file and state failures become an issue on the template document and
                // leave that week unverified. Any other exception propagates, and nothing is
                // saved.
                issues[definition.TemplateDocumentId] = new RecurringMigrationIssue(definition.TemplateDocumentId, ex.Message);
            }
        }
        var submissions = upgraded.RecurringTaskSubmissions.ToList();
        var decisions = upgraded.RecurringSubmissionDecisions.ToList();
        foreach (var document in upgraded.Documents.Where(item => item.RecurrenceEnabled))
        {
            // A document with an empty template Id is treated as its own template.
            var template = document.RecurrenceTemplateDocumentId == Guid.Empty ? document.Id : document.RecurrenceTemplateDocumentId;
            var definitions = upgraded.RecurringTaskDefinitions.Where(item => item.TemplateDocumentId == template).Select(item => item.Id).ToHashSet();
            DateOnly workDate;
            // The week filter applies only when the legacy work date parses; otherwise any
            // verified week matching the other conditions qualifies.
            var workWeek = CalendarSchedulePolicy.TryWorkDate(document.RecurrenceWorkDate, out workDate)
                ? IsoWeekIdentity.FromDate(workDate) : (IsoWeekIdentity?)null;
            foreach (var confirmation in document.Confirmations)
            {
                // A candidate must belong to one of the template's definitions, be verified, and
                // require the confirmation's area. It must match the department: directly when the
                // document's department Id is positive, otherwise by sector name ignoring case. It
                // must also fall in the work week when there is one.
                var matches = occurrences.Values.Where(item =>
                    definitions.Contains(item.DefinitionId) && verified.Contains(item.Id) &&
                    item.RequiredAreaIds.Contains(confirmation.AreaId) &&
                    (document.RecurrenceDepartmentId > 0 ? item.WeekKey.DepartmentId == document.RecurrenceDepartmentId :
                        upgraded.SectorNames.TryGetValue(item.WeekKey.DepartmentId, out var name) && string.Equals(document.Sector, name, StringComparison.OrdinalIgnoreCase)) &&
                    (!workWeek.HasValue || (item.WeekKey.IsoYear == workWeek.Value.WeekYear && item.WeekKey.IsoWeek == workWeek.Value.WeekNumber))).ToArray();
                // Zero or several candidates leave the confirmation unmigrated and record an issue
                // on the document; the document itself is not changed.
                if (matches.Length != 1) { issues[document.Id] = new RecurringMigrationIssue(document.Id, "Review the scheduled task for this legacy signature. Its captured ink is retained."); continue; }
                var submission = RecurringSubmissionPolicy.Freeze(new RecurringTaskSubmission(confirmation.Id, matches[0].Id, confirmation, matches[0].WeekKey.TemplateRevision));
                // Admission is checked against the growing list, so two legacy confirmations that
                // collide are judged against each other. Duplicates are skipped without an issue.
                var admission = RecurringSubmissionPolicy.Admit(submissions, submission);
                if (admission.Disposition == RecurringAdmissionDisposition.Invalid)
                    issues[document.Id] = new RecurringMigrationIssue(document.Id, admission.Reason);
                else if (admission.Disposition != RecurringAdmissionDisposition.Duplicate)
                {
                    submissions.Add(submission);
                    decisions.Add(new RecurringSubmissionDecision(submission.Id, admission.Disposition, DateTimeOffset.UtcNow, admission.Reason));
                }
            }
        }
        // Occurrences are saved sorted by scheduled date, then Id, so the order is stable across
        // runs.
        token.ThrowIfCancellationRequested();
        await owned.SaveAsync(upgraded with
        {
            RecurringWorkflowSchemaVersion = 2,
            RecurringTaskOccurrences = occurrences.Values.OrderBy(item => item.ScheduledDate).ThenBy(item => item.Id).ToArray(),
            RecurringTaskSubmissions = submissions.ToArray(),
            RecurringSubmissionDecisions = decisions.ToArray(),
            RecurringMigrationIssues = issues.Values.OrderBy(item => item.DocumentId).ToArray()
        }, token);
    }

    /// <summary>
    /// For a week already pinned, the revision is recomputed from the snapshot's own template and
    /// definitions and must still equal the key's revision; a frozen copy is returned without any
    /// write. A new pin first requires a released template, a matching revision, valid bindings for
    /// every occurrence of the week, and a clean publish validation.
    /// </summary>
    public async Task<RecurringWeekSnapshot> PinWeekAsync(RecurringWeekKey key, CancellationToken token = default)
    {
        await using var ownership = await store.AcquireAssetOwnershipAsync(token);
        var owned = store.WithAssetOwnership(ownership);
        var temp = await owned.LoadAsync(token);
        var existing = temp.RecurringWeekSnapshots.SingleOrDefault(item => item.Key == key);
        if (existing is not null)
        {
            var revision = await RecurringTemplateRevision.CreateAsync(existing.Template, existing.Definitions, token);
            if (revision != key.TemplateRevision) throw new InvalidOperationException("The published weekly original changed. Its captured signatures are retained.");
            return Freeze(existing);
        }
        var occurrence = temp.RecurringTaskOccurrences.FirstOrDefault(item => item.WeekKey == key)
            ?? throw new InvalidOperationException("The recurring week is not available.");
        var definition = DefinitionFor(temp, occurrence);
        var template = TemplateFor(temp, occurrence, definition);
        if (template.IsPrivateDraft || template.TabletDisabled || template.SupersededByDocumentId.HasValue)
            throw new InvalidOperationException("Release the recurring document before publishing its weekly tasks.");
        var definitions = DefinitionsForWeek(temp, key);
        if (await RecurringTemplateRevision.CreateAsync(template, definitions, token) != key.TemplateRevision)
            throw new InvalidOperationException("The template changed. Prepare the new revision before publishing.");
        foreach (var item in temp.RecurringTaskOccurrences.Where(item => item.WeekKey == key))
        {
            var itemDefinition = DefinitionFor(temp, item);
            if (!HasValidBindings(item, itemDefinition))
                throw new InvalidOperationException("The task fields do not match the published template.");
        }
        // The PDF is opened only to supply its page count to validation and is disposed before the
        // copy is made.
        using (var source = UglyToad.PdfPig.PdfDocument.Open(template.UnsignedCopyPath))
        {
            // Without a stored schedule, the start is the week's earliest scheduled date and the
            // weekday mask sets bit n for each bound day key. Keys 1 and 3 give 0b1010, which is
            // 10.
            var schedule = template.RecurrenceSchedule ?? new CalendarSchedule
            {
                StartDate = temp.RecurringTaskOccurrences.Where(item => item.WeekKey == key).Min(item => item.ScheduledDate),
                WeekdayMask = definitions.SelectMany(item => item.DayAreaBindings.Keys).Aggregate(0, (mask, day) => mask | (1 << day))
            };
            if (RecurringPublishValidation.Validate(definitions, template.Areas, schedule, source.NumberOfPages, false).BlockingErrors.Count > 0)
                throw new InvalidOperationException("Review the task fields and calendar before publishing.");
        }
        // Path checks and directory creation happen before the transaction begins.
        string snapshotPath = SnapshotPath(store.Paths, key);
        WorkspaceBackupArchive.RejectReparseAncestors(snapshotPath);
        Directory.CreateDirectory(Path.GetDirectoryName(snapshotPath)!);
        // Both the working and unsigned paths point at the copy, signed state and confirmations
        // are cleared, and the template is stamped with the week key, its department and its
        // revision.
        var frozenTemplate = template with
        {
            WorkingCopyPath = snapshotPath, UnsignedCopyPath = snapshotPath, SignedCopyPath = "", SignedPayloadHash = "",
            SignedPayloadSizeBytes = 0, SignedAt = null, Status = DocumentStatus.ReadyToSign,
            Confirmations = Array.Empty<SignatureConfirmation>(), ConfirmationAreaBindings = new Dictionary<Guid, IReadOnlyList<Guid>>(),
            RecurringOutputWeek = key, RecurrenceDepartmentId = key.DepartmentId,
            RecurrenceTemplateRevision = key.TemplateRevision
        };
        await using var transaction = await DocumentAssetTransaction.BeginAsync(owned, frozenTemplate, token);
        await using (var target = File.OpenRead(template.UnsignedCopyPath))
        {
            await transaction.WriteAtomicallyAsync(target, snapshotPath, token);
        }
        // The revision is recomputed from the frozen template, whose paths now name the copy, and
        // must still equal the key's revision; otherwise the pin fails with IOException before the
        // dataset is saved.
        if (await RecurringTemplateRevision.CreateAsync(frozenTemplate, definitions, token) != key.TemplateRevision)
            throw new IOException("The published weekly original could not be verified.");
        var snapshot = Freeze(new RecurringWeekSnapshot(key, frozenTemplate, definitions));
        await owned.SaveAsync(temp with { RecurringWeekSnapshots = temp.RecurringWeekSnapshots.Append(snapshot).ToArray() }, token);
        return snapshot;
    }

    public static string SnapshotPath(LANBEVIAPathPolicy paths, RecurringWeekKey key)
    {
        // A throwaway snapshot with only the key filled in supplies the Id; the file name is that
        // Id in 32-digit "N" format under recurring-originals in the root folder, resolved to a
        // full path.
        var id = new RecurringWeekSnapshot(key, new LANBEVIADocument(), Array.Empty<RecurringTaskDefinition>()).Id;
        return Path.GetFullPath(Path.Combine(paths.RootFolder, "recurring-originals", id.ToString("N") + ".pdf"));
    }

    /// <summary>
    /// Uses the pinned week's definitions when they exist, else the live ones; Single throws if the
    /// Id is missing or appears twice.
    /// </summary>
    internal static RecurringTaskDefinition DefinitionFor(LANBEVIADataSet data, RecurringTaskOccurrence occurrence)
    {
        var definitions = data.RecurringWeekSnapshots.SingleOrDefault(item => item.Key == occurrence.WeekKey)?.Definitions ?? data.RecurringTaskDefinitions;
        return definitions.Single(item => item.Id == occurrence.DefinitionId);
    }

    /// <summary>
    /// The occurrence must share the definition's series, fall in the key's ISO year and week, and
    /// have a non-empty binding for its weekday, where Sunday is 0. Its required Ids must have no
    /// duplicates and must equal the bound areas as a set. Bindings [A, B, A] with required [B, A]
    /// pass; required [A, A] fails.
    /// </summary>
    internal static bool HasValidBindings(RecurringTaskOccurrence occurrence, RecurringTaskDefinition definition) =>
        definition.SeriesId == occurrence.WeekKey.SeriesId && IsoWeekIdentity.FromDate(occurrence.ScheduledDate).WeekYear == occurrence.WeekKey.IsoYear &&
        IsoWeekIdentity.FromDate(occurrence.ScheduledDate).WeekNumber == occurrence.WeekKey.IsoWeek &&
        definition.DayAreaBindings.TryGetValue((int)occurrence.ScheduledDate.DayOfWeek, out var areas) && areas.Count > 0 &&
        occurrence.RequiredAreaIds.Count == occurrence.RequiredAreaIds.Distinct().Count() &&
        areas.Distinct().Order().SequenceEqual(occurrence.RequiredAreaIds.Order());

    /// <summary>
    /// Copies each nested collection into new arrays and dictionaries behind read-only wrappers, so
    /// later changes to the source collections do not reach the snapshot. The elements themselves
    /// are not copied.
    /// </summary>
    private static RecurringWeekSnapshot Freeze(RecurringWeekSnapshot snapshot) => snapshot with
    {
        Template = snapshot.Template with
        {
            Areas = Array.AsReadOnly(snapshot.Template.Areas.ToArray()),
            RecurrenceDayAreaIds = new ReadOnlyDictionary<int, Guid>(snapshot.Template.RecurrenceDayAreaIds.ToDictionary()),
            RecurrenceDayAreaGroups = FreezeDays(snapshot.Template.RecurrenceDayAreaGroups),
            RecurrenceSchedule = snapshot.Template.RecurrenceSchedule is null ? null : snapshot.Template.RecurrenceSchedule with
            {
                ExactDates = Array.AsReadOnly(snapshot.Template.RecurrenceSchedule.ExactDates.ToArray())
            }
        },
        Definitions = Array.AsReadOnly(snapshot.Definitions.Select(definition => definition with
        {
            DayAreaBindings = FreezeDays(definition.DayAreaBindings)
        }).ToArray())
    };

    /// <summary>
    /// Copies both the dictionary and each day's list, so neither level shares storage with the
    /// source.
    /// </summary>
    internal static IReadOnlyDictionary<int, IReadOnlyList<Guid>> FreezeDays(IReadOnlyDictionary<int, IReadOnlyList<Guid>> source) =>
        new ReadOnlyDictionary<int, IReadOnlyList<Guid>>(source.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<Guid>)Array.AsReadOnly(pair.Value.ToArray())));
}
