/*
 * Withdraws a published template by appending a withdrawal record to the stored data set, after
 * checking the caller's expected template revision and the reason. Load, checks and save run under
 * a semaphore keyed by the database path, so competing withdrawals or signings on the same file
 * cannot interleave. A repeat request with the same revision and reason returns the stored record
 * instead of writing again.
 */
using System.Collections.Concurrent;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;
using UglyToad.PdfPig;
using PdfPigDocument = UglyToad.PdfPig.PdfDocument;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace LANBEVIA.Core.Services;

public sealed partial class DocumentWorkflowService
{
public async Task<PublishedDocumentWithdrawal> WithdrawPublishedDocumentAsync(Guid documentId, string expectedTemplateRevision, string reason, CancellationToken token)
        {
                ValidateWithdrawalRevision(expectedTemplateRevision);
                reason = ValidateWithdrawalReason(reason);
                // Without asset ownership, the call is re-run through WithAssetOwnershipAsync on
                // the service instance it supplies, passing on the reason that was already
                // validated.
                if (!_store.HasAssetOwnership)
                        return await WithAssetOwnershipAsync(service => service.WithdrawPublishedDocumentAsync(documentId, expectedTemplateRevision, reason, token), token);
                // The key is the full database path, so every caller using the same file waits on
                // one shared count-1 semaphore.
                SemaphoreSlim gate = SigningGates.GetOrAdd(Path.GetFullPath(_store.Paths.DatabasePath), _ => new SemaphoreSlim(1, 1));
                await gate.WaitAsync(token);
                try
                {
                        LANBEVIADataSet set = await _store.LoadAsync(token);
                        LANBEVIADocument published = RequirePublishedIdentity(set, documentId);
                        // An already withdrawn template no longer needs tablet approval here,
                        // which lets a repeated request reach the matching-record return below.
                        if (published.IsPrivateDraft || !(published.TabletReleaseApproved || (set.PublishedDocumentWithdrawals ?? []).Any(record => record.DocumentId == documentId)) || published.SupersededByDocumentId.HasValue)
                                throw new InvalidOperationException("Select a published template that has not been replaced.");
                        string revision = await PublishedRevisionAsync(set, published, token);
                        if (!string.Equals(revision, expectedTemplateRevision, StringComparison.OrdinalIgnoreCase))
                                throw new StoreConflictException("The published template changed. Reload before withdrawing.");
                        // SingleOrDefault throws if the list holds more than one record for this
                        // document.
                        PublishedDocumentWithdrawal? existing = (set.PublishedDocumentWithdrawals ?? []).SingleOrDefault(record => record.DocumentId == documentId);
                        if (existing is not null)
                        {
                                // Only an exact match on both revision and reason counts as a
                                // repeat, and it returns without saving.
                                if (existing.TemplateRevision != revision || existing.Reason != reason)
                                        throw new StoreConflictException("This template already has a different withdrawal record.");
                                return existing;
                        }
                        DateTimeOffset now = DateTimeOffset.UtcNow;
                        PublishedDocumentWithdrawal withdrawal = new()
                        {
                                DocumentId = documentId,
                                TemplateRevision = revision,
                                Reason = reason,
                                WithdrawnAt = now
                        };
                        // Only the withdrawn document gets a new UpdatedAt, and the record is
                        // appended to the existing list.
                        await _store.SaveAsync(set with
                        {
                                Documents = set.Documents.Select(document => document.Id == documentId ? document with { UpdatedAt = now } : document).ToArray(),
                                PublishedDocumentWithdrawals = new AppendOnlyList<PublishedDocumentWithdrawal>([.. set.PublishedDocumentWithdrawals ?? [], withdrawal])
                        }, token);
                        return withdrawal;
                }
                finally
                {
                        // Released in finally so a failed load, a conflict or a cancelled save
                        // does not leave the gate held.
                        gate.Release();
                }
        }

}
