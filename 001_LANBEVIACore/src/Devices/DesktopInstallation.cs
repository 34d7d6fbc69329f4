namespace LANBEVIA.Core.Devices;

/// <summary>Facts about the desktop installation the program runs in.</summary>
public static class DesktopInstallation
{
    /// <summary>True on the Windows desktop (the PC hub); false on tablets and other hosts.</summary>
    public static bool IsWindows => OperatingSystem.IsWindows();
}
