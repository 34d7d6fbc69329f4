using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.App.Services;

/// <summary>
/// Key/value store behind the LAN pairing state (device identity, peer route, approvals).
/// </summary>
public interface ILanSyncPreferences
{
    string Get(string key, string defaultValue);
    void Set(string key, string value);
}

/// <summary>Which file of a signed upload a chunk belongs to.</summary>
public enum LanUploadAssetRole { Payload, Working, Unsigned, Manifest }

/// <summary>
/// When this device last compared its clock with the PC, and whether the two disagreed enough to
/// warn.
/// </summary>
public sealed record LanClockObservation(DateTimeOffset DeviceTime, bool IsWarning);

public enum LanConnectionCheck { PcService, Route, Identity, Approval, ContentCatalog, DocumentDownload, SecureConnection }

public enum LanConnectionCheckStatus { NotChecked, Passed, Failed, Blocked }

public enum LanConnectionIssue
{
    None, NotPaired, HubNotFound, PcServiceStopped, TlsUnavailable, Timeout, CertificateMismatch,
    InvalidPairingCode, InvalidDeviceKey, PendingApproval, HealthRejected, RouteUnavailable,
    RoutePublicationMissing, DirectReachabilityFailed, NoAssignedDocuments, ContentUnavailable,
    ContentMissing, ContentChanged, DownloadUnsupported, DownloadUnavailable, InvalidDownloadChunk
}

/// <summary>Transport used by <see cref="LanSignedUploadTransfer"/> for the resumable upload commands.</summary>
public interface ILanSignedUploadTransport
{
    Task<LanUploadSession> OpenAsync(LanUploadRequest request, CancellationToken token);
    Task<long> WriteChunkAsync(LanUploadBinding binding, Guid sessionId, LanUploadAssetRole role, long offset,
        ReadOnlyMemory<byte> bytes, string chunkHash, CancellationToken token);
    Task<LanUploadProof> FinalizeAsync(LanUploadBinding binding, Guid sessionId, CancellationToken token);
    Task<SyncDeliveryReceipt> DeliverAsync(LanUploadBinding binding, Guid sessionId, CancellationToken token);
}

/// <summary>
/// Which departments one paired device may see. AllowAll is the default, so a device nobody
/// restricted keeps seeing every department.
/// </summary>
public sealed record LanDeviceDepartmentAccess
{
    public string DeviceId { get; init; } = "";
    public bool AllowAll { get; init; } = true;
    public IReadOnlyList<int> DepartmentIds { get; init; } = Array.Empty<int>();
    public long Revision { get; init; }
    public DateTimeOffset? UpdatedAt { get; init; }

    public bool CanAccess(LANBEVIADataSet data, LANBEVIADocument document) =>
        AllowAll || LanDeviceDepartmentAccessPolicy.ResolveDepartmentId(data, document) is { } department &&
        LanDeviceDepartmentAccessPolicy.CanAccessDepartment(this, data, department);
}

public sealed record LanDepartmentAccessChoice(int DepartmentId, string Name, int Depth);

public static class LanDeviceDepartmentAccessPolicy
{
    public static void ValidateDeviceId(string deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId) || deviceId.Length > 128 || deviceId.Any(char.IsControl))
            throw new ArgumentException("Invalid device id.", nameof(deviceId));
    }

    public static void Validate(LanDeviceDepartmentAccess access, bool saved)
    {
        ArgumentNullException.ThrowIfNull(access);
        ValidateDeviceId(access.DeviceId);
        if (access.DepartmentIds is null || access.Revision < 0 || (saved && access.Revision == 0) ||
            access.DepartmentIds.Any(id => id <= 0) || access.DepartmentIds.Distinct().Count() != access.DepartmentIds.Count ||
            (access.AllowAll && access.DepartmentIds.Count != 0))
            throw new InvalidDataException("Invalid device department access.");
    }

    /// <summary>A saved department or one of the fifty predefined ones, unless deleted.</summary>
    public static bool Exists(LANBEVIADataSet data, int departmentId) =>
        departmentId > 0 && (data.SectorNames.ContainsKey(departmentId) || departmentId <= SectorOptionCount) &&
        !data.DeletedSectorIds.Contains(departmentId);

    private const int SectorOptionCount = 50;

    /// <summary>The saved name, or "Department N" for a predefined department that was never renamed.</summary>
    private static string Name(LANBEVIADataSet data, int departmentId) =>
        data.SectorNames.GetValueOrDefault(departmentId, $"Department {departmentId}");

    /// <summary>A department is allowed when it, or one of its parents, is assigned.</summary>
    public static bool CanAccessDepartment(LanDeviceDepartmentAccess access, LANBEVIADataSet data, int departmentId)
    {
        if (access.AllowAll) return true;
        var visited = new HashSet<int>();
        for (var id = departmentId; id > 0 && visited.Add(id); id = data.SectorParents.GetValueOrDefault(id))
            if (access.DepartmentIds.Contains(id)) return true;
        return false;
    }

    /// <summary>
    /// An explicit recurrence department wins; otherwise the sector name must name exactly one
    /// department, a predefined one under its default name included.
    /// </summary>
    public static int? ResolveDepartmentId(LANBEVIADataSet data, LANBEVIADocument document)
    {
        if (document.RecurrenceDepartmentId > 0) return document.RecurrenceDepartmentId;
        var matches = data.SectorNames.Keys.Concat(Enumerable.Range(1, SectorOptionCount).Where(id => Exists(data, id)))
            .Distinct().Where(id => id > 0 && DepartmentDisplay.NamesEqual(Name(data, id), document.Sector))
            .Take(2).ToArray();
        return matches.Length == 1 ? matches[0] : null;
    }

    /// <summary>Existing departments in tree order, each with its depth below its top-level parent.</summary>
    public static IReadOnlyList<LanDepartmentAccessChoice> CreateChoices(LANBEVIADataSet data)
    {
        var ids = data.SectorNames.Keys.Concat(Enumerable.Range(1, SectorOptionCount)).Where(id => Exists(data, id)).ToHashSet();
        var result = new List<LanDepartmentAccessChoice>();
        void Add(int parent, int depth)
        {
            foreach (var id in ids.Where(id => data.SectorParents.GetValueOrDefault(id) == parent).Order())
            {
                if (result.Any(choice => choice.DepartmentId == id)) continue;
                result.Add(new LanDepartmentAccessChoice(id, Name(data, id), depth));
                Add(id, depth + 1);
            }
        }
        Add(0, 0);
        // Departments whose parent no longer exists are still offered at the top level.
        foreach (var id in ids.Order().Where(id => result.All(choice => choice.DepartmentId != id)))
        {
            result.Add(new LanDepartmentAccessChoice(id, Name(data, id), 0));
            Add(id, 1);
        }
        return result;
    }
}

/// <summary>Walks stored sector parent links.</summary>
public static class StorableSectorHierarchy
{
    /// <summary>True when <paramref name="candidate"/> is <paramref name="ancestor"/> or lies below it.</summary>
    public static bool IsDescendantOf(int ancestor, int candidate, IReadOnlyDictionary<int, int> parents)
    {
        var visited = new HashSet<int>();
        for (var id = candidate; id > 0 && visited.Add(id); id = parents.GetValueOrDefault(id))
            if (id == ancestor) return true;
        return false;
    }
}
