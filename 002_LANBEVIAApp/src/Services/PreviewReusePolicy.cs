namespace LANBEVIA.App.Services;

/// <summary>
/// Immutable cache identity for the exact bytes displayed by the preview.
/// </summary>
internal sealed record PreviewRenderKey(
    Guid DocumentId,
    string Path,
    DateTime WrittenUtc,
    long Length,
    Guid? FullDocumentId,
    double Zoom);

/// <summary>
/// Reuses a rendered cache only when its page layers are known and its key
/// matches the requested one.
/// </summary>
internal static class PreviewReusePolicy
{
    /// <summary>
    /// Path comparison ignores case; every other field must match exactly, except zoom, which
    /// tolerates differences under 0.001. Without known page layers nothing is reused.
    /// </summary>
    public static bool CanReuse(
        PreviewRenderKey? rendered,
        PreviewRenderKey requested,
        bool hasPageLayers)
        => hasPageLayers
            && rendered is not null
            && rendered.DocumentId == requested.DocumentId
            && string.Equals(
                rendered.Path,
                requested.Path,
                StringComparison.OrdinalIgnoreCase)
            && rendered.WrittenUtc == requested.WrittenUtc
            && rendered.Length == requested.Length
            && rendered.FullDocumentId == requested.FullDocumentId
            && Math.Abs(rendered.Zoom - requested.Zoom) < 0.001;
}
