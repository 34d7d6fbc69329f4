/*
 * Holds the settings page's fixed palette, the light-to-dark color and icon mapping, and small
 * helper objects that keep state for button callbacks and event handlers. SettingsActions stores
 * the delegates, texts and labels for each setting, and its action methods run each delegate
 * through the page's RunSettingsActionAsync with a label. NavigationLinks and ThemeRow reach the
 * page through a SettingsActions instance. Every object's fields must be filled before its methods
 * run, because they are dereferenced with null-forgiving operators. ThemeRow recolors its buttons
 * and reapplies interface colors only after the theme action reports success.
 */
using System.Runtime.CompilerServices;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using LANBEVIA.App.Services;

namespace LANBEVIA.App;

public sealed partial class SettingsPage : ContentPage
{
    /// <summary>
    /// Fixed light palette. TextColor is also used by ThemeRow for the text of whichever theme
    /// button is not selected.
    /// </summary>
    private static readonly Color PageBackground = Color.FromArgb("#EEF3F8");
    private static readonly Color PanelBackground = Color.FromArgb("#FFFFFF");
    private static readonly Color SoftPanelBackground = Color.FromArgb("#F7F9FC");
    private static readonly Color BorderColor = Color.FromArgb("#CCD7E5");
    private static readonly Color TextColor = Color.FromArgb("#0B1220");
    private static readonly Color MutedTextColor = Color.FromArgb("#5F6B7A");
    private static readonly Color InterfaceText = Color.FromArgb("#405E74");
    private static readonly Color InterfaceMuted = Color.FromArgb("#72808B");

    /// <summary>
    /// Keeps an InterfaceColors entry per view in a ConditionalWeakTable, so an entry does not keep
    /// its view alive.
    /// </summary>
    private static readonly ConditionalWeakTable<View, InterfaceColors> OriginalInterfaceColors = [];
    /// <summary>
    /// Maps interface colors to their dark-mode replacements. Several keys share one replacement,
    /// so dark mode cannot be turned back into the exact light color from this table alone.
    /// </summary>
    private static readonly IReadOnlyDictionary<Color, Color> InterfaceDarkColors = new Dictionary<Color, Color>
    {
        [Colors.White] = Color.FromArgb("#243141"),
        [Color.FromArgb("#F2F5F9")] = Color.FromArgb("#202B39"),
        [Color.FromArgb("#F4F6FA")] = Color.FromArgb("#202B39"),
        [Color.FromArgb("#EEF3F8")] = Color.FromArgb("#202B39"),
        [Color.FromArgb("#F5F7FA")] = Color.FromArgb("#1B2634"),
        [Color.FromArgb("#F7F9FC")] = Color.FromArgb("#1B2634"),
        [Color.FromArgb("#405E74")] = Color.FromArgb("#E6EDF5"),
        [Color.FromArgb("#0B1220")] = Color.FromArgb("#E6EDF5"),
        [Color.FromArgb("#213B5B")] = Color.FromArgb("#E6EDF5"),
        [Color.FromArgb("#182230")] = Color.FromArgb("#E6EDF5"),
        [Color.FromArgb("#72808B")] = Color.FromArgb("#B4C2D1"),
        [Color.FromArgb("#5F6B7A")] = Color.FromArgb("#B4C2D1"),
        [Color.FromArgb("#E3E7ED")] = Color.FromArgb("#40536A"),
        [Color.FromArgb("#DCE4EF")] = Color.FromArgb("#40536A"),
        [Color.FromArgb("#CCD7E5")] = Color.FromArgb("#40536A"),
        [Color.FromArgb("#C9D3E1")] = Color.FromArgb("#40536A"),
        [Color.FromArgb("#E0EAFA")] = Color.FromArgb("#304D70")
    };

    /// <summary>
    /// In light mode, or for a null color, the input comes back unchanged. Otherwise a color found
    /// among the dictionary keys is swapped for its replacement, and any other color is passed
    /// through as it is.
    /// </summary>
    private static Color TransformInterfaceColor(Color? color, bool light)
    {
        return light || color is null
            ? color!
            : InterfaceDarkColors.TryGetValue(color, out var replacement)
                ? replacement
                : color;
    }

    /// <summary>
    /// Switches icon file names by suffix. For example, "icon_normal.png" with light false becomes
    /// "icon_white.png", and light true turns it back. A path with neither suffix is returned
    /// unchanged.
    /// </summary>
    private static string TransformAssetPath(string path, bool light)
    {
        return light
            ? path.Replace("_white.png", "_normal.png", StringComparison.Ordinal)
            : path.Replace("_normal.png", "_white.png", StringComparison.Ordinal);
    }

    /// <summary>
    /// Holds the four colors of a view, as stored per view in OriginalInterfaceColors.
    /// </summary>
    private sealed record InterfaceColors(Color Background, Color Text, Color Border, Color Line);

    /// <summary>
    /// Callback bag for the settings UI. Page must be set before any method is called, and each
    /// method labels its action for RunSettingsActionAsync.
    /// </summary>
    private sealed class SettingsActions
    {
        public SettingsPage? Page;
        /// <summary>
        /// 1 gives German labels and 2 gives Hungarian ones in the device rename and department
        /// methods. Any other value falls back to English.
        /// </summary>
        public int languageIndex;
        public Func<string, Task> renameDevice;
        public Func<string, Task> deviceDepartments;
        public SettingsPageText? text;
        public string dropboxText;
        public Func<Task> configureDropbox;
        public string googleDriveText;
        public Func<Task> configureGoogleDrive;
        public Func<Task> configureOutput;
        public Func<string?>? readOutputFolder;
        public Func<Task> openPageSignatureSetup;
        public Func<Task> configureOperatorNames;
        public Func<Task> configureDailyDeadline;
        public Func<string, Task> approveDevice;
        public Func<string, Task> removeDevice;
        public Func<Task> setLightMode;
        public Func<Task> setDarkMode;
        public Func<string, Task>? saveCompanyName;
        public Func<Task> toggleTrayReceiver;
        public bool isLightMode;

        /// <summary>
        /// The button caption also serves as the action label, so the click runs the action through
        /// RunSettingsActionAsync under that caption.
        /// </summary>
        public Button Button(string buttonText, Func<Task> action, bool primary = false) =>
            CreateButton(buttonText, () => Page!.RunSettingsActionAsync(buttonText, action), primary);

        public Task RenameDeviceAsync(string deviceId) =>
            Page!.RunSettingsActionAsync(languageIndex == 1 ? "Gerät umbenennen" : languageIndex == 2 ? "Eszköz átnevezése" : "Rename device", () => renameDevice(deviceId));

        public Task ManageDeviceDepartmentsAsync(string deviceId) =>
            Page!.RunSettingsActionAsync(languageIndex == 1 ? "Geräteabteilungen" : languageIndex == 2 ? "Eszköz részlegei" : "Device departments", () => deviceDepartments(deviceId));

        public Task ConfigureDropboxAsync() => Page!.RunSettingsActionAsync(dropboxText, configureDropbox);

        public Task ConfigureGoogleDriveAsync() => Page!.RunSettingsActionAsync(googleDriveText, configureGoogleDrive);

        /// <summary>
        /// Language is inferred from text.SettingsMode rather than languageIndex. Only an exact
        /// "Einstellungen" selects German, and a value starting with "Be" in any case selects
        /// Hungarian. For example, "Settings" yields the English string.
        /// </summary>
        public string L(string english, string german, string hungarian)
        {
            var mode = text!.SettingsMode;
            return mode == "Einstellungen" ? german : mode.StartsWith("Be", StringComparison.OrdinalIgnoreCase) ? hungarian : english;
        }

        public Task ConfigurePageSignatureAsync() => Page!.RunSettingsActionAsync(text!.PageSignatureSetup, openPageSignatureSetup);

        public Task ConfigureOperatorNamesAsync() => Page!.RunSettingsActionAsync(text!.OperatorNames, configureOperatorNames);

        public Task ConfigureOverdueHourAsync() => Page!.RunSettingsActionAsync(text!.OverdueHour, configureDailyDeadline);

        public Task ApproveDeviceAsync(string deviceId) => Page!.RunSettingsActionAsync(text!.Allow, () => approveDevice(deviceId));

        public Task RemoveDeviceAsync(string deviceId) => Page!.RunSettingsActionAsync(text!.Remove, () => removeDevice(deviceId));

        /// <summary>
        /// Returns false without running anything when no save delegate is set. Otherwise it
        /// returns the result that RunSettingsActionAsync reports.
        /// </summary>
        public async Task<bool> SaveCompanyNameRequestedAsync(string name)
        {
            return saveCompanyName is not null && await Page!.RunSettingsActionAsync(L("Company name", "Firmenname", "Cégnév"), () => saveCompanyName(name));
        }

        public Task<bool> ToggleTrayReceiverRequestedAsync() => Page!.RunSettingsActionAsync(L("LAN receiver", "LAN-Empfänger", "LAN-fogadó"), toggleTrayReceiver);

        public Task ConfigureOperatorNamesButtonAsync() =>
            Page!.RunSettingsActionAsync(text!.OperatorNames, configureOperatorNames);

        public Task ConfigureOverdueHourButtonAsync() =>
            Page!.RunSettingsActionAsync(text!.OverdueHour, configureDailyDeadline);

        public Task ConfigurePageSignatureButtonAsync() =>
            Page!.RunSettingsActionAsync(text!.PageSignatureSetup, openPageSignatureSetup);

        /// <summary>
        /// Chooses the opposite of isLightMode, so true runs setDarkMode. The flag is not changed
        /// here, so it must be updated elsewhere before toggling again.
        /// </summary>
        public Task ToggleThemeAsync() =>
            Page!.RunSettingsActionAsync(text!.Appearance, isLightMode ? setDarkMode : setLightMode);

        public Task ApproveDeviceButtonAsync(string deviceId) =>
            Page!.RunSettingsActionAsync(text!.Allow, () => approveDevice(deviceId));

        public Task RemoveDeviceButtonAsync(string deviceId) =>
            Page!.RunSettingsActionAsync(text!.Remove, () => removeDevice(deviceId));
    }

    private sealed class NavigationLinks
    {
        public ScrollView? scroll;
        public View? storage;
        public View? operations;
        public View? admin;
        public View? devicesSection;
        public bool desktop;
        public SettingsActions? actions;

        /// <summary>
        /// On mobile this builds a tile showing the On or Off text. On desktop it builds a toggle
        /// row instead. Both run the action under the row label.
        /// </summary>
        public View OptionRow(string label, bool enabled, Func<Task> action, string id)
        {
            return !desktop
                ? CreateOptionTile(label, enabled ? actions!.text!.On : actions!.text!.Off, () => actions.Page!.RunSettingsActionAsync(label, action), id, enabled, false)
                : CreateDesktopToggleRow(label, enabled, () => actions!.Page!.RunSettingsActionAsync(label, action), id);
        }

        /// <summary>
        /// The section methods wrap the matching plain scroll method in RunSettingsActionAsync,
        /// labelled with the section title.
        /// </summary>
        public Task OpenStorageSectionAsync() => actions!.Page!.RunSettingsActionAsync(actions.text!.StorageAndSyncTitle, OpenStorageAsync);

        /// <summary>
        /// Scrolls without animation until the section's start reaches the top. It needs scroll and
        /// the target view to be set.
        /// </summary>
        public Task OpenStorageAsync() => scroll!.ScrollToAsync(storage!, ScrollToPosition.Start, false);

        public Task OpenOperationsSectionAsync() => actions!.Page!.RunSettingsActionAsync(actions.text!.OperationsTitle, OpenOperationsAsync);

        public Task OpenOperationsAsync() => scroll!.ScrollToAsync(operations!, ScrollToPosition.Start, false);

        public Task OpenAdminSectionAsync() => actions!.Page!.RunSettingsActionAsync(actions.text!.AdminTitle, OpenAdminAsync);

        public Task OpenAdminAsync() => scroll!.ScrollToAsync(admin!, ScrollToPosition.Start, false);

        public Task OpenApprovedTabletsSectionAsync() => actions!.Page!.RunSettingsActionAsync(actions.text!.ApprovedTabletsTitle, OpenApprovedTabletsAsync);

        public Task OpenApprovedTabletsAsync() => scroll!.ScrollToAsync(devicesSection!, ScrollToPosition.Start, false);
    }

    private sealed class ThemeRow
    {
        public Label? outputPath;
        public Button? lightButton;
        public Button? darkButton;
        public bool currentTheme;
        public NavigationLinks? links;

        /// <summary>
        /// Waits for the output configuration to finish, then reads the folder back. The label
        /// becomes empty when no reader is set or the reader returns null.
        /// </summary>
        public async Task ConfigureOutputAndRefreshAsync()
        {
            await links!.actions!.configureOutput();
            outputPath!.Text = links!.actions!.readOutputFolder?.Invoke() ?? "";
        }

        /// <summary>
        /// The buttons, currentTheme and page colors change only when RunSettingsActionAsync
        /// returns true, so a failed action leaves the displayed theme unchanged. The selected
        /// button gets the accent background and white text.
        /// </summary>
        public async Task SelectThemeAsync(bool light)
        {
            if (await links!.actions!.Page!.RunSettingsActionAsync(links.actions.text!.Appearance, light ? links.actions.setLightMode : links.actions.setDarkMode))
            {
                lightButton!.BackgroundColor = light ? Color.FromArgb("#116A9B") : Colors.White;
                darkButton!.BackgroundColor = light ? Colors.White : Color.FromArgb("#116A9B");
                lightButton.TextColor = light ? Colors.White : TextColor;
                darkButton.TextColor = light ? TextColor : Colors.White;
                currentTheme = light;
                // Records the choice on the page before repainting its Content with
                // ApplyInterfaceTheme.
                links.actions.Page!._interfaceIsLight = light;
                ApplyInterfaceTheme(links.actions.Page.Content, light);
            }
        }

        /// <summary>
        /// Async void event handler that simply awaits the shared selection logic with light set to
        /// true.
        /// </summary>
        public async void LightButtonClicked(object? sender, EventArgs e)
        {
            await SelectThemeAsync(true);
        }

        public async void DarkButtonClicked(object? sender, EventArgs e)
        {
            await SelectThemeAsync(false);
        }

        public bool IsLightTheme() => currentTheme;
    }

    private sealed partial class TappableRow
    {
        public Button? button;
        public Grid? row;

        /// <summary>
        /// Forwards a tap on the row as a click of its button, but only while that button is
        /// enabled, so disabled rows ignore taps.
        /// </summary>
        public void RowTapped(object? sender, TappedEventArgs e)
        {
            if (button!.IsEnabled)
            {
                button.SendClicked();
            }
        }

        public void RowPointerEntered(object? sender, PointerEventArgs e)
        {
            // Builds a new AppSettingsService on each hover to read LightModeEnabled and pick the
            // hover background. It does not read the page's _interfaceIsLight.
            row!.BackgroundColor = new AppSettingsService().LightModeEnabled ? Color.FromArgb("#F2F5F9") : Color.FromArgb("#304D70");
        }
    }
}
