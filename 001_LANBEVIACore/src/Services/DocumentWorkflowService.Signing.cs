/*
 * Duplicates documents, copies signature areas onto other documents of a sector, records signature
 * confirmations into stamped output files, builds stamped previews, and sets up weekly recurrence
 * for one document or for one document per sector. Each public entry that touches the store first
 * checks the store's asset ownership, and without it hands a delegate calling the same method to
 * WithAssetOwnershipAsync. Each then loads the whole data set, builds changed records with `with`,
 * appends one sync queue item per change, and writes documents and queue back in a single
 * SaveAsync call. Signature confirmations are serialized per database path by a shared semaphore,
 * and the output file and manifest are written before the record is saved.
 */
using System.Collections.Concurrent;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Models;
using System.Collections.Generic;
using System.Globalization;

namespace LANBEVIA.Core.Services;

public sealed partial class DocumentWorkflowService
{
    /// <summary>
    /// Creates an unsigned sibling of a document: the copy keeps the source's areas, sector and
    /// recurrence fields but gets a new id, file name and file, and all signing results are
    /// cleared.
    /// </summary>
    public async Task<LANBEVIADocument> DuplicateDocumentAsync(Guid documentId, CancellationToken cancellationToken = default)
    {
        if (!_store.HasAssetOwnership)
        {
            return await WithAssetOwnershipAsync(service => service.DuplicateDocumentAsync(documentId, cancellationToken), cancellationToken);
        }

        var data = await _store.LoadAsync(cancellationToken);
        var source = data.Documents.FirstOrDefault(document => document.Id == documentId)
            ?? throw new InvalidOperationException("Document not found.");
        var copyId = Guid.NewGuid();
        // The new name is computed with the full current document list passed in, so it can be
        // chosen against every existing record.
        var originalFileName = CreateDuplicateFileName(source.OriginalFileName, data.Documents);
        var copyPath = _store.Paths.CreateWorkingCopyPath(copyId, originalFileName);
        Directory.CreateDirectory(Path.GetDirectoryName(copyPath)!);
        // Copies from the unsigned copy when that file exists and falls back to the working copy,
        // overwriting any file already at the target path.
        File.Copy(File.Exists(source.UnsignedCopyPath) ? source.UnsignedCopyPath : source.WorkingCopyPath, copyPath, true);

        // Status becomes ReadyToSign when the source has at least one area, otherwise Draft. The
        // signed output, payload hash and size, last signed queue item, confirmations and workflow
        // exceptions are reset, and the confirmation text is set to the fixed statement.
        var copied = source with
        {
            Id = copyId,
            OriginalFileName = originalFileName,
            WorkingCopyPath = copyPath,
            UnsignedCopyPath = CaptureUnsignedCopy(copyPath),
            Status = source.Areas.Count > 0 ? DocumentStatus.ReadyToSign : DocumentStatus.Draft,
            SignedCopyPath = "",
            SignedAt = null,
            SignedPayloadHash = "",
            SignedPayloadSizeBytes = 0,
            LastSignedQueueItemId = Guid.Empty,
            OutputDeliveryPending = false,
            SupersededByDocumentId = null,
            WorkflowExceptions = [],
            ConfirmationText = "Ich bestätige mit meiner Unterschrift, dass die Reinigung und Desinfektion entsprechend den Vorgaben der Arbeitsanweisung durchgeführt und abgeschlossen wurde.",
            Confirmations = [],
            TabletDisabled = source.TabletDisabled,
            CreatedAt = DateTimeOffset.UtcNow,
            UpdatedAt = DateTimeOffset.UtcNow
        };
        LocalWordSourcePolicy.CopyIfPresent(source, copied);

        var documents = data.Documents.Append(copied).ToArray();
        // The duplicate is queued as "document-duplicate" and saved together with the record in
        // one write.
        var queue = data.SyncQueue.Append(CreateQueueItem(copied.Id, "document-duplicate", copied.WorkingCopyPath)).ToArray();
        await _store.SaveAsync(data with { Documents = documents, SyncQueue = queue }, cancellationToken);
        return copied;
    }

    /// <summary>
    /// Replaces, not merges, the areas of every other document in the named sector with copies of
    /// the source's areas, and returns how many documents changed. The result is 0 for a blank
    /// sector, a source without areas, or no matching documents, and nothing is saved in those
    /// cases.
    /// </summary>
    public async Task<int> CopyAreasToSectorDocumentsAsync(Guid sourceDocumentId, string sector, CancellationToken cancellationToken = default)
    {
        // A blank sector returns before the ownership check, so such a call never touches the
        // store.
        if (string.IsNullOrWhiteSpace(sector))
        {
            return 0;
        }

        if (!_store.HasAssetOwnership)
        {
            return await WithAssetOwnershipAsync(
                service => service.CopyAreasToSectorDocumentsAsync(sourceDocumentId, sector, cancellationToken),
                cancellationToken);
        }

        var data = await _store.LoadAsync(cancellationToken);
        var source = data.Documents.FirstOrDefault(document => document.Id == sourceDocumentId)
            ?? throw new InvalidOperationException("Document not found.");
        // Ids are regenerated here and again per target document, so no two documents share an
        // area id. With 3 areas and 2 matching documents, 6 new ids are stored, and the 3 ids from
        // this line are never saved.
        var copiedAreas = source.Areas.Select(area => area with { Id = Guid.NewGuid() }).ToArray();
        if (copiedAreas.Length == 0)
        {
            return 0;
        }

        var sectorName = sector.Trim();
        var changedDocuments = new List<LANBEVIADocument>();
        var documents = data.Documents.Select(document =>
        {
            // The source itself is skipped even when it belongs to the sector. Sector names are
            // compared case-insensitively against the trimmed input.
            if (document.Id == sourceDocumentId
                || !string.Equals(document.Sector, sectorName, StringComparison.OrdinalIgnoreCase))
            {
                return document;
            }

            // Status is forced to ReadyToSign for every target whatever its previous status, while
            // its existing confirmations are kept as they are.
            var copy = document with
            {
                Areas = copiedAreas.Select(area => area with { Id = Guid.NewGuid() }).ToArray(),
                Status = DocumentStatus.ReadyToSign,
                UpdatedAt = DateTimeOffset.UtcNow
            };
            // The list is filled inside the Select lambda, which only runs when ToArray
            // materializes the sequence, so the count check below must come after the ToArray.
            changedDocuments.Add(copy);
            return copy;
        }).ToArray();

        if (changedDocuments.Count == 0)
        {
            return 0;
        }

        // One "area-copy" queue item is appended per changed document, in document order.
        var queue = data.SyncQueue.Concat(changedDocuments.Select(document =>
                CreateQueueItem(document.Id, "area-copy", document.WorkingCopyPath)))
            .ToArray();
        await _store.SaveAsync(data with { Documents = documents, SyncQueue = queue }, cancellationToken);
        return changedDocuments.Count;
    }

    public async Task<LANBEVIADocument> ConfirmSignatureAsync(Guid documentId, SignatureConfirmation confirmation, CancellationToken cancellationToken = default)
    {
        if (!_store.HasAssetOwnership)
        {
            return await WithAssetOwnershipAsync(
                service => service.ConfirmSignatureAsync(documentId, confirmation, cancellationToken),
                cancellationToken);
        }

        // One semaphore is shared per full database path, so relative and absolute spellings of
        // the same store share one gate. Without it, two confirmations could each load the data
        // set and the later save would drop the confirmation the earlier one appended.
        var gate = SigningGates.GetOrAdd(Path.GetFullPath(_store.Paths.DatabasePath), _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken);
        try
        {
            return await ConfirmSignatureCoreAsync(documentId, confirmation, cancellationToken);
        }
        finally
        {
            // The gate is released in finally, so a failed signing does not block later
            // confirmations on the same store.
            gate.Release();
        }
    }

    /// <summary>
    /// Runs under asset ownership and the signing gate. The confirmation is checked, the unsigned
    /// original is stamped with every confirmation into the output folder, the manifest and the
    /// frozen signed queue item are written, and the record, the queue item and a next recurring
    /// week are saved together. An exact resubmission returns the stored document unchanged.
    /// </summary>
    private async Task<LANBEVIADocument> ConfirmSignatureCoreAsync(Guid documentId, SignatureConfirmation confirmation, CancellationToken cancellationToken)
    {
        var data = await _store.LoadAsync(cancellationToken);
        var documents = data.Documents.ToList();
        var index = documents.FindIndex(document => document.Id == documentId);
        if (index < 0)
        {
            throw new InvalidOperationException("Document not found.");
        }

        var document = documents[index];
        // A true result is an exact retry: the stored document is returned without writing files,
        // queue items or a new save.
        if (await RequireSignableAsync(data, document, confirmation, cancellationToken))
        {
            return document;
        }

        // The statement snapshot is captured first, so the confirmation appended below and the
        // stamped output both carry it.
        confirmation = DocumentStatementPolicy.CaptureSnapshot(data, confirmation);
        // The signing time keeps the local offset and drives the output folder, the file name and
        // the recurring day selection, while UpdatedAt stays in UTC.
        var signedAt = DateTimeOffset.Now;
        var signed = document with
        {
            Confirmations = document.Confirmations.Append(confirmation).ToArray(),
            SignedAt = signedAt,
            UpdatedAt = DateTimeOffset.UtcNow
        };

        // The output path is taken from the record as it was before signing, so a recurring week
        // keeps writing its own file.
        var sourcePath = File.Exists(document.UnsignedCopyPath) ? document.UnsignedCopyPath : document.WorkingCopyPath;
        // The size check doubles the source length. A 3 MB unsigned file requires 6 MB of room in
        // the folder.
        var folder = _store.Paths.GetSignedFolder(data.SignedRootFolder, document, signedAt);
        // Room for the staged copy beside the output file and the output itself.
        OutputDestinationCheck.Verify(folder, new FileInfo(sourcePath).Length * 2);
        var signedPath = CreateSigningWritePath(folder, document, signedAt);
        // Stamping works on a temporary file beside the output, so the output path only receives a
        // finished file through ReplaceStampedPdf.
        var stagingPath = CreateTemporaryPdfPath(signedPath);
        try
        {
            File.Copy(sourcePath, stagingPath, true);
            // Only PDFs are stamped. For any other extension the condition is false, and the plain
            // copy of the source becomes the output.
            if (string.Equals(document.OriginalExtension, ".pdf", StringComparison.OrdinalIgnoreCase) &&
                !TryStampSignedPdf(stagingPath, signed, confirmation, signedAt, data.AppendSignedAuditPage))
            {
                // The last stamp error is appended to the message, and Trim drops the trailing
                // space when that error text is empty.
                throw new InvalidOperationException(("The signed PDF could not be created. " + _lastPdfStampError).Trim());
            }

            ReplaceStampedPdf(stagingPath, signedPath);
        }
        finally
        {
            // The temporary file is deleted on success and on failure alike.
            TryDeleteFile(stagingPath);
        }

        // The manifest is written only after the output file exists and before the record is
        // saved.
        await WriteSignatureManifestAsync(signedPath, signed, confirmation, signedAt, cancellationToken);

        // Recurring documents advance once every field of the work day is confirmed: within the
        // week to the next scheduled day, otherwise the week is completed and the next week's
        // document is created. Other documents are signed once no signature field is left open.
        var requiredAreaIds = signed.RecurrenceEnabled
            ? RecurringAreaIdsForCurrentDay(signed, signedAt)
            : signed.Areas.Where(candidate => candidate.Kind == SignatureAreaKind.Signature).Select(candidate => candidate.Id).ToArray();
        // All returns true on an empty set. For recurring documents, the count guard stops a day
        // without required areas from counting as complete. A non-recurring document without
        // signature areas counts as complete as soon as any confirmation is saved.
        var completed = (!signed.RecurrenceEnabled || requiredAreaIds.Count > 0) &&
            requiredAreaIds.All(areaId => RequiredAreaIsConfirmed(signed, signed.Confirmations, requiredAreaIds, areaId));
        // An advance is only computed for a recurring document whose current day is complete.
        // Otherwise it is null, and the work date is kept.
        var advance = signed.RecurrenceEnabled && completed ? GetRecurrenceAdvance(signed, signedAt) : null;
        // The queue item is created from the finished output file, and its payload hash and size
        // are copied onto the record.
        var item = CreateSignedQueueItem(documentId, signedPath);
        // The document stays ReadyToSign when the day is incomplete or the advance stays in the
        // same week. In that case, after a Monday completes with Wednesday next, the work date
        // becomes Wednesday's date as yyyy-MM-dd. A completed non-recurring document, or a
        // recurring week that rolls over, becomes Signed.
        signed = signed with
        {
            SignedCopyPath = signedPath,
            SignedPayloadHash = item.PayloadHash,
            SignedPayloadSizeBytes = item.PayloadSizeBytes,
            LastSignedQueueItemId = item.Id,
            OutputDeliveryPending = false,
            Status = !completed || advance is { SameWeek: true } ? DocumentStatus.ReadyToSign : DocumentStatus.Signed,
            RecurrenceWorkDate = advance is { SameWeek: true }
                ? advance.NextDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : signed.RecurrenceWorkDate
        };
        // The snapshot freezes the signed state with its payload, so a receiver projects exactly
        // this revision.
        var queue = data.SyncQueue.Append(item with { SigningSnapshot = QueuedSigningSnapshot.Capture(signed, item) }).ToList();
        documents[index] = signed;
        // The next week's document and its queue entries are added to the same lists, so they are
        // saved in the same write as the signed record.
        CreateNextRecurringDocumentIfNeeded(documents, queue, signed, signedPath, signedAt, advance);
        await _store.SaveAsync(data with { Documents = documents, SyncQueue = queue }, cancellationToken);
        return signed;
    }

    /// <summary>
    /// Checks a new confirmation against the stored row; true means it is an exact retry of a
    /// saved confirmation, which is not signed a second time.
    /// </summary>
    public static async Task<bool> RequireSignableAsync(LANBEVIADataSet data, LANBEVIADocument document, SignatureConfirmation confirmation, CancellationToken cancellationToken)
    {
        // A confirmation whose area id is not on the document is rejected before any other check.
        var area = document.Areas.FirstOrDefault(candidate => candidate.Id == confirmation.AreaId)
            ?? throw new InvalidOperationException("Signature area not found.");
        // Withdrawn or replaced templates, signing-step order and, for step layouts, the revision
        // are checked here.
        if ((await SigningStepCommitGuard.RequireOrdinaryAsync(data, document, confirmation, cancellationToken)).IsRetry)
        {
            return true;
        }

        // Any stored confirmation that covers this area blocks a new one, even if it was made for
        // a different area id.
        if (document.Confirmations.Any(existing => SignatureFieldCoverage.Covers(document, existing, area.Id)))
        {
            throw new InvalidOperationException("This field is already signed.");
        }

        // A signer who saw another revision of the document or its layout must open it again.
        // Legacy captures carry no revision.
        if (!SigningStepPolicy.RequiresCapability(document) &&
            !string.IsNullOrWhiteSpace(confirmation.ExpectedDocumentRevision) &&
            !string.Equals(confirmation.ExpectedDocumentRevision, await DocumentSigningRevision.CreateAsync(document, cancellationToken), StringComparison.Ordinal))
        {
            // This check is skipped for documents that need the capability, which the guard above
            // handles, and for captures with a blank expected revision. The revision comparison is
            // ordinal.
            throw new StoreConflictException("The document changed. Open the current version before signing.");
        }
        return false;
    }

    /// <summary>
    /// Writes a stamped preview PDF to a separate path, with the sample confirmation placed on
    /// every signature field. The stored document is neither changed nor saved.
    /// </summary>
    public async Task CreateStampedPreviewAsync(LANBEVIADocument document, string previewPath, SignatureConfirmation sample, CancellationToken cancellationToken = default)
    {
        if (!_store.HasAssetOwnership)
        {
            await WithAssetOwnershipAsync(service => service.CreateStampedPreviewAsync(document, previewPath, sample, cancellationToken), cancellationToken);
            return;
        }

        if (!string.Equals(document.OriginalExtension, ".pdf", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Stamped preview is available for PDF documents.");
        }
        // A sample with display text but no statement snapshot gets one captured without a data
        // set.
        if (!sample.HasStatementSnapshot && !string.IsNullOrWhiteSpace(sample.DisplayText))
        {
            sample = DocumentStatementPolicy.CaptureSnapshot(null, sample);
        }
        // Full paths are compared case-insensitively, so the overwriting copy and stamping below
        // can never land on the working copy or the signed output.
        if (string.Equals(Path.GetFullPath(previewPath), Path.GetFullPath(document.WorkingCopyPath), StringComparison.OrdinalIgnoreCase)
            || (!string.IsNullOrWhiteSpace(document.SignedCopyPath)
                && string.Equals(Path.GetFullPath(previewPath), Path.GetFullPath(document.SignedCopyPath), StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("Preview must use a separate temporary file.");
        }

        // The file work runs on the thread pool. Cancellation is checked before copying and after
        // stamping, not during stamping.
        await Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(previewPath))!);
            // The preview starts from the working copy, not the unsigned copy.
            File.Copy(document.WorkingCopyPath, previewPath, true);
            // Each signature area gets its own clone of the sample with a fresh id. Areas of other
            // kinds are left out.
            var confirmations = document.Areas
                .Where(area => area.Kind == SignatureAreaKind.Signature)
                .Select(area => sample with { Id = Guid.NewGuid(), AreaId = area.Id })
                .ToArray();
            if (confirmations.Length == 0)
            {
                throw new InvalidOperationException("Place a signature field before previewing the output.");
            }

            // Only this in-memory copy has recurrence switched off and holds the sample
            // confirmations.
            var previewDocument = document with
            {
                RecurrenceEnabled = false,
                Confirmations = confirmations
            };
            if (!TryStampSignedPdf(previewPath, previewDocument, confirmations[0], sample.ConfirmedAt, false, false))
            {
                throw new InvalidOperationException("The PDF preview could not be created.");
            }

            cancellationToken.ThrowIfCancellationRequested();
        }, cancellationToken);
    }

    /// <summary>
    /// Turns each day's single area id into a one-item group and delegates to the group overload.
    /// </summary>
    public async Task<LANBEVIADocument> ConfigureRecurrenceAsync(
        Guid documentId,
        int weekdayMask,
        DateOnly firstWorkDate,
        IReadOnlyDictionary<int, Guid> dayAreaIds,
        CancellationToken cancellationToken = default) =>
        await ConfigureRecurrenceAsync(documentId, weekdayMask, firstWorkDate, ExpandSingleDayAreaIds(dayAreaIds), cancellationToken);

    /// <summary>
    /// The public group overload always passes a null calendar schedule.
    /// </summary>
    public Task<LANBEVIADocument> ConfigureRecurrenceAsync(
        Guid documentId,
        int weekdayMask,
        DateOnly firstWorkDate,
        IReadOnlyDictionary<int, IReadOnlyList<Guid>> dayAreaGroups,
        CancellationToken cancellationToken = default) =>
        ConfigureRecurrenceCoreAsync(documentId, weekdayMask, firstWorkDate, dayAreaGroups, calendarSchedule: null, cancellationToken);

    /// <summary>
    /// Configures weekly recurrence on one document. It returns the document unchanged when the
    /// requested configuration already matches, and otherwise saves the updated record with a
    /// "recurrence-config" queue item.
    /// </summary>
    private async Task<LANBEVIADocument> ConfigureRecurrenceCoreAsync(
        Guid documentId,
        int weekdayMask,
        DateOnly firstWorkDate,
        IReadOnlyDictionary<int, IReadOnlyList<Guid>> dayAreaGroups,
        CalendarSchedule? calendarSchedule,
        CancellationToken cancellationToken)
    {
        if (!_store.HasAssetOwnership)
        {
            return await WithAssetOwnershipAsync(
                service => service.ConfigureRecurrenceCoreAsync(
                    documentId,
                    weekdayMask,
                    firstWorkDate,
                    dayAreaGroups,
                    calendarSchedule,
                    cancellationToken),
                cancellationToken);
        }

        var data = await _store.LoadAsync(cancellationToken);
        var documents = data.Documents.ToList();
        var index = documents.FindIndex(document => document.Id == documentId);
        if (index < 0)
        {
            throw new InvalidOperationException("Document not found.");
        }

        // A zero mask is rejected only after the document lookup, so a missing document reports
        // "Document not found." first.
        if (weekdayMask == 0)
        {
            throw new InvalidOperationException("Choose at least one signing day.");
        }

        var updated = documents[index];
        // Both the given groups and their expanded form are compared, so a repeated request
        // returns without a write either way.
        if (CalendarConfigurationMatches(updated, calendarSchedule, dayAreaGroups))
        {
            return updated;
        }
        var expandedGroups = CalendarDayAreaGroups(updated, updated, weekdayMask, dayAreaGroups, calendarSchedule);
        if (CalendarConfigurationMatches(updated, calendarSchedule, expandedGroups))
        {
            return updated;
        }
        // Without an unsigned copy on disk, a document that already has confirmations is refused.
        // An unconfirmed one gets its working copy saved beside it with a ".template" suffix as
        // the unsigned copy.
        if (!File.Exists(updated.UnsignedCopyPath))
        {
            if (updated.Confirmations.Count > 0)
            {
                throw new InvalidOperationException("Import the unsigned original again before configuring a new recurring week.");
            }

            var templatePath = updated.WorkingCopyPath + ".template";
            File.Copy(updated.WorkingCopyPath, templatePath, true);
            updated = updated with { UnsignedCopyPath = templatePath };
        }
        // Areas are balanced across days first, and the representative per-day ids are then taken
        // from the balanced groups.
        var balanced = EnsureDistinctRecurringDayAreas(updated, expandedGroups, CalendarPendingDay(updated, calendarSchedule));
        updated = balanced.Document;
        expandedGroups = balanced.DayAreaGroups;
        var representativeAreaIds = FirstAreaIdsByDay(expandedGroups);
        // An existing series id and template id are kept; only empty ones are filled, the template
        // with this document's own id.
        var seriesId = updated.RecurrenceSeriesId == Guid.Empty ? Guid.NewGuid() : updated.RecurrenceSeriesId;
        // The work date keeps its stored value only when both the new and the stored calendar
        // schedule are set. Through the public overloads the schedule is null, so firstWorkDate is
        // always written. A sequence of 0 becomes 1.
        updated = updated with
        {
            RecurrenceEnabled = true,
            RecurrenceSeriesId = seriesId,
            RecurrenceTemplateDocumentId = updated.RecurrenceTemplateDocumentId == Guid.Empty ? updated.Id : updated.RecurrenceTemplateDocumentId,
            RecurrenceWeekdayMask = weekdayMask,
            RecurrenceSchedule = calendarSchedule,
            RecurrenceWorkDate = calendarSchedule is not null && updated.RecurrenceSchedule is not null
                ? updated.RecurrenceWorkDate
                : firstWorkDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            RecurrenceSequence = updated.RecurrenceSequence == 0 ? 1 : updated.RecurrenceSequence,
            RecurrenceDayAreaIds = representativeAreaIds,
            RecurrenceDayAreaGroups = expandedGroups,
            Status = updated.Areas.Count > 0 ? DocumentStatus.ReadyToSign : updated.Status,
            UpdatedAt = DateTimeOffset.UtcNow
        };
        documents[index] = updated;
        var queue = data.SyncQueue.Append(CreateQueueItem(documentId, "recurrence-config", updated.WorkingCopyPath)).ToArray();
        await _store.SaveAsync(data with { Documents = documents, SyncQueue = queue }, cancellationToken);
        return updated;
    }

    /// <summary>
    /// Expands single area ids into one-item groups and delegates to the group overload.
    /// </summary>
    public async Task<IReadOnlyList<LANBEVIADocument>> ConfigureRecurrenceForSectorsAsync(
        Guid documentId,
        IEnumerable<string> sectors,
        int weekdayMask,
        DateOnly firstWorkDate,
        IReadOnlyDictionary<int, Guid> dayAreaIds,
        CancellationToken cancellationToken = default) =>
        await ConfigureRecurrenceForSectorsAsync(
            documentId,
            sectors,
            weekdayMask,
            firstWorkDate,
            ExpandSingleDayAreaIds(dayAreaIds),
            cancellationToken);

    /// <summary>
    /// Passes a null calendar schedule to the shared core.
    /// </summary>
    public Task<IReadOnlyList<LANBEVIADocument>> ConfigureRecurrenceForSectorsAsync(
        Guid documentId,
        IEnumerable<string> sectors,
        int weekdayMask,
        DateOnly firstWorkDate,
        IReadOnlyDictionary<int, IReadOnlyList<Guid>> dayAreaGroups,
        CancellationToken cancellationToken = default) =>
        ConfigureRecurrenceForSectorsCoreAsync(documentId, sectors, weekdayMask, firstWorkDate, dayAreaGroups, null, cancellationToken);

    /// <summary>
    /// Configures recurrence on the document of the same original file name in each listed sector.
    /// Missing sector documents are created from the source, and every document is returned in
    /// sector order, changed or already matching.
    /// </summary>
    private async Task<IReadOnlyList<LANBEVIADocument>> ConfigureRecurrenceForSectorsCoreAsync(
        Guid documentId,
        IEnumerable<string> sectors,
        int weekdayMask,
        DateOnly firstWorkDate,
        IReadOnlyDictionary<int, IReadOnlyList<Guid>> dayAreaGroups,
        CalendarSchedule? calendarSchedule,
        CancellationToken cancellationToken)
    {
        if (!_store.HasAssetOwnership)
        {
            return await WithAssetOwnershipAsync(
                service => service.ConfigureRecurrenceForSectorsCoreAsync(
                    documentId,
                    sectors,
                    weekdayMask,
                    firstWorkDate,
                    dayAreaGroups,
                    calendarSchedule,
                    cancellationToken),
                cancellationToken);
        }

        // Blank entries map to "Allgemein", the rest are trimmed, and duplicates are dropped
        // case-insensitively. " A", "a" and "" yield "A" and "Allgemein".
        var targetSectors = sectors.Select(sector => string.IsNullOrWhiteSpace(sector) ? "Allgemein" : sector.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // The sector check comes before the mask check and before loading, so an empty sector list
        // returns an empty result even with a zero mask.
        if (targetSectors.Length == 0)
        {
            return [];
        }
        if (weekdayMask == 0)
        {
            throw new InvalidOperationException("Choose at least one signing day.");
        }

        var data = await _store.LoadAsync(cancellationToken);
        var source = data.Documents.FirstOrDefault(document => document.Id == documentId)
            ?? throw new InvalidOperationException("Document not found.");
        var documents = data.Documents.ToList();
        var queue = data.SyncQueue.ToList();
        var configured = new List<LANBEVIADocument>();
        var changed = false;

        foreach (var sector in targetSectors)
        {
            // Matches on original file name and sector, both case-insensitive, so the source
            // itself is the target for its own sector.
            var index = documents.FindIndex(document =>
                string.Equals(document.OriginalFileName, source.OriginalFileName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(document.Sector, sector, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                var copyId = Guid.NewGuid();
                var copyPath = _store.Paths.CreateWorkingCopyPath(copyId, source.OriginalFileName);
                Directory.CreateDirectory(Path.GetDirectoryName(copyPath)!);
                File.Copy(File.Exists(source.UnsignedCopyPath) ? source.UnsignedCopyPath : source.WorkingCopyPath, copyPath, true);
                // Unlike a duplicate, the new sector copy keeps its original file name, clears its
                // schedule and has the tablet flag off. Its sequence is kept from the source when
                // no calendar schedule is given, otherwise set to 0.
                var copy = source with
                {
                    Id = copyId,
                    Sector = sector,
                    WorkingCopyPath = copyPath,
                    UnsignedCopyPath = CaptureUnsignedCopy(copyPath),
                    Status = source.Areas.Count > 0 ? DocumentStatus.ReadyToSign : DocumentStatus.Draft,
                    SignedCopyPath = "",
                    SignedAt = null,
                    SignedPayloadHash = "",
                    SignedPayloadSizeBytes = 0,
                    LastSignedQueueItemId = Guid.Empty,
                    OutputDeliveryPending = false,
                    SupersededByDocumentId = null,
                    WorkflowExceptions = [],
                    ConfirmationText = "Ich bestätige mit meiner Unterschrift, dass die Reinigung und Desinfektion entsprechend den Vorgaben der Arbeitsanweisung durchgeführt und abgeschlossen wurde.",
                    Confirmations = [],
                    RecurrenceSchedule = null,
                    RecurrenceSequence = calendarSchedule is null ? source.RecurrenceSequence : 0,
                    TabletDisabled = false,
                    CreatedAt = DateTimeOffset.UtcNow,
                    UpdatedAt = DateTimeOffset.UtcNow
                };
                LocalWordSourcePolicy.CopyIfPresent(source, copy);
                documents.Add(copy);
                index = documents.Count - 1;
                // The new copy is queued as "sector-add" before its recurrence is configured
                // below.
                queue.Add(CreateQueueItem(copy.Id, "sector-add", copy.WorkingCopyPath));
            }

            var target = documents[index];
            // Series and template ids are taken before balancing, from the target as found or
            // created.
            var seriesId = target.RecurrenceSeriesId == Guid.Empty ? Guid.NewGuid() : target.RecurrenceSeriesId;
            var templateId = target.RecurrenceTemplateDocumentId == Guid.Empty ? target.Id : target.RecurrenceTemplateDocumentId;
            var expandedGroups = CalendarDayAreaGroups(source, target, weekdayMask, dayAreaGroups, calendarSchedule);
            if (CalendarConfigurationMatches(target, calendarSchedule, dayAreaGroups)
                || CalendarConfigurationMatches(target, calendarSchedule, expandedGroups))
            {
                configured.Add(target);
                continue;
            }

            // Balancing runs before the unsigned copy check here, the reverse of the
            // single-document path.
            var balanced = EnsureDistinctRecurringDayAreas(target, expandedGroups, CalendarPendingDay(target, calendarSchedule));
            target = balanced.Document;
            expandedGroups = balanced.DayAreaGroups;
            if (!File.Exists(target.UnsignedCopyPath))
            {
                if (target.Confirmations.Count > 0)
                {
                    // A throw abandons the whole call: nothing from earlier sectors is saved,
                    // because the only save comes after the loop.
                    throw new InvalidOperationException("Import the unsigned original before configuring recurrence for this department.");
                }

                // The unsigned copy is captured from the working copy here, not written as a
                // ".template" file.
                target = target with { UnsignedCopyPath = CaptureUnsignedCopy(target.WorkingCopyPath) };
            }

            var updated = target with
            {
                RecurrenceEnabled = true,
                RecurrenceSeriesId = seriesId,
                RecurrenceTemplateDocumentId = templateId,
                RecurrenceWeekdayMask = weekdayMask,
                RecurrenceSchedule = calendarSchedule,
                RecurrenceWorkDate = calendarSchedule is not null && target.RecurrenceSchedule is not null
                    ? target.RecurrenceWorkDate
                    : firstWorkDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                RecurrenceSequence = target.RecurrenceSequence == 0 ? 1 : target.RecurrenceSequence,
                RecurrenceDayAreaIds = FirstAreaIdsByDay(expandedGroups),
                RecurrenceDayAreaGroups = expandedGroups,
                Status = target.Areas.Count > 0 ? DocumentStatus.ReadyToSign : target.Status,
                UpdatedAt = DateTimeOffset.UtcNow
            };
            documents[index] = updated;
            queue.Add(CreateQueueItem(updated.Id, "recurrence-config", updated.WorkingCopyPath));
            configured.Add(updated);
            changed = true;
        }

        // The store is written only when at least one sector document was reconfigured.
        if (changed)
        {
            await _store.SaveAsync(data with { Documents = documents, SyncQueue = queue }, cancellationToken);
        }

        return configured;
    }

}
