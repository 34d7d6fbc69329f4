/*
 * Sets up replacement-PC support in a fixed order, and each step throws if its prerequisite is
 * missing or it is repeated. InitializeReplacementPc stores the facade and the local protector on
 * a hub. ConfigureReplacementPcUi or ConfigureReplacementPc then builds the settings session,
 * AttachReplacementPcSettingsAction hands the open action to the Settings page, and
 * OpenReplacementPcAsync opens it once no save, signing or recovery is in progress.
 */
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;

namespace LANBEVIA.App;

public partial class MainPage
{
    public void InitializeReplacementPc(ILocalDataProtector protector)
    {
        // A page that is not a hub returns silently, so a later ConfigureReplacementPcUi call
        // throws.
        if (!_lanSync.IsHub) return;
        // A no-op protector is rejected; real local protection is required.
        if (protector is NoOpLocalDataProtector)
            throw new InvalidOperationException("Replacement-PC host identity requires actual local protection.");
        if (_replacementPcDataProtector is not null)
            throw new InvalidOperationException("Replacement-PC initialization is already complete.");
        _replacementPcFacade = _lanSync.CreateReplacementPcFacade();
        _replacementPcDataProtector = protector;
    }

    public void ConfigureReplacementPcUi(
        Func<Func<CancellationToken, Task>, CancellationToken, Task> runSafeOperation,
        ReplacementPcDestinationProfileLauncher? launcher = null,
        ReplacementPcDestinationProfileService? preservedProfileLocator = null)
    {
        if (_replacementPcDataProtector is null || _replacementPcFacade is null)
            throw new InvalidOperationException("Initialize the actual replacement-PC host first.");
        // Uses a profile service built from this page's paths when none is passed.
        ConfigureReplacementPc(
            _replacementPcFacade,
            preservedProfileLocator ?? new ReplacementPcDestinationProfileService(_paths),
            ReplacementPcDestinationProfileProtection.Create,
            runSafeOperation,
            launcher);
    }

    public void ConfigureReplacementPc(
        ReplacementPcLanFacade facade,
        ReplacementPcDestinationProfileService profiles,
        Func<ReplacementPcDestinationProfileLocation, ILocalDataProtector> protectorFactory,
        Func<Func<CancellationToken, Task>, CancellationToken, Task> runSafeOperation,
        ReplacementPcDestinationProfileLauncher? launcher = null)
    {
        ArgumentNullException.ThrowIfNull(runSafeOperation);
        // Both roots are normalized with GetFullPath, stripped of trailing separators and compared
        // ignoring case, so a root ending in a separator matches the same root without one.
        if (!_lanSync.IsHub || !string.Equals(
            Path.GetFullPath(_paths.RootFolder).TrimEnd('\\', '/'),
            Path.GetFullPath(facade.WorkspaceRoot).TrimEnd('\\', '/'),
            StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "Replacement-PC facade must own this page's actual desktop workspace.");
        }
        if (_replacementPcSession is not null)
            throw new InvalidOperationException("Replacement-PC owner is already configured.");
        _replacementPcSession = new ReplacementPcSettingsSession(
            facade,
            profiles,
            protectorFactory,
            launcher,
            runSafeOperation);
    }

    public void AttachReplacementPcSettingsAction(SettingsPage page)
    {
        if (_replacementPcSession is null)
            throw new InvalidOperationException("Install the real replacement-PC owner before attaching Settings.");
        page.AttachReplacementPcAction(OpenReplacementPcAsync);
    }

    public async Task OpenReplacementPcAsync()
    {
        // A handler that runs before startup may open the page first, in which case nothing else
        // runs.
        if (await TryOpenReplacementPcBeforeStartupAsync()) return;
        if (_replacementPcSession is null)
            throw new InvalidOperationException("Replacement-PC startup bindings have not been installed.");
        var fieldSave = _fieldSaveTask;
        // Blocked during backup restore, signing, a field gesture, unfinished workspace recovery
        // or an unfinished field save.
        if (_restoringBackup || _signingInProgress || _fieldGestureActive || !_workspaceRecoveryCompleted
            || (fieldSave is not null && !fieldSave.IsCompleted))
        {
            throw new InvalidOperationException(SafeText(
                "Finish the current save or recovery first.",
                "Zuerst Speichern oder Wiederherstellung abschließen.",
                "Előbb fejezze be a mentést vagy helyreállítást."));
        }
        // If admin access is not granted, the method returns without an error.
        if (!await EnsureAdminAccessAsync()) return;
        await OpenReplacementPcPageCoreAsync();
    }
}
