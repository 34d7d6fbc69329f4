/*
 * Builds the settings page in one of two layouts, chosen by whether the app runs on WinUI: a
 * desktop shell of named, searchable sections, or a tablet grid inside a scroll view that is then
 * wrapped by a tablet settings surface. The caller passes each action as a delegate, together with
 * the current state values. Apart from reading the output folder and the company name, the
 * constructor does not call those delegates; it only binds them to buttons, toggle rows and tiles.
 * Before the branch it creates the shared status label, busy indicator and cloud account buttons,
 * and stores them in fields so both layouts and the rest of the partial class can reach them. Most
 * optional delegates that are null leave their controls out.
 */
using LANBEVIA.App.Services;
using LANBEVIA.Core.Sync;
using Microsoft.Maui.Controls.Shapes;

namespace LANBEVIA.App;

public sealed partial class SettingsPage : ContentPage
{
    /// <summary>
    /// Required values and delegates come first. Optional ones default to null, false, 0 or fixed
    /// texts such as "Update source", so callers can omit them. The delegates are captured in
    /// closures and run only when their control is used.
    /// </summary>
    public SettingsPage(
        string title,
        string subtitle,
        string pairingTitle,
        string pairingPayload,
        byte[] pairingQrPng,
        IReadOnlyList<LanApprovedDevice> devices,
        SettingsPageText text,
        Func<Task> configureOutput,
        Func<Task> configureLan,
        Func<Task> scanPairingQr,
        Func<Task> importPairingPayload,
        Func<Task> configureCloud,
        Func<Task> configureDropbox,
        Func<Task> disconnectDropbox,
        Func<Task> configureGoogleDrive,
        Func<Task> disconnectGoogleDrive,
        string dropboxText,
        string disconnectDropboxText,
        string googleDriveText,
        string disconnectGoogleDriveText,
        string cloudStatusText,
        bool isDropboxConnected,
        bool isCloudSyncing,
        string googleDriveStatusText,
        bool isGoogleDriveConnected,
        bool isGoogleDriveSyncing,
        Func<Task> configureLogo,
        Func<Task> exportSupport,
        Func<Task> openSyncDashboard,
        Func<Task> openHealthCheck,
        Func<Task> openWorkflowTest,
        Func<Task> openPdfCalibration,
        Func<Task> openDailyChecklist,
        Func<Task> openSyncRepair,
        Func<Task> openAdvancedTools,
        Func<Task> toggleReleaseApproval,
        bool releaseApprovalEnabled,
        Func<Task> configureOperatorNames,
        string operatorNamesSummary,
        Func<Task> configureDailyDeadline,
        int dailyDeadlineHour,
        Func<Task> togglePlacementGrid,
        bool placementGridEnabled,
        Func<Task> openPageSignatureSetup,
        bool appendSignedAuditPage,
        Func<Task> openDiagnostics,
        Func<Task> openSetupChecklist,
        Func<Task> openSigningHistory,
        Func<Task> openSetupWizard,
        Func<Task> openTemplateManager,
        Func<Task> openDocumentStatus,
        Func<Task> createDemoWorkflow,
        Func<Task> toggleKioskMode,
        bool kioskModeEnabled,
        bool isLightMode,
        Func<Task> setLightMode,
        Func<Task> setDarkMode,
        Func<Task> openSectorQueue,
        Func<Task> chooseCloudPreset,
        Func<Task> openCloudCleanup,
        Func<Task> openCustomerMode,
        Func<Task> createBackup,
        Func<Task> restoreBackup,
        Func<Task> toggleSignedAuditPage,
        Func<Task> exportConfig,
        Func<Task> importConfig,
        Func<Task> configureAdminPin,
        Func<Task> checkUpdates,
        Func<Task> openUpdateHistory,
        Func<Task> cleanCustomerReset,
        Func<string, Task> approveDevice,
        Func<string, Task> removeDevice,
        Func<Task> close,
        Func<Task>? configureUpdateSource = null,
        string updateSourceText = "Update source",
        Func<string>? readOutputFolder = null,
        ImageSource? previewImage = null,
        string previewDocumentName = "",
        Func<int, Task>? changeLanguage = null,
        int languageIndex = 0,
        Func<Task>? syncNow = null,
        Func<string>? readSyncStatus = null,
        IReadOnlyList<(string Label, string Section, Func<Task> Command)>? workspaceNavigation = null,
        Func<string, Task>? saveCompanyName = null,
        Func<string>? readCompanyName = null,
        Func<Task>? configureConfirmations = null,
        bool dropboxNeedsRetry = false,
        bool googleDriveNeedsRetry = false,
        string? lanStatus = null,
        bool lanConnected = false,
        PairedDeviceListState? deviceListState = null,
        Func<string, Task>? renameDevice = null,
        SigningComfortSettings? signingComfort = null,
        Action? signingComfortChanged = null,
        Func<Task>? openExceptions = null,
        bool keepReceivingOnClose = false,
        Func<Task>? toggleTrayReceiver = null,
        Func<Task>? openSettingsHistory = null,
        Func<string, Task>? deviceDepartments = null,
        Func<Task>? openPublicationReadiness = null,
        Func<Task>? configureReservations = null,
        bool reservationsEnabled = false,
        Func<Task>? openPairingInvitation = null,
        Func<Task>? openReservationReview = null)
    {
        // The status titles start empty so they are never null before later code in the partial
        // class fills them.
        _dropboxStatusTitle = string.Empty;
        _googleDriveStatusTitle = string.Empty;
        // The tablet PC action stack starts hidden and empty here. It is only given a size and a
        // margin, ready to be filled and shown later.
        _tabletPcActions = new VerticalStackLayout { Spacing = 8, IsVisible = false, Margin = new Thickness(0, 12) };
        Title = title;
        // The language index and theme are kept in fields because the L helper and the colour
        // properties depend on them after construction.
        _interfaceLanguage = languageIndex;
        _interfaceIsLight = isLightMode;
        BackgroundColor = PageBackground;
        _dropboxText = dropboxText;
        _googleDriveText = googleDriveText;
        // The ready text is kept separately so the status label can return to it after an action
        // has shown another message.
        _readyStatus = text.ReadyStatus;
        // The status label and indicator below are shared by both layouts. Each layout places them
        // in its own status area.
        _actionStatusLabel = new Label
        {
            Text = text.ReadyStatus,
            FontSize = 13,
            FontAttributes = FontAttributes.Bold,
            TextColor = Color.FromArgb("#136F38"),
            LineBreakMode = LineBreakMode.WordWrap
        };
        _actionIndicator = new ActivityIndicator
        {
            Color = Color.FromArgb("#116A9B"),
            HeightRequest = 18,
            WidthRequest = 18,
            HorizontalOptions = LayoutOptions.Start,
            IsVisible = false
        };
        // The rename and department callbacks are wrapped only when given. A null here tells the
        // device section to offer no rename or department action.
        var renameHandler = renameDevice is null ? null : new Func<string, Task>(deviceId => renameDevice(deviceId));
        var departmentsHandler = deviceDepartments is null ? null : new Func<string, Task>(deviceId => deviceDepartments(deviceId));
        // This single platform check decides the whole layout. WinUI gets the desktop shell, and
        // every other platform gets the tablet grid.
        var desktop = DeviceInfo.Platform == DevicePlatform.WinUI;
        // Page texts and toggle rows go through the shared helpers: L picks the language from the
        // settings text, OptionRow builds a desktop toggle row or a tablet tile.
        var actions = new SettingsActions { Page = this, text = text, languageIndex = languageIndex, setLightMode = setLightMode, setDarkMode = setDarkMode, dropboxText = dropboxText, configureDropbox = configureDropbox, googleDriveText = googleDriveText, configureGoogleDrive = configureGoogleDrive };
        // NavigationLinks combines the platform flag with the shared actions, so OptionRow can
        // return a desktop toggle row or a tablet tile from one call.
        var links = new NavigationLinks { desktop = desktop, actions = actions };
        // Signed-PDF cloud backup is offered only on desktop. Because of this, the Dropbox and
        // Google Drive buttons below are hidden on tablets even though the tablet storage list
        // still includes them.
        _signedBackupAvailable = desktop;
        // DropboxStatusColor maps connected, syncing and needs-retry to a text colour. It is
        // reused for Google Drive here and for the LAN status, where syncing and retry are passed
        // as false.
        _desktopDropboxStatus = new Label { Text = cloudStatusText, FontSize = 12, TextColor = DropboxStatusColor(isDropboxConnected, isCloudSyncing, dropboxNeedsRetry) };
        _desktopGoogleDriveStatus = new Label { Text = googleDriveStatusText, FontSize = 12, TextColor = DropboxStatusColor(isGoogleDriveConnected, isGoogleDriveSyncing, googleDriveNeedsRetry) };
        // The Dropbox button goes through actions.ConfigureDropboxAsync rather than the raw
        // delegate, so the click passes through the SettingsActions object that holds the Dropbox
        // text and delegate.
        _dropboxButton = CreateStatusButton(dropboxText, cloudStatusText, actions.ConfigureDropboxAsync, isDropboxConnected, isCloudSyncing, dropboxNeedsRetry);
        var disconnectDropboxButton = CreateButton(disconnectDropboxText, disconnectDropbox);
        _dropboxButton.IsVisible = _signedBackupAvailable;
        // A disconnect button appears only when backup is available and the account is connected.
        // Example: on desktop with Dropbox not connected, the connect button shows and the
        // disconnect button stays hidden.
        disconnectDropboxButton.IsVisible = _signedBackupAvailable && isDropboxConnected;
        _googleDriveButton = CreateStatusButton(googleDriveText, googleDriveStatusText, actions.ConfigureGoogleDriveAsync, isGoogleDriveConnected, isGoogleDriveSyncing, googleDriveNeedsRetry);
        var disconnectGoogleDriveButton = CreateButton(disconnectGoogleDriveText, disconnectGoogleDrive);
        _googleDriveButton.IsVisible = _signedBackupAvailable;
        disconnectGoogleDriveButton.IsVisible = _signedBackupAvailable && isGoogleDriveConnected;
        // The disconnect buttons are kept in fields so later status updates can show or hide them
        // without rebuilding the page.
        _disconnectGoogle = disconnectGoogleDriveButton;
        _disconnectDropbox = disconnectDropboxButton;

        View content;
        if (desktop)
        {
            // This local copy of the theme is changed by the light and dark click handlers and is
            // read back by the shell through the last lambda, so the shell always sees the latest
            // choice.
            var currentTheme = isLightMode;
            // The output folder is read once, during construction. If no reader is given, the path
            // label is empty.
            var outputPath = new Label { Text = readOutputFolder?.Invoke() ?? string.Empty, FontSize = 12, TextColor = MutedTextColor, LineBreakMode = LineBreakMode.CharacterWrap };
            var outputButton = CreateButton(text.OutputFolder, configureOutput);
            // The row takes its label from the button's original text, text.OutputFolder. Only
            // after the row is built is the button renamed to the shorter "Choose folder" wording.
            var outputRow = CreateDesktopActionRow(outputButton, text.OutputFolder, outputPath);
            outputButton.Text = actions.L("Choose folder", "Ordner wählen", "Mappa kiválasztása");
            outputButton.ImageSource = "ui_hard_drive_normal.png";
            outputButton.FontFamily = "Segoe UI";
            // A WidthRequest of -1 clears any fixed width, so the button sizes to its text but
            // never narrower than 130.
            outputButton.WidthRequest = -1;
            outputButton.MinimumWidthRequest = 130;
            outputButton.Padding = new Thickness(12, 0);
            // Without a LAN status text the label falls back to "LAN". Its colour shows only
            // connected or not, since syncing and retry are passed as false.
            _desktopLanStatus = new Label { Text = lanStatus ?? "LAN", FontSize = 12, TextColor = DropboxStatusColor(lanConnected, false, false) };
            var cloudSection = new VerticalStackLayout { Spacing = 12 };
            cloudSection.Children.Add(new Label { Text = actions.L("Signed-PDF backup", "Backup signierter PDFs", "Aláírt PDF-ek biztonsági mentése"), FontSize = 14, TextColor = InterfaceText });
            // Children are added in the order header, Google Drive, storage label, output row. The
            // Insert at index 2 below then pushes Dropbox in after Google Drive, so the final
            // order is header, Google Drive, Dropbox, storage label, output row.
            cloudSection.Children.Add(CloudAccountRow(text.GoogleDriveStatus, "ui_hard_drive_normal.png", _desktopGoogleDriveStatus, _googleDriveButton, disconnectGoogleDriveButton));
            cloudSection.Children.Add(new Label { Text = actions.L("Signed document storage", "Speicher für signierte Dokumente", "Aláírt dokumentumok tárolása"), FontSize = 14, TextColor = InterfaceText, Margin = new Thickness(0, 20, 0, 12) });
            cloudSection.Children.Add(outputRow);
            cloudSection.Children.Insert(2, CloudAccountRow(
                "Dropbox",
                "ui_cloud_normal.png",
                _desktopDropboxStatus, _dropboxButton, disconnectDropboxButton));
            // The general cloud sync row appears only when the routing policy enables the working
            // cloud. It is added last, after the output row.
            if (AppSyncRoutingPolicy.WorkingCloudEnabled)
            {
                cloudSection.Children.Add(CreateDesktopActionRow(CreateButton(text.CloudSync, configureCloud), null, null));
            }
            // Each tile and toggle carries a fixed AutomationId so UI tests can find it whatever
            // the display language. The overdue hour is shown with two digits; for example, hour 7
            // appears as "07:00".
            var documentSetup = CreateOptionSection(
                actions.L("Document setup", "Dokumenteinrichtung", "Dokumentum beállítása"),
                CreateOptionTile(text.PageSignatureSetup, text.Open, openPageSignatureSetup, "SettingsOptionPageandsignaturesetup", false, true),
                links.OptionRow(text.FieldGrid, placementGridEnabled, togglePlacementGrid, "SettingsOptionFieldgrid"),
                links.OptionRow(text.SignedAuditPage, appendSignedAuditPage, toggleSignedAuditPage, "SettingsOptionSignedauditpage"),
                CreateOptionTile(text.OperatorNames, operatorNamesSummary, configureOperatorNames, "SettingsOptionOperatornames", false, false),
                CreateOptionTile(text.OverdueHour, $"{dailyDeadlineHour:00}:00", configureDailyDeadline, "SettingsOptionOverduehour", false, false));
            // The direct cast assumes CreateOptionSection returns a VerticalStackLayout; any other
            // type would throw InvalidCastException here. The workflow and appearance sections
            // below use a pattern check instead and would just skip their extra rows.
            var documentSetupStack = (VerticalStackLayout)documentSetup;
            // The confirmation texts row exists only when its delegate is given, and it comes
            // after the five document setup entries.
            if (configureConfirmations is not null)
            {
                var confirmationTexts = CreateButton(actions.L("Confirmation texts", "Bestätigungstexte", "Megerősítő szövegek"), configureConfirmations);
                confirmationTexts.AutomationId = "SettingsConfirmationTexts";
                documentSetupStack.Children.Add(CreateDesktopActionRow(confirmationTexts, null, null));
            }
            // Templates and field calibration sit with the document setup.
            var templatesSection = CreateOptionSection(
                actions.L("Templates & alignment", "Vorlagen & Ausrichtung", "Sablonok és igazítás"),
                CreateDesktopActionRow(CreateButton(text.TemplateManager, openTemplateManager), null, null),
                CreateDesktopActionRow(CreateButton(text.PdfCalibration, openPdfCalibration), null, null));
            ((VerticalStackLayout)templatesSection).Padding = new Thickness(0, 24, 0, 0);
            // The templates block is nested inside the document setup stack, so it appears under
            // the "Signing & documents" section rather than as a section of its own.
            documentSetupStack.Children.Add(templatesSection);
            // The pairing invitation takes precedence. The plain LAN configuration runs only when
            // no invitation delegate is given.
            var connect = CreateButton(actions.L("Connect devices", "Geräte verbinden", "Eszközök csatlakoztatása"), openPairingInvitation ?? configureLan, false);
            connect.AutomationId = "SettingsConnectDevices";
            var connectRow = CreateDesktopActionRow(
                connect,
                actions.L("Connect devices", "Geräte verbinden", "Eszközök csatlakoztatása"),
                _desktopLanStatus);
            // As with the output folder, the row label keeps the longer "Connect devices" text,
            // and only the button itself is renamed to "Connect".
            connect.Text = actions.L("Connect", "Verbinden", "Csatlakozás");
            connect.ImageSource = "ui_tablet_normal.png";
            connect.FontFamily = "Segoe UI";
            connect.WidthRequest = -1;
            connect.MinimumWidthRequest = 128;
            connect.Padding = new Thickness(12, 0);
            var connectBlock = CreateOptionSection(
                actions.L("Tablets & pairing", "Tablets & Kopplung", "Tabletek és párosítás"),
                connectRow,
                links.OptionRow(text.ReleaseApproval, releaseApprovalEnabled, toggleReleaseApproval, "SettingsOptionTabletrelease"),
                links.OptionRow(text.KioskMode, kioskModeEnabled, toggleKioskMode, "SettingsOptionTabletkioskmode"));
            // Approve and remove are wrapped in new lambdas that forward the device id unchanged.
            // The same close delegate is passed in as well.
            var deviceSection = CreateDeviceSectionWithRename(
                devices,
                text,
                deviceId => approveDevice(deviceId),
                deviceId => removeDevice(deviceId),
                close,
                deviceListState,
                renameHandler,
                departmentsHandler);
            // The tablets section stacks the pairing and toggle block above the device list, 24
            // units apart.
            var tabletsColumn = new VerticalStackLayout { Spacing = 24 };
            tabletsColumn.Children.Add(connectBlock);
            tabletsColumn.Children.Add(deviceSection);
            var operations = new List<Button>
            {
                CreateButton(text.SyncDashboard, openSyncDashboard),
                CreateButton(text.DailyChecklist, openDailyChecklist),
                CreateButton(text.SectorQueue, openSectorQueue),
                CreateButton(text.SigningHistory, openSigningHistory),
                CreateButton(text.DocumentStatus, openDocumentStatus),
            };
            // Exceptions is inserted at index 0 so it comes before the sync dashboard, while the
            // optional buttons below are appended after document status.
            if (openExceptions is not null)
            {
                operations.Insert(0, CreateButton(
                    actions.L("Exceptions", "Probleme", "Problémák"),
                    openExceptions,
                    false));
            }
            if (openSettingsHistory is not null)
            {
                operations.Add(CreateButton(SettingsHistoryText.Title(languageIndex), openSettingsHistory, false));
            }
            if (openPublicationReadiness is not null)
            {
                operations.Add(CreateButton(
                    actions.L("Device files", "Gerätedokumente", "Eszközdokumentumok"),
                    openPublicationReadiness,
                    false));
            }
            // The offline captures button gets its own AutomationId. It is appended last, after
            // settings history and device files when those are present.
            if (openReservationReview is not null)
            {
                var reviewButton = CreateButton(
                    actions.L("Offline captures", "Offline-Unterschriften", "Offline aláírások"),
                    openReservationReview,
                    false);
                reviewButton.AutomationId = "SettingsReservationReview";
                operations.Add(reviewButton);
            }
            var workflow = CreateActionSection(
                actions.L("Workflow", "Arbeitsablauf", "Munkafolyamat"),
                operations);
            // The reservations toggle is added only when a delegate exists and the section is a
            // VerticalStackLayout. Otherwise the toggle is silently left out.
            if (configureReservations is not null && workflow is VerticalStackLayout workflowStack)
            {
                workflowStack.Children.Add(links.OptionRow(
                    actions.L("Task reservations", "Aufgabenreservierung", "Feladatfoglalás"),
                    reservationsEnabled,
                    configureReservations,
                    "SettingsTaskReservations"));
            }
            // The two appearance buttons get no-op delegates, so their own command does nothing
            // and the Clicked handlers below do the theme switch. The third argument marks the
            // current theme's button.
            _lightButton = CreateButton(text.LightMode, () => Task.CompletedTask, isLightMode);
            _darkButton = CreateButton(text.DarkMode, () => Task.CompletedTask, !isLightMode);
            _lightButton.AutomationId = "SettingsAppearanceLight";
            _darkButton.AutomationId = "SettingsAppearanceDark";
            // The apply task is discarded, so the click handler never awaits it. Any failure is
            // left to SelectThemeAsync to handle.
            var themeRow = new ThemeRow { lightButton = _lightButton, darkButton = _darkButton, currentTheme = isLightMode, links = links };
            // The local currentTheme is set before the apply task starts, so the shell's theme
            // query already returns the new choice while the theme is still being applied.
            _lightButton.Clicked += (_, _) => { currentTheme = true; _ = themeRow.SelectThemeAsync(true); };
            _darkButton.Clicked += (_, _) => { currentTheme = false; _ = themeRow.SelectThemeAsync(false); };
            var themeControl = new HorizontalStackLayout { Spacing = 6, Children = { _lightButton, _darkButton } };
            // The star column lets the label take the free width, and the auto column keeps the
            // two theme buttons at their natural size on the right.
            var appearanceRow = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                Padding = new Thickness(0, 12)
            };
            appearanceRow.Add(new Label
            {
                Text = text.Appearance,
                FontSize = 14,
                TextColor = TextColor,
                VerticalTextAlignment = TextAlignment.Center
            }, 0, 0);
            appearanceRow.Add(themeControl, 1, 0);
            var organizationSection = CreateOptionSection(
                actions.L("Appearance & branding", "Ansicht & Logo", "Megjelenés és arculat"),
                appearanceRow,
                CreateDesktopActionRow(CreateButton(text.Logo, configureLogo), null, null),
                CreateCompanyNameRow(
                    actions.L("Company name", "Firmenname", "Cégnév"),
                    actions.L("Save", "Speichern", "Mentés"),
                    readCompanyName?.Invoke() ?? string.Empty,
                    async name =>
                    {
                        if (saveCompanyName is null)
                        {
                            return false;
                        }
                        await saveCompanyName(name);
                        return true;
                    }));
            if (toggleTrayReceiver is not null && organizationSection is VerticalStackLayout organizationStack)
            {
                // The tray text is chosen by language code. Index 1 gives German, 2 gives
                // Hungarian, and any other value, including 0 or an out-of-range index, gives
                // English.
                string trayCode = languageIndex switch
                {
                    1 => "de",
                    2 => "hu",
                    _ => "en"
                };
                organizationStack.Children.Add(CreateDesktopToggleRow(
                    WindowsTrayReceiverText.For(trayCode).Setting,
                    keepReceivingOnClose,
                    async () =>
                    {
                        await toggleTrayReceiver();
                        return true;
                    },
                    "SettingsKeepReceivingOnClose"));
            }
            // The administration buttons are built through actions.Button rather than
            // CreateButton, unlike the other lists here.
            var admin = new List<Button>
            {
                actions.Button(text.CustomerMode, openCustomerMode),
                actions.Button(text.CreateBackup, createBackup),
                actions.Button(text.RestoreBackup, restoreBackup),
                actions.Button(text.ExportConfig, exportConfig),
                actions.Button(text.ImportConfig, importConfig),
                actions.Button(text.AdminPin, configureAdminPin),
                actions.Button(text.CleanCustomerReset, cleanCustomerReset)
            };
            var updates = new List<Button>
            {
                CreateButton(text.CheckUpdates, checkUpdates),
                CreateButton(text.UpdateHistory, openUpdateHistory)
            };
            // When an update source delegate exists, its button is inserted at index 0, ahead of
            // Check updates and Update history.
            if (configureUpdateSource is not null)
            {
                var updateSourceButton = CreateButton(updateSourceText, configureUpdateSource);
                updateSourceButton.AutomationId = "SettingsUpdateSourceButton";
                updates.Insert(0, updateSourceButton);
            }
            var adminSection = CreateActionSection(text.AdminTitle, admin);
            // The updates section stacks the update actions above the publisher credits with no
            // spacing between them.
            var updatesSection = new VerticalStackLayout { Spacing = 0 };
            updatesSection.Children.Add(CreateActionSection(text.CheckUpdates, updates));
            updatesSection.Children.Add(CreatePublisherCredits());
            var supportTools = CreateActionSection(
                actions.L("Support & advanced", "Diagnose & Werkzeuge", "Diagnosztika és eszközök"),
                CreateButton(DiagnosticsText(text), openDiagnostics),
                CreateButton(text.HealthCheck, openHealthCheck),
                CreateButton(text.WorkflowTest, openWorkflowTest),
                CreateButton(text.AdvancedTools, openAdvancedTools),
                CreateButton(text.ExportSupportPackage, exportSupport),
                CreateButton(text.SyncRepair, openSyncRepair),
                CreateButton(text.CloudPreset, chooseCloudPreset),
                CreateButton(text.CloudCleanup, openCloudCleanup),
                CreateButton(SetupChecklistText(text), openSetupChecklist),
                CreateButton(text.SetupWizard, openSetupWizard),
                CreateButton(text.DemoWorkflow, createDemoWorkflow));
            // The desktop status strip places the busy indicator to the left of the status text.
            var status = new HorizontalStackLayout { Spacing = 12, Padding = new Thickness(12, 8), Children = { _actionIndicator, _actionStatusLabel } };
            // Each section is a tuple of title, AutomationId and view, and the shell shows them in
            // this list order, not the order they were built. The last lambda reads the captured
            // currentTheme each time it is called, so the shell sees theme changes made by the
            // buttons.
            content = CreateApprovedSettingsShell(new Label { Text = text.SettingsMode, FontSize = 18, TextColor = InterfaceText, VerticalTextAlignment = TextAlignment.Center },
                [
                    (actions.L("Connections", "Verbindungen", "Kapcsolatok"), "SettingsSectionStorage", cloudSection),
                    (actions.L("Tablets & pairing", "Tablets & Kopplung", "Tabletek és párosítás"), "SettingsSectionTablets", tabletsColumn),
                    (actions.L("Appearance", "Darstellung", "Megjelenés"), "SettingsSectionAppearance", organizationSection),
                    (actions.L("Updates", "Updates", "Frissítések"), "SettingsSectionUpdates", updatesSection),
                    (DiagnosticsText(text), "SettingsSectionSupport", supportTools),
                    (actions.L("Signing & documents", "Unterschriften und Dokumente", "Aláírás és dokumentumok"), "SettingsSectionSigning", documentSetup),
                    (actions.L("Workflow", "Arbeitsablauf", "Munkafolyamat"), "SettingsSectionOperations", workflow),
                    (text.AdminTitle, "SettingsSectionAdministration", adminSection)
                ],
                status,
                actions.L("Back to documents", "Zurück zu Dokumenten", "Vissza a dokumentumokhoz"),
                close,
                actions.L("Done", "Fertig", "Kész"),
                workspaceNavigation,
                actions.L("Search settings", "Einstellungen suchen", "Beállítások keresése"),
                actions.L("No matching settings", "Keine passenden Einstellungen", "Nincs találat"),
                () => currentTheme);
        }
        else
        {
            // The tablet grid has seven auto-height rows and two equal star columns. Sections that
            // call SetColumnSpan with 2 fill the full width, and the others share a row side by
            // side.
            var grid = new Grid
            {
                Padding = new Thickness(12),
                RowSpacing = 8,
                ColumnSpacing = 10,
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto }
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                }
            };

            // The header spans both columns in row 0. It carries its own close button, built from
            // text.Close and the close delegate.
            var header = CreateHeader(title, subtitle, text.Close, close);
            grid.Children.Add(header);
            Grid.SetColumnSpan(header, 2);

            // The status overview gets the same connection, sync and retry flags as the desktop
            // labels, plus the device list, and spans row 1.
            var overview = CreateStatusOverview(
                text,
                cloudStatusText,
                isDropboxConnected,
                isCloudSyncing,
                googleDriveStatusText,
                isGoogleDriveConnected,
                isGoogleDriveSyncing,
                devices,
                dropboxNeedsRetry,
                googleDriveNeedsRetry,
                lanStatus,
                lanConnected);
            grid.Children.Add(overview);
            Grid.SetRow(overview, 1);
            Grid.SetColumnSpan(overview, 2);

            // The status panel starts with only the label and the indicator. The category strip is
            // inserted above them once the scroll view exists.
            var statusDetails = new VerticalStackLayout
            {
                Spacing = 7,
                Children =
                {
                    _actionStatusLabel,
                    _actionIndicator
                }
            };
            var statusPanel = new Border
            {
                Padding = new Thickness(12, 7),
                BackgroundColor = SoftPanelBackground,
                Stroke = BorderColor,
                StrokeShape = new RoundRectangle { CornerRadius = 8 },
                Content = statusDetails
            };
            grid.Children.Add(statusPanel);
            Grid.SetRow(statusPanel, 2);
            Grid.SetColumnSpan(statusPanel, 2);

            // On tablets, pairing by QR scan and by imported payload sit next to the output
            // folder. The cloud buttons are listed here but stay hidden because backup is
            // desktop-only.
            var storageActions = new List<Button>
            {
                CreateButton(text.OutputFolder, configureOutput),
                CreateButton(text.LanPairing, configureLan),
                CreateButton(text.ScanPairingQr, scanPairingQr),
                CreateButton(text.ImportPairingPayload, importPairingPayload),
                _googleDriveButton,
                disconnectGoogleDriveButton,
                _dropboxButton,
                disconnectDropboxButton,
                CreateButton(text.Logo, configureLogo),
                CreateButton(text.ExportSupportPackage, exportSupport)
            };
            if (AppSyncRoutingPolicy.WorkingCloudEnabled)
            {
                storageActions.Add(CreateButton(text.CloudSync, configureCloud));
            }
            // Storage goes in row 4 even though it is built before the options section, which goes
            // in row 3. The options therefore appear above storage.
            var storage = CreateActionSection(text.StorageAndSyncTitle, storageActions);
            grid.Children.Add(storage);
            Grid.SetRow(storage, 4);
            Grid.SetColumnSpan(storage, 2);

            var interfaceOptions = new List<View>
            {
                links.OptionRow(text.ReleaseApproval, releaseApprovalEnabled, toggleReleaseApproval, "SettingsOptionTabletrelease"),
                CreateOptionTile(text.OperatorNames, operatorNamesSummary, configureOperatorNames, "SettingsOptionOperatornames", false, false),
                CreateOptionTile(text.OverdueHour, $"{dailyDeadlineHour:00}:00", configureDailyDeadline, "SettingsOptionOverduehour", false, false),
                links.OptionRow(text.FieldGrid, placementGridEnabled, togglePlacementGrid, "SettingsOptionFieldgrid"),
                CreateOptionTile(text.PageSignatureSetup, text.Open, openPageSignatureSetup, "SettingsOptionPageandsignaturesetup", false, true),
                links.OptionRow(text.SignedAuditPage, appendSignedAuditPage, toggleSignedAuditPage, "SettingsOptionSignedauditpage"),
                links.OptionRow(text.KioskMode, kioskModeEnabled, toggleKioskMode, "SettingsOptionTabletkioskmode"),
                CreateOptionTile(text.Appearance, isLightMode ? text.LightMode : text.DarkMode, () => isLightMode ? setDarkMode() : setLightMode(), "SettingsOptionAppearance", isLightMode, false)
            };
            // The spread turns the list into the array form that CreateOptionSection takes.
            var interfaceSection = CreateOptionSection(
                text.SigningOptionsTitle,
                [.. interfaceOptions]);
            grid.Children.Add(interfaceSection);
            Grid.SetRow(interfaceSection, 3);
            Grid.SetColumnSpan(interfaceSection, 2);

            // The pairing section is built only when a QR image was passed, and it takes column 0
            // of row 5.
            if (pairingQrPng is not null)
            {
                var pairingSection = CreatePairingSection(pairingTitle, pairingPayload, pairingQrPng, text);
                grid.Children.Add(pairingSection);
                Grid.SetRow(pairingSection, 5);
            }

            var operations = CreateActionSection(
                text.OperationsTitle,
                CreateButton(text.SyncDashboard, openSyncDashboard),
                CreateButton(text.HealthCheck, openHealthCheck),
                CreateButton(text.WorkflowTest, openWorkflowTest),
                CreateButton(text.PdfCalibration, openPdfCalibration),
                CreateButton(text.DailyChecklist, openDailyChecklist),
                CreateButton(text.SyncRepair, openSyncRepair),
                CreateButton(text.AdvancedTools, openAdvancedTools),
                CreateButton(DiagnosticsText(text), openDiagnostics),
                CreateButton(SetupChecklistText(text), openSetupChecklist),
                CreateButton(text.SectorQueue, openSectorQueue),
                CreateButton(text.SigningHistory, openSigningHistory),
                CreateButton(text.SetupWizard, openSetupWizard),
                CreateButton(text.TemplateManager, openTemplateManager),
                CreateButton(text.DocumentStatus, openDocumentStatus),
                CreateButton(text.DemoWorkflow, createDemoWorkflow));
            grid.Children.Add(operations);
            Grid.SetRow(operations, 5);
            // Operations move aside for the QR code. Example: with a QR image they take column 1
            // with a span of 1; without one they start at column 0 and span both columns.
            Grid.SetColumn(operations, pairingQrPng is null ? 0 : 1);
            Grid.SetColumnSpan(operations, pairingQrPng is null ? 2 : 1);

            var adminActions = new List<Button>
            {
                CreateButton(text.CloudPreset, chooseCloudPreset),
                CreateButton(text.CloudCleanup, openCloudCleanup),
                CreateButton(text.CustomerMode, openCustomerMode),
                CreateButton(text.CreateBackup, createBackup),
                CreateButton(text.RestoreBackup, restoreBackup),
                CreateButton(text.ExportConfig, exportConfig),
                CreateButton(text.ImportConfig, importConfig),
                CreateButton(text.AdminPin, configureAdminPin),
                CreateButton(text.CheckUpdates, checkUpdates),
                CreateButton(text.UpdateHistory, openUpdateHistory),
                CreateButton(text.CleanCustomerReset, cleanCustomerReset)
            };
            if (configureUpdateSource is not null)
            {
                var updateSourceButton = CreateButton(updateSourceText, configureUpdateSource);
                updateSourceButton.AutomationId = "SettingsUpdateSourceButton";
                // Index 8 is where Check updates sits (cloud preset through admin PIN fill indexes
                // 0 to 7), so the update source button lands just before Check updates.
                adminActions.Insert(8, updateSourceButton);
            }
            // Admin and devices share row 6. Admin takes the default column 0, and the device list
            // is set to column 1.
            var admin = CreateActionSection(text.AdminTitle, adminActions);
            grid.Children.Add(admin);
            Grid.SetRow(admin, 6);
            var devicesSection = CreateDeviceSectionWithRename(
                devices,
                text,
                deviceId => approveDevice(deviceId),
                deviceId => removeDevice(deviceId),
                close,
                deviceListState,
                renameHandler,
                departmentsHandler);
            grid.Children.Add(devicesSection);
            Grid.SetRow(devicesSection, 6);
            Grid.SetColumn(devicesSection, 1);

            // The whole grid scrolls as one. The category strip's lambdas capture this ScrollView
            // and each section view, so every entry scrolls its section to the top with animation.
            var scroll = new ScrollView { Content = grid };
            // Inserting at index 0 places the category strip above the status text and the
            // indicator inside the status panel.
            statusDetails.Children.Insert(
                0,
                CreateCategoryStrip(
                    (text.StorageAndSyncTitle, "SettingsSectionStorage", () => scroll.ScrollToAsync(storage, ScrollToPosition.Start, true)),
                    (text.OperationsTitle, "SettingsSectionOperations", () => scroll.ScrollToAsync(operations, ScrollToPosition.Start, true)),
                    (text.AdminTitle, "SettingsSectionAdministration", () => scroll.ScrollToAsync(admin, ScrollToPosition.Start, true)),
                    (text.ApprovedTabletsTitle, "SettingsSectionTablets", () => scroll.ScrollToAsync(devicesSection, ScrollToPosition.Start, true))));
            // A MAUI view can have only one parent layout at a time. The shared label and
            // indicator, already placed in statusDetails, therefore go through DetachSettingsView
            // before the tablet surface is built.
            DetachSettingsView(_actionStatusLabel);
            DetachSettingsView(_actionIndicator);
            // The tablet surface wraps the scroll view and receives its own quick actions. When no
            // syncNow delegate is given, its sync action opens the sync dashboard instead.
            content = CreateTabletSettingsSurface(text, close, configureLan, syncNow ?? openSyncDashboard, checkUpdates, openDiagnostics, setLightMode, setDarkMode, isLightMode, changeLanguage, languageIndex, readSyncStatus, scroll, signingComfort, signingComfortChanged);
        }

        // Content is assigned once, after either branch has produced its view, so the page never
        // shows a half-built layout.
        Content = content;
    }
}
