namespace LANBEVIA.Core.Models;

/// <summary>Identifies the exact document content delivered to a device.</summary>
public sealed record PublicationReadinessBinding
{
    /// <summary>Wire/storage schema version.</summary>
    public int Version { get; init; } = 1;

    /// <summary>Unique identifier for this publication instance.</summary>
    public Guid PublicationId { get; init; }

    /// <summary>The target device this publication is intended for.</summary>
    public string DeviceId { get; init; } = "";

    /// <summary>The certificate fingerprint of the PC serving the publication.</summary>
    public string PcCertificateFingerprint { get; init; } = "";

    /// <summary>The document ID associated with this publication.</summary>
    public Guid DocumentId { get; init; }

    /// <summary>The department to which this document belongs.</summary>
    public int DepartmentId { get; init; }

    /// <summary>The revision of the department's access settings.</summary>
    public long DepartmentAccessRevision { get; init; }

    /// <summary>The document revision being published.</summary>
    public string Revision { get; init; } = "";

    /// <summary>The hash of the content payload.</summary>
    public string ContentHash { get; init; } = "";
    
    /// <summary>The size of the content payload in bytes.</summary>
    public long ContentSizeBytes { get; init; }
    
    /// <summary>The hash of the signing template.</summary>
    public string TemplateHash { get; init; } = "";
    
    /// <summary>The size of the signing template in bytes.</summary>
    public long TemplateSizeBytes { get; init; }
}

/// <summary>
/// Versioned device readiness evidence.
/// </summary>
public sealed record PublicationReadinessReceipt
{
    /// <summary>
    /// Schema version of the receipt itself, separate from Binding.Version, so each record can
    /// evolve on its own.
    /// </summary>
    public int Version { get; init; } = 1;
    public Guid Id { get; init; }
    /// <summary>
    /// Defaults to an empty binding rather than null, so a receipt read without one still has a
    /// Binding whose fields are empty strings and zero ids.
    /// </summary>
    public PublicationReadinessBinding Binding { get; init; } = new();

    /// <summary>
    /// The stage reached is carried by this field, with one receipt per step rather than one
    /// mutable record.
    /// </summary>
    public long Sequence { get; init; }
    public PublicationReceiptStage Stage { get; init; }
    /// <summary>
    /// The device's own clock, not a server time.
    /// </summary>
    public DateTimeOffset DeviceObservedAt { get; init; }

    /// <summary>
    /// Byte counts as the device saw them, kept beside Binding.ContentSizeBytes and
    /// TemplateSizeBytes so each can be set against the size the binding names.
    /// </summary>
    public long DownloadedContentBytes { get; init; }
    public long DownloadedTemplateBytes { get; init; }
    /// <summary>
    /// Hashes the device computed, reported apart from the expected hashes held in Binding.
    /// </summary>
    public string VerifiedContentHash { get; init; } = "";
    public string VerifiedTemplateHash { get; init; } = "";
    public string VerifiedRevision { get; init; } = "";
    public bool ContentOpenable { get; init; }
    public bool TemplateOpenable { get; init; }
    public bool SigningLayoutValid { get; init; }
    public bool LocalDocumentCommitted { get; init; }
    public PublicationBlockReason BlockReason { get; init; }
}

/// <summary>
/// Admission context verified by the receiving HTTP API. Never deserialize this
/// type from a device request: all values must come from authentication, a PC
/// owner's PIN verification, and the server's authoritative department catalog.
/// </summary>
public sealed record PublicationReceiptAdmission
{
    /// <summary>
    /// These values describe the authenticated caller and stand next to the device's claims in the
    /// receipt's Binding.
    /// </summary>
    public string AuthenticatedDeviceId { get; init; } = "";
    public string VerifiedPcCertificateFingerprint { get; init; } = "";
    public int DepartmentId { get; init; }
    public long DepartmentAccessRevision { get; init; }
    /// <summary>
    /// The flags are separate from the identity strings, so an admission can carry a device id with
    /// DeviceAuthenticated false.
    /// </summary>
    public bool DeviceAuthenticated { get; init; }
    public bool PinVerified { get; init; }
    public bool DepartmentAllowed { get; init; }
    public bool CapabilityNegotiated { get; init; }
}
