using System.Text.Json.Serialization;
using LANBEVIA.Core.Models;

namespace LANBEVIA.Core.Storage;

/// <summary>
/// Immutable record: changes are made by building a new instance with `with`, so a loaded store is
/// never altered in place.
/// </summary>
public sealed record LANBEVIADataSet
{
    /// <summary>
    /// Device-local integrity boundary captured before sync changes collections.
    /// Do not transmit this as display name or network path.
    /// </summary>
    [JsonIgnore]
    public string StoreBaseline { get; init; } = "";

    /// <summary>
    /// Every list defaults to an empty array, so a JSON store that lacks a property loads as empty
    /// rather than null and callers need no null checks.
    /// </summary>
    public IReadOnlyList<LANBEVIADocument> Documents { get; init; } = Array.Empty<LANBEVIADocument>();
    /// <summary>
    /// Deleted document ids are kept apart from Documents, so a removal survives as its own record
    /// and is not just a missing entry.
    /// </summary>
    public IReadOnlyList<Guid> DeletedDocumentIds { get; init; } = Array.Empty<Guid>();
    public IReadOnlyList<SyncQueueItem> SyncQueue { get; init; } = Array.Empty<SyncQueueItem>();
    public IReadOnlyList<SyncConflict> SyncConflicts { get; init; } = Array.Empty<SyncConflict>();
    public IReadOnlyList<SyncDeliveryReceipt> DeliveryReceipts { get; init; } =
        Array.Empty<SyncDeliveryReceipt>();

    /// <summary>
    /// Hidden audited records for fresh published files previously imported by this
    /// same paired tablet. Normal catalog sync never deletes or hides arbitrary
    /// peer files; exact-match withdrawals are explicit, immutable and provenance checked.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<PublishedDocumentWithdrawal>? PublishedDocumentWithdrawals { get; init; }

    /// <summary>
    /// Local, immutable audit records linking an older same-lineage imported
    /// PDF to its newer published replacement. The old complete catalog item
    /// remains available as Replaced rather than being hidden by this record.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<PublishedDocumentReplacement>? PublishedDocumentReplacements { get; init; }

    /// <summary>
    /// Optional in the current JSON shape so older writers/tests continue to load.
    /// </summary>
    public int RecurringWorkflowSchemaVersion { get; init; }
    /// <summary>
    /// These recurring collections also default to empty, so a store written before the recurring
    /// workflow existed still loads.
    /// </summary>
    public IReadOnlyList<RecurringTaskDefinition> RecurringTaskDefinitions { get; init; } =
        Array.Empty<RecurringTaskDefinition>();
    public IReadOnlyList<RecurringTaskOccurrence> RecurringTaskOccurrences { get; init; } =
        Array.Empty<RecurringTaskOccurrence>();
    public IReadOnlyList<RecurringMigrationIssue> RecurringMigrationIssues { get; init; } =
        Array.Empty<RecurringMigrationIssue>();
    public IReadOnlyList<RecurringTaskSubmission> RecurringTaskSubmissions { get; init; } =
        Array.Empty<RecurringTaskSubmission>();
    public IReadOnlyList<RecurringSubmissionDecision> RecurringSubmissionDecisions { get; init; } =
        Array.Empty<RecurringSubmissionDecision>();
    public IReadOnlyList<RecurringSubmissionReceipt> RecurringSubmissionReceipts { get; init; } =
        Array.Empty<RecurringSubmissionReceipt>();
    public IReadOnlyList<RecurringWeekOutput> RecurringWeekOutputs { get; init; } =
        Array.Empty<RecurringWeekOutput>();

    /// <summary>
    /// Transient accepted preview of one exact final week. These records are
    /// authenticated locally for human review only — they are not backup
    /// proofs, network proofs, authority, consensus, or a restart resume point.
    /// The streaming delivery writer uses them as bounded local work, then
    /// deletes only its verified receiver entry.
    /// </summary>
    public IReadOnlyList<RecurringWeekOutput> RecurringWeekPreviews { get; init; } =
        Array.Empty<RecurringWeekOutput>();
    /// <summary>
    /// Delivery proofs and backup proofs are kept in separate lists, so one kind is never read as
    /// the other.
    /// </summary>
    public IReadOnlyList<RecurringSavedWeekProof> RecurringWeekDeliveryProofs { get; init; } =
        Array.Empty<RecurringSavedWeekProof>();
    public IReadOnlyList<RecurringWeekBackupProof> RecurringWeekBackupProofs { get; init; } =
        Array.Empty<RecurringWeekBackupProof>();
    public IReadOnlyList<RecurringWeekSnapshot> RecurringWeekSnapshots { get; init; } =
        Array.Empty<RecurringWeekSnapshot>();

    // Settings only. The local device path is deliberately not synchronized.
    public string SignedRootFolder { get; init; } = "";
    /// <summary>
    /// The logo travels as Base64 text inside the JSON together with its file name, rather than as
    /// a separate file.
    /// </summary>
    public string LogoFileName { get; init; } = "";
    public string LogoImageBase64 { get; init; } = "";
    public string TabletHeaderText { get; init; } = "";
    public string CompanyName { get; init; } = "";
    public string SigningConfirmationText { get; init; } = "";
    public string CheckboxConfirmationText { get; init; } = "";
    /// <summary>
    /// Defaults to true, so a store that lacks this property still appends the audit page.
    /// </summary>
    public bool AppendSignedAuditPage { get; init; } = true;
    /// <summary>
    /// Sector settings are keyed by the same int sector id across every dictionary, so an id should
    /// mean the same sector in each.
    /// </summary>
    public IReadOnlyDictionary<int, string> SectorNames { get; init; } =
        new Dictionary<int, string>();
    public IReadOnlyDictionary<int, bool> SectorVisibility { get; init; } =
        new Dictionary<int, bool>();

    /// <summary>
    /// Optional in older stores and tests. Absent/empty keeps the deployed
    /// generic symbols.
    /// </summary>
    public IReadOnlyDictionary<int, DepartmentIconKind> SectorIcons { get; init; } =
        new Dictionary<int, DepartmentIconKind>();
    /// <summary>
    /// Colours are free strings here; this record applies no format to them.
    /// </summary>
    public IReadOnlyDictionary<int, string> SectorTileColors { get; init; } =
        new Dictionary<int, string>();

    // Hierarchy extension for departments. Missing/empty preserves
    // every pre-existing flat 1:1 deployment and caller.
    public IReadOnlyDictionary<int, int> SectorParents { get; init; } =
        new Dictionary<int, int>();
    /// <summary>
    /// Deleted sector ids are kept as their own list, so a removed sector is recorded explicitly
    /// rather than only missing from the dictionaries.
    /// </summary>
    public IReadOnlyList<int> DeletedSectorIds { get; init; } = Array.Empty<int>();

    /// <summary>
    /// Authentic peer folder renames imported from master/hub catalogs. The
    /// local signed root still comes only from local settings/discovery;
    /// synchronized path strings are validated and never authority to browse.
    /// </summary>
    public IReadOnlyList<DepartmentFolderRename> DepartmentFolderRenames { get; init; } =
        Array.Empty<DepartmentFolderRename>();
}
