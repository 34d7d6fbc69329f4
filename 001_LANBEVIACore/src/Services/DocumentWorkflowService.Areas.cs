/*
 * Applies edits to stored document records. Every method here except the two thin wrappers and the
 * blank-sector early return first checks that the store holds asset ownership. Without it, the
 * method re-runs itself through WithAssetOwnershipAsync. With it, the method loads the full store
 * snapshot and builds a changed copy of the record with a `with` expression. Where data actually
 * changes, it also appends a sync-queue item tagged with an operation name and the document's
 * working-copy path, then saves the snapshot in one call. The updated record (or count, or list)
 * is returned to the caller.
 */
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.Core.Services;

public sealed partial class DocumentWorkflowService
{
    /// <summary>
    /// Merges the given areas into the document by Id. An existing area whose Id appears in the
    /// input is replaced at its current position, and input areas with new Ids are appended.
    /// Example: existing [A, B] with input [B', C] gives [A, B', C]. Any real change also forces
    /// the status to ReadyToSign.
    /// </summary>
    public async Task<LANBEVIADocument> AddOrUpdateAreasAsync(
        Guid documentId,
        IReadOnlyList<SignatureArea> areas,
        CancellationToken cancellationToken = default)
    {
        // Without ownership, the lambda re-invokes this same method on the service instance the
        // wrapper supplies. The argument checks below therefore run in that re-invoked call, not
        // in the first one.
        if (!_store.HasAssetOwnership)
        {
            return await WithAssetOwnershipAsync(
                service => service.AddOrUpdateAreasAsync(documentId, areas, cancellationToken),
                cancellationToken);
        }

        ArgumentNullException.ThrowIfNull(areas);
        foreach (var area in areas)
        {
            area.Validate();
        }

        // Rejects repeated Ids within the input itself. Without this check, ToDictionary further
        // down would throw its own ArgumentException on the duplicate key.
        if (areas.Select(area => area.Id).Distinct().Count() != areas.Count)
        {
            throw new ArgumentException("Duplicate field identifiers.", nameof(areas));
        }

        var data = await _store.LoadAsync(cancellationToken);
        // Single throws InvalidOperationException when no record, or more than one record, has
        // this Id.
        var document = data.Documents.Single(a => a.Id == documentId);
        // An empty input returns the stored record untouched: nothing is saved, queued or
        // re-stamped.
        if (areas.Count == 0)
        {
            return document;
        }

        // Input areas keyed by Id. The Select swaps in replacements, and the Concat adds only
        // input areas whose Id is absent from the old list.
        var changed = areas.ToDictionary(area => area.Id);
        var updated = document with
        {
            Areas = document.Areas
                .Select(area => changed.GetValueOrDefault(area.Id) ?? area)
                .Concat(areas.Where(area => document.Areas.All(existing => existing.Id != area.Id)))
                .ToArray(),
            Status = DocumentStatus.ReadyToSign,
            UpdatedAt = DateTimeOffset.UtcNow
        };
        // One "area-upsert" queue item is written per call, however many areas were passed.
        await _store.SaveAsync(data with
        {
            Documents = data.Documents.Select(item => item.Id == documentId ? updated : item).ToArray(),
            SyncQueue = [.. data.SyncQueue, CreateQueueItem(documentId, "area-upsert", document.WorkingCopyPath)]
        }, cancellationToken);
        return updated;
    }

    /// <summary>
    /// Single-area form; it wraps the area in a one-element list and inherits all the rules of
    /// AddOrUpdateAreasAsync.
    /// </summary>
    public Task<LANBEVIADocument> AddOrUpdateAreaAsync(
        Guid documentId,
        SignatureArea area,
        CancellationToken cancellationToken = default)
        => AddOrUpdateAreasAsync(documentId, [area], cancellationToken);

    /// <summary>
    /// Normalizes the colour before loading the store. If the stored colour already equals the
    /// normalized one, ignoring case, the record is returned without a save or queue item.
    /// </summary>
    public async Task<LANBEVIADocument> SetSignatureInkColorAsync(
        Guid documentId,
        string color,
        CancellationToken cancellationToken = default)
    {
        if (!_store.HasAssetOwnership)
        {
            return await WithAssetOwnershipAsync(
                service => service.SetSignatureInkColorAsync(documentId, color, cancellationToken),
                cancellationToken);
        }

        var normalizedColor = NormalizeSignatureInkColor(color);
        var data = await _store.LoadAsync(cancellationToken);
        var documents = data.Documents.ToList();
        var index = documents.FindIndex(document => document.Id == documentId);
        if (index < 0)
        {
            throw new InvalidOperationException("Document not found.");
        }

        var document = documents[index];
        // This comparison keeps a repeated request from adding a "signature-ink-color" queue
        // entry.
        if (string.Equals(document.SignatureInkColor, normalizedColor, StringComparison.OrdinalIgnoreCase))
        {
            return document;
        }

        var updated = document with
        {
            SignatureInkColor = normalizedColor,
            UpdatedAt = DateTimeOffset.UtcNow
        };
        documents[index] = updated;
        var queue = data.SyncQueue
            .Append(CreateQueueItem(documentId, "signature-ink-color", document.WorkingCopyPath))
            .ToArray();
        await _store.SaveAsync(data with { Documents = documents, SyncQueue = queue }, cancellationToken);
        return updated;
    }

    /// <summary>
    /// Passes every area through TuneArea with the chosen preset and sets the status to
    /// ReadyToSign. A document with no areas is returned without saving.
    /// </summary>
    public async Task<LANBEVIADocument> TuneFieldLayoutAsync(
        Guid documentId,
        DocumentFieldPreset preset,
        CancellationToken cancellationToken = default)
    {
        if (!_store.HasAssetOwnership)
        {
            return await WithAssetOwnershipAsync(
                service => service.TuneFieldLayoutAsync(documentId, preset, cancellationToken),
                cancellationToken);
        }

        var data = await _store.LoadAsync(cancellationToken);
        var documents = data.Documents.ToList();
        var index = documents.FindIndex(document => document.Id == documentId);
        if (index < 0)
        {
            throw new InvalidOperationException("Document not found.");
        }

        var document = documents[index];
        if (document.Areas.Count == 0)
        {
            return document;
        }

        var areas = document.Areas
            .Select(area => TuneArea(area, preset))
            .ToArray();
        var updated = document with
        {
            Areas = areas,
            Status = DocumentStatus.ReadyToSign,
            UpdatedAt = DateTimeOffset.UtcNow
        };
        documents[index] = updated;
        // The queue tag embeds the preset's string form after "field-layout-", so each preset
        // produces a distinct operation name.
        var queue = data.SyncQueue
            .Append(CreateQueueItem(documentId, $"field-layout-{preset}", document.WorkingCopyPath))
            .ToArray();
        await _store.SaveAsync(data with { Documents = documents, SyncQueue = queue }, cancellationToken);
        return updated;
    }

    /// <summary>
    /// Takes a fresh unsigned snapshot of the working copy after its content has been edited
    /// outside this service. It throws FileNotFoundException before any save if the working-copy
    /// path is blank or the file is missing.
    /// </summary>
    public async Task<LANBEVIADocument> MarkDocumentContentEditedAsync(
        Guid documentId,
        CancellationToken cancellationToken = default)
    {
        if (!_store.HasAssetOwnership)
        {
            return await WithAssetOwnershipAsync(
                service => service.MarkDocumentContentEditedAsync(documentId, cancellationToken),
                cancellationToken);
        }

        var data = await _store.LoadAsync(cancellationToken);
        var documents = data.Documents.ToList();
        var index = documents.FindIndex(document => document.Id == documentId);
        if (index < 0)
        {
            throw new InvalidOperationException("Document not found.");
        }

        var document = documents[index];
        if (string.IsNullOrWhiteSpace(document.WorkingCopyPath) || !File.Exists(document.WorkingCopyPath))
        {
            throw new FileNotFoundException("Document working copy was not found.", document.WorkingCopyPath);
        }

        // CaptureUnsignedCopy runs while the new record is built, so the snapshot is taken before
        // the store is saved. The status falls back to Draft when the document has no areas, and
        // otherwise becomes ReadyToSign.
        var updated = document with
        {
            UnsignedCopyPath = CaptureUnsignedCopy(document.WorkingCopyPath),
            Status = document.Areas.Count > 0 ? DocumentStatus.ReadyToSign : DocumentStatus.Draft,
            UpdatedAt = DateTimeOffset.UtcNow
        };
        documents[index] = updated;
        var queue = data.SyncQueue
            .Append(CreateQueueItem(documentId, "document-content-edited", document.WorkingCopyPath))
            .ToArray();
        await _store.SaveAsync(data with { Documents = documents, SyncQueue = queue }, cancellationToken);
        return updated;
    }

    /// <summary>
    /// Unlike the ink-colour setter, this saves and queues a "tablet-visibility" item even when the
    /// flag already has the requested value.
    /// </summary>
    public async Task<LANBEVIADocument> SetTabletDisabledAsync(
        Guid documentId,
        bool tabletDisabled,
        CancellationToken cancellationToken = default)
    {
        if (!_store.HasAssetOwnership)
        {
            return await WithAssetOwnershipAsync(
                service => service.SetTabletDisabledAsync(documentId, tabletDisabled, cancellationToken),
                cancellationToken);
        }

        var data = await _store.LoadAsync(cancellationToken);
        var documents = data.Documents.ToList();
        var index = documents.FindIndex(document => document.Id == documentId);
        if (index < 0)
        {
            throw new InvalidOperationException("Document not found.");
        }

        var document = documents[index];
        var updated = document with
        {
            TabletDisabled = tabletDisabled,
            UpdatedAt = DateTimeOffset.UtcNow
        };
        documents[index] = updated;
        var queue = data.SyncQueue
            .Append(CreateQueueItem(documentId, "tablet-visibility", document.WorkingCopyPath))
            .ToArray();
        await _store.SaveAsync(data with { Documents = documents, SyncQueue = queue }, cancellationToken);
        return updated;
    }

    /// <summary>
    /// Same load, replace, queue and save sequence as the tablet-visibility setter, queued as
    /// "tablet-release". It also saves even when the flag is unchanged.
    /// </summary>
    public async Task<LANBEVIADocument> SetTabletReleaseApprovedAsync(
        Guid documentId,
        bool approved,
        CancellationToken cancellationToken = default)
    {
        if (!_store.HasAssetOwnership)
        {
            return await WithAssetOwnershipAsync(
                service => service.SetTabletReleaseApprovedAsync(documentId, approved, cancellationToken),
                cancellationToken);
        }

        var data = await _store.LoadAsync(cancellationToken);
        var documents = data.Documents.ToList();
        var index = documents.FindIndex(document => document.Id == documentId);
        if (index < 0)
        {
            throw new InvalidOperationException("Document not found.");
        }

        var document = documents[index];
        var updated = document with
        {
            TabletReleaseApproved = approved,
            UpdatedAt = DateTimeOffset.UtcNow
        };
        documents[index] = updated;
        var queue = data.SyncQueue
            .Append(CreateQueueItem(documentId, "tablet-release", document.WorkingCopyPath))
            .ToArray();
        await _store.SaveAsync(data with { Documents = documents, SyncQueue = queue }, cancellationToken);
        return updated;
    }

    /// <summary>
    /// Sets the tablet flag on every document whose sector matches the trimmed name, ignoring case,
    /// and returns how many records actually flipped. A null or blank sector returns 0 before the
    /// ownership check or any load.
    /// </summary>
    public async Task<int> SetTabletDisabledForSectorAsync(
        string sector,
        bool tabletDisabled,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(sector))
        {
            return 0;
        }

        if (!_store.HasAssetOwnership)
        {
            return await WithAssetOwnershipAsync(
                service => service.SetTabletDisabledForSectorAsync(sector, tabletDisabled, cancellationToken),
                cancellationToken);
        }

        var data = await _store.LoadAsync(cancellationToken);
        var sectorName = sector.Trim();
        var changed = 0;
        var updatedDocuments = data.Documents.Select(document =>
        {
            if (!string.Equals(document.Sector, sectorName, StringComparison.OrdinalIgnoreCase) ||
                document.TabletDisabled == tabletDisabled)
            {
                return document;
            }

            // The counter is incremented inside the Select lambda. It only holds its final value
            // because ToArray materializes the sequence immediately.
            changed++;
            return document with
            {
                TabletDisabled = tabletDisabled,
                UpdatedAt = DateTimeOffset.UtcNow
            };
        }).ToArray();
        // If no record needed flipping, nothing is saved or queued.
        if (changed == 0)
        {
            return 0;
        }

        // Queue items are created for every document in the sector, including those that already
        // had the target value. Example: three documents in the sector with one already disabled,
        // set to disabled, returns 2 but queues 3 items.
        var queue = data.SyncQueue
            .Concat(updatedDocuments
                .Where(document => string.Equals(document.Sector, sectorName, StringComparison.OrdinalIgnoreCase))
                .Select(document => CreateQueueItem(
                    document.Id,
                    "tablet-visibility",
                    document.WorkingCopyPath)))
            .ToArray();
        await _store.SaveAsync(data with { Documents = updatedDocuments, SyncQueue = queue }, cancellationToken);
        return changed;
    }

    /// <summary>
    /// Single-document form, delegating to the batch delete with a one-element list.
    /// </summary>
    public Task DeleteDocumentAsync(
        Guid documentId,
        CancellationToken cancellationToken = default)
        => DeleteDocumentsAsync([documentId], cancellationToken);

    /// <summary>
    /// Creates an independent copy of a document in each requested sector and returns only the
    /// copies actually created. Sector names are trimmed, blank ones become "Allgemein", and
    /// case-insensitive repeats are dropped. Example: [" B ", "b", ""] gives ["B", "Allgemein"].
    /// </summary>
    public async Task<IReadOnlyList<LANBEVIADocument>> AddDocumentToSectorsAsync(
        Guid documentId,
        IEnumerable<string> sectors,
        CancellationToken cancellationToken = default)
    {
        if (!_store.HasAssetOwnership)
        {
            return await WithAssetOwnershipAsync(
                service => service.AddDocumentToSectorsAsync(documentId, sectors, cancellationToken),
                cancellationToken);
        }

        var targetSectors = sectors
            .Select(sector => string.IsNullOrWhiteSpace(sector) ? "Allgemein" : sector.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // An empty target list returns an empty result without loading the store.
        if (targetSectors.Length == 0)
        {
            return [];
        }

        var data = await _store.LoadAsync(cancellationToken);
        var source = data.Documents.FirstOrDefault(document => document.Id == documentId)
            ?? throw new InvalidOperationException("Document not found.");
        var documents = data.Documents.ToList();
        var queue = data.SyncQueue.ToList();
        var added = new List<LANBEVIADocument>();

        foreach (var sector in targetSectors)
        {
            // A sector is skipped when any record already shares the source's original file name
            // and that sector, ignoring case. This covers the source itself when its own sector is
            // requested, and copies added earlier in this loop, because documents grows as copies
            // are added.
            var duplicate = documents.Any(document =>
                string.Equals(document.OriginalFileName, source.OriginalFileName, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(document.Sector, sector, StringComparison.OrdinalIgnoreCase));
            if (duplicate)
            {
                continue;
            }

            // The new Id is generated first because the working-copy path is derived from it.
            var copyId = Guid.NewGuid();
            var workingPath = _store.Paths.CreateWorkingCopyPath(copyId, source.OriginalFileName);
            // Makes sure the target folder exists before File.Copy, which would otherwise fail on
            // a missing directory.
            Directory.CreateDirectory(Path.GetDirectoryName(workingPath)!);
            // Copies from the unsigned snapshot when that file exists, and otherwise from the
            // working copy. File.Exists returns false for an empty or null path, so a record
            // without a snapshot falls back here.
            var sourcePath = File.Exists(source.UnsignedCopyPath)
                ? source.UnsignedCopyPath
                : source.WorkingCopyPath;
            // The last argument lets File.Copy overwrite an existing file at the generated path.
            File.Copy(sourcePath, workingPath, true);
            // The copy keeps the source's areas and other fields but resets all signing state,
            // clears confirmations and exceptions, enables the tablet, sets the fixed confirmation
            // text and gets new timestamps.
            var copy = source with
            {
                Id = copyId,
                Sector = sector,
                WorkingCopyPath = workingPath,
                UnsignedCopyPath = CaptureUnsignedCopy(workingPath),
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
                TabletDisabled = false,
                CreatedAt = DateTimeOffset.UtcNow,
                UpdatedAt = DateTimeOffset.UtcNow
            };
            // Called after the copy record is built, so the policy receives both the source record
            // and the final copy.
            LocalWordSourcePolicy.CopyIfPresent(source, copy);
            documents.Add(copy);
            queue.Add(CreateQueueItem(copy.Id, "sector-add", copy.WorkingCopyPath));
            added.Add(copy);
        }

        // All copies are saved together in one store write after their files have been copied.
        // This write happens even when every sector was skipped.
        await _store.SaveAsync(data with { Documents = documents, SyncQueue = queue }, cancellationToken);
        return added;
    }
}
