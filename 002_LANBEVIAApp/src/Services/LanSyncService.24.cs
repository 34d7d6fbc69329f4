using LANBEVIA.Core.Models;
namespace LANBEVIA.App.Services;

public sealed record LanPeerStatus(string PcName, DateTimeOffset? LastContactAt, DateTimeOffset? LastSyncedAt, bool Failed)
{
    /// <summary>
    /// A peer counts as connected only when its last contact is not in the future and is under 60
    /// seconds old, so a contact 59 seconds ago qualifies and one at 60 does not.
    /// </summary>
    public bool IsConnected(DateTimeOffset now) => !Failed && LastContactAt is { } until && now >= until && now - until < TimeSpan.FromSeconds(60);
}
public sealed record LanPublicationDeviceStatus(PublicationReadinessDecision Decision, DateTimeOffset? LastReportedAt);
