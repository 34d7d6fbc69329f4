/*
 * Writes a stream to a file through a uniquely named temporary file, and replaces the target only
 * when the content differs. It returns true when the file was replaced and false when the bytes
 * matched. Writes to the same normalized path run one at a time, through a per-path semaphore
 * taken after the document asset ownership.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.App.Services;

public static class SyncedFileWriter
{
    /// <summary>
    /// There is one gate per full path. Keys ignore case on Windows, so differently cased spellings
    /// of one file share a gate.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    public static async Task<bool> WriteAsync(
        Stream source,
        string path,
        CancellationToken cancellationToken = default,
        DocumentAssetTransaction.Ownership? participant = null)
    {
        // Normalizing first makes relative and absolute spellings of one file map to the same
        // ownership and the same gate.
        path = Path.GetFullPath(path);
        await using var ownership = await DocumentAssetTransaction.AcquireForPathAsync(
            path,
            cancellationToken,
            participant);
        var gate = Gates.GetOrAdd(path, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken);
        try
        {
            return await WriteCoreAsync(source, path, cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    private static async Task<bool> WriteCoreAsync(
        Stream source,
        string path,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The GUID suffix keeps concurrent temporary files apart, and CreateNew throws rather than
        // reuse a file that already exists.
        var temporary = $"{path}.{Guid.NewGuid():N}.sync";
        try
        {
            await using (var target = new FileStream(
                temporary,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                65536,
                FileOptions.Asynchronous))
            {
                // Copies from the source's current position to its end.
                await source.CopyToAsync(target, cancellationToken);
            }

            // The temporary stream is closed by this point, so its length is final. The sizes are
            // compared first, and the files are hashed only when the sizes match.
            if (File.Exists(path) &&
                new FileInfo(path).Length == new FileInfo(temporary).Length)
            {
                await using var oldStream = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read | FileShare.Delete);
                await using var sourceStream = File.OpenRead(temporary);
                var oldHash = await SHA256.HashDataAsync(oldStream, cancellationToken);
                var sourceHash = await SHA256.HashDataAsync(sourceStream, cancellationToken);
                if (oldHash.AsSpan().SequenceEqual(sourceHash))
                {
                    return false;
                }
            }

            // Checked just before the move, so a cancelled call leaves the existing file
            // untouched.
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temporary, path, true);
            return true;
        }
        finally
        {
            // Removes the temporary file after a skip, a failure or a cancellation. After a
            // successful move it no longer exists.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }
}
