using LANBEVIA.App;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using Microsoft.Extensions.DependencyInjection;

namespace LANBEVIA.Tests;

/// <summary>Jobs 4, 6, 21 and 28 through MainPage's own handlers on the platform stand-in (PC start).</summary>
[Collection("Essentials")]
public sealed class PcJobsTests
{
    /// <summary>Job 4: search, a filter of the "..." menu, the row menu (add to a department, delete) and the pack editor.</summary>
    [Fact]
    public void DocumentListSearchesFiltersAndRunsTheRowMenuAndPackEditor()
    {
        using var workspace = new TestWorkspace();
        var host = Start(workspace);
        try
        {
            Import(host, workspace.CreatePdf("contract.pdf"), "All 1");
            Import(host, workspace.CreatePdf("invoice.pdf"), "All 2");

            Assert.Contains("DocumentsView (1 items)", host.Execute("type DocumentSearchEntry invoice"));
            host.Execute("type DocumentSearchEntry ");
            host.Execute("click \"...\"");
            Assert.Contains("DocumentsView (0 items)", host.Execute("answer Hidden 0"));
            Assert.Contains("DocumentsView (2 items)", host.Execute("click FilterAllButton"));

            host.Execute("tap Border@1");
            Assert.Contains("DepartmentAssignmentPage", host.Execute("answer \"Add to department\""));
            host.Execute("click \"02  Department 2\"");
            host.Execute("tap \"Department 2@1\"");
            Assert.Contains("All 3", Wait(host, "click save", "All 3"));

            host.Execute("tap Border@1");
            host.Execute("answer \"Delete document\"");
            Assert.Contains("All 2", host.Execute("answer yes"));

            host.Execute("click \"...\"");
            Assert.Contains("MultiDocumentEditorPage", host.Execute("answer Pack"));
        }
        finally { Stop(host); }
    }

    /// <summary>Job 6: output folder through the folder picker, logo and company name in the settings; signing files into that folder.</summary>
    [Fact]
    public async Task OutputFolderLogoAndCompanyNameAreStoredAndSigningFilesIntoTheFolder()
    {
        using var workspace = new TestWorkspace();
        var output = Directory.CreateDirectory(Path.Combine(workspace.Root, "output")).FullName;
        var logo = Path.Combine(workspace.Root, "logo.png");
        await File.WriteAllBytesAsync(logo, Convert.FromBase64String(TestWorkspace.SignatureInk()));
        var host = Start(workspace);
        try
        {
            host.Execute("click TopSettingsButton");
            host.Execute("click \"Choose folder\"");
            Assert.Contains("pick a folder", host.Pending);
            host.Execute("file " + output);
            host.Execute("click SettingsSectionAppearance");
            host.Execute("tap Logo");
            host.Execute("file " + logo);
            host.Execute("type SettingsCompanyName Acme Foods");
            host.Execute("click SettingsCompanyNameSave");
            host.Execute("click Done");

            var workflow = host.MauiApp.Services.GetRequiredService<DocumentWorkflowService>();
            var data = await workflow.LoadAsync();
            Assert.Equal(output, data.SignedRootFolder);
            Assert.Equal("Acme Foods", data.CompanyName);
            Assert.Equal("logo.png", data.LogoFileName);

            var document = await workflow.ImportDocumentAsync(workspace.CreatePdf(), "Department 1");
            var signature = new SignatureArea { Kind = SignatureAreaKind.Signature, PageNumber = 1, X = 0.1, Y = 0.7, Width = 0.35, Height = 0.1 };
            await workflow.AddOrUpdateAreasAsync(document.Id, [signature]);
            var signed = await workflow.ConfirmSignatureAsync(document.Id, new SignatureConfirmation
            {
                AreaId = signature.Id, SignerName = "Anna Berger", SignatureImageBase64 = TestWorkspace.SignatureInk(), DateText = "14.12.2026"
            });
            Assert.StartsWith(output, signed.SignedCopyPath);
            Assert.True(File.Exists(signed.SignedCopyPath));
        }
        finally { Stop(host); }
    }

    /// <summary>Job 6: a released document stays ready after an output folder is chosen and after a restart.</summary>
    [Fact]
    public async Task ReleasedDocumentStaysReadyAfterAFolderChoiceAndARestart()
    {
        using var workspace = new TestWorkspace();
        var output = Directory.CreateDirectory(Path.Combine(workspace.Root, "output")).FullName;
        var host = Start(workspace);
        try
        {
            Import(host, workspace.CreatePdf("contract.pdf"), "All 1");
            host.Execute("click CommandSignatureButton");
            host.Execute("tap AbsoluteLayout@1 300,600");
            host.Execute("click CommandCheckButton");
            host.Execute("tap AbsoluteLayout@1 300,400");
            Assert.Contains("FilterReadyButton \"Ready 1\"", Wait(host, "click SendToDevices", "Document released"));
            host.Execute("click TopSettingsButton");
            host.Execute("click \"Choose folder\"");
            host.Execute("file " + output);
            Assert.Contains("FilterReadyButton \"Ready 1\"", host.Execute("click Done"));
        }
        finally { Stop(host); }
        // The program's process ends on a restart: its services let go of the hub's runtime lease.
        await host.MauiApp.DisposeAsync();
        host = Start(workspace, host.DataRoot);
        try { Assert.Contains("FilterReadyButton \"Ready 1\"", Wait(host, "show", "FilterReadyButton \"Ready 1\"")); }
        finally { Stop(host); }
    }

    /// <summary>Job 21: back up, rename departments, restore with the password: each department shows the name the backup holds.</summary>
    [Fact]
    public void RestoreGivesEveryDepartmentTheNameTheBackupHolds()
    {
        using var workspace = new TestWorkspace();
        var host = Start(workspace);
        try
        {
            host.Execute("pick 1 Rename");
            host.Execute("answer Kitchen");
            host.Execute("click TopSettingsButton");
            host.Execute("click SettingsSectionAdministration");
            host.Execute("click DesktopSettingsCommand@1");
            host.Execute("type BackupPassword correct horse 42");
            host.Execute("type BackupPasswordRepeat correct horse 42");
            Assert.Contains("Backup created", Wait(host, "click BackupPasswordConfirm", "Backup created"));
            host.Execute("answer ok");
            host.Execute("click Done");
            host.Execute("pick 1 Rename");
            host.Execute("answer Bakery");
            host.Execute("pick 2 Rename");
            Assert.Contains("Entry 2 \"Office\"", host.Execute("answer Office"));

            host.Execute("click TopSettingsButton");
            host.Execute("click SettingsSectionAdministration");
            host.Execute("click DesktopSettingsCommand@2");
            host.Execute("file " + Directory.GetFiles(Path.Combine(workspace.Root, "app"), "GarriLin-backup-*.zip", SearchOption.AllDirectories).Single());
            host.Execute("answer yes");
            host.Execute("type BackupPassword correct horse 42");
            Wait(host, "click BackupPasswordConfirm", "Ready.");
            var screen = Wait(host, "click Done", "Backup restored.");
            Assert.Contains("Entry 1 \"Kitchen\"", screen);
            Assert.Contains("Entry 2 \"Department 2\"", screen);
        }
        finally { Stop(host); }
    }

    /// <summary>Job 28: Open on a readiness row shows the readiness fixes over the exceptions page, which stays usable and closes.</summary>
    [Fact]
    public void ExceptionOpenShowsReadinessAndThePageStaysUsable()
    {
        using var workspace = new TestWorkspace();
        var host = Start(workspace);
        try
        {
            Import(host, workspace.CreatePdf("contract.pdf"), "All 1");
            host.Execute("click TopSettingsButton");
            host.Execute("click SettingsSectionOperations");
            Assert.Contains("ExceptionOpen", Wait(host, "click DesktopSettingsCommand@0", "ExceptionOpen"));
            Assert.Contains("InfoListPage \"Readiness\"", Wait(host, "click ExceptionOpen", "InfoListPage"));
            Assert.DoesNotContain("ExceptionsRefresh [disabled]", Wait(host, "back", "ExceptionsRefresh\n"));
            Assert.Contains("SettingsPage", Wait(host, "click ExceptionsClose", "SettingsPage"));
        }
        finally { Stop(host); }
    }

    /// <summary>The PC start with the setup wizard closed; given the root of an earlier run, a restart of it.</summary>
    private static Host.Host Start(TestWorkspace workspace, string? root = null)
    {
        Environment.SetEnvironmentVariable("GARRILIN_ISOLATED_TEST", "1");
        Environment.SetEnvironmentVariable("GARRILIN_APPDATA_ROOT", Path.Combine(workspace.Root, "app"));
        if (root is null) CloudEssentialsForTests.ClearAppPreferences();
        // The hub root outlives the workspace: the stand-in's Preferences stay pointed at it after the test.
        var host = Host.Host.Start(MauiProgram.CreateMauiApp, root ?? Directory.CreateTempSubdirectory("lanbevia-pcjobs-").FullName, tablet: false, TextWriter.Null);
        host.Execute("back");
        return host;
    }

    private static void Stop(Host.Host host)
    {
        host.Stop();
        Environment.SetEnvironmentVariable("GARRILIN_ISOLATED_TEST", null);
        Environment.SetEnvironmentVariable("GARRILIN_APPDATA_ROOT", null);
    }

    /// <summary>The import button → file picker → one department (Department 1) → save.</summary>
    private static void Import(Host.Host host, string path, string expected)
    {
        host.Execute("click TopImportButton");
        host.Execute("file " + path);
        host.Execute("answer 0");
        host.Execute("click \"01  Department 1\"");
        host.Execute("tap \"Department 1@1\"");
        Assert.Contains(expected, Wait(host, "click save", expected));
    }

    private static string Wait(Host.Host host, string command, string text)
    {
        var screen = host.Execute(command);
        for (var i = 0; i < 20 && !screen.Contains(text); i++)
        {
            Thread.Sleep(500);
            screen = host.Show();
        }
        return screen;
    }
}
