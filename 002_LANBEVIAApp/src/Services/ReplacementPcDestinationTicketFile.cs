/*
 * Writes and reads a destination ticket, a JSON file of at most 16 KiB holding a
 * ReplacementPcDestination, using web serializer defaults. Both directions require an absolute
 * path without reparse-point ancestors, and both validate the destination.
 */
namespace LANBEVIA.App.Services;
using LANBEVIA.Core.Services;
using System.Text.Json;

public static class ReplacementPcDestinationTicketFile
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public static async Task WriteAsync(string path, ReplacementPcDestination destination, CancellationToken token = default)
    {
        Validate(destination);
        path = FullPath(path);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(destination, Json);
        if (bytes.Length > 16 * 1024) throw new InvalidDataException("Destination ticket is too large.");
        // CreateNew makes the write fail if the file already exists, so a ticket is never
        // overwritten. WriteThrough together with Flush(true) pushes the bytes through to the
        // disk.
        await using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough);
        await output.WriteAsync(bytes, token);
        output.Flush(true);
    }
    public static async Task<ReplacementPcDestination> ReadAsync(string path, CancellationToken token = default)
    {
        path = FullPath(path);
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The length is checked before the buffer is sized from it, so a large file is refused
        // without being read.
        if (input.Length > 16 * 1024) throw new InvalidDataException("Destination ticket is too large.");
        var bytes = new byte[(int)input.Length];
        await input.ReadExactlyAsync(bytes, token);
        // A file whose content is the JSON literal null deserializes to null and is rejected here.
        var destination = JsonSerializer.Deserialize<ReplacementPcDestination>(bytes, Json) ?? throw new InvalidDataException("Empty destination ticket.");
        Validate(destination); return destination;
    }
    private static string FullPath(string path) { if (!Path.IsPathFullyQualified(path)) throw new ArgumentException("Choose an absolute ticket file path."); path = Path.GetFullPath(path); WorkspaceBackupArchive.RejectReparseAncestors(path); return path; }
    /// <summary>
    /// OutputRoot must not be a volume root. "C:\" trims to "C:" on both sides and is rejected,
    /// while "C:\Out" is compared with "C:" and passes.
    /// </summary>
    private static void Validate(ReplacementPcDestination destination) { if (destination.InstallationId == Guid.Empty || !Path.IsPathFullyQualified(destination.OutputRoot) || string.Equals(Path.GetFullPath(destination.OutputRoot).TrimEnd('\\', '/'), Path.GetPathRoot(destination.OutputRoot)!.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("A prepared destination ID and separate output folder are required."); }
}
