using LANBEVIA.Core.Models;

namespace LANBEVIA.Core.Services;

/// <summary>
/// Distinguishes the bounded local working copy used by signing from an authoritative document.
/// </summary>
public static class DocumentAvailability
{
    /// <summary>
    /// A local original can appear in mixed access states; that alone must not force a signing conflict.
    /// </summary>
    public static bool IsLocalCopyReady(LANBEVIADocument document)
    {
        try
        {
            // A file that exists but is empty is not a usable working copy.
            return !string.IsNullOrWhiteSpace(document.WorkingCopyPath) &&
                new FileInfo(document.WorkingCopyPath) is { Exists: true, Length: > 0 };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // An invalid path or denied access counts as "not ready" rather than being raised to
            // the signer.
            return false;
        }
    }
}
