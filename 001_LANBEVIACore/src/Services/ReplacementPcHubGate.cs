/*
 * Keeps a replacement-PC handover state as JSON in its own folder under the path policy's root,
 * and uses that state to decide whether the hub may start. Every read or write of the state is
 * meant to happen while the caller holds an exclusive handle on state.lock, taken by LockAsync. A
 * separate one-byte configured marker lets a lost state file be told apart from a hub that was
 * never configured. Hub startup also takes a second exclusive handle, hub-runtime.lock, which is
 * granted only while the state is Unconfigured or Activated.
 */
namespace LANBEVIA.Core.Services;

using System.Text.Json;
using LANBEVIA.Core.Storage;

public sealed class ReplacementPcHubGate
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, and the same options are
    /// used for reading and writing, so the state file round-trips.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    internal string Folder { get; }
    string StatePath => Path.Combine(Folder, "state.json");
    string ConfiguredPath => Path.Combine(Folder, "configured.bin");
    public ReplacementPcHubGate(LANBEVIAPathPolicy paths)
    {
        // The root is made absolute first, so the folder and every path combined from it are fully
        // qualified.
        Folder = Path.Combine(Path.GetFullPath(paths.RootFolder), "replacement-pc-handover-v1");
        // This runs before the folder is created, and the same check is repeated on each path
        // before it is opened below.
        WorkspaceBackupArchive.RejectReparseAncestors(Folder);
        Directory.CreateDirectory(Folder);
    }
    public async Task<ReplacementPcHubStatus> ReadStatusAsync(CancellationToken token = default)
    { await using var _ = await LockAsync(token); return await ReadLockedAsync(token); }
    public async Task<FileStream> AcquireHubRuntimeLeaseAsync(CancellationToken token = default)
    {
        // The state lock is held only while the state is checked; the runtime lease returned below
        // stays open for as long as the caller keeps it.
        await using var _ = await LockAsync(token);
        var status = await ReadLockedAsync(token);
        if (status.State != ReplacementPcHubState.Unconfigured && status.State != ReplacementPcHubState.Activated)
            throw new InvalidOperationException("Hub startup blocked by replacement-PC handover state: " + status.State);
        return AcquireOfflineLease();
    }
    internal FileStream AcquireOfflineLease()
    {
        string path = Path.Combine(Folder, "hub-runtime.lock");
        WorkspaceBackupArchive.RejectReparseAncestors(path);
        // FileShare.None makes any second open fail while a handle is held, even from another
        // process, and that IOException is reported as a hub that is still running.
        try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException exception) { throw new InvalidOperationException("Hub runtime is still active. Stop and drain it before handover.", exception); }
    }
    internal async Task<FileStream> LockAsync(CancellationToken token)
    {
        string path = Path.Combine(Folder, "state.lock");
        // This polls every 10 ms until it gets an exclusive open. Only IOExceptions whose low 16
        // bits of HResult are 11, 32 or 33 are retried; any other error propagates, and
        // cancellation ends the wait.
        while (true)
        {
            token.ThrowIfCancellationRequested();
            WorkspaceBackupArchive.RejectReparseAncestors(path);
            try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException exception) when ((exception.HResult & 0xffff) is 11 or 32 or 33) { await Task.Delay(10, token); }
        }
    }
    internal async Task<ReplacementPcHubStatus> ReadLockedAsync(CancellationToken token)
    {
        WorkspaceBackupArchive.RejectReparseAncestors(StatePath);
        WorkspaceBackupArchive.RejectReparseAncestors(ConfiguredPath);
        if (!File.Exists(StatePath))
        {
            // A marker without a state file means a configured handover lost its state, so startup
            // is refused instead of falling back to Unconfigured.
            if (File.Exists(ConfiguredPath)) throw new InvalidDataException("Handover state is missing. Hub startup remains blocked.");
            return new(ReplacementPcHubState.Unconfigured, null, null, null);
        }
        try
        {
            byte[] bytes = await File.ReadAllBytesAsync(StatePath, token);
            // The size is checked after the whole file has been read, and anything over 16384
            // bytes is rejected.
            if (bytes.Length > 16 * 1024) throw new InvalidDataException("Invalid handover state size.");
            var status = JsonSerializer.Deserialize<ReplacementPcHubStatus>(bytes, Json) ?? throw new InvalidDataException("Empty handover state.");
            // Unconfigured is never stored in the file; it only follows from the file being
            // absent. Retired, Imported and Activated must also carry Retirement.
            if (!Enum.IsDefined(status.State) || status.State == ReplacementPcHubState.Unconfigured ||
                status.Destination is null || status.Destination.InstallationId == Guid.Empty ||
                !Path.IsPathFullyQualified(status.Destination.OutputRoot) ||
                ((status.State is ReplacementPcHubState.Retired or ReplacementPcHubState.Imported or ReplacementPcHubState.Activated) && status.Retirement is null))
                throw new InvalidDataException("Invalid handover state. Hub startup remains blocked.");
            // The marker must be exactly the single byte 1; an empty file or one of two bytes
            // fails.
            if (!File.Exists(ConfiguredPath) || !File.ReadAllBytes(ConfiguredPath).SequenceEqual(new byte[] { 1 }))
                throw new InvalidDataException("Missing handover configuration marker. Hub startup remains blocked.");
            // Imported and Activated need a 64-character hex digest and an import-evidence.bin
            // file in the folder.
            if (status.State is ReplacementPcHubState.Imported or ReplacementPcHubState.Activated && (status.ImportedDatabaseSha256?.Length != 64 ||
                !status.ImportedDatabaseSha256.All(Uri.IsHexDigit) || !File.Exists(Path.Combine(Folder, "import-evidence.bin"))))
                throw new InvalidDataException("Activated replacement requires its completed local import evidence. A retired source cannot activate.");
            return status;
        }
        catch (JsonException exception) { throw new InvalidDataException("Corrupt handover state. Hub startup remains blocked.", exception); }
    }
    internal async Task WriteLockedAsync(ReplacementPcHubStatus status, CancellationToken token)
    {
        string temporary = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".tmp");
        WorkspaceBackupArchive.RejectReparseAncestors(temporary);
        WorkspaceBackupArchive.RejectReparseAncestors(ConfiguredPath);
        WorkspaceBackupArchive.RejectReparseAncestors(StatePath);
        // The marker is written once, flushed straight to disk, before the first state file can
        // exist, and it is never rewritten. This keeps the missing-state check in ReadLockedAsync
        // meaningful.
        if (!File.Exists(ConfiguredPath))
        {
            await using var marker = new FileStream(ConfiguredPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.WriteThrough);
            await marker.WriteAsync(new byte[] { 1 }, token); marker.Flush(true);
        }
        try
        {
            // The state is written to a uniquely named temp file and flushed, then moved over
            // state.json with overwrite, so readers see either the whole old file or the whole new
            // one.
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                await stream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(status, Json), token);
                stream.Flush(true);
            }
            // If cancellation comes after the flush, the old state stays in place. The finally
            // block removes the temp file, which no longer exists after a successful move.
            token.ThrowIfCancellationRequested();
            File.Move(temporary, StatePath, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
