/*
 * Outcome of a signing-step check: Ready and AlreadySaved count as allowed, AlreadySaved marks a
 * retry, and UnsupportedCapability names the capability required.
 */
namespace LANBEVIA.Core.Services;

public sealed record SigningStepDecision(
    SigningStepStatus Status,
    Guid FieldId = default,
    IReadOnlyList<Guid>? BlockedByFieldIds = null)
{
    public bool IsAllowed => Status is SigningStepStatus.Ready or SigningStepStatus.AlreadySaved;
    public bool IsRetry => Status == SigningStepStatus.AlreadySaved;
    public string RequiredCapability => Status == SigningStepStatus.UnsupportedCapability ? "signing-step-roles-v1" : "";
}
