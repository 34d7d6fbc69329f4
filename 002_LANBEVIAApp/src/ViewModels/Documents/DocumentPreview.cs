/*
 * Immutable preview data for a document: heading text, line and page content, and optional page
 * counts.
 */
using LANBEVIA.App.Services;

namespace LANBEVIA.App.ViewModels.Documents;

public sealed record DocumentPreview(string Title, string Subtitle,
    IReadOnlyList<string> Lines, IReadOnlyList<DocumentPreviewPage> Pages, bool HasContent,
    int? PageCount = null, int? RenderedPageCount = null);
