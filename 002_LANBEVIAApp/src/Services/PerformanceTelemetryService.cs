/*
 * Times operations and keeps the latest 80 results. These are loaded lazily as JSON from a
 * key-value store and written back at most once every five seconds. Measure returns a disposable
 * whose Dispose records the elapsed time. Record cleans the name and trims the list under a lock,
 * and ReadRecent and Summarize read that same in-memory list. Store and parse failures are
 * swallowed so timing never breaks the measured work.
 */
using System.Diagnostics;
using System.Text.Json;

namespace LANBEVIA.App.Services;

public interface IPerformanceTelemetryStore
{
    string Get(string key);
    void Set(string key, string value);
}

/// <summary>Preferences-backed store for telemetry.</summary>
public sealed class PreferencesTelemetryStore : IPerformanceTelemetryStore
{
    /// <summary>
    /// When nothing is saved this returns an empty JSON array, which EnsureLoaded parses as no
    /// entries.
    /// </summary>
    public string Get(string key) => Preferences.Default.Get(key, "[]");
    public void Set(string key, string value) => Preferences.Default.Set(key, value);
}

/// <summary>Local, bounded operation timing.</summary>
public sealed class PerformanceTelemetryService
{
    private const string PreferenceKey = "garrilin.performance.telemetry";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly IPerformanceTelemetryStore _store;
    private List<PerformanceTelemetryEntry>? _entries;
    private readonly object _gate = new();
    /// <summary>
    /// Starting at MinValue makes the first Record of a session persist immediately.
    /// </summary>
    private DateTimeOffset _lastPersistedAt = DateTimeOffset.MinValue;

    public PerformanceTelemetryService() : this(new PreferencesTelemetryStore()) { }
    public PerformanceTelemetryService(IPerformanceTelemetryStore store) => _store = store;

    public IDisposable Measure(string operation)
        => new Measurement(this, string.IsNullOrWhiteSpace(operation) ? "Operation" : operation.Trim());

    public IReadOnlyList<PerformanceTelemetryEntry> ReadRecent(int count = 25)
    {
        lock (_gate)
        {
            EnsureLoaded();
            // The count is clamped to 1 through 100, though at most 80 entries are kept.
            return _entries!.OrderByDescending(entry => entry.EndedAt).Take(Math.Clamp(count, 1, 100)).ToArray();
        }
    }

    public void Record(string operation, TimeSpan duration)
    {
        // Negative durations are dropped. Names lose control characters and are cut to 80
        // characters before trimming.
        if (duration < TimeSpan.Zero) return;
        operation = string.IsNullOrWhiteSpace(operation)
            ? "Operation"
            : new string(operation.Where(character => !char.IsControl(character)).Take(80).ToArray()).Trim();

        lock (_gate)
        {
            EnsureLoaded();
            _entries!.Add(new(operation, Math.Round(duration.TotalMilliseconds, 1), DateTimeOffset.Now));
            // Keep all in-session measurements for an immediate diagnostics screen, but
            // persist at most once every five seconds so large batches do not rewrite JSON per file.
            _entries = _entries.OrderByDescending(entry => entry.EndedAt).Take(80).ToList();
            // Entries recorded within five seconds of the last save stay only in memory. Only a
            // later Record made after that window writes them.
            var now = DateTimeOffset.UtcNow;
            if (now - _lastPersistedAt < TimeSpan.FromSeconds(5)) return;
            try
            {
                PersistLocked(now);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // Diagnostics are best-effort and must never turn a successful operation into a failure.
            }
        }
    }

    public IReadOnlyList<PerformanceOperationSummary> Summarize()
        => ReadRecent(80)
            .GroupBy(entry => entry.Operation)
            .Select(group =>
            {
                // Durations are sorted so the 95th percentile is a nearest-rank pick. With 10
                // values, ceil(9.5) - 1 = 9 selects the largest, and with 1 value the index is 0.
                // Groups are never empty, so the index is never negative.
                var values = group.Select(entry => entry.DurationMilliseconds).Order().ToArray();
                return new PerformanceOperationSummary(
                    group.Key,
                    values.Length,
                    values.Average(),
                    values[(int)Math.Ceiling(values.Length * 0.95) - 1]);
            })
            .OrderByDescending(item => item.P95Milliseconds)
            .ToArray();

    private void EnsureLoaded()
    {
        if (_entries is not null) return;
        try
        {
            // Missing, unreadable or malformed stored JSON starts an empty list rather than
            // failing.
            var entries = JsonSerializer.Deserialize<IReadOnlyList<PerformanceTelemetryEntry>>(_store.Get(PreferenceKey), JsonOptions);
            _entries = (entries ?? Array.Empty<PerformanceTelemetryEntry>()).OrderByDescending(entry => entry.EndedAt).Take(80).ToList();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _entries = new();
        }
    }

    private void PersistLocked(DateTimeOffset now)
    {
        _store.Set(PreferenceKey, JsonSerializer.Serialize(_entries!, JsonOptions));
        // Only a successful save moves the throttle window. A throwing Set leaves _lastPersistedAt
        // unchanged, so the next Record retries.
        _lastPersistedAt = now;
    }

    private sealed class Measurement(PerformanceTelemetryService owner, string operation) : IDisposable
    {
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
        private bool _disposed;

        public void Dispose()
        {
            // Repeated Dispose calls record the measurement only once.
            if (_disposed) return;
            _disposed = true;
            _stopwatch.Stop();
            owner.Record(operation, _stopwatch.Elapsed);
        }
    }
}

public sealed record PerformanceTelemetryEntry(
    string Operation,
    double DurationMilliseconds,
    DateTimeOffset EndedAt);

public sealed record PerformanceOperationSummary(
    string Operation,
    int Count,
    double AverageMilliseconds,
    double P95Milliseconds);
