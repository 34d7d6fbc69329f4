using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.App.Services;

public sealed record SigningStepPredecessorChoice(
    Guid Id,
    string Caption,
    bool CanSelect = true);

/// <summary>One desktop-session layout metadata edit, independent of XAML presenters.</summary>
public static class SigningStepEditorPolicy
{
    /// <summary>
    /// Returns true whenever evidence cannot be ruled out, including null collections or entries,
    /// so callers refuse the edit rather than risk losing a signature.
    /// </summary>
    public static bool HasCapturedEvidence(
        LANBEVIADocument document,
        Guid fieldId,
        IEnumerable<Guid>? capturedFieldIds = null)
    {
        ArgumentNullException.ThrowIfNull(document);

        /*
          Fail closed. Field coverage, immutable confirmation ids, and time evidence are
          independent source facts. A malformed/incomplete document must not hide one while a
          test seam leaves another empty.
        */
        if (capturedFieldIds != null && capturedFieldIds.Contains(fieldId)) return true;
        // Missing confirmation data counts as evidence, not as absence of it.
        if (document.Confirmations == null || document.ConfirmationAreaBindings == null) return true;
        foreach (var confirmation in document.Confirmations)
        {
            if (confirmation == null || confirmation.CheckedAreaIds == null) return true;
            if (confirmation.AreaId == fieldId ||
                confirmation.CheckedAreaIds.Contains(fieldId)) return true;
            if (document.ConfirmationAreaBindings.TryGetValue(confirmation.Id, out var bindings) &&
                (bindings == null || bindings.Contains(fieldId))) return true;
            /*
             * A null or empty binding entry selects every declaration of that checkbox key. The
             * JSON format expresses an explicit zero-area key as null, never empty, so both are
             * conservatively every declaration. Use Core's ordered identity-aware coverage rule,
             * not an id-only search, and do not add bindings/ids solely for evidence detection.
             */
            if (SignatureFieldCoverage.Covers(document, confirmation, fieldId)) return true;
            /* Nonempty document bindings remain authoritative even if a list is stale/invalid. */
        }
        // Reached only when every confirmation was readable and none touches the field; an empty
        // confirmation list also ends here.
        return false;
    }

    public static LANBEVIADocument Apply(
        LANBEVIADocument document,
        SigningStepEditRequest request,
        IEnumerable<Guid>? capturedFieldIds = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(request);
        if (request.OriginalField is null || request.ProposedField is null)
            throw new ArgumentException("A selected field is required.", nameof(request));
        // Taking two is enough to tell "exactly one" from a duplicate id, which is treated as a
        // conflict rather than editing the first match.
        var originals = document.Areas.Where(area => area.Id == request.OriginalField.Id).Take(2).ToArray();
        // Record equality against the caller's copy detects any concurrent change to the field or
        // a different document, so stale edits fail instead of overwriting.
        if (request.DocumentId != document.Id || originals.Length != 1 ||
            originals[0] != request.OriginalField)
            throw new StoreConflictException(
                "The selected field changed. Reload it before saving.");
        var original = originals[0];
        if (original.Kind != SignatureAreaKind.Signature &&
            original.Kind != SignatureAreaKind.Done) throw new ArgumentException(
            "Only selected signature/checkmark role metadata can be edited.", nameof(request));
        // Overwriting the three editable members with the originals and comparing proves every
        // other member is unchanged; any other difference rejects the request.
        if (request.ProposedField with
            {
                Role = original.Role,
                PredecessorAreaIds = original.PredecessorAreaIds,
                RequireDifferentPredecessorName = original.RequireDifferentPredecessorName
            } != original)
            throw new ArgumentException(
                "Only selected signature/checkmark role metadata can be edited.", nameof(request));

        // Locking and captured evidence are checked on the stored field, not the proposal, so a
        // request cannot unlock itself.
        if (original.IsLocked || HasCapturedEvidence(document, original.Id, capturedFieldIds))
            throw new InvalidOperationException("A locked or captured field cannot be changed.");
        // Only the matching area is replaced and order is kept; the input document is never
        // mutated, and callers receive a new record.
        var edited = document with
        {
            Areas = document.Areas
                .Select(area => area.Id == original.Id ? request.ProposedField : area)
                .ToArray()
        };
        // Validation runs on the whole edited layout because a role or predecessor change can
        // break ordering rules involving other fields.
        var decision = SigningStepPolicy.ValidateLayout(edited);
        if (!decision.IsAllowed) throw new SigningStepRejectedException(decision);
        return edited;
    }
}
