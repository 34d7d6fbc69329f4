using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using LANBEVIA.Core;
#if WINDOWS
using Windows.Devices.Enumeration;
#endif

namespace LANBEVIA.App.Services;

/// <summary>A DNS-SD service record; TXT values are opaque bytes per RFC 6763.</summary>
public sealed record DnsSdServiceRecord(
    string Instance,
    string ServiceType,
    IReadOnlyList<IPAddress> Addresses,
    int Port,
    IReadOnlyDictionary<string, byte[]> Attributes);

public sealed class NearbyPcDiscoveryService
{
    private readonly INearbyPcDiscoveryAdapter[] _adapters;
    public NearbyPcDiscoveryService(params INearbyPcDiscoveryAdapter[] adapters) => _adapters = adapters;

    public async Task<NearbyPcScanResult> ScanAsync(TimeSpan duration, Action<NearbyPcScanResult>? updated = null, CancellationToken token = default)
    {
        if (duration <= TimeSpan.Zero || duration > TimeSpan.FromMinutes(1) || _adapters.Length == 0) throw new ArgumentException("A bounded discovery window and at least one adapter are required.");
        token.ThrowIfCancellationRequested();
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(duration);

        var hints = new Dictionary<string, NearbyPcHint>(StringComparer.Ordinal);
        var failures = new List<string>();
        var drainFailures = new List<Exception>(); var gate = new object();
        var open = true;
        void Apply(NearbyPcEvent value)
        {
            lock (gate)
            {
                if (!open || deadline.IsCancellationRequested) return;
                if (value.LostInstance is { } lost)
                    foreach (var hint in hints.Where(p => p.Value.Source == NearbyPcSource.DnsSd && p.Value.ServiceInstance.Equals(lost, StringComparison.OrdinalIgnoreCase)).ToArray())
                        hints.Remove(hint.Key);
                if (value.Hint is { } h)
                {
                    var key = $"{h.Source}|{h.Endpoint}|{h.AdvertisedCertificateFingerprint}|{h.AdvertisedHubId}";
                    if (hints.ContainsKey(key) || hints.Count < 128) hints[key] = h;
                }
                updated?.Invoke(Snapshot());
            }
        }

        NearbyPcScanResult Snapshot()
        {
            var selected = new List<NearbyPcHint>();
            // Keep one row per endpoint and fingerprint, preferring DNS-SD hints.
            foreach (var hint in hints.Values.OrderByDescending(h => h.Source == NearbyPcSource.DnsSd))
                if (!selected.Any(existing => existing.Endpoint == hint.Endpoint &&
                    existing.AdvertisedCertificateFingerprint == hint.AdvertisedCertificateFingerprint &&
                    (existing.AdvertisedHubId == hint.AdvertisedHubId || hint.AdvertisedHubId is "" || existing.AdvertisedHubId is "")))
                    selected.Add(hint);
            return new([.. selected.OrderBy(h => h.DisplayName, StringComparer.OrdinalIgnoreCase).ThenBy(h => h.Endpoint, StringComparer.Ordinal)], failures.ToArray());
        }

        async Task Run(INearbyPcDiscoveryAdapter adapter)
        {
            try { await adapter.RunAsync(Apply, deadline.Token); }
            catch (OperationCanceledException) when (deadline.IsCancellationRequested) { }
            catch (NearbyPcDiscoveryDrainException ex) { lock (gate) drainFailures.Add(ex); }
            catch (Exception ex) { lock (gate) { failures.Add(adapter.Name + ": " + ex.GetType().Name); if (!deadline.IsCancellationRequested) updated?.Invoke(Snapshot()); } }
        }
        try { await Task.WhenAll(_adapters.Select(Run)); } finally { lock (gate) open = false; }
        if (drainFailures.Count > 0) throw new NearbyPcDiscoveryDrainException("Native discovery cleanup was not acknowledged.", new AggregateException(drainFailures));
        token.ThrowIfCancellationRequested();
        lock (gate) return Snapshot();
    }
}
