/*
 * Models a paged window of a Word document's paragraph blocks and their text runs, plus a session
 * that stages run edits and one appended paragraph against that window and saves them through
 * IWordEditorService. SaveAsync, NavigateAsync and ReloadAsync each claim a single busy flag
 * through Enter and release it in finally, and staging is refused while that flag is set. After a
 * write succeeds, the session reloads the same window. If that reload fails, RequiresReload stays
 * set and only ReloadAsync can run until the window is reloaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LANBEVIA.App.Services;

public sealed record WordTextRun(int Index,string Text,string SourceXml,bool IsHyperlink);
public sealed record WordParagraphBlock(string Id,int Number,string Text,string SourceXml,bool CanEdit,IReadOnlyList<WordTextRun> Runs);

public sealed record WordEditorWindow(string SourcePath,string SourceHash,int Start,int TotalBlocks,IReadOnlyList<WordParagraphBlock> Blocks){
 public const int BlockLimit=12,RunLimit=8;
 /// <summary>
 /// SingleOrDefault throws InvalidOperationException if two blocks share an id, and an id not in
 /// this window raises ArgumentException.
 /// </summary>
 public WordParagraphBlock Block(string id)=>Blocks.SingleOrDefault(b=>b.Id==id)??throw new ArgumentException("Block is outside the Word window.",nameof(id));
}

public sealed record WordRunEdit(string BlockId,int RunIndex,string Value);

public sealed class WordCommittedRefreshException:System.IO.IOException{
 public WordCommittedRefreshException(Exception innerException):base("Word save committed, but the refreshed snapshot could not be loaded.",innerException){}
}

public sealed class WordEditorSession{
 /// <summary>
 /// Keyed by block id and run index, so a later edit to the same run replaces the earlier one.
 /// </summary>
 private readonly Dictionary<(string,int),WordRunEdit>_edits=new();
 /// <summary>
 /// 0 when idle and 1 while an operation runs; Enter claims it with CompareExchange so two
 /// concurrent callers cannot both start.
 /// </summary>
 private int _busy;

 public WordEditorSession(WordEditorWindow window){Window=window;}
 public WordEditorWindow Window{get;private set;}
 // An appended paragraph counts as unsaved text as well as the run edits.
 public bool IsDirty=>_edits.Count>0||AppendedParagraph!=null;
 public bool IsBusy=>Volatile.Read(ref _busy)!=0;
 // A successful write can be followed by a refresh failure. Keep this edit
 // generation fail-closed until the same source has been reloaded.
 public bool RequiresReload{get;private set;}
 public IReadOnlyList<WordRunEdit>Edits=>_edits.Values.ToArray();
 public string?AppendedParagraph{get;private set;}

 /// <summary>
 /// Returns the staged value when one exists, else the committed run text; an out-of-range runIndex
 /// throws from the list indexer.
 /// </summary>
 public string Text(string blockId,int runIndex)=>_edits.TryGetValue((blockId,runIndex),out var e)?e.Value:Window.Block(blockId).Runs[runIndex].Text;

 public void Stage(WordRunEdit edit)
 {
  EnsureIdle();
  var block=Window.Block(edit.BlockId); if(!block.CanEdit)throw new InvalidOperationException("Complex Word content is read-only.");
  if(edit.RunIndex<0||edit.RunIndex>=block.Runs.Count)throw new ArgumentException("Invalid text run.",nameof(edit));
  // A null value is staged as an empty string, and the text is validated before anything is
  // stored.
  var value=edit.Value??"";WordTextPolicy.ValidateText(value);
  // Re-typing the committed value must not leave a dirty flag behind.
  if(block.Runs[edit.RunIndex].Text==value){_edits.Remove((edit.BlockId,edit.RunIndex));return;}
  _edits[(edit.BlockId,edit.RunIndex)]=edit with{Value=value};
 }

 public void StageAppend(string value){EnsureIdle();WordTextPolicy.ValidateText(value);AppendedParagraph=value;}

 public async Task SaveAsync(IWordEditorService service,CancellationToken cancellationToken=default)
 {
  // Enter stays outside the try so a rejected call never clears a flag owned by another operation.
  Enter();try{await SaveCoreAsync(service,cancellationToken);}finally{Volatile.Write(ref _busy,0);}
 }

 private async Task SaveCoreAsync(IWordEditorService service,CancellationToken cancellationToken)
 {
  await service.SaveWordWindowAsync(Window.SourcePath,Window,Edits,AppendedParagraph,cancellationToken);
  // Drafts are cleared right after the write and before the refresh, so a failed refresh cannot
  // cause the same edits to be sent again.
  _edits.Clear();AppendedParagraph=null;
  Window=await RefreshCommittedAsync(service,Window.Start);
 }

 private async Task<WordEditorWindow> RefreshCommittedAsync(IWordEditorService service,int start)
 {
  // Set before loading and cleared only on success; the load ignores the caller's token because
  // the write has already committed.
  RequiresReload=true;
  try{var window=await service.LoadWordWindowAsync(Window.SourcePath,start,CancellationToken.None);RequiresReload=false;return window;}
  catch(Exception ex){throw new WordCommittedRefreshException(ex);}
 }

 public async Task<bool> NavigateAsync(IWordEditorService service,int start,WordUnsavedChoice choice,CancellationToken cancellationToken=default)
 {
  Enter();
  try{
   if(!Enum.IsDefined(choice))throw new ArgumentException("Invalid unsaved choice.",nameof(choice));
   cancellationToken.ThrowIfCancellationRequested();
   // With drafts and Cancel, returns false and leaves the window and drafts unchanged; a clean
   // session ignores the choice.
   if(IsDirty&&choice==WordUnsavedChoice.Cancel)return false;
   // Load the target window first so an unreadable target fails before
   // anything is saved.
   var next=await service.LoadWordWindowAsync(Window.SourcePath,start,cancellationToken);
   if(IsDirty&&choice==WordUnsavedChoice.Save)
   {
    await SaveCoreAsync(service,cancellationToken);
    // The target is loaded again after the save so it reflects the committed document rather than
    // the load taken before the save.
    next=await RefreshCommittedAsync(service,start);
   }
   else cancellationToken.ThrowIfCancellationRequested();
   Window=next;_edits.Clear();AppendedParagraph=null;return true;
  }
  finally{Volatile.Write(ref _busy,0);}
 }

 public async Task ReloadAsync(IWordEditorService service,CancellationToken cancellationToken=default)
 {
  // allowReload lets this run while RequiresReload is set, making it the only way out of that
  // state.
  Enter(allowReload:true);
  try
  {
   if(IsDirty)throw new InvalidOperationException("Resolve Word drafts before reloading.");
   var window=await service.LoadWordWindowAsync(Window.SourcePath,Window.Start,cancellationToken);
   cancellationToken.ThrowIfCancellationRequested();Window=window;RequiresReload=false;
  }
  finally{Volatile.Write(ref _busy,0);}
 }

 private void EnsureIdle()
 {
  if(IsBusy)throw new InvalidOperationException("Word save or navigation is already in progress.");
  if(RequiresReload)throw new InvalidOperationException("Reload the committed Word document before editing.");
 }

 private void Enter(bool allowReload=false)
 {
  if(Interlocked.CompareExchange(ref _busy,1,0)!=0)throw new InvalidOperationException("Word save or navigation is already in progress.");
  // This call claimed the flag, so it releases it before rejecting.
  if(RequiresReload&&!allowReload){Volatile.Write(ref _busy,0);throw new InvalidOperationException("Reload the committed Word document before editing.");}
 }
}
