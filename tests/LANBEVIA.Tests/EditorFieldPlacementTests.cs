/*
 * Places a field snapped by FieldPlacementToolkitService through AddOrUpdateAreasAsync, which is
 * expected to make the document ready to sign, and checks that an area off the page is refused
 * while the stored one is kept.
 */
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;

namespace LANBEVIA.Tests;

public sealed class EditorFieldPlacementTests
{
    [Fact]
    public async Task SnappedFieldIsStoredAndAFieldOutsideThePageIsRefused()
    {
        using var workspace = new TestWorkspace();
        var document = await workspace.Workflow.ImportDocumentAsync(workspace.CreatePdf(), "Finance");
        var toolkit = new FieldPlacementToolkitService();

        var snapped = toolkit.Snap(new SignatureArea { Kind = SignatureAreaKind.Signature, PageNumber = 1, X = 0.31, Y = 0.7, Width = 0.3, Height = 0.1 });
        var placed = await workspace.Workflow.AddOrUpdateAreasAsync(document.Id, [snapped]);
        // X goes in as 0.31, which is 14.88 forty-eighths, and is expected back as 15/48 = 0.3125.
        Assert.Equal(15 / 48d, placed.Areas.Single().X, 6);
        Assert.Equal(DocumentStatus.ReadyToSign, placed.Status);

        // X = 1.2 lies past the page width of 1; the new Id makes this an added area rather than
        // an update.
        var outside = snapped with { Id = Guid.NewGuid(), X = 1.2 };
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => workspace.Workflow.AddOrUpdateAreasAsync(document.Id, [outside]));
        Assert.Single((await workspace.Store.LoadAsync()).Documents.Single().Areas);
    }
}
