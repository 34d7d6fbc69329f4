using System.Security.Cryptography;
using System.Text.Json;
using LANBEVIA.App.Services;
using LANBEVIA.CloudStandIns;

namespace LANBEVIA.Tests;

/// <summary>The update check on the Local channel against the update server stand-in.</summary>
[Collection("Essentials")]
public sealed class UpdateServiceTests
{
    private static (UpdateService Service, UpdateServerStandIn Server, TestWorkspace Workspace) Start(
        string version, int build, Func<byte[], string> sha)
    {
        CloudEssentialsForTests.Install();
        var workspace = new TestWorkspace();
        var server = new UpdateServerStandIn(Path.Combine(workspace.Root, "update-server"));
        // Random bytes give a package whose content, and so its SHA-256, is different on every
        // run.
        var package = RandomNumberGenerator.GetBytes(300_000);
        File.WriteAllBytes(Path.Combine(server.Folder, "LANBEVIA-setup.zip"), package);
        File.WriteAllText(Path.Combine(server.Folder, "manifest.json"), JsonSerializer.Serialize(new UpdateManifest(
            version, build, "Fixes.", false, new UpdatePackage("LANBEVIA-setup.zip", sha(package), package.Length), null, null)));
        // As MauiProgram builds it: only AppSettingsService; the Local channel reads garrilin.update.endpoint.
        var settings = new AppSettingsService { ReleaseChannel = "Local", UpdateEndpoint = server.BaseUrl + "manifest.json" };
        // Only AppSettingsService is passed, so the endpoint and channel set here are all the
        // service gets for the check.
        return (new UpdateService(settings), server, workspace);
    }

    [Fact]
    public async Task NewerManifestDownloadsWithProgressAndCheckedHash()
    {
        // Version 999.0.0 is newer than the running app, and the hash is the uppercase hex SHA-256
        // of the exact package bytes.
        var (service, server, workspace) = Start("999.0.0", 1, bytes => Convert.ToHexString(SHA256.HashData(bytes)));
        using var _ = server;
        using var __ = workspace;

        var result = await service.CheckAsync();
        Assert.True(result.UpdateAvailable);
        Assert.Equal(UpdatePromptAction.ShowAvailablePrompt, UpdatePresentationPolicy.ForSuccessfulCheck(result, false).Action);
        var progress = new RecordingProgress();
        var update = await service.DownloadAsync(result, progress);

        Assert.Equal(File.ReadAllBytes(Path.Combine(server.Folder, "LANBEVIA-setup.zip")), File.ReadAllBytes(update.LocalPath));
        // The last progress report must be exactly 1, and at least one report must fall strictly
        // between 0 and 0.99, so progress is reported during the download and not only at its end.
        Assert.Equal(1d, progress.Values[^1]);
        Assert.Contains(progress.Values, value => value is > 0 and < 0.99);
    }

    [Fact]
    public async Task TamperedPackageIsRefused()
    {
        // The manifest's hash is a fixed string and is not computed from the package, so
        // DownloadAsync is expected to throw InvalidDataException.
        var (service, server, workspace) = Start("999.0.0", 1, _ => new string('0', 64));
        using var _ = server;
        using var __ = workspace;

        var result = await service.CheckAsync();
        await Assert.ThrowsAsync<InvalidDataException>(() => service.DownloadAsync(result, new RecordingProgress()));
    }

    [Fact]
    public async Task SameVersionIsUpToDate()
    {
        // The manifest repeats the app's own version, with the build parsed from
        // AppVersionDisplay.Build or 0 when that is not numeric; the hash is null because this
        // test never downloads.
        var (service, server, workspace) = Start(AppVersionDisplay.Version,
            int.TryParse(AppVersionDisplay.Build, out var build) ? build : 0, _ => null!);
        using var _ = server;
        using var __ = workspace;

        var result = await service.CheckAsync();
        Assert.False(result.UpdateAvailable);
        Assert.Equal(UpdatePromptAction.ShowUpToDateAlert, UpdatePresentationPolicy.ForSuccessfulCheck(result, false).Action);
    }
}
