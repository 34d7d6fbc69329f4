/*
 * Works out which layout fields one signature confirmation fills, so callers can ask whether a
 * given field belongs to it. A stored binding list wins; otherwise the set is inferred around the
 * confirmation's own field, its recurring day and its page.
 */
using LANBEVIA.Core.Models;

namespace LANBEVIA.Core.Services;

public static class SignatureFieldCoverage
{
    public static bool Covers(LANBEVIADocument document, SignatureConfirmation confirmation, Guid areaId) => Areas(document, confirmation).Any(area => area.Id == areaId);
    public static IEnumerable<SignatureArea> Areas(LANBEVIADocument document, SignatureConfirmation confirmation)
    {
        // A stored binding replaces all inference below; only existing areas whose ids are listed
        // come back.
        if (document.ConfirmationAreaBindings.TryGetValue(confirmation.Id, out var explicitIds)) return document.Areas.Where(area => explicitIds.Contains(area.Id));
        var selected = document.Areas.FirstOrDefault(area => area.Id == confirmation.AreaId); if (selected is null) return [];
        // With recurrence on, the day group is the recurring group holding the selected field, or
        // that field alone when it is a single per-day field.
        var dayGroup = document.RecurrenceEnabled ? document.RecurrenceDayAreaGroups.Values.FirstOrDefault(ids => ids.Contains(selected.Id)) : null;
        dayGroup ??= document.RecurrenceEnabled && document.RecurrenceDayAreaIds.Values.Contains(selected.Id) ? [selected.Id] : null;
        // Fields tied to any day are hidden unless they are in this day group; undated fields stay
        // visible.
        var mapped = document.RecurrenceDayAreaGroups.Values.SelectMany(ids => ids).Concat(document.RecurrenceDayAreaIds.Values).ToHashSet();
        var fields = document.Areas.Where(area => dayGroup is null || !mapped.Contains(area.Id) || dayGroup.Contains(area.Id)).ToArray();
        var signatures = fields.Where(area => area.Kind is SignatureAreaKind.Signature && area.PageNumber == selected.PageNumber).ToArray();
        // Two or more signatures on the page with a non-signature selection leave the signer's box
        // null.
        var signerArea = selected.Kind is SignatureAreaKind.Signature ? selected : signatures.Length == 1 && !string.IsNullOrWhiteSpace(confirmation.SignatureImageBase64) ? signatures[0] : null;
        var hasValues = !string.IsNullOrWhiteSpace(confirmation.SignerName) || !string.IsNullOrWhiteSpace(confirmation.SignatureImageBase64) || !string.IsNullOrWhiteSpace(confirmation.DateText) || !string.IsNullOrWhiteSpace(confirmation.DisplayText);
        // Name, date and text fields join only when some value was captured, and only if the page
        // has no signature or their nearest signature, ties broken by id, is the signer's box.
        return fields.Where(area => area.Id == selected.Id || signerArea?.Id == area.Id || (area.Kind is SignatureAreaKind.Done && confirmation.CheckedAreaIds.Contains(area.Id)) || (hasValues && area.PageNumber == selected.PageNumber && area.Kind is SignatureAreaKind.Name or SignatureAreaKind.Date or SignatureAreaKind.Text && (signatures.Length == 0 || signerArea is not null && signatures.OrderBy(signature => Distance(area, signature)).ThenBy(signature => signature.Id).First().Id == signerArea.Id)));
    }
    /// <summary>
    /// Squared distance between centres, enough for ordering; centres (10,10) and (13,14) give
    /// 9+16=25.
    /// </summary>
    private static double Distance(SignatureArea field, SignatureArea signature)
    {
        var dx = field.X + field.Width / 2 - signature.X - signature.Width / 2;
        var dy = field.Y + field.Height / 2 - signature.Y - signature.Height / 2;
        return dx * dx + dy * dy;
    }
}
