/*
 * Starts the WinUI host for the MAUI app and allows only one instance per data root. The
 * constructor first hooks a logger for unhandled exceptions. It then resolves the startup root,
 * derives an identity from it and takes a named mutex. If another process already holds that
 * mutex, it asks that process to open over a pipe and exits. Unless an argument starts with
 * --replacement, it also takes mutexes under older identity forms and exits the same way if any of
 * them is held.
 */
using LANBEVIA.App.Services;

namespace LANBEVIA.App.WinUI;

public partial class App : MauiWinUIApplication
{
    private readonly Mutex _instanceMutex;
    private readonly List<Mutex> _legacyInstanceMutexes = new();

    public App()
    {
        UnhandledException += (_, error) =>
        {
            try
            {
                // Errors are appended to diagnostics/startup-errors.log. IO and access failures
                // are swallowed so that logging cannot raise a second exception.
                var root = Environment.GetEnvironmentVariable("GARRILIN_APPDATA_ROOT")
                    ?? Path.Combine(Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData), "GarriLin");
                var directory = Path.Combine(root, "diagnostics");
                Directory.CreateDirectory(directory);
                File.AppendAllText(Path.Combine(directory, "startup-errors.log"),
                    $"{DateTimeOffset.UtcNow:O} {error.Exception}{Environment.NewLine}");
            }
            catch (Exception diagnosticError) when (
                diagnosticError is IOException or UnauthorizedAccessException) { }
        };
        var arguments = Environment.GetCommandLineArgs().Skip(1).ToArray();
        var localAppData = Environment.GetEnvironmentVariable("GARRILIN_APPDATA_ROOT") ??
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // An override root is used as given, made absolute. Otherwise the root is GarriLin under
        // LocalApplicationData.
        var normalRoot = string.IsNullOrWhiteSpace(
            Environment.GetEnvironmentVariable("GARRILIN_APPDATA_ROOT"))
            ? Path.Combine(localAppData, "GarriLin")
            : Path.GetFullPath(localAppData);
        // Task.Run moves the async resolution off this thread's synchronization context before the
        // constructor blocks on it.
        var startupRoot = Task.Run(() =>
            WindowsTrayReceiverProfileIdentity.ResolveStartupRootAsync(
                arguments,
                normalRoot,
                LANBEVIA.App.Services.ReplacementPcDestinationProfileProtection.Create))
            .GetAwaiter().GetResult();
        // Identity is not an authorization token; it only serializes the active root.
        var identity = WindowsTrayReceiverProfileIdentity.Create(startupRoot);
        // With initiallyOwned true, created comes back false when another process already made a
        // mutex with this name.
        _instanceMutex = new Mutex(true, "Local\\GarriLin-" + identity, out var created);
        if (!created)
        {
            // Ask the resident session to surface its own tray/editor, then exit.
            WindowsTrayReceiverActivationPipe.TryRequestOpenAsync(
                    identity, TimeSpan.FromSeconds(3)).GetAwaiter().GetResult();
            // The process exits with 0 whether or not the open request reached the other session.
            Environment.Exit(0);
        }

        if (!arguments.Any(argument => argument.StartsWith(
            "--replacement", StringComparison.OrdinalIgnoreCase)))
        {
            // Also hold the older per-root locks so earlier versions see this instance.
            foreach (var legacy in new[]
            {
                WindowsTrayReceiverProfileIdentity.Create(localAppData),
                Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                    System.Text.Encoding.UTF8.GetBytes(localAppData)))
            }.Where(value => value != identity).Distinct())
            {
                var legacyMutex = new Mutex(true, "Local\\GarriLin-" + legacy, out var legacyCreated);
                // The mutex is stored before the check so that this process keeps holding it.
                _legacyInstanceMutexes.Add(legacyMutex);
                if (!legacyCreated)
                {
                    WindowsTrayReceiverActivationPipe.TryRequestOpenAsync(
                            legacy, TimeSpan.FromSeconds(3)).GetAwaiter().GetResult();
                    Environment.Exit(0);
                }
            }
        }

        // Reached only when every mutex was newly created.
        this.InitializeComponent();
    }

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
