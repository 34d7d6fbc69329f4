using Microsoft.Maui.Devices;
using Microsoft.Maui.Networking;
namespace LANBEVIA.App.Services;
using LANBEVIA.Core.Sync;
public sealed class MauiNetworkStatus : INetworkStatus
{
    /// <summary>
    /// Only full Internet access counts here, unlike IsOnline, which also accepts constrained and
    /// local-only access.
    /// </summary>
    public bool HasInternetAccess => Connectivity.Current.NetworkAccess == NetworkAccess.Internet;
    // External PCs/NAS are on the LAN (not the Internet), so a desktop build is always
    // treated as online; other platforms need at least local network access.
    public bool IsOnline =>
        DeviceInfo.Platform == DevicePlatform.WinUI
        || Connectivity.Current.NetworkAccess is NetworkAccess.Internet or NetworkAccess.ConstrainedInternet or NetworkAccess.Local;
}
