/*
 * Runs a native socket operation against a resolved host while allowing at most four such
 * operations at once across the process. The host is resolved, an IPv4 address is preferred,
 * otherwise the first address is used, and an empty result raises a HostNotFound SocketException.
 * The slot is released in finally, even when resolution or the callback fails.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;

namespace LANBEVIA.App.Services;
static class LanNativeSocketWorker
{
    static readonly SemaphoreSlim Slots = new(4, 4);
    internal static async Task<T> RunAsync<T>(string host, Func<IPAddress, CancellationToken, Task<T>> start, CancellationToken cancellationToken)
    {
        await Slots.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var addresses = await Dns.GetHostAddressesAsync(host, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            var address = addresses.FirstOrDefault(item => item.AddressFamily == AddressFamily.InterNetwork) ?? addresses.FirstOrDefault() ??
                throw new SocketException((int)SocketError.HostNotFound);
            var value = await start(address, cancellationToken).ConfigureAwait(false);
            // Cancellation is checked again after the callback, so a cancelled call throws even if
            // it produced a value.
            cancellationToken.ThrowIfCancellationRequested();
            return value;
        }
        finally { Slots.Release(); }
    }
}
