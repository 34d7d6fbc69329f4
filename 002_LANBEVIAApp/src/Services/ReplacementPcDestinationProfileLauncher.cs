/*
 * Restarts the app into a chosen replacement-PC destination profile and, on the next startup,
 * reads that choice back from the command line. RestartAsync resolves the launch plan, checks the
 * executable, stops and drains all work, resolves the plan again, and starts a hidden copy of the
 * same executable. Only after that child has started does it call the exit callback.
 * ResolveStartupAsync parses the three argument pairs that RestartAsync writes, and resolves a
 * plan from them.
 */
using LANBEVIA.Core.Services;
namespace LANBEVIA.App.Services;

public sealed class ReplacementPcDestinationProfileLauncher
{
    private readonly ReplacementPcDestinationProfileService _profiles;
    private readonly Func<ReplacementPcDestinationProfileLocation, LANBEVIA.Core.Storage.ILocalDataProtector> _protectorFactory;
    private readonly string _executablePath;
    private readonly Func<CancellationToken, Task> _stopAllAndDrain;
    private readonly Func<Task> _exitCurrent;
    private readonly Func<System.Diagnostics.ProcessStartInfo, bool> _startProcess;
    /// <summary>
    /// When no start function is given, the default one disposes the returned Process handle and
    /// reports success only when Process.Start returned a non-null process.
    /// </summary>
    public ReplacementPcDestinationProfileLauncher(ReplacementPcDestinationProfileService profiles, Func<ReplacementPcDestinationProfileLocation, LANBEVIA.Core.Storage.ILocalDataProtector> protectorFactory, string executablePath, Func<CancellationToken, Task> stopAllAndDrain, Func<Task> exitCurrent, Func<System.Diagnostics.ProcessStartInfo, bool>? startProcess = null) { _profiles = profiles; _protectorFactory = protectorFactory; _executablePath = executablePath; _stopAllAndDrain = stopAllAndDrain; _exitCurrent = exitCurrent; _startProcess = startProcess ?? (info => { using var p = System.Diagnostics.Process.Start(info); return p is not null; }); }
    public async Task RestartAsync(ReplacementPcDestinationProfileConfirmation confirmation, CancellationToken token = default) {
        // This first resolve takes the caller's token and comes before any side effect, so a bad
        // profile or confirmation fails while the app is still running.
        var plan = await _profiles.ResolveLaunchPlanAsync(confirmation.ProfileId, confirmation, _protectorFactory, token);
        if (!Path.IsPathFullyQualified(_executablePath) || !File.Exists(_executablePath)) throw new FileNotFoundException("The application executable is unavailable.", _executablePath);
        WorkspaceBackupArchive.RejectReparseAncestors(_executablePath);
        // This is the last point where cancellation is honoured; once draining starts, the restart
        // runs to the end or throws.
        token.ThrowIfCancellationRequested();
        // CancellationToken.None keeps the drain from being cut short halfway.
        await _stopAllAndDrain(CancellationToken.None);
        // The plan is resolved again after the stop, and the arguments come from this second plan
        // rather than the first.
        var replacementPlan = await _profiles.ResolveLaunchPlanAsync(confirmation.ProfileId, confirmation, _protectorFactory, CancellationToken.None);
        var info = new System.Diagnostics.ProcessStartInfo(_executablePath) {
            UseShellExecute = false,
            WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
            WorkingDirectory = Path.GetDirectoryName(_executablePath)
        };
        // The child does not inherit this variable from the current process environment.
        info.Environment.Remove("GARRILIN_APPDATA_ROOT");
        info.ArgumentList.Add("--replacement-profile");
        info.ArgumentList.Add(replacementPlan.Profile.Location.ProfileId.ToString("N"));
        info.ArgumentList.Add("--replacement-destination");
        info.ArgumentList.Add(replacementPlan.Profile.Destination.InstallationId.ToString("N"));
        info.ArgumentList.Add("--replacement-preserved-root");
        info.ArgumentList.Add(replacementPlan.Profile.Location.PreservedWorkspaceRoot);
        // On failure the exit callback is never reached, so the current process stays alive with
        // its work stopped.
        if (!_startProcess(info)) throw new IOException("Replacement profile was not launched. The preserved process remains stopped; no identity was reset.");
        await _exitCurrent();
    }
    public static async Task<ReplacementPcDestinationProfileLaunchPlan?> ResolveStartupAsync(IReadOnlyList<string> arguments, Func<ReplacementPcDestinationProfileLocation, LANBEVIA.Core.Storage.ILocalDataProtector> protectorFactory, CancellationToken token = default) {
        // A null result means a normal startup; any argument with the prefix commits to the strict
        // checks below.
        if (!arguments.Any(arg => arg.StartsWith("--replacement-", StringComparison.Ordinal))) return null;
        // The arguments must be exactly the six that RestartAsync builds: for example
        // "--replacement-profile", a 32-hex-digit "N" GUID, "--replacement-destination", a second
        // such GUID, "--replacement-preserved-root", and an absolute path. A seventh argument or
        // an empty GUID throws.
        if (arguments.Count != 6 || arguments[0] != "--replacement-profile" || arguments[2] != "--replacement-destination" || arguments[4] != "--replacement-preserved-root" || !Guid.TryParseExact(arguments[1], "N", out var profileId) || profileId == Guid.Empty || !Guid.TryParseExact(arguments[3], "N", out var destinationId) || destinationId == Guid.Empty || !Path.IsPathFullyQualified(arguments[5])) throw new ArgumentException("Invalid replacement startup selection. Normal hub startup is not a fallback.");
        return await new ReplacementPcDestinationProfileService(new LANBEVIA.Core.Storage.LANBEVIAPathPolicy(arguments[5])).ResolveLaunchPlanAsync(profileId, new ReplacementPcDestinationProfileConfirmation(profileId, destinationId, arguments[5]), protectorFactory, token);
    }
}
