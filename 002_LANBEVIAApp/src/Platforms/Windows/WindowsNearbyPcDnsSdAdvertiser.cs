/*
 * Windows entry point for DNS-SD advertising: wraps the arguments in a Windows backend and returns
 * the lease produced by DnsSdAdvertisementLease.RegisterAsync.
 */
using System.Net;
using LANBEVIA.App.Services;

namespace LANBEVIA.App.Platforms.Windows;

public static class WindowsNearbyPcDnsSdAdvertiser
{
    public static Task<DnsSdAdvertisementLease> RegisterAsync(NearbyPcAdvertisement advertisement, IPAddress address, string hostName, uint interfaceIndex = 0, CancellationToken token = default)
        => DnsSdAdvertisementLease.RegisterAsync(new WindowsNearbyPcDnsSdBackend(advertisement, address, hostName, interfaceIndex), token);
}
