/*
 * Shows a list of operational exceptions that an injected callback loads, with a refresh, a close
 * and a show-dismissed control, and open, retry and dismiss actions on each row. Refresh and row
 * actions run inside one RoadmapOperationScope and share the _busy flag, so a call that arrives
 * while another is running returns without doing anything. Each call links the caller's token with
 * the scope token, then reloads the input and redraws the rows. Failures from button clicks go to
 * an error label instead of being thrown. Cancel ends the scope and completes Completion, which
 * ShowAsync waits on before draining and closing.
 */
using LANBEVIA.App.Services;
using Microsoft.Maui.Controls;
namespace LANBEVIA.App;
public sealed class OperationalExceptionsPage : ContentPage { private readonly OperationalExceptionsService _service; private readonly Func<CancellationToken, Task<OperationalExceptionsInput>> _load; private readonly Func<OperationalExceptionTarget, CancellationToken, Task>? _retry;
 /// <summary>
 /// _closed runs its continuations asynchronously, so code waiting on Completion does not run
 /// inline inside Cancel.
 /// </summary>
 private readonly Func<OperationalExceptionTarget, CancellationToken, Task> _open; private readonly RoadmapOperationScope _scope=new(); private readonly VerticalStackLayout _rows=new(){Spacing=0}; private readonly Label _error; private readonly Button _refresh; private readonly int _language; private readonly bool _light; private OperationalExceptionsInput? _input; private bool _busy, _started; private readonly TaskCompletionSource _closed=new(TaskCreationOptions.RunContinuationsAsynchronously); public Task Completion=>_closed.Task;
 /// <summary>
 /// Refresh goes through ForUiAsync, so a failed load shows in the error label and does not escape
 /// the event handler.
 /// </summary>
 public OperationalExceptionsPage(OperationalExceptionsService service,Func<CancellationToken,Task<OperationalExceptionsInput>> load,Func<OperationalExceptionTarget,CancellationToken,Task>? retry,Func<OperationalExceptionTarget,CancellationToken,Task> openRelated,int language=0,bool light=true){_service=service;_load=load;_retry=retry;_open=openRelated;_language=language;_light=light;Title=RoadmapWorkText.Pick(language,"Exceptions","Probleme","Problémák");BackgroundColor=RoadmapControls.Background(light);var title=RoadmapControls.Text(Title,light,20);title.FontAttributes=FontAttributes.Bold;_refresh=RoadmapControls.Tool("ExceptionsRefresh","refresh_cw",RoadmapWorkText.Pick(language,"Refresh","Aktualisieren","Frissítés"),light);_refresh.Clicked+=async(_,_)=>await ForUiAsync(()=>RefreshAsync());var close=RoadmapControls.Tool("ExceptionsClose","arrow_left",RoadmapWorkText.Pick(language,"Close","Schließen","Bezárás"),light);close.Clicked+=(_,_)=>Cancel();var show=RoadmapControls.Tool("ExceptionsShowDismissed","undo2",RoadmapWorkText.Pick(language,"Show dismissed warnings","Ausgeblendete Hinweise zeigen","Elrejtett figyelmeztetések megjelenítése"),light);
 // Showing dismissed warnings redraws from the cached _input without reloading. The star-sized
 // third row gives the scroll view all remaining height.
 show.Clicked+=(_,_)=>{if(_busy||_scope.IsCancelled)return;_service.ShowDismissed();Render();};var header=new Grid{ColumnDefinitions={new(GridLength.Star),new(GridLength.Auto),new(GridLength.Auto),new(GridLength.Auto)},ColumnSpacing=8};header.Add(title);header.Add(show,1);header.Add(_refresh,2);header.Add(close,3);_error=RoadmapControls.Text("",light);_error.AutomationId="ExceptionsError";_error.IsVisible=false;var root=new Grid{Padding=new Thickness(16),RowSpacing=8,RowDefinitions={new(GridLength.Auto),new(GridLength.Auto),new(GridLength.Star)}};root.Add(header);root.Add(_error,0,1);root.Add(new ScrollView{Content=_rows},0,2);Content=root;}
 /// <summary>
 /// The token is checked again after the load, so a load that finishes after cancellation never
 /// renders. Any failure, including that cancellation, clears _input and the rows so a stale list
 /// is not left on screen, then rethrows.
 /// </summary>
 public Task RefreshAsync(CancellationToken token=default)=>_scope.Run(async()=>{if(_busy)return;using var linked=CancellationTokenSource.CreateLinkedTokenSource(token,_scope.Token);try{_busy=true;SetEnabled();_input=await _load(linked.Token);linked.Token.ThrowIfCancellationRequested();_error.IsVisible=false;Render();}catch{_input=null;_rows.Children.Clear();throw;}finally{_busy=false;SetEnabled();}});
 /// <summary>
 /// Unlike RefreshAsync, a failure here leaves the previous input and rows on screen. After the
 /// service runs the action, the list is reloaded so the rows reflect its effect.
 /// </summary>
 public Task ExecuteAsync(OperationalExceptionRow row,OperationalExceptionAction action,CancellationToken token=default)=>_scope.Run(async()=>{if(_busy)return;using var linked=CancellationTokenSource.CreateLinkedTokenSource(token,_scope.Token);try{_busy=true;SetEnabled();await _service.ExecuteAsync(row,action,_load,_retry,_open,linked.Token);_input=await _load(linked.Token);linked.Token.ThrowIfCancellationRequested();_error.IsVisible=false;Render();}finally{_busy=false;SetEnabled();}});
 /// <summary>
 /// Cancellation is swallowed silently. A stale-exception failure picks the "Stale" message key,
 /// and any other failure picks "Action". The label is hidden again only after a later refresh or
 /// action succeeds.
 /// </summary>
 private async Task ForUiAsync(Func<Task> action){try{await action();}catch(OperationCanceledException){}catch(Exception ex){_error.Text=RoadmapWorkText.Error(_language,ex is StaleOperationalExceptionException?"Stale":"Action");_error.IsVisible=true;}}
 /// <summary>
 /// With no input the list stays empty, and an empty projection shows a placeholder line instead.
 /// </summary>
 private void Render(){_rows.Children.Clear();if(_input is null)return;var projected=_service.Project(_input,_language);if(projected.Count==0)_rows.Children.Add(RoadmapControls.Text(RoadmapWorkText.Pick(_language,"No current exceptions.","Keine aktuellen Probleme.","Nincs aktuális probléma."),_light));foreach(var row in projected){var title=RoadmapControls.Text(row.Title,_light,15);title.FontAttributes=FontAttributes.Bold;
 // Blank values are dropped and duplicates are merged. For example, document "A", device "B",
 // device id "B" and a blank destination give "A | B".
 var affected=RoadmapControls.Text(string.Join(" | ",new[]{row.DocumentName,row.DeviceName,row.Target.DeviceId,row.Target.Destination}.Where(v=>!string.IsNullOrWhiteSpace(v)).Distinct()),_light);affected.AutomationId="ExceptionAffected";var detail=RoadmapControls.Text(row.Detail,_light);detail.AutomationId="ExceptionDetail";
 // Retry is hidden when the row cannot be retried. When the row can be retried but no retry
 // callback was supplied, the button stays visible but disabled, with a reason in its tooltip.
 // Each handler captures its own row.
 var actions=new FlexLayout{Direction=FlexDirection.Row,Wrap=FlexWrap.Wrap};var open=RoadmapControls.Tool("ExceptionOpen","files",RoadmapWorkText.Pick(_language,"Open related item","Betroffenen Eintrag öffnen","Kapcsolódó elem megnyitása"),_light);open.Clicked+=async(_,_)=>await ForUiAsync(()=>ExecuteAsync(row,OperationalExceptionAction.OpenRelated));var retry=RoadmapControls.Tool("ExceptionRetry","refresh_cw",RoadmapWorkText.Pick(_language,"Retry this operation","Diesen Vorgang wiederholen","A művelet újrapróbálása"),_light);retry.IsVisible=row.CanRetry;retry.IsEnabled=row.CanRetry&&_retry is not null;if(_retry is null)ToolTipProperties.SetText(retry,RoadmapWorkText.Reason(_language,"callback"));
 retry.Clicked+=async(_,_)=>await ForUiAsync(()=>ExecuteAsync(row,OperationalExceptionAction.Retry));var dismiss=RoadmapControls.Tool("ExceptionDismiss","trash2",RoadmapWorkText.Pick(_language,"Dismiss warning only","Nur Hinweis ausblenden","Csak a figyelmeztetés elrejtése"),_light);
 // Dismissing is purely local through the service and redraws at once without reloading. The
 // separator colour follows the light or dark setting.
 dismiss.Clicked+=(_,_)=>{if(_busy||_scope.IsCancelled)return;_service.Dismiss(row);Render();SetEnabled();};actions.Children.Add(open);actions.Children.Add(retry);actions.Children.Add(dismiss);_rows.Children.Add(new VerticalStackLayout{Padding=new Thickness(0,12),Spacing=5,Children={title,affected,detail,actions}});_rows.Children.Add(new BoxView{HeightRequest=1,Color=Color.FromArgb(_light?"#D4D8DC":"#505256")});}SetEnabled();}
 /// <summary>
 /// Toggling the whole row container, rather than each button, blocks every row action while work
 /// is running or after cancellation.
 /// </summary>
 private void SetEnabled(){_refresh.IsEnabled=!_busy&&!_scope.IsCancelled;_rows.IsEnabled=!_busy&&!_scope.IsCancelled;}
 /// <summary>
 /// TrySetResult makes repeated Cancel calls harmless.
 /// </summary>
 public void Cancel(){_scope.Cancel();_closed.TrySetResult();SetEnabled();}
 /// <summary>
 /// Only the first appearance loads. Disappearing cancels the scope for good unless the page is still on the
 /// modal stack (another page was pushed over it). The back button is consumed after cancelling.
 /// </summary>
 public Task DrainAsync()=>_scope.DrainAsync();protected override async void OnAppearing(){base.OnAppearing();if(_started)return;_started=true;await ForUiAsync(()=>RefreshAsync());}protected override void OnDisappearing(){if(!Navigation.ModalStack.Contains(this))Cancel();base.OnDisappearing();}protected override bool OnBackButtonPressed(){Cancel();return true;}
 /// <summary>
 /// If show throws, shown stays false and close is skipped, but the page is still cancelled and
 /// drained. Cancelling before draining stops in-flight work. Draining before close keeps any
 /// operation from touching a page that has already been closed.
 /// </summary>
 public static async Task ShowAsync(OperationalExceptionsPage page,Func<OperationalExceptionsPage,Task> show,Func<Task> close,CancellationToken token=default){token.ThrowIfCancellationRequested();bool shown=false;try{await show(page);shown=true;await page.Completion.WaitAsync(token);}finally{page.Cancel();await page.DrainAsync();if(shown)await close();}}}
