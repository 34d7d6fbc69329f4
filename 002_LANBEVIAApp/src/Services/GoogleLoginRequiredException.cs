/*
 * Declares an internal InvalidOperationException subtype that carries a message and an optional
 * inner exception.
 */
namespace LANBEVIA.App.Services;

internal sealed class GoogleLoginRequiredException : System.InvalidOperationException
{
    public GoogleLoginRequiredException(string message, System.Exception inner = null) : base(message, inner)
    {
    }
}
