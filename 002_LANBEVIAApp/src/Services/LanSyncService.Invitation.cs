using LANBEVIA.Core.Models;
using LANBEVIA.Core.Publications;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;
using System.Net.Sockets;

namespace LANBEVIA.App.Services;

public sealed partial class LanSyncService : IReceiptedSyncTransport, IRecurringSyncTransport
{
    private async Task<bool> GuidedOwnedRecoveryAsync(JsonDocumentStore store, string fingerprint, GuidedRecoveryCredential recovery, CancellationToken token)
    {
        // The recovery state is trusted only when the ".configured" marker beside it holds exactly
        // one byte of value 1; any other marker makes this return false rather than throw.
        string path = Path.Combine(store.Paths.RootFolder, "lan-invitation-unresolved-v1", "state.bin");
        string confirmation = path + ".configured";
        // Both paths are checked for reparse-point ancestors before any read, so neither file can
        // be reached through a link placed in the workspace tree.
        LANBEVIA.Core.Services.WorkspaceBackupArchive.RejectReparseAncestors(path);
        LANBEVIA.Core.Services.WorkspaceBackupArchive.RejectReparseAncestors(confirmation);
        byte[] marker = await GuidedBoundedMetadataAsync(confirmation, 1, token).ConfigureAwait(false);
        if (marker.Length != 1 || marker[0] != 1)
        {
            return false;
        }

        // The encrypted envelope is capped at FileChunkBytes and must not be empty; a file outside
        // that range throws InvalidDataException instead of returning false.
        byte[] envelope = await GuidedBoundedMetadataAsync(path, FileChunkBytes, token).ConfigureAwait(false);
        // The invitation protector is used when it has been set; otherwise the reservation
        // protector is used. A no-op protector is refused, so plaintext state is never accepted as
        // recovery evidence.
        ILocalDataProtector protector = _invitationDataProtector ?? _reservationProtector;
        if (protector is NoOpLocalDataProtector || !protector.IsProtected(envelope))
        {
            return false;
        }

        // From here on the decrypted bytes are wiped in the finally block on every path, including
        // early returns and exceptions.
        byte[] bytes = protector.Unprotect(envelope);
        try
        {
            // The plaintext gets the same size cap as the envelope, so an envelope that expands on
            // unprotect is rejected before parsing.
            if (bytes.Length > FileChunkBytes)
            {
                return false;
            }
            // The document is parsed once on its own first so that property names differing only
            // in case can be rejected; Web defaults bind case-insensitively, and a duplicate key
            // would otherwise decide silently which value wins.
            using var document = System.Text.Json.JsonDocument.Parse(bytes, new System.Text.Json.JsonDocumentOptions { MaxDepth = 8 });
            if (!GuidedUniqueRecoveryFields(document.RootElement))
            {
                return false;
            }
            var state = System.Text.Json.JsonSerializer.Deserialize<GuidedRecoveryMetadata>(bytes, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web)
            {
                UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
                RespectRequiredConstructorParameters = true,
                MaxDepth = 8
            });
            // The state is bound to this workspace by a SHA-256 of the full database path,
            // upper-cased on Windows where paths are case-insensitive. A state file copied from
            // another workspace therefore fails the binding check.
            string workspacePath = Path.GetFullPath(store.Paths.DatabasePath);
            if (OperatingSystem.IsWindows())
            {
                workspacePath = workspacePath.ToUpperInvariant();
            }

            string binding = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(workspacePath)));
            if (state is null || state.Version != 1 || state.WorkspaceBinding != binding || state.Attempts is null)
            {
                return false;
            }
            // An empty attempt list is a valid "nothing pending" state, so it succeeds even when
            // no recovery credential is supplied.
            if (state.Attempts.Length == 0)
            {
                return true;
            }
            // Only a single saved attempt with a proof can be recovered; zero proofs or several
            // attempts are treated as inconsistent.
            if (recovery is null || state.Attempts.Length != 1 ||
                state.Attempts[0] is not { } loaded || loaded.Proof is not { } guidedProof)
            {
                return false;
            }

            // These validators run before any comparison and may throw on malformed values instead
            // of returning false.
            LanPairingInvitationCrypto.ValidateId(loaded.AttemptId);
            LanPairingInvitationCrypto.ValidateHash(loaded.CodeCommitment);
            LanPairingInvitationCrypto.ValidateChallenge(loaded.Challenge);
            var challenge = loaded.Challenge;
            string deviceId = _lanPreferences.Get(DeviceIdPreferenceKey, "");
            string deviceKey = _lanPreferences.Get("garrilin.lan.device.key", "");
            // Every field is compared against the current device identity and the supplied code.
            // Both the server proof and the client proof are recomputed from the code, so a saved
            // attempt is accepted only if it was made with this code, this certificate pin and
            // this device key.
            return Guid.TryParse(deviceId, out _) &&
                challenge.Hello.DeviceId == deviceId &&
                loaded.Endpoint == recovery.Endpoint &&
                LanSecurity.KeysMatch(loaded.CodeCommitment, recovery.CodeCommitment) &&
                LanSecurity.KeysMatch(challenge.CertificateFingerprint, fingerprint) &&
                LanSecurity.KeysMatch(guidedProof.DeviceKey, deviceKey) &&
                LanSecurity.KeysMatch(challenge.Hello.DeviceKeyCommitment, LanPairingInvitationCrypto.KeyCommitment(deviceId, deviceKey)) &&
                guidedProof.Version == 1 &&
                guidedProof.InvitationId == challenge.Hello.InvitationId &&
                guidedProof.ChallengeId == challenge.ChallengeId &&
                LanSecurity.KeysMatch(challenge.ServerProof, LanPairingInvitationCrypto.ServerProof(recovery.Code, challenge)) &&
                LanSecurity.KeysMatch(guidedProof.ClientProof, LanPairingInvitationCrypto.ClientProof(recovery.Code, challenge));
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Walks the whole JSON tree and returns false if any object repeats a property name under
    /// ordinal case-insensitive comparison. Scalars always pass.
    /// </summary>
    private static bool GuidedUniqueRecoveryFields(
        System.Text.Json.JsonElement value)
    {
        if (value.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            return value.EnumerateArray().All(GuidedUniqueRecoveryFields);
        }
        if (value.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            return true;
        }

        var properties = value.EnumerateObject().ToArray();
        return properties.Select(p => p.Name)
            .Distinct(StringComparer.OrdinalIgnoreCase).Count() == properties.Length &&
            properties.All(p => GuidedUniqueRecoveryFields(p.Value));
    }

    /// <summary>
    /// Reads the whole file only when its length is between 1 and maximum bytes inclusive. A
    /// missing file throws from the FileStream constructor.
    /// </summary>
    private static async Task<byte[]> GuidedBoundedMetadataAsync(
        string path, int maximum, CancellationToken token)
    {
        await using var input = new FileStream(path, FileMode.Open,
            FileAccess.Read, FileShare.Read, 4096, FileOptions.Asynchronous);
        if (input.Length <= 0 || input.Length > maximum)
        {
            throw new InvalidDataException("Invalid guided runtime metadata size.");
        }

        byte[] bytes = new byte[(int)input.Length];
        await input.ReadExactlyAsync(bytes, token).ConfigureAwait(false);
        return bytes;
    }

    internal async Task<LanGuidedApprovedPeer> VerifyGuidedPeerAsync(
        LanGuidedPairingRouteLease lease, LanGuidedPairingCandidate candidate, CancellationToken token)
    {
        // The lease is checked before the network call and again after it, because another route
        // owner may take over while the request is in flight.
        RequireGuidedLease(lease);
        ArgumentNullException.ThrowIfNull(candidate);
        // An empty HubId is allowed; a non-empty one must be a 32-digit GUID in "N" form.
        if (!DnsSdNearbyPcProtocol.Fingerprint(candidate.CertificateFingerprint) ||
            string.IsNullOrWhiteSpace(candidate.PairingCode) ||
            candidate.PairingCode.Length > 128 ||
            candidate.PairingCode.Any(char.IsControl) ||
            candidate.DeviceAlias.Length > 128 ||
            candidate.DeviceAlias.Any(char.IsControl) ||
            (candidate.HubId != "" && !Guid.TryParseExact(candidate.HubId, "N", out _)))
        {
            throw new ArgumentException("Invalid guided route candidate.");
        }

        await GuardGuidedPairingSelectionAsync(
            candidate.CertificateFingerprint, token).ConfigureAwait(false);
        string deviceId = _lanPreferences.Get(DeviceIdPreferenceKey, "");
        string deviceKey = _lanPreferences.Get("garrilin.lan.device.key", "");
        LanPairingInvitationCrypto.ValidateDeviceId(deviceId);
        // This path never creates an identity. EnsureGuidedPairingDeviceIdentity has to run first.
        if (!LanSecurity.IsValidDeviceKey(deviceKey))
        {
            throw new InvalidOperationException("Existing device identity must be initialized first.");
        }

        var response = await SendAsync(candidate.Endpoint, new LanSyncRequest
        {
            Command = "health",
            PairingCode = candidate.PairingCode,
            ApprovalToken = "",
            DeviceId = deviceId,
            DeviceKey = deviceKey,
            CertificateFingerprint = candidate.CertificateFingerprint,
            DeviceName = candidate.DeviceAlias,
            Capabilities = LanProtocolCapabilities.Current
        }, token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        RequireGuidedLease(lease);
        // A changed observed certificate is an error even when the response reports failure,
        // because a pin mismatch must not quietly become "not authorized".
        if (!LanSecurity.KeysMatch(response.ObservedCertificateFingerprint, candidate.CertificateFingerprint))
        {
            throw new InvalidDataException("Guided peer pin changed.");
        }
        // A reachable peer that has not authorized this device gives null, not an exception.
        if (!response.Success || !response.AuthorizedPeer)
        {
            return null;
        }

        var peer = new LanGuidedApprovedPeer
        {
            Owner = this,
            Endpoint = candidate.Endpoint,
            PairingCode = candidate.PairingCode,
            CertificateFingerprint = response.ObservedCertificateFingerprint,
            DeviceId = deviceId,
            DeviceKey = deviceKey,
            PcName = response.ServerName,
            HubId = candidate.HubId,
            Capabilities = response.Capabilities,
            DeviceAlias = candidate.DeviceAlias
        };
        // The lease is checked a third time under the route gate, so staging the peer and writing
        // preferences cannot interleave with a change of ownership.
        lock (_peerRouteGate)
        {
            RequireGuidedLease(lease);
            lease.Peer = peer;
            ApplyGuidedEphemeralPeer(lease.Stage, peer, response);
        }
        return peer;
    }

    private static void ApplyGuidedEphemeralPeer(LanSyncService stage, LanGuidedApprovedPeer peer, LanSyncResponse response)
    {
        stage.SavePreferredPeerAddress(peer.Endpoint);
        stage.SavePeerEndpoints([peer.Endpoint]);
        stage._lanPreferences.Set(PairingCodePreferenceKey, peer.PairingCode);
        // The approval token is cleared so that a token from an earlier peer cannot be sent to
        // this endpoint.
        stage._lanPreferences.Set(PeerApprovalTokenPreferenceKey, "");
        stage._lanPreferences.Set("garrilin.lan.peer.certificate", peer.CertificateFingerprint);
        stage._lanPreferences.Set("garrilin.lan.peer.name", peer.PcName);
        stage.RecordPeerProtocol(response, "health");
        stage.RecordPeerResponse(true, peer.PcName);
    }

    private void RequireGuidedLease(LanGuidedPairingRouteLease lease)
    {
        ThrowIfWorkspaceQuarantined();
        lock (_peerRouteGate)
        {
            // Ownership is lost when another lease was installed or the route revision moved on.
            // While the lease has not yet touched the route, any preference that differs from the
            // snapshot also counts as lost, since rolling back would clobber those values.
            if (!ReferenceEquals(_guidedPairingLease, lease) ||
                lease.Revision != _peerRouteRevision ||
                (!lease.TouchedRoute && _guidedRouteSnapshot.Preferences.Any(
                    pair => _lanPreferences.Get(pair.Key, "") != pair.Value)))
            {
                throw new InvalidOperationException(
                    "Guided route ownership changed; automatic rollback would overwrite another route.");
            }
        }
    }

    private LanGuidedPairingRouteLease RequireGuidedPeer(LanGuidedApprovedPeer peer)
    {
        ArgumentNullException.ThrowIfNull(peer);
        lock (_peerRouteGate)
        {
            LanGuidedPairingRouteLease lease = _guidedPairingLease ??
                throw new InvalidOperationException("Guided route is not owned.");
            RequireGuidedLease(lease);
            if (!ReferenceEquals(peer.Owner, this) ||
                !ReferenceEquals(lease.Peer, peer) ||
                peer.DeviceId != _lanPreferences.Get(DeviceIdPreferenceKey, "") ||
                !LanSecurity.KeysMatch(peer.DeviceKey,
                    _lanPreferences.Get("garrilin.lan.device.key", "")) ||
                (lease.TouchedRoute && (peer.Endpoint != PeerAddress ||
                peer.PairingCode != _lanPreferences.Get(PairingCodePreferenceKey, "") ||
                !LanSecurity.KeysMatch(peer.CertificateFingerprint, PeerCertificateFingerprint))))
            {
                throw new InvalidDataException("Guided peer no longer owns this exact route/device.");
            }
            return lease;
        }
    }

    private async Task<LanSyncResponse> ReverifyGuidedPeerAsync(
        LanGuidedApprovedPeer peer, CancellationToken token)
    {
        RequireGuidedPeer(peer);
        var response = await SendAsync(peer.Endpoint, new LanSyncRequest
        {
            Command = "health",
            PairingCode = peer.PairingCode,
            ApprovalToken = "",
            DeviceId = peer.DeviceId,
            DeviceKey = peer.DeviceKey,
            DeviceName = peer.DeviceAlias,
            CertificateFingerprint = peer.CertificateFingerprint,
            Capabilities = LanProtocolCapabilities.Current
        }, token).ConfigureAwait(false);
        // Ownership is checked again after the round trip, and cancellation is honoured only after
        // that check, so a lost lease reports as lost ownership.
        RequireGuidedPeer(peer);
        token.ThrowIfCancellationRequested();
        if (!response.Success || !response.AuthorizedPeer ||
            !LanSecurity.KeysMatch(response.ObservedCertificateFingerprint, peer.CertificateFingerprint))
        {
            throw new UnauthorizedAccessException("Guided device approval is no longer valid.");
        }
        // Readiness reads depend on this capability, so a peer without it is rejected before any
        // catalog or evidence request.
        if (response.Capabilities?.Supports(
            "publication-readiness-v1") != true)
        {
            throw new InvalidDataException("The PC does not support exact publication readiness.");
        }
        RequireGuidedPeer(peer).Stage.RecordPeerProtocol(response, "health");
        return response;
    }

    public Task<IReadOnlyList<LanGuidedDocumentTarget>> PullGuidedPairingTargetsAsync(
        LanGuidedApprovedPeer peer, CancellationToken token = default)
        => RequireGuidedPeer(peer).RunAsync(pairedToken => LoadGuidedTargetsAsync(peer, pairedToken), token);

    public Task<LanGuidedReadinessEvidence> ReadGuidedPairingEvidenceAsync(
        LanGuidedApprovedPeer peer,
        PublicationReadinessBinding binding,
        CancellationToken token = default)
        => RequireGuidedPeer(peer).RunAsync(ct =>
            ReadGuidedEvidenceCoreAsync(peer, binding, ct), token);

    private async Task<LanGuidedReadinessEvidence> ReadGuidedEvidenceCoreAsync(
        LanGuidedApprovedPeer peer,
        PublicationReadinessBinding binding,
        CancellationToken token)
    {
        // The binding is normalized before the assignment lookup, so equality with stored
        // assignments compares normalized forms.
        binding = PublicationReadinessPolicy.Normalize(binding);
        RequireGuidedPeer(peer);
        var stage = RequireGuidedPeer(peer).Stage;
        if (!stage._peerPublications.Any(assignment => assignment.Binding == binding))
        {
            throw new InvalidDataException("The selected exact publication is no longer assigned.");
        }

        await ReverifyGuidedPeerAsync(peer, token).ConfigureAwait(false);
        await stage.PublishReadinessReceiptsAsync(token).ConfigureAwait(false);
        RequireGuidedPeer(peer);
        // The evidence is read under asset ownership, so readiness entries and workspace data come
        // from one consistent snapshot. Ownership is released even when the read throws.
        DocumentAssetTransaction.Ownership ownership =
            await stage._store.AcquireAssetOwnershipAsync(token).ConfigureAwait(false);
        try
        {
            return await stage.ReadGuidedLocalEvidenceAsync(
                peer, binding, ownership, token).ConfigureAwait(false);
        }
        finally
        {
            if (ownership is not null) await ownership.DisposeAsync();
        }
    }

    private async Task<LanGuidedReadinessEvidence> ReadGuidedLocalEvidenceAsync(
        LanGuidedApprovedPeer peer,
        PublicationReadinessBinding binding,
        DocumentAssetTransaction.Ownership ownership,
        CancellationToken token)
    {
        LANBEVIADataSet set = await _store.WithAssetOwnership(ownership).LoadAsync(token).ConfigureAwait(false);
        LanDeviceDepartmentAccess policy = PeerDepartmentPolicy();
        var document = set.Documents.SingleOrDefault(d => d.Id == binding.DocumentId);
        RecurringWeekSnapshot submittedSnapshot = set.RecurringWeekSnapshots
            .SingleOrDefault(w => w.Id == binding.DocumentId);
        // The device counts as assigned only when the department policy revision and device match
        // the binding. The id is looked up first as a document and, when none exists, as a
        // recurring week snapshot; either must still allow new work.
        bool assigned = policy is not null &&
                        policy.Revision == binding.DepartmentAccessRevision &&
                        policy.DeviceId == peer.DeviceId &&
                        (document is not null
                            ? policy.CanAccess(set, document) &&
                              PublishedDocumentWithdrawalPolicy.CanStartNewWork(set, document)
                            : submittedSnapshot is not null &&
                              LanDeviceDepartmentAccessPolicy.CanAccessDepartment(
                                  policy, set, submittedSnapshot.Key.DepartmentId) &&
                              PublishedDocumentWithdrawalPolicy.CanStartNewWork(
                                  set, submittedSnapshot.Template));
        return new LanGuidedReadinessEvidence(
            await ReadinessStore.GetAsync(binding, token, ownership).ConfigureAwait(false),
            new PublicationReceiptAdmission
            {
                AuthenticatedDeviceId = peer.DeviceId,
                VerifiedPcCertificateFingerprint = peer.CertificateFingerprint,
                DepartmentId = binding.DepartmentId,
                DepartmentAccessRevision = policy?.Revision ?? -1,
                DepartmentAllowed = assigned,
                DeviceAuthenticated = true,
                PinVerified = true,
                CapabilityNegotiated = peer.Capabilities?.Supports(
                    "publication-readiness-v1") == true
            });
    }

    internal Task<LanGuidedReadinessEvidence> PrepareGuidedPrimaryAsync(
        LanGuidedPairingRouteLease lease, PublicationReadinessBinding binding,
        CancellationToken token)
    {
        // The task is started and stored on the lease under the route gate. Its body runs only
        // after the peer has been checked under that gate, so the stored task always belongs to
        // this peer.
        async Task<LanGuidedReadinessEvidence> prepareCoreAsync()
        {
            LanGuidedApprovedPeer peer = lease.Peer;
            // The staged publication is promoted into local storage first (once per attempt), so
            // the primary readiness below reads the promoted document.
            if (lease.Promotion is null) await ReadGuidedPrimaryEvidenceAsync(lease, binding, token).ConfigureAwait(false);
            await ReverifyGuidedPeerAsync(peer, token).ConfigureAwait(false);
            await PublishReadinessReceiptsAsync(token).ConfigureAwait(false);
            DocumentAssetTransaction.Ownership ownership =
                await _store.AcquireAssetOwnershipAsync(token).ConfigureAwait(false);
            try
            {
                LanGuidedReadinessEvidence evidence = await ReadGuidedLocalEvidenceAsync(
                    peer, binding, ownership, token).ConfigureAwait(false);
                if (!PublicationReadinessPolicy.Evaluate(binding, evidence.Entry, evidence.Admission).IsReady)
                {
                    throw new InvalidDataException(
                        "Primary readiness changed before final confirmation.");
                }
                // The peer is verified again after the local evidence read, so a device whose
                // approval was revoked during the read is not treated as ready.
                await ReverifyGuidedPeerAsync(peer, token).ConfigureAwait(false);
                return evidence;
            }
            finally
            {
                if (ownership is not null) await ownership.DisposeAsync();
            }
        }
        lock (_peerRouteGate)
        {
            RequireGuidedPeer(lease.Peer);
            // The stored task is the one returned; callers that await either one observe the same
            // outcome.
            lease.PrimaryPreparation = prepareCoreAsync();
            return lease.PrimaryPreparation;
        }
    }

    private static async Task<string> CopyGuidedAssetAsync(string source, string destination, DocumentAssetTransaction.Ownership ownership, CancellationToken token)
    {
        LANBEVIA.Core.Services.WorkspaceBackupArchive.RejectReparseAncestors(source);
        await using var input = File.OpenRead(source);
        await SyncedFileWriter.WriteAsync(input, destination, token, ownership).ConfigureAwait(false);
        return destination;
    }

    private async Task<LanGuidedReadinessEvidence> ReadGuidedPrimaryEvidenceAsync(
        LanGuidedPairingRouteLease lease,
        CancellationToken token)
    {
        LanGuidedApprovedPeer peer = lease.Peer;
        LANBEVIA.Core.Models.PublicationReadinessBinding binding = lease.Promotion.Binding;
        await ReverifyGuidedPeerAsync(peer, token).ConfigureAwait(false);
        await PublishReadinessReceiptsAsync(token).ConfigureAwait(false);
        DocumentAssetTransaction.Ownership ownership =
            await _store.AcquireAssetOwnershipAsync(token).ConfigureAwait(false);
        LanGuidedReadinessEvidence evidence;
        try
        {
            evidence = await ReadGuidedLocalEvidenceAsync(
                peer, binding, ownership, token).ConfigureAwait(false);
            if (!PublicationReadinessPolicy.Evaluate(
                    binding, evidence.Entry, evidence.Admission).IsReady)
            {
                throw new InvalidDataException(
                    "Primary readiness changed before final confirmation.");
            }

            await ReverifyGuidedPeerAsync(peer, token).ConfigureAwait(false);
        }
        finally
        {
            if (ownership is not null) await ownership.DisposeAsync();
        }
        return evidence;
    }

    internal async Task CommitGuidedPeerAsync(
        LanGuidedPairingRouteLease lease,
        PublicationReadinessBinding binding,
        CancellationToken token)
    {
        // Readiness is proved twice, once for the requested binding and once for the lease's
        // promotion binding, before the commit flag is set; the lease is checked last so a commit
        // never lands on a lost route.
        await PrepareGuidedPrimaryAsync(lease, binding, token).ConfigureAwait(false);
        await ReadGuidedPrimaryEvidenceAsync(lease, token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        RequireGuidedLease(lease);
        lease.Committed = true;
    }

    internal async Task EndGuidedRouteAsync(LanGuidedPairingRouteLease lease)
    {
        try
        {
            await EndGuidedRouteCoreAsync(lease).ConfigureAwait(false);
        }
        catch
        {
            // Any failure while ending a route quarantines the workspace, because the route state
            // can no longer be trusted; the original exception is still rethrown.
            QuarantineWorkspace();
            throw;
        }
    }

    private string GuidedReadinessPath(PublicationReadinessBinding binding)
    {
        // The readiness file name is a SHA-256 of the fingerprint, device and document, so every
        // combination maps to one fixed-length name with no unsafe characters.
        byte[] value = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new
        {
            v = binding.PcCertificateFingerprint,
            d = binding.DeviceId,
            p = binding.DocumentId
        }, JsonOptions);
        return Path.Combine(_store.Paths.RootFolder, "publication-readiness-v1",
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(value)) + ".json");
    }

    public void EnsureGuidedPairingDeviceIdentity(CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        ThrowIfWorkspaceQuarantined();
        if (_isHub ||
            _reservationProtector is NoOpLocalDataProtector ||
            _invitationDataProtector is null)
        {
            throw new InvalidOperationException(
                "Guided identity initialization requires the protected tablet owner.");
        }

        lock (_peerRouteGate)
        {
            token.ThrowIfCancellationRequested();
            if (_guidedPairingLease is not null)
            {
                throw new InvalidOperationException(
                    "Initialize the tablet identity before acquiring a guided route.");
            }

            // The sentinel contains NUL characters, so a stored value can never equal it. This
            // tells a preference that was never written apart from one stored as empty.
            const string absent = "\0guided-identity-absent\0";
            string id = _lanPreferences.Get(DeviceIdPreferenceKey, absent);
            string key = _lanPreferences.Get("garrilin.lan.device.key", absent);
            // An existing identity is never replaced. It must be complete, and a partial or
            // invalid one throws without changes.
            if (id != absent || key != absent)
            {
                bool complete;
                try
                {
                    LanPairingInvitationCrypto.ValidateDeviceId(id);
                    complete = Guid.TryParse(id, out _) &&
                               LanSecurity.IsValidDeviceKey(key);
                }
                catch (ArgumentException)
                {
                    complete = false;
                }
                if (!complete)
                {
                    throw new InvalidOperationException(
                        "Existing tablet identity is incomplete or invalid; it was not changed.");
                }
                return;
            }

            // When no identity exists but pairing traces remain, creating a new identity would
            // orphan them, so creation is refused.
            if (HasRetainedGuidedIdentityEvidence() ||
                HasPeerAddress ||
                _lanPreferences.Get("garrilin.lan.peer.certificate", "").Length != 0)
            {
                throw new InvalidOperationException(
                    "Existing pairing evidence has lost its device identity; no replacement was created.");
            }

            token.ThrowIfCancellationRequested();
            // Reading these properties creates and stores the identity; the values themselves are
            // discarded.
            _ = DeviceId;
            _ = PairingDeviceKey;
        }
    }

    private bool HasRetainedGuidedIdentityEvidence()
    {
        string directory = Path.Combine(_store.Paths.RootFolder,
            "lan-invitation-unresolved-v1");
        LANBEVIA.Core.Services.WorkspaceBackupArchive.RejectReparseAncestors(
            directory);
        FileAttributes attributes;
        try
        {
            attributes = File.GetAttributes(directory);
        }
        catch (FileNotFoundException)
        {
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            return false;
        }

        // A non-directory at this path counts as evidence, so an unexpected file blocks identity
        // creation.
        if ((attributes & FileAttributes.Directory) == 0)
        {
            return true;
        }

        foreach (string path in Directory.EnumerateFileSystemEntries(directory))
        {
            LANBEVIA.Core.Services.WorkspaceBackupArchive.RejectReparseAncestors(
                path);
            // Only an empty "state.bin.lock" file is ignored. Any other entry means an unresolved
            // invitation still exists.
            if (Path.GetFileName(path) != "state.bin.lock" ||
                (File.GetAttributes(path) & FileAttributes.Directory) != 0 ||
                new FileInfo(path).Length != 0)
            {
                return true;
            }
        }
        return false;
    }

    private LanInvitationApprovalTicketStore InvitationApprovalTickets
    {
        get
        {
            lock (_invitationStoreGate)
            {
                // Reading InvitationSessions first applies its protector check, so the ticket
                // store is never built without a real protector.
                _ = InvitationSessions;
                return _invitationApprovalTickets ??= new LanInvitationApprovalTicketStore(
                    _store.Paths, _invitationDataProtector, _registryClock);
            }
        }
    }

    private LanPairingInvitationStore InvitationSessions
    {
        get
        {
            lock (_invitationStoreGate)
            {
                ILocalDataProtector protector = _invitationDataProtector;
                if (protector is null || protector is NoOpLocalDataProtector)
                {
                    throw new System.Security.Cryptography.CryptographicException(
                        "Invitation backend requires the existing local data protector.");
                }
                return _invitationSessions ??= new LanPairingInvitationStore(
                    _store.Paths, _invitationDataProtector, _registryClock);
            }
        }
    }

    public event EventHandler<LanPairingPendingApproval> InvitationApprovalRequested;

    public void InitializeInvitationBackend(ILocalDataProtector protector)
        => InitializeInvitations(protector);

    public void InitializeInvitations(ILocalDataProtector protector)
    {
        ArgumentNullException.ThrowIfNull(protector);
        if (protector is NoOpLocalDataProtector)
        {
            throw new ArgumentException(
                "Invitation state requires the existing local data protector.");
        }

        lock (_invitationStoreGate)
        {
            // The protector may be set more than once, but only with the same instance; switching
            // it would leave stored invitation data that cannot be read.
            if (_invitationDataProtector is not null &&
                !ReferenceEquals(_invitationDataProtector, protector))
            {
                throw new InvalidOperationException(
                    "Invitation protection cannot change during this service lifetime.");
            }
            _invitationDataProtector = protector;
        }
    }

    public Task<LanPairingInvitation> IssueInvitationAsync(
        CancellationToken token = default)
    {
        RequireInvitationHub();
        return InvitationSessions.CreateAsync(
            LanSecurity.Fingerprint(ServerCertificate), token);
    }

    public bool IsInvitationExpired(LanPairingInvitation invitation)
    {
        RequireInvitationHub();
        ArgumentNullException.ThrowIfNull(invitation);
        return _registryClock.GetUtcNow() >= invitation.ExpiresAt;
    }

    public Task<IReadOnlyList<LanPairingPendingApproval>> GetPendingInvitationApprovalsAsync(
        CancellationToken token = default)
    {
        RequireInvitationHub();
        return InvitationSessions.GetPendingAsync(token);
    }

    public async Task RejectPendingInvitationAsync(
        string pendingId, CancellationToken token = default)
    {
        RequireInvitationHub();
        LanPairingInvitationCrypto.ValidateId(pendingId);
        LANBEVIA.Core.Storage.DocumentAssetTransaction.Ownership owner =
            await _store.AcquireAssetOwnershipAsync(token).ConfigureAwait(false);
        try
        {
            // The ticket is rejected before the pending session, both under one asset ownership.
            await InvitationApprovalTickets.RejectAsync(
                pendingId, token, owner).ConfigureAwait(false);
            await InvitationSessions.RejectPendingAsync(
                pendingId, token, owner).ConfigureAwait(false);
        }
        finally
        {
            if (owner is not null) await owner.DisposeAsync();
        }
    }

#if LEGACY_REPEAT // divergent repeat of ApproveAsync (LanSyncService.Approval.cs) over APIs that exist nowhere
    public async Task<LanApprovedDevice> ApprovePendingInvitationAsync(
        LanPairingPendingApproval expectedPending,
        string deviceName = "",
        CancellationToken token = default)
    {
        RequireInvitationHub();
        ArgumentNullException.ThrowIfNull(expectedPending);
        string expectedFingerprint = LanSecurity.Fingerprint(ServerCertificate);
        // The pending request must name this hub's certificate and must still be the stored
        // pending entry, so a prompt that has been replaced cannot be approved.
        if (!LanPairingInvitationCrypto.KeysMatch(
            LanSecurity.Fingerprint(expectedPending.CertificateFingerprint),
            expectedFingerprint) ||
            !InvitationSessions.ContainsPending(expectedPending))
        {
            throw new InvalidDataException(
                "This pending invitation was replaced; approval was cancelled.");
        }

        var pending = expectedPending;
        LANBEVIA.Core.Storage.DocumentAssetTransaction.Ownership owner =
            await _store.AcquireAssetOwnershipAsync(token).ConfigureAwait(false);
        LanInvitationApprovalTicket ticket;
        try
        {
            ticket = await InvitationApprovalTickets.CreateAsync(
                pending, expectedFingerprint, token, owner).ConfigureAwait(false);
        }
        finally
        {
            if (owner is not null) await owner.DisposeAsync();
        }

        var approved = new LanApprovedDevice
        {
            DeviceId = pending.Request.DeviceId,
            DeviceName = string.IsNullOrWhiteSpace(deviceName)
                ? pending.Request.DeviceName : deviceName.Trim(),
            DeviceKey = pending.Request.DeviceKey,
            CertificateFingerprint = pending.Request.CertificateFingerprint,
            ApprovedAt = DateTime.UtcNow,
            Capabilities = pending.Request.Capabilities
        };
        try
        {
            // When PersistApprovedDeviceAsync throws LanPublicationPakeTableCapacityException, the
            // ticket is completed and the pending entry rejected, so that no approval is left half
            // applied.
            await PersistApprovedDeviceAsync(approved, peer =>
                billboardPublicationPin is null ||
                _publicationPakeTable.Get(peer.DeviceId) is not null, token)
                .ConfigureAwait(false);
        }
        catch (LanPublicationPakeTableCapacityException)
        {
            await InvitationApprovalTickets.CompleteAsync(
                    ticket.PendingId, ticket.Identity, token)
                .ConfigureAwait(false);
            await InvitationSessions.RejectPendingAsync(
                pending.PendingId, token).ConfigureAwait(false);
            throw;
        }
        pending = expectedPending;
        LanInvitationApprovalTicket? completed = await InvitationApprovalTickets
            .CompleteAsync(ticket.PendingId, ticket.Identity, token)
            .ConfigureAwait(false);
        // A null result means another prompt already completed this ticket, so this approval stops
        // here.
        if (completed is null)
        {
            throw new InvalidDataException(
                "A competing invitation prompt won; no approval was applied.");
        }

        try
        {
            pending = await InvitationSessions.ApproveOrAttestAsync(
                ticket.PendingId, ticket.Identity, token).ConfigureAwait(false);
        }
        catch
        {
            await InvitationApprovalTickets.RejectAsync(
                ticket.PendingId, token).ConfigureAwait(false);
            await RemoveApprovedDeviceAsync(
                ticket.DeviceId, ticket.DeviceKeyCommitment, token)
                .ConfigureAwait(false);
            throw;
        }
        // The completed ticket must carry the same challenge, nonce and client proof as the
        // session that was persisted.
        if (completed.Request.ChallengeId != pending.ChallengeId ||
            completed.Request.Nonce != pending.Nonce ||
            !LanPairingInvitationCrypto.KeysMatch(
                completed.Request.ClientProof, pending.ClientProof))
        {
            throw new InvalidDataException(
                "The approval ticket no longer matches its persisted challenge.");
        }

        // A notification entry is attached only when a billboard publication pin exists; otherwise
        // the candidate carries state None.
        OnPublicationRedundancyPair(new LanPublicationRedundancyCandidate(
            approved with
            {
                NotificationId = billboardPublicationPin is null
                    ? null
                    : LanPublicationRegistry.NotificationRedundancyKey(approved),
                NotificationState = billboardPublicationPin is null
                    ? LanPublicationNotificationState.None
                    : LanPublicationNotificationState.Pending
            }));
        return approved;
    }
#endif
}
