using System.Collections.ObjectModel;

namespace LANBEVIA.Core.Models;

/// <summary>
/// A read-only view over a history that only grows: callers build it from the earlier entries with
/// the new one appended, and nothing can change it afterwards through this view.
/// </summary>
public sealed class AppendOnlyList<T> : ReadOnlyCollection<T>
{
    public AppendOnlyList(IList<T> items) : base(items) { }
}
