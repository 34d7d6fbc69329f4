/*
 * Immutable record of one delivery, tying a document and its queue item to the payload hash, size
 * and destination.
 */
namespace LANBEVIA.Core.Models;

public sealed record SyncDeliveryReceipt
{
    public Guid DocumentId { get; init; }
    public Guid QueueItemId { get; init; }
    public string PayloadHash { get; init; } = "";
    public long SizeBytes { get; init; }
    public string Destination { get; init; } = "";
    public DateTimeOffset ReceivedAt { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Null unless set by the initializer, while ReceivedAt defaults to UTC now.
    /// </summary>
    public DateTimeOffset? OutputSavedAt { get; init; }
}
