/*
 * Checks a signed document's output and returns a list of pass/fail items; the overall result
 * passes only when every item passed. VerifyCore runs the checks in order: the file exists and is
 * non-empty, a confirmation is stored, the file is a PDF, the captured fields validate, and the
 * expected text appears anywhere in the signed PDF. Most failed steps add one failing item and
 * return at once, so later checks are skipped. For PDFs it then stamps a temporary copy of the
 * unsigned original as the expected output. Each area is checked against renders and positioned
 * letters of the signed, expected and unsigned files, read through VerificationPageCache.
 */
using LANBEVIA.Core.Models;
using SkiaSharp;
using UglyToad.PdfPig.Rendering.Skia;

namespace LANBEVIA.Core.Services;

public sealed class SignedDocumentVerificationService
{
    /// <summary>
    /// Runs the synchronous VerifyCore on the thread pool; the token is checked before starting and
    /// again before each area in the field loop.
    /// </summary>
    public Task<SignedDocumentVerificationResult> VerifyAsync(LANBEVIADocument document, CancellationToken cancellationToken = default)
        => Task.Run(() => VerifyCore(document, cancellationToken), cancellationToken);

    private Task<SignedDocumentVerificationResult> VerifyCore(LANBEVIADocument document, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var items = new List<SignedDocumentVerificationItem>();

        // Each failure stop below adds exactly one failing item before returning, so a returned
        // result is never built from an empty list.
        if (string.IsNullOrWhiteSpace(document.SignedCopyPath))
        {
            items.Add(new SignedDocumentVerificationItem("Signed file", false, "The document has no signed output path."));
            return Task.FromResult(CreateResult(document.SignedCopyPath, items));
        }

        if (!File.Exists(document.SignedCopyPath))
        {
            items.Add(new SignedDocumentVerificationItem("Signed file", false, "The signed output file does not exist."));
            return Task.FromResult(CreateResult(document.SignedCopyPath, items));
        }

        var fileInfo = new FileInfo(document.SignedCopyPath);
        // A zero-length file adds a failing item but does not return, so the remaining checks
        // still run and the overall result fails through CreateResult.
        items.Add(new SignedDocumentVerificationItem(
            "Signed file",
            fileInfo.Length > 0,
            fileInfo.Length > 0 ? $"{fileInfo.Length:N0} bytes" : "The signed output file is empty."));

        // Takes the confirmation with the latest ConfirmedAt; OrderBy is stable, so among equal
        // times the one that comes last in Confirmations wins.
        var confirmation = document.Confirmations.OrderBy(candidate => candidate.ConfirmedAt).LastOrDefault();
        if (confirmation is null)
        {
            items.Add(new SignedDocumentVerificationItem("Confirmation", false, "No signature confirmation is stored for this document."));
            return Task.FromResult(CreateResult(document.SignedCopyPath, items));
        }

        // Non-PDF files stop here with a passing visual item, so their result depends only on the
        // signed-file size check.
        if (!string.Equals(document.OriginalExtension, ".pdf", StringComparison.OrdinalIgnoreCase))
        {
            items.Add(new SignedDocumentVerificationItem("Visual verification", true, "PDF visual verification is not required for this file type."));
            return Task.FromResult(CreateResult(document.SignedCopyPath, items));
        }

        try
        {
            // Only InvalidOperationException is turned into a failing item, with its message as
            // the detail; other exception types propagate to the caller.
            SignatureOutputValidation.Validate(document, document.Confirmations);
        }
        catch (InvalidOperationException exception)
        {
            items.Add(new SignedDocumentVerificationItem("Captured fields", false, exception.Message));
            return Task.FromResult(CreateResult(document.SignedCopyPath, items));
        }

        // An unreadable PDF yields "", so every non-blank expected text check below then fails
        // rather than throwing.
        var signedText = TryReadPdfText(document.SignedCopyPath);
        var compactSignedText = CompactPdfText(signedText);
        var confirmationAreas = AreasToVerify(document, confirmation).ToArray();
        var verifiesSigningCapability = SigningStepPolicy.RequiresCapability(document);
        // When the policy does not require the capability, name and date are always checked;
        // otherwise they are checked only if the latest confirmation's areas include a Signature,
        // or a Name or Date area respectively.
        if (!verifiesSigningCapability || confirmationAreas.Any(area => area.Kind is SignatureAreaKind.Signature or SignatureAreaKind.Name))
            VerifyExpectedText(items, signedText, "Name", confirmation.SignerName);
        if (!verifiesSigningCapability || confirmationAreas.Any(area => area.Kind is SignatureAreaKind.Signature or SignatureAreaKind.Date))
            VerifyExpectedText(items, signedText, "Date", confirmation.DateText);
        if (confirmationAreas.Any(area => area.Kind == SignatureAreaKind.Text))
            VerifyExpectedText(items, signedText, "Text", confirmation.DisplayText);

        if (!File.Exists(document.UnsignedCopyPath))
        {
            items.Add(new SignedDocumentVerificationItem("Unsigned original", false, "The unsigned original is required to verify field positions."));
            return Task.FromResult(CreateResult(document.SignedCopyPath, items));
        }

        // A fresh GUID in the name keeps concurrent verifications of the same document from
        // sharing a temp file; the finally block removes it.
        var expectedPath = Path.Combine(Path.GetTempPath(), $"GarriLin-verify-{document.Id:N}-{Guid.NewGuid():N}.pdf");
        try
        {
            File.Copy(document.UnsignedCopyPath, expectedPath);
            // The stamp uses SignedAt when set and falls back to the confirmation time, so the
            // expected render carries the same date the signed copy should have.
            if (!DocumentWorkflowService.TryStampSignedPdf(expectedPath, document, confirmation, document.SignedAt ?? confirmation.ConfirmedAt, false, false))
            {
                items.Add(new SignedDocumentVerificationItem("Expected output", false, "Could not prepare the field verification."));
                return Task.FromResult(CreateResult(document.SignedCopyPath, items));
            }

            // Each cache keeps at most one rendered page, so areas are cheapest to check when
            // consecutive ones share a page.
            using var signedPages = new VerificationPageCache(document.SignedCopyPath);
            using var expectedPages = new VerificationPageCache(expectedPath);
            using var unsignedPages = new VerificationPageCache(document.UnsignedCopyPath);
            // Collects the areas of every stored confirmation and keeps the last pair per area Id.
            // Later entries in Confirmations order replace earlier ones for the same area,
            // independent of ConfirmedAt.
            foreach (var (area, storedConfirmation) in document.Confirmations
                .SelectMany(confirmation => AreasToVerify(document, confirmation).Select(area => (area, confirmation)))
                .GroupBy(pair => pair.area.Id)
                .Select(group => group.Last()))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // First test per kind: Done needs 18 green pixels. Signature with an image needs a
                // decodable image holding at least 20 ink pixels plus 80 ink pixels in the area;
                // without an image it only needs a signer name. Name and Text need their text
                // somewhere in the document. Date passes when no date text is stored. Any other
                // kind needs 12 ink pixels.
                var hasRequiredInk = area.Kind switch
                {
                    SignatureAreaKind.Done => signedPages.CountPixels(area, IsGreenCheckPixel) >= 18,
                    SignatureAreaKind.Signature => string.IsNullOrEmpty(storedConfirmation.SignatureImageBase64)
                        ? !string.IsNullOrWhiteSpace(storedConfirmation.SignerName)
                        : HasSignatureImage(storedConfirmation.SignatureImageBase64) && signedPages.CountPixels(area, IsInkPixel) >= 80,
                    SignatureAreaKind.Name => !string.IsNullOrWhiteSpace(storedConfirmation.SignerName) &&
                        compactSignedText.Contains(CompactPdfText(storedConfirmation.SignerName), StringComparison.OrdinalIgnoreCase),
                    SignatureAreaKind.Date => string.IsNullOrWhiteSpace(storedConfirmation.DateText) ||
                        compactSignedText.Contains(CompactPdfText(storedConfirmation.DateText), StringComparison.OrdinalIgnoreCase),
                    SignatureAreaKind.Text => !string.IsNullOrWhiteSpace(storedConfirmation.DisplayText) &&
                        compactSignedText.Contains(CompactPdfText(storedConfirmation.DisplayText), StringComparison.OrdinalIgnoreCase),
                    _ => signedPages.CountPixels(area, IsInkPixel) >= 12
                };
                // The position check runs only if the first test passed, so both must hold for the
                // item to pass.
                hasRequiredInk = hasRequiredInk && signedPages.MatchesOverlayField(area, storedConfirmation, expectedPages, unsignedPages);
                items.Add(new SignedDocumentVerificationItem(
                    $"{area.Kind} field page {area.PageNumber}",
                    hasRequiredInk,
                    hasRequiredInk
                        ? "Visible in the signed PDF."
                        : "Expected content was not detected in the field."));
            }

            return Task.FromResult(CreateResult(document.SignedCopyPath, items));
        }
        finally
        {
            // Runs on early returns and exceptions too, so the temp copy never outlives the call.
            if (File.Exists(expectedPath))
                File.Delete(expectedPath);
        }
    }

    /// <summary>
    /// Any base64 or decode failure counts as no image rather than an error.
    /// </summary>
    private static bool HasSignatureImage(string encoded)
    {
        try
        {
            using var bitmap = SKBitmap.Decode(Convert.FromBase64String(encoded));
            return bitmap is not null && bitmap.Pixels.Count(IsInkPixel) >= 20;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A null signed path is reported as "" so the result always carries a non-null path.
    /// </summary>
    private static SignedDocumentVerificationResult CreateResult(string signedPath, IReadOnlyList<SignedDocumentVerificationItem> items)
        => new(items.All(item => item.Passed), signedPath ?? "", items);

    /// <summary>
    /// A blank expected value adds no item, so it can neither pass nor fail the result.
    /// </summary>
    private static void VerifyExpectedText(ICollection<SignedDocumentVerificationItem> items, string signedText, string label, string expected)
    {
        if (string.IsNullOrWhiteSpace(expected))
            return;

        var passed = CompactPdfText(signedText).Contains(CompactPdfText(expected), StringComparison.OrdinalIgnoreCase);
        items.Add(new SignedDocumentVerificationItem(
            label,
            passed,
            passed ? "Text is present in the signed PDF." : $"Missing expected text: {expected.Trim()}"));
    }

    /// <summary>
    /// Strips all whitespace so spacing or line breaks from text extraction do not matter; for
    /// example "Ab  Cd" and "Ab\nCd" both become "AbCd".
    /// </summary>
    private static string CompactPdfText(string value)
        => new(value.Where(character => !char.IsWhiteSpace(character)).ToArray());

    /// <summary>
    /// A confirmation whose AreaId matches no area yields nothing to verify. Text areas are dropped
    /// only when the confirmation has a statement snapshot and its display text is blank.
    /// </summary>
    private static IEnumerable<SignatureArea> AreasToVerify(LANBEVIADocument document, SignatureConfirmation confirmation)
    {
        var requestedArea = document.Areas.FirstOrDefault(area => area.Id == confirmation.AreaId);
        return requestedArea is null
            ? Array.Empty<SignatureArea>()
            : DocumentWorkflowService.AreasToStampForConfirmation(document, confirmation, requestedArea)
                .Where(area => area.Kind != SignatureAreaKind.Text || !confirmation.HasStatementSnapshot || !string.IsNullOrWhiteSpace(confirmation.DisplayText));
    }

    private static string TryReadPdfText(string path)
    {
        try
        {
            using var document = UglyToad.PdfPig.PdfDocument.Open(path);
            // Pages are joined with spaces, which CompactPdfText removes again before any
            // comparison.
            return string.Join(" ", document.GetPages().Select(page => page.Text));
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Area coordinates are fractions of the page. Left and top round down, right and bottom round
    /// up, and clamping keeps at least one pixel each way. For example, X 0.1 and Width 0.2 on a
    /// 1000-pixel-wide bitmap scan columns 100 through 299.
    /// </summary>
    private static int CountPixels(SKBitmap bitmap, SignatureArea area, Func<SKColor, bool> predicate)
    {
        var left = Math.Clamp((int)Math.Floor(area.X * bitmap.Width), 0, bitmap.Width - 1);
        var top = Math.Clamp((int)Math.Floor(area.Y * bitmap.Height), 0, bitmap.Height - 1);
        var right = Math.Clamp((int)Math.Ceiling((area.X + area.Width) * bitmap.Width), left + 1, bitmap.Width);
        var bottom = Math.Clamp((int)Math.Ceiling((area.Y + area.Height) * bitmap.Height), top + 1, bitmap.Height);
        var pixels = 0;

        for (var y = top; y < bottom; y++)
        {
            for (var x = left; x < right; x++)
            {
                if (predicate(bitmap.GetPixel(x, y)))
                    pixels++;
            }
        }

        return pixels;
    }

    /// <summary>
    /// Requires alpha of at least 180, then accepts dark pixels or clearly coloured ones. (30, 60,
    /// 200) has minimum 30 and spread 170, so it counts as ink; light grey (200, 200, 200) does
    /// not.
    /// </summary>
    private static bool IsInkPixel(SKColor color)
    {
        if (color.Alpha < 180)
            return false;
        var minimum = Math.Min(color.Red, Math.Min(color.Green, color.Blue));
        var maximum = Math.Max(color.Red, Math.Max(color.Green, color.Blue));
        return maximum < 110 || (minimum < 160 && maximum - minimum > 40);
    }

    /// <summary>
    /// Example: (40, 160, 60) at full alpha passes; white fails on red and blue.
    /// </summary>
    private static bool IsGreenCheckPixel(SKColor color)
        => color.Alpha > 180 && color.Green > 105 && color.Red < 95 && color.Blue < 120;

    /// <summary>
    /// Renders pages of the PDF at path on demand and holds the bitmaps until disposed.
    /// </summary>
    private sealed class VerificationPageCache(string path) : IDisposable
    {
        private readonly Dictionary<int, SKBitmap?> _pages = new();

        public int CountPixels(SignatureArea area, Func<SKColor, bool> predicate)
        {
            var page = GetPage(area.PageNumber);
            return page is null ? 0 : SignedDocumentVerificationService.CountPixels(page, area, predicate);
        }

        private SKBitmap? GetPage(int pageNumber)
        {
            // Null results are cached as well, so a failed render is not retried while that page
            // stays current.
            if (_pages.TryGetValue(pageNumber, out var cachedPage))
                return cachedPage;

            // Asking for a different page disposes every held bitmap, so a bitmap returned earlier
            // must not be used after another page is requested.
            foreach (var page in _pages.Values)
                page?.Dispose();
            _pages.Clear();
            try
            {
                using var document = UglyToad.PdfPig.PdfDocument.Open(path, SkiaRenderingParsingOptions.Instance);
                // Out-of-range page numbers leave the cached value null, and callers treat that as
                // zero pixels or a failed match.
                if (pageNumber >= 1 && pageNumber <= document.NumberOfPages)
                {
                    document.AddSkiaPageFactory();
                    using var png = document.GetPageAsPng(pageNumber, 1.7f, 144);
                    cachedPage = SKBitmap.Decode(png.ToArray());
                }
            }
            catch
            {
                cachedPage = null;
            }

            _pages[pageNumber] = cachedPage;
            return cachedPage;
        }

        /// <summary>
        /// Compares the signed render with the expected and unsigned renders, which must all exist
        /// and match in size. Evidence pixels are where stamping changed the original by a summed
        /// RGB difference of at least 100. Retained pixels are evidence pixels the signed copy
        /// reproduces within 100. Unexpected pixels changed by at least 150 where stamping changed
        /// nothing.
        /// </summary>
        public bool MatchesStampedField(SignatureArea area, VerificationPageCache expected, VerificationPageCache original)
        {
            int Difference(SKColor a, SKColor b) => Math.Abs(a.Red - b.Red) + Math.Abs(a.Green - b.Green) + Math.Abs(a.Blue - b.Blue);
            var page = GetPage(area.PageNumber);
            var expectedPage = expected.GetPage(area.PageNumber);
            var originalPage = original.GetPage(area.PageNumber);
            if (page is null || expectedPage is null || originalPage is null ||
                page.Width != expectedPage.Width || page.Height != expectedPage.Height ||
                originalPage.Width != expectedPage.Width || originalPage.Height != expectedPage.Height)
                return false;
            var evidencePixels = 0;
            var retainedPixels = 0;
            var unexpectedPixels = 0;
            var left = Math.Clamp((int)(area.X * page.Width), 0, page.Width - 1);
            var top = Math.Clamp((int)(area.Y * page.Height), 0, page.Height - 1);
            var right = Math.Clamp((int)Math.Ceiling((area.X + area.Width) * page.Width), left + 1, page.Width);
            var bottom = Math.Clamp((int)Math.Ceiling((area.Y + area.Height) * page.Height), top + 1, page.Height);
            for (var y = top; y < bottom; y++)
                for (var x = left; x < right; x++)
                {
                    var before = originalPage.GetPixel(x, y);
                    var targeted = expectedPage.GetPixel(x, y);
                    var actual = page.GetPixel(x, y);
                    if (Difference(targeted, before) >= 100)
                    {
                        evidencePixels++;
                        if (Difference(actual, targeted) <= 100)
                            retainedPixels++;
                    }
                    else if (Difference(actual, before) >= 150)
                        unexpectedPixels++;
                }
            // Example: 200 evidence pixels need at least 170 retained and allow at most 90
            // unexpected; fewer than 12 evidence pixels always fails.
            return evidencePixels >= 12 && retainedPixels >= evidencePixels * .85 && unexpectedPixels <= evidencePixels * .35 + 20;
        }

        /// <summary>
        /// Done areas use only the pixel comparison; every other kind is checked against letters
        /// found inside the area's rectangle on the signed PDF page.
        /// </summary>
        public bool MatchesOverlayField(SignatureArea area, SignatureConfirmation confirmation, VerificationPageCache expected, VerificationPageCache original)
        {
            if (area.Kind == SignatureAreaKind.Done)
                return MatchesStampedField(area, expected, original);
            using var document = UglyToad.PdfPig.PdfDocument.Open(path);
            if (area.PageNumber < 1 || area.PageNumber > document.NumberOfPages) return false;
            var page = document.GetPage(area.PageNumber);
            // Builds the rectangle in page units with y measured from the top, matching the
            // fractional area values.
            var rect = new SKRect((float)(area.X * page.Width), (float)(area.Y * page.Height), (float)((area.X + area.Width) * page.Width), (float)((area.Y + area.Height) * page.Height));
            if (area.Kind == SignatureAreaKind.Signature)
            {
                if (string.IsNullOrEmpty(confirmation.SignatureImageBase64))
                    return ContainsPositionedText(page, rect, confirmation.SignerName);
                // With an image, a stored signer name must appear in the name part of the inset
                // box, and pixels are compared only inside the ink part.
                var inset = DocumentWorkflowService.Inset(rect, 3);
                if (!string.IsNullOrWhiteSpace(confirmation.SignerName) && !ContainsPositionedText(page, DocumentWorkflowService.SignatureNameRect(inset), confirmation.SignerName)) return false;
                var ink = DocumentWorkflowService.SignatureInkRect(inset, !string.IsNullOrWhiteSpace(confirmation.SignerName));
                // The with-copy keeps Id, Kind and PageNumber and only replaces the rectangle,
                // converted back to page fractions.
                var imageArea = area with { X = ink.Left / page.Width, Y = ink.Top / page.Height, Width = ink.Width / page.Width, Height = ink.Height / page.Height };
                return MatchesStampedField(imageArea, expected, original);
            }
            // Without stored date text, whatever text the expected PDF has at that spot must
            // reappear in the signed copy; if the expected spot is empty, this fails.
            if (area.Kind == SignatureAreaKind.Date && string.IsNullOrWhiteSpace(confirmation.DateText))
                return ContainsPositionedText(page, rect, expected.ReadPositionedText(area.PageNumber, rect));
            var expectedText = area.Kind switch
            {
                SignatureAreaKind.Name => confirmation.SignerName,
                SignatureAreaKind.Date => confirmation.DateText,
                SignatureAreaKind.Text => confirmation.DisplayText,
                _ => ""
            };
            return ContainsPositionedText(page, rect, expectedText);
        }

        private static bool ContainsPositionedText(UglyToad.PdfPig.Content.Page page, SKRect rect, string expected)
        {
            // Blank expected text returns false, so kinds mapped to "" above never match.
            if (string.IsNullOrWhiteSpace(expected)) return false;
            return CompactPdfText(PositionedText(page, rect)).Contains(CompactPdfText(expected), StringComparison.OrdinalIgnoreCase);
        }

        private string ReadPositionedText(int pageNumber, SKRect rect)
        {
            using var document = UglyToad.PdfPig.PdfDocument.Open(path);
            return pageNumber >= 1 && pageNumber <= document.NumberOfPages ? PositionedText(document.GetPage(pageNumber), rect) : "";
        }

        /// <summary>
        /// Keeps letters whose box centre lies within the rectangle plus one unit. PDF y runs
        /// upward, so it is flipped: on a 792-high page a box from 700 to 710 has centre y 87.
        /// </summary>
        private static string PositionedText(UglyToad.PdfPig.Content.Page page, SKRect rect)
        {
            return string.Concat(page.Letters
                .Where(letter =>
                {
                    var box = letter.BoundingBox;
                    var centerX = (box.Left + box.Right) / 2;
                    var centerY = page.Height - (box.Top + box.Bottom) / 2;
                    return centerX >= rect.Left - 1 && centerX <= rect.Right + 1 && centerY >= rect.Top - 1 && centerY <= rect.Bottom + 1;
                })
                .Select(letter => letter.Value));
        }

        /// <summary>
        /// Releases whichever bitmaps are still cached, including nulls skipped safely.
        /// </summary>
        public void Dispose()
        {
            foreach (var page in _pages.Values)
                page?.Dispose();
        }
    }
}
