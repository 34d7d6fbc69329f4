using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Metrics;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;

namespace LANBEVIA.App.Services;

public sealed partial class LanSyncService : ISyncTransport, IReceiptedSyncTransport, IRecurringSyncTransport, IAsyncDisposable
{
#if LEGACY_REPEAT // repeat of LanSyncResponse; the handlers use LanSyncService.Messages.cs
    /// <summary>
    /// One record carries every kind of reply, so each property keeps its default of empty string,
    /// zero, false, null or empty list when a reply does not fill it.
    /// </summary>
    private sealed record LanSyncResponse
    {
        public string DeviceId { get; init; } = "";
        public LanProtocolCapabilities Protocol { get; init; }
        public DateTimeOffset? FinalizedBefore { get; init; }
        public DateTimeOffset? AckBefore { get; init; }
        public LanChangeNotice? Notice { get; init; }
        public string PublicationId { get; init; } = "";
        public bool Partial { get; init; }
        public bool DeviceAccepted { get; init; }
        /// <summary>
        /// Defaults to an empty array, so callers can enumerate it without a null check.
        /// </summary>
        public IReadOnlyList<Guid> AppliedOutboundEvidenceIds { get; init; } = Array.Empty<Guid>();
        public IReadOnlyList<LanDocumentCompatibilityWarning> DocumentCompatibilityWarning { get; init; } = Array.Empty<LanDocumentCompatibilityWarning>();
        public LanClockObservation? ClockObservation { get; init; }
        public bool VerificationHeartbeat { get; init; }
        public int MissingCriticalFileCount { get; init; }
        public RecurringDeliveryAcknowledgement? RecurringAck { get; init; }
        public RecurringTaskCatalog? RecurringCatalog { get; init; }
        public string VersionBackupBase64 { get; init; } = "";
        public IReadOnlyList<LanRecurringOriginal> RecurringOriginals { get; init; } = Array.Empty<LanRecurringOriginal>();
        public bool RecurringOriginalsIncomplete { get; init; }
        public string PlanId { get; init; } = "";
        public SyncDeliveryReceipt? DeliveryReceipt { get; init; }
        public LanUploadSession? UploadSession { get; init; }
        public LanUploadProof? UploadProof { get; init; }
        public long ExpectedBytes { get; init; }
        public LanDeviceDepartmentAccess? DepartmentAccess { get; init; }
        public IReadOnlyList<LanPublicationAssignment> PublicationAssignments { get; init; } = Array.Empty<LanPublicationAssignment>();
        public bool TrustedTransferBoundary { get; init; }
        public TaskReservationCapture? TaskReservation { get; init; }
        public LANBEVIADataSet? Dataset { get; init; }
        public IReadOnlyList<LanSyncDocumentFile> DocumentFiles { get; init; } = Array.Empty<LanSyncDocumentFile>();
        public string DocumentBlobRequest { get; init; } = "";
        public string PollToken { get; init; } = "";
        public string HintInstance { get; init; } = "";
        public string HintEvent { get; init; } = "";
        public long HintRevision { get; init; }
        public string HintDataset { get; init; } = "";
        public string HintPublication { get; init; } = "";
        public bool IdleVerificationHeartbeat { get; init; }
    }
#endif

    /// <summary>
    /// Endpoint holds a single address and Endpoints a list, so a pairing payload can offer more
    /// than one route.
    /// </summary>
    private sealed record LanPairingPayload
    {
        public string DeviceName { get; init; } = "";
        public string Endpoint { get; init; } = "";
        public IReadOnlyList<string> Endpoints { get; init; } = Array.Empty<string>();
        public string PairingCode { get; init; } = "";
        public string ApprovalToken { get; init; } = "";
        public string CertificateFingerprint { get; init; } = "";
    }

    private sealed record PeerDepartmentAssignment(
        string Fingerprint,
        LanDeviceDepartmentAccess Policy);

    /// <summary>
    /// CheckedAt records when the route was confirmed, next to the fingerprint, code and revision
    /// checked at that time.
    /// </summary>
    private sealed record VerifiedRoute(
        string Endpoint,
        string Fingerprint,
        string Code,
        long Revision,
        DateTimeOffset CheckedAt);

    /// <summary>
    /// A distinct type, so callers can catch an unconfirmed receipt apart from other
    /// InvalidOperationException failures.
    /// </summary>
    private sealed class LanReceiptUnconfirmedException(
        string message, Exception? innerException) : InvalidOperationException(message, innerException);

    private sealed record GuidedRouteSnapshot(Dictionary<string, string> Preferences);

    /// <summary>
    /// Holds preferences in memory only, so values written through it are lost when the instance is
    /// dropped.
    /// </summary>
    private sealed class GuidedEphemeralPreferences : ILanSyncPreferences
    {
        /// <summary>
        /// Access goes through a lock on this dictionary because Get and Set may be called from
        /// different threads.
        /// </summary>
        private readonly Dictionary<string, string> _values = new();

        public string Get(string key, string fallback)
        {
            // Returns the fallback when the key has never been set.
            lock (_values) return _values.GetValueOrDefault(key, fallback);
        }

        public void Set(string key, string value)
        {
            // Setting an existing key overwrites the earlier value.
            lock (_values) _values[key] = value;
        }
    }

    /// <summary>
    /// The code is kept in memory but skipped by JSON serialization, so only the endpoint and the
    /// code commitment reach a serialized form.
    /// </summary>
    private sealed record GuidedRecoveryCredential(
        string Endpoint,
        [property: System.Text.Json.Serialization.JsonIgnore]
        string Code,
        string CodeCommitment)
    {
        /// <summary>
        /// Returns fixed text so logging or string formatting of this record never prints the code
        /// or the endpoint.
        /// </summary>
        public override string ToString() => "Guided invitation recovery credential";
    }
}
