/*
 * Keeps an encrypted state file of pairing approval tickets, status and cancellation challenges,
 * cancellation receipts and per-peer rate counters, and runs each operation on that state as one
 * locked read-modify-write. Every operation goes through RunAsync, which takes a transaction
 * ownership for the state path, then an exclusive lock file, then reads, validates, prunes,
 * charges the caller's rate budget, runs the operation and writes the state back. Status queries
 * and cancellations each use two steps: a Begin call stores a challenge whose server MAC covers
 * the hello and pin, and a Consume call checks the client MAC and removes that challenge. A
 * consumed cancellation proof only becomes a cancelled receipt when FinalizeCancellationAsync runs
 * with the authorization it returned.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.App.Services;

internal sealed class LanInvitationApprovalTicketStore
{
    /// <summary>
    /// Upper bound on the protected state file, checked when reading and again on the output of
    /// Protect before writing.
    /// </summary>
    const int MaximumBytes = 1024 * 1024;
    /// <summary>
    /// Cap on live tickets and cancelled receipts counted together; new tickets are refused once
    /// the sum reaches 32, and Validate uses it to bound list sizes.
    /// </summary>
    const int MaximumTickets = 32;
    /// <summary>
    /// Cap on open challenges per pending id, with status and cancel challenges counted together.
    /// </summary>
    const int MaximumChallenges = 4;
    /// <summary>
    /// Unknown properties, missing required members and nesting deeper than 8 levels all fail
    /// deserialization; ReadAsync rewraps those JsonExceptions as InvalidDataException.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters=true,
        MaxDepth=8
    };
    /// <summary>
    /// _folder holds the state, lock, marker and temp files; _path is the one state file that
    /// WriteAsync replaces by a move.
    /// </summary>
    readonly string _folder, _path;
    readonly ILocalDataProtector _protector;
    /// <summary>
    /// Clock used for pruning and expiry; RunAsync never lets the time it uses fall below the
    /// stored ObservedAt.
    /// </summary>
    readonly TimeProvider _clock;

    internal LanInvitationApprovalTicketStore(LANBEVIAPathPolicy paths,
        ILocalDataProtector protector,TimeProvider clock)
    {
        // A null protector or the no-op type is refused, so ReadAsync and WriteAsync always call a
        // protector of some other type.
        if(protector is null || protector is NoOpLocalDataProtector)
            throw new ArgumentException("Protected invitation state is required.");
        _folder=Path.Combine(Path.GetFullPath(paths.RootFolder),
            "lan-invitation-approval-v1");
        _path=Path.Combine(_folder,"state.bin");
        _protector=protector;
        _clock=clock;
        // The ancestor check runs before the directory is created, and the same check is repeated
        // before every file path is opened below.
        WorkspaceBackupArchive.RejectReparseAncestors(_folder);
        Directory.CreateDirectory(_folder);
    }

    /// <summary>
    /// Issues a fresh random ticket secret for a pending approval and returns it; no peer is passed
    /// to RunAsync, so no rate budget is charged.
    /// </summary>
    internal Task<string> CreateAsync(LanPairingPendingApproval pending,
        CancellationToken token,
        LANBEVIA.Core.Storage.DocumentAssetTransaction.Ownership? participant=null)=>
        RunAsync(
            (state,_)=>{
            // Cancelled receipts count against the cap, so a cancelled pending id keeps its slot
            // until it expires and RunAsync prunes it.
            if(state.Tickets.Count+state.Cancelled.Count>=MaximumTickets)
                throw new LanPairingInvitationRateLimitException();
            // A pending id gets at most one ticket while its live or cancelled record exists; a
            // repeat create is rejected rather than replacing the secret.
            if(state.Tickets.Any(t=>t.Pending.PendingId==pending.PendingId)
                || state.Cancelled.Any(t=>t.Pending.PendingId==pending.PendingId))
                throw new LanPairingInvitationRejectedException();
            string ticket=LanInvitationBootstrapCrypto.RandomSecret();
            state.Tickets.Add(new(ticket,SavedPending.From(pending),false));
            return ticket;
        },token:token,participant:participant);

    /// <summary>
    /// Marks the matching ticket as granted, which ConsumeAsync needs before it can report
    /// Approved.
    /// </summary>
    internal Task GrantAsync(LanPairingPendingApproval pending,CancellationToken token,
        LANBEVIA.Core.Storage.DocumentAssetTransaction.Ownership participant)=>
        RunAsync(
            (state,_)=>{
            var saved=SavedPending.From(pending);
            // Record equality compares all seven saved fields, so a pending approval whose id
            // matches but whose key, fingerprint or times differ is rejected. Validate forbids
            // duplicate pending ids, so at most one ticket can match.
            var ticket=state.Tickets.SingleOrDefault(
                t=>t.Pending==saved)??throw new LanPairingInvitationRejectedException();
            // Ticket is an immutable record, so the granted copy replaces the old one at the same
            // index.
            state.Tickets[state.Tickets.IndexOf(ticket)]=ticket with{Granted=true};
            return true;
        },token:token,participant:participant);

    /// <summary>
    /// Drops the ticket and all challenges for the id without adding a cancelled receipt, so a
    /// later CreateAsync for the same id can succeed; an unknown id changes nothing but the state
    /// is still written.
    /// </summary>
    internal Task RejectAsync(string pendingId,CancellationToken token,
        LANBEVIA.Core.Storage.DocumentAssetTransaction.Ownership participant)=>
        RunAsync(
            (state,_)=>{
            state.Tickets.RemoveAll(t=>t.Pending.PendingId==pendingId);
            state.Challenges.RemoveAll(c=>c.Hello.PendingId==pendingId);
            state.CancelChallenges.RemoveAll(c=>c.Hello.PendingId==pendingId);
            return true;
        },token:token,participant:participant);

    internal Task<LanInvitationStatusChallenge> BeginAsync(
        LanInvitationStatusHello hello,string pin,string remoteIp,CancellationToken token)=>
        RunAsync(
            (state,now)=>{
            // Match validates the hello and pin and compares the ticket secret and fingerprint;
            // any failure is a rejection, which RunAsync writes back together with the rate charge
            // already taken.
            var ticket=Match(state,hello,pin);
            var existing=state.Challenges.Where(c=>c.Hello.PendingId==hello.PendingId)
                .ToArray();
            // A client nonce already used by an open status challenge for this id is refused.
            if(existing.Any(c=>LanPairingInvitationCrypto.EqualHash(
                c.Hello.ClientNonce,hello.ClientNonce)))
                throw new LanPairingInvitationRejectedException();
            // Status and cancel challenges share the budget; with 3 status and 1 cancel challenge
            // open for an id, a further Begin is refused until one is consumed or expires.
            if(existing.Length+state.CancelChallenges.Count(
                c=>c.Hello.PendingId==hello.PendingId)>=MaximumChallenges)
                throw new LanPairingInvitationRateLimitException();
            // The challenge lives one minute but never past the ticket; if the ticket expires 30
            // seconds from now, the challenge expires with it.
            var challengeExpires=now.AddMinutes(1)<ticket.Pending.ExpiresAt
                ? now.AddMinutes(1):ticket.Pending.ExpiresAt;
            // ServerProof starts empty and is filled in afterwards because the MAC is computed
            // over the challenge itself; Validate later recomputes the same MAC with the Pending
            // state on every read.
            var challenge=new LanInvitationStatusChallenge(
                Guid.NewGuid().ToString("N"),hello,pin,
                LanInvitationBootstrapCrypto.RandomSecret(),
                ticket.Pending.ExpiresAt,challengeExpires,"");
            challenge=challenge with{ServerProof=LanInvitationBootstrapCrypto.Mac(
                ticket.Pending.DeviceKey,challenge,"server",
                LanInvitationApprovalState.Pending)};
            state.Challenges.Add(challenge);
            return challenge;
        },Peer(remoteIp),token);

    /// <summary>
    /// Checks the client proof for a stored status challenge, consumes the challenge and returns a
    /// result MAC'd under the "result" label over the state and pairing code.
    /// </summary>
    internal Task<LanInvitationStatusResult> ConsumeAsync(
        LanInvitationStatusProof proof,string pin,string remoteIp,
        Func<LanPairingPendingApproval,bool> actuallyApproved,
        Func<string> pairingCode,CancellationToken token)=>
        RunAsync(
            (state,_)=>{
            // The null check runs inside the operation, so a null proof is written back as a
            // rejected attempt with its rate charge.
            if(proof is null)throw new LanPairingInvitationRejectedException();
            var ticket=Match(state,proof.Hello,pin);
            // Both the challenge id and the whole hello must match, so a proof cannot pair a valid
            // challenge id with a different hello.
            var challenge=state.Challenges.SingleOrDefault(
                c=>c.ChallengeId==proof.ChallengeId && c.Hello==proof.Hello)
                    ?? throw new LanPairingInvitationRejectedException();
            if(!LanPairingInvitationCrypto.EqualHash(proof.ClientProof,
                LanInvitationBootstrapCrypto.Mac(ticket.Pending.DeviceKey,
                    challenge,"client",LanInvitationApprovalState.Pending)))
                throw new LanPairingInvitationRejectedException();
            // The removal is only persisted if the operation ends normally or with one of the two
            // exceptions RunAsync handles; if a callback below throws anything else, no write
            // happens and the challenge stays stored.
            state.Challenges.Remove(challenge);
            // Approved needs both the granted flag stored by GrantAsync and a true answer from the
            // callback; either one missing yields Pending.
            var value=ticket.Granted && actuallyApproved(ticket.Pending.External())
                ? LanInvitationApprovalState.Approved
                : LanInvitationApprovalState.Pending;
            // pairingCode is only called on the approved path, and a code failing IsPairingCode
            // turns the whole request into a rejection rather than a Pending answer.
            string? code=value==LanInvitationApprovalState.Approved?pairingCode():null;
            if(value==LanInvitationApprovalState.Approved &&
                !LanInvitationBootstrapCrypto.IsPairingCode(code))
                throw new LanPairingInvitationRejectedException();
            return new LanInvitationStatusResult(challenge.ChallengeId,value,code,
                LanInvitationBootstrapCrypto.Mac(ticket.Pending.DeviceKey,
                    challenge,"result",value,code));
        },Peer(remoteIp),token);

    /// <summary>
    /// Finds the ticket by pending, invitation and device id from the hello, then compares the
    /// secret and pin with EqualHash; validation ArgumentExceptions become rejections so callers
    /// see one exception type.
    /// </summary>
    static Ticket Match(State state,LanInvitationStatusHello hello,string pin)
    {
        try { LanInvitationBootstrapCrypto.ValidateHello(hello);
            LanPairingInvitationCrypto.ValidateHash(pin); }
        catch(ArgumentException) { throw new LanPairingInvitationRejectedException(); }
        var ticket=state.Tickets.SingleOrDefault(t=>
            t.Pending.PendingId==hello.PendingId &&
            t.Pending.InvitationId==hello.InvitationId &&
            t.Pending.DeviceId==hello.DeviceId) ??
            throw new LanPairingInvitationRejectedException();
        if(!LanPairingInvitationCrypto.EqualHash(ticket.Secret,hello.Ticket) ||
            !LanPairingInvitationCrypto.EqualHash(
                ticket.Pending.CertificateFingerprint,pin))
            throw new LanPairingInvitationRejectedException();
        return ticket;
    }

    /// <summary>
    /// The transaction ownership is taken before the lock file and both are released on return; the
    /// state is read, mutated and written while both are held.
    /// </summary>
    async Task<T> RunAsync<T>(
        Func<State,DateTimeOffset,T> operation,string? peer=null,
        CancellationToken token=default,
        LANBEVIA.Core.Storage.DocumentAssetTransaction.Ownership? participant=null)
    {
        await using var owner=await LANBEVIA.Core.Storage.DocumentAssetTransaction
            .AcquireForPathAsync(_path,token,participant);
        await using var gate=await LockAsync(token);
        var state=await ReadAsync(token);
        var now=_clock.GetUtcNow().ToUniversalTime();
        // Keeps time monotonic across calls: if the clock reads 5 minutes earlier than the stored
        // ObservedAt, the stored value is used, so expiries and rate windows are not stretched by
        // a clock step back.
        if(now<state.ObservedAt)now=state.ObservedAt;
        state.ObservedAt=now;
        // Tickets and receipts are pruned first so that the challenge pruning below also drops
        // challenges whose ticket just expired.
        state.Tickets.RemoveAll(t=>now>=t.Pending.ExpiresAt);
        state.Cancelled.RemoveAll(t=>now>=t.Pending.ExpiresAt);
        state.Challenges.RemoveAll(c=>now>=c.ExpiresAt ||
            !state.Tickets.Any(t=>t.Pending.PendingId==c.Hello.PendingId));
        // Cancel challenges survive while their id has either a live ticket or a cancelled
        // receipt, matching the two cases MatchCancellation accepts.
        state.CancelChallenges.RemoveAll(c=>now>=c.ExpiresAt ||
            (!state.Tickets.Any(t=>t.Pending.PendingId==c.Hello.PendingId) &&
             !state.Cancelled.Any(t=>t.Pending.PendingId==c.Hello.PendingId)));
        // Windows are fixed one minute from the first charge; once that minute has passed the
        // record is dropped and the count restarts.
        state.Rates.RemoveAll(r=>now-r.Start>=TimeSpan.FromMinutes(1));
        // The rate is charged before the operation, so rejected attempts use up budget too;
        // owner-side calls pass no peer and are never charged.
        if(peer is not null)TakeRate(state,peer,now);
        T result;
        try
        {
            result=operation(state,now);
        }
        catch(Exception ex)when(ex is LanPairingInvitationRejectedException ||
            ex is LanPairingInvitationRateLimitException)
        {
            // Record invalid attempts. State is persisted in both success and
            // rejection paths so failed attempts are rate-limited.
            await WriteAsync(state,token);
            throw;
        }
        // Any exception other than the two handled types skips this write, discarding pruning,
        // rate charges and operation changes alike.
        await WriteAsync(state,token);
        return result;
    }

    /// <summary>
    /// Normalizes a socket IP so an IPv4-mapped IPv6 address and its IPv4 form share one rate
    /// record. Callers evaluate Peer before RunAsync starts, so bad input throws ArgumentException
    /// without any state being read.
    /// </summary>
    static string Peer(string? ip)
    {
        if(ip is null ||ip.Length is<1 or>64 ||
            !System.Net.IPAddress.TryParse(ip,out var parsed))
            throw new ArgumentException("Actual remote socket IP required.");
        parsed=parsed.IsIPv4MappedToIPv6?parsed.MapToIPv4():parsed;
        return parsed.ToString();
    }
    /// <summary>
    /// Per one-minute window at most 64 charges in total and 10 per peer; the limit is checked
    /// before incrementing, so a peer at 10 is refused. The throw happens outside RunAsync's try,
    /// so a refused request writes nothing.
    /// </summary>
    static void TakeRate(State state,string peer,DateTimeOffset now)
    {
        var global=state.Rates.SingleOrDefault(r=>r.Peer=="global");
        var one=state.Rates.SingleOrDefault(r=>r.Peer==peer);
        // A missing record makes the lifted comparison false, so a first request passes.
        if(global?.Count>=64 || one?.Count>=10)
            throw new LanPairingInvitationRateLimitException();
        // New records start at the current time with count 0 and are incremented at once, so
        // stored counts are always at least 1 as Validate requires.
        if(global is null){global=new("global",now,0);state.Rates.Add(global);}
        if(one is null){one=new(peer,now,0);state.Rates.Add(one);}
        global.Count++;one.Count++;
    }

    /// <summary>
    /// Uses an exclusive FileShare.None open of the lock file as a cross-process lock, retrying
    /// every 10 ms while the low 16 bits of HResult are one of the three listed codes; other IO
    /// errors propagate. The caller disposes the stream to release it.
    /// </summary>
    async Task<FileStream> LockAsync(CancellationToken token)
    {
        var path=Path.Combine(_folder,".lock");
        while(true)
        {
            token.ThrowIfCancellationRequested();
            WorkspaceBackupArchive.RejectReparseAncestors(path);
            try
            {
                return new(path,FileMode.OpenOrCreate,FileAccess.ReadWrite,
                    FileShare.None,1,FileOptions.Asynchronous);
            }
            catch(IOException ex)when((ex.HResult&0xffff)
                is 11 or 32 or 33) { await Task.Delay(10,token); }
        }
    }

    /// <summary>
    /// A missing file yields a fresh State with Version 1 and empty lists, while an existing
    /// zero-length file is treated as invalid.
    /// </summary>
    async Task<State> ReadAsync(CancellationToken token)
    {
        if(!Exists(_path)) return new();
        await using var input=new FileStream(_path,FileMode.Open,
            FileAccess.Read,FileShare.Read,1,FileOptions.Asynchronous);
        if(input.Length<1 || input.Length>MaximumBytes)
            throw new InvalidDataException("Invalid invitation state size.");
        var bytes=new byte[input.Length];
        await input.ReadExactlyAsync(bytes,token);
        try
        {
            // The protection check comes before Unprotect so an unprotected file is refused
            // outright.
            if(!_protector.IsProtected(bytes))
                throw new CryptographicException("Invitation state protection mismatch.");
            var plain=_protector.Unprotect(bytes);
            try
            {
                // The plaintext buffer is zeroed in the finally whether deserialization and
                // validation succeed or fail.
                var state=JsonSerializer.Deserialize<State>(plain,Json);
                if(state is null)throw new InvalidDataException("Empty invitation state.");
                Validate(state);
                return state;
            }
            finally{System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain);}
        }
        catch(Exception ex)when(ex is JsonException or ArgumentException or ArgumentNullException)
        { throw new InvalidDataException("Corrupt invitation state.",ex); }
    }
    /// <summary>
    /// Structural and cryptographic checks on freshly read state; any failure aborts the whole
    /// operation before anything is written.
    /// </summary>
    static void Validate(State s)
    {
        // The limit of 65 rate records follows from the global cap: 64 charges per window allow at
        // most 64 distinct peers, plus the one global record.
        if(s.Version!=1 ||s.ObservedAt.Offset!=TimeSpan.Zero || s.Tickets is null
            || s.Challenges is null || s.Rates is null || s.Tickets.Count>MaximumTickets
            || s.Challenges.Count>MaximumChallenges*MaximumTickets
            || s.Rates.Count>65 || s.Tickets.Any(t=>t is null)
            || s.Challenges.Any(c=>c is null) || s.Rates.Any(r=>r is null)
            || s.Tickets.Select(t=>t.Pending.PendingId).Distinct().Count()!=s.Tickets.Count
            || s.Tickets.Select(t=>t.Secret).Distinct(StringComparer.OrdinalIgnoreCase)
                .Count()!=s.Tickets.Count
            || s.Challenges.Select(c=>c.ChallengeId).Distinct().Count()!=s.Challenges.Count
            || s.Rates.Select(r=>r.Peer).Distinct().Count()!=s.Rates.Count)
            throw new InvalidDataException("Invalid ticket scope.");
        foreach(var ticket in s.Tickets)
        {
            LanPairingInvitationCrypto.ValidateHash(ticket.Secret);
            var p=ticket.Pending;
            LanPairingInvitationCrypto.ValidateId(p.PendingId);
            LanPairingInvitationCrypto.ValidateId(p.InvitationId);
            LanPairingInvitationCrypto.ValidateHash(p.DeviceKey);
            LanPairingInvitationCrypto.ValidateHash(p.CertificateFingerprint);
            LanPairingInvitationCrypto.ValidateDeviceId(p.DeviceId);
            // Each ticket's lifetime must equal InvitationLifetime exactly, and ProvedAt must not
            // lie after the stored ObservedAt.
            if(!Guid.TryParse(p.DeviceId,out _) ||p.ProvedAt>s.ObservedAt ||
                p.ProvedAt.Offset!=TimeSpan.Zero || p.ExpiresAt.Offset!=TimeSpan.Zero ||
                p.ExpiresAt-p.ProvedAt!=LanPairingInvitationStore.InvitationLifetime)
                throw new InvalidDataException("Invalid ticket lifetime.");
        }
        foreach(var challenge in s.Challenges)
        {
            LanInvitationBootstrapCrypto.ValidateChallenge(challenge);
            // The stored fingerprint is used as the pin, so every stored challenge must still bind
            // to a live ticket with a matching secret; a mismatch throws the rejection exception,
            // which ReadAsync does not rewrap.
            var ticket=Match(s,challenge.Hello,challenge.CertificateFingerprint);
            // Expiry later than one minute after ObservedAt cannot come from BeginAsync, whose
            // window is one minute from the clamped current time.
            if(challenge.TicketExpiresAt!=ticket.Pending.ExpiresAt ||
                challenge.ExpiresAt>s.ObservedAt.AddMinutes(1) ||
                !LanPairingInvitationCrypto.EqualHash(challenge.ServerProof,
                    LanInvitationBootstrapCrypto.Mac(
                        ticket.Pending.DeviceKey,challenge,"server",
                        LanInvitationApprovalState.Pending)))
                throw new InvalidDataException("Invalid stored status challenge.");
        }
        // Nonces are compared upper-cased, so two that differ only in letter case count as
        // duplicates.
        if(s.Challenges.GroupBy(c=>c.Hello.PendingId).Any(g=>
            g.Count()>MaximumChallenges ||
            g.Select(c=>c.Hello.ClientNonce.ToUpperInvariant()).Distinct().Count()
                !=g.Count()))
            throw new InvalidDataException("Invalid challenge scope.");
        foreach(var rate in s.Rates)
        {
            // Non-global peers must already be in the normalized form Peer returns; an unparsable
            // one makes Peer throw ArgumentException, which ReadAsync rewraps as corrupt state.
            if((rate.Peer!="global" && Peer(rate.Peer)!=rate.Peer) ||
                rate.Start.Offset!=TimeSpan.Zero || rate.Start>s.ObservedAt ||
                rate.Count<1 || rate.Count>(rate.Peer=="global"?64:10))
                throw new InvalidDataException("Invalid status rate.");
        }
        ValidateCancellationState(s);
    }
    /// <summary>
    /// Serializes and protects the state, zeroes the plaintext, writes a uniquely named temp file
    /// with write-through and moves it over the state file.
    /// </summary>
    async Task WriteAsync(State state,CancellationToken token)
    {
        var plain=JsonSerializer.SerializeToUtf8Bytes(state,Json);
        byte[] protectedBytes;
        try { protectedBytes=_protector.Protect(plain); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain); }
        // Size and protection are checked on the output before anything touches the disk.
        if(protectedBytes.Length>MaximumBytes || !_protector.IsProtected(protectedBytes))
            throw new CryptographicException("Approval protection failed.");
        var temp=Path.Combine(_folder,"state-"+Guid.NewGuid().ToString("N")+".tmp");
        var configured=Path.Combine(_folder,"configured.bin");
        WorkspaceBackupArchive.RejectReparseAncestors(temp);
        try
        {
            // The marker is created with CreateNew only when absent and flushed to disk before the
            // first state file is written.
            if(!Exists(configured))
            {
                await using(var marker=new FileStream(configured,FileMode.CreateNew,
                    FileAccess.Write,FileShare.None,1,
                    FileOptions.WriteThrough))
                {
                    await marker.WriteAsync(new byte[]{1},token);
                    marker.Flush(true);
                }
            }
            await using(var output=new FileStream(temp,FileMode.CreateNew,
                FileAccess.Write,FileShare.None,64*1024,
                FileOptions.WriteThrough|FileOptions.Asynchronous))
            {
                await output.WriteAsync(protectedBytes,token);await output.FlushAsync(token);
                output.Flush(true);
            }
            // Cancellation is checked after the temp file is flushed but before the move, so a
            // cancelled write leaves the old state and the finally deletes the temp file.
            token.ThrowIfCancellationRequested();
            WorkspaceBackupArchive.RejectReparseAncestors(_path);
            // The overwriting move swaps in the new state in one step; afterwards the finally
            // finds no temp file.
            File.Move(temp,_path,true);
        }
        finally{if(Exists(temp))File.Delete(temp);}
    }
    /// <summary>
    /// GetAttributes succeeds for directories too, so any existing entry counts; errors other than
    /// the two not-found types, such as access denied, propagate.
    /// </summary>
    static bool Exists(string path)
    {
        WorkspaceBackupArchive.RejectReparseAncestors(path);
        try{File.GetAttributes(path);return true;}
        catch(FileNotFoundException){return false;}
        catch(DirectoryNotFoundException){return false;}
    }
    /// <summary>
    /// Same flow as BeginAsync, but the hello may match a cancelled receipt as well as a live
    /// ticket, and the MAC comes from the cancellation crypto with false.
    /// </summary>
    internal Task<LanInvitationCancelChallenge> BeginCancellationAsync(
        LanInvitationCancelHello hello,string pin,string remoteIp,CancellationToken token)=>
        RunAsync((state,now)=>{
            var ticket=MatchCancellation(state,hello,pin);
            var existing=state.CancelChallenges.Where(c=>c.Hello.PendingId==hello.PendingId).ToArray();
            if(existing.Any(c=>LanPairingInvitationCrypto.EqualHash(c.Hello.ClientNonce,hello.ClientNonce)))
                throw new LanPairingInvitationRejectedException();
            if(existing.Length+state.Challenges.Count(c=>c.Hello.PendingId==hello.PendingId)>=MaximumChallenges)
                throw new LanPairingInvitationRateLimitException();
            var expires=now.AddMinutes(1)<ticket.Pending.ExpiresAt?now.AddMinutes(1):ticket.Pending.ExpiresAt;
            var challenge=new LanInvitationCancelChallenge(Guid.NewGuid().ToString("N"),hello,pin,
                LanInvitationBootstrapCrypto.RandomSecret(),ticket.Pending.ExpiresAt,expires,"");
            challenge=challenge with{ServerProof=LanInvitationCancellationCrypto.Mac(
                ticket.Pending.DeviceKey,challenge,"server",false)};
            state.CancelChallenges.Add(challenge);
            return challenge;
        },Peer(remoteIp),token);

    /// <summary>
    /// Verifies the client proof and consumes the cancel challenge, but leaves the ticket alone;
    /// the returned authorization is what FinalizeCancellationAsync checks before cancelling.
    /// </summary>
    internal Task<CancellationAuthorization> ConsumeCancellationProofAsync(
        LanInvitationCancelProof proof,string pin,string remoteIp,CancellationToken token,
        LANBEVIA.Core.Storage.DocumentAssetTransaction.Ownership participant)=>
        RunAsync((state,_)=>{
            if(proof is null)throw new LanPairingInvitationRejectedException();
            var ticket=MatchCancellation(state,proof.Hello,pin);
            var challenge=state.CancelChallenges.SingleOrDefault(
                c=>c.ChallengeId==proof.ChallengeId&&c.Hello==proof.Hello)
                    ?? throw new LanPairingInvitationRejectedException();
            if(!LanPairingInvitationCrypto.EqualHash(proof.ClientProof,
                LanInvitationCancellationCrypto.Mac(ticket.Pending.DeviceKey,
                    challenge,"client",false)))
                throw new LanPairingInvitationRejectedException();
            state.CancelChallenges.Remove(challenge);
            return new CancellationAuthorization(challenge,ticket.Pending.External(),
                ticket.TicketHash);
        },Peer(remoteIp),token,participant);

    internal Task<LanInvitationCancelAck> FinalizeCancellationAsync(
        CancellationAuthorization authorization,CancellationToken token,
        LANBEVIA.Core.Storage.DocumentAssetTransaction.Ownership participant)=>
        RunAsync((state,now)=>{
            var stored=authorization.Challenge;
            var identity=MatchCancellation(state,stored.Hello,stored.CertificateFingerprint);
            // Identity is re-derived from the stored challenge, and the authorization is refused
            // if the challenge has expired, the saved pending fields changed or the ticket hash
            // differs.
            if(stored.ExpiresAt<=now||identity.Pending!=
                SavedPending.From(authorization.Pending)||
                !LanPairingInvitationCrypto.EqualHash(identity.TicketHash,
                    authorization.TicketHash))
                throw new LanPairingInvitationRejectedException();
            // Repeating the finalize for an already cancelled id adds no second receipt and still
            // returns a fresh ack.
            if(!state.Cancelled.Any(t=>t.Pending.PendingId==identity.Pending.PendingId))
                state.Cancelled.Add(identity);
            // Status challenges go with the ticket, while cancel challenges stay valid because the
            // new receipt keeps them alive in RunAsync's pruning.
            state.Tickets.RemoveAll(t=>t.Pending.PendingId==identity.Pending.PendingId);
            state.Challenges.RemoveAll(c=>c.Hello.PendingId==identity.Pending.PendingId);
            return new LanInvitationCancelAck(stored.ChallengeId,true,
                LanInvitationCancellationCrypto.Mac(identity.Pending.DeviceKey,
                stored,"ack",true));
        },token:token,participant:participant);

    /// <summary>
    /// A live ticket is turned into receipt form by hashing its secret, so live and cancelled ids
    /// are both checked by comparing the hash of hello.Ticket with a stored hash.
    /// </summary>
    static CancelledTicket MatchCancellation(State state,LanInvitationCancelHello hello,string pin)
    {
        try{LanInvitationCancellationCrypto.ValidateHello(hello);LanPairingInvitationCrypto.ValidateHash(pin);}
        catch(ArgumentException){throw new LanPairingInvitationRejectedException();}
        var hash=LanInvitationCancellationCrypto.TicketHash(hello.Ticket);
        var ticket=state.Tickets.SingleOrDefault(t=>t.Pending.PendingId==hello.PendingId);
        var identity=ticket is null?state.Cancelled.SingleOrDefault(t=>t.Pending.PendingId==hello.PendingId):new(
            LanInvitationCancellationCrypto.TicketHash(ticket.Secret),ticket.Pending);
        if(identity is null||identity.Pending.InvitationId!=hello.InvitationId||
            identity.Pending.DeviceId!=hello.DeviceId||
            !LanPairingInvitationCrypto.EqualHash(identity.TicketHash,hash)||
            !LanPairingInvitationCrypto.EqualHash(identity.Pending.CertificateFingerprint,pin))
            throw new LanPairingInvitationRejectedException();
        return identity;
    }
    static void ValidateCancellationState(State state)
    {
        if(state.Cancelled==null||state.CancelChallenges==null||state.Cancelled.Any(t=>t==null)||
            state.CancelChallenges.Any(c=>c==null)||
            state.Tickets.Count+state.Cancelled.Count>MaximumTickets||
            state.CancelChallenges.Count>MaximumChallenges*MaximumTickets||
            state.Tickets.Select(t=>t.Pending.PendingId)
                .Concat(state.Cancelled.Select(t=>t.Pending.PendingId))
                .Distinct().Count()!=state.Tickets.Count+state.Cancelled.Count||
            state.CancelChallenges.Select(c=>c.ChallengeId)
                .Concat(state.Challenges.Select(c=>c.ChallengeId))
                .Distinct().Count()!=state.CancelChallenges.Count+state.Challenges.Count)
            throw new InvalidDataException("Invalid cancellation receipt scope.");
        foreach(var t in state.Cancelled)
        {
            LanPairingInvitationCrypto.ValidateHash(t.TicketHash);var p=t.Pending;
            LanPairingInvitationCrypto.ValidateId(p.PendingId);
            LanPairingInvitationCrypto.ValidateId(p.InvitationId);
            LanPairingInvitationCrypto.ValidateHash(p.DeviceKey);
            LanPairingInvitationCrypto.ValidateHash(p.CertificateFingerprint);
            LanPairingInvitationCrypto.ValidateDeviceId(p.DeviceId);
            if(!Guid.TryParse(p.DeviceId,out _)||p.ProvedAt>state.ObservedAt
                ||p.ProvedAt.Offset!=TimeSpan.Zero
                ||p.ExpiresAt.Offset!=TimeSpan.Zero
            ||p.ExpiresAt-p.ProvedAt!=LanPairingInvitationStore.InvitationLifetime)
                throw new InvalidDataException("Invalid cancellation receipt lifetime.");
        }
        foreach(var challenge in state.CancelChallenges)
        {
            LanInvitationCancellationCrypto.ValidateChallenge(challenge);
            var identity=MatchCancellation(state,challenge.Hello,challenge.CertificateFingerprint);
            if(challenge.TicketExpiresAt!=identity.Pending.ExpiresAt||
                challenge.ExpiresAt>state.ObservedAt.AddMinutes(1)||
                !LanPairingInvitationCrypto.EqualHash(challenge.ServerProof,
                    LanInvitationCancellationCrypto.Mac(identity.Pending.DeviceKey,
                        challenge,"server",false)))
                throw new InvalidDataException("Invalid stored cancellation challenge.");
        }
        if(state.Challenges.Select(c=>c.Hello.PendingId).Concat(
            state.CancelChallenges.Select(c=>c.Hello.PendingId)).GroupBy(id=>id)
            .Any(g=>g.Count()>MaximumChallenges)||
            state.CancelChallenges.GroupBy(c=>c.Hello.PendingId).Any(g=>
                g.Count()>MaximumChallenges ||
                g.Select(c=>c.Hello.ClientNonce.ToUpperInvariant()).Distinct().Count()
                    !=g.Count()))
            throw new InvalidDataException("Invalid cancellation challenge scope.");
    }
    /// <summary>
    /// Returns the existing secret when the saved fields are identical; otherwise creates a ticket
    /// only if the caller says it is still pending and the id was never cancelled, subject to the
    /// same cap as CreateAsync.
    /// </summary>
    internal Task<string> GetOrCreateRecoveredTicketAsync(LanPairingPendingApproval pending,
        bool stillPending,CancellationToken token,LANBEVIA.Core.Storage.DocumentAssetTransaction.Ownership participant)=>
        RunAsync((state,_)=>{
            var saved=SavedPending.From(pending);
            var existing=state.Tickets.SingleOrDefault(t=>t.Pending.PendingId==pending.PendingId);
            if(existing is not null)
            {
                if(existing.Pending!=saved)throw new LanPairingInvitationRejectedException();
                return existing.Secret;
            }
            if(!stillPending || state.Cancelled.Any(t=>t.Pending.PendingId==pending.PendingId))
                throw new LanPairingInvitationRejectedException();
            if(state.Tickets.Count+state.Cancelled.Count>=MaximumTickets)
                throw new LanPairingInvitationRateLimitException();
            var ticket=LanInvitationBootstrapCrypto.RandomSecret();
            state.Tickets.Add(new(ticket,saved,false));return ticket;
        },token:token,participant:participant);

    /// <summary>
    /// Moves a live ticket into Cancelled by its secret's hash and drops every challenge for the
    /// id; with no live ticket only the challenges are dropped. Validate forbids a live ticket and
    /// a receipt sharing an id, so the receipt added here is the only one for its id.
    /// </summary>
    internal Task CancelRecoveredProofAsync(LanPairingPendingApproval pending,
        CancellationToken token,LANBEVIA.Core.Storage.DocumentAssetTransaction.Ownership participant)=>
        RunAsync((state,_)=>{
            var ticket=state.Tickets.SingleOrDefault(t=>t.Pending.PendingId==pending.PendingId);
            if(ticket is not null){
                if(ticket.Pending!=SavedPending.From(pending))throw new LanPairingInvitationRejectedException();
                state.Cancelled.Add(new(LanInvitationCancellationCrypto.TicketHash(ticket.Secret),ticket.Pending));
                state.Tickets.Remove(ticket);
            }
            state.Challenges.RemoveAll(c=>c.Hello.PendingId==pending.PendingId);
            state.CancelChallenges.RemoveAll(c=>c.Hello.PendingId==pending.PendingId);
            return true;
        },token:token,participant:participant);

    /// <summary>
    /// Granted starts false and only GrantAsync sets it; value equality lets the lookups compare
    /// whole records.
    /// </summary>
    sealed record Ticket(string Secret,SavedPending Pending,bool Granted);
    /// <summary>
    /// Copy of the approval's seven fields; record equality compares all of them, which GrantAsync
    /// and the recovery methods rely on.
    /// </summary>
    sealed record SavedPending(string PendingId,string InvitationId,string DeviceId,
        string DeviceKey,string CertificateFingerprint,DateTimeOffset ProvedAt,
        DateTimeOffset ExpiresAt)
    {
        internal static SavedPending From(LanPairingPendingApproval p)=>new(
            p.PendingId,p.InvitationId,p.DeviceId,p.DeviceKey,
            p.CertificateFingerprint,p.ProvedAt,p.ExpiresAt);
        internal LanPairingPendingApproval External()=>new(PendingId,InvitationId,
            DeviceId,DeviceKey,CertificateFingerprint,ProvedAt,ExpiresAt);
    }
    /// <summary>
    /// A mutable class so TakeRate can bump Count and the change lands in the list entry directly.
    /// </summary>
    sealed class Rate
    {
        public Rate(string peer,DateTimeOffset start,int count)
        { Peer=peer;Start=start;Count=count; }
        public string Peer{get;set;}
        public DateTimeOffset Start{get;set;}
        public int Count{get;set;}
    }
    /// <summary>
    /// Serialized shape of the state file; Version must be 1 and ObservedAt must be in UTC, as
    /// Validate checks.
    /// </summary>
    sealed class State
    {
        [JsonRequired]public int Version{get;set;}=1;
        [JsonRequired]public DateTimeOffset ObservedAt{get;set;}
        [JsonRequired]public List<Ticket> Tickets{get;set;}=new();
        [JsonRequired]public List<LanInvitationStatusChallenge> Challenges{get;set;}=new();
        [JsonRequired]public List<Rate> Rates{get;set;}=new();
        /// <summary>
        /// These two lists are not JsonRequired, so state lacking them reads with empty lists.
        /// </summary>
        public List<CancelledTicket> Cancelled{get;set;}=new();
        public List<LanInvitationCancelChallenge> CancelChallenges{get;set;}=new();
    }
    /// <summary>
    /// Carried from ConsumeCancellationProofAsync to FinalizeCancellationAsync, which checks each
    /// field against current state.
    /// </summary>
    internal sealed record CancellationAuthorization(
        LanInvitationCancelChallenge Challenge,
        LanPairingPendingApproval Pending,string TicketHash);
    /// <summary>
    /// A receipt keeps only the hash of the ticket secret, never the secret itself.
    /// </summary>
    sealed record CancelledTicket(string TicketHash,SavedPending Pending);
}
