/*
 * Reads and writes the keep-receiving-on-close choice through two supplied delegates. The
 * parameterless constructor binds them to the application preferences under PreferenceKey, which
 * read false when nothing is stored.
 */
namespace LANBEVIA.App.Services;

public sealed class WindowsTrayReceiverSettings
{
    private Func<bool> read;
    private Action<bool> write;
    public const string PreferenceKey = "garrilin.local.windows.keep-receiving-on-close";

    public WindowsTrayReceiverSettings(Func<bool> read, Action<bool> write)
    {
        this.read = read;
        this.write = write;
    }

    public WindowsTrayReceiverSettings() : this(
        () => ApplicationPreferences.Default.Get(PreferenceKey, false),
        value => ApplicationPreferences.Default.Set(PreferenceKey, value))
    {
    }

    public bool KeepReceivingOnClose
    {
        get => read();
        set => write(value);
    }
}
