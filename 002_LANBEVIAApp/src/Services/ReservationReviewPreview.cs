/*
 * Immutable record carrying a reservation's evidence, submission and signing details for review,
 * plus a derived approval flag.
 */
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Reservations;

namespace LANBEVIA.App.Services;

public sealed record ReservationReviewPreview(
    TaskReservationEvidence Evidence,
    RecurringTaskSubmission Submission,
    string DocumentName,
    SigningStepRole? Role,
    bool AlreadyCaptured,
    string? BlockReason = null,
    bool HasSavedOutput = false,
    SignatureAreaKind? Kind = null)
{
    /// <summary>
    /// Approval requires no block reason and no saved output; a null BlockReason with saved output
    /// still yields false.
    /// </summary>
    public bool CanApprove => BlockReason is null && !HasSavedOutput;
}
