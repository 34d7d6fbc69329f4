/*
 * Collects timing samples per editor operation and reports a nearest-rank 95th-percentile time for
 * each against a fixed budget in milliseconds.
 */
namespace LANBEVIA.Core.Services;

public sealed record EditorPerformanceResult(
    string Operation,
    int Samples,
    double P95Milliseconds,
    double BudgetMilliseconds)
{
    public bool Passed => Samples > 0 && P95Milliseconds <= BudgetMilliseconds;
}

public sealed class EditorPerformanceMonitor
{
    private readonly Dictionary<string, Queue<double>> _samples = new();

    public void Record(string operation, TimeSpan duration)
    {
        if (duration < TimeSpan.Zero)
        {
            return;
        }
        if (!_samples.TryGetValue(operation, out Queue<double>? samples))
        {
            _samples[operation] = samples = new Queue<double>();
        }
        samples.Enqueue(duration.TotalMilliseconds);
        // Only the newest 512 samples per operation are kept, so older timings drop out of the
        // report.
        while (samples.Count > 512)
        {
            samples.Dequeue();
        }
    }

    public IReadOnlyList<EditorPerformanceResult> Report()
    {
        return _samples
            .Select(pair =>
            {
                double[] values = pair.Value.Order().ToArray();
                // Nearest-rank index: with 20 samples this is ceil(19) - 1 = 18, the 19th smallest
                // value; with 1 sample it is 0.
                int rank = (int)Math.Ceiling(values.Length * 0.95) - 1;
                // "Pointer move" has a 16 ms budget, "Warnings" has 250 ms, and every other
                // operation has 100 ms.
                int budget = pair.Key == "Pointer move"
                    ? 16
                    : pair.Key == "Warnings" ? 250 : 100;
                return new EditorPerformanceResult(
                    pair.Key,
                    values.Length,
                    values[rank],
                    budget);
            })
            .OrderBy(result => result.Operation)
            .ToArray();
    }
}
