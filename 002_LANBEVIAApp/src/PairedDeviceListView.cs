/*
 * Shows a searchable, paged list of approved LAN devices, with per-row buttons that pass the row's
 * device ID to callbacks supplied by the caller. The search text, page index and selected device
 * ID live in the shared PairedDeviceListState, so a new view built over the same state shows the
 * same filter, page and selection. Search, pager clicks and construction all end in Refresh.
 * Refresh recomputes the filtered count, clamps the page, rebinds the CollectionView and updates
 * the pager. Row templates rebuild their labels and button visibility whenever the CollectionView
 * rebinds a row to another device.
 */
using LANBEVIA.App.Services;

namespace LANBEVIA.App;

public sealed class PairedDeviceListView : ContentView
{
    /// <summary>
    /// Number of devices per page, used both to count pages and to map a selected device's position
    /// to its page.
    /// </summary>
    private const int PageSize = 50;
    private readonly IReadOnlyList<LanApprovedDevice> _devices;
    private readonly PairedDeviceListState _state;
    private readonly SettingsPageText _text;
    private readonly string _language;
    private readonly CollectionView _list = new() { AutomationId = "PairedDeviceList", SelectionMode = SelectionMode.Single, HeightRequest = 320, ItemSizingStrategy = ItemSizingStrategy.MeasureAllItems };
    private readonly Label _count = new() { FontSize = 12, TextColor = Color.FromArgb("#5F6B7A"), VerticalTextAlignment = TextAlignment.Center };
    private readonly Button _previous;
    private readonly Button _next;
    /// <summary>
    /// Set while Refresh assigns ItemsSource and SelectedItem, so the SelectionChanged events those
    /// assignments raise do not overwrite the stored selection.
    /// </summary>
    private bool _refreshing;

    public PairedDeviceListView(
        IReadOnlyList<LanApprovedDevice> devices,
        SettingsPageText text,
        string language,
        Func<string, Task> approve,
        Func<string, Task> remove,
        PairedDeviceListState state,
        Func<string, Task>? rename = null,
        Func<string, Task>? departments = null)
    {
        _devices = devices;
        _state = state;
        _text = text;
        _language = language;
        var search = new SearchBar { AutomationId = "PairedDeviceSearch", Text = state.Search, Placeholder = Caption("Search devices", "Geräte suchen", "Eszközök keresése"), FontSize = 13 };
        _previous = Pager("‹", Caption("Previous page", "Vorherige Seite", "Előző oldal"), -1);
        _next = Pager("›", Caption("Next page", "Nächste Seite", "Következő oldal"), 1);
        var pager = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(36), new ColumnDefinition(36) }, ColumnSpacing = 6 };
        pager.Add(_count, 0, 0);
        pager.Add(_previous, 1, 0);
        pager.Add(_next, 2, 0);
        // Each row closes over the same callbacks, and every row gets the rename and departments
        // buttons only when those callbacks were supplied.
        _list.ItemTemplate = new DataTemplate(() => Row(approve, remove, rename, departments));
        _list.SelectionChanged += (_, args) =>
        {
            // Without this guard, refreshing to a page that lacks the selected device would set
            // SelectedItem to null and clear the remembered selection.
            if (_refreshing)
                return;
            // A cleared selection, or a device with a null ID, is stored as an empty string.
            _state.SelectedDeviceId = (args.CurrentSelection as IReadOnlyList<object>)?.FirstOrDefault() is LanApprovedDevice selectedDevice
                ? selectedDevice.DeviceId ?? ""
                : "";
        };
        search.TextChanged += (_, args) =>
        {
            _state.Search = args.NewTextValue ?? "";
            // New search text restarts at the first page, because the old page index may be past
            // the end of the new, shorter result.
            _state.PageIndex = 0;
            Refresh();
        };
        Content = new VerticalStackLayout { Spacing = 6, Children = { search, pager, _list } };
        // Finds the remembered device's position in the filtered list and opens its page, e.g.
        // position 120 with 50 per page gives page index 2, the third page.
        var selectedIndex = PairedDeviceListPolicy.Filter(_devices, _state.Search)
            .Select((device, index) => (Device: device, Index: index))
            .FirstOrDefault(pair => pair.Device.DeviceId == _state.SelectedDeviceId);
        // When the device is not in the filtered list, the stored page index is kept, and Refresh
        // clamps it into range.
        if (selectedIndex.Device is not null)
            _state.PageIndex = selectedIndex.Index / PageSize;
        Refresh();
    }

    private Button Pager(string glyph, string label, int offset)
    {
        var button = new Button { Text = glyph, WidthRequest = 36, HeightRequest = 36, Padding = 0, FontSize = 22, CornerRadius = 4, BackgroundColor = Color.FromArgb("#F7F9FC"), TextColor = Color.FromArgb("#182230") };
        SemanticProperties.SetDescription(button, label);
        ToolTipProperties.SetText(button, label);
        button.Clicked += (_, _) =>
        {
            // Previous passes -1 and Next passes +1. An index that steps out of range is clamped
            // back by Refresh.
            _state.PageIndex += offset;
            Refresh();
        };
        return button;
    }

    private void Refresh()
    {
        _refreshing = true;
        try
        {
            var filtered = PairedDeviceListPolicy.Filter(_devices, _state.Search);
            // An empty result still counts as one page, e.g. 0 matches gives 1 page and 101
            // matches gives ceil(2.02) = 3 pages, so the clamp range 0..pageCount-1 is never
            // empty.
            var pageCount = Math.Max(1, (int)Math.Ceiling(filtered.Count / (double)PageSize));
            _state.PageIndex = Math.Clamp(_state.PageIndex, 0, pageCount - 1);
            // Page receives the full device list plus the search text, not the filtered list
            // computed above.
            var page = PairedDeviceListPolicy.Page(_devices, _state.Search, _state.PageIndex, PageSize);
            _list.ItemsSource = page;
            // Reselects the remembered device only if it is on this page. Otherwise the list shows
            // no selection while the state keeps the ID.
            _list.SelectedItem = page.FirstOrDefault(device => device.DeviceId == _state.SelectedDeviceId);
            // Shows matches over total and page over page count, e.g. "37 / 120 | 1 / 1". The
            // no-devices text appears only when the unfiltered list is empty.
            _count.Text = _devices.Count == 0
                ? _text.NoDevices
                : $"{filtered.Count} / {_devices.Count} | {_state.PageIndex + 1} / {pageCount}";
            _previous.IsEnabled = _state.PageIndex > 0;
            _next.IsEnabled = _state.PageIndex < pageCount - 1;
        }
        finally
        {
            _refreshing = false;
        }
    }

    private View Row(
        Func<string, Task> approve,
        Func<string, Task> remove,
        Func<string, Task>? rename,
        Func<string, Task>? departments)
    {
        var name = new Label { FontAttributes = FontAttributes.Bold, FontSize = 12, TextColor = Color.FromArgb("#182230"), LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 1 };
        var hardware = new Label { FontSize = 11, TextColor = Color.FromArgb("#5F6B7A"), LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 1 };
        var identity = new Label { FontSize = 10, TextColor = Color.FromArgb("#5F6B7A"), LineBreakMode = LineBreakMode.CharacterWrap };
        var status = new Label { FontSize = 11, TextColor = Color.FromArgb("#5F6B7A"), MaxLines = 1, LineBreakMode = LineBreakMode.TailTruncation };
        // A missing rename callback is replaced by a no-op, and the button is hidden instead.
        var renameButton = Action("", Caption("Rename device", "Gerät umbenennen", "Eszköz átnevezése"), rename ?? (_ => Task.CompletedTask));
        renameButton.ImageSource = "ui_pen_line_normal.png";
        renameButton.AutomationId = "RenamePairedDevice";
        renameButton.IsVisible = rename != null;
        var allow = Action("✓", _text.Allow, approve);
        var deny = Action("×", _text.Remove, remove);
        var access = Action("", Caption("Device departments", "Geräteabteilungen", "Eszköz részlegei"), departments ?? (_ => Task.CompletedTask));
        access.ImageSource = "ui_folder_check_normal.png";
        access.AutomationId = "PairedDeviceDepartments";
        access.IsVisible = departments != null;
        // Column widths collapse to 0 when a callback is absent, so the hidden rename or
        // departments button takes no space.
        var row = new Grid { Padding = new Thickness(4, 6), ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(rename == null ? 0 : 36), new ColumnDefinition(36), new ColumnDefinition(36), new ColumnDefinition(departments == null ? 0 : 36) }, ColumnSpacing = 6 };
        row.Add(new VerticalStackLayout { Spacing = 2, Children = { name, hardware, identity, status } }, 0, 0);
        row.Add(renameButton, 1, 0);
        row.Add(allow, 2, 0);
        row.Add(deny, 3, 0);
        row.Add(access, 4, 0);
        // Rows are reused for different devices, so every label and each device-dependent button
        // visibility is reset on each rebind.
        row.BindingContextChanged += (_, _) =>
        {
            if (row.BindingContext is not LanApprovedDevice device) return;
            name.Text = device.DisplayName;
            ToolTipProperties.SetText(name, device.DisplayName);
            hardware.Text = device.DeviceName;
            ToolTipProperties.SetText(hardware, device.DeviceName);
            identity.Text = $"{Caption("Device ID", "Geräte-ID", "Eszközazonosító")}: {device.DeviceId}";
            hardware.IsVisible = !string.IsNullOrWhiteSpace(device.CustomerName);
            identity.IsVisible = true;
            status.Text = CustomerUiText.Format("{0} - Last seen: {1}", _language, device.Approved ? _text.Approved : _text.PendingApproval, CustomerUiText.FormatLocalDateTime(device.LastSeenAt, _language));
            // Approve shows only for pending devices, and departments only for approved devices
            // when a callback exists.
            allow.IsVisible = !device.Approved;
            access.IsVisible = departments != null && device.Approved;
        };
        return row;
    }

    private static Button Action(string glyph, string label, Func<string, Task> action)
    {
        var button = new Button { Text = glyph, WidthRequest = 36, HeightRequest = 36, CornerRadius = 4, FontSize = 18, Padding = 0, BackgroundColor = Color.FromArgb("#F7F9FC"), TextColor = Color.FromArgb("#182230") };
        SemanticProperties.SetDescription(button, label);
        ToolTipProperties.SetText(button, label);
        button.Clicked += async (_, _) =>
        {
            // The button's binding context is the row's device, inherited from the row. A tap
            // while the button is disabled, or before a device is bound, does nothing.
            if (!button.IsEnabled || button.BindingContext is not LanApprovedDevice device)
                return;
            // Disabled for the duration of the callback to ignore repeated taps, and re-enabled in
            // finally even if the callback throws.
            button.IsEnabled = false;
            try { await action(device.DeviceId); }
            finally { button.IsEnabled = true; }
        };
        return button;
    }

    /// <summary>
    /// Any language value other than "German" or "Hungarian" falls back to English.
    /// </summary>
    private string Caption(string english, string german, string hungarian) => _language switch { "German" => german, "Hungarian" => hungarian, _ => english };
}
