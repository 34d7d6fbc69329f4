/*
 * Opens a signed PDF picked from search results only after the store is reloaded under read-only
 * asset ownership and the indexed entry is rechecked against current evidence. PrepareAsync loads
 * the dataset and verifies either an ordinary signed document (through a delivery receipt or its
 * sync-queue item) or the latest weekly recurring output (through its proof and per-submission
 * records). It then keeps the path inside the signed root folder and checks the opened file's size
 * and SHA-256. On success, the open stream and the ownership move into VerifiedSignedSearchPdf. On
 * failure, both are disposed here. A pending recovery marker blocks both entry points.
 */
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;
using System.Security.Cryptography;

namespace LANBEVIA.App.Services;

public sealed class SignedDocumentSearchOpenService(JsonDocumentStore store)
{
    private readonly JsonDocumentStore _store = store;
    /// <summary>
    /// Returns an empty dataset when no database file exists yet. The ownership is released in the
    /// finally block on every path.
    /// </summary>
    public async Task<LANBEVIADataSet> LoadSnapshotAsync(CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested(); RequireNoRecovery();
        var ownership = await _store.AcquireReadOnlyAssetOwnershipAsync(token).ConfigureAwait(false);
        // Recovery is checked again after ownership is taken, so a marker that appeared while
        // waiting still blocks the load.
        try { RequireNoRecovery(); return !File.Exists(_store.Paths.DatabasePath) ? new() : await _store.WithAssetOwnership(ownership).LoadAsync(token).ConfigureAwait(false); }
        finally { if (ownership is not null) await ownership.DisposeAsync(); }
    }
    /// <summary>
    /// Unlike LoadSnapshotAsync, a missing database is an error here, because a search result must
    /// be backed by stored evidence.
    /// </summary>
    public async Task<VerifiedSignedSearchPdf> PrepareAsync(LANBEVIADocument indexedDocument, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(indexedDocument); token.ThrowIfCancellationRequested(); RequireNoRecovery();
        if (!File.Exists(_store.Paths.DatabasePath)) throw new IOException("The signed-document index is unavailable.");
        var ownership = await _store.AcquireReadOnlyAssetOwnershipAsync(token).ConfigureAwait(false); FileStream? stream = null;
        try
        {
            RequireNoRecovery(); var data = await _store.WithAssetOwnership(ownership).LoadAsync(token).ConfigureAwait(false);
            var week = indexedDocument.RecurringOutputWeek;
            // Entries with no RecurringOutputWeek are ordinary signed documents. Any week value
            // routes to the weekly checks.
            var current = week is null ? VerifyOrdinary(data, indexedDocument) : VerifyWeekly(data, indexedDocument, week);
            // The null-forgiving operator is backed by VerifyPath, which rejects a null or blank
            // path.
            var path = VerifyPath(current.SignedCopyPath!, _store.Paths.GetSignedRootFolder(data.SignedRootFolder));
            // FileShare.Read allows other readers but not writers while the stream stays open. The
            // stream is handed to the caller, so the verified bytes are the ones that get read.
            stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.Asynchronous | FileOptions.SequentialScan);
            // The size is only compared when a positive size was recorded. For example, a recorded
            // size of 1000 with a 1001-byte file is rejected, and an empty file is always
            // rejected.
            if (stream.Length <= 0 || (current.SignedPayloadSizeBytes > 0 && stream.Length != current.SignedPayloadSizeBytes)) throw new IOException("The saved PDF size changed.");
            // Hashing reads the stream to its end, so the returned stream is positioned at the
            // end. ToHexString emits uppercase, so the comparison ignores case.
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, token).ConfigureAwait(false)); if (!string.Equals(hash, current.SignedPayloadHash, StringComparison.OrdinalIgnoreCase)) throw new IOException("The saved PDF changed.");
            token.ThrowIfCancellationRequested();
            // From here on, the result owns the stream and the ownership and must dispose them.
            return new(path, current.OriginalFileName, hash, stream.Length, stream, ownership);
        }
        catch (Exception exception) when (exception is not OperationCanceledException and not IOException)
        {
            // Unexpected errors, such as Single finding no match or several matches, are wrapped
            // in IOException. Callers then only handle cancellation and IOException.
            if (stream is not null) await stream.DisposeAsync().ConfigureAwait(false);
            await ownership.DisposeAsync().ConfigureAwait(false);
            throw new IOException("The saved PDF could not be verified.", exception);
        }
        catch { if (stream is not null) await stream.DisposeAsync().ConfigureAwait(false); await ownership.DisposeAsync().ConfigureAwait(false); throw; }
    }
    private void RequireNoRecovery()
    { if (File.Exists(Path.Combine(_store.Paths.RootFolder, "asset-publication", "pending.bin"))) throw new IOException("Finish document recovery before opening the saved PDF."); }
    /// <summary>
    /// Single throws when the document is missing or duplicated. That error is then wrapped by
    /// PrepareAsync's catch.
    /// </summary>
    private static LANBEVIADocument VerifyOrdinary(LANBEVIADataSet data, LANBEVIADocument indexed)
    {
        var current = data.Documents.Single(document => document.Id == indexed.Id); RequireSameIdentity(current, indexed);
        if (current.IsPrivateDraft || current.OutputDeliveryPending || !current.SignedAt.HasValue || current.LastSignedQueueItemId == Guid.Empty || current.SignedPayloadSizeBytes <= 0 || !IsHash(current.SignedPayloadHash)) throw new IOException("The signed-output evidence is incomplete.");
        var receipts = data.DeliveryReceipts.Where(receipt => receipt.DocumentId == current.Id && receipt.QueueItemId == current.LastSignedQueueItemId && string.Equals(receipt.Destination, "PC", StringComparison.OrdinalIgnoreCase)).ToArray();
        // If any PC receipt exists for the last signed queue item, it must be the only one and
        // must match. Only when none exists does the matching "signed" sync-queue item serve as
        // local proof.
        if (receipts.Length != 0) { if (receipts.Length != 1 || !receipts[0].OutputSavedAt.HasValue || receipts[0].SizeBytes != current.SignedPayloadSizeBytes || !SameHash(receipts[0].PayloadHash, current.SignedPayloadHash)) throw new IOException("The saved-output receipt does not match."); }
        else { var item = data.SyncQueue.Single(item => item.Id == current.LastSignedQueueItemId && item.DocumentId == current.Id); if (!string.Equals(item.Operation, "signed", StringComparison.Ordinal) || item.PayloadSizeBytes != current.SignedPayloadSizeBytes || !SameHash(item.PayloadHash, current.SignedPayloadHash)) throw new IOException("The local saved-output proof does not match."); }
        return current;
    }
    private static LANBEVIADocument VerifyWeekly(LANBEVIADataSet data, LANBEVIADocument indexed, RecurringWeekKey week)
    {
        var outputs = data.RecurringWeekOutputs.Where(output => output.Key == week).ToArray();
        // Max throws on a week with no outputs. Single rejects two outputs sharing the top
        // revision.
        var revision = outputs.Max(output => output.Revision); var output = outputs.Single(output => output.Revision == revision);
        // An indexed entry that points to an older revision fails here, because only the newest
        // revision counts as the saved output.
        if (output.Revision != indexed.RecurringOutputRevision || output.Id != indexed.Id || !IsHash(output.Hash) || !SameHash(output.Hash, indexed.SignedPayloadHash) || output.IncludedSubmissionIds.Count == 0 || output.IncludedSubmissionIds.Distinct().Count() != output.IncludedSubmissionIds.Count) throw new IOException("The saved weekly output changed.");
        var proof = data.RecurringWeekDeliveryProofs.Single(proof => proof.Key == week && proof.Revision == output.Revision);
        if (!SameHash(proof.Hash, output.Hash) || !SameIds(proof.IncludedSubmissionIds, output.IncludedSubmissionIds)) throw new IOException("The saved weekly proof does not match.");
        // Each included submission must resolve to exactly one submission, occurrence, decision,
        // and receipt for this output revision.
        foreach (var id in output.IncludedSubmissionIds)
        {
            var submission = data.RecurringTaskSubmissions.Single(submission => submission.Id == id); var occurrence = data.RecurringTaskOccurrences.Single(occurrence => occurrence.Id == submission.OccurrenceId);
            // The ISO week-year is compared, not the calendar year. So a date near New Year whose
            // ISO week falls in a neighbouring year is rejected.
            if (occurrence.ScheduledDate == default || IsoWeekIdentity.FromDate(occurrence.ScheduledDate) is var actual && (actual.WeekYear != week.IsoYear || actual.WeekNumber != week.IsoWeek)) throw new IOException("The scheduled day belongs to another signed week.");
            var decision = data.RecurringSubmissionDecisions.Single(decision => decision.SubmissionId == id); var receipt = data.RecurringSubmissionReceipts.Single(receipt => receipt.SubmissionId == id && receipt.OutputRevision == output.Revision);
            // A confirmation id must equal its submission id and appear on exactly one submission.
            // This stops one confirmation from backing two captures.
            if (id == Guid.Empty || submission.Confirmation.Id != id || occurrence.WeekKey != week || submission.TemplateRevision != week.TemplateRevision || submission.Confirmation.CheckedAreaIds is null || submission.Confirmation.ConfirmedAt == default || submission.Confirmation.ExpectedDocumentRevision != week.TemplateRevision || data.RecurringTaskSubmissions.Count(item => item.Confirmation?.Id == id) != 1 || decision.Disposition != RecurringAdmissionDisposition.Accepted || receipt.OccurrenceId != occurrence.Id || !SameHash(receipt.OutputHash, output.Hash)) throw new IOException("The weekly capture receipt does not match.");
        }
        var document = RecurringWeekArchiveProjection.Document(data, output); if (document.IsPrivateDraft) throw new IOException("A private template is not a saved weekly output."); RequireSameIdentity(document, indexed); return document;
    }
    /// <summary>
    /// Compares every field the search index captured. Any difference means the index is stale, not
    /// that the file is damaged.
    /// </summary>
    private static void RequireSameIdentity(LANBEVIADocument current, LANBEVIADocument indexed)
    {
        if (current.Id != indexed.Id || current.LastSignedQueueItemId != indexed.LastSignedQueueItemId || current.SignedAt != indexed.SignedAt || current.SignedPayloadSizeBytes != indexed.SignedPayloadSizeBytes || current.RecurringOutputWeek != indexed.RecurringOutputWeek || current.RecurringOutputRevision != indexed.RecurringOutputRevision || !SameHash(current.SignedPayloadHash, indexed.SignedPayloadHash) || !string.Equals(current.SignedCopyPath, indexed.SignedCopyPath, PathComparison)) throw new IOException("The signed-document result changed. Refresh the search.");
    }
    /// <summary>
    /// Example: with root /out, the path /out2/a.pdf fails because the prefix tested is "/out/".
    /// The path /out/../x.pdf fails because GetFullPath resolves it first.
    /// </summary>
    private static string VerifyPath(string path, string outputRoot)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) || !string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(outputRoot) || !Path.IsPathFullyQualified(outputRoot)) throw new IOException("The saved PDF location is invalid.");
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(outputRoot)); path = Path.GetFullPath(path); var rootWithSeparator = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
        if (!path.StartsWith(rootWithSeparator, PathComparison)) throw new IOException("The saved PDF is outside the selected output folder.");
        WorkspaceBackupArchive.RejectReparseAncestors(root); WorkspaceBackupArchive.RejectReparseAncestors(path); if (!Directory.Exists(root)) throw new IOException("The output folder is unavailable."); return path;
    }
    /// <summary>
    /// The first list must have no duplicates. Sorting makes order irrelevant, so [b,a] matches
    /// [a,b], while a duplicate in the second list changes its sorted sequence and fails.
    /// </summary>
    private static bool SameIds(IReadOnlyList<Guid> first, IReadOnlyList<Guid> second) => first.Count == first.Distinct().Count() && first.Order().SequenceEqual(second.Order());
    /// <summary>
    /// Accepts exactly 64 hex characters in either case.
    /// </summary>
    private static bool IsHash(string? hash) => hash?.Length == 64 && hash.All(Uri.IsHexDigit);
    private static bool SameHash(string? first, string? second) => string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Paths compare case-insensitively only on Windows.
    /// </summary>
    private static StringComparison PathComparison => OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
}
/// <summary>
/// Keeps the verified file open and the store ownership held until disposed. Callers must dispose
/// it.
/// </summary>
public sealed class VerifiedSignedSearchPdf : IAsyncDisposable
{
    private FileStream? _stream; private DocumentAssetTransaction.Ownership? _ownership;
    internal VerifiedSignedSearchPdf(string path, string title, string hash, long sizeBytes, FileStream stream, DocumentAssetTransaction.Ownership ownership)
    { Path = path; Title = title; Hash = hash; SizeBytes = sizeBytes; _stream = stream; _ownership = ownership; }
    public string Path { get; } public string Title { get; } public string Hash { get; } public long SizeBytes { get; }
    /// <summary>
    /// Interlocked.Exchange lets repeated or concurrent disposal release each resource only once.
    /// The ownership is released even if closing the stream throws.
    /// </summary>
    public async ValueTask DisposeAsync() { var disposable = Interlocked.Exchange(ref _stream, null); var owned = Interlocked.Exchange(ref _ownership, null); try { if (disposable is not null) await disposable.DisposeAsync().ConfigureAwait(false); } finally { if (owned is not null) await owned.DisposeAsync().ConfigureAwait(false); } }
}
