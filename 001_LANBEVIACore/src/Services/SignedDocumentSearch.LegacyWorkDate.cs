namespace LANBEVIA.Core.Services;

using LANBEVIA.Core.Models;

public static partial class SignedDocumentSearch
{
    /// <summary>
    /// The scheduled workday of a capture on a recurring document without week outputs, taken from
    /// the capture's own field; null when that field has no unambiguous scheduled date.
    /// </summary>
    private static DateOnly? LegacyWorkDate(LANBEVIADocument document, SignatureConfirmation capture) =>
        LegacyRecurringCaptureDatePolicy.TryScheduledDate(document, capture.AreaId, out var date) ? date : null;
}
