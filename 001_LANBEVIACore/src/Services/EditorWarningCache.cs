/*
 * Memoizes the geometry warnings for the last set of fields and per-page text rectangles. The
 * cached map is returned while both inputs compare equal element by element, and Clear forces the
 * next Evaluate to recompute.
 */
using System.Collections.ObjectModel;

namespace LANBEVIA.Core.Services;

public sealed class EditorWarningCache
{
    private Models.SignatureArea[]? _fields;
    private Dictionary<int, EditorRect[]>? _text;
    private IReadOnlyDictionary<Guid, string>? _warnings;

    public IReadOnlyDictionary<Guid, string> Evaluate(
        IReadOnlyList<Models.SignatureArea> fields,
        IReadOnlyDictionary<int, IReadOnlyList<EditorRect>> text)
    {
        // The count check plus the lookup of every cached page key means the page sets are
        // identical. Each page's rectangles must also match in order.
        if (_warnings is not null && _fields!.SequenceEqual(fields)
            && _text!.Count == text.Count && _text.All(page =>
                text.TryGetValue(page.Key, out IReadOnlyList<EditorRect>? value)
                && page.Value.SequenceEqual(value)))
        {
            return _warnings;
        }
        var fieldArray = fields.ToArray();
        // Copies are cached so later changes to the caller's lists cannot alter what the next call
        // is compared against.
        var textCopy = text.ToDictionary(page => page.Key, page => page.Value.ToArray());
        IReadOnlyDictionary<Guid, string> warnings = EditorInteractionGeometry.Warnings(
            fieldArray,
            textCopy.ToDictionary(
                page => page.Key,
                page => (IReadOnlyList<EditorRect>)page.Value));
        _fields = fieldArray;
        _text = textCopy;
        // The result is wrapped read-only over a private copy, so callers cannot change the cached
        // warnings.
        _warnings = new ReadOnlyDictionary<Guid, string>(
            new Dictionary<Guid, string>(warnings));
        return _warnings;
    }

    public void Clear()
    {
        _fields = null;
        _text = null;
        _warnings = null;
    }
}
