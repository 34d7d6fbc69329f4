/*
 * Checks that a document's working copy, optional unsigned original and optional retained signed
 * copy are local, present, unchanged and readable, and keeps one verification task per document
 * id. Capture builds a Key from file metadata plus a JSON snapshot of document fields, and a
 * stored task is reused only while a fresh Key equals its own. Both public verify methods go
 * through GetOrStartVerification, which starts VerifyCoreAsync under the lock. Plain checks and
 * signing checks each run one at a time on separate semaphores, with the file work in Verify on
 * the thread pool. Handled failures come back as LocalSigningStatus values, not exceptions.
 */
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using PdfSharp.Pdf.IO;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Rendering.Skia;
using LANBEVIA.Core.Models;

namespace LANBEVIA.Core.Services;

/// <summary>Read-only validation of a document's local files.</summary>
public sealed class LocalSigningPreflight
{
    /// <summary>
    /// Guards _cache and each Entry's Running flag; every read or replacement of an entry happens
    /// under it.
    /// </summary>
    private readonly object _cacheGate = new();
    /// <summary>
    /// Separate gates let a signing check start without queueing behind pending plain checks, while
    /// each kind still runs one at a time.
    /// </summary>
    private readonly SemaphoreSlim _verificationGate = new(1, 1);
    private readonly SemaphoreSlim _signingVerificationGate = new(1, 1);
    /// <summary>
    /// Holds at most one Entry per document id; an outdated entry is replaced, never edited.
    /// </summary>
    private readonly Dictionary<Guid, Entry> _cache = new();

    /// <summary>
    /// Capture touches the file system before the lock is taken. Returns null while the check is
    /// running, faulted, canceled or stale.
    /// </summary>
    public LocalSigningReadiness? GetCachedResult(LANBEVIADocument document)
    {
        var key = Capture(document);
        lock (_cacheGate)
            return _cache.TryGetValue(document.Id, out var entry)
                && entry.Key == key
                && entry.Task.IsCompletedSuccessfully
                    ? entry.Task.Result
                    : null;
    }

    public Task<LocalSigningReadiness> VerifyAsync(
        LANBEVIADocument document, CancellationToken cancellationToken = default)
        => GetOrStartVerification(document, forSigning: false, cancellationToken);

    public Task<LocalSigningReadiness> VerifyForSigningAsync(
        LANBEVIADocument document, CancellationToken cancellationToken = default)
        => GetOrStartVerification(document, forSigning: true, cancellationToken);

    private Task<LocalSigningReadiness> GetOrStartVerification(
        LANBEVIADocument document, bool forSigning, CancellationToken cancellationToken)
    {
        // Throws before any file is read or the cache is touched.
        cancellationToken.ThrowIfCancellationRequested();
        var key = Capture(document);
        lock (_cacheGate)
        {
            // A new run starts when there is no entry or the Key differs, or when a signing
            // request finds a plain check that is still queued (not Running, not complete). It
            // also starts when a finished run faulted or was not Ready, so only Ready results are
            // kept; a running check is shared.
            if (!_cache.TryGetValue(document.Id, out var entry) || entry.Key != key
                || (forSigning && !entry.ForSigning && !entry.Running && !entry.Task.IsCompleted)
                || (entry.Task.IsCompleted && (!entry.Task.IsCompletedSuccessfully || !entry.Task.Result.IsReady)))
            {
                entry = new Entry(key, forSigning);
                _cache[document.Id] = entry;
                // The entry must already be in _cache here, because VerifyCoreAsync compares the
                // cached entry by reference and would otherwise report FilesChanged.
                entry.Task = VerifyCoreAsync(document, entry);
            }

            // Cancelling ends only this caller's wait; the shared run keeps going for other
            // callers.
            return entry.Task.WaitAsync(cancellationToken);
        }
    }

    /// <summary>
    /// A queued run for this id will find no entry and return FilesChanged, and the next call
    /// starts over.
    /// </summary>
    public void Invalidate(Guid documentId)
    {
        lock (_cacheGate)
            _cache.Remove(documentId);
    }

    private async Task<LocalSigningReadiness> VerifyCoreAsync(
        LANBEVIADocument document, Entry entry)
    {
        var gate = entry.ForSigning ? _signingVerificationGate : _verificationGate;
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            Task<LocalSigningReadiness>? joined = null;
            lock (_cacheGate)
            {
                // While this run waited for the gate, its entry may have been removed or
                // superseded; a different Key means the files or fields moved on, so nothing is
                // read.
                if (!_cache.TryGetValue(document.Id, out var current) || current.Key != entry.Key)
                    return new LocalSigningReadiness(LocalSigningStatus.FilesChanged, 0);
                if (!ReferenceEquals(current, entry))
                {
                    // A plain entry replaced by a signing entry with the same Key takes the
                    // signing result instead of checking again; any other replacement yields
                    // FilesChanged.
                    if (!entry.ForSigning && current.ForSigning)
                        joined = current.Task;
                    else
                        return new LocalSigningReadiness(LocalSigningStatus.FilesChanged, 0);
                }
                else
                    entry.Running = true;
            }

            if (joined is not null)
                return await joined.ConfigureAwait(false);

            // Blocking reads and PDF parsing run on the thread pool against the Key captured when
            // the request was made.
            return await Task.Run(() => Verify(document, entry.Key)).ConfigureAwait(false);
        }
        finally
        {
            // Released on every path, including early returns and faults, so later checks of the
            // same kind are not blocked.
            gate.Release();
        }
    }

    /// <summary>
    /// The order of checks decides which status is reported: unreachable files first, then missing
    /// or empty files, then content, page ranges and a final recapture.
    /// </summary>
    private static LocalSigningReadiness Verify(LANBEVIADocument document, Key key)
    {
        try
        {
            if (key.Working.Unavailable || key.Original?.Unavailable == true
                || key.Signed?.Unavailable == true)
                return new(LocalSigningStatus.FileUnavailable, 0);
            if (!key.Working.Exists || key.Working.Length == 0)
                return new(LocalSigningStatus.MissingWorkingCopy, 0);
            // When an original is required, one that points at the working or signed copy's path
            // does not count as a separate unsigned original.
            if (key.Original is { } original
                && (!original.Exists || original.Length == 0
                    || (key.RequiresOriginal
                        && (SamePath(original.Path, key.Working.Path)
                            || (key.Signed is { } signedCopy && SamePath(original.Path, signedCopy.Path))))))
                return new(LocalSigningStatus.MissingOriginal, 0);
            if (key.Signed is { } signed && (!signed.Exists || signed.Length == 0))
                return new(LocalSigningStatus.MissingSignedCopy, 0);

            var workingPages = Probe(key.Working, key.IsPdf);
            // Without an original, its page count equals the working copy's, so only the working
            // copy limits pages.
            var originalPages = key.Original is { } orig
                ? Probe(orig, key.IsPdf, original: true) : workingPages;
            // The retained signed copy is checked only for hash and size; its page count is not
            // used.
            if (key.Signed is { } retained)
                Probe(retained, key.IsPdf,
                    expectedHash: document.SignedPayloadHash,
                    expectedSize: document.SignedPayloadSizeBytes);
            // Each area's page must lie in 1..min(working, original). Example: working has 5
            // pages, original 4, an area on page 5 gives MissingPage.
            if (key.IsPdf && document.Areas.Any(area =>
                    area.PageNumber < 1 || area.PageNumber > workingPages
                    || area.PageNumber > originalPages))
                return new(LocalSigningStatus.MissingPage, 0);

            // A second Capture catches files or fields edited during the check; Ready carries the
            // working copy's page count.
            return Capture(document) == key
                ? new(LocalSigningStatus.Ready, workingPages)
                : new(LocalSigningStatus.FilesChanged, 0);
        }
        catch (CheckFailure failure)
        {
            return new(failure.Status, 0);
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or ArgumentException)
        {
            return new(LocalSigningStatus.FileUnavailable, 0);
        }
    }

    /// <summary>
    /// Returns the page count for PDFs and 0 for other files, after hashing either way.
    /// </summary>
    private static int Probe(
        FileIdentity identity,
        bool isPdf,
        bool original = false,
        string? expectedHash = null,
        long expectedSize = 0)
    {
        using var stream = new FileStream(
            identity.Path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536,
            FileOptions.SequentialScan);
        // A length that differs from the captured one means the file changed after Capture.
        if (stream.Length != identity.Length)
            throw new CheckFailure(LocalSigningStatus.FilesChanged);
        // SHA-256 over the whole file as uppercase hex; the hash is compared only when an expected
        // value is given, and the size only when it is above zero.
        var read = Convert.ToHexString(SHA256.HashData(stream));
        if (!string.IsNullOrWhiteSpace(expectedHash)
            && (!string.Equals(read, expectedHash, StringComparison.OrdinalIgnoreCase)
                || (expectedSize > 0 && stream.Length != expectedSize)))
            throw new CheckFailure(LocalSigningStatus.SignedHashMismatch);
        if (!isPdf) return 0;

        // Hashing consumed the stream, so it is rewound before parsing.
        stream.Position = 0;
        try
        {
            // Every page is loaded with two libraries and their page counts must match; the
            // InvalidDataExceptions thrown in this block are caught below and become a status.
            using var pig = PdfDocument.Open(
                stream, SkiaRenderingParsingOptions.Instance);
            if (pig.NumberOfPages < 1)
                throw new InvalidDataException("The PDF contains no pages.");
            for (var page = 1; page <= pig.NumberOfPages; page++)
                _ = pig.GetPage(page);

            stream.Position = 0;
            using var sharp = PdfReader.Open(stream);
            if (sharp.PageCount != pig.NumberOfPages)
                throw new InvalidDataException("PDF page counts disagree.");
            for (var index = 0; index < sharp.PageCount; index++)
                _ = sharp.Pages[index];
            return pig.NumberOfPages;
        }
        catch (Exception exception)
            when (exception is not (OperationCanceledException or OutOfMemoryException))
        {
            // Any parse failure except cancellation or out-of-memory is reported against the
            // original or the working copy, according to the flag.
            throw new CheckFailure(original
                ? LocalSigningStatus.InvalidOriginalPdf
                : LocalSigningStatus.InvalidPdf);
        }
    }

    private static Key Capture(LANBEVIADocument document)
    {
        // An original is required once the document has confirmations, recurrence, a signing time
        // or a payload hash.
        var wantsOriginal = document.Confirmations.Count > 0
            || document.RecurrenceEnabled || document.SignedAt is not null
            || !string.IsNullOrWhiteSpace(document.SignedPayloadHash);
        var original = wantsOriginal || !string.IsNullOrWhiteSpace(document.UnsignedCopyPath)
            ? FileIdentity.Read(document.UnsignedCopyPath)
            : (FileIdentity?)null;
        // An optional original that is simply missing is dropped, but an unreachable one stays so
        // Verify reports FileUnavailable.
        if (!wantsOriginal && original is { Exists: false, Unavailable: false })
            original = null;
        // With recurrence and no signed copy path, the working copy is treated as the signed copy;
        // a signed copy is read only when a payload hash exists.
        var signedPath = !string.IsNullOrWhiteSpace(document.SignedCopyPath)
            ? document.SignedCopyPath
            : document.RecurrenceEnabled ? document.WorkingCopyPath : "";
        var hasPublishedSignature = !string.IsNullOrWhiteSpace(document.SignedPayloadHash)
            && !string.IsNullOrWhiteSpace(signedPath);
        var signed = hasPublishedSignature
            ? FileIdentity.Read(signedPath)
            : (FileIdentity?)null;
        // Extension comes from OriginalExtension, else OriginalFileName, else the working copy
        // path.
        var extension = !string.IsNullOrWhiteSpace(document.OriginalExtension)
            ? document.OriginalExtension
            : Path.GetExtension(string.IsNullOrWhiteSpace(document.OriginalFileName)
                ? document.WorkingCopyPath : document.OriginalFileName);
        // Any change to these fields changes the string and so the Key's value equality.
        var revision = JsonSerializer.Serialize(new {
            document.UpdatedAt,
            document.SignedAt,
            document.SignatureInkColor,
            Pages = document.Areas.Select(area => area.PageNumber),
            document.RecurrenceEnabled,
            document.RecurrenceWorkDate,
            document.RecurrenceWeekdayMask,
            ScheduleIdentity = CalendarSchedulePolicy.Identity(document.RecurrenceSchedule),
            document.RecurrenceDayAreaIds,
            document.RecurrenceDayAreaGroups,
            Confirmations = document.Confirmations.Count,
            document.SignedPayloadHash,
            document.SignedPayloadSizeBytes
        });
        return new(FileIdentity.Read(document.WorkingCopyPath), original, signed,
            wantsOriginal, string.Equals(extension, ".pdf", StringComparison.OrdinalIgnoreCase),
            revision);
    }

    /// <summary>
    /// Exact string match, case-insensitive on Windows; paths are not normalised further here.
    /// </summary>
    private static bool SamePath(string left, string right)
        => string.Equals(left, right, OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal);

    private sealed record Key(
        FileIdentity Working,
        FileIdentity? Original,
        FileIdentity? Signed,
        bool RequiresOriginal,
        bool IsPdf,
        string Revision);

    private sealed class Entry(Key key, bool forSigning)
    {
        public Key Key { get; } = key;
        public bool ForSigning { get; } = forSigning;
        public bool Running { get; set; }
        /// <summary>
        /// Set after construction because the task needs the entry already stored in _cache.
        /// </summary>
        public Task<LocalSigningReadiness> Task { get; set; } = null!;
    }

    private sealed class CheckFailure(LocalSigningStatus status) : Exception
    {
        public LocalSigningStatus Status { get; } = status;
    }

    /// <summary>
    /// Write and creation ticks make a same-length rewrite change the Key.
    /// </summary>
    private readonly record struct FileIdentity(
        string Path,
        bool Exists,
        long Length,
        long WriteTicks,
        long CreationTicks,
        bool Unavailable = false)
    {
        public static FileIdentity Read(string path)
        {
            // A blank path is reported as missing, not as unavailable.
            if (string.IsNullOrWhiteSpace(path))
                return new FileIdentity("", false, 0, 0, 0);

            Uri? uri;
            // UNC paths and absolute URIs that are not local files are marked unavailable without
            // touching the file system.
            if (path.StartsWith("\\\\", StringComparison.Ordinal)
                || path.StartsWith("//", StringComparison.Ordinal)
                || (Uri.TryCreate(path, UriKind.Absolute, out uri) && (!uri.IsFile || uri.IsUnc)))
                return new FileIdentity(path, false, 0, 0, 0, Unavailable: true);

            try
            {
                var info = new FileInfo(path);
                // Network drives on Windows and files flagged Offline are treated as unavailable
                // too.
                if (OperatingSystem.IsWindows() && new DriveInfo(System.IO.Path.GetPathRoot(info.FullName)!)
                        .DriveType == DriveType.Network)
                    return new FileIdentity(info.FullName, false, 0, 0, 0, Unavailable: true);
                if (info.Exists && (info.Attributes & FileAttributes.Offline) != 0)
                    return new FileIdentity(info.FullName, false, 0, 0, 0, Unavailable: true);
                return info.Exists
                    ? new FileIdentity(info.FullName, true, info.Length,
                        info.LastWriteTimeUtc.Ticks, info.CreationTimeUtc.Ticks)
                    : new FileIdentity(info.FullName, false, 0, 0, 0);
            }
            catch (Exception exception)
                when (exception is IOException or UnauthorizedAccessException
                      or ArgumentException or NotSupportedException)
            {
                return new FileIdentity(path, false, 0, 0, 0, Unavailable: true);
            }
        }
    }
}
