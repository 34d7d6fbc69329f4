using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;

namespace LANBEVIA.App;

// The page's field block: services handed to the constructor, UI state, busy flags, views built in
// code, and the constants and small properties the other parts read.
public partial class MainPage
{
    // Services assigned in the constructor.
    private readonly DocumentWorkflowService _workflow;
    private readonly OfflineSyncOrchestrator _sync;
    private readonly INetworkStatus _networkStatus;
    private readonly DocumentPreviewService _previewService;
    private readonly HybridDocumentEditorService _documentEditor;
    private readonly IFolderPickerService _folderPicker;
    private readonly LanSyncService _lanSync;
    private readonly CloudSyncService _cloudSync;
    private readonly GoogleDriveSignedArchiveService _googleArchive;
    private readonly DropboxSignedArchiveService _dropboxArchive;
    private readonly SupportPackageService _supportPackage;
    private readonly PairingQrService _pairingQr;
    private readonly AppSettingsService _appSettings;
    private readonly TemplateService _templates;
    private readonly CustomerConfigService _customerConfig;
    private readonly BackupService _backup;
    private readonly UpdateService _updates;
    private readonly CrashLogService _crashLog;
    private readonly GarriLinHealthService _health;
    private readonly SyncDiagnosticsService _syncDiagnostics;
    private readonly GarriLinSelfTestService _selfTest;
    private readonly SignedDocumentVerificationService _signedVerifier;
    private readonly AuditLogService _auditLog;
    private readonly PerformanceTelemetryService _performance;
    private readonly ConnectionDiagnosticsService _connectionDiagnostics;
    private readonly LANBEVIAPathPolicy _paths;
    private readonly TabletPcWorkspace? _tabletPcWorkspace;
    private readonly SignedDocumentSearchOpenService _signedSearchOpenService;
    private readonly OfficeDocumentPreparationService _officePreparation;
    private readonly WordSigningDocumentService _wordSigning;
    private readonly RecurringWeekLifecycle _recurringWeeks;
    private readonly RecurringTaskWorkflowService _recurringTasks;
    private readonly SigningDraftStore _draftStore;
    private readonly CoalescingStatusRefresh _cloudStatusRefresh;

    // Services created on first use or by a later setup step.
    private SettingsHistoryService? _settingsHistory;
    private SettingsHistoryWorkflowAdapter? _settingsHistoryAdapter;
    private IReadOnlyList<SettingsHistorySetting>? _settingsHistorySnapshot;
    private ReplacementPcSettingsSession? _replacementPcSession;
    private ILocalDataProtector? _replacementPcDataProtector;
    private ReplacementPcLanFacade? _replacementPcFacade;
    private EditorStateStore? _fieldRecoveryStore;
    private EditorStateStore? _fieldLayoutsStore;
    private SigningComfortSettings? _signingComfort;
    private LocalDayPresentationRefresh? _localDayPresentation;
    private RecurringTaskPresentationCache? _recurringTaskPresentationCache;
    private TabletDepartmentTileLayout? _tabletTileLayout;
    private DocumentBatchSelection? _documentBatch;
#if WINDOWS
    private LANBEVIA.App.Platforms.Windows.WindowsTrayReceiver? _windowsTrayReceiver;
#endif
    private WindowsTrayReceiverSettings? _windowsTraySettings;
    private WindowsTrayReceiverActivationPipe? _windowsActivationPipe;
    private WindowsTrayReceiverLifetime? _windowsReceiverLifetime;
    private int _windowsMaintenancePaused;

    // Workspace and selection state.
    private AppLanguage _language;
    private LANBEVIADocument? _selectedDocument;
    private Guid? _selectedAreaId;
    private string? _selectedSectorFilter;
    private int _departmentParentIndex;
    private string? _departmentPanelStamp;
    private DocumentQueueFilter _documentQueueFilter = DocumentQueueFilter.All;
    private string? _documentSearchText;
    private CancellationTokenSource? _documentSearchCts;
    private Guid? _searchReturnDocumentId;
    private Guid? _searchReturnListAnchor;
    private Guid? _documentListAnchor;
    private RightInspectorMode _rightInspectorMode;
    private NavSection _activeNavSection = NavSection.Documents;
    private int _interfaceTab;
    private bool _interfaceFocus;
    private int _tabletDepartmentFilter;
    private (int Parent, int Filter)? _mobileDepartmentContext;
    private (int, bool)? _contextualPresentation;
    private LANBEVIADocument? _mobileSignedDocument;

    // Signing and recurring tasks.
    private SigningDraft? _activeSigningDraft;
    private RecurringTaskPresentationItem? _recurringSigningTask;
    private Guid? _recurringOccurrenceId;
    private RecurringPlacementRequest? _pendingRecurringPlacement;
    private RecurringTaskPreparationSession? _taskPreparation;
    private TaskCompletionSource<IReadOnlyList<RecurringTaskDefinition>?>? _taskPreparationCompletion;
    private TaskCompletionSource<RecurringPanelChoice>? _recurringPanelChoiceCompletion;
    private int? _recurrencePreviewWeekdayMask;
    private RecurringPreviewFocus? _pendingRecurringPreviewFocus;
    private Action? _detachRecurringPreviewFocus;
    private CancellationTokenSource? _signingFieldFocusCancellation;

    // Preview.
    private ScrollView? _previewScrollView;
    private PdfPreviewSession? _pagedPreviewSession;
    private PreviewPageWindow? _previewPagingWindow;
    private CancellationTokenSource? _previewPagingCts;
    private PreviewRenderKey? _renderedPreviewKey;
    private PreviewRenderKey? _pendingPreview;
    private CancellationTokenSource? _previewRenderCts;
    private int? _currentPreviewPageCount;
    private Guid? _fullPreviewDocumentId;
    private Guid? _lastPreviewDocumentId;
    private string? _lastPreviewFilePath;
    private DateTime _lastPreviewFileWriteUtc;
    private Guid? _lastPreviewFullDocumentId;
    private double _lastPreviewZoom = 1;
    private double? _desktopPreviewHeight;
    private double _resizeStartDocumentsWidth;
    private double _resizeStartPreviewHeight;
    private InterfacePreviewReflow? _interfacePreviewReflow;
    private IDispatcherTimer? _presentationSaveTimer;
    private DesktopPresentationPass? _desktopPresentationPass;
    private bool _editorZooming;

    // Field editing.
    private SignatureArea? _moveStartArea;
    private SignatureArea? _resizeStartArea;
    private SignatureArea? _pendingMovedArea;
    private SignatureArea? _pendingResizedArea;
    private FieldPointerSession? _fieldPointer;
    private FieldLayoutPreset? _layoutPreview;
    private string? _lastOverlayStamp;
    private EditorInspectorRows? _editorInspectorRows;
    private Guid? _editorUndoDocumentId;
    private Task<LANBEVIADocument>? _fieldSaveTask;
    private Exception? _fieldSaveFailure;
    private readonly object _fieldPersistenceGate = new();
    private IDispatcherTimer? _fieldScrollTimer;
    private CancellationTokenSource? _editorSyncDelay;
    private DateTimeOffset _suppressPreviewTapUntil;
    private Border? _fieldMagnifier;
    private Border? _magnifierField;
    private Image? _magnifierImage;
    private int _magnifierPage;
    private bool _fieldGestureActive;
    private bool _isResizingArea;
    private bool _fieldDrawMode;
    private bool _fieldMarqueeMode;
    private bool _fieldSnapEnabled;
    private bool _createSignatureGroup;
    private bool _editorMultiSelectMode;
    private bool _editorGuidesEnabled;
    private bool _updatingFieldControls;
    private bool _fieldCloseGuardAttached;
    private bool _fieldRecoveryOffered;
    private bool _fieldRecoveryPromptActive;

    // Sync, archives, backup and update state.
    private CancellationTokenSource? _autoCloudSyncCts;
    private Task? _lanChangeWatchTask;
    private string? _syncActivity;
    private string? _lastCloudSyncError;
    private int _automaticSyncFailures;
    private DateTimeOffset _nextAutomaticSync;
    private DateTimeOffset _nextAutomaticLanSync;
    private DateTimeOffset _nextGoogleArchiveAttempt;
    private DateTimeOffset _nextAutomaticBackupAttempt;
    private CloudUiStatusPass? _cloudUiStatusPass;
    private bool _cloudSyncing;
    private bool _autoCloudSyncRunning;
    private bool _mobileRefreshRunning;
    private bool _refreshingDocuments;
    private bool _googleArchiveRunning;
    private bool _dropboxArchiveRunning;
    private bool _outputDeliveryRunning;
    private bool _automaticBackupRunning;
    private bool _automaticBackupPending;
    private bool _departmentMetadataRunning;
    private bool _restoringBackup;
    private bool _updateOperationRunning;
    private bool _workspaceRecoveryCompleted;
    private bool _workspaceRecoveryNeeded;
    private bool _workspaceInitialLoadStarted;
    private bool _workspacePresentationRefreshing;
    private bool _setupWizardShown;

    // Busy and re-entry flags of the page's commands.
    private bool _signingInProgress;
    private bool _workflowCommandRunning;
    private bool _deletingDocument;
    private bool _openingSignedDocument;
    private bool _signedSearchOpen;
    private bool _settingsHistoryModalActive;
    private bool _pairingInvitationOpen;
    private bool _managingDepartment;
    private bool _openingMobileDepartment;
    private bool _recurringConfigurationRunning;
    private bool _configuringSectorPanel;
    private bool _updatingSectorHeaderText;
    private bool _updatingDocumentBatch;
    private CancellationTokenSource? _sectorHeaderSaveCts;

    // Guided pairing and maintenance ownership.
    private bool _guidedPairingOpen;
    private GuidedPairingScannerOwnership? _guidedHostScanner;
    private GuidedPairingQrAttempt? _guidedPairingQrAttempt;
    private Func<CancellationToken, Task<string?>>? _guidedPairingScanFirst;
    private CancellationTokenSource? _guidedPairingLifetime;
    private Task? _guidedHostMaintenanceTask;
    private CancellationTokenSource? _guidedHostMaintenanceCancellation;
    private Task? _guidedHostLifecycleDrain;
    private bool _guidedHostLifecycleSuspended;
    private bool _guidedHostBackgroundPaused;
    private bool _guidedHostDrainFailed;

    // Busy-indicator diagnostics.
    private SpinnerDiagnosticSession? _spinnerDiagnosticSession;
    private SpinnerLayoutRootObserver? _spinnerDiagnosticLayoutRootObserver;
    private CancellationTokenSource? _spinnerDiagnosticCts;
    private bool _spinnerDiagnosticLastRunning;
    private int _spinnerHandlerTransitions;

    // Views built in code: the desktop interface.
    private Grid? _interfaceLeft;
    private Grid? _interfaceLibrary;
    private ScrollView? _interfaceFields;
    private ScrollView? _interfaceSchedule;
    private Grid? _interfacePalette;
    private Grid? _interfaceFooter;
    private Grid? _interfacePreviewContext;
    private Label? _interfaceTitle;
    private Label? _interfaceSubtitle;
    private Label? _interfaceSave;
    private Label? _interfaceReadiness;
    private Label? _interfaceDepartmentCount;
    private Label? _interfaceDepartmentVisible;
    private Label? _interfaceLanConnectionLabel;
    private Label? _desktopCompanyName;
    private Entry? _interfaceDepartmentSearch;
    private Button? _interfaceSend;
    private Button? _interfaceSignedSearch;
    private DriveConnectionIndicatorView? _interfaceDriveIndicator;
    private Grid? _contextualCommandsHost;
    private ContextualCommandsView? _contextualCommands;
    private RecurringTaskPreparationView? _taskPreparationView;
    private RecurringWorkbenchView? _recurringWorkbench;

    // Views built in code: the tablet home screen.
    private Grid? _tabletHome;
    private Grid? _tabletHomeHeader;
    private Grid? _tabletHomeFooter;
    private Grid? _tabletSummary;
    private Grid? _tabletDepartmentHeading;
    private Label? _tabletCompanyName;
    private Label? _tabletOffline;
    private Label? _tabletDate;
    private Label? _tabletCounts;
    private Label? _tabletLastSync;
    private Label? _tabletDepartmentScope;
    private Label? _tabletDepartmentsEmpty;
    private ProgressBar? _tabletProgress;
    private Button? _tabletDepartmentReview;

    // Constants.
    private const string AreaOverlayStyleId = "SignatureAreaOverlay";
    private const string CloudLastSyncPreferenceKey = "garrilin.cloud.lastSyncUtc";
    private const string MobileLastSyncPreferenceKey = "garrilin.mobile.lastSyncUtc";
    private const string EditorGuidesPreferenceKey = "garrilin.editor.guides";
    private const string SectorPreferencePrefix = "lanbevia.sector.";
    private const int SectorOptionCount = 50;
    private const string DropboxAuthorizationMode = "code";
    private const double DefaultAreaWidth = 0.30;
    private const double DefaultAreaHeight = 0.05;
    private const int DesktopInitialPreviewPages = 12;
    // The same bounds the presentation store keeps the saved widths and heights in.
    private const double MinDocumentsWidth = 240;
    private const double MaxDocumentsWidth = 620;
    private const double MinPreviewHeight = 720;
    private const double MaxPreviewHeight = 1250;

    /// <summary>
    /// A tablet has a document open for signing while the signing sync gate is open; the document
    /// mode opens it and the way back to the department list closes it.
    /// </summary>
    private bool TabletSigningDocumentOpen =>
        DeviceInfo.Platform == DevicePlatform.Android && _signingDocumentSync.IsOpen;

    /// <summary>
    /// After the tablet switched to another saved PC workspace, this page still belongs to the old
    /// one and the app must restart before it works again.
    /// </summary>
    private bool TabletPcRestartRequired => _tabletPcWorkspace is { IsCurrent: false };

    /// <summary>
    /// Background work stays stopped while guided pairing or its maintenance owns the workspace.
    /// </summary>
    private bool GuidedPairingBlocksBackgroundResume =>
        TabletPcRestartRequired || _guidedPairingOpen || _guidedHostBackgroundPaused
        || _guidedHostDrainFailed || _guidedHostLifecycleSuspended;

    private DropboxArchiveUi DropboxArchiveStatus => new(
        _dropboxArchive.IsConfigured,
        _dropboxArchive.IsConnectionValidated,
        _dropboxArchive.HasConfiguredConnectionMetadata && _dropboxArchive.RequiresReconnect,
        _dropboxArchive.PendingCount,
        _dropboxArchive.HasScanned,
        _dropboxArchive.LastError);

    /// <summary>
    /// A retry is shown when Dropbox needs reconnecting or the last archive error is not blank.
    /// </summary>
    private bool DropboxArchiveNeedsRetryForUi =>
        DropboxArchiveStatus is var archive && (archive.Reconnect || !string.IsNullOrWhiteSpace(archive.Error));
}
