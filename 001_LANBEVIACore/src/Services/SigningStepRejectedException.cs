/*
 * Exception for a rejected signing step, carrying the decision with its English description as
 * message.
 */
namespace LANBEVIA.Core.Services;

public sealed class SigningStepRejectedException : InvalidOperationException
{
    public SigningStepRejectedException(SigningStepDecision decision)
        : base(SigningStepText.Describe(decision, "en")) => Decision = decision;

    public SigningStepDecision Decision { get; }
}
