/*
 * Keeps each device's department access policy in one JSON registry file under the workspace root,
 * with optimistic revision checks on save. Reads and writes both take transaction ownership of the
 * registry path, then an exclusive lock file, and only then read and validate the whole registry.
 * Saves write a temporary file and move it over the registry. On the first save, a one-byte marker
 * file is also written, so a registry that later goes missing is reported as an error instead of
 * being read as empty.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.App.Services;
public sealed class LanDeviceDepartmentAccessStore
{
    /// <summary>
    /// Size cap checked both before reading the file and after serializing, so the later int cast
    /// of the file length always fits.
    /// </summary>
    const int MaximumRegistryBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Reads reject files with more entries than this; saves refuse only to add a new device once
    /// this many exist.
    /// </summary>
    const int MaximumDevices = 256;
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    readonly string _folder, _path, _configured;
    readonly TimeProvider _clock;
    public LanDeviceDepartmentAccessStore(LANBEVIAPathPolicy paths, TimeProvider? clock = null)
    {
        _folder = Path.Combine(Path.GetFullPath(paths.RootFolder), "lan-device-department-access-v1");
        _path = Path.Combine(_folder, "access.json");
        _configured = Path.Combine(_folder, "configured.bin");
        _clock = clock ?? TimeProvider.System;
        // Checked before the folder is created, so the directory is never created through a
        // reparse point.
        WorkspaceBackupArchive.RejectReparseAncestors(_folder);
        Directory.CreateDirectory(_folder);
    }
    /// <summary>
    /// Returns the stored policy, or a new one carrying only the device id when none is stored;
    /// either way DepartmentIds is a fresh read-only copy, so callers cannot change registry data.
    /// </summary>
    public async Task<LanDeviceDepartmentAccess> GetAsync(string authenticatedDeviceId, CancellationToken token = default,
        DocumentAssetTransaction.Ownership? participant = null)
    {
        LanDeviceDepartmentAccessPolicy.ValidateDeviceId(authenticatedDeviceId);
        // Ownership is taken before the file lock, in the same order as in SetAsync.
        await using var ownership = await DocumentAssetTransaction.AcquireForPathAsync(_path, token, participant);
        await using var gate = await LockAsync(token);
        var registry = await ReadAsync(token);
        // The read rejects duplicate device ids, so SingleOrDefault finds at most one match here.
        var policy = registry.Devices.SingleOrDefault(policy => policy.DeviceId == authenticatedDeviceId) ??
            new LanDeviceDepartmentAccess { DeviceId = authenticatedDeviceId };
        return policy with { DepartmentIds = Array.AsReadOnly(policy.DepartmentIds.ToArray()) };
    }
    public async Task<LanDeviceDepartmentAccess> SetAsync(string authenticatedDeviceId, bool allowAll,
        IEnumerable<int> departmentIds, LANBEVIADataSet data, long expectedRevision,
        CancellationToken token = default, DocumentAssetTransaction.Ownership? participant = null)
    {
        LanDeviceDepartmentAccessPolicy.ValidateDeviceId(authenticatedDeviceId);
        ArgumentNullException.ThrowIfNull(departmentIds);
        // Takes one more than the limit so an oversized sequence is caught without enumerating it
        // fully; for example, 5000 ids yield 4097 and fail the length check.
        var requested = departmentIds.Take(4097).ToArray();
        // long.MaxValue is refused because the saved revision is expectedRevision + 1; allowAll
        // must come with no explicit ids, and every id must exist in data.
        if (expectedRevision is < 0 or long.MaxValue || requested.Length > 4096
            || requested.Any(id => !LanDeviceDepartmentAccessPolicy.Exists(data, id)) || (allowAll && requested.Length != 0))
            throw new InvalidDataException("Invalid department assignments or policy revision.");
        // Duplicates are removed only after the 4096 check, and ids are sorted, so [5, 3, 5] is
        // stored as [3, 5].
        var ids = requested.Distinct().Order().ToArray();
        await using var ownership = await DocumentAssetTransaction.AcquireForPathAsync(_path, token, participant);
        await using var gate = await LockAsync(token);
        var registry = await ReadAsync(token);
        var current = registry.Devices.SingleOrDefault(policy => policy.DeviceId == authenticatedDeviceId);
        // A device with no entry counts as revision 0, so its first save must pass 0 and is stored
        // as revision 1.
        if ((current?.Revision ?? 0) != expectedRevision) throw new StoreConflictException("Device department access changed. Reload before saving.");
        if (current is null && registry.Devices.Count >= MaximumDevices) throw new IOException("Device access registry capacity reached.");
        var saved = new LanDeviceDepartmentAccess { DeviceId = authenticatedDeviceId, AllowAll = allowAll,
            DepartmentIds = ids, Revision = expectedRevision + 1, UpdatedAt = _clock.GetUtcNow() };
        LanDeviceDepartmentAccessPolicy.Validate(saved, true);
        // Drops any old entry for the device and keeps entries in ordinal DeviceId order, so the
        // file's order does not depend on save order.
        var updated = registry with { Devices = registry.Devices.Where(policy => policy.DeviceId != authenticatedDeviceId)
            .Append(saved).OrderBy(policy => policy.DeviceId, StringComparer.Ordinal).ToArray() };
        await WriteAsync(updated, token);
        return saved with { DepartmentIds = Array.AsReadOnly(ids) };
    }
    /// <summary>
    /// The returned stream is the lock: it is opened with FileShare.None and held until the caller
    /// disposes it; the listed error codes are retried every 10 ms, and other IO errors propagate.
    /// </summary>
    async Task<FileStream> LockAsync(CancellationToken token)
    {
        var sentinel = Path.Combine(_folder, ".lock");
        while (true)
        {
            token.ThrowIfCancellationRequested();
            WorkspaceBackupArchive.RejectReparseAncestors(sentinel);
            try { return new(sentinel, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.Asynchronous); }
            catch (IOException exception) when ((exception.HResult & 0xFFFF) is 32 or 33 or 11) { await Task.Delay(10, token); }
        }
    }
    async Task<Registry> ReadAsync(CancellationToken token)
    {
        WorkspaceBackupArchive.RejectReparseAncestors(_path);
        var configured = Exists(_configured);
        if (configured)
        {
            await using var marker = new FileStream(_configured, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The marker must be exactly one byte with value 1; any other content fails instead of
            // being ignored.
            if (marker.Length != 1) throw new InvalidDataException("Invalid device access configuration marker.");
            var markerBytes = new byte[1];
            await marker.ReadExactlyAsync(markerBytes, token);
            if (markerBytes[0] != 1) throw new InvalidDataException("Invalid device access configuration marker.");
        }
        if (!Exists(_path))
        {
            // Once the marker exists, a missing registry is an error rather than an empty default.
            if (configured) throw new InvalidDataException("Configured device access registry is missing. Restore its verified local backup.");
            // No marker and no file means nothing was ever saved, so an empty version 1 registry
            // is used.
            return new(1, Array.Empty<LanDeviceDepartmentAccess>());
        }
        await using var input = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous);
        if (input.Length > MaximumRegistryBytes) throw new InvalidDataException("Device access registry is too large.");
        var bytes = new byte[(int)input.Length];
        await input.ReadExactlyAsync(bytes, token);
        Registry registry;
        try { registry = JsonSerializer.Deserialize<Registry>(bytes, Json) ?? throw new InvalidDataException("Empty device access registry."); }
        catch (JsonException exception) { throw new InvalidDataException("Invalid device access registry.", exception); }
        // Rejects a wrong version, a null list, too many entries, null entries, or device ids
        // repeated under ordinal comparison.
        if (registry.Version != 1 || registry.Devices is null || registry.Devices.Count > MaximumDevices
            || registry.Devices.Any(policy => policy is null) || registry.Devices.Select(policy => policy.DeviceId).Distinct(StringComparer.Ordinal).Count() != registry.Devices.Count)
            throw new InvalidDataException("Invalid device access registry scope.");
        foreach (var policy in registry.Devices) LanDeviceDepartmentAccessPolicy.Validate(policy, true);
        return registry;
    }
    /// <summary>
    /// The marker is written before the data, and the registry is replaced only by moving a flushed
    /// temporary file; if the move is not reached, the temporary file and any marker created here
    /// are removed, so a failed first save leaves the store unconfigured.
    /// </summary>
    async Task WriteAsync(Registry registry, CancellationToken token)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(registry, Json);
        if (bytes.Length > MaximumRegistryBytes) throw new InvalidDataException("Device access registry is too large.");
        var temporary = Path.Combine(_folder, Guid.NewGuid().ToString("N") + ".tmp");
        WorkspaceBackupArchive.RejectReparseAncestors(temporary);
        var newMarker = !Exists(_configured);
        var committed = false;
        try
        {
            if (newMarker)
            {
                await using var marker = new FileStream(_configured, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                    1, FileOptions.WriteThrough);
                await marker.WriteAsync(new byte[] { 1 }, token);
                marker.Flush(true);
            }
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, 
                FileShare.None, 64 * 1024, FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                await output.WriteAsync(bytes, token);
                await output.FlushAsync(token);
                output.Flush(true);
            }
            // Last cancellation point: once the move starts, the save is not cancelled.
            token.ThrowIfCancellationRequested();
            File.Move(temporary, _path, true);
            committed = true;
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
            if (newMarker && !committed && Exists(_configured)) File.Delete(_configured);
        }
    }
    /// <summary>
    /// Returns true for any existing entry, file or directory; only not-found errors yield false,
    /// and other exceptions propagate.
    /// </summary>
    static bool Exists(string path)
    {
        WorkspaceBackupArchive.RejectReparseAncestors(path);
        try { File.GetAttributes(path); return true; }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
    }
    sealed record Registry(int Version, IReadOnlyList<LanDeviceDepartmentAccess> Devices);
}
