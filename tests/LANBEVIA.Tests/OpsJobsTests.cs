using LANBEVIA.App.Services;
using static LANBEVIA.Tests.TestWorkspace;

namespace LANBEVIA.Tests;

/// <summary>The start, settings and the setup wizard through the program's own pages on the platform stand-in.</summary>
[Collection("Essentials")]
public sealed class OpsJobsTests
{
    private static void WithHub(Action<Host.Host> run)
    {
        using var workspace = new TestWorkspace();
        var host = workspace.StartHost();
        try { run(host); }
        finally { StopHost(host); }
    }

    /// <summary>The status label (OK or Pending) shown in front of a wizard step's text.</summary>
    private static string Status(string screen, string step)
    {
        var lines = screen.Split('\n');
        var index = Array.FindIndex(lines, line => line.Contains(step));
        return index > 0 ? lines[index - 1].Trim() : "";
    }

    [Fact]
    public void SetupWizardOpensOnFirstStartAndItsStepsSetThePinAndTheLanguage() => WithHub(host =>
    {
        var screen = host.Show();
        Assert.Contains("SetupWizardPage", screen);
        Assert.Contains("Finish setup\" [disabled]", screen);

        // Step 8: the admin PIN (the role sheet follows); its card turns OK.
        host.Execute("click Open@7");
        host.Execute("answer 4711");
        screen = host.Execute("answer 0");
        Assert.Equal("Label \"OK\"", Status(screen, "Set an admin PIN"));

        // Step 2: the language; the wizard's own texts change with it, and back.
        host.Execute("click Open@1");
        screen = host.Execute("answer Deutsch");
        Assert.Contains("DocGarriLin einrichten", screen);
        Assert.Contains("Admin-PIN für Einstellungen festlegen.", screen);
        host.Execute("click Öffnen@1");
        screen = host.Execute("answer English");
        Assert.Contains("DocGarriLin setup wizard", screen);
        // The output folder and the signed sample are still pending, so finishing stays disabled.
        Assert.Contains("Finish setup\" [disabled]", screen);

        // Closed, the wizard leaves the main page with its documents and departments.
        screen = host.Execute("click back");
        Assert.Contains("DocumentsView", screen);
        Assert.Contains("SectorEntriesStack", screen);
    });

    [Fact]
    public void LanguageSwitchChangesTextsAndAWrongAdminPinIsRefused() => WithHub(host =>
    {
        host.Execute("back");
        Assert.Contains("DocumentsTitleLabel \"Dokumente\"", host.Execute("pick LanguagePicker 1"));
        Assert.Contains("DocumentsTitleLabel \"Dokumentumok\"", host.Execute("pick LanguagePicker 2"));
        Assert.Contains("DocumentsTitleLabel \"Documents\"", host.Execute("pick LanguagePicker 0"));

        // The settings store is shared by the tests of this process: start from a known PIN (kept trimmed).
        new AppSettingsService().SetAdminPin(" 4711 ");
        host.Execute("click TopSettingsButton");
        for (var i = 0; i < 20 && host.Pending is null; i++) Thread.Sleep(500);
        Assert.Contains("PIN", host.Pending);
        Assert.DoesNotContain("SettingsPage", host.Execute("answer 9999"));

        host.Execute("click TopSettingsButton");
        for (var i = 0; i < 20 && host.Pending is null; i++) Thread.Sleep(500);
        var screen = Wait(host, "answer 4711", "SettingsPage");
        Assert.Contains("SettingsPage", screen);

        // A new PIN shorter than four characters is refused with an alert; 4711 still opens settings.
        host.Execute("click SettingsSectionAdministration");
        host.Execute("click \"Admin PIN\"");
        screen = host.Execute("answer 12");
        Assert.Contains("Admin PIN must have at least 4", screen);
        host.Execute("answer ok");
        Assert.True(new AppSettingsService().VerifyAdminPin("4711"));
    });
}
