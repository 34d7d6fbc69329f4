/*
 * These tests cover page previews from DocumentPreviewService and the stamped preview from the
 * workflow, using PDFs the workspace creates and reading the output with PdfPig.
 */
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
using UglyToad.PdfPig;

namespace LANBEVIA.Tests;

/// <summary>Page previews through DocumentPreviewService (a MauiProgram singleton) and the stamped-output preview.</summary>
public sealed class PreviewTests
{
    [Fact]
    public async Task MultiPagePdfIsPagedOnDemandAndAChangedFileStopsTheSession()
    {
        using var workspace = new TestWorkspace();
        var path = workspace.CreatePdf("three.pdf", pages: 3);
        var previews = new DocumentPreviewService();

        // Opening a session reports the page count, but it renders no images until pages are
        // requested.
        var session = await previews.OpenPagedPreviewAsync(path);
        Assert.Equal(3, session.Preview.PageCount);
        Assert.All(session.Preview.Pages, page => Assert.Empty(page.ImageBytes));
        // The page range is inclusive, so (2, 3) returns pages 2 and 3. Pages 3 to 4 go past a
        // three-page file and throw.
        var pages = await session.GetPagesAsync(2, 3);
        Assert.Equal([2, 3], pages.Select(page => page.PageNumber));
        Assert.All(pages, page => Assert.True(page.ImageBytes.Length > 0 && page.Width > page.PhysicalWidthPoints / 2));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => session.GetPagesAsync(3, 4));
        var first = await previews.CreatePreviewAsync(path, maxPdfPages: 1);
        Assert.Equal("PDF - showing 1 of 3 pages", first.Subtitle);

        // Changing only the file's write time, with its content unchanged, is enough to make the
        // open session fail.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(5));
        await Assert.ThrowsAnyAsync<IOException>(() => session.GetPagesAsync(1, 1));
    }

    [Fact]
    public async Task StampedPreviewShowsTheSampleSignatureWithoutTouchingTheWorkingCopy()
    {
        using var workspace = new TestWorkspace();
        var document = await workspace.ImportWithFieldsAsync();
        var before = await File.ReadAllBytesAsync(document.WorkingCopyPath);
        var sample = new SignatureConfirmation { SignerName = "Anna Berger", SignatureImageBase64 = TestWorkspace.SignatureInk(), DateText = "14.12.2026" };
        var previewPath = Path.Combine(workspace.Root, "preview", "stamped.pdf");

        // The stamp is written to a separate path, and the working copy is compared byte for byte
        // before and after.
        await workspace.Workflow.CreateStampedPreviewAsync(document, previewPath, sample);

        using (var pdf = PdfDocument.Open(previewPath))
        {
            Assert.Equal(1, pdf.NumberOfPages);
            Assert.Contains("14.12.2026", pdf.GetPage(1).Text);
        }
        var rendered = await new DocumentPreviewService().CreatePreviewAsync(previewPath);
        Assert.Single(rendered.Pages);
        Assert.Equal(before, await File.ReadAllBytesAsync(document.WorkingCopyPath));
        // Targeting the working copy itself as the preview path is refused, and the file stays
        // unchanged.
        await Assert.ThrowsAsync<InvalidOperationException>(() => workspace.Workflow.CreateStampedPreviewAsync(document, document.WorkingCopyPath, sample));
        Assert.Equal(before, await File.ReadAllBytesAsync(document.WorkingCopyPath));
    }
}
