/*
 * Gives the app a single entry point over the document workflow, offline sync, signed-copy
 * verification, sync diagnostics and the audit log, mostly by forwarding each call to the injected
 * service. Only the dashboard load and the lookup-by-id verification do work of their own. Both
 * load the full stored data first. The dashboard then combines document and conflict counts from
 * that data with queue counts from a diagnostics snapshot.
 */
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Sync;

namespace LANBEVIA.App.Services;

public sealed class GarriLinWorkflowCoordinator
{
    private readonly DocumentWorkflowService _workflow;
    private readonly OfflineSyncOrchestrator _sync;
    private readonly SignedDocumentVerificationService _verifier;
    private readonly SyncDiagnosticsService _diagnostics;
    private readonly AuditLogService _auditLog;

    public GarriLinWorkflowCoordinator(
        DocumentWorkflowService workflow,
        OfflineSyncOrchestrator sync,
        SignedDocumentVerificationService verifier,
        SyncDiagnosticsService diagnostics,
        AuditLogService auditLog)
    {
        _workflow = workflow;
        _sync = sync;
        _verifier = verifier;
        _diagnostics = diagnostics;
        _auditLog = auditLog;
    }

    /// <summary>
    /// The ready and signed counts match exact statuses, so documents in any other state count only
    /// toward the total. A conflict counts as pending only when its Resolution string equals
    /// "Pending" exactly.
    /// </summary>
    public async Task<GarriLinDashboardSnapshot> LoadDashboardAsync(CancellationToken cancellationToken = default)
    {
        var data = await _workflow.LoadAsync(cancellationToken);
        var sync = await _diagnostics.CreateSnapshotAsync(cancellationToken);
        return new GarriLinDashboardSnapshot(
            data.Documents.Count,
            data.Documents.Count(document => document.Status == DocumentStatus.ReadyToSign),
            data.Documents.Count(document => document.Status == DocumentStatus.Signed),
            sync.PendingCount,
            sync.FailedCount,
            data.SyncConflicts.Count(conflict => conflict.Resolution == "Pending"));
    }

    public Task<SignedDocumentVerificationResult> VerifySignedDocumentAsync(
        LANBEVIADocument document,
        CancellationToken cancellationToken = default)
    {
        return _verifier.VerifyAsync(document, cancellationToken);
    }

    /// <summary>
    /// Searches the loaded document list for the id and throws InvalidOperationException when no
    /// document has it. Otherwise it verifies the same way as the overload that takes a document.
    /// </summary>
    public async Task<SignedDocumentVerificationResult> VerifySignedDocumentAsync(
        Guid documentId,
        CancellationToken cancellationToken = default)
    {
        var data = await _workflow.LoadAsync(cancellationToken);
        var document = data.Documents.FirstOrDefault(item => item.Id == documentId)
            ?? throw new InvalidOperationException("Document was not found.");
        return await _verifier.VerifyAsync(document, cancellationToken);
    }

    public Task FlushSyncAsync(CancellationToken cancellationToken = default)
    {
        return _sync.FlushPendingAsync(cancellationToken);
    }

    /// <summary>
    /// Forwards the folder with a fixed 1000 as the second argument, and returns whatever string
    /// the audit service produces.
    /// </summary>
    public Task<string> ExportAuditJsonAsync(string folder, CancellationToken cancellationToken = default)
    {
        return _auditLog.ExportJsonAsync(folder, 1000, cancellationToken);
    }
}

public sealed record GarriLinDashboardSnapshot(
    int DocumentCount,
    int ReadyDocumentCount,
    int SignedDocumentCount,
    int PendingSyncCount,
    int FailedSyncCount,
    int PendingConflictCount);
