/*
 * Builds a MAUI panel that edits a RecurringTaskPreparationSession: a weekday button row, a task
 * picker with an add button and a rename entry, four buttons that ask the host to place a field of
 * a given kind, a checklist that assigns document areas to the selected task, and optional preview
 * and next-day buttons. Each user action calls a session method, then Refresh rebuilds the
 * controls from session state and the changed callback notifies the host. While
 * SetPlacementPending(true) is in effect, every handler returns early and the controls are
 * disabled.
 */
using System.Globalization;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;

namespace LANBEVIA.App;

public sealed class RecurringTaskPreparationView : ContentView
{
    private readonly RecurringTaskPreparationSession _session;
    private readonly string _language;
    private readonly Action _changed;
    /// <summary>
    /// Weekday buttons keyed by the session's day number (0 is Sunday, cast to DayOfWeek), so
    /// Refresh and SetPlacementPending can restyle them and re-enable them.
    /// </summary>
    private readonly Dictionary<int, Button> _days = [];
    private readonly Picker _tasks;
    private readonly Entry _name;
    /// <summary>
    /// Holds one checkbox row per document area and is rebuilt from scratch on every Refresh.
    /// </summary>
    private readonly VerticalStackLayout _fields = new() { Spacing = 2 };
    private readonly Label _count = new()
    {
        FontSize = 12,
        TextColor = Color.FromArgb("#475467")
    };
    private readonly Button _next;
    private readonly Button _add;
    private readonly Button? _preview;
    private readonly List<Button> _placementButtons = [];
    /// <summary>
    /// Set while Refresh or the rename handler change control values, so the picker, entry and
    /// checkbox handlers ignore those programmatic events instead of writing them back into the
    /// session.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// Set by SetPlacementPending; while true, every click and edit handler returns before touching
    /// the session.
    /// </summary>
    private bool _placementPending;

    internal Button NextDayButton => _next;
    internal Button? PreviewButton => _preview;

    /// <summary>
    /// Passes a null preview, so no tablet preview button is created and PreviewButton stays null.
    /// </summary>
    public RecurringTaskPreparationView(
        RecurringTaskPreparationSession session,
        string language,
        Action<SignatureAreaKind> placeField,
        Action changed,
        Action finished)
        : this(session, language, placeField, changed, finished, preview: null)
    {
    }

    public RecurringTaskPreparationView(
        RecurringTaskPreparationSession session,
        string language,
        Action<SignatureAreaKind> placeField,
        Action changed,
        Action finished,
        Action? preview)
    {
        _session = session;
        _language = language;
        _changed = changed;

        var root = new VerticalStackLayout { Spacing = 12 };
        var days = new Grid { ColumnSpacing = 3 };
        // This culture is used only for day names: "German" maps to de-DE, "Hungarian" to hu-HU,
        // and anything else to en-GB.
        var culture = CultureInfo.GetCultureInfo(language == "German" ? "de-DE" : language == "Hungarian" ? "hu-HU" : "en-GB");
        // Puts Monday first. The values match DayOfWeek, so column index and day number differ;
        // for example, Sunday (0) sits in column 6.
        int[] weekdays = [1, 2, 3, 4, 5, 6, 0];
        for (var index = 0; index < weekdays.Length; index++)
        {
            var day = weekdays[index];
            days.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            var button = Command(culture.DateTimeFormat.GetAbbreviatedDayName((DayOfWeek)day), "RecurringDay" + day);
            button.Padding = 0; button.FontSize = 11;
            // Days not in session.Days stay disabled. SetPlacementPending reapplies the same rule
            // when it re-enables the row.
            button.IsEnabled = session.Days.Contains(day);
            var dayName = culture.DateTimeFormat.GetDayName((DayOfWeek)day);
            ToolTipProperties.SetText(button, dayName);
            SemanticProperties.SetDescription(button, dayName);
            button.Clicked += (_, _) =>
            {
                if (_placementPending) return;
                // The lambda captures the loop-local day, so each button selects its own day.
                session.SelectDay(day); Refresh(); changed();
            };
            _days.Add(day, button);
            days.Add(button, index, 0);
        }
        root.Children.Add(days);

        _tasks = new Picker
        {
            AutomationId = "RecurringTaskPicker",
            Title = Text("Task", "Aufgabe", "Feladat"),
            FontSize = 13
        };
        _tasks.SelectedIndexChanged += (_, _) =>
        {
            // The picker also fires this event when Refresh edits Items or SelectedIndex, and with
            // -1 when nothing is selected. Those cases and out-of-range indexes are ignored.
            if (_refreshing || _placementPending || _tasks.SelectedIndex < 0 ||
                _tasks.SelectedIndex >= session.Definitions.Count) return;
            var id = session.Definitions[_tasks.SelectedIndex].Id;
            // Reselecting the current task skips a redundant Refresh and notification.
            if (session.SelectedTaskId == id) return;
            session.SelectTask(id); Refresh(); changed();
        };
        var taskLine = new Grid { ColumnSpacing = 8 };
        taskLine.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        taskLine.ColumnDefinitions.Add(new ColumnDefinition(36));
        taskLine.Add(_tasks);
        _add = Command("", "RecurringAddTask");
        _add.ImageSource = "ui_plus_normal.png";
        ToolTipProperties.SetText(_add, Text("Add task", "Aufgabe hinzufügen", "Feladat hozzáadása"));
        SemanticProperties.SetDescription(_add, ToolTipProperties.GetText(_add) as string);
        _add.Clicked += (_, _) =>
        {
            if (_placementPending) return;
            // The default name counts the existing tasks plus one. With two tasks, the new one is
            // "Task 3" in English.
            session.AddTask(Text("Task", "Aufgabe", "Feladat") + " " + (session.Definitions.Count + 1).ToString(CultureInfo.InvariantCulture));
            Refresh(); changed();
        };
        taskLine.Add(_add, 1, 0);
        root.Children.Add(taskLine);

        _name = new Entry
        {
            AutomationId = "RecurringTaskName",
            Placeholder = Text("Task name", "Aufgabenname", "Feladat neve"),
            FontSize = 13
        };
        _name.TextChanged += (_, args) =>
        {
            if (_refreshing || _placementPending) return;
            // Null text is stored as an empty string.
            session.RenameTask(args.NewTextValue ?? "");
            // Only the selected picker item is updated, not a full Refresh, because Refresh would
            // reassign _name.Text while the user is typing. _refreshing stops this assignment from
            // triggering the picker handler.
            _refreshing = true;
            try { _tasks.Items[_tasks.SelectedIndex] = session.SelectedTaskName; }
            finally { _refreshing = false; }
            changed();
        };
        root.Children.Add(_name);

        var fieldButtons = new Grid { ColumnSpacing = 6, RowSpacing = 6 };
        fieldButtons.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        fieldButtons.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        fieldButtons.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        fieldButtons.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        // kinds and icons are parallel arrays: icons[i] is the image name for kinds[i].
        SignatureAreaKind[] kinds =
        [
            SignatureAreaKind.Signature, SignatureAreaKind.Name,
            SignatureAreaKind.Date, SignatureAreaKind.Done
        ];
        string[] icons = ["pen_line", "user_round", "calendar", "square_check"];
        for (var i = 0; i < kinds.Length; i++)
        {
            var kind = kinds[i];
            var button = Command(KindName(kind), "RecurringPlace" + kind);
            button.ImageSource = $"ui_{icons[i]}_normal.png";
            button.ContentLayout = new Button.ButtonContentLayout(Button.ButtonContentLayout.ImagePosition.Left, 6);
            ToolTipProperties.SetText(button, KindName(kind));
            // Placement is done by the host through placeField; the view only passes the kind.
            button.Clicked += (_, _) => { if (!_placementPending) placeField(kind); };
            _placementButtons.Add(button);
            // Two-by-two layout: i % 2 gives the column and i / 2 the row, so Date (i = 2) lands
            // in column 0, row 1.
            fieldButtons.Add(button, i % 2, i / 2);
        }
        root.Children.Add(fieldButtons);
        root.Children.Add(_count);
        root.Children.Add(new ScrollView { Content = _fields, MaximumHeightRequest = 200 });
        if (preview is not null)
        {
            _preview = Command(Text("Tablet preview", "Tablet-Vorschau", "Tablet előnézet"), "RecurringTabletPreview");
            _preview.ImageSource = "ui_tablet_normal.png";
            _preview.ContentLayout = new Button.ButtonContentLayout(Button.ButtonContentLayout.ImagePosition.Left, 6);
            _preview.Clicked += (_, _) => { if (!_placementPending) preview(); };
            root.Children.Add(_preview);
        }
        _next = Command(Text("Next day", "Nächster Tag", "Következő nap"), "RecurringNextDay");
        _next.Clicked += (_, _) =>
        {
            if (_placementPending) return;
            // When NextDay returns false, the flow ends through finished, with no Refresh or
            // changed call.
            if (!session.NextDay()) { finished(); return; }
            Refresh(); changed();
        };
        root.Children.Add(_next);
        Content = root;
        // Synchronises every control with the session before the view is first shown.
        Refresh();
    }

    /// <summary>
    /// Refresh runs only when placement ends, so controls show any session changes made during
    /// placement before they are re-enabled. Disabling _fields disables the whole checklist, and
    /// day buttons keep the session.Days rule so unavailable days stay off.
    /// </summary>
    public void SetPlacementPending(bool pending)
    {
        _placementPending = pending;
        if (!pending) Refresh();
        foreach (var button in _placementButtons) button.IsEnabled = !pending;
        _add.IsEnabled = _next.IsEnabled = _tasks.IsEnabled = _name.IsEnabled = _fields.IsEnabled = !pending;
        if (_preview is not null) _preview.IsEnabled = !pending;
        foreach (var pair in _days)
            pair.Value.IsEnabled = !pending && _session.Days.Contains(pair.Key);
    }

    /// <summary>
    /// Picker items are reconciled in place rather than cleared: changed names are overwritten,
    /// missing ones appended and extra ones trimmed from the end. The checklist rows are recreated
    /// from Document.Areas each time.
    /// </summary>
    public void Refresh()
    {
        _refreshing = true;
        try
        {
            foreach (var pair in _days)
            {
                var dayButton = pair.Value;
                var selected = pair.Key == _session.SelectedDay;
                dayButton.BackgroundColor = Color.FromArgb(selected ? "#175CD3" : "#F2F4F7");
                dayButton.TextColor = selected ? Colors.White : Color.FromArgb("#344054");
            }
            var definitions = _session.Definitions;
            for (var index = 0; index < definitions.Count; index++)
            {
                if (index >= _tasks.Items.Count) _tasks.Items.Add(definitions[index].Name);
                else if (_tasks.Items[index] != definitions[index].Name) _tasks.Items[index] = definitions[index].Name;
            }
            while (_tasks.Items.Count > definitions.Count) _tasks.Items.RemoveAt(_tasks.Items.Count - 1);
            // FindIndex returns -1 when no definition has the selected id, which clears the picker
            // selection.
            _tasks.SelectedIndex = definitions.ToList().FindIndex(item => item.Id == _session.SelectedTaskId);
            _name.Text = _session.SelectedTaskName;
            _count.Text = Text("Fields", "Felder", "Mezők") + ": " + _session.ActiveAreaIds.Count.ToString(CultureInfo.InvariantCulture);
            _fields.Children.Clear();
            foreach (var field in _session.Document.Areas)
            {
                var check = new CheckBox
                {
                    AutomationId = "RecurringAssign" + field.Id.ToString("N"),
                    IsChecked = _session.ActiveAreaIds.Contains(field.Id),
                    Color = Color.FromArgb("#175CD3")
                };
                // The lambda captures field, so each checkbox edits its own area. Only the count
                // label is updated here, so toggling a box does not rebuild the rows.
                check.CheckedChanged += (_, args) =>
                {
                    if (_refreshing || _placementPending) return;
                    if (args.Value) _session.AssignField(field.Id);
                    else _session.RemoveField(field.Id);
                    _count.Text = Text("Fields", "Felder", "Mezők") + ": " + _session.ActiveAreaIds.Count.ToString(CultureInfo.InvariantCulture);
                    _changed();
                };
                // Produces text such as "Signature · Page 2".
                var label = new Label
                {
                    Text = KindName(field.Kind) + " · " + Text("Page", "Seite", "Oldal") + " " + field.PageNumber,
                    FontSize = 12,
                    VerticalOptions = LayoutOptions.Center,
                    TextColor = Color.FromArgb("#344054")
                };
                var row = new Grid { HeightRequest = 36 };
                row.ColumnDefinitions.Add(new ColumnDefinition(36));
                row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                row.Add(check);
                row.Add(label, 1, 0);
                _fields.Children.Add(row);
            }
        }
        finally { _refreshing = false; }
    }

    /// <summary>
    /// Any kind other than the four listed falls back to "Text".
    /// </summary>
    private string KindName(SignatureAreaKind kind) =>
        kind switch
        {
            SignatureAreaKind.Signature => Text("Signature", "Unterschrift", "Aláírás"),
            SignatureAreaKind.Name => Text("Name", "Name", "Név"),
            SignatureAreaKind.Date => Text("Date", "Datum", "Dátum"),
            SignatureAreaKind.Done => Text("Checkbox", "Kontrollkästchen", "Jelölőnégyzet"),
            _ => Text("Text", "Text", "Szöveg")
        };

    /// <summary>
    /// Any language other than exactly "German" or "Hungarian" gets English, the same fallback as
    /// the culture choice in the constructor.
    /// </summary>
    private string Text(string english, string german, string hungarian) =>
        _language switch
        {
            "German" => german,
            "Hungarian" => hungarian,
            _ => english
        };

    /// <summary>
    /// Shared button style for the view. Day buttons override padding and font size, and Refresh
    /// overrides their colours.
    /// </summary>
    private static Button Command(string text, string id) =>
        new()
        {
            Text = text,
            AutomationId = id,
            HeightRequest = 36,
            FontSize = 12,
            CornerRadius = 4,
            Padding = new Thickness(8, 0),
            BackgroundColor = Color.FromArgb("#F2F4F7"),
            TextColor = Color.FromArgb("#344054"),
            LineBreakMode = LineBreakMode.WordWrap
        };
}
