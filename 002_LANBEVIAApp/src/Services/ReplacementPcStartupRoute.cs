/*
 * Maps a hub status to a startup route: only Unconfigured and Activated allow normal hub startup,
 * and ImportPending also requires recovery.
 */
using LANBEVIA.Core.Services;

namespace LANBEVIA.App.Services;

public sealed record ReplacementPcStartupRoute(ReplacementPcHubStatus Status)
{
    public bool OpenBeforeNormalStartup =>
        Status.State is not ReplacementPcHubState.Unconfigured
        and not ReplacementPcHubState.Activated;
    public bool MayStartNormalHub => !OpenBeforeNormalStartup;
    public bool RequiresRecovery => Status.State == ReplacementPcHubState.ImportPending;
}
