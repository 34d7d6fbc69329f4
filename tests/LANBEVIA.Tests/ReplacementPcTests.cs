using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using LANBEVIA.App.Services;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;
using Microsoft.Maui.Storage;

namespace LANBEVIA.Tests;

/// <summary>
/// Replacement PC handover: the old hub and the new PC each run as MauiProgram builds a hub (LanSyncService with the
/// real MauiLocalDataProtector); the new PC prepares a destination profile and writes its ticket, the
/// old hub retires and exports a password package and still starts as retired, and the new PC,
/// restarted into the profile with the launcher's arguments as ReplacementPcStartupContext resolves
/// them, inspects, imports and activates it and serves the old hub's tablet.
/// </summary>
[Collection("Essentials")]
public sealed class ReplacementPcTests
{
    private const string Password = "correct horse battery";

    [Fact]
    public async Task OldHubIsRetiredAndThePreparedReplacementImportsAndActivatesItsWorkspace()
    {
        await using var old = await LanSyncTests.LanPair.StartAsync(SecureStorageForTests.Protector());
        var hubId = old.Hub.LocalDeviceId;
        await old.HubSpace.Workflow.SetCompanyNameAsync("Berger GmbH");
        old.Tablet.ApplyPairingPayload(old.LoopbackPayload());
        await old.Tablet.CheckPeerAsync();
        using var newPc = new TestWorkspace();
        await using var newHub = new LanSyncService(newPc.Store, isHubOverride: true, protector: SecureStorageForTests.Protector());
        var facade = newHub.CreateReplacementPcFacade();
        ProcessStartInfo? restart = null;
        var exited = false;
        var profiles = new ReplacementPcDestinationProfileService(newPc.Store.Paths);
        // The restart as MainPage joins it; the platform's process start and exit are recorded.
        var prepare = new ReplacementPcSettingsSession(facade, profiles, ReplacementPcDestinationProfileProtection.Create,
            new ReplacementPcDestinationProfileLauncher(profiles, ReplacementPcDestinationProfileProtection.Create, Environment.ProcessPath!,
                _ => facade.StopServerAndDrainAsync(), () => { exited = true; return Task.CompletedTask; }, info => (restart = info) is not null));
        await prepare.PrepareAsync(Path.Combine(newPc.Root, "output"));
        var ticket = Path.Combine(newPc.Root, "ticket.json");
        await prepare.SaveTicketAsync(ticket);

        var retire = Session(old.Hub, old.HubSpace.Store);
        await retire.ReadTicketAsync(ticket);
        var package = Path.Combine(old.HubSpace.Root, "handover.bin");
        await retire.RetireAndExportAsync(ticket, package, Password, confirmed: true);
        await Assert.ThrowsAsync<InvalidOperationException>(() => new ReplacementPcHubGate(old.HubSpace.Store.Paths).AcquireHubRuntimeLeaseAsync());
        await using (var retired = new LanSyncService(old.HubSpace.Store, isHubOverride: true, protector: SecureStorageForTests.Protector()))
            Assert.Equal(ReplacementPcHubState.Retired, (await Session(retired, old.HubSpace.Store).ReadStatusAsync()).State);

        await prepare.RestartAsync(confirmed: true);
        Assert.True(exited);
        using var startup = await ReplacementPcStartupContext.ResolveAsync([.. restart!.ArgumentList],
            newPc.Store.Paths.RootFolder, ReplacementPcDestinationProfileProtection.Create, SecureStorageForTests.Protector);
        var store = new JsonDocumentStore(startup.Paths, startup.Protector);
        await using var replacement = new LanSyncService(store, startup.IdentityPreferences, isHubOverride: true, protector: startup.Protector);
        var import = Session(replacement, store);
        await Assert.ThrowsAsync<InvalidDataException>(() => import.InspectAsync(package, "wrong horse battery"));
        await import.InspectAsync(package, Password);
        await import.ImportAsync(package, Password, confirmed: true);
        await import.ActivateAsync(confirmed: true);

        Assert.Equal(ReplacementPcHubState.Activated, (await import.ReadStatusAsync()).State);
        Assert.Equal("Berger GmbH", (await store.LoadAsync()).CompanyName);
        Assert.Equal(hubId, replacement.LocalDeviceId);
        Assert.Contains(replacement.ApprovedDevices, device => device.DeviceId == old.Tablet.DeviceId);
        Assert.False(replacement.OnlineReservationsEnabled);
        await replacement.StartServerAsync();
        old.Tablet.PeerAddress = "127.0.0.1:" + replacement.PrimaryEndpoint().Split(':')[^1];
        await old.Tablet.PullFromPeerAsync();
    }

    private static ReplacementPcSettingsSession Session(LanSyncService hub, JsonDocumentStore store) =>
        new(hub.CreateReplacementPcFacade(), new ReplacementPcDestinationProfileService(store.Paths), ReplacementPcDestinationProfileProtection.Create);
}

/// <summary>
/// The platform's secure storage, which MauiLocalDataProtector keeps its key in (the Essentials
/// stand-in has none); hooked by reflection as CloudEssentialsForTests hooks the others.
/// </summary>
internal static class SecureStorageForTests
{
    private static readonly Lazy<bool> Installed = new(() =>
    {
        CloudEssentialsForTests.Install();
        typeof(SecureStorage).GetMethod("SetDefault", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!
            .Invoke(null, [new MemorySecureStorage()]);
        return true;
    });

    public static ILocalDataProtector Protector()
    {
        _ = Installed.Value;
        return new MauiLocalDataProtector();
    }

    private sealed class MemorySecureStorage : ISecureStorage
    {
        private readonly ConcurrentDictionary<string, string> _values = new();
        public Task<string?> GetAsync(string key) => Task.FromResult(_values.TryGetValue(key, out var value) ? value : null);
        public Task SetAsync(string key, string value) { _values[key] = value; return Task.CompletedTask; }
        public bool Remove(string key) => _values.TryRemove(key, out _);
        public void RemoveAll() => _values.Clear();
    }
}
