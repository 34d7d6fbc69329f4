/*
 * Rolls back a guided pairing route that was promoted but never committed, and computes content
 * hashes for files. The restore method disposes the lease's stage and then, while holding asset
 * ownership, checks that the promoted document and week still match what was prepared. It then
 * saves the workspace without the promotion's additions, puts the readiness and assignment files
 * back, and resets the in-memory peer route state under `_peerRouteGate`. `FileIdentityAsync`
 * hashes a file with SHA-256 under ownership and reuses a cached result while the file's length
 * and write time are unchanged.
 */
using System.Security.Cryptography;
using System.Text.Json;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;

namespace LANBEVIA.App.Services;

public sealed partial class LanSyncService : IReceiptedSyncTransport, ISyncTransport, IRecurringSyncTransport, IAsyncDisposable
{
    private async Task RestorePreviousRouteDurablyAsync(LanGuidedPairingRouteLease lease)
    {
        // The stage is disposed before the lease is checked, so it is released even when that
        // check throws.
        if (lease.Stage is not null) await lease.Stage.DisposeAsync().ConfigureAwait(false);
        RequireGuidedLease(lease);
        // Without a promotion, or once committed, nothing is rolled back and only the lease and
        // snapshot are cleared below.
        if (!lease.Committed && lease.Promotion is not null)
        {
            var snapshot = _guidedRouteSnapshot ?? throw new InvalidOperationException("Previous route snapshot is missing.");
            await using (var ownership = await _store.AcquireAssetOwnershipAsync().ConfigureAwait(false))
            {
                // Checked again because the first check ran before the wait for ownership.
                RequireGuidedLease(lease);
                var promotion = lease.Promotion;
                var restoreStore = _store.WithAssetOwnership(ownership);
                var current = await restoreStore.LoadAsync().ConfigureAwait(false);
                // This is the replaced document's id if one existed, otherwise the id of the added
                // document; if neither exists, it is null and no document matches.
                Guid? documentId = promotion.PreviousDocument?.Id ?? promotion.AddedDocumentId;
                // First ownership-safe read: if the document or week belongs to
                // a later publication, it is kept for review and not rolled back.
                var foundDocument = current.Documents.SingleOrDefault(document => document.Id == documentId);
                var foundWeek = current.RecurringWeekSnapshots.SingleOrDefault(week => week.Id == promotion.WeekId);
                // The document passes if it equals either the prepared form or the previous form,
                // so an already restored document is accepted. The week must equal the prepared
                // form, with no queued operation or submission carrying the captured ids. When
                // this throws, nothing is saved and the lease is not cleared.
                if ((foundDocument is not null && JsonSerializer.Serialize(foundDocument, JsonOptions) != promotion.PreparedDocument
                        && JsonSerializer.Serialize(foundDocument, JsonOptions) != JsonSerializer.Serialize(promotion.PreviousDocument, JsonOptions))
                    || (foundWeek is not null
                        && (JsonSerializer.Serialize(foundWeek, JsonOptions) != promotion.PreparedWeek
                            || current.SyncQueue.Any(item => item.Id == promotion.QueueOperationId)
                            || current.RecurringTaskSubmissions.Any(item => item.Id == promotion.OperationId))))
                    throw new InvalidOperationException("Prepared publication changed or captured work appeared. Retain it for protected review; normal flows stay quarantined.");
                // Removes the promoted document and re-adds the previous one if any, then drops
                // the week, definitions, occurrences and sector entries keyed by the promotion's
                // ids. Ids that are absent are simply skipped.
                var restored = current with
                {
                    Documents = [.. current.Documents.Where(document => document.Id != documentId),
                        .. promotion.PreviousDocument is null ? Enumerable.Empty<LANBEVIADocument>() : new[] { promotion.PreviousDocument }],
                    RecurringWeekSnapshots = [.. current.RecurringWeekSnapshots.Where(week => week.Id != promotion.WeekId)],
                    RecurringTaskDefinitions = [.. current.RecurringTaskDefinitions.Where(item => !promotion.DefinitionIds.Contains(item.Id))],
                    RecurringTaskOccurrences = [.. current.RecurringTaskOccurrences.Where(item => !promotion.OccurrenceIds.Contains(item.Id))],
                    SectorNames = current.SectorNames.Where(item => !promotion.SectorIds.Contains(item.Key)).ToDictionary(),
                    SectorParents = current.SectorParents.Where(item => !promotion.SectorIds.Contains(item.Key)).ToDictionary()
                };
                await restoreStore.SaveAsync(restored).ConfigureAwait(false);
                var path = GuidedReadinessPath(promotion.Binding);
                LANBEVIA.Core.Services.WorkspaceBackupArchive.RejectReparseAncestors(path);
                // The current readiness file is renamed aside with a random suffix rather than
                // deleted, and the captured bytes, if any, are written in its place.
                if (File.Exists(path)) File.Move(path, path + $".cancelled-{Guid.NewGuid():N}");
                if (promotion.PreviousReadiness is not null) using (var stream = new MemoryStream(promotion.PreviousReadiness))
                        await SyncedFileWriter.WriteAsync(stream, path, participant: ownership).ConfigureAwait(false);
                // Assignments are touched only if the lease changed the route: the captured bytes
                // are rewritten, or with none captured the existing file is renamed aside.
                if (lease.TouchedRoute && promotion.PreviousAssignments is not null) using (var stream = new MemoryStream(promotion.PreviousAssignments))
                         await SyncedFileWriter.WriteAsync(stream, PublicationAssignmentsPath, participant: ownership).ConfigureAwait(false);
                else if (lease.TouchedRoute && File.Exists(PublicationAssignmentsPath)) File.Move(PublicationAssignmentsPath, PublicationAssignmentsPath + $".cancelled-{Guid.NewGuid():N}");
                // Preferences, publications and departments return to their pre-promotion values
                // together under the gate. The revision is incremented atomically so that readers
                // can see the route changed.
                lock (_peerRouteGate)
                {
                    RequireGuidedLease(lease);
                    ResetPeerStatus();
                    foreach (var preference in snapshot.Preferences) _lanPreferences.Set(preference.Key, preference.Value);
                    _peerPublications = promotion.PreviousPublications;
                    _peerDepartmentAssignment = (PeerDepartmentAssignment)promotion.PreviousDepartments;
                    _openedPublicationFiles.Clear();
                    _verifiedRoute = null;
                    Interlocked.Increment(ref _peerRouteRevision);
                }
            }
        }
        // Reached on both paths, but only when no exception was thrown above.
        lock (_peerRouteGate) { _guidedPairingLease = null; _guidedRouteSnapshot = null; }
    }
    private async Task<FileIdentity> FileIdentityAsync(string path, CancellationToken cancellationToken, DocumentAssetTransaction.Ownership? participant = null)
    {
        // Without a participant, this takes store-wide ownership; otherwise it takes path-scoped
        // ownership joined to the caller's. It is held through both the cache check and the
        // hashing.
        await using var ownership =
            participant is null
            ? await _store.AcquireAssetOwnershipAsync(cancellationToken)
            : await DocumentAssetTransaction.AcquireForPathAsync(path, cancellationToken, participant);
        var info = new FileInfo(path);
        // A cached hash is reused only while the length and last-write ticks both match the file
        // on disk.
        if (_fileIdentities.TryGetValue(path, out var cached) && cached.Length == info.Length && cached.LastWriteTicks == info.LastWriteTimeUtc.Ticks)
            return cached;
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        var identity = new FileIdentity(Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken)), info.Length, info.LastWriteTimeUtc.Ticks);
        // The cache is bounded by clearing it all at once when it exceeds 512 entries, then adding
        // the new one.
        if (_fileIdentities.Count > 512) _fileIdentities.Clear();
        _fileIdentities[path] = identity;
        return identity;
    }
}
