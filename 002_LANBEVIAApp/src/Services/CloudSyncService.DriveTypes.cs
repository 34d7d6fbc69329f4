using LANBEVIA.Core.Sync;
using LANBEVIA.Core.Storage;
using System;
using Microsoft.Maui.Authentication;
using Microsoft.Maui.Storage;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Text.Json;
#if WINDOWS
using Microsoft.UI.Xaml;
#endif

namespace LANBEVIA.App.Services;

public sealed partial class CloudSyncService : IBatchSyncTransport, IReceiptedSyncTransport
{
    internal sealed record DriveCommitFile(string Id, string Name, string Version);
    private sealed record DriveCommitFileList(IReadOnlyList<DriveCommitFile> Files, string? NextPageToken, bool IncompleteSearch);
    public sealed record CloudUploadProgress(string FileName, long UploadedBytes, long TotalBytes);
    private sealed record DriveUploadSession(string Uri, string Hash, long Length, long UploadedBytes);

    private sealed record DriveHistoryCheckpoint(string Cursor, LANBEVIA.Core.Storage.LANBEVIADataSet Data, IReadOnlyList<Guid> Parents, IReadOnlyList<DriveCommitFile> Files, string? FolderId = null, string? PublisherFingerprint = null, string? SharedFolderId = null);
    private sealed record SharedCheckpointEnvelope(byte[] Body, byte[] Certificate, byte[] Signature);
    private sealed record SharedCheckpointRead(DriveHistoryCheckpoint History, int DecodedBytes);

}
