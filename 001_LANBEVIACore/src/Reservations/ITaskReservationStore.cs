/*
 * Declares the storage contract for task reservations. It reads a snapshot per key, replaces a
 * lease against an expected revision, and keeps, reads back and lists evidence of submissions.
 * Alongside it are the enums for reservation outcomes and review reasons. Every call is
 * asynchronous and takes an optional cancellation token.
 */
namespace LANBEVIA.Core.Reservations;

public interface ITaskReservationStore
{
    Task<TaskReservationSnapshot> ReadAsync(TaskReservationKey key, CancellationToken token = default);

    /// <summary>
    /// The expected revision is passed with the lease, so the replacement is conditional on it, as
    /// in a compare-exchange.
    /// </summary>
    Task<TaskReservationSnapshot> CompareExchangeAsync(
        TaskReservationKey key,
        long expectedRevision,
        TaskReservationLease lease,
        DateTimeOffset observedAtUtc,
        CancellationToken token = default);

    /// <summary>
    /// receivedAtUtc is nullable, so evidence can be retained without a receive time.
    /// </summary>
    Task<TaskReservationEvidence> RetainEvidenceAsync(
        TaskReservationKey key,
        TaskReservationActor actor,
        TaskReservationSubmission submission,
        TaskReservationReviewReason reason,
        DateTimeOffset? receivedAtUtc,
        CancellationToken token = default);

    Task<byte[]> ReadEvidenceAsync(string evidenceId, CancellationToken token = default);
    Task<IReadOnlyList<TaskReservationEvidence>> ListEvidenceAsync(Guid submissionId, CancellationToken token = default);
}

public enum TaskReservationDisposition
{
    Disabled,
    Unauthorized,
    Acquired,
    Renewed,
    Released,
    Occupied,
    StaleRevision,
    NotOwner,
    Expired,
    ClockUnsafe
}

public enum TaskReservationReviewReason
{
    ReservationsDisabled,
    ReservationMatched,
    OfflineSubmission,
    ReservationMissing,
    LeaseExpired,
    ClaimMismatch,
    ClockUnsafe,
    InvalidScope,
    StoreUnavailable,
    ConflictingEvidence
}
