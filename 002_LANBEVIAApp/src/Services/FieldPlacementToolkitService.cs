/*
 * Adjusts signature areas on a page. It snaps positions and sizes to a grid, copies an area to
 * another page, locks or unlocks a batch, and sorts areas. Every method builds new records with
 * with-expressions and leaves its input records unchanged.
 */
using LANBEVIA.Core.Models;

namespace LANBEVIA.App.Services;

public sealed class FieldPlacementToolkitService
{
    public LANBEVIA.Core.Models.SignatureArea Snap(LANBEVIA.Core.Models.SignatureArea area,
        int gridColumns = 48, int gridRows = 64)
    {
        // A grid size of zero or less would divide by zero in SnapRatio, so the area is returned
        // unchanged.
        if (gridColumns <= 0 || gridRows <= 0) return area;
        return area with
        {
            X = SnapRatio(area.X, gridColumns),
            Y = SnapRatio(area.Y, gridRows),
            Width = Math.Clamp(SnapRatio(area.Width, gridColumns), 0.01, 1),
            Height = Math.Clamp(SnapRatio(area.Height, gridRows), 0.01, 1)
        };
    }

    public LANBEVIA.Core.Models.SignatureArea DuplicateToPage(LANBEVIA.Core.Models.SignatureArea area, int pageNumber) =>
        area with { Id = Guid.NewGuid(), PageNumber = Math.Max(1, pageNumber), IsLocked = false };

    public IReadOnlyList<LANBEVIA.Core.Models.SignatureArea> LockAll(
        IEnumerable<LANBEVIA.Core.Models.SignatureArea> areas, bool locked) =>
        [.. areas.Select(area => area with { IsLocked = locked })];

    public IReadOnlyList<LANBEVIA.Core.Models.SignatureArea> Sort(IEnumerable<LANBEVIA.Core.Models.SignatureArea> areas) =>
        [.. areas.OrderBy(area => area.PageNumber).ThenBy(area => area.Kind)
            .ThenBy(area => area.Y).ThenBy(area => area.X)];

    /// <summary>
    /// Values are ratios of the page. For example, 0.51 on 48 divisions gives 24.48, which rounds
    /// to 24 and snaps to 0.5. Results are clamped to the range 0 to 1.
    /// </summary>
    private static double SnapRatio(double value, int divisions) =>
        Math.Clamp(Math.Round(value * divisions) / divisions, 0, 1);
}
