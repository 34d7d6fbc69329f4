/*
 * Helpers for the document workflow service, grouped by concern: turning signature images into PDF
 * ink, drawing stamp graphics and wrapped text, splitting a signature box into name and ink areas,
 * and parsing ink colors. The file side hashes files, builds temporary and duplicate file names,
 * and writes a per-signature JSON manifest plus an appended audit line. Store mutations (document
 * deletion, department tile color and icon) first check `_store.HasAssetOwnership` and, if it is
 * missing, re-issue themselves through `WithAssetOwnershipAsync` with the same arguments. The
 * department setters also take a semaphore keyed by the database's full path around their
 * load-modify-save cycle.
 */
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using SkiaSharp;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PdfDocument = PdfSharp.Pdf.PdfDocument;

namespace LANBEVIA.Core.Services;

public sealed partial class DocumentWorkflowService
{
    /// <summary>
    /// Redraws the signature as filled squares in the chosen ink color rather than embedding the
    /// bitmap. It returns false when decoding fails, the image is rejected, no ink bounds are
    /// found, no block had ink, or anything throws, so a false result means nothing usable was
    /// drawn.
    /// </summary>
    private static bool DrawSignatureImageAsInk(XGraphics graphics, XRect rect, byte[] imageBytes, XColor inkColor)
    {
        try
        {
            using var image = SKBitmap.Decode(imageBytes);
            if (image is null || !LooksLikeRealSignatureInk(image) || !TryFindSignatureInkBounds(image, out SKRectI bounds))
            {
                return false;
            }

            int minX = bounds.Left;
            int minY = bounds.Top;
            // SKRectI's Right and Bottom are exclusive, so the inclusive maxima are one less and
            // the loops below run up to and including them.
            int maxX = bounds.Right - 1;
            int maxY = bounds.Bottom - 1;

            int sourceWidth = bounds.Width;
            int sourceHeight = bounds.Height;
            // Uniform fit-and-center: bounds 600x120 into a 200x50 rect give scale min(0.333,
            // 0.417) = 0.333, a 200x40 drawing, and a 5-point vertical offset.
            double scale = Math.Min(rect.Width / sourceWidth, rect.Height / sourceHeight);
            double drawWidth = sourceWidth * scale;
            double drawHeight = sourceHeight * scale;
            double originX = rect.X + (rect.Width - drawWidth) / 2;
            double originY = rect.Y + (rect.Height - drawHeight) / 2;
            // Caps the grid near 240 blocks across and 80 down: for 600x120 bounds, max(2.5, 1.5)
            // rounds up to a 3-pixel block; small images keep 1-pixel blocks.
            int blockSize = Math.Max(1, (int)Math.Ceiling(Math.Max(sourceWidth / 240d, sourceHeight / 80d)));

            var brush = new XSolidBrush(inkColor);
            int drawnBlocks = 0;
            for (int y = minY; y <= maxY; y += blockSize)
            {
                for (int x = minX; x <= maxX; x += blockSize)
                {
                    if (BlockHasInk(image, x, y, blockSize))
                    {
                        // Each ink block becomes one rectangle at least 0.8 points wide and tall,
                        // so heavy downscaling still leaves visible strokes.
                        graphics.DrawRectangle(
                            brush,
                            originX + (x - minX) * scale,
                            originY + (y - minY) * scale,
                            Math.Max(0.8, blockSize * scale),
                            Math.Max(0.8, blockSize * scale));
                        drawnBlocks++;
                    }
                }
            }

            return drawnBlocks > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Scans one block and stops at the first ink pixel. The end coordinates are clamped to the
    /// bitmap, so blocks on the right or bottom edge may be partial.
    /// </summary>
    private static bool BlockHasInk(SKBitmap image, int startX, int startY, int size)
    {
        int endX = Math.Min(image.Width, startX + size);
        int endY = Math.Min(image.Height, startY + size);
        for (int y = startY; y < endY; y++)
        {
            for (int x = startX; x < endX; x++)
            {
                SKColor pixel = image.GetPixel(x, y);
                if (IsSignatureInkPixel(pixel.Alpha, pixel.Red, pixel.Green, pixel.Blue))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Produces JPEG bytes for embedding in a PDF, or null if decoding fails, the ink check rejects
    /// the image, or anything throws.
    /// </summary>
    private static byte[]? PrepareSignatureImageForPdf(byte[] imageBytes)
    {
        try
        {
            using var source = SKBitmap.Decode(imageBytes);
            if (source is null || !LooksLikeRealSignatureInk(source))
            {
                return null;
            }

            // JPEG has no alpha channel, so the source is painted over opaque white first and
            // transparent areas end up white instead of undefined.
            using var background = new SKBitmap(source.Width, source.Height, false);
            using (var canvas = new SKCanvas(background))
            {
                canvas.Clear(SKColors.White);
                canvas.DrawBitmap(source, 0, 0);
            }

            using SKData encoded = background.Encode(SKEncodedImageFormat.Jpeg, 95);
            return encoded.ToArray();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Draws a green check mark inside the largest centered square that fits the rect.
    /// </summary>
    private static void DrawDoneCheck(XGraphics graphics, XRect rect)
    {
        double size = Math.Min(rect.Width, rect.Height);
        var checkRect = new XRect(
            rect.X + (rect.Width - size) / 2,
            rect.Y + (rect.Height - size) / 2,
            size,
            size);
        // Stroke and padding scale with the square but never fall below 2: for size 20 the pen is
        // 2.2 wide, padding is 2.4, and the inner box is 15.2.
        var pen = new XPen(XColor.FromArgb(0xFF, 0x16, 0xA3, 0x4A), Math.Max(2, size * .11))
        {
            LineCap = XLineCap.Round,
            LineJoin = XLineJoin.Round
        };
        double padding = Math.Max(2, size * .12);
        XRect inner = Inset(checkRect, padding);
        // The two strokes run from a point left of center down to the lower middle, then up to the
        // upper right, all as fractions of the inner box.
        graphics.DrawLine(pen, inner.Left + inner.Width * .12, inner.Top + inner.Height * .55, inner.Left + inner.Width * .4, inner.Top + inner.Height * .8);
        graphics.DrawLine(pen, inner.Left + inner.Width * .4, inner.Top + inner.Height * .8, inner.Left + inner.Width * .88, inner.Top + inner.Height * .2);
    }

    /// <summary>
    /// Greedy word wrap on spaces only. Whole lines are drawn top-down in black, and text stops at
    /// the first line that would cross the rect's bottom, so the rest is dropped without notice.
    /// </summary>
    private static void DrawWrappedText(XGraphics graphics, string text, XFont font, XRect rect)
    {
        string[] words = text.Split([' '], StringSplitOptions.RemoveEmptyEntries);
        double lineHeight = font.GetHeight() + 1;
        double y = rect.Y;
        string line = "";

        foreach (string word in words)
        {
            string candidate = string.IsNullOrWhiteSpace(line) ? word : $"{line} {word}";
            // A single word wider than the rect never fits, so it is placed alone on its own line
            // and drawn at full width.
            if (graphics.MeasureString(candidate, font).Width <= rect.Width)
            {
                line = candidate;
                continue;
            }

            if (!string.IsNullOrWhiteSpace(line))
            {
                if (y + lineHeight > rect.Bottom)
                {
                    return;
                }

                graphics.DrawString(line, font, XBrushes.Black, new XRect(rect.X, y, rect.Width, lineHeight), XStringFormats.TopLeft);
                y += lineHeight;
            }

            line = word;
        }

        // The pending last line is drawn only if it still fits vertically; empty or all-space text
        // draws nothing.
        if (!string.IsNullOrWhiteSpace(line) && y + lineHeight <= rect.Bottom)
        {
            graphics.DrawString(line, font, XBrushes.Black, new XRect(rect.X, y, rect.Width, lineHeight), XStringFormats.TopLeft);
        }
    }

    /// <summary>
    /// Shrinks the rect by the value on every side. Width and height never go below 1, although the
    /// origin still moves by the full value.
    /// </summary>
    private static XRect Inset(XRect rect, double value)
    {
        double width = Math.Max(1, rect.Width - value * 2);
        double height = Math.Max(1, rect.Height - value * 2);
        return new XRect(rect.X + value, rect.Y + value, width, height);
    }

    private static XRect SignatureNameRect(XRect rect)
    {
        double height = SignatureNameHeight(rect.Height);
        return new XRect(rect.X, rect.Y, rect.Width, Math.Min(rect.Height, height));
    }

    /// <summary>
    /// Without a signer name the whole rect is ink. Otherwise ink starts below the name strip, and
    /// both Min(height - 1) and Max(1) keep at least one unit of ink height.
    /// </summary>
    private static XRect SignatureInkRect(XRect rect, bool hasSignerName)
    {
        if (!hasSignerName)
        {
            return rect;
        }

        double nameHeight = SignatureNameHeight(rect.Height);
        double inkTop = rect.Y + Math.Min(rect.Height - 1, nameHeight);
        return new XRect(rect.X, inkTop, rect.Width, Math.Max(1, rect.Bottom - inkTop));
    }

    /// <summary>
    /// The name strip is 26% of the box, kept between 9 and 15 points, but never more than 42% of
    /// the box. Height 40 gives 10.4; height 20 clamps to 9, which the 42% cap lowers to 8.4.
    /// </summary>
    private static double SignatureNameHeight(double height)
    {
        return Math.Min(height * 0.42, Math.Clamp(height * 0.26, 9, 15));
    }

    /// <summary>
    /// Accepts only exactly "#RRGGBB" hex, returned in upper case; null, short forms or names fall
    /// back to black. The color converters below depend on this fixed shape for their substring
    /// positions.
    /// </summary>
    private static string NormalizeSignatureInkColor(string color)
    {
        string value = (color ?? string.Empty).Trim();
        if (value.Length == 7 && value[0] == '#' && value.Skip(1).All(Uri.IsHexDigit))
        {
            return value.ToUpperInvariant();
        }

        return "#000000";
    }

    /// <summary>
    /// Parses the normalized hex pairs into an opaque Skia color.
    /// </summary>
    private static SKColor SignatureInkSkiaColor(LANBEVIADocument document)
    {
        string color = NormalizeSignatureInkColor(document.SignatureInkColor);
        return new SKColor(
            Convert.ToByte(color.Substring(1, 2), 16),
            Convert.ToByte(color.Substring(3, 2), 16),
            Convert.ToByte(color.Substring(5, 2), 16));
    }

    /// <summary>
    /// Same parsing as the Skia variant, producing a fully opaque PDFsharp color.
    /// </summary>
    private static XColor SignatureInkXColor(LANBEVIADocument document)
    {
        string color = NormalizeSignatureInkColor(document.SignatureInkColor);
        return XColor.FromArgb(
            0xFF,
            Convert.ToByte(color.Substring(1, 2), 16),
            Convert.ToByte(color.Substring(3, 2), 16),
            Convert.ToByte(color.Substring(5, 2), 16));
    }

    /// <summary>
    /// Any non-blank text the signer typed wins, trimmed; otherwise signedAt is formatted as
    /// year-month-day in its own offset.
    /// </summary>
    private static string DisplayDate(SignatureConfirmation confirmation, DateTimeOffset signedAt)
    {
        if (!string.IsNullOrWhiteSpace(confirmation.DateText))
        {
            return confirmation.DateText.Trim();
        }

        return signedAt.ToString("yyyy-MM-dd");
    }

    /// <summary>
    /// Builds a unique hidden-style name (leading dot plus a random GUID) beside the signed copy,
    /// or in the system temp folder when the path has no directory part.
    /// </summary>
    private static string CreateTemporaryPdfPath(string signedCopyPath)
    {
        string directory = Path.GetDirectoryName(signedCopyPath) ?? "";
        string fileName = Path.GetFileName(signedCopyPath);
        return Path.Combine(string.IsNullOrWhiteSpace(directory) ? Path.GetTempPath() : directory, $".{fileName}.{Guid.NewGuid():N}.tmp");
    }

    /// <summary>
    /// Treats a file as PDF only if its first five bytes are "%PDF-". Missing files, shorter files
    /// and any I/O error give false.
    /// </summary>
    private static bool IsLikelyPdfFile(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return false;
            }

            Span<byte> header = stackalloc byte[5];
            using var stream = File.OpenRead(path);
            return stream.Read(header) == header.Length && header[0] == (byte)'%' && header[1] == (byte)'P' && header[2] == (byte)'D' && header[3] == (byte)'F' && header[4] == (byte)'-';
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Rewrites "Sector", "Sektor" or "Szektor" followed by a positive integer, compared
    /// case-insensitively, as "Department N". For example " sector 12 " becomes "Department 12",
    /// while "Sector 0" or "Sector A" come back trimmed. Blank input is returned as is.
    /// </summary>
    private static string DisplayDepartmentName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        foreach (string prefix in new[] { "Sector", "Sektor", "Szektor" })
        {
            if (value.Trim().StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(value.Trim()[prefix.Length..].Trim(), out int number) &&
                number > 0)
            {
                return $"Department {number}";
            }
        }

        return value.Trim();
    }

    /// <summary>
    /// Picks the first "stem copy N.ext" for N from 2 to 9999 that no existing document uses,
    /// ignoring case, and appends a GUID once all are taken. If "report copy 2.pdf" exists,
    /// "report.pdf" yields "report copy 3.pdf"; ".pdf" has an empty stem and yields "document copy
    /// 2.pdf".
    /// </summary>
    private static string CreateDuplicateFileName(string originalFileName, IEnumerable<LANBEVIADocument> documents)
    {
        string extension = Path.GetExtension(originalFileName);
        string stem = Path.GetFileNameWithoutExtension(originalFileName);
        if (string.IsNullOrWhiteSpace(stem))
        {
            stem = "document";
        }

        var fileNames = documents.Select(document => document.OriginalFileName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        for (int index = 2; index < 10_000; index++)
        {
            string candidate = $"{stem} copy {index}{extension}";
            if (!fileNames.Contains(candidate))
            {
                return candidate;
            }
        }

        return $"{stem} copy {Guid.NewGuid():N}{extension}";
    }

    private async Task WriteSignatureManifestAsync(string signedCopyPath, LANBEVIADocument document, SignatureConfirmation confirmation, DateTimeOffset signedAt, CancellationToken cancellationToken)
    {
        // The manifest is written before the audit line. If serialization or cancellation fails,
        // no audit entry is appended, and File.Create overwrites any existing manifest at that
        // path.
        string manifestPath = _store.Paths.CreateSignatureManifestPath(document, signedAt, signedCopyPath);
        Directory.CreateDirectory(Path.GetDirectoryName(manifestPath)!);
        // Web defaults serialize these property names in camel case. The hashes are empty strings
        // when a file is missing, and the whole confirmation object is embedded.
        var manifest = new
        {
            documentId = document.Id,
            originalFileName = document.OriginalFileName,
            sector = document.Sector,
            areas = document.Areas,
            confirmation,
            signedAt,
            workingCopySha256 = FileSha256(document.WorkingCopyPath),
            signedCopySha256 = FileSha256(signedCopyPath)
        };
        await using FileStream stream = File.Create(manifestPath);
        await JsonSerializer.SerializeAsync(stream, manifest, new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true }, cancellationToken);

        // The eventHash covers the identifying fields joined by "|", with signedAt in round-trip
        // "O" format, so recomputing it needs exactly this order and format.
        var auditEvent = new
        {
            @event = "signed",
            documentId = document.Id,
            originalFileName = document.OriginalFileName,
            sector = document.Sector,
            areaId = confirmation.AreaId,
            signer = confirmation.SignerName,
            signedAt,
            signedFile = Path.GetFileName(signedCopyPath),
            signedSha256 = FileSha256(signedCopyPath),
            eventHash = Sha256Hex($"{document.Id}|{document.OriginalFileName}|{document.Sector}|{confirmation.AreaId}|{confirmation.SignerName}|{signedAt:O}|{Path.GetFileName(signedCopyPath)}")
        };
        string json = JsonSerializer.Serialize(auditEvent, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        Directory.CreateDirectory(Path.GetDirectoryName(_store.Paths.AuditLogPath)!);
        // One compact JSON object per line is appended, so the audit log grows as
        // newline-delimited JSON.
        await File.AppendAllTextAsync(_store.Paths.AuditLogPath, json + Environment.NewLine, cancellationToken);
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the file contents, or an empty string for a blank or missing path.
    /// </summary>
    private static string FileSha256(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return "";
        }

        using FileStream stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    private static bool FilesHaveSameContent(string firstPath, string secondPath)
    {
        if (!File.Exists(firstPath) || !File.Exists(secondPath))
        {
            return false;
        }

        var first = new FileInfo(firstPath);
        var second = new FileInfo(secondPath);
        // Comparing lengths first skips both hashes when sizes differ; when both files exist,
        // neither hash can be the empty missing-file marker.
        return first.Length == second.Length && string.Equals(FileSha256(firstPath), FileSha256(secondPath), StringComparison.OrdinalIgnoreCase);
    }

    private static string Sha256Hex(string value)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    }

    /// <summary>
    /// An area counts as covered if it is the confirmation's own area or appears in its checked
    /// list.
    /// </summary>
    private static bool ConfirmationCoversArea(SignatureConfirmation confirmation, Guid areaId)
    {
        return confirmation.AreaId == areaId || confirmation.CheckedAreaIds.Contains(areaId);
    }

    /// <summary>
    /// True when some confirmation anchored on a required area also covers areaId according to
    /// SignatureFieldCoverage. The required set is rebuilt on every call.
    /// </summary>
    private static bool RequiredAreaIsConfirmed(LANBEVIADocument document, IReadOnlyList<SignatureConfirmation> confirmations, IReadOnlyList<Guid> requiredAreaIds, Guid areaId)
    {
        var requiredAreaSet = requiredAreaIds.ToHashSet();
        return confirmations.Any(confirmation =>
            requiredAreaSet.Contains(confirmation.AreaId)
            && SignatureFieldCoverage.Covers(document, confirmation, areaId));
    }

    /// <summary>
    /// Best-effort removal: blank or missing paths are skipped and any deletion error is swallowed.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return;
        }

        try
        {
            File.Delete(path);
        }
        catch
        {
        }
    }

    /// <summary>Deletes selected documents and LANBEVIA-owned working copies in one store transaction.</summary>
    public async Task<IReadOnlyList<LANBEVIADocument>> DeleteDocumentsAsync(IEnumerable<Guid> documentIds, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(documentIds);
        // Duplicate ids collapse here, so the not-found count check below compares distinct ids
        // with matched rows.
        HashSet<Guid> ids = documentIds.ToHashSet();
        cancellationToken.ThrowIfCancellationRequested();
        if (ids.Count == 0)
        {
            return [];
        }

        if (!_store.HasAssetOwnership) // Serialize the whole read-mutate-publish cycle with local slot/name edits.
        {
            return await WithAssetOwnershipAsync(service => service.DeleteDocumentsAsync(ids, cancellationToken), cancellationToken);
        }

        var data = await _store.LoadAsync(cancellationToken);
        var removed = data.Documents.Where(document => ids.Contains(document.Id)).ToArray();
        // If any id is unknown, the call throws before saving, and neither the store nor any file
        // changes.
        if (removed.Length != ids.Count)
        {
            throw new InvalidOperationException("Document not found.");
        }

        var remaining = data.Documents.Where(document => !ids.Contains(document.Id)).ToArray();
        // A changed filename can make a preserved signed copy share the original working-copy
        // path. Never delete a path still referenced by any surviving row.
        var protectedPaths = data.Documents.Select(document => document.SignedCopyPath)
            .Concat(remaining.SelectMany(document => new[] { document.WorkingCopyPath, document.UnsignedCopyPath }))
            .Select(DeletionPath)
            .Where(path => path is not null)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only working copies of removed rows are deletion candidates, and only if they resolve
        // inside the working folder and no protected path matches. Signed and unsigned copies of
        // removed rows are never deleted here.
        string[] candidates = removed.Select(document => document.WorkingCopyPath)
            .Select(OwnedDeletionPath)
            .Where(path => path is not null && !protectedPaths.Contains(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray()!;
        // The store is saved before any file is touched. A failed save leaves every file in place,
        // and failed file deletes after it are ignored.
        await _store.SaveAsync(
            data with
            {
                Documents = remaining,
                DeletedDocumentIds = data.DeletedDocumentIds.Concat(ids).Distinct().ToArray(),
                SyncQueue = data.SyncQueue.Where(item => !ids.Contains(item.DocumentId)).ToArray()
            },
            cancellationToken);

        foreach (string path in candidates)
        {
            TryDeleteFile(path);
        }

        return removed;
    }

    /// <summary>
    /// Normalizes to a full path for case-insensitive comparison; blank or malformed paths become
    /// null and are left out.
    /// </summary>
    private static string? DeletionPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        try
        {
            return Path.GetFullPath(path);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the full path only for an existing file strictly under the working folder, whose own
    /// entry and every folder up to the root are not reparse points. Otherwise, or on an I/O or
    /// access error, it returns null.
    /// </summary>
    private string? OwnedDeletionPath(string? path)
    {
        string? fullPath = DeletionPath(path);
        string root = Path.GetFullPath(_store.Paths.WorkingFolder)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (fullPath is null ||
            !fullPath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            !File.Exists(fullPath))
        {
            return null;
        }

        try
        {
            if ((File.GetAttributes(fullPath) & FileAttributes.ReparsePoint) != 0)
            {
                return null;
            }

            DirectoryInfo? directory = new(Path.GetDirectoryName(fullPath)!);
            while (directory is not null)
            {
                if ((directory.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    return null;
                }

                // Reaching the root during the upward walk proves the file lies below it, with no
                // link in between.
                if (string.Equals(directory.FullName, root, StringComparison.OrdinalIgnoreCase))
                {
                    return fullPath;
                }

                directory = directory.Parent;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        return null;
    }

    /// <summary>
    /// Removes a directory tree recursively if it exists, ignoring any failure.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
        {
            return;
        }

        try
        {
            Directory.Delete(path, recursive: true);
        }
        catch
        {
        }
    }

    public async Task SetDepartmentTileColorAsync(
        int id,
        string color,
        CancellationToken token = default)
    {
        if (id <= 0) throw new ArgumentOutOfRangeException(nameof(id));
        // The color is normalized before the ownership re-entry, so the forwarded call receives
        // the already-normalized value. An empty result means the override should be cleared.
        string hex = DepartmentTileColorPolicy.Normalize(color);
        if (!_store.HasAssetOwnership)
        {
            await WithAssetOwnershipAsync(service => service.SetDepartmentTileColorAsync(id, hex, token), token);
            return;
        }
        // Signing/naming may use another client instance in-process, not only another process.
        SemaphoreSlim gate = SigningGates.GetOrAdd(
            Path.GetFullPath(_store.Paths.DatabasePath), _ => new(1, 1));
        // The gate is held across load, edit and save so two updates through the same database
        // path cannot overwrite each other's map; finally always releases it.
        await gate.WaitAsync(token);
        try
        {
            var data = RequireDepartment(await _store.LoadAsync(token), id);
            var colors = DepartmentTileColorPolicy.NormalizeMap(data.SectorTileColors)
                .ToDictionary();
            // An empty hex removes this department's entry rather than storing an empty color.
            if (hex.Length == 0) colors.Remove(id);
            else colors[id] = hex;
            await _store.SaveAsync(data with { SectorTileColors = colors }, token);
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task SetDepartmentIconAsync(
        int id,
        DepartmentIconKind icon,
        CancellationToken token = default)
    {
        if (id <= 0) throw new ArgumentOutOfRangeException(nameof(id));
        // Enum.IsDefined rejects integer values cast to DepartmentIconKind that match no named
        // member.
        if (!Enum.IsDefined(icon)) throw new ArgumentOutOfRangeException(nameof(icon));
        if (!_store.HasAssetOwnership)
        {
            await WithAssetOwnershipAsync(service => service.SetDepartmentIconAsync(id, icon, token), token);
            return;
        }
        SemaphoreSlim gate = SigningGates.GetOrAdd(
            Path.GetFullPath(_store.Paths.DatabasePath), _ => new(1, 1));
        await gate.WaitAsync(token);
        try
        {
            var data = RequireDepartment(await _store.LoadAsync(token), id);
            // The icon map is copied, changed and saved through a `with` copy, so the loaded data
            // object is never mutated in place.
            var icons = data.SectorIcons.ToDictionary(); icons[id] = icon;
            await _store.SaveAsync(data with { SectorIcons = icons }, token);
        }
        finally
        {
            gate.Release();
        }
    }

    public Task<IReadOnlyList<int>> CreateSubdepartmentsAsync(int parent, IReadOnlyList<string> labels, CancellationToken token = default)
    {
        // Only the parent id is checked here; the labels go unchecked to CreateDepartmentsAsync.
        if (parent <= 0) throw new ArgumentOutOfRangeException(nameof(parent));
        return CreateDepartmentsAsync(parent, labels, token);
    }
}
