/*
 * Rebuilds the synced data set from per-commit files in a Google Drive history folder, falling
 * back to a single manifest JSON when no commits are usable. A saved or shared history checkpoint
 * lets already-covered commit files be skipped and the rest folded onto the checkpoint's data.
 * Missing commits are downloaded in parallel and cached by Drive file version. After folding, the
 * known commit ids are recorded and, when a cursor is given, a new checkpoint is published and
 * saved for the next call.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using UglyToad.PdfPig;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;

namespace LANBEVIA.App.Services;

public sealed partial class CloudSyncService : IBatchSyncTransport, ISyncTransport, IReceiptedSyncTransport
{
    /// <summary>
    /// Reads and checks run in stages, with CheckHistoryReadScope repeated between the main awaited
    /// stages.
    /// </summary>
    private async Task<LANBEVIADataSet> ReadCommittedManifestAsync(string cursor, CancellationToken cancellationToken)
    {
        // The reader owns the index-aligned result arrays that the parallel download workers fill.
        var context = new DriveCommitReader { owner = this };
        string baselinePath = CloudBaselinePath;
        string manifestFileId = TrustedCheckpointFingerprint;
        string? checkpointId = await FindGoogleDriveFileIdAsync("manifest-commits", true, cancellationToken);
        CheckHistoryReadScope(baselinePath, manifestFileId, cancellationToken);

        string? knownFolderId = _driveCheckpoint?.FolderId;
        // A saved checkpoint that names a different folder than the one found now stops the read
        // with an exception instead of reading.
        if (knownFolderId != null && knownFolderId != checkpointId)
            throw new IOException("Google Drive history folder changed. No data was overwritten.");

        // With no commit folder, the known-commit list is cleared and the plain manifest file is
        // returned.
        if (checkpointId == null)
        {
            _knownDriveCommits = Array.Empty<Guid>();
            return await DownloadJsonIfExistsAsync<LANBEVIADataSet>(ManifestName, cancellationToken);
        }

        var manifestCommits = new List<DriveManifestCommit>();
        IReadOnlyList<DriveCommitFile> commitFiles = await ListDriveCommitFilesAsync(checkpointId, cancellationToken);
        DriveHistoryCheckpoint? historyCheckpoint = _driveCheckpoint;
        // Keyed by Drive file Id. ToDictionary throws if the checkpoint lists the same Id twice.
        Dictionary<string, DriveCommitFile>? filesByName = historyCheckpoint?.Files.ToDictionary(file => file.Id);
        bool canExtendHistory = CanExtendDriveHistory(commitFiles, filesByName);
        int decodedBytes = 0;

        // The checkpoint-child lookup runs only when both a trusted fingerprint and a non-blank
        // cursor exist. Otherwise nextCursor stays null.
        string? nextCursor = manifestFileId != null && !string.IsNullOrWhiteSpace(cursor)
            ? await FindCheckpointChildAsync(GoogleDriveRootId(), "history-checkpoints", true, cancellationToken)
            : null;
        CheckHistoryReadScope(baselinePath, manifestFileId, cancellationToken);

        SharedCheckpointRead? shared = await TryReadSharedCheckpointAsync(
            checkpointId, commitFiles, cursor, manifestFileId, baselinePath, historyCheckpoint, nextCursor, cancellationToken);
        // A verified shared checkpoint replaces the local one and always allows extension.
        if (shared != null)
        {
            historyCheckpoint = shared.History;
            decodedBytes = shared.DecodedBytes;
            filesByName = historyCheckpoint.Files.ToDictionary(file => file.Id);
            canExtendHistory = true;
            TraceSharedCheckpoint("seed-verified", historyCheckpoint.Files.Count, decodedBytes);
        }
        else if (!canExtendHistory)
        {
            TraceSharedCheckpoint(manifestFileId == null ? "fallback-no-trust" : "fallback", 0, 0);
        }

        var pendingDownloads = new List<(DriveCommitFile File, Guid Id, int Index)>();
        // Slots follow listing order. Position advances even for skipped files, so skipped slots
        // stay null. For example, files [a, b, c] with b skipped leave slot 1 empty.
        context.readCommits = new DriveManifestCommit[commitFiles.Count];
        context.readSizes = new long[commitFiles.Count];
        int position = 0;
        foreach (DriveCommitFile file in commitFiles)
        {
            int index = position++;
            if (!Guid.TryParse(Path.GetFileNameWithoutExtension(file.Name), out Guid commitId))
                continue;
            // Commits already folded into the checkpoint are not read again.
            if (canExtendHistory && filesByName!.ContainsKey(file.Id))
                continue;

            // A cache entry is reused only when the Drive version is non-blank and matches, and
            // the cached commit's Id equals the Guid in the file name.
            if (!string.IsNullOrWhiteSpace(file.Version)
                && _driveCommitCache.TryGetValue(file.Id, out var cached)
                && cached.Version == file.Version
                && cached.Commit.Id == commitId)
            {
                context.readCommits[index] = cached.Commit;
            }
            else
            {
                pendingDownloads.Add((file, commitId, index));
            }
        }

        if (pendingDownloads.Count > 0)
        {
            await RefreshGoogleAccessTokenIfNeededAsync(cancellationToken);
            try
            {
                // At most four downloads run at once. Each writes only its own index.
                await Parallel.ForEachAsync(
                    pendingDownloads,
                    new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = cancellationToken },
                    context.ReadCommitAsync);
            }
            finally
            {
                // Runs in finally, so commits fetched before a failure or cancellation are still
                // cached.
                foreach (var pending in pendingDownloads)
                {
                    DriveManifestCommit? commit = context.readCommits[pending.Index];
                    if (commit != null)
                        CacheDriveCommit(pending.File, commit, context.readSizes[pending.Index]);
                }
            }
            // Cancellation is raised only after the partial results have been cached.
            cancellationToken.ThrowIfCancellationRequested();
        }

        CheckHistoryReadScope(baselinePath, manifestFileId, cancellationToken);
        // OfType drops the null slots and keeps the listing order.
        manifestCommits.AddRange(context.readCommits.OfType<DriveManifestCommit>());
        if (manifestCommits.Count == 0 && !canExtendHistory)
        {
            _knownDriveCommits = Array.Empty<Guid>();
            return await DownloadJsonIfExistsAsync<LANBEVIADataSet>(ManifestName, cancellationToken);
        }

        // When extending, folding starts from the checkpoint's data and parents. Otherwise it
        // starts with nulls.
        LANBEVIADataSet dataSet = FoldDriveCommits(
            manifestCommits,
            canExtendHistory ? historyCheckpoint!.Data : null,
            canExtendHistory ? historyCheckpoint!.Parents : null,
            cancellationToken);

        // Only for a checkpoint with a publisher fingerprint, the folder is listed again. Any
        // difference from the first listing throws.
        if (historyCheckpoint?.PublisherFingerprint != null && canExtendHistory
            && !SameDriveCatalog(commitFiles, await ListDriveCommitFilesAsync(checkpointId, cancellationToken)))
            throw new IOException("Google Drive history changed during sync. Retry sync.");

        CheckHistoryReadScope(baselinePath, manifestFileId, cancellationToken);
        // Ids come from every listed file, including ones skipped above. Guid.Empty marks names
        // that do not parse.
        _knownDriveCommits = commitFiles
            .Select(file => Guid.TryParse(Path.GetFileNameWithoutExtension(file.Name), out Guid id) ? id : Guid.Empty)
            .Where(id => id != Guid.Empty)
            .ToArray();

        // A new checkpoint is built only when a cursor is given and every listed file has a
        // non-blank Version.
        if (!string.IsNullOrWhiteSpace(cursor) && commitFiles.All(file => !string.IsNullOrWhiteSpace(file.Version)))
        {
            var pendingCheckpoint = new DriveHistoryCheckpoint(
                cursor,
                dataSet,
                _knownDriveCommits,
                commitFiles,
                checkpointId,
                canExtendHistory ? historyCheckpoint?.PublisherFingerprint : null,
                nextCursor);
            // The shared copy is published before the local checkpoint is saved.
            await TryPublishSharedCheckpointAsync(pendingCheckpoint, baselinePath, cancellationToken);
            CheckHistoryReadScope(baselinePath, manifestFileId, cancellationToken);
            await SaveDriveCheckpointAsync(pendingCheckpoint, baselinePath, manifestFileId, cancellationToken);
            if (decodedBytes > 0)
                TraceSharedCheckpoint("complete", commitFiles.Count, decodedBytes);
        }
        else
        {
            // Clearing the checkpoint means the next call has no saved state to extend from.
            _driveCheckpoint = null;
        }

        return dataSet;
    }
}
