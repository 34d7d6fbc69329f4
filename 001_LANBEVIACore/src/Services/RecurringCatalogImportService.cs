/*
 * Imports a catalog of recurring weekly tasks from the PC into the local JSON store: it pins
 * weekly template snapshots, then merges task occurrences, captured submissions, decisions,
 * saved-week proofs, receipts and backup statuses. Each section is checked against the packet and
 * the already stored data before it is merged, and later sections look up records that earlier
 * loops put into the dictionaries. The whole merge runs while holding the store's asset ownership.
 * A single SaveAsync at the end writes the result, so any thrown check leaves stored data
 * untouched.
 */
using System.Text.Json;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.Core.Services;

/// <summary>
/// Every load and save goes through the injected store, using a view bound to the ownership token
/// it hands out.
/// </summary>
public sealed class RecurringCatalogImportService(JsonDocumentStore store) {
  public async Task ApplyAsync(RecurringTaskCatalog catalog,
      CancellationToken token = default) {
    // The JSON round trip gives later code a freshly deserialized catalog rather than the caller's
    // instance; a null catalog serializes to null and fails here.
    catalog = JsonSerializer.Deserialize<RecurringTaskCatalog>(
        JsonSerializer.SerializeToUtf8Bytes(catalog))
        ?? throw new InvalidOperationException("The PC task catalog is missing.");
    // Structural checks run before ownership is taken, so a malformed packet fails without locking
    // or loading the store.
    ValidatePacket(catalog);
    var ownership = await store.AcquireAssetOwnershipAsync(token);
    try {
      var owned = store.WithAssetOwnership(ownership);
      var data = await owned.LoadAsync(token);
      // ToDictionary throws if the stored data already holds two snapshots with the same key.
      var snapshots = data.RecurringWeekSnapshots.ToDictionary(value => value.Key);
      foreach (var incoming in catalog.Weeks) {
        token.ThrowIfCancellationRequested();
        // The snapshot path comes from the store's own paths and the week key; ValidatePacket
        // requires the incoming template paths to be empty.
        var path = RecurringTaskWorkflowService.SnapshotPath(store.Paths,
            incoming.Key);
        WorkspaceBackupArchive.RejectReparseAncestors(path);
        // The pinned copy points both working and unsigned paths at the local snapshot file and
        // clears the signed path.
        var snapshot = incoming with {
          Template = incoming.Template with {
            WorkingCopyPath = path,
            UnsignedCopyPath = path,
            SignedCopyPath = ""
          }
        };
        // The revision is recomputed from the rewritten template and its definitions and must
        // equal the revision carried in the week key, so a missing file or altered fields reject
        // the week.
        if (!File.Exists(path) || await RecurringTemplateRevision.CreateAsync(
            snapshot.Template, snapshot.Definitions, token)
            != incoming.Key.TemplateRevision)
          throw new InvalidOperationException(
              "The downloaded weekly original does not match its published fields.");
        // Re-importing an already pinned week is allowed only when the stored pin has the same
        // template id and hashes to the same revision.
        if (snapshots.TryGetValue(incoming.Key, out var pinned)
            && (pinned.Template.Id != incoming.Template.Id
            || await RecurringTemplateRevision.CreateAsync(pinned.Template,
                pinned.Definitions, token) != incoming.Key.TemplateRevision))
          throw new InvalidOperationException(
              "The PC catalog would replace a different pinned original.");
        snapshots[incoming.Key] = snapshot;
      }
      var occurrences = data.RecurringTaskOccurrences.ToDictionary(value => value.Id);
      foreach (var incoming in catalog.Occurrences) {
        // Checking against the packet's weeks rather than stored snapshots guarantees the
        // snapshots lookup below succeeds, since every packet week was inserted above.
        if (!catalog.Weeks.Any(item => item.Key == incoming.WeekKey))
          throw new InvalidOperationException("A task has no pinned weekly original.");
        var snapshot = snapshots[incoming.WeekKey];
        // SingleOrDefault throws, rather than returning null, if the snapshot lists the same
        // definition id twice.
        var definition = snapshot.Definitions.SingleOrDefault(item => item.Id == incoming.DefinitionId);
        // The occurrence id must be the StableId of its definition, week key fields and scheduled
        // date, so an id cannot be attached to a different slot.
        if (definition is null
            || !RecurringTaskWorkflowService.HasValidBindings(incoming, definition)
            || incoming.RequiredAreaIds.Any(id => !snapshot.Template.Areas.Any(field => field.Id == id))
            || !Enum.IsDefined(incoming.Resolution)
            || incoming.Id != RecurringTaskPolicy.StableId($"occurrence|{definition.Id:D}|{incoming.WeekKey.SeriesId:D}|{incoming.WeekKey.TemplateRevision}|{incoming.WeekKey.DepartmentId}|{incoming.WeekKey.IsoYear}|{incoming.WeekKey.IsoWeek}|{incoming.ScheduledDate:yyyy-MM-dd}"))
          throw new InvalidOperationException("A published task's field assignment changed.");
        // Area ids are compared after sorting, so order differences pass but differing sets or
        // repeat counts reject a reused id.
        if (occurrences.TryGetValue(incoming.Id, out var prior)
            && (prior.WeekKey != incoming.WeekKey
            || prior.ScheduledDate != incoming.ScheduledDate
            || prior.DefinitionId != incoming.DefinitionId
            || !prior.RequiredAreaIds.Order()
            .SequenceEqual(incoming.RequiredAreaIds.Order())))
          throw new InvalidOperationException("A task identity was reused with different fields.");
        occurrences[incoming.Id] = incoming;
      }
      var submissions = data.RecurringTaskSubmissions.ToDictionary(value => value.Id);
      foreach (var incoming in catalog.Submissions) {
        // Requiring the occurrence in this packet makes the occurrences lookup on the next line
        // safe.
        if (!catalog.Occurrences.Any(item => item.Id == incoming.OccurrenceId))
          throw new InvalidOperationException("A captured submission has no published task.");
        var occurrence = occurrences[incoming.OccurrenceId];
        // The per-day view keeps only the areas this occurrence requires and disables recurrence,
        // and the confirmation is validated against it.
        var day = snapshots[occurrence.WeekKey].Template with {
          RecurrenceEnabled = false,
          Areas = [.. snapshots[occurrence.WeekKey].Template.Areas
            .Where(item => occurrence.RequiredAreaIds.Contains(item.Id))]
        };
        var confirmation = incoming.Confirmation;
        // The confirmation must share the submission id, target the week's revision, carry a
        // statement snapshot, device and date, and name a Signature or Done area of the day view.
        if (confirmation is null || incoming.Id != confirmation.Id
            || incoming.TemplateRevision != occurrence.WeekKey.TemplateRevision
            || confirmation.ExpectedDocumentRevision != incoming.TemplateRevision
            || !confirmation.HasStatementSnapshot
            || string.IsNullOrWhiteSpace(confirmation.DeviceId)
            || string.IsNullOrWhiteSpace(confirmation.DateText)
            || !day.Areas.Any(item => item.Id == confirmation.AreaId
            && item.Kind is SignatureAreaKind.Signature or SignatureAreaKind.Done))
          throw new InvalidOperationException("The PC capture does not match its published task.");
        SignatureOutputValidation.Validate(day, [confirmation]);
        // Only Signature areas need ink; a Done area passes without an image.
        if (day.Areas.Any(item => item.Id == confirmation.AreaId
            && item.Kind == SignatureAreaKind.Signature)
            && !DocumentWorkflowService.HasUsableSignatureInk(
            confirmation.SignatureImageBase64))
          throw new InvalidOperationException("The PC capture is missing its signature.");
        // Admission is checked against every submission merged so far, including ones added
        // earlier in this loop.
        if (RecurringSubmissionPolicy.Admit([.. submissions.Values], incoming).Disposition
            == RecurringAdmissionDisposition.Invalid)
          throw new InvalidOperationException(
              "A captured submission was changed. Local ink is retained.");
        submissions[incoming.Id] = RecurringSubmissionPolicy.Freeze(incoming);
      }
      var remoteIds = catalog.Submissions.Select(item => item.Id).ToHashSet();
      // With the distinctness check in ValidatePacket, this leaves exactly one Accepted or
      // NeedsReview decision for each packet submission.
      if (catalog.Decisions.Any(item => !remoteIds.Contains(item.SubmissionId)
          || item.Disposition is not (RecurringAdmissionDisposition.Accepted
          or RecurringAdmissionDisposition.NeedsReview))
          || remoteIds.Any(id => !catalog.Decisions.Any(item => item.SubmissionId == id)))
        throw new InvalidOperationException("The PC capture decisions are incomplete.");
      var proofs = data.RecurringWeekDeliveryProofs.ToList();
      foreach (var incoming in catalog.SavedWeeks) {
        // An included submission must exist and belong to this week; a proof whose key and
        // revision match a stored or earlier packet proof must agree on hash and included set.
        if (!catalog.Weeks.Any(item => item.Key == incoming.Key)
            || !RecurringDeliveryReceiptPolicy.IsValidProof(incoming)
            || incoming.IncludedSubmissionIds.Any(id =>
                !submissions.TryGetValue(id, out var accepted)
                || occurrences[accepted.OccurrenceId].WeekKey != incoming.Key)
            || proofs.Any(prior => prior.Key == incoming.Key
            && prior.Revision == incoming.Revision
            && (prior.Hash != incoming.Hash
            || !prior.IncludedSubmissionIds.Order().SequenceEqual(
                incoming.IncludedSubmissionIds.Order()))))
          throw new InvalidOperationException(
              "The saved-week proof does not match this task catalog.");
        // An identical duplicate proof for the same key and revision is not added twice.
        if (!proofs.Any(item => item.Key == incoming.Key
            && item.Revision == incoming.Revision))
          proofs.Add(incoming);
      }
      // This scratch copy is used only for receipt checks and is never saved; the saved record
      // keeps the stored week outputs.
      var pending = data with { RecurringWeekOutputs = [],
        RecurringWeekDeliveryProofs = proofs,
        RecurringSubmissionReceipts = catalog.Receipts };
      // Each receipt is checked alone against the merged proofs, and only for a packet submission
      // whose decision is Accepted.
      foreach (var receipt in catalog.Receipts) {
        if (!remoteIds.Contains(receipt.SubmissionId)
            || !submissions.TryGetValue(receipt.SubmissionId, out var submission)
            || !catalog.Decisions.Any(item => item.SubmissionId == submission.Id
            && item.Disposition == RecurringAdmissionDisposition.Accepted)
            || !RecurringDeliveryReceiptPolicy.IsReceived(
                pending with { RecurringSubmissionReceipts = [receipt] },
                submission, occurrences[submission.OccurrenceId].WeekKey))
          throw new InvalidOperationException("A PC receipt does not match its saved weekly PDF.");
      }
      // A backup must carry a non-default verification time and match a merged proof by key,
      // revision and hash.
      if (catalog.Backups.Any(backup => backup.VerifiedAt == default
          || !proofs.Any(proof => proof.Key == backup.Key
          && proof.Revision == backup.Revision && proof.Hash == backup.Hash)))
        throw new InvalidOperationException(
            "A backup status does not match a verified weekly PDF.");
      var decisions = data.RecurringSubmissionDecisions
          .ToDictionary(value => value.SubmissionId);
      // Packet decisions overwrite stored decisions for the same submission.
      foreach (var incoming in catalog.Decisions) decisions[incoming.SubmissionId] = incoming;
      var accepted = catalog.Decisions
          .Where(item => item.Disposition == RecurringAdmissionDisposition.Accepted)
          .Select(item => submissions[item.SubmissionId]).ToArray();
      // A local submission for the same occurrence and area as an accepted PC capture is switched
      // to NeedsReview, replacing its earlier decision.
      foreach (var local in submissions.Values.Where(item => !remoteIds.Contains(item.Id))) {
        if (accepted.Any(item => item.OccurrenceId == local.OccurrenceId
            && item.Confirmation!.AreaId == local.Confirmation!.AreaId))
          decisions[local.Id] = new(local.Id, RecurringAdmissionDisposition.NeedsReview,
              DateTimeOffset.UtcNow, "Another capture needs review.");
      }
      // The schema version never drops below 2. Receipts are merged by id with the stored receipt
      // kept first, while backups for a key and revision keep the latest VerifiedAt. Definitions
      // are merged by id with the last one kept, so packet definitions replace stored ones.
      await owned.SaveAsync(data with { RecurringWorkflowSchemaVersion = Math.Max(2,
        data.RecurringWorkflowSchemaVersion),
        RecurringWeekSnapshots = [.. snapshots.Values],
        RecurringTaskOccurrences = [.. occurrences.Values],
        RecurringTaskSubmissions = [.. submissions.Values],
        RecurringSubmissionDecisions = [.. decisions.Values],
        RecurringSubmissionReceipts = [.. data.RecurringSubmissionReceipts
          .Concat(catalog.Receipts).GroupBy(value => value.Id).Select(group => group.First())],
        RecurringWeekDeliveryProofs = proofs,
        RecurringWeekBackupProofs = [.. data.RecurringWeekBackupProofs.Concat(catalog.Backups)
          .GroupBy(value => (value.Key, value.Revision)).Select(group => group
          .OrderByDescending(item => item.VerifiedAt).First())],
        RecurringTaskDefinitions = [.. data.RecurringTaskDefinitions
          .Concat(catalog.Weeks.SelectMany(item => item.Definitions))
          .GroupBy(value => value.Id).Select(group => group.Last())] }, token);
    } finally { await ownership.DisposeAsync(); }
  }

  /// <summary>
  /// Rejects null records, oversized week, occurrence, submission and backup lists, and duplicate
  /// week keys, occurrence ids, submission ids or decision submission ids.
  /// </summary>
  private static void ValidatePacket(RecurringTaskCatalog catalog) {
    // Templates must arrive with empty paths, a non-empty id, no confirmations, and series and
    // department matching the key, and must be neither private drafts nor tablet-disabled. Each
    // definition must belong to the template's recurrence document and series.
    if (catalog.Weeks is null || catalog.Occurrences is null
        || catalog.Submissions is null || catalog.Decisions is null
        || catalog.Receipts is null || catalog.SavedWeeks is null
        || catalog.Backups is null
        || catalog.Backups.Count > 100_000
        || catalog.Backups.Any(item => item is null || item.Key is null)
        || catalog.Weeks.Count > 10_000 || catalog.Occurrences.Count > 100_000
        || catalog.Submissions.Count > 100_000
        || catalog.Weeks.Any(item => item is null || item.Key is null
        || item.Template is null || item.Definitions is null
        || item.Template.WorkingCopyPath is not ""
        || item.Template.UnsignedCopyPath is not ""
        || item.Template.SignedCopyPath is not ""
        || item.Template.Id == Guid.Empty || item.Template.IsPrivateDraft
        || item.Template.TabletDisabled
        || item.Template.RecurrenceSeriesId != item.Key.SeriesId
        || item.Template.RecurrenceDepartmentId != item.Key.DepartmentId
        || item.Template.Confirmations.Count > 0 || item.Template.Areas is null
        || item.Template.Areas.Any(area => area is null)
        || item.Definitions.Any(definition => definition is null
        || definition.TemplateDocumentId != item.Template.RecurrenceTemplateDocumentId
        || definition.SeriesId != item.Key.SeriesId))
        || catalog.Occurrences.Any(item => item is null || item.WeekKey is null
        || item.RequiredAreaIds is null) || catalog.Submissions.Any(item => item is null)
        || catalog.Decisions.Any(item => item is null) || catalog.Receipts.Any(item => item is null)
        || catalog.SavedWeeks.Any(item => item is null)
        || catalog.Weeks.Select(item => item.Key).Distinct().Count() != catalog.Weeks.Count
        || catalog.Occurrences.Select(item => item.Id).Distinct().Count() != catalog.Occurrences.Count
        || catalog.Submissions.Select(item => item.Id).Distinct().Count() != catalog.Submissions.Count
        || catalog.Decisions.Select(item => item.SubmissionId).Distinct().Count() != catalog.Decisions.Count)
      throw new InvalidOperationException("The PC task catalog contains invalid records.");
  }
}
