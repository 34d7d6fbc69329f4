/*
 * Passes payloads through unchanged: protecting and unprotecting both return copies of the input
 * bytes, and no payload is reported as protected.
 */
namespace LANBEVIA.Core.Storage;

public sealed class NoOpLocalDataProtector : ILocalDataProtector
{
    private NoOpLocalDataProtector()
    {
    }

    public static NoOpLocalDataProtector Instance { get; } = new();

    public bool IsProtected(ReadOnlySpan<byte> payload) => false;

    public byte[] Protect(ReadOnlySpan<byte> payload) => payload.ToArray();

    public byte[] Unprotect(ReadOnlySpan<byte> payload) => payload.ToArray();
}
