using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Channels;
using System.Text.Json;
using System.Text.Json.Serialization;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Sync;

namespace LANBEVIA.App.Services;

public sealed partial class LanSyncService : IReceiptedSyncTransport, ISyncTransport, IRecurringSyncTransport, IAsyncDisposable
{
#if LEGACY_REPEAT // repeat of CatalogCheckpoint; the full record is in LanSyncService.Pairing.cs
    private sealed partial record CatalogCheckpoint;
#endif

    /// <summary>
    /// One file entry per document; hash and size defaults mean the sender supplied none, and the
    /// template fields stay empty when the document has no template.
    /// </summary>
    private sealed record LanSyncDocumentFile(
        Guid DocumentId,
        string FileName,
        string FileBase64,
        string ContentHash = "",
        long SizeBytes = 0L,
        string TemplateHash = "",
        long TemplateBytes = 0L);

    private sealed partial record LanSyncRequest
    {
        /// <summary>
        /// Selects which handler reads this record; the fields below are a union of every command's
        /// inputs, so most stay at their defaults for any one request.
        /// </summary>
        public string Command { get; init; } = "";
        public LanProtocolCapabilities? Capabilities { get; init; }
        /// <summary>
        /// Epoch and sequence together identify the last change the peer saw; a wait compares both,
        /// so a sequence alone cannot be trusted across epochs.
        /// </summary>
        public string? KnownChangeEpoch { get; init; }
        public long KnownChangeSequence { get; init; }
        /// <summary>
        /// Zero or less asks for an immediate answer rather than a long-poll.
        /// </summary>
        public int ChangeWaitMilliseconds { get; init; }
        public string? KnownCatalogHash { get; init; }
        public int RecurringProtocolVersion { get; init; }
        public RecurringTaskSubmission? RecurringSubmission { get; init; }
        public RecurringWeekKey? RecurringWeek { get; init; }
        public string? RecurringCatalogHash { get; init; }
        public string PairingCode { get; init; } = "";
        public string ApprovalToken { get; init; } = "";
        public string DeviceId { get; init; } = "";
        public string DeviceName { get; init; } = "";
        public string DeviceKey { get; init; } = "";

        // These are transport-supplied fields, not serializable JSON request
        // fields.
        [JsonIgnore]
        public string? CertificateFingerprint { get; init; }
        /// <summary>
        /// Set by the transport from the connection, so a client cannot claim a route revision in
        /// the JSON body.
        /// </summary>
        [JsonIgnore]
        public long PeerRouteRevision { get; init; }
        public Guid FileDocumentId { get; init; }
        public bool TemplateFile { get; init; }
        public long FileOffset { get; init; }
        public LANBEVIADocument? Document { get; init; }
        public SyncQueueItem? QueueItem { get; init; }
        public string? PayloadFileName { get; init; }
        public string? PayloadFileBase64 { get; init; }
        public string? WorkingFileBase64 { get; init; }
        public string? UnsignedFileBase64 { get; init; }
        public string? UnsignedFileHash { get; init; }
        public string? ManifestFileBase64 { get; init; }
        public LanUploadRequest? UploadRequest { get; init; }
        public LanUploadBinding? UploadBinding { get; init; }
        public Guid UploadSessionId { get; init; }
        public LanUploadAssetRole UploadRole { get; init; }
        public long UploadOffset { get; init; }
        public int BinaryChunkCount { get; init; }
        public string? BinaryChunkHash { get; init; }
        public PublicationReadinessReceipt? PublicationReceipt { get; init; }
        public Guid ReservationOccurrenceId { get; init; }
        public Guid ReservationAreaId { get; init; }
        public TaskReservationCapture? ReservationClaim { get; init; }

        // A binary chunk body is not JSON-serialized.
        [JsonIgnore]
        public ReadOnlyMemory<byte> BinaryBody { get; init; }
        /// <summary>
        /// Marks a frame whose payload arrived as raw bytes in BinaryBody rather than as Base64
        /// fields.
        /// </summary>
        [JsonIgnore]
        public bool IsBinaryFrame { get; init; }
        /// <summary>
        /// Set only after the transport checks the peer; a JSON body cannot raise it, since the
        /// property is ignored during deserialization.
        /// </summary>
        [JsonIgnore]
        public bool IsAuthenticatedRequest { get; init; }

        // Values are never serialized.
        [JsonIgnore]
        public IReadOnlyDictionary<LanUploadAssetRole, string>? TrustedUploadPaths { get; init; }
        /// <summary>
        /// Hashes let the peer skip settings and logo transfers it already holds.
        /// </summary>
        public string? WorkspaceSettingsHash { get; init; }
        public string? WorkspaceLogoHash { get; init; }
    }
}
