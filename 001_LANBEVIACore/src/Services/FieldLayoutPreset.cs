/*
 * Replays a saved set of fields onto another document whose page aspect ratios are passed in.
 * Every field gets a fresh Id. Done checkboxes are resized for the target page's aspect, and all
 * positions are clamped.
 */
using LANBEVIA.Core.Models;

namespace LANBEVIA.Core.Services;

/// <summary>
/// Positions and relative sizes, including page aspect under the existing invariant
/// normalized-geometry model.
/// </summary>
public sealed record FieldLayoutPreset(
    Guid Id,
    string Name,
    IReadOnlyList<SignatureArea> Fields,
    IReadOnlyDictionary<int, double> PageAspects)
{
    public IReadOnlyList<SignatureArea> Apply(
        IReadOnlyDictionary<int, double> targetAspects)
    {
        // An empty preset is rejected the same way as one that uses a page number missing from the
        // target.
        if (Fields.Count == 0 || Fields.Any(field =>
            !targetAspects.ContainsKey(field.PageNumber)))
        {
            throw new InvalidOperationException("The layout contains pages not present in this document.");
        }
        return Fields.Select(field =>
            {
                field.Validate();
                // A new Id lets the same preset be applied more than once without duplicate field
                // identities.
                SignatureArea next = field with { Id = Guid.NewGuid() };
                if (next.Kind == SignatureAreaKind.Done)
                {
                    // The current height and the target page's aspect are passed on to
                    // CheckboxSize.
                    next = FieldPlacementGeometry.CheckboxSize(
                        next,
                        next.Height,
                        targetAspects[next.PageNumber]);
                }
                // Clamping runs after resizing, so it uses the checkbox's final width and height.
                return next with
                {
                    X = FieldPlacementGeometry.ClampPosition(next.X, next.Width),
                    Y = FieldPlacementGeometry.ClampPosition(next.Y, next.Height)
                };
            })
            .ToArray();
    }
}
