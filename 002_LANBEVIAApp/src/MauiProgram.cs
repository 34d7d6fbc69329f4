using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using LANBEVIA.App.Services;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;
using LANBEVIA.Core.Services;
using ZXing.Net.Maui.Controls;

namespace LANBEVIA.App;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        DocumentWorkflowService.EnsurePdfSharpFontResolver();

        NormalizeStartupCulture();
        // An environment override replaces the default data root and is turned into a full path.
        // When it is set, the older-folder move below never runs.
        var environmentRoot = Environment.GetEnvironmentVariable("GARRILIN_APPDATA_ROOT");
        var normalRoot = string.IsNullOrWhiteSpace(environmentRoot)
            ? Path.Combine(FileSystem.AppDataDirectory, "GarriLin")
            : Path.GetFullPath(environmentRoot);
        // This blocks until the replacement-PC context is resolved, because the service
        // registrations below need its paths and protector. Task.Run keeps the async work off the
        // startup thread's synchronization context.
        ReplacementPcStartupContext replacementStartup = Task.Run(() =>
            ReplacementPcStartupContext.ResolveAsync(
                Environment.GetCommandLineArgs().Skip(1).ToArray(),
                normalRoot,
                ReplacementPcDestinationProfileProtection.Create,
                () => new MauiLocalDataProtector())).GetAwaiter().GetResult();
        // Preferences are bound before the builder is created, so anything that reads them during
        // setup sees the resolved profile.
        replacementStartup.BindApplicationPreferences();
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .UseBarcodeReader()
            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                fonts.AddFont("Manrope-Regular.ttf", "Manrope");
                fonts.AddFont("Manrope-Bold.ttf", "ManropeBold");
            });
        builder.ConfigureMauiHandlers(handlers =>
        {
            handlers.AddHandler<Microsoft.Maui.Controls.Button, Platforms.Windows.WindowsButtonHandler>();
#if WINDOWS
            handlers.AddHandler<DepartmentColorSpectrum, Platforms.Windows.DepartmentColorSpectrumHandler>();
#endif
        });
        var oldLocalAppData = Path.Combine(FileSystem.AppDataDirectory, "LANBEVIA");
        // The older folder is renamed only when no replacement PC was selected, no override is
        // set, the new root is missing and the old one exists. Directory.Move is never asked to
        // overwrite existing data.
        if (replacementStartup.Selection is null
            && string.IsNullOrWhiteSpace(environmentRoot)
            && !Directory.Exists(normalRoot)
            && Directory.Exists(oldLocalAppData))
        {
            Directory.Move(oldLocalAppData, normalRoot);
        }

        ConfigureReplacementPcStartupServices(builder.Services, replacementStartup);
        builder.Services.AddSingleton<DocumentFormatRegistry>();
        builder.Services.AddSingleton<DocumentWorkflowService>();
        builder.Services.AddSingleton<SignedDocumentVerificationService>();
        builder.Services.AddSingleton<AuditLogService>();
        builder.Services.AddSingleton<INetworkStatus, MauiNetworkStatus>();
        builder.Services.AddSingleton<CustomerSyncTransport>();
        // The interface forwards to the concrete singleton, so both resolve to one
        // CustomerSyncTransport instance.
        builder.Services.AddSingleton<ISyncTransport>(services => services.GetRequiredService<CustomerSyncTransport>());
        builder.Services.AddSingleton<OfflineSyncOrchestrator>();
        builder.Services.AddSingleton<SyncDiagnosticsService>();
        builder.Services.AddSingleton<SyncConflictReviewService>();
        builder.Services.AddSingleton<DocumentPreviewService>();
        builder.Services.AddSingleton<SyncQueuePresentationService>();
        builder.Services.AddSingleton<GarriLinWorkflowCoordinator>();
        builder.Services.AddSingleton<HybridDocumentEditorService>();
        builder.Services.AddSingleton<SupportPackageService>();
        builder.Services.AddSingleton<PairingQrService>();
        builder.Services.AddSingleton<AppSettingsService>();
        builder.Services.AddSingleton<TemplateService>();
        builder.Services.AddSingleton<CustomerConfigService>();
        builder.Services.AddSingleton<BackupService>();
        // The factory passes only AppSettingsService, which pins the constructor used.
        builder.Services.AddSingleton<UpdateService>(services => new UpdateService(
            services.GetRequiredService<AppSettingsService>()));
        builder.Services.AddSingleton<CrashLogService>();
        builder.Services.AddSingleton<GarriLinHealthService>();
        builder.Services.AddSingleton<GarriLinSelfTestService>();
        builder.Services.AddSingleton<PerformanceTelemetryService>();
        builder.Services.AddSingleton<ConnectionDiagnosticsService>();
        builder.Services.AddSingleton<CustomerSetupModeService>();
        builder.Services.AddSingleton<UpdateSourceHealthService>();
        builder.Services.AddSingleton<ReleaseChannelService>();
        builder.Services.AddSingleton<FieldPlacementToolkitService>();
        builder.Services.AddSingleton<DocumentReadinessScoreService>();
        builder.Services.AddSingleton<SyncDashboardService>();
        builder.Services.AddSingleton<CloudRepairActionService>();
        builder.Services.AddSingleton<TabletOfflineQueueService>();
        builder.Services.AddSingleton<CustomerBackupPlanService>();
        builder.Services.AddSingleton<CleanupPlanService>();
        builder.Services.AddSingleton<SmartSyncPlannerService>();
        builder.Services.AddSingleton<DiagnosticsPackagePlanService>();
#if WINDOWS
        builder.Services.AddSingleton<IFolderPickerService, Platforms.Windows.WindowsFolderPickerService>();
#else
        builder.Services.AddSingleton<IFolderPickerService, ManualFolderPickerService>();
#endif
        // Transient, so each resolution builds a new page on top of the shared singletons.
        builder.Services.AddTransient<MainPage>();

        return builder.Build();
    }

    public static void ConfigureReplacementPcStartupServices(
        IServiceCollection services,
        ReplacementPcStartupContext startup)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(startup);

        // Binding here as well keeps this method usable on its own, outside CreateMauiApp.
        startup.BindApplicationPreferences();
        services.AddSingleton(startup);
        services.AddSingleton(startup.Paths);
        services.AddSingleton(startup.Protector);
        services.AddSingleton(startup.PreservedProfileLocator);
        // The store uses the startup paths and protector, so a replacement-PC profile reads and
        // writes its own data folder.
        services.AddSingleton(serviceProvider => new JsonDocumentStore(startup.Paths, startup.Protector));
        services.AddSingleton(serviceProvider =>
        {
            var store = serviceProvider.GetRequiredService<JsonDocumentStore>();
            // Preferences are taken from the first non-null source: identity preferences, then
            // tablet LAN preferences, then any registered ILanSyncPreferences.
            return new LanSyncService(
                store,
                preferences: startup.IdentityPreferences
                    ?? startup.CreateTabletLanPreferences()
                    ?? serviceProvider.GetService<ILanSyncPreferences>(),
                isHubOverride: startup.TabletWorkspace is null ? null : false,
                protector: startup.Protector);
        });
        services.AddSingleton(serviceProvider =>
        {
            var service = new CloudSyncService(
                serviceProvider.GetRequiredService<JsonDocumentStore>(),
                new HttpClient { Timeout = TimeSpan.FromSeconds(45) },
                startup.CreateCloudPreferences(false),
                DropboxApiEndpoints.Default);
            // The checkpoint identity is set after construction from the LanSyncService singleton.
            service.CheckpointIdentity = serviceProvider.GetRequiredService<LanSyncService>();
            return service;
        });
        services.AddSingleton(serviceProvider => new GoogleDriveSignedArchiveService(
            serviceProvider.GetRequiredService<JsonDocumentStore>(),
            startup.CreateCloudPreferences(false),
            new HttpClient { Timeout = TimeSpan.FromSeconds(45) },
            serviceProvider.GetRequiredService<LanSyncService>().IsHub));
        services.AddSingleton(serviceProvider => new DropboxSignedArchiveService(
            serviceProvider.GetRequiredService<JsonDocumentStore>(),
            startup.CreateCloudPreferences(true),
            new HttpClient { Timeout = TimeSpan.FromSeconds(45) },
            serviceProvider.GetRequiredService<LanSyncService>().IsHub));
    }

    private static void NormalizeStartupCulture()
    {
        var current = CultureInfo.CurrentCulture;
        var currentUi = CultureInfo.CurrentUICulture;

        // Any en-* culture other than en-US or en-GB falls back to en-US, so en-IE becomes en-US
        // while en-GB stays. A bare "en" does not match the "en-" prefix.
        if (current.Name.StartsWith("en-", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(current.Name, "en-US", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(current.Name, "en-GB", StringComparison.OrdinalIgnoreCase))
        {
            // This sets only the default for threads created later. The current thread's culture
            // is left unchanged.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.GetCultureInfo("en-US");
        }

        // The UI culture is checked separately, because it can differ from the formatting culture.
        if (currentUi.Name.StartsWith("en-", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(currentUi.Name, "en-US", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(currentUi.Name, "en-GB", StringComparison.OrdinalIgnoreCase))
        {
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo("en-US");
        }
    }
}
