/*
 * Data shapes for an operational-exceptions inbox: kind and action enums, a target record that
 * locates the failing item, a display row, an input bundle of the dataset plus optional evidence
 * collections, and an exception raised when an entry has gone stale.
 */
using LANBEVIA.Core.Storage;

namespace LANBEVIA.App.Services;

public enum OperationalExceptionKind { Sync, Conflict, Download, Output, Archive, WorkflowRule, Queue, Readiness }

public enum OperationalExceptionAction { Retry, OpenRelated }

/// <summary>
/// Only Kind and DocumentId are required; every other locator defaults to null or an empty string,
/// so callers set just the ones they have.
/// </summary>
public sealed record OperationalExceptionTarget(
    OperationalExceptionKind Kind,
    Guid? DocumentId,
    Guid? QueueItemId = null,
    Guid? ConflictId = null,
    string DeviceId = "",
    string Destination = "",
    string RequiredHash = "",
    string ReadinessCheck = "",
    Guid? WorkflowExceptionId = null,
    string EvidencePath = "");

public sealed record OperationalExceptionRow(
    string Key,
    string Fingerprint,
    OperationalExceptionTarget Target,
    string DocumentName,
    string DeviceName,
    string Title,
    string Detail,
    bool CanRetry);

/// <summary>
/// Every collection defaults to an empty instance, so an input built from Data alone yields empty
/// collections rather than nulls.
/// </summary>
public sealed record OperationalExceptionsInput(LANBEVIADataSet Data)
{
    public IReadOnlyDictionary<Guid, OperationalQueueRoute> QueueRoutes { get; init; } =
        new Dictionary<Guid, OperationalQueueRoute>();

    public IReadOnlyList<OperationalDownloadEvidence> Downloads { get; init; } =
        Array.Empty<OperationalDownloadEvidence>();

    public IReadOnlyList<OperationalDestinationFailure> Outputs { get; init; } =
        Array.Empty<OperationalDestinationFailure>();

    public IReadOnlyList<OperationalDestinationFailure> Archives { get; init; } =
        Array.Empty<OperationalDestinationFailure>();

    public IReadOnlyDictionary<Guid, DocumentReadinessResult> Readiness { get; init; } =
        new Dictionary<Guid, DocumentReadinessResult>();
}

public sealed record OperationalDestinationFailure(
    Guid? DocumentId,
    string Destination,
    string Detail);

/// <summary>
/// Derives from InvalidOperationException, so handlers catching that base type also catch it, and
/// its message is fixed.
/// </summary>
public sealed class StaleOperationalExceptionException : InvalidOperationException
{
    public StaleOperationalExceptionException()
        : base("The operational exception changed. Refresh the inbox before acting.")
    {
    }
}
