/*
 * Reviews retained LAN capture evidence on the host: it lists records that need review, previews
 * one with any blocking reason as a warning, and accepts one by handing it to the PC delivery
 * service. Preview and acceptance both load the body through ReadBodyAsync, then run RequireScope,
 * RequireActorAsync, RequireExactSubmission and RequireRolePrerequisites in that order. Preview
 * turns an InvalidOperationException into a warning, while acceptance lets every failure
 * propagate. Acceptance holds the shared receive gate and then the asset ownership, and releases
 * them in reverse order. It succeeds only after the saved store holds a byte-identical copy of the
 * capture inside an output file whose hash matches.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Publications;
using LANBEVIA.Core.Reservations;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.App.Services;

/// <summary>
/// Reviews retained LAN captures on the authoritative Windows host.
/// </summary>
public sealed class ReservationReviewWorkflow
{
    /// <summary>
    /// Used both to deserialize captures and to re-serialize them for byte comparison. The equality
    /// checks only hold if the same options produce the retained bytes exactly, so changing these
    /// settings would make previously retained captures fail their round-trip checks.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        MaxDepth = 32
    };
    private readonly bool isHost;
    private readonly JsonDocumentStore workspace;
    private readonly JsonTaskReservationStore evidence;
    /// <summary>
    /// Supplied by the caller. AcceptAsync waits on it before taking asset ownership, so
    /// acceptances run one at a time alongside any other code that holds the same gate.
    /// </summary>
    private readonly SemaphoreSlim receiveGate;
    /// <summary>
    /// Called with the record's authenticated device id and the currently held ownership. It
    /// returns the device's approval state and its access, which RequireActorAsync then checks.
    /// </summary>
    private readonly Func<string, DocumentAssetTransaction.Ownership, CancellationToken, Task<ReservationReviewActorAccess>> resolveActor;

    public ReservationReviewWorkflow(
        bool isHost,
        JsonDocumentStore workspace,
        JsonTaskReservationStore evidence,
        SemaphoreSlim receiveGate,
        Func<string, DocumentAssetTransaction.Ownership, CancellationToken, Task<ReservationReviewActorAccess>> resolveActor)
    {
        this.isHost = isHost;
        this.workspace = workspace;
        this.evidence = evidence;
        this.receiveGate = receiveGate;
        this.resolveActor = resolveActor;
    }

    public async Task<IReadOnlyList<TaskReservationEvidence>> ListAsync(CancellationToken token = default)
    {
        RequireHost(token);
        // Only records flagged NeedsReview are returned, copied into a read-only array.
        return Array.AsReadOnly((await evidence.ListAllEvidenceAsync(token)).Where(record => record.NeedsReview).ToArray());
    }

    public async Task<ReservationReviewPreview> ReadAsync(string evidenceId, CancellationToken token = default)
    {
        RequireHost(token);
        var (record, submission, bytes) = await ReadBodyAsync(evidenceId, token);
        DocumentAssetTransaction.Ownership? ownership = await workspace.AcquireAssetOwnershipAsync(token);
        try
        {
            JsonDocumentStore owned = workspace.WithAssetOwnership(ownership);
            LANBEVIADataSet data = await owned.LoadAsync(token);
            // The template is first matched loosely by revision and document id, so the preview
            // can still show a name and area even when RequireScope later fails. On success it is
            // replaced by the validated template.
            LANBEVIADocument? document = data.RecurringWeekSnapshots
                .FirstOrDefault(week => week.Key.TemplateRevision == record.Key.TemplateRevision &&
                                       week.Template.Id == record.Key.DocumentId)?.Template;
            bool alreadySaved = data.RecurringTaskSubmissions.Any(item => item.Id == submission.Id);
            string? warning = null;
            // The checks run in the same order as in AcceptAsync. Only an
            // InvalidOperationException becomes a warning; other exception types from these checks
            // propagate to the caller.
            try
            {
                RecurringTaskOccurrence occurrence;
                LANBEVIADocument template;
                (occurrence, template) = RequireScope(data, record, submission);
                document = template;
                await RequireActorAsync(record, data, ownership, token);
                RequireExactSubmission(data, submission, bytes);
                RequireRolePrerequisites(data, occurrence, template, submission);
            }
            catch (InvalidOperationException exception)
            {
                warning = exception.Message;
            }
            // Output is reported as confirmed only when the submission is already stored, no check
            // raised a warning, and HasOutputAsync finds an output file whose hash matches.
            bool outputConfirmed = alreadySaved && warning is null && await HasOutputAsync(data, submission.Id, token);
            // When no template was found, the display name falls back to the document id in "D"
            // format. Role and kind are null when the area is absent from the template.
            return new ReservationReviewPreview(record, submission, document?.OriginalFileName ?? record.Key.DocumentId.ToString("D"),
                document?.Areas.SingleOrDefault(field => field.Id == record.Key.AreaId)?.Role, alreadySaved, warning, outputConfirmed,
                document?.Areas.SingleOrDefault(field => field.Id == record.Key.AreaId)?.Kind);
        }
        finally
        {
            if (ownership is not null) await ownership.DisposeAsync();
        }
    }

    public async Task<RecurringDeliveryAcknowledgement> AcceptAsync(string evidenceId, CancellationToken token = default)
    {
        RequireHost(token);
        // The gate is taken before ownership and released in the outer finally, after the
        // ownership has been disposed.
        await receiveGate.WaitAsync(token);
        try
        {
            DocumentAssetTransaction.Ownership ownership = await workspace.AcquireAssetOwnershipAsync(token);
            try
            {
                JsonDocumentStore owned = workspace.WithAssetOwnership(ownership);
                // The body is read after ownership is held, so each acceptance re-reads and
                // re-hashes the retained bytes.
                var (record, submission, bytes) = await ReadBodyAsync(evidenceId, token);
                LANBEVIADataSet data = await owned.LoadAsync(token);
                (RecurringTaskOccurrence occurrence, LANBEVIADocument template) = RequireScope(data, record, submission);
                await RequireActorAsync(record, data, ownership, token);
                RequireExactSubmission(data, submission, bytes);
                RequireRolePrerequisites(data, occurrence, template, submission);
                // This is the last cancellation point before the receiver is called.
                token.ThrowIfCancellationRequested();
                // The receiver is built over the owned store, so its writes happen under the
                // ownership already held.
                RecurringPcDeliveryService receiver = new(owned);
                RecurringDeliveryAcknowledgement acknowledgement =
                    await receiver.ReceiveAsync(submission, record.AuthenticatedDeviceId, token);
                RecurringDeliveryReceiptPolicy.Verify(submission, occurrence, acknowledgement);
                // The store is reloaded so the checks below see what the receiver persisted, not
                // the snapshot taken before the call.
                LANBEVIADataSet saved = await owned.LoadAsync(token);
                // All four conditions must hold: the disposition is Accepted, SavedWeek is set,
                // the output file is confirmed, and the stored submission re-serializes to exactly
                // the retained bytes. If any fails, acceptance throws even though the receiver has
                // already returned.
                if (acknowledgement.Disposition != RecurringAdmissionDisposition.Accepted ||
                    acknowledgement.SavedWeek is null ||
                    !await HasOutputAsync(saved, submission.Id, token) ||
                    !JsonSerializer.SerializeToUtf8Bytes(
                        saved.RecurringTaskSubmissions.Single(item => item.Id == submission.Id), Json).SequenceEqual(bytes))
                    throw new InvalidOperationException("The PC has not confirmed this exact capture in a saved output. Evidence is retained.");
                return acknowledgement;
            }
            finally { if (ownership is not null) await ownership.DisposeAsync(); }
        }
        finally { receiveGate.Release(); }
    }

    private void RequireHost(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Every public entry point calls this first, so a non-host instance throws before touching
        // any store.
        if (!isHost) throw new InvalidOperationException("Review retained captures on the PC.");
    }

    private async Task<(TaskReservationEvidence Record, RecurringTaskSubmission Submission, byte[] Bytes)> ReadBodyAsync(string id, CancellationToken token)
    {
        // The id must be exactly 64 hex characters, the length of a SHA-256 digest in hex.
        // Uri.IsHexDigit accepts both letter cases, but the lookup below uses ordinal equality, so
        // the case must match the stored EvidenceId.
        if (id is null || id.Length != 64 || !id.All(Uri.IsHexDigit))
            throw new InvalidDataException("A retained evidence identity is required.");
        IReadOnlyList<TaskReservationEvidence> all = await evidence.ListAllEvidenceAsync(token);
        // SingleOrDefault throws if two records share the same id.
        TaskReservationEvidence record = all.SingleOrDefault(item => item.EvidenceId == id) ??
            throw new InvalidOperationException("The retained capture was not found.");
        byte[] bytes = await evidence.ReadEvidenceAsync(record.EvidenceId, token);
        // Convert.ToHexString produces uppercase hex, and the ordinal comparison means PayloadHash
        // must be stored in uppercase to match.
        if (Convert.ToHexString(SHA256.HashData(bytes)) != record.PayloadHash)
            throw new InvalidDataException("The retained capture changed.");
        // The bytes are parsed separately so that repeated members can be rejected before
        // deserialization. This parse is capped at the same depth of 32.
        using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 32 });
        RejectDuplicateMembers(document.RootElement);
        var submission = JsonSerializer.Deserialize<RecurringTaskSubmission>(bytes, Json) ??
            throw new InvalidDataException("The retained capture is empty.");
        SignatureConfirmation? confirmation = submission.Confirmation;
        // The final round-trip test requires the retained bytes to be exactly the canonical
        // serialization of the submission. That is what lets later steps compare stored copies
        // byte for byte.
        if (confirmation is null || confirmation.CheckedAreaIds is null || submission.Id == Guid.Empty ||
            submission.Id != record.SubmissionId || confirmation.Id != submission.Id ||
            confirmation.DeviceId != record.AuthenticatedDeviceId ||
            !JsonSerializer.SerializeToUtf8Bytes(submission, Json).SequenceEqual(bytes))
            throw new InvalidDataException("The original capture identity or JSON cannot be preserved.");
        return (record, submission, bytes);
    }

    private static (RecurringTaskOccurrence Occurrence, LANBEVIADocument Template) RequireScope(
        LANBEVIADataSet data, TaskReservationEvidence record, RecurringTaskSubmission submission)
    {
        // Records whose review reason is InvalidScope or ConflictingEvidence can never pass this
        // check, so they can neither be previewed cleanly nor accepted.
        if (record.Reason is TaskReservationReviewReason.InvalidScope or TaskReservationReviewReason.ConflictingEvidence)
            throw new InvalidOperationException("Invalid or conflicting evidence cannot be forced into a task.");
        RecurringTaskOccurrence occurrence = data.RecurringTaskOccurrences.SingleOrDefault(item => item.Id == submission.OccurrenceId) ??
            throw new InvalidOperationException("The published task is no longer available.");
        RecurringWeekSnapshot week = data.RecurringWeekSnapshots.SingleOrDefault(item => item.Key == occurrence.WeekKey) ??
            throw new InvalidOperationException("The published week is missing.");
        // The expected key is rebuilt from the published week and the confirmation's area, and it
        // must equal the record's key exactly. A capture made against a different week, date, area
        // or revision is therefore rejected.
        var expected = new TaskReservationKey(week.Template.Id, occurrence.WeekKey.DepartmentId, occurrence.WeekKey.IsoYear,
            occurrence.WeekKey.IsoWeek, occurrence.ScheduledDate, submission.Confirmation.AreaId,
            occurrence.WeekKey.TemplateRevision);
        if (record.Key != expected || submission.TemplateRevision != expected.TemplateRevision ||
            submission.Confirmation.ExpectedDocumentRevision != expected.TemplateRevision ||
            !occurrence.RequiredAreaIds.Contains(expected.AreaId) ||
            week.Template.Areas.SingleOrDefault(field => field.Id == expected.AreaId)?.Kind is not
                (SignatureAreaKind.Signature or SignatureAreaKind.Done))
            throw new InvalidOperationException("The capture does not match the exact published task scope.");
        // If the week's template is missing from Documents, it is appended to a copy of the data
        // so the withdrawal policy can evaluate it. The loaded data itself is left unchanged.
        LANBEVIADataSet current = data.Documents.Any(item => item.Id == week.Template.Id)
            ? data : data with { Documents = data.Documents.Append(week.Template).ToArray() };
        // The template must be able to start new work, must not require captured-evidence review
        // for a "signed" operation, and must not be a private draft, tablet-disabled or
        // superseded.
        if (!PublishedDocumentWithdrawalPolicy.CanStartNewWork(current, week.Template) ||
            PublishedDocumentWithdrawalPolicy.RequiresCapturedEvidenceReview(current, new SyncQueueItem { DocumentId = week.Template.Id, Operation = "signed" }) ||
            week.Template.IsPrivateDraft || week.Template.TabletDisabled || week.Template.SupersededByDocumentId.HasValue)
            throw new InvalidOperationException("The template is retired or not released. The original evidence is retained.");
        return (occurrence, week.Template);
    }

    private async Task RequireActorAsync(TaskReservationEvidence record, LANBEVIADataSet data, DocumentAssetTransaction.Ownership ownership, CancellationToken token)
    {
        ReservationReviewActorAccess actor = await resolveActor(record.AuthenticatedDeviceId, ownership, token);
        // The resolved access must belong to the same device that authenticated the capture, not
        // just to any approved device.
        if (!actor.Approved || actor.Access.DeviceId != record.AuthenticatedDeviceId)
            throw new InvalidOperationException("The original device is no longer approved on this PC.");
        // Department access is checked against the SectorId in the record's key, using the
        // currently loaded data.
        if (!LanDeviceDepartmentAccessPolicy.CanAccessDepartment(actor.Access, data, record.Key.SectorId))
            throw new InvalidOperationException("The original device no longer has access to this department.");
    }

    private static void RequireExactSubmission(LANBEVIADataSet data, RecurringTaskSubmission submission, byte[] bytes)
    {
        // These rules hold here: at most one stored submission may share the incoming id. If one
        // exists, it must be byte-identical to the capture and have a single decision, which is
        // Accepted. No other submission may occupy the same occurrence and area. A first-time
        // capture passes with zero stored copies. SingleOrDefault throws if a submission has
        // several decisions.
        RecurringTaskSubmission[] same = data.RecurringTaskSubmissions.Where(item => item.Id == submission.Id).ToArray();
        if (same.Length > 1 || (same.Length == 1 && !JsonSerializer.SerializeToUtf8Bytes(same[0], Json).SequenceEqual(bytes)) ||
            data.RecurringTaskSubmissions.Any(item => item.OccurrenceId == submission.OccurrenceId &&
                item.Confirmation.AreaId == submission.Confirmation.AreaId && item.Id != submission.Id) ||
            (same.Length == 1 && data.RecurringSubmissionDecisions.SingleOrDefault(item => item.SubmissionId == submission.Id) is not { Disposition: RecurringAdmissionDisposition.Accepted }))
            throw new InvalidOperationException("Another or conflicting capture already occupies this field. It cannot be replaced.");
    }

    private static void RequireRolePrerequisites(LANBEVIADataSet data, RecurringTaskOccurrence occurrence, LANBEVIADocument template, RecurringTaskSubmission incoming)
    {
        // Templates that don't require the signing capability skip every role check.
        if (!SigningStepPolicy.RequiresCapability(template)) return;
        SigningStepDecision layout = SigningStepPolicy.ValidateLayout(template);
        if (!layout.IsAllowed) throw new SigningStepRejectedException(layout);
        // A submission counts as accepted only when it has exactly one decision and that decision
        // is Accepted. Ids with several decisions are excluded.
        HashSet<Guid> accepted = data.RecurringSubmissionDecisions
            .GroupBy(item => item.SubmissionId).Where(group => group.Count() == 1 && group.Single().Disposition == RecurringAdmissionDisposition.Accepted)
            .Select(group => group.Key).ToHashSet();
        // Prior submissions are limited to this occurrence and revision, to accepted ids and to
        // internally consistent ids, and any id that appears more than once is dropped.
        RecurringTaskSubmission[] submissions = data.RecurringTaskSubmissions
            .Where(item => item.OccurrenceId == occurrence.Id && item.TemplateRevision == occurrence.WeekKey.TemplateRevision &&
                accepted.Contains(item.Id) && item.Id == item.Confirmation.Id &&
                item.Confirmation.ExpectedDocumentRevision == occurrence.WeekKey.TemplateRevision)
            .GroupBy(item => item.Id).Where(group => group.Count() == 1).Select(group => group.Single()).ToArray();
        // Coverage is computed against a copy of the template reduced to this occurrence's
        // required areas.
        var scope = template with
        {
            RecurrenceEnabled = false,
            Areas = template.Areas.Where(field => occurrence.RequiredAreaIds.Contains(field.Id)).ToArray()
        };
        // A capture whose coverage reaches a Done area other than its own target area is rejected
        // as an invalid attachment reference.
        if (SignatureFieldCoverage.Areas(scope, incoming.Confirmation).Any(field => field.Kind == SignatureAreaKind.Done && field.Id != incoming.Confirmation.AreaId))
            throw new SigningStepRejectedException(new SigningStepDecision(SigningStepStatus.AttachmentReferenceInvalid, incoming.Confirmation.AreaId, null));
        // The incoming capture is appended before grouping. If it is already stored, First keeps
        // the stored copy's confirmation, and the two are byte-identical by the earlier check.
        var bindings = submissions.Append(incoming).GroupBy(item => item.Id)
            .ToDictionary(group => group.Key, group => (IReadOnlyList<Guid>)SignatureFieldCoverage
                .Areas(scope, group.First().Confirmation).Select(field => field.Id).ToArray());
        // The candidate document carries only the prior confirmations. The incoming one is checked
        // against it as the next signing step, not included in it.
        LANBEVIADocument candidate = template with
        {
            RecurrenceEnabled = false,
            RecurringTasksEnabled = true,
            RecurrenceTemplateRevision = occurrence.WeekKey.TemplateRevision,
            Confirmations = submissions.Select(item => item.Confirmation).ToArray(),
            ConfirmationAreaBindings = bindings
        };
        SignatureArea area = template.Areas.Single(field => field.Id == incoming.Confirmation.AreaId);
        SigningStepDecision decision = SigningStepPolicy.Check(candidate, area, incoming.Confirmation, occurrence.WeekKey.TemplateRevision);
        if (!decision.IsAllowed) throw new SigningStepRejectedException(decision);
    }

    private static async Task<bool> HasOutputAsync(LANBEVIADataSet data, Guid submissionId, CancellationToken token)
    {
        // Take(2) is enough to tell a single stored copy from duplicates, and any count other than
        // one means no output.
        RecurringTaskSubmission[] submissions = data.RecurringTaskSubmissions.Where(item => item.Id == submissionId).Take(2).ToArray();
        if (submissions.Length != 1) return false;
        RecurringTaskOccurrence? occurrence = data.RecurringTaskOccurrences.SingleOrDefault(item => item.Id == submissions[0].OccurrenceId);
        if (occurrence is null) return false;
        foreach (RecurringSubmissionReceipt receipt in data.RecurringSubmissionReceipts.Where(item =>
            item.SubmissionId == submissionId && item.OccurrenceId == occurrence.Id))
        {
            // An output qualifies only if its week key, revision and hash match the receipt and it
            // lists the submission. SingleOrDefault throws if several outputs qualify.
            RecurringWeekOutput? output = data.RecurringWeekOutputs.SingleOrDefault(item => item.Key == occurrence.WeekKey &&
                item.Revision == receipt.OutputRevision && item.Hash == receipt.OutputHash &&
                item.IncludedSubmissionIds.Contains(submissionId));
            if (output is null || !File.Exists(output.Path)) continue;
            await using FileStream file = File.OpenRead(output.Path);
            // The first receipt whose output file exists and hashes, as uppercase hex, to the
            // recorded value confirms the output. A missing or altered file moves the loop on to
            // the next receipt.
            if (Convert.ToHexString(await SHA256.HashDataAsync(file, token)) == output.Hash) return true;
        }
        return false;
    }

    private static void RejectDuplicateMembers(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            // Names are compared ignoring case, so "id" and "Id" in the same object count as
            // duplicates. Nested objects inside arrays are checked recursively as well.
            HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
            foreach (JsonProperty property in element.EnumerateObject())
            {
                if (!seen.Add(property.Name)) throw new InvalidDataException("Duplicate retained capture JSON members.");
                RejectDuplicateMembers(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
            foreach (JsonElement item in element.EnumerateArray()) RejectDuplicateMembers(item);
    }
}
