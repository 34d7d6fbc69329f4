/*
 * Decides whether a pending device may be added to an approved-device registry capped at twenty
 * entries. RequireCapacity checks the pending id and key, then the registry as a whole and each of
 * its entries. It reports failure by throwing rather than by returning a result. A normal return
 * means the device is either already listed with the same key or still fits under the cap.
 */
#nullable enable
namespace LANBEVIA.App.Services;

/// <summary>
/// DeviceKey is left out of JSON output and out of ToString, so serialized or logged forms show
/// only the id.
/// </summary>
public sealed record LanPairingApprovedIdentity(string DeviceId, [property: System.Text.Json.Serialization.JsonIgnore] string DeviceKey)
{
    public override string ToString() => "Approved device identity " + DeviceId;
}

public sealed class LanPairingInvitationRejectedException : Exception
{
    public LanPairingInvitationRejectedException() : base("Pairing invitation proof was rejected.")
    {
    }
}

public sealed class LanPairingInvitationRateLimitException : Exception
{
    public LanPairingInvitationRateLimitException() : base("Pairing invitation request limit reached.")
    {
    }
}

public static class LanPairingWindowsApprovalPolicy
{
    public const int MaximumApprovedDevices = 20;

    public static void RequireCapacity(
        LanPairingPendingApproval pending,
        IReadOnlyList<LanPairingApprovedIdentity> approvedDevices)
    {
        ArgumentNullException.ThrowIfNull(pending);
        ArgumentNullException.ThrowIfNull(approvedDevices);
        LanPairingInvitationCrypto.ValidateDeviceId(pending.DeviceId);
        LanPairingInvitationCrypto.ValidateHash(pending.DeviceKey);
        // The null test runs before the Select, so a null entry raises the registry error instead
        // of a NullReferenceException. Equal distinct and total counts mean no id appears twice. A
        // list of exactly twenty entries still passes this check.
        if (approvedDevices.Count > MaximumApprovedDevices ||
            approvedDevices.Any(identity => identity is null) ||
            approvedDevices.Select(identity => identity.DeviceId).Distinct(StringComparer.Ordinal).Count() != approvedDevices.Count)
            throw new InvalidOperationException("The authoritative approved-device registry is invalid or over capacity.");
        foreach (LanPairingApprovedIdentity identity in approvedDevices)
        {
            LanPairingInvitationCrypto.ValidateDeviceId(identity.DeviceId);
            LanPairingInvitationCrypto.ValidateHash(identity.DeviceKey);
        }

        // Ids were shown to be unique above, so SingleOrDefault cannot throw on duplicates here.
        var existing = approvedDevices.SingleOrDefault(identity => identity.DeviceId == pending.DeviceId);
        if (existing is not null && !LanPairingInvitationCrypto.EqualHash(existing.DeviceKey, pending.DeviceKey))
            throw new InvalidOperationException("Invitation cannot replace an existing device key.");
        // With twenty entries, a new id throws here, while an id already listed with the same key
        // passes.
        if (existing is null && approvedDevices.Count >= MaximumApprovedDevices)
            throw new InvalidOperationException("The twenty approved-device limit has been reached.");
    }
}
