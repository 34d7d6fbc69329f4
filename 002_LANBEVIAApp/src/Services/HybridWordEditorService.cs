/*
 * Carries what a hybrid editor needs to open one file: its kind, file name, a subtitle, and the
 * content for that format. Each factory fills only the fields its format uses and gives empty
 * strings or empty arrays for the rest, so consumers can read any field without null checks. Plain
 * text and RTF use TextContent, Word uses WordParagraphs, Excel and CSV share ExcelRows and
 * ExcelSheetName, and PowerPoint uses PowerPointSlides.
 */
namespace LANBEVIA.App.Services;

public sealed record HybridDocumentEditModel(
    HybridDocumentEditKind Kind,
    string FileName,
    string Subtitle,
    string TextContent,
    IReadOnlyList<string> WordParagraphs,
    IReadOnlyList<IReadOnlyList<string>> ExcelRows,
    string ExcelSheetName,
    IReadOnlyList<HybridPowerPointSlideText> PowerPointSlides)
{
    /// <summary>
    /// None of the factories set these windows, so they stay null unless a caller sets them in an
    /// object initializer or a with expression.
    /// </summary>
    public ExcelEditorWindow? ExcelWindow { get; init; }

    public WordEditorWindow? WordWindow { get; init; }

    public static HybridDocumentEditModel ForPdf(string path)
        => new(HybridDocumentEditKind.Pdf, Path.GetFileName(path), "PDF text overlay editor", "", Array.Empty<string>(), Array.Empty<IReadOnlyList<string>>(), "", Array.Empty<HybridPowerPointSlideText>());

    public static HybridDocumentEditModel ForWord(string path, IReadOnlyList<string> paragraphs)
        => new(HybridDocumentEditKind.Word, Path.GetFileName(path), "Word paragraph editor", "", paragraphs, Array.Empty<IReadOnlyList<string>>(), "", Array.Empty<HybridPowerPointSlideText>());

    /// <summary>
    /// The sheet name goes into both the subtitle and ExcelSheetName; for example, "Sheet1" gives
    /// the subtitle "Excel editor - Sheet1".
    /// </summary>
    public static HybridDocumentEditModel ForExcel(string path, string sheetName, IReadOnlyList<IReadOnlyList<string>> rows)
        => new(HybridDocumentEditKind.Excel, Path.GetFileName(path), "Excel editor - " + sheetName, "", Array.Empty<string>(), rows, sheetName, Array.Empty<HybridPowerPointSlideText>());

    public static HybridDocumentEditModel ForPlainText(string path, string subtitle, string text)
        => new(HybridDocumentEditKind.PlainText, Path.GetFileName(path), subtitle, text, Array.Empty<string>(), Array.Empty<IReadOnlyList<string>>(), "", Array.Empty<HybridPowerPointSlideText>());

    public static HybridDocumentEditModel ForRtf(string path, string text)
        => new(HybridDocumentEditKind.Rtf, Path.GetFileName(path), "RTF text editor", text, Array.Empty<string>(), Array.Empty<IReadOnlyList<string>>(), "", Array.Empty<HybridPowerPointSlideText>());

    /// <summary>
    /// CSV rows use the same ExcelRows shape as Excel and get the fixed sheet name "CSV".
    /// </summary>
    public static HybridDocumentEditModel ForCsv(string path, IReadOnlyList<IReadOnlyList<string>> rows)
        => new(HybridDocumentEditKind.Csv, Path.GetFileName(path), "CSV table editor", "", Array.Empty<string>(), rows, "CSV", Array.Empty<HybridPowerPointSlideText>());

    public static HybridDocumentEditModel ForPowerPoint(string path, IReadOnlyList<HybridPowerPointSlideText> slides)
        => new(HybridDocumentEditKind.PowerPoint, Path.GetFileName(path), "PowerPoint slide text editor", "", Array.Empty<string>(), Array.Empty<IReadOnlyList<string>>(), "", slides);

    /// <summary>
    /// The extension is appended as given, so ".xyz" yields "Unsupported format .xyz".
    /// </summary>
    public static HybridDocumentEditModel Unsupported(string path, string extension)
        => new(HybridDocumentEditKind.Unsupported, Path.GetFileName(path), "Unsupported format " + extension, "", Array.Empty<string>(), Array.Empty<IReadOnlyList<string>>(), "", Array.Empty<HybridPowerPointSlideText>());
}

public sealed record HybridPowerPointSlideText(int SlideNumber, string Text);
