/*
 * Checks a web endpoint for a newer release of the app, then downloads, verifies and launches the
 * package for this platform. CheckAsync reads the JSON manifest from the settings endpoint, picks
 * the Android package or the Windows one (falling back to the Windows zip), and compares versions
 * and builds. DownloadAsync takes that result and streams the package to a .part file, which it
 * moves into place only after ValidateAsync passes. InstallAsync then hands the finished file to
 * the platform. Each public step takes the previous step's result, so they run in that order.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;

namespace LANBEVIA.App.Services;

public enum UpdatePromptAction
{
    None,
    Hide,
    ShowUpToDateAlert,
    ShowAvailablePrompt,
    ShowFailure
}

/// <summary>
/// Reads the update manifest from the channel's endpoint, downloads this platform's package with
/// its size and SHA-256 checked, and hands it to the platform installer.
/// </summary>
public sealed class UpdateService
{
    /// <summary>
    /// Web defaults match property names case-insensitively and use camelCase, so a key such as
    /// latestVersion binds to LatestVersion.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestOptions = new(JsonSerializerDefaults.Web);
    private readonly AppSettingsService _settings;
    private readonly HttpClient _client;

    public UpdateService(AppSettingsService settings)
        : this(settings, new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
    {
    }

    /// <summary>
    /// Uses the client it is given; the public constructor builds one with a ten-minute timeout.
    /// </summary>
    internal UpdateService(AppSettingsService settings, HttpClient client)
    {
        _settings = settings;
        _client = client;
    }

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        var endpoint = _settings.EffectiveUpdateEndpoint;
        // Only absolute http or https addresses pass; a relative address or any other scheme
        // throws before a request is sent.
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            throw new InvalidOperationException("The update address is not a valid web address.");
        // A body that is the JSON literal null deserializes to null and is reported as an empty
        // manifest.
        var manifest = await _client.GetFromJsonAsync<UpdateManifest>(uri, ManifestOptions, cancellationToken)
            ?? throw new InvalidDataException("The update manifest is empty.");
        if (string.IsNullOrWhiteSpace(manifest.LatestVersion)) throw new InvalidDataException("The update manifest has no version.");
        var currentVersion = AppVersionDisplay.Version;
        // A build string that does not parse counts as build 0.
        var currentBuild = int.TryParse(AppVersionDisplay.Build, NumberStyles.Integer, CultureInfo.InvariantCulture, out var build) ? build : 0;
        // The conditional binds last, so this reads IsAndroid ? Android : (Windows ?? WindowsZip);
        // every platform other than Android takes the Windows entries.
        var package = OperatingSystem.IsAndroid() ? manifest.Android : manifest.Windows ?? manifest.WindowsZip;
        // An update is offered only when it is newer and a package exists for this platform; a
        // newer release with no package here reports no update.
        return new UpdateCheckResult(endpoint, currentVersion, currentBuild, manifest.LatestVersion.Trim(), manifest.LatestBuild,
            manifest.ReleaseNotes ?? "", manifest.Required, IsNewer(manifest.LatestVersion, manifest.LatestBuild, currentVersion, currentBuild) && package is not null,
            package, manifest);
    }

    /// <summary>A higher version wins; with equal versions a higher build does.</summary>
    internal static bool IsNewer(string latestVersion, int latestBuild, string currentVersion, int currentBuild)
    {
        // A leading v is dropped before parsing: "v2.1" against "2.0.5" is newer, and "2.0" build
        // 7 against "2.0" build 5 is newer.
        if (Version.TryParse(latestVersion.Trim().TrimStart('v', 'V'), out var latest) &&
            Version.TryParse(currentVersion.Trim().TrimStart('v', 'V'), out var current))
            return latest > current || (latest == current && latestBuild > currentBuild);
        // When either version fails to parse, only the builds are compared, so "beta" build 12
        // beats build 10.
        return latestBuild > currentBuild;
    }

    /// <summary>Progress runs 0–0.98 while downloading, 0.99 while verifying and 1 once verified.</summary>
    public async Task<DownloadedUpdate> DownloadAsync(UpdateCheckResult result, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        var package = result.Package ?? throw new InvalidOperationException("No update package is published for this device.");
        // A relative package URL resolves against the manifest endpoint; an absolute URL is used
        // as given.
        if (!Uri.TryCreate(new Uri(result.Endpoint), package.Url, out var source) || (source.Scheme != Uri.UriSchemeHttps && source.Scheme != Uri.UriSchemeHttp))
            throw new InvalidOperationException("The update package address is not valid.");
        var folder = Path.Combine(FileSystem.CacheDirectory, "updates");
        Directory.CreateDirectory(folder);
        var fileName = Path.GetFileName(source.AbsolutePath);
        if (string.IsNullOrWhiteSpace(fileName)) fileName = "update" + (OperatingSystem.IsAndroid() ? ".apk" : ".zip");
        // The prefix of version and build keeps downloads of different releases apart, and the
        // file name is sanitized before it is used as a path segment.
        var target = Path.Combine(folder, $"{result.LatestVersion}-{result.LatestBuild}-{LANBEVIA.Core.Storage.LANBEVIAPathPolicy.SanitizePathSegment(fileName)}");
        // Bytes go to the .part file first, so the target path holds only a verified package.
        var partial = target + ".part";
        try
        {
            using (var response = await _client.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                response.EnsureSuccessStatusCode();
                // The manifest size wins over Content-Length; when both are missing the total is 0
                // and no download progress is reported.
                var total = package.SizeBytes ?? response.Content.Headers.ContentLength ?? 0;
                await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
                await using var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None);
                var buffer = new byte[81920];
                long written = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    written += read;
                    // The cap of 0.98 keeps progress below the verify and done values even if more
                    // bytes arrive than expected; 50 of 200 bytes reports 0.25.
                    if (total > 0) progress?.Report(Math.Min(0.98, (double)written / total));
                }
            }
            progress?.Report(0.99);
            // This runs after the using block has closed the FileShare.None output stream, so
            // ValidateAsync can open the file to hash it.
            var validation = await ValidateAsync(partial, package, cancellationToken);
            if (!validation.IsValid)
                throw new InvalidDataException("The downloaded update failed verification and was discarded.");
            // Overwriting replaces an earlier download of the same release.
            File.Move(partial, target, true);
            progress?.Report(1d);
            return new DownloadedUpdate(target, source.AbsoluteUri, result.LatestVersion, result.LatestBuild);
        }
        finally
        {
            // After a successful move the .part file is gone, so this delete only acts after a
            // failure or a cancellation.
            if (File.Exists(partial)) File.Delete(partial);
        }
    }

    /// <summary>The extension must suit the platform, the size and SHA-256 must match the manifest when it gives them.</summary>
    internal static async Task<UpdatePackageValidation> ValidateAsync(string path, UpdatePackage package, CancellationToken cancellationToken)
    {
        // For an absolute URL only its path is used, so a query string does not become part of the
        // extension.
        var extension = Path.GetExtension(new Uri(package.Url, UriKind.RelativeOrAbsolute).IsAbsoluteUri
            ? new Uri(package.Url).AbsolutePath : package.Url).ToLowerInvariant();
        var size = new FileInfo(path).Length;
        var extensionOk = OperatingSystem.IsAndroid()
            ? extension == ".apk"
            : extension is ".exe" or ".msi" or ".msix" or ".msixbundle" or ".zip";
        // An empty file always fails, and the size is checked only when the manifest gives one.
        var valid = extensionOk && size > 0 && (package.SizeBytes is not { } expected || expected == size);
        // The hash is computed only when the other checks passed and a hash is published;
        // ToHexString yields uppercase, hence the case-insensitive compare.
        if (valid && !string.IsNullOrWhiteSpace(package.Sha256))
        {
            await using var stream = File.OpenRead(path);
            var actual = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
            valid = string.Equals(actual, package.Sha256.Trim(), StringComparison.OrdinalIgnoreCase);
        }
        return new UpdatePackageValidation(path, extension, size, valid);
    }

    /// <summary>Windows runs the installer (the app then quits); Android opens the package for the system installer.</summary>
    public async Task InstallAsync(DownloadedUpdate update, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(update.LocalPath)) throw new FileNotFoundException("The downloaded update is missing.", update.LocalPath);
        cancellationToken.ThrowIfCancellationRequested();
        if (OperatingSystem.IsAndroid())
        {
            // The package-archive MIME type lets Android pass the APK to the system installer.
            await Launcher.Default.OpenAsync(new OpenFileRequest("Update", new ReadOnlyFile(update.LocalPath, "application/vnd.android.package-archive")));
            return;
        }
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Updates install on Windows and Android only.");
        // Shell execution starts whatever handler is associated with the file type, which is
        // needed for .msi, .msix and .zip files that are not executables themselves.
        _ = Process.Start(new ProcessStartInfo(update.LocalPath) { UseShellExecute = true })
            ?? throw new InvalidOperationException("The update installer did not start.");
    }
}
