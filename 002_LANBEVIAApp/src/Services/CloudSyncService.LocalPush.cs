/*
 * Pushes one queued document to the shared cloud store: it rejects private drafts, checks that the
 * local files the operation needs exist, uploads the template, payload, working and signed copies
 * with their signature manifests, and then republishes the shared manifest. A signed operation
 * whose cloud record has diverged takes a short path that uploads only the payload and its
 * manifest, or fails with a conflict. Inside a batch, the manifest upload is deferred by setting a
 * dirty flag under the batch lock.
 */
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;

namespace LANBEVIA.App.Services;

public sealed partial class CloudSyncService : IBatchSyncTransport, ISyncTransport, IReceiptedSyncTransport
{
    private async Task LocalPushAsync(LANBEVIADocument document, SyncQueueItem item, CancellationToken cancellationToken)
    {
        if (document.IsPrivateDraft) throw new InvalidOperationException("Private drafts are not published.");
        // When the service is not configured, it returns without uploading anything and without an
        // error.
        if (!IsConfigured) return;
        if (item.Operation == "import" && !File.Exists(document.WorkingCopyPath)) throw new IOException("The document file is missing. Restore it before syncing this document.");
        // This runs before the signed-copy check below, so that check sees whatever files this
        // step produces.
        await EnsureSignedUploadFilesAsync(document, item, cancellationToken);
        if ((item.Operation == "signed" && !File.Exists(item.PayloadPath)) || (document.SignedAt is not null && !string.IsNullOrWhiteSpace(document.SignedCopyPath) && !File.Exists(document.SignedCopyPath))) throw new IOException("The signed copy is missing. Restore it before syncing this document.");
        await EnsureFolderAsync("working", cancellationToken);
        // A Windows hub first applies department folders from its locally loaded data set.
        if (_isWindowsHub)
        {
            var localDataSet = await _store.LoadAsync(cancellationToken);
            await ApplyDepartmentFoldersAsync(localDataSet, cancellationToken);
        }
        var sharedManifest = await DownloadJsonIfExistsAsync<LANBEVIADataSet>(ManifestName, cancellationToken);
        var remoteDocument = sharedManifest?.Documents.FirstOrDefault(candidate => candidate.Id == document.Id);
        // The cloud record has diverged if its layout differs, or if any confirmation saved in the
        // cloud has no equal counterpart in the local document.
        if (item.Operation == "signed" && remoteDocument is not null && (!DocumentSigningRevision.LayoutMatches(remoteDocument, document) || remoteDocument.Confirmations.Any(saved => !SignatureConfirmationComparer.Equals(saved, FindMatchingRevision(document, saved)))))
        {
            // The upload goes ahead only when the item carries a signing snapshot, the layouts
            // match, and every local confirmation already has an equal counterpart in the cloud.
            // In other words, the cloud may only have added confirmations.
            if (item.SigningSnapshot is null || !DocumentSigningRevision.LayoutMatches(remoteDocument, document) || !document.Confirmations.All(saved => SignatureConfirmationComparer.Equals(saved, FindMatchingRevision(remoteDocument, saved)))) throw new StoreConflictException("A newer signed document is already in the cloud. Pull and resolve the conflict before uploading.");
            string itemPath = $"payloads/{document.Id:N}/{item.PayloadHash}.pdf";
            await PutFileAsync(itemPath, item.PayloadPath, cancellationToken);
            string payloadManifestPath = _store.Paths.CreateQueuedSignatureManifestPath(item);
            // If there is no queued manifest, this falls back to a manifest keyed by the signing
            // time, or by the update time when the document is unsigned.
            if (!File.Exists(payloadManifestPath)) payloadManifestPath = _store.Paths.CreateSignatureManifestPath(document, document.SignedAt ?? document.UpdatedAt, item.PayloadPath);
            if (File.Exists(payloadManifestPath)) await PutFileAsync(itemPath + ".lanbevia.json", payloadManifestPath, cancellationToken);
            return;
        }
        if (File.Exists(document.UnsignedCopyPath)) await PutFileAsync(CloudTemplatePath(document), document.UnsignedCopyPath, cancellationToken);
        if (item.Operation == "signed" && File.Exists(item.PayloadPath)) await PutFileAsync($"payloads/{document.Id:N}/{item.PayloadHash}.pdf", item.PayloadPath, cancellationToken);
        if (File.Exists(document.WorkingCopyPath)) await PutFileAsync(CloudWorkingPath(document), document.WorkingCopyPath, cancellationToken);
        if (!string.IsNullOrWhiteSpace(document.SignedCopyPath) && File.Exists(document.SignedCopyPath))
        {
            string signedPath = CloudSignedPath(document);
            await PutFileAsync(signedPath, document.SignedCopyPath, cancellationToken);
            string signedManifestPath = _store.Paths.CreateQueuedSignatureManifestPath(item);
            if (!File.Exists(signedManifestPath)) signedManifestPath = _store.Paths.CreateSignatureManifestPath(document, document.SignedAt ?? document.UpdatedAt, item.Operation == "signed" ? item.PayloadPath : document.SignedCopyPath);
            if (File.Exists(signedManifestPath)) await PutFileAsync(signedPath + ".lanbevia.json", signedManifestPath, cancellationToken);
        }
        // The revision is recorded before the manifest upload, so a deferred batch manifest also
        // sees it.
        _publishedDocumentRevisions[document.Id] = document.UpdatedAt;
        lock (_batchStateGate)
        {
            if (_batchDepth > 0)
            {
                _batchManifestDirty = true;
                return;
            }
        }
        // The manifest upload must reach the cloud; it cannot succeed only locally.
        await UploadManifestCoreAsync(cancellationToken, requireCloudSuccess: true);
    }
}
