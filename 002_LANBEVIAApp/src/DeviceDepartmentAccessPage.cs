/*
 * A modal MAUI page lets the user give a device access to all departments or to a chosen subset,
 * then passes the draft to a save delegate supplied by the caller. The chosen ids live in
 * _selected, apart from the rows on screen, so filtering with the search bar never drops a choice.
 * _checks tracks which recycled checkbox currently shows which id, so that UpdateSelection can
 * enable or disable them all from _busy, _closed and the switch. Completion resolves once: with
 * the verified saved policy, or with null on cancel, back or disappearing.
 */
using Microsoft.Maui.Controls;
using LANBEVIA.App.Services;

namespace LANBEVIA.App;

/// <summary>Modal full-access department selection without flattening the hierarchy.</summary>
public sealed class DeviceDepartmentAccessPage : ContentPage
{
    private readonly LanDeviceDepartmentAccess _initial;
    private readonly IReadOnlyList<LanDepartmentAccessChoice> _choices;
    private readonly Func<LanDeviceDepartmentAccess, CancellationToken, Task<LanDeviceDepartmentAccess>> _savePolicy;
    /// <summary>
    /// _checks is rebuilt as the CollectionView binds and recycles rows, so it holds only the
    /// checkboxes currently bound, keyed by department id.
    /// </summary>
    private readonly HashSet<int> _selected; private readonly Dictionary<int, CheckBox> _checks = new();
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Completion does not run inline inside
    /// Close before Close finishes updating the page.
    /// </summary>
    private readonly TaskCompletionSource<LanDeviceDepartmentAccess?> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource _lifetime = new();
    private readonly Switch _all; private readonly SearchBar _search; private readonly CollectionView _list;
    private readonly Label _selection, _status, _empty; private readonly Button _save, _cancel; private readonly Color _foreground, _muted; private readonly int _language;
    /// <summary>
    /// _binding is true while a row is being bound, so setting IsChecked from code does not count
    /// as a user change to _selected.
    /// </summary>
    private bool _busy, _closed, _binding;
    public DeviceDepartmentAccessPage(LanDeviceDepartmentAccess initial, IReadOnlyList<LanDepartmentAccessChoice> choices,
        Func<LanDeviceDepartmentAccess, CancellationToken, Task<LanDeviceDepartmentAccess>> save, int language = 0, bool light = true)
    {
        LanDeviceDepartmentAccessPolicy.Validate(initial, false);
        ArgumentNullException.ThrowIfNull(save);
        // Choices are rejected if null, more than 4096, holding a null entry, a non-positive id, a
        // negative depth or a blank name, or if any two share an id (distinct count differs from
        // count).
        if (choices == null || choices.Count > 4096 || choices.Any(choice =>
                choice == null || choice.DepartmentId <= 0 || choice.Depth < 0 || string.IsNullOrWhiteSpace(choice.Name)) || choices.Select(choice => choice.DepartmentId).Distinct().Count() != choices.Count)
            throw new ArgumentException("Invalid department choices.", nameof(choices));
        // The ids are copied into a new read-only array, so later changes to the caller's
        // collection cannot alter the base that drafts are built from.
        _initial = initial with { DepartmentIds = Array.AsReadOnly(initial.DepartmentIds.ToArray()) };
        _choices = choices.ToArray(); _savePolicy = save; _language = language;
        // Initial ids with no matching choice are dropped: initial {3, 9} with only 3 offered
        // starts the selection as {3}, and a subset save then omits 9.
        _selected = initial.DepartmentIds.Where(id => choices.Any(choice => choice.DepartmentId == id)).ToHashSet();
        Title = Pick("Device departments", "Geräteabteilungen", "Eszköz részlegei");
        BackgroundColor = Color.FromArgb(light ? "#FFFFFF" : "#202124");
        _foreground = Color.FromArgb(light ? "#202124" : "#F4F5F6"); _muted = Color.FromArgb(light ? "#555B62" : "#BAC0C7");
        var title = Text(Title, 20); title.FontAttributes = FontAttributes.Bold;
        var device = Text(initial.DeviceId, 12); device.LineBreakMode = LineBreakMode.CharacterWrap;
        _all = new Switch { AutomationId = "DepartmentAccessAllowAll", IsToggled = initial.AllowAll, HorizontalOptions = LayoutOptions.End };
        var allRow = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 12, MinimumHeightRequest = 48 };
        allRow.Add(Text(Pick("All departments", "Alle Abteilungen", "Minden részleg"), 15)); allRow.Add(_all, 1, 0);
        _selection = Text("", 13);
        _search = new SearchBar { AutomationId = "DepartmentAccessSearch", Placeholder = Pick("Search departments", "Abteilungen suchen", "Részlegek keresése") };
        _list = new CollectionView { AutomationId = "DepartmentAccessChoices", SelectionMode = SelectionMode.None, ItemTemplate = new DataTemplate(CreateRow) };
        _empty = Text(Pick("No matching departments", "Keine passenden Abteilungen", "Nincs megfelelő részleg"), 14); _empty.IsVisible = false;
        _status = Text("", 13); _status.AutomationId = "DepartmentAccessStatus"; _status.TextColor = Color.FromArgb(light ? "#A32D35" : "#FFA8AD"); _status.IsVisible = false;
        _save = new Button { AutomationId = "DepartmentAccessSave", Text = Pick("Save", "Speichern", "Mentés"), ImageSource = "ui_save_white.png", MinimumHeightRequest = 48, CornerRadius = 6, BackgroundColor = Color.FromArgb("#246B4D"), TextColor = Colors.White };
        _cancel = new Button { AutomationId = "DepartmentAccessCancel", Text = Pick("Cancel", "Abbrechen", "Mégse"), ImageSource = "ui_arrow_left_normal.png", MinimumHeightRequest = 48, CornerRadius = 6, BackgroundColor = Color.FromArgb(light ? "#F0F2F4" : "#343638"), TextColor = _foreground };
        _all.Toggled += (_, _) => UpdateSelection();
        _search.TextChanged += (_, _) => RefreshList();
        _save.Clicked += async (_, _) => await SaveAsync();
        _cancel.Clicked += (_, _) => Cancel();
        var header = new VerticalStackLayout { Padding = new Thickness(16, 12), Spacing = 8, Children = { title, device, allRow, _selection, _search, _empty } };
        var buttons = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 12 };
        buttons.Add(_cancel); buttons.Add(_save, 1, 0);
        var footer = new VerticalStackLayout { Padding = new Thickness(16, 12), Spacing = 8, Children = { _status, buttons } };
        var layout = new Grid { RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) } };
        layout.Add(header); layout.Add(_list, 0, 1); layout.Add(footer, 0, 2);
        Content = layout;
        // With an empty search every choice is listed, and the first enabled state and count are
        // set.
        RefreshList();
    }
    public Task<LanDeviceDepartmentAccess?> Completion => _completion.Task;
    public async Task<bool> SaveAsync(CancellationToken token = default)
    {
        // Blocks a second save while one is running and any save after the page has closed.
        if (_busy || _closed) return false;
        // AllowAll clears the id list; otherwise the ids are sent in ascending order. The revision
        // comes unchanged from the initial policy.
        var draft = _initial with { AllowAll = _all.IsToggled, DepartmentIds = _all.IsToggled ? Array.Empty<int>() : _selected.Order().ToArray() };
        // The linked token fires if either the caller cancels or Close cancels _lifetime.
        SetBusy(true); _status.IsVisible = false; using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(token, _lifetime.Token);
        try
        {
            LanDeviceDepartmentAccess saved = await _savePolicy(draft, linked.Token);
            LanDeviceDepartmentAccessPolicy.Validate(saved, true);
            // The result must echo the draft's device, flag and ids, and its revision must be
            // exactly one higher: draft revision 7 requires saved revision 8. Only the saved ids
            // need sorting, since the draft ids are already ordered.
            if (saved.DeviceId != draft.DeviceId || saved.AllowAll != draft.AllowAll || saved.Revision != draft.Revision + 1 || !saved.DepartmentIds.OrderBy(id => id).SequenceEqual(draft.DepartmentIds))
                throw new InvalidDataException("Saved access policy does not match the selected device and departments.");
            // Close may have run during the await if the delegate ignored the token; Completion
            // already holds null then, so the result is discarded.
            if (_closed) return false;
            Close(saved); return true;
        }
        catch (OperationCanceledException) { return false; }
        catch (Exception)
        {
            _status.Text = Pick("Access could not be saved. Reload the device policy and retry.", "Zugriff konnte nicht gespeichert werden. Geräterichtlinie neu laden und erneut versuchen.", "A hozzáférés nem menthető. Töltse be újra az eszköz szabályát, majd próbálja újra.");
            _status.IsVisible = true; return false;
        }
        finally { SetBusy(false); }
    }
    /// <summary>
    /// Cancel does nothing while a save is running.
    /// </summary>
    public void Cancel() { if (!_busy) Close(null); }
    private void Close(LanDeviceDepartmentAccess? result)
    {
        // Runs only once; cancelling _lifetime aborts any pending save before Completion is
        // resolved, and UpdateSelection then disables every control.
        if (_closed) return; _closed = true; _lifetime.Cancel(); _completion.TrySetResult(result); UpdateSelection();
    }
    private View CreateRow()
    {
        var row = new Grid { Padding = new Thickness(16, 6), ColumnSpacing = 12, MinimumHeightRequest = 48,
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) } };
        var name = Text("", 15); name.LineBreakMode = LineBreakMode.WordWrap;
        var check = new CheckBox { Color = Color.FromArgb("#246B4D"), VerticalOptions = LayoutOptions.Center, MinimumHeightRequest = 48, MinimumWidthRequest = 48 };
        row.Add(name); row.Add(check, 1, 0);
        // A user change updates _selected only while no row is binding, no save is running, the
        // page is open and the all-departments switch is off.
        check.CheckedChanged += (_, args) => { if (!_binding && !_busy && !_closed && !_all.IsToggled && row.BindingContext is LanDepartmentAccessChoice choice) { if (args.Value) _selected.Add(choice.DepartmentId); else _selected.Remove(choice.DepartmentId); UpdateSelection(); } };
        // A tap on the name flips the checkbox, so it goes through the same CheckedChanged path
        // and its guards.
        var tap = new TapGestureRecognizer(); tap.Tapped += (_, _) => { if (check.IsEnabled) check.IsChecked = !check.IsChecked; }; name.GestureRecognizers.Add(tap);
        row.BindingContextChanged += (_, _) => {
            // Removes this recycled checkbox's entry for its previous department before binding it
            // to a new one.
            foreach (int key in _checks.Where(pair => pair.Value == check).Select(pair => pair.Key).ToArray()) _checks.Remove(key);
            _binding = true; try {
                if (row.BindingContext is not LanDepartmentAccessChoice choice) { check.IsEnabled = false; return; }
                // Ids are padded to two digits (5 becomes "05"). The indent is 16 plus 16 per
                // depth level, capped at four levels: depth 2 gives 48, depth 7 gives 80.
                name.Text = $"{choice.DepartmentId:00}  {choice.Name}"; row.Padding = new Thickness(16 + Math.Min(choice.Depth, 4) * 16, 6, 16, 6);
                check.AutomationId = "DepartmentAccessChoice" + choice.DepartmentId; SemanticProperties.SetDescription(check, name.Text);
                check.IsChecked = _selected.Contains(choice.DepartmentId); check.IsEnabled = !_all.IsToggled && !_busy && !_closed;
                _checks[choice.DepartmentId] = check;
            } finally { _binding = false; }
        };
        return row;
    }
    private void RefreshList()
    {
        // New items rebind every row, so the old map is cleared. A null search text becomes "",
        // which matches every choice.
        _checks.Clear(); string query = _search.Text?.Trim() ?? "";
        // Names match case-insensitively in the current culture; ids match as invariant digit
        // substrings, so "12" also matches 112.
        var visible = _choices.Where(choice => choice.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase) || choice.DepartmentId.ToString(System.Globalization.CultureInfo.InvariantCulture).Contains(query, StringComparison.Ordinal)).ToArray();
        _list.ItemsSource = visible;
        _empty.IsVisible = visible.Length == 0; UpdateSelection();
    }
    private void SetBusy(bool busy) { _busy = busy; UpdateSelection(); }
    private void UpdateSelection()
    {
        // Header and buttons work only when the page is neither busy nor closed; the list is also
        // off while all departments are allowed.
        _all.IsEnabled = _search.IsEnabled = _cancel.IsEnabled = _save.IsEnabled = !_busy && !_closed; _list.IsEnabled = !_busy && !_closed && !_all.IsToggled;
        foreach (var check in _checks.Values) check.IsEnabled = _list.IsEnabled;
        // With all departments on, the count is hidden but _selected is kept, so turning the
        // switch off brings back the earlier choices.
        _selection.Text = _all.IsToggled ? Pick("All departments", "Alle Abteilungen", "Minden részleg") : $"{Pick("Selected", "Ausgewählt", "Kiválasztva")}: {_selected.Count}"; _selection.TextColor = _muted;
    }
    private Label Text(string text, double size) => new() { Text = text, FontSize = size, TextColor = _foreground, VerticalTextAlignment = TextAlignment.Center };
    /// <summary>
    /// Language 1 selects German, 2 Hungarian, and any other value English.
    /// </summary>
    private string Pick(string en, string de, string hu) => _language switch { 1 => de, 2 => hu, _ => en };
    /// <summary>
    /// Returning true stops the system's own back navigation; the page closes only through Cancel,
    /// which is ignored during a save.
    /// </summary>
    protected override bool OnBackButtonPressed() { Cancel(); return true; }
    /// <summary>
    /// Leaving the page any other way resolves Completion with null and aborts a pending save.
    /// </summary>
    protected override void OnDisappearing() { base.OnDisappearing(); if (!_closed) Close(null); }
}
