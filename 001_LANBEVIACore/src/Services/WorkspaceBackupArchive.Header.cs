using System.IO.Compression;
using System.Text.Json;

namespace LANBEVIA.Core.Services;

public sealed partial class WorkspaceBackupArchive
{
    /// <summary>
    /// True for an existing file or folder alike; a missing path or a missing parent reads as
    /// absent, while other failures such as access denied propagate.
    /// </summary>
    private static bool Exists(string path) => Attributes(path) is not null;

    /// <summary>
    /// Reads backup.json, bounded like the journal. Only version 3 headers in the modes this class
    /// writes are accepted, and only a password header carries a salt, of exactly 16 bytes.
    /// </summary>
    private static BackupHeader ReadHeader(ZipArchive archive)
    {
        var entry = RequiredEntry(archive, "backup.json");
        if (entry.Length > MaximumJournal) throw new InvalidDataException("Backup header is too large.");
        BackupHeader? header;
        using (var input = entry.Open())
        {
            try { header = JsonSerializer.Deserialize<BackupHeader>(input, JsonOptions); }
            catch (JsonException exception) { throw new InvalidDataException("Backup header is invalid.", exception); }
        }
        if (header is not { Version: 3, Mode: "device" or "password" or "device-recovery", Salt: not null, Id.Length: 32 } ||
            !Convert.TryFromBase64String(header.Salt, new byte[16], out var saltLength) ||
            saltLength != (header.Mode == "password" ? 16 : 0))
            throw new InvalidDataException("Backup header is invalid or unsupported.");
        return header;
    }
}
