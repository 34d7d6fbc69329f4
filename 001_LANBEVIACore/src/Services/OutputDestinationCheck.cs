namespace LANBEVIA.Core.Services;

/// <summary>Atomically replaces one final file. A failed candidate cannot delete the previous file.</summary>
public static class OutputDestinationCheck
{
    public static void Verify(string folder, long requiredBytes = 0)
    {
        Directory.CreateDirectory(folder);
        string? root = Path.GetPathRoot(Path.GetFullPath(folder));
        // UNC roots starting with two backslashes are skipped because DriveInfo only accepts local
        // drive roots.
        if (OperatingSystem.IsWindows() && !string.IsNullOrEmpty(root) && !root.StartsWith("\\\\", StringComparison.Ordinal))
        {
            var drive = new DriveInfo(root);
            // One MiB of headroom is always required, and a negative request counts as zero; for
            // example 5 MiB requested needs 6 MiB free.
            if (drive.IsReady && drive.AvailableFreeSpace < Math.Max(0, requiredBytes) + 1024 * 1024)
                throw new IOException("Not enough space in the output folder.");
        }
        // Proving folder writability must not create a zero-byte decoy that a
        // crash can later mistake for a usable signature copy.
        using var _ = new FileStream(Path.Combine(folder, $".garrilin-write-{Guid.NewGuid():N}"),
            FileMode.CreateNew, FileAccess.Write, FileShare.None, 1,
            FileOptions.DeleteOnClose);
        // One byte is written and flushed so the check proves actual writing, not only that a file
        // can be created.
        _.WriteByte(0); _.Flush(flushToDisk: true);
    }

    public static void CopyAtomically(string source, string target)
    {
        string temporary = target + $".{Guid.NewGuid():N}.tmp";
        // The copy lands in a temporary file first, so a failed copy leaves the previous target
        // untouched; the finally block removes the partial temporary file.
        try { Directory.CreateDirectory(Path.GetDirectoryName(target)!); File.Copy(source, temporary); File.Move(temporary, target, overwrite: true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
