namespace LANBEVIA.Core.Services;

/// <summary>Deterministic predicate for deferring expensive work after burst edits.</summary>
public sealed class EditorQuietPeriod(TimeSpan delay)
{
    /// <summary>
    /// MinValue makes CanSync true before the first Touch, when nothing blocks.
    /// </summary>
    private DateTimeOffset _lastEdit = DateTimeOffset.MinValue;

    public void Touch(DateTimeOffset now) => _lastEdit = now;

    /// <summary>
    /// Delay is measured from the most recent Touch, so each edit in a burst restarts the wait.
    /// </summary>
    public bool CanSync(DateTimeOffset now, bool gestureActive, bool saving) =>
        !gestureActive && !saving && now - _lastEdit >= delay;
}
