/*
 * Lays out signature fields on a page using page-relative coordinates, where 0 to 1 spans the page
 * width and the page height. Each operation returns new SignatureArea records built with `with`
 * and leaves its inputs unchanged. Single-field edits optionally snap values to a grid and then
 * clamp them back onto the page. Group edits work on each page separately, leave locked fields
 * alone and return results in input order. Neighbour alignment nudges a field to a nearby start,
 * centre or end line, and the guide query reports the line that matches exactly.
 */
using LANBEVIA.Core.Models;

namespace LANBEVIA.Core.Services;

public static class FieldPlacementGeometry
{
    /// <summary>
    /// Math.Round defaults to round-half-to-even. With step 0.005, the value 0.1234 gives 24.68,
    /// which rounds to 25, so the result is 0.125.
    /// </summary>
    public static double Snap(double value, bool enabled, double step = 0.005)
        => enabled ? Math.Round(value / step) * step : value;
    /// <summary>
    /// The upper bound 1 - size keeps the far edge on the page. Math.Max stops that bound going
    /// below zero when size exceeds 1, so the field is then pinned at 0 and Math.Clamp is never
    /// given min &gt; max.
    /// </summary>
    public static double ClampPosition(double value, double size) => Math.Clamp(value, 0, Math.Max(0, 1 - size));
    /// <summary>
    /// Centres the field on the point, snaps its top-left corner and then clamps that corner onto
    /// the page.
    /// </summary>
    public static SignatureArea Place(SignatureArea area, double centerX, double centerY, bool snap = false)
        => area with { X = ClampPosition(Snap(centerX - area.Width / 2, snap), area.Width), Y = ClampPosition(Snap(centerY - area.Height / 2, snap), area.Height) };
    public static SignatureArea Draw(SignatureArea area, double x1, double y1, double x2, double y2, bool snap = false, double pageAspect = 0.7071)
    {
        // Taking the minimum of the two drag points lets the rectangle be drawn in any direction.
        // Capping the corner at 0.995 keeps the upper bound 1 - x at or above the 0.005 minimum
        // used on the next lines.
        var x = Math.Clamp(Snap(Math.Min(x1, x2), snap), 0, 0.995);
        var y = Math.Clamp(Snap(Math.Min(y1, y2), snap), 0, 0.995);
        var width = Math.Clamp(Snap(Math.Abs(x2 - x1), snap), 0.005, 1 - x);
        var height = Math.Clamp(Snap(Math.Abs(y2 - y1), snap), 0.005, 1 - y);
        // Keep a Done signature visually one-to-one on the page.
        if (area.Kind == SignatureAreaKind.Done)
        {
            // Multiplying width by pageAspect puts it in the same units as height, and the smaller
            // side sets the square. For example, width 0.2, height 0.3 and aspect 0.7071 give
            // units 0.1414, so width stays 0.2 and height becomes 0.1414. Only shrinking happens
            // here, so the field stays on the page.
            var units = Math.Min(width * pageAspect, height);
            width = units / pageAspect;
            height = units;
        }
        return area with { X = x, Y = y, Width = width, Height = height };
    }
    public static SignatureArea CheckboxSize(SignatureArea area, double sideHeight, double pageAspect)
    {
        // pageAspect is a divisor below, so zero, negative and non-finite values are rejected
        // first.
        if (!double.IsFinite(pageAspect) || pageAspect <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(pageAspect));
        }
        // Capping height at pageAspect keeps width = height / pageAspect at or below 1. For
        // example, 0.05 with aspect 0.7071 gives width 0.0707.
        var height = Math.Clamp(sideHeight, 0.005, Math.Min(1, pageAspect));
        var width = height / pageAspect;
        return area with
        {
            Width = width,
            Height = height,
            X = ClampPosition(area.X, width),
            Y = ClampPosition(area.Y, height)
        };
    }
    public static SignatureArea Resize(SignatureArea area, bool leftCorner, bool topCorner, double dx, double dy, double pageAspect, bool snap = false)
    {
        // A locked field is returned as it is, whatever the drag.
        if (area.IsLocked)
        {
            return area;
        }

        // `right` and `bottom` hold the edges that stay fixed, which are the edges opposite the
        // dragged corner. For a right-hand corner, `right` is the left edge X.
        var right = leftCorner ? area.X + area.Width : area.X;
        var bottom = topCorner ? area.Y + area.Height : area.Y;
        // Dragging a left or top corner by a positive delta shrinks the field. Snapping applies to
        // the size, and no field goes below 0.005.
        var width = Math.Max(0.005, Snap(area.Width + (leftCorner ? -dx : dx), snap));
        var height = Math.Max(0.005, Snap(area.Height + (topCorner ? -dy : dy), snap));

        // Keep the opposite corner fixed and stop growth at the page edge.
        var maxWidth = leftCorner ? right : 1 - right;
        var maxHeight = topCorner ? bottom : 1 - bottom;
        width = Math.Min(width, maxWidth);
        height = Math.Min(height, maxHeight);
        if (area.Kind == SignatureAreaKind.Done)
        {
            // Convert to physical PDF-page units using the real page aspect.
            var dominantWidth = Math.Abs(dx * pageAspect) >= Math.Abs(dy);
            // The room left before the page edge also caps the square side.
            var units = Math.Min(dominantWidth ? width * pageAspect : height, Math.Min(maxWidth * pageAspect, maxHeight));
            width = units / pageAspect;
            height = units;
        }

        // The position is rebuilt from the fixed edges, so the edge opposite the dragged corner
        // does not move.
        return area with
        {
            X = leftCorner ? right - width : right,
            Y = topCorner ? bottom - height : bottom,
            Width = width,
            Height = height
        };
    }
    public static IReadOnlyList<SignatureArea> MoveGroup(IReadOnlyList<SignatureArea> areas, double dx, double dy, bool snap = false)
    {
        // ToDictionary throws on duplicate Ids.
        var result = areas.ToDictionary(area => area.Id, area => area);
        foreach (var page in areas.Where(area => !area.IsLocked).GroupBy(area => area.PageNumber))
        {
            // Every unlocked field on a page shares one step, clamped so the whole group stays on
            // the page and keeps its layout. For example, a rightmost edge at 0.95 limits dx 0.2
            // to 0.05.
            var stepX = Math.Clamp(Snap(dx, snap), -page.Min(area => area.X), Math.Max(0, 1 - page.Max(area => area.X + area.Width)));
            var stepY = Math.Clamp(Snap(dy, snap), -page.Min(area => area.Y), Math.Max(0, 1 - page.Max(area => area.Y + area.Height)));
            foreach (var area in page)
            {
                result[area.Id] = area with { X = area.X + stepX, Y = area.Y + stepY };
            }
        }
        return areas.Select(area => result[area.Id]).ToArray();
    }
    public static SignatureArea AlignToNeighbours(SignatureArea moved, IEnumerable<SignatureArea> neighbours, double toleranceX, double toleranceY)
    {
        // Only fields on the same page, other than the moved field itself, count as neighbours.
        var others = neighbours.Where(area => area.PageNumber == moved.PageNumber && area.Id != moved.Id).ToArray();
        return moved with
        {
            X = Axis(moved.X, moved.Width, others.Select(area => (area.X, area.Width)), toleranceX),
            Y = Axis(moved.Y, moved.Height, others.Select(area => (area.Y, area.Height)), toleranceY)
        };
    }
    public static (double? X, double? Y) AlignmentGuides(SignatureArea field, IEnumerable<SignatureArea> neighbours)
    {
        var others = neighbours.Where(area => area.PageNumber == field.PageNumber && area.Id != field.Id).ToArray();
        return (Guide(field.X, field.Width, others.Select(area => (area.X, area.Width))),
            Guide(field.Y, field.Height, others.Select(area => (area.Y, area.Height))));
    }
    /// <summary>
    /// Locked fields keep their size. All others, including the reference if it is in the list,
    /// take the reference size and are clamped again.
    /// </summary>
    public static IReadOnlyList<SignatureArea> MatchSizes(IReadOnlyList<SignatureArea> areas, SignatureArea reference)
        => areas.Select(area => area.IsLocked
            ? area
            : area with { Width = reference.Width, Height = reference.Height, X = ClampPosition(area.X, reference.Width), Y = ClampPosition(area.Y, reference.Height) }).ToArray();
    public static IReadOnlyList<SignatureArea> Distribute(IReadOnlyList<SignatureArea> areas, bool horizontal)
    {
        var result = areas.ToDictionary(area => area.Id, area => area);
        foreach (var page in areas.Where(area => !area.IsLocked).GroupBy(area => area.PageNumber))
        {
            var group = page.OrderBy(area => horizontal ? area.X : area.Y).ToArray();
            // The first and last fields stay in place, so fewer than three leaves nothing to
            // spread.
            if (group.Length < 3)
            {
                continue;
            }
            var start = horizontal ? group[0].X : group[0].Y;
            var end = horizontal
                ? group[^1].X + group[^1].Width
                : group[^1].Y + group[^1].Height;
            var total = group.Sum(area => horizontal ? area.Width : area.Height);
            // For example, start 0.1, end 0.9 and widths 0.1, 0.1 and 0.2 give a gap of (0.8 -
            // 0.4) / 2 = 0.2, placing the fields at 0.1, 0.4 and 0.7.
            var gap = (end - start - total) / (group.Length - 1);
            // Preserve sizes and edges if the fields do not fit between the outer edges.
            if (gap < 0)
            {
                continue;
            }
            var cursor = start;
            foreach (var area in group)
            {
                result[area.Id] = horizontal ? area with { X = cursor } : area with { Y = cursor };
                cursor += (horizontal ? area.Width : area.Height) + gap;
            }
        }
        return areas.Select(area => result[area.Id]).ToArray();
    }
    /// <summary>
    /// Builds a stack of a name label, the signature and a date label, with a 0.008 gap between
    /// each pair. The signature height is capped at 0.6, and each label is 0.035 high or half the
    /// signature height, whichever is smaller.
    /// </summary>
    public static IReadOnlyList<SignatureArea> SignatureGroup(SignatureArea signature)
    {
        var height = Math.Min(signature.Height, .6);
        var label = Math.Min(.035, height / 2);
        // The top is clamped for the whole stack's height. For example, signature Y 0.05 with
        // height 0.1 gives a top of 0.007 and a date label at 0.158.
        var y = ClampPosition(signature.Y - label - .008, height + 2 * label + .016);
        return
        [
            new SignatureArea { Kind = SignatureAreaKind.Name, PageNumber = signature.PageNumber, X = signature.X, Y = y, Width = signature.Width, Height = label },
            signature with { Y = y + label + .008, Height = height },
            new SignatureArea { Kind = SignatureAreaKind.Date, PageNumber = signature.PageNumber, X = signature.X, Y = y + label + .008 + height + .008, Width = signature.Width, Height = label }
        ];
    }
    /// <summary>
    /// Scales the relative rectangle by the pixel width and height.
    /// </summary>
    public static (double X, double Y, double W, double H) ToPixels(SignatureArea area, double width, double height)
        => (area.X * width, area.Y * height, area.Width * width, area.Height * height);
    internal static double Axis(double origin, double size, IEnumerable<(double Origin, double Size)> peers, double tolerance)
    {
        // Offsets that would line up the start, centre or end with a peer are gathered, and the
        // smallest absolute one wins. With no peers, FirstOrDefault yields 0. For example, origin
        // 0.30 and size 0.1 against a peer at 0.28 with size 0.2 give -0.02, which is applied if
        // the tolerance is at least 0.02.
        var delta = peers.SelectMany(peer => new[] { peer.Origin - origin, peer.Origin + peer.Size / 2 - origin - size / 2, peer.Origin + peer.Size - origin - size })
            .OrderBy(Math.Abs).FirstOrDefault();
        return ClampPosition(origin + (Math.Abs(delta) <= tolerance ? delta : 0), size);
    }
    /// <summary>
    /// Returns the first line where start, centre or end matches the same feature of another field
    /// to within 1e-9, and null if none does.
    /// </summary>
    internal static double? Guide(double origin, double size, IEnumerable<(double Origin, double Size)> others)
    {
        foreach (var other in others)
        {
            if (Math.Abs(origin - other.Origin) < 1e-9)
            {
                return origin;
            }
            if (Math.Abs(origin + size / 2 - other.Origin - other.Size / 2) < 1e-9)
            {
                return origin + size / 2;
            }
            if (Math.Abs(origin + size - other.Origin - other.Size) < 1e-9)
            {
                return origin + size;
            }
        }
        return null;
    }
}
