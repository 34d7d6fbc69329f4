/*
 * Turns a viewport's size, font scale and insets into pixel sizes and a mode for the signing
 * screen. Calculate pads the usable area and sizes the footer from how many rows the longest
 * action label needs. It keeps a header only when there is room, then tries a side-by-side
 * preview, then a stacked one, and otherwise uses Focused with no preview. Whatever height remains
 * goes to an optional metadata strip and the signature pad. Worksite mode raises touch targets
 * from 48 to 60 and spacing from 8 to 12.
 */
namespace LANBEVIA.App.Services;

public readonly record struct SigningViewport(
    double Width,
    double Height,
    double FontScale = 1,
    Thickness SafeInsets = default,
    double KeyboardInset = 0);

public sealed record SigningLayout(
    SigningLayoutMode Mode,
    Thickness Padding,
    double Spacing,
    double TargetSize,
    double ControlHeight,
    double FooterHeight,
    double HeaderHeight,
    double MetadataHeight,
    double PreviewHeight,
    double SigningWidth,
    double PadHeight);

public static class SigningLayoutPolicy
{
    public static SigningLayout Calculate(
        SigningViewport viewport,
        bool worksite,
        bool hasPreview,
        int longestActionLength = 12)
    {
        // NaN, infinite or negative insets count as zero, so bad platform values cannot shrink the
        // usable area.
        static double Inset(double value) => double.IsFinite(value) ? Math.Max(0, value) : 0;

        if (!double.IsFinite(viewport.Width) || viewport.Width <= 0 ||
            !double.IsFinite(viewport.Height) || viewport.Height <= 0)
            throw new ArgumentOutOfRangeException(nameof(viewport));

        var fontScale = double.IsFinite(viewport.FontScale) && viewport.FontScale > 0
            ? viewport.FontScale
            : 1;
        // The bottom takes the larger of the safe-area and keyboard insets, not their sum.
        var padding = new Thickness(
            12 + Inset(viewport.SafeInsets.Left),
            12 + Inset(viewport.SafeInsets.Top),
            12 + Inset(viewport.SafeInsets.Right),
            12 + Math.Max(Inset(viewport.SafeInsets.Bottom), Inset(viewport.KeyboardInset)));
        var usableWidth = Math.Max(0, viewport.Width - padding.HorizontalThickness);
        var usableHeight = Math.Max(0, viewport.Height - padding.VerticalThickness);
        var targetSize = worksite ? 60d : 48d;
        var spacing = worksite ? 12d : 8d;
        var controlHeight = targetSize;
        // Estimates how many characters fit per row at 7 units each, scaled. For example, width
        // 400, no insets, scale 1, non-worksite gives usable 376 and floor(((376-8)/2-24)/7) = 22,
        // so a 12-character label needs one row and the footer stays at 48.
        var actionsPerRow = Math.Max(1, Math.Floor(((usableWidth - spacing) / 2 - 24) / (7 * fontScale)));
        var actionRows = Math.Max(1, Math.Ceiling(Math.Max(1, longestActionLength) / actionsPerRow));
        var footerHeight = Math.Max(
            targetSize,
            actionRows * 20 * fontScale + 16);
        var contextHeight = Math.Max(targetSize, 28 * fontScale + 16);
        // The header is kept only if the context row, footer, one control, 160 for the pad and
        // four spacings all fit; otherwise its height is 0.
        var headerHeight = usableHeight >= contextHeight + footerHeight + controlHeight + 160 + spacing * 4
            ? contextHeight
            : 0;
        var availableHeight = Math.Max(0, usableHeight - headerHeight - footerHeight - spacing * 2);
        // At scale 1, non-worksite, this is 96+48+160+16 = 320.
        var minimumPreview = 96 * fontScale + controlHeight + 160 + spacing * 2;
        var minimumSigningWidth = Math.Max(320, 280 * fontScale);
        var mode = SigningLayoutMode.Focused;
        var preferredPreviewHeight = 0d;

        // Side-by-side needs a signing column plus 360 for the preview and spacing, and enough
        // height.
        if (hasPreview && usableWidth >= minimumSigningWidth + 360 + spacing && availableHeight >= Math.Max(220, minimumPreview))
        {
            mode = SigningLayoutMode.SideBySide;
            // The signing column takes at least 40% of the width but always leaves 360 plus
            // spacing for the preview.
            minimumSigningWidth = Math.Min(usableWidth - 360 - spacing, Math.Max(minimumSigningWidth, usableWidth * 0.4));
        }
        else if (hasPreview && availableHeight >= minimumPreview + 220 + spacing)
        {
            mode = SigningLayoutMode.Stacked;
            // The preview gets up to 35% of the height, never leaving less than minimumPreview
            // below it.
            preferredPreviewHeight = Math.Min(availableHeight * 0.35, availableHeight - minimumPreview - spacing);
        }

        var lowerHeight = availableHeight - preferredPreviewHeight - (preferredPreviewHeight > 0 ? spacing : 0);
        // Metadata appears only when the lower area can hold minimumPreview; the pad gets what is
        // left.
        var metadataHeight = lowerHeight >= minimumPreview ? 96 * fontScale : 0;
        var padHeight = Math.Max(0, lowerHeight - controlHeight - metadataHeight - spacing * 2);
        return new SigningLayout(
            mode,
            padding,
            spacing,
            targetSize,
            controlHeight,
            footerHeight,
            headerHeight,
            metadataHeight,
            preferredPreviewHeight,
            mode == SigningLayoutMode.SideBySide ? minimumSigningWidth : usableWidth,
            padHeight);
    }
}
