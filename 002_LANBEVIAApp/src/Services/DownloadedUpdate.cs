/*
 * Immutable record of an update saved locally; Build defaults to 0 when omitted.
 */
namespace LANBEVIA.App.Services;

public sealed record DownloadedUpdate(
    string LocalPath,
    string SourceUrl,
    string Version,
    int Build = 0);
