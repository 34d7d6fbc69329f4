/*
 * Declares immutable records that carry the data of a move to a replacement PC: confirmation and
 * retirement details tied to a transfer ID, a hub status, handover evidence, and a pair of
 * delegates over string maps.
 */
using LANBEVIA.Core.Storage;

namespace LANBEVIA.Core.Services;

public sealed record ReplacementPcConfirmation(
    Guid TransferId,
    Guid DestinationInstallationId,
    string SourceDeviceId);

public sealed record ReplacementPcRetirement(
    Guid TransferId,
    Guid DestinationInstallationId,
    string SourceDeviceId,
    string CertificateSha256,
    string BackupSha256,
    DateTimeOffset RetiredAt);

/// <summary>
/// Only State is required, and the other members default to null, so a status can be built from the
/// state alone.
/// </summary>
public sealed record ReplacementPcHubStatus(
    ReplacementPcHubState State,
    ReplacementPcDestination? Destination = null,
    ReplacementPcRetirement? Retirement = null,
    string? ImportedDatabaseSha256 = null);

public sealed record ReplacementPcHandoverEvidence(
    ReplacementPcRetirement Retirement,
    LANBEVIADataSet? OriginalSnapshot)
{
    public ReplacementPcPortablePolicy? PortablePolicy { get; init; }
    public int ArchivedReservationFileCount { get; init; }
    public string? ArchivedReservationRoot { get; init; }

    /// <summary>
    /// Defaults to an empty dictionary, so it can be enumerated without a null check when an
    /// initializer omits it.
    /// </summary>
    public IReadOnlyDictionary<string, string> PreservedEvidenceFiles { get; init; } =
        new Dictionary<string, string>();
}

/// <summary>
/// Bundles two caller-supplied delegates: one reads a string map, and the other takes two maps and
/// a cancellation token and returns a bool.
/// </summary>
public sealed record ReplacementPcIdentityBoundary(
    Func<CancellationToken, Task<IReadOnlyDictionary<string, string>>> ReadAsync,
    Func<IReadOnlyDictionary<string, string>, IReadOnlyDictionary<string, string>, CancellationToken, Task<bool>> CompareExchangeAsync);
