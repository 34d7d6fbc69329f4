/*
 * Hides documents and parent links that fall within departments the hierarchy marks as not
 * visible.
 */
using System.Linq;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.App.Services;

public static class DepartmentVisibilityPolicy
{
    public static bool IsDocumentVisible(LANBEVIADataSet data, string? department)
    {
        return !data.SectorNames.Any(pair =>
            DepartmentDisplay.IsWithin(department, pair.Value)
            && !DepartmentHierarchy.IsVisible(data, pair.Key));
    }

    public static int VisibleParent(LANBEVIADataSet data, int parent)
    {
        // A hidden positive parent is replaced by 0.
        return parent <= 0 || DepartmentHierarchy.IsVisible(data, parent) ? parent : 0;
    }
}
