/*
 * Guides a device through pairing with a nearby PC: choosing the PC, entering a code or scanning a
 * QR, submitting for approval, picking a document and checking whether it is ready for
 * publication. All mutable state sits behind one lock, and each change bumps a version and sends
 * an immutable snapshot to Changed subscribers outside the lock. RunAsync lets only one operation
 * run at a time, and ExecuteAsync turns its exceptions into an error code and a fallback stage.
 * Completion resolves with an outcome once readiness passes, with null after a cancel, or faults
 * if draining fails. CancelAsync closes the session, cancels the lifetime token and waits for the
 * active operation and the callbacks' drain.
 */
using System.Net;
using System.Net.Sockets;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;

namespace LANBEVIA.App.Services;

public sealed class GuidedPairingSession
{
    /// <summary>
    /// Guards every mutable field below; snapshots are taken under it, but handlers are invoked
    /// only after it is released.
    /// </summary>
    readonly object _gate = new();
    readonly GuidedPairingCallbacks _callbacks;
    readonly CancellationTokenSource _lifetime = new();
    readonly CancellationToken _token;
    /// <summary>
    /// Continuations run asynchronously because TrySetResult is called while _gate is held inside
    /// Update.
    /// </summary>
    readonly TaskCompletionSource<GuidedPairingOutcome> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// The running operation's task; duplicate callers get it while busy, and CancelAsync waits on
    /// it.
    /// </summary>
    Task _active = Task.CompletedTask;
    /// <summary>
    /// Set by the first CancelAsync so later cancel calls share its task.
    /// </summary>
    Task? _cancel;
    bool _busy, _cancelling;
    long _version;
    /// <summary>
    /// Reused when the same inputs are resubmitted. It is reset to Empty whenever inputs change, so
    /// the next submit gets a new id.
    /// </summary>
    Guid _attemptId;
    GuidedPairingStage _stage;
    GuidedPairingError _error;
    NearbyPcSelection? _pc;
    GuidedPairingMethod _method;
    string _name;
    string _code = "", _qr = "";
    GuidedPairingApproval? _approval;
    GuidedPairingDocumentTarget? _document;
    PublicationDeviceStatus? _documentStatus;

    public GuidedPairingSession(GuidedPairingCallbacks callbacks, string deviceName = "")
    {
        _callbacks = callbacks ?? throw new ArgumentNullException(nameof(callbacks));
        _name = deviceName ?? "";
        _token = _lifetime.Token;
    }

    public GuidedPairingSnapshot State { get { lock (_gate) return Snapshot(); } }
    public Task<GuidedPairingOutcome?> Completion => _completion.Task;
    /// <summary>
    /// Mirrors SubmitAsync's checks. Once approved, only an open, idle session is needed; otherwise
    /// a PC, a name of at most 128 UTF-8 bytes, and a credential of at most 128 bytes (code) or
    /// 8192 bytes (QR).
    /// </summary>
    public bool CanSubmit { get { lock (_gate) return Open && !_busy && (_approval is not null || (_pc is not null && Clean(_name) && Credential(_method == GuidedPairingMethod.Code ? _code : _qr, _method == GuidedPairingMethod.Code ? 128 : 8192))); } }
    public event Action<GuidedPairingSnapshot>? Changed;
    /// <summary>
    /// False once cancelling starts or Completion settles; edits and new operations then do
    /// nothing.
    /// </summary>
    bool Open => !_cancelling && !_completion.Task.IsCompleted;
    /// <summary>
    /// The snapshot exposes the code but only whether a QR payload is held.
    /// </summary>
    GuidedPairingSnapshot Snapshot() => new(_version, _stage, _error, _busy, _pc, _method, _name, _code, _qr.Length > 0, _approval, _document, _documentStatus);

    public void SetCode(string value) => Edit(() => _code = value ?? "");
    public void SetDeviceName(string value) => Edit(() => _name = value ?? "");
    /// <summary>
    /// Enum.IsDefined rejects cast integers outside the enum before they reach state.
    /// </summary>
    public void SetMethod(GuidedPairingMethod value) { if (!Enum.IsDefined(value)) throw new ArgumentOutOfRangeException(nameof(value)); Edit(() => _method = value); }

    void Edit(Action edit)
    {
        GuidedPairingSnapshot snapshot;
        lock (_gate)
        {
            // Edits are dropped while busy or after approval, so later input cannot alter an
            // approved request.
            if (!Open || _busy || _approval is not null) return;
            edit();
            _attemptId = Guid.Empty;
            _error = GuidedPairingError.None;
            // Any edit clears the error and sends the stage back to input.
            _stage = _pc is null ? GuidedPairingStage.ChoosingPc : GuidedPairingStage.Credentials;
            _version++;
            snapshot = Snapshot();
        }
        Notify(snapshot);
    }

    public Task ChoosePcAsync()
    {
        // Once approved, choosing another PC is refused.
        lock (_gate) if (_approval is not null) return Task.CompletedTask;
        // Read before RunAsync overwrites the stage with ChoosingPc, so AwaitingApproval can be
        // restored below.
        var previousStage = State.Stage;
        return RunAsync(GuidedPairingStage.ChoosingPc, async () =>
        {
            var selected = await _callbacks.ChoosePcAsync(_token);
            _token.ThrowIfCancellationRequested();
            // A null result means the picker was dismissed; the previous PC stays.
            if (selected is not null && !ValidPc(selected)) throw new ProofFailure(GuidedPairingError.IdentityMismatch);
            Update(() =>
            {
                var changed = false;
                if (selected is not null)
                {
                    // A change of endpoint, fingerprint or hub id counts as a different PC. It
                    // drops the QR scanned for the old PC and the attempt id.
                    changed = _pc is null || _pc.Endpoint != selected.Endpoint || !_pc.Hint.AdvertisedCertificateFingerprint.Equals(selected.Hint.AdvertisedCertificateFingerprint, StringComparison.OrdinalIgnoreCase) || !_pc.Hint.AdvertisedHubId.Equals(selected.Hint.AdvertisedHubId, StringComparison.OrdinalIgnoreCase);
                    if (changed) { _qr = ""; _attemptId = Guid.Empty; }
                    _pc = selected;
                }
                // Example: while awaiting approval the user reopens the picker and picks the same
                // PC, so changed is false, the id is kept and the stage returns to
                // AwaitingApproval; a different PC leads to Credentials.
                _stage = !changed && _attemptId != Guid.Empty && previousStage == GuidedPairingStage.AwaitingApproval ? GuidedPairingStage.AwaitingApproval : _pc is null ? GuidedPairingStage.ChoosingPc : GuidedPairingStage.Credentials;
            });
        });
    }

    public Task ScanQrAsync() => RunAsync(GuidedPairingStage.ReadingQr, async () =>
    {
        var snapshot = State;
        // InputRequired makes ExecuteAsync fall back to ChoosingPc or Credentials.
        if (snapshot.SelectedPc is null || snapshot.Approval is not null) throw new ProofFailure(GuidedPairingError.InputRequired);
        var value = await _callbacks.ScanQrAsync(snapshot.SelectedPc, _token);
        _token.ThrowIfCancellationRequested();
        // A null scan keeps the existing QR.
        if (value is not null && !Credential(value)) throw new ProofFailure(GuidedPairingError.InputRequired);
        Update(() =>
        {
            if (value is not null) { _qr = value; _attemptId = Guid.Empty; }
            _stage = GuidedPairingStage.Credentials;
        });
    });

    public Task SubmitAsync() => RunAsync(GuidedPairingStage.Pairing, async () =>
    {
        var current = State;
        var approval = current.Approval;
        // With an approval already held, for example when retrying after a document or readiness
        // failure, pairing is skipped.
        if (approval is null)
        {
            GuidedPairingRequest request;
            lock (_gate)
            {
                var credential = _method == GuidedPairingMethod.Code ? _code : _qr;
                if (_pc is null || !Clean(_name) || !Credential(credential, _method == GuidedPairingMethod.Code ? 128 : 8192)) throw new ProofFailure(GuidedPairingError.InputRequired);
                // Resubmitting a pending request with the same inputs carries the same attempt id.
                if (_attemptId == Guid.Empty) _attemptId = Guid.NewGuid();
                request = new(_attemptId, _pc, _method, _name, credential);
            }
            approval = await _callbacks.PairAsync(request, _token);
            _token.ThrowIfCancellationRequested();
            if (approval is null || !Enum.IsDefined(approval.Status)) throw new ProofFailure(GuidedPairingError.IdentityMismatch);
            // Pending ends the operation at AwaitingApproval; the user calls SubmitAsync again to
            // poll.
            if (approval.Status == GuidedPairingApprovalStatus.Pending)
            {
                Update(() => _stage = GuidedPairingStage.AwaitingApproval);
                return;
            }
            if (approval.Status == GuidedPairingApprovalStatus.Rejected) throw new ProofFailure(GuidedPairingError.ApprovalRejected);
            // ExecuteAsync maps ApprovalRequired back to the AwaitingApproval stage.
            if (!approval.DeviceApproved) throw new ProofFailure(GuidedPairingError.ApprovalRequired);
            // The approval is checked against the PC captured in the request, not the current
            // field.
            if (!ValidApproval(request.Pc, approval)) throw new ProofFailure(GuidedPairingError.IdentityMismatch);
            Update(() => { _approval = approval; _stage = GuidedPairingStage.SelectingDocument; });
        }

        GuidedPairingDocumentTarget? document = State.Document;
        if (document is null)
        {
            Update(() => _stage = GuidedPairingStage.SelectingDocument);
            document = await _callbacks.SelectDocumentAsync(approval, _token);
            _token.ThrowIfCancellationRequested();
            if (document is null) throw new ProofFailure(GuidedPairingError.DocumentUnavailable);
            try
            {
                // Normalize may throw InvalidDataException, which the catch below maps to
                // DocumentIdentityMismatch.
                var binding = PublicationReadinessPolicy.Normalize(document.Binding);
                // The binding must name the approved device and the approved certificate
                // fingerprint.
                if (!Clean(document.DisplayName, 512) || binding.DeviceId != approval.DeviceId || !binding.PcCertificateFingerprint.Equals(approval.CertificateFingerprint, StringComparison.OrdinalIgnoreCase)) throw new ProofFailure(GuidedPairingError.DocumentIdentityMismatch);
                document = document with { Binding = binding };
            }
            catch (InvalidDataException) { throw new ProofFailure(GuidedPairingError.DocumentIdentityMismatch); }
            // Stored only after passing the checks, so a resubmit skips selection and rechecks
            // readiness.
            Update(() => _document = document);
        }
        Update(() => _stage = GuidedPairingStage.CheckingReadiness);
        var evidence = await _callbacks.CheckReadinessAsync(approval, document.Binding, _token);
        _token.ThrowIfCancellationRequested();
        if (evidence is null) throw new ProofFailure(GuidedPairingError.DocumentNotReady);
        var decision = PublicationReadinessPolicy.Evaluate(document.Binding, evidence.Entry, evidence.Admission);
        Update(() =>
        {
            _documentStatus = decision.Status;
            if (!decision.IsReady)
            {
                _stage = GuidedPairingStage.DocumentPending;
                // Blocked maps to DocumentRejected; any other not-ready status maps to
                // DocumentPending, and a resubmit retries.
                _error = decision.Status == PublicationDeviceStatus.Blocked ? GuidedPairingError.DocumentRejected : GuidedPairingError.DocumentPending;
                return;
            }
            _stage = GuidedPairingStage.Ready;
            _error = GuidedPairingError.None;
            // Credentials are cleared once pairing is finished.
            _code = _qr = "";
            _completion.TrySetResult(new GuidedPairingOutcome(approval, document, evidence.Entry.LatestReceipt));
        });
    });

    Task RunAsync(GuidedPairingStage stage, Func<Task> action)
    {
        TaskCompletionSource finished;
        GuidedPairingSnapshot snapshot;
        lock (_gate)
        {
            // A closed session returns a completed task. While busy, callers join the running
            // operation instead of starting a second one.
            if (!Open) return Task.CompletedTask;
            if (_busy) return _active;
            _busy = true; _stage = stage; _error = GuidedPairingError.None; _version++;
            finished = new(TaskCreationOptions.RunContinuationsAsynchronously); _active = finished.Task;
            snapshot = Snapshot();
        }
        Notify(snapshot);
        // Not awaited: ExecuteAsync catches every exception, so finished.Task always completes
        // successfully.
        _ = ExecuteAsync(action, finished);
        return finished.Task;
    }

    async Task ExecuteAsync(Func<Task> action, TaskCompletionSource finished)
    {
        // Cancellation is swallowed only when the session token caused it; an
        // OperationCanceledException from a callback without that falls through and becomes
        // ParentFailure.
        try { _token.ThrowIfCancellationRequested(); await action(); }
        catch (OperationCanceledException) when (_token.IsCancellationRequested) { }
        catch (Exception exception)
        {
            // Failures after the session closed are ignored, so Cancelling and Cancelled are not
            // overwritten.
            lock (_gate) if (Open)
            {
                _error = exception is ProofFailure failure ? failure.Error : exception is LanPeerWorkspaceConflictException ? GuidedPairingError.PcChangeRequired : exception is LanPairingInvitationRejectedException ? GuidedPairingError.InvitationUnavailable : exception is LanPairingInvitationRateLimitException ? GuidedPairingError.RateLimited : exception is SocketException or TimeoutException ? GuidedPairingError.NetworkUnavailable : GuidedPairingError.ParentFailure;
                // Example: a TimeoutException before approval with a PC chosen gives
                // NetworkUnavailable and the Credentials stage; any failure after approval gives
                // Failed.
                _stage = _approval is not null ? GuidedPairingStage.Failed : _error == GuidedPairingError.ApprovalRequired ? GuidedPairingStage.AwaitingApproval : _pc is null ? GuidedPairingStage.ChoosingPc : GuidedPairingStage.Credentials;
            }
        }
        finally
        {
            GuidedPairingSnapshot snapshot;
            // Busy is cleared on every path, so the next operation can start.
            lock (_gate) { _busy = false; _version++; snapshot = Snapshot(); }
            Notify(snapshot);
            // At Ready, CancelAsync returns early and never uses the token source, so it is
            // disposed here.
            if (snapshot.Stage == GuidedPairingStage.Ready) _lifetime.Dispose();
            finished.TrySetResult();
        }
    }

    void Update(Action update)
    {
        GuidedPairingSnapshot snapshot;
        lock (_gate)
        {
            _token.ThrowIfCancellationRequested();
            // Throws so a racing operation stops before mutating a closed session; ExecuteAsync
            // then swallows or ignores it.
            if (!Open) throw new OperationCanceledException(_token);
            update(); _version++; snapshot = Snapshot();
        }
        Notify(snapshot);
    }

    public Task CancelAsync()
    {
        Task active;
        TaskCompletionSource finished;
        GuidedPairingSnapshot snapshot;
        lock (_gate)
        {
            // A finished pairing cannot be cancelled; the caller just gets the last operation's
            // task.
            if (_stage == GuidedPairingStage.Ready) return _active;
            if (_cancel is not null) return _cancel;
            // Setting _cancelling closes the session before the token fires, so Edit and RunAsync
            // refuse new work at once.
            _cancelling = true; _stage = GuidedPairingStage.Cancelling; _error = GuidedPairingError.None; _version++;
            active = _active; finished = new(TaskCreationOptions.RunContinuationsAsynchronously); _cancel = finished.Task; snapshot = Snapshot();
        }
        Notify(snapshot);
        var tokenCancellationFailed = false;
        // Cancel can throw, for example from a registered callback. That is only recorded, and
        // becomes a drain failure after the waits.
        try { _lifetime.Cancel(); }
        catch (Exception) { tokenCancellationFailed = true; }
        _ = CancelCoreAsync(active, finished, tokenCancellationFailed);
        return finished.Task;
    }

    async Task CancelCoreAsync(Task active, TaskCompletionSource finished, bool tokenCancellationFailed)
    {
        try
        {
            Task drain;
            // A synchronous throw is turned into a faulted task, so WhenAll still waits for the
            // active operation.
            try { drain = _callbacks.CancelAndDrainAsync(); } catch (Exception) { drain = Task.FromException(new GuidedPairingDrainException()); }
            await Task.WhenAll(active, drain);
            if (tokenCancellationFailed) throw new GuidedPairingDrainException();
            GuidedPairingSnapshot snapshot;
            lock (_gate)
            {
                // Credentials are cleared only after the operation and the drain have both
                // finished.
                _stage = GuidedPairingStage.Cancelled; _code = _qr = ""; _version++; snapshot = Snapshot();
            }
            Notify(snapshot);
            _lifetime.Dispose();
            // Completion is typed nullable; null signals cancellation.
            _completion.TrySetResult(null!);
            finished.TrySetResult();
        }
        catch (Exception)
        {
            // Any drain failure ends at DrainFailed, faulting both Completion and the cancel task.
            GuidedPairingSnapshot snapshot;
            lock (_gate)
            {
                _stage = GuidedPairingStage.DrainFailed; _error = GuidedPairingError.DrainFailed; _version++; snapshot = Snapshot();
            }
            Notify(snapshot);
            _completion.TrySetException(new GuidedPairingDrainException());
            finished.TrySetException(new GuidedPairingDrainException());
        }
    }

    public Task DrainAsync() => CancelAsync();
    /// <summary>
    /// Each handler runs separately with its exceptions swallowed, so one subscriber cannot stop
    /// the others or break the caller.
    /// </summary>
    void Notify(GuidedPairingSnapshot snapshot) { foreach (var handler in Changed?.GetInvocationList() ?? []) { try { ((Action<GuidedPairingSnapshot>)handler)(snapshot); } catch (Exception) { } } }

    /// <summary>
    /// Carries the error code that ExecuteAsync puts into state.
    /// </summary>
    sealed class ProofFailure(GuidedPairingError error) : Exception("Guided pairing proof validation failed.")
    {
        public GuidedPairingError Error { get; } = error;
    }

    static bool ValidPc(NearbyPcSelection pc)
    {
        var hint = pc.Hint;
        // Requires a clean display name, a 64-hex-digit fingerprint, and a hub id that is either
        // empty or 32 hex digits in Guid "N" format.
        if (hint is null || !Clean(hint.DisplayName) || !Hash(hint.AdvertisedCertificateFingerprint) || (hint.AdvertisedHubId != "" && !Guid.TryParseExact(hint.AdvertisedHubId, "N", out _))) return false;
        if (hint.Endpoint?.Length is not > 0 or > 256 || !Uri.TryCreate("tcp://" + hint.Endpoint, UriKind.Absolute, out var endpoint) || endpoint.Port is <= 0 or > 65535 || endpoint.UserInfo != "" || endpoint.AbsolutePath != "/" || endpoint.Query != "" || endpoint.Fragment != "" || !IPAddress.TryParse(endpoint.Host.Trim('[', ']'), out var address)) return false;
        return Unicast(address);
    }

    static bool ValidApproval(NearbyPcSelection pc, GuidedPairingApproval approval)
    {
        // The approval must confirm PIN, authentication and approval, and echo the chosen PC's
        // endpoint and fingerprint. If the PC advertised a hub id, the approval's hub id must
        // match it.
        return approval.PinVerified && approval.DeviceAuthenticated && approval.DeviceApproved && Clean(approval.PcName) && DeviceId(approval.DeviceId) && approval.Endpoint == pc.Endpoint && Hash(approval.CertificateFingerprint) && approval.CertificateFingerprint.Equals(pc.Hint.AdvertisedCertificateFingerprint, StringComparison.OrdinalIgnoreCase) && (approval.HubId == "" || Guid.TryParseExact(approval.HubId, "N", out _)) && (pc.Hint.AdvertisedHubId == "" || pc.Hint.AdvertisedHubId.Equals(approval.HubId, StringComparison.OrdinalIgnoreCase));
    }
    static bool Hash(string? value) => value?.Length == 64 && value.All(Uri.IsHexDigit);
    /// <summary>
    /// 1 to 128 ASCII letters, digits, '-', '.' or '_', starting with a letter or digit.
    /// </summary>
    static bool DeviceId(string? value) => value is { Length: > 0 and <= 128 } && char.IsAsciiLetterOrDigit(value[0]) && value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_');
    static bool Unicast(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any) || address.Equals(IPAddress.Broadcast) || address.IsIPv6Multicast) return false;
        if (address.AddressFamily != AddressFamily.InterNetwork) return true;
        var first = address.GetAddressBytes()[0];
        // IPv4 multicast is any first octet from 224 to 239; IPv6 addresses other than unspecified
        // or multicast pass.
        return first is not (>= 224 and <= 239);
    }
    /// <summary>
    /// Names must be non-blank, within the UTF-8 byte limit (128 by default) and free of control
    /// characters.
    /// </summary>
    static bool Clean(string? value, int maximum = 128) => !string.IsNullOrWhiteSpace(value) && System.Text.Encoding.UTF8.GetByteCount(value) <= maximum && !value.Any(char.IsControl);
    /// <summary>
    /// Unlike Clean, allows control characters other than NUL, such as line breaks in a QR payload.
    /// </summary>
    static bool Credential(string? value, int maximum = 8192) => !string.IsNullOrWhiteSpace(value) && System.Text.Encoding.UTF8.GetByteCount(value) <= maximum && !value.Contains('\0');
}
