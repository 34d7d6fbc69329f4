namespace LANBEVIA.Core.Services;

public sealed class SigningStepRejectedException : InvalidOperationException
{
    /// <summary>
    /// The decision that caused the signing step to be refused.
    /// </summary>
    public SigningStepDecision Decision { get; }
}
