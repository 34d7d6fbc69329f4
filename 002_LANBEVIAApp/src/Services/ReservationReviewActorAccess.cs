namespace LANBEVIA.App.Services;

// One reviewer's immutable approval value and actual LAN principal.
public sealed record ReservationReviewActorAccess(
    bool Approved,
    LanDeviceDepartmentAccess Access);
