/*
 * Runs the hub side of LAN sync and the client discovery and push paths. StartServerAsync opens a
 * TCP listener and starts background loops sharing one linked cancellation token: AcceptLoopAsync
 * hands each connection to HandleClientAsync, and DiscoveryLoopAsync answers UDP probes.
 * DiscoverHubAsync is the client counterpart that broadcasts a probe and takes the first usable
 * reply. Endpoint helpers pick which local IPv4 addresses to advertise. The retained-pull and
 * delivered-update checks decide when a local copy may stand in for a remote one.
 * PushWithReceiptAsync returns a delivery receipt built from the hub's own store or from the
 * acknowledgement of a push.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;

namespace LANBEVIA.App.Services;

public sealed partial class LanSyncService : IReceiptedSyncTransport, ISyncTransport, IRecurringSyncTransport, IAsyncDisposable
{
    /// <summary>
    /// Rewrites the approved-device list without entries whose id equals deviceId. It then stores a
    /// fresh random pairing approval token, so a token value read before the removal no longer
    /// equals the stored one.
    /// </summary>
    public void RemoveDevice(string deviceId)
    {
        // Load, filter and save run under one lock, so a concurrent approval cannot be lost
        // between the read and the write.
        lock (_approvedDevicesGate)
        {
            SaveApprovedDevices(LoadApprovedDevices().Where(device => device.DeviceId != deviceId));
            _lanPreferences.Set(PairingApprovalTokenPreferenceKey, Guid.NewGuid().ToString("N"));
        }
    }

    /// <summary>
    /// Server start is idempotent: a non-hub instance or one that already has a listener returns
    /// without change. On any failure the replacement-PC start lease is released before the
    /// exception is rethrown.
    /// </summary>
    public async Task StartServerAsync(CancellationToken cancellationToken = default)
    {
        // Serializes concurrent starts, because the replacement-PC check is asynchronous and
        // cannot run inside the lock below.
        await _serverStartGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureReplacementPcStartAllowedAsync(cancellationToken).ConfigureAwait(false);
            CancellationToken serverToken;
            lock (_serverLifecycleGate)
            {
                ObjectDisposedException.ThrowIf(_serverDisposed, this);
                ThrowIfWorkspaceQuarantined();
                // This early return leaves through finally only, so the start gate is released and
                // the replacement-PC lease is not released.
                if (!_isHub || _listener is not null) return;
                _store.EnsureFolders();
                _workspaceChanges = new LanWorkspaceChangeSignal(_store.Paths.RootFolder);
                // Linked to the caller's token, so cancelling either that token or _serverCts
                // stops both loops.
                _serverCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                var isolatedTests = IsolatedTestPreferences.Enabled;
                // Isolated test runs bind loopback on an ephemeral port, and the discovery loop
                // below is skipped for them.
                _listener = isolatedTests
                    ? StartIsolatedListener()
                    : StartListener(DefaultPort);
                // Read back from the bound socket, because StartListener may fall back to an
                // OS-chosen port instead of DefaultPort.
                _listeningPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
                serverToken = _serverCts.Token;
                _acceptLoopTask = Task.Run(() => AcceptLoopAsync(serverToken));
                if (!isolatedTests)
                    _discoveryLoopTask = Task.Run(() => DiscoveryLoopAsync(serverToken));
                StartNearbyAdvertising(serverToken);
            }
        }
        catch
        {
            ReleaseReplacementPcFailedStartLease();
            throw;
        }
        finally
        {
            _serverStartGate.Release();
        }
    }

    /// <summary>
    /// Asks the OS for an ephemeral loopback port and retries until the port is neither DefaultPort
    /// nor DiscoveryPort. For example, an assignment equal to DefaultPort is stopped and another
    /// port is requested.
    /// </summary>
    private static TcpListener StartIsolatedListener()
    {
        while (true)
        {
            var candidate = new TcpListener(IPAddress.Loopback, 0);
            candidate.Start();
            var port = ((IPEndPoint)candidate.LocalEndpoint).Port;
            if (port != DefaultPort && port != DiscoveryPort) return candidate;
            candidate.Stop();
        }
    }

    /// <summary>
    /// Tries preferredPort on all interfaces and falls back to an OS-chosen port on
    /// SocketException, such as when the port is in use. A failure of the fallback propagates to
    /// StartServerAsync.
    /// </summary>
    private static TcpListener StartListener(int preferredPort)
    {
        try
        {
            var candidate = new TcpListener(IPAddress.Any, preferredPort);
            candidate.Start();
            return candidate;
        }
        catch (SocketException)
        {
            var fallback = new TcpListener(IPAddress.Any, 0);
            fallback.Start();
            return fallback;
        }
    }

    /// <summary>
    /// Sends one broadcast probe, then waits in 250 ms polls until timeout elapses or cancellation
    /// is requested. It returns the first reply that parses, has a non-blank Endpoint and, when a
    /// fingerprint is given, matches it under LanSecurity.KeysMatch. Malformed replies and receive
    /// timeouts are skipped; other socket errors or InvalidOperationException give null.
    /// </summary>
    public Task<LanDiscoveryResult?> DiscoverHubAsync(TimeSpan timeout, CancellationToken cancellationToken = default, string? certificateFingerprint = null)
        => Task.Run<LanDiscoveryResult?>(() =>
        {
            try
            {
                using var client = new UdpClient(0) { EnableBroadcast = true };
                client.Client.ReceiveTimeout = 250;
                client.Client.SendTimeout = 250;
                var probe = Encoding.UTF8.GetBytes(DiscoveryProbe);
                var stopwatch = Stopwatch.StartNew();
                client.Send(probe, probe.Length, new IPEndPoint(IPAddress.Broadcast, DiscoveryPort));
                while (stopwatch.Elapsed < timeout && !cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        // Poll takes microseconds, so 250 * 1000 is a 250 ms wait before
                        // rechecking the deadline and the token.
                        if (!client.Client.Poll(250 * 1000, SelectMode.SelectRead)) continue;
                        var remote = new IPEndPoint(IPAddress.Any, 0);
                        var payload = client.Receive(ref remote);
                        var result = JsonSerializer.Deserialize<LanDiscoveryResult>(Encoding.UTF8.GetString(payload), JsonOptions);
                        if (result is not null && !string.IsNullOrWhiteSpace(result.Endpoint)
                            && (certificateFingerprint is null || LanSecurity.KeysMatch(certificateFingerprint, result.CertificateFingerprint)))
                            return result;
                    }
                    catch (SocketException error) when (error.SocketErrorCode is SocketError.WouldBlock or SocketError.TimedOut)
                    {
                    }
                    catch (JsonException)
                    {
                    }
                }
            }
            catch (Exception error) when (error is SocketException or InvalidOperationException)
            {
                return null;
            }
            return null;
        }, cancellationToken);

    /// <summary>
    /// Returns one "address:port" per line for display, or a placeholder host with the port when no
    /// IPv4 address qualifies.
    /// </summary>
    public string LocalEndpointHint()
    {
        var endpoints = LocalEndpoints(_listeningPort);
        return endpoints.Length == 0 ? $"PC-IP:{_listeningPort}" : string.Join(Environment.NewLine, endpoints);
    }


    private static string[] LocalEndpoints(int port)
        => NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up
                && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .OrderByDescending(adapter => OperatingSystem.IsWindows()
                && adapter.GetIPProperties().GatewayAddresses.Any(gateway =>
                    gateway.Address.AddressFamily == AddressFamily.InterNetwork
                    && !gateway.Address.Equals(IPAddress.Any)))
            .ThenByDescending(adapter => adapter.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211)
            .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses)
            .Where(address => address.Address.AddressFamily == AddressFamily.InterNetwork)
            .Select(address => $"{address.Address}:{port}")
            .Distinct()
            .ToArray();

    private static string BestEndpointForRemote(IPAddress remoteAddress, int port)
    {
        if (remoteAddress.AddressFamily == AddressFamily.InterNetwork)
        {
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces().Where(adapter => adapter.OperationalStatus == OperationalStatus.Up && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback))
            {
                foreach (var address in adapter.GetIPProperties().UnicastAddresses.Where(address => address.Address.AddressFamily == AddressFamily.InterNetwork))
                {
                    if (IsSameSubnet(address.Address, remoteAddress, address.PrefixLength))
                        return $"{address.Address}:{port}";
                }
            }
        }

        return LocalEndpoints(port).FirstOrDefault() ?? $"PC-IP:{port}";
    }

    private static bool IsSameSubnet(IPAddress localAddress, IPAddress remoteAddress, int prefixLength)
    {
        if (prefixLength is < 0 or > 32) return false;
        var local = localAddress.GetAddressBytes();
        var remote = remoteAddress.GetAddressBytes();
        if (local.Length != 4 || remote.Length != 4) return false;
        // Prefix 0 is special-cased because C# masks a uint shift count to five bits, so a shift
        // by 32 would leave all ones instead of zero.
        var mask = prefixLength == 0 ? 0u : uint.MaxValue << (32 - prefixLength);
        // Big-endian reading makes the first octet the high-order byte, which the left-aligned
        // mask expects.
        var localValue = BinaryPrimitives.ReadUInt32BigEndian(local);
        var remoteValue = BinaryPrimitives.ReadUInt32BigEndian(remote);
        return (localValue & mask) == (remoteValue & mask);
    }

    /// <summary>
    /// Allows one pull at a time. Quarantine is checked after the gate is acquired, so a quarantine
    /// set while waiting is still seen.
    /// </summary>
    public async Task<int> PullFromPeerAsync(CancellationToken cancellationToken = default)
    {
        await _clientPullGate.WaitAsync(cancellationToken);
        try
        {
            ThrowIfWorkspaceQuarantined();
            return await PullAsync(cancellationToken);
        }
        finally
        {
            _clientPullGate.Release();
        }
    }

    /// <summary>
    /// Reports whether a retained local document can stand for the remote one. The layouts must
    /// match, unless the caller flags a delivered pending layout or only recurrence metadata
    /// differs. Confirmations must serialize identically after sorting by Id. The working, template
    /// and signed files, plus each queued payload for this document, must pass their hash checks.
    /// The &amp;&amp; chain stops at the first failed check.
    /// </summary>
    private async Task<bool> IsCompatibleRetainedPullAsync(LANBEVIADocument local, LANBEVIADocument remote,
        LanSyncDocumentFile file, LANBEVIADataSet current, CancellationToken cancellationToken,
        bool deliveredPendingLayout = false, DocumentAssetTransaction.Ownership? participant = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if ((!DocumentSigningRevision.LayoutMatches(local, remote) && !deliveredPendingLayout
                && !IsDeliveredCalendarMetadataUpdate(local, remote, current))
            || JsonSerializer.Serialize(local.Confirmations.OrderBy(item => item.Id), JsonOptions)
            != JsonSerializer.Serialize(remote.Confirmations.OrderBy(item => item.Id), JsonOptions))
            return false;

        var validFiles = await MatchesRetainedSigningWorkingAsync(local, remote, file, cancellationToken,
                deliveredPendingLayout, participant) &&
            await Hashed(local.UnsignedCopyPath, file.TemplateHash, file.TemplateBytes, true)
            && await Hashed(local.SignedCopyPath, local.SignedPayloadHash, local.SignedPayloadSizeBytes, false);
        if (!validFiles)
            return false;
        foreach (var queued in current.SyncQueue.Where(item => item.DocumentId == local.Id))
            if (!await Hashed(queued.PayloadPath, queued.PayloadHash, queued.PayloadSizeBytes, false))
                return false;

        cancellationToken.ThrowIfCancellationRequested();
        return true;
    }

    /// <summary>
    /// Accepts only two signed documents that agree on signing time, recurrence identity, last
    /// signed queue item, a valid payload hash, a positive size, captured fields and confirmations,
    /// with no output delivery pending on either side.
    /// </summary>
    private static bool IsDeliveredPendingLayoutUpdate(
        LANBEVIADocument local,
        LANBEVIADocument remote,
        LANBEVIADataSet current,
        LANBEVIADataSet received)
    {
        if (local.Status != DocumentStatus.Signed || remote.Status != DocumentStatus.Signed
            || local.Confirmations.Count == 0 || local.SignedAt is null
            || local.SignedAt != remote.SignedAt || local.RecurrenceWorkDate != remote.RecurrenceWorkDate
            || local.RecurrenceSequence != remote.RecurrenceSequence
            || local.RecurrenceSeriesId != remote.RecurrenceSeriesId
            || local.RecurrenceTemplateDocumentId != remote.RecurrenceTemplateDocumentId
            || local.OutputDeliveryPending || remote.OutputDeliveryPending
            || local.LastSignedQueueItemId == Guid.Empty || local.LastSignedQueueItemId != remote.LastSignedQueueItemId
            || !LanSecurity.IsValidDeviceKey(local.SignedPayloadHash) || local.SignedPayloadSizeBytes <= 0
            || !string.Equals(local.SignedPayloadHash, remote.SignedPayloadHash, StringComparison.OrdinalIgnoreCase)
            || local.SignedPayloadSizeBytes != remote.SignedPayloadSizeBytes
            || !DocumentSigningRevision.CapturedFieldsMatch(remote, local, local.Confirmations)
            || JsonSerializer.Serialize(local.Confirmations.OrderBy(item => item.Id), JsonOptions)
            != JsonSerializer.Serialize(remote.Confirmations.OrderBy(item => item.Id), JsonOptions))
            return false;
        // Offer the layout only when the receipt ledger proves this exact
        // local archive and each of its queued outputs were delivered.
        var receipts = current.DeliveryReceipts.Concat(received.DeliveryReceipts).ToArray();
        // Receipts from both the current and the received data sets count here. A document with no
        // queued items passes the second clause, because All over an empty sequence is true.
        return HasMatchingReceipt(local, receipts, local.LastSignedQueueItemId, local.SignedPayloadHash, local.SignedPayloadSizeBytes)
               && current.SyncQueue.Where(item => item.DocumentId == local.Id).All(item
                   => HasMatchingReceipt(local, receipts, item.Id, item.PayloadHash, item.PayloadSizeBytes));
    }

    /// <summary>
    /// Recognizes an archived, already delivered document whose only layout difference from the
    /// remote copy is its recurrence schedule. It requires no local pending change and the same
    /// signing time, recurrence identity, queue item, hash and size.
    /// </summary>
    private static bool IsDeliveredCalendarMetadataUpdate(
        LANBEVIADocument local,
        LANBEVIADocument remote,
        LANBEVIADataSet current)
    {
        if (HasLocalPendingChange(current, local.Id)
            || local.Status != DocumentStatus.Archived
            || local.Confirmations.Count == 0 || local.SignedAt is null
            || local.SignedAt != remote.SignedAt || local.OutputDeliveryPending || remote.OutputDeliveryPending
            || !local.RecurrenceEnabled || local.RecurrenceSchedule is null || remote.RecurrenceSchedule is null
            || local.RecurrenceWorkDate != remote.RecurrenceWorkDate
            || local.RecurrenceSequence != remote.RecurrenceSequence
            || local.RecurrenceSeriesId != remote.RecurrenceSeriesId
            || local.RecurrenceTemplateDocumentId != remote.RecurrenceTemplateDocumentId
            || local.LastSignedQueueItemId == Guid.Empty
            || local.LastSignedQueueItemId != remote.LastSignedQueueItemId
            || !LanSecurity.IsValidDeviceKey(local.SignedPayloadHash) || local.SignedPayloadSizeBytes <= 0
            || !string.Equals(local.SignedPayloadHash, remote.SignedPayloadHash, StringComparison.OrdinalIgnoreCase)
            || local.SignedPayloadSizeBytes != remote.SignedPayloadSizeBytes)
            return false;
        // Recurrence metadata is not part of the signing layout. Only the recurrence
        // schedule fields may differ; everything else in the layout must match.
        if (!DocumentSigningRevision.LayoutMatches(local,
                remote with
                {
                    RecurrenceSchedule = local.RecurrenceSchedule,
                    RecurrenceWeekdayMask = local.RecurrenceWeekdayMask
                })) return false;
        // Only the current ledger is consulted here, unlike the pending-layout check. The receipt
        // must be for the PC, with the output saved, and match the size and hash (hash compared
        // case-insensitively).
        return current.DeliveryReceipts.Any(receipt
            => receipt.DocumentId == local.Id && receipt.QueueItemId == local.LastSignedQueueItemId
               && receipt.Destination == "PC" && receipt.OutputSavedAt.HasValue
               && receipt.SizeBytes == local.SignedPayloadSizeBytes
               && string.Equals(receipt.PayloadHash, local.SignedPayloadHash, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// On a hub, the receipt comes from the local store while asset ownership is held. An existing
    /// PC receipt is checked by DeliveryReceiptPolicy.Verify and returned once its output is saved.
    /// Otherwise the receipt is built from the archived signed copy if the document already
    /// accepted this item, or from the item's own payload. Non-hubs push and take the receipt
    /// recorded for the item id.
    /// </summary>
    public async Task<SyncDeliveryReceipt> PushWithReceiptAsync(LANBEVIADocument document, SyncQueueItem item, CancellationToken cancellationToken = default)
    {
        if (_isHub)
        {
            await using var ownership = await _store.AcquireAssetOwnershipAsync(cancellationToken);
            var doc = await _store.WithAssetOwnership(ownership).LoadAsync(cancellationToken);
            var receipt = doc.DeliveryReceipts.FirstOrDefault(r => r.QueueItemId == item.Id && r.Destination == "PC");
            if (receipt is not null)
            {
                DeliveryReceiptPolicy.Verify(receipt, item);
                if (receipt.OutputSavedAt is not null) return receipt;
            }
            var currentDocument = doc.Documents.FirstOrDefault(candidate => candidate.Id == item.DocumentId);
            var alreadyAccepted = currentDocument is not null
                && currentDocument.LastSignedQueueItemId == item.Id
                && string.Equals(currentDocument.SignedPayloadHash, item.PayloadHash, StringComparison.OrdinalIgnoreCase)
                && currentDocument.SignedPayloadSizeBytes == item.PayloadSizeBytes;
            // The trailing separator keeps a sibling folder whose name merely begins with the
            // archive root's name from passing the StartsWith test.
            var pcArchiveRoot = Path.GetFullPath(_store.Paths.GetDepartmentArchiveRoot(doc.SignedRootFolder)) + Path.DirectorySeparatorChar;
            if (alreadyAccepted && currentDocument!.OutputDeliveryPending is false
                && File.Exists(currentDocument.SignedCopyPath)
                && Path.GetFullPath(currentDocument.SignedCopyPath).StartsWith(pcArchiveRoot, StringComparison.OrdinalIgnoreCase))
                return await DeliveryReceiptPolicy.ForFileAsync(item, currentDocument.SignedCopyPath, "PC", true, cancellationToken);
            else
                return await DeliveryReceiptPolicy.ForFileAsync(item, item.PayloadPath, "PC", false, cancellationToken);
        }
        await PushAsync(document, item, cancellationToken);
        // The acknowledgement is expected in _deliveryReceipts under the queue item id once
        // PushAsync returns. TryRemove consumes it, so a second call for the same item does not
        // find it.
        if (!_deliveryReceipts.TryRemove(item.Id, out var acknowledgedReceipt))
            throw new IOException("Delivery acknowledgement is missing.");
        return acknowledgedReceipt;
    }

    public async ValueTask DisposeAsync()
    {
        await StopServerAndDrainAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Answers two probe formats on one bound socket. A binary nearby-PC request is answered from a
    /// separate broadcast sender to the requester's address at NearbyPcDiscovery.Port, listing at
    /// most eight local addresses. The exact text probe is answered on the discovery socket with
    /// JSON naming the endpoint on the requester's subnet. Any other datagram is ignored.
    /// </summary>
    private async Task DiscoveryLoopAsync(CancellationToken cancellationToken, int discoveryPort = DiscoveryPort)
    {
        if (!_isHub || _discoveryClient is not null) return;
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Created lazily inside the loop, so a failed bind is retried after the 750 ms
                // pause instead of ending discovery.
                _discoveryClient ??= CreateDiscoveryClient(discoveryPort);
                var request = await _discoveryClient.ReceiveAsync(cancellationToken);
                // The nearby-PC picker's binary probe is answered from another port to the
                // requester's discovery port, where the picker listens.
                if (NearbyPcDiscovery.Request.TryDecode(request.Buffer, out var probe))
                {
                    var addresses = LocalEndpoints(_listeningPort).Select(endpoint => IPAddress.Parse(ParseEndpoint(endpoint).Host)).Take(8).ToArray();
                    using var sender = NearbyPcUdpAddressing.CreateBroadcastSender();
                    if (new NearbyPcDiscovery.Response(probe.Nonce, DeviceId, DeviceName, LanSecurity.Fingerprint(ServerCertificate),
                        AppVersionDisplay.Version, _listeningPort, addresses).TryEncode(out var answer))
                        await sender.SendToAsync(answer, new IPEndPoint(request.RemoteEndPoint.Address, NearbyPcDiscovery.Port), cancellationToken);
                    continue;
                }
                if (!string.Equals(Encoding.UTF8.GetString(request.Buffer), DiscoveryProbe, StringComparison.Ordinal))
                    continue;
                // The third field is sent empty, and the host name comes from
                // Environment.MachineName rather than DeviceName.
                var payload = JsonSerializer.Serialize(new LanDiscoveryResult(BestEndpointForRemote(request.RemoteEndPoint.Address, _listeningPort),
                    Environment.MachineName, string.Empty, LanSecurity.Fingerprint(ServerCertificate)), JsonOptions);
                var response = Encoding.UTF8.GetBytes(payload);
                await _discoveryClient.SendAsync(response, request.RemoteEndPoint, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // Any other error pauses the loop for 750 ms so a persistent socket fault does not
                // spin. Cancellation during the pause ends the loop.
                try
                {
                    await Task.Delay(750, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Binds IPv4 on all interfaces at the discovery port with broadcast enabled. The socket is
    /// disposed if binding fails, and the error propagates to the discovery loop.
    /// </summary>
    private static UdpClient CreateDiscoveryClient(int discoveryPort)
    {
        var client = new UdpClient(AddressFamily.InterNetwork);
        try
        {
            client.Client.Bind(new IPEndPoint(IPAddress.Any, discoveryPort));
            client.EnableBroadcast = true;
            return client;
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Accepts connections until cancellation or until the listener is cleared. Each connection
    /// runs HandleClientAsync on its own tracked task, so a slow client does not hold up later
    /// accepts.
    /// </summary>
    private async Task AcceptLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested && _listener is not null)
        {
            TcpClient? client = null;
            try
            {
                client = await _listener.AcceptTcpClientAsync(cancellationToken);
                // CancellationToken.None makes Task.Run always start the handler. The handler
                // receives the server token itself and decides how to react to it.
                TrackServerClient(Task.Run(() => HandleClientAsync(client, cancellationToken),
                    CancellationToken.None));
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // After any other accept error the loop waits 750 ms. If the token is cancelled
                // during that wait, the cancellation exception leaves the method instead of
                // reaching the catch above.
                await Task.Delay(750, cancellationToken);
            }
        }
    }
}
