/*
 * Builds Word sources and imports them the way the app does: LibreOffice conversion, a
 * page-by-page review, the approval gate and WordSigningDocumentService, then checks the PDF
 * produced. Also checks that a plain text file is refused by both the workflow and the preparation
 * service and leaves the store empty.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using LANBEVIA.App.Services;
using UglyToad.PdfPig;

namespace LANBEVIA.Tests;

public sealed class ImportTests
{
    /// <summary>An A4 Word document (LibreOffice gives its page 595.303937 × 841.889764 points).</summary>
    internal static string CreateDocx(string path, params string[] paragraphs)
    {
        using var document = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        // Page size is in twentieths of a point: 11906 / 20 = 595.3 and 16838 / 20 = 841.9 points,
        // the A4 size noted above. SectionProperties is appended after the paragraphs because Word
        // expects it as the body's last child.
        document.AddMainDocumentPart().Document = new Document(new Body(paragraphs.Select(text => new Paragraph(new Run(new Text(text))))
            .Append<DocumentFormat.OpenXml.OpenXmlElement>(new SectionProperties(new PageSize { Width = 11906, Height = 16838 }))));
        return path;
    }

    /// <summary>Imports a DOCX as the app does: LibreOffice converts it, every page is reviewed and approved, the PDF is imported with its Word source.</summary>
    internal static async Task<(LANBEVIA.Core.Models.LANBEVIADocument Document, WordSigningDocumentService WordSigning)> ImportWordAsync(TestWorkspace workspace, string text)
    {
        var source = CreateDocx(Path.Combine(workspace.Root, "handbook.docx"), text);
        var preparation = new OfficeDocumentPreparationService(reviewBeforeUse: async (prepared, token) =>
        {
            var review = new WordPreparationReviewSession(prepared, new DocumentPreviewService());
            // Pages are numbered from 1 up to the report's page count; each is loaded before it is
            // confirmed, and approval acknowledges any warnings.
            for (var page = 1; page <= review.Report.Pages.Count; page++)
            {
                await review.GetPageAsync(page, token);
                review.ConfirmPageReviewed(page);
            }
            return await review.ApproveAsync(acknowledgeWarnings: true, token);
        });
        var wordSigning = new WordSigningDocumentService(workspace.Store, preparation);
        using var preparedWord = await preparation.PrepareAsync(source);
        // The import runs only inside the review gate, with the approval that preparation
        // produced, and files the document under "Finance".
        var imported = await WordPreparationReviewGate.RunApprovedAsync(preparedWord, preparedWord.ReviewApproval,
            (approved, token) => wordSigning.ImportAsync(approved, "Finance", token));
        return (imported, wordSigning);
    }

    [Fact]
    public async Task WordDocumentIsConvertedToPdfThroughLibreOfficeAndImported()
    {
        using var workspace = new TestWorkspace();
        var (imported, _) = await ImportWordAsync(workspace, "Cleaning plan for ward 3");

        Assert.Equal(".pdf", Path.GetExtension(imported.WorkingCopyPath));
        using (var pdf = PdfDocument.Open(imported.WorkingCopyPath))
            Assert.Contains("Cleaning plan", pdf.GetPage(1).Text);
        // The retained Word source is expected to match the imported PDF under
        // LocalWordSourcePolicy.
        Assert.True(await LANBEVIA.Core.Services.LocalWordSourcePolicy.MatchesPdfAsync(imported));
    }

    [Fact]
    public async Task UnsupportedFileIsRefused()
    {
        using var workspace = new TestWorkspace();
        var notes = Path.Combine(workspace.Root, "notes.txt");
        await File.WriteAllTextAsync(notes, "not a document");

        // The .txt file is refused both by the workflow import and by Office preparation, and the
        // next line checks nothing was stored.
        await Assert.ThrowsAsync<NotSupportedException>(() => workspace.Workflow.ImportDocumentAsync(notes, "Finance"));
        await Assert.ThrowsAsync<NotSupportedException>(() => new OfficeDocumentPreparationService().PrepareAsync(notes));
        Assert.Empty((await workspace.Store.LoadAsync()).Documents);
    }
}
