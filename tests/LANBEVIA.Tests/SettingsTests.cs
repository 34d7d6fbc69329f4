/*
 * Runs the App's settings services against temporary workspaces. It covers field templates saved
 * by name and reapplied to a later import, the customer configuration file exported from one
 * workspace and imported into another, and the first-run policy checks. The constructor installs
 * the Essentials preference hooks before each test and Dispose clears the app preferences
 * afterward, so AppSettingsService and TemplateService values written by one test do not carry
 * into the next. Config and Lan build the services the same way for every test that needs them.
 */
using System.Text.Json.Nodes;
using LANBEVIA.App.Services;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.Tests;

/// <summary>
/// Settings: field templates and the customer configuration file through the
/// App's settings services as MauiProgram registers them (over MAUI Preferences), and the first-run
/// setup rules.
/// </summary>
[Collection("Essentials")]
public sealed class SettingsTests : IDisposable
{
    public SettingsTests() => CloudEssentialsForTests.Install();

    public void Dispose() => CloudEssentialsForTests.ClearAppPreferences();

    [Fact]
    public async Task FieldTemplateSavedFromOneDocumentIsAppliedToTheNextImport()
    {
        using var workspace = new TestWorkspace();
        var templates = new TemplateService();
        var source = await workspace.ImportWithFieldsAsync();
        templates.SaveTemplate("Field layout", source.OriginalFileName, source.Areas);
        // Saving again under the same name with other letter case has to replace the first entry
        // rather than add a second; the assertion below counts case-insensitive matches and
        // expects exactly one.
        templates.SaveTemplate("FIELD LAYOUT", source.OriginalFileName, source.Areas);
        Assert.Single(templates.LoadTemplates(), template => template.Name.Equals("field layout", StringComparison.OrdinalIgnoreCase));

        // As MainPage's import applies it: the best template for the file's extension, fresh field ids.
        var imported = await workspace.Workflow.ImportDocumentAsync(workspace.CreatePdf("invoice.pdf"), "Finance");
        var template = templates.FindBestTemplate("invoice.pdf")!;
        // Every area gets a new Guid so the imported document's fields share no ids with the
        // source document's, which the last assertion checks by expecting an empty intersection.
        var applied = await workspace.Workflow.AddOrUpdateAreasAsync(imported.Id,
            template.Areas.Select(area => area with { Id = Guid.NewGuid() }).ToArray());

        // Only kind, position and width are compared, because the ids differ on purpose.
        Assert.Equal(source.Areas.Select(area => (area.Kind, area.X, area.Y, area.Width)),
            applied.Areas.Select(area => (area.Kind, area.X, area.Y, area.Width)));
        Assert.Empty(applied.Areas.Select(area => area.Id).Intersect(source.Areas.Select(area => area.Id)));
    }

    [Fact]
    public async Task CustomerConfigExportedOnOnePcIsImportedOnAnotherWithoutSecrets()
    {
        using var first = new TestWorkspace();
        using var second = new TestWorkspace();
        var settings = new AppSettingsService();
        var templates = new TemplateService();
        await first.Workflow.SetCompanyNameAsync("Berger GmbH");
        await first.Workflow.SetSectorNameAsync(2, "Kitchen");
        settings.AppearanceMode = "Dark";
        templates.SaveTemplate("Round trip", "a.pdf", (await first.ImportWithFieldsAsync()).Areas);

        // ExportAsync returns the path it wrote; the file is parsed as raw JSON so the test sees
        // exactly what lands on disk.
        var path = await Config(first, settings, templates).ExportAsync();
        var exported = JsonNode.Parse(await File.ReadAllTextAsync(path))!;
        // The exported file carries an empty pairing code and secretsRemoved set to true, so a
        // copied config does not hand over the LAN secret.
        Assert.Equal("", (string?)exported["lanPairingCode"]);
        Assert.True((bool)exported["secretsRemoved"]!);

        // The shared settings and templates are changed after the export, so the later assertions
        // can only pass if the import restores them from the file.
        settings.AppearanceMode = "Light";
        templates.ReplaceTemplates([]);
        // The importing PC keeps the pairing code its tablets were paired with.
        await using var secondLan = Lan(second);
        var pairingCode = secondLan.PairingCode;
        // The second workspace's own LanSyncService is passed in, so its PairingCode can be
        // compared before and after the import.
        await Config(second, settings, templates, secondLan).ImportAsync(path);

        var imported = await second.Store.LoadAsync();
        Assert.Equal("Berger GmbH", imported.CompanyName);
        Assert.Equal("Kitchen", imported.SectorNames[2]);
        Assert.Equal("Dark", settings.AppearanceMode);
        Assert.Contains(templates.LoadTemplates(), template => template.Name == "Round trip");
        Assert.Equal(pairingCode, secondLan.PairingCode);
    }

    [Fact]
    public async Task ConfigWithoutDepartmentsIsRefusedAndAnOlderFileKeepsCompanyAndUpdateEndpoint()
    {
        using var workspace = new TestWorkspace();
        var settings = new AppSettingsService { UpdateEndpoint = "https://updates.example/local/manifest.json" };
        var config = Config(workspace, settings, new TemplateService());
        await workspace.Workflow.SetCompanyNameAsync("Keep GmbH");
        // A fresh export is turned into an older-style file by dropping companyName and
        // updateEndpoint and putting a single sector, key 1 named Warehouse, in place of the
        // sectors.
        var older = JsonNode.Parse(await File.ReadAllTextAsync(await config.ExportAsync()))!.AsObject();
        older.Remove("companyName");
        older.Remove("updateEndpoint");
        older["sectors"] = new JsonObject { ["1"] = "Warehouse" };
        var olderPath = Path.Combine(workspace.Root, "older.json");
        await File.WriteAllTextAsync(olderPath, older.ToJsonString());
        var brokenPath = Path.Combine(workspace.Root, "broken.json");
        await File.WriteAllTextAsync(brokenPath, "{\"companyName\":\"Other\"}");

        await Assert.ThrowsAsync<InvalidOperationException>(() => config.ImportAsync(brokenPath));
        Assert.Equal("Keep GmbH", (await workspace.Store.LoadAsync()).CompanyName);

        // Keys missing from the file leave the existing values alone: sector 1 is renamed, while
        // the company name and update endpoint stay as they were.
        await config.ImportAsync(olderPath);
        var data = await workspace.Store.LoadAsync();
        Assert.Equal("Warehouse", data.SectorNames[1]);
        Assert.Equal("Keep GmbH", data.CompanyName);
        Assert.Equal("https://updates.example/local/manifest.json", settings.UpdateEndpoint);
    }

    [Fact]
    public void FirstRunSetupIsRequiredOnAnEmptyPcAndFinishesOnItsRequiredSteps()
    {
        // With a null first argument, an incomplete setup is required on an empty PC but not once
        // documents exist; with true, existing documents no longer skip it, and only a completed
        // setup turns it off.
        Assert.True(FirstRunSetupPolicy.RequiresSetup(null, setupComplete: false, hasExistingDocuments: false));
        Assert.False(FirstRunSetupPolicy.RequiresSetup(null, setupComplete: false, hasExistingDocuments: true));
        Assert.True(FirstRunSetupPolicy.RequiresSetup(true, setupComplete: false, hasExistingDocuments: true));
        Assert.False(FirstRunSetupPolicy.RequiresSetup(true, setupComplete: true, hasExistingDocuments: false));

        // The wizard's Finish needs steps 1, 2, 4, 5 and 7; the others are optional.
        Assert.True(SetupWizardReadiness.RequiredStepsReady(new Dictionary<int, bool> { [1] = true, [2] = true, [4] = true, [5] = true, [7] = true }));
        // Six steps marked ready, including the optional 3 and 6, still fail because step 7 is
        // missing from the map.
        Assert.False(SetupWizardReadiness.RequiredStepsReady(new Dictionary<int, bool> { [1] = true, [2] = true, [3] = true, [4] = true, [5] = true, [6] = true }));
    }

    /// <summary>The customer config service as MauiProgram builds it, over the workspace's store.</summary>
    private static CustomerConfigService Config(TestWorkspace workspace, AppSettingsService settings, TemplateService templates, LanSyncService? lan = null) => new(
        workspace.Store,
        lan ?? Lan(workspace),
        new CloudSyncService(workspace.Store, new HttpClient(), new MemoryCloudPreferences(), DropboxApiEndpoints.Default),
        settings, templates);

    /// <summary>
    /// Each call makes a separate hub with its own in-memory preferences and a no-op protector,
    /// which is why the import test passes one instance to Config and reads that instance's
    /// PairingCode.
    /// </summary>
    private static LanSyncService Lan(TestWorkspace workspace) =>
        new(workspace.Store, new MemoryCloudPreferences(), isHubOverride: true, protector: NoOpLocalDataProtector.Instance);
}
