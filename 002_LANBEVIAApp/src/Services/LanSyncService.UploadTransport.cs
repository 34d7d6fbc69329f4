using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;
namespace LANBEVIA.App.Services;
public sealed partial class LanSyncService : IReceiptedSyncTransport, ISyncTransport, IRecurringSyncTransport, IAsyncDisposable
{
#if LEGACY_REPEAT // repeat of GuidedRecoveryCredential; the positional record is in LanSyncService.Types.cs
    private sealed partial record GuidedRecoveryCredential
    {
        /// <summary>
        /// Copy constructor used by record "with" expressions; it copies only these three members,
        /// so a member added to this record is not carried into copies unless it is added here too.
        /// </summary>
        private GuidedRecoveryCredential(GuidedRecoveryCredential original)
        {
            Endpoint = original.Endpoint;
            Code = original.Code;
            CodeCommitment = original.CodeCommitment;
        }
        /// <summary>
        /// Positional order is Endpoint, Code, CodeCommitment; a pattern or deconstruction relying
        /// on this order breaks if it changes.
        /// </summary>
        public void Deconstruct(out string Endpoint, out string Code, out string CodeCommitment)
        {
            Endpoint = this.Endpoint;
            Code = this.Code;
            CodeCommitment = this.CodeCommitment;
        }
    }
#endif
    private sealed record GuidedRecoveryMetadata(int Version, string? WorkspaceBinding, LanInvitationSavedProofAttempt[]? Attempts);
    private sealed record InvitationExchange(LanInvitationResponse Response, string? ObservedPin, long ReceivedTimestamp);
    private sealed record PeerCapabilityCache(string DeviceId, string Fingerprint, LanProtocolCapabilities? Capabilities);
    private sealed record LanRecurringOriginal(RecurringWeekKey Key, string Hash, long Length);
    private sealed record LifecycleCheckpoint(DateOnly Date, int Generation);
    private sealed class SignedUploadTransport(LanSyncService owner) : ILanSignedUploadTransport
    {
        /// <summary>
        /// Every upload command carries the owner's current pairing code, approval token and device
        /// identity, read at the moment the request is built.
        /// </summary>
        private LanSyncRequest Request(string command, LanUploadBinding? binding = null, Guid session = default) => new()
        {
            Command = command,
            PairingCode = owner.PairingCode,
            ApprovalToken = owner.PeerApprovalToken,
            DeviceId = owner.DeviceId,
            DeviceName = owner.DeviceName,
            UploadBinding = binding,
            UploadSessionId = session
        };
        /// <summary>
        /// A response with Success false becomes an IOException carrying the hub's message, so
        /// callers only ever receive successful responses.
        /// </summary>
        private async Task<LanSyncResponse> SendAsync(LanSyncRequest request, CancellationToken token)
        {
            LanSyncResponse response = await owner.SendToAnyPeerAsync(request, token).ConfigureAwait(false);
            if (!response.Success)
                throw new IOException(response.Message);
            return response;
        }
        public async Task<LanUploadSession> OpenAsync(LanUploadRequest request, CancellationToken token)
        {
            // A successful reply without a session is still treated as a failure, since later
            // chunk, finalize and deliver calls need its binding and id.
            return (await SendAsync(Request("upload-open") with { UploadRequest = request }, token)).UploadSession
                ?? throw new IOException("PC upload session is missing.");
        }
        /// <summary>
        /// Returns the byte count the hub reports as verified, which the caller can compare with
        /// offset plus chunk length.
        /// </summary>
        public async Task<long> WriteChunkAsync(LanUploadBinding binding, Guid sessionId, LanUploadAssetRole role, long offset, ReadOnlyMemory<byte> bytes, string chunkHash, CancellationToken token)
        {
            return (await SendAsync(Request("upload-chunk", binding, sessionId) with
            {
                UploadRole = role,
                UploadOffset = offset,
                BinaryChunkCount = bytes.Length,
                BinaryChunkHash = chunkHash,
                BinaryBody = bytes
            }, token)).UploadVerifiedBytes;
        }
        public async Task<LanUploadProof> FinalizeAsync(LanUploadBinding binding, Guid sessionId, CancellationToken token)
        {
            return (await SendAsync(Request("upload-finalize", binding, sessionId), token)).UploadProof
                ?? throw new IOException("PC upload proof is missing.");
        }
        /// <summary>
        /// Unlike open and finalize, a missing receipt is not checked here.
        /// </summary>
        public async Task<SyncDeliveryReceipt> DeliverAsync(LanUploadBinding binding, Guid sessionId, CancellationToken token)
        {
            return (await SendAsync(Request("upload-deliver", binding, sessionId), token)).Receipt;
        }
    }
    private sealed record HubSettings(string Fingerprint, string ApprovalToken, string? Address, DateTimeOffset ReceivedAt, string Hash, LANBEVIADataSet Data);
}
