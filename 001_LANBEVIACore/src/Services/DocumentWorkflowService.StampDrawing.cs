/*
 * Stamps signature confirmations onto document pages along two parallel paths: SkiaSharp drawing
 * onto a raster canvas, and PdfSharp drawing onto PDF pages. Field positions are stored as
 * fractions of the page and are multiplied by the page width and height. A captured signature is
 * base64-decoded and then screened by a sampling heuristic. On the Skia path it is recoloured into
 * a single-colour ink bitmap, cropped to its ink bounds and fitted below the signer's name. Text
 * fields are word-wrapped, a department/date footer is placed on the page, and the PDF path can
 * also append an audit page. ConfirmationsToStamp merges the stored confirmations with the active
 * one so that each area keeps a single confirmation.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SkiaSharp;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Rendering.Skia;
using LANBEVIA.Core.Models;

namespace LANBEVIA.Core.Services;

public sealed partial class DocumentWorkflowService
{
    /// <summary>
    /// Converts the fractional area into canvas pixels. For example, X=0.1 and Width=0.2 on a
    /// 600-wide page give left 60 and right 180. A Done area gets a drawn check mark, and a
    /// Signature area with an image gets the name plus recoloured ink. Every other case falls
    /// through to plain text.
    /// </summary>
    private static void DrawConfirmationAreaSkia(
        SKCanvas canvas,
        float pageWidth,
        float pageHeight,
        LANBEVIADocument document,
        SignatureArea area,
        SignatureConfirmation confirmation,
        DateTimeOffset signedAt,
        SKTypeface typeface)
    {
        var rect = new SKRect(
            (float)(area.X * pageWidth),
            (float)(area.Y * pageHeight),
            (float)((area.X + area.Width) * pageWidth),
            (float)((area.Y + area.Height) * pageHeight));

        if (area.Kind == SignatureAreaKind.Done)
        {
            // The check is two strokes: from (22% width, mid height) down to (42% width, 78%
            // height), then up to (84% width, 22% height).
            using var checkPaint = new SKPaint { Color = new SKColor(16, 128, 70), StrokeWidth = 2.5f, IsAntialias = true, Style = SKPaintStyle.Stroke };
            canvas.DrawLine(rect.Left + rect.Width * 0.22f, rect.MidY, rect.Left + rect.Width * 0.42f, rect.Bottom - rect.Height * 0.22f, checkPaint);
            canvas.DrawLine(rect.Left + rect.Width * 0.42f, rect.Bottom - rect.Height * 0.22f, rect.Right - rect.Width * 0.16f, rect.Top + rect.Height * 0.22f, checkPaint);
            return;
        }

        // A Signature area without an image skips this block and reaches the switch below, whose
        // default arm shows the signer name.
        if (area.Kind == SignatureAreaKind.Signature && !string.IsNullOrWhiteSpace(confirmation.SignatureImageBase64))
        {
            var signatureBytes = Convert.FromBase64String(confirmation.SignatureImageBase64);
            // Invalid base64 makes Convert.FromBase64String throw FormatException, while
            // undecodable image bytes give null and are turned into this exception.
            using var signature = SKBitmap.Decode(signatureBytes) ?? throw new InvalidOperationException("The captured signature image could not be decoded. Sign again.");
            var signatureRect = Inset(rect, 3);
            DrawSignatureSignerNameSkia(canvas, signatureRect, confirmation.SignerName, typeface);
            // The ink area shrinks only when the name is non-blank, which matches
            // DrawSignatureSignerNameSkia drawing nothing for a blank name.
            var inkRect = SignatureInkRect(signatureRect, !string.IsNullOrWhiteSpace(confirmation.SignerName));
            // CreateSignatureInkBitmap returns null when the sampling heuristic rejects the image.
            using var ink = CreateSignatureInkBitmap(signature, SignatureInkSkiaColor(document)) ?? throw new InvalidOperationException("The captured signature image is invalid. Sign again.");
            DrawSignatureInkSkia(canvas, inkRect, ink);
            return;
        }

        var text = area.Kind switch
        {
            SignatureAreaKind.Text => confirmation.DisplayText,
            SignatureAreaKind.Date => DisplayDate(confirmation, signedAt),
            _ => confirmation.SignerName
        };

        // On this path a blank value leaves the field empty, whereas the PDF path falls back to
        // the signer name.
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // The inset is at most 4 and at most a sixth of the height, so a 12-high field is inset by
        // 2.
        var textRect = Inset(rect, Math.Min(4, rect.Height / 6));
        using var paint = new SKPaint
        {
            Color = SKColors.Black,
            IsAntialias = true,
            TextSize = Math.Min(area.Kind == SignatureAreaKind.Text ? 7 : 11, textRect.Height * 0.8f),
            Typeface = typeface
        };
        DrawSkiaText(canvas, text.Trim(), textRect, paint);
    }

    /// <summary>
    /// Searches for an 18-high footer slot, up to 330 wide, that overlaps no field on this page.
    /// The search starts with a bottom edge 16 above the page bottom and climbs 22 per step while
    /// that edge stays at or below 36. For example, on a 600x800 page the first candidate is
    /// (252,766)-(582,784) on the right, and then x=18 on the left. If no slot is free, no footer
    /// is drawn.
    /// </summary>
    private static void DrawSignedFooterSkia(
        SKCanvas canvas,
        float pageWidth,
        float pageHeight,
        LANBEVIADocument document,
        SignatureConfirmation confirmation,
        DateTimeOffset signedAt,
        SKTypeface typeface,
        int pageNumber)
    {
        var footerWidth = Math.Min(330f, pageWidth - 36f);
        var areas = document.Areas
            .Where(area => area.PageNumber == pageNumber)
            .Select(area => new SKRect(
                (float)area.X * pageWidth,
                (float)area.Y * pageHeight,
                (float)(area.X + area.Width) * pageWidth,
                (float)(area.Y + area.Height) * pageHeight))
            .ToArray();
        SKRect? footerRect = null;
        // The footerRect check in the loop condition ends the outer loop once the inner loop has
        // found a slot and broken out.
        for (var y = pageHeight - 16; y >= 36 && footerRect is null; y -= 22)
        {
            foreach (var x in new[] { pageWidth - footerWidth - 18, 18 })
            {
                var candidate = new SKRect(x, y - 18, x + footerWidth, y);
                if (!areas.Any(field => candidate.IntersectsWith(field)))
                {
                    footerRect = candidate;
                    break;
                }
            }
        }

        if (footerRect is not SKRect rect)
        {
            return;
        }

        using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true, TextSize = 8, Typeface = typeface };
        DrawSkiaText(canvas, $"Department: {DisplayDepartmentName(document.Sector)} | Date: {DisplayDate(confirmation, signedAt)}", Inset(rect, 3), paint);
    }

    /// <summary>
    /// Each pixel that passes IsSignatureInkPixel becomes solid inkColor, and every other pixel
    /// stays transparent. This removes the background and hardens anti-aliased edges into a single
    /// colour. The caller owns and disposes the returned bitmap.
    /// </summary>
    private static SKBitmap? CreateSignatureInkBitmap(SKBitmap signature, SKColor inkColor)
    {
        if (!LooksLikeRealSignatureInk(signature))
        {
            return null;
        }

        var ink = new SKBitmap(new SKImageInfo(signature.Width, signature.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
        using var inkCanvas = new SKCanvas(ink);
        // Clearing first ensures that non-ink pixels end up fully transparent rather than
        // undefined.
        inkCanvas.Clear(SKColors.Transparent);

        for (var y = 0; y < signature.Height; y++)
        {
            for (var x = 0; x < signature.Width; x++)
            {
                var pixel = signature.GetPixel(x, y);
                if (IsSignatureInkPixel(pixel.Alpha, pixel.Red, pixel.Green, pixel.Blue))
                {
                    ink.SetPixel(x, y, inkColor);
                }
            }
        }
        return ink;
    }

    /// <summary>
    /// Crops to the ink bounds so blank margins do not shrink the signature, then scales uniformly
    /// and centres it. For example, 400x100 ink in a 200x80 rect gives scale min(0.5, 0.8) = 0.5,
    /// so it is drawn at 200x50 with a top offset of 15.
    /// </summary>
    private static void DrawSignatureInkSkia(SKCanvas canvas, SKRect rect, SKBitmap ink)
    {
        // Bounds are found by re-applying IsSignatureInkPixel to the recoloured bitmap, so the ink
        // colour must itself count as ink (alpha above 24 and one channel at 160 or below).
        // Otherwise this throws.
        if (!TryFindSignatureInkBounds(ink, out var sourceRect))
        {
            throw new InvalidOperationException("The captured signature image is invalid. Sign again.");
        }

        var sourceWidth = Math.Max(1, sourceRect.Width);
        var sourceHeight = Math.Max(1, sourceRect.Height);
        var scale = MathF.Min(rect.Width / sourceWidth, rect.Height / sourceHeight);
        var drawnWidth = sourceWidth * scale;
        var drawnHeight = sourceHeight * scale;
        var destinationRect = new SKRect(
            rect.Left + (rect.Width - drawnWidth) / 2,
            rect.Top + (rect.Height - drawnHeight) / 2,
            rect.Left + (rect.Width - drawnWidth) / 2 + drawnWidth,
            rect.Top + (rect.Height - drawnHeight) / 2 + drawnHeight);

        canvas.DrawBitmap(ink, sourceRect, destinationRect, null);
    }

    /// <summary>
    /// The font starts at 62% of the name band height, clamped to 7–11, and then shrinks in 0.5
    /// steps until the name fits or the size reaches 6.
    /// </summary>
    private static void DrawSignatureSignerNameSkia(SKCanvas canvas, SKRect rect, string? signerName, SKTypeface typeface)
    {
        if (string.IsNullOrWhiteSpace(signerName))
        {
            return;
        }

        var nameRect = SignatureNameRect(rect);
        using var paint = new SKPaint
        {
            Color = SKColors.Black,
            IsAntialias = true,
            TextSize = Math.Clamp(nameRect.Height * 0.62f, 7, 11),
            Typeface = typeface
        };
        var text = signerName.Trim();
        while (paint.MeasureText(text) > nameRect.Width && paint.TextSize > 6)
        {
            paint.TextSize -= 0.5f;
        }

        var metrics = paint.FontMetrics;
        // The text is centred horizontally, and when it is still too wide, x is clamped to the
        // left edge so it overflows to the right.
        var x = nameRect.MidX - paint.MeasureText(text) / 2;
        // Skia ascent is negative, so subtracting half of (ascent + descent) from the middle
        // centres the glyph box vertically.
        var y = nameRect.MidY - (metrics.Ascent + metrics.Descent) / 2;
        canvas.DrawText(text, Math.Max(nameRect.Left, x), y, paint);
    }

    /// <summary>
    /// Scans every pixel. The minimums start at the full size and the maximums at -1, so an image
    /// with no ink leaves max below min. The returned right and bottom are exclusive, which is why
    /// 1 is added: ink in columns 5–9 gives left 5, right 10.
    /// </summary>
    private static bool TryFindSignatureInkBounds(SKBitmap ink, out SKRectI bounds)
    {
        var minX = ink.Width;
        var minY = ink.Height;
        var maxX = -1;
        var maxY = -1;
        for (var y = 0; y < ink.Height; y++)
        {
            for (var x = 0; x < ink.Width; x++)
            {
                var pixel = ink.GetPixel(x, y);
                if (IsSignatureInkPixel(pixel.Alpha, pixel.Red, pixel.Green, pixel.Blue))
                {
                    minX = Math.Min(minX, x);
                    minY = Math.Min(minY, y);
                    maxX = Math.Max(maxX, x);
                    maxY = Math.Max(maxY, y);
                }
            }
        }

        if (maxX < minX || maxY < minY)
        {
            bounds = SKRectI.Empty;
            return false;
        }

        bounds = new SKRectI(minX, minY, maxX + 1, maxY + 1);
        return true;
    }

    /// <summary>
    /// Runs cheap checks before a full decode: at most 4,194,304 base64 characters, header
    /// dimensions of 1–4096 each, and at most 8,388,608 pixels. So 4096x2048 passes and 4096x4096
    /// fails. Only FormatException from bad base64 is caught here.
    /// </summary>
    internal static bool HasUsableSignatureInk(string? base64)
    {
        if (string.IsNullOrWhiteSpace(base64) || base64.Length > 4_194_304)
        {
            return false;
        }

        try
        {
            var bytes = Convert.FromBase64String(base64);
            using var data = SKData.CreateCopy(bytes);
            // SKCodec reads the image header, so the size limits apply before any bitmap is
            // allocated, and unrecognised data yields a null codec.
            using var codec = SKCodec.Create(data);
            if (codec is null
                || codec.Info.Width is < 1 or > 4096
                || codec.Info.Height is < 1 or > 4096
                || (long)codec.Info.Width * codec.Info.Height > 8_388_608)
            {
                return false;
            }

            using var signature = SKBitmap.Decode(bytes);
            return signature is not null && LooksLikeRealSignatureInk(signature);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Samples a grid whose step is the larger dimension divided by 280 (integer division, minimum
    /// 1). For example, 1400x400 gives step 5 and about 280x80 samples. Acceptance needs at least 8
    /// ink samples and ink covering under 55% of samples. An image is rejected when over 92% of
    /// samples are opaque and, at the same time, over 88% of its ink is near-black.
    /// </summary>
    private static bool LooksLikeRealSignatureInk(SKBitmap signature)
    {
        var sampledPixels = 0;
        var opaquePixels = 0;
        var darkPixels = 0;
        var blackPixels = 0;
        var step = Math.Max(1, Math.Max(signature.Width, signature.Height) / 280);
        for (var y = 0; y < signature.Height; y += step)
        {
            for (var x = 0; x < signature.Width; x += step)
            {
                sampledPixels++;
                var pixel = signature.GetPixel(x, y);
                if (pixel.Alpha > 24)
                {
                    opaquePixels++;
                }

                if (IsSignatureInkPixel(pixel.Alpha, pixel.Red, pixel.Green, pixel.Blue))
                {
                    darkPixels++;
                    if (pixel.Red < 40 && pixel.Green < 40 && pixel.Blue < 40)
                    {
                        blackPixels++;
                    }
                }
            }
        }

        if (sampledPixels == 0 || darkPixels < 8)
        {
            return false;
        }

        var inkCoverage = darkPixels / (double)sampledPixels;
        var opaqueCoverage = opaquePixels / (double)sampledPixels;
        // Max(1, ...) guards the division, although darkPixels is at least 8 by this point.
        var blackCoverage = blackPixels / (double)Math.Max(1, darkPixels);
        return inkCoverage < 0.55 && (opaqueCoverage <= 0.92 || blackCoverage <= 0.88);
    }

    /// <summary>
    /// A pixel counts as ink when it is more than faintly opaque and any channel is 160 or below.
    /// Pure red (255,0,0) counts, while light grey (200,200,200) does not.
    /// </summary>
    private static bool IsSignatureInkPixel(byte alpha, byte red, byte green, byte blue)
    {
        return alpha > 24 && (red <= 160 || green <= 160 || blue <= 160);
    }

    /// <summary>
    /// No clamping is applied, so an inset larger than half a side produces an inverted rectangle.
    /// </summary>
    internal static SKRect Inset(SKRect rect, float value)
        => new(rect.Left + value, rect.Top + value, rect.Right - value, rect.Bottom - value);

    internal static SKRect SignatureNameRect(SKRect rect)
    {
        var nameHeight = SignatureNameHeight(rect.Height);
        return new SKRect(rect.Left, rect.Top, rect.Right, Math.Min(rect.Bottom, rect.Top + nameHeight));
    }

    /// <summary>
    /// The ink area starts under the name band, but its top is kept at least 1 above the bottom so
    /// it never collapses to zero height.
    /// </summary>
    internal static SKRect SignatureInkRect(SKRect rect, bool hasSignerName)
    {
        if (!hasSignerName)
        {
            return rect;
        }

        var nameHeight = SignatureNameHeight(rect.Height);
        return new SKRect(rect.Left, Math.Min(rect.Bottom - 1, rect.Top + nameHeight), rect.Right, rect.Bottom);
    }

    /// <summary>
    /// The band is 26% of the height clamped to 9–15, but never more than 42% of the height.
    /// Heights of 20, 50 and 100 give 8.4, 13 and 15.
    /// </summary>
    private static float SignatureNameHeight(float height)
        => Math.Min(height * 0.42f, Math.Clamp(height * 0.26f, 9, 15));

    /// <summary>
    /// The first baseline sits one text size below the top, and each further line adds the size
    /// plus 2. Lines whose baseline would fall below the rect are dropped.
    /// </summary>
    private static void DrawSkiaText(SKCanvas canvas, string text, SKRect rect, SKPaint paint)
    {
        var y = rect.Top + paint.TextSize;
        foreach (var line in WrapTextForSkia(text, rect.Width, paint))
        {
            if (y > rect.Bottom)
            {
                break;
            }

            canvas.DrawText(line, rect.Left, y, paint);
            y += paint.TextSize + 2;
        }
    }

    /// <summary>
    /// Greedy wrap within each '\n' paragraph. A word wider than the width still gets its own line
    /// unbroken. Runs of spaces collapse, and empty paragraphs produce no line.
    /// </summary>
    private static IEnumerable<string> WrapTextForSkia(string text, float width, SKPaint paint)
    {
        foreach (var paragraph in text.Split('\n'))
        {
            var words = paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var line = "";
            foreach (var word in words)
            {
                var candidate = string.IsNullOrWhiteSpace(line) ? word : $"{line} {word}";
                if (paint.MeasureText(candidate) <= width || string.IsNullOrWhiteSpace(line))
                {
                    line = candidate;
                }
                else
                {
                    yield return line;
                    line = word;
                }
            }

            if (!string.IsNullOrWhiteSpace(line))
            {
                yield return line;
            }
        }
    }

    /// <summary>
    /// For each confirmation whose own area exists in the document, stamps the areas returned by
    /// SignatureFieldCoverage.Areas that lie on this page.
    /// </summary>
    private static void DrawPageConfirmations(
        XGraphics graphics,
        PdfPage page,
        LANBEVIADocument document,
        IReadOnlyList<SignatureConfirmation> confirmationsToStamp,
        int pageNumber,
        DateTimeOffset signedAt)
    {
        foreach (var confirmation in confirmationsToStamp)
        {
            var selectedArea = document.Areas.FirstOrDefault(area => area.Id == confirmation.AreaId);
            foreach (var area in AreasToStampForConfirmation(document, confirmation, selectedArea).Where(area => area.PageNumber == pageNumber))
            {
                DrawConfirmationArea(graphics, page, document, area, confirmation, signedAt);
            }
        }
    }

    /// <summary>
    /// The footer has a fixed position 34 points above the bottom and on the right, with a width of
    /// 180–330. On a 595-point page it is 330 wide at x=247. The white fill hides whatever lies
    /// beneath, because no overlap search is made.
    /// </summary>
    private static void DrawSignedFooter(XGraphics graphics, PdfPage page, LANBEVIADocument document, SignatureConfirmation confirmation, DateTimeOffset signedAt)
    {
        var text = $"Department: {DisplayDepartmentName(document.Sector)} | Date: {DisplayDate(confirmation, signedAt)}";
        var font = new XFont("Helvetica", 9, XFontStyleEx.Bold);
        const double margin = 18;
        var width = Math.Min(330, Math.Max(180, page.Width.Point - margin * 2));
        var rect = new PdfSharp.Drawing.XRect(page.Width.Point - width - margin, page.Height.Point - 34, width, 18);
        graphics.DrawRectangle(XBrushes.White, rect);
        graphics.DrawString(text, font, XBrushes.Black, rect, XStringFormats.Center);
    }

    /// <summary>
    /// Drops the stored confirmations for the active area, appends the active one, then keeps the
    /// last confirmation per AreaId. The active one therefore wins its area, and among duplicate
    /// stored entries the later one wins.
    /// </summary>
    private static IEnumerable<SignatureConfirmation> ConfirmationsToStamp(LANBEVIADocument document, SignatureConfirmation activeConfirmation)
    {
        return document.Confirmations
            .Where(confirmation => confirmation.AreaId != activeConfirmation.AreaId)
            .Append(activeConfirmation)
            .GroupBy(confirmation => confirmation.AreaId)
            .Select(group => group.Last());
    }

    /// <summary>
    /// Appends an A4 page (210x297 mm) with a title at y=64 and rows starting at y=98, each 24
    /// apart.
    /// </summary>
    private static void AppendAuditPage(
        PdfSharp.Pdf.PdfDocument pdf,
        string signedCopyPath,
        LANBEVIADocument document,
        SignatureConfirmation confirmation,
        DateTimeOffset signedAt)
    {
        var page = pdf.AddPage();
        page.Width = XUnit.FromMillimeter(210);
        page.Height = XUnit.FromMillimeter(297);

        using var gfx = XGraphics.FromPdfPage(page);
        var title = new XFont("Helvetica", 18, XFontStyleEx.Bold);
        var label = new XFont("Helvetica", 10, XFontStyleEx.Bold);
        var value = new XFont("Helvetica", 10, XFontStyleEx.Regular);
        var y = 64d;

        gfx.DrawString("DocGarriLin signing audit", title, XBrushes.Black, new XPoint(54, y));
        y += 34;

        DrawAuditRow(gfx, label, value, "Document", document.OriginalFileName, ref y);
        DrawAuditRow(gfx, label, value, "Department", DisplayDepartmentName(document.Sector), ref y);
        DrawAuditRow(gfx, label, value, "Signer", confirmation.SignerName, ref y);
        DrawAuditRow(gfx, label, value, "Date", DisplayDate(confirmation, signedAt), ref y);
        // The "O" format keeps the full offset and fractional seconds.
        DrawAuditRow(gfx, label, value, "Signed at", signedAt.ToString("O", CultureInfo.InvariantCulture), ref y);
        DrawAuditRow(gfx, label, value, "Document ID", document.Id.ToString("N"), ref y);
        DrawAuditRow(gfx, label, value, "Confirmation ID", confirmation.Id.ToString("N"), ref y);
        DrawAuditRow(gfx, label, value, "Field count", document.Areas.Count.ToString(CultureInfo.InvariantCulture), ref y);
        DrawAuditRow(gfx, label, value, "Checked boxes", confirmation.CheckedAreaIds.Count.ToString(CultureInfo.InvariantCulture), ref y);

        // The checksum is a SHA-256 hex digest of the file at signedCopyPath as it exists when
        // this runs.
        DrawAuditRow(gfx, label, value, "Source checksum", TryHashFile(signedCopyPath), ref y);

        y += 12;
        gfx.DrawString("Audit appendix. Signed document fields remain unchanged.", value, XBrushes.Black,
            new PdfSharp.Drawing.XRect(54, y, 486, 34), XStringFormats.TopLeft);
    }
    
    /// <summary>
    /// Labels sit in a column at x=54 and values at x=178, and a blank value prints as "-". The
    /// value box is 34 high but rows advance by 24, so a second wrapped line can overlap the next
    /// row.
    /// </summary>
    private static void DrawAuditRow(XGraphics graphics, XFont labelFont, XFont valueFont, string name, string text, ref double y)
    {
        graphics.DrawString(name, labelFont, XBrushes.Black, new PdfSharp.Drawing.XRect(54, y, 118, 18), XStringFormats.TopLeft);
        graphics.DrawString(string.IsNullOrWhiteSpace(text) ? "-" : text, valueFont, XBrushes.Black,
            new PdfSharp.Drawing.XRect(178, y, 360, 34), XStringFormats.TopLeft);
        y += 24;
    }

    /// <summary>
    /// Uses the same label/value layout in a tighter form: columns at 40 and 165, with 18-point
    /// rows.
    /// </summary>
    private static void DrawReportLine(XGraphics graphics, XFont labelFont, XFont valueFont, string label, string value, ref double y)
    {
        graphics.DrawString(label, labelFont, XBrushes.Black, new PdfSharp.Drawing.XRect(40, y, 120, 16), XStringFormats.TopLeft);
        graphics.DrawString(string.IsNullOrWhiteSpace(value) ? "-" : value, valueFont, XBrushes.Black,
            new PdfSharp.Drawing.XRect(165, y, 390, 16), XStringFormats.TopLeft);
        y += 18;
    }

    /// <summary>
    /// Any failure to open or read the file, of whatever kind, yields the text "Unavailable"
    /// instead of a hash.
    /// </summary>
    private static string TryHashFile(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            return Convert.ToHexString(SHA256.HashData(stream));
        }
        catch
        {
            return "Unavailable";
        }
    }

    /// <summary>
    /// Returns nothing when the confirmation's own area was not found. Otherwise it returns the
    /// full set from SignatureFieldCoverage.
    /// </summary>
    internal static IEnumerable<SignatureArea> AreasToStampForConfirmation(
        LANBEVIADocument document,
        SignatureConfirmation confirmation,
        SignatureArea? selectedArea)
    {
        return selectedArea is null
            ? Array.Empty<SignatureArea>()
            : SignatureFieldCoverage.Areas(document, confirmation);
    }

    /// <summary>
    /// PDF counterpart of DrawConfirmationAreaSkia, in points, with each side at least 12. A
    /// signature first tries the recoloured-ink drawing and falls back to embedding the prepared
    /// image.
    /// </summary>
    private static void DrawConfirmationArea(XGraphics graphics, PdfPage page, LANBEVIADocument document, SignatureArea area, SignatureConfirmation confirmation, DateTimeOffset signedAt)
    {
        var pageWidth = page.Width.Point;
        var pageHeight = page.Height.Point;
        var rect = new PdfSharp.Drawing.XRect(
            area.X * pageWidth,
            area.Y * pageHeight,
            Math.Max(12, area.Width * pageWidth),
            Math.Max(12, area.Height * pageHeight));

        if (area.Kind == SignatureAreaKind.Done)
        {
            DrawDoneCheck(graphics, rect);
            return;
        }

        if (area.Kind == SignatureAreaKind.Signature && !string.IsNullOrWhiteSpace(confirmation.SignatureImageBase64))
        {
            var signatureBytes = Convert.FromBase64String(confirmation.SignatureImageBase64);
            var signatureRect = Inset(rect, 3);
            DrawSignatureSignerName(graphics, signatureRect, confirmation.SignerName);
            var inkRect = SignatureInkRect(signatureRect, !string.IsNullOrWhiteSpace(confirmation.SignerName));
            if (DrawSignatureImageAsInk(graphics, inkRect, signatureBytes, SignatureInkXColor(document)))
            {
                return;
            }

            // Reached only when the ink drawing declines; a null prepared image is turned into an
            // exception.
            using var stream = new MemoryStream(PrepareSignatureImageForPdf(signatureBytes) ?? throw new InvalidOperationException("The captured signature image is invalid. Sign again."));
            using var image = XImage.FromStream(stream);
            graphics.DrawImage(image, inkRect);
            return;
        }

        var text = area.Kind switch
        {
            SignatureAreaKind.Text => confirmation.DisplayText,
            SignatureAreaKind.Date => DisplayDate(confirmation, signedAt),
            _ => confirmation.SignerName
        };

        // Unlike the Skia path, a blank value falls back to the signer name.
        if (string.IsNullOrWhiteSpace(text))
        {
            text = confirmation.SignerName;
        }

        // Text areas wrap at 7 points, while other kinds print one 11-point line, left-aligned and
        // vertically centred.
        var textRect = Inset(rect, 4);
        if (area.Kind == SignatureAreaKind.Text)
        {
            DrawWrappedText(
                graphics,
                text.Trim(),
                new XFont("Helvetica", 7, XFontStyleEx.Regular),
                textRect);
            return;
        }

        graphics.DrawString(text.Trim(), new XFont("Helvetica", 11, XFontStyleEx.Regular), XBrushes.Black, textRect, XStringFormats.CenterLeft);
    }

    /// <summary>
    /// Uses the same sizing rule as DrawSignatureSignerNameSkia. The XFont is rebuilt for each 0.5
    /// step because its size cannot be changed in place.
    /// </summary>
    private static void DrawSignatureSignerName(XGraphics graphics, PdfSharp.Drawing.XRect rect, string? signerName)
    {
        if (string.IsNullOrWhiteSpace(signerName))
        {
            return;
        }

        var nameRect = SignatureNameRect(rect);
        var text = signerName.Trim();
        var fontSize = Math.Clamp(nameRect.Height * 0.62, 7, 11);
        var font = new XFont("Helvetica", fontSize, XFontStyleEx.Regular);
        while (graphics.MeasureString(text, font).Width > nameRect.Width && fontSize > 6)
        {
            fontSize -= 0.5;
            font = new XFont("Helvetica", fontSize, XFontStyleEx.Regular);
        }

        graphics.DrawString(text, font, XBrushes.Black, nameRect, XStringFormats.Center);
    }
}
