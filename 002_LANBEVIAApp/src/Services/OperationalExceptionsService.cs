/*
 * Gathers operational problems from a dataset snapshot into one list of rows. The sources are
 * failing or erroring sync queue items, pending conflicts, required downloads with a missing or
 * mismatched hash, output and archive failures, undelivered signed outputs, open workflow
 * exceptions and failed readiness checks. Each row has a stable key and a SHA-256 fingerprint of
 * its evidence, so a dismissal hides a row only until that evidence changes. Before acting on a
 * row, the data is loaded and projected again, and the action runs only if the same key and
 * fingerprint still exist. Dismissals live only in memory, behind a lock.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LANBEVIA.Core.Models;

namespace LANBEVIA.App.Services;

public sealed class OperationalExceptionsService
{
    /// <summary>
    /// Maps a row key to the fingerprint the row had when it was dismissed.
    /// </summary>
    private readonly Dictionary<string, string> _dismissed = new();
    private readonly object _gate = new();

    public IReadOnlyList<OperationalExceptionRow> Project(OperationalExceptionsInput input, int language = 0)
    {
        var rows = new List<OperationalExceptionRow>();
        // ToDictionary throws on duplicate document ids, so each id must appear only once in the
        // dataset.
        var documents = input.Data.Documents.ToDictionary(document => document.Id);

        // Real receiver/output/archive failures
        foreach (var item in input.Data.SyncQueue.Where(item => item.State != SyncState.Synced &&
            (item.State == SyncState.Failed || !string.IsNullOrWhiteSpace(item.LastError))))
        {
            // A missing route leaves the device and destination as empty strings. Items in the
            // Conflict state are listed but cannot be retried.
            input.QueueRoutes.TryGetValue(item.Id, out var route);
            AddRow("queue:" + item.Id,
                new OperationalExceptionTarget(OperationalExceptionKind.Queue, item.DocumentId,
                    item.Id, null, route?.DeviceId ?? "", route?.Destination ?? "",
                    "", "", null, item.PayloadPath),
                item.LastError, item.State != SyncState.Conflict,
                new
                {
                    item.State,
                    item.Attempts,
                    item.LastError,
                    item.PayloadHash,
                    item.PayloadPath,
                    item.UpdatedAt,
                    Route = route
                }, route?.DeviceName ?? "");
        }

        // Only conflicts whose resolution is still Pending, compared case-insensitively, are
        // listed. These rows can never be retried.
        foreach (var conflict in input.Data.SyncConflicts.Where(conflict =>
                     string.Equals(conflict.Resolution, "Pending", StringComparison.OrdinalIgnoreCase)))
            AddRow("conflict:" + conflict.Id,
                new OperationalExceptionTarget(OperationalExceptionKind.Conflict, conflict.DocumentId,
                    null, conflict.Id, conflict.Source, "", "", "", null, conflict.MetadataFolder),
                RoadmapWorkText.Pick(language, "Review both retained versions.", "Beide erhaltenen Versionen prüfen.", "Ellenőrizze mindkét megőrzött verziót."), false,
                new { conflict.Resolution, conflict.LocalSnapshotPath, conflict.RemoteSnapshotPath, conflict.DetectedAt, conflict.Source },
                conflict.Source);

        // A required download is flagged when no required hash is known yet, or when the received
        // hash differs from it, ignoring letter case.
        foreach (var download in input.Downloads.Where(download => download.Required &&
                     (string.IsNullOrWhiteSpace(download.RequiredHash) ||
                      !string.Equals(download.RequiredHash, download.ReceivedHash,
                          StringComparison.OrdinalIgnoreCase))))
            AddRow($"download:{download.DocumentId}:{download.DeviceId}",
                new OperationalExceptionTarget(OperationalExceptionKind.Download, download.DocumentId,
                    null, null, download.DeviceId, "", download.RequiredHash, "", null, ""),
                download.Detail, true, download, download.DeviceName);

        foreach (var output in input.Outputs)
            AddFailure(OperationalExceptionKind.Output, output);
        foreach (var archive in input.Archives)
            AddFailure(OperationalExceptionKind.Archive, archive);
        foreach (var document in input.Data.Documents)
        {
            // This key has the same shape as an Output key from AddFailure. The row is added only
            // when no explicit output failure names the document, so the document is not reported
            // twice. Changing the output folder produces a new key.
            if (document.OutputDeliveryPending && !input.Outputs.Any(output => output.DocumentId == document.Id))
                AddRow($"Output:{document.Id}:{input.Data.SignedRootFolder}",
                    new OperationalExceptionTarget(OperationalExceptionKind.Output, document.Id,
                        null, null, "", input.Data.SignedRootFolder, "", "", null, document.SignedCopyPath),
                    RoadmapWorkText.Pick(language, "Signed PDF not saved to the output folder.", "Signierte PDF noch nicht im Ausgabeordner gespeichert.", "Az aláírt PDF nincs a kimeneti mappába mentve."), true,
                    new { document.OutputDeliveryPending, document.SignedCopyPath, document.SignedPayloadHash, document.LastSignedQueueItemId, input.Data.SignedRootFolder });

            // Only workflow exceptions that have not been resolved are listed.
            foreach (var exception in document.WorkflowExceptions.Where(exception => exception.ResolvedAt is null))
                AddRow("workflow:" + exception.Id,
                    new OperationalExceptionTarget(OperationalExceptionKind.WorkflowRule, document.Id,
                        null, null, "", "", "", "", exception.Id, ""),
                    exception.Reason, false, new { exception.Reason, exception.WorkDate, exception.ReportedAt });
        }

        foreach (var (documentId, readiness) in input.Readiness)
        {
            foreach (var check in readiness.Checklist.Where(check => !check.Passed))
                AddReadinessRow(documentId, check.Title, check.Detail);
            // A blocking issue is skipped when it equals a failed checklist entry written as
            // "Title: Detail", because that entry already has a row.
            foreach (var issue in readiness.BlockingIssues.Where(issue =>
                         !readiness.Checklist.Any(check => !check.Passed && issue == $"{check.Title}: {check.Detail}")))
                AddReadinessRow(documentId, issue, issue);
        }
        
        // The key hashes the title, which gives one row per distinct title per document. Two
        // failed checks with the same title on one document share a key.
        void AddReadinessRow(Guid documentId, string title, string detail) =>
            AddRow("readiness:" + documentId + ":" + Hash(title),
                new OperationalExceptionTarget(OperationalExceptionKind.Readiness, documentId,
                    null, null, "", "", "", title, null, ""),
                detail, false, new { title, detail });

        // A dismissed row stays hidden only while its fingerprint matches the stored one. Any
        // change in its evidence makes it visible again.
        lock (_gate)
            return rows.Where(row => !_dismissed.TryGetValue(row.Key, out var old) || old != row.Fingerprint).ToArray();

        void AddFailure(OperationalExceptionKind kind, OperationalDestinationFailure failure) =>
            AddRow($"{kind}:{failure.DocumentId}:{failure.Destination}",
                new OperationalExceptionTarget(kind, failure.DocumentId, null, null, "", failure.Destination, "", "", null, ""),
                failure.Detail, true, failure);

        // The fingerprint serializes the evidence, target, source name and device name, so a
        // change in any of them gives a new fingerprint. The source name is the document's
        // original file name when the document is found, otherwise the id as text. A blank detail
        // uses a generic delivery reason. Otherwise the detail is looked up for the language: 1 is
        // German, 2 is Hungarian, and any other value is English.
        void AddRow(string key, OperationalExceptionTarget target, string detail, bool canRetry, object evidence, string deviceName = "")
        {
            var sourceName = target.DocumentId is { } id && documents.TryGetValue(id, out var document)
                ? document.OriginalFileName : target.DocumentId?.ToString() ?? "";
            rows.Add(new OperationalExceptionRow(key,
                Hash(JsonSerializer.Serialize(new { evidence, target, document = sourceName, deviceName })),
                target, sourceName, deviceName, RoadmapWorkText.Issue(language, target.Kind.ToString()),
                string.IsNullOrWhiteSpace(detail) ? RoadmapWorkText.Reason(language, "delivery") : CustomerUiText.Get(detail, language switch { 1 => "Deutsch", 2 => "Magyar", _ => "English" }), canRetry));
        }
    }

    /// <summary>
    /// Stores the current fingerprint, so the row comes back as soon as its evidence changes.
    /// </summary>
    public void Dismiss(OperationalExceptionRow row)
    {
        lock (_gate)
            _dismissed[row.Key] = row.Fingerprint;
    }

    public void ShowDismissed()
    {
        // Forgets every dismissal, so all rows appear again on the next projection.
        lock (_gate) _dismissed.Clear();
    }

    public async Task ExecuteAsync(OperationalExceptionRow row, OperationalExceptionAction action,
        Func<CancellationToken, Task<OperationalExceptionsInput>> load,
        Func<OperationalExceptionTarget, CancellationToken, Task>? retry,
        Func<OperationalExceptionTarget, CancellationToken, Task> openRelated,
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        // Projects freshly loaded data and requires exactly one row with the same key and
        // fingerprint. If the row is gone or has changed, a stale exception is thrown.
        // SingleOrDefault also throws if more than one row matches.
        var current = await load(token);
        var fresh = Project(current)
            .SingleOrDefault(candidate => candidate.Key == row.Key && candidate.Fingerprint == row.Fingerprint)
            ?? throw new StaleOperationalExceptionException();
        token.ThrowIfCancellationRequested();
        if (action == OperationalExceptionAction.Retry)
        {
            // Retry needs a row marked retryable and a retry delegate. Every other action opens
            // the related item.
            if (!fresh.CanRetry || retry is null)
                throw new InvalidOperationException("This exception cannot be safely retried.");
            await retry(fresh.Target, token);
        }
        else await openRelated(fresh.Target, token);
    }

    /// <summary>
    /// Returns the SHA-256 of the UTF-8 bytes as uppercase hex.
    /// </summary>
    private static string Hash(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}
