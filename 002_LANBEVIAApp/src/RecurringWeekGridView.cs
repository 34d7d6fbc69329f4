/*
 * Shows one week of recurring tasks as a table: a task-name column, then one button per weekday
 * from Monday to Sunday. The constructor builds a fixed header and a CollectionView bound to
 * _rows, then calls Update. Update checks the batch and serializes its identity fields to JSON.
 * When that identity changes, it rebuilds the rows and the occurrence-to-cell map. Otherwise it
 * pushes the new stage and backup data into the existing cells, whose PropertyChanged refreshes
 * the bound buttons. Tapping a filled cell passes its occurrence id to the open callback.
 */
using System.Globalization;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Maui.Controls;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;

namespace LANBEVIA.App;

public sealed class RecurringWeekGridView : ContentView
{
    /// <summary>
    /// DayOfWeek numbers, where Sunday is 0, ordered Monday to Sunday; index i maps to grid column
    /// i + 1, and the array length sets how many day columns Columns creates.
    /// </summary>
    private static readonly int[] Days = [1, 2, 3, 4, 5, 6, 0];
    private readonly ObservableCollection<WeekRow> _rows;
    /// <summary>
    /// Holds only the cells that show an occurrence, keyed by occurrence id, so the refresh path in
    /// Update can reach them without a rebuild.
    /// </summary>
    private readonly Dictionary<Guid, WeekCell> _cells;
    private readonly CollectionView _collection;
    private readonly Label _week;
    private readonly string _language;
    private readonly Action<Guid> _open;
    private readonly CultureInfo _culture;
    /// <summary>
    /// Serialized identity of the last rebuilt item set, compared in Update to choose between
    /// rebuilding and refreshing.
    /// </summary>
    private string _identity;
    public RecurringWeekGridView(IReadOnlyList<RecurringTaskPresentationItem> items, string language, Action<Guid> open)
    {
        _rows = [];
        _cells = [];
        _week = new() { FontSize = 13, FontAttributes = FontAttributes.Bold, TextColor = Color.FromArgb("#344054") };
        _identity = "";
        _language = language;
        _open = open;
        // Any language other than German or Hungarian falls back to en-GB; the culture drives the
        // header day abbreviations and the dates in cell captions.
        _culture = CultureInfo.GetCultureInfo(language == "German" ? "de-DE" : language == "Hungarian" ? "hu-HU" : "en-GB");
        var header = Columns();
        header.Add(new Label { Text = Text("Task", "Aufgabe", "Feladat"), FontSize = 12, FontAttributes = FontAttributes.Bold, TextColor = Color.FromArgb("#475467"), VerticalOptions = LayoutOptions.Center });
        for (var index = 0; index < Days.Length; index++)
            header.Add(new Label { Text = _culture.DateTimeFormat.GetAbbreviatedDayName((DayOfWeek)Days[index]), HorizontalTextAlignment = TextAlignment.Center, VerticalOptions = LayoutOptions.Center, FontSize = 11, TextColor = Color.FromArgb("#475467") }, index + 1, 0);
        _collection = new() { AutomationId = "RecurringWeekRows", ItemsSource = _rows, SelectionMode = SelectionMode.None, ItemTemplate = new DataTemplate(CreateRow), WidthRequest = 388 };
        var table = new VerticalStackLayout { WidthRequest = 388, Spacing = 4, Children = { header, _collection } };
        Content = new VerticalStackLayout { Spacing = 8, Children = { _week, new ScrollView { Orientation = ScrollOrientation.Horizontal, Content = table } } };
        Update(items);
    }
    public void Update(IReadOnlyList<RecurringTaskPresentationItem> items)
    {
        // Rejects items from more than one week key, an empty definition id, repeated occurrence
        // ids, or two occurrences of one definition on the same weekday; the last rule keeps
        // SingleOrDefault below from throwing. An empty list passes every check.
        if (items.Select((RecurringTaskPresentationItem item) => item.WeekKey).Distinct().Count() > 1 || items.Any((RecurringTaskPresentationItem item) => item.DefinitionId == Guid.Empty) || items.Select((RecurringTaskPresentationItem item) => item.OccurrenceId).Distinct().Count() != items.Count || items.GroupBy((RecurringTaskPresentationItem item) => (item.DefinitionId, item.ScheduledDate.DayOfWeek)).Any((IGrouping<(Guid, DayOfWeek), RecurringTaskPresentationItem> group) => group.Count() > 1))
            throw new ArgumentException("Choose one recurring week with distinct tasks and dates.", nameof(items));
        // Stage and IsBackedUp are left out, so a change only to those takes the refresh path;
        // ordering by occurrence id makes the string independent of input order.
        var identity = JsonSerializer.Serialize(items.OrderBy((RecurringTaskPresentationItem item) => item.OccurrenceId).Select((RecurringTaskPresentationItem item) => new { item.OccurrenceId, item.DefinitionId, item.TaskName, item.ScheduledDate, item.WeekKey }));
        if (_identity != identity)
        {
            _identity = identity;
            _rows.Clear();
            _cells.Clear();
            // Rows are sorted by the group's first task name with ordinal comparison, and ties are
            // broken by definition id so the order is stable.
            foreach (var group in items.GroupBy((RecurringTaskPresentationItem item) => item.DefinitionId).OrderBy((IGrouping<Guid, RecurringTaskPresentationItem> group) => group.First().TaskName, StringComparer.Ordinal).ThenBy((IGrouping<Guid, RecurringTaskPresentationItem> group) => group.Key))
            {
                // Each definition gets seven cells in Days order; a weekday without an occurrence
                // gets a cell with a null item, which later renders as a disabled button.
                var cells = Days.Select((int day) => { var item = group.SingleOrDefault((RecurringTaskPresentationItem candidate) => (int)candidate.ScheduledDate.DayOfWeek == day); var cell = new WeekCell(this, item); if (item is not null) _cells.Add(item.OccurrenceId, cell); return cell; }).ToArray();
                _rows.Add(new(group.Key, group.First().TaskName, cells));
            }
            // 44 per row, clamped: 0 rows gives 44, 3 rows give 132, and 8 rows give 264, so the
            // list never grows taller than six rows.
            _collection.HeightRequest = Math.Clamp(_rows.Count * 44, 44, 264);
            _week.Text = items.FirstOrDefault() is { } first ? Text("Week", "KW", "Hét") + " " + first.WeekKey.IsoWeek.ToString(CultureInfo.InvariantCulture) + " / " + first.WeekKey.IsoYear : Text("No tasks", "Keine Aufgaben", "Nincs feladat");
            return;
        }
        // The identity matched, so these occurrence ids are exactly the map's keys and each lookup
        // finds its cell.
        foreach (var item in items) _cells[item.OccurrenceId].Update(item);
    }
    private View CreateRow()
    {
        var grid = Columns();
        grid.HeightRequest = 44;
        // The row content is built when a WeekRow is assigned, and the old children are cleared
        // first because the template view can be rebound to a different row.
        grid.BindingContextChanged += (object? _, EventArgs _) =>
        {
            grid.Children.Clear();
            if (grid.BindingContext is not WeekRow row) return;
            var name = new Label { Text = row.Name, FontSize = 12, LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 2, TextColor = Color.FromArgb("#344054"), VerticalOptions = LayoutOptions.Center, Margin = new Thickness(0, 0, 6, 0) };
            ToolTipProperties.SetText(name, row.Name);
            grid.Add(name);
            for (var index = 0; index < row.Cells.Count; index++)
            {
                var cell = row.Cells[index];
                // Empty cells get an id from their column index, and filled cells get one from the
                // occurrence id in N format (32 hex digits, no hyphens).
                var button = new Button { BindingContext = cell, AutomationId = cell.Item is null ? "RecurringEmpty" + index : "RecurringCell" + cell.Item.OccurrenceId.ToString("N"), WidthRequest = 38, HeightRequest = 36, FontSize = 17, Padding = 0, CornerRadius = 4, TextColor = Color.FromArgb("#344054"), IsEnabled = cell.Item is not null };
                // Binding to the WeekCell lets a refresh update the marker, colour, tooltip and
                // screen-reader text without recreating the button.
                button.SetBinding(Button.TextProperty, nameof(WeekCell.Marker)); button.SetBinding(Button.BackgroundColorProperty, nameof(WeekCell.Background)); button.SetBinding(ToolTipProperties.TextProperty, nameof(WeekCell.Caption)); button.SetBinding(SemanticProperties.DescriptionProperty, nameof(WeekCell.Caption));
                // Ignores clicks from a button no longer in this grid, from a grid rebound to
                // another row, or from a row dropped by a rebuild; cell.Item is read at click
                // time, so it carries the latest item.
                button.Clicked += (object? _, EventArgs _) => { if (button.Parent == grid && grid.BindingContext == row && _rows.Contains(row) && cell.Item is { } item) _open(item.OccurrenceId); };
                grid.Add(button, index + 1, 0);
            }
        };
        return grid;
    }
    /// <summary>
    /// 108 for the name plus 7 × 38 for the days plus 7 × 2 spacing gives 388, the width used
    /// throughout.
    /// </summary>
    private static Grid Columns() { var grid = new Grid { ColumnSpacing = 2, HeightRequest = 32, WidthRequest = 388 }; grid.ColumnDefinitions.Add(new(108)); foreach (var _ in Days) grid.ColumnDefinitions.Add(new(38)); return grid; }
    private string Text(string english, string german, string hungarian) => _language == "German" ? german : _language == "Hungarian" ? hungarian : english;
    /// <summary>
    /// Any stage not listed here shows the Closed text.
    /// </summary>
    private string Status(RecurringTaskStage stage) => stage switch { RecurringTaskStage.Planned => Text("Planned", "Geplant", "Tervezett"), RecurringTaskStage.Due => Text("Due", "Fällig", "Esedékes"), RecurringTaskStage.Overdue => Text("Overdue", "Überfällig", "Lejárt"), RecurringTaskStage.PartiallyCompleted => Text("Partly completed", "Teilweise abgeschlossen", "Részben kész"), RecurringTaskStage.WaitingForPc => Text("Completed - waiting for PC", "Abgeschlossen - wartet auf PC", "Kész - várakozás a PC-re"), RecurringTaskStage.ReceivedByPc => Text("Received by PC", "Vom PC empfangen", "A PC átvette"), RecurringTaskStage.NeedsReview => Text("Needs review", "Prüfung erforderlich", "Ellenőrzést igényel"), RecurringTaskStage.Missed => Text("Missed", "Nicht erledigt", "Elmaradt"), _ => Text("Closed", "Abgeschlossen", "Lezárt") };
    private sealed record WeekRow(Guid DefinitionId, string Name, IReadOnlyList<WeekCell> Cells);
    private sealed class WeekCell(RecurringWeekGridView owner, RecurringTaskPresentationItem? item) : INotifyPropertyChanged
    {
        private RecurringWeekGridView _owner = owner;
        public RecurringTaskPresentationItem? Item { get; private set; } = item;
        /// <summary>
        /// A null item or an unlisted stage shows "-" and, below, the grey background.
        /// </summary>
        public string Marker => Item?.Stage switch { RecurringTaskStage.ReceivedByPc => "✓", RecurringTaskStage.Overdue or RecurringTaskStage.NeedsReview or RecurringTaskStage.Missed => "!", RecurringTaskStage.PartiallyCompleted or RecurringTaskStage.WaitingForPc => "…", RecurringTaskStage.Due => "●", _ => "-" };
        public Color Background => Color.FromArgb(Item?.Stage switch { RecurringTaskStage.ReceivedByPc => "#ECFDF3", RecurringTaskStage.Overdue or RecurringTaskStage.NeedsReview or RecurringTaskStage.Missed => "#FEF3F2", RecurringTaskStage.PartiallyCompleted or RecurringTaskStage.WaitingForPc => "#FFFAEB", RecurringTaskStage.Due => "#EFF8FF", _ => "#F2F4F7" });
        /// <summary>
        /// Empty for cells with no occurrence; otherwise name, short date in the view's culture,
        /// and localized status, with the backup note added only when IsBackedUp is set.
        /// </summary>
        public string Caption => Item is null ? "" : Item.TaskName + " · " + Item.ScheduledDate.ToString("d", _owner._culture) + " · " + _owner.Status(Item.Stage) + (Item.IsBackedUp ? " · " + _owner.Text("Backup verified", "Backup geprüft", "Biztonsági másolat ellenőrizve") : "");
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Item is always replaced, but the event fires only when Stage or IsBackedUp differ; the
        /// empty property name tells bindings that every property changed.
        /// </summary>
        public void Update(RecurringTaskPresentationItem incoming) { var changed = Item?.Stage != incoming.Stage || Item?.IsBackedUp != incoming.IsBackedUp; Item = incoming; if (changed) PropertyChanged?.Invoke(this, new(string.Empty)); }
    }
}
