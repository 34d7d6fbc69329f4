/*
 * Handles the PC side of LAN pairing, serving, peer bookkeeping and publication readiness.
 * Invitation proof attempts are looked up in a journal and checked against the local device before
 * use. Invitations go out over a TLS stream pinned to a candidate fingerprint, under one deadline.
 * Server client tasks are tracked in a set under `_serverLifecycleGate`, and
 * `StopServerAndDrainAsync` tears the server down in a fixed order with a single shared task. Peer
 * capabilities, clock and warnings are kept under `_peerRouteGate` then `_statusGate`, and
 * capabilities are persisted to preferences bound to the pinned fingerprint. Documents and
 * recurring weeks that a client negotiated "publication-readiness-v1" for are turned into
 * readiness bindings and published, reusing an active identical publication so its id is kept.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Buffers.Binary;
using System.Runtime.Versioning;
using System.Threading.Channels;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;
using LANBEVIA.App.Platforms.Windows;

namespace LANBEVIA.App.Services;

public sealed partial class LanSyncService : IReceiptedSyncTransport, ISyncTransport, IRecurringSyncTransport, IAsyncDisposable
{
    /// <summary>
    /// Cancels every unresolved attempt one at a time, in journal order; if one cancellation
    /// throws, the rest are left untouched.
    /// </summary>
    public async Task CancelUnresolvedInvitationProofsAsync(CancellationToken token = default)
    {
        var attempts = await GetUnresolvedInvitationProofsAsync(token).ConfigureAwait(false);
        foreach (var attempt in attempts)
            await CancelUnresolvedInvitationProofAsync(attempt.AttemptId, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns a journal attempt only when its id is valid, it exists, and it belongs to this
    /// device. `SingleOrDefault` also throws if the journal holds the same id twice.
    /// </summary>
    private async Task<LanInvitationSavedProofAttempt> UnresolvedInvitationProofAsync(
        string attemptId, CancellationToken token)
    {
        ThrowIfWorkspaceQuarantined();
        LanPairingInvitationCrypto.ValidateId(attemptId);
        var attempt = (await InvitationProofJournal.ReadAsync(token).ConfigureAwait(false))
            .SingleOrDefault(value => value.AttemptId == attemptId)
            ?? throw new LanPairingInvitationRejectedException();
        RequireRecoveryDevice(attempt);
        return attempt;
    }

    /// <summary>
    /// Both the stored device id and the stored device key must match the attempt. A mismatch
    /// throws the same rejection as a missing attempt, so callers cannot tell the two cases apart.
    /// </summary>
    private void RequireRecoveryDevice(LanInvitationSavedProofAttempt attempt)
    {
        var localDeviceId = _lanPreferences.Get(DeviceIdPreferenceKey, "");
        var localKey = _lanPreferences.Get("garrilin.lan.device.key", "");
        if (localDeviceId != attempt.Challenge.Hello.DeviceId ||
            !LanSecurity.KeysMatch(localKey, attempt.Proof.DeviceKey)) {
            throw new LanPairingInvitationRejectedException();
        }
    }

    /// <summary>
    /// Connects to `endpoint`, completes TLS pinned to `candidatePin`, writes one request frame and
    /// reads one response frame. The connect, handshake and both frames all share one deadline of
    /// `RequestTimeout`.
    /// </summary>
    private async Task<InvitationExchange> SendInvitationFrameAsync(string endpoint,
        string candidatePin, LanInvitationRequest request, CancellationToken token)
    {
        LanInvitationFrames.ValidateRequest(request);
        LanPairingInvitationCrypto.ValidateHash(candidatePin);
        // The raw endpoint is capped at 512 characters before parsing. The host is then limited to
        // 253 characters with no whitespace or control characters, and the port to 1–65535.
        if (endpoint is not { Length: >= 1 and <= 512 })
            throw new ArgumentException("Invalid invitation endpoint.");
        var (host, port) = ParseEndpoint(endpoint);
        if (host is not { Length: >= 1 and <= 253 } ||
            host.Any(character => char.IsWhiteSpace(character) || char.IsControl(character)) ||
            port is < 1 or > 65535)
        {
            throw new ArgumentException("Invalid invitation endpoint.");
        }
        // The linked source fires on either caller cancellation or timeout. The catch below uses
        // `token` to tell which one happened.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(RequestTimeout);
        try
        {
            using var socket = new TcpClient();
            // Disposing the socket on cancellation aborts any connect, handshake or read still in
            // progress. That is why any exception raised while the deadline is cancelled is
            // treated as cancellation or timeout.
            using var cancellation = deadline.Token.Register(socket.Dispose);
            await socket.ConnectAsync(host, port, deadline.Token).ConfigureAwait(false);
            // The pin callback sets this flag when the server certificate does not match the
            // candidate. An `AuthenticationException` is turned into `LanPinMismatchException`
            // only when the flag is set; other handshake failures propagate unchanged.
            var pinMismatch = false;
            using var tls = LanSecurity.CreatePinnedClientStream(socket.GetStream(),
                candidatePin, () => pinMismatch = true);
            try
            {
                await tls.AuthenticateAsClientAsync(InvitationTlsOptions(host),
                    deadline.Token).ConfigureAwait(false);
            }
            catch (AuthenticationException error) when (pinMismatch)
            {
                throw new LanPinMismatchException("Invitation PC TLS certificate did not match the selected candidate.", error);
            }
            await LanInvitationFrames.WriteRequestAsync(tls, request,
                deadline.Token).ConfigureAwait(false);
            var response = await LanInvitationFrames.ReadResponseAsync(tls,
                deadline.Token).ConfigureAwait(false);
            // `RemoteCertificate` is set once client authentication has succeeded. Its fingerprint
            // and the clock timestamp are returned alongside the response.
            return new InvitationExchange(response,
                LanSecurity.Fingerprint(tls.RemoteCertificate!), _registryClock.GetTimestamp());
        }
        catch (Exception error) when (deadline.IsCancellationRequested)
        {
            token.ThrowIfCancellationRequested();
            throw new TimeoutException("Invitation LAN request timed out.", error);
        }
    }

    /// <summary>
    /// Only TLS 1.2 and 1.3 are allowed, and revocation is not checked. Trust comes from the
    /// fingerprint pin, not from the certificate chain.
    /// </summary>
    private static SslClientAuthenticationOptions InvitationTlsOptions(string host) => new()
    {
        TargetHost = host,
        // TOFU endpoints may be IPs, and the peer is pinned explicitly above.
        CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
        EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13
    };

    internal int ActiveServerClientCount
    {
        get { lock (_serverLifecycleGate) return _serverClients.Count; }
    }

    /// <summary>
    /// A tracked task stays in `_serverClients` until it completes. The continuation runs with
    /// `CancellationToken.None`, so removal happens whether the task succeeds, faults or is
    /// cancelled.
    /// </summary>
    private void TrackServerClient(Task task)
    {
        lock (_serverLifecycleGate) _serverClients.Add(task);
        _ = task.ContinueWith(completed =>
        {
            _ = completed.IsFaulted;
            lock (_serverLifecycleGate) _serverClients.Remove(completed);
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// The first call starts the shutdown and stores the task under the lock. Later or concurrent
    /// calls get the same task, so teardown runs only once.
    /// </summary>
    public Task StopServerAndDrainAsync()
    {
        lock (_serverLifecycleGate) return _serverDisposal ??= StopServerCoreAsync();
    }

    /// <summary>
    /// Order matters: flag disposal, cancel, stop accepting and discovery, then withdraw
    /// advertising. After that, wait for the accept and discovery loops, and only then snapshot the
    /// client tasks. The CTS is disposed last, after every task that could observe its token has
    /// finished.
    /// </summary>
    private async Task StopServerCoreAsync()
    {
        _serverDisposed = true;
        if (_serverCts != null) await _serverCts.CancelAsync().ConfigureAwait(false);
        _listener?.Stop();
        _discoveryClient?.Dispose();
        _workspaceChanges?.Dispose();
        await StopNearbyAdvertisingAsync().ConfigureAwait(false);
        await DrainServerTasksAsync(new[] { _acceptLoopTask, _discoveryLoopTask }
            .OfType<Task>()).ConfigureAwait(false);
        Task[] clients;
        // The snapshot is taken after the accept loop has finished, so clients accepted during
        // shutdown are included.
        lock (_serverLifecycleGate) clients = _serverClients.ToArray();
        await DrainServerTasksAsync(clients).ConfigureAwait(false);
        lock (_serverLifecycleGate)
            _serverClients.RemoveWhere(task => task.IsCompleted);
        ReleaseReplacementPcRuntimeLeaseAfterDrain();
        _serverCts?.Dispose();
    }

    /// <summary>
    /// `Task.WhenAll` still waits for every task even when some fault. The exception is discarded
    /// so shutdown continues with the next step.
    /// </summary>
    private static async Task DrainServerTasksAsync(IEnumerable<Task> tasks)
    {
        try { await Task.WhenAll(tasks).ConfigureAwait(false); }
        catch (Exception)
        {
            // Request and accept-loop faults are application-owned per socket.
            // Await the real tasks to make lifecycle cleanup deterministic.
        }
    }

    /// <summary>
    /// Registers a DNS-SD advertisement for each local endpoint that is a literal IP address, in
    /// the background. Each lease is kept in `_nearbyAdvertisementLeases` for later disposal. The
    /// first non-cancellation error stops the remaining registrations and records only the
    /// exception type name.
    /// </summary>
    private void StartNearbyAdvertising(CancellationToken token)
    {
        if (IsolatedTestPreferences.Enabled) return;
        // `CancellationToken.None` makes sure the delegate always starts. Cancellation is handled
        // inside the delegate so it ends quietly.
        _nearbyAdvertising = Task.Run(async () =>
        {
            try
            {
                var advertisement = NearbyPcAdvertisement.Create(DeviceId,
                    DeviceName, LanSecurity.Fingerprint(ServerCertificate),
                    AppVersionDisplay.Version, _listeningPort);
                foreach (var endpoint in LocalEndpoints(_listeningPort))
                {
                    token.ThrowIfCancellationRequested();
                    if (!IPAddress.TryParse(ParseEndpoint(endpoint).Host, out var address))
                        continue;
                    var lease = await WindowsNearbyPcDnsSdAdvertiser.RegisterAsync(
                        advertisement, address, "docdsign-" + DeviceId + ".local",
                        token: token).ConfigureAwait(false);
                    _nearbyAdvertisementLeases.Add(lease);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception error)
            {
                NearbyAdvertisementLastError = error.GetType().Name;
            }
        }, CancellationToken.None);
    }

    /// <summary>
    /// The registration task is awaited first so no lease can be added after the snapshot below. A
    /// lease whose disposal throws stays in the list and its error type is recorded.
    /// </summary>
    private async Task StopNearbyAdvertisingAsync()
    {
        if (_nearbyAdvertising is not null)
            await _nearbyAdvertising.ConfigureAwait(false);
        foreach (var lease in _nearbyAdvertisementLeases.ToArray())
        {
            try
            {
                await lease.DisposeAsync().ConfigureAwait(false);
                _nearbyAdvertisementLeases.Remove(lease);
            }
            catch (Exception error)
            {
                NearbyAdvertisementLastError = error.GetType().Name;
            }
        }
    }

    /// <summary>
    /// Lock order is `_peerRouteGate` then `_statusGate`, the same order `RecordPeerProtocol` uses.
    /// Returns null while the pinned fingerprint is not a valid key.
    /// </summary>
    public LanProtocolCapabilities? PeerCapabilities
    {
        get
        {
            lock (_peerRouteGate)
            {
                var pin = PeerCertificateFingerprint;
                lock (_statusGate)
                {
                    if (!LanSecurity.IsValidDeviceKey(pin)) return null;
                    // A different pin means the in-memory capabilities belong to another PC, so
                    // they are dropped and reloaded.
                    if (_peerCapabilitiesPin != pin)
                    {
                        _peerCapabilities = null;
                        _peerCapabilitiesPin = pin;
                    }
                    if (_peerCapabilities is null)
                    {
                        const string key = PeerCapabilitiesKey;
                        // With no stored value, "null" deserializes to a null cache and nothing is
                        // loaded. Values over 16 KiB are ignored without being parsed.
                        var json = _lanPreferences.Get(key, "null");
                        if (json.Length <= 16 * 1024)
                        {
                            try
                            {
                                var cache = System.Text.Json.JsonSerializer.Deserialize<PeerCapabilityCache>(
                                    json, JsonOptions);
                                // The persisted cache is accepted only if it was written for this
                                // device id and this pin, and its capabilities are well formed.
                                // Otherwise the field stays null and the preference is read again
                                // on the next access.
                                if (cache is not null &&
                                    cache.DeviceId == _lanPreferences.Get(DeviceIdPreferenceKey, "") &&
                                    LanSecurity.KeysMatch(cache.Fingerprint, pin) &&
                                    cache.Capabilities.IsWellFormed)
                                    _peerCapabilities = cache.Capabilities;
                            }
                            catch (System.Text.Json.JsonException) { }
                        }
                    }
                    return _peerCapabilities;
                }
            }
        }
    }

    public LanClockObservation? PeerClock { get { lock (_statusGate) return _peerClock; } }
    public IReadOnlyList<LanDocumentCompatibilityWarning> PeerCompatibilityWarnings
    { get { lock (_statusGate) return _peerCompatibilityWarnings; } }

    public LanProtocolCapabilities? CapabilitiesForDevice(string deviceId) =>
        _deviceCapabilities.GetValueOrDefault(deviceId);
    /// <summary>
    /// A hub checks documents against its own current capabilities. Otherwise it uses the cached
    /// capabilities of the pinned peer, which may be null.
    /// </summary>
    public LanProtocolCompatibility SigningCompatibility(LANBEVIA.Core.Models.LANBEVIADocument document) =>
        LanProtocolCompatibility.CheckDocument(document,
            _isHub ? LanProtocolCapabilities.Current : PeerCapabilities);
    /// <summary>
    /// Returns the last clock observation only while the peer is not failed and the device time is
    /// not in the future. It must also be at most five minutes old: an observation four minutes old
    /// is returned, one six minutes old gives null.
    /// </summary>
    public LanClockObservation? FreshPeerClock
    {
        get
        {
            lock (_statusGate)
            {
                var observed = _peerClock;
                return !_peerFailed && observed is not null &&
                    _registryClock.GetUtcNow() >= observed.DeviceTime &&
                    _registryClock.GetUtcNow() - observed.DeviceTime <=
                    TimeSpan.FromMinutes(5) ? observed : null;
            }
        }
    }

    /// <summary>
    /// Responses that are neither successful nor from an authorized peer leave all peer state
    /// unchanged.
    /// </summary>
    private void RecordPeerProtocol(LanSyncResponse response, string command)
    {
        if (!response.Success && !response.AuthorizedPeer) return;
        lock (_peerRouteGate)
        {
            lock (_statusGate)
            {
                // The in-memory value is replaced even when the response carries null or malformed
                // capabilities. It is tied to the current pin so `PeerCapabilities` keeps it until
                // the pin changes.
                _peerCapabilities = response.Capabilities;
                _peerCapabilitiesPin = PeerCertificateFingerprint;
                var capabilities = response.Capabilities;
                // The capabilities are persisted only when they are well formed and the response
                // observed the same certificate fingerprint that is pinned now. The preference is
                // rewritten only when the serialized text changes.
                if (capabilities is not null && capabilities.IsWellFormed &&
                    LanSecurity.KeysMatch(response.ObservedCertificateFingerprint, _peerCapabilitiesPin))
                {
                    // Advisory capabilities are bound to the freshly pinned PC in
                    // this cache; they are never an authentication secret.
                    var cache = System.Text.Json.JsonSerializer.Serialize(
                        new PeerCapabilityCache(DeviceId, _peerCapabilitiesPin, capabilities),
                        JsonOptions);
                    if (_lanPreferences.Get(PeerCapabilitiesKey, "") != cache)
                        _lanPreferences.Set(PeerCapabilitiesKey, cache);
                }
                // Compatibility warnings are replaced only by a pull that returned data. The clock
                // is replaced only when the response carried one.
                if (command == "pull" && response.Data is not null)
                    _peerCompatibilityWarnings = [.. response.CompatibilityWarnings];
                if (response.ClientClock is not null) _peerClock = response.ClientClock;
            }
        }
    }

    /// <summary>
    /// Well-formed client capabilities are remembered per device before the checks, so they stay
    /// stored even if a check below throws. The request document, or an empty document if none was
    /// sent, must fit the client's capabilities. Any supplied document must also fit this PC's
    /// current capabilities.
    /// </summary>
    private void ValidateProtocolRequest(LanSyncRequest request)
    {
        if (request.Capabilities is { } capabilities)
        {
            if (capabilities.IsWellFormed) _deviceCapabilities[request.DeviceId] = capabilities;
            var requestCheck = LanProtocolCompatibility.CheckDocument(
                request.Document ?? new LANBEVIA.Core.Models.LANBEVIADocument(), capabilities);
            if (!requestCheck.IsCompatible) throw new InvalidOperationException(
                LanProtocolText.Describe(requestCheck));
        }
        if (request.Document is { } document)
        {
            var capCheck = LanProtocolCompatibility.CheckDocument(document, LanProtocolCapabilities.Current);
            if (!capCheck.IsCompatible) throw new InvalidOperationException(
                LanProtocolText.Describe(capCheck));
        }
    }

    /// <summary>
    /// A new store object is built on each access, using the current paths and clock.
    /// </summary>
    private PublicationReadinessStore ReadinessStore => new(_store.Paths, _registryClock);
    public string PublicationReadinessLastError => Volatile.Read(ref _publicationReadinessLastError);
    private string PublicationAssignmentsPath => Path.Combine(
        _store.Paths.RootFolder, "publication-readiness-v1", "assignments.json");
    /// <summary>
    /// A successful publish clears the last error. The listed exception types record their message
    /// instead, and any other exception propagates to the caller.
    /// </summary>
    private async Task TryPublishReadinessReceiptsAsync(CancellationToken token)
    {
        try
        {
            await PublishReadinessReceiptsAsync(token).ConfigureAwait(false);
            Volatile.Write(ref _publicationReadinessLastError, "");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or InvalidOperationException or System.Text.Json.JsonException
            or ArgumentException)
        {
            Volatile.Write(ref _publicationReadinessLastError, error.Message);
        }
    }
    /// <summary>
    /// Two bindings count as the same publication when every field but `PublicationId` is equal.
    /// </summary>
    private static bool SamePublication(PublicationReadinessBinding left,
        PublicationReadinessBinding right) =>
        left with { PublicationId = Guid.Empty } == right with { PublicationId = Guid.Empty };
    /// <summary>
    /// Returns null when no department resolves, either file is missing, or either file is empty.
    /// The revision is derived from the working copy's content hash, and each binding gets a fresh
    /// `PublicationId`.
    /// </summary>
    private async Task<PublicationReadinessBinding?> BuildPublicationBindingAsync(
        string deviceId, LANBEVIADataSet data, LANBEVIADocument document,
        LanDeviceDepartmentAccess access, DocumentAssetTransaction.Ownership ownership,
        CancellationToken token)
    {
        var department = LanDeviceDepartmentAccessPolicy.ResolveDepartmentId(data, document);
        if (department is null || !File.Exists(document.WorkingCopyPath) ||
            !File.Exists(document.UnsignedCopyPath)) return null;
        var content = await FileIdentityAsync(document.WorkingCopyPath, token, ownership).ConfigureAwait(false);
        var template = await FileIdentityAsync(document.UnsignedCopyPath, token, ownership).ConfigureAwait(false);
        if (content.Length == 0 || template.Length == 0) return null;
        return new PublicationReadinessBinding
        {
            PublicationId = Guid.NewGuid(),
            DeviceId = deviceId,
            PcCertificateFingerprint = LanSecurity.Fingerprint(ServerCertificate),
            DocumentId = document.Id,
            DepartmentId = department.Value,
            DepartmentAccessRevision = access.Revision,
            Revision = DocumentSigningRevision.CreateForContentHash(document, content.Hash),
            ContentHash = content.Hash,
            ContentSizeBytes = content.Length,
            TemplateHash = template.Hash,
            TemplateSizeBytes = template.Length
        };
    }
    /// <summary>
    /// A missing template gives null. An empty template, or a recomputed template revision that
    /// differs from the snapshot key, throws a conflict instead. The template's identity fills both
    /// the content fields and the template fields.
    /// </summary>
    private async Task<PublicationReadinessBinding?> BuildWeekPublicationBindingAsync(
        string deviceId, RecurringWeekSnapshot snapshot, LanDeviceDepartmentAccess access,
        DocumentAssetTransaction.Ownership ownership, CancellationToken token)
    {
        if (!File.Exists(snapshot.Template.UnsignedCopyPath)) return null;
        var identity = await FileIdentityAsync(snapshot.Template.UnsignedCopyPath,
            token, ownership).ConfigureAwait(false);
        if (identity.Length == 0 || await RecurringTemplateRevision.CreateAsync(
            snapshot.Template, snapshot.Definitions, token).ConfigureAwait(false)
                != snapshot.Key.TemplateRevision)
            throw new StoreConflictException("The published weekly original changed.");
        return new PublicationReadinessBinding
        {
            PublicationId = Guid.NewGuid(),
            DeviceId = deviceId,
            PcCertificateFingerprint = LanSecurity.Fingerprint(ServerCertificate),
            DocumentId = snapshot.Id,
            DepartmentId = snapshot.Key.DepartmentId,
            DepartmentAccessRevision = access.Revision,
            Revision = snapshot.Key.TemplateRevision,
            ContentHash = identity.Hash,
            ContentSizeBytes = identity.Length,
            TemplateHash = identity.Hash,
            TemplateSizeBytes = identity.Length
        };
    }
    private async Task<IReadOnlyList<LanPublicationAssignment>> AddWeekPublicationAssignmentsAsync(
        LanSyncRequest request, IReadOnlyList<RecurringWeekSnapshot> weeks,
        LanDeviceDepartmentAccess access, DocumentAssetTransaction.Ownership ownership,
        CancellationToken token)
    {
        // Only clients that negotiated "publication-readiness-v1" receive week assignments.
        if (request.Capabilities?.Supports("publication-readiness-v1") != true)
            return [];
        var result = new List<LanPublicationAssignment>();
        foreach (var snapshot in weeks)
        {
            var binding = await BuildWeekPublicationBindingAsync(request.DeviceId, snapshot,
                access, ownership, token).ConfigureAwait(false);
            if (binding is not null)
            {
                var existing = await ReadinessStore.GetAsync(binding, token,
                    ownership).ConfigureAwait(false);
                // An active, non-withdrawn identical publication is reused, so its `PublicationId`
                // stays stable across syncs. Otherwise the fresh binding is published in place of
                // the previous id. When no receipt exists yet, the assignment sequence is 0.
                if (existing is not null && !existing.WithdrawnAt.HasValue &&
                    SamePublication(existing.Binding, binding)) binding = existing.Binding;
                var published = await ReadinessStore.PublishAsync(binding,
                    existing?.Binding.PublicationId, token, ownership).ConfigureAwait(false);
                result.Add(new LanPublicationAssignment(binding,
                    published.LatestReceipt?.Sequence ?? 0) { Week = snapshot.Key });
            }
        }
        return result;
    }
    private async Task<LanSyncResponse> AddPublicationAssignmentsAsync(
        LanSyncRequest request, LanSyncResponse response, CancellationToken token)
    {
        // Responses without data, or for clients lacking the capability, are returned unchanged.
        if (request.Capabilities?.Supports("publication-readiness-v1") != true ||
            response.Data is null) return response;
        var assignments = new List<LanPublicationAssignment>();
        // Asset ownership is held across the whole loop, so every load, file read and publish uses
        // the same ownership.
        await using var ownership = await _store.AcquireAssetOwnershipAsync(token)
            .ConfigureAwait(false);
        var data = await _store.WithAssetOwnership(ownership).LoadAsync(token)
            .ConfigureAwait(false);
        var access = await DepartmentAccessStore.GetAsync(
            request.DeviceId, token, ownership).ConfigureAwait(false);
        foreach (var remote in response.Data.Documents.Where(document =>
            !document.RecurringTasksEnabled))
        {
            var document = data.Documents.SingleOrDefault(value => value.Id == remote.Id);
            // A document is skipped when it is missing locally, its `UpdatedAt` differs from the
            // version sent, or the device's department access does not allow it.
            if (document is null || document.UpdatedAt != remote.UpdatedAt ||
                !access.CanAccess(data, document)) continue;
            var binding = await BuildPublicationBindingAsync(request.DeviceId, data,
                document, access, ownership, token).ConfigureAwait(false);
            if (binding is null) continue;
            var existing = await ReadinessStore.GetAsync(binding, token,
                ownership).ConfigureAwait(false);
            if (existing is not null && !existing.WithdrawnAt.HasValue &&
                SamePublication(existing.Binding, binding)) binding = existing.Binding;
            var published = await ReadinessStore.PublishAsync(binding,
                existing?.Binding.PublicationId, token, ownership).ConfigureAwait(false);
            assignments.Add(new LanPublicationAssignment(binding,
                published.LatestReceipt?.Sequence ?? 0));
        }
        return response with { Publications = assignments };
    }
    /// <summary>
    /// Builds admission facts for a receipt. The device counts as authenticated if any approved
    /// entry has its id. `PinVerified` is always true. Capability negotiation is read from what
    /// `ValidateProtocolRequest` last stored for the device.
    /// </summary>
    private PublicationReceiptAdmission ReadinessAdmission(string deviceId,
        LanDeviceDepartmentAccess access, PublicationReadinessBinding binding, bool allowed) =>
        new()
        {
            AuthenticatedDeviceId = deviceId,
            DeviceAuthenticated = ApprovedDevices.Any(device =>
                device.DeviceId == deviceId && device.Approved),
            VerifiedPcCertificateFingerprint = LanSecurity.Fingerprint(ServerCertificate),
            PinVerified = true,
            DepartmentId = binding.DepartmentId,
            DepartmentAccessRevision = access.Revision,
            DepartmentAllowed = allowed,
            CapabilityNegotiated = CapabilitiesForDevice(deviceId)?.Supports(
                "publication-readiness-v1") == true
        };
}
