/*
 * Immutable release manifest; each platform package is nullable, so a platform may have none.
 */
namespace LANBEVIA.App.Services;

public sealed record UpdateManifest(
    string LatestVersion,
    int LatestBuild,
    string ReleaseNotes,
    bool Required,
    UpdatePackage? Windows,
    UpdatePackage? WindowsZip,
    UpdatePackage? Android);
