namespace LANBEVIA.Core.Services;

/// <summary>Decides when the first-run guide opens automatically.</summary>
public static class SetupWizardPresentationPolicy
{
    /// <summary>
    /// Opens only on Windows, and only while setup is unfinished, the welcome was not dismissed and
    /// no device is approved.
    /// </summary>
    public static bool ShouldAutoOpen(bool isWindows, bool isSetupComplete, bool welcomeDismissed, bool hasApprovedDevice) => isWindows && !isSetupComplete && !welcomeDismissed && !hasApprovedDevice;
}
