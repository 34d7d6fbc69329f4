/*
 * Produces readiness receipts for publications assigned to this device and sends them to the peer.
 * It runs only on a non-hub device whose peer has a known address and advertises the
 * "publication-readiness-v1" capability. Assignments come from memory or, when none are cached,
 * from a JSON file on disk. For each assignment bound to this device and the current peer
 * certificate, the local PDFs are checked under asset ownership. The result is stored as a Ready
 * or Blocked receipt, and the receipt is then sent over the network without holding ownership.
 * `_publicationProbeGate` serializes whole runs, and `_openedPublicationFiles` caches publications
 * whose PDFs already opened.
 */
using System.Collections.Concurrent;
using System.Buffers;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using LANBEVIA.App;
using System.Runtime.ExceptionServices;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Publications;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;

namespace LANBEVIA.App.Services;

public sealed partial class LanSyncService : IReceiptedSyncTransport, ISyncTransport, IRecurringSyncTransport, IAsyncDisposable
{
    /// <summary>
    /// Any exception other than the IO, access and PDF-format errors caught during verification
    /// leaves the method, as does a failed send, so later assignments wait for the next call.
    /// </summary>
    private async Task PublishReadinessReceiptsAsync(CancellationToken token)
    {
        // `!= true` treats missing capabilities (null) the same as a peer without the readiness
        // capability.
        if (_isHub || !HasPeerAddress || PeerCapabilities?.Supports("publication-readiness-v1") != true) return;
        // The gate stays held across the whole loop, including every network send, so two runs
        // never interleave receipts.
        await _publicationProbeGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // The file is read only when the cached list is empty, so a non-empty list keeps being
            // reused. A JSON null deserializes to an empty list through `?? []`.
            if (_peerPublications.Count == 0 && File.Exists(PublicationAssignmentsPath))
            {
                WorkspaceBackupArchive.RejectReparseAncestors(PublicationAssignmentsPath);
                await using var stream = File.OpenRead(PublicationAssignmentsPath);
                // The 4 MiB limit is checked before parsing, and the resulting
                // InvalidDataException is not caught here.
                if (stream.Length > 4 * 1024 * 1024)
                    throw new InvalidDataException("Publication list is too large.");
                _peerPublications = await JsonSerializer.DeserializeAsync<List<LanPublicationAssignment>>(stream, JsonOptions, token)
                    .ConfigureAwait(false)
                    ?? [];
            }
            foreach (var assignment in _peerPublications)
            {
                var binding = PublicationReadinessPolicy.Normalize(assignment.Binding);
                // Assignments for another device or another peer certificate are skipped silently.
                // The comparison uses the normalized binding.
                if (binding.DeviceId != DeviceId || binding.PcCertificateFingerprint != PeerCertificateFingerprint)
                {
                    continue;
                }
                PublicationReadinessReceipt receipt;
                // Bound the preparation transaction to the verification step.  Network and
                // receipt publication remain lock-free so the app can remain usable.
                await using (var ownership = await _store.AcquireAssetOwnershipAsync(token).ConfigureAwait(false))
                {
                    LANBEVIADataSet data;
                    PublicationReadinessEntry existingEntry;
                    RecurringWeekSnapshot? recurringSnapshot;
                    LANBEVIADocument? document;
                    data = await _store.WithAssetOwnership(ownership).LoadAsync(token).ConfigureAwait(false);
                    // The lookup and the publish below pass the same ownership, so they run inside
                    // the ownership block opened above.
                    existingEntry = await ReadinessStore.GetAsync(binding, token, ownership).ConfigureAwait(false);
                    // A missing entry, or one for a different publication, is replaced by
                    // publishing this binding. The previous publication ID is passed along when an
                    // entry existed.
                    if (existingEntry is null || !SamePublication(existingEntry.Binding, binding))
                    {
                        existingEntry = await ReadinessStore.PublishAsync(
                            binding, existingEntry?.Binding.PublicationId, token, ownership).ConfigureAwait(false);
                    }
                    // Each published binding is a complete recurring-week or standalone root.
                    // Never substitute a standalone document that merely shares the ID.
                    recurringSnapshot = data.RecurringWeekSnapshots
                        .SingleOrDefault(candidate => assignment.Week is not null
                            && candidate.Key == assignment.Week);
                    // A recurring week uses its template with both paths set to the unsigned copy.
                    // Content and template hashes are therefore computed from the same file.
                    // SingleOrDefault throws if two snapshots share the week key.
                    if (assignment.Week is not null)
                        document = recurringSnapshot is null
                            ? null
                            : recurringSnapshot.Template with
                            {
                                WorkingCopyPath = recurringSnapshot.Template.UnsignedCopyPath,
                                UnsignedCopyPath = recurringSnapshot.Template.UnsignedCopyPath
                            };
                    else
                    {
                        document = data.Documents.SingleOrDefault(candidate => candidate.Id == assignment.Binding.DocumentId);
                    }
                    var block = PublicationBlockReason.None;
                    long contentBytes = 0;
                    long templateBytes = 0;
                    try
                    {
                        // A missing document, or either missing file, blocks with PdfMissing
                        // before any hashing.
                        if (document is null || !File.Exists(document.WorkingCopyPath)
                            || !File.Exists(document.UnsignedCopyPath))
                        {
                            block = PublicationBlockReason.PdfMissing;
                        }
                        else
                        {
                            var content = await FileIdentityAsync(
                                document.WorkingCopyPath, token, ownership).ConfigureAwait(false);
                            var template = await FileIdentityAsync(
                                document.UnsignedCopyPath, token, ownership).ConfigureAwait(false);
                            // Reported byte counts are capped at the sizes the binding declares.
                            // For example, a 5000-byte file against a declared 4096 reports 4096.
                            contentBytes = long.Min(content.Length, binding.ContentSizeBytes);
                            templateBytes = long.Min(template.Length, binding.TemplateSizeBytes);
                            if (content.Hash != binding.ContentHash || template.Hash != binding.TemplateHash)
                                block = PublicationBlockReason.HashMismatch;
                            else
                            {
                                // Standalone documents derive the revision from the content hash.
                                // Recurring weeks derive it from the template and the week's
                                // definitions.
                                var expectedRevision = recurringSnapshot is null
                                    ? DocumentSigningRevision.CreateForContentHash(document, content.Hash)
                                    : await RecurringTemplateRevision.CreateAsync(
                                        recurringSnapshot.Template, recurringSnapshot.Definitions, token).ConfigureAwait(false);
                                if (expectedRevision != binding.Revision)
                                    block = PublicationBlockReason.TemplateStale;
                                else
                                {
                                    // Validate both underlying PDF streams and every signature area
                                    // against the actual page count.
                                    if (!_openedPublicationFiles.Contains(binding.PublicationId))
                                    {
                                        // The open check runs once per publication ID. Only
                                        // passing checks are cached, so a blocked publication is
                                        // reopened on every run.
                                        using var originalPdf = PdfDocument.Open(document.WorkingCopyPath);
                                        using var templatePdf = PdfDocument.Open(document.UnsignedCopyPath);
                                        if (originalPdf.NumberOfPages < 1 || templatePdf.NumberOfPages < 1)
                                            block = PublicationBlockReason.PdfNotOpenable;
                                        else if (document.Areas.Any(field => field.PageNumber > originalPdf.NumberOfPages))
                                            block = PublicationBlockReason.UnsupportedFields;
                                        else
                                        {
                                            // The cache is cleared wholesale once it exceeds 4096
                                            // IDs. This bounds memory at the cost of reopening
                                            // files later.
                                            if (_openedPublicationFiles.Count > 4096) _openedPublicationFiles.Clear();
                                            _openedPublicationFiles.Add(binding.PublicationId);
                                        }
                                    }
                                    // Recurring snapshots skip the readiness analyzer and count as
                                    // ready.
                                    var ready = recurringSnapshot is not null
                                        || DocumentReadinessAnalyzer.Analyze(
                                            document,
                                            data,
                                            new DocumentReadinessOptions(
                                                DateOnly.FromDateTime(DateTime.Today),
                                                false,
                                                true,
                                                true,
                                                "",
                                                false,
                                                true)).ReadyForTablet;
                                    // Standalone documents are checked per document, and recurring
                                    // weeks by the snapshot key's department.
                                    var departmentAllowed = recurringSnapshot is null
                                        ? PeerAllowsDocument(data, document)
                                        : PeerAllowsDepartment(data, recurringSnapshot.Key.DepartmentId);
                                    // The `block == None` guard keeps any reason already set by
                                    // the open check instead of overwriting it.
                                    if (block == PublicationBlockReason.None
                                        && (!ready || !SigningCompatibility(document).IsCompatible
                                            || !SigningStepPolicy.ValidateLayout(document).IsAllowed
                                            || !departmentAllowed
                                            || !PublishedDocumentWithdrawalPolicy.CanStartNewWork(
                                                data, document)))
                                    {
                                        block = PublicationBlockReason.UnsupportedFields;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception exception) when (
                        exception is IOException or UnauthorizedAccessException
                        or PdfDocumentFormatException)
                    {
                        // These errors can come from hashing, revision creation or PDF parsing,
                        // and each one becomes PdfNotOpenable.
                        block = PublicationBlockReason.PdfNotOpenable;
                    }
                    var terminal = block == PublicationBlockReason.None;
                    var latest = existingEntry.LatestReceipt;
                    // The latest receipt is reused when the binding, stage and block reason match
                    // and its sequence has reached the assignment's. This way an unchanged result
                    // does not create a new receipt on every pass.
                    var alreadyRecorded = latest?.Binding == binding && latest.Sequence >= assignment.ReceiptSequence
                        && latest.Stage == (terminal
                            ? PublicationReceiptStage.Ready
                            : PublicationReceiptStage.Blocked)
                        && latest.BlockReason == block;
                    // Verified hashes, the revision and the openable/layout flags are filled only
                    // for Ready. Blocked receipts carry empty strings and false.
                    receipt = alreadyRecorded ? latest! : new PublicationReadinessReceipt
                    {
                        Id = Guid.NewGuid(),
                        Binding = binding,
                        Sequence = checked(Math.Max(existingEntry.LatestReceipt?.Sequence ?? 0, assignment.ReceiptSequence) + 1),
                        Stage = terminal
                            ? PublicationReceiptStage.Ready
                            : PublicationReceiptStage.Blocked,
                        BlockReason = block,
                        DeviceObservedAt = DateTimeOffset.Now,
                        DownloadedContentBytes = contentBytes,
                        DownloadedTemplateBytes = templateBytes,
                        VerifiedContentHash = terminal ? binding.ContentHash : "",
                        VerifiedTemplateHash = terminal ? binding.TemplateHash : "",
                        VerifiedRevision = terminal ? binding.Revision : "",
                        ContentOpenable = terminal,
                        TemplateOpenable = terminal,
                        SigningLayoutValid = terminal,
                        LocalDocumentCommitted = terminal
                    };
                    // The receipt is stored under the ownership before the network step, so it
                    // survives an unreachable desktop.
                    if (!alreadyRecorded)
                    {
                        // Persist regardless of desktop reachability.
                        await ReadinessStore.RecordAsync(binding, receipt, new PublicationReceiptAdmission
                        {
                            AuthenticatedDeviceId = DeviceId,
                            VerifiedPcCertificateFingerprint = PeerCertificateFingerprint,
                            DepartmentId = binding.DepartmentId,
                            DepartmentAccessRevision = binding.DepartmentAccessRevision,
                            DeviceAuthenticated = true,
                            PinVerified = true,
                            DepartmentAllowed = true,
                            CapabilityNegotiated = true
                        }, token, ownership).ConfigureAwait(false);
                    }
                }
                // Sending happens after the ownership is disposed. Reused receipts are still sent
                // again on each run.
                var response = await SendToAnyPeerAsync(new LanSyncRequest
                {
                    Command = "publication-receipt",
                    PairingCode = PairingCode,
                    ApprovalToken = PeerApprovalToken,
                    DeviceId = DeviceId,
                    DeviceName = DeviceName,
                    PublicationReceipt = receipt
                }, token).ConfigureAwait(false);
                // A refused receipt stops the loop with the peer's message. Receipts already
                // stored stay in the readiness store.
                if (!response.Success) throw new IOException(response.Message);
            }
        }
        finally
        {
            // Released in finally, so a throw anywhere in the loop still frees the gate for the
            // next run.
            _publicationProbeGate.Release();
        }
    }
}
