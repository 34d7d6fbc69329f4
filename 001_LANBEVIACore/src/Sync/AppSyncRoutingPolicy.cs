/*
 * Fixed routing switches: working-cloud sync is off, and signed archive is enabled only for hubs.
 */
namespace LANBEVIA.Core.Sync;

public static class AppSyncRoutingPolicy
{
    public static bool WorkingCloudEnabled => false;

    public static bool SignedArchiveEnabled(bool isHub)
    {
        return isHub;
    }
}
