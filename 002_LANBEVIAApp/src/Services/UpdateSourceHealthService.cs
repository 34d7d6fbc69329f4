/*
 * Checks the update source by fetching the manifest through the update service. It reports whether
 * the Windows and Android package URLs are absolute HTTP or HTTPS addresses.
 */
namespace LANBEVIA.App.Services;

public sealed class UpdateSourceHealthService(UpdateService updates)
{
    public async Task<UpdateSourceHealth> CheckAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await updates.CheckAsync(cancellationToken);
            var manifest = result.Manifest;
            var windowsUrl = manifest.Windows?.Url ?? "";
            var androidUrl = manifest.Android?.Url ?? "";
            return new UpdateSourceHealth(true, true,
                IsValidPackageUrl(windowsUrl), IsValidPackageUrl(androidUrl), DateTimeOffset.Now, result.Endpoint, "");
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            // Any failure returns an all-false result with a translated message. If cancellation
            // was requested, the exception propagates instead.
            return new UpdateSourceHealth(false, false, false, false, DateTimeOffset.Now, "",
                FriendlyErrorMessageService.Translate(exception));
        }
    }

    private static bool IsValidPackageUrl(string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
        (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
}
