namespace LANBEVIA.App.Services;

/// <summary>
/// UI-thread conditional replacement of one local workspace day. Must be
/// stopped and observably idle before serializer transaction/write/rename.
/// Never open/migrate/rewrite/prune a root from dashboard, report, background
/// or sync code; durable callers confirm under their own no-await bracket.
/// </summary>
public sealed class LocalDayPresentationRefresh
{
    private bool _refreshing;

    public LocalDayPresentationRefresh(DateOnly presentedDate)
        => PresentedDate = presentedDate;

    public DateOnly PresentedDate { get; private set; }

    /// <summary>
    /// Returns false when before loading, a replacement is active, or the day
    /// is unchanged. Reading may populate only a snapshot; present on UI thread.
    /// </summary>
    public bool TryRefresh(DateOnly localDate, bool safe, Action present)
    {
        // The _refreshing flag blocks re-entrant calls from inside present.
        if (!safe || _refreshing || localDate == PresentedDate)
            return false;
        _refreshing = true;
        try
        {
            present();
            // The date advances only after present returns; if present throws, the old date is
            // kept.
            PresentedDate = localDate;
            return true;
        }
        finally { _refreshing = false; }
    }

    public void MarkPresented(DateOnly date) => PresentedDate = date;
}
