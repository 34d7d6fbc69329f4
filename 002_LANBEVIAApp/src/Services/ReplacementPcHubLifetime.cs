/*
 * Wraps a hub's LanSyncService so that the server starts only in the Unconfigured or Activated
 * handover states. It also builds a handover service that is given this object's stop-and-drain
 * method. ReplacementPcImportedWorkspace only forwards inspect, import, activate and evidence
 * reads to one handover service.
 */
namespace LANBEVIA.App.Services;

using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;

/// <summary>
/// Application seam for a replacement-PC hub process. It starts the server only
/// when the handover state allows it.
/// </summary>
public sealed class ReplacementPcHubLifetime : IAsyncDisposable
{
    private readonly LanSyncService _lan;
    private readonly ReplacementPcHubGate _hubGate;

    public ReplacementPcHubLifetime(LanSyncService lan, ReplacementPcHubGate hubGate)
    {
        _lan = lan;
        _hubGate = hubGate;
    }

    /// <summary>
    /// The handover service receives StopServerAndDrainAsync as a callback, so it can stop this
    /// hub's server itself.
    /// </summary>
    public ReplacementPcHandoverService CreateHandoverService(JsonDocumentStore store,
        ReplacementPcIdentityBoundary identity)
        => new(store, identity, StopServerAndDrainAsync, _lan.CreateReplacementPcPolicyBoundary());

    public async Task StartServerAsync(CancellationToken token = default)
    {
        if (!_lan.IsHub)
            throw new InvalidOperationException("Replacement-PC handover lifetime is only for a hub.");
        var status = await _hubGate.ReadStatusAsync(token);
        // Any other state throws, and the message names that state; the server is not started.
        if (status.State is not ReplacementPcHubState.Unconfigured and not ReplacementPcHubState.Activated)
            throw new InvalidOperationException("Hub startup blocked by replacement-PC handover state: " + status.State);
        await _lan.StartServerAsync(token);
    }

    public Task StopServerAndDrainAsync() => _lan.StopServerAndDrainAsync();

    /// <summary>
    /// Disposing always stops and drains the server, whether or not it was started here.
    /// </summary>
    public async ValueTask DisposeAsync() => await StopServerAndDrainAsync();
}
public sealed class ReplacementPcImportedWorkspace
{
    private readonly ReplacementPcHandoverService _service;
    /// <summary>
    /// The constructor is internal, so only code in this assembly can wrap a handover service this
    /// way.
    /// </summary>
    internal ReplacementPcImportedWorkspace(ReplacementPcHandoverService service) => _service = service;
    public ReplacementPcHubGate HubGate => _service.HubGate;

    public Task<ReplacementPcHandoverEvidence> InspectAsync(string path, string password, CancellationToken token = default)
        => _service.InspectAsync(path, password, token);
    public Task<ReplacementPcHandoverEvidence> ImportAsync(string path, string password,
        ReplacementPcConfirmation confirmation, CancellationToken token = default)
        => _service.ImportAsync(path, password, confirmation, token);
    public Task ActivateImportedAsync(ReplacementPcConfirmation confirmation,
        CancellationToken token = default) => _service.ActivateImportedAsync(confirmation, token);
    public Task<ReplacementPcHandoverEvidence> ReadImportedEvidenceAsync(CancellationToken token = default)
        => _service.ReadImportedEvidenceAsync(token);
}
