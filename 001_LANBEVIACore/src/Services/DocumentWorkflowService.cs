/*
 * Applies calendar recurrence settings to documents, copies signed PDFs into the configured output
 * tree, and edits settings held in the stored data set. Most mutating methods load the whole data
 * set, build a changed copy with record `with` expressions, and save that copy back. Methods that
 * touch files or recurrence first check asset ownership; without it they acquire ownership, build
 * a second service around the owned store, and run themselves again there, releasing ownership
 * afterwards. Recurrence configuration and output delivery also wait on a one-slot semaphore keyed
 * by the full database path, so those calls against one database run one at a time.
 */
using System.Collections.Concurrent;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf.IO;
using UglyToad.PdfPig;

namespace LANBEVIA.Core.Services;

public sealed partial class DocumentWorkflowService
{
    /// <summary>
    /// Supplies the data set and every folder path; WithAssetOwnershipAsync hands the owned
    /// services a store derived from this one.
    /// </summary>
    private readonly JsonDocumentStore _store;
    /// <summary>
    /// Passed on unchanged to each owned service that WithAssetOwnershipAsync builds.
    /// </summary>
    private readonly DocumentFormatRegistry _formats;

    /// <summary>
    /// Reshapes the one-area-per-weekday map with ExpandSingleDayAreaIds and forwards it to the
    /// grouped overload, so both overloads share one path.
    /// </summary>
    public Task<LANBEVIADocument> ConfigureCalendarRecurrenceAsync(
        Guid documentId,
        CalendarSchedule schedule,
        IReadOnlyDictionary<int, Guid> dayAreaIds,
        CancellationToken cancellationToken = default) =>
        ConfigureCalendarRecurrenceAsync(documentId, schedule, ExpandSingleDayAreaIds(dayAreaIds), cancellationToken);

    public async Task<LANBEVIADocument> ConfigureCalendarRecurrenceAsync(
        Guid documentId,
        CalendarSchedule schedule,
        IReadOnlyDictionary<int, IReadOnlyList<Guid>> dayAreaGroups,
        CancellationToken cancellationToken = default)
    {
        // Normalizing comes before the ownership hop, so the owned rerun receives the normalized
        // schedule and normalizes it once more.
        var normalized = CalendarSchedulePolicy.Normalize(schedule);
        if (!_store.HasAssetOwnership)
            return await WithAssetOwnershipAsync(
                service => service.ConfigureCalendarRecurrenceAsync(documentId, normalized, dayAreaGroups, cancellationToken),
                cancellationToken);
        // GetFullPath makes different spellings of one database path share a single
        // SemaphoreSlim(1, 1). If WaitAsync is cancelled it throws before the try, so Release runs
        // only after the gate was actually taken.
        var gate = SigningGates.GetOrAdd(Path.GetFullPath(_store.Paths.DatabasePath), _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken);
        try
        {
            // The weekday mask and first date both come from the normalized schedule, so the core
            // sees the same values the schedule itself will hold.
            return await ConfigureRecurrenceCoreAsync(
                documentId, normalized.WeekdayMask, CalendarSchedulePolicy.FirstDate(normalized), dayAreaGroups, normalized, cancellationToken);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Sector variant of the single-area overload; it reshapes the map the same way and forwards to
    /// the grouped sector overload.
    /// </summary>
    public Task<IReadOnlyList<LANBEVIADocument>> ConfigureCalendarRecurrenceForSectorsAsync(
        Guid documentId,
        IEnumerable<string> sectors,
        CalendarSchedule schedule,
        IReadOnlyDictionary<int, Guid> dayAreaIds,
        CancellationToken cancellationToken = default) =>
        ConfigureCalendarRecurrenceForSectorsAsync(
            documentId, sectors, schedule, ExpandSingleDayAreaIds(dayAreaIds), cancellationToken);

    public async Task<IReadOnlyList<LANBEVIADocument>> ConfigureCalendarRecurrenceForSectorsAsync(
        Guid documentId,
        IEnumerable<string> sectors,
        CalendarSchedule schedule,
        IReadOnlyDictionary<int, IReadOnlyList<Guid>> dayAreaGroups,
        CancellationToken cancellationToken = default)
    {
        // As in the single-document method, the normalized schedule is what reaches the owned
        // rerun.
        var normalized = CalendarSchedulePolicy.Normalize(schedule);
        if (!_store.HasAssetOwnership)
            return await WithAssetOwnershipAsync(
                service => service.ConfigureCalendarRecurrenceForSectorsAsync(
                    documentId, sectors, normalized, dayAreaGroups, cancellationToken),
                cancellationToken);
        // Same per-database gate as recurrence configuration and output delivery, so these calls
        // never interleave on one database.
        var gate = SigningGates.GetOrAdd(Path.GetFullPath(_store.Paths.DatabasePath), _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken);
        try
        {
            return await ConfigureRecurrenceForSectorsCoreAsync(
                documentId, sectors, normalized.WeekdayMask, CalendarSchedulePolicy.FirstDate(normalized), dayAreaGroups, normalized, cancellationToken);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// True only when recurrence is on, the mask and schedule identity match, and the weekday keys
    /// and their area ids match while ignoring order. Equal counts plus TryGetValue for every
    /// stored key prove the key sets are equal. For example, a stored {1: [b, a]} matches {1: [a,
    /// b]}, but {1: [a, a]} does not match {1: [a]}. A null schedule gives false.
    /// </summary>
    private static bool CalendarConfigurationMatches(
        LANBEVIADocument document,
        CalendarSchedule schedule,
        IReadOnlyDictionary<int, IReadOnlyList<Guid>> groups) =>
        schedule is not null && document.RecurrenceEnabled && document.RecurrenceWeekdayMask == schedule.WeekdayMask &&
        CalendarSchedulePolicy.Identity(document.RecurrenceSchedule) == CalendarSchedulePolicy.Identity(schedule) &&
        document.RecurrenceDayAreaGroups.Count == groups.Count && document.RecurrenceDayAreaGroups.All(pair =>
            groups.TryGetValue(pair.Key, out var value) &&
            pair.Value.Order().SequenceEqual(value.Order()));

    /// <summary>
    /// Starts from the normalized groups. If the target's current work date still has pending
    /// fields, that weekday's entry is replaced with the ids RecurringAreaIdsForDay returns for the
    /// target. Because the normalized map is read-only, it is first copied into a new dictionary.
    /// </summary>
    private static IReadOnlyDictionary<int, IReadOnlyList<Guid>> CalendarDayAreaGroups(
        LANBEVIADocument source,
        LANBEVIADocument target,
        int weekdayMask,
        IReadOnlyDictionary<int, IReadOnlyList<Guid>> groups,
        CalendarSchedule? schedule)
    {
        var normalized = NormalizeDayAreaGroups(source, target, weekdayMask, groups);
        // No pending day means the normalized groups are returned unchanged, without a copy.
        if (CalendarPendingDay(target, schedule) is not { } weekday) return normalized;
        var result = normalized.ToDictionary(pair => pair.Key, pair => pair.Value);
        result[weekday] = RecurringAreaIdsForDay(target, weekday);
        return result;
    }

    /// <summary>
    /// Returns the DayOfWeek number of the stored work date, where Sunday is 0 and Wednesday is 3.
    /// It does so only when a schedule is passed, the document has its own schedule and is
    /// ReadyToSign, the work date parses, and that date still has pending fields; otherwise it
    /// returns null.
    /// </summary>
    private static int? CalendarPendingDay(LANBEVIADocument document, CalendarSchedule? schedule) =>
        schedule is not null && document.RecurrenceSchedule is not null &&
        document.Status == DocumentStatus.ReadyToSign &&
        CalendarSchedulePolicy.TryWorkDate(document.RecurrenceWorkDate, out var date) &&
        WorkflowProgress.PendingFields(document, date).Count > 0
            ? (int)date.DayOfWeek
            : null;

    /// <summary>
    /// Copies the working file, overwriting any existing target, to the given path or to the
    /// working path plus ".template"; for example "a.pdf" becomes "a.pdf.template". Returns the
    /// path actually written.
    /// </summary>
    private static string CaptureUnsignedCopy(string workingPath, string? unsignedPath = null)
    {
        var destination = unsignedPath ?? workingPath + ".template";
        File.Copy(workingPath, destination, true);
        return destination;
    }

    public DocumentWorkflowService(JsonDocumentStore store, DocumentFormatRegistry formats)
    {
        // Runs for every construction, including each owned service that WithAssetOwnershipAsync
        // creates.
        EnsurePdfSharpFontResolver();
        _store = store; _formats = formats;
    }

    public Task<LANBEVIADataSet> LoadAsync(CancellationToken cancellationToken = default) => _store.LoadAsync(cancellationToken);

    /// <summary>
    /// Acquires ownership, wraps the store with it, and runs the operation on a fresh service built
    /// around that store. The finally block disposes the ownership even when the operation throws.
    /// The null check covers an acquisition that returns nothing, in which case nothing is
    /// disposed.
    /// </summary>
    private async Task<T> WithAssetOwnershipAsync<T>(
        Func<DocumentWorkflowService, Task<T>> operation,
        CancellationToken token)
    {
        var ownership = await _store.AcquireAssetOwnershipAsync(token);
        try
        {
            var owned = new DocumentWorkflowService(_store.WithAssetOwnership(ownership), _formats);
            return await operation(owned);
        }
        finally
        {
            if (ownership is not null) await ownership.DisposeAsync();
        }
    }

    /// <summary>
    /// Same as the generic version, for operations that return no value.
    /// </summary>
    private async Task WithAssetOwnershipAsync(
        Func<DocumentWorkflowService, Task> operation,
        CancellationToken token)
    {
        var ownership = await _store.AcquireAssetOwnershipAsync(token);
        try
        {
            var owned = new DocumentWorkflowService(_store.WithAssetOwnership(ownership), _formats);
            await operation(owned);
        }
        finally
        {
            if (ownership is not null) await ownership.DisposeAsync();
        }
    }

    /// <summary>
    /// The conditions are checked left to right and stop at the first failure. HasOpenException and
    /// the due-date check therefore run only for enabled, shared, non-superseded documents; the
    /// status check sits between those two calls.
    /// </summary>
    public static bool IsDocumentAvailableOnTablet(LANBEVIADocument document, DateOnly today) =>
        !document.TabletDisabled &&
        !document.IsPrivateDraft && document.SupersededByDocumentId is null &&
        !HasOpenException(document, today) && document.Status == DocumentStatus.ReadyToSign &&
        CalendarSchedulePolicy.IsDue(document, today);

    public async Task SetSignedRootFolderAsync(string folder, CancellationToken cancellationToken = default)
    {
        var data = await _store.LoadAsync(cancellationToken);
        var normalized = folder.Trim();
        // A blank or whitespace folder clears the root to an empty string; any other value is
        // trimmed and then resolved by the store paths.
        var root = string.IsNullOrWhiteSpace(normalized) ? "" : _store.Paths.GetSignedRootFolder(normalized);
        // Output folders are created before saving, so if creating them throws, the new root is
        // not saved.
        EnsureDepartmentOutputFolders(data with { SignedRootFolder = root });
        await _store.SaveAsync(data with { SignedRootFolder = root }, cancellationToken);
    }

    public async Task<int> ResolveConflictsKeepLocalAsync(CancellationToken cancellationToken = default)
    {
        var data = await _store.LoadAsync(cancellationToken);
        // Only entries whose Resolution is exactly "Pending" count. For example, three conflicts
        // with two pending return 2, and those two are re-stamped with the current UTC time.
        var pending = data.SyncConflicts.Count(conflict => conflict.Resolution == "Pending");
        // With nothing pending, nothing is saved.
        if (pending == 0) return 0;
        var resolved = data.SyncConflicts.Select(conflict => conflict.Resolution == "Pending"
            ? conflict with { Resolution = "Kept local", DetectedAt = DateTimeOffset.UtcNow }
            : conflict).ToArray();
        await _store.SaveAsync(data with { SyncConflicts = resolved }, cancellationToken);
        return pending;
    }

    public async Task ResolveConflictAsync(Guid conflictId, string resolution, CancellationToken cancellationToken = default)
    {
        // Blank input is rejected before any load. An unknown id throws after loading, and nothing
        // is saved in that case.
        if (string.IsNullOrWhiteSpace(resolution)) throw new InvalidOperationException("Conflict resolution is required.");
        var data = await _store.LoadAsync(cancellationToken);
        var conflicts = data.SyncConflicts.ToList();
        var index = conflicts.FindIndex(conflict => conflict.Id == conflictId);
        if (index < 0) throw new InvalidOperationException("Sync conflict was not found.");
        conflicts[index] = conflicts[index] with { Resolution = resolution.Trim(), DetectedAt = DateTimeOffset.UtcNow };
        await _store.SaveAsync(data with { SyncConflicts = conflicts }, cancellationToken);
    }

    public async Task SetLogoAsync(string fileName, byte[] imageBytes, CancellationToken cancellationToken = default)
    {
        // An empty byte array throws before loading. A blank file name becomes "logo", and any
        // other keeps only its file-name part.
        if (imageBytes.Length == 0) throw new InvalidOperationException("Logo image is empty.");
        var data = await _store.LoadAsync(cancellationToken);
        await _store.SaveAsync(data with
        {
            LogoFileName = string.IsNullOrWhiteSpace(fileName) ? "logo" : Path.GetFileName(fileName),
            LogoImageBase64 = Convert.ToBase64String(imageBytes)
        }, cancellationToken);
    }

    public async Task ClearLogoAsync(CancellationToken cancellationToken = default)
    {
        var data = await _store.LoadAsync(cancellationToken);
        await _store.SaveAsync(data with { LogoFileName = "", LogoImageBase64 = "" }, cancellationToken);
    }

    public async Task SetCompanyNameAsync(string text, CancellationToken cancellationToken = default)
    {
        // The length limit applies after trimming, so 122 characters that include one leading and
        // one trailing space pass at 120. Anything longer throws before the store is read.
        var s = text.Trim(); ArgumentOutOfRangeException.ThrowIfGreaterThan(s.Length, 120, nameof(text));
        var data = await _store.LoadAsync(cancellationToken); await _store.SaveAsync(data with { CompanyName = s }, cancellationToken);
    }

    public async Task SetTabletHeaderTextAsync(string text, CancellationToken cancellationToken = default)
    {
        var data = await _store.LoadAsync(cancellationToken);
        // Trimmed, but with no length limit, unlike the company name.
        await _store.SaveAsync(data with { TabletHeaderText = text.Trim() }, cancellationToken);
    }

    public async Task SetConfirmationTextsAsync(string signing, string checkbox, CancellationToken cancellationToken = default)
    {
        // Both texts are validated before loading, so one bad value leaves the store untouched.
        // The values returned by ValidateSetting are what gets saved.
        signing = DocumentStatementPolicy.ValidateSetting(signing);
        checkbox = DocumentStatementPolicy.ValidateSetting(checkbox);
        var data = await _store.LoadAsync(cancellationToken);
        await _store.SaveAsync(data with
        {
            SigningConfirmationText = signing, CheckboxConfirmationText = checkbox
        }, cancellationToken);
    }

    public async Task SetAppendSignedAuditPageAsync(bool enabled, CancellationToken cancellationToken = default)
    {
        var data = await _store.LoadAsync(cancellationToken);
        await _store.SaveAsync(data with { AppendSignedAuditPage = enabled }, cancellationToken);
    }

    public async Task ResetCustomerDataAsync(CancellationToken cancellationToken = default)
    {
        if (!_store.HasAssetOwnership)
        {
            await WithAssetOwnershipAsync(service => service.ResetCustomerDataAsync(cancellationToken), cancellationToken);
            return;
        }

        // The empty data set is saved first. The working, queue, manifest and audit-log folders
        // are then deleted, and EnsureFolders recreates the expected folder tree.
        await _store.SaveAsync(new LANBEVIADataSet(), cancellationToken);
        TryDeleteDirectory(_store.Paths.WorkingFolder);
        TryDeleteDirectory(_store.Paths.QueueFolder);
        TryDeleteDirectory(_store.Paths.SignatureManifestFolder);
        TryDeleteDirectory(Path.GetDirectoryName(_store.Paths.AuditLogPath));
        _store.EnsureFolders();
    }

    public async Task<LANBEVIADataSet> NormalizeSignedRootFolderAsync(CancellationToken cancellationToken = default)
    {
        if (!_store.HasAssetOwnership)
            return await WithAssetOwnershipAsync(
                service => service.NormalizeSignedRootFolderAsync(cancellationToken),
                cancellationToken);
        var data = await _store.LoadAsync(cancellationToken);
        // With no signed root, only working-copy paths and recurring progress are repaired.
        if (string.IsNullOrWhiteSpace(data.SignedRootFolder))
        {
            var workingNormalized = RepairRecurringProgress(NormalizeWorkingCopyPaths(data.Documents));
            // Zip compares each repaired document with the one at the same position. Saving
            // happens only if a working path differs, ignoring case, or a status or work date
            // changed.
            if (!workingNormalized.Zip(data.Documents, (after,before) =>
                !string.Equals(before.WorkingCopyPath,after.WorkingCopyPath,StringComparison.OrdinalIgnoreCase)||
                before.Status != after.Status ||
                !string.Equals(before.RecurrenceWorkDate, after.RecurrenceWorkDate, StringComparison.Ordinal)).Any(changed=>changed)) return data;
            var normalizedCopy = data with { Documents = workingNormalized };
            await _store.SaveAsync(normalizedCopy, cancellationToken);
            return normalizedCopy;
        }

        var configuredRoot = data.SignedRootFolder.Trim();
        var resolvedRoot = _store.Paths.GetSignedRootFolder(configuredRoot);
        // A configured root that resolves to a different path counts as a move, and the old path
        // is mapped to the new one for rewriting.
        var rootChanged = !string.Equals(configuredRoot, resolvedRoot, StringComparison.OrdinalIgnoreCase);
        var movedRoots = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (rootChanged)
        {
            movedRoots[configuredRoot] = resolvedRoot;
            // Files move only when the old folder exists. The recursive delete follows the move,
            // so the old tree is gone afterwards.
            if (Directory.Exists(configuredRoot))
            {
                MoveDirectoryContents(configuredRoot, resolvedRoot);
                Directory.Delete(configuredRoot, true);
            }
        }

        // Each signed path is first rewritten through the move map and then normalized against the
        // resolved root, after working paths are normalized and before recurring progress is
        // repaired.
        var normalizedRoots = RepairRecurringProgress(NormalizeWorkingCopyPaths(data.Documents)
            .Select(document =>
            {
                var signedPath = NormalizeSignedCopyPath(
                    resolvedRoot,
                    RewriteSignedPath(document.SignedCopyPath, movedRoots),
                    document);
                return document with { SignedCopyPath = signedPath };
            })
            .ToArray());
        var rootDataChanged = normalizedRoots.Zip(data.Documents, (after,before)=>
            !string.Equals(before.SignedCopyPath,after.SignedCopyPath,StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(before.WorkingCopyPath,after.WorkingCopyPath,StringComparison.OrdinalIgnoreCase) ||
            before.Status != after.Status ||
            !string.Equals(before.RecurrenceWorkDate, after.RecurrenceWorkDate, StringComparison.Ordinal)).Any(changed=>changed);
        // When neither the root nor any compared field changed, the loaded data is returned
        // without saving.
        if (!rootChanged && !rootDataChanged) return data;

        var normalized = data with
        {
            SignedRootFolder = resolvedRoot,
            Documents = normalizedRoots,
            SyncQueue = data.SyncQueue.Select(item =>
            {
                // Queue items are matched to their document by id in both the old and the repaired
                // lists.
                var oldDocument = data.Documents.FirstOrDefault(document => document.Id == item.DocumentId);
                var newDocument = normalizedRoots.FirstOrDefault(document => document.Id == item.DocumentId);
                return item with
                {
                    PayloadPath = oldDocument is not null && newDocument is not null &&
                                  string.Equals(item.PayloadPath, oldDocument.SignedCopyPath, StringComparison.OrdinalIgnoreCase)
                        ? newDocument.SignedCopyPath
                        : RewriteSignedPath(item.PayloadPath, movedRoots)
                };
            }).ToArray()
        };
        await _store.SaveAsync(normalized, cancellationToken);
        return normalized;
    }

    /// <summary>
    /// Ensures every signed PDF is present in the configured output tree.
    /// Missing destinations are copied from the signed copy.
    /// </summary>
    public async Task<int> EnsureSignedDocumentsInOutputFolderAsync(CancellationToken cancellationToken = default)
    {
        if (!_store.HasAssetOwnership)
            return await WithAssetOwnershipAsync(
                service => service.EnsureSignedDocumentsInOutputFolderAsync(cancellationToken),
                cancellationToken);
        // Shares the recurrence gate, so delivery cannot run during a recurrence change on the
        // same database.
        var gate = SigningGates.GetOrAdd(Path.GetFullPath(_store.Paths.DatabasePath), _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken);
        try
        {
            return await DeliverSignedDocumentsAsync(cancellationToken);
        }
        finally { gate.Release(); }
    }

    /// <summary>Deliver one signed document to the configured output folder.</summary>
    public async Task<int> EnsureSignedDocumentInOutputFolderAsync(Guid documentId, CancellationToken cancellationToken = default)
    {
        if (!_store.HasAssetOwnership)
            return await WithAssetOwnershipAsync(
                service => service.EnsureSignedDocumentInOutputFolderAsync(documentId, cancellationToken),
                cancellationToken);
        var gate = SigningGates.GetOrAdd(Path.GetFullPath(_store.Paths.DatabasePath), _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken);
        try { return await DeliverSignedDocumentsAsync(cancellationToken, documentId); }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Walks every document, or only the one given, and copies each existing signed copy to the
    /// path computed from the signed root, the document and its signing time. It returns how many
    /// records changed and saves only when that count is above zero. For example, one
    /// already-delivered document that still carries the pending flag plus one copied document
    /// gives 2.
    /// </summary>
    private async Task<int> DeliverSignedDocumentsAsync(CancellationToken cancellationToken, Guid? onlyDocumentId = null)
    {
        var data = await _store.LoadAsync(cancellationToken);
        var documents = data.Documents.ToList();
        var changed = 0;
        for (var index = 0; index < documents.Count; index++)
        {
            var document = documents[index];
            if (onlyDocumentId is { } target && document.Id != target) continue;
            // Unsigned documents, and documents whose signed file is blank or missing on disk, are
            // skipped without counting.
            if (document.SignedAt is not { } signedAt || string.IsNullOrWhiteSpace(document.SignedCopyPath) || !File.Exists(document.SignedCopyPath))
                continue;
            var folder = _store.Paths.GetSignedFolder(data.SignedRootFolder, document, signedAt);
            var path = CreateSignedPath(folder, document, signedAt, null);
            // The signed copy already sits at its computed destination, or at a unique sibling beside
            // a different file there, so nothing is copied. Only a pending-delivery flag left over
            // from earlier is cleared, and that clearing counts as a change.
            if ((string.Equals(document.SignedCopyPath, path, StringComparison.OrdinalIgnoreCase) ||
                 IsDeliveredSibling(document.SignedCopyPath, path)) && File.Exists(path))
            {
                if (document.OutputDeliveryPending)
                {
                    documents[index] = document with { OutputDeliveryPending = false };
                    changed++;
                }
                continue;
            }
            // The destination folder is checked against the file's byte length before any copy
            // starts.
            OutputDestinationCheck.Verify(folder, new FileInfo(document.SignedCopyPath).Length);
            // An occupied destination holding different content gets a UniquePath sibling. An
            // identical file, or no file at all, means the computed path itself is written.
            var destination = File.Exists(path) && !FilesHaveSameContent(document.SignedCopyPath, path) ? UniquePath(path) : path;
            OutputDestinationCheck.CopyAtomically(document.SignedCopyPath, destination);
            // The record now points at the delivered file, so a later run finds it at its computed
            // path, or beside it, and takes the early branch above.
            documents[index] = document with { SignedCopyPath = destination, OutputDeliveryPending = false };
            changed++;
        }
        // A run that changed nothing does not save.
        if (changed == 0) return 0;
        await _store.SaveAsync(data with { Documents = documents }, cancellationToken);
        return changed;
    }

    // The sibling is the name-N copy that UniquePath gives when a different file holds the name.
    private static bool IsDeliveredSibling(string signedCopyPath, string path) =>
        IsCopyNamedFor(signedCopyPath, Path.GetDirectoryName(Path.GetFullPath(path))!, Path.GetFileName(path), acceptExactName: false) &&
        !FilesHaveSameContent(signedCopyPath, path);
}
