/*
 * Builds a wrapping row of tool buttons and a context menu with one entry per
 * ContextualWorkCommand, and runs the chosen command through the supplied callback. Both controls
 * share one handler, so a click on either takes the same path. ContextualCommandPolicy, applied to
 * the current _input, decides visibility, enablement and tooltip text each time UpdateControls
 * runs. The _busy flag and the operation scope are shared by every command, so only one command
 * runs at a time and Cancel stops all of them. Call SetInput before executing, because the initial
 * input has no document.
 */
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
namespace LANBEVIA.App;
public sealed class ContextualCommandsView : ContentView
{
    private readonly Func<ContextualWorkCommand, LANBEVIADocument, CancellationToken, Task>? _execute;
    private readonly int _language;
    private readonly RoadmapOperationScope _scope=new();
    private readonly Dictionary<ContextualWorkCommand,Button> _buttons=new();
    private readonly Dictionary<ContextualWorkCommand,MenuFlyoutItem> _menus=new();
    private readonly Label _error;
    private ContextualCommandInput _input=new(null,false,false,false,null);
    private bool _busy;
    public ContextualCommandsView(Func<ContextualWorkCommand,LANBEVIADocument,CancellationToken,Task>? execute,int language=0,bool light=true)
    {
        _execute=execute;_language=language;
        FlexLayout buttons=new(){Wrap=Microsoft.Maui.Layouts.FlexWrap.Wrap,Direction=Microsoft.Maui.Layouts.FlexDirection.Row};
        MenuFlyout menu=new();
        foreach(ContextualWorkCommand command in Enum.GetValues<ContextualWorkCommand>())
        {
            // Commands without an explicit case fall back to the "layers" icon.
            string icon=command switch{ContextualWorkCommand.Prepare=>"pen_line",ContextualWorkCommand.Publish=>"tablet",ContextualWorkCommand.Deliver=>"refresh_cw",ContextualWorkCommand.OpenOutput=>"folder_check",ContextualWorkCommand.Repair=>"settings2",_=>"layers"};
            Button button=RoadmapControls.Tool("ContextCommand"+command,icon,RoadmapWorkText.Command(language,command.ToString()),light);
            // Clicks go through ExecuteForUiAsync, so a failure becomes a visible error message
            // instead of an unobserved exception.
            button.Margin=2;button.Clicked+=async(_,_)=>await ExecuteForUiAsync(command);
            _buttons.Add(command,button);buttons.Children.Add(button);
            MenuFlyoutItem item=new(){AutomationId="ContextMenu"+command,Text=RoadmapWorkText.Command(language,command.ToString())};
            item.Clicked+=async(_,_)=>await ExecuteForUiAsync(command);
            _menus.Add(command,item);menu.Add(item);
        }
        FlyoutBase.SetContextFlyout(this,menu);
        _error=RoadmapControls.Text("",light,13);
        _error.IsVisible=false;_error.AutomationId="ContextCommandError";
        Content=new VerticalStackLayout{Spacing=2,Children={buttons,_error}};
        UpdateControls();
    }
    public void SetInput(ContextualCommandInput input){_input=input;_error.IsVisible=false;UpdateControls();}
    public Task ExecuteAsync(ContextualWorkCommand command,CancellationToken token=default)=>_scope.Run(async()=>
    {
        // A second click while a command runs returns silently instead of queueing.
        if(_busy||_execute is null)return;
        LANBEVIADocument? document=_input.Document;
        // The policy is re-evaluated at run time, so a stale enabled button cannot run a command
        // the current input forbids; Single throws if the policy yields no state or several states
        // for this command.
        if(document is null||!ContextualCommandPolicy.Evaluate(_input,_language).Single(state=>state.Command==command).IsEnabled)return;
        using CancellationTokenSource source=CancellationTokenSource.CreateLinkedTokenSource(token,_scope.Token);
        // This check runs before _busy is set, so an already cancelled run leaves the controls
        // untouched.
        source.Token.ThrowIfCancellationRequested();_busy=true;UpdateControls();
        try
        {
            await _execute(command,document,source.Token);
        }
        finally{_busy=false;UpdateControls();}
    });
    private async Task ExecuteForUiAsync(ContextualWorkCommand command)
    {
        try{await ExecuteAsync(command);}
        catch(OperationCanceledException){}
        catch(Exception)
        {
            _error.Text=RoadmapWorkText.Error(_language,"Action");
            _error.IsVisible=true;
        }
    }
    public void Cancel(){_scope.Cancel();UpdateControls();}
    public Task DrainAsync()=>_scope.DrainAsync();
    private void UpdateControls()
    {
        IReadOnlyList<ContextualCommandState> states=ContextualCommandPolicy.Evaluate(_input,_language);
        foreach(ContextualCommandState state in states)
        {
            // Precedence is closed, then busy, then missing callback, then the policy's own
            // reason; an empty string means no block.
            string reason=_scope.IsCancelled?RoadmapWorkText.Reason(_language,"closed"):_busy?RoadmapWorkText.Reason(_language,"busy"):_execute is null?RoadmapWorkText.Reason(_language,"callback"):state.DisabledReason;
            bool enabled=state.IsEnabled&&reason.Length==0;
            // Non-primary commands hide their button but stay reachable through the context menu.
            _buttons[state.Command].IsVisible=state.IsPrimary;
            _buttons[state.Command].IsEnabled=_menus[state.Command].IsEnabled=enabled;
            ToolTipProperties.SetText(_buttons[state.Command],enabled?state.Caption:reason);
            ToolTipProperties.SetText(_menus[state.Command],enabled?state.Caption:reason);
            // Screen readers hear the caption plus the reason when the command is disabled.
            SemanticProperties.SetDescription(_buttons[state.Command],enabled?state.Caption:$"{state.Caption}: {reason}");
        }
    }
}
