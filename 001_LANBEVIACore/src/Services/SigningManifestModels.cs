/*
 * Declares status enums for local signing files, recurring task stages, the date basis for
 * searching signed documents, and signing step checks. In each, the first member, such as Ready or
 * Planned, is 0 and therefore the default value.
 */
namespace LANBEVIA.Core.Services;

public enum LocalSigningStatus
{
    Ready,
    MissingWorkingCopy,
    MissingOriginal,
    MissingSignedCopy,
    InvalidPdf,
    InvalidOriginalPdf,
    MissingPage,
    SignedHashMismatch,
    FileUnavailable,
    FilesChanged,
    Indeterminate
}

public enum RecurringTaskStage
{
    Planned,
    Due,
    Overdue,
    PartiallyCompleted,
    WaitingForPc,
    ReceivedByPc,
    NeedsReview,
    Missed,
    Closed,
    Exception,
    BiologicalEvidenceRequired
}

public enum SignedDocumentSearchDateBasis
{
    ActualSignedDate,
    ScheduledWorkdayForRecurring
}

/// <summary>
/// Ready and AlreadySaved are the first two members, 0 and 1; every later member takes the next
/// number in order.
/// </summary>
public enum SigningStepStatus
{
    Ready,
    AlreadySaved,
    UnknownRole,
    InvalidField,
    MissingPredecessor,
    DuplicatePredecessor,
    CyclicPredecessors,
    PredecessorNotConfirmed,
    DifferentNameRequired,
    ExistingEvidenceConflict,
    InvalidConfirmation,
    MissingRevision,
    StaleRevision,
    UnsupportedCapability,
    InvalidBinding,
    CrossRoleBinding,
    AttachmentReferenceInvalid
}
