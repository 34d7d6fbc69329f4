using LANBEVIA.App.Services;
using LANBEVIA.CloudStandIns;
using LANBEVIA.Core.Models;

namespace LANBEVIA.Tests;

/// <summary>
/// The signed archive on the PC hub, connected with a token to the Dropbox and Google Drive
/// stand-ins. The archive services are built as MauiProgram builds them (store, cloud preferences,
/// HttpClient, hub), with the preference store passed in so it can name the stand-in's address.
/// </summary>
[Collection("Essentials")]
public sealed class CloudArchiveTests
{
    [Fact]
    public async Task SignedPdfIsFlushedToDropboxOnceAndDisconnectStopsIt()
    {
        using var workspace = new TestWorkspace();
        var signed = await CloudTestDocuments.SignedPdfAsync(workspace);
        using var dropbox = new DropboxStandIn(Path.Combine(workspace.Root, "dropbox"), "dropbox-manual-token");
        Directory.CreateDirectory(Path.Combine(dropbox.Folder, "Backup"));
        var preferences = new MemoryCloudPreferences();
        preferences.Set("garrilin.archive.dropbox.apiBaseUrl", dropbox.BaseUrl);
        var archive = new DropboxSignedArchiveService(workspace.Store, preferences,
            new HttpClient { Timeout = TimeSpan.FromSeconds(45) }, isHub: true);

        await archive.ConnectAsync("/Backup", "dropbox-manual-token");
        Assert.True(archive.IsConfigured);
        // Passing LastError as the message makes a failed count show the service's own error text.
        Assert.True(1 == await archive.FlushAsync(), archive.LastError);

        // AllDirectories lets the PDF sit at any depth below Dept 1, and Assert.Single fails on a
        // second copy as well as on none.
        var stored = Assert.Single(Directory.GetFiles(Path.Combine(dropbox.Folder, "Backup", "GarriLin", "Dept 1"), "*.pdf", SearchOption.AllDirectories));
        Assert.Equal(await File.ReadAllBytesAsync(signed.SignedCopyPath), await File.ReadAllBytesAsync(stored));
        // Uploads are counted by upload_session/finish requests; the same count after the second
        // flush shows that nothing was sent again.
        var uploads = dropbox.Requests.Count(request => request.EndsWith("upload_session/finish"));
        Assert.Equal(0, await archive.FlushAsync());
        Assert.Equal(uploads, dropbox.Requests.Count(request => request.EndsWith("upload_session/finish")));

        await archive.DisconnectAsync();
        Assert.False(archive.IsConfigured);
        Assert.Equal(0, await archive.FlushAsync());
    }

    [Fact]
    public async Task SignedPdfIsFlushedToGoogleDriveOnceAndDisconnectStopsIt()
    {
        using var workspace = new TestWorkspace();
        var signed = await CloudTestDocuments.SignedPdfAsync(workspace);
        using var drive = new GoogleDriveStandIn(Path.Combine(workspace.Root, "drive"), "drive-manual-token");
        var preferences = new MemoryCloudPreferences();
        preferences.Set("garrilin.archive.google.apiBaseUrl", drive.BaseUrl);
        var archive = new GoogleDriveSignedArchiveService(workspace.Store, preferences,
            new HttpClient { Timeout = TimeSpan.FromSeconds(45) }, isHub: true);

        await archive.ConnectAsync("root", "drive-manual-token");
        Assert.True(archive.IsConfigured);
        Assert.True(1 == await archive.FlushAsync(), archive.LastError);

        var stored = Assert.Single(Directory.GetFiles(Path.Combine(drive.Folder, "GarriLin", "Dept 1"), "*.pdf", SearchOption.AllDirectories));
        Assert.Equal(await File.ReadAllBytesAsync(signed.SignedCopyPath), await File.ReadAllBytesAsync(stored));
        // Each Drive upload is a request whose log line starts with "POST /upload/"; this count
        // must not grow on the second flush.
        var uploads = drive.Requests.Count(request => request.StartsWith("POST /upload/"));
        Assert.Equal(0, await archive.FlushAsync());
        Assert.Equal(uploads, drive.Requests.Count(request => request.StartsWith("POST /upload/")));

        await archive.DisconnectAsync();
        Assert.False(archive.IsConfigured);
        Assert.Equal(0, await archive.FlushAsync());
    }
}

internal static class CloudTestDocuments
{
    /// <summary>A PDF imported for department 1 ("Finance") and signed through Core's workflow into the output folder.</summary>
    public static async Task<LANBEVIADocument> SignedPdfAsync(TestWorkspace workspace)
    {
        var data = await workspace.Store.LoadAsync();
        // Sector 1 is named "Finance" before the import, which is then given that same name.
        await workspace.Store.SaveAsync(data with { SectorNames = new Dictionary<int, string> { [1] = "Finance" } });
        // Signed copies are written under <root>/output, where SignedCopyPath later points.
        await workspace.Workflow.SetSignedRootFolderAsync(Path.Combine(workspace.Root, "output"));
        var document = await workspace.ImportWithFieldsAsync("Finance");
        var signature = document.Areas.Single(area => area.Kind == SignatureAreaKind.Signature);
        // Signs the document's one signature area with a fixed signer, the test ink image and a
        // fixed date text; the returned document carries SignedCopyPath.
        return await workspace.Workflow.ConfirmSignatureAsync(document.Id, new SignatureConfirmation
        {
            AreaId = signature.Id, SignerName = "Anna Berger", SignatureImageBase64 = TestWorkspace.SignatureInk(), DateText = "14.12.2026"
        });
    }
}

/// <summary>A preference store for the cloud and LAN services, as the device store would keep them.</summary>
internal sealed class MemoryCloudPreferences : ICloudSyncPreferences, ILanSyncPreferences
{
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _values = new();
    /// <summary>
    /// A missing key gives the caller's default; nothing is stored for it.
    /// </summary>
    public string Get(string key, string defaultValue) => _values.TryGetValue(key, out var value) ? value : defaultValue;
    public void Set(string key, string value) => _values[key] = value;
    /// <summary>
    /// Removing a key that is absent does nothing.
    /// </summary>
    public void Remove(string key) => _values.TryRemove(key, out _);
}
