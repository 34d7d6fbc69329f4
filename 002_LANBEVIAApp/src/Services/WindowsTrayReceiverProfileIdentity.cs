/*
 * Produces a 64-digit uppercase hex key from a data root folder, the form the activation pipe name
 * requires. It can first resolve that root from the startup arguments.
 */
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;
using System.Security.Cryptography;
using System.Text;

namespace LANBEVIA.App.Services;

public static class WindowsTrayReceiverProfileIdentity
{
    public static async Task<string> ResolveStartupRootAsync(
        IReadOnlyList<string> arguments,
        string normalRoot,
        Func<ReplacementPcDestinationProfileLocation, ILocalDataProtector> profileProtectorFactory,
        CancellationToken token = default)
    {
        // The startup context is disposed as soon as its root path has been read. A no-op
        // protector is passed as the fallback protector.
        using var startup = await ReplacementPcStartupContext.ResolveAsync(
            arguments,
            normalRoot,
            profileProtectorFactory,
            () => NoOpLocalDataProtector.Instance,
            token).ConfigureAwait(false);
        return startup.Paths.RootFolder;
    }

    public static string Create(string dataRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);
        // Paths are case-insensitively the same root on Windows.
        var normalized = Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(dataRoot.Replace('/', Path.DirectorySeparatorChar)))
            .ToUpperInvariant();
        // For example, "c:/data/" becomes "C:\DATA" through separator replacement, full-path
        // resolution, trimming and uppercasing. Different spellings of one root therefore hash to
        // the same key.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
    }
}
