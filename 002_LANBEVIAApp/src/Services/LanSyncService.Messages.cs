/*
 * Declares the immutable reply record that the LAN sync service serializes with System.Text.Json,
 * with init-only properties covering catalog, recurring-task, upload, file-chunk and workspace
 * data. Defaults keep strings and lists non-null whenever the JSON omits them.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.App.Services;

public sealed partial class LanSyncService
{
    private sealed partial record LanSyncResponse
    {
        /// <summary>
        /// If the JSON omits this property, deserialization keeps the "" initializer, so readers
        /// get an empty string rather than null.
        /// </summary>
        public string ServerName { get; init; } = "";

        public LanProtocolCapabilities Capabilities { get; init; }

        /// <summary>
        /// Nullable, so an omitted time reads as null instead of the DateTimeOffset default.
        /// </summary>
        public DateTimeOffset? ServerUtcTime { get; init; }

        public DateTimeOffset? ServerLocalTime { get; init; }

        public LanChangeNotice ChangeNotice { get; init; }

        public string CatalogHash { get; init; } = "";

        public bool CatalogUnchanged { get; init; }

        public bool CatalogDelta { get; init; }

        /// <summary>
        /// The collection expression makes an omitted array deserialize as an empty list, so
        /// callers can enumerate it without a null check.
        /// </summary>
        public IReadOnlyList<Guid> CatalogDocumentIds { get; init; } = [];

        public IReadOnlyList<LanDocumentCompatibilityWarning> CompatibilityWarnings { get; init; } = [];

        /// <summary>
        /// JsonIgnore means this property is never written to or read from JSON, so it keeps its
        /// default after deserialization unless an initializer or with-expression assigns it.
        /// </summary>
        [JsonIgnore]
        public LanClockObservation ClientClock { get; init; }

        public bool Success { get; init; }

        public int RecurringProtocolVersion { get; init; }

        public RecurringDeliveryAcknowledgement RecurringAcknowledgement { get; init; }

        public RecurringTaskCatalog RecurringCatalog { get; init; }

        public string RecurringCatalogHash { get; init; } = "";

        public IReadOnlyList<LanRecurringOriginal> RecurringOriginals { get; init; } = [];

        public bool AuthorizedPeer { get; init; }

        public string Message { get; init; } = "";

        public SyncDeliveryReceipt Receipt { get; init; }

        public LanUploadSession UploadSession { get; init; }

        public LanUploadProof UploadProof { get; init; }

        public long UploadVerifiedBytes { get; init; }

        public LanDeviceDepartmentAccess DeviceDepartmentPolicy { get; init; }

        public IReadOnlyList<LanPublicationAssignment> Publications { get; init; } = [];

        public bool NeedsUnsignedTemplate { get; init; }

        public TaskReservationCapture ReservationClaim { get; init; }

        public LANBEVIADataSet Data { get; init; }

        public IReadOnlyList<LanSyncDocumentFile> Files { get; init; } = [];

        /// <summary>
        /// Also excluded from JSON, so after deserialization it stays "" until assigned in code.
        /// </summary>
        [JsonIgnore]
        public string ObservedCertificateFingerprint { get; init; } = "";

        /// <summary>
        /// With the "" default, a reply without a chunk yields an empty string rather than null.
        /// </summary>
        public string ChunkBase64 { get; init; } = "";

        public string ContentHash { get; init; } = "";

        public long TotalBytes { get; init; }

        public string WorkspaceSettingsHash { get; init; } = "";

        public string WorkspaceLogoHash { get; init; } = "";

        public bool WorkspaceLogoUnchanged { get; init; }
    }
}
