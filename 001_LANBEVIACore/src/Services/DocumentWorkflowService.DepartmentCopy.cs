using System.Collections.Concurrent;
using System.Security.Cryptography;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.Core.Services;

public sealed partial class DocumentWorkflowService
{
    public async Task<int> CopyDepartmentAsync(int id, int parent, string name, CancellationToken token = default)
    {
        // Without asset ownership, the call is handed to WithAssetOwnershipAsync with a lambda
        // that re-enters this method, so the body below runs only on the path where the store has
        // ownership.
        if (!_store.HasAssetOwnership)
            return await WithAssetOwnershipAsync(service => service.CopyDepartmentAsync(id, parent, name, token), token);

        // The gate is keyed by the full database path, so a relative and an absolute form of one
        // path share a one-slot semaphore and copies against the same database run one at a time.
        var gate = SigningGates.GetOrAdd(Path.GetFullPath(_store.Paths.DatabasePath), _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(token);
        // Holds every file written before the save; the finally block deletes whatever is still
        // listed, so a failure or cancellation leaves no orphaned copies.
        var createdFiles = new List<string>();
        try
        {
            var dataset = await _store.LoadAsync(token);
            dataset = RequireDepartment(dataset, id);
            // A parent of 0 means a top-level destination and is not looked up.
            if (parent != 0)
                dataset = RequireDepartment(dataset, parent);
            if (!DepartmentHierarchy.CanPlace(dataset, id, parent))
                throw new InvalidOperationException("Use only departments and subdepartments. Choose a top-level destination.");

            var sourcePath = dataset.SectorNames[id];
            // For example, parent "HR" and name "Payroll" give "HR/Payroll", and parent 0 gives
            // "Payroll".
            var targetPath = (parent == 0 ? "" : dataset.SectorNames[parent] + "/") + DepartmentHierarchy.ValidateName(name);
            RequireUniquePath(DepartmentNamesIncludingDefaults(dataset), targetPath);

            // These are copies, so the loaded dataset is left untouched until the rebuilt one is
            // saved.
            var names = dataset.SectorNames.ToDictionary(pair => pair.Key, pair => pair.Value);
            var parents = dataset.SectorParents.ToDictionary(pair => pair.Key, pair => pair.Value);
            var visibility = dataset.SectorVisibility.ToDictionary(pair => pair.Key, pair => pair.Value);
            var icons = dataset.SectorIcons.ToDictionary();
            var tileColors = DepartmentTileColorPolicy.NormalizeMap(dataset.SectorTileColors).ToDictionary();
            var idMap = new Dictionary<int, int>();
            // New ids start above both live and deleted ids, with a floor of 50, so deleted ids
            // are not reused. Live ids up to 12 with deleted id 60 give a first new id of 61; with
            // no ids at all, DefaultIfEmpty yields 0 and the first new id is 51.
            var nextId = Math.Max(50, names.Keys.Concat(dataset.DeletedSectorIds).DefaultIfEmpty().Max());

            // The parent lookup through idMap below throws unless each department's parent was
            // mapped first, so the subtree must list parents before children.
            foreach (var oldId in DepartmentHierarchy.Subtree(dataset, id))
            {
                // checked makes the counter throw OverflowException at int.MaxValue instead of
                // wrapping.
                var newId = nextId = checked(nextId + 1);
                idMap[oldId] = newId;
                // The source prefix is swapped for the target path: copying "Ops/Team" to
                // "HR/Payroll" turns "Ops/Team/North" into "HR/Payroll/North".
                names[newId] = targetPath + dataset.SectorNames[oldId].Substring(sourcePath.Length);
                parents[newId] = oldId == id ? parent : idMap[DepartmentHierarchy.Parent(dataset, oldId)];
                // A department with no visibility entry is copied as visible.
                visibility[newId] = dataset.SectorVisibility.GetValueOrDefault(oldId, true);
                if (dataset.SectorIcons.TryGetValue(oldId, out var icon))
                    icons[newId] = icon;
                if (tileColors.TryGetValue(oldId, out var color))
                    tileColors[newId] = color;
            }

            var documents = dataset.Documents.ToList();
            var queue = dataset.SyncQueue.ToList();
            // Ordinal matching on the exact path or path plus "/" keeps "Ops" from also matching
            // "Ops2".
            foreach (var source in dataset.Documents.Where(document => document.Sector == sourcePath || document.Sector.StartsWith(sourcePath + "/", StringComparison.Ordinal)))
            {
                token.ThrowIfCancellationRequested();
                var copyId = Guid.NewGuid();
                var workingCopyPath = _store.Paths.CreateWorkingCopyPath(copyId, source.OriginalFileName);
                Directory.CreateDirectory(Path.GetDirectoryName(workingCopyPath)!);
                // The new working copy comes from the unsigned copy when that file exists,
                // otherwise from the working copy. File.Copy without overwrite throws if the
                // target already exists.
                File.Copy(File.Exists(source.UnsignedCopyPath) ? source.UnsignedCopyPath : source.WorkingCopyPath, workingCopyPath);
                createdFiles.Add(workingCopyPath);
                var unsignedCopyPath = CaptureUnsignedCopy(workingCopyPath, null);
                createdFiles.Add(unsignedCopyPath);

                // The copy keeps content and areas but drops confirmations, signing results,
                // workflow exceptions and draft or superseded links. A recurring source starts a
                // new series with the copy as its own template.
                var copy = source with
                {
                    Id = copyId,
                    Sector = targetPath + source.Sector.Substring(sourcePath.Length),
                    WorkingCopyPath = workingCopyPath,
                    UnsignedCopyPath = unsignedCopyPath,
                    Confirmations = Array.Empty<SignatureConfirmation>(),
                    SignedAt = null,
                    SignedCopyPath = "",
                    SignedPayloadHash = "",
                    SignedPayloadSizeBytes = 0,
                    LastSignedQueueItemId = Guid.Empty,
                    OutputDeliveryPending = false,
                    WorkflowExceptions = Array.Empty<WorkflowException>(),
                    IsPrivateDraft = false,
                    DraftSourceDocumentId = null,
                    SupersededByDocumentId = null,
                    RecurrenceTemplateDocumentId = source.RecurrenceEnabled ? copyId : Guid.Empty,
                    RecurrenceSeriesId = source.RecurrenceEnabled ? Guid.NewGuid() : Guid.Empty,
                    RecurrenceWorkDate = "",
                    RecurrenceSequence = 0,
                    Status = source.Areas.Count == 0 ? DocumentStatus.Draft : DocumentStatus.ReadyToSign,
                    CreatedAt = DateTimeOffset.UtcNow,
                    UpdatedAt = DateTimeOffset.UtcNow
                };

                if (File.Exists(LocalWordSourcePolicy.PathFor(source)))
                {
                    // Asset targets are registered before CopyIfPresent runs, so partly copied
                    // assets are still cleaned up if it throws. Zip pairs the paths by position.
                    foreach (var (sourceAsset, copyAsset) in LocalWordSourcePolicy.AssetPathsFor(source).Zip(LocalWordSourcePolicy.AssetPathsFor(copy)))
                    {
                        if (File.Exists(sourceAsset))
                            createdFiles.Add(copyAsset);
                    }
                    LocalWordSourcePolicy.CopyIfPresent(source, copy);
                }

                documents.Add(copy);
                // One sync queue item is added for each copied document.
                queue.Add(CreateQueueItem(copyId, "department-copy", workingCopyPath));
            }

            var updated = dataset with
            {
                SectorNames = names,
                SectorParents = parents,
                SectorVisibility = visibility,
                SectorIcons = icons,
                SectorTileColors = tileColors,
                Documents = documents,
                SyncQueue = queue
            };
            await _store.SaveAsync(updated, token);
            // Once the save succeeds, the list is emptied so the finally block keeps the new
            // files.
            createdFiles.Clear();
            // This runs after the save, so a failure here leaves the copied departments stored.
            EnsureDepartmentOutputFolders(updated);
            // The result is the new id of the copied root department.
            return idMap[id];
        }
        finally
        {
            foreach (var path in createdFiles)
            {
                // IO and access errors during cleanup are swallowed so the original exception
                // propagates and the gate is still released.
                try
                {
                    File.Delete(path);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                }
            }
            gate.Release();
        }
    }

    public async Task<LANBEVIADocument> DeleteAreaAsync(Guid documentId, Guid areaId, CancellationToken cancellationToken = default)
    {
        if (!_store.HasAssetOwnership)
            return await WithAssetOwnershipAsync(service => service.DeleteAreaAsync(documentId, areaId, cancellationToken), cancellationToken);

        var dataset = await _store.LoadAsync(cancellationToken);
        var documents = dataset.Documents.ToList();
        var index = documents.FindIndex(item => item.Id == documentId);
        if (index < 0)
            throw new InvalidOperationException("Document not found.");

        var document = documents[index];
        // Every area whose id matches is removed; an unchanged count means none matched.
        var areas = document.Areas.Where(area => area.Id != areaId).ToArray();
        if (areas.Length == document.Areas.Count)
            throw new InvalidOperationException("Signature area not found.");

        var updated = document with
        {
            Areas = areas,
            Status = areas.Length == 0 ? DocumentStatus.Draft : DocumentStatus.ReadyToSign,
            UpdatedAt = DateTimeOffset.UtcNow
        };
        documents[index] = updated;
        // The queue item carries the working copy path that the document had before this update.
        var queue = dataset.SyncQueue.Append(CreateQueueItem(documentId, "area-delete", document.WorkingCopyPath)).ToArray();
        await _store.SaveAsync(dataset with { Documents = documents, SyncQueue = queue }, cancellationToken);
        return updated;
    }
}
