/*
 * Builds the version and build labels from the first non-blank version text among the executable's
 * file metadata, the assembly's informational version attribute and AppInfo, and falls back to
 * "unknown". The text is split at '+': the part before it is the version, and the leading digits
 * of the part after it are the build. When there is no such part, AppInfo's build string is used,
 * or "?" if reading it throws. Every property is recomputed on each access.
 */
using System.Diagnostics;
using System.Reflection;

namespace LANBEVIA.App.Services;

// Product version and build shown to end users.
public static class AppVersionDisplay
{
    public static string Version => NormalizeVersion(InformationalVersion);
    public static string Build => NormalizeBuild(InformationalVersion);
    public static string ShortLabel => Version;
    public static string DetailLabel => Version;

    // The executable's product version comes first, then assembly metadata,
    // then AppInfo, which can misrepresent the installed binary.
    public static string InformationalVersion =>
        new[]
        {
            SafeFileProductVersion(),
            Assembly.GetExecutingAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion,
            SafeAppInfoVersion()
        }.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "unknown";

    /// <summary>
    /// Returns the first trimmed non-empty segment before any '+', so "2.3.0+57" gives "2.3.0";
    /// text made only of '+' characters splits to nothing, and the original text is returned.
    /// </summary>
    private static string NormalizeVersion(string value) =>
        value.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault()
        ?? value;

    private static string NormalizeBuild(string value)
    {
        var buildPart = value.Split(
                '+',
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Skip(1)
            .FirstOrDefault();
        // "2.3.0+57" yields "57", while "2.3.0+ci57" has no leading digits and falls back to
        // AppInfo's build.
        if (!string.IsNullOrWhiteSpace(buildPart))
        {
            // The SDK may append a source revision after the numeric build:
            // 1.0.142+140-ci.sha.<commit>. Only the digit prefix is kept.
            var numeric = new string(buildPart.TakeWhile(char.IsDigit).ToArray());
            if (!string.IsNullOrWhiteSpace(numeric)) return numeric;
        }
        return SafeAppInfoBuild();
    }

    private static string SafeFileProductVersion()
    {
        try
        {
            var executablePath = Environment.ProcessPath;
            // A null or empty process path, a missing file or any exception yields an empty
            // string, so InformationalVersion moves on to the next source.
            return executablePath is { Length: > 0 } && File.Exists(executablePath)
                ? FileVersionInfo.GetVersionInfo(executablePath).ProductVersion ?? ""
                : "";
        }
        catch
        {
            return "";
        }
    }

    private static string SafeAppInfoVersion()
    {
        try
        {
            return AppInfo.Current.VersionString;
        }
        catch
        {
            return "";
        }
    }

    private static string SafeAppInfoBuild()
    {
        try
        {
            return AppInfo.Current.BuildString;
        }
        catch
        {
            return "?";
        }
    }
}
