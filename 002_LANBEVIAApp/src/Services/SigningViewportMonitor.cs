#if WINDOWS
using Windows.UI.ViewManagement;
#endif
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace LANBEVIA.App.Services;

internal sealed class SigningViewportMonitor
{
    private readonly View _surface;
    private readonly Action<SigningViewport> _apply;
#if WINDOWS
    private UISettings? _textSettings;
#endif

    public SigningViewportMonitor(View surface, Action<SigningViewport> apply)
    {
        _surface = surface;
        _apply = apply;
        // Loaded and HandlerChanged both attach, so a handler swap while loaded rebuilds the
        // text-scale subscription.
        surface.SizeChanged += Refresh;
        surface.Loaded += Attach;
        surface.Unloaded += Detach;
        surface.HandlerChanged += Attach;
    }

    private void Attach(object? sender, EventArgs args)
    {
        // Attaching before load would subscribe to text-scale changes that Unloaded may never
        // detach.
        if (!_surface.IsLoaded) return;
        // Detaching first keeps repeated Loaded/HandlerChanged events from stacking subscriptions
        // on old UISettings instances.
        Detach(sender, args);
#if WINDOWS
        _textSettings = new UISettings();
        _textSettings.TextScaleFactorChanged += TextScaleChanged;
#endif
        Refresh(sender, args);
    }

    private void Detach(object? sender, EventArgs args)
    {
#if WINDOWS
        if (_textSettings is not null)
            _textSettings.TextScaleFactorChanged -= TextScaleChanged;
        _textSettings = null;
#endif
    }

#if WINDOWS
    /// <summary>
    /// UISettings raises this off the UI thread, so the refresh is marshalled to the surface's
    /// dispatcher before reading its size.
    /// </summary>
    private void TextScaleChanged(UISettings sender, object args)
        => _surface.Dispatcher.Dispatch(() => Refresh(sender, EventArgs.Empty));
#endif

    private void Refresh(object? sender, EventArgs args)
    {
        var width = _surface.Width;
        var height = _surface.Height;
        // Before layout MAUI reports -1 or 0 sizes; publishing those would give the canvas an
        // unusable viewport.
        if (width <= 0 || height <= 0) return;
        var textScale = 1d;
        var windowInset = Microsoft.Maui.Thickness.Zero;
        // Once detached the scale falls back to 1, matching the default used before attach.
#if WINDOWS
        textScale = _textSettings?.TextScaleFactor ?? 1d;
#endif
        // A scale change must refresh measurements even when the stretched canvas box remains mathematically equal.
        _apply(new SigningViewport(width, height, textScale, windowInset, 0));
    }
}

/// <summary>
/// Bounded diagnostic collector for a busy indicator that does not go away. Enabled only by the
/// exact value <c>1</c>; it records at most six UI-thread state samples and per-interval UI
/// activity counts during the first 90 seconds.
/// </summary>
internal sealed class SpinnerDiagnosticSession
{
    internal SpinnerDiagnosticSession(
        bool enabled,
        Func<bool> isUiThread,
        Func<object?> capture,
        System.TimeProvider? clock = null)
    {
        _enabled = enabled;
        _isUiThread = isUiThread;
        _capture = capture;
        _clock = clock ?? System.TimeProvider.System;
        _started = _clock.GetTimestamp();
        _startedAt = _clock.GetUtcNow();
        // The newest enabled session is the one CaptureCurrent records into.
        if (enabled) Volatile.Write(ref _current, this);
    }

    /// <summary>
    /// Records a sample in the newest enabled session that has not completed; false when there is
    /// none or it declines the sample.
    /// </summary>
    internal static bool CaptureCurrent(string reason) =>
        Volatile.Read(ref _current)?.TryRecord(reason) ?? false;

    /// <summary>
    /// Only the exact string "1" enables; "true", " 1" or null all leave the session off.
    /// </summary>
    internal static bool IsEnabled(string? value) =>
        string.Equals(value, "1", StringComparison.Ordinal);

    internal bool TryRecord(string reason)
    {
        lock (_gate)
        {
            // Caps keep the report bounded: at most six samples, nothing after completion or after
            // 90 seconds from construction.
            if (!_enabled || _completed || _samples.Count >= 6 ||
                _clock.GetElapsedTime(_started) >= TimeSpan.FromSeconds(90)) return false;
            try
            {
                // A call from another thread is dropped rather than marshalled, since capture
                // reads UI state.
                if (!_isUiThread()) return false;
                _samples.Add(new SpinnerDiagnosticSample(_clock.GetUtcNow(), reason, _capture(), null));
            }
            catch (Exception exception)
            {
                // A failed capture is kept as a sample carrying only the exception type.
                _samples.Add(new SpinnerDiagnosticSample(
                    _clock.GetUtcNow(), reason, null, exception.GetType().Name));
            }
            // True also when capture threw, because a failure sample was stored and uses a slot.
            return true;
        }
    }

    internal SpinnerDiagnosticReport? Complete(string reason)
    {
        lock (_gate)
        {
            // Only the first Complete produces a report; later calls return null and all recording
            // stops.
            if (_completed) return null;
            _completed = true;
            Interlocked.CompareExchange(ref _current, null, this);
            return _enabled
                ? new SpinnerDiagnosticReport(
                    _startedAt, _clock.GetUtcNow(), reason, _samples.ToArray(), SnapshotUiActivity())
                : null;
        }
    }

    /// <summary>
    /// Records a constant number of synchronous framework calls per bounded caller. Presenter
    /// targets, names, overlay geometry and window geometry are deliberately absent.
    /// </summary>
    internal bool TryRecordUiActivity(SpinnerUiActivityKind kind)
    {
        lock (_gate)
        {
            // The kind range check guards the array index against values cast from outside the
            // enum.
            if (!_enabled || _completed || (int)kind < 0 || (int)kind >= ActivityKindCount) return false;
            try
            {
                var elapsed = _clock.GetElapsedTime(_started).TotalSeconds;
                // Elapsed below 90 keeps the bucket index within 0..5; for example 44.9 seconds
                // gives bucket 2 with 15-second buckets.
                if (elapsed < 0 || elapsed >= 90) return false;
                var bucket = (int)(elapsed / SpinnerDiagnosticSession.ActivityBucketSeconds);
                // Counts saturate at long.MaxValue instead of wrapping negative.
                if (_uiActivityCounts[bucket, (int)kind] < long.MaxValue)
                    _uiActivityCounts[bucket, (int)kind]++;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    private SpinnerUiActivityBucket[] SnapshotUiActivity()
    {
        double finalElapsed;
        // A throwing clock yields zero covered time rather than failing the report.
        try { finalElapsed = Math.Clamp(_clock.GetElapsedTime(_started).TotalSeconds, 0, 90); }
        catch (Exception) { finalElapsed = 0; }
        var buckets = new SpinnerUiActivityBucket[ActivityBucketCount];
        for (var bucket = 0; bucket < ActivityBucketCount; bucket++)
        {
            var counts = new SpinnerUiActivityCount[ActivityKindCount];
            for (var kind = 0; kind < ActivityKindCount; kind++)
                counts[kind] = new SpinnerUiActivityCount(
                    ActivityKinds[kind], _uiActivityCounts[bucket, kind]);
            // Each bucket's covered duration is clamped to 0..15; with 40 seconds elapsed the
            // buckets cover 15, 15, 10, 0, 0, 0 seconds.
            var start = bucket * SpinnerDiagnosticSession.ActivityBucketSeconds;
            buckets[bucket] = new SpinnerUiActivityBucket(
                start, Math.Clamp(finalElapsed - start, 0, SpinnerDiagnosticSession.ActivityBucketSeconds), counts);
        }
        return buckets;
    }

    /// <summary>
    /// Bounded breadth-first snapshot of an already-live tree. Children beyond the node or depth cap
    /// are counted as hidden instead of being walked.
    /// </summary>
    internal static SpinnerTreeProbe InspectExistingTree(
        object? root,
        Func<object, int> childCount,
        Func<object, int, object> child,
        Func<object, object?> playerState) => InspectTree(
            root,
            childCount,
            child,
            playerState,
            128,
            8);

    /// <summary>
    /// The same bounded walk with the larger caps used for popup window trees.
    /// </summary>
    internal static SpinnerTreeProbe InspectWindowTree(
        object? root,
        Func<object, int> childCount,
        Func<object, int, object> child,
        Func<object, object?> animationState) => InspectTree(
            root,
            childCount,
            child,
            animationState,
            4096,
            128);

    private static SpinnerTreeProbe InspectTree(
        object? root,
        Func<object, int> childCount,
        Func<object, int, object> child,
        Func<object, object?> playerState,
        int maximumNodes,
        int maximumDepth)
    {
        var queue = new Queue<(object Value, int Depth)>();
        var states = new List<object>();
        // A null root is still enqueued and passed to the callbacks, which must accept it.
        queue.Enqueue((root!, 0));
        var inspected = 0;
        var deepest = 0;
        var depthLimited = false;
        var nodeLimited = false;
        long hiddenLowerBound = 0;
        while (queue.Count > 0)
        {
            var (value, depth) = queue.Dequeue();
            inspected++;
            deepest = Math.Max(deepest, depth);
            var state = playerState(value);
            if (state is not null) states.Add(state);
            var count = childCount(value);
            // Nodes at the depth cap are inspected but their children are only counted, never
            // visited.
            if (depth >= maximumDepth)
            {
                depthLimited |= count > 0;
                hiddenLowerBound += count;
                continue;
            }
            for (var index = 0; index < count; index++)
            {
                // Queued plus inspected nodes bound the total visited; for example a cap of 128
                // stops enqueuing once 128 nodes are known.
                if (queue.Count + inspected >= maximumNodes)
                {
                    nodeLimited = true;
                    // The remaining siblings are added as hidden; their own descendants are
                    // unknown, hence a lower bound.
                    hiddenLowerBound += (long)count - index;
                    break;
                }
                queue.Enqueue((child(value, index), depth + 1));
            }
        }
        return new SpinnerTreeProbe(
            states.ToArray(),
            inspected,
            depthLimited || nodeLimited,
            deepest,
            depthLimited,
            nodeLimited,
            hiddenLowerBound,
            maximumNodes,
            maximumDepth);
    }

    private static SpinnerDiagnosticSession? _current;
    private readonly bool _enabled;
    private readonly Func<bool> _isUiThread;
    private readonly Func<object?> _capture;
    private readonly System.TimeProvider _clock;
    private readonly long _started;
    private readonly DateTimeOffset _startedAt;
    private bool _completed;
    private readonly List<SpinnerDiagnosticSample> _samples = [];
    private readonly object _gate = new();
    private readonly long[,] _uiActivityCounts = new long[ActivityBucketCount, ActivityKindCount];
    private static readonly string[] ActivityKinds =
    [
        nameof(SpinnerUiActivityKind.WorkspaceDimensions),
        nameof(SpinnerUiActivityKind.PreviewReflowRequested),
        nameof(SpinnerUiActivityKind.DesktopStylingRequested),
        nameof(SpinnerUiActivityKind.PreviewDrawRequested),
        nameof(SpinnerUiActivityKind.OverlayBoundsRequested),
        nameof(SpinnerUiActivityKind.FieldAutoScrollTick),
        nameof(SpinnerUiActivityKind.NativeLayoutUpdated)
    ];
    /// <summary>
    /// Must equal the length of ActivityKinds and cover every SpinnerUiActivityKind value, or the
    /// snapshot indexes out of range.
    /// </summary>
    private const int ActivityKindCount = 7;
    /// <summary>
    /// Six 15-second buckets span exactly the 90-second recording window.
    /// </summary>
    private const int ActivityBucketCount = 6;
    private const int ActivityBucketSeconds = 15;
}

internal sealed record SpinnerDiagnosticSample(
    DateTimeOffset CapturedAt,
    string Reason,
    object? State,
    string? ErrorType);

internal sealed record SpinnerDiagnosticReport(
    DateTimeOffset StartedAt,
    DateTimeOffset EndedAt,
    string EndReason,
    SpinnerDiagnosticSample[] Samples,
    SpinnerUiActivityBucket[] UiActivity);
