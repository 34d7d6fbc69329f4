namespace LANBEVIA.App.Services;

// UI-free testable policy: exponential delay after consecutive failures,
// capped at five minutes.
public static class AutomaticSyncBackoff
{
    /// <summary>
    /// The doubling stops at 6 failures: 1 gives 16 s, 2 gives 32 s, 5 gives 256 s, and 6 would
    /// give 512 s, so 300 s applies from there on. Zero or negative failures mean no delay.
    /// </summary>
    public static TimeSpan Delay(int failures) => failures <= 0
        ? TimeSpan.Zero
        : TimeSpan.FromSeconds(Math.Min(300, 8 * Math.Pow(2, Math.Min(failures, 6))));
}
