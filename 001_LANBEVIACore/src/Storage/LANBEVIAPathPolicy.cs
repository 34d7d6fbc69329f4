/*
 * Derives every storage path from one root folder given at construction: working copies, sync
 * queue, signature manifests, audit log, store file and the signed archive. Signed output goes
 * under an archive root ending in a LANBEVIA folder, then department segments from the sector, the
 * year and a month folder. Recurring documents are filed by the Monday of their work week. User
 * text passes through SanitizePathSegment before it becomes a path segment, and a signed-root
 * setting may name the Desktop, which maps to the platform desktop folder.
 */
using System.Globalization;
using System.Runtime.CompilerServices;

namespace LANBEVIA.Core.Storage;

/// <summary>Centralizes LANBEVIA's folder semantics and output-file path handling.</summary>
public sealed class LANBEVIAPathPolicy
{
    public LANBEVIAPathPolicy(string rootFolder)
    {
        // Only null, empty or whitespace is rejected; a relative root is kept as given, so every
        // derived path is then relative too.
        if (string.IsNullOrWhiteSpace(rootFolder)) throw new ArgumentException("Root folder is required.", nameof(rootFolder));
        RootFolder = rootFolder;
    }

    public string RootFolder { get; }
    public string WorkingFolder => Path.Combine(RootFolder, "working");
    public string QueueFolder => Path.Combine(RootFolder, "sync-queue");
    public string SignatureManifestFolder => Path.Combine(RootFolder, "signature-manifests");
    public string AuditLogPath => Path.Combine(RootFolder, "audit", "signature-audit.jsonl");
    public string DatabasePath => Path.Combine(RootFolder, "lanbevia-store.json");

    public string GetSignedRootFolder(string? signedRootFolder)
    {
        if (string.IsNullOrWhiteSpace(signedRootFolder))
            return Path.Combine(RootFolder, "signed");

        // Surrounding spaces and double quotes are removed, so a pasted "D:\Archiv" with its
        // quotes becomes D:\Archiv.
        var folder = signedRootFolder.Trim().Trim('"');
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

        // A path starting with a "Desktop" segment is resolved through the
        // platform desktop folder.
        if (TryResolveDesktopAlias(folder, desktop, out var resolved))
            return resolved;

        // Rooted paths are used as they are; any other path is a subfolder of
        // the Desktop, or resolved against the current directory when the
        // Desktop cannot be determined.
        if (Path.IsPathRooted(folder))
            return folder;
        if (!string.IsNullOrWhiteSpace(desktop))
            return Path.Combine(desktop, folder);

        return Path.GetFullPath(folder);
    }

    public string GetSignedFolder(string? signedRootFolder, string sector, DateTimeOffset signedAt)
        => Path.Combine(GetDepartmentArchiveRoot(signedRootFolder), DepartmentPath(sector),
            signedAt.ToString("yyyy", CultureInfo.InvariantCulture), MonthFolderName(signedAt));

    public string GetSignedFolder(string? signedRootFolder, Models.LANBEVIADocument document, DateTimeOffset signedAt)
    {
        // Only recurring documents without a fixed output week are redated. The work date is
        // parsed with the current culture, and the signing date is used when that parse fails.
        // DayOfWeek counts Sunday as 0, so Sunday steps back 6 days and Wednesday (3) steps back
        // 2, landing on Monday. The original offset is kept.
        if (document.RecurrenceEnabled && document.RecurringOutputWeek is null)
        {
            var week = DateOnly.TryParse(document.RecurrenceWorkDate, out var parsed)
                ? parsed : DateOnly.FromDateTime(signedAt.Date);
            var monday = week.AddDays(-((int)week.DayOfWeek == 0 ? 6 : (int)week.DayOfWeek - 1));
            signedAt = new DateTimeOffset(monday.ToDateTime(TimeOnly.MinValue), signedAt.Offset);
        }
        return GetSignedFolder(signedRootFolder, document.Sector, signedAt);
    }

    /// <summary>
    /// Invariant culture gives English month names, so a March date yields "03 March", and the
    /// numeric prefix sorts the folders in calendar order.
    /// </summary>
    public static string MonthFolderName(DateTimeOffset date) => date.ToString("MM MMMM", CultureInfo.InvariantCulture);

    /// <summary>
    /// Only '/' separates levels; a backslash stays inside a segment and is turned into '-' by
    /// sanitizing. "QM//Labor" gives QM then Labor, input with no segments gives Allgemein, and "."
    /// or ".." become "_", so a sector cannot climb out of the archive root.
    /// </summary>
    public static string DepartmentPath(string value) => Path.Combine(
        value.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .DefaultIfEmpty("Allgemein")
            .Select(part => part.Trim() is "." or ".." ? "_" : SanitizePathSegment(part))
            .ToArray());

    /// <summary>
    /// Path.Combine joins segments with '\' on Windows, and this swaps in '/'.
    /// </summary>
    public static string CloudDepartmentPath(string value) => DepartmentPath(value).Replace('\\', '/');

    public string GetDepartmentArchiveRoot(string? signedRootFolder)
    {
        // A trailing separator is removed first, otherwise GetFileName would return an empty
        // string and "LANBEVIA" would be appended a second time. A drive or filesystem root keeps it.
        var root = Path.TrimEndingDirectorySeparator(GetSignedRootFolder(signedRootFolder));
        // D:\Archiv\LANBEVIA is used as it is, while D:\Archiv becomes D:\Archiv\LANBEVIA; the
        // name check ignores case.
        return string.Equals(Path.GetFileName(root), "LANBEVIA", StringComparison.OrdinalIgnoreCase)
            ? root
            : Path.Combine(root, "LANBEVIA");
    }

    public string CreateWorkingCopyPath(Guid documentId, string originalFileName)
    {
        var extension = Path.GetExtension(originalFileName);
        // The N format gives 32 hex digits without hyphens; the extension keeps its dot and is
        // empty when the name has none.
        return Path.Combine(WorkingFolder, $"{documentId:N}{extension}");
    }

    public string CreateSignatureManifestPath(Models.LANBEVIADocument document, DateTimeOffset signedAt, string signedCopyPath)
    {
        var sector = SanitizePathSegment(document.Sector);
        var fileName = SanitizePathSegment(Path.GetFileNameWithoutExtension(signedCopyPath));
        return Path.Combine(SignatureManifestFolder, sector, signedAt.ToString("yyyy"), signedAt.ToString("MM"),
            $"{signedAt:yyyyMMdd-HHmmss}-{document.Id:N}-{fileName}.json");
    }

    public string CreateQueuedSignatureManifestPath(Models.SyncQueueItem item)
        => Path.Combine(QueueFolder, "payloads", item.DocumentId.ToString("N"), SanitizePathSegment(item.PayloadHash) + ".pdf.lanbevia.json");

    public static string SanitizePathSegment(string? value)
    {
        var sanitized = string.IsNullOrWhiteSpace(value) ? "Allgemein" : value.Trim();
        foreach (var invalid in Path.GetInvalidFileNameChars()) sanitized = sanitized.Replace(invalid, '-');
        // Windows-invalid characters and control characters below 32 are replaced on every
        // platform. Trailing dots and spaces are then dropped, so a name made only of dots falls
        // back to Allgemein.
        sanitized = new string([.. sanitized.Select(character => character < 32 || "<>:\"/\\|?*".Contains(character) ? '-' : character)]).TrimEnd('.', ' ');
        if (sanitized.Length == 0) return "Allgemein";
        // The part before the first dot is checked against device names. "con.txt" becomes
        // "_con.txt" and "COM1" becomes "_COM1", while "COM0" is left unchanged.
        var stem = sanitized.Split('.')[0].TrimEnd(' ');
        if (new[] { "CON", "PRN", "AUX", "NUL", "CONIN$", "CONOUT$" }.Contains(stem, StringComparer.OrdinalIgnoreCase)
            || (stem.Length == 4 && (stem.StartsWith("COM", StringComparison.OrdinalIgnoreCase) || stem.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)) && stem[3] is >= '1' and <= '9'))
            sanitized = "_" + sanitized;
        return sanitized;
    }

    private static bool TryResolveDesktopAlias(string folder, string desktop, out string resolved)
    {
        resolved = "";
        var root = Path.GetPathRoot(folder) ?? "";
        // The root is stripped first, so both C:\Desktop\Scans and Desktop\Scans map to the Scans
        // folder on the desktop.
        var rest = Path.IsPathRooted(folder) ? folder[root.Length..] : folder;
        var segments = rest.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0 || !string.Equals(segments[0], "Desktop", StringComparison.OrdinalIgnoreCase)) return false;
        var subPath = segments.Length == 1 ? "." : Path.Combine(segments[1..]);
        // When the desktop is unknown, the remainder, or "." for a bare Desktop, is resolved
        // against the current directory.
        resolved = string.IsNullOrWhiteSpace(desktop) ? Path.GetFullPath(subPath) : segments.Length == 1 ? desktop : Path.Combine(desktop, subPath);
        return true;
    }
}
