using System.Globalization;
using System.Security.Cryptography;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.Core.Services;

/// <summary>
/// Porcess dokumentů v datovém modelu. Neřeší vzhled formuláře ani komunikaci konkrétním agendovým systémem.
/// </summary>
public sealed partial class DocumentWorkflowService
{
    /// <summary>
    /// Wraps each day's single area id in a one-element list under the same day key, turning the
    /// flat per-day map into the grouped shape that the group-based methods below expect.
    /// </summary>
    private static IReadOnlyDictionary<int, IReadOnlyList<Guid>> ExpandSingleDayAreaIds(
        IReadOnlyDictionary<int, Guid> dayAreaIds) =>
        dayAreaIds.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<Guid>)new[] { pair.Value });

    /// <summary>
    /// Keeps, for each day, the first id in its group that is not Guid.Empty. FirstOrDefault yields
    /// Guid.Empty when a group is empty or holds only empty ids, so such days are dropped from the
    /// result instead of being mapped to an empty id.
    /// </summary>
    private static IReadOnlyDictionary<int, Guid> FirstAreaIdsByDay(
        IReadOnlyDictionary<int, IReadOnlyList<Guid>> dayAreaGroups) =>
        dayAreaGroups
            .Select(pair => new
            {
                Day = pair.Key,
                AreaId = pair.Value.FirstOrDefault(id => id != Guid.Empty)
            })
            .Where(pair => pair.AreaId != Guid.Empty)
            .ToDictionary(pair => pair.Day, pair => pair.AreaId);

    /// <summary>
    /// Groups are authoritative for duplicate days. Flat ids are only a compatibility view of their
    /// first valid area so old signed/scanned documents cannot reintroduce a destructive second signature.
    /// </summary>
    private static IReadOnlyDictionary<int, IReadOnlyList<Guid>> NormalizeDayAreaGroups(
        LANBEVIADocument source,
        LANBEVIADocument target,
        int weekdayMask,
        IReadOnlyDictionary<int, IReadOnlyList<Guid>> dayAreaGroups) =>
        dayAreaGroups
            .Where(pair => (weekdayMask & (1 << pair.Key)) != 0)
            .Select(pair => new
            {
                pair.Key,
                AreaIds = (pair.Value ?? Array.Empty<Guid>()).Select(areaId => ResolveTargetAreaId(source, target, areaId)).Where(areaId => areaId != Guid.Empty).Distinct().ToArray()
            })
            .Where(pair => pair.AreaIds.Length > 0)
            .ToDictionary(pair => pair.Key, pair => (IReadOnlyList<Guid>)pair.AreaIds);

    /// <summary>
    /// The editor identifies field instances by Guid. Assigning one instance to two days can silently merge those
    /// rows after a round trip through Word. Clone any collision before the template is signed and distributed.
    /// </summary>
    private static (LANBEVIADocument Document, IReadOnlyDictionary<int, IReadOnlyList<Guid>> DayAreaGroups) EnsureDistinctRecurringDayAreas(
        LANBEVIADocument document,
        IReadOnlyDictionary<int, IReadOnlyList<Guid>> dayAreaGroups,
        int? preservedDay = null)
    {
        // Works on a copy of the area list so clones can be appended without changing the incoming
        // document. Clones are only ever appended, so the count comparison at the end detects
        // whether anything was cloned.
        var envelopes = document.Areas.ToList();
        // Ids already claimed by a day processed earlier; a later day that reuses one of these
        // gets a clone instead.
        var used = new HashSet<Guid>();
        var repairedGroups = new Dictionary<int, IReadOnlyList<Guid>>();
        // Sets which day keeps the original ids: the preserved day sorts first (key -1), then
        // Monday to Saturday (1..6), with Sunday (0) mapped to 7 so it goes last. Example:
        // preservedDay 3 with days {0,1,3} is processed as 3, 1, 0.
        foreach (var day in dayAreaGroups.OrderBy(pair => pair.Key == preservedDay ? -1 : pair.Key == 0 ? 7 : pair.Key))
        {
            var repairedIds = new List<Guid>();
            // Empty ids and repeats within the same day are dropped here, so a day never clones
            // against itself.
            foreach (var areaId in day.Value.Where(id => id != Guid.Empty).Distinct())
            {
                var clonedAreaId = areaId;
                if (used.Contains(areaId))
                {
                    // The lookup by the original id still finds the original area, because clones
                    // appended earlier carry new ids.
                    var clone = envelopes.FirstOrDefault(area => area.Id == areaId);
                    // An id that is already used but has no matching area cannot be cloned, so it
                    // is left out of this day's group rather than shared.
                    if (clone is null)
                    {
                        continue;
                    }

                    // The record copy keeps kind, page and geometry, so the clone sits exactly
                    // where the original does and differs only by Id.
                    clone = clone with { Id = Guid.NewGuid() };
                    envelopes.Add(clone);
                    clonedAreaId = clone.Id;
                }

                repairedIds.Add(clonedAreaId);
            }

            // Days whose ids were all filtered or skipped are left out of the result.
            if (repairedIds.Count > 0)
            {
                repairedGroups[day.Key] = repairedIds;
                // Ids are marked as used only after the whole day is built, so a day processed
                // later sees every id that this day claimed.
                foreach (var id in repairedIds)
                {
                    used.Add(id);
                }
            }
        }

        // The original document is returned when nothing was cloned; otherwise a copy carries the
        // extended area list and a fresh UpdatedAt.
        return envelopes.Count == document.Areas.Count
            ? (document, repairedGroups)
            : (document with { Areas = envelopes, UpdatedAt = DateTimeOffset.UtcNow }, repairedGroups);
    }

    /// <summary>
    /// Maps an area id from the source document into the target. An id already present in the
    /// target wins. Otherwise it looks for a target area with the same kind and page whose X, Y,
    /// width and height each differ by less than 0.0001. It returns Guid.Empty when the source id
    /// is unknown or nothing matches, and NormalizeDayAreaGroups filters those out.
    /// </summary>
    private static Guid ResolveTargetAreaId(LANBEVIADocument source, LANBEVIADocument target, Guid sourceAreaId)
    {
        if (target.Areas.FirstOrDefault(area => area.Id == sourceAreaId) is { } sameArea)
        {
            return sameArea.Id;
        }

        var sourceArea = source.Areas.FirstOrDefault(area => area.Id == sourceAreaId);
        return sourceArea is null
            ? Guid.Empty
            : target.Areas.FirstOrDefault(area =>
                area.Kind == sourceArea.Kind
                && area.PageNumber == sourceArea.PageNumber
                && Math.Abs(area.X - sourceArea.X) < 0.0001
                && Math.Abs(area.Y - sourceArea.Y) < 0.0001
                && Math.Abs(area.Width - sourceArea.Width) < 0.0001
                && Math.Abs(area.Height - sourceArea.Height) < 0.0001)?.Id ?? Guid.Empty;
    }

    private void CreateNextRecurringDocumentIfNeeded(
        List<LANBEVIADocument> documents,
        List<SyncQueueItem> queue,
        LANBEVIADocument signedDocument,
        string signedCopyPath,
        DateTimeOffset signedAt,
        RecurrenceAdvance? recurrenceAdvance)
    {
        // Nothing is created when there is no next date, or when the next scheduled date falls in
        // the same ISO week as the current one.
        if (recurrenceAdvance is null || recurrenceAdvance.SameWeek)
        {
            return;
        }

        var nextDate = recurrenceAdvance.NextDate;
        // The first document of a series has an empty series id, so its own id becomes the series
        // id.
        var seriesId = signedDocument.RecurrenceSeriesId == Guid.Empty ? signedDocument.Id : signedDocument.RecurrenceSeriesId;
        // Guard against duplicates: if an enabled recurring document for this series and sector
        // (case-insensitive) already has the next work date, a repeated call adds nothing.
        if (documents.Any(document =>
            document.RecurrenceEnabled
            && document.RecurrenceSeriesId == seriesId
            && string.Equals(document.Sector, signedDocument.Sector, StringComparison.OrdinalIgnoreCase)
                && string.Equals(document.RecurrenceWorkDate, nextDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), StringComparison.Ordinal)))
        {
            return;
        }

        var templateDocumentId = signedDocument.RecurrenceTemplateDocumentId == Guid.Empty
            ? signedDocument.Id
            : signedDocument.RecurrenceTemplateDocumentId;
        var templateDocument = documents.FirstOrDefault(document => document.Id == templateDocumentId);
        // Prefers the signed document's unsigned copy and falls back to the template's. When
        // neither file exists the path becomes "", which File.Exists rejects, so no instance is
        // created.
        var sourcePath = File.Exists(signedDocument.UnsignedCopyPath)
            ? signedDocument.UnsignedCopyPath
            : templateDocument is not null && File.Exists(templateDocument.UnsignedCopyPath)
                ? templateDocument.UnsignedCopyPath
                : "";
        if (!File.Exists(sourcePath))
        {
            return;
        }

        // The working copy and its ".template" sibling both come from the same unsigned source.
        // The sibling becomes the new instance's UnsignedCopyPath, which later instances will copy
        // from.
        var nextId = Guid.NewGuid();
        var nextFileName = CreateRecurringFileName(signedDocument.OriginalFileName, nextDate);
        var nextWorkingCopyPath = _store.Paths.CreateWorkingCopyPath(nextId, nextFileName);
        Directory.CreateDirectory(Path.GetDirectoryName(nextWorkingCopyPath)!);
        File.Copy(sourcePath, nextWorkingCopyPath, overwrite: true);
        var nextTemplatePath = nextWorkingCopyPath + ".template";
        File.Copy(sourcePath, nextTemplatePath, overwrite: true);

        // The record copy carries over everything not listed here, such as sector, recurrence
        // mask, day area groups and areas. Only the identity, the paths, the signing state and the
        // recurrence position are reset or advanced.
        var nextDocument = signedDocument with
        {
            Id = nextId,
            OriginalFileName = nextFileName,
            WorkingCopyPath = nextWorkingCopyPath,
            UnsignedCopyPath = nextTemplatePath,
            SignedCopyPath = "",
            Status = DocumentStatus.ReadyToSign,
            SignedAt = null,
            SignedPayloadHash = "",
            SignedPayloadSizeBytes = 0,
            // A delivery attempt is tied to the source document and its already delivered revision.
            // It must not follow a recurring copy into the next dated instance.
            LastSignedQueueItemId = Guid.Empty,
            OutputDeliveryPending = false,
            WorkflowExceptions = [],
            Confirmations = [],
            RecurrenceEnabled = true,
            RecurrenceSeriesId = seriesId,
            RecurrenceTemplateDocumentId = templateDocumentId,
            RecurrenceWorkDate = nextDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            RecurrenceSequence = signedDocument.RecurrenceSequence + 1,
            CreatedAt = DateTimeOffset.UtcNow,
            UpdatedAt = DateTimeOffset.UtcNow
        };
        // Runs for the signed document first and then for the template when it is found, so the
        // template's call comes last.
        LocalWordSourcePolicy.CopyIfPresent(signedDocument, nextDocument);
        if (templateDocument is not null)
        {
            LocalWordSourcePolicy.CopyIfPresent(templateDocument, nextDocument);
        }

        // Both caller-owned lists are changed in place. The queue item points at the new working
        // copy and is hashed at creation time.
        documents.Add(nextDocument);
        queue.Add(CreateQueueItem(nextDocument.Id, "recurrence-next-week", nextDocument.WorkingCopyPath));
    }

    private static RecurrenceAdvance? GetRecurrenceAdvance(LANBEVIADocument document, DateTimeOffset signedAt)
    {
        // A zero weekday mask means no recurrence, even when a calendar schedule is present.
        if (!document.RecurrenceEnabled || document.RecurrenceWeekdayMask == 0)
        {
            return null;
        }

        // The stored work date is used when it parses as yyyy-MM-dd; otherwise the signing date is
        // used.
        var current = ParseWorkDate(document.RecurrenceWorkDate) ?? DateOnly.FromDateTime(signedAt.Date);
        var schedule = document.RecurrenceSchedule;
        // Only the schedule path can yield null, because NextScheduledDate always returns a date.
        var nextDate = schedule is not null
            ? CalendarSchedulePolicy.NextDate(schedule, current)
            : NextScheduledDate(current, document.RecurrenceWeekdayMask);
        if (nextDate is null)
        {
            return null;
        }

        // SameWeek compares ISO-week Mondays. Example with mask Monday+Friday: from Monday the
        // next date is Friday, so SameWeek is true; from Friday it is the following Monday, so it
        // is false and a new instance is created.
        return new RecurrenceAdvance(nextDate.Value, StartOfWeek(current) == StartOfWeek(nextDate.Value));
    }

    private static IReadOnlyList<Guid> RecurringAreaIdsForCurrentDay(LANBEVIADocument document, DateTimeOffset signedAt)
    {
        if (!document.RecurrenceEnabled)
        {
            return [];
        }

        // DayOfWeek is cast to int with Sunday as 0, the same numbering as the weekday mask bits
        // and the group keys.
        var day = ParseWorkDate(document.RecurrenceWorkDate) ?? DateOnly.FromDateTime(signedAt.Date);
        return RecurringAreaIdsForDay(document, (int)day.DayOfWeek);
    }

    private static IReadOnlyList<Guid> RecurringAreaIdsForDay(LANBEVIADocument document, int day)
    {
        // A non-empty group takes precedence over the flat id. A group holding only Guid.Empty
        // yields an empty result and does not fall back to the flat map.
        if (document.RecurrenceDayAreaGroups.TryGetValue(day, out var groupedIds) && groupedIds.Count > 0)
        {
            return groupedIds
                .Where(areaId => areaId != Guid.Empty)
                .Distinct()
                .ToArray();
        }

        if (document.RecurrenceDayAreaIds.TryGetValue(day, out var areaId) && areaId != Guid.Empty)
        {
            return [areaId];
        }

        return [];
    }

    private SyncQueueItem CreateSignedQueueItem(Guid documentId, string signedPath)
    {
        // The queue item's hash and size are computed from the signed file itself; the copy made
        // below is named by that hash.
        var item = CreateQueueItem(documentId, "signed", signedPath);

        // Never queue the mutable working docx: droplet must receive the exact signed revision.
        var payloadDirectory = Path.Combine(_store.Paths.QueueFolder, "payloads", documentId.ToString("N"));
        Directory.CreateDirectory(payloadDirectory);
        // The payload file is named after the content hash, so identical signed content maps to
        // the same file and an existing copy is not written again.
        var payloadPath = Path.Combine(payloadDirectory, item.PayloadHash + Path.GetExtension(signedPath));
        if (!File.Exists(payloadPath))
        {
            OutputDestinationCheck.CopyAtomically(signedPath, payloadPath);
        }

        // Only the path and timestamp are repointed to the payload copy; the hash and size from
        // the signed file are kept.
        return item with
        {
            PayloadPath = payloadPath,
            PayloadLastWriteTimeUtc = File.GetLastWriteTimeUtc(payloadPath)
        };
    }

    private static SyncQueueItem CreateQueueItem(Guid documentId, string operation, string payloadPath)
    {
        // Missing or unreadable files produce an empty hash, zero size and no timestamp, and the
        // item is still queued as Pending.
        var snapshot = CreatePayloadSnapshot(payloadPath);
        return new SyncQueueItem
        {
            DocumentId = documentId,
            Operation = operation,
            PayloadPath = payloadPath,
            PayloadHash = snapshot.Hash,
            PayloadSizeBytes = snapshot.SizeBytes,
            PayloadLastWriteTimeUtc = snapshot.LastWriteTimeUtc,
            State = SyncState.Pending,
            CreatedAt = DateTimeOffset.UtcNow,
            UpdatedAt = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Width and height come from the preset or, when it gives none, from the current area. Both
    /// are snapped to a 0.005 grid and clamped between the kind's minimum and 0.95 (width) or 0.40
    /// (height). X and Y are then clamped so the area ends at or before 1. Example: a Balanced
    /// signature at X 0.9 gets width 0.22, so X is clamped to 0.78.
    /// </summary>
    private static SignatureArea TuneArea(SignatureArea area, DocumentFieldPreset preset)
    {
        var size = PresetSize(area.Kind, preset);
        var width = Math.Clamp(Snap(size.Width ?? area.Width), MinimumWidth(area.Kind), 0.95);
        var height = Math.Clamp(Snap(size.Height ?? area.Height), MinimumHeight(area.Kind), 0.40);
        return area with
        {
            X = ClampRatio(Snap(area.X), 1 - width),
            Y = ClampRatio(Snap(area.Y), 1 - height),
            Width = width,
            Height = height
        };
    }

    /// <summary>
    /// A null dimension keeps the area's current value. Any preset and kind pair not listed keeps
    /// both dimensions.
    /// </summary>
    private static (double? Width, double? Height) PresetSize(SignatureAreaKind kind, DocumentFieldPreset preset) => preset switch
    {
        DocumentFieldPreset.LargeSignature when kind == SignatureAreaKind.Signature => (0.28, 0.085),
        DocumentFieldPreset.LargeSignature when kind == SignatureAreaKind.Name => (0.22, 0.050),
        DocumentFieldPreset.CompactChecks when kind == SignatureAreaKind.Done => (0.055, 0.040),
        DocumentFieldPreset.Balanced when kind == SignatureAreaKind.Signature => (0.220, 0.065),
        DocumentFieldPreset.Balanced when kind == SignatureAreaKind.Name => (0.180, 0.045),
        DocumentFieldPreset.Balanced when kind == SignatureAreaKind.Date => (0.140, 0.040),
        DocumentFieldPreset.Balanced when kind == SignatureAreaKind.Done => (0.060, 0.040),
        _ => (null, null)
    };

    /// <summary>
    /// Lower bounds used by TuneArea after snapping, so a preset or a drag cannot shrink a field
    /// below these ratios.
    /// </summary>
    private static double MinimumWidth(SignatureAreaKind kind) => kind switch
    {
        SignatureAreaKind.Signature => 0.12,
        SignatureAreaKind.Name => 0.08,
        SignatureAreaKind.Done => 0.035,
        _ => 0.06
    };

    /// <summary>
    /// Done and every kind except Signature share the same 0.030 minimum height.
    /// </summary>
    private static double MinimumHeight(SignatureAreaKind kind) => kind switch
    {
        SignatureAreaKind.Signature => 0.040,
        SignatureAreaKind.Done => 0.030,
        _ => 0.030
    };

    /// <summary>
    /// Example: 0.1234 / 0.005 = 24.68, which rounds to 25 and gives 0.125. Math.Round's default
    /// rounds exact midpoints to the even step.
    /// </summary>
    private static double Snap(double value) => Math.Round(value / 0.005d) * 0.005d;

    /// <summary>
    /// The hash is the lowercase hex SHA-256 of the file contents. Any exception while reading
    /// gives the same empty snapshot as a missing path.
    /// </summary>
    private static PayloadSnapshot CreatePayloadSnapshot(string payloadPath)
    {
        if (string.IsNullOrWhiteSpace(payloadPath) || !File.Exists(payloadPath))
        {
            return new PayloadSnapshot("", 0, null);
        }

        try
        {
            var file = new FileInfo(payloadPath);
            using var stream = File.OpenRead(payloadPath);
            var hash = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
            return new PayloadSnapshot(hash, file.Length, file.LastWriteTimeUtc);
        }
        catch
        {
            return new PayloadSnapshot("", 0, null);
        }
    }

    /// <summary>
    /// The upper bound is itself clamped to 0..1, so a negative max (an element wider than 1) pins
    /// the value to 0.
    /// </summary>
    private static double ClampRatio(double value, double max) => Math.Clamp(value, 0, Math.Clamp(max, 0, 1));

    /// <summary>
    /// Only the exact yyyy-MM-dd form is accepted; anything else yields null, and callers then fall
    /// back to the signing date.
    /// </summary>
    private static DateOnly? ParseWorkDate(string value) =>
        DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed
            : null;

    /// <summary>
    /// Scans the following 14 days for a weekday whose bit is set. Example: mask Monday+Friday is
    /// (1&lt;&lt;1)|(1&lt;&lt;5) = 34; from Friday it checks Saturday and Sunday, then returns
    /// Monday at offset 3. If no bit from 0 to 6 is set, it falls back to the next day.
    /// </summary>
    private static DateOnly NextScheduledDate(DateOnly current, int weekdayMask)
    {
        for (var offset = 1; offset <= 14; offset++)
        {
            var candidate = current.AddDays(offset);
            if (IsScheduledDay(candidate, weekdayMask))
            {
                return candidate;
            }
        }

        return current.AddDays(1);
    }

    /// <summary>
    /// True for a scheduled day whose previous day is not scheduled. Example with mask
    /// Monday–Friday: Monday is true, Tuesday is false.
    /// </summary>
    private static bool IsFirstScheduledDayAfterGap(DateOnly date, int weekdayMask) =>
        IsScheduledDay(date, weekdayMask) && !IsScheduledDay(date.AddDays(-1), weekdayMask);

    private static bool IsScheduledDay(DateOnly date, int weekdayMask)
    {
        // The bit index is the DayOfWeek value, so Sunday is bit 0 and Saturday is bit 6.
        var bit = 1 << (int)date.DayOfWeek;
        return (weekdayMask & bit) != 0;
    }

    /// <summary>
    /// Uses the Monday of the date's ISO week as the week key for SameWeek comparisons.
    /// </summary>
    private static DateOnly StartOfWeek(DateOnly date) => IsoWeekIdentity.FromDate(date).Monday;

    private static string CreateRecurringFileName(string originalFileName, DateOnly workDate)
    {
        var extension = Path.GetExtension(originalFileName);
        var baseName = Path.GetFileNameWithoutExtension(originalFileName);
        // A trailing "-yyyy-MM-dd" (a dash plus 10 characters) is stripped only when it parses as
        // a date. The length check needs more than 11 characters, so a name that is only such a
        // suffix is kept whole.
        if (baseName.Length > 11 && baseName[^11] == '-' && DateOnly.TryParseExact(
            baseName[^10..],
            "yyyy-MM-dd",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out _))
        {
            baseName = baseName[..^11];
        }

        var suffix = workDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // The new date is appended with a dash unless the base name already ends with it. Example:
        // "report-<old date>.docx" becomes "report-<new date>.docx".
        return (baseName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) ? baseName : $"{baseName}-{suffix}") + extension;
    }

    private static IReadOnlyDictionary<string, string> PlanSignedSectorFolders(
        string signedRoot,
        string archiveRoot,
        string oldSector,
        string newSector)
    {
        // Builds a plan of old-to-new folder paths for a sector rename without moving anything;
        // keys compare case-insensitively, and a later assignment to the same key replaces an
        // earlier one.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var oldDepartment = LANBEVIAPathPolicy.DepartmentPath(oldSector);
        var newDepartment = LANBEVIAPathPolicy.DepartmentPath(newSector);
        result[Path.Combine(archiveRoot, oldDepartment)] = Path.Combine(archiveRoot, newDepartment);
        if (!string.Equals(signedRoot, archiveRoot, StringComparison.OrdinalIgnoreCase))
        {
            // When signed output lives under a separate root, its old department folder is also
            // directed into the archive root.
            result[Path.Combine(signedRoot, oldDepartment)] = Path.Combine(archiveRoot, newDepartment);
        }

        // Only subfolders named as yyyy-MM-dd days are considered. Each existing day/oldDepartment
        // folder maps to archive/newDepartment/yyyy/MM, so folders for several days of one month
        // share a target.
        foreach (var dayDirectory in Directory.Exists(signedRoot) ? Directory.EnumerateDirectories(signedRoot) : Enumerable.Empty<string>())
        {
            if (DateTime.TryParseExact(
                Path.GetFileName(dayDirectory),
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var day))
            {
                var oldPath = Path.Combine(dayDirectory, oldDepartment);
                if (Directory.Exists(oldPath))
                {
                    var yearMonth = day.ToString("yyyy") + Path.DirectorySeparatorChar + day.ToString("MM");
                    var newPath = Path.Combine(archiveRoot, newDepartment, yearMonth);
                    result[oldPath] = newPath;
                }
            }
        }

        return result;
    }

}
