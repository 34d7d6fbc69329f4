/*
 * Approves a pending LAN pairing request and builds a display label for a guided publication
 * target. Approval holds one store asset ownership for the whole call and passes it to each
 * pairing-store step: re-reading the pending row, granting the approval ticket and marking the
 * approval applied. The approved-device registry is read and rewritten under a lock. The approved
 * identities read back after that write are what the final mark step receives.
 */
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;
namespace LANBEVIA.App.Services;
public sealed partial class LanSyncService : IReceiptedSyncTransport, ISyncTransport, IRecurringSyncTransport, IAsyncDisposable {
    /// <summary>
    /// Matches the binding's DocumentId against both documents and recurring week snapshots. The
    /// label falls back from the document's file name to the week template's file name, then to the
    /// id text, so no match gives the Guid string. SingleOrDefault throws if an id appears twice in
    /// either list.
    /// </summary>
    private LanGuidedDocumentTarget CreateGuidedDocumentTargetFromData(LANBEVIADataSet data, LanPublicationAssignment assignment) {
    var document = data.Documents.SingleOrDefault(d => d.Id == assignment.Binding.DocumentId);
    var week = data.RecurringWeekSnapshots.SingleOrDefault(w => w.Id == assignment.Binding.DocumentId);
    var binding = PublicationReadinessPolicy.Normalize(assignment.Binding);
    return new LanGuidedDocumentTarget(binding, document?.OriginalFileName ?? week?.Template.OriginalFileName ?? assignment.Binding.DocumentId.ToString());
}

    public async Task<LanApprovedDevice> ApproveAsync(LanPairingPendingApproval expectedPending, string deviceName = null, CancellationToken token = default) {
        RequireInvitationHub();
        ArgumentNullException.ThrowIfNull(expectedPending);
        // A null name becomes empty here, which later means a new device gets no customer name and
        // an existing device keeps its saved one.
        deviceName = (deviceName ?? "").Trim();
        if (deviceName.Length > MaxDeviceCustomerNameLength || deviceName.Any(char.IsControl)) throw new ArgumentException("Invalid device customer name.");
        var login = InvitationSessions;
        await using DocumentAssetTransaction.Ownership ownership = await _store.AcquireAssetOwnershipAsync(token).ConfigureAwait(false);
        var current = (await login.GetPendingAsync(token, ownership).ConfigureAwait(false)).SingleOrDefault(row => row.PendingId == expectedPending.PendingId)
            ?? throw new LanPairingInvitationRejectedException();
        // The stored row must still equal the caller's snapshot field by field, and its
        // fingerprint must match this server's current certificate, so an approval built on a
        // stale or changed request is rejected.
        if (current.DeviceId != expectedPending.DeviceId || current.InvitationId != expectedPending.InvitationId || current.ProvedAt != expectedPending.ProvedAt || current.ExpiresAt != expectedPending.ExpiresAt || !LanSecurity.KeysMatch(current.DeviceKey, expectedPending.DeviceKey) || !LanSecurity.KeysMatch(current.CertificateFingerprint, expectedPending.CertificateFingerprint) || !LanSecurity.KeysMatch(current.CertificateFingerprint, LanSecurity.Fingerprint(ServerCertificate)) || !Guid.TryParse(current.DeviceId, out _)) throw new LanPairingInvitationRejectedException();
        LanApprovedDevice approved;
        LanPairingApprovedIdentity[] alreadyApproved;
        // C# allows no await inside a lock, so the ticket grant and mark steps run after it is
        // released.
        lock (_approvedDevicesGate) {
            token.ThrowIfCancellationRequested();
            var devices = LoadApprovedDevices().ToList(); var savedDevice = devices.SingleOrDefault(device => device.DeviceId == current.DeviceId);
            if (savedDevice != null && !LanSecurity.KeysMatch(savedDevice.DeviceKey, current.DeviceKey)) throw new InvalidOperationException("Invitation cannot replace an existing device key.");
            LanPairingWindowsApprovalPolicy.RequireCapacity(current, ApprovedInvitationIdentities(devices));
            approved = savedDevice is null ? new LanApprovedDevice(current.DeviceId, current.DeviceId, true, _registryClock.GetUtcNow(), current.DeviceKey, string.IsNullOrEmpty(deviceName) ? null : deviceName) : savedDevice with { Approved = true, LastSeenAt = _registryClock.GetUtcNow(), CustomerName = string.IsNullOrEmpty(deviceName) ? savedDevice.CustomerName : deviceName };
            SaveApprovedDevices(devices.Where(device => device.DeviceId != current.DeviceId).Append(approved));
            // Reloaded after saving, so these identities include the device just approved.
            alreadyApproved = ApprovedInvitationIdentities(LoadApprovedDevices());
        }
        await InvitationApprovalTickets.GrantAsync(current, token, ownership).ConfigureAwait(false);
        await login.MarkWindowsApprovalAppliedAsync(current.PendingId, alreadyApproved, token, ownership).ConfigureAwait(false);
        return approved;
    }
}
