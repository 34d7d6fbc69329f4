using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.Core.Publications;

/// <summary>
/// Applies an explicit business replacement decision to submitted evidence.
/// A replaced revision may be reviewed and audited, but never reopened as an
/// available PDF/work target. Old projects keep this policy conservative.
/// </summary>
public static class PublishedDocumentWithdrawalPolicy
{
    public static bool CanStartNewWork(LANBEVIADataSet data, LANBEVIADocument document)
    {
        LANBEVIADocument[] currentRows = data.Documents
            .Where(candidate => candidate.Id == document.Id)
            .Take(2)
            .ToArray();
        // Two rows with one id are ambiguous, so neither may start work.
        if (currentRows.Length > 1) return false;
        // Prefer the stored row over the caller's copy so flags changed since it was read still
        // apply.
        document = currentRows.SingleOrDefault() ?? document;
        return !IsRetired(data, document) &&
            !document.TabletDisabled &&
            !document.IsPrivateDraft &&
            !document.SupersededByDocumentId.HasValue;
    }

    public static bool RequiresCapturedEvidenceReview(
        LANBEVIADataSet data,
        SyncQueueItem item)
    {
        // Other queued operations carry no captured signature, so they never need review.
        if (item.Operation is not ("signed" or "recurring-field")) return false;
        LANBEVIADocument[] currentRows = data.Documents
            .Where(document => document.Id == item.DocumentId)
            .Take(2)
            .ToArray();
        // A duplicated id cannot be resolved to one document, so its evidence is sent to review.
        if (currentRows.Length > 1) return true;
        // A missing row still checks deletions, withdrawals and replacements by id alone.
        return IsRetired(data, currentRows.SingleOrDefault() ?? new LANBEVIADocument
        {
            Id = item.DocumentId
        });
    }

    private static bool IsRetired(LANBEVIADataSet data, LANBEVIADocument document)
    {
        HashSet<Guid> ids = [document.Id];
        // Recurring outputs are also retired when their template is, so the template id joins the
        // set.
        if (!string.IsNullOrWhiteSpace(document.RecurrenceWorkDate) ||
            document.RecurringOutputWeek is not null)
        {
            // Output rows may outlive their source project. Replacing that
            // template must cover the already-created monthly outputs.
            if (document.RecurrenceTemplateDocumentId != Guid.Empty)
            {
                ids.Add(document.RecurrenceTemplateDocumentId);
            }
        }
        // Withdrawal and replacement lists may be null in older data and count as empty.
        return data.DeletedDocumentIds.Any(ids.Contains) ||
            (data.PublishedDocumentWithdrawals ?? [])
                .Any(record => ids.Contains(record.DocumentId)) ||
            (data.PublishedDocumentReplacements ?? [])
                .Any(record => ids.Contains(record.OldDocumentId)) ||
            // A stray copy that kept the withdrawn correlation is never work; a replaced row is
            // retired, the live replacement it points at is not.
            data.Documents.Any(document =>
                ids.Contains(document.RecurrenceSourceDocumentId) ||
                (ids.Contains(document.Id) && document.SupersededByDocumentId.HasValue));
    }
}
