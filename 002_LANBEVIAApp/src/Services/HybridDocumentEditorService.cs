/*
 * Loads and edits several document types in place: Word, Excel, CSV, plain text, RTF, PowerPoint
 * and PDF files, choosing the handler from the file extension. Every public operation runs its
 * synchronous body on the thread pool through RunOwnedAsync, keyed by the target path. Word and
 * Excel edits follow a snapshot protocol: a load records a SHA-256 hash of the file bytes together
 * with a window of paragraphs or cells, and a save reloads that window, rejects any mismatch, and
 * writes to a temporary copy that replaces the original only after the hash is checked again. CSV,
 * text, RTF and PowerPoint saves overwrite the file directly, and PDF operations open the file
 * with PdfSharp, draw or rearrange pages, and save back to the same path.
 */
using Microsoft.Maui;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using CsvHelper;
using CsvHelper.Configuration;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Wordprocessing;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SkiaSharp;
using A = DocumentFormat.OpenXml.Drawing;
using OpenXmlCell = DocumentFormat.OpenXml.Spreadsheet.Cell;
using OpenXmlRow = DocumentFormat.OpenXml.Spreadsheet.Row;
using PresentationSlideId = DocumentFormat.OpenXml.Presentation.SlideId;
using SpreadsheetText = DocumentFormat.OpenXml.Spreadsheet.Text;

namespace LANBEVIA.App.Services;

/// <summary>
/// Holds no fields; the public members implement IWordEditorService and delegate to private static
/// helpers, so one instance can serve any number of files.
/// </summary>
public sealed class HybridDocumentEditorService : IWordEditorService
{
    /// <summary>
    /// Caps how many top-level paragraph texts LoadWord returns for the simple editor; the
    /// addressed Word window built by LoadWordWindow is paged separately at 12 paragraphs.
    /// </summary>
    private const int MaxWordParagraphs = 80;
    /// <summary>
    /// Together with MaxExcelColumns this sets the default Excel window of 24 rows by 8 columns
    /// from row 1, column 1, and the fixed 24 by 8 grid that LoadCsv pads or trims every CSV file
    /// to.
    /// </summary>
    private const int MaxExcelRows = 24;
    private const int MaxExcelColumns = 8;
    /// <summary>
    /// Limits only LoadPowerPoint; SavePowerPointAsync writes as many slides as it is given texts
    /// for.
    /// </summary>
    private const int MaxPowerPointSlides = 80;

    public HybridDocumentEditorService()
    {
        // Called in the constructor so it has run before any of the PDF methods below draw text
        // with the Helvetica fonts they create.
        DocumentWorkflowService.EnsurePdfSharpFontResolver();
    }

    /// <summary>
    /// Every public method funnels its work through this helper: the operation is started on the
    /// thread pool with Task.Run and the token, and that start is handed to
    /// DocumentAssetTransaction.RunForPathAsync together with the path it concerns.
    /// </summary>
    private static Task RunOwnedAsync(string path, Action operation, CancellationToken token)
    {
        return DocumentAssetTransaction.RunForPathAsync(path, () => Task.Run(operation, token), token);
    }

    /// <summary>
    /// Same routing as the void overload, for operations that return a value such as a loaded
    /// model, window or page list.
    /// </summary>
    private static Task<T> RunOwnedAsync<T>(string path, Func<T> operation, CancellationToken token)
    {
        return DocumentAssetTransaction.RunForPathAsync(path, () => Task.Run(operation, token), token);
    }

    /// <summary>
    /// Dispatches on the lower-cased extension, so ".DOCX" and ".docx" load the same way; a PDF is
    /// returned as a model built from the path alone, and any other extension, including an empty
    /// one, yields an Unsupported model carrying that extension.
    /// </summary>
    public Task<HybridDocumentEditModel> LoadAsync(string path, CancellationToken cancellationToken = default)
    {
        return RunOwnedAsync(path, () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var extension = Path.GetExtension(path).ToLowerInvariant();
            return extension switch
            {
                ".pdf" => HybridDocumentEditModel.ForPdf(path),
                ".docx" => LoadWord(path, cancellationToken),
                ".xlsx" => LoadExcel(path, cancellationToken),
                ".txt" => LoadPlainText(path, "Plain text editor"),
                ".rtf" => LoadRtf(path),
                ".csv" => LoadCsv(path),
                ".pptx" => LoadPowerPoint(path),
                _ => HybridDocumentEditModel.Unsupported(path, extension)
            };
        }, cancellationToken);
    }

    /// <summary>
    /// Overwrites the whole file with the given text; a null text writes an empty file rather than
    /// throwing.
    /// </summary>
    public Task SavePlainTextAsync(string path, string text, CancellationToken cancellationToken = default)
    {
        return RunOwnedAsync(path, () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            File.WriteAllText(path, text ?? "", Encoding.UTF8);
        }, cancellationToken);
    }

    /// <summary>
    /// ToRtf escapes every character above 127 and the RTF control characters, so the ASCII
    /// encoding here cannot lose characters of the input.
    /// </summary>
    public Task SaveRtfAsync(string path, string text, CancellationToken cancellationToken = default)
    {
        return RunOwnedAsync(path, () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            File.WriteAllText(path, ToRtf(text ?? ""), Encoding.ASCII);
        }, cancellationToken);
    }

    /// <summary>
    /// Plain paragraph save with nothing appended at the end.
    /// </summary>
    public Task SaveWordAsync(string path, IReadOnlyList<string> paragraphs, CancellationToken cancellationToken = default)
        => SaveWordParagraphsAsync(path, paragraphs, null, cancellationToken);

    /// <summary>
    /// Replaces whole top-level paragraphs by position: paragraph i of the input is compared with
    /// the i-th existing paragraph, unchanged ones are skipped, changed ones must be single-run
    /// editable paragraphs, and inputs past the existing count become new paragraphs.
    /// </summary>
    public Task SaveWordParagraphsAsync(
        string path, IReadOnlyList<string> paragraphs,
        string? appendedParagraph, CancellationToken cancellationToken = default)
    {
        return RunOwnedAsync(path, () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The hash is taken before the document is parsed and passed to SaveWordChanges, which
            // refuses to write if the file bytes differ from this moment.
            string preSourceHash = ExcelFileHash(path, cancellationToken);
            List<(int Index, string Text)> changes = new();
            int existingCount;
            using (var document = WordprocessingDocument.Open(path, false))
            {
                var body = document.MainDocumentPart?.Document?.Body
                    ?? throw new InvalidOperationException("Word document body was not found.");
                // Elements returns only direct children of the body, so paragraphs nested in
                // tables or other containers are not addressed by this method.
                var existing = body.Elements<Paragraph>().ToArray();
                var fieldParagraphs = WordTextPolicy.UnsafeFieldParagraphs(body, cancellationToken);
                existingCount = existing.Length;
                for (int i = 0; i < paragraphs.Count; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    string text = paragraphs[i] ?? "";
                    if (i < existing.Length)
                    {
                        // A paragraph whose text already matches is left untouched, which lets
                        // callers send the full list even when only one paragraph changed.
                        if (existing[i].InnerText == text) continue;
                        var block = WordTextPolicy.Describe(
                            existing[i], i + 1, fieldParagraphs.Contains(existing[i]));
                        // ReplaceRun is later called with run index 0, so replacing the whole
                        // paragraph text is only allowed when the described block reports exactly
                        // one run and is editable.
                        if (!block.CanEdit || block.Runs.Count != 1)
                            throw new InvalidOperationException(
                                "Use addressed text-run editing; this paragraph cannot be replaced safely.");
                    }
                    // All new and changed texts are validated before any file is written, so one
                    // invalid text aborts the save with the file untouched.
                    WordTextPolicy.ValidateText(text);
                    changes.Add((i, text));
                }
            }
            if (appendedParagraph != null)
                WordTextPolicy.ValidateText(appendedParagraph);
            // When nothing changed and nothing is appended, the flag is false and SaveWordChanges
            // only verifies the hash and returns without writing.
            SaveWordChanges(path, preSourceHash, changes.Count > 0 || appendedParagraph != null, body =>
            {
                // Paragraphs are re-enumerated from the temporary copy; since its hash matches
                // preSourceHash, the positions recorded above still point at the same paragraphs.
                var targets = body.Elements<Paragraph>().ToArray();
                foreach (var change in changes)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Example: with 5 existing paragraphs and 7 inputs, changes at indexes 0 to 4
                    // replace run 0 in place, while indexes 5 and 6 are appended in order, and
                    // appendedParagraph, if given, comes after them.
                    if (change.Index < existingCount)
                        WordTextPolicy.ReplaceRun(targets[change.Index], 0, change.Text);
                    else
                        WordTextPolicy.AppendParagraph(body, change.Text);
                }
                if (appendedParagraph != null)
                    WordTextPolicy.AppendParagraph(body, appendedParagraph);
            }, cancellationToken);
        }, cancellationToken);
    }

    public Task<WordEditorWindow> LoadWordWindowAsync(
        string path, int start = 1, CancellationToken cancellationToken = default)
    {
        // Loads up to 12 paragraphs starting at the 1-based start position, along with the hash
        // that SaveWordWindowAsync later checks.
        return RunOwnedAsync(path, () => LoadWordWindow(path, start, cancellationToken), cancellationToken);
    }

    /// <summary>Applies source-addressed Word text-run edits. A stale or replayed snapshot is rejected.</summary>
    public Task SaveWordWindowAsync(string path, WordEditorWindow source,
        IReadOnlyList<WordRunEdit> edits, string? appendedParagraph = null,
        CancellationToken cancellationToken = default)
    {
        return RunOwnedAsync(path, () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Both sides are full paths compared without regard to case, so a snapshot taken
            // through a relative path still matches its file.
            if (!string.Equals(Path.GetFullPath(path), source.SourcePath, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("The Word snapshot belongs to another file.", nameof(source));
            // The window is reloaded from disk at the snapshot's start position so every block can
            // be compared with what the editor was shown.
            var current = LoadWordWindow(path, source.Start, cancellationToken);
            // Any difference in file hash, total paragraph count, window size or a single block
            // rejects the whole save before edits are looked at.
            if (current.SourceHash != source.SourceHash || current.TotalBlocks != source.TotalBlocks ||
                current.Blocks.Count != source.Blocks.Count ||
                current.Blocks.Where((block, i) => !SameWordBlock(block, source.Blocks[i])).Any())
                throw new InvalidOperationException("Word changed since this window was loaded. Reload before saving.");
            var changed = new List<WordRunEdit>();
            // Keyed by block id and run index, so sending two edits for the same run throws
            // instead of letting the later one win silently.
            HashSet<(string Block, int Run)> seen = new();
            foreach (var edit in edits)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var block = current.Block(edit.BlockId);
                if (!block.CanEdit) throw new InvalidOperationException("Complex Word content is read-only.");
                // Run indexes are checked against the run list of the freshly loaded block, so an
                // index valid only in an older snapshot is rejected.
                if (edit.RunIndex < 0 || edit.RunIndex >= block.Runs.Count || !seen.Add((edit.BlockId, edit.RunIndex)))
                    throw new ArgumentException("Invalid or duplicate Word text-run edit.", nameof(edits));
                string value = edit.Value ?? "";
                WordTextPolicy.ValidateText(value);
                // Edits whose value equals the current run text are dropped; a null value counts
                // as an empty string for both the check and the write.
                if (block.Runs[edit.RunIndex].Text != value)
                    changed.Add(edit with { Value = value });
            }
            if (appendedParagraph != null)
                WordTextPolicy.ValidateText(appendedParagraph);
            // The snapshot's own hash is passed, so the write proceeds only if the file still
            // holds the exact bytes the editor loaded.
            SaveWordChanges(path, source.SourceHash,
                changed.Count > 0 || appendedParagraph != null, body =>
                {
                    var fieldParagraphs = WordTextPolicy.UnsafeFieldParagraphs(body, cancellationToken);
                    // Uses Descendants and the same 12-paragraph page as LoadWordWindow, so block
                    // ids and numbers built here line up with those in the snapshot.
                    var bodyParagraphs = body.Descendants<Paragraph>().Skip(source.Start - 1).Take(12)
                        .Select((paragraph, index) => (Paragraph: paragraph,
                            Block: WordTextPolicy.Describe(
                                paragraph, source.Start + index, fieldParagraphs.Contains(paragraph))))
                        .ToDictionary(p => p.Block.Id);
                    // Every edited block is verified against the copy before the second loop
                    // changes anything, so an identity mismatch leaves the copy unmodified.
                    foreach (var edit in changed)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (!SameWordBlock(bodyParagraphs[edit.BlockId].Block, current.Block(edit.BlockId)))
                            throw new InvalidOperationException("Word block identity changed.");
                    }
                    foreach (var edit in changed)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                            WordTextPolicy.ReplaceRun(bodyParagraphs[edit.BlockId].Paragraph, edit.RunIndex, edit.Value);
                    }
                    if (appendedParagraph != null)
                        WordTextPolicy.AppendParagraph(body, appendedParagraph);
                }, cancellationToken);
        }, cancellationToken);
    }

    /// <summary>
    /// Two blocks count as the same only if id, number, text, source XML, editability and the full
    /// run sequence all match; Runs are compared element by element with their own equality.
    /// </summary>
    private static bool SameWordBlock(WordParagraphBlock left, WordParagraphBlock right)
    {
        return left.Id == right.Id &&
            left.Number == right.Number &&
            left.Text == right.Text &&
            left.SourceXml == right.SourceXml &&
            left.CanEdit == right.CanEdit &&
            left.Runs.SequenceEqual(right.Runs);
    }

    /// <summary>
    /// Writes through a temporary copy: the original's hash is checked, the copy is checked, the
    /// edit is applied and saved to the copy, the original is checked a third time, and only then
    /// does File.Replace swap the copy in.
    /// </summary>
    private static void SaveWordChanges(
        string path, string sourceHash, bool changed,
        Action<Body> apply, CancellationToken cancellationToken)
    {
        if (ExcelFileHash(path, cancellationToken) != sourceHash)
            throw new InvalidOperationException("Word changed before saving.");
        // Returns after the first hash check, so a no-op save still fails when the file has
        // changed since it was loaded.
        if (!changed) return;
        // The temporary file sits beside the target with a 32-digit hex GUID and ".tmp" appended,
        // so File.Replace stays within one directory.
        string temporaryPath = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.Copy(path, temporaryPath);
            // Confirms that the bytes actually copied are the ones the snapshot was taken from, in
            // case the file changed between the check above and the copy.
            if (ExcelFileHash(temporaryPath, cancellationToken) != sourceHash)
                throw new InvalidOperationException("Word changed before saving.");
            // With AutoSave off, the copy is written only by the explicit Save below, after apply
            // has finished and cancellation has been checked.
            using (var document = WordprocessingDocument.Open(temporaryPath, true,
                new OpenSettings { AutoSave = false }))
            {
                var body = document.MainDocumentPart?.Document?.Body
                    ?? throw new InvalidOperationException("Word document body was not found.");
                apply(body);
                cancellationToken.ThrowIfCancellationRequested();
                document.MainDocumentPart!.Document!.Save();
            }
            // Rechecks the original after editing the copy so a change made during the edit is not
            // overwritten.
            if (ExcelFileHash(path, cancellationToken) != sourceHash)
                throw new InvalidOperationException("Word changed before saving.");
            cancellationToken.ThrowIfCancellationRequested();
            // File.Replace moves the copy over the original with no backup file, so the temporary
            // path no longer exists after success.
            File.Replace(temporaryPath, path, null);
        }
        finally
        {
            // Removes the copy when any check, edit or cancellation stops the save before
            // File.Replace.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    /// <summary>
    /// Grid save for the first worksheet: each supplied value is compared with the displayed text
    /// of the cell at the same position from the top-left, and every difference is sent to
    /// SaveExcelChanges as a literal replacement.
    /// </summary>
    public Task SaveExcelAsync(string path, IReadOnlyList<IReadOnlyList<string>> values, CancellationToken cancellationToken = default)
    {
        return RunOwnedAsync(path, () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            string preSourceHash = ExcelFileHash(path, cancellationToken);
            ExcelSheetIdentity sheetIdentity;
            List<ExcelCellEdit> compatibilityEdits = new();
            using (var document = SpreadsheetDocument.Open(path, false))
            {
                var workbookPart = document.WorkbookPart
                    ?? throw new InvalidOperationException("Excel workbook was not found.");
                // ExcelSheets throws when there is no worksheet, so First always finds one here.
                sheetIdentity = ExcelSheets(workbookPart).First();
                var worksheet = ExcelWorksheet(workbookPart, sheetIdentity).Worksheet
                    ?? throw new InvalidOperationException("Excel worksheet content was not found.");
                // ToDictionary throws on a cell without an address or on an address that appears
                // twice, which stops the save before anything is written.
                var cells = worksheet.Descendants<OpenXmlCell>().ToDictionary(
                    c => c.CellReference!.Value!,
                    StringComparer.OrdinalIgnoreCase);
                for (int rowIndex = 0; rowIndex < values.Count; rowIndex++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    for (int column = 0; column < values[rowIndex].Count; column++)
                    {
                        // Turns the zero-based grid position into the 1-based row and column that
                        // ExcelWindowRange.Reference takes.
                        string reference = ExcelWindowRange.Reference(rowIndex + 1, column + 1);
                        cells.TryGetValue(reference, out var cell);
                        string replacement = values[rowIndex][column] ?? "";
                        // A cell whose shown text differs is always written as a literal, so a
                        // formula cell edited here loses its formula; cells with matching text
                        // produce no edit.
                        if (!string.Equals(ReadCellText(workbookPart, cell), replacement, StringComparison.Ordinal))
                            compatibilityEdits.Add(new ExcelCellEdit(reference, replacement,
                                ExcelCellEditKind.ReplaceFormulaWithLiteral));
                    }
                }
            }
            SaveExcelChanges(path, preSourceHash, sheetIdentity, compatibilityEdits, cancellationToken);
        }, cancellationToken);
    }

    /// <summary>Loads a deterministic window and fails closed on malformed or ambiguous worksheet data.</summary>
    public Task<ExcelEditorWindow> LoadExcelWindowAsync(
        string path,
        string? relationshipId = null,
        ExcelWindowRange? range = null,
        CancellationToken cancellationToken = default)
    {
        // When no range is given the default window of 24 rows by 8 columns from row 1, column 1
        // is used.
        return RunOwnedAsync(path, () => LoadExcelWindow(
            path, relationshipId, range ?? new ExcelWindowRange(1, 1, MaxExcelRows, MaxExcelColumns), cancellationToken), cancellationToken);
    }

    /// <summary>Applies source-addressed edits without mixing formulas and literals accidentally.</summary>
    public Task SaveExcelWindowAsync(string path, ExcelEditorWindow source,
        IReadOnlyList<ExcelCellEdit> edits, CancellationToken cancellationToken = default)
    {
        return RunOwnedAsync(path, () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!string.Equals(Path.GetFullPath(path), source.SourcePath, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("The Excel snapshot belongs to another file.", nameof(source));
            // Reloads the same sheet and range from disk so each edit can be checked against what
            // the file holds now.
            var current = LoadExcelWindow(path, source.Sheet.RelationshipId, source.Range, cancellationToken);
            // Sheet identity includes relationship id, sheet id and name, so renaming or replacing
            // the sheet also rejects the save.
            if (current.SourceHash != source.SourceHash || current.Sheet != source.Sheet)
                throw new InvalidOperationException("Excel changed since this window was loaded. Reload before saving.");
            var changedEdits = new List<ExcelCellEdit>();
            HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
            foreach (var edit in edits)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var existing = current.Cell(edit.Reference);
                if (!seen.Add(edit.Reference)) throw new ArgumentException("Duplicate cell edit.", nameof(edits));
                // The current cell must equal the cell in the snapshot, so a change to any edited
                // cell is caught even when the file hash was compared only at load time.
                if (existing != source.Cell(edit.Reference))
                    throw new InvalidOperationException("The source cell snapshot is stale.");
                if (!existing.CanEdit)
                    throw new InvalidOperationException("Shared, array and data-table formula groups cannot be partially edited.");
                // Enum.IsDefined rejects values cast from integers that match no declared edit
                // kind.
                if (!Enum.IsDefined(edit.Kind)) throw new ArgumentException("Invalid Excel edit mode.", nameof(edits));
                // For a formula cell the zero value of ExcelCellEditKind is refused, so replacing
                // a formula with text requires the explicit literal mode.
                if (existing.Formula != null && edit.Kind == default(ExcelCellEditKind))
                    throw new InvalidOperationException("Choose formula editing or explicit literal replacement.");
                string desired = edit.Value ?? "";
                if (edit.Kind == ExcelCellEditKind.Formula)
                {
                    // One leading '=' is removed: "=SUM(A1:A3)" becomes "SUM(A1:A3)", while "="
                    // leaves nothing and "==X" still starts with '=', and both are rejected below.
                    var formula = desired.StartsWith('=') ? desired[1..] : desired;
                    if (string.IsNullOrWhiteSpace(formula) || formula.StartsWith('='))
                        throw new ArgumentException("A formula is required.", nameof(edits));
                    desired = formula;
                    // A formula identical to the stored one is skipped, as is a literal below that
                    // equals the text of a cell without a formula.
                    if (existing.Formula == formula) continue;
                }
                else if (existing.Formula == null && existing.Text == desired) continue;
                // The reference is replaced with the one from the loaded cell, so edits addressed
                // in another letter case are written under the cell's stored address.
                changedEdits.Add(edit with { Reference = existing.Reference, Value = desired });
            }
            // An empty change list makes SaveExcelChanges return without touching the file.
            SaveExcelChanges(path, source.SourceHash, source.Sheet, changedEdits, cancellationToken);
        }, cancellationToken);
    }

    /// <summary>
    /// Overlays the supplied grid onto the existing rows: rows and columns are added as needed,
    /// cells beyond the supplied values keep their old content, and the whole file is rewritten.
    /// </summary>
    public Task SaveCsvAsync(string path, IReadOnlyList<IReadOnlyList<string>> values, CancellationToken cancellationToken = default)
    {
        return RunOwnedAsync(path, () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Reads every row with no limit, unlike LoadCsv, so rows beyond the 24-row editing
            // grid are preserved.
            var rows = ReadCsvRows(path).Select(row => row.ToList()).ToList();
            for (int rowIndex = 0; rowIndex < values.Count; rowIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                while (rows.Count <= rowIndex) rows.Add(new List<string>());
                var row = rows[rowIndex];
                while (row.Count < values[rowIndex].Count) row.Add("");
                for (int column = 0; column < values[rowIndex].Count; column++)
                    row[column] = values[rowIndex][column] ?? "";
            }
            // Each cell goes through EscapeCsv, so fields with commas, quotes or line breaks come
            // back out as a single field.
            var lines = rows.Select(row => string.Join(",", row.Select(EscapeCsv)));
            File.WriteAllLines(path, lines, Encoding.UTF8);
        }, cancellationToken);
    }

    /// <summary>
    /// Maps each slide text back onto the slide's non-blank text nodes, one line per node in
    /// document order, which mirrors how LoadPowerPoint joined those same nodes with line breaks.
    /// </summary>
    public Task SavePowerPointAsync(string path, IReadOnlyList<string> slideTexts, CancellationToken cancellationToken = default)
    {
        return RunOwnedAsync(path, () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var document = PresentationDocument.Open(path, true);
            // Only slides that have a text are touched; slides beyond slideTexts.Count keep their
            // content.
            var slideParts = GetSlideParts(document).Take(slideTexts.Count).ToArray();
            for (int index = 0; index < slideParts.Length; index++)
            {
                var slide = slideParts[index].Slide
                    ?? throw new InvalidOperationException("PowerPoint slide content was not found.");
                // Blank text nodes are left out here as in LoadPowerPoint, so line i always lands
                // on the same node it was read from.
                var textNodes = slide.Descendants<A.Text>().Where(node => !string.IsNullOrWhiteSpace(node.Text)).ToArray();
                // CRLF is folded to LF before splitting, so text joined with Environment.NewLine
                // on Windows splits into the same lines.
                var lines = (slideTexts[index] ?? "").Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
                for (int i = 0; i < textNodes.Length; i++)
                    textNodes[i].Text = i < lines.Length ? lines[i] : "";
                slide.Save();
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Draws one line of black Helvetica text at a position given in percent of the page, measured
    /// from the top-left corner.
    /// </summary>
    public Task AddPdfTextAsync(string path, int pageNumber, string text, double xPercent, double yPercent, double fontSize, CancellationToken cancellationToken = default)
    {
        return RunOwnedAsync(path, () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Blank text is rejected before the PDF is opened; otherwise the text is drawn
            // trimmed.
            if (string.IsNullOrWhiteSpace(text)) throw new InvalidOperationException("Text is required.");
            using var document = PdfReader.Open(path, PdfDocumentOpenMode.Modify);
            if (pageNumber < 1 || pageNumber > document.PageCount)
                throw new InvalidOperationException("PDF page number is outside the document.");
            var page = document.Pages[pageNumber - 1];
            using var graphics = XGraphics.FromPdfPage(page);
            // Font size is clamped to 7 through 28 points whatever the caller passes.
            var font = new XFont("Helvetica", Math.Clamp(fontSize, 7, 28));
            // Example: 50 percent across a 612-point-wide page gives x = 306, and the maximum
            // width is then max(80, 612 − 306 − 24) = 282 points.
            double x = Math.Clamp(xPercent, 0, 100) / 100 * page.Width.Point;
            double y = Math.Clamp(yPercent, 0, 100) / 100 * page.Height.Point;
            double maximumWidth = Math.Max(80, page.Width.Point - x - 24);
            // The layout box is one line high, the font height plus 6 points.
            graphics.DrawString(text.Trim(), font, XBrushes.Black, new XRect(x, y, maximumWidth, font.GetHeight() + 6), XStringFormats.TopLeft);
            document.Save(path);
        }, cancellationToken);
    }

    /// <summary>
    /// Stamps the trimmed text diagonally across the center of every page in a pale, mostly
    /// transparent bold font.
    /// </summary>
    public Task AddPdfWatermarkAsync(string path, string text, CancellationToken cancellationToken = default)
    {
        return RunOwnedAsync(path, () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(text)) throw new InvalidOperationException("Watermark text is required.");
            using var document = PdfReader.Open(path, PdfDocumentOpenMode.Modify);
            for (int pageIndex = 0; pageIndex < document.PageCount; pageIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var page = document.Pages[pageIndex];
                using var graphics = XGraphics.FromPdfPage(page);
                // The font scales with page width within 34 to 72 points: 612 points wide gives
                // 61.2, and a 300-point page gets the 34-point floor.
                double fontSize = Math.Clamp(page.Width.Point / 10, 34, 72);
                var font = new XFont("Helvetica", fontSize, XFontStyleEx.Bold);
                // An alpha of 34 out of 255 keeps the watermark faint over the page content.
                var brush = new XSolidBrush(XColor.FromArgb(34, 17, 106, 155));
                var size = graphics.MeasureString(text.Trim(), font);
                // Saving and restoring the graphics state keeps the translation and rotation from
                // leaking into anything drawn afterwards on this page.
                var state = graphics.Save();
                // The origin moves to the page center and is rotated 32 degrees; drawing at minus
                // half the text width centers the text horizontally on that point.
                graphics.TranslateTransform(page.Width.Point / 2, page.Height.Point / 2);
                graphics.RotateTransform(-32);
                graphics.DrawString(text.Trim(), font, brush, new XPoint(-size.Width / 2, size.Height / 2));
                graphics.Restore(state);
            }
            document.Save(path);
        }, cancellationToken);
    }

    /// <summary>
    /// Writes the same trimmed footer text on every page through DrawPdfFooter, left aligned.
    /// </summary>
    public Task AddPdfFooterAsync(string path, string text, CancellationToken cancellationToken = default)
    {
        return RunOwnedAsync(path, () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(text)) throw new InvalidOperationException("Footer text is required.");
            using var document = PdfReader.Open(path, PdfDocumentOpenMode.Modify);
            for (int pageIndex = 0; pageIndex < document.PageCount; pageIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                DrawPdfFooter(document.Pages[pageIndex], text.Trim());
            }
            document.Save(path);
        }, cancellationToken);
    }

    public Task AddPdfPageNumbersAsync(string path, CancellationToken cancellationToken = default)
    {
        return RunOwnedAsync(path, () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var document = PdfReader.Open(path, PdfDocumentOpenMode.Modify);
            for (int pageIndex = 0; pageIndex < document.PageCount; pageIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Example: on page 3 of a 10-page document the right-aligned footer reads "3 /
                // 10".
                string text = $"{pageIndex + 1} / {document.PageCount}";
                DrawPdfFooter(document.Pages[pageIndex], text, alignRight: true);
            }
            document.Save(path);
        }, cancellationToken);
    }

    /// <summary>
    /// Draws a tinted rounded box holding the current local date and time, prefixed by the trimmed
    /// label when one is given, at a percent position on one page.
    /// </summary>
    public Task AddPdfDateStampAsync(string path, int pageNumber, string label, double xPercent, double yPercent, CancellationToken cancellationToken = default)
    {
        return RunOwnedAsync(path, () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var document = PdfReader.Open(path, PdfDocumentOpenMode.Modify);
            if (pageNumber < 1 || pageNumber > document.PageCount)
                throw new InvalidOperationException("PDF page number is outside the document.");
            var page = document.Pages[pageNumber - 1];
            using var graphics = XGraphics.FromPdfPage(page);
            var font = new XFont("Helvetica", 10, XFontStyleEx.Bold);
            // With label "Received" the text reads "Received" followed by the time in yyyy-MM-dd
            // HH:mm form; a blank label leaves only the timestamp.
            string text = string.IsNullOrWhiteSpace(label) ? DateTime.Now.ToString("yyyy-MM-dd HH:mm") : $"{label.Trim()} {DateTime.Now:yyyy-MM-dd HH:mm}";
            double x = Math.Clamp(xPercent, 0, 100) / 100 * page.Width.Point;
            double y = Math.Clamp(yPercent, 0, 100) / 100 * page.Height.Point;
            // The box width stays within 130 to 210 points: at x = 90 percent of a 612-point page
            // the remaining 37.2 points raise to 130, so the box runs past the right edge.
            double width = Math.Min(210, Math.Max(130, page.Width.Point - x - 24));
            // The box is a fixed 24 points high, with the text inset 8 points horizontally and 5
            // points from the top.
            graphics.DrawRoundedRectangle(new XPen(XColor.FromArgb(170, 17, 106, 155), 0.9), new XSolidBrush(XColor.FromArgb(18, 17, 106, 155)), x, y, width, 24, 4, 4);
            graphics.DrawString(text, font, new XSolidBrush(XColor.FromArgb(255, 16, 24, 40)), new XRect(x + 8, y + 5, width - 16, 14), XStringFormats.TopLeft);
            document.Save(path);
        }, cancellationToken);
    }

    /// <summary>
    /// Adds the given multiple of 90 degrees to one page's rotation and stores it normalized to the
    /// range 0 through 270.
    /// </summary>
    public Task RotatePdfPageAsync(string path, int pageNumber, int degrees, CancellationToken cancellationToken = default)
    {
        return RunOwnedAsync(path, () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Any multiple of 90 passes, including negatives and values above 360; −90 and 450 are
            // both accepted.
            if (degrees % 90 != 0) throw new InvalidOperationException("Rotation must be 90, 180, or 270 degrees.");
            using var document = PdfReader.Open(path, PdfDocumentOpenMode.Modify);
            var page = GetPdfPage(document, pageNumber);
            // Example: a page at 270 rotated by 180 becomes 450, which NormalizeRotation reduces
            // to 90.
            page.Rotate = NormalizeRotation(page.Rotate + degrees);
            document.Save(path);
        }, cancellationToken);
    }

    /// <summary>
    /// Same rule as RotatePdfPageAsync applied to every page in order.
    /// </summary>
    public Task RotateAllPdfPagesAsync(string path, int degrees, CancellationToken cancellationToken = default)
    {
        return RunOwnedAsync(path, () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (degrees % 90 != 0) throw new InvalidOperationException("Rotation must be 90, 180, or 270 degrees.");
            using var document = PdfReader.Open(path, PdfDocumentOpenMode.Modify);
            foreach (PdfPage page in document.Pages)
                page.Rotate = NormalizeRotation(page.Rotate + degrees);
            document.Save(path);
        }, cancellationToken);
    }

    /// <summary>
    /// Gives every page after the first the first page's width, height and orientation; an empty
    /// document returns without saving.
    /// </summary>
    public Task MatchPdfPagesToFirstPageAsync(string path, CancellationToken cancellationToken = default)
    {
        return RunOwnedAsync(path, () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var document = PdfReader.Open(path, PdfDocumentOpenMode.Modify);
            if (document.PageCount == 0) return;
            var sourcePage = document.Pages[0];
            var width = sourcePage.Width;
            var height = sourcePage.Height;
            var orientation = sourcePage.Orientation;
            for (int index = 1; index < document.PageCount; index++)
            {
                var page = document.Pages[index];
                page.Width = width;
                page.Height = height;
                page.Orientation = orientation;
            }
            document.Save(path);
        }, cancellationToken);
    }

    /// <summary>
    /// Appends a page sized like the current last page, or PdfSharp's default size when there are
    /// no pages, and draws a thin light border inset 24 points on every side.
    /// </summary>
    public Task AddBlankPdfPageAsync(string path, CancellationToken cancellationToken = default)
    {
        return RunOwnedAsync(path, () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var document = PdfReader.Open(path, PdfDocumentOpenMode.Modify);
            var model = document.PageCount > 0 ? document.Pages[document.PageCount - 1] : null;
            var page = document.AddPage();
            if (model != null)
            {
                page.Width = model.Width;
                page.Height = model.Height;
                page.Orientation = model.Orientation;
            }
            using (var graphics = XGraphics.FromPdfPage(page))
            {
                graphics.DrawRectangle(new XPen(XColor.FromArgb(110, 204, 215, 229), 0.7), 24, 24,
                    page.Width.Point - 48, page.Height.Point - 48);
                document.Save(path);
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Removes one page, refusing when it is the only page so the saved document keeps at least
    /// one.
    /// </summary>
    public Task DeletePdfPageAsync(string path, int pageNumber, CancellationToken cancellationToken = default)
    {
        return RunOwnedAsync(path, () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var document = PdfReader.Open(path, PdfDocumentOpenMode.Modify);
            if (document.PageCount <= 1) throw new InvalidOperationException("A PDF must keep at least one page.");
            // Called only to validate the page number; the removal below uses the same zero-based
            // index.
            GetPdfPage(document, pageNumber);
            document.Pages.RemoveAt(pageNumber - 1);
            document.Save(path);
        }, cancellationToken);
    }

    /// <summary>
    /// Inserts a second copy of a page right after the original by rebuilding the document from a
    /// page list.
    /// </summary>
    public Task DuplicatePdfPageAsync(string path, int pageNumber, CancellationToken cancellationToken = default)
    {
        return RunOwnedAsync(path, () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            RebuildPdf(path, pageNumbers =>
            {
                int source = pageNumber - 1;
                if (source < 0 || source >= pageNumbers.Count)
                    throw new InvalidOperationException("PDF page number is outside the document.");
                // Example: the list [0, 1, 2] with page 2 duplicated becomes [0, 1, 1, 2].
                pageNumbers.Insert(source + 1, source);
            });
        }, cancellationToken);
    }

    /// <summary>
    /// Moves one page a single step; only the sign of direction is used, so +5 moves forward one
    /// place and 0 leaves the page in place.
    /// </summary>
    public Task MovePdfPageAsync(string path, int pageNumber, int direction, CancellationToken cancellationToken = default)
    {
        return RunOwnedAsync(path, () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            RebuildPdf(path, pageNumbers =>
            {
                int source = pageNumber - 1;
                int target = source + Math.Sign(direction);
                if (source < 0 || source >= pageNumbers.Count)
                    throw new InvalidOperationException("PDF page number is outside the document.");
                // Moving the first page back or the last page forward leaves the order unchanged;
                // RebuildPdf still writes the unchanged list.
                if (target < 0 || target >= pageNumbers.Count) return;
                int page = pageNumbers[source];
                // Example: [0, 1, 2] with page 2 moved forward removes index 1 and reinserts it at
                // index 2, giving [0, 2, 1].
                pageNumbers.RemoveAt(source);
                pageNumbers.Insert(target, page);
            });
        }, cancellationToken);
    }

    /// <summary>
    /// Reports each page's displayed size, rounded to 2 decimals, together with its raw rotation
    /// and an orientation label based on the displayed size.
    /// </summary>
    public Task<IReadOnlyList<PdfPageEditInfo>> GetPdfPageInfoAsync(string path, CancellationToken cancellationToken = default)
    {
        return RunOwnedAsync(path, () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var document = PdfReader.Open(path, PdfDocumentOpenMode.ReadOnly);
            return (IReadOnlyList<PdfPageEditInfo>)document.Pages.Cast<PdfPage>().Select((page, index) =>
            {
                int rotation = NormalizeRotation(page.Rotate);
                // At 90 or 270 degrees width and height are swapped, so a 595 by 842 page rotated
                // 90 reports 842 by 595 and "Landscape"; a square page also reports "Landscape".
                bool swapped = rotation is 90 or 270;
                double width = swapped ? page.Height.Point : page.Width.Point;
                double height = swapped ? page.Width.Point : page.Height.Point;
                return new PdfPageEditInfo(
                    index + 1,
                    Math.Round(width, 2),
                    Math.Round(height, 2),
                    page.Rotate,
                    width >= height ? "Landscape" : "Portrait");
            }).ToArray();
        }, cancellationToken);
    }

    /// <summary>
    /// Fills a semi-transparent yellow rectangle on one page and, when a label is given, centers it
    /// inside the rectangle in dark text.
    /// </summary>
    public Task AddPdfHighlightAsync(string path, int pageNumber, double xPercent, double yPercent,
        double widthPercent, double heightPercent, string label, CancellationToken cancellationToken = default)
    {
        return RunOwnedAsync(path, () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var document = PdfReader.Open(path, PdfDocumentOpenMode.Modify);
            var page = GetPdfPage(document, pageNumber);
            using var graphics = XGraphics.FromPdfPage(page);
            var rectangle = ToPageRect(page, xPercent, yPercent, widthPercent, heightPercent);
            graphics.DrawRectangle(new XSolidBrush(XColor.FromArgb(86, 255, 210, 65)), rectangle);
            if (!string.IsNullOrWhiteSpace(label))
                graphics.DrawString(label.Trim(), new XFont("Helvetica", 9, XFontStyleEx.Bold),
                    new XSolidBrush(XColor.FromArgb(255, 16, 24, 40)), rectangle, XStringFormats.Center);
            document.Save(path);
        }, cancellationToken);
    }

    /// <summary>
    /// Outlines a rounded rectangle with a transparent fill; a label is placed in a 12-point strip
    /// just above the rectangle's top edge.
    /// </summary>
    public Task AddPdfRectangleAsync(string path, int pageNumber, double xPercent, double yPercent,
        double widthPercent, double heightPercent, string label, CancellationToken cancellationToken = default)
    {
        return RunOwnedAsync(path, () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var document = PdfReader.Open(path, PdfDocumentOpenMode.Modify);
            var page = GetPdfPage(document, pageNumber);
            using var graphics = XGraphics.FromPdfPage(page);
            var rectangle = ToPageRect(page, xPercent, yPercent, widthPercent, heightPercent);
            graphics.DrawRoundedRectangle(new XPen(XColor.FromArgb(230, 17, 106, 155), 1.4), XBrushes.Transparent, rectangle, new XSize(5, 5));
            if (!string.IsNullOrWhiteSpace(label))
                graphics.DrawString(label.Trim(), new XFont("Helvetica", 9, XFontStyleEx.Bold),
                    new XSolidBrush(XColor.FromArgb(255, 17, 106, 155)), new XRect(rectangle.X + 4, rectangle.Y - 13, rectangle.Width, 12), XStringFormats.TopLeft);
            document.Save(path);
        }, cancellationToken);
    }

    /// <summary>
    /// Draws a straight blue line between two percent positions, each clamped to the page.
    /// </summary>
    public Task AddPdfLineAsync(string path, int pageNumber, double startXPercent, double startYPercent,
        double endXPercent, double endYPercent, CancellationToken cancellationToken = default)
    {
        return RunOwnedAsync(path, () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var document = PdfReader.Open(path, PdfDocumentOpenMode.Modify);
            var page = GetPdfPage(document, pageNumber);
            using var graphics = XGraphics.FromPdfPage(page);
            graphics.DrawLine(new XPen(XColor.FromArgb(230, 17, 106, 155), 1.5),
                ToPagePoint(page, startXPercent, startYPercent), ToPagePoint(page, endXPercent, endYPercent));
            document.Save(path);
        }, cancellationToken);
    }

    /// <summary>
    /// Accepts only PNG or JPEG files; the image is decoded with SkiaSharp, re-encoded as PNG in
    /// memory, and drawn into a percent rectangle on one page.
    /// </summary>
    public Task AddPdfImageStampAsync(string path, int pageNumber, string imagePath,
        double xPercent, double yPercent, double widthPercent, double heightPercent,
        CancellationToken cancellationToken = default)
    {
        return RunOwnedAsync(path, () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
                throw new InvalidOperationException("Image file was not found.");
            using var source = new MemoryStream(File.ReadAllBytes(imagePath));
            using var codec = SKCodec.Create(source);
            // SKCodec.Create returns null for data it cannot recognize, and any other recognized
            // format is refused as well.
            if (codec == null || codec.EncodedFormat is not SKEncodedImageFormat.Png and not SKEncodedImageFormat.Jpeg)
                throw new InvalidOperationException("Choose a valid PNG or JPEG image.");
            using var bitmap = new SKBitmap(codec.Info);
            if (codec.GetPixels(bitmap.Info, bitmap.GetPixels()) != SKCodecResult.Success)
                throw new InvalidOperationException("The image could not be read.");
            cancellationToken.ThrowIfCancellationRequested();
            // Re-encoding the decoded pixels gives XImage a PNG stream built from the pixels
            // SkiaSharp decoded rather than the raw bytes of the source file.
            using var encoded = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            using var stream = new MemoryStream(encoded.ToArray());
            using var image = XImage.FromStream(stream);
            using var document = PdfReader.Open(path, PdfDocumentOpenMode.Modify);
            var page = GetPdfPage(document, pageNumber);
            using var graphics = XGraphics.FromPdfPage(page);
            var rectangle = ToPageRect(page, xPercent, yPercent, widthPercent, heightPercent);
            graphics.DrawImage(image, rectangle);
            document.Save(path);
        }, cancellationToken);
    }

    /// <summary>
    /// Builds the simple paragraph list and the addressed window for the same file, then confirms
    /// by hash that both reads saw the same bytes.
    /// </summary>
    private static HybridDocumentEditModel LoadWord(string path, CancellationToken cancellationToken)
    {
        var window = LoadWordWindow(path, 1, cancellationToken);
        using var document = WordprocessingDocument.Open(path, false);
        // Only top-level paragraphs are listed, at most 80; a document without a body yields an
        // empty list.
        var paragraphs = (document.MainDocumentPart?.Document?.Body?.Elements<Paragraph>()
            .Select(paragraph => paragraph.InnerText)
            .Take(MaxWordParagraphs)
            .ToArray()) ?? Array.Empty<string>();
        // The window's hash came from its own read, so a change between the two opens throws
        // instead of pairing text from one version with the window of another.
        if (ExcelFileHash(path, cancellationToken) != window.SourceHash)
            throw new InvalidOperationException("Word changed while loading.");
        return HybridDocumentEditModel.ForWord(path, paragraphs) with { WordWindow = window };
    }

    /// <summary>
    /// Hashes and parses the file through one stream opened with FileShare.Read, so the returned
    /// hash matches the bytes that were parsed and other writers are refused while the stream is
    /// open.
    /// </summary>
    private static WordEditorWindow LoadWordWindow(
        string path, int start, CancellationToken cancellationToken)
    {
        using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        string initialHash = ExcelStreamHash(source, cancellationToken);
        // Hashing reads the stream to its end, so the position must return to 0 before the package
        // is opened.
        source.Position = 0;
        using var document = WordprocessingDocument.Open(source, false);
        var body = document.MainDocumentPart?.Document?.Body
            ?? throw new InvalidOperationException("Word document body was not found.");
        // Descendants includes paragraphs nested inside tables and other containers, so block
        // numbers count every paragraph in document order.
        var paragraphs = body.Descendants<Paragraph>().ToArray();
        var fieldParagraphs = WordTextPolicy.UnsafeFieldParagraphs(body, cancellationToken);
        // Start 1 is accepted even for a document without paragraphs, which yields a window with
        // no blocks.
        if (start < 1 || start > Math.Max(1, paragraphs.Length))
            throw new ArgumentException("Invalid Word block address.", nameof(start));
        const int pageSize = 12;
        var blocks = new List<WordParagraphBlock>();
        // Example: with 30 paragraphs and start 25 the loop runs over indexes 24 to 29, giving six
        // blocks numbered 25 to 30.
        for (int i = start - 1; i < Math.Min(start - 1 + pageSize, paragraphs.Length); i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            blocks.Add(WordTextPolicy.Describe(paragraphs[i], i + 1, fieldParagraphs.Contains(paragraphs[i])));
        }
        cancellationToken.ThrowIfCancellationRequested();
        return new WordEditorWindow(
            Path.GetFullPath(path), initialHash, start, paragraphs.Length, blocks);
    }

    private static HybridDocumentEditModel LoadPlainText(string path, string subtitle)
    {
        // A missing file loads as empty text instead of throwing.
        string text = File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : "";
        return HybridDocumentEditModel.ForPlainText(path, subtitle, text);
    }

    private static HybridDocumentEditModel LoadRtf(string path)
    {
        // A missing file loads as empty text; the raw RTF is reduced to plain text by StripRtf.
        string raw = File.Exists(path) ? File.ReadAllText(path) : "";
        return HybridDocumentEditModel.ForRtf(path, StripRtf(raw));
    }

    private static HybridDocumentEditModel LoadExcel(string path, CancellationToken cancellationToken)
    {
        var window = LoadExcelWindow(path, null,
            new ExcelWindowRange(1, 1, MaxExcelRows, MaxExcelColumns), cancellationToken);
        // The window's cells are stored row by row, so chunking by the column count rebuilds the
        // grid: 192 cells with 8 columns give 24 rows of 8 texts.
        IReadOnlyList<string>[] loadedRows = window.Cells
            .Chunk(window.Range.ColumnCount)
            .Select(row => row.Select(c => c.Text).ToArray()).ToArray();
        return HybridDocumentEditModel.ForExcel(path, window.Sheet.Name, loadedRows) with { ExcelWindow = window };
    }

    /// <summary>
    /// Builds a fixed rectangle of cells from one worksheet and marks each cell that lies inside a
    /// shared, array or data-table formula range, or any formula carrying a range, as not editable.
    /// </summary>
    private static ExcelEditorWindow LoadExcelWindow(string path, string? relationshipId,
        ExcelWindowRange range, CancellationToken cancellationToken)
    {
        range.Validate();
        cancellationToken.ThrowIfCancellationRequested();
        using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        string initialHash = ExcelStreamHash(source, cancellationToken);
        source.Position = 0;
        using var document = SpreadsheetDocument.Open(source, false);
        var part = document.WorkbookPart ?? throw new InvalidOperationException("Excel workbook was not found.");
        var sheets = ExcelSheets(part);
        // Without a relationship id the first worksheet is used; an unknown id throws, and
        // SingleOrDefault also throws if two sheets share one.
        var identity = relationshipId == null
            ? sheets[0]
            : (sheets.SingleOrDefault(s => s.RelationshipId == relationshipId)
               ?? throw new ArgumentException("Excel worksheet was not found.", nameof(relationshipId)));
        var worksheet = ExcelWorksheet(part, identity).Worksheet
            ?? throw new InvalidOperationException("Excel worksheet content was not found.");
        var cells = new Dictionary<string, OpenXmlCell>(StringComparer.OrdinalIgnoreCase);
        var formulaRanges = new List<(int RowStart, int ColumnStart, int RowEnd, int ColumnEnd)>();
        // Every cell on the sheet is scanned, because a formula group starting outside the window
        // can still cover cells inside it.
        foreach (var cell in worksheet.Descendants<OpenXmlCell>())
        {
            cancellationToken.ThrowIfCancellationRequested();
            string reference = cell.CellReference?.Value ?? throw new InvalidDataException("Excel cell address was not found.");
            // Only cells inside the window are kept, and a repeated address within the window
            // stops the load.
            if (range.Contains(reference) && !cells.TryAdd(reference, cell))
                throw new InvalidDataException("Duplicate Excel cell address.");
            var formula = cell.CellFormula;
            // Normal formulas without a range attribute do not limit editing; any other type, or
            // any formula that has a range, adds a locked range.
            if (formula != null &&
                (formula.FormulaType != null && formula.FormulaType.Value != CellFormulaValues.Normal || formula.Reference != null))
            {
                // Example: a shared formula with range "B2:B10" locks B2 through B10, while a
                // shared-formula cell without a range locks only its own address.
                string[] bounds = (formula.Reference?.Value ?? reference).Split(':');
                if (bounds.Length is < 1 or > 2)
                    throw new InvalidDataException("Invalid Excel formula range.");
                var start = ExcelWindowRange.Address(bounds[0]);
                var end = ExcelWindowRange.Address(bounds[^1]);
                if (start.Row > end.Row || start.Column > end.Column)
                    throw new InvalidDataException("Invalid Excel formula range.");
                formulaRanges.Add((start.Row, start.Column, end.Row, end.Column));
            }
        }
        // Cells are added row by row, left to right, which is the order LoadExcel relies on when
        // chunking.
        var loaded = new List<ExcelWindowCell>(range.RowCount * range.ColumnCount);
        for (int row = range.StartRow; row < range.StartRow + range.RowCount; row++)
        {
            for (int column = range.StartColumn; column < range.StartColumn + range.ColumnCount; column++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string reference = ExcelWindowRange.Reference(row, column);
                cells.TryGetValue(reference, out var cell);
                // Empty cells still get an entry with empty text, no formula and empty XML, so
                // every address in the range is present.
                loaded.Add(new ExcelWindowCell(reference, ReadCellText(part, cell), cell?.CellFormula?.Text,
                    cell?.OuterXml ?? "", !formulaRanges.Any(r => row >= r.RowStart && row <= r.RowEnd &&
                        column >= r.ColumnStart && column <= r.ColumnEnd)));
            }
        }
        return new ExcelEditorWindow(
            Path.GetFullPath(path), initialHash, identity, sheets, range, loaded);
    }

    /// <summary>
    /// Lists sheets in workbook order, keeping only entries whose relationship resolves to a
    /// worksheet part; a missing sheet id becomes 0 and a missing name an empty string.
    /// </summary>
    private static IReadOnlyList<ExcelSheetIdentity> ExcelSheets(WorkbookPart part)
    {
        var sheets = (part.Workbook ?? throw new InvalidOperationException("Excel workbook content was not found."))
            .Sheets?.Elements<Sheet>().Where(s => s.Id != null && part.GetPartById(s.Id.Value!) is WorksheetPart)
            .Select(s => new ExcelSheetIdentity(s.Id!.Value!, s.SheetId?.Value ?? 0, s.Name?.Value ?? "")).ToArray();
        if (sheets == null || sheets.Length == 0)
            throw new InvalidOperationException("Excel worksheet was not found.");
        return sheets;
    }

    private static WorksheetPart ExcelWorksheet(WorkbookPart part, ExcelSheetIdentity identity)
    {
        // The identity is compared with the current sheet list using its own equality, so a sheet
        // that was renamed or renumbered since it was loaded is refused.
        if (!ExcelSheets(part).Contains(identity))
            throw new InvalidOperationException("Excel worksheet identity changed.");
        return (WorksheetPart)part.GetPartById(identity.RelationshipId);
    }

    /// <summary>
    /// Opens the file read-only with FileShare.Read so the bytes cannot be rewritten while they are
    /// hashed.
    /// </summary>
    private static string ExcelFileHash(string path, CancellationToken token)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return ExcelStreamHash(stream, token);
    }

    /// <summary>
    /// Hashes from the stream's current position in 64 KiB chunks with SHA-256 and returns the
    /// digest as upper-case hex, checking cancellation after each chunk.
    /// </summary>
    private static string ExcelStreamHash(Stream stream, CancellationToken token)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] buffer = new byte[64 * 1024];
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            token.ThrowIfCancellationRequested();
            hash.AppendData(buffer, 0, read);
        }
        token.ThrowIfCancellationRequested();
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>
    /// Applies cell edits on a temporary copy of the workbook and swaps it in only after the
    /// original is confirmed unchanged; an empty edit list returns before any file is created.
    /// </summary>
    private static void SaveExcelChanges(string path, string sourceHash, ExcelSheetIdentity sheet,
        IReadOnlyList<ExcelCellEdit> edits, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (edits.Count == 0) return;
        string temporaryPath = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.Copy(path, temporaryPath);
            // The copy must still carry the snapshot hash, which also covers a change to the
            // original that happened before the copy was made.
            if (ExcelFileHash(temporaryPath, cancellationToken) != sourceHash)
                throw new InvalidOperationException("Excel changed before saving.");
            using (var document = SpreadsheetDocument.Open(temporaryPath, true,
                new OpenSettings { AutoSave = false }))
            {
                var workbookPart = document.WorkbookPart!;
                var workbook = workbookPart.Workbook
                    ?? throw new InvalidOperationException("Excel workbook content was not found.");
                var worksheetPart = ExcelWorksheet(workbookPart, sheet);
                var worksheet = worksheetPart.Worksheet
                    ?? throw new InvalidOperationException("Excel worksheet content was not found.");
                // A worksheet without sheet data gets an empty one so rows can be created in it.
                var sheetData = worksheet.GetFirstChild<SheetData>() ?? worksheet.AppendChild(new SheetData());
                bool sharedStringsChanged = false;
                foreach (var edit in edits)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    int rowNumber = ExcelWindowRange.Address(edit.Reference).Row;
                    var cell = GetOrCreateCell(GetOrCreateRow(sheetData, (uint)rowNumber), edit.Reference);
                    // The previous value type is read before the cell is cleared, because it
                    // decides how the new literal is stored.
                    var existingValueType = cell.DataType?.Value;
                    // Clearing formula, inline string, value and type first means no leftover from
                    // the previous content is mixed with the new one.
                    cell.CellFormula = null;
                    cell.InlineString = null;
                    cell.CellValue = null;
                    cell.DataType = null;
                    if (edit.Kind == ExcelCellEditKind.Formula)
                        cell.CellFormula = new CellFormula(edit.Value);
                    else if (existingValueType == CellValues.InlineString)
                    {
                        cell.DataType = CellValues.InlineString;
                        cell.InlineString = new InlineString(new SpreadsheetText(edit.Value)
                        {
                            Space = SpaceProcessingModeValues.Preserve
                        });
                    }
                    else if (existingValueType == CellValues.SharedString)
                    {
                        // Reuses an existing plain shared string with the same text when there is
                        // one; otherwise appends a new item. Example: in a table of 3 items with
                        // no match, the loop ends with index 3, which is where the new item lands.
                        var table = workbookPart.SharedStringTablePart?.SharedStringTable;
                        if (table == null) throw new InvalidOperationException("Excel shared strings were not found.");
                        int index = 0; bool found = false;
                        foreach (var item in table.Elements<SharedStringItem>())
                        {
                            // Items with rich-text runs have more than one child and are never
                            // matched, but they are still counted so the index stays aligned with
                            // the table.
                            if (item.ChildElements.Count == 1 && item.GetFirstChild<SpreadsheetText>()?.Text == edit.Value)
                            { found = true; break; }
                            index++;
                        }
                        if (!found)
                        {
                            var item = new SharedStringItem(new SpreadsheetText(edit.Value)
                            {
                                Space = SpaceProcessingModeValues.Preserve
                            });
                            var extensions = table.GetFirstChild<ExtensionList>();
                            // The new item goes before an extension list when there is one,
                            // keeping that list last in the table.
                            if (extensions == null) table.AppendChild(item); else table.InsertBefore(item, extensions);
                            // The unique count is raised only when the table already declares one.
                            if (table.UniqueCount != null) table.UniqueCount = table.UniqueCount.Value + 1;
                            sharedStringsChanged = true;
                        }
                        cell.DataType = CellValues.SharedString;
                        cell.CellValue = new CellValue(index.ToString(CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        // A cell previously typed as a string stays a string; otherwise "12.5",
                        // "-3" and "1e3" become numbers, while "1,000" (no thousands separators
                        // allowed) and values that parse as infinite stay strings.
                        bool numeric = existingValueType != CellValues.String &&
                            double.TryParse(edit.Value, NumberStyles.AllowLeadingSign |
                                NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent,
                                CultureInfo.InvariantCulture, out double number) && double.IsFinite(number);
                        cell.DataType = numeric ? CellValues.Number : CellValues.String;
                        cell.CellValue = new CellValue(edit.Value);
                    }
                    // Widens the sheet's stated used range so a cell written outside it is still
                    // covered.
                    ExtendExcelDimension(worksheet, edit.Reference);
                }
                // Flags full recalculation on load and on save, so values that depend on the
                // edited cells are not left showing their old cached results.
                var calculationProperties = workbook.CalculationProperties ??= new CalculationProperties();
                calculationProperties.FullCalculationOnLoad = true;
                calculationProperties.ForceFullCalculation = true;
                calculationProperties.CalculationOnSave = true;
                // The worksheet, the shared strings when changed, and the workbook are saved
                // explicitly because the copy was opened with AutoSave off.
                worksheetPart.Worksheet!.Save();
                if (sharedStringsChanged)
                    workbookPart.SharedStringTablePart!.SharedStringTable!.Save();
                workbook.Save();
            }
            if (ExcelFileHash(path, cancellationToken) != sourceHash)
                throw new InvalidOperationException("Excel changed before saving.");
            cancellationToken.ThrowIfCancellationRequested();
            File.Replace(temporaryPath, path, null);
        }
        finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
    }

    /// <summary>
    /// Widens the dimension range to include the given cell. Example: "A1:C5" with "E2" becomes
    /// "A1:E5", and a single-cell dimension "B2" with "A4" becomes "A2:B4".
    /// </summary>
    private static void ExtendExcelDimension(Worksheet worksheet, string reference)
    {
        var dimension = worksheet.GetFirstChild<SheetDimension>();
        var value = dimension?.Reference?.Value;
        // A sheet without a dimension element is left without one.
        if (value == null) return;
        string[] bounds = value.Split(':');
        var start = ExcelWindowRange.Address(bounds[0]);
        var end = ExcelWindowRange.Address(bounds[^1]);
        var target = ExcelWindowRange.Address(reference);
        dimension!.Reference = $"{ExcelWindowRange.Reference(Math.Min(start.Row, target.Row), Math.Min(start.Column, target.Column))}:{ExcelWindowRange.Reference(Math.Max(end.Row, target.Row), Math.Max(end.Column, target.Column))}";
    }

    /// <summary>
    /// Reads at most 24 rows and shapes them into exactly 24 rows of 8 cells: a row ["a", "b"]
    /// gains six empty strings and a row of ten fields keeps its first eight.
    /// </summary>
    private static HybridDocumentEditModel LoadCsv(string path)
    {
        var rows = ReadCsvRows(path, MaxExcelRows);
        while (rows.Count < MaxExcelRows) rows.Add(Array.Empty<string>());
        var loadedRows = rows
            .Select(row => row.Concat(Enumerable.Repeat("", MaxExcelColumns)).Take(MaxExcelColumns).ToArray())
            .ToArray();
        return HybridDocumentEditModel.ForCsv(path, loadedRows);
    }

    /// <summary>
    /// Collects the non-blank text of each of the first 80 slides, in slide-list order, joined with
    /// the platform line break and numbered from 1.
    /// </summary>
    private static HybridDocumentEditModel LoadPowerPoint(string path)
    {
        using var document = PresentationDocument.Open(path, false);
        var slides = GetSlideParts(document)
            .Take(MaxPowerPointSlides)
            .Select((slidePart, index) =>
            {
                var slide = slidePart.Slide
                    ?? throw new InvalidOperationException("PowerPoint slide content was not found.");
                string content = string.Join(Environment.NewLine,
                    slide.Descendants<A.Text>().Select(textNode => textNode.Text).Where(value => !string.IsNullOrWhiteSpace(value)));
                return new HybridPowerPointSlideText(index + 1, content);
            })
            .ToArray();
        return HybridDocumentEditModel.ForPowerPoint(path, slides);
    }

    /// <summary>
    /// Inline strings return their text, shared strings are looked up by index, and every other
    /// type returns the stored value as written; a missing cell, an empty value, or an index that
    /// is invalid or past the table's end all yield an empty string.
    /// </summary>
    private static string ReadCellText(WorkbookPart workbookPart, OpenXmlCell? cell)
    {
        if (cell?.DataType?.Value == CellValues.InlineString)
            return cell.InlineString?.InnerText ?? "";
        var value = cell?.CellValue?.InnerText;
        if (string.IsNullOrWhiteSpace(value)) return "";
        if (cell?.DataType?.Value == CellValues.SharedString)
        {
            var items = workbookPart.SharedStringTablePart?.SharedStringTable?.Elements<SharedStringItem>();
            return int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var index) && index >= 0
                ? items?.ElementAtOrDefault(index)?.InnerText ?? ""
                : "";
        }
        return value;
    }

    /// <summary>
    /// Slide parts come in the order of the presentation's slide id list; ids without a
    /// relationship are skipped, and a presentation without a slide list throws.
    /// </summary>
    private static IReadOnlyList<SlidePart> GetSlideParts(PresentationDocument document)
    {
        var presentationPart = document.PresentationPart
            ?? throw new InvalidOperationException("PowerPoint presentation was not found.");
        return (presentationPart.Presentation ?? throw new InvalidOperationException("PowerPoint content was not found.")).SlideIdList?.Elements<PresentationSlideId>()
            .Select(slideId => slideId.RelationshipId?.Value)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => (SlidePart)presentationPart.GetPartById(id!))
            .ToArray() ?? throw new InvalidOperationException("PowerPoint slides were not found.");
    }

    /// <summary>
    /// Converts a 1-based page number into the page, throwing when it lies outside 1 through the
    /// page count.
    /// </summary>
    private static PdfPage GetPdfPage(PdfDocument document, int pageNumber)
    {
        if (pageNumber < 1 || pageNumber > document.PageCount)
            throw new InvalidOperationException("PDF page number is outside the document.");
        return document.Pages[pageNumber - 1];
    }

    /// <summary>
    /// Applies a reordering to the list of zero-based page indexes, copies the listed pages into a
    /// new document in that order, saves it beside the original and copies it over the original.
    /// Import mode is what lets PdfSharp copy pages into another document.
    /// </summary>
    private static void RebuildPdf(string path, Action<List<int>> reorder)
    {
        string temporaryPath = $"{path}.{Guid.NewGuid():N}.tmp";
        using (var source = PdfReader.Open(path, PdfDocumentOpenMode.Import))
        {
            var pageNumbers = Enumerable.Range(0, source.PageCount).ToList();
            // The callback may throw to reject the change before anything is written, and may list
            // an index more than once to duplicate a page.
            reorder(pageNumbers);
            using var target = new PdfDocument();
            foreach (int pageNumber in pageNumbers)
                target.AddPage(source.Pages[pageNumber]);
            target.Save(temporaryPath);
        }
        File.Copy(temporaryPath, path, true);
        File.Delete(temporaryPath);
    }

    /// <summary>
    /// Reduces any angle to 0 through 359: −90 becomes 270 and 450 becomes 90.
    /// </summary>
    private static int NormalizeRotation(int degrees)
    {
        int normalized = degrees % 360;
        return normalized < 0 ? normalized + 360 : normalized;
    }

    /// <summary>
    /// Clamps both percents to 0 through 100 and scales them to page points from the top-left
    /// corner.
    /// </summary>
    private static XPoint ToPagePoint(PdfPage page, double xPercent, double yPercent)
    {
        return new XPoint(Math.Clamp(xPercent, 0, 100) / 100 * page.Width.Point,
            Math.Clamp(yPercent, 0, 100) / 100 * page.Height.Point);
    }

    /// <summary>
    /// Position percents are clamped to 0 through 100 and size percents to 1 through 100, then the
    /// size is cut to the space left on the page but never below 8 points.
    /// </summary>
    private static XRect ToPageRect(PdfPage page, double xPercent, double yPercent, double widthPercent, double heightPercent)
    {
        double x = Math.Clamp(xPercent, 0, 100) / 100 * page.Width.Point;
        double y = Math.Clamp(yPercent, 0, 100) / 100 * page.Height.Point;
        double width = Math.Clamp(widthPercent, 1, 100) / 100 * page.Width.Point;
        double height = Math.Clamp(heightPercent, 1, 100) / 100 * page.Height.Point;
        // Example: on a 612-point-wide page, x at 90 percent is 550.8 and a 50 percent width of
        // 306 is cut to 61.2; at x = 100 percent the width becomes 8 and runs past the edge.
        return new XRect(x, y, Math.Min(width, Math.Max(8, page.Width.Point - x)), Math.Min(height, Math.Max(8, page.Height.Point - y)));
    }

    private static void DrawPdfFooter(PdfPage page, string text, bool alignRight = false)
    {
        using var graphics = XGraphics.FromPdfPage(page);
        var font = new XFont("Helvetica", 9, XFontStyleEx.Regular);
        var brush = new XSolidBrush(XColor.FromArgb(230, 52, 64, 84));
        double y = Math.Max(20, page.Height.Point - 28.0);
        const double x = 36.0;
        // Example: on a 612 by 792 page the text box starts at y = 764 and is 540 points wide; the
        // width never drops below 80.
        double width = Math.Max(80, page.Width.Point - x * 2);
        graphics.DrawString(text, font, brush, new XRect(x, y, width, 14), alignRight ? XStringFormats.TopRight : XStringFormats.TopLeft);
    }

    /// <summary>
    /// Parses the file with CsvHelper without headers, keeping blank lines and untrimmed fields,
    /// and stops after maximumRows when a limit is given; a missing file yields no rows.
    /// </summary>
    private static List<IReadOnlyList<string>> ReadCsvRows(string path, int? maximumRows = null)
    {
        var rows = new List<IReadOnlyList<string>>();
        if (!File.Exists(path)) return rows;
        // A byte order mark, when present, overrides the UTF-8 default.
        using var streamReader = new StreamReader(path, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        var configuration = new CsvConfiguration(CultureInfo.InvariantCulture)
        {
            HasHeaderRecord = false,
            IgnoreBlankLines = false,
            TrimOptions = TrimOptions.None
        };
        using var parser = new CsvParser(streamReader, configuration);
        while ((maximumRows == null || rows.Count < maximumRows.Value) && parser.Read())
            rows.Add(parser.Record?.ToArray() ?? Array.Empty<string>());
        return rows;
    }

    /// <summary>
    /// Quotes a field only when it contains a quote, comma, CR or LF, doubling each inner quote:
    /// a"b becomes "a""b" and plain fields pass through unchanged.
    /// </summary>
    private static string EscapeCsv(string value)
    {
        value ??= "";
        return value.Contains('"') || value.Contains(',') || value.Contains('\n') || value.Contains('\r') ? "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"" : value;
    }

    /// <summary>
    /// Keeps only text found inside braces, drops control words with their numeric parameter and
    /// one following space, and keeps escaped backslashes and braces. Example: {\rtf1 Hello \b
    /// world\b0} yields "Hello world".
    /// </summary>
    private static string StripRtf(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        var builder = new StringBuilder();
        int brace = 0;
        for (int i = 0; i < raw.Length; i++)
        {
            char c = raw[i];
            // The brace depth never goes below 0, so a stray closing brace does not hide the text
            // that follows it.
            if (c == '{') brace++;
            else if (c == '}') brace = Math.Max(0, brace - 1);
            else if (c == '\\')
            {
                // An escaped backslash or brace is added to the output as a literal character,
                // with the escaping backslash skipped.
                if (i + 1 < raw.Length && (raw[i + 1] == '\\' || raw[i + 1] == '{' || raw[i + 1] == '}')) { builder.Append(raw[++i]); continue; }
                while (i + 1 < raw.Length && char.IsLetter(raw[i + 1])) i++;
                while (i + 1 < raw.Length && (char.IsDigit(raw[i + 1]) || raw[i + 1] == '-')) i++;
                // The single space that ends a control word belongs to the control word, so it is
                // consumed rather than copied.
                if (i + 1 < raw.Length && raw[i + 1] == ' ') i++;
            }
            else if (brace > 0 && !char.IsControl(c)) builder.Append(c);
        }
        return builder.ToString().Trim();
    }

    private static string ToRtf(string text)
    {
        var builder = new StringBuilder();
        foreach (char character in text)
            builder.Append(character switch { '\\' => "\\\\", '{' => "\\{", '}' => "\\}", '\n' => "\\par ", '\r' => "", _ => character > 127 ? $"\\u{Convert.ToInt32(character)}?" : (object)character });
        return "{\\rtf1\\ansi\\deff0 " + builder + "}";
    }

    /// <summary>
    /// Finds a row by its index or, when the row has no index, by the row number in its cells'
    /// addresses, and gives a found row a missing index; otherwise inserts a new row before the
    /// first row with a higher index. Example: with rows 1 and 3 present, row 2 goes between them.
    /// </summary>
    private static OpenXmlRow GetOrCreateRow(SheetData sheetData, uint rowNumber)
    {
        var row = sheetData.Elements<OpenXmlRow>().FirstOrDefault(candidate =>
            candidate.RowIndex?.Value == rowNumber ||
            candidate.Elements<OpenXmlCell>().Any(cell => CellRowIndex(cell.CellReference?.Value) == rowNumber));
        if (row != null)
        {
            row.RowIndex ??= rowNumber;
            return row;
        }

        row = new OpenXmlRow { RowIndex = rowNumber };
        var insertionPoint = sheetData.Elements<OpenXmlRow>()
            .FirstOrDefault(candidate => (candidate.RowIndex?.Value ?? 0) > rowNumber);
        if (insertionPoint == null) sheetData.AppendChild(row);
        else sheetData.InsertBefore(row, insertionPoint);
        return row;
    }

    /// <summary>
    /// Returns the row's cell with the given address, ignoring letter case, or inserts a new cell
    /// before the first cell with a higher column. Example: with A5 and C5 present, B5 lands
    /// between them.
    /// </summary>
    private static OpenXmlCell GetOrCreateCell(OpenXmlRow row, string cellReference)
    {
        var existing = row.Elements<OpenXmlCell>().FirstOrDefault(candidate =>
            string.Equals(candidate.CellReference?.Value, cellReference, StringComparison.OrdinalIgnoreCase));
        if (existing != null) return existing;

        var created = new OpenXmlCell { CellReference = cellReference };
        int columnNumber = ExcelWindowRange.Address(cellReference).Column;
        var insertionPoint = row.Elements<OpenXmlCell>()
            .FirstOrDefault(candidate => ExcelWindowRange.Address(candidate.CellReference!.Value!).Column > columnNumber);
        if (insertionPoint == null)
        {
            row.AppendChild(created);
        }
        else
        {
            row.InsertBefore(created, insertionPoint);
        }
        return created;
    }

    private static string ColumnName(int index)
    {
        string result = "";
        while (index > 0)
        {
            int value = (index - 1) % 26;
            char letter = Convert.ToChar(65 + value);
            result = letter + result;
            index = (index - value) / 26;
        }
        return result;
    }
    /// <summary>
    /// Keeps only the digits of an address, so "AB12" gives 12; an address without digits, or a
    /// null or blank one, gives null.
    /// </summary>
    private static uint? CellRowIndex(string? cellReference)
    {
        if (string.IsNullOrWhiteSpace(cellReference)) return null;
        return uint.TryParse(new string(cellReference.Where(char.IsDigit).ToArray()), out uint rowIndex)
            ? rowIndex
            : null;
    }
}
