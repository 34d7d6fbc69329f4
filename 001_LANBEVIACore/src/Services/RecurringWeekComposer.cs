/*
 * Builds one signed PDF for a recurring week from the accepted submissions of its task
 * occurrences, either as a real saved output or as a local preview. Both paths share one flow:
 * take asset ownership from the store, load the data, check bindings, the template revision and
 * signature ink, build a proof document, stamp and verify a staged copy, write it to its
 * destination inside a DocumentAssetTransaction, check its hash again and save the new record. A
 * real save also records delivery proofs and receipts, then deletes superseded earlier files that
 * still match their recorded hash. Ownership is held for the whole call and released only in the
 * outer finally.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.Core.Services;

/// <summary>
/// Composes one accepted week in memory, writes it to new restricted storage,
/// verifies it, and only then commits one exact output revision.
/// </summary>
public sealed class RecurringWeekComposer(JsonDocumentStore store)
{
    private readonly JsonDocumentStore _store = store;

    public async Task<RecurringWeekOutput> ComposeAsync(RecurringWeekKey key, CancellationToken token = default)
        => await ComposeCoreAsync(key, localPreview: false, token);

    public async Task<RecurringWeekOutput> ComposeLocalPreviewAsync(RecurringWeekKey key, CancellationToken token = default)
        => await ComposeCoreAsync(key, localPreview: true, token);

    /// <summary>
    /// The file name is the Id of an output built from the key alone, with empty path and hash,
    /// revision 0 and no submissions. It is formatted "N" as 32 hex digits without hyphens, under
    /// RootFolder/recurring-previews.
    /// </summary>
    public static string LocalPreviewPath(LANBEVIAPathPolicy paths, RecurringWeekKey key)
        => Path.GetFullPath(Path.Combine(paths.RootFolder, "recurring-previews",
            new RecurringWeekOutput(key, "", "", 0, Array.Empty<Guid>()).Id.ToString("N") + ".pdf"));

    private async Task<RecurringWeekOutput> ComposeCoreAsync(RecurringWeekKey key, bool localPreview, CancellationToken token)
    {
        // Ownership is taken before loading, so the load, the file write and the save all happen
        // under the same ownership.
        var asset = await _store.AcquireAssetOwnershipAsync(token);
        try
        {
            var owned = _store.WithAssetOwnership(asset);
            var data = await owned.LoadAsync(token);
            // Occurrences are keyed by Id so that submissions can later be matched through
            // OccurrenceId. A duplicate Id makes ToDictionary throw.
            var tasks = data.RecurringTaskOccurrences.Where(item => item.WeekKey == key).ToDictionary(item => item.Id);
            if (tasks.Count == 0)
                throw new InvalidOperationException("The recurring week is not available.");
            // The first occurrence in stored order picks the definition and the template used for
            // the whole week.
            var first = tasks.Values.First();
            var definition = RecurringTaskWorkflowService.DefinitionFor(data, first);
            // Each occurrence is checked against its own definition, and any mismatch stops the
            // call before anything is written.
            foreach (var item in tasks.Values)
                if (!RecurringTaskWorkflowService.HasValidBindings(item, RecurringTaskWorkflowService.DefinitionFor(data, item)))
                    throw new InvalidOperationException("The task fields changed. The previous signed PDF and captured submissions are retained.");
            var template = RecurringTaskWorkflowService.TemplateFor(data, first, definition);
            // Recomputes the revision from the template and every definition of the week, then
            // compares it ordinally with the revision stored in the key.
            if (!string.Equals(await RecurringTemplateRevision.CreateAsync(template,
                RecurringTaskWorkflowService.DefinitionsForWeek(data, key), token), key.TemplateRevision, StringComparison.Ordinal))
                throw new InvalidOperationException("The recurring original changed. The captured submissions are retained.");
            // Only submissions with an Accepted decision count toward the week, and all others are
            // ignored.
            var accepted = data.RecurringSubmissionDecisions
                .Where(item => item.Disposition == RecurringAdmissionDisposition.Accepted)
                .Select(item => item.SubmissionId).ToHashSet();
            var submissions = data.RecurringTaskSubmissions
                .Where(item => tasks.ContainsKey(item.OccurrenceId) && accepted.Contains(item.Id))
                .OrderBy(item => item.Confirmation.ConfirmedAt).ThenBy(item => item.Id).ToArray();
            if (submissions.Length == 0)
                throw new InvalidOperationException("This week has no accepted signatures to save.");
            // Even when the key's revision matches, each submission must carry that same revision.
            if (submissions.Any(item => item.TemplateRevision != key.TemplateRevision))
                throw new InvalidOperationException("A captured submission belongs to another recurring template.");
            var latest = submissions[^1].Confirmation.ConfirmedAt;
            // A confirmation without DateText gets one from ConfirmedAt in the form day.month.year
            // hours:minutes, using the invariant culture.
            var confirmations = submissions.Select(item =>
                !string.IsNullOrWhiteSpace(item.Confirmation.DateText)
                    ? item.Confirmation
                    : item.Confirmation with { DateText = item.Confirmation.ConfirmedAt.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture) })
                .ToArray();
            // Maps each confirmation Id to the area Ids its signature covers. A repeated
            // confirmation Id makes Add throw.
            var bindings = new Dictionary<Guid, IReadOnlyList<Guid>>();
            foreach (var submission in submissions)
            {
                // Per-task signature fields must not return on the aggregate week PDF.
                var confirmationTemplate = template with
                {
                    RecurrenceEnabled = false,
                    Areas = template.Areas.Where(area => tasks[submission.OccurrenceId].RequiredAreaIds.Contains(area.Id)).ToArray()
                };
                // Ink is required only when the confirmation's own area is among the task's
                // required areas and that area is of Signature kind.
                if (confirmationTemplate.Areas.Any(area => area.Id == submission.Confirmation.AreaId
                    && area.Kind == SignatureAreaKind.Signature)
                    && !DocumentWorkflowService.HasUsableSignatureInk(submission.Confirmation.SignatureImageBase64))
                    throw new InvalidOperationException("A saved signature needs review. Its captured data is retained.");
                bindings.Add(submission.Confirmation.Id, SignatureFieldCoverage.Areas(
                    confirmationTemplate, submission.Confirmation)
                    .Select(area => area.Id).ToArray());
            }
            // Previews and saved outputs are kept in separate lists, so a preview never replaces
            // or stands in for a saved output. SingleOrDefault throws if two entries share the
            // key.
            var existingOutputs = localPreview ? data.RecurringWeekPreviews : data.RecurringWeekOutputs;
            var previous = existingOutputs.SingleOrDefault(item => item.Key == key);
            // The work date is the Monday of the key's ISO week. SignedAt and UpdatedAt take the
            // latest confirmation time rather than the current clock.
            var proof = template with
            {
                Confirmations = confirmations,
                ConfirmationAreaBindings = bindings,
                RecurringOutputWeek = key,
                RecurrenceWorkDate = ISOWeek.ToDateTime(key.IsoYear, key.IsoWeek, DayOfWeek.Monday)
                    .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                RecurrenceEnabled = true,
                SignedAt = latest,
                UpdatedAt = latest,
                SignedCopyPath = previous?.Path ?? "",
                SignedPayloadHash = previous?.Hash ?? ""
            };
            // The aggregate output has its own deterministic storage revision; the
            // authoring revision remains bound inside its RecurringWeekKey.
            var folder = localPreview
                ? Path.GetDirectoryName(LocalPreviewPath(_store.Paths, key))!
                : _store.Paths.GetSignedFolder(data.SignedRootFolder, proof, latest);
            var destination = localPreview
                ? LocalPreviewPath(_store.Paths, key)
                : DocumentWorkflowService.CreateSigningWritePath(folder, proof, latest);
            // The Ids are sorted so the comparison with the previous output does not depend on
            // submission order.
            var includedIds = submissions.Select(item => item.Id).Order().ToArray();
            // A matching path, the same submission set and an unchanged file mean there is nothing
            // to write. HashAsync returns null for a missing file, so a deleted destination does
            // not match a recorded hash and forces a rewrite.
            if (previous is not null
                && string.Equals(previous.Path, destination, StringComparison.OrdinalIgnoreCase)
                && previous.IncludedSubmissionIds.Order().SequenceEqual(includedIds)
                && await HashAsync(destination, token) == previous.Hash)
            {
                // A real save still runs cleanup, so leftovers from an earlier run can be removed.
                return localPreview ? previous : await CleanupSupersededAsync(owned, previous, token);
            }
            // Conservative lower bound: source PDF plus staged and staged output.
            OutputDestinationCheck.Verify(folder, new FileInfo(template.UnsignedCopyPath).Length * 3);
            var stagingRoot = Path.Combine(_store.Paths.RootFolder, "recurring-staging");
            Directory.CreateDirectory(stagingRoot);
            // A fresh random name per call means File.Copy below never meets an existing file,
            // since File.Copy without overwrite would throw.
            var staging = Path.Combine(stagingRoot, Guid.NewGuid().ToString("N") + ".pdf");
            try
            {
                File.Copy(template.UnsignedCopyPath, staging);
                // Points the proof at the staged copy, so stamping and verification act on it and
                // not on the destination.
                proof = proof with { SignedCopyPath = staging };
                // Stamping runs on a thread pool thread, and the token only prevents it from
                // starting. The last confirmation, which is the latest, is the one passed in.
                if (!await Task.Run(() => DocumentWorkflowService.TryStampSignedPdf(
                    staging, proof, confirmations[^1], latest, data.AppendSignedAuditPage), token))
                    throw new InvalidOperationException("The recurring PDF could not be signed. The captured submissions are retained.");
                if (!(await new SignedDocumentVerificationService().VerifyAsync(proof, token)).Passed)
                    throw new InvalidOperationException("The recurring PDF fields could not be verified. The captured submissions are retained.");
                // The staged file's hash becomes the output hash, and the destination is compared
                // with it after the write.
                var hash = await HashAsync(staging, token);
                // The revision counts up from the previous one, so a first save gets revision 1.
                var output = new RecurringWeekOutput(key, destination, hash,
                    (previous?.Revision ?? 0) + 1, Array.AsReadOnly(includedIds));
                // Previews carry no superseded list. A saved output inherits the previous list and
                // adds the previous file when the destination moved, and DistinctBy removes
                // case-insensitive duplicate paths.
                output = output with { SupersededOutputs = localPreview ? Array.Empty<RecurringSupersededOutput>() :
                    (previous?.SupersededOutputs ?? Array.Empty<RecurringSupersededOutput>())
                    .Concat(previous is not null && !string.Equals(previous.Path, destination, StringComparison.OrdinalIgnoreCase)
                        ? new[] { new RecurringSupersededOutput(previous.Path, previous.Hash,
                            _store.Paths.GetDepartmentArchiveRoot(data.SignedRootFolder)) }
                        : Array.Empty<RecurringSupersededOutput>())
                    .DistinctBy(item => item.Path, StringComparer.OrdinalIgnoreCase).ToArray() };
                var transaction = await DocumentAssetTransaction.BeginAsync(owned, proof, token);
                await using (transaction)
                {
                    await using (var source = File.OpenRead(staging))
                        await transaction.WriteAtomicallyAsync(source, destination, token);
                    // Confirms the bytes written at the destination are the same bytes that were
                    // staged and verified.
                    if (await HashAsync(destination, token) != hash)
                        throw new IOException("The saved recurring output could not be verified.");
                    if (localPreview)
                    {
                        // Replaces any earlier preview for this key with the new one.
                        await owned.SaveAsync(data with
                        {
                            RecurringWeekPreviews = data.RecurringWeekPreviews.Where(item => item.Key != key)
                                .Append(output).ToArray()
                        }, token);
                    }
                    else
                    {
                        // All receipts share one timestamp, hash and revision. Delivery proofs and
                        // receipts are appended rather than replaced, so each revision adds to the
                        // history.
                        var savedAt = DateTimeOffset.UtcNow;
                        var receipts = submissions.Select(item => new RecurringSubmissionReceipt(item.Id, item.OccurrenceId, hash, output.Revision, savedAt));
                        await owned.SaveAsync(data with
                        {
                            RecurringWeekOutputs = data.RecurringWeekOutputs.Where(item => item.Key != key).Append(output).ToArray(),
                            RecurringWeekDeliveryProofs = data.RecurringWeekDeliveryProofs.Append(
                                new RecurringSavedWeekProof(key, hash, output.Revision,
                                    output.IncludedSubmissionIds)).ToArray(),
                            RecurringSubmissionReceipts = data.RecurringSubmissionReceipts.Concat(receipts).ToArray()
                        }, token);
                    }
                    // Ends the transaction before cleanup loads and saves the data again.
                    await transaction.DisposeAsync();
                    if (!localPreview)
                        return await CleanupSupersededAsync(owned, output, token);
                    return output;
                }
            }
            finally
            {
                // Any path not saved above remains non-authoritative.
                if (File.Exists(staging)) File.Delete(staging);
            }
        }
        finally
        {
            await asset.DisposeAsync();
        }
    }
    /// <summary>
    /// Deletes earlier output files listed as superseded and saves the output with only those
    /// entries whose deletion failed on I/O or access errors.
    /// </summary>
    private static async Task<RecurringWeekOutput> CleanupSupersededAsync(JsonDocumentStore owned, RecurringWeekOutput output, CancellationToken token)
    {
        if (output.SupersededOutputs.Count == 0) return output;
        // Reloads the data because the caller's save changed it.
        var data = await owned.LoadAsync(token);
        // Never modify the current output while a committed save or restore could still fail.
        if (await HashAsync(output.Path, token) != output.Hash) return output;
        var pending = new List<RecurringSupersededOutput>();
        foreach (var prior in output.SupersededOutputs)
        {
            token.ThrowIfCancellationRequested();
            var path = Path.GetFullPath(prior.Path);
            // The trailing separator stops a sibling folder from passing the prefix test, for
            // example C:\ArchiveX\a.pdf against the root C:\Archive\.
            var root = Path.GetFullPath(prior.ArchiveRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // A file still named by any document or current week output is kept.
            var referenced = data.Documents.Any(item => string.Equals(item.SignedCopyPath, path, StringComparison.OrdinalIgnoreCase))
                || data.RecurringWeekOutputs.Any(item => string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase));
            // Skipped entries, whether outside the root, not .pdf or still referenced, are not
            // added to pending and so leave the list.
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase) || Path.GetExtension(path) != ".pdf" || referenced)
                continue;
            try
            {
                WorkspaceBackupArchive.RejectReparseAncestors(path);
                // The file is deleted only if it still has its recorded hash. A changed or missing
                // file is dropped from the list without deletion.
                if (await HashAsync(path, token) == prior.Hash)
                    File.Delete(path);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Only I/O and access errors keep an entry for a later attempt, and any other
                // exception propagates.
                pending.Add(prior);
            }
        }
        var cleaned = output with { SupersededOutputs = pending.ToArray() };
        // Swaps in the cleaned output for its key and leaves other outputs untouched.
        await owned.SaveAsync(data with
        {
            RecurringWeekOutputs = data.RecurringWeekOutputs.Select(item => item.Key == output.Key ? cleaned : item).ToArray()
        }, token);
        return cleaned;
    }
    /// <summary>
    /// Returns uppercase hex SHA-256 (64 characters), or null when the file does not exist. It
    /// reads with a 64 KiB buffer and allows shared reads.
    /// </summary>
    private static async Task<string?> HashAsync(string path, CancellationToken token)
    {
        if (!File.Exists(path)) return null;
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, FileOptions.Asynchronous);
        var hash = await SHA256.HashDataAsync(stream, token);
        return Convert.ToHexString(hash);
    }
}
