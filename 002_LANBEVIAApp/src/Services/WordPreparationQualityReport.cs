/*
 * Gathers quality evidence about a prepared Word document and its PDF: per-page, per-section and
 * per-issue records, plus counts collected from the source. WordPreparationSourceEvidence is a
 * mutable accumulator whose contents the report constructor snapshots into read-only arrays,
 * together with the two hashes and the page and issue sequences. An approval then captures the
 * preparation's review identity, both hashes and the report's page count.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LANBEVIA.App.Services;

public sealed record WordPreparationQualityIssue(
    WordPreparationIssueKind Kind,
    WordPreparationEvidence Evidence,
    string SourcePart,
    string Reference,
    string Detail,
    int? PageNumber = null,
    string? Measurement = null);

public sealed record WordPreparationPageEvidence(
    int Number,
    double WidthPoints,
    double HeightPoints,
    IReadOnlyList<string> Fonts,
    int ImageCount);

public sealed record WordPreparationSectionEvidence(
    int Number,
    double WidthPoints,
    double HeightPoints,
    double PrintableWidthPoints,
    bool Landscape);

public sealed class WordPreparationQualityReport
{
    public string SourceSha256 { get; }
    public string PdfSha256 { get; }
    public IReadOnlyList<string> ReferencedFonts { get; }
    public IReadOnlyList<WordPreparationSectionEvidence> Sections { get; }
    public IReadOnlyList<WordPreparationPageEvidence> Pages { get; }
    public IReadOnlyList<WordPreparationQualityIssue> Issues { get; }
    public int? CachedWordPageCount { get; }
    public int ExplicitPageBreakCount { get; }
    public int EmbeddedImageReferenceCount { get; }
    public int TableCount { get; }
    /// <summary>
    /// Fixed values that do not depend on the evidence: review is always required, and clipping is
    /// never reported as proven.
    /// </summary>
    public bool RequiresCustomerReview => true;
    public bool HasProvenClipping => false;

    internal WordPreparationQualityReport(
        string sourceHash,
        string pdfHash,
        WordPreparationSourceEvidence source,
        IEnumerable<WordPreparationPageEvidence> pages,
        IEnumerable<WordPreparationQualityIssue> issues)
    {
        SourceSha256 = sourceHash;
        PdfSha256 = pdfHash;
        // Only the font names (dictionary keys) are kept, ordered ignoring case, so keys "calibri"
        // and "Arial" become ["Arial", "calibri"].
        ReferencedFonts = Array.AsReadOnly((source.Fonts.Keys
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToArray()));
        // ToArray enumerates each input once, so later additions to the source lists do not change
        // the report.
        Sections = Array.AsReadOnly((source.Sections.ToArray()));
        Pages = Array.AsReadOnly(pages.ToArray());
        // Issues come only from the issues argument; source.Issues is not read here.
        Issues = Array.AsReadOnly(issues.ToArray());
        CachedWordPageCount = source.CachedPageCount;
        ExplicitPageBreakCount = source.PageBreaks;
        EmbeddedImageReferenceCount = source.ImageReferences;
        TableCount = source.TableCount;
    }
}

internal sealed class WordPreparationSourceEvidence
{
    /// <summary>
    /// With the case-insensitive comparer, "Arial" and "ARIAL" share one entry.
    /// </summary>
    public Dictionary<string, string> Fonts { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<WordPreparationSectionEvidence> Sections { get; } = [];
    public List<WordPreparationQualityIssue> Issues { get; } = [];
    public List<WordPreparationFontRunEvidence> FontRuns { get; } = [];
    public int? CachedPageCount { get; set; }
    public int PageBreaks { get; set; }
    public int ImageReferences { get; set; }
    public int TableCount { get; set; }
}

internal sealed record WordPreparationFontRunEvidence(
    string SourcePart,
    string Font,
    string Text);

public sealed class WordPreparationApproval
{
    internal Guid PreparationIdentity { get; }
    public string PdfSha256 { get; }
    public string SourceSha256 { get; }
    public int ReviewedPageCount { get; }

    internal WordPreparationApproval(PreparedWordDocument prepared)
    {
        PreparationIdentity = prepared.ReviewIdentity;
        PdfSha256 = prepared.QualityReport.PdfSha256;
        SourceSha256 = prepared.QualityReport.SourceSha256;
        // The page count is fixed when the approval is created, from the report's Pages at that
        // moment.
        ReviewedPageCount = prepared.QualityReport.Pages.Count;
    }
}
