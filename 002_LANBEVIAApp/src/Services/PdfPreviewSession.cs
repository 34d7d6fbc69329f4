namespace LANBEVIA.App.Services;

/// <summary>
/// Owns the exact file snapshot used by one PDF reader for future rendering.
/// </summary>
public sealed class PdfPreviewSession
{
    private readonly DocumentPreviewService _service;

    /// <summary>
    /// Path and FileIdentity identify the exact file the service renders from for this session.
    /// </summary>
    internal string Path { get; }
    internal string FileIdentity { get; }

    /// <summary>Metadata and the intrinsic first page for immediate first paint.</summary>
    public DocumentPreview Preview { get; }

    internal PdfPreviewSession(
        DocumentPreviewService service,
        string path,
        string fileIdentity,
        DocumentPreview preview)
    {
        _service = service;
        Path = path;
        FileIdentity = fileIdentity;
        Preview = preview;
    }

    /// <summary>
    /// The page range and its validation are handled by the preview service, which receives this
    /// session for its file snapshot.
    /// </summary>
    public Task<IReadOnlyList<DocumentPreviewPage>> GetPagesAsync(
        int firstPage,
        int lastPage,
        CancellationToken cancellationToken = default)
        => _service.RenderPagedPreviewAsync(this, firstPage, lastPage, cancellationToken);
}
