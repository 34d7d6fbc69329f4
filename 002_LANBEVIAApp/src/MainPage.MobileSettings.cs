/*
 * Builds and shows the mobile settings screen as a modal page created entirely in code. It holds a
 * language picker, LAN pairing and repair actions, cloud, Dropbox and Google Drive connect and
 * disconnect controls, status and diagnostics links, kiosk and appearance toggles, update actions
 * and two back buttons. Most navigation handlers close the modal first and then start another
 * flow, sending any exception to `ShowErrorAsync`. The `refreshSettingsLabels` closure is assigned
 * only after every control exists. It re-reads localized text and connection state, and it runs on
 * language change, on kiosk toggle and once before the page is pushed. After the push, the layout
 * is applied and the cloud status refresh is started.
 */
using System.Net.NetworkInformation;
using Microsoft.Maui.Controls;
using MauiGraphics = Microsoft.Maui.Graphics;
using MauiUI = Microsoft.Maui;
using LANBEVIA.App.Services;

namespace LANBEVIA.App;

public partial class MainPage
{
    private async Task OpenMobileConnectionDetailsAsync()
    {
        // The palette is read once from the current light-mode setting. Every `palette.*` color
        // below is assigned only while the page is built, and this method never reassigns them
        // when the appearance buttons are pressed.
        var palette = VisualThemePalette.Current(_appSettings.LightModeEnabled);
        // Item order matters: the picker starts at the main page's `LanguagePicker.SelectedIndex`,
        // and `LanguageFromIndex` turns the chosen index back into a language. The index and item
        // positions must therefore stay aligned with that picker.
        var picker = new Picker
        {
            HeightRequest = 42,
            TextColor = palette.Text,
            BackgroundColor = palette.Panel,
            ItemsSource = new[] { "English", "Deutsch", "Magyar" },
            SelectedIndex = LanguagePicker.SelectedIndex
        };
        // Declared as null here and assigned near the end, once every control it touches exists.
        // The lambdas capture the variable, not its current value, so they see the later
        // assignment. The `?.` covers any call made before then.
        Action? refreshSettingsLabels = null;
        picker.SelectedIndexChanged += async (_, _) =>
        {
            // `SelectedIndex` is -1 when nothing is selected. In that case there is no language to
            // apply.
            if (picker.SelectedIndex < 0)
                return;

            // The steps run in order: apply the language, relabel this modal's own controls, then
            // reload the main page for the currently selected document. The reload receives a null
            // id when no document is selected.
            ApplyLanguage(LanguageFromIndex(picker.SelectedIndex), true);
            refreshSettingsLabels?.Invoke();
            await RefreshAsync(_selectedDocument?.Id, false);
        };

        var syncButton = new Button
        {
            Text = Texts.SyncButton,
            CornerRadius = 6,
            BackgroundColor = MauiGraphics.Color.FromArgb("#0F5E8C"),
            TextColor = MauiGraphics.Colors.White
        };
        // Unlike most actions below, this one does not close the modal before running.
        syncButton.Clicked += OnMobileSyncClicked;

        var guidedPairingButton = new Button
        {
            Text = SafeText("Connect to PC", "Mit PC verbinden", "Kapcsolódás a PC-hez"),
            AutomationId = "MobileGuidedPairingButton",
            ImageSource = "ui_tablet_white.png",
            MinimumHeightRequest = 48,
            CornerRadius = 6,
            BackgroundColor = MauiGraphics.Color.FromArgb("#0F5E8C"),
            TextColor = MauiGraphics.Colors.White
        };
        // The button is disabled so a second tap cannot start another pairing while the first one
        // is running. The modal is popped before `ConfigureLanSyncAsync`, so the pairing flow runs
        // over the main page. The `finally` re-enables the button even when pairing throws.
        guidedPairingButton.Clicked += async (_, _) =>
        {
            guidedPairingButton.IsEnabled = false;
            try
            {
                await Navigation.PopModalAsync();
                await ConfigureLanSyncAsync(autoDiscover: true);
            }
            catch (Exception error)
            {
                await ShowErrorAsync(error);
            }
            finally
            {
                guidedPairingButton.IsEnabled = true;
            }
        };

        var scanButton = new Button
        {
            Text = ScanQrButtonText(),
            CornerRadius = 6,
            BackgroundColor = MauiGraphics.Color.FromArgb("#F8FAFC"),
            TextColor = MauiGraphics.Color.FromArgb("#182230"),
            BorderColor = MauiGraphics.Color.FromArgb("#C9D3E1"),
            BorderWidth = 1
        };
        // QR scanning runs with the settings modal still open.
        scanButton.Clicked += async (_, _) =>
        {
            try { await ScanPairingQrAsync(); }
            catch (Exception error) { await ShowErrorAsync(error); }
        };

        var manualButton = new Button
        {
            Text = ManualLanButtonText(),
            CornerRadius = 6,
            BackgroundColor = MauiGraphics.Color.FromArgb("#F8FAFC"),
            TextColor = MauiGraphics.Color.FromArgb("#182230"),
            BorderColor = MauiGraphics.Color.FromArgb("#C9D3E1"),
            BorderWidth = 1
        };
        // The same flow as guided pairing, but with `autoDiscover: false`. This handler does not
        // disable its button while it runs.
        manualButton.Clicked += async (_, _) =>
        {
            try
            {
                await Navigation.PopModalAsync();
                await ConfigureLanSyncAsync(autoDiscover: false);
            }
            catch (Exception error)
            {
                await ShowErrorAsync(error);
            }
        };

        // Its click handler is attached further down, after the connection repair button. It
        // starts the same `ConfigureLanSyncAsync(autoDiscover: true)` flow as the guided pairing
        // button.
        var pairCodeButton = new Button
        {
            Text = SafeText("Pair using code", "Mit Code koppeln", "Párosítás kóddal"),
            AutomationId = "MobilePairUsingCodeButton",
            CornerRadius = 6,
            BackgroundColor = palette.Panel,
            TextColor = palette.Text,
            BorderColor = palette.Border,
            BorderWidth = 1
        };

        // The title is chosen from the main page's `LanguagePicker.SelectedIndex`, not from the
        // local `picker`.
        var connectionRepairButton = new Button
        {
            Text = ConnectionRepairText.Title(LanguagePicker.SelectedIndex),
            AutomationId = "MobileConnectionRepairButton",
            ImageSource = "ui_refresh_cw_normal.png",
            CornerRadius = 6,
            MinimumHeightRequest = 48,
            BackgroundColor = palette.Panel,
            TextColor = palette.Text,
            BorderColor = palette.Border,
            BorderWidth = 1
        };
        // Follows the same pattern as guided pairing: disable the button, close the modal, open
        // the repair flow, then re-enable in `finally`.
        connectionRepairButton.Clicked += async (_, _) =>
        {
            connectionRepairButton.IsEnabled = false;
            try
            {
                await Navigation.PopModalAsync();
                await OpenConnectionRepairAsync();
            }
            catch (Exception error)
            {
                await ShowErrorAsync(error);
            }
            finally
            {
                connectionRepairButton.IsEnabled = true;
            }
        };

        pairCodeButton.Clicked += async (_, _) =>
        {
            pairCodeButton.IsEnabled = false;
            try
            {
                await Navigation.PopModalAsync();
                await ConfigureLanSyncAsync(autoDiscover: true);
            }
            catch (Exception error)
            {
                await ShowErrorAsync(error);
            }
            finally
            {
                pairCodeButton.IsEnabled = true;
            }
        };

        var cloudButton = new Button
        {
            Text = CloudSyncButtonText(),
            CornerRadius = 6,
            BackgroundColor = MauiGraphics.Color.FromArgb("#F8FAFC"),
            TextColor = MauiGraphics.Color.FromArgb("#182230"),
            BorderColor = MauiGraphics.Color.FromArgb("#C9D3E1"),
            BorderWidth = 1
        };
        // Cloud sync setup runs with the modal still open.
        cloudButton.Clicked += async (_, _) =>
        {
            try { await ConfigureCloudSyncAsync(); }
            catch (Exception error) { await ShowErrorAsync(error); }
        };

        var dropboxButton = new Button
        {
            Text = DropboxButtonText(),
            CornerRadius = 6,
            BorderWidth = 1
        };
        // No colors are set in the initializer, so `ApplyDropboxButtonState` supplies the button's
        // look from the current Dropbox state.
        ApplyDropboxButtonState(dropboxButton);

        // The text color is `#136F38` when Dropbox reports connected and `#B42318` otherwise. The
        // same pair is reused every time the status is re-read below.
        var dropboxStatusLabel = new Label
        {
            Text = DropboxStatusText(),
            FontSize = 12,
            FontAttributes = FontAttributes.Bold,
            TextColor = IsDropboxConnectedForUi() ? MauiGraphics.Color.FromArgb("#136F38") : MauiGraphics.Color.FromArgb("#B42318"),
            HorizontalTextAlignment = TextAlignment.Center
        };

        // Declared as null before the connect handler so that handler can reference it. The `!` in
        // that handler relies on the assignment below, which happens before the page is pushed and
        // so before any tap.
        Button? disconnectDropboxButton = null;

        // After a connect attempt, the button, label and disconnect visibility are re-read from
        // the live state. On failure the label is forced to `#B42318` whatever the state reads,
        // and the disconnect button's visibility is left unchanged.
        dropboxButton.Clicked += async (_, _) =>
        {
            try
            {
                await ConfigureDropboxSyncAsync();
                ApplyDropboxButtonState(dropboxButton);
                dropboxStatusLabel.Text = DropboxStatusText();
                dropboxStatusLabel.TextColor = IsDropboxConnectedForUi() ? MauiGraphics.Color.FromArgb("#136F38") : MauiGraphics.Color.FromArgb("#B42318");
                disconnectDropboxButton!.IsVisible = IsDropboxConnectedForUi();
            }
            catch (Exception error)
            {
                ApplyDropboxButtonState(dropboxButton);
                dropboxStatusLabel.Text = DropboxStatusText();
                dropboxStatusLabel.TextColor = MauiGraphics.Color.FromArgb("#B42318");
                await ShowErrorAsync(error);
            }
        };

        disconnectDropboxButton = new Button
        {
            Text = DisconnectDropboxButtonText(),
            CornerRadius = 6,
            BackgroundColor = MauiGraphics.Color.FromArgb("#FFF1F3"),
            TextColor = MauiGraphics.Color.FromArgb("#B42318"),
            BorderColor = MauiGraphics.Color.FromArgb("#FDA29B"),
            BorderWidth = 1,
            IsVisible = IsDropboxConnectedForUi()
        };

        // On success, the same three updates run as after a connect. On failure, only the error is
        // shown and the controls keep their previous state.
        disconnectDropboxButton.Clicked += async (_, _) =>
        {
            try
            {
                await DisconnectDropboxAsync();
                ApplyDropboxButtonState(dropboxButton);
                dropboxStatusLabel.Text = DropboxStatusText();
                dropboxStatusLabel.TextColor = IsDropboxConnectedForUi() ? MauiGraphics.Color.FromArgb("#136F38") : MauiGraphics.Color.FromArgb("#B42318");
                disconnectDropboxButton.IsVisible = IsDropboxConnectedForUi();
            }
            catch (Exception error)
            {
                await ShowErrorAsync(error);
            }
        };

        var googleDriveButton = new Button
        {
            Text = GoogleDriveButtonText(),
            CornerRadius = 6,
            BorderWidth = 1
        };
        // As with Dropbox, the button gets its colors only from `ApplyGoogleDriveButtonState`.
        ApplyGoogleDriveButtonState(googleDriveButton);

        var googleDriveStatusLabel = new Label
        {
            Text = GoogleDriveStatusText(),
            FontSize = 12,
            FontAttributes = FontAttributes.Bold,
            TextColor = IsGoogleDriveConnectedForUi() ? MauiGraphics.Color.FromArgb("#136F38") : MauiGraphics.Color.FromArgb("#B42318"),
            HorizontalTextAlignment = TextAlignment.Center
        };

        Button? disconnectGoogleDriveButton = null;

        // Mirrors the Dropbox connect handler. The failure path forces the label to `#B42318`, and
        // in this handler the disconnect button's visibility depends only on the connection state.
        googleDriveButton.Clicked += async (_, _) =>
        {
            try
            {
                await ConfigureGoogleDriveSyncAsync();
                ApplyGoogleDriveButtonState(googleDriveButton);
                googleDriveStatusLabel.Text = GoogleDriveStatusText();
                googleDriveStatusLabel.TextColor = IsGoogleDriveConnectedForUi() ? MauiGraphics.Color.FromArgb("#136F38") : MauiGraphics.Color.FromArgb("#B42318");
                disconnectGoogleDriveButton!.IsVisible = IsGoogleDriveConnectedForUi();
            }
            catch (Exception error)
            {
                ApplyGoogleDriveButtonState(googleDriveButton);
                googleDriveStatusLabel.Text = GoogleDriveStatusText();
                googleDriveStatusLabel.TextColor = MauiGraphics.Color.FromArgb("#B42318");
                await ShowErrorAsync(error);
            }
        };

        disconnectGoogleDriveButton = new Button
        {
            Text = DisconnectGoogleDriveButtonText(),
            CornerRadius = 6,
            BackgroundColor = MauiGraphics.Color.FromArgb("#FFF1F3"),
            TextColor = MauiGraphics.Color.FromArgb("#B42318"),
            BorderColor = MauiGraphics.Color.FromArgb("#FDA29B"),
            BorderWidth = 1,
            IsVisible = IsGoogleDriveConnectedForUi()
        };
        // Mirrors the Dropbox disconnect handler: state is re-read after success, and on failure
        // only the error is shown.
        disconnectGoogleDriveButton.Clicked += async (_, _) =>
        {
            try
            {
                await DisconnectGoogleDriveAsync();
                ApplyGoogleDriveButtonState(googleDriveButton);
                googleDriveStatusLabel.Text = GoogleDriveStatusText();
                googleDriveStatusLabel.TextColor = IsGoogleDriveConnectedForUi() ? MauiGraphics.Color.FromArgb("#136F38") : MauiGraphics.Color.FromArgb("#B42318");
                disconnectGoogleDriveButton.IsVisible = IsGoogleDriveConnectedForUi();
            }
            catch (Exception error)
            {
                await ShowErrorAsync(error);
            }
        };

        var statusButton = new Button
        {
            Text = "Sync status",
            CornerRadius = 6,
            BackgroundColor = MauiGraphics.Color.FromArgb("#F8FAFC"),
            TextColor = MauiGraphics.Color.FromArgb("#182230"),
            BorderColor = MauiGraphics.Color.FromArgb("#C9D3E1"),
            BorderWidth = 1
        };
        // These two handlers route an exception from the dashboard or diagnostics page to
        // `ShowErrorAsync`, and disable their button while the modal closes.
        statusButton.Clicked += async (_, _) =>
        {
            statusButton.IsEnabled = false;
            try
            {
                await Navigation.PopModalAsync();
                await OpenSyncDashboardAsync();
            }
            catch (Exception error)
            {
                await ShowErrorAsync(error);
            }
            finally
            {
                statusButton.IsEnabled = true;
            }
        };

        var diagnosticsButton = new Button
        {
            Text = "Diagnostics",
            CornerRadius = 6,
            BackgroundColor = MauiGraphics.Color.FromArgb("#F8FAFC"),
            TextColor = MauiGraphics.Color.FromArgb("#182230"),
            BorderColor = MauiGraphics.Color.FromArgb("#C9D3E1"),
            BorderWidth = 1
        };
        diagnosticsButton.Clicked += async (_, _) =>
        {
            diagnosticsButton.IsEnabled = false;
            try
            {
                await Navigation.PopModalAsync();
                await OpenDiagnosticsAsync();
            }
            catch (Exception error)
            {
                await ShowErrorAsync(error);
            }
            finally
            {
                diagnosticsButton.IsEnabled = true;
            }
        };

        // The colors follow `KioskModeEnabled`: `#136F38` fill with white text when on, a light
        // fill with dark text when off.
        var kioskButton = new Button
        {
            Text = _appSettings.KioskModeEnabled ? "Kiosk mode: On" : "Kiosk mode: Off",
            CornerRadius = 6,
            BackgroundColor = _appSettings.KioskModeEnabled ? MauiGraphics.Color.FromArgb("#136F38") : MauiGraphics.Color.FromArgb("#F8FAFC"),
            TextColor = _appSettings.KioskModeEnabled ? MauiGraphics.Colors.White : MauiGraphics.Color.FromArgb("#182230"),
            BorderColor = _appSettings.KioskModeEnabled ? MauiGraphics.Color.FromArgb("#136F38") : MauiGraphics.Color.FromArgb("#C9D3E1"),
            BorderWidth = 1
        };
        // No try/catch here. `refreshSettingsLabels` rebuilds the localized On/Off text, while the
        // three colors are reapplied inline from the new setting.
        kioskButton.Clicked += async (_, _) =>
        {
            await ToggleKioskModeAsync();
            refreshSettingsLabels?.Invoke();
            kioskButton.BackgroundColor = _appSettings.KioskModeEnabled ? MauiGraphics.Color.FromArgb("#136F38") : MauiGraphics.Color.FromArgb("#F8FAFC");
            kioskButton.TextColor = _appSettings.KioskModeEnabled ? MauiGraphics.Colors.White : MauiGraphics.Color.FromArgb("#182230");
            kioskButton.BorderColor = _appSettings.KioskModeEnabled ? MauiGraphics.Color.FromArgb("#136F38") : MauiGraphics.Color.FromArgb("#C9D3E1");
        };

        var lightModeButton = new Button
        {
            Text = LightModeButtonText(),
            CornerRadius = 6,
            BorderWidth = 1
        };
        var darkModeButton = new Button
        {
            Text = DarkModeButtonText(),
            CornerRadius = 6,
            BorderWidth = 1
        };
        // Opposite flags are passed so that exactly one of the two buttons is highlighted as
        // active.
        ApplyAppearanceButtonState(lightModeButton, _appSettings.LightModeEnabled);
        ApplyAppearanceButtonState(darkModeButton, !_appSettings.LightModeEnabled);
        // After the mode is saved, the highlight moves to the pressed button. The dark handler
        // does the reverse.
        lightModeButton.Clicked += async (_, _) =>
        {
            await SetAppearanceModeAsync(true);
            ApplyAppearanceButtonState(lightModeButton, true);
            ApplyAppearanceButtonState(darkModeButton, false);
        };
        darkModeButton.Clicked += async (_, _) =>
        {
            await SetAppearanceModeAsync(false);
            ApplyAppearanceButtonState(lightModeButton, false);
            ApplyAppearanceButtonState(darkModeButton, true);
        };

        var updateButton = new Button
        {
            Text = CreateSettingsPageText().CheckUpdates,
            AutomationId = "MobileCheckUpdatesButton",
            CornerRadius = 6,
            BackgroundColor = MauiGraphics.Color.FromArgb("#0F5E8C"),
            TextColor = MauiGraphics.Colors.White
        };
        // The modal is closed before the update check starts. There is no try/catch, so this
        // handler does not route a failure to `ShowErrorAsync`.
        updateButton.Clicked += async (_, _) =>
        {
            await Navigation.PopModalAsync();
            await CheckForUpdatesAsync(automatic: true);
        };

        // The label is looked up by its English key, with the enum name of `_language` as the
        // language argument.
        var updateSourceButton = new Button
        {
            Text = CustomerUiText.Get("Update source", _language.ToString()),
            AutomationId = "MobileUpdateSourceButton",
            CornerRadius = 6,
            BackgroundColor = palette.Panel,
            TextColor = palette.Text,
            BorderColor = palette.Border,
            BorderWidth = 1
        };
        // Runs inside the open modal and disables its button until the configuration finishes or
        // fails.
        updateSourceButton.Clicked += async (_, _) =>
        {
            updateSourceButton.IsEnabled = false;
            try
            {
                await ConfigureUpdateSourceAsync();
            }
            catch (Exception error)
            {
                await ShowErrorAsync(error);
            }
            finally
            {
                updateSourceButton.IsEnabled = true;
            }
        };

        // There are two back buttons: this one sits in the fixed header and the other sits at the
        // end of the scroll list. Both only pop the modal, and their handlers are attached just
        // before the push.
        var closeButton = new Button
        {
            Text = BackToSectorsText(),
            AutomationId = "MobileSettingsBackButton",
            CornerRadius = 6,
            BackgroundColor = MauiGraphics.Color.FromArgb("#E9EEF5"),
            TextColor = MauiGraphics.Color.FromArgb("#182230")
        };
        var bottomCloseButton = new Button
        {
            Text = BackToSectorsText(),
            AutomationId = "MobileSettingsBottomBackButton",
            CornerRadius = 6,
            BackgroundColor = MauiGraphics.Color.FromArgb("#E9EEF5"),
            TextColor = MauiGraphics.Color.FromArgb("#182230")
        };
        // Column 0 is sized to the back button and column 1 takes the remaining width for the
        // title. A third, auto-sized column is added later for the version label.
        var head = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } },
            ColumnSpacing = 10,
            VerticalOptions = LayoutOptions.Center
        };
        head.Children.Add(closeButton);
        // Word wrapping lets a long translated title grow taller instead of pushing the version
        // column off screen.
        var titleLabel = new Label
        {
            Text = SettingsButtonText(),
            FontSize = 22,
            FontAttributes = FontAttributes.Bold,
            TextColor = palette.Text,
            VerticalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.WordWrap
        };
        head.Children.Add(titleLabel);
        Grid.SetColumn(titleLabel, 1);

        // The third column is added after construction. `Grid.SetColumn(versionLabel, 2)` depends
        // on this column existing.
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var versionLabel = new Label
        {
            Text = AppVersionDisplay.ShortLabel,
            AutomationId = "MobileAppVersionLabel",
            FontSize = 12,
            TextColor = palette.Muted,
            VerticalTextAlignment = TextAlignment.Center
        };
        head.Children.Add(versionLabel);
        Grid.SetColumn(versionLabel, 2);

        var settingsLanguageLabel = new Label { Text = Texts.Language, FontSize = 12, TextColor = palette.Muted };
        // The order of the children is the on-screen order. Each disconnect button and status
        // label sits right after its provider's connect button.
        var settingsContent = new VerticalStackLayout
        {
            Spacing = 12,
            Children =
            {
                settingsLanguageLabel,
                picker,
                syncButton,
                guidedPairingButton,
                scanButton,
                manualButton,
                pairCodeButton,
                connectionRepairButton,
                cloudButton,
                googleDriveButton,
                disconnectGoogleDriveButton,
                googleDriveStatusLabel,
                dropboxButton,
                disconnectDropboxButton,
                dropboxStatusLabel,
                statusButton,
                diagnosticsButton,
                kioskButton,
                lightModeButton,
                darkModeButton,
                updateSourceButton,
                updateButton,
                bottomCloseButton
            }
        };
        var settingsPanel = new Border
        {
            Padding = 16,
            BackgroundColor = palette.Panel,
            Stroke = palette.Border,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
            VerticalOptions = LayoutOptions.Fill,
            HorizontalOptions = LayoutOptions.Fill,
            Content = settingsContent
        };
        // Row 0 sizes itself to the header and row 1 takes the remaining height. The header
        // therefore stays fixed while only the settings panel scrolls.
        var layoutRoot = new Grid
        {
            RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Star } },
            RowSpacing = 0
        };
        head.Margin = new Thickness(24, 12);
        layoutRoot.Children.Add(head);
        var settingsScroll = new ScrollView
        {
            Content = settingsPanel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Always,
            AutomationId = "MobileSettingsScroll"
        };
        layoutRoot.Children.Add(settingsScroll);
        Grid.SetRow(settingsScroll, 1);
        // `closeButton` is appended because it lives in the header, not in `settingsContent`. The
        // picker and labels are not buttons, so they are left out. Each button gets a minimum
        // 44-unit height and a screen-reader description equal to its current text.
        foreach (var button in settingsContent.Children.OfType<Button>().Append(closeButton))
        {
            button.MinimumHeightRequest = 44;
            button.Padding = new Thickness(12, 8);
            SemanticProperties.SetDescription(button, button.Text);
        }

        var page = new ContentPage
        {
            Title = SettingsButtonText(),
            BackgroundColor = palette.Page,
            Content = layoutRoot
        };
        // Layout is reapplied whenever the page is resized, for example on rotation. It is also
        // applied once directly after the push.
        page.SizeChanged += (_, _) => ApplyMobileSettingsLayout(page, settingsPanel);
        refreshSettingsLabels = () =>
        {
            // Chained assignments give the window title and the header label the same text, and
            // both back buttons the same text.
            page.Title = titleLabel.Text = SettingsButtonText();
            settingsLanguageLabel.Text = Texts.Language;
            closeButton.Text = bottomCloseButton.Text = BackToSectorsText();
            syncButton.Text = Texts.SyncButton;
            guidedPairingButton.Text = SafeText("Connect to PC", "Mit PC verbinden", "Kapcsolódás a PC-hez");
            scanButton.Text = ScanQrButtonText();
            manualButton.Text = ManualLanButtonText();
            pairCodeButton.Text = SafeText("Pair using code", "Mit Code koppeln", "Párosítás kóddal");
            // As at construction, this reads `LanguagePicker.SelectedIndex` rather than the local
            // picker's index.
            connectionRepairButton.Text = ConnectionRepairText.Title(LanguagePicker.SelectedIndex);
            cloudButton.Text = CloudSyncButtonText();
            dropboxButton.Text = DropboxButtonText();
            // The provider button states are reapplied because this closure also runs after a
            // kiosk toggle, and connection state may have changed since the page was built.
            ApplyDropboxButtonState(dropboxButton);
            dropboxStatusLabel.Text = DropboxStatusText();
            dropboxStatusLabel.TextColor = IsDropboxConnectedForUi() ? MauiGraphics.Color.FromArgb("#136F38") : MauiGraphics.Color.FromArgb("#B42318");
            disconnectDropboxButton!.Text = DisconnectDropboxButtonText();
            googleDriveButton.Text = GoogleDriveButtonText();
            ApplyGoogleDriveButtonState(googleDriveButton);
            googleDriveStatusLabel.Text = GoogleDriveStatusText();
            googleDriveStatusLabel.TextColor = IsGoogleDriveConnectedForUi() ? MauiGraphics.Color.FromArgb("#136F38") : MauiGraphics.Color.FromArgb("#B42318");
            disconnectGoogleDriveButton!.Text = DisconnectGoogleDriveButtonText();
            // Unlike the connect and disconnect handlers, this check also requires
            // `_lanSync.IsHub`.
            disconnectGoogleDriveButton.IsVisible = _lanSync.IsHub && IsGoogleDriveConnectedForUi();
            diagnosticsButton.Text = NavDiagnosticsText();
            // The languages without an explicit case fall through to the English text.
            statusButton.Text = _language switch { AppLanguage.German => "Sync-Status", AppLanguage.Hungarian => "Szinkronizálás állapota", _ => "Sync status" };
            kioskButton.Text = _language switch { AppLanguage.German => "Kioskmodus: " + (_appSettings.KioskModeEnabled ? "Ein" : "Aus"), AppLanguage.Hungarian => "Kioszk mód: " + (_appSettings.KioskModeEnabled ? "Be" : "Ki"), _ => "Kiosk mode: " + (_appSettings.KioskModeEnabled ? "On" : "Off") };
            lightModeButton.Text = LightModeButtonText();
            darkModeButton.Text = DarkModeButtonText();
            updateButton.Text = CreateSettingsPageText().CheckUpdates;
            updateSourceButton.Text = CustomerUiText.Get("Update source", _language.ToString());
            // Descriptions are set again because the loop at construction captured the old texts.
            // Without this step, screen readers would announce the previous language.
            foreach (var button in settingsContent.Children.OfType<Button>().Append(closeButton))
                SemanticProperties.SetDescription(button, button.Text);
        };
        // Runs once before the page is shown. This replaces the hard-coded English texts ("Sync
        // status", "Diagnostics", the kiosk label) with the current language. It also sets the
        // Google Drive disconnect button's visibility from the hub role and connection state.
        refreshSettingsLabels();
        // Visibility is set after the refresh. The cloud button, the Dropbox button and the
        // Dropbox status label are shown only when `WorkingCloudSyncEnabled` is set. The Google
        // Drive connect button is shown only on the hub.
        cloudButton.IsVisible = WorkingCloudSyncEnabled;
        dropboxButton.IsVisible = WorkingCloudSyncEnabled;
        dropboxStatusLabel.IsVisible = WorkingCloudSyncEnabled;
        googleDriveButton.IsVisible = _lanSync.IsHub;
        // Matches the rule in the `refreshSettingsLabels()` call above: the button requires this
        // device to be the hub, so it stays hidden on non-hub devices even when Drive reports connected.
        disconnectGoogleDriveButton!.IsVisible = _lanSync.IsHub && IsGoogleDriveConnectedForUi();
        // Both back buttons simply pop the modal and do nothing else.
        closeButton.Clicked += async (_, _) => await Navigation.PopModalAsync();
        bottomCloseButton.Clicked += async (_, _) => await Navigation.PopModalAsync();
        // Layout is applied after the push completes, and `SizeChanged` keeps it current
        // afterwards.
        await Navigation.PushModalAsync(page);
        ApplyMobileSettingsLayout(page, settingsPanel);
        // This call is not awaited, so the method returns without waiting for it. It receives the
        // provider controls so it can update them itself.
        RefreshMobileCloudStatusAsync(dropboxButton, dropboxStatusLabel, googleDriveButton, googleDriveStatusLabel);
    }
}
