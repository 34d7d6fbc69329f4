using System.Runtime.InteropServices;

namespace LANBEVIA.App.Platforms.Windows;

public sealed partial class WindowsNearbyPcDnsSdBackend
{
    /// <summary>
    /// Starts one native register or deregister. A pending begin completes through the native
    /// callback; any other status completes the operation here. A begin that throws leaves nothing
    /// pending, so the caller may release the backend.
    /// </summary>
    private void Begin(Action<Exception?> completed, bool unregister)
    {
        ArgumentNullException.ThrowIfNull(completed);
        NativeOperation operation;
        lock (_gate)
        {
            if (_released || _instance == 0) throw new ObjectDisposedException(nameof(WindowsNearbyPcDnsSdBackend));
            if (_pending is not null) throw new InvalidOperationException("Another native DNS-SD operation is still pending.");
            // The backend, and with it the callback delegate, stays reachable while native code
            // may still call back; RetireUnderLock frees the handle after release.
            if (!_owner.IsAllocated) _owner = GCHandle.Alloc(this);
            operation = new NativeOperation(this, completed, unregister, _instance, _interfaceIndex, _callback);
            _operations.Add(operation);
            _pending = operation;
        }
        uint status;
        try
        {
            status = (unregister ? _unregister : _register)(operation.Request, operation.Cancel);
        }
        catch
        {
            lock (_gate)
            {
                operation.Acknowledged = true;
                operation.Completed = null;
                if (ReferenceEquals(_pending, operation)) _pending = null;
            }
            EndNativeCall(operation);
            throw;
        }
        if (status == RequestPending)
        {
            lock (_gate) operation.BeginReturned = true;
            // A cancel asked for while the begin call was running is sent now.
            TryCancel(operation);
        }
        else
        {
            // No callback follows a begin that did not go pending.
            CompleteOperation(operation, status, 0);
        }
        EndNativeCall(operation);
    }
}
