/*
 * Defines the invitation wire protocol: a capability name, a version, a frame marker, a frame size
 * cap and eight command names. It also defines the request envelope sent in one frame. The
 * envelope's Command string says which optional payload property applies. IsCommand checks a
 * received command against the known names before any payload is handled.
 */
namespace LANBEVIA.App.Services;

public static class LanInvitationProtocol
{
    public const string Capability = "pairing-invitation-v1";
    public const int Version = 1;
    public const int FrameMarker = -2;
    public const int MaximumFrameBytes = 4_096;
    public const string Lookup = "invitation-lookup";
    public const string Hello = "invitation-hello";
    public const string Proof = "invitation-proof";
    public const string StatusHello = "invitation-status-hello";
    public const string StatusProof = "invitation-status-proof";
    public const string CancelHello = "invitation-cancel-hello";
    public const string CancelProof = "invitation-cancel-proof";
    public const string RecoverProof = "invitation-proof-recover";

    /// <summary>
    /// Exact, case-sensitive match against all eight command constants. Null or any other string
    /// returns false.
    /// </summary>
    public static bool IsCommand(string command) => command is Lookup or Hello or Proof or StatusHello or StatusProof or CancelHello or CancelProof or RecoverProof;
}

/// <summary>Single framed request; exactly one command field is populated.</summary>
public sealed record LanInvitationRequest
{
    /// <summary>
    /// JsonRequired makes deserialization fail when the JSON omits Version. The initializer only
    /// supplies the default for requests built in code.
    /// </summary>
    [System.Text.Json.Serialization.JsonRequired] public int Version { get; init; } = LanInvitationProtocol.Version;
    /// <summary>
    /// Also required, so a frame without a command is rejected during deserialization rather than
    /// left as an empty string.
    /// </summary>
    [System.Text.Json.Serialization.JsonRequired] public string Command { get; init; } = "";
    public string? CodeCommitment { get; init; }
    public LanPairingInvitationHello? Hello { get; init; }
    public LanPairingInvitationProof? Proof { get; init; }
    public LanInvitationStatusHello? StatusHello { get; init; }
    public LanInvitationStatusProof? StatusProof { get; init; }
    public LanInvitationCancelHello? CancelHello { get; init; }
    public LanInvitationCancelProof? CancelProof { get; init; }
    public LanInvitationProofRecoveryRequest? ProofRecovery { get; init; }

    /// <summary>
    /// Shows only the command name and leaves hellos, proofs and commitments out of the text.
    /// </summary>
    public override string ToString() => "Invitation request " + Command;
}
