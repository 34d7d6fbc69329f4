/*
 * Immutable result for a local package: path, extension, size and a validity flag.
 */
namespace LANBEVIA.App.Services;

public sealed record UpdatePackageValidation(
    string LocalPath,
    string Extension,
    long SizeBytes,
    bool IsValid);
