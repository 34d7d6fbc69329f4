/*
 * Runs both sides of invitation pairing over TLS. On the hub, one request frame is read per
 * connection, dispatched by command to lookup, hello, proof, status, cancel or proof-recovery
 * handling, and answered with a response stamped with server time; expected failures become error
 * codes in that response. On the device, a proposal runs lookup, then hello, then proof. The proof
 * attempt is written to a protected journal before it is sent, so a lost reply can later be
 * resumed or cancelled through proof recovery. Status checks and cancellations are two-round
 * challenge/proof exchanges. Each round verifies MACs keyed by the device key, the pinned server
 * certificate, and expiry against a clock seeded from server time.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using LANBEVIA.Core.Sync;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.App.Services;

public sealed partial class LanSyncService : IReceiptedSyncTransport, IRecurringSyncTransport, IAsyncDisposable
{
    /// <summary>
    /// Keeps only records flagged Approved and pairs each device id with its key.
    /// </summary>
    private static LanPairingApprovedIdentity[] ApprovedInvitationIdentities(IEnumerable<LanApprovedDevice> devices) =>
        devices.Where(device => device.Approved).Select(device => new LanPairingApprovedIdentity(device.DeviceId, device.DeviceKey)).ToArray();
    /// <summary>
    /// Exceptions from the hub check, the TLS pin check and the endpoint null check are thrown
    /// before the try, so they reach the caller instead of becoming error responses. A recognized
    /// command that matches none of the earlier branches falls through to proof handling at the
    /// end.
    /// </summary>
    public async Task<LanInvitationResponse> HandleInvitationRequestAsync(LanInvitationRequest request, SslStream authenticatedServerStream, IPEndPoint actualRemoteEndpoint, CancellationToken token = default)
    {
        // A quarantined workspace or a non-hub instance fails here, before any stored state is
        // touched.
        RequireInvitationHub();
        // The local certificate fingerprint is passed to every handler, so challenges and tickets
        // are bound to the certificate the client actually connected to.
        var actualPin = InvitationServerPin(authenticatedServerStream);
        ArgumentNullException.ThrowIfNull(actualRemoteEndpoint);
        // This value only labels the response. For example, a null request or an unknown command
        // yields a response labelled "invitation-lookup", and validation below then turns it into
        // an InvalidFrame error.
        var command = request is not null && LanInvitationProtocol.IsCommand(request.Command) ? request.Command : "invitation-lookup";
        try
        {
            // Validation runs before any branch dereferences its command-specific payload with the
            // null-forgiving operator.
            LanInvitationFrames.ValidateRequest(request);
            var sessions = InvitationSessions;
            var remoteIp = actualRemoteEndpoint.Address.ToString();
            // Recovery carries its own proof material and is handled separately from the normal
            // proof flow.
            if (command == "invitation-proof-recover")
                return await RecoverInvitationProofAsync(request.ProofRecovery!, actualPin, remoteIp, token).ConfigureAwait(false);
            if (command == "invitation-cancel-hello")
            {
                // The challenge is made before the response is stamped, so the server time never
                // precedes the challenge's start (the tablet bounds its expiry by that time).
                var cancelChallenge = await InvitationApprovalTickets.BeginCancellationAsync(request.CancelHello!, actualPin, remoteIp, token).ConfigureAwait(false);
                return InvitationResponse(command) with { CancelChallenge = cancelChallenge };
            }
            if (command == "invitation-cancel-proof")
            {
                // One asset ownership covers consuming the proof, cancelling the pending record
                // and finalizing the ack. It is released only after the response expression has
                // been built.
                await using var owner = await _store.AcquireAssetOwnershipAsync(token).ConfigureAwait(false);
                var authorization = await InvitationApprovalTickets.ConsumeCancellationProofAsync(request.CancelProof!, actualPin, remoteIp, token, owner).ConfigureAwait(false);
                // The pending record is cancelled before the ack is produced, so a client only
                // receives an ack after cancellation has succeeded.
                await sessions.CancelPendingAsync(authorization.Pending.PendingId, token, owner).ConfigureAwait(false);
                return InvitationResponse(command) with { CancelAck = await InvitationApprovalTickets.FinalizeCancellationAsync(authorization, token, owner).ConfigureAwait(false) };
            }
            if (command == "invitation-status-hello")
            {
                // Opens the status round; the client answers with the proof handled under
                // "invitation-status-proof".
                var statusChallenge = await InvitationApprovalTickets.BeginAsync(request.StatusHello!, actualPin, remoteIp, token).ConfigureAwait(false);
                return InvitationResponse(command) with { StatusChallenge = statusChallenge };
            }
            if (command == "invitation-status-proof")
            {
                // Approval is re-checked through a callback, and the pairing code is passed as a
                // delegate, so it is read only if ConsumeAsync invokes it.
                var result = await InvitationApprovalTickets.ConsumeAsync(request.StatusProof!, actualPin, remoteIp, IsInvitationIdentityStillApproved, () => PairingCode, token).ConfigureAwait(false);
                return InvitationResponse(command) with { StatusResult = result };
            }
            if (command == "invitation-lookup")
            {
                // Looks up the public profile by the code commitment the client derived from the
                // short code and certificate fingerprint.
                var profile = await sessions
                    .FindPublicProfileByCodeCommitmentAsync(request.CodeCommitment!, actualPin, remoteIp, token)
                    .ConfigureAwait(false);
                return InvitationResponse(command) with { Profile = profile };
            }
            if (command == "invitation-hello")
            {
                var challenge = await sessions
                    .BeginChallengeAsync(request.Hello!, actualPin, remoteIp, token)
                    .ConfigureAwait(false);
                return InvitationResponse(command) with { Challenge = challenge };
            }
            // This is the final branch: only the proof command remains after the checks above.
            LanPairingPendingApproval pending;
            string ticket;
            // Consuming the proof and creating its approval ticket share one ownership scope.
            // Event handlers are notified only after that scope is disposed.
            await using (var owner = await _store.AcquireAssetOwnershipAsync(token).ConfigureAwait(false))
            {
                pending = await sessions
                    .ConsumeProofAsync(request.Proof!, actualPin, remoteIp, token, owner)
                    .ConfigureAwait(false);
                ticket = await InvitationApprovalTickets.CreateAsync(pending, token, owner).ConfigureAwait(false);
            }
            // Handlers run after the pending record and ticket exist, so a failing handler cannot
            // undo them.
            NotifyInvitationPending(pending);
            // The challenge id is echoed from the request proof, so the client can match the
            // receipt to the proof it sent.
            return InvitationResponse(command) with
            {
                Pending = new LanInvitationPendingReceipt(
                    pending.PendingId,
                    pending.InvitationId,
                    request.Proof!.ChallengeId,
                    pending.DeviceId,
                    pending.CertificateFingerprint,
                    pending.ProvedAt,
                    pending.ExpiresAt,
                    ticket)
            };
        }
        catch (LanPairingInvitationRateLimitException) { return InvitationResponse(command) with { Error = LanInvitationError.RateLimited }; }
        catch (LanPairingInvitationRejectedException) { return InvitationResponse(command) with { Error = LanInvitationError.Rejected }; }
        catch (InvalidDataException) { return InvitationResponse(command) with { Error = LanInvitationError.InvalidFrame }; }
        catch (Exception error) when (error is CryptographicException or IOException)
        {
            // Cryptographic and I/O failures are reported as Unavailable. The device side turns
            // that code into a remote-unavailable error during cancellation. Any exception type
            // not caught above propagates to the caller.
            return InvitationResponse(command) with { Error = LanInvitationError.Unavailable };
        }
    }
    /// <summary>
    /// Handles exactly one request and one response per connection. Reading, handling and writing
    /// all share a single deadline of RequestTimeout, which is also bounded by the caller's token.
    /// </summary>
    public async Task ProcessInvitationConnectionAsync(SslStream authenticatedServerStream, IPEndPoint actualRemoteEndpoint, CancellationToken token = default, bool markerAlreadyRead = false)
    {
        RequireInvitationHub();
        // The stream is validated before any bytes are read; the returned pin is discarded here
        // and recomputed by the handler.
        InvitationServerPin(authenticatedServerStream);
        // The linked source cancels when either the caller's token fires or RequestTimeout
        // elapses.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(RequestTimeout);
        LanInvitationResponse response;
        try
        {
            // A malformed frame from the reader still gets an InvalidFrame reply, labelled as a
            // lookup. Other exceptions, including deadline cancellation, propagate, and no
            // response is written.
            var request = await LanInvitationFrames.ReadRequestAsync(
                authenticatedServerStream,
                deadline.Token,
                markerAlreadyRead).ConfigureAwait(false);
            response = await HandleInvitationRequestAsync(request, authenticatedServerStream, actualRemoteEndpoint, deadline.Token)
                .ConfigureAwait(false);
        }
        catch (InvalidDataException) { response = InvitationResponse("invitation-lookup") with { Error = LanInvitationError.InvalidFrame }; }
        // The write uses the same deadline, so a slow reader cannot hold the connection past
        // RequestTimeout.
        await LanInvitationFrames.WriteResponseAsync(authenticatedServerStream, response, deadline.Token)
            .ConfigureAwait(false);
    }
    /// <summary>
    /// Every response carries the hub's UTC time. The device seeds its verification clock from it,
    /// so expiry checks follow hub time.
    /// </summary>
    private LanInvitationResponse InvitationResponse(string command) =>
        new()
        {
            Command = command,
            ServerUtcTime = _registryClock.GetUtcNow().ToUniversalTime()
        };
    /// <summary>
    /// Approval holds only when exactly one stored record has the device id, that record is
    /// approved, and its key matches. Duplicate records or a changed key therefore return false.
    /// Loading happens under the approved-devices lock.
    /// </summary>
    private bool IsInvitationIdentityStillApproved(LanPairingPendingApproval pending)
    {
        lock (_approvedDevicesGate)
        {
            var records = LoadApprovedDevices().Where(device => device.DeviceId == pending.DeviceId).ToArray();
            return records.Length == 1 && records[0].Approved &&
                LanSecurity.KeysMatch(records[0].DeviceKey, pending.DeviceKey);
        }
    }
    /// <summary>
    /// The stream must be an authenticated, encrypted server-side stream with a local certificate.
    /// That certificate's fingerprint must also match this instance's ServerCertificate. The
    /// fingerprint is returned as the pin.
    /// </summary>
    private string InvitationServerPin(SslStream stream)
    {
        if (stream is null || !stream.IsAuthenticated || !stream.IsEncrypted ||
            !stream.IsServer || stream.LocalCertificate is null)
            throw new AuthenticationException("Invitation backend requires an authenticated server TLS stream.");
        var fingerprint = LanSecurity.Fingerprint(stream.LocalCertificate);
        if (!LanSecurity.KeysMatch(fingerprint, LanSecurity.Fingerprint(ServerCertificate)))
            throw new AuthenticationException("Invitation backend TLS certificate does not belong to this PC.");
        return fingerprint;
    }
    /// <summary>
    /// The quarantine check runs first, so a quarantined workspace fails the same way whether or
    /// not this instance is the hub.
    /// </summary>
    private void RequireInvitationHub()
    {
        ThrowIfWorkspaceQuarantined();
        if (!_isHub) throw new InvalidOperationException("Invitation approval is a Windows PC operation.");
    }
    /// <summary>
    /// Each subscriber is invoked separately, so one throwing handler does not stop the rest. A
    /// failure is only traced, because the pending record was already stored.
    /// </summary>
    private void NotifyInvitationPending(LanPairingPendingApproval pending)
    {
        foreach (var handler in InvitationApprovalRequested?.GetInvocationList() ?? [])
        {
            try { ((EventHandler<LanPairingPendingApproval>)handler).Invoke(this, pending); }
            catch { TraceStage("Invitation approval notification failed; its pending record remains durable."); }
        }
    }
    /// <summary>
    /// The proposal must belong to this device's stored id and key. A fresh random secret in the
    /// hello makes each challenge unique. The challenge must echo the hello, carry the ticket
    /// expiry and certificate, and prove the server holds the device key. The reply then passes the
    /// same freshness and MAC checks before a bootstrap is returned, and only the Approved state
    /// yields one.
    /// </summary>
    public async Task<LanInvitationApprovalCheck> CheckInvitationApprovalAsync(LanInvitationPairingProposal proposal, CancellationToken token = default)
    {
        ThrowIfWorkspaceQuarantined();
        ArgumentNullException.ThrowIfNull(proposal);
        token.ThrowIfCancellationRequested();
        if (_lanPreferences.Get(DeviceIdPreferenceKey, "") != proposal.DeviceId ||
            !LanSecurity.KeysMatch(_lanPreferences.Get("garrilin.lan.device.key", ""), proposal.DeviceKey))
            throw new LanPairingInvitationRejectedException();
        var pending = proposal.Pending;
        var hello = new LanInvitationStatusHello(
            pending.BootstrapTicket, pending.PendingId, pending.InvitationId, proposal.DeviceId,
            LanInvitationBootstrapCrypto.RandomSecret());
        // The hello is validated locally, so a malformed proposal fails before any network
        // traffic.
        LanInvitationBootstrapCrypto.ValidateHello(hello);
        var exchange = await SendInvitationFrameAsync(
            proposal.Endpoint,
            proposal.CertificateFingerprint,
            new LanInvitationRequest { Command = "invitation-status-hello", StatusHello = hello },
            token).ConfigureAwait(false);
        RequireInvitationExchange(exchange, "invitation-status-hello", proposal.CertificateFingerprint);
        // The clock is seeded from the hub's stamped time and the local receive timestamp, so
        // later comparisons use hub-relative time rather than the raw local clock.
        var clock = new LanInvitationVerificationClock(exchange.Response.ServerUtcTime, _registryClock, exchange.ReceivedTimestamp);
        var challenge = exchange.Response.StatusChallenge;
        try
        {
            LanInvitationBootstrapCrypto.ValidateChallenge(challenge);
            // The challenge must still be open and expire at most one minute ahead. With the clock
            // at t, an expiry of t+45s passes, while t+90s or anything at or before t is rejected.
            if (challenge.Hello != hello ||
                challenge.TicketExpiresAt != pending.ExpiresAt ||
                !LanSecurity.KeysMatch(challenge.CertificateFingerprint, proposal.CertificateFingerprint) ||
                clock.GetUtcNow() >= challenge.ExpiresAt ||
                challenge.ExpiresAt > clock.GetUtcNow().AddMinutes(1) ||
                !LanPairingInvitationCrypto.EqualHash(challenge.ServerProof,
                    LanInvitationBootstrapCrypto.Mac(proposal.DeviceKey, challenge, "server",
                        LanInvitationApprovalState.Pending)))
                throw new LanPairingInvitationRejectedException();
        }
        catch (ArgumentException) { throw new LanPairingInvitationRejectedException(); }
        // The client MAC uses the same challenge under the "client" label, so the server can check
        // that this device holds the key.
        var proof = new LanInvitationStatusProof(
            challenge.ChallengeId,
            hello,
            LanInvitationBootstrapCrypto.Mac(proposal.DeviceKey, challenge, "client",
                LanInvitationApprovalState.Pending));
        var finalized = await SendInvitationFrameAsync(
            proposal.Endpoint,
            proposal.CertificateFingerprint,
            new LanInvitationRequest { Command = "invitation-status-proof", StatusProof = proof },
            token).ConfigureAwait(false);
        RequireInvitationExchange(finalized, "invitation-status-proof", proposal.CertificateFingerprint);
        // The second response refines the verification clock before the final expiry comparison.
        clock.ObserveServerResponse(finalized.Response.ServerUtcTime, finalized.ReceivedTimestamp);
        var result = finalized.Response.StatusResult;
        // The result is rejected if the challenge expired meanwhile, if the state is undefined, if
        // a Pending state carries a code, or if an Approved state lacks a well-formed code. The
        // server MAC must also cover both the state and the code.
        if (clock.GetUtcNow() >= challenge.ExpiresAt ||
            result.ChallengeId != challenge.ChallengeId ||
            !Enum.IsDefined(result.State) ||
            (result.State == LanInvitationApprovalState.Pending && result.PairingCode is not null) ||
            (result.State == LanInvitationApprovalState.Approved &&
             !LanInvitationBootstrapCrypto.IsPairingCode(result.PairingCode)) ||
            !LanPairingInvitationCrypto.EqualHash(result.ServerProof,
                LanInvitationBootstrapCrypto.Mac(proposal.DeviceKey, challenge, "result",
                    result.State, result.PairingCode)))
            throw new LanPairingInvitationRejectedException();
        return new LanInvitationApprovalCheck(
            result.State,
            result.State == LanInvitationApprovalState.Approved
                ? new LanInvitationVerifiedBootstrap(proposal, result.PairingCode!, clock)
                : null);
    }
    /// <summary>
    /// Mirrors the status check using the cancellation MAC scheme. The server and client MACs pass
    /// false, while the final ack must report Cancelled and carry an "ack" MAC computed with true.
    /// Network failures become remote-unavailable, while rejections propagate unchanged.
    /// </summary>
    public async Task CancelInvitationProposalAsync(LanInvitationPairingProposal proposal, CancellationToken token = default)
    {
        ThrowIfWorkspaceQuarantined();
        ArgumentNullException.ThrowIfNull(proposal);
        token.ThrowIfCancellationRequested();
        if (_lanPreferences.Get(DeviceIdPreferenceKey, "") != proposal.DeviceId ||
            !LanSecurity.KeysMatch(_lanPreferences.Get("garrilin.lan.device.key", ""), proposal.DeviceKey))
            throw new LanPairingInvitationRejectedException();
        try
        {
            var pending = proposal.Pending;
            var hello = new LanInvitationCancelHello(pending.BootstrapTicket, pending.PendingId, pending.InvitationId,
                proposal.DeviceId, LanInvitationBootstrapCrypto.RandomSecret());
            LanInvitationCancellationCrypto.ValidateHello(hello);
            var exchange = await SendInvitationFrameAsync(proposal.Endpoint, proposal.CertificateFingerprint,
                new LanInvitationRequest { Command = "invitation-cancel-hello", CancelHello = hello }, token)
                .ConfigureAwait(false);
            // Unlike the status flow, a hub Unavailable error is raised as remote-unavailable
            // rather than as a rejection.
            RequireCancellationExchange(exchange, "invitation-cancel-hello", proposal.CertificateFingerprint);
            var clock = new LanInvitationVerificationClock(exchange.Response.ServerUtcTime, _registryClock, exchange.ReceivedTimestamp);
            var challenge = exchange.Response.CancelChallenge;
            try
            {
                LanInvitationCancellationCrypto.ValidateChallenge(challenge);
                // The same freshness window applies here: the challenge must still be open and
                // expire no more than one minute after the current verified time.
                if (challenge.Hello != hello || challenge.TicketExpiresAt != pending.ExpiresAt ||
                    !LanSecurity.KeysMatch(challenge.CertificateFingerprint, proposal.CertificateFingerprint) ||
                    clock.GetUtcNow() >= challenge.ExpiresAt ||
                    challenge.ExpiresAt > clock.GetUtcNow().AddMinutes(1) ||
                    !LanPairingInvitationCrypto.EqualHash(challenge.ServerProof,
                        LanInvitationCancellationCrypto.Mac(proposal.DeviceKey, challenge, "server", false)))
                    throw new LanPairingInvitationRejectedException();
            }
            catch (ArgumentException) { throw new LanPairingInvitationRejectedException(); }
            var proof = new LanInvitationCancelProof(challenge.ChallengeId, hello,
                LanInvitationCancellationCrypto.Mac(proposal.DeviceKey, challenge, "client", false));
            var finalized = await SendInvitationFrameAsync(proposal.Endpoint, proposal.CertificateFingerprint,
                new LanInvitationRequest { Command = "invitation-cancel-proof", CancelProof = proof }, token)
                .ConfigureAwait(false);
            RequireCancellationExchange(finalized, "invitation-cancel-proof", proposal.CertificateFingerprint);
            clock.ObserveServerResponse(finalized.Response.ServerUtcTime, finalized.ReceivedTimestamp);
            var ack = finalized.Response.CancelAck;
            // The ack must come back before the challenge expires, name the same challenge, and
            // report Cancelled.
            if (clock.GetUtcNow() >= challenge.ExpiresAt || !ack.Cancelled || ack.ChallengeId != challenge.ChallengeId ||
                !LanPairingInvitationCrypto.EqualHash(ack.ServerProof,
                    LanInvitationCancellationCrypto.Mac(proposal.DeviceKey, challenge, "ack", true)))
                throw new LanPairingInvitationRejectedException();
        }
        catch (LanInvitationRemoteUnavailableException) { throw; }
        catch (Exception error) when (error is IOException or SocketException or TimeoutException)
        {
            // Cancellation by the caller takes priority, so an aborted call is reported as
            // cancelled rather than unavailable.
            token.ThrowIfCancellationRequested();
            throw new LanInvitationRemoteUnavailableException(error);
        }
    }
    /// <summary>
    /// Unavailable is checked before the general validation, which would otherwise report it as a
    /// rejection.
    /// </summary>
    private static void RequireCancellationExchange(InvitationExchange exchange,
        string command, string expectedPin)
    {
        if (exchange.Response.Error == LanInvitationError.Unavailable)
            throw new LanInvitationRemoteUnavailableException(null);
        RequireInvitationExchange(exchange, command, expectedPin);
    }
    /// <summary>
    /// Pairing needs an initialized device identity. A journalled attempt matching this endpoint,
    /// code commitment and certificate is resumed through recovery. Any other unresolved attempt
    /// blocks the call. Otherwise the full lookup, hello and proof sequence runs, and the attempt
    /// is journalled before the proof is sent.
    /// </summary>
    public async Task<LanInvitationPairingProposal> ProposeInvitationPairingAsync(
        string endpoint, string shortCode, string candidateCertificateFingerprint, CancellationToken token = default)
    {
        ThrowIfWorkspaceQuarantined();
        token.ThrowIfCancellationRequested();
        var deviceId = _lanPreferences.Get(DeviceIdPreferenceKey, "");
        var deviceKey = _lanPreferences.Get("garrilin.lan.device.key", "");
        LanPairingInvitationCrypto.ValidateDeviceId(deviceId);
        // The device id must parse as a GUID and the stored key must be a valid device key before
        // any network traffic.
        if (!Guid.TryParse(deviceId, out _) || !LanSecurity.IsValidDeviceKey(deviceKey))
            throw new InvalidOperationException("Initialize the existing device identity before proposing pairing.");
        var commitment = LanPairingInvitationClient.CreateCodeCommitment(shortCode, candidateCertificateFingerprint);
        var unresolved = await InvitationProofJournal.ReadAsync(token).ConfigureAwait(false);
        // SingleOrDefault throws if more than one journal entry matches.
        var prior = unresolved.SingleOrDefault(a => a.Endpoint == endpoint && a.CodeCommitment == commitment &&
            LanSecurity.KeysMatch(a.Challenge.CertificateFingerprint, candidateCertificateFingerprint));
        if (prior is not null)
        {
            // Every failure while resuming is wrapped with the prior attempt's info, so the caller
            // can still see which attempt is unresolved.
            try { return await ResumeUnresolvedInvitationProofAsync(prior.AttemptId, token).ConfigureAwait(false); }
            catch (Exception error) { throw new LanInvitationProofOutcomeUnknownException(prior.Info, error); }
        }
        // A different unresolved attempt must be resumed or cancelled before a new proposal can
        // start.
        if (unresolved.Length != 0)
            throw new LanInvitationProofOutcomeUnknownException(
                unresolved[0].Info, new IOException("Drain the previous invitation attempt first."));
        var lookup = await SendInvitationFrameAsync(endpoint, candidateCertificateFingerprint,
            new LanInvitationRequest { Command = "invitation-lookup", CodeCommitment = commitment }, token)
            .ConfigureAwait(false);
        // The lookup reply must come over the candidate certificate; later requests pin the
        // fingerprint that lookup observed.
        RequireInvitationExchange(lookup, "invitation-lookup", candidateCertificateFingerprint);
        var verificationClock = new LanInvitationVerificationClock(lookup.Response.ServerUtcTime, _registryClock, lookup.ReceivedTimestamp);
        // The client owns the shared verification clock and the device identity, and is disposed
        // when the method returns.
        using var client = new LanPairingInvitationClient(lookup.Response.Profile!, shortCode, lookup.ObservedPin,
            deviceId, deviceKey, verificationClock);
        var hello = await SendInvitationFrameAsync(endpoint, lookup.ObservedPin,
            new LanInvitationRequest { Command = "invitation-hello", Hello = client.Hello }, token)
            .ConfigureAwait(false);
        RequireInvitationExchange(hello, "invitation-hello", lookup.ObservedPin);
        verificationClock.ObserveServerResponse(hello.Response.ServerUtcTime, hello.ReceivedTimestamp);
        // The server is authenticated from its challenge and the observed pin before any proof is
        // produced.
        var proof = client.AuthenticateServerAndCreateProof(hello.Response.Challenge!, hello.ObservedPin);
        var attemptId = Guid.NewGuid().ToString("N");
        var attempt = new LanInvitationSavedProofAttempt(attemptId, endpoint, commitment,
            hello.Response.Challenge!, proof);
        // Journalling before sending means that if the reply is lost, the proof can be recovered
        // or cancelled later.
        await InvitationProofJournal.AddAsync(attempt, token).ConfigureAwait(false);
        try
        {
            var delivery = await SendInvitationFrameAsync(endpoint, hello.ObservedPin,
                new LanInvitationRequest { Command = "invitation-proof", Proof = proof }, token)
                .ConfigureAwait(false);
            RequireInvitationExchange(delivery, "invitation-proof", hello.ObservedPin);
            verificationClock.ObserveServerResponse(delivery.Response.ServerUtcTime, delivery.ReceivedTimestamp);
            var pending = delivery.Response.Pending!;
            try
            {
                LanPairingInvitationCrypto.ValidateId(pending.PendingId);
                LanPairingInvitationCrypto.ValidateHash(pending.BootstrapTicket);
                // The receipt must match the proof's invitation and challenge, this device, and
                // the pinned certificate, with UTC offsets. ExpiresAt minus ProvedAt must equal
                // InvitationLifetime exactly. ProvedAt must not be in the future, and ExpiresAt
                // must still lie ahead by the verified clock.
                if (pending.InvitationId != proof.InvitationId || pending.ChallengeId != proof.ChallengeId ||
                    pending.DeviceId != deviceId || !LanSecurity.KeysMatch(pending.CertificateFingerprint, delivery.ObservedPin) ||
                    pending.ProvedAt.Offset != TimeSpan.Zero || pending.ExpiresAt.Offset != TimeSpan.Zero ||
                    pending.ExpiresAt - pending.ProvedAt != LanPairingInvitationStore.InvitationLifetime ||
                    pending.ProvedAt > verificationClock.GetUtcNow() || pending.ExpiresAt <= verificationClock.GetUtcNow())
                    throw new LanPairingInvitationRejectedException();
            }
            catch (ArgumentException) { throw new LanPairingInvitationRejectedException(); }
            // CancellationToken.None ensures the journal entry is removed once the receipt is
            // accepted, even if the caller cancels.
            await InvitationProofJournal.RemoveAsync(attempt.AttemptId, CancellationToken.None).ConfigureAwait(false);
            return new LanInvitationPairingProposal(endpoint, delivery.ObservedPin, deviceId, deviceKey, pending);
        }
        catch (Exception error)
        {
            // Only uncancelled transport failures trigger immediate recovery with the same attempt
            // id. Any other error, including a rejection from the receipt checks, is wrapped as
            // outcome-unknown, and the journal entry is kept.
            if (!token.IsCancellationRequested && error is IOException or SocketException or TimeoutException)
                try { return await ResumeUnresolvedInvitationProofAsync(attempt.AttemptId, token).ConfigureAwait(false); }
                catch (Exception recoveryError)
                { throw new LanInvitationProofOutcomeUnknownException(attempt.Info, recoveryError); }
            throw new LanInvitationProofOutcomeUnknownException(attempt.Info, error);
        }
    }
    /// <summary>
    /// The frame is validated and must echo the expected command over the expected pin; otherwise
    /// it is rejected. After that, RateLimited maps to its own exception and any other non-None
    /// error maps to rejection.
    /// </summary>
    private static void RequireInvitationExchange(
        InvitationExchange exchange, string command, string expectedPin)
    {
        LanInvitationFrames.ValidateResponse(exchange.Response);
        if (exchange.Response.Command != command || !LanSecurity.KeysMatch(exchange.ObservedPin, expectedPin))
            throw new LanPairingInvitationRejectedException();
        if (exchange.Response.Error == LanInvitationError.RateLimited)
            throw new LanPairingInvitationRateLimitException();
        if (exchange.Response.Error != LanInvitationError.None)
            throw new LanPairingInvitationRejectedException();
    }

    /// <summary>
    /// Validates the recovery request and resolves the original proof under asset ownership. The
    /// recovery MAC is checked with the original device key. The proof is then either cancelled or
    /// given a ticket and receipt. Handlers are notified only for a newly created, uncancelled
    /// pending record, and only after ownership is released.
    /// </summary>
    private async Task<LanInvitationResponse> RecoverInvitationProofAsync(
        LanInvitationProofRecoveryRequest recovery, string actualPin, string remoteIp, CancellationToken token)
    {
        try { LanInvitationProofRecoveryCrypto.Validate(recovery); }
        catch (ArgumentException) { throw new LanPairingInvitationRejectedException(); }
        // The recovery must name the certificate actually serving this connection.
        if (!LanPairingInvitationCrypto.EqualHash(recovery.CertificateFingerprint, actualPin))
            throw new LanPairingInvitationRejectedException();
        LanInvitationPendingReceipt? pending = null;
        (LanPairingPendingApproval Pending, bool Cancelled, bool Created) identity;
        await using (var owner = await _store.AcquireAssetOwnershipAsync(token).ConfigureAwait(false))
        {
            var original = await InvitationSessions.ResolveProofForRecoveryAsync(
                recovery.OriginalProof.Version,
                recovery.OriginalProof.InvitationId,
                recovery.OriginalProof.ChallengeId,
                recovery.OriginalProof.DeviceKeyCommitment,
                recovery.OriginalProof.ClientProof,
                recovery.DeviceId,
                recovery.OriginalClientNonce,
                actualPin,
                remoteIp,
                token,
                owner).ConfigureAwait(false);
            // The recovery MAC is checked only after the original proof is resolved, because its
            // key is the original device key.
            if (!LanPairingInvitationCrypto.EqualHash(
                recovery.ClientProof,
                LanInvitationProofRecoveryCrypto.Mac(original.DeviceKey, recovery, "client", null, false)))
                throw new LanPairingInvitationRejectedException();
            identity = await InvitationSessions.RecoverProofAsync(
                original,
                recovery.DeviceId,
                recovery.OriginalClientNonce,
                recovery.RecoveryNonce,
                recovery.Cancel,
                actualPin,
                remoteIp,
                token,
                owner).ConfigureAwait(false);
            // A cancelled recovery returns no receipt; the response then carries a null pending
            // value.
            if (identity.Cancelled)
            {
                await InvitationApprovalTickets.CancelRecoveredProofAsync(identity.Pending, token, owner)
                    .ConfigureAwait(false);
            }
            else
            {
                // The Created flag lets the ticket store know whether this recovery created the
                // pending record.
                var ticket = await InvitationApprovalTickets.GetOrCreateRecoveredTicketAsync(
                    identity.Pending, identity.Created, token, owner).ConfigureAwait(false);
                pending = new LanInvitationPendingReceipt(identity.Pending.PendingId,
                    identity.Pending.InvitationId, recovery.OriginalProof.ChallengeId,
                    identity.Pending.DeviceId, actualPin, identity.Pending.ProvedAt,
                    identity.Pending.ExpiresAt, ticket);
            }
        }
        // A recovery that only found an existing pending record does not notify handlers a second
        // time.
        if (identity.Created && !identity.Cancelled) NotifyInvitationPending(identity.Pending);
        // The response is built first, so the server time in the MAC is the same value that is
        // sent.
        var response = InvitationResponse("invitation-proof-recover");
        return response with
        {
            ProofRecovery = new LanInvitationProofRecoveryResponse(recovery.RecoveryNonce,
                identity.Cancelled, pending,
                LanInvitationProofRecoveryCrypto.Mac(identity.Pending.DeviceKey, recovery, "server",
                    pending, identity.Cancelled, response.ServerUtcTime))
        };
    }
    /// <summary>
    /// Each access creates a new journal. Without a data protector, it throws a
    /// CryptographicException instead of writing the journal unprotected.
    /// </summary>
    private LanInvitationProofJournal InvitationProofJournal =>
        new(_store.Paths, _invitationDataProtector ??
            throw new CryptographicException("Initialize protected invitation recovery before pairing."));
    /// <summary>
    /// Returns only the info of each unresolved attempt, as a read-only list.
    /// </summary>
    public async Task<IReadOnlyList<LanInvitationUnresolvedProofInfo>> GetUnresolvedInvitationProofsAsync(
        CancellationToken token = default)
    {
        ThrowIfWorkspaceQuarantined();
        return Array.AsReadOnly((await InvitationProofJournal.ReadAsync(token).ConfigureAwait(false))
            .Select(a => a.Info).ToArray());
    }
    /// <summary>
    /// A server-confirmed cancellation removes the journal entry and then reports rejection.
    /// Otherwise the proposal is rebuilt from the saved challenge, proof and recovered receipt
    /// before the entry is removed. If an earlier step throws, the entry is kept.
    /// </summary>
    public async Task<LanInvitationPairingProposal> ResumeUnresolvedInvitationProofAsync(
        string attemptId, CancellationToken token = default)
    {
        var attempt = await UnresolvedInvitationProofAsync(attemptId, token).ConfigureAwait(false);
        var resolution = await SendProofRecoveryAsync(attempt, false, token).ConfigureAwait(false);
        if (resolution.Cancelled)
        {
            await InvitationProofJournal.RemoveAsync(attempt.AttemptId, CancellationToken.None).ConfigureAwait(false);
            throw new LanPairingInvitationRejectedException();
        }
        var proposal = new LanInvitationPairingProposal(attempt.Endpoint, attempt.Challenge.CertificateFingerprint,
            attempt.Challenge.Hello.DeviceId, attempt.Proof.DeviceKey, resolution.Pending!);
        await InvitationProofJournal.RemoveAsync(attempt.AttemptId, CancellationToken.None).ConfigureAwait(false);
        return proposal;
    }
    /// <summary>
    /// The server must confirm cancellation; otherwise rejection is thrown and the journal entry is
    /// kept for another attempt.
    /// </summary>
    public async Task CancelUnresolvedInvitationProofAsync(string attemptId, CancellationToken token = default)
    {
        var attempt = await UnresolvedInvitationProofAsync(attemptId, token).ConfigureAwait(false);
        var resolution = await SendProofRecoveryAsync(attempt, true, token).ConfigureAwait(false);
        if (!resolution.Cancelled) throw new LanPairingInvitationRejectedException();
        await InvitationProofJournal.RemoveAsync(attempt.AttemptId, CancellationToken.None).ConfigureAwait(false);
    }
}
