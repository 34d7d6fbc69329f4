using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using LANBEVIA.App.Services;
using PdfSharp.Pdf.IO;
using Cell = DocumentFormat.OpenXml.Spreadsheet.Cell;

namespace LANBEVIA.Tests;

public sealed class EditorTests
{
    private static string CreateXlsx(string path)
    {
        using var document = SpreadsheetDocument.Create(path, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook);
        var workbook = document.AddWorkbookPart();
        workbook.Workbook = new Workbook();
        var sheet = workbook.AddNewPart<WorksheetPart>();
        sheet.Worksheet = new Worksheet(new SheetData(new Row(
            new Cell { CellReference = "A1", DataType = CellValues.String, CellValue = new CellValue("Item") },
            new Cell { CellReference = "B1", DataType = CellValues.String, CellValue = new CellValue("Count") }) { RowIndex = 1 }));
        workbook.Workbook.AppendChild(new Sheets(new Sheet { Id = workbook.GetIdOfPart(sheet), SheetId = 1, Name = "Stock" }));
        return path;
    }

    [Fact]
    public async Task WordParagraphEditIsSavedAndTheSigningPdfRebuilt()
    {
        using var workspace = new TestWorkspace();
        var (imported, wordSigning) = await ImportTests.ImportWordAsync(workspace, "Old heading");
        var editor = new HybridDocumentEditorService();

        // The editor opens the retained Word source; the page edits it one text run at a time.
        var editorDocument = await wordSigning.EditorDocumentAsync(imported);
        var model = await editor.LoadAsync(editorDocument.WorkingCopyPath);
        Assert.Equal(HybridDocumentEditKind.Word, model.Kind);
        var session = new WordEditorSession(model.WordWindow!);
        session.Stage(new WordRunEdit(session.Window.Blocks[0].Id, 0, "New heading"));
        await session.SaveAsync(editor);
        // After the save the app prepares the PDF again from the edited source.
        var updated = await wordSigning.PrepareExistingAsync(imported.Id, keepFields: true);

        using (var saved = WordprocessingDocument.Open(editorDocument.WorkingCopyPath, false))
            Assert.Equal("New heading", saved.MainDocumentPart!.Document!.Body!.InnerText);
        using var pdf = UglyToad.PdfPig.PdfDocument.Open(updated.WorkingCopyPath);
        Assert.Contains("New heading", pdf.GetPage(1).Text);
    }

    [Fact]
    public async Task ExcelCellEditIsSavedIntoTheWorkbook()
    {
        using var workspace = new TestWorkspace();
        var document = await workspace.Workflow.ImportDocumentAsync(CreateXlsx(Path.Combine(workspace.Root, "stock.xlsx")), "Finance");
        var editor = new HybridDocumentEditorService();

        var model = await editor.LoadAsync(document.WorkingCopyPath);
        var session = new ExcelEditorSession(model.ExcelWindow!);
        session.Stage(new ExcelCellEdit("B2", "42", ExcelCellEditKind.Literal));
        await session.SaveAsync(editor);

        using var saved = SpreadsheetDocument.Open(document.WorkingCopyPath, false);
        var cell = saved.WorkbookPart!.WorksheetParts.Single().Worksheet!.Descendants<Cell>().Single(c => c.CellReference == "B2");
        Assert.Equal("42", cell.InnerText);
    }

    [Fact]
    public async Task PdfPageToolsAreSavedIntoThePdf()
    {
        using var workspace = new TestWorkspace();
        var document = await workspace.Workflow.ImportDocumentAsync(workspace.CreatePdf(), "Finance");
        var editor = new HybridDocumentEditorService();

        await editor.RotatePdfPageAsync(document.WorkingCopyPath, 1, 90);
        await editor.AddBlankPdfPageAsync(document.WorkingCopyPath);

        using var saved = PdfReader.Open(document.WorkingCopyPath, PdfDocumentOpenMode.Import);
        Assert.Equal(2, saved.PageCount);
        Assert.Equal(90, saved.Pages[0].Rotate);
    }
}
