/*
 * Shows one recurring-task week at a time: a picker lists the distinct week keys, and the chosen
 * week's occurrences go into a RecurringWeekGridView with a count summary and close/reopen
 * buttons. Update rebuilds the picker only when the sorted key set changes, then calls
 * ShowSelected once. ShowSelected keeps the existing grid when the same week stays shown and
 * builds a new one otherwise. _displayedKey is the shared state that the button handlers and the
 * open callback read.
 */
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;

namespace LANBEVIA.App;

public sealed class RecurringWorkbenchView : ContentView
{
    private readonly Picker _weeks = new() { AutomationId = "RecurringWeekPicker", Title = "" };
    private readonly VerticalStackLayout _table = new() { Spacing = 8 };
    private readonly Label _summary = new() { FontSize = 12 };
    private readonly string _language;
    private readonly Action<Guid> _open;
    private IReadOnlyList<RecurringTaskPresentationItem> _items = [];
    private RecurringWeekKey[] _keys = [];
    private RecurringWeekGridView? _grid;
    private RecurringWeekKey? _displayedKey;
    /// <summary>
    /// Set while Update rewrites the picker items, so the SelectedIndexChanged handler skips
    /// ShowSelected during the rebuild.
    /// </summary>
    private bool _updating;
    private readonly Button _close;
    private readonly Button _reopen;
    internal string Language => _language;
    internal RecurringWeekKey? SelectedWeek => _displayedKey;
    public RecurringWorkbenchView(IReadOnlyList<RecurringTaskPresentationItem> items, string language, Action<Guid> open, Action configure, RecurringWeekKey? selected = null, Action<RecurringWeekKey>? close = null, Action<RecurringWeekKey>? reopen = null)
    {
        _language = language;
        _open = open;
        _weeks.SelectedIndexChanged += (_, _) => { if (!_updating) ShowSelected(); };
        var setup = new Button { AutomationId = "RecurringWorkbenchSetup", Text = Text("Prepare week", "Woche vorbereiten", "Hét előkészítése"), ImageSource = "ui_calendar_days_normal.png", FontSize = 13, HeightRequest = 40, CornerRadius = 4 };
        setup.Clicked += (_, _) => configure();
        _close = new Button { AutomationId = "RecurringCloseWeek", Text = Text("Close week", "Woche abschließen", "Hét lezárása"), ImageSource = "ui_folder_check_normal.png", FontSize = 12, CornerRadius = 4, HeightRequest = 40, IsVisible = close is not null };
        _reopen = new Button { AutomationId = "RecurringReopenWeek", Text = Text("Reopen week", "Woche wieder öffnen", "Hét újranyitása"), ImageSource = "ui_undo2_normal.png", FontSize = 12, CornerRadius = 4, HeightRequest = 40, IsVisible = reopen is not null };
        // The key is read at click time, so the handler acts on whichever week is shown then, and
        // does nothing when no week is shown.
        _close.Clicked += (_, _) => { if (_displayedKey is { } key) close?.Invoke(key); };
        _reopen.Clicked += (_, _) => { if (_displayedKey is { } key) reopen?.Invoke(key); };
        Content = new VerticalStackLayout { Spacing = 10, Children = { _weeks, _summary, _table, setup, _close, _reopen } };
        Update(items, selected);
    }

    // Update replaces the data snapshot while preserving the selected week.
    public void Update(IReadOnlyList<RecurringTaskPresentationItem> items, RecurringWeekKey? selected = null)
    {
        _items = items;
        // Newest ISO year and week come first, then department and series, so the order stays
        // stable between updates.
        var keys = items.Select(item => item.WeekKey).Distinct().OrderByDescending(key => key.IsoYear).ThenByDescending(key => key.IsoWeek).ThenBy(key => key.DepartmentId).ThenBy(key => key.SeriesId).ToArray();
        // An explicit selection wins; otherwise the week already on screen is kept.
        var current = selected ?? _displayedKey;
        if (!_keys.SequenceEqual(keys))
        {
            _updating = true;
            try
            {
                _keys = keys;
                _weeks.Items.Clear();
                foreach (var key in keys)
                {
                    // The label takes its sector and task name from the first item of that week.
                    var item = items.First(item => item.WeekKey == key);
                    _weeks.Items.Add($"{item.Document.Sector} | {item.TaskName} | {Text("Week", "KW", "Hét")} {key.IsoWeek} / {key.IsoYear}");
                }
                var index = current is null ? -1 : Array.IndexOf(keys, current);
                // If the previous week is gone, the first (newest) key is chosen, or -1 when there
                // are no keys, which ShowSelected renders as the empty state.
                _weeks.SelectedIndex = index >= 0 ? index : keys.Length > 0 ? 0 : -1;
            }
            finally { _updating = false; }
        }
        else if (selected is not null)
        {
            var selectedIndex = Array.IndexOf(keys, selected);
            if (selectedIndex >= 0) _weeks.SelectedIndex = selectedIndex;
        }
        ShowSelected();
    }

    private void ShowSelected()
    {
        if (_weeks.SelectedIndex < 0 || _weeks.SelectedIndex >= _keys.Length)
        {
            _table.Children.Clear();
            _grid = null;
            _displayedKey = null;
            _summary.Text = Text("No scheduled tasks", "Keine geplanten Aufgaben", "Nincs ütemezett feladat");
            return;
        }
        var selectedKey = _keys[_weeks.SelectedIndex];
        var selected = _items.Where(item => item.WeekKey == selectedKey).ToArray();
        // Close is enabled if any occurrence is neither Missed nor Closed, and reopen if any is
        // Closed or Missed, so both can be enabled at once.
        _close.IsEnabled = selected.Any(item => item.Stage is not RecurringTaskStage.Missed and not RecurringTaskStage.Closed);
        _reopen.IsEnabled = selected.Any(item => item.Stage is RecurringTaskStage.Closed or RecurringTaskStage.Missed);
        // The same week still shown: the grid is refreshed in place instead of replaced.
        if (_grid is not null && selectedKey == _displayedKey) _grid.Update(selected);
        else
        {
            _displayedKey = selectedKey;
            _grid = new RecurringWeekGridView(selected, _language, id =>
            {
                // The id is checked against the latest snapshot and the displayed week, because
                // _items may have been replaced since the grid was built.
                if (_items.Any(item => item.OccurrenceId == id && item.WeekKey == _displayedKey)) _open(id);
            });
            _table.Children.Clear();
            _table.Children.Add(_grid);
        }
        // Example: stages ReceivedByPc, Due and Due, with one item overdue, give "Received 1 |
        // Overdue 1 | Waiting 2"; overdue is counted apart from stage.
        _summary.Text = $"{Text("Received", "Empfangen", "Átvett")} {selected.Count(item => item.Stage == RecurringTaskStage.ReceivedByPc)} | {Text("Overdue", "Überfällig", "Lejárt")} {selected.Count(item => item.IsOverdue)} | {Text("Waiting", "Ausstehend", "Várakozó")} {selected.Count(item => item.Stage == RecurringTaskStage.Due)}";
    }

    /// <summary>
    /// Any language other than German or Hungarian falls back to English.
    /// </summary>
    private string Text(string en, string de, string hu) => _language == "German" ? de : _language == "Hungarian" ? hu : en;
}
