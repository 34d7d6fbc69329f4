/*
 * Defines the request and response records for recovering or cancelling a PC invitation proof
 * attempt whose outcome is unknown, plus the validation and HMAC that authenticate them. A request
 * refers to the original proof by its identifiers and a key commitment rather than the raw device
 * key. Both the client and server proofs come from one Mac routine, separated by a role string.
 */
using LANBEVIA.Core.Models;
using System.Buffers;
using System.Net.Security;
using System.Security.Cryptography;
using System.Text.Json;

namespace LANBEVIA.App.Services;

public sealed record LanPublicationAssignment(PublicationReadinessBinding Binding,long ReceiptSequence)
{ public RecurringWeekKey Week{get;init;} }
public sealed record LanInvitationUnresolvedProofInfo(string AttemptId,string Endpoint,string CertificateFingerprint,string InvitationId);
/// <summary>
/// Carries the unresolved attempt so the caller can recover or cancel exactly that attempt.
/// </summary>
public sealed class LanInvitationProofOutcomeUnknownException:IOException
{ public LanInvitationProofOutcomeUnknownException(LanInvitationUnresolvedProofInfo attempt,Exception inner):base("The PC invitation proof outcome is unknown. Recover or cancel this exact attempt before closing.",inner){Attempt=attempt;} public LanInvitationUnresolvedProofInfo Attempt{get;} }
public sealed record LanInvitationOriginalProofReference(int Version,string ChallengeId,string InvitationId,string DeviceKeyCommitment,string ClientProof)
{ internal static LanInvitationOriginalProofReference From(LanPairingInvitationProof proof,string deviceId)=>
 new(proof.Version,proof.ChallengeId,proof.InvitationId,LanPairingInvitationCrypto.KeyCommitment(deviceId,proof.DeviceKey),proof.ClientProof); }
public sealed record LanInvitationProofRecoveryRequest(LanInvitationOriginalProofReference OriginalProof,string DeviceId,string OriginalClientNonce,string CertificateFingerprint,string RecoveryNonce,bool Cancel,string ClientProof){public override string ToString()=>"Invitation proof recovery "+OriginalProof?.ChallengeId;}
/// <summary>
/// Never-ignore keeps Pending in the serialized JSON even when it is null.
/// </summary>
public sealed record LanInvitationProofRecoveryResponse(string RecoveryNonce,bool Cancelled,[property: System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.Never)] LanInvitationPendingReceipt? Pending,string? ServerProof);
internal static class LanInvitationProofRecoveryCrypto
{
 /// <summary>
 /// Mixed into every MAC input so these MACs cannot be confused with MACs made for other purposes
 /// under the same device key.
 /// </summary>
 const string Domain="LANBEVIA-INVITATION-PROOF-RECOVERY-1";
 internal static void Validate(LanInvitationProofRecoveryRequest request)
 {
  ArgumentNullException.ThrowIfNull(request);var original=request.OriginalProof;ArgumentNullException.ThrowIfNull(original,"proof");
  // Throws on the first invalid field; the device id must pass ValidateDeviceId and also parse as
  // a Guid.
  if(original.Version!=1)throw new ArgumentException("Invalid original proof version.");LanPairingInvitationCrypto.ValidateId(original.InvitationId);LanPairingInvitationCrypto.ValidateId(original.ChallengeId);LanPairingInvitationCrypto.ValidateHash(original.DeviceKeyCommitment);LanPairingInvitationCrypto.ValidateHash(original.ClientProof);LanPairingInvitationCrypto.ValidateDeviceId(request.DeviceId);if(!Guid.TryParse(request.DeviceId,out _))throw new ArgumentException("Invalid recovery device.");LanPairingInvitationCrypto.ValidateHash(request.OriginalClientNonce);LanPairingInvitationCrypto.ValidateHash(request.CertificateFingerprint);LanPairingInvitationCrypto.ValidateHash(request.RecoveryNonce);LanPairingInvitationCrypto.ValidateHash(request.ClientProof);
 }
 internal static string Mac(string deviceKey,LanInvitationProofRecoveryRequest request,string role,LanInvitationPendingReceipt? pending=null,bool cancelled=false,DateTimeOffset serverUtc=default)
 { if(role is not ("client" or "server"))throw new ArgumentException("Invalid proof recovery role.");var key=Convert.FromHexString(deviceKey);try{return Convert.ToHexString(HMACSHA256.HashData(key,JsonSerializer.SerializeToUtf8Bytes(new{Domain,Role=role,Request=request with{ClientProof=""},Pending=pending,Cancelled=cancelled,ServerUtc=serverUtc})));}finally{CryptographicOperations.ZeroMemory(key);} }
}
