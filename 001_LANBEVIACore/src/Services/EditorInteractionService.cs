/*
 * Geometry helpers for placing signature areas on a page, where area positions and sizes are
 * stored as fractions of the page's width and height. Page sizes arrive in points and are turned
 * into millimetres with MillimetresPerPoint, so areas can be edited in millimetres and mapped
 * back. Also covers auto-scroll speed near viewport edges, zoom scroll anchoring, rubber-band
 * selection, nudge steps and per-field placement warnings.
 */
using LANBEVIA.Core.Models;

namespace LANBEVIA.Core.Services;

public readonly record struct EditorRect(double X, double Y, double Width, double Height)
{
        public double Right => X + Width;
        public double Bottom => Y + Height;
        /// <summary>
        /// Strict comparisons, so rectangles that only share an edge do not count as intersecting.
        /// </summary>
        public bool Intersects(EditorRect other) => X < other.Right && Right > other.X && Y < other.Bottom && Bottom > other.Y;
        public static EditorRect From(SignatureArea area) => new(area.X, area.Y, area.Width, area.Height);
}

public static class EditorInteractionGeometry
{
        public const double MillimetresPerPoint = 0.35277777777777775;
        public static double EdgeVelocity(double position, double viewport, double edge = 48, double maximum = 14)
        {
                if (viewport <= 0 || edge <= 0)
                        return 0;
                // The edge zone is capped at half the viewport so the two zones never overlap.
                // With viewport 500 and edge 48, position 12 gives -14 * 36/48 = -10.5, and
                // position 490 gives 14 * 38/48 ≈ 11.08.
                edge = Math.Min(edge, viewport / 2);
                if (position < edge)
                        return -maximum * Math.Clamp((edge - position) / edge, 0, 1);
                if (position > viewport - edge)
                        return maximum * Math.Clamp((position - viewport + edge) / edge, 0, 1);
                return 0;
        }
        public static double AnchoredScroll(double pageOriginBefore, double pageOriginAfter, double pagePointer, double viewportPointer, double zoomRatio)
                => Math.Max(0, pageOriginAfter + pagePointer * zoomRatio - viewportPointer);
        /// <summary>
        /// Normalises drag corners so the result is the same whichever direction the user drags.
        /// </summary>
        public static EditorRect Rectangle(double x1, double y1, double x2, double y2) => new(Math.Min(x1,x2), Math.Min(y1,y2), Math.Abs(x2-x1), Math.Abs(y2-y1));
        public static IReadOnlyList<Guid> SelectRectangle(IEnumerable<SignatureArea> fields,int page,EditorRect selection) => fields.Where(area => area.PageNumber == page && EditorRect.From(area).Intersects(selection)).Select(area => area.Id).ToArray();
        /// <summary>
        /// Turns a 0.2 mm or 2 mm step into a page fraction. A 595 pt side is about 209.9 mm, so a
        /// fine step is about 0.00095.
        /// </summary>
        public static double NudgeRatio(double pagePoints,bool coarse) => (coarse?2:0.2)/(pagePoints*MillimetresPerPoint);
        public static EditorRect Millimetres(SignatureArea area,double widthPoints,double heightPoints)
        {
                double w=widthPoints*MillimetresPerPoint,h=heightPoints*MillimetresPerPoint;
                return new(area.X*w,area.Y*h,area.Width*w,area.Height*h);
        }
        public static SignatureArea FromMillimetres(SignatureArea area,EditorRect value,double widthPoints,double heightPoints)
        {
                double w=widthPoints*MillimetresPerPoint,h=heightPoints*MillimetresPerPoint;
                // Allows 0.001 mm beyond the page edge for rounding, and the fractions are then
                // capped at 1.
                if(!double.IsFinite(w)||!double.IsFinite(h)||w<=0||h<=0||!double.IsFinite(value.X)||!double.IsFinite(value.Y)||!double.IsFinite(value.Width)||!double.IsFinite(value.Height)||value.X<0||value.Y<0||value.Width<=0||value.Height<=0||value.Right>w+0.001||value.Bottom>h+0.001)throw new ArgumentOutOfRangeException(nameof(value));
                return area with { X=value.X/w,Y=value.Y/h,Width=Math.Min(value.Width/w,1),Height=Math.Min(value.Height/h,1)};
        }
        public static IReadOnlyDictionary<Guid,string> Warnings(IReadOnlyList<SignatureArea> fields,IReadOnlyDictionary<int,IReadOnlyList<EditorRect>> text)
        {
                Dictionary<Guid,string> warnings=new();
                foreach(var group in fields.GroupBy(area=>area.PageNumber)){var pageFields=group.ToArray();
                        // A small tolerance above 1 avoids flagging rounding noise. Reasons are
                        // joined in the order outside, overlap, text, and only fields with at
                        // least one reason get an entry.
                        foreach(var field in pageFields){var rect=EditorRect.From(field);var reasons=new List<string>();if(rect.Right>1.000000001||rect.Bottom>1.000000001)reasons.Add("outside");
                                if(pageFields.Any(other=>other.Id!=field.Id&&rect.Intersects(EditorRect.From(other))))reasons.Add("overlap");
                                if(text.TryGetValue(group.Key,out var textRects)&&textRects.Any(rect.Intersects))reasons.Add("text");
                                if(reasons.Count>0)warnings[field.Id]=string.Join(',',reasons);}}
                return warnings;
        }
}
