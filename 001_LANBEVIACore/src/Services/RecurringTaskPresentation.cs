/*
 * Builds display items for recurring task occurrences, for one day, for one week key, or for a
 * single occurrence. ForDate and ForWeek choose occurrences and pass each id to ForOccurrence.
 * ForOccurrence combines the template document, pending fields, admission decisions, week outputs
 * and previews, and delivery receipts into a stage, field counts and a report document. The cache
 * class keeps the last ForDate result.
 */
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;
namespace LANBEVIA.Core.Services;
public static class RecurringTaskPresentation
{
 /// <summary>
 /// Keeps due occurrences that are unfinished, or finished but still under review. Non-overdue
 /// items sort first because false orders before true; ties break on date, then ordinal name, then
 /// id.
 /// </summary>
 public static IReadOnlyList<RecurringTaskPresentationItem> ForDate(LANBEVIADataSet data,DateOnly date)=>Array.AsReadOnly(data.RecurringTaskOccurrences.Where(occurrence=>RecurringTaskPolicy.IsDue(occurrence,date)).Select(occurrence=>ForOccurrence(data,occurrence.Id,date)).Where(item=>!item.IsCompleted||item.Stage==RecurringTaskStage.NeedsReview).OrderBy(item=>item.IsOverdue).ThenBy(item=>item.ScheduledDate).ThenBy(item=>item.TaskName,StringComparer.Ordinal).ThenBy(item=>item.OccurrenceId).ToArray());
 /// <summary>
 /// Unlike ForDate, this keeps every occurrence of the week, completed ones included, and does not
 /// order by overdue.
 /// </summary>
 public static IReadOnlyList<RecurringTaskPresentationItem> ForWeek(LANBEVIADataSet data,RecurringWeekKey key,DateOnly date)=>Array.AsReadOnly(data.RecurringTaskOccurrences.Where(occurrence=>occurrence.WeekKey==key).Select(occurrence=>ForOccurrence(data,occurrence.Id,date)).OrderBy(item=>item.ScheduledDate).ThenBy(item=>item.TaskName,StringComparer.Ordinal).ThenBy(item=>item.OccurrenceId).ToArray());
 public static RecurringTaskPresentationItem ForOccurrence(LANBEVIADataSet data,Guid occurrenceId,DateOnly date)
 {
  // Single throws when the id is absent or appears more than once.
  RecurringTaskOccurrence occurrence=data.RecurringTaskOccurrences.Single(item=>item.Id==occurrenceId);
  RecurringTaskDefinition definition=RecurringTaskWorkflowService.DefinitionFor(data,occurrence);
  LANBEVIADocument original=RecurringTaskWorkflowService.TemplateFor(data,occurrence,definition);
  IReadOnlyList<Guid> pending=RecurringSubmissionPolicy.PendingFieldIds(occurrence,original,data.RecurringTaskSubmissions,data.RecurringSubmissionDecisions);
  SignatureArea[] fields=original.Areas.Where(area=>occurrence.RequiredAreaIds.Contains(area.Id)).ToArray();
  // Duplicates in RequiredAreaIds are ignored by Distinct. With required ids {a, a, b} and a
  // template holding only a, fields has length 1 against a distinct count of 2, so the occurrence
  // is invalid.
  bool invalid=fields.Length!=occurrence.RequiredAreaIds.Distinct().Count()||!RecurringTaskWorkflowService.HasValidBindings(occurrence,definition);
  // A week counts as effective when the template has recurring tasks disabled, or when a snapshot
  // exists for that week key.
  bool effective=!original.RecurringTasksEnabled||data.RecurringWeekSnapshots.Any(item=>item.Key==occurrence.WeekKey);
  HashSet<Guid> acceptedIds=data.RecurringSubmissionDecisions.Where(item=>item.Disposition==RecurringAdmissionDisposition.Accepted).Select(item=>item.SubmissionId).ToHashSet();
  RecurringTaskSubmission[] submissions=data.RecurringTaskSubmissions.Where(item=>item.OccurrenceId==occurrenceId&&acceptedIds.Contains(item.Id)).ToArray();
  HashSet<Guid> reviewIds=data.RecurringSubmissionDecisions.Where(item=>item.Disposition==RecurringAdmissionDisposition.NeedsReview).Select(item=>item.SubmissionId).ToHashSet();
  bool needsReview=invalid||!effective||data.RecurringTaskSubmissions.Any(item=>item.OccurrenceId==occurrenceId&&reviewIds.Contains(item.Id));
  // Completion ignores needsReview, so an occurrence can be both completed and NeedsReview. This
  // is why ForDate keeps such items.
  bool completed=!invalid&&pending.Count==0;
  RecurringWeekOutput? saved=data.RecurringWeekOutputs.SingleOrDefault(item=>item.Key==occurrence.WeekKey);
  RecurringWeekOutput? preview=data.RecurringWeekPreviews.SingleOrDefault(item=>item.Key==occurrence.WeekKey);
  // The preview wins when nothing is saved, or when it includes any submission id the saved output
  // lacks. Otherwise the saved output is used, and it may be null.
  RecurringWeekOutput? candidate=preview is not null&&(saved is null||preview.IncludedSubmissionIds.Except(saved.IncludedSubmissionIds).Any())?preview:saved;
  bool backedUp=completed&&submissions.Length>0&&submissions.All(submission=>RecurringDeliveryReceiptPolicy.IsReceived(data,submission,occurrence.WeekKey));
  // Precedence runs review, missed, closed, received, waiting, then planned (future date),
  // partially completed, overdue (past date), and finally due (today).
  RecurringTaskStage stage=needsReview?RecurringTaskStage.NeedsReview:occurrence.Resolution==RecurringTaskResolution.Missed?RecurringTaskStage.Missed:occurrence.Resolution==RecurringTaskResolution.Closed?RecurringTaskStage.Closed:backedUp?RecurringTaskStage.ReceivedByPc:completed?RecurringTaskStage.WaitingForPc:occurrence.ScheduledDate>date?RecurringTaskStage.Planned:submissions.Length>0?RecurringTaskStage.PartiallyCompleted:occurrence.ScheduledDate<date?RecurringTaskStage.Overdue:RecurringTaskStage.Due;
  // Pending ids are reported only for due occurrences that are not under review.
  IReadOnlyList<Guid> reportPending=RecurringTaskPolicy.IsDue(occurrence,date)&&!needsReview?pending:Array.Empty<Guid>();
  Dictionary<Guid,RecurringTaskOccurrence> weekTasks=data.RecurringTaskOccurrences.Where(item=>item.WeekKey==occurrence.WeekKey).ToDictionary(item=>item.Id);
  RecurringTaskSubmission[] weekSubmissions=data.RecurringTaskSubmissions.Where(item=>weekTasks.ContainsKey(item.OccurrenceId)&&acceptedIds.Contains(item.Id)).ToArray();
  // Each accepted submission in the week is checked against a copy of the template limited to its
  // own occurrence's required areas, with recurrence off. The weekTasks indexer finds every
  // occurrence because the submissions passed the ContainsKey filter above.
  Dictionary<Guid,IReadOnlyList<Guid>> bindings=weekSubmissions.ToDictionary(submission=>submission.Id,submission=>(IReadOnlyList<Guid>)SignatureFieldCoverage.Areas(original with{RecurrenceEnabled=false,Areas=original.Areas.Where(area=>weekTasks[submission.OccurrenceId].RequiredAreaIds.Contains(area.Id)).ToArray()},submission.Confirmation).Select(area=>area.Id).ToArray());
  // With no output candidate, the report points at the unsigned copy and leaves the signed path
  // and hash empty.
  LANBEVIADocument report=original with{WorkingCopyPath=candidate?.Path??original.UnsignedCopyPath,SignedCopyPath=candidate?.Path??"",SignedPayloadHash=candidate?.Hash??"",Confirmations=weekSubmissions.Select(item=>item.Confirmation).ToArray(),ConfirmationAreaBindings=bindings,RecurrenceWorkDate=occurrence.ScheduledDate.ToString("yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture),Areas=Array.AsReadOnly(original.Areas.ToArray())};
  SignatureArea[] done=fields.Where(field=>field.Kind==SignatureAreaKind.Done).ToArray();
  // The positional counts cover only Done-kind fields, while CompletedFieldCount and
  // RequiredFieldCount cover all required fields. IsBackedUp also needs a verified backup for the
  // week. That backup's revision and hash must match a delivery proof or saved output that
  // includes every accepted submission.
  return new RecurringTaskPresentationItem(occurrence.Id,definition.Name,occurrence.ScheduledDate,!completed&&RecurringTaskPolicy.IsOverdue(occurrence,date),Array.AsReadOnly(reportPending.ToArray()),done.Count(field=>!pending.Contains(field.Id)),done.Length,completed,stage,occurrence.WeekKey,report)
  {DefinitionId=definition.Id,CompletedFieldCount=fields.Count(field=>!pending.Contains(field.Id)),RequiredFieldCount=occurrence.RequiredAreaIds.Distinct().Count(),IsBackedUp=backedUp&&data.RecurringWeekBackupProofs.Any(backup=>backup.Key==occurrence.WeekKey&&backup.VerifiedAt!=default&&data.RecurringWeekDeliveryProofs.Concat(data.RecurringWeekOutputs.Select(saved=>new RecurringSavedWeekProof(saved.Key,saved.Hash,saved.Revision,saved.IncludedSubmissionIds))).Any(proof=>proof.Key==backup.Key&&proof.Revision==backup.Revision&&proof.Hash==backup.Hash&&submissions.All(submission=>proof.IncludedSubmissionIds.Contains(submission.Id))))};
 }
}
public sealed class RecurringTaskPresentationCache
{
 readonly object _gate=new();
 LANBEVIADataSet? _data;
 DateOnly _date;
 IReadOnlyList<RecurringTaskPresentationItem> _items=Array.Empty<RecurringTaskPresentationItem>();
 /// <summary>
 /// A cache hit needs the same data set instance, compared by reference, and the same date. The
 /// lock serializes both the check and the rebuild.
 /// </summary>
 public IReadOnlyList<RecurringTaskPresentationItem> ForDate(LANBEVIADataSet data,DateOnly date){lock(_gate){if(ReferenceEquals(_data,data)&&_date==date)return _items;var items=RecurringTaskPresentation.ForDate(data,date);_items=items;_data=data;_date=date;return items;}}
}
