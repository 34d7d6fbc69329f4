/*
 * Immutable records that hold a document's publication readiness state, the ready-or-blocked
 * decision made from it, the result of writing a receipt, and the records that withdraw or replace
 * a published document.
 */
using LANBEVIA.Core.Storage;

namespace LANBEVIA.Core.Models;

public sealed record PublicationReadinessEntry
{
    public int Version { get; init; } = 1;
    public PublicationReadinessBinding Binding { get; init; } = new();
    public DateTimeOffset PublishedAt { get; init; }
    public PublicationReadinessReceipt? LatestReceipt { get; init; }
    public DateTimeOffset? PcReceivedAt { get; init; }
    public DateTimeOffset? WithdrawnAt { get; init; }
    /// <summary>
    /// Defaults to None, so an entry that was never withdrawn carries no reason.
    /// </summary>
    public PublicationBlockReason WithdrawalReason { get; init; } = PublicationBlockReason.None;
}

public sealed record PublicationReadinessDecision(
    PublicationDeviceStatus Status,
    PublicationBlockReason Reason = PublicationBlockReason.None)
{
    /// <summary>
    /// Only the Status decides readiness; Reason is not checked, so a Ready status counts as ready
    /// even if a reason is set.
    /// </summary>
    public bool IsReady => Status == PublicationDeviceStatus.Ready;
}

public sealed record PublicationReceiptWriteResult(
    PublicationReadinessEntry Entry,
    bool IsRetry);

public sealed record PublishedDocumentWithdrawal
{
    public int Version { get; init; } = 1;
    /// <summary>
    /// Each new instance gets a fresh Guid unless an initializer supplies one.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid DocumentId { get; init; }
    public string TemplateRevision { get; init; } = "";
    public long Revision { get; init; } = 1;
    public string Reason { get; init; } = "";
    public DateTimeOffset WithdrawnAt { get; init; }
}

public sealed record PublishedDocumentReplacement
{
    public int Version { get; init; } = 1;
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid OldDocumentId { get; init; }
    public Guid NewDocumentId { get; init; }
    public string OldTemplateRevision { get; init; } = "";
    public string NewTemplateRevision { get; init; } = "";
    public string Reason { get; init; } = "";
    public DateTimeOffset RecordedAt { get; init; }
}
