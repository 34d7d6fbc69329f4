/*
 * Replaces the content file behind a stored document and restores a missing signed output file.
 * Both public methods first re-run themselves through WithAssetOwnershipAsync when the store lacks
 * asset ownership. They then load the whole document set, rebuild one document record and save the
 * set back. Replacement copies the new file into the working-copy location, clears all signing
 * state, optionally keeps signature areas and recurrence groups, and appends a sync queue item.
 * Resolution holds a semaphore from SigningGates, keyed by the database path, and rewrites the
 * signed file from a queued payload whose SHA-256 matches the recorded hash.
 */
using System.IO.Compression;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.Core.Services;

public sealed partial class DocumentWorkflowService
{
    public async Task<LANBEVIADocument> ReplaceDocumentContentAsync(
        Guid documentId, string replacementPath, bool keepFields, CancellationToken cancellationToken,
        bool preservePreviousWorkingCopy = false, bool preserveExistingAssetPaths = false)
    {
        // Without ownership the same call is forwarded to the owned instance, so everything below
        // runs only with ownership held.
        if (!_store.HasAssetOwnership)
        {
            return await WithAssetOwnershipAsync(
                async owned => await owned.ReplaceDocumentContentAsync(
                    documentId, replacementPath, keepFields, cancellationToken,
                    preservePreviousWorkingCopy, preserveExistingAssetPaths).ConfigureAwait(false),
                cancellationToken);
        }

        if (!_formats.IsSupported(replacementPath))
        {
            throw new NotSupportedException($"Unsupported document format: {Path.GetExtension(replacementPath)}");
        }

        if (!File.Exists(replacementPath)) throw new FileNotFoundException("Replacement document was not found.", replacementPath);

        var set = await _store.LoadAsync(cancellationToken);
        var documents = set.Documents.ToList();
        var index = documents.FindIndex(d => d.Id == documentId);
        if (index < 0) throw new InvalidOperationException("Document not found.");
        var current = documents[index];
        var sourceName = Path.GetFileName(replacementPath);
        // The layout check only applies when fields would be kept and some exist; a document with
        // no areas accepts any layout.
        if (keepFields && current.Areas.Count > 0 && !FieldLayoutMatches(current.WorkingCopyPath, replacementPath))
        {
            throw new InvalidOperationException(
                "Page layout changed. Replace without fields, then place them on the new document.");
        }

        // Approved or already confirmed versions stay untouched; the new
        // content goes into a private draft instead.
        if (!current.IsPrivateDraft && (current.TabletReleaseApproved || current.Confirmations.Count > 0))
        {
            // The whole replacement runs again against the draft's id, so the caller gets the
            // draft record back, not the approved document.
            var draft = await CreatePrivateDraftAsync(current.Id, cancellationToken);
            return await ReplaceDocumentContentAsync(
                draft.Id, replacementPath, keepFields, cancellationToken, preservePreviousWorkingCopy,
                preserveExistingAssetPaths);
        }

        // Keeping the existing paths means the old file name and extension stay, so the extension
        // must match; ".pdf" against ".PDF" passes because the comparison ignores case.
        if (preserveExistingAssetPaths &&
            !string.Equals(Path.GetExtension(current.WorkingCopyPath), Path.GetExtension(replacementPath),
                           StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("In-place replacement must keep the document format.");
        }

        // Without in-place mode a fresh path is built from the document id and the replacement's
        // file name.
        var workingCopyPath = preserveExistingAssetPaths
            ? current.WorkingCopyPath
            : _store.Paths.CreateWorkingCopyPath(current.Id, sourceName);
        Directory.CreateDirectory(Path.GetDirectoryName(workingCopyPath)!);
        File.Copy(replacementPath, workingCopyPath, overwrite: true);
        // The old file is removed only when the path changed; with an unchanged path the copy
        // above has already overwritten it.
        if (!preservePreviousWorkingCopy && !string.Equals(
                current.WorkingCopyPath, workingCopyPath, StringComparison.OrdinalIgnoreCase))
        {
            TryDeleteFile(current.WorkingCopyPath);
        }

        // Dropping the fields also drops the recurrence settings below and leaves the document in
        // Draft status.
        var preservedAreas = keepFields ? current.Areas : Array.Empty<SignatureArea>();

        // Every signed-output field is reset so the record no longer points at output made from
        // the old content. An existing unsigned copy path is handed to CaptureUnsignedCopy only in
        // in-place mode and only if that file still exists; otherwise null is passed.
        var updated = current with
        {
            OriginalFileName = sourceName,
            OriginalExtension = Path.GetExtension(replacementPath),
            WorkingCopyPath = workingCopyPath,
            UnsignedCopyPath = CaptureUnsignedCopy(
                workingCopyPath,
                preserveExistingAssetPaths && File.Exists(current.UnsignedCopyPath)
                    ? current.UnsignedCopyPath
                    : null),
            SignedCopyPath = "",
            SignedAt = null,
            SignedPayloadHash = "",
            SignedPayloadSizeBytes = 0,
            LastSignedQueueItemId = Guid.Empty,
            OutputDeliveryPending = false,
            ConfirmationText = "Ich bestätige mit meiner Unterschrift, dass die Reinigung und Desinfektion entsprechend den Vorgaben der Arbeitsanweisung durchgeführt und abgeschlossen wurde.",
            Confirmations = Array.Empty<SignatureConfirmation>(),
            Areas = preservedAreas
            , RecurrenceEnabled = keepFields && current.RecurrenceEnabled
            , RecurrenceDayAreaGroups = keepFields
                ? current.RecurrenceDayAreaGroups
                : new Dictionary<int, IReadOnlyList<Guid>>()
            , RecurrenceDayAreaIds = keepFields
                ? current.RecurrenceDayAreaIds
                : new Dictionary<int, Guid>()
            , Status = preservedAreas.Count > 0 ? DocumentStatus.ReadyToSign : DocumentStatus.Draft
            , UpdatedAt = DateTimeOffset.UtcNow
        };
        documents[index] = updated;
        // The queue kind records whether fields were kept, and the item points at the new working
        // copy.
        var queueItem = CreateQueueItem(
            documentId,
            keepFields ? "document-replace-keep-fields" : "document-replace",
            updated.WorkingCopyPath);
        var updatedSet = set with
        {
            Documents = documents,
            SyncQueue = set.SyncQueue.Append(queueItem).ToArray()
        };
        // Nothing is persisted until this single save of the rebuilt set.
        await _store.SaveAsync(updatedSet, cancellationToken);
        return updated;
    }

    /// <summary>
    /// Re-reads the selected output record under the same lock that serializes
    /// signing. When the signed file is missing, it is restored from a committed
    /// queue payload whose SHA-256 matches the record.
    /// </summary>
    public async Task<LANBEVIADocument> ResolveCommittedSignedOutputAsync(
        LANBEVIADocument snapshot,
        CancellationToken cancellationToken)
    {
        if (!_store.HasAssetOwnership)
        {
            return await WithAssetOwnershipAsync(
                async owned => await owned.ResolveCommittedSignedOutputAsync(snapshot, cancellationToken)
                    .ConfigureAwait(false),
                cancellationToken);
        }

        // The full path is used so that different spellings of the same database path share one
        // gate.
        var database = Path.GetFullPath(_store.Paths.DatabasePath);
        var gate = SigningGates.GetOrAdd(database, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken);
        try
        {
            var set = await _store.LoadAsync(cancellationToken);
            var current = set.Documents.FirstOrDefault(d => d.Id == snapshot.Id);
            // The snapshot only counts as current if its signing time, queue item and payload hash
            // all still match the stored record.
            var requestedRecordStillLives = current is not null &&
                current.SignedAt == snapshot.SignedAt &&
                current.LastSignedQueueItemId == snapshot.LastSignedQueueItemId &&
                current.SignedPayloadHash == snapshot.SignedPayloadHash;
            // A superseded snapshot is still used for recovery, but the store is never updated
            // with it.
            var resolved = requestedRecordStillLives ? current! : snapshot;
            // There is nothing to restore if the file exists, the record was never signed, or no
            // hash was recorded.
            if (File.Exists(resolved.SignedCopyPath) || resolved.SignedAt is null ||
                string.IsNullOrWhiteSpace(resolved.SignedPayloadHash))
            {
                return resolved;
            }

            // Only the queue item that produced this signature is considered, and only if its
            // terminal outcome equals OutputWrittenSigned exactly.
            foreach (var item in set.SyncQueue.Where(queued =>
                         queued.Id == resolved.LastSignedQueueItemId &&
                         string.Equals(queued.TerminalOutcome, SyncQueueTerminalStatus.OutputWrittenSigned,
                             StringComparison.Ordinal)))
            {
                await using (var input = File.OpenRead(item.PayloadPath))
                {
                    var actualHash = await System.Security.Cryptography.SHA256.HashDataAsync(input, cancellationToken);

                    // Convert.ToHexString gives uppercase hex, so the comparison ignores case to
                    // match a stored hash written in either case.
                    if (!string.Equals(Convert.ToHexString(actualHash), resolved.SignedPayloadHash,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        // A payload whose bytes no longer match the recorded hash is never
                        // restored.
                        continue;
                    }

                    var stableOutputFolder = _store.Paths.GetSignedFolder(
                        set.SignedRootFolder, resolved, resolved.SignedAt!.Value);
                    // The stream length is the payload size, checked against the destination
                    // before anything is copied.
                    OutputDestinationCheck.Verify(stableOutputFolder, input.Length);

                    var signedPath = CreateSignedPath(
                        stableOutputFolder,
                        resolved, resolved.SignedAt!.Value);
                    // An existing file with the same bytes is overwritten in place; a different
                    // file at that path is kept, and a unique name is used instead.
                    if (File.Exists(signedPath) && !FilesHaveSameContent(item.PayloadPath, signedPath))
                        signedPath = UniquePath(signedPath);
                    OutputDestinationCheck.CopyAtomically(item.PayloadPath, signedPath);
                    resolved = resolved with
                    {
                        SignedCopyPath = signedPath,
                        OutputDeliveryPending = false
                    };
                    // Only a still-current record is saved; for a superseded snapshot the restored
                    // path is just returned.
                    if (requestedRecordStillLives)
                    {
                        await _store.SaveAsync(set with
                        {
                            Documents = set.Documents.Select(d => d.Id == resolved.Id ? resolved : d).ToArray()
                        }, cancellationToken);
                    }

                    return resolved;
                }
            }

            // With no matching payload the record comes back unchanged, and its signed file is
            // still missing.
            return resolved;
        }
        finally { gate.Release(); }
    }
}
