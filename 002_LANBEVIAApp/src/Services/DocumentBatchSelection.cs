/*
 * Tracks which visible documents are checked for a batch action, and raises Changed only when the
 * selection or the visible set really changes. Only visible ids can be selected, and entering or
 * leaving batch mode clears the selection.
 */
namespace LANBEVIA.App.Services;

public sealed class DocumentBatchSelection
{
    HashSet<Guid> _visible = new();
    readonly HashSet<Guid> _selected = new();
    public bool Active { get; private set; }
    public event EventHandler? Changed;

    public int Count => _selected.Count;
    public bool AllSelected => _visible.Count > 0 && _visible.SetEquals(_selected);

    public bool Contains(Guid id) => _selected.Contains(id);

    public void SetActive(bool active)
    {
        if (Active == active) return;
        Active = active;
        _selected.Clear();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void ReconcileVisible(IEnumerable<Guid> visible)
    {
        var next = visible.ToHashSet();
        if (_visible.SetEquals(next)) return;
        _visible = next;
        // Selected ids that drop out of view are unselected, which keeps the selection a subset of
        // the visible set.
        _selected.IntersectWith(next);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void SetChecked(Guid id, bool selected)
    {
        if (!Active || !_visible.Contains(id)) return;
        if (selected ? _selected.Add(id) : _selected.Remove(id)) Changed?.Invoke(this, EventArgs.Empty);
    }

    public void SelectAll(bool selected)
    {
        if (!Active) return;
        var before = _selected.ToArray();
        _selected.Clear();
        if (selected) _selected.UnionWith(_visible);
        if (!_selected.SetEquals(before)) Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Outside batch mode the open document, if there is one, is the only target. In batch mode the
    /// ids come back sorted.
    /// </summary>
    public Guid[] DeleteTargets(Guid? openDocument) =>
        Active ? _selected.Order().ToArray() :
        openDocument is { } id ? new[] { id } : Array.Empty<Guid>();
}
