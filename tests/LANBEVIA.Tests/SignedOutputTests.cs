/*
 * Signs a generated document in a temporary workspace and checks what can be done with the signed
 * copy. The tests search for it by text, signer and date range, open it with a hash check, verify
 * it, deliver it to a moved output folder, and compare it page by page with the original through
 * the hub's delivery receipt. SignAsync is the shared way in. SaveOnHubAsync pushes the queued
 * sync item through a hub LanSyncService to get the receipt that SavedPdfComparisonSession needs.
 * Several tests then change the signed file's bytes to show that opening, verification and
 * comparison notice it.
 */
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.Tests;

/// <summary>
/// Signed output (search, open, verify, compare),
/// through the services MainPage uses: SignedDocumentSearchOpenService over the store, the
/// SignedDocumentVerificationService singleton, and the hub's receipt for SavedPdfComparisonSession.
/// </summary>
[Collection("Essentials")]
public sealed class SignedOutputTests
{
    [Fact]
    public async Task SignedDocumentIsFoundByNameAndDateVerifiedAndAChangedByteIsRefused()
    {
        using var workspace = new TestWorkspace();
        await workspace.Workflow.SetSignedRootFolderAsync(Path.Combine(workspace.Root, "output"));
        var signed = await SignAsync(workspace);
        var day = DateOnly.FromDateTime(signed.Confirmations.Single().ConfirmedAt.Date);
        var opener = new SignedDocumentSearchOpenService(workspace.Store);
        var snapshot = await opener.LoadSnapshotAsync();

        // Upper-case search text still matches, and a one-day range on the confirmation date
        // includes the document; the next query shows that a range starting a day later leaves it
        // out.
        var hit = Assert.Single(SignedDocumentSearch.Query(snapshot, new() { Text = "CONTRACT", FromDate = day, ToDate = day }));
        Assert.Equal("Anna Berger", hit.MatchedSignerName);
        Assert.Empty(SignedDocumentSearch.Query(snapshot, new() { Text = "contract", FromDate = day.AddDays(1) }));
        Assert.Empty(SignedDocumentSearch.Query(snapshot, new() { Signer = "Ben" }));
        // A ToDate earlier than FromDate is rejected as an argument error instead of returning an
        // empty result.
        Assert.Throws<ArgumentException>(() => SignedDocumentSearch.Query(snapshot, new() { FromDate = day, ToDate = day.AddDays(-1) }));
        await using (var opened = await opener.PrepareAsync(hit.Document))
            Assert.Equal(signed.SignedPayloadHash, opened.Hash, ignoreCase: true);
        Assert.True((await new SignedDocumentVerificationService().VerifyAsync(signed)).Passed);

        var bytes = await File.ReadAllBytesAsync(signed.SignedCopyPath);
        // Flipping one bit of the final byte keeps the file's length but changes its content, so
        // PrepareAsync now throws an IOException instead of opening it.
        bytes[^1] ^= 0x20;
        await File.WriteAllBytesAsync(signed.SignedCopyPath, bytes);
        await Assert.ThrowsAsync<IOException>(() => opener.PrepareAsync(hit.Document));
        // Putting the unsigned copy in the signed copy's place still leaves a readable PDF, yet
        // verification reports it as failed.
        File.Copy(signed.UnsignedCopyPath, signed.SignedCopyPath, overwrite: true);
        Assert.False((await new SignedDocumentVerificationService().VerifyAsync(signed)).Passed);
    }

    /// <summary>A different file at the new output folder's name gets the signed copy beside it, once.</summary>
    [Fact]
    public async Task SignedCopyDeliveredBesideADifferentFileIsNotCopiedAgain()
    {
        using var workspace = new TestWorkspace();
        await workspace.Workflow.SetSignedRootFolderAsync(Path.Combine(workspace.Root, "output"));
        var signed = await SignAsync(workspace);
        await workspace.Workflow.SetSignedRootFolderAsync(Path.Combine(workspace.Root, "moved"));
        // The preview gives the path the signed copy would take in the new folder; putting other
        // content there makes the delivery choose another name.
        var taken = await workspace.Workflow.PreviewSignedOutputPathAsync(signed.Id, signed.SignedAt);
        var folder = Directory.CreateDirectory(Path.GetDirectoryName(taken)!).FullName;
        await File.WriteAllTextAsync(taken, "another file");

        // The first pass copies the one signed document and the second finds it already delivered
        // and copies nothing. The folder therefore holds the other file plus one copy, whose
        // stored path ends in -1.pdf.
        Assert.Equal(1, await workspace.Workflow.EnsureSignedDocumentsInOutputFolderAsync());
        Assert.Equal(0, await workspace.Workflow.EnsureSignedDocumentsInOutputFolderAsync());
        Assert.Equal(2, Directory.GetFiles(folder).Length);
        Assert.EndsWith("-1.pdf", (await workspace.Store.LoadAsync()).Documents.Single().SignedCopyPath);
    }

    [Fact]
    public async Task SavedPdfIsComparedWithTheOriginalUntilItChanges()
    {
        CloudEssentialsForTests.Install();
        using var workspace = new TestWorkspace();
        await workspace.Workflow.SetSignedRootFolderAsync(Path.Combine(workspace.Root, "output"));
        var signed = await SignAsync(workspace);
        var (root, receipt) = await SaveOnHubAsync(workspace, signed);

        var session = await SavedPdfComparisonSession.OpenAsync(signed, root, receipt);
        // The session reports the original's page count and the saved copy's page count
        // separately; in this setup they are one and two.
        Assert.Equal((1, 2), (session.PageCount, session.SavedPageCount));
        var field = signed.Areas.Single(area => area.Kind == SignatureAreaKind.Signature);
        // A page rendered with a quarter turn and a field id gives both images the same size,
        // while their bytes still differ.
        var frame = await session.GetPageAsync(1, quarterTurns: 1, fieldId: field.Id);
        Assert.Equal((frame.Original.Width, frame.Original.Height), (frame.Saved.Width, frame.Saved.Height));
        Assert.NotEqual(frame.Original.ImageBytes, frame.Saved.ImageBytes);
        // Opening with a root the receipt was not issued for fails with Kind "Root".
        var other = await Assert.ThrowsAsync<SavedPdfComparisonException>(() => SavedPdfComparisonSession.OpenAsync(signed, workspace.Root + "-elsewhere", receipt));
        Assert.Equal("Root", other.Kind);
        // An output folder chosen at the filesystem root compares the same saved PDF.
        var atDriveRoot = await SavedPdfComparisonSession.OpenAsync(signed, Path.GetPathRoot(signed.SignedCopyPath)!, receipt);
        Assert.Equal(1, (await atDriveRoot.GetPageAsync(1)).PageNumber);

        var bytes = await File.ReadAllBytesAsync(signed.SignedCopyPath);
        bytes[^1] ^= 0x20;
        await File.WriteAllBytesAsync(signed.SignedCopyPath, bytes);
        // The session was opened before the bit flip; the next page request checks the file again
        // and fails with Kind "Changed".
        var changed = await Assert.ThrowsAsync<SavedPdfComparisonException>(() => session.GetPageAsync(1));
        Assert.Equal("Changed", changed.Kind);
    }

    /// <summary>A LibreOffice A4 page (boxes of 595.303937…) is compared with its signed copy, which holds the boxes to three decimals.</summary>
    [Fact]
    public async Task SavedPdfOfAWordDocumentIsComparedWithItsOriginal()
    {
        CloudEssentialsForTests.Install();
        using var workspace = new TestWorkspace();
        await workspace.Workflow.SetSignedRootFolderAsync(Path.Combine(workspace.Root, "output"));
        // The session opening with the same one-and-two page counts as for a generated PDF shows
        // that the rounded page boxes do not block the comparison.
        var (imported, _) = await ImportTests.ImportWordAsync(workspace, "Cleaning plan for ward 3");
        var signed = await SignAsync(workspace, await workspace.AddFieldsAsync(imported));
        var (root, receipt) = await SaveOnHubAsync(workspace, signed);

        var session = await SavedPdfComparisonSession.OpenAsync(signed, root, receipt);
        Assert.Equal((1, 2), (session.PageCount, session.SavedPageCount));
    }

    /// <summary>The hub files the signed copy and gives its receipt, as "Compare saved PDF" reads it.</summary>
    private static async Task<(string Root, SyncDeliveryReceipt Receipt)> SaveOnHubAsync(TestWorkspace workspace, LANBEVIADocument signed)
    {
        var data = await workspace.Store.LoadAsync();
        // Uses the sync queue item recorded at signing; Single throws if signing queued none or
        // more than one.
        var item = data.SyncQueue.Single(queued => queued.Id == signed.LastSignedQueueItemId);
        await using var hub = new LanSyncService(workspace.Store, isHubOverride: true, protector: NoOpLocalDataProtector.Instance);
        // The root is the store's resolution of the configured signed folder, the same setting the
        // test set through SetSignedRootFolderAsync.
        return (workspace.Store.Paths.GetSignedRootFolder(data.SignedRootFolder), await hub.PushWithReceiptAsync(signed, item));
    }

    private static async Task<LANBEVIADocument> SignAsync(TestWorkspace workspace, LANBEVIADocument? document = null)
    {
        // Without a document argument, a fresh document with fields is imported; the Word test
        // passes its own.
        document ??= await workspace.ImportWithFieldsAsync();
        // Single requires the document to have exactly one signature field.
        var signature = document.Areas.Single(area => area.Kind == SignatureAreaKind.Signature);
        return await workspace.Workflow.ConfirmSignatureAsync(document.Id, new SignatureConfirmation
        {
            AreaId = signature.Id, SignerName = "Anna Berger", SignatureImageBase64 = TestWorkspace.SignatureInk(), DateText = "14.12.2026"
        });
    }
}
