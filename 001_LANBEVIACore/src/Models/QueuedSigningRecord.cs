namespace LANBEVIA.Core.Models;

/// <summary>
/// One confirmation frozen into a queued signing snapshot: its id and the hex SHA-256 of its JSON
/// form at signing time.
/// </summary>
public sealed record QueuedSigningRecord
{
    public Guid Id { get; init; }
    public string ContentHash { get; init; } = "";
}
