namespace LANBEVIA.App.Services;

/// <summary>Windows approval of an invitation pairing; the value is part of the status MAC.</summary>
public enum LanInvitationApprovalState
{
    Pending,
    Approved
}

/// <summary>Outcome carried by every invitation response; None means the command succeeded.</summary>
public enum LanInvitationError
{
    None,
    Unavailable,
    RateLimited,
    InvalidFrame,
    Rejected
}
