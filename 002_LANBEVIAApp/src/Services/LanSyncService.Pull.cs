/*
 * Pulls a peer's document catalog over the LAN and merges it into the local workspace store. After
 * the pull request, a reply reporting an unchanged catalog only refreshes the recurring catalog
 * and readiness receipts. Otherwise the reply is expanded, hub workspace settings are merged, and
 * each remote document is either skipped, kept local, archived as a conflict, retained with remote
 * metadata, or downloaded. The merged dataset is saved, and the catalog is remembered after that.
 * Both store writes run inside _workspaceSettingsGate so they do not interleave with other
 * settings writers.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Net.Http.Json;
using System.Diagnostics.CodeAnalysis;
using System.Net.Security;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using LANBEVIA.Core;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;

namespace LANBEVIA.App.Services;

public sealed partial class LanSyncService : IReceiptedSyncTransport, ISyncTransport, IRecurringSyncTransport, IAsyncDisposable
{
    /// <summary>
    /// Returns pulled documents plus local documents removed by deletion. For example, 3 pulled and
    /// 1 deleted gives 4. Returns 0 when no peer address exists or the catalog is unchanged.
    /// </summary>
    public async Task<int> PullAsync(CancellationToken cancellationToken = default)
    {
        TraceStage("Pull started");
        if (!HasPeerAddress) return 0;
        TraceStage("Peer address available");
        var deviceId = DeviceId;
        TraceStage("Device identity available");
        var deviceName = DeviceName;
        TraceStage("Device name available");
        var knownCatalogHash = await KnownCatalogHashAsync(cancellationToken);
        // Cleared before the network call, so a pull that throws later never leaves a stale
        // "unchanged" flag behind.
        Volatile.Write(ref _lastPullWasUnchanged, false);
        LanSyncResponse response = await SendToAnyPeerAsync(new LanSyncRequest
        {
            Command = "pull",
            RecurringProtocolVersion = 1,
            PairingCode = PairingCode,
            ApprovalToken = PeerApprovalToken,
            DeviceId = deviceId,
            DeviceName = deviceName,
            KnownCatalogHash = knownCatalogHash
        }, cancellationToken);
        TraceStage($"Pull response: success={response.Success}, documents={response.Data?.Documents.Count ?? 0}, files={response.Files.Count}");
        if (response.Success)
        {
            RememberPeerDepartmentAssignment(response);
            await RememberPublicationAssignmentsAsync(response, cancellationToken);
        }
        if (response.Success && response.CatalogUnchanged)
        {
            // A matching catalog hash is the only permission to avoid an authoritative list comparison.
            if (knownCatalogHash.Length == 0 || response.CatalogHash != knownCatalogHash)
                throw new IOException("The conditional document catalog did not match.");
            // Snapshot of the recurring hash. The pull counts as unchanged only if the recurring
            // catalog pull left this hash equal.
            var recurringVersion = _recurringCatalogHash;
            if (response.RecurringProtocolVersion == 1) await PullRecurringCatalogAsync(cancellationToken);
            Volatile.Write(ref _lastPullWasUnchanged, _recurringCatalogHash == recurringVersion);
            await TryPublishReadinessReceiptsAsync(cancellationToken);
            RecordPeerSync();
            return 0;
        }
        // Success and Data are checked only after expansion, so the failure message comes from the
        // expanded response.
        response = ExpandCatalogDelta(response, knownCatalogHash);
        if (!response.Success || response.Data is null) throw new InvalidOperationException(response.Message);
        var freshHubSettings = false;
        LANBEVIADataSet current;
        // Load, merge, save and reload happen under one gate hold, so another settings writer
        // cannot save between this load and save.
        await _workspaceSettingsGate.WaitAsync(cancellationToken);
        try
        {
            var initialWorkspace = await _store.LoadAsync(cancellationToken);
            current = initialWorkspace;
            TraceStage("Local store loaded");
            // FreshHubSettings, when set, overrides the peer's data as the settings source.
            var mergedWorkspaceSettings = WorkspaceSettingsUpdate.Apply(current, FreshHubSettings ?? response.Data);
            // Saves and reloads only when the merge changed something, so `current` then reflects
            // the stored form.
            freshHubSettings = !WorkspaceSettingsUpdate.Matches(current, mergedWorkspaceSettings);
            if (freshHubSettings)
            {
                await _store.SaveAsync(mergedWorkspaceSettings, cancellationToken);
                current = await _store.LoadAsync(cancellationToken);
            }
        }
        finally
        {
            _workspaceSettingsGate.Release();
        }
        // Publish the refreshed shape only after the merged workspace has been committed.
        if (freshHubSettings) WorkspaceSettingsChanged?.Invoke(this, current);
        // A document deleted on either side is skipped below and dropped from the saved list.
        var deletedIds = current.DeletedDocumentIds.Concat(response.Data.DeletedDocumentIds).ToHashSet();
        var localById = current.Documents.ToDictionary(document => document.Id);
        // ToDictionary throws if the reply lists two files for one DocumentId.
        var fileById = response.Files.ToDictionary(file => file.DocumentId);
        var pulled = new List<LANBEVIADocument>();
        var conflicts = current.SyncConflicts.ToList();
        foreach (var remote in response.Data.Documents)
        {
            if (deletedIds.Contains(remote.Id)) continue;
            // A remote document without a file entry is not added to `pulled`, so any local copy
            // carries forward through completeDocuments.
            if (!fileById.TryGetValue(remote.Id, out var file)) continue;
            var localPath = _store.Paths.CreateWorkingCopyPath(remote.Id, remote.OriginalFileName);
            localById.TryGetValue(remote.Id, out LANBEVIADocument? local);
            var hadLocalChange = HasLocalPendingChange(current, remote.Id);
            // True when the local copy is signed no earlier than the remote copy, or the remote
            // copy is unsigned. For example, local signed at 10:00 and remote at 09:00 gives true.
            var remoteCompletesLocal = local?.Status == DocumentStatus.Signed &&
                local.SignedAt is not null &&
                (remote.SignedAt is null || local.SignedAt.Value >= remote.SignedAt.Value);
            // Local work worth protecting exists if remoteCompletesLocal holds. It also exists if
            // a pending local change coincides with a signature, a confirmation, or a pending,
            // failed or blocked queue item other than reconcile or retry.
            var completeLocal = local is not null && (remoteCompletesLocal || hadLocalChange &&
                (local.SignedAt is not null || local.Confirmations.Count > 0 ||
                 current.SyncQueue.Any(item => item.DocumentId == local.Id &&
                     item.Kind is not (SyncOperationKind.ReconcileArtifacts or SyncOperationKind.RetryQueue) &&
                     item.State is SyncState.Pending or SyncState.Failed or SyncState.Blocked)));
            var layoutUpdateApplies = local is not null && IsDeliveredPendingLayoutUpdate(local, remote, current, response.Data);
            // Both sides changed and the remote copy is newer. The local copy stays, and the
            // remote copy is archived as a conflict, unless a delivered layout update applies.
            if (hadLocalChange && local is not null && remote.UpdatedAt > local.UpdatedAt && !layoutUpdateApplies)
            {
                pulled.Add(local);
                var preparedConflict = await SyncConflictArchive.PreserveAsync(
                    _store.Paths.RootFolder, local, remote, "LAN",
                    path => DownloadLanFileAsync(file, false, path, cancellationToken),
                    conflicts, PeerCertificateFingerprint, cancellationToken);
                conflicts.Add(preparedConflict);
                continue;
            }
            // A newer local copy wins outright, with no conflict record.
            if (local is not null && local.UpdatedAt > remote.UpdatedAt)
            {
                pulled.Add(local);
                continue;
            }
            // Short-circuits, so the compatibility check runs only for protected local work, where
            // local is non-null.
            var retainedPullCompatible = completeLocal && await IsCompatibleRetainedPullAsync(
                local!, remote, file, current, cancellationToken, layoutUpdateApplies);
            // Incompatible remote data must not replace signed or confirmed local work. The remote
            // copy is archived with signed protection enabled.
            if (completeLocal && !retainedPullCompatible) {
                pulled.Add(local!);
                var preparedConflict = await SyncConflictArchive.PreserveAsync(
                    _store.Paths.RootFolder, local!, remote, "LAN",
                    path => DownloadLanFileAsync(file, false, path, cancellationToken),
                    conflicts, PeerCertificateFingerprint, cancellationToken,
                    allowSignedProtection: true);
                conflicts.Add(preparedConflict);
                continue;
            }
            var templateCopyPath = localPath + ".template";
            // A compatible retained pull reuses the existing files, so nothing is downloaded.
            if (retainedPullCompatible) {
                localPath = local!.WorkingCopyPath;
                templateCopyPath = local.UnsignedCopyPath;
            }
            else {
                Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);
                await DownloadLanFileAsync(file, false, localPath, cancellationToken);
                // The template copy is fetched only when the peer advertises a template hash.
                if (!string.IsNullOrWhiteSpace(file.TemplateHash))
                    await DownloadLanFileAsync(file, true, templateCopyPath, cancellationToken);
            }
            // Recurrence settings follow the remote copy only when either side has a schedule.
            // Otherwise the local values stand.
            var explicitRemoteAdjustments = remote.RecurrenceSchedule is not null ||
                local?.RecurrenceSchedule is not null;
            // A retained copy keeps local signing state and takes remote workflow fields, with
            // UpdatedAt as the later of both. Otherwise the remote record is used with local file
            // paths and the existing signed copy path.
            pulled.Add(retainedPullCompatible
                ? local! with
                {
                    Areas = remote.Areas,
                    TabletDisabled = remote.TabletDisabled,
                    WorkflowOrder = remote.WorkflowOrder,
                    SupersededByDocumentId = remote.SupersededByDocumentId,
                    WorkflowExceptions = remote.WorkflowExceptions,
                    RecurrenceSchedule = remote.RecurrenceSchedule,
                    RecurrenceEnabled = explicitRemoteAdjustments ? remote.RecurrenceEnabled : local!.RecurrenceEnabled,
                    RecurrenceWeekdayMask = explicitRemoteAdjustments ? remote.RecurrenceWeekdayMask : local!.RecurrenceWeekdayMask,
                    RecurrenceDayAreaIds = explicitRemoteAdjustments ? remote.RecurrenceDayAreaIds : local!.RecurrenceDayAreaIds,
                    RecurrenceDayAreaGroups = explicitRemoteAdjustments
                        ? remote.RecurrenceDayAreaGroups : local!.RecurrenceDayAreaGroups,
                    WorkingCopyPath = localPath,
                    UnsignedCopyPath = File.Exists(templateCopyPath) ? templateCopyPath : local!.UnsignedCopyPath,
                    UpdatedAt = local!.UpdatedAt > remote.UpdatedAt ? local.UpdatedAt : remote.UpdatedAt
                }
                : remote with
                {
                    WorkingCopyPath = localPath,
                    UnsignedCopyPath = File.Exists(templateCopyPath) ? templateCopyPath : "",
                    SignedCopyPath = local?.SignedCopyPath ?? "",
                    UpdatedAt = remote.UpdatedAt
                });
        }
        // Local documents neither pulled nor deleted are saved unchanged.
        var completeDocuments = current.Documents
            .Where(document => !deletedIds.Contains(document.Id))
            .Where(document => !pulled.Any(pulledDocument => pulledDocument.Id == document.Id)).ToArray();
        // Synced queue items are dropped. Pending, failed and blocked work stays queued.
        var unpublishedPullOperations = current.SyncQueue.Where(item =>
            item.State != SyncState.Synced).ToArray();
        await _workspaceSettingsGate.WaitAsync(cancellationToken);
        try
        {
            // Settings are reapplied to the final dataset. Conflicts are deduplicated by Id,
            // keeping the first entry, and existing conflicts precede new ones.
            await _store.SaveAsync(WorkspaceSettingsUpdate.Apply(current with
            {
                DeletedDocumentIds = deletedIds.ToArray(),
                PublishedDocumentWithdrawals = response.Data!.PublishedDocumentWithdrawals,
                PublishedDocumentReplacements = response.Data.PublishedDocumentReplacements,
                Documents = pulled.Concat(completeDocuments).ToArray(),
                SyncQueue = unpublishedPullOperations,
                DeliveryReceipts = DeliveryReceiptPolicy.Merge(
                    current.DeliveryReceipts, response.Data.DeliveryReceipts),
                SyncConflicts = conflicts.GroupBy(conflict => conflict.Id).Select(group => group.First()).ToArray()
            }, FreshHubSettings ?? response.Data), cancellationToken);
        }
        finally
        {
            _workspaceSettingsGate.Release();
        }
        TraceStage($"Pull saved: {pulled.Count} documents");
        if (response.RecurringProtocolVersion == 1) await PullRecurringCatalogAsync(cancellationToken);
        // Runs only after the save succeeds, so a failed save leaves the old catalog hash in
        // place.
        RememberCatalog(response);
        await TryPublishReadinessReceiptsAsync(cancellationToken);
        RecordPeerSync();
        return pulled.Count + current.Documents.Count(document => deletedIds.Contains(document.Id));
    }
}
