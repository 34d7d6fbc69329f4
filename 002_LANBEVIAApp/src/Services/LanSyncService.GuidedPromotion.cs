/*
 * Promotes a publication staged during a guided pairing attempt into the local primary store, then
 * confirms it is ready and adopts the peer's route. The method first checks the peer's evidence
 * for the binding. While holding asset ownership of both the staged and local stores, it copies
 * the staged document or recurring-week template into local data, along with any missing
 * definitions, occurrences and sectors. It records on the lease a promotion that snapshots the
 * prior local state. A temporary probe service over the updated store then republishes receipts
 * and rereads evidence. Only when that evidence is ready are the peer preferences and the
 * publication assignment list rewritten.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;

namespace LANBEVIA.App.Services;

public sealed partial class LanSyncService : IReceiptedSyncTransport, ISyncTransport, IRecurringSyncTransport, IAsyncDisposable
    {
        /// <summary>
        /// Requires a guided lease with an approved peer and a stage. Throws InvalidDataException
        /// when the peer's evidence or the promoted evidence is not ready, and
        /// InvalidOperationException when local work or a different weekly original would be
        /// replaced.
        /// </summary>
        public async Task<LanGuidedReadinessEvidence> ReadGuidedPrimaryEvidenceAsync(
            LanGuidedPairingRouteLease lease,
            PublicationReadinessBinding binding,
            CancellationToken token)
        {
            RequireGuidedLease(lease);
            var peer = lease.Peer ?? throw new InvalidOperationException("An approved peer is required.");
            // A lease that already carries a promotion is not promoted again; it goes to the
            // two-argument overload, and only for the same binding, so each lease owns at most one
            // final publication.
            if (lease.Promotion is not null)
            {
                if (lease.Promotion.Binding != binding)
                    throw new InvalidOperationException("One final publication is owned by this attempt.");
                return await ReadGuidedPrimaryEvidenceAsync(lease, token).ConfigureAwait(false);
            }
            var evidence = await ReadGuidedEvidenceCoreAsync(peer, binding, token).ConfigureAwait(false);
            if (!PublicationReadinessPolicy.Evaluate(binding, evidence.Entry, evidence.Admission).IsReady)
                throw new InvalidDataException("The exact staged document is not ready.");
            // Stage is taken as non-null here. Both ownerships below are held until the method
            // returns, because the await using declarations dispose at the end of the method's
            // scope.
            var currentStage = lease.Stage!;
            var stageOwnership = await currentStage._store.AcquireAssetOwnershipAsync(token).ConfigureAwait(false);
            await using var stagedOwnership = stageOwnership;
            var staged = await currentStage._store.WithAssetOwnership(stagedOwnership)
                .LoadAsync(token).ConfigureAwait(false);
            var localOwnership = await _store.AcquireAssetOwnershipAsync(token).ConfigureAwait(false);
            await using var ownership = localOwnership;
            var current = _store.WithAssetOwnership(ownership);
            await GuardGuidedTenantAsync(peer.CertificateFingerprint, current, token, null).ConfigureAwait(false);
            RequireGuidedPeer(peer);
            var data = await current.LoadAsync(token).ConfigureAwait(false);
            // ReceiptSequence keeps the higher of the peer's latest receipt and the staged value,
            // e.g. peer 7 and staged 5 gives 7. Single throws if the staged list lacks this
            // publication id or holds it twice.
            var assignment = currentStage._peerPublications.Single(x => x.Binding.PublicationId == binding.PublicationId)
                with
            {
                ReceiptSequence = Math.Max(
                    evidence.Entry.LatestReceipt.Sequence,
                    currentStage._peerPublications.Single(x => x.Binding.PublicationId == binding.PublicationId).ReceiptSequence)
            };
            // A publication bound to a week uses that week's template as its document; otherwise
            // the staged document with the bound id is used. A previous local copy is looked up
            // only in the plain-document case.
            var week = assignment.Week is null
                ? null
                : staged.RecurringWeekSnapshots.Single(x => x.Key == assignment.Week);
            var document = week?.Template
                ?? staged.Documents.Single(x => x.Id == assignment.Binding.DocumentId);
            var previous = week is null
                ? data.Documents.SingleOrDefault(x => x.Id == document.Id)
                : null;
            // Replacement is refused when the local copy has confirmations, is finalizing or ready
            // to sign, is a private draft, awaits output delivery, or has any queued sync item.
            if (previous is not null && (previous.Confirmations.Count != 0
                || previous.Status is DocumentStatus.Finalizing or DocumentStatus.ReadyToSign
                || previous.IsPrivateDraft || previous.OutputDeliveryPending
                || data.SyncQueue.Any(q => q.DocumentId == document.Id)))
            {
                throw new InvalidOperationException("Selected publication has retained local work; it cannot be replaced.");
            }
            // Only definitions whose ids are absent locally are taken, and only occurrences of
            // this week's key that are absent locally.
            var definitions = week is null
                ? Array.Empty<RecurringTaskDefinition>()
                : week.Definitions.Where(x => data.RecurringTaskDefinitions.All(y => y.Id != x.Id)).ToArray();
            var occurrences = week is null
                ? Array.Empty<RecurringTaskOccurrence>()
                : staged.RecurringTaskOccurrences.Where(x => x.WeekKey == week.Key
                    && data.RecurringTaskOccurrences.All(y => y.Id != x.Id)).ToArray();
            // Takes sector ids that are new locally and descend from the document's primary
            // department in the staged hierarchy. When no primary department resolves, no sectors
            // are taken.
            var sectorIds = staged.SectorNames.Keys
                .Where(x => !data.SectorNames.ContainsKey(x))
                .Where(x => LanDeviceDepartmentAccessPolicy.ResolveDepartmentId(staged, document) is { } primary
                    && StorableSectorHierarchy.IsDescendantOf(
                        primary, x, staged.SectorParents.ToDictionary()))
                .ToArray();
            LANBEVIA.Core.Services.WorkspaceBackupArchive.RejectReparseAncestors(PublicationAssignmentsPath);
            var previousAssignments = File.Exists(PublicationAssignmentsPath)
                ? await File.ReadAllBytesAsync(PublicationAssignmentsPath, token).ConfigureAwait(false)
                : null;
            // The existing assignment file is read before any change so its bytes can be kept on
            // the promotion, and anything over 4 MiB is rejected.
            if (previousAssignments?.Length > 4 * 1024 * 1024)
                throw new InvalidDataException("Publication list is too large.");
            var existingWeek = week is null ? null : data.RecurringWeekSnapshots.SingleOrDefault(x => x.Id == week.Id);
            // A local week with the same id must equal the staged week by record equality, or the
            // promotion stops.
            if (existingWeek is not null && existingWeek != week)
                throw new InvalidOperationException("An existing weekly original is retained; refresh it through its normal owner.");
            var readinessPath = GuidedReadinessPath(binding);
            LANBEVIA.Core.Services.WorkspaceBackupArchive.RejectReparseAncestors(readinessPath);
            await ReadinessStore.GetAsync(binding, token, ownership)
                .ConfigureAwait(false);
            var previousReadiness = File.Exists(readinessPath)
                ? await File.ReadAllBytesAsync(readinessPath, token).ConfigureAwait(false)
                : null;
            // The promotion stores the document id only for a new plain document and the week id
            // only for a new week. It also keeps the added ids, prior peer publications and
            // department assignment, and the previous file bytes, which are null when a file was
            // absent.
            lease.Promotion = new GuidedPrimaryPromotion(binding, previous,
                week is null && previous is null ? document.Id : null,
                week is not null && existingWeek is null ? week.Id : null,
                definitions.Select(item => item.Id).ToArray(),
                occurrences.Select(item => item.Id).ToArray(),
                sectorIds, _peerPublications.ToArray(), _peerDepartmentAssignment,
                previousAssignments, previousReadiness);
            // A new Guid makes the run directory unique per call. The assets are copied into it,
            // the signed path is cleared and delivery pending is reset on the durable copy.
            var runDirectory = Path.Combine(_store.Paths.WorkingFolder,
                $"guided-{binding.PublicationId:N}-{Guid.NewGuid():N}");
            ProtectGuidedDirectory(runDirectory);
            var durableDocument = document with
            {
                WorkingCopyPath = await CopyGuidedAssetAsync(document.WorkingCopyPath,
                    Path.Combine(runDirectory, "content.pdf"), ownership, token)
                    .ConfigureAwait(false),
                UnsignedCopyPath = await CopyGuidedAssetAsync(document.UnsignedCopyPath,
                    Path.Combine(runDirectory, "unsigned.pdf"), ownership, token)
                    .ConfigureAwait(false),
                SignedCopyPath = "",
                OutputDeliveryPending = false
            };
            document = durableDocument;
            if (week is not null)
                week = week with { Template = document };
            // The prepared document is serialized only for plain documents, and the prepared week
            // only when the week is new.
            lease.Promotion = lease.Promotion with
            {
                PreparedDocument = week is null
                    ? System.Text.Json.JsonSerializer.Serialize(document, JsonOptions)
                    : null,
                PreparedWeek = week is not null && existingWeek is null
                    ? System.Text.Json.JsonSerializer.Serialize(week, JsonOptions)
                    : null
            };
            // Document and week are added only when absent, and definitions, occurrences and
            // sectors only when not already stored. Sectors come from the staged hierarchy under
            // the document's primary sector.
            var updated = data with
            {
                Documents = week is not null
                    ? data.Documents
                    : data.Documents.Where(x => x.Id != document.Id).Append(document).ToArray(),
                RecurringWeekSnapshots = week is null || existingWeek is not null
                    ? data.RecurringWeekSnapshots
                    : data.RecurringWeekSnapshots.Append(week).ToArray(),
                RecurringTaskDefinitions = data.RecurringTaskDefinitions.Concat(definitions).ToArray(),
                RecurringTaskOccurrences = data.RecurringTaskOccurrences.Concat(occurrences).ToArray(),
                SectorNames = data.SectorNames.Concat(sectorIds.Select(x => KeyValuePair.Create(x,
                    staged.SectorNames[x]))).ToDictionary(),
                SectorParents = data.SectorParents.Concat(sectorIds
                    .Where(x => staged.SectorParents.TryGetValue(x, out _))
                    .Select(x => KeyValuePair.Create(x, staged.SectorParents[x]))).ToDictionary()
            };
            // Local data is saved before the probe verifies it, so a later failure leaves this
            // save in place while lease.Promotion holds the captured prior state.
            await current.SaveAsync(updated, token).ConfigureAwait(false);
            // The probe shares the owned local store, and its discovery callback always returns
            // null. It is given only this publication's assignment and the staged department
            // assignment.
            var probe = new LanSyncService(current, currentStage._lanPreferences, false, _registryClock,
                (_, _, _) => Task.FromResult<LanDiscoveryResult?>(null), _reservationProtector);
            try
            {
                probe._peerDepartmentAssignment = currentStage._peerDepartmentAssignment;
                probe._peerPublications = [assignment];
                // Fresh health is reverified and recorded on the probe here, and later on this
                // service inside the lock.
                var freshHealth = await ReverifyGuidedPeerAsync(peer, token).ConfigureAwait(false);
                probe.RecordPeerProtocol(freshHealth, "health");
                await probe.PublishReadinessReceiptsAsync(token).ConfigureAwait(false);
                evidence = await probe.ReadGuidedLocalEvidenceAsync(peer, binding, ownership,
                    token).ConfigureAwait(false);
                if (!PublicationReadinessPolicy.Evaluate(binding, evidence.Entry, evidence.Admission).IsReady)
                    throw new InvalidDataException("The promoted primary document is not exactly ready.");
                token.ThrowIfCancellationRequested();
                RequireGuidedPeer(peer);
                // Route changes happen under _peerRouteGate, and the lease is rechecked inside the
                // gate. The revision comes from an interlocked increment of the shared counter,
                // the approval token is cleared, and the department assignment is copied from the
                // staged preferences, defaulting to "null".
                lock (_peerRouteGate)
                {
                    RequireGuidedLease(lease);
                    lease.Revision = Interlocked.Increment(ref _peerRouteRevision);
                    lease.TouchedRoute = true;
                    SavePreferredPeerAddress(peer.Endpoint);
                    SavePeerEndpoints([peer.Endpoint]);
                    _lanPreferences.Set(PairingCodePreferenceKey, peer.PairingCode);
                    _lanPreferences.Set(PeerApprovalTokenPreferenceKey, "");
                    _lanPreferences.Set("garrilin.lan.peer.certificate", peer.CertificateFingerprint);
                    _lanPreferences.Set("garrilin.lan.peer.name", peer.PcName);
                    _lanPreferences.Set("garrilin.lan.guided.deviceAlias", peer.DeviceAlias);
                    _lanPreferences.Set(PeerDepartmentAssignmentKey,
                        currentStage._lanPreferences.Get(PeerDepartmentAssignmentKey, "null"));
                    _peerDepartmentAssignment = currentStage._peerDepartmentAssignment;
                    // Any assignment with the same publication id is replaced rather than
                    // duplicated.
                    _peerPublications = _peerPublications
                        .Where(x => x.Binding.PublicationId != binding.PublicationId)
                        .Append(assignment)
                        .ToArray();
                    // Cached opened publication files and the verified route are dropped once the
                    // route changes.
                    _openedPublicationFiles.Clear();
                    _verifiedRoute = null;
                    RecordPeerProtocol(freshHealth, "health");
                }
                // The updated assignment list is written after the lock is released, still under
                // local asset ownership.
                using var payload = new MemoryStream(JsonSerializer.SerializeToUtf8Bytes(_peerPublications, JsonOptions));
                await SyncedFileWriter.WriteAsync(payload,
                    PublicationAssignmentsPath, token, ownership).ConfigureAwait(false);
                return evidence;
            }
            finally
            {
                // The probe is disposed whether verification succeeded or threw.
                await probe.DisposeAsync().ConfigureAwait(false);
            }
        }
    }
