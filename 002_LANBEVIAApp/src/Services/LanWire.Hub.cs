/*
 * Handles the hub side of LAN sync for this service and the tablet's push. On the hub it builds
 * catalogs of tablet-visible documents, reports whether an unsigned original is missing, stores
 * one when it is, and files signed or workflow pushes against hash checks and PC receipts. Each
 * device's department access comes from a lazily created store. Tablets cache the policy the hub
 * sends, tied to the peer certificate fingerprint. Hub handlers acquire asset ownership before
 * loading the data set and pass it to every read and save. Pushes are serialized by
 * _receivePushGate, which RunExclusiveReceiveAsync also takes.
 */
using System.Security.Cryptography;
using System.Text.Json;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Publications;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;

namespace LANBEVIA.App.Services;

/// <summary>Hub command handlers (pull, push, template) and the department access joins.</summary>
public sealed partial class LanSyncService
{
    /// <summary>
    /// Created on first use under _departmentAccessStoreGate, so concurrent callers share one
    /// instance built from the store paths and the registry clock.
    /// </summary>
    private LanDeviceDepartmentAccessStore DepartmentAccessStore
    {
        get { lock (_departmentAccessStoreGate) return _departmentAccessStore ??= new LanDeviceDepartmentAccessStore(_store.Paths, _registryClock); }
    }

    /// <summary>
    /// Reads the device's access without asset ownership, unlike the handlers below that pass their
    /// held ownership.
    /// </summary>
    public Task<LanDeviceDepartmentAccess> GetDeviceDepartmentAccessAsync(string deviceId, CancellationToken token = default) =>
        DepartmentAccessStore.GetAsync(deviceId, token);

    /// <summary>
    /// Hub only. Ownership is taken before loading, so the data set passed to SetAsync and the save
    /// run under the same ownership; expectedRevision is passed through unchanged.
    /// </summary>
    public async Task<LanDeviceDepartmentAccess> SetDeviceDepartmentAccessAsync(string deviceId, bool allowAll,
        IEnumerable<int> departmentIds, long expectedRevision, CancellationToken token = default)
    {
        if (!_isHub) throw new InvalidOperationException("Configure device departments on the PC.");
        await using var ownership = await _store.AcquireAssetOwnershipAsync(token);
        var data = await _store.WithAssetOwnership(ownership).LoadAsync(token);
        var saved = await DepartmentAccessStore.SetAsync(deviceId, allowAll, departmentIds, data, expectedRevision, token, ownership);
        // Listeners are notified only after the save returns; a null _workspaceChanges skips
        // notification.
        _workspaceChanges?.Pulse();
        return saved;
    }

    /// <summary>
    /// Throws for a document that is null (not found) or not covered by the device's access, so
    /// callers may dereference the document afterwards.
    /// </summary>
    private async Task RequireDepartmentAccessAsync(LanSyncRequest request, LANBEVIADataSet data, LANBEVIADocument? document,
        DocumentAssetTransaction.Ownership? ownership, CancellationToken token)
    {
        var access = await DepartmentAccessStore.GetAsync(request.DeviceId, token, ownership);
        if (document is null || !access.CanAccess(data, document))
            throw new UnauthorizedAccessException("The document is no longer assigned to this tablet.");
    }

    /// <summary>
    /// All three must hold: the template exists, the week key's department is allowed for the
    /// device, and the withdrawal policy still permits new work on the template.
    /// </summary>
    private async Task RequireRecurringDepartmentAccessAsync(LanSyncRequest request, LANBEVIADataSet data, RecurringWeekKey key,
        LANBEVIADocument? template, DocumentAssetTransaction.Ownership? ownership, CancellationToken token)
    {
        var access = await DepartmentAccessStore.GetAsync(request.DeviceId, token, ownership);
        if (template is null || !LanDeviceDepartmentAccessPolicy.CanAccessDepartment(access, data, key.DepartmentId) ||
            !PublishedDocumentWithdrawalPolicy.CanStartNewWork(data, template))
            throw new UnauthorizedAccessException("The weekly task is not available to this device.");
    }

    /// <summary>
    /// Upload access has no separate department check here; it relies entirely on
    /// ValidateAssetAccessAsync.
    /// </summary>
    private Task RequireUploadDepartmentAccessAsync(LanSyncRequest request, CancellationToken token) =>
        ValidateAssetAccessAsync(request, token);

    /// <summary>
    /// Tablet side. The first call loads the assignment from preferences; the default "null"
    /// deserializes to null, and a JsonException is swallowed, so a bad stored value acts as absent
    /// and is retried on the next call. The policy is returned only when its fingerprint matches
    /// the current peer certificate, so an assignment from another PC yields null.
    /// </summary>
    private LanDeviceDepartmentAccess? PeerDepartmentPolicy()
    {
        lock (_peerRouteGate)
        {
            if (_peerDepartmentAssignment is null)
            {
                try { _peerDepartmentAssignment = JsonSerializer.Deserialize<PeerDepartmentAssignment>(_lanPreferences.Get(PeerDepartmentAssignmentKey, "null"), JsonOptions)!; }
                catch (JsonException) { }
            }
            return _peerDepartmentAssignment is { } assignment && LanSecurity.KeysMatch(assignment.Fingerprint, PeerCertificateFingerprint)
                ? assignment.Policy : null;
        }
    }

    /// <summary>
    /// With no cached policy every department is allowed; otherwise the shared department policy
    /// decides.
    /// </summary>
    internal bool PeerAllowsDepartment(LANBEVIADataSet data, int departmentId) =>
        PeerDepartmentPolicy() is not { } policy || LanDeviceDepartmentAccessPolicy.CanAccessDepartment(policy, data, departmentId);

    /// <summary>
    /// Like PeerAllowsDepartment, but per document using the policy's own CanAccess.
    /// </summary>
    internal bool PeerAllowsDocument(LANBEVIADataSet data, LANBEVIADocument document) =>
        PeerDepartmentPolicy() is not { } policy || policy.CanAccess(data, document);

    /// <summary>A department tile is shown when it, a parent or one of its subdepartments is assigned.</summary>
    public bool PeerCanNavigateDepartment(LANBEVIADataSet data, int departmentId) =>
        _isHub || PeerDepartmentPolicy() is not { } policy ||
        LanDeviceDepartmentAccessPolicy.CanAccessDepartment(policy, data, departmentId) ||
        policy.DepartmentIds.Any(id => StorableSectorHierarchy.IsDescendantOf(departmentId, id, data.SectorParents));

    /// <summary>
    /// A response without a policy leaves the earlier assignment in place. Memory and preferences
    /// are updated under the same gate that PeerDepartmentPolicy reads under, so the two stay in
    /// step.
    /// </summary>
    private void RememberPeerDepartmentAssignment(LanSyncResponse response)
    {
        if (response.DeviceDepartmentPolicy is not { } policy) return;
        lock (_peerRouteGate)
        {
            _peerDepartmentAssignment = new PeerDepartmentAssignment(PeerCertificateFingerprint, policy);
            _lanPreferences.Set(PeerDepartmentAssignmentKey, JsonSerializer.Serialize(_peerDepartmentAssignment, JsonOptions));
        }
    }

    /// <summary>
    /// Keeps only documents the requesting device may access, drops files whose DocumentId is not
    /// among them, and attaches the access so the tablet can remember it. Data must be non-null.
    /// </summary>
    private async Task<LanSyncResponse> FilterDepartmentCatalogAsync(LanSyncRequest request, LanSyncResponse response, CancellationToken token)
    {
        var access = await DepartmentAccessStore.GetAsync(request.DeviceId, token);
        var data = response.Data!;
        var documents = data.Documents.Where(document => access.CanAccess(data, document)).ToArray();
        var ids = documents.Select(document => document.Id).ToHashSet();
        return response with
        {
            Data = data with { Documents = documents },
            Files = response.Files.Where(file => ids.Contains(file.DocumentId)).ToArray(),
            DeviceDepartmentPolicy = access
        };
    }

    /// <summary>
    /// A null id means the whole catalog; CreateScopedPullResponseAsync passes one id.
    /// </summary>
    private Task<LanSyncResponse> CreatePullResponseAsync(CancellationToken token) => CreateCatalogResponseAsync(null, token);

    private Task<LanSyncResponse> CreateScopedPullResponseAsync(Guid documentId, CancellationToken token) =>
        CreateCatalogResponseAsync(documentId, token);

    /// <summary>
    /// The catalog lists tablet-visible documents with the hash and size of their working copy and
    /// template; file bytes are fetched afterwards in chunks with "file".
    /// </summary>
    private async Task<LanSyncResponse> CreateCatalogResponseAsync(Guid? documentId, CancellationToken token)
    {
        // Quarantine is checked before ownership is acquired, so a quarantined workspace fails
        // without waiting on ownership.
        ThrowIfWorkspaceQuarantined();
        await using var ownership = await _store.AcquireAssetOwnershipAsync(token);
        var data = await _store.WithAssetOwnership(ownership).LoadAsync(token);
        // A document is listed only if it matches the optional id, is not tablet-disabled, a
        // private draft or superseded, and its working copy exists on disk. A superseded document
        // requested by id therefore yields an empty catalog.
        var documents = data.Documents.Where(document => (documentId is null || document.Id == documentId) &&
            !document.TabletDisabled && !document.IsPrivateDraft && !document.SupersededByDocumentId.HasValue &&
            File.Exists(document.WorkingCopyPath)).ToArray();
        var files = new List<LanSyncDocumentFile>();
        foreach (var document in documents)
        {
            var content = await FileIdentityAsync(document.WorkingCopyPath, token, ownership);
            // Without an unsigned copy on disk the template hash is "" and its length 0.
            var template = File.Exists(document.UnsignedCopyPath)
                ? await FileIdentityAsync(document.UnsignedCopyPath, token, ownership) : null;
            files.Add(new LanSyncDocumentFile(document.Id, document.OriginalFileName, "", content.Hash, content.Length,
                template?.Hash ?? "", template?.Length ?? 0));
        }
        // SyncQueue is emptied so the hub's own queue is never sent to tablets.
        return new LanSyncResponse
        {
            Success = true,
            Data = data with { Documents = documents, SyncQueue = [] },
            Files = files
        };
    }

    /// <summary>
    /// NeedsUnsignedTemplate is true when the hub has no unsigned copy file, telling the tablet to
    /// upload it; the access check has already ruled out a null document.
    /// </summary>
    private async Task<LanSyncResponse> CreateTemplateStatusResponseAsync(LanSyncRequest request, CancellationToken token)
    {
        RequireApprovedRecurringPeer(request);
        await using var ownership = await _store.AcquireAssetOwnershipAsync(token);
        var data = await _store.WithAssetOwnership(ownership).LoadAsync(token);
        var document = data.Documents.SingleOrDefault(item => item.Id == request.FileDocumentId);
        await RequireDepartmentAccessAsync(request, data, document, ownership, token);
        return new LanSyncResponse { Success = true, NeedsUnsignedTemplate = !File.Exists(document!.UnsignedCopyPath) };
    }

    /// <summary>Stores an unsigned original the PC is missing; an existing original is never replaced.</summary>
    private async Task<LanSyncResponse> ReceiveTemplateAsync(LanSyncRequest request, CancellationToken token)
    {
        RequireApprovedRecurringPeer(request);
        await using var ownership = await _store.AcquireAssetOwnershipAsync(token);
        var store = _store.WithAssetOwnership(ownership);
        var data = await store.LoadAsync(token);
        var document = data.Documents.SingleOrDefault(item => item.Id == request.FileDocumentId);
        await RequireDepartmentAccessAsync(request, data, document, ownership, token);
        // An existing original is kept and success is returned without decoding the upload, so
        // repeated uploads are harmless.
        if (File.Exists(document!.UnsignedCopyPath)) return new LanSyncResponse { Success = true };
        // A missing body decodes to zero bytes and is rejected; otherwise the uppercase hex
        // SHA-256 must equal the sent hash, ignoring case.
        var bytes = Convert.FromBase64String(request.UnsignedFileBase64 ?? "");
        if (bytes.Length == 0 || !string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), request.UnsignedFileHash, StringComparison.OrdinalIgnoreCase))
            throw new IOException("The unsigned original did not arrive intact. Retry sync.");
        // The file is written beside the working copy with a ".template" suffix before the row is
        // saved, so the saved UnsignedCopyPath names a file already on disk.
        var path = document.WorkingCopyPath + ".template";
        using (var source = new MemoryStream(bytes)) await SyncedFileWriter.WriteAsync(source, path, token, ownership);
        await store.SaveAsync(data with { Documents = data.Documents.Select(item => item.Id == document.Id ? item with { UnsignedCopyPath = path } : item).ToArray() }, token);
        return new LanSyncResponse { Success = true };
    }

    /// <summary>
    /// Order: push gate, then asset ownership, then the quarantine and approval checks; the gate is
    /// released in finally even when a check throws.
    /// </summary>
    private async Task<LanSyncResponse> ReceivePushAsync(LanSyncRequest request, CancellationToken token)
    {
        await _receivePushGate.WaitAsync(token);
        try
        {
            await using var ownership = await _store.AcquireAssetOwnershipAsync(token);
            ThrowIfWorkspaceQuarantined();
            RequireApprovedRecurringPeer(request);
            return await ReceivePushCoreAsync(request, _store.WithAssetOwnership(ownership), ownership, token);
        }
        finally { _receivePushGate.Release(); }
    }

    /// <summary>
    /// Files a signed document sent by a tablet into the PC output folder and answers with a PC
    /// receipt for its queue item. A queue item already received is answered from its receipt.
    /// Workflow reports and orders update the hub's row.
    /// </summary>
    private async Task<LanSyncResponse> ReceivePushCoreAsync(LanSyncRequest request, JsonDocumentStore store,
        DocumentAssetTransaction.Ownership ownership, CancellationToken token)
    {
        // Only a push whose queue item names the same document and carries one of the four listed
        // operations passes.
        var document = request.Document ?? throw new InvalidDataException("The signed document is missing.");
        var item = request.QueueItem ?? throw new InvalidDataException("The sync item is missing.");
        if (item.DocumentId != document.Id || item.Operation is not ("signed" or "workflow-exception" or "workflow-exception-resolved" or "workflow-order"))
            throw new InvalidDataException("Unsupported LAN push.");
        var data = await store.LoadAsync(token);
        var existing = data.Documents.SingleOrDefault(candidate => candidate.Id == document.Id);
        // Access is judged on the hub's row when it exists, else on the tablet's copy.
        await RequireDepartmentAccessAsync(request, data, existing ?? document, ownership, token);
        // A repeated delivery with a saved PC receipt (OutputSavedAt set) is verified against the
        // item and answered from that receipt without refiling.
        var known = data.DeliveryReceipts.FirstOrDefault(receipt => IsPcReceiptForRequest(receipt, request));
        if (known?.OutputSavedAt is not null)
        {
            DeliveryReceiptPolicy.Verify(known, item);
            return new LanSyncResponse { Success = true, Receipt = known };
        }
        // A push for a document the hub does not hold is rejected here.
        var stored = existing ?? throw new InvalidOperationException("Document not found.");
        // Workflow pushes save only the merged exceptions and the order. Their receipt is built
        // from the item's hash and size and is not stored in DeliveryReceipts.
        if (item.Operation != "signed")
        {
            // A workflow report or order takes only those lists from the tablet's row.
            await store.SaveAsync(data with { Documents = data.Documents.Select(row => row.Id == stored.Id
                ? stored with { WorkflowExceptions = MergeWorkflowExceptions(stored, document), WorkflowOrder = document.WorkflowOrder } : row).ToArray() }, token);
            // Interlocked keeps the revision counter correct when pushes and readers run on
            // different threads.
            Interlocked.Increment(ref _receivedDocumentRevision);
            _workspaceChanges?.Pulse();
            return new LanSyncResponse { Success = true, Receipt = new SyncDeliveryReceipt { DocumentId = item.DocumentId, QueueItemId = item.Id,
                PayloadHash = item.PayloadHash, SizeBytes = item.PayloadSizeBytes, Destination = "PC" } };
        }
        // Each confirmation the tablet adds passes the PC's own signing checks against the hub's
        // row before anything is filed.
        foreach (var confirmation in document.Confirmations.Where(added => stored.Confirmations.All(saved => saved.Id != added.Id)))
        {
            // Confirmations new by Id are checked in sequence against the hub row with earlier
            // accepted ones already appended, so each check sees the ones before it.
            await DocumentWorkflowService.RequireSignableAsync(data, stored, confirmation, token);
            stored = stored with { Confirmations = stored.Confirmations.Append(confirmation).ToArray() };
        }
        // The payload comes from a trusted upload file when one is registered, else from the
        // base64 body; either way its length and SHA-256 must match the queue item.
        var payload = request.TrustedUploadPaths?.TryGetValue(LanUploadAssetRole.Payload, out var payloadPath) == true
            ? await File.ReadAllBytesAsync(payloadPath, token)
            : Convert.FromBase64String(request.PayloadFileBase64 ?? "");
        if (payload.LongLength != item.PayloadSizeBytes ||
            !string.Equals(Convert.ToHexString(SHA256.HashData(payload)), item.PayloadHash, StringComparison.OrdinalIgnoreCase))
            throw new IOException("The signed file did not arrive intact. Retry sync.");
        var unsigned = string.IsNullOrEmpty(request.UnsignedFileBase64) ? null : Convert.FromBase64String(request.UnsignedFileBase64);
        // The hub's working copy path is kept; a new one is made from the document id and file
        // name only when there is no hub row.
        var workingPath = existing?.WorkingCopyPath ?? store.Paths.CreateWorkingCopyPath(document.Id, document.OriginalFileName);
        // The admission lives until the method ends and is passed to the write below.
        await using var admission = await PrepareCapturedPdfAdmissionAsync(request, existing, workingPath, payload, unsigned, store, ownership, token);
        // Without SignedAt the current clock time is used, and that one value picks both the
        // folder and the file name.
        var signedAt = document.SignedAt ?? _registryClock.GetUtcNow();
        var folder = store.Paths.GetSignedFolder(data.SignedRootFolder, existing ?? document, signedAt);
        Directory.CreateDirectory(folder);
        var signedPath = DocumentWorkflowService.CreateSigningWritePath(folder, existing ?? document, signedAt);
        using (var source = new MemoryStream(payload)) await WriteReceivedAssetAsync(source, signedPath, admission, ownership, token);
        // The receipt is made from the file just written and replaces any earlier PC receipt for
        // this request in the save below.
        var receipt = await DeliveryReceiptPolicy.ForFileAsync(item, signedPath, "PC", true, token);
        // The tablet's row is taken, but the file paths come from the hub row and the signed
        // fields from the queue item and written path.
        var updated = document with
        {
            WorkingCopyPath = existing?.WorkingCopyPath ?? "", UnsignedCopyPath = existing?.UnsignedCopyPath ?? "",
            SignedCopyPath = signedPath, OutputDeliveryPending = false, LastSignedQueueItemId = item.Id,
            SignedPayloadHash = item.PayloadHash, SignedPayloadSizeBytes = item.PayloadSizeBytes,
            WorkflowExceptions = MergeWorkflowExceptions(stored, document)
        };
        // The old row is removed and the updated one appended, so the document appears exactly
        // once.
        await store.SaveAsync(data with
        {
            Documents = data.Documents.Where(candidate => candidate.Id != document.Id).Append(updated).ToArray(),
            DeliveryReceipts = data.DeliveryReceipts.Where(candidate => !IsPcReceiptForRequest(candidate, request)).Append(receipt).ToArray()
        }, token);
        Interlocked.Increment(ref _receivedDocumentRevision);
        _workspaceChanges?.Pulse();
        return new LanSyncResponse { Success = true, Receipt = receipt };
    }

    /// <summary>An exception the hub holds resolved stays resolved; the tablet's new ones are added.</summary>
    private static WorkflowException[] MergeWorkflowExceptions(LANBEVIADocument hub, LANBEVIADocument tablet) =>
        hub.WorkflowExceptions.Select(held => held.ResolvedAt is null ? tablet.WorkflowExceptions.FirstOrDefault(sent => sent.Id == held.Id) ?? held : held)
            .Concat(tablet.WorkflowExceptions.Where(sent => hub.WorkflowExceptions.All(held => held.Id != sent.Id))).ToArray();

    // ----- Tablet push -----

    public async Task PushAsync(LANBEVIADocument document, SyncQueueItem item, CancellationToken cancellationToken = default)
    {
        // Quarantine is checked even on the hub, before the hub returns.
        ThrowIfWorkspaceQuarantined();
        // The hub files its own output; only a tablet sends signed work to its PC.
        if (_isHub) return;
        if (!HasPeerAddress) throw new SyncTransportUnavailableException("Pair this device with the PC first.");
        // The unsigned original is sent with its SHA-256 so the hub can check it the same way as
        // ReceiveTemplateAsync.
        var payload = await File.ReadAllBytesAsync(item.PayloadPath, cancellationToken);
        var unsigned = File.Exists(document.UnsignedCopyPath) ? await File.ReadAllBytesAsync(document.UnsignedCopyPath, cancellationToken) : null;
        var response = await SendToAnyPeerAsync(new LanSyncRequest
        {
            Command = "push", PairingCode = PairingCode, ApprovalToken = PeerApprovalToken, DeviceId = DeviceId,
            DeviceName = DeviceName, Document = document, QueueItem = item, PayloadFileName = Path.GetFileName(item.PayloadPath),
            PayloadFileBase64 = Convert.ToBase64String(payload),
            UnsignedFileBase64 = unsigned is null ? null : Convert.ToBase64String(unsigned),
            UnsignedFileHash = unsigned is null ? null : Convert.ToHexString(SHA256.HashData(unsigned))
        }, cancellationToken);
        // A failed response surfaces the hub's message; a success without a receipt is treated as
        // an error too.
        if (!response.Success) throw new IOException(response.Message);
        var receipt = response.Receipt ?? throw new IOException("Delivery acknowledgement is missing.");
        // The receipt must match the item before it is recorded under the item's id and the peer
        // sync is marked.
        DeliveryReceiptPolicy.Verify(receipt, item);
        _deliveryReceipts[item.Id] = receipt;
        RecordPeerSync();
    }

    /// <summary>
    /// Sync now is a pull from the peer.
    /// </summary>
    public Task SyncNowAsync(CancellationToken cancellationToken = default) => PullFromPeerAsync(cancellationToken);

    /// <summary>Runs a receive operation while no LAN push is being filed.</summary>
    public async Task RunExclusiveReceiveAsync(Func<CancellationToken, Task> operation, CancellationToken cancellationToken = default)
    {
        // Takes the same gate as ReceivePushAsync, so the operation never overlaps filing a push.
        await _receivePushGate.WaitAsync(cancellationToken);
        try
        {
            ThrowIfWorkspaceQuarantined();
            await operation(cancellationToken);
        }
        finally { _receivePushGate.Release(); }
    }

    // ----- Small shared helpers -----

    private LanUploadSessionStore SignedUploadSessions
    {
        get
        {
            // Created on first use under _uploadStoreGate, in the "lan-upload-sessions-v1" folder
            // under the workspace root.
            lock (_uploadStoreGate)
                return _signedUploadSessions ??= new LanUploadSessionStore(Path.Combine(_store.Paths.RootFolder, "lan-upload-sessions-v1"), _registryClock);
        }
    }

    /// <summary>
    /// Throws when the request has no upload binding.
    /// </summary>
    private static LanUploadBinding RequiredBinding(LanSyncRequest request) =>
        request.UploadBinding ?? throw new InvalidDataException("Upload binding is missing.");

    /// <summary>
    /// True while any queue item for the document is in a state other than Synced.
    /// </summary>
    private static bool HasLocalPendingChange(LANBEVIADataSet data, Guid documentId) =>
        data.SyncQueue.Any(item => item.DocumentId == documentId && item.State != SyncState.Synced);

    /// <summary>
    /// Same check as HasSavedPcReceipt, with the document moved to second place in the argument
    /// list.
    /// </summary>
    private static bool HasMatchingReceipt(LANBEVIADocument local, SyncDeliveryReceipt[] receipts, Guid id, string hash, long size) =>
        HasSavedPcReceipt(receipts, local, id, hash, size);

    /// <summary>With <paramref name="optional"/>, a missing hash means there is nothing to check.</summary>
    private async Task<bool> Hashed(string path, string hash, long size, bool optional) =>
        optional && string.IsNullOrEmpty(hash) || await FileMatchesAsync(path, hash, size, !optional, null!, CancellationToken.None);

    /// <summary>
    /// When deliveredPendingLayout is set and the working copy exists, it counts as a match without
    /// hashing; otherwise hash and size are compared with the strict flag off.
    /// </summary>
    private Task<bool> MatchesRetainedSigningWorkingAsync(LANBEVIADocument local, LANBEVIADocument remote, LanSyncDocumentFile file,
        CancellationToken token, bool deliveredPendingLayout, DocumentAssetTransaction.Ownership? participant) =>
        deliveredPendingLayout && File.Exists(local.WorkingCopyPath)
            ? Task.FromResult(true)
            : FileMatchesAsync(local.WorkingCopyPath, file.ContentHash, file.SizeBytes, false, participant!, token);

    /// <summary>
    /// Hashes the base64 text itself as UTF-8, not the decoded logo bytes; null or empty gives "".
    /// </summary>
    private static string WorkspaceLogoHash(string? logoBase64) =>
        string.IsNullOrEmpty(logoBase64) ? "" : Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(logoBase64)));

    /// <summary>
    /// Cached hub settings count only if they came from the current peer certificate and are under
    /// five minutes old. Received 4 minutes ago, the data is returned; at 6 minutes, null is
    /// returned.
    /// </summary>
    internal LANBEVIADataSet? FreshHubSettings =>
        _hubSettings is { } settings && LanSecurity.KeysMatch(settings.Fingerprint, PeerCertificateFingerprint) &&
        _registryClock.GetUtcNow() - settings.ReceivedAt < TimeSpan.FromMinutes(5) ? settings.Data : null;
}
