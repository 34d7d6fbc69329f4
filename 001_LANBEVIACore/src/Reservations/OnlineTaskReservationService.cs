/*
 * Grants, renews and releases time-limited per-device leases on a task key, using an optimistic
 * revision check against the store, and records each reviewed submission with a reason code.
 * TryAcquireAsync, RenewAsync and ReleaseAsync all funnel into ChangeAsync, which validates, reads
 * the current snapshot, takes a guarded clock reading and writes through compare-exchange. The
 * current time is derived from a wall-clock and monotonic anchor pair taken at construction. Once
 * a reading is judged unsafe, a shared flag stays set for the instance's lifetime and every later
 * SafeNow call returns null.
 */
namespace LANBEVIA.Core.Reservations;

public sealed class OnlineTaskReservationService
{
    private readonly ITaskReservationStore _store;
    private readonly TimeProvider _clock;
    private readonly bool _enabled;
    /// <summary>
    /// Captured together with _anchorTimestamp, so SafeNow can add elapsed monotonic time to this
    /// wall-clock instant.
    /// </summary>
    private readonly DateTimeOffset _anchorUtc;
    private readonly long _anchorTimestamp;
    private readonly object _clockGate = new();
    /// <summary>
    /// Guarded by _clockGate and never cleared once set.
    /// </summary>
    private bool _clockUnsafe;

    public OnlineTaskReservationService(ITaskReservationStore store, TimeProvider? clock = null, TaskReservationOptions? options = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _clock = clock ?? TimeProvider.System;
        // A null options value, or options not enabled, leaves reservations off.
        _enabled = options?.Enabled == true;
        _anchorUtc = _clock.GetUtcNow().ToUniversalTime();
        _anchorTimestamp = _clock.GetTimestamp();
    }

    public Task<TaskReservationSnapshot> GetAsync(TaskReservationKey key, TaskReservationActor actor, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        TaskReservationValidation.RequireActor(actor);
        TaskReservationValidation.Key(key);
        return _store.ReadAsync(key, token);
    }

    public Task<TaskReservationChangeResult> TryAcquireAsync(
        TaskReservationKey key, TaskReservationActor actor, long expectedRevision, TimeSpan lifetime, CancellationToken token = default)
        => ChangeAsync(key, actor, expectedRevision, lifetime, null, false, token);

    public Task<TaskReservationChangeResult> RenewAsync(
        TaskReservationKey key, TaskReservationActor actor, Guid leaseId, long expectedRevision, TimeSpan lifetime, CancellationToken token = default)
        => ChangeAsync(key, actor, expectedRevision, lifetime, leaseId, false, token);

    public Task<TaskReservationChangeResult> ReleaseAsync(
        TaskReservationKey key, TaskReservationActor actor, Guid leaseId, long expectedRevision, CancellationToken token = default)
        => ChangeAsync(key, actor, expectedRevision, null, leaseId, true, token);

    private async Task<TaskReservationChangeResult> ChangeAsync(
        TaskReservationKey key,
        TaskReservationActor actor,
        long expectedRevision,
        TimeSpan? lifetime,
        Guid? leaseId,
        bool release,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!TaskReservationValidation.Authenticated(actor))
            return new(TaskReservationDisposition.Unauthorized);

        TaskReservationValidation.Key(key);
        if (expectedRevision < 0) throw new ArgumentOutOfRangeException(nameof(expectedRevision));
        if (lifetime is { } duration) TaskReservationValidation.Lifetime(duration);
        // The disabled check follows argument validation, so bad input still throws even when
        // reservations are off.
        if (!_enabled) return new(TaskReservationDisposition.Disabled);

        TaskReservationSnapshot current = await _store.ReadAsync(key, token).ConfigureAwait(false);
        // Passing the store's observation time means a store time ahead of the derived clock marks
        // the clock unsafe.
        var now = SafeNow(current.ObservedAtUtc);
        if (now == null) return new(TaskReservationDisposition.ClockUnsafe);
        // The revision is checked before ownership, and the current snapshot is returned so the
        // caller can retry with the right revision.
        if (current.Revision != expectedRevision) return new(TaskReservationDisposition.StaleRevision, current);

        TaskReservationLease? next;
        // A lease id means renew or release, and it must match both the lease id and the owning
        // device. Release is allowed on an expired lease, but renew is not.
        if (leaseId is { } requested)
        {
            TaskReservationLease? lease = current.Lease;
            if (lease == null || lease.Id != requested || lease.OwnerDeviceId != actor.DeviceId)
                return new(TaskReservationDisposition.NotOwner, current);
            if (!release && lease.ExpiresAtUtc <= now) return new(TaskReservationDisposition.Expired, current);
        }
        else if (current.Lease is { } lease && lease.ExpiresAtUtc > now)
        {
            return new(TaskReservationDisposition.Occupied, current);
        }

        // Renew keeps the lease id but restarts the issue time at now. Only release passes a null
        // lifetime, and release never reaches the lifetime dereference.
        next = release ? null : new TaskReservationLease(
            leaseId ?? Guid.NewGuid(), actor.DeviceId, now.Value, now.Value.Add(lifetime!.Value));
        TaskReservationSnapshot? stored = await _store.CompareExchangeAsync(
            key, expectedRevision, next, now.Value, token).ConfigureAwait(false);
        // A null result means the revision moved between the read and the write, and that result
        // carries no snapshot.
        return stored == null
            ? new(TaskReservationDisposition.StaleRevision)
            : new(release ? TaskReservationDisposition.Released :
                leaseId == null ? TaskReservationDisposition.Acquired : TaskReservationDisposition.Renewed, stored);
    }

    public async Task<TaskReservationEvidence> ReviewAsync(
        TaskReservationKey key,
        TaskReservationActor actor,
        TaskReservationSubmission submission,
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        TaskReservationValidation.RequireActor(actor);
        TaskReservationValidation.Submission(submission);
        submission = submission with { Payload = submission.Payload.ToArray() };
        var reason = TaskReservationReviewReason.ReservationsDisabled;
        // The time is taken before validation so evidence has a timestamp even when disabled or
        // invalid. MinValue sets no lower bound from the store.
        DateTimeOffset? receivedAt = SafeNow(DateTimeOffset.MinValue);
        try
        {
            TaskReservationValidation.Key(key);
            if (_enabled)
            {
                TaskReservationSnapshot current = await _store.ReadAsync(key, token).ConfigureAwait(false);
                receivedAt = SafeNow(current.ObservedAtUtc);
                // The order decides precedence: clock, then offline capture, missing lease,
                // expiry, and finally any device, id or revision mismatch.
                reason = receivedAt == null ? TaskReservationReviewReason.ClockUnsafe :
                    submission.CapturedOffline ? TaskReservationReviewReason.OfflineSubmission :
                    current.Lease is not { } lease ? TaskReservationReviewReason.ReservationMissing :
                    lease.ExpiresAtUtc <= receivedAt.Value ? TaskReservationReviewReason.LeaseExpired :
                    lease.OwnerDeviceId != actor.DeviceId || lease.Id != submission.LeaseId ||
                    current.Revision != submission.LeaseRevision ? TaskReservationReviewReason.ClaimMismatch :
                    TaskReservationReviewReason.ReservationMatched;
            }
        }
        catch (ArgumentException)
        {
            // This also catches ArgumentOutOfRangeException, since it derives from
            // ArgumentException.
            reason = TaskReservationReviewReason.InvalidScope;
        }
        catch (Exception ex) when (ex is IOException or
            System.Text.Json.JsonException or System.Security.Cryptography.CryptographicException)
        {
            reason = TaskReservationReviewReason.StoreUnavailable;
        }
        // Evidence is retained whatever the reason. Exceptions of other types propagate and
        // nothing is retained.
        return await _store.RetainEvidenceAsync(key, actor, submission, reason, receivedAt, token).ConfigureAwait(false);
    }

    private DateTimeOffset? SafeNow(DateTimeOffset observedAtUtc)
    {
        lock (_clockGate)
        {
            if (_clockUnsafe) return null;
            try
            {
                TimeSpan elapsed = _clock.GetElapsedTime(_anchorTimestamp, _clock.GetTimestamp());
                DateTimeOffset now = _anchorUtc.Add(elapsed);
                // For example, with an anchor of 12:00:00 and 5 s elapsed, now is 12:00:05. A wall
                // reading of 12:00:08 differs by 3 s, which exceeds 2 s and sets the flag.
                if (now == DateTimeOffset.MinValue || elapsed < TimeSpan.Zero ||
                    (_clock.GetUtcNow().ToUniversalTime() - now).Duration() > TimeSpan.FromSeconds(2) ||
                    now < observedAtUtc || now > DateTimeOffset.MaxValue.AddMinutes(-15))
                    _clockUnsafe = true;
                return _clockUnsafe ? null : now;
            }
            catch (ArgumentOutOfRangeException)
            {
                // An overflow from Add or the elapsed computation also makes the clock permanently
                // unsafe.
                _clockUnsafe = true;
                return null;
            }
        }
    }
}
