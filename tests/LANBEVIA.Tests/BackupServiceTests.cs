using LANBEVIA.App.Services;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.Tests;

/// <summary>Job 21: BackupService as the app uses it — backups under &lt;root&gt;/backups, a safety copy before a restore.</summary>
[Collection("Essentials")]
public sealed class BackupServiceTests
{
    [Fact]
    public async Task PasswordBackupRestoresAndRefusesAWrongPassword()
    {
        CloudEssentialsForTests.Install();
        using var workspace = new TestWorkspace();
        var document = await workspace.ImportWithFieldsAsync();
        var backups = new BackupService(workspace.Store, NoOpLocalDataProtector.Instance);

        var backup = await backups.CreateAsync(password: "correct horse 42");
        Assert.StartsWith(backups.BackupFolder, backup);
        Assert.True(BackupService.RequiresPassword(backup));

        var data = await workspace.Store.LoadAsync();
        await workspace.Store.SaveAsync(data with { Documents = [] });
        await Assert.ThrowsAnyAsync<Exception>(() => backups.RestoreAsync(backup, password: "wrong password"));
        Assert.Empty((await workspace.Store.LoadAsync()).Documents);

        await backups.RestoreAsync(backup, password: "correct horse 42");
        Assert.Contains((await workspace.Store.LoadAsync()).Documents, item => item.Id == document.Id);
        // Each restore first wrote a safety copy of the workspace it replaced.
        Assert.NotEmpty(Directory.GetFiles(backups.BackupFolder, "GarriLin-recovery-safety-*.zip"));
    }
}
