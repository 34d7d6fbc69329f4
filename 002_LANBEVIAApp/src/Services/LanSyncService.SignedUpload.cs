/*
 * Answers two LAN sync requests: a workspace-settings query that sends only what the caller lacks,
 * and the completion of a finalized signed upload. Settings replies are built once per loaded
 * dataset instance under their own gate. An upload completes under the receive gate and an
 * asset-ownership scope. The finalized envelope is replayed through the ordinary push path. A
 * file-based receipt is recorded and the session released only when the saved output lies inside
 * the department archive and is checked against the request's upload binding.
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
    private async Task<LanSyncResponse> GetWorkspaceSettingsResponseAsync(string? knownHash, string? knownLogoHash, CancellationToken cancellationToken)
    {
        await _workspaceResponseGate.WaitAsync(cancellationToken);
        try
        {
            LANBEVIADataSet current = await _store.LoadAsync(cancellationToken);
            // The cache is keyed on object identity, so any new dataset instance from the store
            // rebuilds the snapshot and both hashes, even when its contents are equal.
            if (!ReferenceEquals(_settingsResponse?.Source, current))
            {
                LANBEVIADataSet snapshot = WorkspaceSettingsUpdate.Snapshot(current);
                // The settings hash covers the whole snapshot, logo included, so a logo-only
                // change also changes it.
                string hash = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(snapshot, JsonOptions)));
                _settingsResponse = new SettingsResponse(current, snapshot, hash, WorkspaceLogoHash(snapshot.LogoImageBase64));
            }

            bool logoUnchanged = knownLogoHash == _settingsResponse!.LogoHash;
            // Data is null when the caller's settings hash matches. Otherwise the snapshot is
            // sent, with the logo blanked if the caller already holds the current logo hash. For
            // example, a stale settings hash with a current logo hash gets the settings with an
            // empty LogoImageBase64.
            return new LanSyncResponse
            {
                Success = true,
                WorkspaceSettingsHash = _settingsResponse.Hash,
                WorkspaceLogoHash = _settingsResponse.LogoHash,
                WorkspaceLogoUnchanged = logoUnchanged,
                Data = knownHash == _settingsResponse.Hash
                    ? null
                    : logoUnchanged
                        ? _settingsResponse.Data with { LogoImageBase64 = "" }
                        : _settingsResponse.Data
            };
        }
        finally
        {
            _workspaceResponseGate.Release();
        }
    }

    private async Task<LanSyncResponse> CompleteSignedUploadAsync(LanSyncRequest request, CancellationToken token)
    {
        // The gate is held across the push, receipt saving and session release, so these steps run
        // as one unit.
        await _receivePushGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            SyncDeliveryReceipt? receipt;
            await using (DocumentAssetTransaction.Ownership ownership = await _store.AcquireAssetOwnershipAsync(token).ConfigureAwait(false))
            {
                // Quarantine and peer approval are checked after ownership is taken and before the
                // upload session is opened.
                ThrowIfWorkspaceQuarantined();
                RequireApprovedRecurringPeer(request);
                JsonDocumentStore store = _store.WithAssetOwnership(ownership);

                LanSyncResponse protocolResult;
                // The finalized session is disposed when this block ends, after the push has used
                // its asset paths as the trusted upload paths.
                await using (LanFinalizedUpload finalized = await SignedUploadSessions.AcquireFinalizedAsync(request.DeviceId, RequiredBinding(request), request.UploadSessionId, token).ConfigureAwait(false))
                {
                    LanUploadEnvelope envelope = finalized.Envelope;
                    protocolResult = await ReceivePushCoreAsync(request with
                    {
                        Document = envelope.Document,
                        QueueItem = envelope.QueueItem,
                        TrustedUploadPaths = finalized.AssetPaths
                    }, store, ownership, token).ConfigureAwait(false);
                }

                receipt = protocolResult.Receipt;
                bool outputSaved = false;
                if (receipt is not null)
                {
                    LANBEVIADataSet data = await store.LoadAsync(token).ConfigureAwait(false);
                    SyncQueueItem? queueItem = data.SyncQueue.FirstOrDefault(item => item.Id == receipt.QueueItemId);
                    // The queue item's payload path is preferred, then the document's signed copy
                    // path. An empty result fails the File.Exists check below.
                    string outputPath = queueItem?.PayloadPath
                        ?? data.Documents.FirstOrDefault(document => document.Id == receipt.DocumentId)?.SignedCopyPath
                        ?? "";
                    // A trailing separator is appended so that a sibling folder sharing the
                    // prefix, such as Archive2 beside Archive, fails the case-insensitive
                    // StartsWith check.
                    string archiveRoot = Path.GetFullPath(_store.Paths.GetDepartmentArchiveRoot(data.SignedRootFolder)).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    if (File.Exists(outputPath) && Path.GetFullPath(outputPath).StartsWith(archiveRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        SyncDeliveryReceipt fileReceipt = await DeliveryReceiptPolicy.ForFileAsync(queueItem ?? new SyncQueueItem
                        {
                            Id = receipt.QueueItemId,
                            DocumentId = receipt.DocumentId,
                            PayloadHash = receipt.PayloadHash,
                            PayloadSizeBytes = receipt.SizeBytes
                        }, outputPath, "PC", true, token).ConfigureAwait(false);

                        LanUploadBinding uploadBinding = request.UploadBinding ?? throw new InvalidDataException("Upload binding is missing.");
                        // The file receipt is checked against the binding the uploader declared,
                        // not against the stored receipt.
                        DeliveryReceiptPolicy.Verify(fileReceipt, new SyncQueueItem
                        {
                            Id = uploadBinding.QueueItemId,
                            DocumentId = uploadBinding.DocumentId,
                            PayloadHash = uploadBinding.PayloadHash,
                            PayloadSizeBytes = uploadBinding.PayloadSizeBytes
                        });
                        outputSaved = true;

                        // Only a receipt with no output timestamp is replaced. Any stored receipt
                        // for the same queue item is swapped for the file receipt.
                        if (receipt.OutputSavedAt is null)
                        {
                            receipt = fileReceipt;
                            await store.SaveAsync(data with
                            {
                                DeliveryReceipts = data.DeliveryReceipts
                                    .Where(existing => existing.QueueItemId != receipt.QueueItemId)
                                    .Append(receipt)
                                    .ToArray()
                            }, token).ConfigureAwait(false);
                        }

                        await SignedUploadSessions.ReleaseDeliveredAsync(request.DeviceId, RequiredBinding(request), request.UploadSessionId, receipt, outputPath, token, ownership).ConfigureAwait(false);
                    }
                }

                // Unless the output file was confirmed here, any receipt is returned with
                // OutputSavedAt cleared.
                return protocolResult with
                {
                    Receipt = outputSaved
                        ? receipt
                        : receipt is null ? null : receipt with { OutputSavedAt = null }
                };
            }
        }
        finally
        {
            _receivePushGate.Release();
        }
    }
}
