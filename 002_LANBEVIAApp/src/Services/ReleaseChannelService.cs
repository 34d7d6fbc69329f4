/*
 * Lists the update release channels and turns a channel name into its update manifest endpoint.
 */
namespace LANBEVIA.App.Services;

public sealed class ReleaseChannelService
{
    public IReadOnlyList<ReleaseChannelOption> Channels { get; } =
    [
        new("Stable", "Customer releases", "https://www.vendor.example/app/updates.json"),
        new("Test", "Test builds", "https://www.vendor.example/app/testing/updates.json"),
        new("Local", "Manual URL", "")
    ];

    /// <summary>
    /// The Local channel returns the trimmed manual URL. Other names match case-insensitively, and
    /// an unknown name falls back to the Stable endpoint.
    /// </summary>
    public string ResolveEndpoint(string channel, string manualUrl) =>
        string.Equals(channel, "Local", StringComparison.OrdinalIgnoreCase)
            ? manualUrl.Trim()
            : Channels.FirstOrDefault(item => string.Equals(item.Name, channel, StringComparison.OrdinalIgnoreCase))?.Endpoint
              ?? "https://www.vendor.example/app/updates.json";
}
