namespace LANBEVIA.App.Services;

/// <summary>What a Word preparation issue is about; WordPreparationText.Issue words each kind.</summary>
public enum WordPreparationIssueKind
{
    FontUnavailable,
    FontNotObserved,
    FontSubstitutionEvidence,
    EmbeddedImageRelationshipBroken,
    EmbeddedImageTargetMissing,
    CachedPageCountMismatch,
    ExplicitPageBreakRisk,
    TableWidthRisk,
    TableLayoutRisk,
    LandscapeSection,
    PageSizeNotObserved,
    ThemeFontUnresolved,
    ImageCountRisk,
    TextBoundaryRisk,
    LayoutReviewRequired
}

/// <summary>How strong an issue's evidence is: a fact read from the source, a measurement of the PDF, or a heuristic.</summary>
public enum WordPreparationEvidence
{
    SourceFact,
    MeasuredOutput,
    HeuristicWarning
}
