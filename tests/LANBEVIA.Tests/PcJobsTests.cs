/*
 * Drives the program's main page through text commands on a host, which stand in for clicks, taps,
 * typed text, prompt answers and file-picker results, and asserts on the screen text each command
 * returns. Each test builds its own TestWorkspace, starts the host through Start (which closes the
 * setup wizard), and stops the host in finally before the workspace is disposed. Import chains the
 * import button, file picker and department choice, while Wait, imported statically from
 * TestWorkspace, takes a command and the text or condition the screen should reach. One test
 * restarts on the first run's data folder to show state that survives a restart.
 */
using System.Globalization;
using LANBEVIA.App;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using static LANBEVIA.Tests.TestWorkspace;

namespace LANBEVIA.Tests;

/// <summary>The document list, output folder, backup and restore, and operational exceptions through MainPage's own handlers on the platform stand-in (PC start).</summary>
[Collection("Essentials")]
public sealed class PcJobsTests
{
    /// <summary>Search, a filter of the "..." menu, the row menu (add to a department, delete) and the pack editor.</summary>
    [Fact]
    public void DocumentListSearchesFiltersAndRunsTheRowMenuAndPackEditor()
    {
        // The using disposes the workspace at the end of the method, so it runs after the finally
        // block has already stopped the host.
        using var workspace = new TestWorkspace();
        var host = Start(workspace);
        try
        {
            // The expected "All" label grows by one per import: "All 1" after the first document,
            // "All 2" after the second.
            Import(host, workspace.CreatePdf("contract.pdf"), "All 1");
            Import(host, workspace.CreatePdf("invoice.pdf"), "All 2");

            // Only invoice.pdf matches "invoice", so the list drops from two rows to one.
            Assert.Contains("DocumentsView (1 items)", host.Execute("type DocumentSearchEntry invoice"));
            // Typing an empty text clears the search, so the filter below starts from both
            // documents again.
            host.Execute("type DocumentSearchEntry ");
            host.Execute("click \"...\"");
            // The menu entry is answered by its full label, count included; no document is hidden,
            // so the list empties until FilterAllButton restores both rows.
            Assert.Contains("DocumentsView (0 items)", host.Execute("answer Hidden 0"));
            Assert.Contains("DocumentsView (2 items)", host.Execute("click FilterAllButton"));

            // A tap on a row opens its menu, whose entries are answered by their text.
            host.Execute("tap Border@1");
            Assert.Contains("DepartmentAssignmentPage", host.Execute("answer \"Add to department\""));
            host.Execute("click \"02  Department 2\"");
            host.Execute("tap \"Department 2@1\"");
            // The count reaches "All 3" although there are still two documents, because the row
            // now appears under a second department as well.
            Assert.Contains("All 3", Wait(host, "click save", "All 3"));

            host.Execute("tap Border@1");
            host.Execute("answer \"Delete document\"");
            // Deleting the document after confirming brings the count back to "All 2".
            Assert.Contains("All 2", host.Execute("answer yes"));

            host.Execute("click \"...\"");
            Assert.Contains("MultiDocumentEditorPage", host.Execute("answer Pack"));
        }
        finally { StopHost(host); }
    }

    /// <summary>Output folder through the folder picker, logo and company name in the settings; signing files into that folder.</summary>
    [Fact]
    public async Task OutputFolderLogoAndCompanyNameAreStoredAndSigningFilesIntoTheFolder()
    {
        using var workspace = new TestWorkspace();
        // The output folder must already exist, because the folder picker is answered with its
        // path.
        var output = Directory.CreateDirectory(Path.Combine(workspace.Root, "output")).FullName;
        var logo = Path.Combine(workspace.Root, "logo.png");
        // The signature ink's bytes are written as the logo, so the picked file is not empty.
        await File.WriteAllBytesAsync(logo, Convert.FromBase64String(TestWorkspace.SignatureInk()));
        var host = Start(workspace);
        try
        {
            host.Execute("click TopSettingsButton");
            host.Execute("click \"Choose folder\"");
            // host.Pending holds the platform prompt that is still open; the next "file" command
            // answers it.
            Assert.Contains("pick a folder", host.Pending);
            host.Execute("file " + output);
            host.Execute("click SettingsSectionAppearance");
            host.Execute("tap Logo");
            host.Execute("file " + logo);
            host.Execute("type SettingsCompanyName Acme Foods");
            host.Execute("click SettingsCompanyNameSave");
            host.Execute("click Done");

            // The service comes from the running app's container, so it reads the same store the
            // settings page wrote to.
            var workflow = host.MauiApp.Services.GetRequiredService<DocumentWorkflowService>();
            var data = await workflow.LoadAsync();
            Assert.Equal(output, data.SignedRootFolder);
            Assert.Equal("Acme Foods", data.CompanyName);
            // Only the logo's file name is kept in the data, not the path it was picked from.
            Assert.Equal("logo.png", data.LogoFileName);

            var document = await workflow.ImportDocumentAsync(workspace.CreatePdf(), "Department 1");
            // Area position and size are fractions of the page: this box starts at 10% from the
            // left and 70% down, and is 35% wide and 10% high.
            var signature = new SignatureArea { Kind = SignatureAreaKind.Signature, PageNumber = 1, X = 0.1, Y = 0.7, Width = 0.35, Height = 0.1 };
            await workflow.AddOrUpdateAreasAsync(document.Id, [signature]);
            var signed = await workflow.ConfirmSignatureAsync(document.Id, new SignatureConfirmation
            {
                AreaId = signature.Id, SignerName = "Anna Berger", SignatureImageBase64 = TestWorkspace.SignatureInk(), DateText = "14.12.2026"
            });
            // Filed under <output>/LANBEVIA/<department>/<year>/<month>.
            var signedAt = signed.SignedAt!.Value;
            // The month folder uses "MM MMMM" with the invariant culture, so a March signing files
            // into "03 March" under its year folder.
            Assert.Equal(Path.Combine(output, "LANBEVIA", "Department 1", signedAt.ToString("yyyy", CultureInfo.InvariantCulture), signedAt.ToString("MM MMMM", CultureInfo.InvariantCulture)),
                Path.GetDirectoryName(signed.SignedCopyPath));
            Assert.True(File.Exists(signed.SignedCopyPath));

            // An empty logo and a company name past 120 characters are refused; the stored ones stay.
            await Assert.ThrowsAsync<InvalidOperationException>(() => workflow.SetLogoAsync("empty.png", []));
            // 121 characters is one past the 120-character limit.
            await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => workflow.SetCompanyNameAsync(new string('x', 121)));
            // Reloading after both refusals shows that neither failed call overwrote the stored
            // values.
            var kept = await workflow.LoadAsync();
            Assert.Equal(("logo.png", "Acme Foods"), (kept.LogoFileName, kept.CompanyName));
        }
        finally { StopHost(host); }
    }

    /// <summary>A released document stays ready after an output folder is chosen and after a restart.</summary>
    [Fact]
    public async Task ReleasedDocumentStaysReadyAfterAFolderChoiceAndARestart()
    {
        using var workspace = new TestWorkspace();
        var output = Directory.CreateDirectory(Path.Combine(workspace.Root, "output")).FullName;
        var host = Start(workspace);
        try
        {
            Import(host, workspace.CreatePdf("contract.pdf"), "All 1");
            // Each command button arms an area kind, and the following tap on the page layout
            // places that area at the given pixel point.
            host.Execute("click CommandSignatureButton");
            host.Execute("tap AbsoluteLayout@1 300,600");
            host.Execute("click CommandCheckButton");
            host.Execute("tap AbsoluteLayout@1 300,400");
            // Sending to devices releases the document, so the Ready filter counts it.
            Assert.Contains("FilterReadyButton \"Ready 1\"", Wait(host, "click SendToDevices", "Document released"));
            host.Execute("click TopSettingsButton");
            host.Execute("click \"Choose folder\"");
            host.Execute("file " + output);
            // Choosing an output folder leaves the released document in the Ready count.
            Assert.Contains("FilterReadyButton \"Ready 1\"", host.Execute("click Done"));
        }
        finally { StopHost(host); }
        // The program's process ends on a restart: its services let go of the hub's runtime lease.
        await host.MauiApp.DisposeAsync();
        // Passing the first run's DataRoot starts the new host on the same data rather than a
        // fresh folder.
        host = Start(workspace, host.DataRoot);
        // The "show" command re-reads the screen until the restarted page lists the document as
        // ready.
        try { Assert.Contains("FilterReadyButton \"Ready 1\"", Wait(host, "show", "FilterReadyButton \"Ready 1\"")); }
        finally { StopHost(host); }
    }

    /// <summary>Back up, rename departments, restore with the password: each department shows the name the backup holds.</summary>
    [Fact]
    public void RestoreGivesEveryDepartmentTheNameTheBackupHolds()
    {
        using var workspace = new TestWorkspace();
        var host = Start(workspace);
        try
        {
            // Department 1 is renamed before the backup, so the backup holds "Kitchen" for it and
            // the default name for department 2.
            host.Execute("pick 1 Rename");
            host.Execute("answer Kitchen");
            host.Execute("click TopSettingsButton");
            host.Execute("click SettingsSectionAdministration");
            // In the Administration section, command index 1 creates a backup and index 2 restores
            // one.
            host.Execute("click DesktopSettingsCommand@1");
            // The password is typed twice, and the confirm button is pressed only after both
            // fields match.
            host.Execute("type BackupPassword correct horse 42");
            host.Execute("type BackupPasswordRepeat correct horse 42");
            Assert.Contains("Backup created", Wait(host, "click BackupPasswordConfirm", "Backup created"));
            host.Execute("answer ok");
            host.Execute("click Done");
            // Both departments are renamed after the backup, so the restore has a visible change
            // to undo for each.
            host.Execute("pick 1 Rename");
            host.Execute("answer Bakery");
            host.Execute("pick 2 Rename");
            Assert.Contains("Entry 2 \"Office\"", host.Execute("answer Office"));

            host.Execute("click TopSettingsButton");
            host.Execute("click SettingsSectionAdministration");
            host.Execute("click DesktopSettingsCommand@2");
            // Single also asserts that exactly one backup archive was written under the
            // workspace's app folder.
            host.Execute("file " + Directory.GetFiles(Path.Combine(workspace.Root, "app"), "GarriLin-backup-*.zip", SearchOption.AllDirectories).Single());
            // Confirms the restore before the password is asked for.
            host.Execute("answer yes");
            host.Execute("type BackupPassword correct horse 42");
            Wait(host, "click BackupPasswordConfirm", "Ready.");
            var screen = Wait(host, "click Done", "Backup restored.");
            // Department 1 returns to "Kitchen" and department 2 to "Department 2", the names the
            // backup holds.
            Assert.Contains("Entry 1 \"Kitchen\"", screen);
            Assert.Contains("Entry 2 \"Department 2\"", screen);
        }
        finally { StopHost(host); }
    }

    /// <summary>Open on a readiness row shows the readiness fixes over the exceptions page, which stays usable and closes.</summary>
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
            // Command index 0 in the Operations section opens the exceptions page, which lists a
            // row with an ExceptionOpen action.
            Assert.Contains("ExceptionOpen", Wait(host, "click DesktopSettingsCommand@0", "ExceptionOpen"));
            Assert.Contains("InfoListPage \"Readiness\"", Wait(host, "click ExceptionOpen", "InfoListPage"));
            // Waiting for "ExceptionsRefresh" followed directly by a line break matches the button
            // only when no "[disabled]" follows it.
            Assert.DoesNotContain("ExceptionsRefresh [disabled]", Wait(host, "back", "ExceptionsRefresh\n"));
            Assert.Contains("SettingsPage", Wait(host, "click ExceptionsClose", "SettingsPage"));
        }
        finally { StopHost(host); }
    }

    /// <summary>The header's Workflow button opens the selected document's sheet, where the PC resolves a reported exception.</summary>
    [Fact]
    public void WorkflowSheetResolvesAReportedException()
    {
        using var workspace = new TestWorkspace();
        var host = Start(workspace);
        try
        {
            Import(host, workspace.CreatePdf("contract.pdf"), "All 1");
            // The Workflow button asks which document to use; the sheet then reports the exception
            // with a reporter name and a reason.
            host.Execute("click TopWorkflowButton");
            host.Execute("answer Selected document");
            host.Execute("click \"Cannot complete\"");
            host.Execute("answer Anna Berger");
            Wait(host, "answer Machine is down", "MainPage");
            host.Execute("click TopWorkflowButton");
            Assert.Contains("Exception open", Wait(host, "answer Selected document", "InfoListPage"));
            // The resolution takes a second name, and reopening the sheet then shows the exception
            // as resolved.
            host.Execute("click \"Resolve exception\"");
            Wait(host, "answer Sara Supervisor", "MainPage");
            host.Execute("click TopWorkflowButton");
            Assert.Contains("Exception resolved", Wait(host, "answer Selected document", "InfoListPage"));
        }
        finally { StopHost(host); }
    }

    /// <summary>From page 3, Fit Width and Fit Height keep the page shown, and the label reads it.</summary>
    [Fact]
    public void FitKeepsThePageShownAndItsLabel()
    {
        using var workspace = new TestWorkspace();
        var host = Start(workspace);
        try
        {
            // A four-page PDF gives a page 3 that differs from the first page the viewer shows.
            Import(host, workspace.CreatePdf("four.pdf", pages: 4), "All 1");
            host.Execute("click \"Fields\"");
            Wait(host, "click \"Page 3 (0)\"", "\"Page 3 / 4\"");
            // The image size at the start of the line shows which fit was applied, while the label
            // still reads page 3 of 4.
            Assert.Contains("\"Page 3 / 4\"", Wait(host, "click FitWidthButton", "Image 942x"));
            Assert.Contains("\"Page 3 / 4\"", Wait(host, "click FitHeightButton", "Image 472x"));
        }
        finally { StopHost(host); }
    }

    /// <summary>Edit opens the document editor; its working copy is then damaged on disk; Refresh preview shows the editor's error and the editor stays open.</summary>
    [Fact]
    public async Task EditorRefreshOfADamagedWorkingCopyShowsTheErrorAndTheEditorStays()
    {
        using var workspace = new TestWorkspace();
        var host = Start(workspace);
        try
        {
            Import(host, workspace.CreatePdf("contract.pdf"), "All 1");
            Assert.Contains("HybridDocumentEditorPage", Wait(host, "click TopEditButton", "Label \"Page 1\""));
            var workflow = host.MauiApp.Services.GetRequiredService<DocumentWorkflowService>();
            // Overwriting the working copy with plain text makes the next preview fail to read it
            // as a PDF.
            await File.WriteAllTextAsync((await workflow.LoadAsync()).Documents.Single().WorkingCopyPath, "not a PDF");

            // This form of Wait uses a condition rather than screen text, and returns once a
            // prompt is pending.
            Wait(host, "click \"Refresh preview\"", _ => host.Pending != null);
            Assert.StartsWith("alert \"Document editor\"", host.Pending);
            // Dismissing the alert leaves the editor page on screen.
            Assert.Contains("HybridDocumentEditorPage", host.Execute("answer ok"));
        }
        finally { StopHost(host); }
    }

    /// <summary>A settings search matching rows of two sections shows the sections, and each one's rows, one below another.</summary>
    [Fact]
    public void SettingsSearchShowsTheMatchingSectionsAndRowsOneBelowAnother()
    {
        using var workspace = new TestWorkspace();
        var host = Start(workspace);
        try
        {
            host.Execute("click TopSettingsButton");
            host.Execute("click Button@6"); // the header's search button (an icon, no text)
            // The search text "backup" matches rows in the Administration section and in one other
            // section.
            Assert.Contains("Label \"Administration\"", host.Execute("type SettingsSearch backup"));
            // Layout frames are read on the UI thread: for each section in the settings scroll,
            // its Y and the Y of each row in its second child.
            var sections = host.Ui.Invoke(() =>
            {
                var scroll = host.Window.Navigation.ModalStack[^1].GetVisualTreeDescendants().OfType<ScrollView>().Single(view => view.AutomationId == "SettingsContentScroll");
                return ((Layout)scroll.Content).Cast<View>().Select(section => (section.Frame.Y, Rows: ((Layout)((Grid)section).Children[1]).Cast<View>().Select(row => row.Frame.Y).ToList())).ToList();
            });
            Assert.Equal(2, sections.Count);
            Assert.True(sections[0].Y < sections[1].Y, $"sections at y {sections[0].Y} and {sections[1].Y}");
            // Rows with distinct Y values in each section mean none of them are drawn at the same
            // height as another.
            Assert.All(sections, section => Assert.Equal(section.Rows.Distinct(), section.Rows));
        }
        finally { StopHost(host); }
    }

    /// <summary>The PC start with the setup wizard closed; given the root of an earlier run, a restart of it.</summary>
    private static Host.Host Start(TestWorkspace workspace, string? root = null)
    {
        // With root left null, the host starts on the workspace's fresh data.
        var host = workspace.StartHost(hostRoot: root);
        // "back" closes the setup wizard, which opens on the start of a fresh workspace.
        host.Execute("back");
        return host;
    }

    /// <summary>The import button → file picker → one department (Department 1) → save.</summary>
    private static void Import(Host.Host host, string path, string expected)
    {
        host.Execute("click TopImportButton");
        host.Execute("file " + path);
        host.Execute("answer 0");
        host.Execute("click \"01  Department 1\"");
        host.Execute("tap \"Department 1@1\"");
        // The expected text is the "All" count after this import, and Wait runs the save until
        // that count shows.
        Assert.Contains(expected, Wait(host, "click save", expected));
    }
}
