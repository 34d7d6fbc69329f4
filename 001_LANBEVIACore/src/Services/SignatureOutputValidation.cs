/*
 * Checks, before a signed PDF is read or written, that every confirmation still points at fields
 * present in the layout, and throws at the first mismatch instead of returning a result.
 */
using LANBEVIA.Core.Models;

namespace LANBEVIA.Core.Services;

internal static class SignatureOutputValidation
{
    /// <summary>Requires every signer-owned field to remain inside the PDF being read or written.</summary>
    public static void Validate(LANBEVIADocument document, IEnumerable<SignatureConfirmation> confirmations, int? pageCount = null)
    {
        // Ids must be unique, since every later lookup goes through this map.
        var fields = new Dictionary<Guid, SignatureArea>();
        foreach (var area in document.Areas)
        {
            if (!fields.TryAdd(area.Id, area)) throw new InvalidOperationException("The document has duplicate field identifiers. Restore the signed layout before exporting.");
        }
        foreach (var confirmation in confirmations)
        {
            // A stored binding must still include the confirmation's own field, and each bound id
            // must exist.
            if (document.ConfirmationAreaBindings.TryGetValue(confirmation.Id, out var boundIds) && (!boundIds.Contains(confirmation.AreaId) || boundIds.Any(id => !fields.ContainsKey(id)))) throw new InvalidOperationException("A captured recurring field assignment is missing or changed.");
            if (!fields.ContainsKey(confirmation.AreaId)) throw new InvalidOperationException("A saved signature field is missing. Restore the signed layout before exporting.");
            foreach (var id in confirmation.CheckedAreaIds)
            {
                // Checked ids must name existing Done fields.
                if (!fields.TryGetValue(id, out var area) || area.Kind is not SignatureAreaKind.Done) throw new InvalidOperationException("A saved checkmark field is missing or changed. Restore the signed layout before exporting.");
            }
            var covered = SignatureFieldCoverage.Areas(document, confirmation).ToArray();
            // A checkmark outside the confirmation's covered set belongs to another day.
            if (confirmation.CheckedAreaIds.Any(id => covered.All(area => area.Id != id))) throw new InvalidOperationException("A saved checkmark does not belong to this signing day. Restore the signed layout before exporting.");
            // A null page count skips this range check.
            if (pageCount is not null && covered.Any(area => area.PageNumber < 1 || area.PageNumber > pageCount)) throw new InvalidOperationException("A saved field refers to a page that is not in this PDF.");
        }
    }
}
