/*
 * Extends the LAN sync service with certificate-backed signing of drive checkpoints, resumable
 * chunked file transfer between the PC hub and paired devices, staged verification of uploaded
 * signed PDFs, and long-poll change notifications. The role flag `_isHub` decides which side a
 * method serves. On the hub, checkpoint signing and the pairing codes use the certificate kept in
 * `lan-server.pfx`. On a device, the peer's saved fingerprint is used instead. Both certificate
 * paths share the cached `_serverCertificate` under `_certificateGate`. Change waits are tied to
 * `_peerRouteRevision`, so a result that arrives after the paired PC changed is discarded.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Reservations;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Rendering.Skia;

namespace LANBEVIA.App.Services;

public sealed partial class LanSyncService : IReceiptedSyncTransport, IRecurringSyncTransport, IAsyncDisposable
{
    /// <summary>
    /// Upper bound the downloading side accepts for one received chunk (1 MiB). It sits above the
    /// 256 KiB that `CreateFileChunkResponseAsync` serves per request.
    /// </summary>
    private const int FileChunkBytes = 1048576;
    private const int PreferredServerFileChunkBytes = 262144;
    private X509Certificate2? _serverCertificate;
    private LanWorkspaceChangeSignal? _workspaceChanges;
    private CatalogCheckpoint _peerCatalog;
    private bool _lastPullWasUnchanged;
    private const int DefaultPort = 54731;
    private const int DiscoveryPort = 54732;
    private const string DiscoveryProbe = "GARRILIN_DISCOVER_V1";
    private const string UnknownCommandMessage = "Unknown LAN sync command.";
    private const int MaxPayloadBytes = 157286400;
    private const string PeerAddressPreferenceKey = "garrilin.lan.peer";
    private const string PeerEndpointsPreferenceKey = "garrilin.lan.peer.endpoints";
    private const string PairingCodePreferenceKey = "garrilin.lan.pairing";
    private const string PairingApprovalTokenPreferenceKey = "garrilin.lan.pairing.approvalToken";
    private const string PeerApprovalTokenPreferenceKey = "garrilin.lan.peer.approvalToken";
    private const string DeviceIdPreferenceKey = "garrilin.device.id";
    private const string ApprovedDevicesPreferenceKey = "garrilin.lan.approved.devices";
    private readonly JsonDocumentStore _store;
    private readonly ILanSyncPreferences _lanPreferences;
    private readonly TimeProvider _registryClock;
    private readonly Func<TimeSpan, CancellationToken, string, Task<LanDiscoveryResult>> _discoverPeer;
    private readonly bool _isHub;
    private long _receivedDocumentRevision;
    private TcpListener? _listener;
    private UdpClient? _discoveryClient;
    private CancellationTokenSource? _serverCts;
    private bool _workspaceQuarantined;
    private LanDeviceDepartmentAccessStore _departmentAccessStore;
    private PeerDepartmentAssignment _peerDepartmentAssignment;
    private const string PeerDepartmentAssignmentKey = "garrilin.lan.peer.departments-v1";
    public const int MaxDeviceCustomerNameLength = 80;
    /// <summary>
    /// Generation of the current peer route, read and compared under `_peerRouteGate`. A wait
    /// captures it before sending and refuses to store its result if it has moved since.
    /// </summary>
    private long _peerRouteRevision;
    private VerifiedRoute _verifiedRoute;
    private LanGuidedPairingRouteLease _guidedPairingLease;
    private GuidedRouteSnapshot _guidedRouteSnapshot;
    private ILocalDataProtector _invitationDataProtector;
    private LanPairingInvitationStore _invitationSessions;
    private LanInvitationApprovalTicketStore _invitationApprovalTickets;
    private Task? _acceptLoopTask;
    private Task? _discoveryLoopTask;
    private Task? _serverDisposal;
    private bool _serverDisposed;
    private Task? _nearbyAdvertising;
    private LanProtocolCapabilities? _peerCapabilities;
    private const string PeerCapabilitiesKey = "garrilin.lan.peer.capabilities-v1";
    private LanClockObservation _peerClock;
    private string? _recurringCatalogBaseline;
    private LifecycleCheckpoint _recurringLifecycleCheckpoint;
    private int _recurringLifecycleGeneration;
    private const int RecurringProtocolVersion = 1;
    private FileStream? _replacementPcRuntimeLease;
    private OnlineTaskReservationService? _reservations;
    private const string ReservationEnabledKey = "garrilin.lan.task-reservations-v1";
    private string? _legacyHealthPeerFingerprint;
    private DateTimeOffset? _lastPeerContact;
    private DateTimeOffset? _lastPeerSync;
    private bool _peerFailed;
    private const int BinaryRequestMarker = -1;
    private LanUploadSessionStore _signedUploadSessions;
    private long _receivedBinaryUploadBytes;
    private SettingsResponse _settingsResponse;
    private HubSettings _hubSettings;
    private DateTimeOffset _nextWorkspaceSettingsAttempt;

    /// <summary>
    /// On a device this is the saved peer certificate fingerprint, or null if it fails the key
    /// format check. On the hub it is the fingerprint of the existing certificate, and null when
    /// none can be read, because the lookup never creates one.
    /// </summary>
    internal string? DriveCheckpointFingerprint
    {
        get
        {
            if (!_isHub) return LanSecurity.IsValidDeviceKey(PeerCertificateFingerprint) ? PeerCertificateFingerprint : null;
            lock (_certificateGate) return ExistingCheckpointCertificate() is { } c ? LanSecurity.Fingerprint(c) : null;
        }
    }
    /// <summary>
    /// Returns the cached certificate or loads the pfx with an empty password. I/O, access and
    /// crypto errors become null, so a damaged file looks the same as a missing one. Callers hold
    /// `_certificateGate` because this writes the shared cache.
    /// </summary>
    private X509Certificate2? ExistingCheckpointCertificate()
    {
        // Runtime lifecycle must not create or repair identity authority. A missing or
        // unreadable certificate stalls the checkpoint; setup/explicit recovery owns repair.
        try
        {
            if (_serverCertificate is not null) return _serverCertificate;
            var path = Path.Combine(_store.Paths.RootFolder, "lan-server.pfx");
            if (!File.Exists(path)) return null;
            _serverCertificate = X509CertificateLoader.LoadPkcs12FromFile(path, "", LanSecurity.KeyStorageFlags);
            return _serverCertificate;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException) { return null; }
    }
    /// <summary>
    /// Signs only on the hub, and only when the existing certificate matches the requested
    /// fingerprint, is inside its validity window and has an RSA private key. Any other case
    /// returns false.
    /// </summary>
    internal bool TrySignDriveCheckpoint(byte[] body, string fingerprint, out byte[] certificateBytes, out byte[] signature)
    {
        // Both outputs start empty, so every false return leaves empty arrays rather than partial
        // data.
        certificateBytes = signature = [];
        if (!_isHub) return false;
        lock (_certificateGate)
        {
            var certificate = ExistingCheckpointCertificate();
            if (certificate is null || !LanSecurity.KeysMatch(fingerprint, LanSecurity.Fingerprint(certificate))) return false;
            var now = DateTime.UtcNow;
            // Both bounds are compared in UTC. A certificate that is not yet valid or has expired
            // refuses to sign instead of producing a signature a verifier would reject.
            if (certificate.NotBefore.ToUniversalTime() > now || certificate.NotAfter.ToUniversalTime() < now) return false;
            try
            {
                using var key = certificate.GetRSAPrivateKey();
                if (key is null) return false;
                // Signs a precomputed digest with RSA-PSS over SHA-256. A verifier must rebuild
                // the same purpose-prefixed hash from `DriveCheckpointHash`.
                signature = key.SignHash(DriveCheckpointHash(body), HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
                certificateBytes = certificate.RawData;
                return true;
            }
            catch (CryptographicException) { return false; }
        }
    }
    /// <summary>
    /// Hashes the purpose bytes before the body. A signature therefore covers this checkpoint use
    /// and not the bare body alone.
    /// </summary>
    internal static byte[] DriveCheckpointHash(byte[] body)
    {
        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        digest.AppendData(DriveCheckpointPurpose); digest.AppendData(body);
        return digest.GetHashAndReset();
    }

    /// <summary>
    /// Serves one chunk for the "file" command. Asset ownership is held from loading the workspace
    /// through reading the file, so the listing and the bytes come from one consistent state.
    /// Disabled, private-draft and superseded documents are refused, then department access and
    /// protocol compatibility are checked. The total length and hash go back with every chunk so
    /// the downloader can detect a file that changed mid-transfer.
    /// </summary>
    private async Task<LanSyncResponse> CreateFileChunkResponseAsync(LanSyncRequest request,
        CancellationToken cancellationToken)
    {
        await using var ownership = await _store.AcquireAssetOwnershipAsync(cancellationToken);
        var data = await _store.WithAssetOwnership(ownership).LoadAsync(cancellationToken);
        var document = data.Documents.SingleOrDefault(d => d.Id == request.FileDocumentId &&
            !d.TabletDisabled && !d.IsPrivateDraft && !d.SupersededByDocumentId.HasValue)
            ?? throw new UnauthorizedAccessException("The document is no longer assigned to this tablet.");
        await RequireDepartmentAccessAsync(request, data, document, ownership, cancellationToken);
        var compatibility = LanProtocolCompatibility.CheckDocument(document, request.Capabilities);
        if (!compatibility.IsCompatible) throw new InvalidOperationException(LanProtocolText.Describe(compatibility));
        // A template request serves the unsigned copy; otherwise the working copy is served.
        var path = request.TemplateFile ? document.UnsignedCopyPath : document.WorkingCopyPath;
        var identity = await FileIdentityAsync(path, cancellationToken, ownership);
        // An offset equal to the length is accepted and yields an empty chunk; anything outside
        // 0..length is refused.
        if (request.FileOffset < 0 || request.FileOffset > identity.Length)
            throw new IOException("Invalid document download position.");
        // Example: a 600,000-byte file at offset 524,288 gives min(262,144, 75,712) = 75,712
        // bytes.
        var count = (int)Math.Min(256 * 1024, identity.Length - request.FileOffset);
        var buffer = new byte[count];
        await using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024,
            FileOptions.Asynchronous);
        source.Position = request.FileOffset;
        // Reads exactly `count` bytes, so a file shorter on disk than its recorded length fails
        // here instead of returning a short chunk.
        await source.ReadExactlyAsync(buffer, cancellationToken);
        return new LanSyncResponse
        {
            Success = true,
            ChunkBase64 = Convert.ToBase64String(buffer),
            ContentHash = identity.Hash,
            TotalBytes = identity.Length
        };
    }

    /// <summary>
    /// Without a recurring week, every request this path sends uses the "file" command and protocol
    /// version 0.
    /// </summary>
    private Task DownloadLanFileAsync(LanSyncDocumentFile file, bool template, string target, CancellationToken cancellationToken) =>
        DownloadPeerFileAsync(file, template, target, null, cancellationToken);

    /// <summary>
    /// Downloads into a `.part` file that survives interruptions and resumes from its current
    /// length. The target is replaced only after the whole part matches the expected hash.
    /// </summary>
    private async Task DownloadPeerFileAsync(LanSyncDocumentFile file, bool template, string target,
        RecurringWeekKey? recurringWeek, CancellationToken cancellationToken)
    {
        var expectedHash = template ? file.TemplateHash : file.ContentHash;
        var expectedLength = template ? file.TemplateBytes : file.SizeBytes;
        // No expected hash means the file arrived inline as base64. It is written directly, with
        // no chunking or hash check.
        if (string.IsNullOrEmpty(expectedHash))
        {
            using var legacy = new MemoryStream(Convert.FromBase64String(file.FileBase64));
            await using var legacyOwnership = await _store.AcquireAssetOwnershipAsync(cancellationToken);
            await SyncedFileWriter.WriteAsync(legacy, target, cancellationToken, legacyOwnership);
            return;
        }
        if (!LanSecurity.IsValidDeviceKey(expectedHash) || expectedLength < 0)
            throw new IOException("Invalid document identity.");
        // A target that already has the expected hash needs no transfer.
        if (File.Exists(target) && (await FileIdentityAsync(target, cancellationToken)).Hash == expectedHash) return;

        var downloads = Path.Combine(_store.Paths.RootFolder, "lan-downloads");
        Directory.CreateDirectory(downloads);
        // The part name combines the document id, the expected hash and the template flag. A new
        // version of the content therefore starts a fresh part instead of resuming stale bytes.
        var part = Path.Combine(downloads, $"{file.DocumentId:N}-{expectedHash}-{template}.part");
        // A part longer than expected cannot be a prefix of this file and is discarded. A shorter
        // one is resumed from its end.
        if (File.Exists(part) && new FileInfo(part).Length > expectedLength) File.Delete(part);
        await using var destination = new FileStream(part, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None,
            64 * 1024, FileOptions.Asynchronous);
        destination.Position = destination.Length;
        // Example: expected 600,000 bytes and a 262,144-byte part already present. The loop asks
        // for offset 262,144, then 524,288, and stops at 600,000.
        while (destination.Position < expectedLength)
        {
            var response = await SendToAnyPeerAsync(new LanSyncRequest
            {
                Command = recurringWeek is null ? "file" : "recurring-file",
                PairingCode = PairingCode, ApprovalToken = PeerApprovalToken, DeviceId = DeviceId, DeviceName = DeviceName,
                FileDocumentId = file.DocumentId, TemplateFile = template, FileOffset = destination.Position,
                RecurringWeek = recurringWeek, RecurringProtocolVersion = recurringWeek is null
                    ? 0 : RecurringProtocolVersion
            }, cancellationToken);
            if (!response.Success) throw new IOException(response.Message);
            // Every chunk must report the same hash and total as the catalog entry, so a file
            // replaced on the PC aborts the download instead of mixing versions.
            if (response.ContentHash != expectedHash || response.TotalBytes != expectedLength)
                throw new IOException("The document changed during download. Sync again.");
            var chunk = Convert.FromBase64String(response.ChunkBase64);
            if (chunk.Length == 0 || chunk.Length > FileChunkBytes ||
                destination.Position + chunk.Length > expectedLength) throw new IOException("Invalid document download chunk.");
            await destination.WriteAsync(chunk, cancellationToken);
            // Flushing after each chunk puts the received bytes into the part file before the next
            // request, so a later run can resume from them.
            await destination.FlushAsync(cancellationToken);
        }
        // The stream was opened with `FileShare.None`, so it must be closed before the part can be
        // reopened for hashing.
        await destination.DisposeAsync();
        if ((await FileIdentityAsync(part, cancellationToken)).Hash != expectedHash)
        {
            // The cached identity is dropped along with the file so a later part with the same
            // path is hashed again.
            File.Delete(part); _fileIdentities.TryRemove(part, out _);
            throw new IOException("Document checksum did not match. Sync again.");
        }
        await using (var ownership = await _store.AcquireAssetOwnershipAsync(cancellationToken))
        {
            await using var stream = File.OpenRead(part);
            await SyncedFileWriter.WriteAsync(stream, target, cancellationToken, ownership);
        }
        // Both cache entries are removed because the part is gone and the target now has new
        // contents.
        File.Delete(part); _fileIdentities.TryRemove(part, out _); _fileIdentities.TryRemove(target, out _);
    }

    /// <summary>
    /// Unlike `ExistingCheckpointCertificate`, this getter creates, saves and caches a new
    /// certificate when the pfx is missing. It shares the same cache field and lock.
    /// </summary>
    private X509Certificate2 ServerCertificate
    {
        get
        {
            lock (_certificateGate)
            {
            if (_serverCertificate is not null) return _serverCertificate;
            var path = Path.Combine(_store.Paths.RootFolder, "lan-server.pfx");
            Directory.CreateDirectory(_store.Paths.RootFolder);
            if (File.Exists(path)) _serverCertificate = X509CertificateLoader.LoadPkcs12FromFile(path, "", LanSecurity.KeyStorageFlags);
            else
            {
                using var certificate = LanSecurity.CreateCertificate();
                var encoded = certificate.Export(X509ContentType.Pfx, "");
                File.WriteAllBytes(path, encoded);
                // The generated certificate is disposed. The cached instance is loaded from the
                // exported bytes with the same flags used when reading the file.
                _serverCertificate = X509CertificateLoader.LoadPkcs12(encoded, "", LanSecurity.KeyStorageFlags);
            }
            return _serverCertificate;
            }
        }
    }
    /// <summary>
    /// Stored trimmed and upper-cased. Peer status is reset only when the normalized value actually
    /// differs from the saved one.
    /// </summary>
    private string PeerCertificateFingerprint
    {
        get => _lanPreferences.Get("garrilin.lan.peer.certificate", "");
        set
        {
            var normalized = value.Trim().ToUpperInvariant();
            if (!string.Equals(PeerCertificateFingerprint, normalized, StringComparison.Ordinal)) ResetPeerStatus();
            _lanPreferences.Set("garrilin.lan.peer.certificate", normalized);
        }
    }
    /// <summary>
    /// When the stored key fails validation, a new 32-byte random key is generated, saved as 64 hex
    /// characters and returned.
    /// </summary>
    private string DeviceKey
    {
        get
        {
            var stored = _lanPreferences.Get("garrilin.lan.device.key", "");
            if (LanSecurity.IsValidDeviceKey(stored)) return stored;
            stored = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            _lanPreferences.Set("garrilin.lan.device.key", stored);
            return stored;
        }
    }
    /// <summary>
    /// Reading this can create the server certificate through `ServerCertificate`.
    /// </summary>
    public string ManualPairingCode => PairingCode + ":" + LanSecurity.Fingerprint(ServerCertificate);
    /// <summary>
    /// Empty when no valid peer fingerprint is saved.
    /// </summary>
    public string SavedPeerPairingCode => LanSecurity.IsValidDeviceKey(PeerCertificateFingerprint)
        ? PairingCode + ":" + PeerCertificateFingerprint
        : "";
    /// <summary>
    /// Returns null when the upload is not a signed PDF with a 64-character payload hash and at
    /// least one confirmation, and the caller then writes assets normally. Otherwise it returns an
    /// admission holding staged copies that passed verification. Any failure disposes the admission
    /// and surfaces as a retriable `IOException`.
    /// </summary>
    private static async Task<CapturedPdfAdmission?> PrepareCapturedPdfAdmissionAsync(LanSyncRequest request,
        LANBEVIADocument? existing, string workingPath, byte[] payloadBytes, byte[]? unsignedBytes,
        JsonDocumentStore store, DocumentAssetTransaction.Ownership? ownership,
        CancellationToken cancellationToken)
    {
        // Every incoming asset is staged before use. The final write accepts those exact
        // bytes only after the full verifier passes, so erase-before-hash races and mixed
        // pre-upload original/PDF substitutions cannot promote a mismatched receipt.
        var document = request.Document;
        if (request.QueueItem.Operation != "signed" ||
            request.QueueItem.PayloadHash.Length != 64 || document.Confirmations.Count == 0) return null;
        var admission = new CapturedPdfAdmission(store, ownership, document);
        string failedChecks = "";
        try
        {
            var isPdfPayload = string.Equals(document.OriginalExtension, ".pdf", StringComparison.OrdinalIgnoreCase);
            // Detection runs off the calling thread. It prefers the uploaded payload file when one
            // was received, and falls back to the in-memory bytes.
            if (!isPdfPayload) isPdfPayload = await Task.Run(() =>
                request.TrustedUploadPaths?.TryGetValue(LanUploadAssetRole.Payload, out var signedOriginalPath) == true
                    ? IsPdfFile(signedOriginalPath)
                    : IsPdfPayload(payloadBytes),
                cancellationToken);
            if (!isPdfPayload) return null;

            // Prefer the committed unsigned original. Before the first capture, use the
            // integrity-covered template; a template followed by its original is still anchored.
            var unsignedPath = existing?.UnsignedCopyPath ?? "";
            // The original is taken from the first available source: the committed unsigned copy,
            // the `.template` next to the working path, the supplied unsigned bytes, then an
            // uploaded unsigned file.
            if (!File.Exists(unsignedPath) && File.Exists(workingPath + ".template"))
                unsignedPath = workingPath + ".template";
            string stagedOriginal;
            if (File.Exists(unsignedPath)) stagedOriginal = await admission.StageFileAsync(unsignedPath, cancellationToken);
            else if (unsignedBytes is not null) stagedOriginal = await admission.StageBytesAsync(unsignedBytes, cancellationToken);
            else if (request.TrustedUploadPaths?.TryGetValue(LanUploadAssetRole.Unsigned, out var originalPath) == true)
                stagedOriginal = await admission.StageFileAsync(originalPath, cancellationToken);
            else throw new IOException("The unsigned original is required to verify captured fields. Retry sync.");

            string stagedPayload;
            if (request.TrustedUploadPaths?.TryGetValue(LanUploadAssetRole.Payload, out var signedPath) == true)
                stagedPayload = await admission.StageFileAsync(signedPath, cancellationToken);
            else stagedPayload = await admission.StageBytesAsync(payloadBytes, cancellationToken);

            // The verifier receives a copy of the document pointing at the staged files, so it
            // checks exactly the bytes that will later be written.
            var receipt = await new SignedDocumentVerificationService().VerifyAsync(document with { OriginalExtension = ".pdf", SignedCopyPath = stagedPayload, UnsignedCopyPath = stagedOriginal }, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            if (!receipt.Passed)
            {
                // Up to eight distinct failed check names are kept and appended to the wrapped
                // message in the catch below.
                failedChecks = string.Join("; ", receipt.Items.Where(item => !item.Passed)
                    .Select(item => item.Name).Distinct().Take(8));
                throw new IOException("The signed PDF could not be verified against its captured fields. Retry sync.");
            }
            return admission;
        }
        catch (OperationCanceledException) { await admission.DisposeAsync(); throw; }
        catch (Exception exception)
        {
            await admission.DisposeAsync();
            var reason = failedChecks.Length > 0 ? " Failed checks: " + failedChecks + "." : "";
            // Validation failures are retriable sync failures, never device-agent crashes.
            throw new IOException("The signed PDF could not be verified against its unsigned original and captured fields." + reason + " Retry sync.", exception);
        }
    }

    /// <summary>
    /// A payload counts as PDF if PdfSharp recognizes it, if the marker occurs within the first
    /// 1024 bytes, or if PdfPig can open it. Only PdfPig format errors mean "not a PDF"; other
    /// exceptions propagate to the caller's catch.
    /// </summary>
    private static bool IsPdfPayload(byte[] bytes)
    {
        if (PdfSharp.Pdf.IO.PdfReader.TestPdfFile(bytes) > 0 ||
            bytes.AsSpan(0, Math.Min(bytes.Length, 1024)).IndexOf("%PDF-"u8) >= 0) return true;
        try
        {
            // Magic-less or viewer-recoverable PDF bytes still require a real
            // document — an in-memory stream alone proves nothing.
            using var check = PdfDocument.Open(bytes);
            return true;
        }
        catch (PdfDocumentFormatException) { return false; }
    }

    /// <summary>
    /// Reads at most the first 1024 bytes to look for the marker, then falls back to opening the
    /// file with PdfPig. PdfSharp's test is not used on this path.
    /// </summary>
    private static bool IsPdfFile(string path)
    {
        using var input = File.OpenRead(path);
        var head = new byte[(int)Math.Min(input.Length, 1024)];
        input.ReadExactly(head);
        if (head.AsSpan().IndexOf("%PDF-"u8) >= 0) return true;
        try
        {
            using var check = PdfDocument.Open(path);
            return true;
        }
        catch (PdfDocumentFormatException) { return false; }
    }

    /// <summary>
    /// With an admission, the write goes through it so only the verified staged bytes can be
    /// committed. Without one, the stream is written directly under the given ownership.
    /// </summary>
    private static async Task WriteReceivedAssetAsync(Stream source, string path,
        CapturedPdfAdmission? admission, DocumentAssetTransaction.Ownership? ownership,
        CancellationToken cancellationToken)
    {
        if (admission is null) await SyncedFileWriter.WriteAsync(source, path, cancellationToken, ownership);
        else await admission.WriteAsync(source, path, cancellationToken);
    }

    /// <summary>
    /// Read with `Volatile` so a value written by a sync on another thread is observed.
    /// </summary>
    public bool LastPullWasUnchanged => Volatile.Read(ref _lastPullWasUnchanged);

    /// <summary>
    /// Long-polls the PC for workspace changes. On the hub it returns the local snapshot at once. A
    /// device returns an unsupported notice when the peer lacks "change-notify-v1" or answers with
    /// the unknown-command message. On success the new epoch and sequence become the baseline for
    /// the next wait.
    /// </summary>
    public async Task<LanChangeNotice> WaitForPeerChangeAsync(TimeSpan maximumWait, CancellationToken cancellationToken = default)
    {
        // Zero to 20 seconds, the same ceiling the serving side enforces in milliseconds.
        if (maximumWait < TimeSpan.Zero || maximumWait > TimeSpan.FromSeconds(20))
            throw new ArgumentOutOfRangeException(nameof(maximumWait));
        if (_isHub)
            return _workspaceChanges?.Snapshot("", -1) ?? new LanChangeNotice("", 0, false, false);
        if (PeerCapabilities is null) await CheckPeerAsync(cancellationToken).ConfigureAwait(false);
        if (PeerCapabilities?.Supports("change-notify-v1") != true)
            return new LanChangeNotice("", 0, false, false);
        string epoch;
        long sequence;
        long revision;
        // Captures the baseline and route revision together, so the result can later be matched to
        // the route it was requested on.
        lock (_peerRouteGate)
        {
            epoch = _peerChangeEpoch; sequence = _peerChangeSequence; revision = _peerRouteRevision;
        }
        var response = await SendToExpectedPeerAsync(new LanSyncRequest
        {
            Command = "changes", PairingCode = PairingCode, ApprovalToken = PeerApprovalToken,
            DeviceId = DeviceId, DeviceName = DeviceName, KnownChangeEpoch = epoch,
            KnownChangeSequence = sequence,
            ChangeWaitMilliseconds = (int)maximumWait.TotalMilliseconds
        }, cancellationToken, revision).ConfigureAwait(false);
        if (!response.Success && response.Message == UnknownCommandMessage)
            return new LanChangeNotice("", 0, false, false);
        if (!response.Success) throw new IOException(response.Message);
        var notice = response.ChangeNotice ??
            throw new IOException("The PC change notification is incomplete.");
        // A supported notice must carry an epoch in 32-digit "N" Guid form and a non-negative
        // sequence.
        if (notice.Supported &&
            (!Guid.TryParseExact(notice.Epoch, "N", out _) || notice.Sequence < 0))
            throw new IOException("The PC change sequence is invalid.");
        lock (_peerRouteGate)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The peer changed while waiting, so this notice belongs to the old route and is not
            // stored.
            if (revision != _peerRouteRevision)
                throw new OperationCanceledException("The paired PC changed.", cancellationToken);
            _peerChangeEpoch = notice.Epoch; _peerChangeSequence = notice.Sequence;
        }
        return notice;
    }

    /// <summary>
    /// Serves the "changes" long poll. Each device id gets one semaphore, and a second concurrent
    /// wait from the same device fails at once instead of holding another handler. With no change
    /// signal, the response reports change notification as unsupported.
    /// </summary>
    private async Task<LanSyncResponse> CreateChangeResponseAsync(LanSyncRequest request,
        CancellationToken token)
    {
        // A known sequence of -1 is accepted as the lowest value; epochs over 32 characters and
        // waits over 20,000 ms are refused.
        if (request.KnownChangeSequence < -1 || request.KnownChangeEpoch.Length > 32 ||
            request.ChangeWaitMilliseconds is < 0 or > 20_000)
            throw new IOException("Invalid change notification request.");
        // Never let one device starve the shared handler pool for up to 20 seconds.
        var gate = _changeWaiters.GetOrAdd(request.DeviceId, static _ => new SemaphoreSlim(1, 1));
        if (!await gate.WaitAsync(0, token))
            throw new IOException("A change subscription is already open for this device.");
        try
        {
            var wait = _workspaceChanges is null ? new LanChangeNotice("", 0, false, false) :
                await _workspaceChanges.WaitAsync(request.KnownChangeEpoch, request.KnownChangeSequence,
                    TimeSpan.FromMilliseconds(request.ChangeWaitMilliseconds), token).ConfigureAwait(false);
            // The approval check runs after the wait, immediately before the notice is returned.
            RequireApprovedRecurringPeer(request);
            return new LanSyncResponse { Success = true, ChangeNotice = wait };
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Fingerprints the catalog parts of a response as upper-case hex SHA-256 over their JSON.
    /// Publications contribute only their bindings, and fields not listed here never change the
    /// hash.
    /// </summary>
    private static string CatalogHash(LanSyncResponse response) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
        {
            response.Data,
            response.Files,
            response.CompatibilityWarnings,
            response.RecurringProtocolVersion,
            response.DeviceDepartmentPolicy,
            Publications = response.Publications.Select(item => item.Binding)
        }, JsonOptions)));
}
