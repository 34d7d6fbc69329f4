/*
 * Keeps signed copies and their stored paths in a predictable folder layout, and writes and checks
 * the stamp on signed PDFs. Path helpers work out the file name for a new signed copy and move
 * older copies into a root/group/year/month layout. Each manifest next to a copy goes into the
 * store's private area. TryStampSignedPdf writes the stamp to a temporary file, swaps it over the
 * signed copy, and then checks the result, on desktop platforms also by rendering pages. A
 * recurring document moves to its next work date once every area required for the current day is
 * confirmed. UniquePath gives moved files and manifests names that no existing entry uses.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using PdfSharp.Pdf;
using PdfSharp.Fonts;
using PdfSharp.Pdf.IO;
using PdfSharp.Drawing;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;
using SkiaSharp;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Rendering.Skia;

namespace LANBEVIA.Core.Services;

public sealed partial class DocumentWorkflowService
{
    /// <summary>
    /// Merges the source tree into destination. A subdirectory with no counterpart is moved whole.
    /// A subdirectory with a counterpart is merged recursively and then deleted. A file whose name
    /// is taken gets a numbered name, so "a.pdf" becomes "a-1.pdf". The source folder itself is
    /// emptied but not removed.
    /// </summary>
    private static void MoveDirectoryContents(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var subdirectory in Directory.EnumerateDirectories(source))
        {
            var target = Path.Combine(destination, Path.GetFileName(subdirectory));
            if (Directory.Exists(target))
            {
                // Merging first empties the subdirectory, so the recursive delete after it only
                // removes what the merge left behind.
                MoveDirectoryContents(subdirectory, target);
                Directory.Delete(subdirectory, true);
                continue;
            }

            Directory.Move(subdirectory, target);
        }

        foreach (var file in Directory.EnumerateFiles(source))
        {
            var target = UniquePath(Path.Combine(destination, Path.GetFileName(file)));
            File.Move(file, target);
        }
    }

    /// <summary>
    /// Returns the path unchanged when neither a file nor a folder has that name. Otherwise it
    /// tries name-1.ext, name-2.ext and so on: with "x.pdf" and "x-1.pdf" both present, the result
    /// is "x-2.pdf". The check runs at call time and reserves nothing, so a name can still be taken
    /// before the caller uses it.
    /// </summary>
    private static string UniquePath(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            return path;
        }

        var folder = Path.GetDirectoryName(path)!;
        var name = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        var index = 1;
        while (true)
        {
            var candidate = Path.Combine(folder, $"{name}-{index}{extension}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate))
            {
                return candidate;
            }

            index++;
        }
    }

    /// <summary>
    /// Maps a stored path from a moved root onto its new root, and returns the path unchanged when
    /// no root matches. For example, key "C:\Old\" with value "C:\New" turns "C:\Old\a\b.pdf" into
    /// "C:\New\a\b.pdf". The first matching entry in dictionary enumeration order wins.
    /// </summary>
    private static string RewriteSignedPath(
        string signedCopyPath,
        IReadOnlyDictionary<string, string> movedRoots)
    {
        if (string.IsNullOrWhiteSpace(signedCopyPath))
        {
            return signedCopyPath;
        }

        foreach (var root in movedRoots)
        {
            // Trimming makes "C:\Old\" and "C:\Old" equal. The separator added back in the test
            // stops "C:\Old2\x" from matching root "C:\Old".
            var oldRoot = root.Key.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!signedCopyPath.StartsWith(oldRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var relative = signedCopyPath[oldRoot.Length..]
                .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return Path.Combine(root.Value, relative);
        }

        return signedCopyPath;
    }

    /// <summary>
    /// Moves a copy under signedRoot into the layout that TryBuildNormalizedSignedPath recognises,
    /// and returns the new path. It returns the input unchanged when the path is blank, lies
    /// outside the root, has an unknown layout or is already in place. After a move it also carries
    /// the adjacent manifest along and removes folders the move left empty.
    /// </summary>
    private string NormalizeSignedCopyPath(
        string signedRoot,
        string signedCopyPath,
        LANBEVIADocument document)
    {
        if (string.IsNullOrWhiteSpace(signedCopyPath) || string.IsNullOrWhiteSpace(signedRoot))
        {
            return signedCopyPath;
        }

        var relative = Path.GetRelativePath(signedRoot, signedCopyPath);
        // A relative path starting with ".." lies outside signedRoot. A rooted result appears when
        // the two paths share no root, for example when they are on different drives.
        if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative))
        {
            return signedCopyPath;
        }

        var parts = relative.Split(
            new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
            StringSplitOptions.RemoveEmptyEntries);
        if (!TryBuildNormalizedSignedPath(signedRoot, parts, out var normalizedPath))
        {
            return signedCopyPath;
        }

        if (string.Equals(signedCopyPath, normalizedPath, StringComparison.OrdinalIgnoreCase))
        {
            return signedCopyPath;
        }

        // The copy itself is gone, so only the stored path is updated. A manifest that is still on
        // disk is moved anyway.
        if (!File.Exists(signedCopyPath))
        {
            MoveAdjacentManifestToPrivateStore(signedCopyPath, normalizedPath, document);
            return normalizedPath;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(normalizedPath)!);
        // The normalized name may already be in use, so the file can land on a numbered variant.
        // That actual target is what gets returned and stored.
        var targetPath = UniquePath(normalizedPath);
        File.Move(signedCopyPath, targetPath);
        // The manifest is found by the old copy path, but its private path is built from the path
        // the copy actually moved to.
        MoveAdjacentManifestToPrivateStore(signedCopyPath, targetPath, document);
        // Pruning stops at signedRoot, so the root folder itself is never removed here.
        TryDeleteEmptyParents(Path.GetDirectoryName(signedCopyPath), signedRoot);
        return targetPath;
    }

    /// <summary>
    /// The manifest is the copy's path plus ".lanbevia.json". It moves to the path that the store's
    /// path policy builds for the document and signing time. When SignedAt is null, UpdatedAt is
    /// used as the time. UniquePath keeps an existing manifest there from being overwritten.
    /// </summary>
    private void MoveAdjacentManifestToPrivateStore(
        string oldSignedCopyPath,
        string newSignedCopyPath,
        LANBEVIADocument document)
    {
        var oldManifestPath = oldSignedCopyPath + ".lanbevia.json";
        if (!File.Exists(oldManifestPath))
        {
            return;
        }

        var signedAt = document.SignedAt ?? document.UpdatedAt;
        var privateManifestPath = _store.Paths.CreateSignatureManifestPath(document, signedAt, newSignedCopyPath);
        Directory.CreateDirectory(Path.GetDirectoryName(privateManifestPath)!);
        File.Move(oldManifestPath, UniquePath(privateManifestPath));
    }

    /// <summary>
    /// Prefers the recorded working-copy path when that file exists, then the path the store
    /// derives from Id and OriginalFileName. If neither exists, the recorded value is returned as
    /// it was.
    /// </summary>
    private string NormalizeWorkingCopyPath(LANBEVIADocument document)
    {
        if (File.Exists(document.WorkingCopyPath))
        {
            return document.WorkingCopyPath;
        }

        var expectedPath = _store.Paths.CreateWorkingCopyPath(document.Id, document.OriginalFileName);
        if (File.Exists(expectedPath))
        {
            return expectedPath;
        }

        if (!string.IsNullOrWhiteSpace(document.WorkingCopyPath) && File.Exists(document.WorkingCopyPath))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(expectedPath)!);
            File.Copy(document.WorkingCopyPath, expectedPath, true);
            return expectedPath;
        }

        return document.WorkingCopyPath;
    }

    /// <summary>
    /// Each document is replaced by a `with` copy that carries the resolved path. The result is
    /// materialised at once, so the file checks run here and not on later enumeration.
    /// </summary>
    private LANBEVIADocument[] NormalizeWorkingCopyPaths(IEnumerable<LANBEVIADocument> documents) =>
        documents
            .Select(document => document with
            {
                WorkingCopyPath = NormalizeWorkingCopyPath(document)
            })
            .ToArray();

    /// <summary>
    /// Advances recurring documents that are ReadyToSign and have confirmations. When every area
    /// required on the work date's weekday is confirmed, the document finds its next date: from
    /// RecurrenceWeekdayMask without a schedule, otherwise from CalendarSchedulePolicy. If that
    /// date has the same StartOfWeek value, the document stays ReadyToSign with the new date.
    /// Otherwise it becomes Signed and keeps its date. For example, with Tuesday and Thursday
    /// enabled, a confirmed Tuesday moves on to Thursday.
    /// </summary>
    private static LANBEVIADocument[] RepairRecurringProgress(IEnumerable<LANBEVIADocument> documents) =>
        documents
            .Select(document =>
            {
                if (!document.RecurrenceEnabled ||
                    document.Status != DocumentStatus.ReadyToSign ||
                    document.Confirmations.Count == 0)
                {
                    return document;
                }

                var workDate = ParseWorkDate(document.RecurrenceWorkDate);
                if (workDate is null)
                {
                    return document;
                }

                // The cast gives DayOfWeek numbering, from Sunday as 0 to Saturday as 6.
                var requiredAreaIds = RecurringAreaIdsForDay(document, (int)workDate.Value.DayOfWeek);
                // A day with no required areas leaves the document unchanged rather than
                // completing it.
                if (requiredAreaIds.Count == 0 ||
                    requiredAreaIds.Any(areaId => !RequiredAreaIsConfirmed(
                        document,
                        document.Confirmations,
                        requiredAreaIds,
                        areaId)))
                {
                    return document;
                }

                var nextDate = document.RecurrenceSchedule is null
                    ? (DateOnly?)NextScheduledDate(workDate.Value, document.RecurrenceWeekdayMask)
                    : CalendarSchedulePolicy.NextDate(document.RecurrenceSchedule, workDate.Value);
                // A null next date counts as another window, so the document is marked Signed.
                var nextInSameWindow = nextDate.HasValue && StartOfWeek(workDate.Value) == StartOfWeek(nextDate.Value);
                return document with
                {
                    Status = nextInSameWindow
                        ? DocumentStatus.ReadyToSign
                        : DocumentStatus.Signed,
                    RecurrenceWorkDate = nextInSameWindow
                        ? nextDate!.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                        : document.RecurrenceWorkDate,
                    UpdatedAt = DateTimeOffset.UtcNow
                };
            })
            .ToArray();

    /// <summary>
    /// Recognises three relative layouts and rebuilds each as root/group/yyyy/month-folder/rest.
    /// The month folder name comes from LANBEVIAPathPolicy.MonthFolderName. The root is signedRoot
    /// when its last segment is "LANBEVIA", and signedRoot/LANBEVIA otherwise. It returns false,
    /// with an empty path, for any other shape.
    /// </summary>
    private static bool TryBuildNormalizedSignedPath(
        string signedRoot,
        string[] parts,
        out string normalizedPath)
    {
        normalizedPath = "";
        var root = string.Equals(
            Path.GetFileName(signedRoot.TrimEnd(Path.DirectorySeparatorChar)),
            "LANBEVIA",
            StringComparison.OrdinalIgnoreCase)
            ? signedRoot
            : Path.Combine(signedRoot, "LANBEVIA");

        // A leading "LANBEVIA" segment is dropped only when at least four segments remain, so the
        // layout checks below see paths relative to the LANBEVIA root.
        if (parts.Length >= 5 &&
            string.Equals(parts[0], "LANBEVIA", StringComparison.OrdinalIgnoreCase))
        {
            parts = parts.Skip(1).ToArray();
        }
        // From here on, every layout builds its result from the LANBEVIA root and not from the
        // folder the caller passed in.
        signedRoot = root;

        // Layout group/yyyy/MM…/file: only the first two characters of the third segment are read
        // as the month, so "03" and "03-anything" both qualify. That segment is then replaced by
        // the policy's month folder name. The year range keeps the DateTimeOffset constructor from
        // throwing.
        if (parts.Length >= 4 &&
            parts[1].Length == 4 &&
            int.TryParse(parts[1], out var year) &&
            year is >= 1 and <= 9999 &&
            parts[2].Length >= 2 &&
            int.TryParse(parts[2][..2], out var month) &&
            month is >= 1 and <= 12)
        {
            parts[2] = LANBEVIAPathPolicy.MonthFolderName(new DateTimeOffset(year, month, 1, 0, 0, 0, TimeSpan.Zero));
            normalizedPath = Path.Combine(new[] { signedRoot }.Concat(parts).ToArray());
            return true;
        }

        // Layout yyyy-MM-dd/group/file…: the date segment is dropped, and its year and month
        // become folders under the group.
        if (parts.Length >= 3 &&
            DateTime.TryParseExact(
                parts[0],
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var weekDate))
        {
            normalizedPath = Path.Combine(new[]
            {
                signedRoot,
                parts[1],
                weekDate.ToString("yyyy"),
                LANBEVIAPathPolicy.MonthFolderName(weekDate)
            }.Concat(parts.Skip(2)).ToArray());
            return true;
        }

        // Layout group/yyyy-MM-dd/file…: the same rebuild, with the group taken from the first
        // segment and the date from the second.
        if (parts.Length >= 3 &&
            DateTime.TryParseExact(
                parts[1],
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var workDate))
        {
            normalizedPath = Path.Combine(new[]
            {
                signedRoot,
                parts[0],
                workDate.ToString("yyyy"),
                LANBEVIAPathPolicy.MonthFolderName(workDate)
            }.Concat(parts.Skip(2)).ToArray());
            return true;
        }

        return false;
    }

    /// <summary>
    /// Walks upward, deleting each folder that exists and is empty. It stops at stopAt, which it
    /// never deletes, and at the first folder that is missing, not empty or blank. The stop test
    /// compares text without case and ignores trailing separators.
    /// </summary>
    private static void TryDeleteEmptyParents(string? folder, string stopAt)
    {
        while (!string.IsNullOrWhiteSpace(folder) &&
               !string.Equals(
                   folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                   stopAt.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                   StringComparison.OrdinalIgnoreCase) &&
               Directory.Exists(folder) &&
               !Directory.EnumerateFileSystemEntries(folder).Any())
        {
            var parent = Path.GetDirectoryName(folder);
            Directory.Delete(folder);
            folder = parent;
        }
    }

    /// <summary>
    /// Builds the signed copy's path. A received file name is used without its directory part.
    /// Without one, a recurring document is named from the start of its work week, as
    /// yyyyMMdd-week-name.ext, with the work date falling back to the signing date. A one-off
    /// document is named from the signing time as yyyyMMdd-HHmmss-name.ext.
    /// </summary>
    internal static string CreateSignedPath(
        string signedFolder,
        LANBEVIADocument document,
        DateTimeOffset signedAt,
        string? receivedFileName = null)
    {
        var sanitizedName = Path.GetFileNameWithoutExtension(document.OriginalFileName);
        var extension = document.OriginalExtension;
        var baseName = LANBEVIAPathPolicy.SanitizePathSegment(sanitizedName);
        var workDate = ParseWorkDate(document.RecurrenceWorkDate) ?? DateOnly.FromDateTime(signedAt.Date);
        var fileName = receivedFileName is null
            ? document.RecurrenceEnabled
                ? $"{StartOfWeek(workDate):yyyyMMdd}-week-{baseName}{extension}"
                : $"{signedAt:yyyyMMdd-HHmmss}-{baseName}{extension}"
            : Path.GetFileName(receivedFileName);

        // A recurring document whose current copy already carries that week name, or a numbered
        // variant of it, in the same folder keeps that path. This way, later signings in the same
        // week go to the same copy.
        if (document.RecurrenceEnabled &&
            !string.IsNullOrWhiteSpace(document.SignedCopyPath) &&
            IsCopyNamedFor(document.SignedCopyPath, signedFolder, fileName, acceptExactName: true))
        {
            return document.SignedCopyPath;
        }

        return Path.Combine(signedFolder, fileName);
    }

    /// <summary>
    /// True when the copy sits in the folder with the file name's extension and is named either
    /// that name (when acceptExactName) or that name with a positive numeric suffix from UniquePath.
    /// </summary>
    private static bool IsCopyNamedFor(string copyPath, string folder, string fileName, bool acceptExactName)
    {
        // Both sides go through GetFullPath, so relative and absolute forms of the same folder
        // compare equal.
        if (!string.Equals(
                Path.GetDirectoryName(Path.GetFullPath(copyPath)),
                Path.GetFullPath(folder),
                StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(
                Path.GetExtension(copyPath),
                Path.GetExtension(fileName),
                StringComparison.OrdinalIgnoreCase))
            return false;
        var existingName = Path.GetFileNameWithoutExtension(copyPath);
        var expectedName = Path.GetFileNameWithoutExtension(fileName);
        // && binds tighter than ||, so an exact name counts only when acceptExactName is set. A
        // numbered name such as "base-2" counts either way, while "base-0" and "base-x" do not.
        return acceptExactName && string.Equals(existingName, expectedName, StringComparison.OrdinalIgnoreCase) ||
            existingName.StartsWith(expectedName + "-", StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(existingName[(expectedName.Length + 1)..], out var suffix) &&
            suffix > 0;
    }

    /// <summary>
    /// Returns the canonical path when nothing exists there. For a recurring document whose own
    /// signed copy is at that path, the path is reused when the FileSha256 result matches
    /// SignedPayloadHash, ignoring case. Any other existing entry leads to a numbered path, so an
    /// unrelated or changed file is not overwritten.
    /// </summary>
    public static string CreateSigningWritePath(
        string signedFolder,
        LANBEVIADocument document,
        DateTimeOffset signedAt,
        string? receivedFileName = null)
    {
        var canonicalPath = CreateSignedPath(
            signedFolder,
            document,
            signedAt,
            receivedFileName);
        if (!File.Exists(canonicalPath) && !Directory.Exists(canonicalPath))
        {
            return canonicalPath;
        }

        if (document.RecurrenceEnabled &&
            !string.IsNullOrWhiteSpace(document.SignedCopyPath) &&
            string.Equals(
                Path.GetFullPath(document.SignedCopyPath),
                Path.GetFullPath(canonicalPath),
                StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(document.SignedPayloadHash) &&
            string.Equals(
                FileSha256(canonicalPath),
                document.SignedPayloadHash,
                StringComparison.OrdinalIgnoreCase))
        {
            return canonicalPath;
        }

        return UniquePath(canonicalPath);
    }

    /// <summary>
    /// Stamps only documents whose original extension is .pdf. Confirmations are validated first,
    /// and a validation exception ends in the catch block with false. The stamp goes to a temporary
    /// file that then replaces the signed copy. Where verification applies, a snapshot taken before
    /// stamping is compared with the result. The temporary file and the snapshot are deleted on
    /// every path.
    /// </summary>
    public static bool TryStampSignedPdf(
        string signedCopyPath,
        LANBEVIADocument document,
        SignatureConfirmation confirmation,
        DateTimeOffset signedAt,
        bool appendAuditPage = false,
        bool forceSkiaRenderer = false)
    {
        // Cleared on entry so a message from an earlier call cannot be reported for this one.
        _lastPdfStampError = "";
        if (!string.Equals(document.OriginalExtension, ".pdf", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            SignatureOutputValidation.Validate(document, ConfirmationsToStamp(document, confirmation));
            // Android can expose the staged local upload through the Downloads provider,
            // where an exact second open/copy is not a reliable local file contract.
            var requiresSourceVerification =
                IsLikelyPdfFile(signedCopyPath) && !OperatingSystem.IsAndroid();
            var verifyVisualStamp = RequiresVisualPdfStampVerification();
            var sourcePath = requiresSourceVerification
                ? CreateTemporaryPdfPath(signedCopyPath)
                : "";
            if (requiresSourceVerification)
            {
                // The snapshot has to be taken before the copy is replaced, because verification
                // compares against the unstamped bytes.
                File.Copy(signedCopyPath, sourcePath, true);
            }

            var temporaryPath = CreateTemporaryPdfPath(signedCopyPath);
            try
            {
                StampOriginalPdfWithOverlay(
                    signedCopyPath,
                    temporaryPath,
                    document,
                    confirmation,
                    signedAt,
                    appendAuditPage);

                // Verification runs after the replacement, so a failed check returns false with
                // the stamped file already in place.
                ReplaceStampedPdf(temporaryPath, signedCopyPath);
                if (requiresSourceVerification &&
                    (!VerifyStampedPdfFileWritten(sourcePath, signedCopyPath) ||
                     (verifyVisualStamp &&
                      !VerifyVisualStampApplied(sourcePath, signedCopyPath, document, confirmation, signedAt))))
                {
                    return false;
                }
                return true;
            }
            finally
            {
                TryDeleteFile(temporaryPath);
                TryDeleteFile(sourcePath);
            }
        }
        catch (Exception ex)
        {
            // A message already set during stamping takes precedence over the exception text.
            if (string.IsNullOrWhiteSpace(_lastPdfStampError))
            {
                _lastPdfStampError = ex.GetType().Name + ": " + ex.Message;
            }
            return false;
        }
    }

    /// <summary>
    /// The conditional operator binds looser than ||, so any mobile or browser platform yields
    /// false. Otherwise the result is true only on Windows, macOS or Linux.
    /// </summary>
    private static bool RequiresVisualPdfStampVerification() =>
        OperatingSystem.IsAndroid() ||
        OperatingSystem.IsIOS() ||
        OperatingSystem.IsTvOS() ||
        OperatingSystem.IsMacCatalyst() ||
        OperatingSystem.IsBrowser()
            ? false
            : OperatingSystem.IsWindows() ||
              OperatingSystem.IsMacOS() ||
              OperatingSystem.IsLinux();

    /// <summary>
    /// Fails when the result is missing, empty or byte-identical to the snapshot, when PdfSharp
    /// cannot open it, or when it has no pages. On Android it passes once the size is non-zero.
    /// Without a snapshot, the byte comparison is skipped. Any exception counts as failure.
    /// </summary>
    private static bool VerifyStampedPdfFileWritten(string beforePath, string afterPath)
    {
        try
        {
            if (!File.Exists(afterPath))
            {
                return false;
            }
            var fileInfo = new FileInfo(afterPath);
            if (fileInfo.Length == 0)
            {
                return false;
            }
            if (OperatingSystem.IsAndroid())
            {
                // Downloads providers can expose the new document size after the
                // rendered pages become readable. Android defers this exact-file
                // read-back because a provider can make two opens in one stream
                // transaction incoherent even after the write completed.
                return true;
            }
            if (File.Exists(beforePath))
            {
                var before = File.ReadAllBytes(beforePath);
                var after = File.ReadAllBytes(afterPath);
                if (after.SequenceEqual(before))
                {
                    return false;
                }
            }
            using var document = PdfReader.Open(afterPath, PdfDocumentOpenMode.ReadOnly);
            return document.PageCount > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Outside Android, the temporary file's bytes are copied over the existing path and the
    /// temporary file is removed. On Android, the path is deleted and the temporary file is moved
    /// onto it.
    /// </summary>
    private static void ReplaceStampedPdf(string tempPath, string signedCopyPath)
    {
        if (OperatingSystem.IsAndroid())
        {
            // Android providers can accept multiple streams but happily commit
            // a different one than this ParcelFileDescriptor. Replace the path
            // instead of opening the monitored file for an in-place truncating write.
            TryDeleteFile(signedCopyPath);
            File.Move(tempPath, signedCopyPath);
            return;
        }

        File.Copy(tempPath, signedCopyPath, true);
        TryDeleteFile(tempPath);
    }

    /// <summary>
    /// Installs the shared resolver only when none is set yet. The lock makes the null check and
    /// the assignment a single step across threads.
    /// </summary>
    public static void EnsurePdfSharpFontResolver()
    {
        lock (PdfFontGate)
        {
            // PdfSharp requires this process-wide resolver before any page is
            // created, including while indexing an existing form for autofill.
            GlobalFontSettings.FontResolver ??= GarriLinPdfFontResolver.Instance;
        }
    }

    /// <summary>
    /// Collects each distinct area expected to show a stamp value. Each page those areas touch is
    /// rendered before and after with the same arguments. Every area must then show at least its
    /// kind's minimum of changed pixels. No such areas, a page out of range, a failed decode, a
    /// size mismatch or any exception all give false.
    /// </summary>
    private static bool VerifyVisualStampApplied(
        string beforePath,
        string afterPath,
        LANBEVIADocument document,
        SignatureConfirmation activeConfirmation,
        DateTimeOffset signedAt)
    {
        try
        {
            var stampedAreas = ConfirmationsToStamp(document, activeConfirmation)
                .SelectMany(confirmation =>
                {
                    var area = document.Areas.FirstOrDefault(candidate => candidate.Id == confirmation.AreaId);
                    return AreasToStampForConfirmation(document, confirmation, area)
                        .Where(candidate => AreaHasVisibleStampValue(candidate, confirmation, signedAt));
                })
                .GroupBy(area => area.Id)
                .Select(group => group.First())
                .ToArray();
            if (stampedAreas.Length == 0)
            {
                return false;
            }

            using var before = UglyToad.PdfPig.PdfDocument.Open(beforePath, SkiaRenderingParsingOptions.Instance);
            using var after = UglyToad.PdfPig.PdfDocument.Open(afterPath, SkiaRenderingParsingOptions.Instance);
            before.AddSkiaPageFactory();
            after.AddSkiaPageFactory();
            foreach (var pageGroup in stampedAreas.GroupBy(area => area.PageNumber))
            {
                if (pageGroup.Key < 1 || pageGroup.Key > before.NumberOfPages || pageGroup.Key > after.NumberOfPages)
                {
                    return false;
                }
                using var beforeImage = before.GetPageAsPng(pageGroup.Key, 1.7f, 144);
                using var afterImage = after.GetPageAsPng(pageGroup.Key, 1.7f, 144);
                using var beforeBitmap = SKBitmap.Decode(beforeImage.ToArray());
                using var afterBitmap = SKBitmap.Decode(afterImage.ToArray());
                if (beforeBitmap is null ||
                    afterBitmap is null ||
                    beforeBitmap.Width != afterBitmap.Width ||
                    beforeBitmap.Height != afterBitmap.Height)
                {
                    return false;
                }
                foreach (var area in pageGroup)
                {
                    if (CountChangedPixels(beforeBitmap, afterBitmap, area) < MinimumChangedPixels(area))
                    {
                        return false;
                    }
                }
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Says whether the stamp should leave visible marks in the area. A signature area needs an
    /// image or a signer name. A Done area counts only when it is the confirmation's own area or
    /// one of its checked areas. Unknown kinds never count.
    /// </summary>
    private static bool AreaHasVisibleStampValue(
        SignatureArea area,
        SignatureConfirmation confirmation,
        DateTimeOffset signedAt) =>
        area.Kind switch
        {
            SignatureAreaKind.Signature =>
                !string.IsNullOrWhiteSpace(confirmation.SignatureImageBase64) ||
                !string.IsNullOrWhiteSpace(confirmation.SignerName),
            SignatureAreaKind.Name => !string.IsNullOrWhiteSpace(confirmation.SignerName),
            SignatureAreaKind.Date => !string.IsNullOrWhiteSpace(DisplayDate(confirmation, signedAt)),
            SignatureAreaKind.Text => !string.IsNullOrWhiteSpace(confirmation.DisplayText),
            SignatureAreaKind.Done => confirmation.AreaId == area.Id ||
                                      confirmation.CheckedAreaIds.Contains(area.Id),
            _ => false,
        };

    /// <summary>
    /// Area coordinates are fractions of the page and are scaled to the bitmap. For example, X 0.5
    /// with Width 0.1 on a 1000-pixel width gives columns 500 to 599. The clamps keep the box
    /// inside the bitmap and at least one pixel wide and tall, even for a zero-size area.
    /// </summary>
    private static int CountChangedPixels(SKBitmap before, SKBitmap after, SignatureArea area)
    {
        var left = Math.Clamp((int)Math.Floor(area.X * before.Width), 0, before.Width - 1);
        var top = Math.Clamp((int)Math.Floor(area.Y * before.Height), 0, before.Height - 1);
        var right = Math.Clamp((int)Math.Ceiling((area.X + area.Width) * before.Width), left + 1, before.Width);
        var bottom = Math.Clamp((int)Math.Ceiling((area.Y + area.Height) * before.Height), top + 1, before.Height);
        var changed = 0;
        for (var y = top; y < bottom; y++)
        {
            for (var x = left; x < right; x++)
            {
                if (PixelChanged(before.GetPixel(x, y), after.GetPixel(x, y)))
                {
                    changed++;
                }
            }
        }
        return changed;
    }

    /// <summary>
    /// One channel past its threshold is enough. White (255) against grey 230 differs by 25 and
    /// does not count, while against 200 it differs by 55 and does.
    /// </summary>
    private static bool PixelChanged(SKColor before, SKColor after) =>
        Math.Abs(before.Alpha - after.Alpha) > 16 ||
        Math.Abs(before.Red - after.Red) > 28 ||
        Math.Abs(before.Green - after.Green) > 28 ||
        Math.Abs(before.Blue - after.Blue) > 28;

    /// <summary>
    /// A Signature area needs 80 changed pixels, Done 18 and Text 16. Name, Date and any other kind
    /// need 10.
    /// </summary>
    private static int MinimumChangedPixels(SignatureArea area) =>
        area.Kind switch
        {
            SignatureAreaKind.Signature => 80,
            SignatureAreaKind.Done => 18,
            SignatureAreaKind.Text => 16,
            _ => 10,
        };

    /// <summary>
    /// Looks up each confirmation's own area, which may be null, and draws every area that
    /// AreasToStampForConfirmation returns for it. Areas on other pages are skipped, so one call
    /// covers exactly one page.
    /// </summary>
    private static void DrawPageConfirmationsSkia(
        SKCanvas canvas,
        float pageWidth,
        float pageHeight,
        LANBEVIADocument document,
        IReadOnlyList<SignatureConfirmation> confirmationsToStamp,
        int pageNumber,
        DateTimeOffset signedAt,
        SKTypeface typeface)
    {
        foreach (var confirmation in confirmationsToStamp)
        {
            var area = document.Areas.FirstOrDefault(candidate => candidate.Id == confirmation.AreaId);
            foreach (var stampArea in AreasToStampForConfirmation(document, confirmation, area)
                .Where(candidate => candidate.PageNumber == pageNumber))
            {
                DrawConfirmationAreaSkia(
                    canvas,
                    pageWidth,
                    pageHeight,
                    document,
                    stampArea,
                    confirmation,
                    signedAt,
                    typeface);
            }
        }
    }
}
