/*
 * Builds the editor inspector's page and field rows from a document, and decides whether keyboard
 * input may reach the editor. Create makes one row per page, labelled with its area count, and one
 * row per area in page, Y, X order. Matches compares a new result with the previous one element by
 * element, so unchanged rows can be detected. The focus policy walks up from the focused object
 * through parents supplied by the caller.
 */
namespace LANBEVIA.App.Services;

internal sealed record InspectorPageRow(int PageNumber, string Text);

internal sealed record InspectorFieldRow(Guid FieldId, int PageNumber, string Text);

internal sealed record EditorInspectorRows(
    Guid? DocumentId,
    IReadOnlyList<InspectorPageRow> Pages,
    IReadOnlyList<InspectorFieldRow> Fields,
    string EmptyPagesText,
    string EmptyFieldsText)
{
    public static EditorInspectorRows Create(
        LANBEVIA.Core.Models.LANBEVIADocument? document, int? previewPages,
        string pageLabel, string selectDocumentText, string noFieldsText,
        Func<LANBEVIA.Core.Models.SignatureArea, int, string> fieldText)
    {
        if (document == null)
            return new EditorInspectorRows(
                null, Array.Empty<InspectorPageRow>(), Array.Empty<InspectorFieldRow>(),
                selectDocumentText, selectDocumentText);

        // Highest page that holds an area, or 1 when there are none, so pages carrying areas are
        // never cut off by a short preview count.
        var observed = document.Areas.Select(area => area.PageNumber).DefaultIfEmpty(1).Max();
        // Example: the preview reports 3 pages but an area sits on page 5, so 5 page rows are
        // built.
        var pages = Math.Max(previewPages ?? 1, observed);
        var counts = document.Areas.GroupBy(area => area.PageNumber)
            .ToDictionary(group => group.Key, group => group.Count());
        var pageRows = Enumerable.Range(1, pages)
            .Select(page => new InspectorPageRow(
                page,
                $"{pageLabel} {page} ({counts.GetValueOrDefault(page)})"))
            .ToArray();
        var fieldRows = document.Areas
            .OrderBy(area => area.PageNumber).ThenBy(area => area.Y).ThenBy(area => area.X)
            .Select((area, index) => new InspectorFieldRow(
                area.Id, area.PageNumber, fieldText(area, index + 1)))
            .ToArray();
        return new EditorInspectorRows(
            document.Id, pageRows, fieldRows, selectDocumentText, noFieldsText);
    }

    public bool Matches(EditorInspectorRows? previous) =>
        previous is not null &&
        DocumentId == previous.DocumentId &&
        EmptyPagesText == previous.EmptyPagesText &&
        EmptyFieldsText == previous.EmptyFieldsText &&
        Pages.SequenceEqual(previous.Pages) &&
        Fields.SequenceEqual(previous.Fields);
}

internal static class EditorKeyboardFocusPolicy
{
    internal static bool Allows(
        object? focused, object? scope, Func<object, object?> parent,
        Func<object, bool> ownsKeys, bool handled, bool modalOpen)
    {
        if (handled || modalOpen || focused == null || scope == null) return false;
        // Walks at most 64 ancestors; a chain that is longer or ends before reaching scope yields
        // false.
        for (int i = 0; focused != null && i < 64; i++, focused = parent(focused))
        {
            if (ownsKeys(focused)) return false;
            if (ReferenceEquals(focused, scope)) return true;
        }
        return false;
    }
}
