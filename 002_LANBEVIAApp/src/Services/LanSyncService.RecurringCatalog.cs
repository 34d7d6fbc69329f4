using System.Security.Cryptography;
using System.Text.Json;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Publications;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;

namespace LANBEVIA.App.Services;

public sealed partial class LanSyncService : IReceiptedSyncTransport, IRecurringSyncTransport
{
    public async Task<LanPublicationDeviceStatus> ReadPublicationReadinessAsync(string deviceId, Guid documentId, CancellationToken token = default)
    {
        if (!_isHub) throw new InvalidOperationException("Read device delivery on the PC.");
        await using var ownership = await _store.AcquireAssetOwnershipAsync(token).ConfigureAwait(false);
        var data = await _store.WithAssetOwnership(ownership).LoadAsync(token).ConfigureAwait(false);
        var access = await DepartmentAccessStore.GetAsync(deviceId, token, ownership).ConfigureAwait(false);
        var document = data.Documents.SingleOrDefault(a => a.Id == documentId);
        var week = data.RecurringWeekSnapshots.SingleOrDefault(snapshot => snapshot.Id == documentId);
        // An id that matches neither a document nor a week is reported as a copy failure instead
        // of throwing.
        if (document is null && week is null)
            return new LanPublicationDeviceStatus(new PublicationReadinessDecision(PublicationDeviceStatus.Blocked, PublicationBlockReason.LocalSaveFailed), default);
        var binding = document is not null
            ? await BuildPublicationBindingAsync(deviceId, data, document, access, ownership, token).ConfigureAwait(false)
            : await BuildWeekPublicationBindingAsync(deviceId, week!, access, ownership, token).ConfigureAwait(false);
        if (binding is null) return new LanPublicationDeviceStatus(new PublicationReadinessDecision(PublicationDeviceStatus.Blocked, PublicationBlockReason.LocalSaveFailed), default);
        var entry = await ReadinessStore.GetAsync(binding, token, ownership).ConfigureAwait(false);
        // A stored entry for the same publication keeps its own binding, so the evaluation uses
        // what the device was actually given.
        if (entry is not null && SamePublication(entry.Binding, binding)) binding = entry.Binding;
        var canStartWork = document is not null
            ? access.CanAccess(data, document) && PublishedDocumentWithdrawalPolicy.CanStartNewWork(data, document)
            : LanDeviceDepartmentAccessPolicy.CanAccessDepartment(access, data, week!.Key.DepartmentId) &&
              PublishedDocumentWithdrawalPolicy.CanStartNewWork(data, week.Template);
        return new LanPublicationDeviceStatus(PublicationReadinessPolicy.Evaluate(binding, entry, ReadinessAdmission(deviceId, access, binding, canStartWork)), entry?.PcReceivedAt);
    }
    private async Task<LanSyncResponse> ReceivePublicationReceiptAsync(LanSyncRequest request, CancellationToken token)
    {
        RequireApprovedRecurringPeer(request); var receipt = request.PublicationReceipt ?? throw new InvalidDataException("Device file report is missing.");
        await using var ownership = await _store.AcquireAssetOwnershipAsync(token).ConfigureAwait(false);
        var data = await _store.WithAssetOwnership(ownership).LoadAsync(token).ConfigureAwait(false);
        var document = data.Documents.SingleOrDefault(a => a.Id == receipt.Binding.DocumentId);
        var week = data.RecurringWeekSnapshots.SingleOrDefault(snapshot => snapshot.Id == receipt.Binding.DocumentId);
        if (document is not null) await RequireDepartmentAccessAsync(request, data, document, ownership, token).ConfigureAwait(false);
        else if (week is not null) await RequireRecurringDepartmentAccessAsync(request, data, week.Key, week.Template, ownership, token).ConfigureAwait(false);
        else throw new StoreConflictException("The published document is missing.");
        var access = await DepartmentAccessStore.GetAsync(request.DeviceId, token, ownership).ConfigureAwait(false);
        var binding = document is not null
            ? await BuildPublicationBindingAsync(request.DeviceId, data, document, access, ownership, token).ConfigureAwait(false)
            : await BuildWeekPublicationBindingAsync(request.DeviceId, week!, access, ownership, token).ConfigureAwait(false);
        _ = binding ?? throw new StoreConflictException("The published files are missing.");
        var entry = await ReadinessStore.GetAsync(binding, token, ownership).ConfigureAwait(false);
        // A receipt is recorded only against the binding that is stored now. A rebuilt binding
        // that no longer matches means the device holds an outdated publication.
        if (entry is null || !SamePublication(entry.Binding, binding))
            throw new StoreConflictException("The publication changed. Refresh document delivery.");
        // Admission is passed as able to start work because department access was already enforced
        // above.
        await ReadinessStore.RecordAsync(entry.Binding, receipt, ReadinessAdmission(request.DeviceId, access, entry.Binding, true), token, ownership).ConfigureAwait(false);
        return new LanSyncResponse { Success = true };
    }
    private async Task RememberPublicationAssignmentsAsync(LanSyncResponse response, CancellationToken token, bool recurring = false)
    {
        // Peers without this capability send no publication list, so the stored assignments are
        // left as they are.
        if (response.Capabilities?.Supports("publication-readiness-v1") != true) return;
        // At most 4096 entries, with one per document id. A duplicate id rejects the whole list
        // before anything is stored.
        if (response.Publications.Count > 4096 ||
            response.Publications.Select(item => item.Binding.DocumentId).Distinct().Count() != response.Publications.Count)
            throw new InvalidDataException("Invalid device publication list.");
        foreach (var item in response.Publications)
        {
            PublicationReadinessPolicy.Normalize(item.Binding);
            // Every binding must name this device and the PC certificate of this connection. One
            // bad entry rejects the whole list, so nothing is partly saved.
            if (item.Binding.DeviceId != DeviceId || !LanSecurity.KeysMatch(item.Binding.PcCertificateFingerprint, PeerCertificateFingerprint) ||
                item.ReceiptSequence < 0) throw new InvalidDataException("Publication belongs to a different device connection.");
        }
        // Only the half of the list this response covers, either recurring weeks or plain
        // documents, is replaced. The other half is kept.
        _peerPublications = _peerPublications.Where(item => (item.Week is not null) != recurring).Concat(response.Publications).ToArray();
        Directory.CreateDirectory(Path.GetDirectoryName(PublicationAssignmentsPath)!);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(_peerPublications, JsonOptions);
        // The serialized list is capped at 4 MiB before anything is written.
        if (bytes.Length > 4 * 1024 * 1024) throw new InvalidDataException("Publication list is too large.");
        await using var ownership = await _store.AcquireAssetOwnershipAsync(token).ConfigureAwait(false);
        using var source = new MemoryStream(bytes);
        await SyncedFileWriter.WriteAsync(source, PublicationAssignmentsPath, token, ownership).ConfigureAwait(false);
    }
#if LEGACY_REPEAT // repeat of LifecycleCheckpoint; Volatile.Read needs the class in LanSyncService.UploadTransport.cs
    private readonly record struct LifecycleCheckpoint(DateOnly Date, int Refresh)
    {
        /// <summary>
        /// A Refresh of -1 never equals a real generation, since the generation only grows from its
        /// start. The first call therefore always runs.
        /// </summary>
        public static LifecycleCheckpoint None { get; } = new(default, -1);
    }
#endif

    public async Task RunExclusivePullAsync(Func<CancellationToken, Task> operation, CancellationToken cancellationToken = default)
    {
        await _clientPullGate.WaitAsync(cancellationToken);
        try
        {
            // The pull gate is taken first, then the workspace settings gate, and they are
            // released in reverse order. Other holders of both gates must keep this order to avoid
            // deadlock.
            await _workspaceSettingsGate.WaitAsync(cancellationToken);
            try
            {
                // Quarantine is checked only after both gates are held, so it cannot start between
                // the check and the operation.
                ThrowIfWorkspaceQuarantined();
                await operation(cancellationToken);
            }
            finally { _workspaceSettingsGate.Release(); }
        }
        finally { _clientPullGate.Release(); }
    }
    /// <summary>
    /// Any bump makes the stored checkpoint stale, so the next EnsureRecurringWeeksAsync call
    /// rebuilds the weeks even on the same day.
    /// </summary>
    public void InvalidateRecurringSchedule() => Interlocked.Increment(ref _recurringLifecycleGeneration);

    public async Task EnsureRecurringWeeksAsync(CancellationToken token = default)
    {
        if (!_isHub) return;
        var date = DateOnly.FromDateTime(DateTime.Today);
        var generation = Volatile.Read(ref _recurringLifecycleGeneration);
        // This fast path skips the gate when the week schedule was already made for today at the
        // current generation.
        if (Volatile.Read(ref _recurringLifecycleCheckpoint) == new LifecycleCheckpoint(date, generation)) return;
        await _recurringLifecycleGate.WaitAsync(token);
        try
        {
            // The generation and checkpoint are read again inside the gate, so a caller that
            // waited behind another run does not redo the work.
            generation = Volatile.Read(ref _recurringLifecycleGeneration);
            if (Volatile.Read(ref _recurringLifecycleCheckpoint) == new LifecycleCheckpoint(date, generation)) return;
            await new RecurringWeekLifecycle(_store).EnsureScheduledWeeksAsync(date, token);
            // The checkpoint records the generation read before the run. An
            // InvalidateRecurringSchedule call during the run leaves it stale, so the next call
            // runs again.
            Volatile.Write(ref _recurringLifecycleCheckpoint, new LifecycleCheckpoint(date, generation));
            // Bumping the revision tells readers that the set of received documents may have
            // changed.
            Interlocked.Increment(ref _receivedDocumentRevision);
        }
        finally { _recurringLifecycleGate.Release(); }
    }

    private async Task<LanSyncResponse> CreateRecurringCatalogAsync(LanSyncRequest request, CancellationToken token)
    {
        if (!_isHub || request.RecurringProtocolVersion != RecurringProtocolVersion)
            throw new InvalidOperationException("Update both apps to use recurring tasks.");
        RequireApprovedRecurringPeer(request);
        ThrowIfWorkspaceQuarantined();
        await EnsureRecurringWeeksAsync(token);
        await using var ownership = await _store.AcquireAssetOwnershipAsync(token);
        // The peer approval and quarantine are checked again after ownership is taken, because
        // either may have changed while this call was waiting for the store.
        RequireApprovedRecurringPeer(request);
        ThrowIfWorkspaceQuarantined();
        var data = await _store.WithAssetOwnership(ownership).LoadAsync(token);
        var access = await DepartmentAccessStore.GetAsync(request.DeviceId, token, ownership);
        var weeks = data.RecurringWeekSnapshots.Where(snapshot => LanDeviceDepartmentAccessPolicy.CanAccessDepartment(access, data, snapshot.Key.DepartmentId) &&
            PublishedDocumentWithdrawalPolicy.CanStartNewWork(data, snapshot.Template)).ToArray();
        var keys = weeks.Select(item => item.Key).ToHashSet();
        var occurrences = data.RecurringTaskOccurrences.Where(item => keys.Contains(item.WeekKey)).ToArray();
        var ids = occurrences.Select(item => item.Id).ToHashSet();
        var submissions = data.RecurringTaskSubmissions.Where(item => ids.Contains(item.OccurrenceId)).ToArray();
        var captures = submissions.Select(item => item.Id).ToHashSet();
        var originals = new List<LanRecurringOriginal>();
        foreach (var snapshot in weeks)
        {
            var identity = await FileIdentityAsync(snapshot.Template.UnsignedCopyPath, token, ownership);
            originals.Add(new LanRecurringOriginal(snapshot.Key, identity.Hash, identity.Length));
        }
        var catalog = new RecurringTaskCatalog(
            weeks.Select(item => item with { Template = item.Template with { WorkingCopyPath = "", UnsignedCopyPath = "", SignedCopyPath = "" } }).ToArray(),
            occurrences, submissions, data.RecurringSubmissionDecisions.Where(item => captures.Contains(item.SubmissionId)).ToArray(),
            data.RecurringSubmissionReceipts.Where(item => captures.Contains(item.SubmissionId)).ToArray(),
            data.RecurringWeekDeliveryProofs.Where(item => keys.Contains(item.Key)).ToArray())
        {
            Backups = data.RecurringWeekBackupProofs.Where(item => keys.Contains(item.Key)).ToArray()
        };
        // The hash covers the filtered catalogue and the original identities together. If either
        // part changes, the device sees a new hash and gets the full catalogue again.
        var hash = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { catalog, originals }, JsonOptions)));
        // When the device already holds this hash, the catalogue and originals are left out of the
        // response. Publications are always sent.
        var unchanged = request.RecurringCatalogHash == hash;
        var publications = await AddWeekPublicationAssignmentsAsync(request, weeks, access, ownership, token);
        return new LanSyncResponse
        {
            Success = true, RecurringProtocolVersion = RecurringProtocolVersion, RecurringCatalogHash = hash,
            RecurringCatalog = unchanged ? null : catalog, RecurringOriginals = unchanged ? [] : originals,
            Publications = publications
        };
    }

    private async Task<LanSyncResponse> CreateRecurringOriginalChunkAsync(LanSyncRequest request, CancellationToken token)
    {
        if (!_isHub || request.RecurringProtocolVersion != RecurringProtocolVersion || request.RecurringWeek is null)
            throw new InvalidOperationException("Update both apps to use recurring tasks.");
        await using var ownership = await _store.AcquireAssetOwnershipAsync(token);
        RequireApprovedRecurringPeer(request);
        var data = await _store.WithAssetOwnership(ownership).LoadAsync(token);
        var snapshot = data.RecurringWeekSnapshots.SingleOrDefault(item => item.Key == request.RecurringWeek && item.Id == request.FileDocumentId)
            ?? throw new UnauthorizedAccessException("The weekly original is not available to this device.");
        await RequireRecurringDepartmentAccessAsync(request, data, snapshot.Key, snapshot.Template, ownership, token);
        var identity = await FileIdentityAsync(snapshot.Template.UnsignedCopyPath, token, ownership);
        // The offset may equal the file length so that the device can reach the end. Anything past
        // it, or negative, is rejected before the subtraction below can go negative.
        if (request.FileOffset < 0 || request.FileOffset > identity.Length) throw new IOException("Invalid weekly original download position.");
        // Each chunk holds at most 256 KiB. Example: a 600 KiB original gives 256, 256 and 88 KiB,
        // read from offsets 0, 262144 and 524288. An offset equal to the length gives an empty
        // chunk.
        var byteCount = (int)Math.Min(256 * 1024L, identity.Length - request.FileOffset);
        var bytes = new byte[byteCount];
        await using var source = new FileStream(snapshot.Template.UnsignedCopyPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.Asynchronous);
        source.Position = request.FileOffset; await source.ReadExactlyAsync(bytes, token);
        return new LanSyncResponse { Success = true, ContentHash = identity.Hash, TotalBytes = identity.Length, ChunkBase64 = Convert.ToBase64String(bytes) };
    }
}
