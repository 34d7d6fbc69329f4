/*
 * Declares a protector that tests, wraps and unwraps local byte payloads as byte arrays.
 */
namespace LANBEVIA.Core.Storage;

public interface ILocalDataProtector
{
    bool IsProtected(ReadOnlySpan<byte> payload);
    byte[] Protect(ReadOnlySpan<byte> payload);
    byte[] Unprotect(ReadOnlySpan<byte> payload);
}
