/*
 * Maps file extensions to document formats in a case-insensitive dictionary seeded with PDF, Word
 * and Excel entries; lookups normalize the extension taken from a path before searching.
 */
using LANBEVIA.Core.Models;

namespace LANBEVIA.Core.Storage;

public sealed class DocumentFormatRegistry
{
    private readonly Dictionary<string, DocumentFormat> _formats = new(StringComparer.OrdinalIgnoreCase);

    public DocumentFormatRegistry()
    {
        Register(new DocumentFormat("pdf", "PDF", ".pdf", "application/pdf"));
        Register(new DocumentFormat("word-doc", "Word 97-2003", ".doc", "application/msword"));
        Register(new DocumentFormat("word-docx", "Word", ".docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document"));
        Register(new DocumentFormat("excel-xls", "Excel 97-2003", ".xls", "application/vnd.ms-excel"));
        Register(new DocumentFormat("excel-xlsx", "Excel", ".xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"));
    }

    /// <summary>
    /// Builds a new array sorted by display name on each read, so callers get a snapshot that later
    /// registrations don't change.
    /// </summary>
    public IReadOnlyCollection<DocumentFormat> Formats => _formats.Values
        .OrderBy(static format => format.DisplayName)
        .ToArray();

    public void Register(DocumentFormat format)
    {
        // Assigning through the indexer means a format whose extension is already registered
        // replaces the earlier entry rather than throwing.
        _formats[format.Extension] = format;
    }

    public bool IsSupported(string pathOrExtension)
    {
        // An input with an extension, such as "Report.PDF", yields ".PDF", while one without, such
        // as "pdf", goes to normalization unchanged.
        var extension = Path.HasExtension(pathOrExtension) ? Path.GetExtension(pathOrExtension) : pathOrExtension;
        return _formats.ContainsKey(DocumentFormat.NormalizeExtension(extension));
    }

    public DocumentFormat GetByPath(string path)
    {
        var extension = Path.GetExtension(path);
        var normalized = DocumentFormat.NormalizeExtension(extension);
        if (!_formats.TryGetValue(normalized, out var format))
        {
            throw new NotSupportedException("Unsupported document format: " + extension);
        }

        return format;
    }
}
