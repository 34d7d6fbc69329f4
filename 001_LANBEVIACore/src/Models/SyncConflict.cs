namespace LANBEVIA.Core.Models;

/// <summary>
/// A document whose local and remote copies both changed. Both copies are kept as snapshots until
/// the conflict is resolved; Resolution stays "Pending" until then.
/// </summary>
public sealed record SyncConflict
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid DocumentId { get; init; }
    public DateTimeOffset DetectedAt { get; init; } = DateTimeOffset.UtcNow;
    public string LocalFileName { get; init; } = "";
    public DateTimeOffset LocalUpdatedAt { get; init; }
    public DateTimeOffset RemoteUpdatedAt { get; init; }
    public string Resolution { get; init; } = "Pending";
    /// <summary>
    /// Where the remote copy came from, for example "LAN".
    /// </summary>
    public string Source { get; init; } = "";
    public string LocalSnapshotPath { get; init; } = "";
    public string RemoteSnapshotPath { get; init; } = "";
    public string MetadataFolder { get; init; } = "";
}
