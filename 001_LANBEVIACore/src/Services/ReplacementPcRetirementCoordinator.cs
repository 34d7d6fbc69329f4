/*
 * Retires the old hub and then exports its handover package. After checking the arguments, it
 * marks the hub RetirementPending under the admission lock, releases the lock, and runs the
 * supplied stop-and-drain callback. Export is then delegated to the handover service.
 */
using LANBEVIA.Core.Storage;

namespace LANBEVIA.Core.Services;

// The canonical admission lock lets the old administrator shut itself down
// while its process/desktop context remains available to drain and then seal.
public sealed class ReplacementPcRetirementCoordinator(ReplacementPcHandoverService alreadyDrainedExporter, Func<Task> stopAndDrain)
{
    public async Task<ReplacementPcHandoverEvidence> RetireAndExportAsync(
        string path, string password, ReplacementPcDestination destination, CancellationToken token = default)
    {
        // The policy boundary read runs before any argument check, so its failure stops the call
        // first.
        await alreadyDrainedExporter.RequirePortablePolicyBoundary().ReadAsync(token);
        if (password.Length < 12)
            throw new ArgumentException("Use a handover password of at least 12 characters.");
        if (!Path.IsPathFullyQualified(path) || destination.InstallationId == Guid.Empty || !Path.IsPathFullyQualified(destination.OutputRoot))
            throw new ArgumentException("An absolute package path and exact prepared destination are required.");
        path = Path.GetFullPath(path);
        // An existing package file is never overwritten.
        WorkspaceBackupArchive.RejectReparseAncestors(path); if (File.Exists(path)) throw new IOException("Handover package already exists; it will not be overwritten.");
        var hub = alreadyDrainedExporter.HubGate;
        await using (var admission = await hub.LockAsync(token))
        {
            var status = await hub.ReadLockedAsync(token);
            // Proceeds only when the hub is Unconfigured, or already pending or retired for an
            // equal destination, which lets a repeat call for the same destination continue.
            if (status.State is not (ReplacementPcHubState.Unconfigured or ReplacementPcHubState.RetirementPending or ReplacementPcHubState.Retired) ||
                (status.State is ReplacementPcHubState.RetirementPending or ReplacementPcHubState.Retired && status.Destination != destination))
                throw new InvalidOperationException("Another handover already owns this hub. Preserve and resolve its evidence.");
            // A process crash after this write but before shutdown leaves a
            // fail-closed hub.
            if (status.State == ReplacementPcHubState.Unconfigured)
                await hub.WriteLockedAsync(new ReplacementPcHubStatus(ReplacementPcHubState.RetirementPending, destination, null, null), token);
        }
        // The admission lock was released before this call, so the callback runs without holding
        // it.
        await stopAndDrain();
        token.ThrowIfCancellationRequested();
        // Cancellation is checked after draining and before export begins.
        return await alreadyDrainedExporter.RetireAndExportAsync(path, password, destination, token);
    }
}
