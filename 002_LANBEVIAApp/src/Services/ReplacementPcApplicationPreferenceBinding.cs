using LANBEVIA.Core.Services;

namespace LANBEVIA.App.Services;

/// <summary>
/// Binds application settings through one synchronization boundary to the
/// selected replacement profile. Exactly one live binding may own that
/// profile.
/// </summary>
internal static class ReplacementPcApplicationPreferenceBinding
{
    private static IPreferences? _current;

    internal static IPreferences? Current =>
        System.Threading.Volatile.Read(ref _current);

    /// <summary>
    /// Atomically claims the single slot; a second bind fails until the first binding is disposed.
    /// </summary>
    internal static IDisposable Bind(IPreferences preferences)
    {
        if (System.Threading.Interlocked.CompareExchange(
                ref _current,
                preferences,
                null) is not null)
        {
            throw new InvalidOperationException(
                "A replacement profile is already bound. Restart to select another profile.");
        }
        return new Binding(preferences);
    }

    private sealed class Binding(
        IPreferences preferences) : IDisposable
    {
        public void Dispose()
        {
            // Clears the slot only if it still holds this binding's preferences, so a stale or
            // repeated dispose cannot unbind a newer profile.
            System.Threading.Interlocked.CompareExchange(
                ref _current,
                null,
                preferences);
        }
    }
}
