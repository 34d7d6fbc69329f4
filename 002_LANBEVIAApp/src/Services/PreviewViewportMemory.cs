namespace LANBEVIA.App.Services;

/// <summary>
/// Stores the last viewport only. It deliberately does not retain bitmaps or
/// PDF sessions, so unselected documents can still be collected.
/// </summary>
public sealed record PreviewViewport(double Zoom, double X, double Y, Guid? AreaId);

public sealed class PreviewViewportMemory
{
    private readonly Dictionary<Guid, PreviewViewport> _views = new();

    /// <summary>
    /// Overwriting an existing id keeps its slot; beyond 100 entries the first key in enumeration
    /// order is evicted, which is not guaranteed to be the oldest.
    /// </summary>
    public void Remember(Guid id, PreviewViewport view)
    {
        _views[id] = view;
        if (_views.Count > 100)
            _views.Remove(_views.Keys.First());
    }

    public PreviewViewport? Read(Guid id) => _views.GetValueOrDefault(id);

    /// <summary>
    /// Copies only the bounded last-viewport metadata. No preview session,
    /// page state, annotation, or loaded bitmap becomes part of persistence.
    /// </summary>
    public Dictionary<Guid, PreviewViewport> Snapshot() => new(_views);

    /// <summary>
    /// Replaces only this volatile cache.
    /// </summary>
    public void Restore(IReadOnlyDictionary<Guid, PreviewViewport> views)
    {
        _views.Clear();
        // Only the last 100 entries in the source enumeration are kept, and each is reinserted
        // through the same capped path.
        foreach (var entry in views.TakeLast(100))
            Remember(entry.Key, entry.Value);
    }
}
