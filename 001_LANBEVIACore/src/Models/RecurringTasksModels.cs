/*
 * Immutable records that describe a weekly recurring-task output: the saved or backed-up week
 * (hash, revision, included submissions), the receipts issued per submission, and the
 * acknowledgement that bundles them. Receipt and week-output identifiers are computed from their
 * fields through RecurringTaskPolicy.StableId, not stored.
 */
using System;
using System.Collections.Generic;
using LANBEVIA.Core.Services;

namespace LANBEVIA.Core.Models
{
    public sealed record RecurringSavedWeekProof(
        RecurringWeekKey Key,
        string Hash,
        long Revision,
        IReadOnlyList<Guid> IncludedSubmissionIds);

    public sealed record RecurringWeekBackupProof(
        RecurringWeekKey Key,
        string Hash,
        long Revision,
        DateTimeOffset VerifiedAt);

    /// <summary>
    /// Reports the admission disposition of a single submission together with the proof of the week
    /// it landed in and its receipts.
    /// </summary>
    public sealed record RecurringDeliveryAcknowledgement(
        Guid SubmissionId,
        Guid OccurrenceId,
        RecurringAdmissionDisposition Disposition,
        RecurringSavedWeekProof SavedWeek,
        IReadOnlyList<RecurringSubmissionReceipt> Receipts);

    public sealed record RecurringSubmissionReceipt(
        Guid SubmissionId,
        Guid OccurrenceId,
        string OutputHash,
        long OutputRevision,
        DateTimeOffset SavedAt)
    {
        // Inhalts-adressierte Identität aus Einreichung, Revision und Hash.
        public Guid Id => RecurringTaskPolicy.StableId(FormattableString.Invariant($"receipt|{SubmissionId:D}|{OutputRevision}|{OutputHash}"));
    }

    public sealed record RecurringWeekOutput(
        RecurringWeekKey Key,
        string Path,
        string Hash,
        long Revision,
        IReadOnlyList<Guid> IncludedSubmissionIds)
    {
        /// <summary>
        /// Defaults to an empty array when not set through an initializer.
        /// </summary>
        public IReadOnlyList<RecurringSupersededOutput> SupersededOutputs { get; init; } =
            Array.Empty<RecurringSupersededOutput>();

        /// <summary>
        /// Built only from key fields, so each path, hash and revision of the same week yields one
        /// Id; Invariant keeps the numbers culture-independent.
        /// </summary>
        public Guid Id => RecurringTaskPolicy.StableId(FormattableString.Invariant(
            $"week-output|{Key.SeriesId:D}|{Key.TemplateRevision}|{Key.DepartmentId}|{Key.IsoYear}|{Key.IsoWeek}"));
    }
}
