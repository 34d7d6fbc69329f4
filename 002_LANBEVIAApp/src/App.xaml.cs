using Microsoft.Extensions.DependencyInjection;
#if WINDOWS
using Microsoft.UI.Xaml;
#endif
using LANBEVIA.Views;

namespace LANBEVIA.App;

public partial class App : Microsoft.Maui.Controls.Application
{
    private readonly IServiceProvider _services;

    public App(IServiceProvider services)
    {
        _services = services;
        InitializeComponent();
    }

    protected override Microsoft.Maui.Controls.Window CreateWindow(Microsoft.Maui.IActivationState? activationState)
    {
        var page = _services.GetRequiredService<MainPage>();
        var window = new Microsoft.Maui.Controls.Window(page) { Title = "DocGarriLin" };
        // A local shared by the three lifecycle handlers below, so each window tracks its own
        // revision.
        long lifecycleRevision = 0;
        var suspension = Task.CompletedTask;

        async Task ResumeAsync()
        {
            // Each resume or suspend bumps the revision; a resume that finds a newer revision
            // after awaiting skips restarting sync.
            var revision = Interlocked.Increment(ref lifecycleRevision);
            try
            {
                // Waits for any suspend cancellation still running before deciding whether to
                // resume.
                await suspension;
                if (revision == Volatile.Read(ref lifecycleRevision) && page.TryResumeGuidedPairingForLifecycle())
                    page.ResumeBackgroundSync();
            }
            catch (Exception) { }
        }

        async Task SuspendAsync(bool destroying)
        {
            Interlocked.Increment(ref lifecycleRevision);
            page.SuspendBackgroundSync();
            // Only a destroying window releases cloud status updates; a stopped one keeps them for
            // a later resume.
            if (destroying) page.DisposeCloudStatusUpdates();
            // The task is stored before awaiting so a later resume waits on this same
            // cancellation.
            try { suspension = page.SuspendCancelGuidedForLifecycleAsync(); await suspension; }
            catch (Exception) { }
        }

        window.Resumed += async (_, _) => await ResumeAsync();
        window.Stopped += async (_, _) => await SuspendAsync(false);
        window.Destroying += async (_, _) => await SuspendAsync(true);
#if WINDOWS
        window.Created += (_, _) =>
        {
            var icon = Path.Combine(AppContext.BaseDirectory, "garrilin.ico");
            // The native WinUI window exists only after the handler is attached, which is why this
            // runs in Created.
            if (window.Handler?.PlatformView is Microsoft.UI.Xaml.Window native)
            {
                if (File.Exists(icon)) native.AppWindow.SetIcon(icon);
                page.AttachWindowsTrayReceiver(native);
            }
        };
#endif
        return window;
    }
}
