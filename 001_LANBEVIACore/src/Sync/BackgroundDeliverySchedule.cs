/*
 * Defines the two fixed background jobs: a periodic one every 15 minutes and an immediate
 * one-shot. Each has its own job id and a one-minute retry backoff. Matches tells whether a
 * registered job's settings agree with one of these schedules.
 */
namespace LANBEVIA.Core.Sync;

/// <summary>
/// Platform-independent schedule fixed by the release design.
/// </summary>
public sealed record BackgroundDeliverySchedule
{
    public static BackgroundDeliverySchedule Periodic { get; } = new(
        jobId: 54_733,
        interval: TimeSpan.FromMinutes(15));

    public static BackgroundDeliverySchedule Immediate { get; } = new(
        jobId: 54_734,
        interval: null);

    private BackgroundDeliverySchedule(int jobId, TimeSpan? interval)
    {
        JobId = jobId;
        PeriodicInterval = interval;
    }

    public int JobId { get; }

    public TimeSpan? PeriodicInterval { get; }

    public TimeSpan RetryBackoff => TimeSpan.FromMinutes(1);

    public bool Matches(
        bool persisted,
        bool periodic,
        long intervalMillis,
        long backoffMillis,
        bool exponentialBackoff,
        bool requiresNetwork)
    {
        // For Periodic, the interval must be 900000 ms; for Immediate, periodic must be false and
        // the interval is ignored. Both need a backoff of 60000 ms.
        return persisted &&
            requiresNetwork &&
            exponentialBackoff &&
            periodic == PeriodicInterval.HasValue &&
            (!periodic || intervalMillis == (long)PeriodicInterval!.Value.TotalMilliseconds) &&
            backoffMillis == (long)RetryBackoff.TotalMilliseconds;
    }
}
