/*
 * Builds the current value and a change hash for a settings-history target, and records a
 * replacement link between two published document templates. Company, output-location, department
 * and document-less field-default targets are read from the loaded store data and hashed together
 * with the target. Document targets pair an area size or a recurrence schedule with file and
 * template revisions, so their hash changes whenever any of those change. The owned reader and the
 * replacement recorder both run under asset ownership, re-entering through WithAssetOwnershipAsync
 * when the store lacks it. Recording also holds a per-database semaphore, so load, compare and
 * save happen as one step.
 */
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Publications;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.Core.Services;

public sealed partial class DocumentWorkflowService
{
    /// <summary>
    /// Returns null when the target no longer resolves: a deleted or unknown department, missing
    /// remembered defaults, a missing document or area, or a published document whose unsigned copy
    /// is gone. The last constructor argument reports whether the document is published; settings
    /// targets pass false.
    /// </summary>
    public async Task<SettingsHistoryCurrent?> GetSettingsHistoryCurrentAsync(
        SettingsHistoryTarget target,
        SettingsHistoryRememberedFieldPreferences? preferences,
        CancellationToken token)
    {
        ValidateHistoryTarget(target);
        var data = await _store.LoadAsync(token);
        SettingsHistoryValue? value = null;
        switch (target.Kind)
        {
            case SettingsHistoryKind.CompanyName:
                value = new SettingsHistoryValue { Text = data.CompanyName };
                break;
            case SettingsHistoryKind.CompanyLogo:
                value = new SettingsHistoryValue
                {
                    Logo = new SettingsHistoryLogo(data.LogoFileName, data.LogoImageBase64),
                };
                break;
            case SettingsHistoryKind.OutputLocation:
                value = new SettingsHistoryValue { Text = data.SignedRootFolder };
                break;
            case SettingsHistoryKind.DepartmentName:
            case SettingsHistoryKind.DepartmentVisibility:
                // Deleted departments resolve to null. IDs above 50 must also have a SectorNames
                // entry, so for example ID 51 with no name returns null instead of reaching
                // RequireDepartment.
                if (data.DeletedSectorIds.Contains(target.DepartmentId)
                    || (target.DepartmentId > 50 && !data.SectorNames.ContainsKey(target.DepartmentId)))
                {
                    return null;
                }
                var departmentData = DepartmentHierarchy.RequireDepartment(data, target.DepartmentId);
                // Visibility defaults to true when the department has no entry.
                value = target.Kind == SettingsHistoryKind.DepartmentName
                    ? new SettingsHistoryValue { Text = departmentData.SectorNames[target.DepartmentId] }
                    : new SettingsHistoryValue
                    {
                        Visible = data.SectorVisibility.GetValueOrDefault(target.DepartmentId, true),
                    };
                break;
            // Only field defaults without a document come from remembered preferences. With a
            // document ID, this case is skipped and the area-size path below handles it. Null
            // preferences mean nothing can be read, so the result is null.
            case SettingsHistoryKind.FieldDefaults when target.DocumentId == Guid.Empty:
                var defaults = preferences is null
                    ? null
                    : await preferences.ReadAsync(target.FieldKind, token);
                if (defaults is null)
                {
                    return null;
                }
                value = new SettingsHistoryValue { FieldDefaults = defaults };
                break;
        }
        if (value is not null)
        {
            // The hash covers the target and the value together, so the same text under a
            // different target hashes differently.
            return new SettingsHistoryCurrent(value, HistoryHash(new { target, value }), false);
        }

        // Reached for document field defaults and for every kind the switch does not set, such as
        // schedule targets.
        var document = HistoryHead(data, target.DocumentId);
        if (document is null)
        {
            return null;
        }
        if (target.Kind == SettingsHistoryKind.FieldDefaults)
        {
            // SingleOrDefault throws if two areas share the ID.
            var area = document.Areas.SingleOrDefault(area => area.Id == target.FieldId);
            if (area is null)
            {
                return null;
            }
            value = new SettingsHistoryValue
            {
                FieldDefaults = new SettingsHistoryFieldDefaults(area.Width, area.Height),
            };
        }
        else
        {
            // When no schedule is stored but recurrence is enabled, the weekday mask is non-zero
            // and the work date parses, a schedule is built from those separate document fields.
            var schedule = document.RecurrenceSchedule;
            if (schedule is null
                && document.RecurrenceEnabled
                && document.RecurrenceWeekdayMask > 0
                && CalendarSchedulePolicy.TryWorkDate(document.RecurrenceWorkDate, out var startDate))
            {
                schedule = new CalendarSchedule
                {
                    WeekdayMask = document.RecurrenceWeekdayMask,
                    StartDate = startDate,
                };
            }
            // The schedule stays null whenever recurrence is disabled, even if one is stored.
            value = new SettingsHistoryValue
            {
                Schedule = document.RecurrenceEnabled && schedule is not null
                    ? CalendarSchedulePolicy.Normalize(schedule)
                    : null,
            };
        }
        // A published document must still have its unsigned copy on disk, because that copy's
        // revision feeds the hash below.
        if (HistoryPublished(document)
            && (string.IsNullOrWhiteSpace(document.UnsignedCopyPath) || !File.Exists(document.UnsignedCopyPath)))
        {
            return null;
        }
        var revision = await DocumentSigningRevision.CreateAsync(document, token);
        // The unsigned copy is hashed by swapping it in as WorkingCopyPath; when the file is
        // absent, the revision is an empty string.
        var unsignedRevision = File.Exists(document.UnsignedCopyPath)
            ? await DocumentSigningRevision.CreateAsync(
                document with { WorkingCopyPath = document.UnsignedCopyPath },
                token)
            : "";
        // A task revision is computed only when recurring tasks are enabled; otherwise it is
        // empty.
        var taskRevision = document.RecurringTasksEnabled
            ? await RecurringTemplateRevision.CreateAsync(
                document,
                HistoryTaskDefinitions(data, document),
                token)
            : "";
        // This hash leaves out the value itself and is built from the ID, the timestamp, the
        // revisions and the release flag. A change to any of these files, the template revision or
        // the approval changes the hash.
        var hash = HistoryHash(new
        {
            document.Id,
            document.UpdatedAt,
            revision,
            unsignedRevision,
            taskRevision,
            document.RecurrenceTemplateRevision,
            document.TabletReleaseApproved,
        });
        return new SettingsHistoryCurrent(value, hash, HistoryPublished(document));
    }

    /// <summary>
    /// Reads the current value under asset ownership, so the file revisions are hashed while no
    /// other owner writes them.
    /// </summary>
    private async Task<SettingsHistoryCurrent?> ReadHistoryCurrentOwnedAsync(
        SettingsHistoryTarget target,
        SettingsHistoryRememberedFieldPreferences? preferences,
        CancellationToken token) =>
        _store.HasAssetOwnership
            ? await GetSettingsHistoryCurrentAsync(target, preferences, token)
            : await WithAssetOwnershipAsync(
                service => service.GetSettingsHistoryCurrentAsync(target, preferences, token), token);

    /// <summary>
    /// Arguments are validated before ownership is taken, so bad input fails without locking.
    /// Re-entry through WithAssetOwnershipAsync validates again, using the already-normalized
    /// reason.
    /// </summary>
    public async Task<PublishedDocumentReplacement> RecordPublishedDocumentReplacementAsync(
        Guid oldDocumentId,
        Guid newDocumentId,
        string expectedOldTemplateRevision,
        string expectedNewTemplateRevision,
        string reason,
        CancellationToken token)
    {
        ValidateWithdrawalRevision(expectedOldTemplateRevision);
        ValidateWithdrawalRevision(expectedNewTemplateRevision);
        reason = ValidateWithdrawalReason(reason);
        if (!_store.HasAssetOwnership)
        {
            return await WithAssetOwnershipAsync(
                service => service.RecordPublishedDocumentReplacementAsync(
                    oldDocumentId,
                    newDocumentId,
                    expectedOldTemplateRevision,
                    expectedNewTemplateRevision,
                    reason,
                    token),
                token);
        }
        // The gate is keyed by the full database path, so relative and absolute paths to the same
        // file share one semaphore.
        var gate = SigningGates.GetOrAdd(
            Path.GetFullPath(_store.Paths.DatabasePath),
            _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(token);
        try
        {
            var data = await _store.LoadAsync(token);
            var oldDocument = RequirePublishedIdentity(data, oldDocumentId);
            var newDocument = RequirePublishedIdentity(data, newDocumentId);
            // The two documents must link to each other. The new one must be public,
            // release-approved and allowed to start new work.
            if (oldDocumentId == newDocumentId
                || oldDocument.SupersededByDocumentId != newDocumentId
                || newDocument.DraftSourceDocumentId != oldDocumentId
                || newDocument.IsPrivateDraft
                || !newDocument.TabletReleaseApproved
                || !PublishedDocumentWithdrawalPolicy.CanStartNewWork(data, newDocument))
            {
                throw new InvalidOperationException(
                    "Publish the matching private draft before recording a replacement.");
            }
            var oldRevision = await PublishedRevisionAsync(data, oldDocument, token);
            var newRevision = await PublishedRevisionAsync(data, newDocument, token);
            // Revisions are compared case-insensitively. A mismatch means the caller read
            // revisions that are now stale.
            if (!string.Equals(oldRevision, expectedOldTemplateRevision, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(newRevision, expectedNewTemplateRevision, StringComparison.OrdinalIgnoreCase))
            {
                throw new StoreConflictException("A replacement template changed. Reload its revisions.");
            }
            var existing = (data.PublishedDocumentReplacements ?? [])
                .SingleOrDefault(item => item.OldDocumentId == oldDocumentId);
            // Each old document has at most one record. An identical repeat returns the stored
            // record with its original RecordedAt, so retries are harmless.
            if (existing is not null)
            {
                if (existing.NewDocumentId != newDocumentId
                    || existing.OldTemplateRevision != oldRevision
                    || existing.NewTemplateRevision != newRevision
                    || existing.Reason != reason)
                {
                    throw new StoreConflictException(
                        "This template already has a different replacement record.");
                }
                return existing;
            }
            var replacement = new PublishedDocumentReplacement
            {
                OldDocumentId = oldDocumentId,
                NewDocumentId = newDocumentId,
                OldTemplateRevision = oldRevision,
                NewTemplateRevision = newRevision,
                Reason = reason,
                RecordedAt = DateTimeOffset.UtcNow,
            };
            // The new record is appended, with a null list treated as empty.
            await _store.SaveAsync(
                data with
                {
                    PublishedDocumentReplacements = [.. data.PublishedDocumentReplacements ?? [], replacement],
                },
                token);
            return replacement;
        }
        finally
        {
            // Releasing in finally keeps a thrown conflict or a cancellation from leaving the gate
            // held.
            gate.Release();
        }
    }
}
