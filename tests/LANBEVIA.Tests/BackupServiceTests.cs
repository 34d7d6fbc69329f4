/*
 * Runs a backup round trip with a password. The workspace gets a company name and one imported
 * document, is backed up with a password, and is then changed. A restore with the wrong password
 * must throw and leave the changed store as it was. A restore with the right password brings back
 * the company name and the document's working copy file, and leaves a safety copy zip in the
 * backup folder.
 */
using LANBEVIA.App.Services;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.Tests;

/// <summary>BackupService as the app uses it — backups under &lt;root&gt;/backups, a safety copy before a restore.</summary>
[Collection("Essentials")]
public sealed class BackupServiceTests
{
    [Fact]
    public async Task PasswordBackupRestoresAndRefusesAWrongPassword()
    {
        CloudEssentialsForTests.Install();
        using var workspace = new TestWorkspace();
        await workspace.Workflow.SetCompanyNameAsync("Berger GmbH");
        var document = await workspace.ImportWithFieldsAsync();
        var backups = new BackupService(workspace.Store, NoOpLocalDataProtector.Instance);

        var backup = await backups.CreateAsync(password: "correct horse 42");
        Assert.StartsWith(backups.BackupFolder, backup);
        Assert.True(BackupService.RequiresPassword(backup));

        var data = await workspace.Store.LoadAsync();
        // The store is emptied of documents and renamed after the backup, so a failed restore and
        // a successful one can be told apart by these two values.
        await workspace.Store.SaveAsync(data with { Documents = [], CompanyName = "Changed" });
        await Assert.ThrowsAnyAsync<Exception>(() => backups.RestoreAsync(backup, password: "wrong password"));
        var kept = await workspace.Store.LoadAsync();
        Assert.Empty(kept.Documents);
        Assert.Equal("Changed", kept.CompanyName);

        await backups.RestoreAsync(backup, password: "correct horse 42");
        var restored = await workspace.Store.LoadAsync();
        Assert.Equal("Berger GmbH", restored.CompanyName);
        Assert.True(File.Exists(restored.Documents.Single(item => item.Id == document.Id).WorkingCopyPath));
        // Each restore first wrote a safety copy of the workspace it replaced.
        Assert.NotEmpty(Directory.GetFiles(backups.BackupFolder, "GarriLin-recovery-safety-*.zip"));
    }
}
