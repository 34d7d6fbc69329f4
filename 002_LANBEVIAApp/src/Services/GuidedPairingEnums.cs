namespace LANBEVIA.App.Services;

/// <summary>Where a guided pairing attempt stands; ChoosingPc is the starting stage.</summary>
public enum GuidedPairingStage
{
    ChoosingPc,
    Credentials,
    ReadingQr,
    Pairing,
    AwaitingApproval,
    ApprovalPending,
    SelectingDocument,
    CheckingReadiness,
    DocumentPending,
    Ready,
    Cancelling,
    Cancelled,
    DrainFailed,
    Failed
}

/// <summary>Why the last guided pairing step did not go on; None when nothing failed.</summary>
public enum GuidedPairingError
{
    None,
    InputRequired,
    IdentityMismatch,
    PcChangeRequired,
    DocumentIdentityMismatch,
    ApprovalRequired,
    ApprovalRejected,
    RateLimited,
    NetworkUnavailable,
    InvitationUnavailable,
    DrainFailed,
    DocumentUnavailable,
    DocumentNotReady,
    DocumentRejected,
    DocumentPending,
    ParentFailure
}

/// <summary>How the invitation credential is given: the typed code or the scanned QR text.</summary>
public enum GuidedPairingMethod
{
    Code,
    Qr
}

public enum GuidedPairingApprovalStatus
{
    Pending,
    WaitingForApproval,
    Approved,
    Rejected
}

/// <summary>
/// A scanner page that owns its own cancellation: Completion gives the scanned text (null when
/// closed without one) and CancelAndDrainAsync ends only once the camera has been let go.
/// </summary>
public interface IGuidedPairingQrScannerOwner
{
    Task<string?> Completion { get; }
    Task CancelAndDrainAsync();
}
