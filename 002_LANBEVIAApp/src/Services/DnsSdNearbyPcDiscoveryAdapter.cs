/*
 * Turns DNS-SD browse results into nearby-PC events. The adapter publishes a hint event for each
 * parsed record and a lost event for each removed instance. It runs until the browser reports an
 * error or the token is cancelled, and then disposes the session. DnsSdNearbyPcProtocol holds the
 * strict record checks that Parse applies before it yields one hint per usable address.
 * DnsSdResolutionQueue passes items one at a time through a resolver on a single background loop,
 * with a bounded buffer and a stop flag that silences callbacks once disposal begins.
 */
using System.Net.Sockets;

namespace LANBEVIA.App.Services;

public sealed class DnsSdNearbyPcDiscoveryAdapter : INearbyPcDiscoveryAdapter
{
    readonly IDnsSdBrowser _browser;
    public DnsSdNearbyPcDiscoveryAdapter(IDnsSdBrowser browser) => _browser = browser;
    public string Name => "DNS-SD";

    public async Task RunAsync(Action<NearbyPcEvent> publish, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var gate = new object();
        var open = true; // closed before the session is disposed, so late callbacks are dropped
        var failure = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // A callback racing the shutdown must never publish after cancellation.
        void Add(NearbyPcEvent value)
        {
            lock (gate) if (open && !token.IsCancellationRequested) publish(value);
        }

        var session = _browser.Start(
            record =>
            {
                foreach (var hint in DnsSdNearbyPcProtocol.Parse(record)) Add(new(hint));
            },
            instance => Add(new(LostInstance: instance)),
            error =>
            {
                // Cancellation supersedes a late shutdown fault.
                lock (gate) if (open && !token.IsCancellationRequested) failure.TrySetException(error);
            });

        // This only ends by throwing: OperationCanceledException when the token fires, or the
        // browser's error once failure is faulted.
        try { await failure.Task.WaitAsync(token); }
        finally
        {
            // Closing under the same lock as Add waits for any publish already in progress, so
            // none runs once disposal starts.
            lock (gate) open = false;
            try { await session.DisposeAsync(); }
            catch (Exception error)
            {
                // The disposal fault is wrapped, and because it is thrown from finally it replaces
                // any cancellation or browser error already in flight.
                throw new NearbyPcDiscoveryDrainException(
                    "DNS-SD session did not drain.", error);
            }
        }
    }
}
public static class DnsSdNearbyPcProtocol
{
    public const string ServiceType = "_garrilin._tcp.";
    static readonly System.Text.UTF8Encoding Utf8 = new(false, true);

    public static bool KnownAttribute(string key) =>
        new[] { "v", "fp", "id", "name", "app" }.Contains(key, StringComparer.OrdinalIgnoreCase);

    public static bool Fingerprint(string? value) =>
        value is { Length: 64 } && value.All(Uri.IsHexDigit);

    public static bool Clean(string? value, int maximumBytes) =>
        !string.IsNullOrWhiteSpace(value) && !value.Any(char.IsControl)
        && Utf8.GetByteCount(value) <= maximumBytes;

    public static bool Usable(System.Net.IPAddress address)
    {
        if (address.AddressFamily is not (AddressFamily.InterNetwork or
            AddressFamily.InterNetworkV6)) return false;
        if (address.Equals(System.Net.IPAddress.Any) || address.Equals(System.Net.IPAddress.IPv6Any)
            || address.Equals(System.Net.IPAddress.Broadcast) || address.IsIPv6Multicast) return false;
        return address.AddressFamily is not AddressFamily.InterNetwork || address.GetAddressBytes()[0] < 224;
    }

    /// <summary>
    /// Hints from one resolved record: version "1" and every known TXT key present, once, as strict
    /// UTF-8, a valid advertisement, one hint per usable address. Anything else yields none.
    /// </summary>
    public static IReadOnlyList<NearbyPcHint> Parse(DnsSdServiceRecord record)
    {
        if (record?.Attributes is null || record.Addresses is null ||
            !string.Equals(record.ServiceType, ServiceType, StringComparison.OrdinalIgnoreCase) ||
            !Clean(record.Instance, 255)) return [];
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var (key, value) in record.Attributes)
                if (KnownAttribute(key) && (value is null || !values.TryAdd(key, Utf8.GetString(value)))) return [];
        }
        catch (ArgumentException) { return []; }
        if (values.Count != 5 || values["v"] != "1") return [];
        NearbyPcAdvertisement advertisement;
        try { advertisement = NearbyPcAdvertisement.Create(values["id"], values["name"], values["fp"], values["app"], record.Port); }
        catch (ArgumentException) { return []; }
        // Distinct drops repeated addresses, so each endpoint yields one hint.
        return record.Addresses.Where(address => address is not null && Usable(address)).Distinct()
            .Select(address => new NearbyPcHint(Endpoint(address, advertisement.Port), advertisement.DisplayName,
                advertisement.CertificateFingerprint, advertisement.HubId, advertisement.AppVersion, record.Instance, NearbyPcSource.DnsSd))
            .ToArray();
    }

    public static string Endpoint(System.Net.IPAddress address, int port) =>
        address.AddressFamily is AddressFamily.InterNetworkV6 ? $"[{address}]:{port}" : $"{address}:{port}";
}
/// <summary>Bounded, single-reader FIFO around a potentially blocking resolver.</summary>
public sealed class DnsSdResolutionQueue<T> : IAsyncDisposable
{
    /// <summary>
    /// With capacity 64, TryWrite returns false instead of waiting when the buffer is full, so
    /// Enqueue drops the item.
    /// </summary>
    readonly System.Threading.Channels.Channel<T> _pending =
        System.Threading.Channels.Channel.CreateBounded<T>(new System.Threading.Channels.BoundedChannelOptions(64)
        { SingleReader = true, FullMode = System.Threading.Channels.BoundedChannelFullMode.Wait });
    readonly Task _worker;
    int _stopping;

    public DnsSdResolutionQueue(Func<T, Task<DnsSdServiceRecord?>> resolve, Action<T, DnsSdServiceRecord> found,
        Action<Exception> failed)
    {
        // The loop starts in the constructor and ends when the writer is completed and drained, or
        // when the stop flag is seen.
        _worker = LoopAsync();
        async Task LoopAsync()
        {
            await foreach (var service in _pending.Reader.ReadAllAsync())
            {
                if (Volatile.Read(ref _stopping) is not 0) break;
                try
                {
                    // The flag is checked again after the await, so a result that arrives during
                    // disposal is discarded instead of reported.
                    if (await resolve(service) is { } resolved && Volatile.Read(ref _stopping) is 0)
                        found(service, resolved);
                }
                catch (Exception error)
                {
                    if (Volatile.Read(ref _stopping) is 0) failed(error);
                }
            }
        }
    }

    public bool Enqueue(T service) => Volatile.Read(ref _stopping) is 0
        && _pending.Writer.TryWrite(service);
    public async ValueTask DisposeAsync()
    {
        // The flag is set before the writer is completed, so buffered items are skipped rather
        // than resolved. Awaiting the worker then waits for any resolve already in progress.
        Interlocked.Exchange(ref _stopping, 1);
        _pending.Writer.TryComplete();
        await _worker;
    }
}
