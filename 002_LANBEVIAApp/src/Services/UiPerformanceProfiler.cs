/*
 * Holds records describing spinner UI activity counts and a probe of a spinner tree, plus two
 * helpers. SpinnerLayoutRootObserver keeps at most one root attached through a caller-supplied
 * attach function. That function receives record and unload callbacks and returns a detach action,
 * and one lock guards all of the observer's state. StableCollectionUpdate rewrites an
 * ObservableCollection to match a new list by moving, inserting and replacing rows, so consumers
 * see small change notifications instead of a full reset.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Threading.Channels;

namespace LANBEVIA.App.Services;

internal sealed record SpinnerUiActivityBucket(
    int StartSeconds,
    double ObservedSeconds,
    SpinnerUiActivityCount[] Counts);

internal sealed record SpinnerUiActivityCount(string Kind, long Count);

internal sealed record SpinnerTreeProbe(
    object[] Players,
    int Visited,
    bool Truncated,
    int MaxDepthVisited,
    bool DepthLimitReached,
    bool NodeLimitReached,
    long OmittedChildReferences,
    int MaxNodes,
    int MaxDepth);

internal sealed class SpinnerLayoutRootObserver : IDisposable
{
    private readonly Func<object, Action, Action, Action> _attach;
    private readonly Action _record;
    private readonly object _gate = new();
    private object? _root;
    private object? _attachment;
    private Action? _detach;
    private bool _disposed;

    internal SpinnerLayoutRootObserver(Func<object, Action, Action, Action> attach, Action record)
    {
        _attach = attach;
        _record = record;
    }

    internal bool HasRoot
    {
        get
        {
            lock (_gate) return _root is not null;
        }
    }

    internal void Observe(object root)
    {
        lock (_gate)
        {
            // Observing the same root again does nothing; any other value, including null, first
            // detaches the current root.
            if (_disposed || ReferenceEquals(root, _root)) return;
            ReleaseRoot();
            if (root is null) return;

            // A fresh token for each attachment lets Record and Unload recognise and ignore
            // callbacks that belong to an attachment already released.
            var attachment = new object();
            _root = root;
            _attachment = attachment;
            try
            {
                var detach = _attach(
                    root,
                    () => Record(attachment),
                    () => Unload(attachment));
                // The lock is reentrant, so if _attach invokes the unload callback or re-enters
                // Observe, the token no longer matches and the returned detach is run at once
                // instead of being stored.
                if (ReferenceEquals(attachment, _attachment))
                    _detach = detach;
                else
                    TryDetach(detach);
            }
            catch
            {
                // When attaching throws, only this attempt's state is cleared before the exception
                // is rethrown to the caller.
                if (ReferenceEquals(attachment, _attachment))
                    ReleaseRoot();
                throw;
            }
        }
    }

    private void Record(object attachment)
    {
        lock (_gate)
        {
            if (!_disposed && ReferenceEquals(attachment, _attachment))
                _record();
        }
    }

    private void Unload(object attachment)
    {
        lock (_gate)
        {
            if (ReferenceEquals(attachment, _attachment))
                ReleaseRoot();
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            ReleaseRoot();
        }
    }

    private void ReleaseRoot()
    {
        var detach = _detach;
        _root = null;
        _attachment = null;
        _detach = null;
        TryDetach(detach);
    }

    /// <summary>
    /// Exceptions from detach are swallowed so that releasing a root still finishes clearing state.
    /// </summary>
    private static void TryDetach(Action? detach)
    {
        try { detach?.Invoke(); }
        catch (Exception)
        {
        }
    }
}

public static class StableCollectionUpdate
{
    /// <summary>
    /// Applies <paramref name="next"/> by replacing and moving row instances rather than clearing and inserting.
    /// Row property updates alone would not reorder, so each target identity is searched and moved in place.
    /// </summary>
    public static void Apply<T, TKey>(
        ObservableCollection<T> current,
        IReadOnlyList<T> next,
        Func<T, TKey> key) where TKey : notnull
    {
        // Each pass fixes position targetIndex, and earlier positions already match next, so the
        // search starts there. Example: current [A,B,C] and next [C,A] move C from 2 to 0 giving
        // [C,A,B], leave A in place, and the tail loop then drops B.
        for (var targetIndex = 0; targetIndex < next.Count; targetIndex++)
        {
            var target = next[targetIndex];
            var matchingIndex = -1;
            for (var currentIndex = targetIndex; currentIndex < current.Count; currentIndex++)
            {
                if (EqualityComparer<TKey>.Default.Equals(key(current[currentIndex]), key(target)))
                {
                    matchingIndex = currentIndex;
                    break;
                }
            }

            // A key not found at or after targetIndex is inserted; this also happens for a
            // repeated key in next whose match was already placed earlier.
            if (matchingIndex < 0)
            {
                current.Insert(targetIndex, target);
                continue;
            }

            if (matchingIndex != targetIndex)
                current.Move(matchingIndex, targetIndex);
            // Equatable rows use their logical key for identity; property values may still differ.
            if (!EqualityComparer<T>.Default.Equals(current[targetIndex], target))
                current[targetIndex] = target;
        }

        // Remove surplus rows left at the tail.
        while (current.Count > next.Count)
            current.RemoveAt(current.Count - 1);
    }
}
