/*
 * Holds a DNS-SD registration for as long as a lease is alive. RegisterAsync starts the backend
 * registration, waits for its completion callback and returns a lease. DisposeAsync unregisters
 * the service and then releases the backend. Failure and cancellation paths release the backend
 * before throwing, either directly or by disposing the new lease.
 */
namespace LANBEVIA.App.Services;

public sealed class DnsSdAdvertisementLease : IAsyncDisposable
{
    readonly IDnsSdAdvertisementBackend _backend;
    readonly object _gate = new();
    Task? _stop;
    DnsSdAdvertisementLease(IDnsSdAdvertisementBackend backend) => _backend = backend;

    public static async Task<DnsSdAdvertisementLease> RegisterAsync(
        IDnsSdAdvertisementBackend backend, CancellationToken token = default)
    {
        // Ownership begins with the request, so cancellation still releases it.
        if (token.IsCancellationRequested)
        {
            backend.Release();
            token.ThrowIfCancellationRequested();
        }

        var finished = new TaskCompletionSource<Exception?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        try { backend.BeginRegister(error => { finished.TrySetResult(error); }); }
        catch { backend.Release(); throw; }

        // Cancellation reaches the backend only through CancelPendingRegister, and the await below
        // still waits for the completion callback.
        using var cancellation = token.Register(backend.CancelPendingRegister);
        var error = await finished.Task;
        if (error is not null)
        {
            backend.Release();
            // Cancellation may have woken before this continuation ran.
            if (token.IsCancellationRequested) token.ThrowIfCancellationRequested();
            throw error;
        }
        var lease = new DnsSdAdvertisementLease(backend);

        // Do not signal success on a stale post-await edge; ownership is released.
        if (token.IsCancellationRequested)
        {
            await lease.DisposeAsync();
            token.ThrowIfCancellationRequested();
        }
        return lease;
    }

    /// <summary>
    /// The lock and ??= make concurrent or repeated disposals share one StopAsync task, so
    /// unregistration starts at most once.
    /// </summary>
    public ValueTask DisposeAsync() { lock (_gate) return new(_stop ??= StopAsync()); }

    async Task StopAsync()
    {
        var finished = new TaskCompletionSource<Exception?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _backend.BeginUnregister(error => finished.TrySetResult(error));
        var error = await finished.Task;
        // An unregister error is rethrown to each awaiter of the shared stop task.
        if (error is not null) throw error;
        _backend.Release();
    }
}
