namespace LANBEVIA.App.Services;

/// <summary>Measured, deterministic scale calculation for document "fit" commands.</summary>
public static class PreviewFitGeometry
{
    public const double MinimumZoom = 0.05;
    public const double MaximumZoom = 4.0;
    private const double HorizontalChrome = 32;
    private const double HorizontalChromeForHeightFit = 64;

    /// <summary>
    /// Multiplies the current zoom by the relative constraint needed to fit the page
    /// inside the measured scrollable viewport. Height is only considered when fitting height.
    /// </summary>
    public static double Calculate(
        double pageWidth,
        double pageHeight,
        double currentZoom,
        double viewportWidth,
        double viewportHeight,
        bool fitHeight)
    {
        // Invalid input or a viewport no wider than the margins returns the current zoom
        // unchanged, or 1 when that zoom is unusable.
        if (!double.IsFinite(pageWidth)
            || !double.IsFinite(pageHeight)
            || !double.IsFinite(currentZoom)
            || !double.IsFinite(viewportWidth)
            || !double.IsFinite(viewportHeight)
            || pageWidth <= 0
            || pageHeight <= 0
            || currentZoom <= 0
            || viewportWidth <= HorizontalChrome
            || viewportHeight <= HorizontalChromeForHeightFit)
            return double.IsFinite(currentZoom) && currentZoom > 0 ? currentZoom : 1;

        // The page size is taken at the current zoom, so the ratio scales that zoom. Example: page
        // 500 wide, viewport 532, zoom 1.5 gives 500/500 = 1, so zoom stays 1.5.
        var relativeScale = (viewportWidth - HorizontalChrome) / pageWidth;
        if (fitHeight)
            relativeScale = Math.Min(relativeScale, (viewportHeight - HorizontalChromeForHeightFit) / pageHeight);

        // The result is held between 0.05 and 4.0.
        return Math.Clamp(currentZoom * relativeScale, MinimumZoom, MaximumZoom);
    }
}
