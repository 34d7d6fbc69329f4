using LANBEVIA.App.Services;

namespace LANBEVIA.Tests;

/// <summary>
/// The Windows tray receiver, the portable parts: the first instance's controller, receiver lifetime and activation
/// pipe joined as MainPage.AttachWindowsTrayReceiver joins them; the window/tray surface is the
/// WinUI host's part, played here by a recorder.
/// </summary>
public sealed class TrayReceiverTests
{
    [Fact]
    public async Task SecondLaunchReopensTheHiddenEditorOverThePipeUntilQuit()
    {
        using var workspace = new TestWorkspace();
        var surface = new RecordingSurface();
        WindowsTrayReceiverActivationPipe? pipe = null;
        var lifetime = new WindowsTrayReceiverLifetime(_ => Task.CompletedTask,
            token => Task.Delay(Timeout.Infinite, token), () => pipe!.DisposeAsync().AsTask());
        var controller = new WindowsTrayReceiverController(lifetime, surface, () => WindowsTrayReceiverText.For("en"));
        pipe = new WindowsTrayReceiverActivationPipe(WindowsTrayReceiverProfileIdentity.Create(workspace.Root), controller.OpenAsync);
        await pipe.StartAsync();

        await controller.CloseAsync(keepReceiving: true);
        Assert.True(controller.IsEditorHidden);
        Assert.False(surface.Visible);
        Assert.True(lifetime.IsRunning);

        // The second launch names the same data root (a trailing separator is the same profile).
        var secondIdentity = WindowsTrayReceiverProfileIdentity.Create(workspace.Root + Path.DirectorySeparatorChar);
        Assert.True(await WindowsTrayReceiverActivationPipe.TryRequestOpenAsync(secondIdentity, TimeSpan.FromSeconds(5)));
        Assert.True(surface.Visible);
        Assert.False(controller.IsEditorHidden);

        await controller.QuitAsync();
        Assert.True(surface.Closed);
        Assert.False(surface.TrayIcon);
        Assert.False(await WindowsTrayReceiverActivationPipe.TryRequestOpenAsync(secondIdentity, TimeSpan.FromSeconds(1)));
    }

    private sealed class RecordingSurface : IWindowsTrayReceiverSurface
    {
        public bool Visible { get; private set; } = true;
        public bool TrayIcon { get; private set; }
        public bool Closed { get; private set; }
        public Task DispatchAsync(Action callback) { callback(); return Task.CompletedTask; }
        public bool TryAddTrayIcon(string status) => TrayIcon = true;
        public void UpdateTrayStatus(string status) { }
        public void RemoveTrayIcon() => TrayIcon = false;
        public void HideEditor() => Visible = false;
        public void ShowEditor() => Visible = true;
        public void CloseEditor() => Closed = true;
    }
}
