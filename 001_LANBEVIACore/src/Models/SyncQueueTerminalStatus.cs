namespace LANBEVIA.Core.Models;

/// <summary>
/// Values of SyncQueueItem.TerminalOutcome: how a queue item finished once it needs no more work.
/// </summary>
public static class SyncQueueTerminalStatus
{
    /// <summary>
    /// The item's signed payload was written to the output folder as the signed document.
    /// </summary>
    public const string OutputWrittenSigned = "output-written-signed";
}
