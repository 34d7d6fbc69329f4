/*
 * IOException subtype raised when the sync transport cannot be reached, optionally wrapping the
 * cause.
 */
namespace LANBEVIA.Core.Sync;

public sealed class SyncTransportUnavailableException : IOException
{
    public SyncTransportUnavailableException(string message, Exception? innerException = null)
        : base(message, innerException) { }
}
