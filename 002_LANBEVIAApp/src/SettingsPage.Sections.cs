/*
 * Builds the settings page's pieces: titled sections, button and option grids, option tiles,
 * pairing detail rows and cloud account rows. Most builders branch on DeviceInfo.Platform. On
 * WinUI they yield flat rows through CreateDesktopActionRow and an unbordered stack. Elsewhere
 * they place items in equal-width star grids inside a rounded Border. Grids and option lists are
 * passed to CreateSection, which puts a title label above them. Localized strings are chosen from
 * text.SettingsMode or from _interfaceLanguage.
 */
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Dispatching;
using LANBEVIA.App.Services;

namespace LANBEVIA.App;

public sealed partial class SettingsPage : ContentPage
{
    internal static Border CreatePairingDetailRow(string label, string value, string? copyText = null, Func<string, Task>? copyValue = null)
    {
        var content = new VerticalStackLayout
        {
            Spacing = 6,
            Children =
        {
            new Label { Text = label, FontSize = 12, TextColor = MutedTextColor, VerticalTextAlignment = TextAlignment.Center },
            new Label { Text = value, FontSize = 13, FontAttributes = FontAttributes.Bold, TextColor = TextColor, LineBreakMode = LineBreakMode.CharacterWrap, VerticalTextAlignment = TextAlignment.Center }
        }
        };
        // The copy button appears only when both copyText and copyValue are supplied and the value
        // is not the "-" placeholder; the callback receives the displayed value itself.
        if (copyText != null && copyValue != null && value != "-")
        {
            var copy = CreateButton(copyText, () => copyValue(value));
            // Every copy button made here gets this same automation id, whatever its label.
            copy.AutomationId = "CopyLanPairingCode";
            copy.HorizontalOptions = LayoutOptions.Start;
            content.Children.Add(copy);
        }
        return new Border
        {
            Padding = new Thickness(8, 6),
            BackgroundColor = SoftPanelBackground,
            Stroke = BorderColor,
            StrokeShape = new RoundRectangle
            {
                CornerRadius = 7
            },
            Content = content
        };
    }

    private static View CreateDeviceSection(IReadOnlyList<LanApprovedDevice> devices, SettingsPageText text, Func<string, Task> approveDevice, Func<string, Task> removeDevice, Func<Task> close, PairedDeviceListState state)
    {
        // Same section with no rename callback, so PairedDeviceListView receives null for
        // renameDevice and departments.
        return CreateDeviceSectionWithRename(devices, text, approveDevice, removeDevice, close, state, null);
    }

    private static View CreateDeviceSectionWithRename(IReadOnlyList<LanApprovedDevice> devices, SettingsPageText text, Func<string, Task> approveDevice, Func<string, Task> removeDevice, Func<Task> close, PairedDeviceListState state, Func<string, Task>? renameDevice, Func<string, Task>? departments = null)
    {
        // The exact string "Einstellungen" selects German, any mode starting with "Be"
        // (case-insensitive) selects Hungarian, and everything else falls back to English.
        // DiagnosticsText and SetupChecklistText use the same rule.
        var mode = text.SettingsMode == "Einstellungen" ? "German" : text.SettingsMode.StartsWith("Be", StringComparison.OrdinalIgnoreCase) ? "Hungarian" : "English";
        // A null state is replaced by a fresh PairedDeviceListState, so the list then keeps no
        // state shared with the caller.
        var content = new List<View> { new PairedDeviceListView(devices, text, mode, approveDevice, removeDevice, state ?? new PairedDeviceListState(), renameDevice, departments) };
        // The Close button is added only off WinUI.
        if (DeviceInfo.Platform != DevicePlatform.WinUI) content.Add(CreateButton(text.Close, close, true));
        return CreateSection(text.ApprovedTabletsTitle, content);
    }

    private View CreateActionSection(string title, params IReadOnlyList<Button> buttons)
    {
        // Hidden buttons are dropped first so the grid positions below leave no gaps for them.
        buttons = buttons.Where(button => button.IsVisible).ToArray();
        if (DeviceInfo.Platform == DevicePlatform.WinUI)
        {
            // On WinUI each button becomes a desktop row. The Google Drive row is titled with
            // _googleDriveStatusTitle, or "Google Drive" when that is empty, and the Dropbox row
            // is titled "Dropbox". Both show their desktop status view, while other buttons get no
            // title or detail.
            return CreateSection(title, buttons.Where(button => button.IsVisible).Select(button =>
                button == _googleDriveButton ? CreateDesktopActionRow(button, _googleDriveStatusTitle.Length == 0 ? "Google Drive" : _googleDriveStatusTitle, _desktopGoogleDriveStatus) :
                button == _dropboxButton ? CreateDesktopActionRow(button, "Dropbox", _desktopDropboxStatus) :
                CreateDesktopActionRow(button, null, null)));
        }

        var grid = new Grid
        {
            RowSpacing = 6,
            ColumnSpacing = 6,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
            }
        };
        // Three buttons per row: with five buttons, index 4 lands at row 4 / 3 = 1, column 4 % 3 =
        // 1. One Auto row is added per button, so rows past the last used one stay empty and take
        // no height.
        for (var index = 0; index < buttons.Count; index++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.Children.Add(buttons[index]);
            Grid.SetRow(buttons[index], index / 3);
            Grid.SetColumn(buttons[index], index % 3);
        }

        return CreateSection(title, [grid]);
    }

    private static View CreateOptionSection(string title, params IReadOnlyList<View> options)
    {
        if (DeviceInfo.Platform == DevicePlatform.WinUI) return CreateSection(title, options);
        var grid = new Grid { RowSpacing = 5, ColumnSpacing = 6, ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } } };
        // Same packing with four columns: index 6 goes to row 1, column 2.
        for (var index = 0; index < options.Count; index++) { grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); grid.Children.Add(options[index]); Grid.SetRow(options[index], index / 4); Grid.SetColumn(options[index], index % 4); }
        return CreateSection(title, [grid]);
    }

    private static View CreateOptionTile(string title, string value, Func<Task> action, string automationId, bool selected = false, bool primary = false)
    {
        // Primary wins over selected, which wins over the neutral gray; the tone colors text and
        // border only when primary or selected.
        var tone = primary ? Color.FromArgb("#0F5E8C") : selected ? Color.FromArgb("#136F38") : Color.FromArgb("#667085");
        // A blank automationId falls back to one derived from the title. Title and value share the
        // button text, split by a line break.
        var button = new Button { Text = title + "\n" + value, AutomationId = string.IsNullOrWhiteSpace(automationId) ? OptionAutomationId(title) : automationId, CornerRadius = 8, Padding = new Thickness(8, 5), MinimumHeightRequest = 56, FontSize = 11, FontAttributes = FontAttributes.Bold, BackgroundColor = primary || selected ? Color.FromArgb("#F0F9FF") : SoftPanelBackground, TextColor = primary || selected ? tone : TextColor, BorderColor = primary || selected ? tone : BorderColor, BorderWidth = primary || selected ? 2 : 1 };
        button.Clicked += async (_, _) => await action();
        // On WinUI the value becomes a separate wrapping detail label in a desktop row; elsewhere
        // the bare button is the tile.
        return DeviceInfo.Platform == DevicePlatform.WinUI ? CreateDesktopActionRow(button, title, new Label { Text = value, FontSize = 12, TextColor = MutedTextColor, LineBreakMode = LineBreakMode.WordWrap }) : button;
    }

    private static string OptionAutomationId(string title)
    {
        // Keeps only letters and digits, so "Auto sync" yields "SettingsOptionAutosync". A title
        // with none of them yields plain "SettingsOption".
        var normalized = new string(title.Where(char.IsLetterOrDigit).ToArray());
        return string.IsNullOrWhiteSpace(normalized) ? "SettingsOption" : $"SettingsOption{normalized}";
    }

    private static View CreateSection(string title, IEnumerable<View> children)
    {
        var body = new VerticalStackLayout
        {
            Spacing = 7,
            Children =
        {
            new Label { Text = title, FontSize = DeviceInfo.Platform == DevicePlatform.WinUI ? 20 : 14, FontAttributes = FontAttributes.Bold, TextColor = TextColor }
        }
        };
        foreach (var child in children)
        {
            body.Children.Add(child);
        }

        // WinUI sections drop the spacing, get padding and skip the Border, so the larger 20-point
        // title alone separates them.
        if (DeviceInfo.Platform == DevicePlatform.WinUI)
        {
            body.Spacing = 0;
            body.Padding = new Thickness(12, 8);
            return body;
        }

        return new Border
        {
            Padding = new Thickness(10),
            BackgroundColor = PanelBackground,
            Stroke = BorderColor,
            StrokeShape = new RoundRectangle
            {
                CornerRadius = 8
            },
            Content = body
        };
    }

    /// <summary>
    /// Primary buttons are filled blue with white text; the others are white with a gray-blue
    /// border.
    /// </summary>
    private static Button CreateButton(string text, Func<Task> action, bool primary = false)
    {
        var button = new Button
        {
            Text = text,
            CornerRadius = 6,
            Padding = new Thickness(9, 6),
            MinimumHeightRequest = 34,
            FontSize = 12,
            BackgroundColor = primary ? Color.FromArgb("#116A9B") : Colors.White,
            TextColor = primary ? Colors.White : Color.FromArgb("#182230"),
            BorderColor = primary ? Color.FromArgb("#116A9B") : Color.FromArgb("#C9D3E1"),
            BorderWidth = 1
        };
        button.Clicked += async (_, _) => await action();
        return button;
    }

    private static Button CreateThemeButton(string text, bool selected, Func<Task> action)
    {
        // Selected themes start as primary buttons and are then recolored green; unselected ones
        // keep the plain style.
        var button = CreateButton(text, action, selected);
        if (!selected) return button;
        button.BackgroundColor = Color.FromArgb("#136F38");
        button.BorderColor = Color.FromArgb("#136F38");
        button.TextColor = Colors.White;
        return button;
    }

    private static string DiagnosticsText(SettingsPageText text)
    {
        return text.SettingsMode switch { "Einstellungen" => "Diagnose", var value when value.StartsWith("Be", StringComparison.OrdinalIgnoreCase) => "Diagnosztika", _ => "Diagnostics" };
    }

    private static string SetupChecklistText(SettingsPageText text)
    {
        return text.SettingsMode switch { "Einstellungen" => "Ersteinrichtung", var value when value.StartsWith("Be", StringComparison.OrdinalIgnoreCase) => "Elso inditas", _ => "First-run checklist" };
    }

    private static Button CreateStatusButton(string text, string status, Func<Task> action, bool connected, bool syncing, bool needsRetry = false)
    {
        // Background and border share one status color, with white text, and the label reads "text
        // - status".
        var color = DropboxStatusColor(connected, syncing, needsRetry);
        var button = new Button
        {
            Text = text + " - " + status,
            CornerRadius = 6,
            Padding = new Thickness(9, 6),
            MinimumHeightRequest = 34,
            FontSize = 12,
            BackgroundColor = color,
            TextColor = Colors.White,
            BorderColor = color,
            BorderWidth = 1
        };
        button.Clicked += async (_, _) => await action();
        return button;
    }

    private static Color DropboxStatusColor(bool connected, bool syncing, bool needsRetry = false)
    {
        // Syncing takes precedence over everything. Otherwise only connected with no retry pending
        // is green: connected=true with needsRetry=true gives red.
        if (syncing) return Color.FromArgb("#0F5E8C");
        return connected && !needsRetry ? Color.FromArgb("#136F38") : Color.FromArgb("#B42318");
    }

    private View CloudAccountRow(string provider, string icon, Label status, Button connect, Button disconnect)
    {
        // Both buttons are detached before being added to the new actions grid, since a MAUI view
        // can belong to one parent at a time.
        DetachSettingsView(connect);
        DetachSettingsView(disconnect);
        // Language 1 gives German, 2 gives Hungarian, and any other value gives English.
        connect.Text = _interfaceLanguage == 1 ? "Verbinden" : _interfaceLanguage == 2 ? "Csatlakozás" : "Connect";
        disconnect.Text = _interfaceLanguage == 1 ? "Trennen" : _interfaceLanguage == 2 ? "Leválasztás" : "Disconnect";
        // -1 clears any fixed width so the connect button can size to its text above the 90
        // minimum.
        connect.WidthRequest = -1;
        connect.MinimumWidthRequest = 90;
        connect.BackgroundColor = Colors.White;
        connect.TextColor = InterfaceText;
        connect.BorderColor = Color.FromArgb("#BDCBE0");
        connect.BorderWidth = 1;
        disconnect.MinimumWidthRequest = 90;
        connect.HeightRequest = disconnect.HeightRequest = 38;
        connect.VerticalOptions = disconnect.VerticalOptions = LayoutOptions.Center;
        // The disconnect button is kept per provider only on an exact name match; other providers
        // leave the stored field unchanged.
        _disconnectGoogle = provider == "Google Drive" ? disconnect : _disconnectGoogle;
        _disconnectDropbox = provider == "Dropbox" ? disconnect : _disconnectDropbox;
        // Connect and disconnect share one cell of the actions grid and overlap there.
        var actions = new Grid();
        actions.Add(connect);
        actions.Add(disconnect);
        // Only one of the two is shown, based on disconnect's visibility at build time. Later
        // changes to disconnect.IsVisible do not update connect here.
        connect.IsVisible = !disconnect.IsVisible;
        // The four columns are: a fixed 38 for the icon, star for the provider name, and Auto for
        // the status and the actions.
        var row = new Grid { ColumnSpacing = 14, MinimumHeightRequest = 88, Padding = new Thickness(0, 20), ColumnDefinitions = { new ColumnDefinition(38), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) } };
        row.Add(new Image { Source = icon, WidthRequest = 22, HeightRequest = 22 });
        row.Add(new Label { Text = provider, FontSize = 13, FontAttributes = FontAttributes.Bold, TextColor = InterfaceText, VerticalTextAlignment = TextAlignment.Center }, 1);
        status.FontSize = 11;
        status.MaximumWidthRequest = 220;
        status.LineBreakMode = LineBreakMode.WordWrap;
        status.VerticalTextAlignment = TextAlignment.Center;
        row.Add(status, 2);
        row.Add(actions, 3);
        // A one-pixel separator is anchored to the bottom of the row and spans all four columns.
        var line = new BoxView { Color = Color.FromArgb("#E3E7ED"), HeightRequest = 1, VerticalOptions = LayoutOptions.End };
        row.Add(line);
        Grid.SetColumnSpan(line, 4);
        // Runs on every resize. Below 570 units the status moves under the provider name (row 1,
        // column 1) and the separator moves to row 1. Two Auto rows are added once and cleared
        // again when the row widens. A width of 0, before the first layout, counts as wide.
        row.SizeChanged += (_, _) =>
        {
            var compact = row.Width > 0 && row.Width < 570;
            Grid.SetRow(status, compact ? 1 : 0);
            Grid.SetColumn(status, compact ? 1 : 2);
            Grid.SetRow(line, compact ? 1 : 0);
            if (compact && row.RowDefinitions.Count == 0)
            {
                row.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                row.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            }
            else if (!compact && row.RowDefinitions.Count > 0) row.RowDefinitions.Clear();
        };
        return row;
    }
}
