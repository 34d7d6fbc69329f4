/*
 * Defines the immutable records that carry a reservation submission, the evidence recorded for it
 * and the result of a change, plus static guards that check their inputs. Each guard throws on bad
 * input and does not return a value, except the hash, device and authentication checks, which
 * return a boolean.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LANBEVIA.Core.Reservations;

public sealed record TaskReservationSubmission(
    Guid Id,
    byte[] Payload,
    bool CapturedOffline,
    Guid? LeaseId = null,
    long? LeaseRevision = null);

public sealed record TaskReservationEvidence(
    string EvidenceId,
    Guid SubmissionId,
    TaskReservationKey Key,
    string AuthenticatedDeviceId,
    string PayloadHash,
    bool CapturedOffline,
    Guid? LeaseId,
    long? LeaseRevision,
    TaskReservationReviewReason Reason,
    DateTimeOffset? ReceivedAtUtc)
{
    [System.Text.Json.Serialization.JsonIgnore]
    public bool NeedsReview => Reason is not TaskReservationReviewReason.ReservationMatched and not TaskReservationReviewReason.OfflineSubmission;
    [System.Text.Json.Serialization.JsonIgnore]
    public bool KeepLocalEvidence => true;
    [System.Text.Json.Serialization.JsonIgnore]
    public bool CompletesTask => false;
}

public sealed record TaskReservationChangeResult(
    TaskReservationDisposition Disposition,
    TaskReservationSnapshot? Snapshot = null);

internal static class TaskReservationValidation
{
    internal const int MaximumEvidenceBytes = 16 * 1024 * 1024;
    internal static readonly TimeSpan MinimumLifetime = TimeSpan.FromSeconds(5);
    internal static readonly TimeSpan MaximumLifetime = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Accepts exactly 64 hex characters in either case; null, 63 or 65 characters, or any non-hex
    /// character fails.
    /// </summary>
    internal static bool Hash(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);

    /// <summary>
    /// Rejects blank values, leading or trailing whitespace and control characters; the limit
    /// counts UTF-8 bytes, so 43 three-byte characters (129 bytes) fail even though the string has
    /// only 43 characters.
    /// </summary>
    internal static bool Device(string? value) => !string.IsNullOrWhiteSpace(value)
        && value == value.Trim()
        && Encoding.UTF8.GetByteCount(value) <= 128
        && !value.Any(char.IsControl);

    internal static void Key(TaskReservationKey key)
    {
        ArgumentNullException.ThrowIfNull(key);
        var day = key.Day.ToDateTime(TimeOnly.MinValue);
        // The ISO year and week must match the day itself: 2021-01-01 falls in ISO week 53 of
        // 2020, so IsoYear 2021 is rejected for that day.
        if (key.DocumentId == Guid.Empty || key.AreaId == Guid.Empty || key.SectorId <= 0
            || !Hash(key.TemplateRevision) || key.IsoYear != ISOWeek.GetYear(day)
            || key.IsoWeek != ISOWeek.GetWeekOfYear(day))
        {
            throw new ArgumentException("An exact document/sector/ISO-week/day/area/template-revision scope is required.", nameof(key));
        }
    }

    internal static void Lifetime(TimeSpan lifetime)
    {
        // Both bounds are inclusive, so exactly five seconds or exactly fifteen minutes passes.
        if (lifetime < MinimumLifetime || lifetime > MaximumLifetime)
            throw new ArgumentOutOfRangeException(nameof(lifetime), "Reservation lifetime must be between five seconds and fifteen minutes.");
    }

    internal static void Submission(TaskReservationSubmission? submission)
    {
        ArgumentNullException.ThrowIfNull(submission);
        // The payload must hold from 1 to 16,777,216 bytes, so an empty array is rejected the same
        // way as a null one.
        if (submission.Id == Guid.Empty || submission.Payload is null
            || submission.Payload.Length is <= 0 or > MaximumEvidenceBytes)
        {
            throw new ArgumentException("Bounded recoverable evidence and its submission identity are required.", nameof(submission));
        }
    }

    internal static bool Authenticated(TaskReservationActor? actor)
        => actor is { IsAuthenticated: true } && Device(actor.DeviceId);

    internal static void RequireActor(TaskReservationActor? actor)
    {
        // Failure is reported as an access error, not an argument error, so callers can tell the
        // two apart.
        if (!Authenticated(actor))
            throw new UnauthorizedAccessException("An authenticated device session is required.");
    }
}
