namespace LANBEVIA.Core.Storage;

/// <summary>
/// Small private files replaced atomically: read with a size limit, written to a private temporary
/// file beside the target that the caller then moves over it.
/// </summary>
public static class BoundedAtomicFile
{
    /// <summary>Opens an existing file for reading; a file larger than <paramref name="maximumBytes"/> is refused.</summary>
    public static FileStream OpenExisting(string path, long maximumBytes)
    {
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.Asynchronous);
        if (stream.Length > maximumBytes)
        {
            stream.Dispose();
            throw new InvalidDataException("The file is larger than allowed.");
        }
        return stream;
    }

    /// <summary>Reads the stream to its end; more than <paramref name="maximumBytes"/> bytes is refused.</summary>
    public static async Task<byte[]> ReadAllAsync(Stream stream, long maximumBytes, CancellationToken token = default)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(chunk, token).ConfigureAwait(false)) > 0)
        {
            if (buffer.Length + read > maximumBytes)
                throw new InvalidDataException("The file is larger than allowed.");
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }

    /// <summary>A fresh hidden temporary name in the target's folder, so the final move stays on one volume.</summary>
    public static string CreateTemporaryPath(string path)
    {
        var full = Path.GetFullPath(path);
        var folder = Path.GetDirectoryName(full) ?? throw new ArgumentException("The path has no folder.", nameof(path));
        return Path.Combine(folder, "." + Path.GetFileName(full) + "." + Guid.NewGuid().ToString("N") + ".tmp");
    }

    /// <summary>Creates the temporary file exclusively, readable and writable by its owner only.</summary>
    public static FileStream OpenPrivateTemporary(string temporaryPath)
    {
        var options = new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
            Share = FileShare.None,
            Options = FileOptions.Asynchronous | FileOptions.WriteThrough
        };
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        return new FileStream(temporaryPath, options);
    }
}
