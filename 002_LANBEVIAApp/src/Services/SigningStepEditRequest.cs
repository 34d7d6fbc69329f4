/*
 * Carries a document id with a signature field's current and proposed areas.
 */
namespace LANBEVIA.App.Services;

public sealed record SigningStepEditRequest(
    Guid DocumentId,
    LANBEVIA.Core.Models.SignatureArea OriginalField,
    LANBEVIA.Core.Models.SignatureArea ProposedField);
