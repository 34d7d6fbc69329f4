using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using DocumentFormat.OpenXml.Wordprocessing;

namespace LANBEVIA.App.Services;

/// <summary>The Word window load/save pair WordEditorSession works through (HybridDocumentEditorService implements it).</summary>
public interface IWordEditorService
{
    Task<WordEditorWindow> LoadWordWindowAsync(string path, int start = 1, CancellationToken cancellationToken = default);

    Task SaveWordWindowAsync(string path, WordEditorWindow source, IReadOnlyList<WordRunEdit> edits,
        string? appendedParagraph = null, CancellationToken cancellationToken = default);
}

public enum HybridDocumentEditKind { Unsupported, Pdf, Word, Excel, PlainText, Rtf, Csv, PowerPoint }

public enum WordUnsavedChoice { Cancel, Save, Discard }

public enum ExcelUnsavedChoice { Cancel, Save, Discard }

/// <summary>Literal is the default, which the service refuses for a formula cell.</summary>
public enum ExcelCellEditKind { Literal, Formula, ReplaceFormulaWithLiteral }

public static class ExcelInputContract
{
    /// <summary>A cell whose text reads as a number gets the numeric keyboard.</summary>
    public static bool IsNumeric(string? text) =>
        !string.IsNullOrWhiteSpace(text) && double.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out _);
}

/// <summary>
/// How Word paragraphs are described, checked and changed: a paragraph's runs are its w:r
/// descendants in document order; only plain-text runs outside fields can be edited.
/// </summary>
public static class WordTextPolicy
{
    public static void ValidateText(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        for (int i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (char.IsControl(c) && c != '\t')
                throw new ArgumentException("Word text cannot contain line breaks or control characters.", nameof(text));
            if (char.IsHighSurrogate(c) ? i + 1 >= text.Length || !char.IsLowSurrogate(text[++i]) : char.IsLowSurrogate(c))
                throw new ArgumentException("Word text contains an invalid character.", nameof(text));
        }
    }

    /// <summary>Paragraphs holding a field or lying inside a complex field that spans paragraphs.</summary>
    public static HashSet<Paragraph> UnsafeFieldParagraphs(Body body, CancellationToken cancellationToken)
    {
        var unsafeParagraphs = new HashSet<Paragraph>(ReferenceEqualityComparer.Instance);
        int depth = 0;
        foreach (var paragraph in body.Descendants<Paragraph>())
        {
            cancellationToken.ThrowIfCancellationRequested();
            bool inField = depth > 0 || paragraph.Descendants<SimpleField>().Any() || paragraph.Descendants<FieldCode>().Any();
            foreach (var fieldChar in paragraph.Descendants<FieldChar>())
            {
                inField = true;
                var type = fieldChar.FieldCharType?.Value;
                if (type == FieldCharValues.Begin) depth++;
                else if (type == FieldCharValues.End) depth = Math.Max(0, depth - 1);
            }
            if (inField) unsafeParagraphs.Add(paragraph);
        }
        return unsafeParagraphs;
    }

    public static WordParagraphBlock Describe(Paragraph paragraph, int number, bool isFieldParagraph)
    {
        var runs = paragraph.Descendants<Run>().Select((run, index) => new WordTextRun(
            index, string.Concat(run.Elements<Text>().Select(t => t.Text)), run.OuterXml,
            run.Ancestors<Hyperlink>().Any())).ToArray();
        // A run holding anything besides its properties and text (a tab, break, drawing or field
        // part) would lose it on replacement, so such paragraphs stay read-only.
        bool plainRuns = paragraph.Descendants<Run>().All(run => run.ChildElements.All(child => child is RunProperties or Text));
        bool canEdit = !isFieldParagraph && runs.Length > 0 && runs.Length <= WordEditorWindow.RunLimit && plainRuns;
        var sourceXml = paragraph.OuterXml;
        var id = "p" + number.ToString(CultureInfo.InvariantCulture) + "-" +
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sourceXml)))[..12].ToLowerInvariant();
        return new WordParagraphBlock(id, number, paragraph.InnerText, sourceXml, canEdit, runs);
    }

    public static void ReplaceRun(Paragraph paragraph, int runIndex, string text)
    {
        var runs = paragraph.Descendants<Run>().ToArray();
        if (runIndex < 0 || runIndex >= runs.Length) throw new ArgumentException("Invalid text run.", nameof(runIndex));
        var run = runs[runIndex];
        var texts = run.Elements<Text>().ToArray();
        var first = texts.FirstOrDefault() ?? run.AppendChild(new Text());
        first.Text = text;
        first.Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve;
        foreach (var extra in texts.Skip(1)) extra.Remove();
    }

    public static void AppendParagraph(Body body, string text)
    {
        var paragraph = new Paragraph(new Run(new Text(text) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve }));
        // The body's closing section properties must stay the last child.
        if (body.LastChild is SectionProperties section) body.InsertBefore(paragraph, section);
        else body.AppendChild(paragraph);
    }
}
