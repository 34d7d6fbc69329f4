/*
 * Creates private draft copies of documents, publishes them in place of their source, and updates
 * workflow metadata, all against one dataset snapshot loaded from and saved back to the store.
 * Each public mutating method first checks asset ownership and, without it, routes the same call
 * through WithAssetOwnershipAsync. After that check it loads the whole dataset, builds replacement
 * records with `with`, and saves a new dataset in a single call. Publishing retires the source by
 * marking it superseded and queues sync items for both documents. The rest are helpers for
 * revision hashing, PDF layout comparison and PDF font resolution, plus static state shared by
 * every instance.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;
using IoFile = System.IO.File;
namespace LANBEVIA.Core.Services;
public sealed partial class DocumentWorkflowService{
 /// <summary>
 /// Rejects blank text, more than 2000 characters or any control character, including newlines and
 /// tabs. The length is checked before trimming, so 2000 characters of text plus a leading space
 /// fail.
 /// </summary>
 static string ValidateWithdrawalReason(string reason){if(string.IsNullOrWhiteSpace(reason)||reason.Length>2000||reason.Any(char.IsControl))throw new ArgumentException("Enter a withdrawal or replacement reason of at most 2000 characters.",nameof(reason));return reason.Trim();}
 /// <summary>
 /// Uses the unsigned copy when its path is set and the working copy otherwise. The revision value
 /// from either builder is combined with document metadata, serialized to JSON, hashed with SHA-256
 /// and returned as uppercase hex. On the non-recurring branch, the recurrence work date is cleared
 /// and every area is unlocked first, so lock state does not change the hash. Definitions are
 /// sorted by Id, so their order in the dataset does not change the hash either.
 /// </summary>
 static async Task<string> PublishedRevisionAsync(LANBEVIADataSet data,LANBEVIADocument document,CancellationToken token){var source=!string.IsNullOrWhiteSpace(document.UnsignedCopyPath)?document.UnsignedCopyPath:document.WorkingCopyPath;WorkspaceBackupArchive.RejectReparseAncestors(source);var definitions=data.RecurringTaskDefinitions.Where(item=>item.TemplateDocumentId==document.Id).ToArray();var revision=document.RecurringTasksEnabled?await RecurringTemplateRevision.CreateAsync(document,definitions,token):await DocumentSigningRevision.CreateAsync(document with{WorkingCopyPath=source,RecurrenceWorkDate="",Areas=document.Areas.Select(area=>area with{IsLocked=false}).ToArray()},token);return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new{RevisionSchema=1,document.Id,RevisionPath=revision,document.OriginalExtension,document.ConfirmationText,document.RecurringTasksEnabled,document.Sector,document.RecurrenceDepartmentId,Definitions=definitions.OrderBy(item=>item.Id).Select(item=>new{ItemId=item.Id,item.Name}).ToArray()})));}
 /// <summary>
 /// Only unresolved exceptions dated on or before the given day count; one dated tomorrow does not.
 /// </summary>
 public static bool HasOpenException(LANBEVIADocument document,DateOnly date)=>document.WorkflowExceptions.Any(item=>!item.ResolvedAt.HasValue&&item.WorkDate<=date);
 /// <summary>
 /// Both paths must end in .pdf, in any letter case, or the result is false; two identical .docx
 /// files still return false.
 /// </summary>
 public static bool FieldLayoutMatches(string before,string after){if(!string.Equals(Path.GetExtension(before),".pdf",StringComparison.OrdinalIgnoreCase)||!string.Equals(Path.GetExtension(after),".pdf",StringComparison.OrdinalIgnoreCase))return false;
  // A different page count fails at once. Otherwise pages are compared pairwise: width and height
  // within 0.1 point, equal rotation and equal crop-box text. All stops at the first mismatch.
  try{using var oldPdf=PdfSharp.Pdf.IO.PdfReader.Open(before,PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);using var newPdf=PdfSharp.Pdf.IO.PdfReader.Open(after,PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);return oldPdf.PageCount==newPdf.PageCount&&Enumerable.Range(0,oldPdf.PageCount).All(index=>{var old=oldPdf.Pages[index];var next=newPdf.Pages[index];return Math.Abs(old.Width.Point-next.Width.Point)<.1&&Math.Abs(old.Height.Point-next.Height.Point)<.1&&old.Rotate==next.Rotate&&old.CropBox.ToString()==next.CropBox.ToString();});}
  // Corrupt files must remain copyable/openable; they simply are not eligible for preservation.
  catch{return false;}}
 /// <summary>
 /// Repeat calls are idempotent: a draft passed in is returned as is, and an existing draft for
 /// this source is reused, so no duplicates appear. Single throws when the id is unknown.
 /// </summary>
 public async Task<LANBEVIADocument> CreatePrivateDraftAsync(Guid documentId,CancellationToken cancellationToken=default){if(!_store.HasAssetOwnership)return await WithAssetOwnershipAsync(service=>service.CreatePrivateDraftAsync(documentId,cancellationToken),cancellationToken);var data=await _store.LoadAsync(cancellationToken);var source=data.Documents.Single(document=>document.Id==documentId);if(source.IsPrivateDraft)return source;var existing=data.Documents.FirstOrDefault(document=>document.IsPrivateDraft&&document.DraftSourceDocumentId==documentId);if(existing is not null)return existing;
  // The new draft id decides the working copy path, and the directory is created first because
  // File.Copy does not create folders.
  var draftId=Guid.NewGuid();var copy=_store.Paths.CreateWorkingCopyPath(draftId,source.OriginalFileName);Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
  // Preserve the immutable supplied version; editing afterwards must not erase the current no-fields baseline.
  IoFile.Copy(IoFile.Exists(source.UnsignedCopyPath)?source.UnsignedCopyPath:source.WorkingCopyPath,copy);LocalWordSourcePolicy.CopyIfPresent(source,source with{Id=draftId,WorkingCopyPath=copy});
  // The draft keeps the source's fields and areas but drops all signing output, confirmations and
  // exceptions, and stays hidden from tablets. Its status is ReadyToSign when areas exist and
  // Draft otherwise.
  var draft=source with{Id=draftId,WorkingCopyPath=copy,UnsignedCopyPath=CaptureUnsignedCopy(copy),IsPrivateDraft=true,DraftSourceDocumentId=source.Id,SupersededByDocumentId=null,TabletDisabled=true,TabletReleaseApproved=false,Confirmations=[],SignedAt=null,SignedCopyPath="",SignedPayloadHash="",SignedPayloadSizeBytes=0,LastSignedQueueItemId=Guid.Empty,OutputDeliveryPending=false,WorkflowExceptions=Array.Empty<WorkflowException>(),CreatedAt=DateTimeOffset.UtcNow,UpdatedAt=DateTimeOffset.UtcNow,Status=source.Areas.Count>0?DocumentStatus.ReadyToSign:DocumentStatus.Draft};
  // The source record is left untouched here; it changes only on publish.
  await _store.SaveAsync(data with{Documents=data.Documents.Append(draft).ToArray()},cancellationToken);return draft;}
 /// <summary>
 /// Requires a private draft with a source id, an existing file, and at least one Signature or Done
 /// area. Page count is read only for PDFs, so for other files the page check below is skipped.
 /// </summary>
 public async Task<LANBEVIADocument> PublishDraftAsync(Guid documentId,CancellationToken cancellationToken=default){if(!_store.HasAssetOwnership)return await WithAssetOwnershipAsync(service=>service.PublishDraftAsync(documentId,cancellationToken),cancellationToken);var data=await _store.LoadAsync(cancellationToken);var draft=data.Documents.Single(document=>document.Id==documentId);if(!draft.IsPrivateDraft||draft.DraftSourceDocumentId is null)throw new InvalidOperationException("Select a private draft.");if(!IoFile.Exists(draft.WorkingCopyPath)||!draft.Areas.Any(area=>area.Kind is SignatureAreaKind.Signature or SignatureAreaKind.Done))throw new InvalidOperationException("Add a signature or checkbox field before publishing.");int? pageCount=null;if(string.Equals(Path.GetExtension(draft.WorkingCopyPath),".pdf",StringComparison.OrdinalIgnoreCase)){using var pdf=PdfSharp.Pdf.IO.PdfReader.Open(draft.WorkingCopyPath,PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);pageCount=pdf.PageCount;}
  // Positions are compared against 1 as fractions of the page. The 1.00001 limit absorbs rounding,
  // so X 0.7 plus Width 0.3000001 still passes.
  foreach(var area in draft.Areas){area.Validate();if(pageCount is {} count&&area.PageNumber>count)throw new InvalidOperationException("A field is on a missing page.");if(area.X+area.Width>1.00001||area.Y+area.Height>1.00001)throw new InvalidOperationException("A field is outside the page.");}
  // Bit n of the weekday mask selects day n; mask 5 (binary 101) checks days 0 and 2. A day's
  // group takes precedence over its single-area entry. Every id must exist, and at least one must
  // be a Signature or Done area.
  if(draft.RecurrenceEnabled&&draft.RecurrenceDayAreaGroups.Count==0&&draft.RecurrenceDayAreaIds.Count==0)throw new InvalidOperationException("Configure recurring fields before publishing.");if(draft.RecurrenceEnabled)foreach(var day in Enumerable.Range(0,7).Where(day=>(draft.RecurrenceWeekdayMask&(1<<day))!=0)){var ids=draft.RecurrenceDayAreaGroups.TryGetValue(day,out var group)?group:(draft.RecurrenceDayAreaIds.TryGetValue(day,out var area)?new[]{area}:Array.Empty<Guid>());if(ids.Count==0||ids.Any(id=>!draft.Areas.Any(area=>area.Id==id))||!draft.Areas.Any(area=>ids.Contains(area.Id)&&area.Kind is SignatureAreaKind.Signature or SignatureAreaKind.Done))throw new InvalidOperationException("Configure signing fields for every recurring day.");}
  // The published document keeps the draft's id; with recurrence on, it becomes its own template
  // under a new series id. The superseded check comes before the only save, so a failure writes
  // nothing. The source gets a tablet-visibility item and the new document a publish item, and
  // replacement history is added before saving.
  var published=draft with{IsPrivateDraft=false,TabletDisabled=false,TabletReleaseApproved=true,RecurrenceTemplateDocumentId=draft.RecurrenceEnabled?draft.Id:draft.RecurrenceTemplateDocumentId,RecurrenceSeriesId=draft.RecurrenceEnabled?Guid.NewGuid():draft.RecurrenceSeriesId,UpdatedAt=DateTimeOffset.UtcNow};var source=data.Documents.Single(document=>document.Id==draft.DraftSourceDocumentId);if(source.SupersededByDocumentId is not null)throw new InvalidOperationException("This version has already been replaced.");var retired=source with{TabletDisabled=true,SupersededByDocumentId=published.Id,UpdatedAt=DateTimeOffset.UtcNow};var updated=data with{Documents=data.Documents.Select(document=>document.Id==published.Id?published:document.Id==source.Id?retired:document).ToArray(),SyncQueue=data.SyncQueue.Append(CreateQueueItem(source.Id,"tablet-visibility",source.WorkingCopyPath)).Append(CreateQueueItem(published.Id,"publish",published.WorkingCopyPath)).ToArray()};updated=await AddReplacementHistoryToPlanAsync(updated,source.Id,published.Id,cancellationToken);await _store.SaveAsync(updated,cancellationToken);return published;}
 /// <summary>
 /// Out-of-range values are clamped, not rejected: -5 becomes 0 and 25000 becomes 10000.
 /// </summary>
 public Task<LANBEVIADocument> SetWorkflowOrderAsync(Guid id,int order,CancellationToken cancellationToken=default)=>UpdateWorkflowAsync(id,document=>document with{WorkflowOrder=Math.Clamp(order,0,10000)},"workflow-order",cancellationToken);
 /// <summary>
 /// Exceptions are appended without any duplicate check; reporting the same date twice gives two
 /// open entries.
 /// </summary>
 public Task<LANBEVIADocument> ReportExceptionAsync(Guid id,string operatorName,string reason,DateOnly date,CancellationToken cancellationToken=default){if(string.IsNullOrWhiteSpace(operatorName)||string.IsNullOrWhiteSpace(reason))throw new InvalidOperationException("Name and reason are required.");return UpdateWorkflowAsync(id,document=>document with{WorkflowExceptions=document.WorkflowExceptions.Append(new WorkflowException{WorkDate=date,Operator=operatorName.Trim(),Reason=reason.Trim()}).ToArray()},"workflow-exception",cancellationToken);}
 /// <summary>
 /// Resolves every open exception at once, whatever its date; entries already resolved keep their
 /// original supervisor and time.
 /// </summary>
 public Task<LANBEVIADocument> ResolveExceptionAsync(Guid id,string supervisor,CancellationToken cancellationToken=default){if(string.IsNullOrWhiteSpace(supervisor))throw new InvalidOperationException("Supervisor name is required.");return UpdateWorkflowAsync(id,document=>document with{WorkflowExceptions=document.WorkflowExceptions.Select(item=>item.ResolvedAt.HasValue?item:item with{ResolvedBy=supervisor.Trim(),ResolvedAt=DateTimeOffset.UtcNow}).ToArray()},"workflow-exception-resolved",cancellationToken);}
 /// <summary>
 /// UpdatedAt is set after the delegate runs, so the delegate's own value is overwritten. Each call
 /// queues exactly one item tagged with the operation name. Single throws for an unknown id.
 /// </summary>
 private async Task<LANBEVIADocument> UpdateWorkflowAsync(Guid id,Func<LANBEVIADocument,LANBEVIADocument> update,string operation,CancellationToken token){if(!_store.HasAssetOwnership)return await WithAssetOwnershipAsync(service=>service.UpdateWorkflowAsync(id,update,operation,token),token);var data=await _store.LoadAsync(token);var document=data.Documents.Single(item=>item.Id==id);var updated=update(document) with{UpdatedAt=DateTimeOffset.UtcNow};await _store.SaveAsync(data with{Documents=data.Documents.Select(item=>item.Id==id?updated:item).ToArray(),SyncQueue=data.SyncQueue.Append(CreateQueueItem(id,operation,updated.WorkingCopyPath)).ToArray()},token);return updated;}
 /// <summary>
 /// Keys are compared ordinally ignoring case, so two keys differing only in letter case share one
 /// semaphore.
 /// </summary>
 static readonly ConcurrentDictionary<string,SemaphoreSlim> SigningGates=new(StringComparer.OrdinalIgnoreCase);
 /// <summary>
 /// Candidate font files cover Android, Windows and Linux locations and are tried in list order.
 /// </summary>
 static readonly object PdfFontGate=new();sealed class GarriLinPdfFontResolver:PdfSharp.Fonts.IFontResolver{public static readonly GarriLinPdfFontResolver Instance=new();static readonly string[] RegularFontPaths={"/system/fonts/Roboto-Regular.ttf","/system/fonts/NotoSans-Regular.ttf","C:\\Windows\\Fonts\\arial.ttf","/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf"};static readonly string[] BoldFontPaths={"/system/fonts/Roboto-Bold.ttf","/system/fonts/NotoSans-Bold.ttf","C:\\Windows\\Fonts\\arialbd.ttf","/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf"};
  /// <summary>
  /// The list matching the requested weight is tried first, then any regular or bold file, so a
  /// bold request can fall back to a regular font. Throws when no listed file exists.
  /// </summary>
  public byte[] GetFont(string faceName){foreach(var path in string.Equals(faceName,"GarriLin-Bold",StringComparison.OrdinalIgnoreCase)?BoldFontPaths:RegularFontPaths)if(IoFile.Exists(path))return IoFile.ReadAllBytes(path);foreach(var path in RegularFontPaths.Concat(BoldFontPaths))if(IoFile.Exists(path))return IoFile.ReadAllBytes(path);throw new FileNotFoundException("No compatible PDF font was found.");}
  /// <summary>
  /// Family and italic are ignored; every request maps to one of the two face names that GetFont
  /// understands.
  /// </summary>
  public PdfSharp.Fonts.FontResolverInfo ResolveTypeface(string familyName,bool isBold,bool isItalic)=>new(isBold?"GarriLin-Bold":"GarriLin-Regular");}
 /// <summary>
 /// NextDate is paired with a flag telling whether it falls in the same week.
 /// </summary>
 sealed record RecurrenceAdvance(DateOnly NextDate,bool SameWeek);
 sealed partial record PayloadSnapshot(string Hash,long SizeBytes,DateTimeOffset? LastWriteTimeUtc);
 /// <summary>
 /// Static, so every service instance in the process shares one value.
 /// </summary>
 static string _lastPdfStampError="";}
