/*
 * Builds the services that a support package and a self-test need over a temporary workspace and
 * checks their results. The first test signs a PDF and records a caught failure in the crash log,
 * then lets SupportPackageService zip its files and reads the crash entry back. The second test
 * sets an output folder and expects every self-test item to pass. AlwaysOnline reports the network
 * as online to the package service.
 */
using System.IO.Compression;
using LANBEVIA.App.Services;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;

namespace LANBEVIA.Tests;

/// <summary>The crash log records a failure; the support package zips the summary, the audit log and the crash log.</summary>
[Collection("Essentials")]
public sealed class SupportPackageTests
{
    [Fact]
    public async Task SupportPackageHoldsSummaryAuditAndCrashLog()
    {
        CloudEssentialsForTests.Install();
        using var workspace = new TestWorkspace();
        await CloudTestDocuments.SignedPdfAsync(workspace);
        var crashLog = new CrashLogService(workspace.Store.Paths);
        // A caught failure is appended to <root>/audit/crash-errors.log with its type and stack.
        try { throw new IOException("Disk full"); }
        catch (IOException error) { await crashLog.RecordAsync(error); }
        // The services as MauiProgram registers them, with their preference stores passed in.
        var lan = new LanSyncService(workspace.Store, new MemoryCloudPreferences(), isHubOverride: true, protector: NoOpLocalDataProtector.Instance);
        var cloud = new CloudSyncService(workspace.Store, new HttpClient(), new MemoryCloudPreferences(), DropboxApiEndpoints.Default);
        var support = new SupportPackageService(workspace.Store, new AlwaysOnline(), lan, cloud, crashLog);

        // CreateAsync returns the path of the zip it wrote, which is then opened for reading.
        var zipPath = await support.CreateAsync();

        using var zip = ZipFile.OpenRead(zipPath);
        var names = zip.Entries.Select(entry => entry.FullName).ToArray();
        Assert.Contains(names, name => name.Contains("summary", StringComparison.OrdinalIgnoreCase));
        Assert.Contains(names, name => name.Contains("audit", StringComparison.OrdinalIgnoreCase));
        // Single requires exactly one entry whose name contains "crash"; its text must hold the
        // exception type and this test's name from the stack.
        var crash = zip.Entries.Single(entry => entry.FullName.Contains("crash", StringComparison.OrdinalIgnoreCase));
        using var reader = new StreamReader(crash.Open());
        var text = await reader.ReadToEndAsync();
        Assert.Contains("System.IO.IOException", text);
        Assert.Contains(nameof(SupportPackageHoldsSummaryAuditAndCrashLog), text);
    }

    [Fact]
    public async Task SelfTestPassesOnAHubWithAnOutputFolder()
    {
        CloudEssentialsForTests.Install();
        using var workspace = new TestWorkspace();
        // The output folder is set before the services are built, matching the hub with an output
        // folder that the test name describes.
        await workspace.Workflow.SetSignedRootFolderAsync(Path.Combine(workspace.Root, "output"));
        var lan = new LanSyncService(workspace.Store, new MemoryCloudPreferences(), isHubOverride: true, protector: NoOpLocalDataProtector.Instance);
        var cloud = new CloudSyncService(workspace.Store, new HttpClient(), new MemoryCloudPreferences(), DropboxApiEndpoints.Default);
        var selfTest = new GarriLinSelfTestService(new GarriLinHealthService(workspace.Store, lan, cloud, new AppSettingsService()),
            new SyncDiagnosticsService(workspace.Store), cloud, lan, new SignedDocumentVerificationService());

        var report = await selfTest.RunAsync();

        // The assertion message joins the failed items, so a failing run shows which checks broke.
        Assert.True(report.Passed, string.Join("; ", report.Items.Where(item => !item.Passed).Select(item => item.ToString())));
    }

    private sealed class AlwaysOnline : INetworkStatus
    {
        public bool IsOnline => true;
    }
}
