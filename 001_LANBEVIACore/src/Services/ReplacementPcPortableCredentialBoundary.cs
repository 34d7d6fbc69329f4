/*
 * Lets identity and LAN credential changes go ahead only while handover is idle, by taking the
 * handover state lock without waiting. Also declares records that carry operational and portable
 * policy.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.Core.Services;

public static class ReplacementPcIdentityMutationLease
{
    /// <summary>
    /// Opens state.lock once with no retry, unlike LockAsync, so a busy handover fails at once. The
    /// open lock is returned as the lease, and the caller disposes it to release. A source profile
    /// passes in Unconfigured or Activated; a destination profile passes only in Activated.
    /// </summary>
    public static async Task<FileStream> AcquireAsync(LANBEVIAPathPolicy paths, bool destinationProfile, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        var gate = new ReplacementPcHubGate(paths);
        string path = Path.Combine(gate.Folder, "state.lock");
        WorkspaceBackupArchive.RejectReparseAncestors(path);
        FileStream lease;
        try { lease = new(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException exception) { throw new InvalidOperationException("Handover owns the identity boundary. Retry only after its operation finishes.", exception); }
        try
        {
            var status = await gate.ReadLockedAsync(token).ConfigureAwait(false);
            if (status.State is not (ReplacementPcHubState.Unconfigured or ReplacementPcHubState.Activated) ||
                (destinationProfile && status.State != ReplacementPcHubState.Activated))
                throw new InvalidOperationException("This profile is offline for handover. LAN credentials will not be generated or changed.");
            return lease;
        }
        catch { lease.Dispose(); throw; }
    }
}

public sealed record ReplacementPcOperationalPolicy(bool OnlineReservationsEnabled);

public sealed record ReplacementPcPortablePolicyBoundary(
    Func<CancellationToken, Task<ReplacementPcOperationalPolicy>> ReadAsync,
    Func<ReplacementPcOperationalPolicy, ReplacementPcOperationalPolicy, CancellationToken, Task<bool>> CompareExchangeAsync);

public sealed record ReplacementPcPortablePolicy(
    int Version,
    bool OnlineReservationsEnabled,
    ReplacementPcDepartmentAccessEvidence DepartmentAccess,
    bool RequireNewReservationClaims)
{ [JsonExtensionData] public Dictionary<string, JsonElement>? Unknown { get; init; } }
