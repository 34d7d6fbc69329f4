/*
 * Stores application preferences for one replacement-PC profile as a single protected file with
 * two one-byte marker files beside it. Every public operation takes an exclusive lock file through
 * Acquire before touching the store. Read checks both markers and then unprotects and validates
 * the envelope, and Update performs read-modify-write through Write. Write replaces the file
 * atomically by way of a temporary file. The constructor either loads an existing store or, while
 * the hub is still unconfigured or only destination-prepared, creates the markers and an empty
 * envelope.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Maui.Storage;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.App.Services;

public sealed class ReplacementPcProfilePreferences : IPreferences, ICloudSyncPreferences
{
    /// <summary>
    /// Upper bound in bytes (4 MiB) on the protected file that Read will accept; Write enforces a
    /// tighter bound on the serialized bytes.
    /// </summary>
    private const int Limit = 4 * 1024 * 1024;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly ReplacementPcDestinationProfileLocation _location;
    private readonly ILocalDataProtector _protector;
    public string FilePath => Path.Combine(_location.ProfileRoot, "application-preferences.bin");
    public string WorkspaceRoot => _location.WorkspaceRoot;
    private string Marker => Path.Combine(_location.ProfileRoot, "application-preferences.configured");
    private string RequiredMarker =>
        Path.Combine(_location.ProfileRoot, "application-preferences.required");
    public ReplacementPcProfilePreferences(
        ReplacementPcDestinationProfileLocation location,
        ILocalDataProtector protector)
    {
        ReplacementPcDestinationProfileService.ValidateLocation(location);
        // A protector that does nothing would leave the preferences file in plaintext, so it is
        // refused before any file is touched.
        if (protector is NoOpLocalDataProtector)
            throw new InvalidOperationException("Profile preferences require actual protection.");
        _location = location;
        _protector = protector;
        // The lock is held until the constructor returns, so initialization cannot race another
        // instance creating the same markers.
        using var _ = Acquire();
        // Any one of the three files existing means initialization was attempted. Read then
        // demands that both markers be valid and the data file be present, so a partly deleted
        // store throws instead of being recreated.
        if (File.Exists(FilePath) || File.Exists(Marker)
            || File.Exists(RequiredMarker))
        {
            Read();
            return;
        }
        var gate = new ReplacementPcHubGate(new LANBEVIAPathPolicy(location.WorkspaceRoot));
        // Only these two hub states allow a fresh store. In any later state a missing store is
        // treated as lost data, not as a first run.
        if (gate.ReadStatusAsync(CancellationToken.None).GetAwaiter().GetResult().State
            is not (ReplacementPcHubState.Unconfigured or ReplacementPcHubState.DestinationPrepared))
        {
            throw new IOException(
                "Selected profile preferences are missing. They will not be recreated after import.");
        }
        // Durable required evidence prevents inactive initialization from being mistaken
        // for a never-initialized profile if the configured marker is deleted.
        WorkspaceBackupArchive.RejectReparseAncestors(RequiredMarker);
        // CreateNew fails if the file already exists. Write-through plus Flush(true) makes the
        // byte durable before the configured marker is written.
        using (var requiredEvidence = new FileStream(
            RequiredMarker, FileMode.CreateNew, FileAccess.Write,
            FileShare.None, 1, FileOptions.WriteThrough))
        {
            requiredEvidence.WriteByte(1);
            requiredEvidence.Flush(true);
        }
        using var marker = new FileStream(
            Marker, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1,
            FileOptions.WriteThrough);
        marker.WriteByte(1);
        marker.Flush(true);
        // replace: false makes the move fail rather than overwrite a data file that appeared in
        // the meantime.
        Write(new Envelope(
            1, location.ProfileId, location.WorkspaceRoot,
            new Dictionary<string, Dictionary<string, JsonElement>>(
                StringComparer.Ordinal)), replace: false);
    }
    public bool ContainsKey(string key, string? sharedName = null)
    {
        Validate(key, sharedName);
        using var _ = Acquire();
        // A null sharedName maps to the empty-string container, which is also the container used
        // by the ICloudSyncPreferences members.
        return Read().Containers.TryGetValue(sharedName ?? "", out var values)
            && values.ContainsKey(key);
    }
    public T? Get<T>(string key, T? defaultValue, string? sharedName = null)
    {
        Validate(key, sharedName);
        using var _ = Acquire();
        if (!Read().Containers.TryGetValue(sharedName ?? "", out var values)
            || !values.TryGetValue(key, out var value)) return defaultValue;
        // Set removes a key when given null, so a stored value that deserializes to null is
        // treated as corrupt data, not as a default.
        return JsonSerializer.Deserialize<T>(value, Json)
            ?? throw new InvalidDataException("Profile setting has an invalid value.");
    }
    public void Set<T>(string key, T? value, string? sharedName = null)
    {
        Validate(key, sharedName);
        Update(sharedName, values =>
        {
            if (value is null) values.Remove(key);
            else values[key] = JsonSerializer.SerializeToElement(value, Json);
        });
    }
    public void Remove(string key, string? sharedName = null)
    {
        Validate(key, sharedName); Update(sharedName, values => values.Remove(key));
    }
    public void Clear(string? sharedName = null)
    {
        // The fixed key "clear" passes the key checks, so this call validates only the container
        // name.
        Validate("clear", sharedName); Update(sharedName, values => values.Clear());
    }
    string? ICloudSyncPreferences.Get(string key, string? defaultValue) => Get(key, defaultValue);
    void ICloudSyncPreferences.Set(string key, string? value) => Set(key, value);
    void ICloudSyncPreferences.Remove(string key) => Remove(key);
    /// <summary>
    /// Runs the whole read-modify-write under one lock. A change that leaves the store over its
    /// limits throws in Write, and nothing is persisted.
    /// </summary>
    private void Update(
        string? sharedName,
        Action<Dictionary<string, JsonElement>> change)
    {
        using var _ = Acquire();
        var envelope = Read();
        string container = sharedName ?? "";
        // A missing container is created on demand. For example, the first Set with sharedName "a"
        // adds container "a", which counts toward the 32-container limit.
        if (!envelope.Containers.TryGetValue(container, out var values))
        {
            values = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            envelope.Containers[container] = values;
        }
        change(values); Write(envelope, replace: true);
    }
    private Envelope Read()
    {
        // Reparse-point ancestors are rejected before the direct reads so they cannot
        // follow a junction/symlink out of the selected profile.
        WorkspaceBackupArchive.RejectReparseAncestors(RequiredMarker);
        WorkspaceBackupArchive.RejectReparseAncestors(Marker);
        WorkspaceBackupArchive.RejectReparseAncestors(FilePath);
        // ReadAllBytes throws if either marker is missing, so a store cannot be read once its
        // evidence is gone.
        var requiredEvidence = File.ReadAllBytes(RequiredMarker);
        if (requiredEvidence.Length != 1 || requiredEvidence[0] != 1)
            throw new InvalidDataException(
                "Profile preference initialization evidence is invalid.");
        var marker = File.ReadAllBytes(Marker);
        if (marker.Length != 1 || marker[0] != 1)
            throw new InvalidDataException("Profile preference marker is invalid.");
        using var input = new FileStream(
            FilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // An empty file is rejected here along with an oversized one, so a truncated write cannot
        // pass as an empty store.
        if (input.Length is <= 0 or > Limit)
            throw new InvalidDataException("Profile preferences exceed the bounded store limit.");
        var protectedBytes = new byte[input.Length];
        input.ReadExactly(protectedBytes);
        if (!_protector.IsProtected(protectedBytes))
            throw new InvalidDataException("Profile preferences are not protected.");
        var envelope = JsonSerializer.Deserialize<Envelope>(
            _protector.Unprotect(protectedBytes), Json)
            ?? throw new InvalidDataException("Empty profile preferences.");
        // The envelope must name this exact profile and workspace. This stops a preferences file
        // copied from another profile from being accepted.
        if (envelope.Version != 1 || envelope.ProfileId != _location.ProfileId
            || envelope.WorkspaceRoot != _location.WorkspaceRoot
            || envelope.Containers is null || envelope.Containers.Count > 32
            || envelope.Containers.Any(pair => pair.Value is null || pair.Value.Count > 4096))
            throw new InvalidDataException("Preferences belong to a different or invalid profile.");
        // Keys are validated again on load, so a file holding a forbidden or oversized key fails
        // as a whole.
        foreach (var container in envelope.Containers)
            foreach (var key in container.Value.Keys)
                Validate(key, container.Key);
        return envelope;
    }
    private void Write(Envelope envelope, bool replace)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(envelope, Json);
        // Requiring the serialized size to be at most Limit minus 128 leaves a 128-byte margin
        // below the Limit that Read applies to the protected file.
        if (bytes.Length > Limit - 128 || envelope.Containers.Count > 32
            || envelope.Containers.Values.Any(values => values.Count > 4096))
            throw new InvalidDataException("Profile preference limit exceeded.");
        var protectedBytes = _protector.Protect(bytes);
        if (!_protector.IsProtected(protectedBytes))
            throw new InvalidDataException("Profile preference protection failed.");
        // The GUID suffix gives each write its own temporary file, so CreateNew does not collide
        // with leftovers from a failed write.
        var temporary = $"{FilePath}.{Guid.NewGuid():N}.tmp";
        try
        {
            WorkspaceBackupArchive.RejectReparseAncestors(temporary);
            using (var output = new FileStream(
                temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                4096, FileOptions.WriteThrough))
            {
                output.Write(protectedBytes);
                output.Flush(true);
            }
            WorkspaceBackupArchive.RejectReparseAncestors(FilePath);
            // The data is flushed to disk before this move, so the move swaps in a complete file.
            // Readers see either the old content or the new, never a partial write.
            File.Move(temporary, FilePath, replace);
        }
        finally
        {
            // After a successful move the temporary file no longer exists. The delete only cleans
            // up after a failure.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
    /// <summary>
    /// The returned stream is the lock, and disposing it releases the lock. The lock is not
    /// reentrant: calling Acquire while already holding it waits out the deadline and then throws.
    /// </summary>
    private FileStream Acquire()
    {
        var lockPath = Path.Combine(_location.ProfileRoot, "application-preferences.lock");
        var deadline = Environment.TickCount64 + 5000;
        while (true)
        {
            WorkspaceBackupArchive.RejectReparseAncestors(lockPath);
            try
            {
                return new FileStream(
                    lockPath, FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException ex)
                when (((ex.HResult & 0xFFFF) == 0x0B
                    || (uint)((ex.HResult & 0xFFFF) - 0x20) <= 1)
                    && Environment.TickCount64 < deadline)
            {
                Thread.Sleep(10);
            }
        }
    }
    /// <summary>
    /// Guards both writes and loaded data. Blank keys, keys or container names longer than 256
    /// characters, and the reserved identity and key names are all rejected.
    /// </summary>
    private static void Validate(string key, string? container)
    {
        if (string.IsNullOrWhiteSpace(key) || key.Length > 256
            || (container?.Length ?? 0) > 256 || key == "garrilin.device.id"
            || key.StartsWith("garrilin.lan.", StringComparison.Ordinal)
            || key == "garrilin.localdata.v1.key")
            throw new InvalidOperationException(
                "LAN identity and encryption keys do not belong in application preferences.");
    }
    /// <summary>
    /// Containers maps a container name to its keys and their JSON values, with at most 32
    /// containers of 4096 keys each. Version must be 1.
    /// </summary>
    private sealed record Envelope(
        int Version,
        Guid ProfileId,
        string WorkspaceRoot,
        Dictionary<string, Dictionary<string, JsonElement>> Containers);
}
