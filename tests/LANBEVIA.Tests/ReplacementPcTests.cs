using System.Collections.Concurrent;
using System.Reflection;
using LANBEVIA.App.Services;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;
using Microsoft.Maui.Storage;

namespace LANBEVIA.Tests;

/// <summary>
/// Job 26: the old hub and the new PC each run as MauiProgram builds a hub (LanSyncService with the
/// real MauiLocalDataProtector); the new PC prepares a destination profile and writes its ticket, the
/// old hub retires and exports a password package, and the new PC, restarted into the profile the way
/// ReplacementPcStartupContext resolves it, inspects, imports and activates it.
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
        var prepare = Session(newHub, newPc.Store);
        await prepare.PrepareAsync(Path.Combine(newPc.Root, "output"));
        var ticket = Path.Combine(newPc.Root, "ticket.json");
        await prepare.SaveTicketAsync(ticket);

        var retire = Session(old.Hub, old.HubSpace.Store);
        await retire.ReadTicketAsync(ticket);
        var package = Path.Combine(old.HubSpace.Root, "handover.bin");
        await retire.RetireAndExportAsync(ticket, package, Password, confirmed: true);
        await Assert.ThrowsAsync<InvalidOperationException>(() => new ReplacementPcHubGate(old.HubSpace.Store.Paths).AcquireHubRuntimeLeaseAsync());

        var profile = prepare.PreparedProfile!;
        using var startup = await ReplacementPcStartupContext.ResolveAsync(
            ["--replacement-profile", profile.Location.ProfileId.ToString("N"), "--replacement-destination",
             profile.Destination.InstallationId.ToString("N"), "--replacement-preserved-root", profile.Location.PreservedWorkspaceRoot],
            profile.Location.PreservedWorkspaceRoot, ReplacementPcDestinationProfileProtection.Create, SecureStorageForTests.Protector);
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
