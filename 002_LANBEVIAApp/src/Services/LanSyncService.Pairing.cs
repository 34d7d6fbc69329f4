/*
 * Serves and consumes catalog-delta pulls and manages how this device pairs with a peer. When a
 * peer pulls, CreateConditionalPullAsync builds the full pull, hashes it and keeps a per-device
 * checkpoint. Depending on the hash the peer already holds, it answers with an "unchanged" marker,
 * a delta of changed documents, or the full catalog. When this device pulls, KnownCatalogHashAsync
 * offers the saved hash only while local files still match it, ExpandCatalogDelta rebuilds and
 * verifies a delta against _peerCatalog, and RememberCatalog stores the result tied to the current
 * fingerprint and pairing code. Pairing input (QR URI, JSON payload or manual address plus code)
 * rewrites peer routes under _peerRouteGate and bumps _peerRouteRevision.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;

namespace LANBEVIA.App.Services;

public sealed partial class LanSyncService : IReceiptedSyncTransport, IRecurringSyncTransport, IAsyncDisposable
{
    /// <summary>
    /// Keys are compared case-insensitively.
    /// </summary>
    private readonly ConcurrentDictionary<string, FileIdentity> _fileIdentities = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _certificateGate = new();
    private string _peerChangeEpoch = "";
    private long _peerChangeSequence = -1;
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _changeWaiters = new(StringComparer.Ordinal);
    /// <summary>
    /// The server side stores empty Fingerprint and Code values. The client-side checkpoint uses
    /// them to tie a catalog to the pairing it came from.
    /// </summary>
    private record CatalogCheckpoint(string Hash, string Fingerprint, string Code, LanSyncResponse Response);
    /// <summary>
    /// Keyed by the requesting device id; the full response kept here is the baseline for that
    /// device's next delta.
    /// </summary>
    private readonly ConcurrentDictionary<string, CatalogCheckpoint> _deviceCatalogs = new(StringComparer.Ordinal);

    private async Task<LanSyncResponse> CreateConditionalPullAsync(LanSyncRequest request, CancellationToken token)
    {
        var response = await CreatePullForPeerAsync(request, token).ConfigureAwait(false);
        // Single-document pulls and peers that do not advertise delta-pull-v1 get the plain
        // response without any catalog hash.
        if (request.FileDocumentId != Guid.Empty || request.Capabilities?.Supports("delta-pull-v1") != true)
            return response;
        var hash = CatalogHash(response);
        // The previous checkpoint is read before it is overwritten below, so this request can
        // still be diffed against it.
        _deviceCatalogs.TryGetValue(request.DeviceId, out var checkpoint);
        // Past 64 devices every checkpoint is dropped. This request still uses the copy read
        // above, but other devices fall back to a full catalog on their next pull.
        if (_deviceCatalogs.Count > 64) _deviceCatalogs.Clear();
        // The full response is stored even when an unchanged or delta reply is sent, because it is
        // what the peer will hold once this pull succeeds.
        _deviceCatalogs[request.DeviceId] = new(hash, "", "", response);
        // The peer already holds this exact catalog, so no documents or files are sent.
        if (request.KnownCatalogHash == hash)
            return response with { Data = null, Files = [], CatalogHash = hash, CatalogUnchanged = true };
        // A delta is only possible when the peer's known hash is the one last served to this
        // device; any other hash gets the full catalog.
        if (checkpoint is not null && checkpoint.Hash == request.KnownCatalogHash)
        {
            var old = checkpoint.Response.Data!.Documents.ToDictionary(document => document.Id);
            var oldFiles = checkpoint.Response.Files.ToDictionary(file => file.DocumentId);
            var files = response.Files.ToDictionary(file => file.DocumentId);
            // A document is sent when it is new, when its serialized JSON differs, or when its
            // file entry is missing or unequal. For example, with A, B and C where only B was
            // edited, Documents becomes [B] and Files holds only B's entry.
            var documents = response.Data!.Documents.Where(document =>
                !old.TryGetValue(document.Id, out var previous) || JsonSerializer.Serialize(document, JsonOptions) != JsonSerializer.Serialize(previous, JsonOptions) ||
                !oldFiles.TryGetValue(document.Id, out var previousFile) || previousFile != files[document.Id]).ToArray();
            var changedIds = documents.Select(document => document.Id).ToHashSet();
            return response with
            {
                CatalogHash = hash,
                CatalogDelta = true,
                CatalogDocumentIds = response.Data.Documents.Select(document => document.Id).ToArray(),
                Data = response.Data with { Documents = documents },
                Files = response.Files.Where(file => changedIds.Contains(file.DocumentId)).ToArray()
            };
        }
        // The full catalog is sent with its hash so the peer can checkpoint it and ask for deltas
        // later.
        return response with { CatalogHash = hash };
    }

    /// <summary>
    /// Returns the saved hash only when the checkpoint matches the current fingerprint and pairing
    /// code and every listed file still exists locally. An empty string makes the peer send the
    /// full catalog.
    /// </summary>
    private async Task<string> KnownCatalogHashAsync(CancellationToken token)
    {
        var saved = _peerCatalog;
        if (saved is null || saved.Fingerprint != PeerCertificateFingerprint || saved.Code != PairingCode) return "";
        var local = await _store.LoadAsync(token).ConfigureAwait(false);
        foreach (var file in saved.Response.Files)
        {
            var document = local.Documents.SingleOrDefault(item => item.Id == file.DocumentId);
            // A positive TemplateBytes means an unsigned copy must exist as well.
            if (document is null || !File.Exists(document.WorkingCopyPath) ||
                file.TemplateBytes > 0 && !File.Exists(document.UnsignedCopyPath))
                return "";
            // Documents with a local pending change skip the hash checks, so a local edit awaiting
            // upload does not force a full catalog.
            if (!HasLocalPendingChange(local, document.Id))
            {
                // An empty ContentHash skips the working-copy comparison.
                if (file.ContentHash.Length > 0 &&
                    (await FileIdentityAsync(document.WorkingCopyPath, token).ConfigureAwait(false)).Hash != file.ContentHash)
                    return "";
                if (file.TemplateBytes > 0 &&
                    (await FileIdentityAsync(document.UnsignedCopyPath, token).ConfigureAwait(false)).Hash != file.TemplateHash)
                    return "";
            }
        }
        return saved.Hash;
    }

    /// <summary>
    /// Non-delta responses pass through unchanged. A delta is accepted only against the checkpoint
    /// whose hash this device sent, under the same pairing. Its id list must have at most 10,000
    /// distinct, non-empty ids.
    /// </summary>
    private LanSyncResponse ExpandCatalogDelta(LanSyncResponse response, string knownHash)
    {
        if (!response.CatalogDelta) return response;
        var checkpoint = _peerCatalog;
        if (checkpoint is null || checkpoint.Hash != knownHash ||
            checkpoint.Fingerprint != PeerCertificateFingerprint || checkpoint.Code != PairingCode || response.Data is null ||
            response.CatalogDocumentIds.Count is < 0 or > 10_000 || response.CatalogDocumentIds.Any(id => id == Guid.Empty) ||
            response.CatalogDocumentIds.Distinct().Count() != response.CatalogDocumentIds.Count)
            throw new IOException("The document delta does not match the last verified catalog.");
        var documents = checkpoint.Response.Data!.Documents.ToDictionary(document => document.Id);
        var files = checkpoint.Response.Files.ToDictionary(file => file.DocumentId);
        // Delta entries replace checkpoint entries with the same id. Entries not listed in
        // CatalogDocumentIds are dropped when the arrays are rebuilt below.
        foreach (var document in response.Data.Documents) documents[document.Id] = document;
        foreach (var file in response.Files) files[file.DocumentId] = file;
        // Every listed id must resolve to a document and a file, either from the delta or from the
        // checkpoint.
        if (response.CatalogDocumentIds.Any(id => !documents.ContainsKey(id) || !files.ContainsKey(id)))
            throw new IOException("The document delta is incomplete.");
        // Documents and files are rebuilt in the server's id order, so the hash below is computed
        // over the same sequence the server hashed.
        var expanded = response with
        {
            Data = response.Data with { Documents = response.CatalogDocumentIds.Select(id => documents[id]).ToArray() },
            Files = response.CatalogDocumentIds.Select(id => files[id]).ToArray(),
            CatalogDelta = false
        };
        // Recomputing the hash over the rebuilt catalog confirms that the local checkpoint plus
        // the delta reproduces exactly what the server hashed.
        if (CatalogHash(expanded) != response.CatalogHash)
            throw new IOException("The document delta checksum did not match.");
        return expanded;
    }

    /// <summary>
    /// Only a hash that passes the device-key format check is kept. Binding it to the current
    /// fingerprint and code means a re-pair invalidates it through the checks in
    /// KnownCatalogHashAsync and ExpandCatalogDelta.
    /// </summary>
    private void RememberCatalog(LanSyncResponse response)
    {
        if (LanSecurity.IsValidDeviceKey(response.CatalogHash))
            _peerCatalog = new(response.CatalogHash, PeerCertificateFingerprint, PairingCode, response);
    }
    private readonly ConcurrentDictionary<string, LanProtocolCapabilities> _deviceCapabilities = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _publicationProbeGate = new(1, 1);
    private string _publicationReadinessLastError = "";
    private IReadOnlyList<LanPublicationAssignment> _peerPublications = [];
    private readonly HashSet<Guid> _openedPublicationFiles = [];
    private readonly SemaphoreSlim _clientPullGate = new(1, 1);
    private string _recurringCatalogHash = "";
    private string _recurringCatalogPeer = "";
    private readonly SemaphoreSlim _recurringLifecycleGate = new(1, 1);
    private ILocalDataProtector _reservationProtector = NoOpLocalDataProtector.Instance;
    private readonly object _reservationGate = new();
    private readonly object _statusGate = new();
    private readonly object _uploadStoreGate = new();
    private int _listeningPort = DefaultPort;
    private readonly SemaphoreSlim _workspaceSettingsGate = new(1, 1);
    private readonly SemaphoreSlim _workspaceResponseGate = new(1, 1);
    private readonly object _approvedDevicesGate = new();
    private readonly ConcurrentDictionary<Guid, SyncDeliveryReceipt> _deliveryReceipts = new();
    private readonly SemaphoreSlim _receivePushGate = new(1, 1);
    private readonly object _departmentAccessStoreGate = new();
    private readonly object _peerRouteGate = new();
    private readonly SemaphoreSlim _routeRecoveryGate = new(1, 1);
    private readonly object _invitationStoreGate = new();
    private readonly object _serverLifecycleGate = new();
    private readonly SemaphoreSlim _serverStartGate = new(1, 1);
    private readonly HashSet<Task> _serverClients = [];
    private readonly List<DnsSdAdvertisementLease> _nearbyAdvertisementLeases = [];
    public string NearbyAdvertisementLastError { get; private set; } = "";
    private string _peerCapabilitiesPin = "";
    private IReadOnlyList<LanDocumentCompatibilityWarning> _peerCompatibilityWarnings = [];
    public event EventHandler<LanApprovedDevice>? DeviceApprovalRequested;
    public event EventHandler<LANBEVIADataSet>? WorkspaceSettingsChanged;

    /// <summary>
    /// Every dependency has a default. The hub role defaults to Windows, and preferences default to
    /// the isolated test store when that mode is enabled.
    /// </summary>
    public LanSyncService(JsonDocumentStore store, ILanSyncPreferences? preferences = null, bool? isHubOverride = null,
        TimeProvider? registryClock = null, Func<TimeSpan, CancellationToken, string?, Task<LanDiscoveryResult>>? discovery = null,
        ILocalDataProtector? protector = null)
    {
        _store = store;
        _lanPreferences = preferences ?? (IsolatedTestPreferences.Enabled ? new IsolatedTestPreferences() : new MauiLanSyncPreferences());
        _isHub = isHubOverride ?? DeviceInfo.Platform == DevicePlatform.WinUI;
        _registryClock = registryClock ?? TimeProvider.System;
        _discoverPeer = discovery ?? DiscoverHubAsync;
        _reservationProtector = protector ?? NoOpLocalDataProtector.Instance;
        // A real protector replaces the preference store through InitializeReplacementPc and loads
        // invitations. The no-op protector skips both.
        if (protector is not null and not NoOpLocalDataProtector)
        {
            _lanPreferences = InitializeReplacementPc(protector);
            InitializeInvitations(protector);
        }
    }

    public string PeerAddress
    {
        get => _lanPreferences.Get(PeerAddressPreferenceKey, "");
        // The trimmed address becomes both the preferred address and the only endpoint, and a
        // blank value clears the list. Each change bumps the route revision inside the lock.
        set { lock (_peerRouteGate) { var endpoint = value.Trim(); SavePreferredPeerAddress(endpoint); SavePeerEndpoints(string.IsNullOrWhiteSpace(endpoint) ? [] : [endpoint]); Interlocked.Increment(ref _peerRouteRevision); } }
    }
    public bool HasPeerAddress => PeerEndpointCandidates().Count > 0;
    public bool IsHub => _isHub;
    internal long ReceivedDocumentRevision => Volatile.Read(ref _receivedDocumentRevision);
    internal void QuarantineWorkspace() => Volatile.Write(ref _workspaceQuarantined, true);
    private void ThrowIfWorkspaceQuarantined()
    {
        if (Volatile.Read(ref _workspaceQuarantined))
            throw new OperationCanceledException("Restore recovery is unresolved. Restart DocGarriLin to retry recovery.");
    }
    /// <summary>
    /// Generated once as a 32-character hex GUID and persisted, so later reads return the same id.
    /// </summary>
    public string DeviceId
    {
        get
        {
            var saved = _lanPreferences.Get(DeviceIdPreferenceKey, "");
            if (!string.IsNullOrWhiteSpace(saved)) return saved;

            saved = Guid.NewGuid().ToString("N");
            _lanPreferences.Set(DeviceIdPreferenceKey, saved);
            return saved;
        }
    }

    public string DeviceName
    {
        get
        {
            // Hubs report the machine name; other devices report manufacturer and model.
            return _isHub ? Environment.MachineName : $"{DeviceInfo.Current.Manufacturer} {DeviceInfo.Current.Model}".Trim();
        }
    }

    public string PairingCode
    {
        get
        {
            var saved = _lanPreferences.Get(PairingCodePreferenceKey, "");
            if (!string.IsNullOrWhiteSpace(saved)) return saved;

            // The upper bound of GetInt32 is exclusive, so codes range from 100000 to 999998 and
            // always have six digits.
            saved = RandomNumberGenerator.GetInt32(100_000, 999_999).ToString();
            _lanPreferences.Set(PairingCodePreferenceKey, saved);
            return saved;
        }
        set => _lanPreferences.Set(PairingCodePreferenceKey, value.Trim());
    }

    private string PairingApprovalToken
    {
        get
        {
            var saved = _lanPreferences.Get(PairingApprovalTokenPreferenceKey, "");
            if (!string.IsNullOrWhiteSpace(saved)) return saved;

            // Generated once and persisted; it goes out in the pairing payload.
            saved = Guid.NewGuid().ToString("N");
            _lanPreferences.Set(PairingApprovalTokenPreferenceKey, saved);
            return saved;
        }
    }

    private string PeerApprovalToken
    {
        get => _lanPreferences.Get(PeerApprovalTokenPreferenceKey, "");
        set => _lanPreferences.Set(PeerApprovalTokenPreferenceKey, value.Trim());
    }

    public IReadOnlyList<LanApprovedDevice> ApprovedDevices => LoadApprovedDevices();

    public string PrimaryEndpoint()
    {
        // A literal placeholder is returned when no local endpoint is found.
        return LocalEndpoints(_listeningPort).FirstOrDefault() ?? $"PC-IP:{_listeningPort}";
    }

    /// <summary>
    /// The JSON carries every local endpoint, the pairing code, the approval token and the server
    /// certificate fingerprint. This is the same shape that ApplyPairingPayloadCore reads.
    /// </summary>
    public string CreatePairingPayload()
    {
        var endpoints = LocalEndpoints(_listeningPort);
        return JsonSerializer.Serialize(new LanPairingPayload
        {
            Endpoint = endpoints.FirstOrDefault() ?? PrimaryEndpoint(), Endpoints = endpoints, PairingCode = PairingCode,
            DeviceName = DeviceName, ApprovalToken = PairingApprovalToken, CertificateFingerprint = LanSecurity.Fingerprint(ServerCertificate)
        }, JsonOptions);
    }

    public void ApplyPairingPayload(string payload)
    {
        // The revision is bumped before applying, so route users can see that the peer changed.
        lock (_peerRouteGate) { Interlocked.Increment(ref _peerRouteRevision); ApplyPairingPayloadCore(payload); }
    }

    private void ApplyPairingPayloadCore(string payload)
    {
        var trimmed = payload.Trim();
        // URI form: the query is split on '&' and each part on its first '='. Parts without '='
        // are skipped, and both sides are unescaped.
        if (trimmed.StartsWith("garrilin://pair?", StringComparison.OrdinalIgnoreCase))
        {
            var values = trimmed["garrilin://pair?".Length..]
                .Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Select(part => part.Split('=', 2))
                .Where(parts => parts.Length == 2)
                .ToDictionary(parts => Uri.UnescapeDataString(parts[0]), parts => Uri.UnescapeDataString(parts[1]));
            // The PeerAddress setter re-enters _peerRouteGate, which the lock statement allows on
            // the same thread.
            if (values.TryGetValue("endpoint", out var endpoint)) PeerAddress = endpoint;
            // When an endpoints list is present and parses, it overrides the single endpoint set
            // just above.
            if (values.TryGetValue("endpoints", out var endpointList))
            {
                var parsed = SplitEndpoints(endpointList);
                if (parsed.Count > 0) { SavePreferredPeerAddress(parsed[0]); SavePeerEndpoints(parsed); }
            }
            // Only keys present in the URI overwrite stored values; absent keys leave earlier
            // pairing data in place.
            if (values.TryGetValue("code", out var pairingCode)) PairingCode = pairingCode;
            if (values.TryGetValue("token", out var approvalToken)) PeerApprovalToken = approvalToken;
            if (values.TryGetValue("fingerprint", out var fingerprint)) PeerCertificateFingerprint = fingerprint;
            if (values.TryGetValue("name", out var deviceName)) _lanPreferences.Set("garrilin.lan.peer.name", deviceName.Trim());
            return;
        }

        // JSON form: a payload that deserializes to null throws.
        var parsedPayload = JsonSerializer.Deserialize<LanPairingPayload>(trimmed, JsonOptions)
            ?? throw new InvalidOperationException("Invalid DocGarriLin pairing payload.");
        // Endpoint is placed first, blanks are removed, and duplicates are removed
        // case-insensitively. For example, Endpoint "a:1" with Endpoints ["A:1", " b:2 "] gives
        // ["a:1", "b:2"].
        var endpoints = parsedPayload.Endpoints.Where(endpoint => !string.IsNullOrWhiteSpace(endpoint))
            .Select(endpoint => endpoint.Trim()).Prepend(parsedPayload.Endpoint)
            .Where(endpoint => !string.IsNullOrWhiteSpace(endpoint)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (endpoints.Length > 0) { SavePreferredPeerAddress(endpoints[0]); SavePeerEndpoints(endpoints); }
        // Unlike the URI form, the code, token, fingerprint and name are all overwritten.
        PairingCode = parsedPayload.PairingCode; PeerApprovalToken = parsedPayload.ApprovalToken;
        PeerCertificateFingerprint = parsedPayload.CertificateFingerprint; _lanPreferences.Set("garrilin.lan.peer.name", parsedPayload.DeviceName.Trim());
    }

    public bool ApplyManualPairingInput(string addressOrPayload, string pairingCode)
    {
        lock (_peerRouteGate) { Interlocked.Increment(ref _peerRouteRevision); return ApplyManualPairingInputCore(addressOrPayload, pairingCode); }
    }

    /// <summary>
    /// Returns false for blank input or when no endpoint parses. Payload-like input is handed to
    /// ApplyPairingPayload, which bumps the revision a second time.
    /// </summary>
    private bool ApplyManualPairingInputCore(string addressOrPayload, string pairingCode)
    {
        var address = addressOrPayload.Trim();
        if (string.IsNullOrWhiteSpace(address)) return false;
        if (LooksLikePairingPayload(address))
        {
            ApplyPairingPayload(address);
            return true;
        }

        var endpoints = SplitEndpoints(address);
        if (endpoints.Count == 0) return false;

        string? candidateCode = null;
        string? candidateFingerprint = null;
        // The code is parsed before any endpoint is saved, so an invalid code throws and leaves
        // the stored routes unchanged.
        if (!string.IsNullOrWhiteSpace(pairingCode))
            (candidateCode, candidateFingerprint) = ParseManualPairingCode(pairingCode);
        SavePreferredPeerAddress(endpoints[0]);
        SavePeerEndpoints(endpoints);
        if (candidateCode is not null && candidateFingerprint is not null)
        {
            // Switching to a different fingerprint clears the stored approval token. Keeping the
            // same fingerprint keeps it.
            if (!LanSecurity.KeysMatch(PeerCertificateFingerprint, candidateFingerprint)) PeerApprovalToken = "";
            PairingCode = candidateCode;
            PeerCertificateFingerprint = candidateFingerprint;
        }
        return true;
    }

    /// <summary>
    /// Expects "code:fingerprint" and splits at the first colon. The code part must be non-blank
    /// and the fingerprint must pass the device-key format check.
    /// </summary>
    private static (string Code, string Fingerprint) ParseManualPairingCode(string pairingCode)
    {
        var parts = pairingCode.Trim().Split(':', 2);
        if (parts.Length != 2 || string.IsNullOrWhiteSpace(parts[0]) || !LanSecurity.IsValidDeviceKey(parts[1]))
            throw new InvalidOperationException("Scan the PC QR code or copy its complete pairing code.");
        return (parts[0], parts[1]);
    }

    public Task<LanDiscoveryResult> DiscoverHubForPairingCodeAsync(string pairingCode, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        // Only the fingerprint filters discovery; the code part is validated and then ignored.
        var (_, expectedFingerprint) = ParseManualPairingCode(pairingCode);
        return DiscoverHubAsync(timeout, cancellationToken, expectedFingerprint);
    }

    public static bool MatchesPairingCode(LanDiscoveryResult hub, string pairingCode)
    {
        var (_, expectedFingerprint) = ParseManualPairingCode(pairingCode);
        return LanSecurity.KeysMatch(expectedFingerprint, hub.CertificateFingerprint);
    }

    /// <summary>
    /// Only devices already registered can be approved; unknown ids are ignored. The 20-device
    /// limit counts approved entries only, so re-approving refreshes LastSeenAt without hitting it.
    /// </summary>
    public void ApproveDevice(string deviceId)
    {
        lock (_approvedDevicesGate)
        {
            var devices = LoadApprovedDevices().ToList();
            var index = devices.FindIndex(device => device.DeviceId == deviceId);
            if (index >= 0)
            {
                if (!devices[index].Approved && devices.Count(device => device.Approved) >= 20)
                    throw new InvalidOperationException("The twenty approved-device limit has been reached.");
                devices[index] = devices[index] with { Approved = true, LastSeenAt = _registryClock.GetUtcNow() };
                SaveApprovedDevices(devices);
            }
        }
    }

    public string PairingDeviceKey => DeviceKey;

    public void ClearPeerConnection()
    {
        // Hubs throw here; only a non-hub device clears its route, token and fingerprint.
        if (_isHub) throw new InvalidOperationException("Only a tablet can change its peer connection.");
        lock (_peerRouteGate)
        {
            PeerAddress = "";
            PeerApprovalToken = "";
            PeerCertificateFingerprint = "";
        }
    }

    public LanApprovedDevice RegisterCloudDevice(string deviceId, string name, string key)
    {
        lock (_approvedDevicesGate) { return RegisterCloudDeviceCore(deviceId, name, key); }
    }

    /// <summary>
    /// Hub only. The device id must parse as a Guid and the key must be well-formed. A known device
    /// must present the same key and is returned unchanged, keeping its approval state.
    /// </summary>
    private LanApprovedDevice RegisterCloudDeviceCore(string deviceId, string name, string key)
    {
        if (!_isHub || !Guid.TryParse(deviceId, out _) || !LanSecurity.IsValidDeviceKey(key))
            throw new InvalidOperationException("Invalid tablet pairing request.");
        var devices = LoadApprovedDevices().ToList();
        var existing = devices.FirstOrDefault(d => d.DeviceId == deviceId);
        if (existing is not null)
        {
            if (!LanSecurity.KeysMatch(existing.DeviceKey, key))
                throw new UnauthorizedAccessException("Tablet identity does not match. Pair this tablet again.");
            return existing;
        }
        // New devices are saved unapproved, and DeviceApprovalRequested is raised while
        // _approvedDevicesGate is still held.
        var device = new LanApprovedDevice(deviceId, (name ?? "").Trim(), false, _registryClock.GetUtcNow(), key);
        devices.Add(device); SaveApprovedDevices(devices); DeviceApprovalRequested?.Invoke(this, device);
        return device;
    }
}
