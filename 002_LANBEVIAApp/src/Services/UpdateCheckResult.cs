/*
 * Immutable update-check result: current and latest version and build, two flags, the manifest,
 * and a package that may be null.
 */
namespace LANBEVIA.App.Services;

public sealed record UpdateCheckResult(
    string Endpoint,
    string CurrentVersion,
    int CurrentBuild,
    string LatestVersion,
    int LatestBuild,
    string ReleaseNotes,
    bool Required,
    bool UpdateAvailable,
    UpdatePackage? Package,
    UpdateManifest Manifest);
