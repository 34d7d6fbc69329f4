using System.Text.Json.Serialization;

namespace LANBEVIA.Core.Models;

public sealed record SyncQueueItem
{
    /// <summary>
    /// Every new instance gets a fresh Id, and so does a JSON read where the Id property is absent,
    /// so stored items must always carry it.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid DocumentId { get; init; }
    public string Operation { get; init; } = "";
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public SyncOperationKind Kind { get; init; }
    public string PayloadPath { get; init; } = "";
    public string PayloadHash { get; init; } = "";
    public long PayloadSizeBytes { get; init; }
    public DateTimeOffset? PayloadLastWriteTimeUtc { get; init; }
    /// <summary>
    /// 签名时刻冻结的快照。
    /// </summary>
    public QueuedSigningSnapshot? SigningSnapshot { get; init; }
    /// <summary>
    /// Records are immutable, so a state change uses a with-expression, which copies UpdatedAt
    /// unchanged unless it is set as well.
    /// </summary>
    public SyncState State { get; init; } = SyncState.Pending;
    public int Attempts { get; init; }
    /// <summary>
    /// 连接恢复后是否重试；为默认值时不写入 JSON。
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool RetryOnConnectionRecovery { get; init; }
    public string LastError { get; init; } = "";
    /// <summary>
    /// One of the SyncQueueTerminalStatus values once the item has finished; null (and left out of
    /// the JSON) until then.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? TerminalOutcome { get; init; }
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; init; } = DateTimeOffset.UtcNow;
}
