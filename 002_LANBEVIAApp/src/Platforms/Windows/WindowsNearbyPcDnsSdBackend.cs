/*
 * Wraps a DNS-SD advertisement on Windows around one native service descriptor, which the
 * constructor builds from a NearbyPcAdvertisement and Description reads back. Each register,
 * unregister or cancel runs as a NativeOperation. Its unmanaged request, cancel buffer and
 * GCHandle stay alive while native calls or completion callbacks can still reach it. All shared
 * state sits behind _gate, and counters on each operation decide when RetireUnderLock may dispose
 * it. The descriptor is freed only after Release, and only once no operation remains.
 */
using LANBEVIA.App.Services;
using System.Collections.Concurrent;
using System.Net;
using System.Runtime.InteropServices;

namespace LANBEVIA.App.Platforms.Windows;

public sealed partial class WindowsNearbyPcDnsSdBackend : IDnsSdAdvertisementBackend
{
    /// <summary>
    /// Mirrors the native service record field by field. Description reads it with PtrToStructure,
    /// so field order and types must match what dnsapi returns.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceInstance
    {
        public nint InstanceName;
        public nint HostName;
        public nint Ipv4;
        public nint Ipv6;
        public ushort Port;
        public ushort Priority;
        public ushort Weight;
        public uint PropertyCount;
        public nint Keys;
        public nint Values;
        public uint InterfaceIndex;
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void CompletionCallback(uint status, nint context, nint instance);

    private const uint RequestPending = 9506;

    /// <summary>
    /// Held for the backend's lifetime because native code gets only a raw function pointer to this
    /// delegate, and a collected delegate would leave late callbacks pointing at freed code.
    /// </summary>
    private readonly CompletionCallback _callback;
    private readonly uint _interfaceIndex;
    private readonly Func<nint, nint, uint> _register;
    private readonly Func<nint, nint, uint> _unregister;
    private readonly Func<nint, uint> _cancelRegister;
    private readonly object _gate = new();
    private readonly HashSet<NativeOperation> _operations = [];
    private nint _instance;
    private GCHandle _owner;
    /// <summary>
    /// The operation not yet acknowledged by a callback. Release refuses to run while it is set.
    /// </summary>
    private NativeOperation? _pending;
    private bool _registered;
    private bool _released;

    [DllImport("dnsapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint DnsServiceConstructInstance(
        string serviceName,
        string hostName,
        nint ipv4,
        nint ipv6,
        ushort port,
        ushort priority,
        ushort weight,
        uint count,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr, SizeParamIndex = 7)] string[] keys,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr, SizeParamIndex = 7)] string[] values);

    [DllImport("dnsapi.dll")]
    private static extern void DnsServiceFreeInstance(nint instance);

    [DllImport("dnsapi.dll")]
    private static extern uint DnsServiceRegister(nint request, nint cancel);

    [DllImport("dnsapi.dll")]
    private static extern uint DnsServiceDeRegister(nint request, nint cancel);

    [DllImport("dnsapi.dll")]
    private static extern uint DnsServiceRegisterCancel(nint cancel);

    public WindowsNearbyPcDnsSdBackend(NearbyPcAdvertisement advertisement, IPAddress address, string hostName, uint interfaceIndex = 0)
        : this(advertisement, address, hostName, interfaceIndex, DnsServiceRegister, DnsServiceDeRegister, DnsServiceRegisterCancel)
    {
    }

    internal WindowsNearbyPcDnsSdBackend(NearbyPcAdvertisement advertisement, IPAddress address, string hostName, uint interfaceIndex,
        Func<nint, nint, uint> register, Func<nint, nint, uint> unregister, Func<nint, uint> cancelRegister)
    {
        var record = advertisement.ToRecord(address);
        // Host names must end in ".local", stay within 253 characters and use only ASCII letters,
        // digits and hyphens in non-empty labels of at most 63. "pc-1.local" passes, while
        // "pc_1.local" (underscore) and "pc.local." (no ".local" ending) throw.
        if (hostName.Length > 253 || !hostName.EndsWith(".local", StringComparison.OrdinalIgnoreCase) || hostName.Split('.').Any(label =>
                label.Length > 63 || label.Length == 0 || label.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-')))
        {
            throw new ArgumentException("A local DNS host name is required.");
        }
        _callback = Complete;
        _interfaceIndex = interfaceIndex;
        _register = register;
        _unregister = unregister;
        _cancelRegister = cancelRegister;
        // The address bytes go into an unmanaged buffer passed as the IPv4 or IPv6 pointer by
        // family, so a 4-byte IPv4 address fills only the IPv4 slot. The finally frees the buffer
        // either way.
        var bytes = address.GetAddressBytes();
        var addresses = Marshal.AllocHGlobal(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, addresses, bytes.Length);
            var keys = record.Attributes.Keys.ToArray();
            // Values are decoded as UTF-8 text because the native call takes strings; Description
            // re-encodes them with UTF-8.
            var values = keys.Select(key => System.Text.Encoding.UTF8.GetString(record.Attributes[key])).ToArray();
            // The full instance name appends "._garrilin._tcp.local." and Description strips exactly
            // that suffix again, so both must change together.
            _instance = DnsServiceConstructInstance(record.Instance + "._garrilin._tcp.local.", hostName,
                address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? addresses : 0,
                address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? addresses : 0,
                (ushort)record.Port, 0, 0, (uint)keys.Length, keys, values);
            if (_instance == 0) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        }
        catch
        {
            // Nothing is pending or registered yet, and _instance is still 0 on every path into
            // this catch, so Release only marks the backend released.
            Release();
            throw;
        }
        finally
        {
            Marshal.FreeHGlobal(addresses);
        }
    }

    public DnsSdServiceRecord Description
    {
        get
        {
            lock (_gate)
            {
                if (_released || _instance == 0)
                    throw new ObjectDisposedException(nameof(WindowsNearbyPcDnsSdBackend));
                var value = Marshal.PtrToStructure<ServiceInstance>(_instance);
                var instance = Marshal.PtrToStringUni(value.InstanceName)!;
                var attributes = new Dictionary<string, byte[]>(StringComparer.Ordinal);
                // Keys and Values are parallel arrays of PropertyCount wide-string pointers, read
                // at offsets of i * nint.Size.
                for (var i = 0; i < value.PropertyCount; i++)
                    attributes.Add(Marshal.PtrToStringUni(Marshal.ReadIntPtr(value.Keys, i * nint.Size))!,
                        System.Text.Encoding.UTF8.GetBytes(Marshal.PtrToStringUni(Marshal.ReadIntPtr(value.Values, i * nint.Size))!));
                var addresses = new List<IPAddress>();
                if (value.Ipv4 != 0)
                {
                    var bytes = new byte[4];
                    Marshal.Copy(value.Ipv4, bytes, 0, bytes.Length);
                    addresses.Add(new IPAddress(bytes));
                }
                if (value.Ipv6 != 0)
                {
                    var bytes = new byte[16];
                    Marshal.Copy(value.Ipv6, bytes, 0, bytes.Length);
                    addresses.Add(new IPAddress(bytes));
                }
                return new DnsSdServiceRecord(
                    instance[..^"._garrilin._tcp.local.".Length],
                    "_garrilin._tcp.",
                    addresses,
                    value.Port,
                    attributes);
            }
        }
    }

    public void BeginRegister(Action<Exception?> completed) => Begin(completed, unregister: false);
    public void BeginUnregister(Action<Exception?> completed) => Begin(completed, unregister: true);

    /// <summary>
    /// Only a pending register is marked; a pending unregister or no pending operation makes this a
    /// no-op. The flag is set under the lock, and the native cancel runs outside it.
    /// </summary>
    public void CancelPendingRegister()
    {
        NativeOperation? operation;
        lock (_gate)
        {
            if (_pending is null || _pending.Unregister) return;
            operation = _pending;
            operation.CancelRequested = true;
        }
        TryCancel(operation);
    }

    private void TryCancel(NativeOperation operation)
    {
        lock (_gate)
        {
            // Cancels at most once, and only while the operation is still pending and
            // BeginReturned is set. Otherwise CancelRequested just stays set.
            if (!ReferenceEquals(_pending, operation) || !operation.BeginReturned || !operation.CancelRequested || operation.Cancelling) return;
            operation.Cancelling = true;
            // Counting the cancel as a native call keeps RetireUnderLock from freeing the cancel
            // buffer while _cancelRegister uses it. EndNativeCall undoes the count even if the
            // call throws.
            operation.NativeCalls++;
        }
        try { _cancelRegister(operation.Cancel); } finally { EndNativeCall(operation); }
    }

    private void Complete(uint status, nint context, nint instance)
    {
        CompleteOperation((NativeOperation)GCHandle.FromIntPtr(context).Target!, status, instance);
    }

    private void CompleteOperation(NativeOperation operation, uint status, nint instance)
    {
        Action<Exception?>? completed;
        bool freeCallbackInstance;
        lock (_gate)
        {
            operation.Callbacks++;
            // An instance pointer other than the backend's own descriptor is freed after the lock
            // is left. The backend's own descriptor is left to retirement.
            freeCallbackInstance = instance != 0 && instance != _instance;
            // Only the first callback is acknowledged. It takes the handler, clears _pending and,
            // on status 0, sets _registered true for a register or false for an unregister. Later
            // callbacks only do the bookkeeping.
            completed = operation.Acknowledged ? null : operation.Completed;
            if (!operation.Acknowledged)
            {
                operation.Acknowledged = true;
                operation.Completed = null;
                if (ReferenceEquals(_pending, operation)) _pending = null;
                if (status == 0) _registered = !operation.Unregister;
            }
        }
        try
        {
            if (freeCallbackInstance) DnsServiceFreeInstance(instance);
            completed?.Invoke(status == 0 ? null : new System.ComponentModel.Win32Exception((int)status));
        }
        finally
        {
            nint freeDescriptor;
            lock (_gate)
            {
                operation.Callbacks--;
                // If Release already ran and this was the last live operation, retirement hands
                // back the descriptor to free outside the lock.
                freeDescriptor = RetireUnderLock();
            }
            if (freeDescriptor != 0) DnsServiceFreeInstance(freeDescriptor);
        }
    }

    private void EndNativeCall(NativeOperation operation)
    {
        nint freeDescriptor;
        lock (_gate)
        {
            operation.NativeCalls--;
            freeDescriptor = RetireUnderLock();
        }
        if (freeDescriptor != 0) DnsServiceFreeInstance(freeDescriptor);
    }

    /// <summary>
    /// Caller must hold _gate. Disposes acknowledged operations with no native call or callback in
    /// flight. Once released with the set empty, it frees _owner and returns the descriptor,
    /// zeroing _instance so it is freed once; otherwise it returns 0. Example: if Release runs
    /// while an unregister callback is still executing, Callbacks is 1, so the operation is kept
    /// and 0 is returned. The callback's finally then retires it, once NativeCalls is zero too, and
    /// gets the descriptor.
    /// </summary>
    private nint RetireUnderLock()
    {
        foreach (var operation in _operations.ToArray())
        {
            if (!operation.Acknowledged || operation.NativeCalls != 0 || operation.Callbacks != 0)
                continue;
            _operations.Remove(operation);
            operation.Dispose();
        }
        if (!_released || _operations.Count != 0)
            return 0;
        if (_owner.IsAllocated) _owner.Free();
        var value = _instance;
        _instance = 0;
        return value;
    }

    public void Release()
    {
        nint value;
        lock (_gate)
        {
            // A successful unregister must complete before release. A second call finds _instance
            // at 0 and frees nothing.
            if (_pending is not null || _registered) throw new InvalidOperationException("Native callbacks/advertisement still own this descriptor.");
            _released = true;
            value = RetireUnderLock();
        }
        if (value != 0) DnsServiceFreeInstance(value);
    }

    private sealed class NativeOperation : IDisposable
    {
        public readonly WindowsNearbyPcDnsSdBackend Backend;
        public readonly bool Unregister;
        public readonly nint Request;
        public readonly nint Cancel;
        private GCHandle _owner;
        public Action<Exception?>? Completed;
        public int Callbacks;
        public bool BeginReturned;
        public bool CancelRequested;
        public bool Cancelling;
        public bool Acknowledged;
        /// <summary>
        /// Starting at 1 counts a new operation as having one native call in flight, so it isn't
        /// retired until EndNativeCall brings the count to zero.
        /// </summary>
        public int NativeCalls = 1;

        public NativeOperation(WindowsNearbyPcDnsSdBackend backend, Action<Exception?> completed, bool unregister, nint instance, uint interfaceIndex, CompletionCallback callback)
        {
            Backend = backend;
            Completed = completed;
            Unregister = unregister;
            try
            {
                Request = Marshal.AllocHGlobal(Marshal.SizeOf<RegisterRequest>());
                Cancel = Marshal.AllocHGlobal(nint.Size);
                Marshal.WriteIntPtr(Cancel, 0);
                _owner = GCHandle.Alloc(this);
                Marshal.StructureToPtr(new RegisterRequest
                {
                    Version = 1,
                    InterfaceIndex = interfaceIndex,
                    Instance = instance,
                    Callback = Marshal.GetFunctionPointerForDelegate(callback),
                    Context = GCHandle.ToIntPtr(_owner),
                    UnicastEnabled = 0
                }, Request, false);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            if (Request != 0) Marshal.FreeHGlobal(Request);
            if (Cancel != 0) Marshal.FreeHGlobal(Cancel);
            if (_owner.IsAllocated) _owner.Free();
        }
    }

    /// <summary>
    /// Written with StructureToPtr into the request buffer, with Credentials left at 0. Its default
    /// sequential layout must match what the native register call reads.
    /// </summary>
    private struct RegisterRequest
    {
        public uint Version;
        public uint InterfaceIndex;
        public nint Instance;
        public nint Callback;
        public nint Context;
        public nint Credentials;
        public int UnicastEnabled;
    }
}
