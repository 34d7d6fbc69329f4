/*
 * Recognizes documents that are still untouched recovery placeholders, so that a published copy
 * may replace them. A placeholder must look exactly as generated: the recovered sector, the
 * generated name, ready to sign, and no areas, confirmations, signature data, workflow settings or
 * draft links. Replacement also requires that the published copy is not itself a placeholder and
 * that nothing for the local document is left unsynced in the queue.
 */
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;
using System.Security.Cryptography;

namespace LANBEVIA.Core.Sync;

/// <summary>
/// Signed/secured archive candidates are never placeholders, even when a
/// copy carries their friendly name or empty signature data.
/// </summary>
public static class CloudRecoveryPolicy
{
    public static bool IsUneditedPlaceholder(LANBEVIADocument document)
    {
        // The id is formatted with "N", so the name is "Recovered-" plus 32 hex digits without
        // hyphens, then the original extension.
        var generatedName = $"Recovered-{document.Id:N}{document.OriginalExtension}";
        var elapsed = document.UpdatedAt - document.CreatedAt;
        return document.Sector == "Recovered" &&
            document.OriginalFileName == generatedName &&
            document.Status == DocumentStatus.ReadyToSign &&
            document.Areas.Count == 0 &&
            document.Confirmations.Count == 0 &&
            document.SignedAt is null &&
            string.IsNullOrEmpty(document.SignedCopyPath) &&
            string.IsNullOrEmpty(document.SignedPayloadHash) &&
            !document.RecurrenceEnabled &&
            !document.IsPrivateDraft &&
            document.DraftSourceDocumentId is null &&
            document.SupersededByDocumentId is null &&
            !document.TabletDisabled &&
            !document.TabletReleaseApproved &&
            document.WorkflowOrder == 0 &&
            document.WorkflowExceptions.Count == 0 &&
            (document.UpdatedAt == DateTimeOffset.MinValue ||
             (elapsed >= TimeSpan.Zero && elapsed < TimeSpan.FromSeconds(1)));
    }

    public static bool CanReplace(LANBEVIADataSet current, LANBEVIADocument local, LANBEVIADocument published) =>
        IsUneditedPlaceholder(local) &&
        !IsUneditedPlaceholder(published) &&
        !current.SyncQueue.Any(item => item.DocumentId == local.Id && item.State != SyncState.Synced);
}
