using LANBEVIA.App;
using LANBEVIA.Host;

namespace LANBEVIA.Tests;

/// <summary>Job 1: the program starts on the platform stand-in and its page answers a click.</summary>
[Collection("Essentials")]
public sealed class StartTests
{
    [Fact]
    public void PcStartShowsDocumentsAndDepartmentsAndRunsAToolbarHandler()
    {
        var root = Directory.CreateTempSubdirectory("lanbevia-start-").FullName;
        Environment.SetEnvironmentVariable("GARRILIN_ISOLATED_TEST", "1");
        Environment.SetEnvironmentVariable("GARRILIN_APPDATA_ROOT", Path.Combine(root, "data"));
        CloudEssentialsForTests.ClearAppPreferences();
        var host = Host.Host.Start(MauiProgram.CreateMauiApp, root, tablet: false, TextWriter.Null);
        try
        {
            // The first start opens the setup wizard over the main page.
            Assert.Contains("SetupWizardPage", host.Show());
            var screen = host.Execute("back");
            Assert.Contains("DocumentsView", screen);
            Assert.Contains("SectorEntriesStack", screen);

            screen = host.Execute("click TopSettingsButton");
            Assert.True(host.Pending is not null || screen.Contains("SettingsPage"), screen);
        }
        finally
        {
            host.Stop();
            Environment.SetEnvironmentVariable("GARRILIN_ISOLATED_TEST", null);
            Environment.SetEnvironmentVariable("GARRILIN_APPDATA_ROOT", null);
        }
    }
}
