/*
 * Checks two refusals in ConfirmSignatureAsync: signing a field that already holds a signature,
 * and signing a document whose published template was withdrawn.
 */
using LANBEVIA.Core.Models;

namespace LANBEVIA.Tests;

public sealed class SigningWorkflowTests
{
    [Fact]
    public async Task SigningAnAlreadySignedFieldIsRefused()
    {
        using var workspace = new TestWorkspace();
        var document = await workspace.ImportWithFieldsAsync();
        var signature = document.Areas.Single(area => area.Kind == SignatureAreaKind.Signature);
        var confirmation = new SignatureConfirmation { AreaId = signature.Id, SignerName = "Anna Berger", SignatureImageBase64 = TestWorkspace.SignatureInk(), DateText = "14.12.2026" };
        await workspace.Workflow.ConfirmSignatureAsync(document.Id, confirmation);

        // A second confirmation with a new id and another signer still fails, so the refusal
        // depends on the field rather than on a repeated confirmation; ThrowsAnyAsync also accepts
        // types derived from InvalidOperationException.
        await Assert.ThrowsAnyAsync<InvalidOperationException>(() => workspace.Workflow.ConfirmSignatureAsync(
            document.Id, confirmation with { Id = Guid.NewGuid(), SignerName = "Someone Else" }));
    }

    [Fact]
    public async Task SigningAWithdrawnTemplateIsRefused()
    {
        using var workspace = new TestWorkspace();
        var document = await workspace.ImportWithFieldsAsync();
        // The document is released to tablets first, so that GetPublishedTemplateRevisionAsync has
        // a revision to return for the withdrawal.
        await workspace.Workflow.SetTabletReleaseApprovedAsync(document.Id, true);
        var revision = await workspace.Workflow.GetPublishedTemplateRevisionAsync(document.Id);
        await workspace.Workflow.WithdrawPublishedDocumentAsync(document.Id, revision!, "Outdated form", CancellationToken.None);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => workspace.Workflow.ConfirmSignatureAsync(document.Id, new SignatureConfirmation
        {
            AreaId = document.Areas.Single(area => area.Kind == SignatureAreaKind.Signature).Id, SignerName = "Anna Berger",
            SignatureImageBase64 = TestWorkspace.SignatureInk(), DateText = "14.12.2026"
        }));
        // Only the start of the message is checked, so any text after it does not affect the test.
        Assert.StartsWith("This published template was withdrawn or replaced.", error.Message);
    }
}
