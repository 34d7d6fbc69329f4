/*
 * Checks a signing confirmation against its document before it is committed. A policy rejection
 * throws SigningStepRejectedException, and a published template that was withdrawn or replaced
 * throws InvalidOperationException. RequireOrdinaryAsync handles ordinary documents.
 * CheckRecurringAsync handles recurring occurrences: it builds a view of the template that holds
 * only the occurrence's required areas and its accepted earlier submissions, then runs the same
 * SigningStepPolicy.Check. Both paths reject through RequireAllowed and check withdrawal through
 * RequiresEvidenceReview. MatchingRecurringRetry separately finds a recurring resubmission and
 * returns the frozen saved copy.
 */
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Publications;
using System.Security.Cryptography;

namespace LANBEVIA.Core.Services;

public static class SigningStepCommitGuard
{
    /// <summary>
    /// Returns only a Ready or AlreadySaved decision, and any other status throws. A caller may
    /// pass currentRevision. Otherwise DocumentSigningRevision computes it, and only when the final
    /// check is reached.
    /// </summary>
    public static async Task<SigningStepDecision> RequireOrdinaryAsync(
        LANBEVIADataSet authority,
        LANBEVIADocument authoritativeDocument,
        SignatureConfirmation confirmation,
        CancellationToken cancellationToken = default,
        string? currentRevision = null)
    {
        ArgumentNullException.ThrowIfNull(authority);
        ArgumentNullException.ThrowIfNull(authoritativeDocument);
        ArgumentNullException.ThrowIfNull(confirmation);
        cancellationToken.ThrowIfCancellationRequested();

        var document = authoritativeDocument;
        // Without the capability, a known confirmation id counts as a repeat. A differing payload
        // throws only when the template needs evidence review; otherwise it still returns
        // AlreadySaved.
        if (!SigningStepPolicy.RequiresCapability(document))
        {
            var retained = document.Confirmations.FirstOrDefault(existing => existing.Id == confirmation.Id);
            if (retained is not null)
            {
                if (RequiresEvidenceReview(authority, document, "signed") &&
                    !Matches(retained, confirmation))
                {
                    RequireNotRetired(authority, document, "signed");
                }
                return new SigningStepDecision(SigningStepStatus.AlreadySaved, confirmation.AreaId);
            }
            RequireNotRetired(authority, document, "signed");
            return new SigningStepDecision(SigningStepStatus.Ready, confirmation.AreaId);
        }

        // The layout is validated before the area lookup, so a malformed layout is rejected before
        // InvalidField can be reported.
        RequireAllowed(SigningStepPolicy.ValidateLayout(document));
        var selected = document.Areas.SingleOrDefault(area => area.Id == confirmation.AreaId) ??
            throw new SigningStepRejectedException(new SigningStepDecision(SigningStepStatus.InvalidField, confirmation.AreaId));
        // For a known id, the first check runs with a null revision, so a retry returns
        // AlreadySaved without computing the revision or checking withdrawal. An allowed decision
        // that is not a retry falls through to the full check below.
        if (document.Confirmations.Any(existing => existing.Id == confirmation.Id))
        {
            var retry = SigningStepPolicy.Check(document, selected, confirmation, null);
            RequireAllowed(retry);
            if (retry.IsRetry)
            {
                return retry;
            }
        }
        // The withdrawal check runs before the revision is computed, so a retired template never
        // reaches the revision work.
        RequireNotRetired(authority, document, "signed");
        var decision = SigningStepPolicy.Check(document, selected, confirmation,
            currentRevision ?? await DocumentSigningRevision.CreateAsync(document, cancellationToken));
        RequireAllowed(decision);
        return decision;
    }

    internal static void RequireAllowed(SigningStepDecision decision)
    {
        if (!decision.IsAllowed)
        {
            throw new SigningStepRejectedException(decision);
        }
    }

    internal static bool RequiresEvidenceReview(LANBEVIADataSet data, LANBEVIADocument document, string operation)
    {
        // When the document is absent from the data set, a new record with the document appended
        // is built, so the withdrawal policy can see it. The caller's data keeps its original
        // array.
        var reviewedData = data.Documents.Any(item => item.Id == document.Id)
            ? data
            : data with { Documents = data.Documents.Append(document).ToArray() };
        return PublishedDocumentWithdrawalPolicy.RequiresCapturedEvidenceReview(
            reviewedData,
            new SyncQueueItem { DocumentId = document.Id, Operation = operation });
    }

    internal static void RequireNotRetired(LANBEVIADataSet data, LANBEVIADocument document, string operation)
    {
        if (RequiresEvidenceReview(data, document, operation))
        {
            throw new InvalidOperationException("This published template was withdrawn or replaced. Existing captures and queued evidence are retained for review.");
        }
    }

    /// <summary>
    /// Both sides must have CheckedAreaIds. Null on either side counts as a mismatch, even when the
    /// rest is equivalent.
    /// </summary>
    internal static bool Matches(SignatureConfirmation saved, SignatureConfirmation incoming) =>
        saved.CheckedAreaIds is not null && incoming.CheckedAreaIds is not null &&
        SigningStepPolicy.Equivalent(saved, incoming);

    internal static RecurringTaskSubmission? MatchingRecurringRetry(
        LANBEVIADataSet data, Guid occurrenceId, SignatureConfirmation confirmation)
    {
        // Taking two entries is enough to tell one match from duplicates. Zero matches or
        // duplicate ids return null.
        var matches = data.RecurringTaskSubmissions
            .Where(item => item.Id == confirmation.Id).Take(2).ToArray();
        if (matches.Length != 1 || matches[0].Confirmation is null ||
            confirmation.CheckedAreaIds is null)
        {
            return null;
        }

        var saved = matches[0];
        // A retry that left out the statement snapshot or the date carries the saved values, so
        // Admit compares them with the saved submission's own.
        if (!confirmation.HasStatementSnapshot)
        {
            confirmation = confirmation with
            {
                HasStatementSnapshot = true,
                DisplayText = saved.Confirmation!.DisplayText,
                CheckboxStatementText = saved.Confirmation.CheckboxStatementText
            };
        }
        if (string.IsNullOrWhiteSpace(confirmation.DateText))
        {
            confirmation = confirmation with { DateText = saved.Confirmation!.DateText };
        }
        var incoming = new RecurringTaskSubmission(
            confirmation.Id,
            occurrenceId,
            confirmation,
            confirmation.ExpectedDocumentRevision);
        var decision = RecurringSubmissionPolicy.Admit(data.RecurringTaskSubmissions, incoming);
        // Only a Retry disposition returns the frozen saved submission. Every other disposition
        // returns null.
        return decision.Disposition == RecurringAdmissionDisposition.Retry
            ? RecurringSubmissionPolicy.Freeze(saved)
            : null;
    }

    internal static async Task CheckRecurringAsync(LANBEVIADataSet data, RecurringTaskOccurrence occurrence,
        SignatureConfirmation confirmation, CancellationToken token, string? currentRevision = null)
    {
        var definition = RecurringTaskWorkflowService.DefinitionFor(data, occurrence);
        var document = RecurringTaskWorkflowService.TemplateFor(data, occurrence, definition);
        // A template without the capability skips every later check.
        if (!SigningStepPolicy.RequiresCapability(document))
        {
            return;
        }
        RequireAllowed(SigningStepPolicy.ValidateLayout(document));
        if (!RecurringTaskWorkflowService.HasValidBindings(occurrence, definition))
        {
            throw new SigningStepRejectedException(new SigningStepDecision(SigningStepStatus.InvalidBinding, confirmation.AreaId));
        }
        // The area must exist on the template and must also be one of the occurrence's required
        // areas.
        var selected = document.Areas.SingleOrDefault(area => area.Id == confirmation.AreaId &&
            occurrence.RequiredAreaIds.Contains(area.Id)) ??
            throw new SigningStepRejectedException(new SigningStepDecision(SigningStepStatus.InvalidField, confirmation.AreaId));
        var revision = currentRevision ?? await RecurringTemplateRevision.CreateAsync(
            document, RecurringTaskWorkflowService.DefinitionsForWeek(data, occurrence.WeekKey), token);
        // A submission counts as accepted only if it has exactly one decision and that decision is
        // Accepted. An id with two decisions, even both Accepted, is left out.
        var accepted = data.RecurringSubmissionDecisions.GroupBy(item => item.SubmissionId)
            .Where(group => group.Count() == 1 && group.Single().Disposition == RecurringAdmissionDisposition.Accepted)
            .Select(group => group.Key).ToHashSet();
        // Saved submissions are kept only if they belong to this occurrence and week template
        // revision, were accepted, and have a unique id. The confirmation id must equal the
        // submission id, and the expected revision must match the week's.
        var saved = data.RecurringTaskSubmissions
            .Where(item => item.OccurrenceId == occurrence.Id &&
                item.TemplateRevision == occurrence.WeekKey.TemplateRevision &&
                accepted.Contains(item.Id))
            .GroupBy(item => item.Id).Where(group => group.Count() == 1).Select(group => group.Single())
            .Where(item => item.Confirmation is not null &&
                item.Id == item.Confirmation.Id &&
                item.Confirmation.ExpectedDocumentRevision == occurrence.WeekKey.TemplateRevision)
            .ToArray();
        // Limiting the areas to the required ones means coverage can only bind areas this
        // occurrence asks for.
        var resolved = document with
        {
            RecurrenceEnabled = false,
            Areas = document.Areas.Where(area => occurrence.RequiredAreaIds.Contains(area.Id)).ToArray()
        };
        var bindings = new Dictionary<Guid, IReadOnlyList<Guid>>();
        foreach (var item in saved)
        {
            bindings.Add(item.Id, SignatureFieldCoverage.Areas(resolved, item.Confirmation!).Select(area => area.Id).ToArray());
        }
        // A new confirmation may cover no signature area except the selected one. For example,
        // selecting A while also covering signature area B throws InvalidBinding for A.
        if (!bindings.ContainsKey(confirmation.Id))
        {
            var coveredAreas = SignatureFieldCoverage.Areas(resolved, confirmation).ToArray();
            if (coveredAreas.Any(area => area.Kind == SignatureAreaKind.Signature && area.Id != selected.Id))
            {
                throw new SigningStepRejectedException(new SigningStepDecision(SigningStepStatus.InvalidBinding, selected.Id));
            }
            bindings.Add(confirmation.Id, coveredAreas.Select(area => area.Id).ToArray());
        }
        // The ordinary policy runs on a derived document: recurrence is off, recurring tasks are
        // on, and only accepted confirmations with their bindings are included, so the
        // occurrence's state stands in for the document's own.
        var decision = SigningStepPolicy.Check(
            document with
            {
                RecurrenceEnabled = false,
                RecurringTasksEnabled = true,
                RecurrenceTemplateRevision = occurrence.WeekKey.TemplateRevision,
                Confirmations = saved.Select(item => item.Confirmation!).ToArray(),
                ConfirmationAreaBindings = bindings
            },
            selected,
            confirmation,
            revision);
        RequireAllowed(decision);
    }
}
