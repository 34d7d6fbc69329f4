/*
 * Opens a side-by-side comparison of a document's unsigned source PDF and its saved signed copy,
 * but only after a delivery receipt matches the signing evidence recorded on the document.
 * OpenAsync checks the receipt and resolves both paths. It confirms the saved file lies under the
 * chosen output folder, hashes both files, compares page geometry with PdfPig and opens a paged
 * preview of each. GetPageAsync then renders one page pair at a time behind a one-slot gate,
 * re-checking the folder and both hashes before every render, so a file altered after opening is
 * reported as "Changed". Optional field cropping and quarter-turn rotation are applied to the
 * rendered PNGs with SkiaSharp, and Cancel stops current and later page requests.
 */
using System.Security.Cryptography;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace LANBEVIA.App.Services;

public sealed class SavedPdfComparisonSession
{
    /// <summary>
    /// One slot, so page requests run one at a time; each holds it while it reopens, rehashes and
    /// renders both files.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Cancelled only by Cancel and never reset, so a cancelled session stays unusable.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly PdfPreviewSession _original, _saved;
    /// <summary>
    /// The original's hash is measured from the file at open; the saved hash is taken from the
    /// receipt, which OpenAsync has already checked against the file.
    /// </summary>
    private readonly string _originalHash, _savedHash;
    /// <summary>
    /// Expected byte length of the saved copy; the original has no stored length, so later checks
    /// compare only its hash.
    /// </summary>
    private readonly long _savedLength;
    private SavedPdfComparisonSession(string originalPath, string savedPath, string root,
        SyncDeliveryReceipt receipt, IReadOnlyList<SignatureArea> fields, string originalHash,
        PdfPreviewSession original, PdfPreviewSession saved)
    { OriginalPath = originalPath; SavedPath = savedPath; OutputRoot = root; Receipt = receipt;
        // The spread copies the areas, so later changes to the caller's list do not change which
        // fields can be focused.
        Fields = [.. fields]; _originalHash = originalHash; _savedHash = receipt.PayloadHash;
        _savedLength = receipt.SizeBytes; _original = original; _saved = saved; }
    public string OriginalPath { get; } public string SavedPath { get; } public string OutputRoot { get; }
    public SyncDeliveryReceipt Receipt { get; } public IReadOnlyList<SignatureArea> Fields { get; }
    public int PageCount => _original.Preview.Pages.Count; public int SavedPageCount => _saved.Preview.Pages.Count;
    public string OriginalSha256 => _originalHash; public string SavedSha256 => _savedHash;
    public static async Task<SavedPdfComparisonSession> OpenAsync(LANBEVIADocument document, string chosenOutputRoot,
        SyncDeliveryReceipt receipt, DocumentPreviewService? preview = null, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        // Every condition must hold, otherwise "Evidence" is thrown before any file is touched:
        // the document is signed, not awaiting delivery and has a queue item. The receipt must
        // name the same document and queue item, be saved, go to "PC" in any case, and have a
        // positive size and a well-formed hash equal to the recorded ones.
        if (document.OutputDeliveryPending || document.SignedAt is null
            || document.LastSignedQueueItemId == Guid.Empty || receipt.DocumentId != document.Id
            || receipt.QueueItemId != document.LastSignedQueueItemId || receipt.OutputSavedAt is null
            || !string.Equals(receipt.Destination, "PC", StringComparison.OrdinalIgnoreCase)
            || receipt.SizeBytes <= 0 || receipt.SizeBytes != document.SignedPayloadSizeBytes
            || !IsHash(receipt.PayloadHash) || !string.Equals(receipt.PayloadHash, document.SignedPayloadHash,
                StringComparison.OrdinalIgnoreCase)) throw new SavedPdfComparisonException("Evidence");
        // Only the original may be a ".pdf.template"; both paths must be fully qualified and are
        // normalized, so the equality test below compares canonical forms.
        var originalPath = FullPdfPath(document.UnsignedCopyPath, true); var savedPath = FullPdfPath(document.SignedCopyPath);
        // Using the same file on both sides would compare a file with itself, so it is rejected as
        // bad evidence.
        if (string.Equals(originalPath, savedPath, PathComparison)) throw new SavedPdfComparisonException("Evidence");
        // The normalized root is kept and checked again before every page.
        var root = VerifyRoot(chosenOutputRoot, savedPath);
        // Both files stay open with read-only sharing until OpenAsync returns, so other readers
        // are allowed but writers are refused while the hashes and geometry are checked.
        await using var originalFile = OpenLocked(originalPath); await using var savedFile = OpenLocked(savedPath);
        // An extension alone does not prove PDF content, so a template's first bytes are checked
        // as well.
        if (originalPath.EndsWith(".pdf.template", StringComparison.OrdinalIgnoreCase)) VerifyTemplateHeader(originalFile);
        // This hash becomes the baseline that every later page request compares against.
        var originalHash = await HashAsync(originalFile, token);
        // The saved file must match the receipt's length and hash, otherwise "Changed" is thrown.
        await VerifyHashAsync(savedFile, receipt.PayloadHash, receipt.SizeBytes, token);
        // PdfPig parses synchronously, so the page-by-page geometry check is moved off the calling
        // thread.
        await Task.Run(() => VerifyGeometry(originalPath, savedPath, token), token);
        // A caller-supplied preview service is reused; otherwise a new one is created.
        var service = preview ?? new DocumentPreviewService(33554432L, null);
        service.ClearCache();
        var original = await service.OpenPagedPreviewAsync(originalPath, token);
        var saved = await service.OpenPagedPreviewAsync(savedPath, token);
        // Cancellation is checked once more after both previews open, so no session is returned
        // for a cancelled request.
        token.ThrowIfCancellationRequested();
        return new SavedPdfComparisonSession(originalPath, savedPath, root, receipt, document.Areas, originalHash,
            original, saved);
    }
    /// <summary>
    /// Page numbers are 1-based and limited to the original's page count. quarterTurns must be 0 to
    /// 3, and fieldId optionally crops both sides to one field on that page.
    /// </summary>
    public async Task<SavedPdfComparisonFrame> GetPageAsync(int number, int quarterTurns = 0, Guid? fieldId = null,
        CancellationToken token = default)
    {
        // Either the caller's token or Cancel stops the request, including while it waits at the
        // gate.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, _lifetime.Token);
        if (number < 1 || number > PageCount) throw new ArgumentOutOfRangeException(nameof(number));
        if (quarterTurns is < 0 or > 3) throw new ArgumentOutOfRangeException(nameof(quarterTurns));
        // Bounds are fractions of the page; the unit rectangle means the whole page with no crop.
        var bounds = new EditorRect(0, 0, 1, 1);
        if (fieldId is { } id)
        {
            // The field must exist on this very page; SingleOrDefault also throws if two fields on
            // the page share the id.
            var field = Fields.SingleOrDefault(f => f.Id == id && f.PageNumber == number)
                ?? throw new ArgumentException("Field is not on the selected page.", nameof(fieldId));
            field.Validate();
            // The field must lie inside the unit page before a margin is added.
            if (field.X + field.Width > 1 || field.Y + field.Height > 1) throw new ArgumentException("Field extends beyond the page.", nameof(fieldId));
            // Example: X .1, W .2, Y .9, H .1 gives left .075, width .325 - .075 = .25, top .875,
            // and height min(1, 1.025) - .875 = .125.
            const double margin = .025;
            var left = Math.Max(0, field.X - margin);
            var top = Math.Max(0, field.Y - margin);
            bounds = new EditorRect(left, top, Math.Min(1, field.X + field.Width + margin) - left,
                Math.Min(1, field.Y + field.Height + margin) - top);
        }
        // After Cancel the linked token is already cancelled, so every later call fails here once
        // its argument checks pass.
        await _gate.WaitAsync(linked.Token);
        try
        {
            // The folder is checked again on each page because it may have moved or vanished since
            // open.
            VerifyRoot(OutputRoot, SavedPath);
            await using var originalFile = OpenLocked(OriginalPath);
            await using var savedFile = OpenLocked(SavedPath);
            // The original is checked by hash only; the saved copy by length first and then hash.
            await VerifyHashAsync(originalFile, _originalHash, null, linked.Token);
            await VerifyHashAsync(savedFile, _savedHash, _savedLength, linked.Token);
            // A range of one page is requested, and Single insists that exactly one page comes
            // back.
            var original = (await _original.GetPagesAsync(number, number, linked.Token)).Single();
            var saved = (await _saved.GetPagesAsync(number, number, linked.Token)).Single();
            // Both renders must be non-empty, equal in pixels and equal in physical size within
            // .01 points, otherwise the pair cannot be overlaid and "Geometry" is thrown.
            if (original.ImageBytes.Length == 0 || saved.ImageBytes.Length == 0
                || original.Width != saved.Width || original.Height != saved.Height
                || Math.Abs(original.PhysicalWidthPoints - saved.PhysicalWidthPoints) > .01
                || Math.Abs(original.PhysicalHeightPoints - saved.PhysicalHeightPoints) > .01)
                throw new SavedPdfComparisonException("Geometry");
            linked.Token.ThrowIfCancellationRequested();
            // Both sides get the same bounds and turns so they stay aligned; the image work runs
            // off the calling thread.
            var frame = await Task.Run(() => new SavedPdfComparisonFrame(number, Transform(original, bounds, quarterTurns),
                Transform(saved, bounds, quarterTurns), quarterTurns, bounds, fieldId), linked.Token);
            linked.Token.ThrowIfCancellationRequested();
            return frame;
        }
        catch (PdfPreviewFileChangedException ex) { throw new SavedPdfComparisonException("Changed", ex); }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// Cancels the session's lifetime token, ending the request in progress and every request made
    /// after it.
    /// </summary>
    public void Cancel() => _lifetime.Cancel();
    /// <summary>
    /// Decodes, crops to bounds, rotates by quarter turns and re-encodes as PNG, returning a copy
    /// of the page with updated sizes.
    /// </summary>
    private static DocumentPreviewPage Transform(DocumentPreviewPage page, EditorRect bounds, int turns)
    {
        // With no rotation and the whole page selected, the page passes through without decoding.
        if (turns == 0 && bounds == new EditorRect(0, 0, 1, 1)) return page;
        // A null decode result means the bytes are not a readable image, reported as "Read".
        using var image = SkiaSharp.SKBitmap.Decode(page.ImageBytes)
            ?? throw new SavedPdfComparisonException("Read");
        // Floor and Ceiling widen the crop outward so the field is fully covered, and Min clamps
        // any rounding overshoot. Example: a 1000 x 1400 image with bounds .075, .875, .25, .125
        // gives left 75, top 1225, right 325, bottom 1400, so the crop is 250 x 175.
        var source = new SkiaSharp.SKRectI(
            (int)Math.Floor(bounds.X * image.Width), (int)Math.Floor(bounds.Y * image.Height),
            Math.Min(image.Width, (int)Math.Ceiling((bounds.X + bounds.Width) * image.Width)),
            Math.Min(image.Height, (int)Math.Ceiling((bounds.Y + bounds.Height) * image.Height)));
        using var cropped = new SkiaSharp.SKBitmap(source.Width, source.Height, false);
        using (var canvas = new SkiaSharp.SKCanvas(cropped)) canvas.DrawBitmap(image, source, new SkiaSharp.SKRect(0, 0, source.Width, source.Height));
        // Odd turns swap width and height, so a 250 x 175 crop becomes 175 x 250.
        var swap = turns % 2 == 1; using var rotated = new SkiaSharp.SKBitmap(swap ? cropped.Height : cropped.Width,
            swap ? cropped.Width : cropped.Height, false);
        using (var canvas = new SkiaSharp.SKCanvas(rotated))
        {
            // White fills any pixel the rotated drawing leaves uncovered.
            canvas.Clear(SkiaSharp.SKColors.White);
            // Each translation moves the rotated drawing back into the bitmap's visible area
            // before the rotation is applied.
            if (turns == 1) canvas.Translate(rotated.Width, 0);
            else if (turns == 2) canvas.Translate(rotated.Width, rotated.Height);
            else if (turns == 3) canvas.Translate(0, rotated.Height);
            canvas.RotateDegrees(turns * 90);
            canvas.DrawBitmap(cropped, 0, 0);
        }
        using var final = SkiaSharp.SKImage.FromBitmap(rotated);
        using var data = final.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
        // Physical size is scaled by the bounds fraction and swapped on odd turns; for example, a
        // 595-point width with bounds width .25 gives 148.75. Text regions are dropped rather than
        // remapped to the new image.
        return page with { ImageBytes = data.ToArray(), Width = rotated.Width, Height = rotated.Height,
            PhysicalWidthPoints = swap ? page.PhysicalHeightPoints * bounds.Height : page.PhysicalWidthPoints * bounds.Width,
            PhysicalHeightPoints = swap ? page.PhysicalWidthPoints * bounds.Width : page.PhysicalHeightPoints * bounds.Height,
            TextRegions = null };
    }
    /// <summary>
    /// The saved copy may have extra pages, but each page of the original needs a matching
    /// counterpart, and an original with no pages is rejected.
    /// </summary>
    private static void VerifyGeometry(string originalPath, string savedPath, CancellationToken token)
    {
        // Parse and IO failures become "Read", while geometry failures and cancellation pass
        // through unchanged.
        try
        {
            using var original = PdfDocument.Open(originalPath); using var saved = PdfDocument.Open(savedPath);
            if (original.NumberOfPages == 0 || saved.NumberOfPages < original.NumberOfPages)
                throw new SavedPdfComparisonException("Geometry");
            for (var number = 1; number <= original.NumberOfPages; number++)
            {
                token.ThrowIfCancellationRequested();
                var source = original.GetPage(number); var savedPage = saved.GetPage(number);
                // Rotation, size, crop box and media box must match page by page, each within .01
                // points: the signed copy writes its boxes to three decimals.
                if (source.Rotation.Value != savedPage.Rotation.Value
                    || Math.Abs(source.Width - savedPage.Width) > .01 || Math.Abs(source.Height - savedPage.Height) > .01
                    || !Near(source.CropBox.Bounds, savedPage.CropBox.Bounds) || !Near(source.MediaBox.Bounds, savedPage.MediaBox.Bounds))
                    throw new SavedPdfComparisonException("Geometry");
            }
        }
        catch (Exception ex) when (ex is not SavedPdfComparisonException and not OperationCanceledException)
        {
            throw new SavedPdfComparisonException("Read", ex);
        }
    }
    /// <summary>
    /// All four edges must be within .01 points inclusive, the same tolerance used for width and
    /// height.
    /// </summary>
    private static bool Near(UglyToad.PdfPig.Core.PdfRectangle a, UglyToad.PdfPig.Core.PdfRectangle b)
        => Math.Abs(a.Left - b.Left) <= .01 && Math.Abs(a.Bottom - b.Bottom) <= .01
            && Math.Abs(a.Right - b.Right) <= .01 && Math.Abs(a.Top - b.Top) <= .01;
    /// <summary>
    /// Requires a fully qualified root that contains the saved path, passes both reparse checks and
    /// exists; it returns the normalized root.
    /// </summary>
    private static string VerifyRoot(string chosenRoot, string savedPath)
    {
        if (string.IsNullOrWhiteSpace(chosenRoot) || !Path.IsPathFullyQualified(chosenRoot))
            throw new SavedPdfComparisonException("Root");
        // Trailing separators are trimmed so the prefix test adds exactly one. "C:\out\" then acts
        // like "C:\out", and "C:\outx\a.pdf" is rejected. A drive or filesystem root keeps its separator.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(chosenRoot));
        var prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        if (!savedPath.StartsWith(prefix, PathComparison)) throw new SavedPdfComparisonException("Root");
        // An IOException from either ancestor check is reported as "Root".
        try { WorkspaceBackupArchive.RejectReparseAncestors(root); WorkspaceBackupArchive.RejectReparseAncestors(savedPath); }
        catch (IOException ex) { throw new SavedPdfComparisonException("Root", ex); }
        // Existence is tested last, so a missing folder is reported as "Missing" only after the
        // path rules pass.
        if (!Directory.Exists(root)) throw new SavedPdfComparisonException("Missing");
        return root;
    }
    /// <summary>
    /// A blank or relative path is "Missing" and a wrong extension is "Read". GetExtension of
    /// "a.pdf.template" is ".template", which is why the template suffix is tested on its own.
    /// </summary>
    private static string FullPdfPath(string path, bool allowUnsignedTemplate = false)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)) throw new SavedPdfComparisonException("Missing");
        if (!string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase)
            && (!allowUnsignedTemplate || !path.EndsWith(".pdf.template", StringComparison.OrdinalIgnoreCase)))
            throw new SavedPdfComparisonException("Read");
        return Path.GetFullPath(path);
    }
    /// <summary>
    /// A file shorter than five bytes makes ReadExactly throw an EndOfStreamException, an
    /// IOException, so it is also reported as "Read"; the position is always restored to zero.
    /// </summary>
    private static void VerifyTemplateHeader(FileStream stream)
    {
        Span<byte> header = stackalloc byte[5];
        stream.Position = 0;
        try
        {
            stream.ReadExactly(header);
            if (!header.SequenceEqual("%PDF-"u8)) throw new InvalidDataException("Unsigned template is not a PDF snapshot.");
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException) { throw new SavedPdfComparisonException("Read", ex); }
        finally { stream.Position = 0; }
    }
        /// <summary>
        /// Read sharing lets others read but refuses writers while the stream is open. The
        /// asynchronous option suits the async hashing, and errors other than the three mapped ones
        /// propagate unchanged.
        /// </summary>
        private static FileStream OpenLocked(string path)
        {
            try { WorkspaceBackupArchive.RejectReparseAncestors(path);
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.Asynchronous); }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
            { throw new SavedPdfComparisonException("Missing", ex); }
            catch (UnauthorizedAccessException ex) { throw new SavedPdfComparisonException("Read", ex); }
        }
    /// <summary>
    /// A SHA-256 hex digest is exactly 64 characters; hex digits of either case are accepted.
    /// </summary>
    private static bool IsHash(string hash) => hash.Length == 64 && hash.All(Uri.IsHexDigit);
    /// <summary>
    /// Paths are compared ignoring case only on Windows.
    /// </summary>
    private static StringComparison PathComparison => OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
    /// <summary>
    /// The stream is rewound so hashing covers the whole file even after a header read or an
    /// earlier hash. The hex output is uppercase, so comparisons elsewhere ignore case.
    /// </summary>
    private static async Task<string> HashAsync(FileStream stream, CancellationToken token)
    { stream.Position = 0; return Convert.ToHexString(await SHA256.HashDataAsync(stream, token)); }
    /// <summary>
    /// A null length skips the size test; otherwise the cheap length check runs before hashing.
    /// </summary>
    private static async Task VerifyHashAsync(FileStream stream, string hash, long? length, CancellationToken token)
    { if ((length.HasValue && stream.Length != length.Value) || !string.Equals(await HashAsync(stream, token), hash, StringComparison.OrdinalIgnoreCase)) throw new SavedPdfComparisonException("Changed"); }
}
