/*
 * Checks signing-step rules on a document with two signature fields on page one, a worker field
 * above a reviewer field. UpdateSigningStepAsync checks a proposed step before storing it and
 * refuses missing or cyclic predecessors and changes to the field's position.
 * ConfirmSignatureAsync enforces the stored order and the different-signer rule at signing time.
 * Each signature passes the revision computed from the document as it is currently stored, so the
 * SignAsync helper reloads it before every call.
 */
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;

namespace LANBEVIA.Tests;

/// <summary>Signing steps set through UpdateSigningStepAsync (the step editor's save) and enforced by ConfirmSignatureAsync.</summary>
public sealed class SigningStepTests
{
    [Fact]
    public async Task ReviewerStepWaitsForItsPredecessorAndNeedsAnotherSigner()
    {
        using var workspace = new TestWorkspace();
        var (document, worker, reviewer) = await ImportTwoStepsAsync(workspace);

        // The reviewer is made to wait for the worker field and to need a signer name different
        // from the worker's.
        var stepped = await workspace.Workflow.UpdateSigningStepAsync(document.Id, reviewer,
            reviewer with { Role = SigningStepRole.Reviewer, PredecessorAreaIds = [worker.Id], RequireDifferentPredecessorName = true });
        Assert.Equal([worker.Id], stepped.Areas.Single(area => area.Id == reviewer.Id).PredecessorAreaIds);

        // Signing the reviewer first is refused with PredecessorNotConfirmed.
        var early = await Assert.ThrowsAsync<SigningStepRejectedException>(() => SignAsync(workspace, document.Id, reviewer.Id, "Ben Weber"));
        Assert.Equal(SigningStepStatus.PredecessorNotConfirmed, early.Decision.Status);

        var first = await SignAsync(workspace, document.Id, worker.Id, "Anna Berger");
        // After one of the two fields is signed, the document stays ReadyToSign.
        Assert.Equal(DocumentStatus.ReadyToSign, first.Status);
        // This name differs from the worker's signer only in case and spacing, yet it is refused,
        // so the comparison normalizes both before matching.
        var sameName = await Assert.ThrowsAsync<SigningStepRejectedException>(() => SignAsync(workspace, document.Id, reviewer.Id, " anna  berger"));
        Assert.Equal(SigningStepStatus.DifferentNameRequired, sameName.Decision.Status);

        // Once both fields are signed, the status becomes Signed and the signed copy exists on
        // disk.
        var signed = await SignAsync(workspace, document.Id, reviewer.Id, "Ben Weber");
        Assert.Equal(DocumentStatus.Signed, signed.Status);
        Assert.True(File.Exists(signed.SignedCopyPath));
    }

    [Fact]
    public async Task StepLayoutsThatCannotBeSignedAreRefusedWhenSaved()
    {
        using var workspace = new TestWorkspace();
        var (document, worker, reviewer) = await ImportTwoStepsAsync(workspace);

        // A Witness role with no predecessors is refused as MissingPredecessor.
        var noPredecessor = await Assert.ThrowsAsync<SigningStepRejectedException>(() => workspace.Workflow.UpdateSigningStepAsync(
            document.Id, reviewer, reviewer with { Role = SigningStepRole.Witness }));
        Assert.Equal(SigningStepStatus.MissingPredecessor, noPredecessor.Decision.Status);
        // Changing X together with the step settings throws an ArgumentException, so a step edit
        // cannot move the field.
        await Assert.ThrowsAsync<ArgumentException>(() => workspace.Workflow.UpdateSigningStepAsync(
            document.Id, reviewer, reviewer with { PredecessorAreaIds = [worker.Id], X = 0.2 }));

        var linked = await workspace.Workflow.UpdateSigningStepAsync(document.Id, reviewer, reviewer with { PredecessorAreaIds = [worker.Id] });
        // Making the worker wait for the reviewer, who already waits for the worker, is refused as
        // a cycle.
        var cycle = await Assert.ThrowsAsync<SigningStepRejectedException>(() => workspace.Workflow.UpdateSigningStepAsync(
            document.Id, worker, worker with { PredecessorAreaIds = [reviewer.Id] }));
        Assert.Equal(SigningStepStatus.CyclicPredecessors, cycle.Decision.Status);
        // The stored areas still equal those from the last accepted update, so the refused save
        // wrote nothing.
        Assert.Equal(linked.Areas, (await workspace.Store.LoadAsync()).Documents.Single(item => item.Id == document.Id).Areas);
    }

    private static async Task<(LANBEVIADocument Document, SignatureArea Worker, SignatureArea Reviewer)> ImportTwoStepsAsync(TestWorkspace workspace)
    {
        var document = await workspace.Workflow.ImportDocumentAsync(workspace.CreatePdf(), "Finance");
        // The two fields share page, X and size and differ only in Y.
        SignatureArea worker = new() { Kind = SignatureAreaKind.Signature, PageNumber = 1, X = 0.1, Y = 0.2, Width = 0.35, Height = 0.1 };
        SignatureArea reviewer = new() { Kind = SignatureAreaKind.Signature, PageNumber = 1, X = 0.1, Y = 0.7, Width = 0.35, Height = 0.1 };
        await workspace.Workflow.AddOrUpdateAreasAsync(document.Id, [worker, reviewer]);
        // The document is reloaded so that the returned areas are the stored versions, not the
        // objects passed in.
        var stored = (await workspace.Store.LoadAsync()).Documents.Single(item => item.Id == document.Id);
        return (stored, stored.Areas.Single(area => area.Id == worker.Id), stored.Areas.Single(area => area.Id == reviewer.Id));
    }

    /// <summary>Signs as MainPage does: the revision is taken from the stored document the signer sees.</summary>
    private static async Task<LANBEVIADocument> SignAsync(TestWorkspace workspace, Guid documentId, Guid areaId, string name)
    {
        var current = (await workspace.Store.LoadAsync()).Documents.Single(item => item.Id == documentId);
        return await workspace.Workflow.ConfirmSignatureAsync(documentId, new SignatureConfirmation
        {
            AreaId = areaId, SignerName = name, SignatureImageBase64 = TestWorkspace.SignatureInk(), DateText = "14.12.2026",
            ExpectedDocumentRevision = await DocumentSigningRevision.CreateAsync(current)
        });
    }
}
