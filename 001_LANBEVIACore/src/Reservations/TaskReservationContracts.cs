/*
 * Immutable records passed between the reservation service and its store: the key scoping a lease,
 * the calling device, the enable switch, a lease, and a revisioned snapshot.
 */
namespace LANBEVIA.Core.Reservations;

public sealed record TaskReservationKey(
    Guid DocumentId,
    int SectorId,
    int IsoYear,
    int IsoWeek,
    DateOnly Day,
    Guid AreaId,
    string TemplateRevision);

public sealed record TaskReservationActor(string DeviceId, bool IsAuthenticated);

/// <summary>
/// Reservations default to disabled.
/// </summary>
public sealed record TaskReservationOptions(bool Enabled = false);

public sealed record TaskReservationLease(
    Guid Id,
    string OwnerDeviceId,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc);

public sealed record TaskReservationSnapshot(
    TaskReservationKey Key,
    long Revision,
    TaskReservationLease? Lease,
    DateTimeOffset ObservedAtUtc);
