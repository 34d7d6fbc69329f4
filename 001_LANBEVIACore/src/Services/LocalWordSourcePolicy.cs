/*
 * Keeps a Word source file beside a document's PDF working copy and ties it to that PDF through a
 * stored SHA-256 hex digest. The source file and both digest files sit in the working copy's
 * folder and are named from the document id. Binding happens in one of two ways: BindPdfAsync
 * writes the digest directly, or PrepareBindingAsync records a chosen PDF's digest in a pending
 * file and CompleteBindingAsync later promotes it once the original hashes to that value.
 * MatchesPdfAsync reports whether the bound digest still fits the PDFs on disk.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LANBEVIA.Core.Models;

namespace LANBEVIA.Core.Services;

/// <summary>Publication-independent fail-closed ownership for Word-started local work.</summary>
public static class LocalWordSourcePolicy
{
    /// <summary>
    /// The id is formatted as 32 hex digits without hyphens, so every asset name is derived from
    /// the working copy's full path and the id alone.
    /// </summary>
    public static string PathFor(LANBEVIADocument document)
        => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(document.WorkingCopyPath))!, $"{document.Id:N}.source.docx");

    public static string BindingPathFor(LANBEVIADocument document) => PathFor(document) + ".pdf.sha256";
    public static string PendingBindingPathFor(LANBEVIADocument document)
        => PathFor(document) + ".pdf.pending.sha256";

    /// <summary>
    /// Order matters here: CopyIfPresent skips the first entry and pairs the remaining digest files
    /// by position.
    /// </summary>
    public static IReadOnlyList<string> AssetPathsFor(LANBEVIADocument document)
        => [PathFor(document), BindingPathFor(document), PendingBindingPathFor(document)];

    public static async Task<bool> MatchesPdfAsync(LANBEVIADocument document, CancellationToken token = default)
    {
        if (!File.Exists(PathFor(document))) return false;
        string binding = BindingPathFor(document);
        // Any length other than 64 bytes, the size of the ASCII hex string WriteHashAsync writes,
        // counts as unbound and is not treated as an error.
        if (!File.Exists(binding) || new FileInfo(binding).Length != 64) return false;
        WorkspaceBackupArchive.RejectReparseAncestors(binding);
        string expected = await File.ReadAllTextAsync(binding, token);
        if (!expected.All(Uri.IsHexDigit)) return false;
        // The unsigned copy is the original when it exists, otherwise the working copy itself; the
        // working copy must end in .pdf, in any letter case.
        string original = File.Exists(document.UnsignedCopyPath) ? document.UnsignedCopyPath : document.WorkingCopyPath;
        if (!File.Exists(original) || !string.Equals(Path.GetExtension(document.WorkingCopyPath), ".pdf", StringComparison.OrdinalIgnoreCase)) return false;
        if (!string.Equals(expected, await HashAsync(original, token), StringComparison.OrdinalIgnoreCase)) return false;
        // A confirmed document keeps its signed working copy apart from the
        // original; unconfirmed work with a separate working copy must still
        // match the bound hash.
        bool confirmedOrSingleLineage = document.Confirmations.Count > 0 ||
            string.Equals(original, document.WorkingCopyPath, StringComparison.OrdinalIgnoreCase);
        // Example: an unconfirmed document whose unsigned copy matches the digest but whose
        // working copy has since changed returns false.
        return confirmedOrSingleLineage ||
            string.Equals(expected, await HashAsync(document.WorkingCopyPath, token), StringComparison.OrdinalIgnoreCase);
    }

    public static async Task BindPdfAsync(LANBEVIADocument document, CancellationToken token = default)
    {
        string original = File.Exists(document.UnsignedCopyPath) ? document.UnsignedCopyPath : document.WorkingCopyPath;
        string destination = BindingPathFor(document);
        await WriteHashAsync(destination, await HashAsync(original, token), token);
    }

    public static async Task PrepareBindingAsync(
        LANBEVIADocument document, string pdf, CancellationToken token = default)
        => await WriteHashAsync(PendingBindingPathFor(document), await HashAsync(pdf, token), token);

    /// <summary>
    /// A missing pending file is a no-op and a malformed one throws, but a well-formed digest that
    /// no longer fits the original, or has no source beside it, is left in place without binding.
    /// </summary>
    public static async Task CompleteBindingAsync(
        LANBEVIADocument document, CancellationToken token = default)
    {
        string pending = PendingBindingPathFor(document);
        if (!File.Exists(pending)) return;
        WorkspaceBackupArchive.RejectReparseAncestors(pending);
        if (new FileInfo(pending).Length != 64)
            throw new InvalidDataException("Word preparation recovery is invalid.");
        string expected = await File.ReadAllTextAsync(pending, token);
        if (!expected.All(Uri.IsHexDigit))
            throw new InvalidDataException("Word preparation recovery is invalid.");
        string original = File.Exists(document.UnsignedCopyPath)
            ? document.UnsignedCopyPath
            : document.WorkingCopyPath;
        if (!string.Equals(Path.GetExtension(document.WorkingCopyPath), ".pdf", StringComparison.OrdinalIgnoreCase)
            || !File.Exists(PathFor(document))
            || !File.Exists(original)
            || !string.Equals(expected, await HashAsync(original, token), StringComparison.OrdinalIgnoreCase))
            return;
        // Writing the binding before deleting the pending file means an interruption between them
        // leaves the pending digest, and a repeat call rewrites the same value and then deletes
        // it.
        await WriteHashAsync(BindingPathFor(document), expected, token);
        File.Delete(pending);
    }

    private static async Task WriteHashAsync(string destination, string hash, CancellationToken token)
    {
        WorkspaceBackupArchive.RejectReparseAncestors(destination);
        // The GUID name and CreateNew keep concurrent writers off one temporary file; the finally
        // block removes it whenever the move did not happen.
        string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var output = new FileStream(
                temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                4096, FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                // Bare ASCII with no newline makes the file exactly 64 bytes, as the length checks
                // require.
                await output.WriteAsync(Encoding.ASCII.GetBytes(hash), token);
                await output.FlushAsync(token);
                output.Flush(flushToDisk: true);
            }
            // Checked once more before the move, so a cancelled call leaves the previous
            // destination untouched.
            token.ThrowIfCancellationRequested();
            File.Move(temporary, destination, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    private static async Task<string> HashAsync(string path, CancellationToken token)
    {
        WorkspaceBackupArchive.RejectReparseAncestors(path);
        await using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        // Convert.ToHexString yields uppercase, which is why stored digests are compared
        // case-insensitively.
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, token));
    }

    /// <summary>
    /// Does nothing unless the source exists and the target has none, so an existing target source
    /// is never replaced; digest files are copied only where present, and File.Copy without
    /// overwrite throws if a target digest already exists.
    /// </summary>
    public static void CopyIfPresent(LANBEVIADocument source, LANBEVIADocument target)
    {
        string sourcePath = PathFor(source), destinationPath = PathFor(target);
        if (!File.Exists(sourcePath) || File.Exists(destinationPath)) return;
        WorkspaceBackupArchive.RejectReparseAncestors(sourcePath);
        WorkspaceBackupArchive.RejectReparseAncestors(destinationPath);
        File.Copy(sourcePath, destinationPath, overwrite: false);
        foreach (var (sourceAsset, destinationAsset) in AssetPathsFor(source).Skip(1).Zip(AssetPathsFor(target).Skip(1)))
            if (File.Exists(sourceAsset))
            {
                WorkspaceBackupArchive.RejectReparseAncestors(sourceAsset);
                WorkspaceBackupArchive.RejectReparseAncestors(destinationAsset);
                File.Copy(sourceAsset, destinationAsset, overwrite: false);
            }
    }
}
