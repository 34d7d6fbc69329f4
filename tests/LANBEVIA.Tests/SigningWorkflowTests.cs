using LANBEVIA.Core.Models;
using UglyToad.PdfPig;

namespace LANBEVIA.Tests;

public sealed class SigningWorkflowTests
{
    [Fact]
    public async Task SigningFieldsFilesStampedPdfWithAuditPageInOutputFolder()
    {
        using var workspace = new TestWorkspace();
        var output = Path.Combine(workspace.Root, "output");
        await workspace.Workflow.SetSignedRootFolderAsync(output);
        await workspace.Workflow.SetAppendSignedAuditPageAsync(true);
        var document = await workspace.ImportWithFieldsAsync();

        var signature = document.Areas.Single(area => area.Kind == SignatureAreaKind.Signature);
        // The date field beside the signature follows it, so one confirmation signs both.
        var signed = await workspace.Workflow.ConfirmSignatureAsync(document.Id, new SignatureConfirmation
        {
            AreaId = signature.Id, SignerName = "Anna Berger", SignatureImageBase64 = TestWorkspace.SignatureInk(), DateText = "14.12.2026"
        });

        Assert.Equal(DocumentStatus.Signed, signed.Status);
        Assert.StartsWith(output, signed.SignedCopyPath);
        Assert.True(File.Exists(signed.SignedCopyPath));
        using var pdf = PdfDocument.Open(signed.SignedCopyPath);
        Assert.Equal(2, pdf.NumberOfPages);
        Assert.Contains("Anna Berger", pdf.GetPage(2).Text);
    }

    [Fact]
    public async Task SigningAnAlreadySignedFieldIsRefused()
    {
        using var workspace = new TestWorkspace();
        var document = await workspace.ImportWithFieldsAsync();
        var signature = document.Areas.Single(area => area.Kind == SignatureAreaKind.Signature);
        var confirmation = new SignatureConfirmation { AreaId = signature.Id, SignerName = "Anna Berger", SignatureImageBase64 = TestWorkspace.SignatureInk(), DateText = "14.12.2026" };
        await workspace.Workflow.ConfirmSignatureAsync(document.Id, confirmation);

        await Assert.ThrowsAnyAsync<InvalidOperationException>(() => workspace.Workflow.ConfirmSignatureAsync(
            document.Id, confirmation with { Id = Guid.NewGuid(), SignerName = "Someone Else" }));
    }

    [Fact]
    public async Task SigningAWithdrawnTemplateIsRefused()
    {
        using var workspace = new TestWorkspace();
        var document = await workspace.ImportWithFieldsAsync();
        await workspace.Workflow.SetTabletReleaseApprovedAsync(document.Id, true);
        var revision = await workspace.Workflow.GetPublishedTemplateRevisionAsync(document.Id);
        await workspace.Workflow.WithdrawPublishedDocumentAsync(document.Id, revision!, "Outdated form", CancellationToken.None);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => workspace.Workflow.ConfirmSignatureAsync(document.Id, new SignatureConfirmation
        {
            AreaId = document.Areas.Single(area => area.Kind == SignatureAreaKind.Signature).Id, SignerName = "Anna Berger",
            SignatureImageBase64 = TestWorkspace.SignatureInk(), DateText = "14.12.2026"
        }));
        Assert.StartsWith("This published template was withdrawn or replaced.", error.Message);
    }
}
