/*
 * Holds the records for LAN connection diagnosis and guided pairing, plus a lease through which
 * guided pairing work runs against an owning LanSyncService. Each public lease call goes through
 * RunAsync, which combines the caller's token with the lease's own cancellation and lets only one
 * operation run at a time. DisposeAsync marks the lease closed and cancels running work. It then
 * waits for the operation slot before calling EndGuidedRouteAsync, so teardown starts only after
 * any running operation has released the slot.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using Microsoft.Win32;

namespace LANBEVIA.App.Services;

public sealed record LanConnectionDiagnosis(
    bool IsHub,
    IReadOnlyList<LanConnectionStepResult> Steps,
    int? CatalogDocumentCount = null,
    int? DownloadSampleBytes = null,
    string PcAddress = "")
{
    /// <summary>
    /// Healthy needs exactly six steps. Each step must be Passed, or NotChecked in one of two
    /// allowed cases: on a hub, the secure connection, catalog and download checks; on any side, a
    /// download skipped for NoAssignedDocuments. Example: a non-hub with five Passed steps and a
    /// download NotChecked for NoAssignedDocuments is healthy, while a list of five steps never is.
    /// </summary>
    public bool IsHealthy => Steps.Count == 6 && Steps.All(step =>
        step.Status == LanConnectionCheckStatus.Passed
        || (step.Status == LanConnectionCheckStatus.NotChecked
            && ((IsHub && step.Check is LanConnectionCheck.SecureConnection
                    or LanConnectionCheck.ContentCatalog or LanConnectionCheck.DocumentDownload)
                || (step.Check == LanConnectionCheck.DocumentDownload
                    && step.Issue == LanConnectionIssue.NoAssignedDocuments))));
}

public sealed record LanGuidedPairingCandidate(
    string Endpoint,
    [property: System.Text.Json.Serialization.JsonIgnore] string PairingCode,
    string CertificateFingerprint,
    string HubId = "",
    [property: System.Text.Json.Serialization.JsonIgnore] string DeviceAlias = "")
{
    /// <summary>
    /// Replaces the record's generated ToString, which would list every property, including
    /// PairingCode.
    /// </summary>
    public override string ToString() => "Guided pairing route candidate";
}

public sealed class LanGuidedApprovedPeer
{

    public string Endpoint { get; internal init; } = "";
    public string CertificateFingerprint { get; internal init; } = "";
    public string DeviceId { get; internal init; } = "";
    public string PcName { get; internal init; } = "";
    public string HubId { get; internal init; } = "";
    internal string PairingCode { get; init; } = "";

    internal string DeviceKey { get; init; } = "";
    internal string DeviceAlias { get; init; } = "";

    /// <summary>
    /// The internal constructor means only this assembly can create approved peers.
    /// </summary>
    internal LanGuidedApprovedPeer()
    {
    }


    internal LanSyncService Owner { get; init; } = null!;
    internal LanProtocolCapabilities Capabilities { get; init; } = null!;
}

public sealed record LanGuidedDocumentTarget(
    PublicationReadinessBinding Binding,
    string DisplayName);

public sealed record LanGuidedReadinessEvidence(
    PublicationReadinessEntry Entry,
    PublicationReceiptAdmission Admission);

public sealed class LanGuidedPairingRouteLease : IAsyncDisposable
{
    private bool _closed;
    private Task? _drain;
    private readonly object _gate = new();
    /// <summary>
    /// Admits one operation at a time; DrainAsync also takes this slot, so disposal waits for the
    /// running operation.
    /// </summary>
    private readonly SemaphoreSlim _operations = new(1, 1);
    /// <summary>
    /// DisposeAsync cancels this source, which stops every linked operation token.
    /// </summary>
    private readonly CancellationTokenSource _cancel = new();

    internal LanGuidedPairingRouteLease(LanSyncService owner, long revision)
    {
        Owner = owner;
        Revision = revision;
    }

    internal LanSyncService Owner { get; }
    internal long Revision { get; set; }
    internal LanGuidedApprovedPeer? Peer { get; set; }
    internal bool Committed { get; set; }
    internal bool TouchedRoute { get; set; }
    internal LanSyncService? Stage { get; set; }
    internal GuidedPrimaryPromotion? Promotion { get; set; }
    internal Task<LanGuidedReadinessEvidence>? PrimaryPreparation { get; set; }

    public Task<LanGuidedApprovedPeer> VerifyAndApplyAsync(
        LanGuidedPairingCandidate candidate,
        CancellationToken token = default) =>
        RunAsync(ct => Owner.VerifyGuidedPeerAsync(this, candidate, ct), token);

    /// <summary>
    /// RunAsync needs a result type, so the commit returns a placeholder true that is discarded.
    /// </summary>
    public async Task CommitAsync(
        PublicationReadinessBinding binding,
        CancellationToken token = default)
        => await RunAsync(async ct =>
        {
            await Owner.CommitGuidedPeerAsync(this, binding, ct);
            return true;
        }, token).ConfigureAwait(false);

    public Task<LanGuidedReadinessEvidence> PreparePrimaryAsync(
        PublicationReadinessBinding binding,
        CancellationToken token = default) =>
        RunAsync(ct => Owner.PrepareGuidedPrimaryAsync(this, binding, ct), token);

    internal async Task<T> RunAsync<T>(
        Func<CancellationToken, Task<T>> operation,
        CancellationToken token)
    {
        CancellationTokenSource linked;
        // The closed check and the token linking happen under the same lock that DisposeAsync uses
        // to close and cancel, so a call that gets past the check still sees a later cancellation.
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_closed, this);
            linked = CancellationTokenSource.CreateLinkedTokenSource(
                token, _cancel.Token);
        }
        using (linked)
        {
            await _operations.WaitAsync(linked.Token).ConfigureAwait(false);
            try
            {
                // Checks again after acquiring the slot, in case cancellation arrived just as the
                // wait finished, so the operation doesn't start.
                linked.Token.ThrowIfCancellationRequested();
                return await operation(linked.Token).ConfigureAwait(false);
            }
            finally { _operations.Release(); }
        }
    }

    public ValueTask DisposeAsync()
    {
        lock (_gate)
        {
            // Later disposals return the same drain task, so EndGuidedRouteAsync runs once.
            if (_drain is not null) return new ValueTask(_drain);
            _closed = true;
            _cancel.Cancel();
            return new ValueTask(_drain = DrainAsync());
        }
    }

    private async Task DrainAsync()
    {
        // Waits without a token because teardown has to wait for the running operation to finish,
        // even after cancellation.
        await _operations.WaitAsync().ConfigureAwait(false);
        try { await Owner.EndGuidedRouteAsync(this).ConfigureAwait(false); }
        finally { _operations.Release(); }
    }
}
