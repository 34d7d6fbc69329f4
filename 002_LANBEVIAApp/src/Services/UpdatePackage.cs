/*
 * Immutable package location whose hash and size may be absent.
 */
namespace LANBEVIA.App.Services;

public sealed record UpdatePackage(
    string Url,
    string? Sha256,
    long? SizeBytes);
