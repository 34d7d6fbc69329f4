/*
 * Loads page previews for the main page without awaiting. A selected page comes first from the
 * rendered cache, then from an expired entry that still has image bytes, and is rendered through
 * the performance engine only when neither exists.
 */
namespace LANBEVIA.App;

public partial class MainPage
{
    private DocumentPreviewRenderCacheEntry? EnsureRenderedPreviewRangeReady(
        LANBEVIADocument document,
        int firstPageNumber,
        int lastPageNumber)
    {
        ThrowIfPreviewPipelineShutdown();
        var device = DeviceInfo.Idiom == DeviceIdiom.Tablet
            ? DocumentPreviewDevice.TabletKiosk
            : DocumentPreviewDevice.DesktopEditor;
        // Blocks the calling thread until rendering finishes. The pipeline-shutdown check runs
        // both before and after this call.
        var result = DocumentPreviewPerformanceEngine.RenderPagesAsync(
                document,
                GetDocumentPath(document),
                device,
                firstPageNumber,
                lastPageNumber,
                CancellationToken.None)
            .GetAwaiter()
            .GetResult();
        ThrowIfPreviewPipelineShutdown();
        return result.Cache;
    }

    private DocumentPagePreview? EnsureRenderableSelectedPagePreviewReady(
        LANBEVIADocument document,
        int pageNumber)
    {
        ThrowIfPreviewPipelineShutdown();
        var preview = PreviewPerformance.TryGetRendered(document.Id, pageNumber);
        if (preview != null)
        {
            return preview;
        }

        if (TryReadExpiredRenderedPreview(document.Id, pageNumber, out preview))
        {
            // An expired entry is returned only when it has image bytes. An empty one yields null
            // and does not trigger a new render.
            return preview is { Render.ImageBytes.Length: > 0 }
                ? preview
                : null;
        }

        EnsureRenderedPreviewRangeReady(document, pageNumber, pageNumber);
        return PreviewPerformance.TryGetRendered(document.Id, pageNumber);
    }
}
