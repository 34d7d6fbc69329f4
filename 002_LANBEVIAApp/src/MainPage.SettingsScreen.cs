/*
 * Builds and opens the admin settings modal and handles the tablet-to-PC pairing flows.
 * OnSettingsClicked passes the admin gate, reads the current app state into local values, and
 * wraps each settings action in a delegate. It then constructs the SettingsPage, pushes it as a
 * modal, and starts a status refresh without waiting for it. Delegates that change devices, cloud
 * links or language call RefreshSettingsCloudStatusAsync with the page they close over. The
 * manual, code-based and payload pairing paths all finish in PullAfterPairingAsync, which pulls
 * from the peer and, on Android, turns failures into localized messages.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using QRCoder;
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.App;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// This is an async void event handler, so nothing can await it. Every exception from building
    /// or pushing the page is caught below and shown through ShowErrorAsync.
    /// </summary>
    private async void OnSettingsClicked(object? sender, EventArgs e)
    {
        try
        {
            // The navigation highlight is set before the PIN prompt, so it is already active when
            // EnsureAdminAccessAsync runs.
            SetActiveNavSection(NavSection.Settings);
            // A wrong or cancelled PIN ends the handler here, before the server starts or the page
            // is built.
            if (!await EnsureAdminAccessAsync())
            {
                return;
            }

            // On Windows the LAN server is started here, before ApprovedDevices is read for the
            // device list.
            if (DeviceInfo.Platform == DevicePlatform.WinUI)
            {
                await _lanSync.StartServerAsync();
            }

            string title = SettingsTitleText();
            string subtitle = SettingsSubtitleText();
            string qrTitle = PairingQrTitleText();
            string qrImageSource = string.Empty;
            // The approved-device list is read once, when the page opens. Later approvals reach
            // the page only through the refresh calls in the callbacks.
            var deviceItems = _lanSync.ApprovedDevices;
            var pageText = CreateSettingsPageText();
            // The status callbacks below refresh the page built at the end of this block.
            SettingsPage page = null!;
            Func<Task> configureOutput = async () => await ConfigureOutputFolderAsync();
            // The same LAN button does different things by platform. On Android it opens the
            // connection details. Elsewhere it runs ConfigureLanSyncAsync, which on Windows shows
            // the pairing QR.
            Func<Task> configureLan = async () =>
            {
                if (DeviceInfo.Platform == DevicePlatform.Android)
                {
                    await OpenMobileConnectionDetailsAsync();
                }
                else
                {
                    await ConfigureLanSyncAsync(autoDiscover: true);
                }
            };
            Func<Task> scanPairing = async () => await ScanPairingQrAsync();
            Func<Task> importPairing = async () => await ImportPairingPayloadAsync();
            Func<Task> configureCloud = async () => await ConfigureCloudSyncAsync();
            Func<Task> configureDropbox = async () => await ConfigureDropboxSyncAsync();
            // Disconnecting is followed by a page refresh so the Dropbox indicator and buttons
            // match the new state.
            Func<Task> disconnectDropbox = async () =>
            {
                await DisconnectDropboxAsync();
                await RefreshSettingsCloudStatusAsync(page);
            };
            Func<Task> configureGoogleDrive = async () => await ConfigureGoogleDriveSyncAsync();
            Func<Task> disconnectGoogleDrive = async () =>
            {
                await DisconnectGoogleDriveAsync();
                await RefreshSettingsCloudStatusAsync(page);
            };
            // The status strings and flags below are read once, at open time. Afterwards they
            // change only through the Update calls in RefreshSettingsCloudStatusAsync.
            string dropboxText = DropboxButtonText();
            string disconnectDropboxText = DisconnectDropboxButtonText();
            string googleDriveText = GoogleDriveButtonText();
            string disconnectGoogleDriveText = DisconnectGoogleDriveButtonText();
            string dropboxStatusLabel = DropboxStatusText();
            bool dropboxConnectedStatus = IsDropboxConnectedForUi();
            bool dropboxArchiveStatusBusy = _dropboxArchiveRunning;
            string googleDriveStatus = GoogleDriveStatusText();
            bool googleDriveConnectedStatus = IsGoogleDriveConnectedForUi();
            bool googleArchiveStatusBusy = GoogleArchiveBusyForUi;
            Func<Task> configureLogo = async () => await ConfigureLogoAsync();
            Func<Task> exportSupport = async () => await ExportSupportPackageAsync();
            Func<Task> openSyncDashboard = async () => await OpenSyncDashboardAsync();
            Func<Task> openHealthCheck = async () => await OpenHealthCheckAsync();
            Func<Task> openWorkflowTest = async () => await OpenWorkflowTestAsync();
            Func<Task> openPdfAlignmentCalibration = async () => await OpenPdfAlignmentCalibrationAsync();
            Func<Task> openDailyChecklist = async () => await OpenDailyChecklistAsync();
            Func<Task> openSyncRepairAssistant = async () => await OpenSyncRepairAssistantAsync();
            Func<Task> openAdvancedTools = async () => await OpenAdvancedToolsAsync();
            Func<Task> toggleTabletReleaseApproval = async () => await ToggleTabletReleaseApprovalAsync();
            bool tabletReleaseApprovalRequired = _appSettings.RequireTabletRelease;
            Func<Task> configureOperatorNames = async () => await ConfigureOperatorNamesAsync();
            string operatorSummary = OperatorNamesSummaryText();
            Func<Task> configureDailyDeadline = async () => await ConfigureDailyDeadlineAsync();
            int dailyDeadlineHour = _appSettings.DailyDeadlineHour;
            Func<Task> togglePlacementGrid = async () => await TogglePlacementGridAsync();
            bool placementGridEnabled = _appSettings.PlacementGridEnabled;
            Func<Task> openPageSignatureSetup = async () => await OpenPageSignatureSetupAsync();
            bool signedAuditPageEnabled = _data.AppendSignedAuditPage;
            Func<Task> openDiagnostics = async () => await OpenDiagnosticsAsync();
            Func<Task> openSetupChecklist = async () => await OpenSetupChecklistAsync();
            Func<Task> openSigningHistory = async () => await OpenSigningHistoryAsync();
            Func<Task> openSetupWizard = async () => await OpenSetupWizardAsync();
            Func<Task> openTemplateManager = async () => await OpenTemplateManagerAsync();
            Func<Task> openDocumentStatusDashboard = async () => await OpenDocumentStatusDashboardAsync();
            Func<Task> createSampleDocument = async () => await CreateDemoWorkflowAsync();
            Func<Task> toggleKioskMode = async () => await ToggleKioskModeAsync();
            bool kioskMode = _appSettings.KioskModeEnabled;
            bool fullscreenMode = _appSettings.LightModeEnabled;
            Func<Task> setFullscreenMode = async () => await SetAppearanceModeAsync(true);
            Func<Task> setDarkMode = async () => await SetAppearanceModeAsync(false);
            Func<Task> openSectorQueue = async () => await OpenSectorQueueAsync();
            Func<Task> chooseCloudPreset = async () => await ChooseCloudPresetAsync();
            Func<Task> openCloudCleanup = async () => await OpenCloudCleanupAsync();
            Func<Task> openCustomerMode = async () => await OpenCustomerModeAsync();
            Func<Task> backupData = async () => await CreateBackupAsync();
            Func<Task> restoreBackup = async () => await RestoreBackupAsync();
            Func<Task> toggleSignedAuditPage = async () => await ToggleSignedAuditPageAsync();
            Func<Task> exportCustomerConfig = async () => await ExportCustomerConfigAsync();
            Func<Task> importCustomerConfig = async () => await ImportCustomerConfigAsync();
            Func<Task> configureAdminPin = async () => await ConfigureAdminPinAsync();
            // The update check goes through a static SettingsPage helper. That helper gets the
            // navigation stack and a callback that runs CheckForUpdatesAsync(false).
            Func<Task> checkForUpdates = async () => await SettingsPage.CheckForUpdatesFromSettingsAsync(Navigation, () => CheckForUpdatesAsync(false));
            Func<Task> openUpdateHistory = async () => await OpenUpdateHistoryAsync();
            Func<Task> cleanCustomerReset = async () => await CleanCustomerResetAsync();
            // Approving a device updates the LAN service first, then the message, then the page,
            // so the refreshed status includes the new device.
            Func<string, Task> approveDevice = async (deviceId) =>
            {
                _lanSync.ApproveDevice(deviceId);
                MessageLabel.Text = DeviceApprovedMessageText();
                await RefreshSettingsCloudStatusAsync(page);
            };
            Func<string, Task> removeDevice = async (deviceId) =>
            {
                _lanSync.RemoveDevice(deviceId);
                MessageLabel.Text = DeviceRemovedMessageText();
                await RefreshSettingsCloudStatusAsync(page);
            };
            Func<Task> closeModals = PopAllModalsAsync;
            Func<Task> configureUpdateSource = ConfigureUpdateSourceAsync;
            string updateSourceText = CustomerUiText.Get("Update source", _language.ToString());
            Func<string> archiveFolderText = () => _data.SignedRootFolder;
            // The page is given the first Image found across the page layers, taken in key order.
            // For example, with layers 0 and 2 and an image only in layer 2, that image's source
            // is used. With no images the value is null.
            ImageSource? logoImage = _pageLayers
                .OrderBy(pair => pair.Key)
                .SelectMany(pair => pair.Value.Children.OfType<Image>())
                .FirstOrDefault()?.Source;
            // An empty name is passed when no document is selected.
            string selectedDocumentName = _selectedDocument?.OriginalFileName ?? string.Empty;
            // A language change reapplies the UI text, reloads the main view with the same
            // selected document, and then refreshes the open settings page.
            Func<int, Task> changeLanguage = async index =>
            {
                ApplyLanguage(LanguageFromIndex(index), true);
                await RefreshAsync(_selectedDocument?.Id, false);
                await RefreshSettingsCloudStatusAsync(page);
            };
            // The index is 1 for German and 2 for Hungarian. Every other language maps to 0.
            int currentLanguageIndex = _language == AppLanguage.German ? 1 : _language == AppLanguage.Hungarian ? 2 : 0;
            Func<Task> syncMobileSources = async () => await SyncMobileSourcesAsync();
            Func<string?> mobileSyncStatus = () => MobileSyncStatusLabel.Text;
            var pairedDeviceListState = _pairedDeviceListState;

            // Each entry is a label, an icon and an action. Every action first pops all modals,
            // which closes settings before it switches the main view. The Settings entry does
            // nothing, because that page is already showing.
            IReadOnlyList<(string, string, Func<Task>)> navigationItems =
            [
                (Texts.DocumentsTitle, "ui_files_normal.png", async () =>
                {
                    await PopAllModalsAsync();
                    SetInterfaceTab(0);
                }),
                (SectorsTitleLabel.Text, "ui_building2_normal.png", async () =>
                {
                    await PopAllModalsAsync();
                    OnNavDepartmentsClicked(this, EventArgs.Empty);
                }),
                (SafeText("Recurring", "Wiederkehrend", "Ismétlődő"), "ui_calendar_days_normal.png", async () =>
                {
                    await PopAllModalsAsync();
                    OnNavRecurringClicked(this, EventArgs.Empty);
                }),
                (SafeText("Signed documents", "Signierte Dokumente", "Aláírt dokumentumok"), "ui_folder_check_normal.png", async () =>
                {
                    await PopAllModalsAsync();
                    SetInterfaceTab(0);
                    // The signed filter is set after switching to tab 0, so the document tab opens
                    // already filtered.
                    SetDocumentQueueFilter(DocumentQueueFilter.Signed);
                }),
                (SafeText("Sync activity", "Synchronisierung", "Szinkronizálás"), "ui_refresh_cw_normal.png", async () =>
                {
                    await PopAllModalsAsync();
                    await OpenSyncDashboardAsync();
                }),
                (SettingsButtonText(), "ui_settings2_normal.png", () => Task.CompletedTask)
            ];
            Func<string, Task> saveCompanyName = SaveCompanyNameAsync;
            Func<string> companyName = () => _data.CompanyName;
            Func<Task> openConfirmationSettings = OpenConfirmationSettingsAsync;
            // Renaming is offered only on the hub, and tablets get null. The page is refreshed
            // only when RenamePairedDeviceAsync reports success.
            Func<string, Task>? renameDevice = !_lanSync.IsHub ? null : async deviceId =>
            {
                if (await RenamePairedDeviceAsync(deviceId))
                {
                    await RefreshSettingsCloudStatusAsync(page);
                }
            };
            Action applyTouchTargets = ApplyTabletTouchTargets;
            Func<Task> openOperationalExceptions = OpenOperationalExceptionsAsync;
            // The tray and settings-history actions exist only on Windows. The actions further
            // down exist only on the hub. Elsewhere they are null.
            Func<Task>? toggleTrayReceiver = DeviceInfo.Platform == DevicePlatform.WinUI ? new Func<Task>(ToggleWindowsTrayReceiverAsync) : null;
            Func<Task>? openSettingsHistory = DeviceInfo.Platform == DevicePlatform.WinUI ? new Func<Task>(OpenSettingsHistoryAsync) : null;
            Func<string, Task>? configureDeviceDepartments = _lanSync.IsHub ? new Func<string, Task>(ConfigureDeviceDepartmentsAsync) : null;
            Func<Task>? openPublicationReadiness = _lanSync.IsHub ? new Func<Task>(OpenPublicationReadinessAsync) : null;
            Func<Task>? configureOnlineReservations = _lanSync.IsHub ? new Func<Task>(ConfigureOnlineReservationsAsync) : null;
            Func<Task>? openPairingInvitation = _lanSync.IsHub ? new Func<Task>(OpenPairingInvitationAsync) : null;
            Func<Task>? openReservationReview = _lanSync.IsHub ? new Func<Task>(OpenReservationReviewAsync) : null;
            // Every argument is positional, so the order must match the SettingsPage constructor
            // exactly. LanStatusText() and WindowsTrayReceiverEnabled() are evaluated here, once.
            page = new SettingsPage(title, subtitle, qrTitle, qrImageSource, null, deviceItems, pageText, configureOutput, configureLan, scanPairing, importPairing, configureCloud, configureDropbox, disconnectDropbox, configureGoogleDrive, disconnectGoogleDrive, dropboxText, disconnectDropboxText, googleDriveText, disconnectGoogleDriveText, dropboxStatusLabel, dropboxConnectedStatus, dropboxArchiveStatusBusy, googleDriveStatus, googleDriveConnectedStatus, googleArchiveStatusBusy, configureLogo, exportSupport, openSyncDashboard, openHealthCheck, openWorkflowTest, openPdfAlignmentCalibration, openDailyChecklist, openSyncRepairAssistant, openAdvancedTools, toggleTabletReleaseApproval, tabletReleaseApprovalRequired, configureOperatorNames, operatorSummary, configureDailyDeadline, dailyDeadlineHour, togglePlacementGrid, placementGridEnabled, openPageSignatureSetup, signedAuditPageEnabled, openDiagnostics, openSetupChecklist, openSigningHistory, openSetupWizard, openTemplateManager, openDocumentStatusDashboard, createSampleDocument, toggleKioskMode, kioskMode, fullscreenMode, setFullscreenMode, setDarkMode, openSectorQueue, chooseCloudPreset, openCloudCleanup, openCustomerMode, backupData, restoreBackup, toggleSignedAuditPage, exportCustomerConfig, importCustomerConfig, configureAdminPin, checkForUpdates, openUpdateHistory, cleanCustomerReset,
                approveDevice, removeDevice, closeModals, configureUpdateSource, updateSourceText, archiveFolderText, logoImage, selectedDocumentName, changeLanguage, currentLanguageIndex, syncMobileSources, mobileSyncStatus, navigationItems,
                saveCompanyName, companyName, openConfirmationSettings, DropboxArchiveNeedsRetryForUi, GoogleArchiveNeedsRetryForUi, LanStatusText(), LanConnectedForUi, pairedDeviceListState, renameDevice,
                SigningComfort, applyTouchTargets, openOperationalExceptions, WindowsTrayReceiverEnabled(), toggleTrayReceiver, openSettingsHistory, configureDeviceDepartments, openPublicationReadiness, configureOnlineReservations, _lanSync.OnlineReservationsEnabled, openPairingInvitation, openReservationReview);
            // Extra actions are attached before the push. A hub with a replacement-PC session gets
            // its action. A tablet with a tablet-PC workspace gets the workspace change and
            // saved-workspace actions.
            if (_lanSync.IsHub && _replacementPcSession != null)
            {
                AttachReplacementPcSettingsAction(page);
            }

            if (!_lanSync.IsHub && _tabletPcWorkspace != null)
            {
                page.AttachTabletPcActions(
                    ChangeTabletPcWorkspaceAsync,
                    OpenSavedTabletPcWorkspacesAsync);
            }

            // The refresh is discarded rather than awaited, so the modal appears at once. Any
            // exception it raises after this point is not seen by the catch below.
            await Navigation.PushModalAsync(page);
            _ = RefreshSettingsCloudStatusAsync(page);
        }
        catch (Exception exception)
        {
            await ShowErrorAsync(exception);
        }
    }

    /// <summary>
    /// The indicator refresh is best effort, and its exceptions are swallowed. The page still
    /// receives the current, possibly stale, Dropbox, Google Drive and LAN values.
    /// </summary>
    private async Task RefreshSettingsCloudStatusAsync(SettingsPage page)
    {
        try
        {
            await RefreshDropboxConnectionIndicatorAsync();
        }
        catch
        {
        }

        // The page's Update methods change UI controls. They run on the main thread because this
        // method can continue after a fire-and-forget call.
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            page.UpdateDropboxStatus(
                DropboxStatusText(),
                IsDropboxConnectedForUi(),
                _dropboxArchiveRunning,
                DropboxArchiveNeedsRetryForUi,
                DropboxArchiveStatus.Configured);
            page.UpdateGoogleDriveStatus(
                GoogleDriveStatusText(),
                IsGoogleDriveConnectedForUi(),
                GoogleArchiveBusyForUi,
                GoogleArchiveNeedsRetryForUi,
                IsArchiveConfiguredForUi);
            page.UpdateLanStatus(LanStatusText(), LanConnectedForUi, _cloudSyncing);
        });
    }


    /// <summary>
    /// Access is granted without a prompt when no admin PIN is set. A cancelled prompt returns
    /// null, which gives false, as does a PIN that VerifyAdminPinAsync rejects.
    /// </summary>
    private async Task<bool> EnsureAdminAccessAsync()
    {
        if (!_appSettings.HasAdminPin)
        {
            return true;
        }

        string? pin = await DisplayPromptAsync(
            AdminPinTitleText(),
            AdminPinPromptText(),
            Texts.Next,
            Texts.Cancel,
            "PIN");
        return pin is not null && _appSettings.VerifyAdminPin(pin);
    }

    /// <summary>
    /// Changing the output folder asks for the PIN again through VerifyAdminPinAsync, separately
    /// from the gate used when settings open.
    /// </summary>
    private async Task ConfigureOutputFolderAsync()
    {
        if (!await VerifyAdminPinAsync())
        {
            return;
        }

        await ChooseOutputFolderAsync();
    }

    /// <summary>
    /// A cancelled picker returns null and changes nothing. Otherwise the whole file is copied into
    /// memory and its bytes go to the workflow with the file name. The view is then reloaded so the
    /// new logo is shown.
    /// </summary>
    private async Task ConfigureLogoAsync()
    {
        var result = await FilePicker.Default.PickAsync(new PickOptions
        {
            PickerTitle = LogoPickerTitleText(),
            FileTypes = CreateLogoFileTypes()
        });

        if (result is null)
        {
            return;
        }

        await using Stream stream = File.OpenRead(result.FullPath);
        using var memory = new MemoryStream();
        await stream.CopyToAsync(memory);
        await _workflow.SetLogoAsync(result.FileName, memory.ToArray());
        await RefreshAsync(_selectedDocument?.Id, false);
        MessageLabel.Text = LogoSavedMessageText();
    }


    /// <summary>
    /// There are three paths. Windows starts the server and shows its pairing QR. Automatic
    /// discovery runs guided pairing. Otherwise the address and pairing code are typed in by hand.
    /// </summary>
    private async Task ConfigureLanSyncAsync(bool autoDiscover = true)
    {
        if (DeviceInfo.Platform == DevicePlatform.WinUI)
        {
            await _lanSync.StartServerAsync();
            await OpenWindowsPairingQrAsync();
            return;
        }

        if (autoDiscover)
        {
            // The view is refreshed and the sync status cleared only when guided pairing returns a
            // result. A null result means nothing was paired.
            if (await OpenGuidedPairingFromSettingsAsync() is not null)
            {
                await RefreshAsync(_selectedDocument?.Id, false);
                UpdateMobileSyncStatus(null);
            }
            return;
        }

        // The prompt is pre-filled with the saved peer address. Cancelling either prompt ends the
        // setup with nothing applied.
        string? address = await DisplayPromptAsync(
            LanSyncTitleText(),
            LanSyncTabletPromptText(),
            Texts.Save,
            Texts.Cancel,
            "192.168.1.10:54731",
            initialValue: _lanSync.PeerAddress);
        if (address is null)
        {
            return;
        }

        string? pairingCode = await DisplayPromptAsync(
            LanSyncTitleText(),
            LanSyncPairingPromptText(),
            Texts.Save,
            Texts.Cancel,
            "123456:…",
            initialValue: _lanSync.SavedPeerPairingCode);
        if (pairingCode is null)
        {
            return;
        }

        // Input the LAN service rejects shows an alert and skips the pull.
        if (!_lanSync.ApplyManualPairingInput(address, pairingCode))
        {
            await DisplayAlert(LanSyncTitleText(), InvalidPairingInputText(), "OK");
            return;
        }

        await PullAfterPairingAsync();
    }

    /// <summary>
    /// A code without a colon is treated as a Dropbox invitation code, and only when cloud sync
    /// works. A code with a colon goes to the nearby-PC check.
    /// </summary>
    private async Task ConfigureLanByCodeAsync()
    {
        string? code = await DisplayPromptAsync(
            SafeText("Pair tablet", "Tablet koppeln", "Tablet párosítása"),
            SafeText("Enter the PC pairing code.", "Kopplungscode vom PC eingeben.", "Adja meg a PC párosítási kódját."),
            Texts.Save, Texts.Cancel, "123456:...");
        if (string.IsNullOrWhiteSpace(code))
        {
            return;
        }

        if (!code.Contains(':'))
        {
            if (!WorkingCloudSyncEnabled)
            {
                await DisplayAlert(LanSyncTitleText(), InvalidPairingInputText(), "OK");
                return;
            }

            // The invitation's PC name is shown for confirmation. After a confirmed request the
            // tablet waits for approval on the PC, so the message says approval is needed.
            LANBEVIA.App.Services.DropboxPairingInvitation invitation =
                await _cloudSync.ReadDropboxInvitationAsync(code);
            bool send = await DisplayAlert(
                "Dropbox",
                invitation.PcName,
                Texts.Save,
                Texts.Cancel);
            if (!send)
            {
                return;
            }

            await _cloudSync.RequestDropboxPairingAsync(code, _lanSync);
            MessageLabel.Text = MobilePairingApprovalNeededText();
            await DisplayAlert("Dropbox", MobilePairingApprovalNeededText(), "OK");
            return;
        }

        // Choosing a nearby PC supplies both the endpoint and the fingerprint that PC advertises.
        // Cancelling the choice ends the pairing.
        var selection = await SelectNearbyPcAsync();
        if (selection is null)
        {
            return;
        }

        // Splitting into at most two parts keeps any further colons in the second part. For
        // example, "123456:AB:CD" gives "123456" and "AB:CD", and "AB:CD" is then compared with
        // the advertised certificate fingerprint.
        string[] parts = code.Split(':', 2);
        if (parts.Length != 2 || !LANBEVIA.App.Services.LanSecurity.KeysMatch(
                parts[1].Trim(), selection.Hint.AdvertisedCertificateFingerprint))
        {
            await DisplayAlert(LanSyncTitleText(), InvalidPairingInputText(), "OK");
            return;
        }

        // The full code, not only the fingerprint, is applied with the selected endpoint. The pull
        // runs only when the input is accepted.
        if (_lanSync.ApplyManualPairingInput(selection.Endpoint, code))
        {
            await PullAfterPairingAsync();
        }
    }

    /// <summary>
    /// Blank input is ignored. Exceptions from resolving or applying the payload are not caught
    /// here and go to the caller.
    /// </summary>
    private async Task ImportPairingPayloadAsync()
    {
        string? payload = await DisplayPromptAsync(
            ImportPairingPayloadTitleText(),
            ImportPairingPayloadPromptText(),
            Texts.Save,
            Texts.Cancel);
        if (string.IsNullOrWhiteSpace(payload))
        {
            return;
        }

        payload = await ResolvePairingImportTextAsync(payload);
        _lanSync.ApplyPairingPayload(payload);
        await PullAfterPairingAsync();
    }

    /// <summary>
    /// Text that starts with "{" or with the pair link prefix is returned trimmed and unchanged.
    /// The same happens when cloud sync is off or not configured. Any other text is looked up as a
    /// relay key, so " ABC123 " with cloud configured sends "ABC123" to
    /// ReadPairingRelayPayloadAsync.
    /// </summary>
    private async Task<string> ResolvePairingImportTextAsync(string payload)
    {
        string trimmed = payload.Trim();
        if (!WorkingCloudSyncEnabled)
        {
            return trimmed;
        }

        if (trimmed.StartsWith("{", StringComparison.Ordinal) ||
            trimmed.StartsWith("garrilin://pair?", StringComparison.OrdinalIgnoreCase) ||
            !_cloudSync.IsConfigured)
        {
            return trimmed;
        }

        return await _cloudSync.ReadPairingRelayPayloadAsync(trimmed);
    }

    /// <summary>
    /// Scanning happens only on Android, through ConfigureLanSyncAsync with its default
    /// autoDiscover of true. Other platforms open the pairing invitation instead.
    /// </summary>
    private async Task ScanPairingQrAsync()
    {
        if (DeviceInfo.Platform != DevicePlatform.Android)
        {
            await OpenPairingInvitationAsync();
            return;
        }

        await ConfigureLanSyncAsync();
    }

    /// <summary>
    /// The localized status is shown before the pull starts, because the pull can take a while on a
    /// slow network.
    /// </summary>
    private async Task PullAfterPairingAsync()
    {
        string status = _language switch
        {
            AppLanguage.German => "Verbindung zum PC wird hergestellt...",
            AppLanguage.Hungarian => "Kapcsolódás a számítógéphez...",
            _ => "Connecting to PC..."
        };
        UpdateMobileSyncStatus(status);

        try
        {
            int pulled = await _lanSync.PullFromPeerAsync();
            // After a successful pull this order applies: record the timestamp, reload the view,
            // report the number of pulled items, then flush pending work while keeping that
            // message.
            RecordMobileSyncTimestamp();
            await RefreshAsync(_selectedDocument?.Id, false);
            MessageLabel.Text = LanSyncPulledMessageText(pulled);
            await FlushWhenOnlineAsync(keepStatusMessage: true);
        }
        catch (Exception exception) when (DeviceInfo.Platform == DevicePlatform.Android)
        {
            string failure = PairingFailureText(exception);
            MessageLabel.Text = failure;
            UpdateMobileSyncStatus(failure);
            await DisplayAlert(LanSyncTitleText(), failure, "OK");
        }
    }

    /// <summary>
    /// Messages are matched by case-insensitive substring, in order. A message containing both
    /// "approval" and "could not reach" therefore gives the approval text.
    /// </summary>
    private string PairingFailureText(Exception exception)
    {
        if (exception.Message.Contains("approval", StringComparison.OrdinalIgnoreCase))
        {
            return MobilePairingApprovalNeededText();
        }

        if (exception.Message.Contains("pairing code is invalid", StringComparison.OrdinalIgnoreCase))
        {
            return _language switch
            {
                AppLanguage.German =>
                    "Der Kopplungscode ist falsch. Gib den aktuellen Code aus der PC-App ein.",
                AppLanguage.Hungarian =>
                    "Hibás párosítási kód. Add meg a PC-alkalmazás aktuális kódját.",
                _ =>
                    "Incorrect pairing code. Enter the current code shown in the PC app."
            };
        }

        // Any TimeoutException gives the unreachable text, whatever its message says.
        if (exception.Message.Contains("could not reach", StringComparison.OrdinalIgnoreCase) ||
            exception is TimeoutException)
        {
            return _language switch
            {
                AppLanguage.German =>
                    "PC nicht erreichbar. Öffne DocGarriLin auf dem PC und prüfe Adresse, Netzwerk und Firewall. Gast-WLAN kann die Verbindung blockieren.",
                AppLanguage.Hungarian =>
                    "A PC nem érhető el. Nyisd meg a DocGarriLin alkalmazást a PC-n, és ellenőrizd a címet, a hálózatot és a tűzfalat. A vendéghálózat blokkolhatja a kapcsolatot.",
                _ =>
                    "PC unreachable. Open DocGarriLin on the PC and check its address, network and firewall. Guest Wi-Fi may block the connection."
            };
        }

        // Unmatched failures show the raw exception message, which is not translated.
        return exception.Message;
    }
}
