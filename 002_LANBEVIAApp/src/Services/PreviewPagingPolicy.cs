using LANBEVIA.Core.Services;

namespace LANBEVIA.App.Services;

/// <summary>
/// Identifies one real preview page without tying geometry policy to a MAUI
/// view.
/// </summary>
public readonly record struct PreviewPageBounds(
    int PageNumber,
    double Top,
    double Height);

/// <summary>
/// Selects a rendered scroll window and the pixel-safe scale for its pages.
/// </summary>
public static class PreviewPagingPolicy
{
    /// <summary>
    /// Returns the first and last page numbers to render: every page overlapping the viewport plus
    /// one neighbor on each side. Null only when there are no pages.
    /// </summary>
    public static PreviewPageWindow? VisibleWindow(
        IReadOnlyList<PreviewPageBounds> pages,
        double y,
        double height)
    {
        if (pages.Count == 0)
            return null;
        // A zero, negative or non-finite viewport height cannot locate anything, so it falls back
        // to the first page and its successor, or just the first page when it is alone.
        if (height <= 0 || !double.IsFinite(height))
            return new(
                pages[0].PageNumber,
                pages[Math.Min(1, pages.Count - 1)].PageNumber);
        for (var index = 1; index < pages.Count; index++)
        {
            // Page tops must be finite and strictly increasing for the forward scans below, and
            // otherwise the same leading-pages fallback applies.
            if (!double.IsFinite(pages[index].Top)
                || pages[index].Top <= pages[index - 1].Top)
            {
                return new(
                    pages[0].PageNumber,
                    pages[Math.Min(1, pages.Count - 1)].PageNumber);
            }
        }

        y = double.IsFinite(y) ? Math.Max(0, y) : 0;
        var first = 0;
        // Skips pages whose bottom edge is at or above the viewport top; the last page is never
        // skipped, so first stays in range.
        while (first < pages.Count - 1
               && pages[first].Top + pages[first].Height <= y)
        {
            first++;
        }
        var last = first;
        // Extends through every page that starts before the viewport bottom. With tops 0, 1000 and
        // 2000, y 900 and height 200, first and last are indices 0 and 1, and the window widens to
        // 0 through 2.
        while (last < pages.Count - 1
               && pages[last + 1].Top < y + height)
        {
            last++;
        }
        return new(
            pages[Math.Max(0, first - 1)].PageNumber,
            pages[Math.Min(pages.Count - 1, last + 1)].PageNumber);
    }

    // Keep only a slight, bounded oversample. Screen zoom supplies the crisp
    // content; a large multiplier spends time and memory on pixels that the
    // fixed-size preview cannot display.
    private const float PreviewDeviceScale = 1.15f;

    public static float RasterScale(
        double width,
        double height,
        int windowPages)
    {
        var pixelBudget = RasterPixelBudget(windowPages);
        // The default oversample is kept when the rounded-up bitmap fits both the per-page pixel
        // budget and a 4096-pixel long edge.
        if (Math.Ceiling(width * PreviewDeviceScale)
                * Math.Ceiling(height * PreviewDeviceScale)
                <= pixelBudget
            && Math.Ceiling(
                Math.Max(width, height) * PreviewDeviceScale)
                <= 4096)
        {
            return PreviewDeviceScale;
        }

        var longEdgeBudget = Math.Min(
            4096,
            pixelBudget);
        // Takes the largest scale, at most 1.15, that meets both the area budget and the long-edge
        // limit.
        var preferredScale = Math.Min(
            1.15,
            Math.Min(
                Math.Sqrt(pixelBudget / (width * height)),
                longEdgeBudget / Math.Max(width, height)));
        var boundedWidth = Math.Max(1, Math.Floor(width * preferredScale));
        var boundedHeight = Math.Max(
            1,
            Math.Floor(height * preferredScale));
        // Flooring to whole pixels and the slight shave keep width times scale from rounding back
        // up past the budget.
        return (float)Math.Min(
            boundedWidth / width,
            boundedHeight / height) * 0.999999f;
    }

    /// <summary>
    /// Spreads the existing decoded-byte cap across one-to-three rendered
    /// neighbors. Short windows cannot grow sharper memory-bound pixels;
    /// longer windows compress each rendered page.
    /// </summary>
    internal static int RasterPixelBudget(int windowPages)
        => Math.Max(
            1,
            Math.Min(
                1000000,
                4194304
                    / Math.Max(1, windowPages)));
}
