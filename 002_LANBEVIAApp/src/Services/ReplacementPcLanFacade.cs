/*
 * Groups a replacement PC's LAN server control and handover operations behind one disposable
 * object. The constructor builds a handover service over the store and the identity's boundaries,
 * exposes it as the imported workspace, and gives the retirement coordinator the LAN service's
 * stop-and-drain method as its callback. Server start and stop pass straight through to
 * LanSyncService. Disposing stops the server and waits for the drain.
 */
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.App.Services;

public sealed class ReplacementPcLanFacade : IAsyncDisposable
{
    private readonly LanSyncService _lan;
    private readonly ReplacementPcRetirementCoordinator _retirement;
    public ReplacementPcImportedWorkspace Handover { get; }
    public string WorkspaceRoot { get; }
    internal ReplacementPcLanFacade(LanSyncService lan, JsonDocumentStore store, ReplacementPcProtectedIdentityPreferences identity)
    { _lan=lan; WorkspaceRoot=store.Paths.RootFolder; var service=new ReplacementPcHandoverService(store,identity.Boundary,()=>Task.CompletedTask,identity.PolicyBoundary); Handover=new ReplacementPcImportedWorkspace(service); _retirement=new ReplacementPcRetirementCoordinator(service,lan.StopReplacementPcServerAndDrainAsync); }
    public Task<ReplacementPcHandoverEvidence> RetireAndExportAsync(string path,string password,ReplacementPcDestination destination,CancellationToken token=default)=>_retirement.RetireAndExportAsync(path,password,destination,token);
    public Task StartServerAsync(CancellationToken token=default)=>_lan.StartReplacementPcServerAsync(token);
    public Task StopServerAndDrainAsync()=>_lan.StopReplacementPcServerAndDrainAsync();
    /// <summary>
    /// Disposal awaits the same stop-and-drain call used by StopServerAndDrainAsync.
    /// </summary>
    public async ValueTask DisposeAsync(){await StopServerAndDrainAsync();}
}
