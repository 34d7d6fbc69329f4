/*
 * Helper classes for the cloud sync partial class, plus a routine that creates Dropbox backup
 * folders. Each helper holds public fields that the caller sets before calling its methods. The
 * helpers compare local and remote documents and their confirmations, move archive paths after
 * department folder renames, and choose which document version to publish. They also filter Drive
 * change feeds and read Drive commit files into caller-owned arrays by slot index. The Dropbox
 * routine creates a backup path one folder level at a time and checks each level.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;

namespace LANBEVIA.App.Services;

public sealed partial class CloudSyncService : IBatchSyncTransport, ISyncTransport, IReceiptedSyncTransport
{
    private sealed partial class DocumentStateContext
    {
        internal bool IsCurrentOutputInFolder()
        {
            // True only when output is local and the signed file's own directory, as a full path,
            // equals the signed folder, ignoring case. For example, C:\Out\Signed\a.pdf matches
            // c:\out\signed, but a file in a subfolder of it does not.
            return currentLocalOutput && string.Equals(Path.GetDirectoryName(Path.GetFullPath(DocumentContext.signedPath)), Path.GetFullPath(signedFolder), StringComparison.OrdinalIgnoreCase);
        }
    
        internal bool RepairLegacySignedPdf()
        {
            // Passes the signed path, reusable working path, cloud document and signedAt to
            // LegacySignedPdfRepair.TryRepair and returns its result unchanged.
            return LegacySignedPdfRepair.TryRepair(DocumentContext.signedPath, DocumentContext.reusableWorkingPath, DocumentContext.cloudDocument, signedAt);
        }
    }

    /// <summary>
    /// Set document before calling IsSameDocument or HasNoMatchingConfirmation, and remoteDocument
    /// before calling IsConfirmationUnchanged.
    /// </summary>
    private sealed class DocumentPair
    {
        public LANBEVIADocument document;
        public LANBEVIADocument remoteDocument;
        public DocumentPair()
        {
        }    
        internal bool IsSameDocument(LANBEVIADocument d)
        {
            return d.Id == document.Id;
        }
    
        internal bool HasNoMatchingConfirmation(SignatureConfirmation c)
        {
            // True when c's Id is absent from the local document's confirmations, meaning c exists
            // only on the other side.
            return !document.Confirmations.Any(delegate (SignatureConfirmation local)
            {
                return local.Id == c.Id;
            });
        }

        internal bool IsConfirmationUnchanged(SignatureConfirmation local)
        {
            // A match needs the same Id and identical JSON under the shared JsonOptions, so any
            // field edit counts as a change. A local confirmation with no remote counterpart also
            // gives false.
            return remoteDocument.Confirmations.Any(delegate (SignatureConfirmation remote)
            {
                return local.Id == remote.Id
                    && JsonSerializer.Serialize(local, JsonOptions)
                        == JsonSerializer.Serialize(remote, JsonOptions);
            });
        }
    }

    /// <summary>
    /// Set folderPlan, activePaths and departments before calling ApplyFolderRenames or
    /// WithRenamedSignedCopy.
    /// </summary>
    private sealed class ArchivePathContext
    {
        public LANBEVIADataSet folderPlan;
        public HashSet<string> activePaths;
        public string[] departments;
        public ArchivePathContext()
        {
        }
    
        internal string ApplyFolderRenames(string path)
        {
            // Renames are applied oldest first by CreatedAt so chains resolve. If A was renamed to
            // B and later B to C, a path under A's archive path becomes B's, then C's.
            foreach (DepartmentFolderRename departmentFolderRename in folderPlan.DepartmentFolderRenames.OrderBy(delegate (DepartmentFolderRename item)
            {
                return item.CreatedAt;
            }
            )) {
                string text = CloudSyncService.DepartmentArchivePath(departmentFolderRename.OldName);
                // If the old name's archive path is still an active path, that folder is in use,
                // so paths under it are left alone.
                if (activePaths.Contains(text))
                    continue;
                string text2 = CloudSyncService.DepartmentArchivePath(departmentFolderRename.NewName);
                path = CloudSyncService.ReplacePathPrefix(path, text, text2);
                // Also moves the older "signed/<sanitized old name>" prefix straight to the new
                // department's archive path.
                path = CloudSyncService.ReplacePathPrefix(path, "signed/" + LANBEVIAPathPolicy.SanitizePathSegment(departmentFolderRename.OldName), text2);
            }
            string[] array = departments;
            foreach (string d in array) {
                // After all renames, any remaining "signed/<department>" prefix for a current
                // department is moved under that department's archive path.
                path = CloudSyncService.ReplacePathPrefix(path, "signed/" + LANBEVIAPathPolicy.SanitizePathSegment(d), CloudSyncService.DepartmentArchivePath(d));
            }
            return path;
        }
    
        internal LANBEVIADocument WithRenamedSignedCopy(LANBEVIADocument document)
        {
            // Returns a copy in which only SignedCopyPath is rewritten.
            return document with {
                SignedCopyPath = ApplyFolderRenames(document.SignedCopyPath),
            };
        }
    }
    
    private sealed class DocumentResolver
    {
        public HashSet<Guid> pending;
        public CloudSyncService owner;
        public LANBEVIADataSet remote;
        public DocumentResolver()
        {
        }
    
        internal LANBEVIADocument ResolveSyncedDocument(LANBEVIADocument document)
        {
            // A pending document is published only if the revision recorded for its Id equals its
            // UpdatedAt. Otherwise the previous remote version is kept, or null when there is no
            // remote set or no remote entry for the Id.
            if (pending.Contains(document.Id)) {
                DateTimeOffset dateTimeOffset;
                if (!owner._publishedDocumentRevisions.TryGetValue(document.Id, out dateTimeOffset)
                    || dateTimeOffset != document.UpdatedAt) {
                    return remote?.Documents.FirstOrDefault(delegate (LANBEVIADocument previous) {
                        return previous.Id == document.Id;
                    }
                    );
                }
            }
            // The published copy always gets the cloud working path. It gets a cloud template path
            // only if the local unsigned file exists, and a cloud signed path only if a signed
            // path is set; each missing one becomes an empty string.
            return document with {
                WorkingCopyPath = CloudSyncService.CloudWorkingPath(document),
                UnsignedCopyPath = File.Exists(document.UnsignedCopyPath) 
                    ? CloudSyncService.CloudTemplatePath(document) 
                    : string.Empty,
                SignedCopyPath = string.IsNullOrWhiteSpace(document.SignedCopyPath) 
                    ? string.Empty 
                    : owner.CloudSignedPath(document),
            };
        }
    }
    
    private sealed class DocumentMatcher
    {
        public LANBEVIADocument document;
        public DocumentMatcher()
        {
        }    
        /// <summary>
        /// Matches by Id only; set document before use.
        /// </summary>
        internal bool MatchesDocument(LANBEVIADocument previous)
        {
            return previous.Id == document.Id;
        }
    }
    
    private sealed class ArchiveSyncContext
    {
        public LANBEVIADocument document;
        public ArchiveSyncContext()
        {
        }    
        internal bool IsConfirmationMissing(Guid id)
        {
            // True when no confirmation on the document carries this id.
            return !document.Confirmations.Any(delegate (SignatureConfirmation capture)
            {
                return capture.Id == id;
            }
            );
        }
    }
    
    private sealed class DriveCheckpointScanState
    {
        public DriveHistoryCheckpoint checkpoint;
        public string sharedFolderId;
        public HashSet<string> trackedIds;
        public Func<DriveChange, bool> changeFilter;
        public DriveCheckpointScanState()
        {
        }    
        internal bool IsTrackedChange(DriveChange change)
        {
            // Uses the checkpoint's folder together with the shared folder and tracked ids to
            // decide whether a Drive change belongs to the history being scanned.
            return CloudSyncService.IsDriveHistoryChange(change, checkpoint.FolderId, sharedFolderId, trackedIds);
        }
    }
    
    private sealed class DriveCommitReader
    {
        public CloudSyncService owner;
        public DriveManifestCommit[] readCommits;
        public long[] readSizes;
        public DriveCommitReader()
        {
        }    
        /// <summary>
        /// The item is (Drive file, Guid expected for that file, slot index). Each call writes only
        /// its own slot in readCommits and readSizes, so both arrays must already be long enough.
        /// </summary>
        internal async ValueTask ReadCommitAsync(ValueTuple<DriveCommitFile, Guid, int> item, CancellationToken token)
        {
            (DriveCommitFile, Guid, int) currentItem = item;
            using HttpRequestMessage commitRequest = new HttpRequestMessage(
                HttpMethod.Get,
                $"https://www.googleapis.com/drive/v3/files/{Uri.EscapeDataString(currentItem.Item1.Id)}?alt=media");
            owner.AddGoogleDriveAuthorization(commitRequest);
            using HttpResponseMessage response = await owner.SendCloudRequestAsync(commitRequest, token);
            // Fails on an error status before the body is read, so an error response is never
            // parsed as a commit.
            await owner.EnsureGoogleDriveSuccessAsync(response, "read sync changes", token);
            byte[] content = await response.Content.ReadAsByteArrayAsync(token);
            DriveManifestCommit manifestCommit = JsonSerializer.Deserialize<DriveManifestCommit>(content, JsonOptions)
                ?? throw new IOException("A Google Drive sync change is empty.");
            // The commit's Id must equal the Guid taken for this file, or the read fails.
            if (manifestCommit.Id != currentItem.Item2)
                throw new IOException("A Google Drive sync change does not match its file name.");
            readCommits[currentItem.Item3] = manifestCommit;
            // Records the raw byte length of the downloaded commit, not a re-serialized size.
            readSizes[currentItem.Item3] = content.LongLength;
        }
    }

    private async Task EnsureDropboxArchiveFolderAsync(string path, CancellationToken token)
    {
        string currentPath = "";
        // Empty segments are dropped, so "/a//b/" is handled as the levels "/a" and "/a/b", each
        // checked or created in order.
        string[] pathSegments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        for (int segmentIndex = 0; segmentIndex < pathSegments.Length; segmentIndex++) {
            string segment = pathSegments[segmentIndex];
            currentPath = currentPath + "/" + segment;
            using JsonDocument metadataDocument = await ReadDropboxArchiveMetadataAsync(currentPath, token);
            // An existing folder is accepted as is. Any other entry type stops the whole walk
            // before anything is created at that level.
            if (metadataDocument != null) {
                if (metadataDocument.RootElement.GetProperty(".tag").GetString() != "folder")
                    throw new IOException("A file blocks the Dropbox backup folder. No content was replaced.");
                continue;
            }
            await RefreshDropboxAccessTokenIfNeededAsync(token);
            using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, _dropboxEndpoints.Api("2/files/create_folder_v2"));
            AddDropboxAuthorization(request);
            // autorename is false, so a name clash comes back as a conflict instead of a silently
            // renamed folder.
            request.Content = new StringContent(JsonSerializer.Serialize(new
            {
                path = currentPath,
                autorename = false
            }), Encoding.UTF8, "application/json");
            using HttpResponseMessage response = await _httpClient.SendAsync(request, token);
            // On a conflict the path is read again. The walk goes on only if it is now a folder;
            // anything else at that path is reported as blocking.
            if (response.StatusCode == HttpStatusCode.Conflict) {
                using JsonDocument existingDocument = await ReadDropboxArchiveMetadataAsync(currentPath, token);
                if (existingDocument?.RootElement.GetProperty(".tag").GetString() == "folder")
                    continue;
                throw new IOException("A file blocks the Dropbox backup folder. No content was replaced.");
            }
            await EnsureDropboxArchiveSuccessAsync(response, token);
            using JsonDocument createdDocument = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
            JsonElement metadata = createdDocument.RootElement.GetProperty("metadata");
            // A successful reply is accepted only if metadata has a non-empty id and path_lower
            // equals the lowercased requested path. A .tag, when present, must be folder.
            if (metadata.TryGetProperty(".tag", out JsonElement tag) && tag.GetString() != "folder"
                || !metadata.TryGetProperty("id", out JsonElement id)
                || string.IsNullOrWhiteSpace(id.GetString())
                || !metadata.TryGetProperty("path_lower", out JsonElement pathLower)
                || pathLower.GetString() != currentPath.ToLowerInvariant()) {
                throw new IOException("Dropbox did not confirm creation of the backup folder.");
            }
        }
    }
}
