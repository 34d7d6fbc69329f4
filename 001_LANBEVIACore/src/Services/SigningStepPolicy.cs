/*
 * Decides whether a document's signature areas form a valid ordered signing layout, and whether
 * one new confirmation may be saved against it. ValidateLayout checks area identity, roles,
 * predecessor links and cycles. Its overload also requires the peer to advertise
 * RequiredCapability when the layout uses roles or ordering. Check reruns ValidateLayout, then
 * tests the incoming confirmation against revisions, bindings, coverage, stored evidence and the
 * durable confirmations of every transitive predecessor. Problems come back as SigningStepDecision
 * values rather than exceptions, apart from null arguments.
 */
using System.Text;
using System.Text.Json;
using LANBEVIA.Core.Models;

namespace LANBEVIA.Core.Services;

/// <summary>Pure acyclic capability-pinned sequential confirm-all invariants.</summary>
public static class SigningStepPolicy
{
    public const string RequiredCapability = "signing-step-roles-v1";
    /// <summary>
    /// True when any area is more than a plain worker with no ordering: it has a reviewer or
    /// witness role, has at least one predecessor, or asks for a different predecessor name.
    /// </summary>
    public static bool RequiresCapability(LANBEVIADocument document) =>
        document.Areas.Any(area => area.Role != SigningStepRole.Worker ||
            (area.PredecessorAreaIds?.Count ?? 0) > 0 || area.RequireDifferentPredecessorName);
    /// <summary>
    /// Returns the first problem found, in three passes: the shape of each area, then predecessor
    /// links, then a cycle check. It returns Ready only when all three pass.
    /// </summary>
    public static SigningStepDecision ValidateLayout(LANBEVIADocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (document.Areas == null) return new SigningStepDecision(SigningStepStatus.InvalidField);
        var fields = new Dictionary<Guid, SignatureArea>();
        foreach (var field in document.Areas)
        {
            // Stops on a null area, an empty id or a repeated id; TryAdd also builds the lookup
            // that the later passes depend on.
            if (field is null || field.Id == Guid.Empty || !fields.TryAdd(field.Id, field))
                return new SigningStepDecision(SigningStepStatus.InvalidField, field?.Id ?? Guid.Empty);
            if (field.Role is not (SigningStepRole.Worker or SigningStepRole.Reviewer or SigningStepRole.Witness))
                return new SigningStepDecision(SigningStepStatus.UnknownRole, field.Id);
            // Reviewer and witness areas must be Signature or Done kinds, while workers may be of
            // any kind.
            if (field.Role != SigningStepRole.Worker && !IsCaptureField(field))
                return new SigningStepDecision(SigningStepStatus.InvalidField, field.Id);
        }
        foreach (var field in fields.Values)
        {
            var predecessors = field.PredecessorAreaIds ?? Array.Empty<Guid>();
            // Any non-worker, and any area asking for a different predecessor name, needs at least
            // one predecessor to order against.
            if ((field.Role != SigningStepRole.Worker || field.RequireDifferentPredecessorName) && predecessors.Count == 0)
                return new SigningStepDecision(SigningStepStatus.MissingPredecessor, field.Id);
            if (predecessors.Distinct().Count() != predecessors.Count)
                return Block(SigningStepStatus.DuplicatePredecessor, field.Id, predecessors);
            // A link to an absent or non-capture area counts as missing, and every offending id is
            // reported.
            if (predecessors.Any(id => !fields.TryGetValue(id, out var area) || !IsCaptureField(area)))
                return Block(SigningStepStatus.MissingPredecessor, field.Id,
                    predecessors.Where(id => !fields.TryGetValue(id, out var area) || !IsCaptureField(area)));
        }
        // Kahn's algorithm: an area's in-degree is its predecessor count, and outgoing maps each
        // predecessor to the areas that wait on it. Indexing outgoing[predecessor] cannot fail,
        // because the previous pass proved every predecessor exists.
        var indegree = fields.Values.ToDictionary(field => field.Id, field => field.PredecessorAreaIds?.Count ?? 0);
        var outgoing = fields.Keys.ToDictionary(id => id, _ => new List<Guid>());
        foreach (var field in fields.Values)
            foreach (var predecessor in field.PredecessorAreaIds ?? Array.Empty<Guid>())
                outgoing[predecessor].Add(field.Id);
        // With A having no predecessors, B after A and C after B, the queue starts with A, then
        // releases B, then C, so processed reaches 3 and the result is Ready.
        var queue = new Queue<Guid>(indegree.Where(pair => pair.Value == 0).Select(pair => pair.Key));
        var processed = 0;
        while (queue.TryDequeue(out var id))
        {
            processed++;
            foreach (var successor in outgoing[id]) if (--indegree[successor] == 0) queue.Enqueue(successor);
        }
        // Areas never released sit on a cycle or downstream of one, which includes an area listing
        // itself. All of them are reported, and no single area is named.
        return processed == fields.Count
            ? new SigningStepDecision(SigningStepStatus.Ready)
            : Block(SigningStepStatus.CyclicPredecessors, Guid.Empty, indegree.Where(pair => pair.Value > 0).Select(pair => pair.Key));
    }
    /// <summary>
    /// A broken layout is returned unchanged. A valid layout that needs ordering gets
    /// UnsupportedCapability unless the peer list holds the exact ordinal string, and a null list
    /// counts as not holding it.
    /// </summary>
    public static SigningStepDecision ValidateLayout(LANBEVIADocument document, IEnumerable<string>? peerCapabilities)
    {
        var layout = ValidateLayout(document);
        return !layout.IsAllowed || !RequiresCapability(document) ||
            (peerCapabilities?.Contains(RequiredCapability, StringComparer.Ordinal) ?? false)
            ? layout
            : new SigningStepDecision(SigningStepStatus.UnsupportedCapability);
    }
    /// <summary>
    /// The order of checks matters: later lookups by predecessor id are only safe after
    /// ValidateLayout, and the binding steps assume Confirmations and ConfirmationAreaBindings were
    /// checked for null first.
    /// </summary>
    public static SigningStepDecision Check(
        LANBEVIADocument document,
        SignatureArea field,
        SignatureConfirmation confirmation,
        string? currentRevision = null)
    {
        ArgumentNullException.ThrowIfNull(field);
        ArgumentNullException.ThrowIfNull(confirmation);
        var layout = ValidateLayout(document);
        if (!layout.IsAllowed) return layout;
        // SingleOrDefault cannot throw here, because layout validation already rejected repeated
        // ids.
        var selected = document.Areas.SingleOrDefault(area => area.Id == field.Id);
        // The caller's area must match the stored one in every record member except IsLocked, so a
        // locked copy still matches but an edited one does not.
        if (selected == null || confirmation.AreaId != selected.Id ||
            selected with { IsLocked = false } != field with { IsLocked = false })
            return new SigningStepDecision(SigningStepStatus.InvalidField, field.Id);
        // Layouts without roles or ordering are accepted once the field matches, and none of the
        // evidence checks below run for them.
        if (!RequiresCapability(document)) return new SigningStepDecision(SigningStepStatus.Ready, field.Id);
        if (!IsCaptureField(selected) || confirmation.Id == Guid.Empty ||
            confirmation.CheckedAreaIds == null || confirmation.CheckedAreaIds.Distinct().Count() != confirmation.CheckedAreaIds.Count ||
            document.Confirmations == null || document.Confirmations.Any(record => record == null || record.CheckedAreaIds == null))
            return new SigningStepDecision(SigningStepStatus.InvalidConfirmation, field.Id);
        var saved = document.Confirmations.Where(record => record.Id == confirmation.Id).ToArray();
        // A retried confirmation id gives AlreadySaved only when exactly one stored record is
        // Equivalent to it; a changed payload or a duplicated stored id is a conflict.
        if (saved.Length != 0)
            return new SigningStepDecision(saved.Length == 1 && Equivalent(saved[0], confirmation)
                ? SigningStepStatus.AlreadySaved : SigningStepStatus.ExistingEvidenceConflict, field.Id);
        // Without an explicit revision, the template revision is used; a whitespace-only one
        // becomes null and then fails as MissingRevision.
        currentRevision ??= string.IsNullOrWhiteSpace(document.RecurrenceTemplateRevision)
            ? null : document.RecurrenceTemplateRevision;
        if (string.IsNullOrWhiteSpace(currentRevision) || string.IsNullOrWhiteSpace(confirmation.ExpectedDocumentRevision))
            return new SigningStepDecision(SigningStepStatus.MissingRevision, field.Id);
        if (!string.Equals(currentRevision, confirmation.ExpectedDocumentRevision, StringComparison.Ordinal))
            return new SigningStepDecision(SigningStepStatus.StaleRevision, field.Id);
        // When recurring tasks are on, an explicitly passed revision must also equal the template
        // revision.
        if (document.RecurringTasksEnabled &&
            !string.Equals(currentRevision, document.RecurrenceTemplateRevision, StringComparison.Ordinal))
            return new SigningStepDecision(SigningStepStatus.StaleRevision, field.Id);
        var byId = document.Areas.ToDictionary(area => area.Id);
        if (document.ConfirmationAreaBindings == null)
            return new SigningStepDecision(SigningStepStatus.InvalidBinding, field.Id);
        // A stored binding for this confirmation id must, if present, be non-null, include the
        // field, hold no repeats and name only existing areas. Because && binds tighter than ||,
        // the rule that every checked id is an existing Done area applies whether or not a binding
        // exists.
        if (document.ConfirmationAreaBindings.TryGetValue(confirmation.Id, out var binding) &&
            (binding == null || !binding.Contains(field.Id) ||
             binding.Distinct().Count() != binding.Count || binding.Any(id => !byId.ContainsKey(id))) ||
             confirmation.CheckedAreaIds.Any(id => !byId.TryGetValue(id, out var area) || area.Kind != SignatureAreaKind.Done))
            return new SigningStepDecision(SigningStepStatus.InvalidBinding, field.Id);
        var covered = SignatureFieldCoverage.Areas(document, confirmation).ToArray();
        // Checked ids outside the confirmation's computed coverage are rejected.
        if (confirmation.CheckedAreaIds.Any(id => !covered.Any(area => area.Id == id)))
            return new SigningStepDecision(SigningStepStatus.InvalidBinding, field.Id);
        var captureFields = covered.Where(IsCaptureField).ToArray();
        // Another signature area inside the coverage is allowed only when the binding lists it.
        // Without a binding, only the selected area may be a signature.
        if (captureFields.Any(area => area.Kind == SignatureAreaKind.Signature && area.Id != selected.Id &&
                                       (binding == null || !binding.Contains(area.Id))))
            return new SigningStepDecision(SigningStepStatus.InvalidBinding, field.Id);
        // Every covered capture field must share the selected area's role.
        if (captureFields.Any(area => area.Role != selected.Role))
            return new SigningStepDecision(SigningStepStatus.CrossRoleBinding, field.Id);
        // Ink is needed once any covered capture field is a signature, and a selected Done area
        // must appear among the checked ids.
        if (captureFields.Any(area => area.Kind == SignatureAreaKind.Signature)
            && !DocumentWorkflowService.HasUsableSignatureInk(confirmation.SignatureImageBase64)
            || (selected.Kind == SignatureAreaKind.Done && !confirmation.CheckedAreaIds.Contains(selected.Id)))
            return new SigningStepDecision(SigningStepStatus.InvalidConfirmation, field.Id);
        // Refuses the save if a stored confirmation already completes one of these capture fields,
        // either through its AreaId or through its own coverage.
        if (document.Confirmations.Any(record => captureFields.Any(target => target.Id == record.AreaId) ||
            SavedCoverage(document, record).Any(area => IsCaptureField(area) && captureFields.Any(target => target.Id == area.Id))))
            return new SigningStepDecision(SigningStepStatus.ExistingEvidenceConflict, field.Id);

        // A depth-first walk collects every transitive predecessor of the covered capture fields;
        // when HashSet.Add returns false, an area already seen is not expanded again.
        var required = new HashSet<Guid>();
        var stack = new Stack<Guid>(captureFields.SelectMany(area => area.PredecessorAreaIds ?? Array.Empty<Guid>()));
        while (stack.TryPop(out var id)) if (required.Add(id)) foreach (var parent in byId[id].PredecessorAreaIds ?? Array.Empty<Guid>()) stack.Push(parent);
        // Each required predecessor needs at least one durable confirmation, and all unproven ids
        // are reported together.
        var proofs = required.ToDictionary(id => id, id => DurableConfirmations(document, byId[id]).ToArray());
        var unconfirmed = proofs.Where(pair => pair.Value.Length == 0).Select(pair => pair.Key).ToArray();
        if (unconfirmed.Length != 0) return Block(SigningStepStatus.PredecessorNotConfirmed, field.Id, unconfirmed);
        foreach (var required_area in captureFields.Where(area => area.RequireDifferentPredecessorName))
        {
            var name = NormalizeName(confirmation.SignerName);
            // Passes only when the normalized signer name is non-empty and no proof for a direct
            // predecessor has a blank name or the same name, ignoring case. For example, a signer
            // "ana  lee" facing a proof by "Ana Lee" is blocked.
            if (name.Length != 0 && !(required_area.PredecessorAreaIds ?? Array.Empty<Guid>()).Any(id =>
                proofs[id].Any(record => NormalizeName(record.SignerName).Length == 0 ||
                    string.Equals(name, NormalizeName(record.SignerName), StringComparison.OrdinalIgnoreCase)))) continue;
            return Block(SigningStepStatus.DifferentNameRequired, required_area.Id, required_area.PredecessorAreaIds ?? Array.Empty<Guid>());
        }
        return new SigningStepDecision(SigningStepStatus.Ready, field.Id);
    }
    /// <summary>
    /// Yields the stored confirmations that prove one area. Each must have a unique, non-empty id,
    /// be completed by an existing area of the same role, carry a well-formed binding if it has
    /// one, match the template revision when recurring tasks are on, and actually cover the area.
    /// </summary>
    private static IEnumerable<SignatureConfirmation> DurableConfirmations(LANBEVIADocument document, SignatureArea field)
    {
        foreach (var confirmation in document.Confirmations)
        {
            // Two records sharing an id are both skipped, so neither counts as proof.
            if (confirmation.Id == Guid.Empty || document.Confirmations.Count(record => record.Id == confirmation.Id) != 1) continue;
            var completing = document.Areas.SingleOrDefault(area => area.Id == confirmation.AreaId);
            if (completing == null || completing.Role != field.Role) continue;
            if (document.ConfirmationAreaBindings.TryGetValue(confirmation.Id, out var binding) &&
                (binding == null || !binding.Contains(confirmation.AreaId) ||
                 binding.Distinct().Count() != binding.Count ||
                 binding.Any(id => !document.Areas.Any(area => area.Id == id)))) continue;
            if (document.RecurringTasksEnabled &&
                !string.Equals(confirmation.ExpectedDocumentRevision,
                    document.RecurrenceTemplateRevision, StringComparison.Ordinal)) continue;
            var belongs = confirmation.AreaId == field.Id || (document.ConfirmationAreaBindings.TryGetValue(confirmation.Id, out var ids) && ids.Contains(field.Id));
            // A signature area needs the record to target or bind it and to carry usable ink; a
            // Done area needs the record to check it and to cover it.
            if ((field.Kind == SignatureAreaKind.Signature && belongs && DocumentWorkflowService.HasUsableSignatureInk(confirmation.SignatureImageBase64)) ||
                (field.Kind == SignatureAreaKind.Done && confirmation.CheckedAreaIds.Contains(field.Id) &&
                 SignatureFieldCoverage.Covers(document, confirmation, field.Id)))
                yield return confirmation;
        }
    }
    private static bool IsCaptureField(SignatureArea field) =>
        field.Kind == SignatureAreaKind.Signature || field.Kind == SignatureAreaKind.Done;
    /// <summary>
    /// A binding entry whose value is null gives no areas; otherwise the record's normal coverage
    /// is used.
    /// </summary>
    private static IEnumerable<SignatureArea> SavedCoverage(LANBEVIADocument document, SignatureConfirmation confirmation) =>
        !document.ConfirmationAreaBindings.TryGetValue(confirmation.Id, out var ids) || ids != null
            ? SignatureFieldCoverage.Areas(document, confirmation) : Array.Empty<SignatureArea>();
    /// <summary>
    /// Sorting and removing repeats keeps the reported id list stable whatever the input order.
    /// </summary>
    private static SigningStepDecision Block(SigningStepStatus status, Guid field, IEnumerable<Guid> ids) =>
        new(status, field, Array.AsReadOnly(ids.Distinct().Order().ToArray()));
    /// <summary>
    /// NFKC folds compatibility characters, and a null separator splits on any whitespace, so "
    /// Ana\tLee " becomes "Ana Lee".
    /// </summary>
    private static string NormalizeName(string? name) => string.Join(" ", (name ?? "").Normalize(NormalizationForm.FormKC)
        .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    /// <summary>
    /// Records are equivalent when their JSON bytes match after CheckedAreaIds is sorted, so the
    /// order of checked ids is the only difference ignored.
    /// </summary>
    internal static bool Equivalent(SignatureConfirmation left, SignatureConfirmation right)
    {
        byte[] Bytes(SignatureConfirmation record) => JsonSerializer.SerializeToUtf8Bytes(
            record with { CheckedAreaIds = record.CheckedAreaIds.Order().ToArray() });
        return Bytes(left).AsSpan().SequenceEqual(Bytes(right));
    }
}
