/*
 * Holds much of the main page's per-instance state, builds the page from injected services, and
 * hosts the handover, readiness and next-field commands. The constructor stores the services and
 * creates several helper services over their own JsonDocumentStore instances. It then builds the
 * XAML tree, applies language, layout, kiosk and theme settings, subscribes to connectivity and
 * sync events, and ends with the page disabled. Workspace loading starts later, from OnAppearing,
 * through a coalescing operation. The handover and readiness dialogs read `_data` and
 * `_selectedDocument` and show their results in modal InfoListPage instances with action buttons.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Text;
using Microsoft.Maui.Graphics.Platform;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Platform;
using Microsoft.Maui.Storage;

namespace LANBEVIA.App;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Keyed by page number; each entry pairs a preview page with the image source drawn for it.
    /// </summary>
    private readonly Dictionary<int,(DocumentPreviewPage Page,ImageSource Preview)> _advancedPages=new();
    private IReadOnlyDictionary<Guid,string> _placementWarnings=new Dictionary<Guid,string>();
    private readonly EditorWarningCache _warningCache=new();
    private readonly EditorPerformanceMonitor _editorInteractions=new();
    private bool _fieldMagnifierEnabled=true;
    private readonly List<(AbsoluteLayout Layout, View View)> _layoutPreviewViews=new();
    private readonly SigningDocumentSyncGate _signingDocumentSync=new();
    private readonly SigningDocumentSyncGate _departmentSettingsSync=new();
    private DateOnly _presentationLocalDate=DateOnly.FromDateTime(DateTime.Today);
    private readonly HashSet<int> _savingDepartmentVisibility=new();
    private readonly CoalescingAsyncOperation _departmentVisibilitySync=new();
    /// <summary>
    /// A count of one lets only one caller hold the gate at a time, so waiters queue behind the
    /// current holder.
    /// </summary>
    private readonly SemaphoreSlim _dialogGate=new(1,1);
    /// <summary>
    /// The quiet period is fixed at 1500 ms after the last editor interaction.
    /// </summary>
    private readonly EditorQuietPeriod _editorQuietPeriod=new(TimeSpan.FromMilliseconds(1500));
    /// <summary>
    /// Keyed by signature area id; each entry keeps the overlay border, the layer that hosts it,
    /// the area it draws and a signature string for that overlay.
    /// </summary>
    private readonly Dictionary<Guid,(Border Border,AbsoluteLayout Host,SignatureArea Area,string Signature)> _fieldOverlays=new();
    private bool _fieldCreationArmed=true;
    private readonly List<Button> _interfaceTabs=new();
    private readonly Dictionary<Button,string> _interfaceIcons=new();
    private readonly HashSet<Button> _interfaceIconOnly=new();
    private readonly List<Label> _interfaceLabels=new();
    private readonly List<BoxView> _interfaceTabLines=new();
    private readonly List<NearbyPcPickerPage> _undrainedNearbyScans=new();
    private readonly OperationalExceptionsService _operationalExceptions=new();
    private readonly PairedDeviceListState _pairedDeviceListState=new();
    private readonly WorkspacePresentationStore _presentationStore=new();
    private WorkspacePresentationState _presentationState=new();
    /// <summary>
    /// Starts true, so the first pass through the presentation code can see that a restore is still
    /// due.
    /// </summary>
    private bool _presentationRestorePending=true;
    private readonly Dictionary<int,Image> _previewPageImages=new();
    private readonly Dictionary<int,Label> _previewPageStatus=new();
    private readonly SemaphoreSlim _replacementPcMaintenanceGate=new(1,1);
    private readonly PreviewViewportMemory _viewports=new();
    private readonly Dictionary<Guid,PendingFieldChanges> _pendingFieldEdits=new();
    private readonly Dictionary<Guid,Guid> _fieldDraftIds=new();
    private readonly LocalSigningPreflight _localSigningPreflight=new();
    private readonly Dictionary<Guid,Task> _offlineReadinessChecks=new();
    private readonly object _rememberedFieldHistoryGate=new();
    private readonly SemaphoreSlim _settingsHistoryObservationGate=new(1,1);
    private string _lastDurableSigningText="";
    private readonly List<Button> _tabletFilters=new();
    private string _lastUpdateError=string.Empty;
    private readonly SemaphoreSlim _windowsMaintenanceCycle=new(1,1);
    private readonly HashSet<Guid> _preparingWordDocuments=new();
    private readonly OperatorSession _operatorSession=new();
    private LANBEVIADataSet _data=new();
    private readonly Dictionary<int,AbsoluteLayout> _pageLayers=new();
    /// <summary>
    /// Each undo or redo entry is a full snapshot of the signature area list, not a single change.
    /// </summary>
    private readonly Stack<IReadOnlyList<SignatureArea>> _editorUndoStack=new();
    private readonly Stack<IReadOnlyList<SignatureArea>> _editorRedoStack=new();
    private readonly HashSet<Guid> _selectedAreaIds=new();
    /// <summary>
    /// Starts as an empty array, so reading the clipboard before any copy yields no areas instead
    /// of null.
    /// </summary>
    private IReadOnlyList<SignatureArea> _editorClipboardAreas=Array.Empty<SignatureArea>();
    private readonly Dictionary<int,List<Guid>> _recurrencePreviewDayAreaIds=new();
    private readonly Dictionary<int,string> _committedSectorNames=new();
    private readonly HashSet<string> _approvalPromptDeviceIds=new();
    private readonly SemaphoreSlim _syncGate=new(1,1);
    private readonly CoalescingAsyncOperation _workspaceRefresh=new();
    private readonly CoalescingAsyncOperation _workspaceInitialization=new();
    /// <summary>
    /// The readiness tracker is given CheckWritableFolder as its check delegate.
    /// </summary>
    private readonly OutputFolderReadiness _outputFolderReadiness=new(CheckWritableFolder);
    /// <summary>
    /// A zoom factor of 1 means previews start unscaled.
    /// </summary>
    private double _previewZoom=1;
    private readonly ObservableCollection<MobileDepartmentRow> _mobileDepartmentRows=new();
    private bool _workspaceWindowActive=true;
    private readonly AutomaticSyncCycle _automaticSyncCycle=new();
    private readonly Dictionary<Guid,Button> _editorFieldButtons=new();

    /// <summary>
    /// Reloads the workspace and replaces `_data` before building rows, so the counts reflect the
    /// stored state at open time. The row order is as follows: one progress row per sector, then
    /// one row per document signed on today's local date, then two count rows. The pending-uploads
    /// count skips synced items and items whose document is a private draft. For example, a queue
    /// of three items, with one synced and one belonging to a private draft, shows 1.
    /// </summary>
    private async Task OpenHandoverAsync()
    {
        var workspace=await _workflow.LoadAsync();
        _data=workspace;
        var today=DateOnly.FromDateTime(DateTime.Now);
        var items=AllSectorNames()
            .Select(sector=>new InfoListItem(
                DepartmentName(sector),
                DepartmentProgressText(WorkflowProgress.Department(_data.Documents.Where(document=>DepartmentDisplay.NamesEqual(document.Sector,sector)),today,_data))))
            .Concat(_data.Documents
                .Where(document=>document.SignedAt is { } signed && DateOnly.FromDateTime(signed.LocalDateTime)==today)
                .Select(document=>new InfoListItem(
                    DepartmentName(document.Sector)+" · "+document.OriginalFileName,
                    DeliveryText(document))))
            .Append(new InfoListItem(
                SafeText("Pending uploads","Ausstehende Uploads","Függő feltöltések"),
                _data.SyncQueue.Count(item=>item.State!=SyncState.Synced && !_data.Documents.Any(document=>document.Id==item.DocumentId && document.IsPrivateDraft)).ToString()))
            .Append(new InfoListItem(
                SafeText("Output pending","Ausgabe ausstehend","Kimenet függőben"),
                _data.Documents.Count(document=>document.OutputDeliveryPending).ToString()));
        // After syncing, the Sync now action closes this modal and reopens the handover, so a
        // fresh load recomputes every row.
        await Navigation.PushModalAsync(new InfoListPage(HandoverText,DateTime.Now.ToString("D"),items,null,
            [WorkflowAction(SafeText("Sync now","Jetzt synchronisieren","Szinkronizálás most"),async()=>{
                await FlushWhenOnlineAsync(false,true);
                await Navigation.PopModalAsync();
                await OpenHandoverAsync();
            })],Texts.Cancel));
    }

    /// <summary>
    /// Captures the selected document before awaiting the folder check. If the selection changes
    /// during that await, the method returns, so no checklist is shown for a document that is no
    /// longer selected.
    /// </summary>
    private async Task OpenReadinessFixesAsync()
    {
        if(!EnsureDocumentSelected())return;
        var document=_selectedDocument!;
        await CheckOutputFolderReadinessAsync(true);
        if(_selectedDocument?.Id!=document.Id)return;
        var result=DocumentReadinessAnalyzer.Analyze(document,_data,CreateReadinessOptions(true));
        // Only failed checks are listed. When every check passes, the page opens with no rows but
        // still offers the fix actions.
        var items=result.Checklist.Where(check=>!check.Passed)
            .Select(check=>new InfoListItem(check.Title,check.Detail));
        await Navigation.PushModalAsync(new InfoListPage(SafeText("Readiness","Bereitschaft","Készenlét"),
            document.OriginalFileName,items,null,
            [
                WorkflowAction(SafeText("Place signature","Unterschrift platzieren","Aláírás elhelyezése"),()=>{SelectAreaKindFromCommand(SignatureAreaKind.Signature);return Task.CompletedTask;}),
                WorkflowAction(SafeText("Place checkbox","Kontrollkästchen platzieren","Jelölőnégyzet elhelyezése"),()=>{SelectAreaKindFromCommand(SignatureAreaKind.Done);return Task.CompletedTask;}),
                WorkflowAction(AddToSectorText(),()=>AddDocumentToSectorsAsync(document)),
                WorkflowAction(RecurringSigningText(),()=>ConfigureRecurringSigningAsync(document)),
                WorkflowAction(Texts.FolderTitle,()=>ConfigureOutputFolderAsync()),
                WorkflowAction(SafeText("Release to tablet","Für Tablet freigeben","Engedélyezés tabletre"),()=>PreparePackageAsync())
            ],
            Texts.Cancel));
    }

    /// <summary>
    /// Exceptions are caught and shown here because an async void handler would otherwise let them
    /// escape to the synchronization context.
    /// </summary>
    private async void OnNextRequiredFieldClicked(object? sender,EventArgs e)
    {
        try{await NextRequiredFieldAsync();}
        catch(Exception ex){await ShowErrorAsync(ex);}
    }

    /// <summary>
    /// Does nothing while signing is in progress or when no document is selected.
    /// </summary>
    private async Task NextRequiredFieldAsync()
    {
        if(_signingInProgress)return;
        if(!EnsureDocumentSelected())return;
        var areas=PendingSigningNavigationFields();
        if(areas.Count==0){MessageLabel.Text=SafeText("No pending signing fields","Keine offenen Signierfelder","Nincs függő aláírásmező");return;}
        var index=areas.ToList().FindIndex(area=>area.Id==_selectedAreaId);
        // FindIndex returns -1 when the current selection is not a pending field, so (-1+1)%n
        // picks the first field. The modulo also wraps from the last field to the first. For
        // example, with three fields and index 2 selected, (2+1)%3 gives 0.
        var next=areas[(index+1)%areas.Count];
        SelectSignatureArea(next.Id);
        // The status text is only updated when focusing the field succeeds.
        if(!await FocusSelectedSigningFieldAsync(next))return;
        MessageLabel.Text=$"{AreaKindLabel(next.Kind)} · {Texts.PageLabel} {next.PageNumber}";
    }

    /// <summary>
    /// Returns false and leaves the session unchanged when the prompt is cancelled, which gives
    /// null, or when the entry is empty or whitespace. Input is capped at 120 characters by the
    /// prompt.
    /// </summary>
    private async Task<bool> ChangeOperatorAsync()
    {
        var value=await DisplayPromptAsync(SwitchOperatorText,Texts.SignerPrompt,accept:Texts.Save,cancel:Texts.Cancel,
            initialValue:string.Empty,maxLength:120);
        if(string.IsNullOrWhiteSpace(value))return false;
        _operatorSession.Change(value);
        UpdateOperatorBanner();
        return true;
    }

    /// <summary>
    /// The banner label is hidden whenever the session name is empty or whitespace.
    /// </summary>
    private void UpdateOperatorBanner()
    {
        MobileOperatorLabel.Text=string.IsNullOrWhiteSpace(_operatorSession.Name)?"":_operatorSession.Name;
        MobileOperatorLabel.IsVisible=!string.IsNullOrWhiteSpace(_operatorSession.Name);
    }

    public MainPage(DocumentWorkflowService workflow,OfflineSyncOrchestrator sync,INetworkStatus networkStatus,DocumentPreviewService previewService,
        HybridDocumentEditorService documentEditor,IFolderPickerService folderPicker,LanSyncService lanSync,CloudSyncService cloudSync,
        GoogleDriveSignedArchiveService googleArchive,SupportPackageService supportPackage,PairingQrService pairingQr,AppSettingsService appSettings,
        TemplateService templates,CustomerConfigService customerConfig,BackupService backup,UpdateService updates,CrashLogService crashLog,
        GarriLinHealthService health,SyncDiagnosticsService syncDiagnostics,GarriLinSelfTestService selfTest,SignedDocumentVerificationService signedVerifier,
        AuditLogService auditLog,PerformanceTelemetryService performance,ConnectionDiagnosticsService connectionDiagnostics,LANBEVIAPathPolicy paths,
        ILocalDataProtector localDataProtector,DropboxSignedArchiveService? dropboxArchive=null,ReplacementPcStartupContext? replacementStartup=null)
    {
        _workflow=workflow;
        _sync=sync;
        _networkStatus=networkStatus;
        _previewService=previewService;
        _documentEditor=documentEditor;
        _folderPicker=folderPicker;
        _lanSync=lanSync;
        _cloudSync=cloudSync;
        // A delegate is used so that the cloud service reads the LAN hub settings at each call,
        // not a copy taken here.
        _cloudSync.ConnectedHubSettings=()=>_lanSync.FreshHubSettings;
        _googleArchive=googleArchive;
        // When no Dropbox archive service is injected, one is built here. It uses isolated test
        // preferences when those are enabled, and an HttpClient with a 45 second timeout.
        _dropboxArchive=dropboxArchive??new DropboxSignedArchiveService(
            new JsonDocumentStore(paths,localDataProtector),
            IsolatedTestPreferences.Enabled?(ICloudSyncPreferences)new IsolatedTestPreferences():new DropboxSignedArchivePreferences(new MauiCloudSyncPreferences()),
            new HttpClient{Timeout=TimeSpan.FromSeconds(45)},
            lanSync.IsHub);
        _supportPackage=supportPackage;
        _pairingQr=pairingQr;
        _appSettings=appSettings;
        _templates=templates;
        _customerConfig=customerConfig;
        _backup=backup;
        _updates=updates;
        _crashLog=crashLog;
        _health=health;
        _syncDiagnostics=syncDiagnostics;
        _selfTest=selfTest;
        _signedVerifier=signedVerifier;
        _auditLog=auditLog;
        _performance=performance;
        _connectionDiagnostics=connectionDiagnostics;
        _paths=paths;
        _tabletPcWorkspace=replacementStartup?.TabletWorkspace;
        // Each of these services gets its own JsonDocumentStore over the same paths and data
        // protector.
        _signedSearchOpenService=new SignedDocumentSearchOpenService(new JsonDocumentStore(paths,localDataProtector));
        InitializeSettingsHistory(localDataProtector);
        _officePreparation=CreateReviewedOfficePreparation();
        _wordSigning=new WordSigningDocumentService(new JsonDocumentStore(paths,localDataProtector),_officePreparation);
        _recurringWeeks=new RecurringWeekLifecycle(new JsonDocumentStore(paths,localDataProtector));
        _recurringTasks=new RecurringTaskWorkflowService(new JsonDocumentStore(paths,localDataProtector));
        // Signing drafts are stored under a signing-drafts folder inside the workspace root,
        // protected by the same local data protector.
        _draftStore=new SigningDraftStore(Path.Combine(paths.RootFolder,"signing-drafts"),localDataProtector);
        // Editor guides default to on when the preference has never been saved.
        _editorGuidesEnabled=ApplicationPreferences.Default.Get(EditorGuidesPreferenceKey,true);
        Documents=new ObservableCollection<DocumentListItem>();
        // InitializeComponent must run before any of the following lines touch named XAML elements
        // such as DocumentsView or MobileDepartmentsView.
        InitializeComponent();
        InitializeSpinnerDiagnostics();
        ConfigureWorkspacePresentation();
        BindingContext=this;
        DocumentsView.ItemsSource=Documents;
        // The tablet department tile list is only bound on Android.
        if(DeviceInfo.Platform==DevicePlatform.Android)
        {
            MobileDepartmentsView.ItemsSource=_mobileDepartmentRows;
            MobileDepartmentsView.ItemTemplate=new DataTemplate(CreateTabletDepartmentTile);
        }
        ConfigureSectorPanel();
        ConfigureLanguagePicker();
        ApplyLanguage(_language,false);
        ConfigurePlatformLayout();
        ConfigureDesktopInterface();
        ConfigureTabletInterface();
        ApplyKioskMode();
        ApplyVisualTheme();
        Connectivity.Current.ConnectivityChanged+=OnConnectivityChanged;
        _lanSync.DeviceApprovalRequested+=OnLanDeviceApprovalRequested;
        _lanSync.WorkspaceSettingsChanged+=OnWorkspaceSettingsChanged;
        _cloudSync.WorkspaceSettingsChanged+=OnWorkspaceSettingsChanged;
        // Cloud status refreshes are dispatched onto the UI thread and only run while
        // CanRefreshCloudStatus allows it.
        _cloudStatusRefresh=new CoalescingStatusRefresh(action=>Dispatcher.Dispatch(action),CanRefreshCloudStatus,UpdateCloudStatus);
        _cloudSync.DownloadStatusChanged+=OnCloudDownloadStatusChanged;
        // The page starts disabled, so input is blocked until other code enables it.
        IsEnabled=false;
        // The replacement-PC host is set up only when a replacement startup context was passed in.
        if(replacementStartup!=null)InitializeReplacementPcHost(replacementStartup,null,null,null);
    }

    public ObservableCollection<DocumentListItem> Documents{get;}

    /// <summary>
    /// Resolves the text set for the current `_language` on every access, so a language change
    /// takes effect on the next read.
    /// </summary>
    private UiText Texts=>UiTexts[_language];

    /// <summary>
    /// Before starting workspace initialization, queues the visible preview page window if the
    /// preview scroll view already exists.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if(_previewScrollView is { } scrollView)QueuePreviewPageWindow(scrollView);
        await InitializeWorkspaceAsync();
    }

    /// <summary>
    /// Initialization runs through `_workspaceInitialization`, so calls made while a run is active
    /// go through that coalescing operation instead of starting a separate load. Before workspace
    /// recovery has completed, the error is written to MessageLabel. An alert is also shown, but
    /// only when the window is active and attached. After recovery, errors go through
    /// ShowErrorAsync. The inner empty catch keeps a failure while reporting from escaping to the
    /// async void OnAppearing.
    /// </summary>
    private async Task InitializeWorkspaceAsync()
    {
        try{await _workspaceInitialization.RunAsync(InitializeWorkspaceCoreAsync);}
        catch(Exception ex)
        {
            try
            {
                if(!_workspaceRecoveryCompleted)
                {
                    var message=FriendlyErrorMessage(ex);
                    MessageLabel.Text=message;
                    if(_workspaceWindowActive && Window!=null)await DisplayAlert(Texts.ErrorTitle,message,"OK");
                }
                else await ShowErrorAsync(ex);
            }
            catch(Exception){}
        }
    }
}
