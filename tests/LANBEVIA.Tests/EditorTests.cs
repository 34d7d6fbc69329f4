/*
 * Drives HybridDocumentEditorService on Word, Excel, PDF and CSV files in a temporary workspace,
 * then reopens each saved file with Open XML, PdfSharp or PdfPig to check what reached disk. Word
 * and Excel edits go through sessions: LoadAsync gives a model whose window feeds a
 * WordEditorSession or ExcelEditorSession, Stage queues an edit, and SaveAsync writes it back
 * through the editor. The PDF page tools and the CSV save act on the file path directly. The last
 * test cancels navigation with unsaved edits and expects neither the files nor the staged edits to
 * change.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using LANBEVIA.App.Services;
using PdfSharp.Pdf.IO;
using Cell = DocumentFormat.OpenXml.Spreadsheet.Cell;

namespace LANBEVIA.Tests;

public sealed class EditorTests
{
    /// <summary>
    /// Builds a one-sheet workbook named "Stock" with only header cells A1 and B1, so the B2 the
    /// tests edit does not exist beforehand.
    /// </summary>
    private static string CreateXlsx(string path)
    {
        using var document = SpreadsheetDocument.Create(path, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook);
        var workbook = document.AddWorkbookPart();
        workbook.Workbook = new Workbook();
        var sheet = workbook.AddNewPart<WorksheetPart>();
        sheet.Worksheet = new Worksheet(new SheetData(new Row(
            new Cell { CellReference = "A1", DataType = CellValues.String, CellValue = new CellValue("Item") },
            new Cell { CellReference = "B1", DataType = CellValues.String, CellValue = new CellValue("Count") }) { RowIndex = 1 }));
        // The Sheet entry links the worksheet part to the workbook through the part's relationship
        // id.
        workbook.Workbook.AppendChild(new Sheets(new Sheet { Id = workbook.GetIdOfPart(sheet), SheetId = 1, Name = "Stock" }));
        return path;
    }

    [Fact]
    public async Task WordParagraphEditIsSavedAndTheSigningPdfRebuilt()
    {
        using var workspace = new TestWorkspace();
        // Goes through the full LibreOffice import in ImportTests, so the editor opens the
        // retained Word source rather than the PDF.
        var (imported, wordSigning) = await ImportTests.ImportWordAsync(workspace, "Old heading");
        var editor = new HybridDocumentEditorService();

        // The editor opens the retained Word source; the page edits it one text run at a time.
        var editorDocument = await wordSigning.EditorDocumentAsync(imported);
        var model = await editor.LoadAsync(editorDocument.WorkingCopyPath);
        Assert.Equal(HybridDocumentEditKind.Word, model.Kind);
        var session = new WordEditorSession(model.WordWindow!);
        // Block 0 is the single paragraph written by CreateDocx; run 0 holds "Old heading".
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
        // B2 is absent from CreateXlsx's sheet, so the save is expected to add the cell with the
        // literal value 42.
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
        await editor.RotateAllPdfPagesAsync(document.WorkingCopyPath, 90);
        // The padded footer is expected on every page without its outer spaces.
        await editor.AddPdfFooterAsync(document.WorkingCopyPath, " Checked by ward 3 ");

        using (var saved = PdfReader.Open(document.WorkingCopyPath, PdfDocumentOpenMode.Import))
        {
            Assert.Equal(2, saved.PageCount);
            Assert.Equal([180, 90], saved.Pages.Cast<PdfSharp.Pdf.PdfPage>().Select(page => page.Rotate));
        }
        using var pdf = UglyToad.PdfPig.PdfDocument.Open(document.WorkingCopyPath);
        Assert.All(pdf.GetPages(), page => Assert.Contains("Checked by ward 3", page.Text));
    }

    [Fact]
    public async Task CsvCellEditIsSavedAsThePageSavesItsGrid()
    {
        using var workspace = new TestWorkspace();
        var path = Path.Combine(workspace.Root, "stock.csv");
        await File.WriteAllTextAsync(path, "Item,Count\nPen,1\n");
        var editor = new HybridDocumentEditorService();

        var model = await editor.LoadAsync(path);
        Assert.Equal(HybridDocumentEditKind.Csv, model.Kind);
        // The page saves its whole entry grid; a comma in a value must survive the round trip.
        var grid = model.ExcelRows.Select(row => row.ToArray()).ToArray();
        // Row 1 is "Pen,1"; the value contains a comma, which the save must quote for it to
        // survive reloading.
        grid[1][1] = "7, boxed";
        await editor.SaveCsvAsync(path, grid);

        var reloaded = (await editor.LoadAsync(path)).ExcelRows;
        Assert.Equal(["Item", "Count"], reloaded[0].Take(2));
        Assert.Equal(["Pen", "7, boxed"], reloaded[1].Take(2));
    }

    [Fact]
    public async Task CancelledUnsavedChoiceKeepsTheFileAndTheDrafts()
    {
        using var workspace = new TestWorkspace();
        var editor = new HybridDocumentEditorService();
        var docx = ImportTests.CreateDocx(Path.Combine(workspace.Root, "plan.docx"), "First", "Second");
        var xlsx = CreateXlsx(Path.Combine(workspace.Root, "stock.xlsx"));
        // Raw bytes of both files, compared after the cancelled navigation to prove nothing was
        // written.
        var before = (await File.ReadAllBytesAsync(docx), await File.ReadAllBytesAsync(xlsx));

        var word = new WordEditorSession((await editor.LoadAsync(docx)).WordWindow!);
        word.Stage(new WordRunEdit(word.Window.Blocks[0].Id, 0, "Changed"));
        var excel = new ExcelEditorSession((await editor.LoadAsync(xlsx)).ExcelWindow!);
        excel.Stage(new ExcelCellEdit("B2", "42", ExcelCellEditKind.Literal));

        // With Cancel, navigation returns false, the staged edits stay (IsDirty) and the file is
        // left unsaved.
        Assert.False(await word.NavigateAsync(editor, 1, WordUnsavedChoice.Cancel));
        Assert.False(await excel.NavigateAsync(editor, excel.Window.Sheet.RelationshipId, ExcelWindowRange.At("C3"), ExcelUnsavedChoice.Cancel));
        Assert.True(word.IsDirty && excel.IsDirty);
        Assert.Equal(before.Item1, await File.ReadAllBytesAsync(docx));
        Assert.Equal(before.Item2, await File.ReadAllBytesAsync(xlsx));
    }
}
