/*
 * Runs a modal picker over a flat list of department options, where ParentId 0 marks a top-level
 * department. The top level shows each department as a button that opens it. Inside a department,
 * that department and its direct children appear as checkboxes. Checked ids collect in one set
 * that survives moving between departments. Result completes once: with the checked ids on Save,
 * or with an empty list on Cancel or when the page disappears without either.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using LANBEVIA.Core.Services;

namespace LANBEVIA.App;

public sealed class DepartmentAssignmentPage : ContentPage
{
    private readonly IReadOnlyList<DepartmentAssignmentOption> _options;
    private readonly DepartmentAssignmentLabels _labels;
    private readonly bool _singleSelection;
    /// <summary>
    /// Continuations of Result run asynchronously, so a caller awaiting it does not resume inline
    /// inside CloseAsync or OnDisappearing.
    /// </summary>
    private readonly TaskCompletionSource<IReadOnlyList<int>> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Ids checked so far, across every department visited; in single-selection mode it never holds
    /// more than one id.
    /// </summary>
    private readonly HashSet<int> _selected = [];
    /// <summary>
    /// Maps each selectable option id to the checkbox now bound to it, so one change can be
    /// mirrored onto every visible box; it is emptied on each refresh and refilled as rows bind.
    /// </summary>
    private readonly Dictionary<int, CheckBox> _checks = [];
    private readonly Label _heading;
    private readonly Label _selection;
    private readonly Button _back;
    private readonly Button _save;
    private readonly SearchBar _search;
    private readonly CollectionView _list;
    /// <summary>
    /// Id of the opened department, or 0 while the top-level list is shown.
    /// </summary>
    private int _parent;
    /// <summary>
    /// Set while code itself assigns IsChecked, so the CheckedChanged handler skips those
    /// assignments instead of treating them as user input.
    /// </summary>
    private bool _changingChecks;
    /// <summary>
    /// Set before the modal is popped, so a second Save or Cancel click and the OnDisappearing that
    /// follows leave the result alone.
    /// </summary>
    private bool _closed;

    public Task<IReadOnlyList<int>> Result => _completion.Task;

    public DepartmentAssignmentPage(
        string title,
        IReadOnlyList<DepartmentAssignmentOption> options,
        DepartmentAssignmentLabels labels,
        bool singleSelection)
    {
        _options = options;
        _labels = labels;
        _singleSelection = singleSelection;
        Title = title;
        BackgroundColor = Color.FromArgb("#EEF3F8");

        var heading = new Label
        {
            Text = title,
            FontSize = 22,
            FontAttributes = FontAttributes.Bold,
            TextColor = Color.FromArgb("#101828")
        };
        _heading = new Label
        {
            FontSize = 18,
            FontAttributes = FontAttributes.Bold,
            TextColor = Color.FromArgb("#182230"),
            VerticalTextAlignment = TextAlignment.Center
        };
        _selection = new Label { FontSize = 13, TextColor = Color.FromArgb("#475467") };
        _back = new Button
        {
            Text = labels.Back,
            BackgroundColor = Colors.White,
            TextColor = Color.FromArgb("#182230"),
            CornerRadius = 6
        };
        _back.Clicked += (_, _) => ShowDepartments();

        var navigation = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 12
        };
        navigation.Add(_back, 0, 0);
        navigation.Add(_heading, 1, 0);

        _search = new SearchBar();
        _search.TextChanged += (_, _) => RefreshList();
        _list = new CollectionView { SelectionMode = SelectionMode.None, ItemTemplate = new DataTemplate(CreateRow) };
        _save = new Button
        {
            Text = labels.Save,
            IsEnabled = false,
            BackgroundColor = Color.FromArgb("#0F5E8C"),
            TextColor = Colors.White,
            CornerRadius = 6
        };
        // The result follows option order, not click order: checking 7 then 3, with options
        // ordered 3, 5, 7, gives [3, 7].
        _save.Clicked += async (_, _) => await CloseAsync(_options.Where(option => _selected.Contains(option.Id)).Select(option => option.Id).ToArray());

        var cancel = new Button
        {
            Text = labels.Cancel,
            BackgroundColor = Colors.White,
            TextColor = Color.FromArgb("#182230"),
            CornerRadius = 6
        };
        cancel.Clicked += async (_, _) => await CloseAsync([]);

        var actions = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 12 };
        actions.Add(cancel, 0, 0);
        actions.Add(_save, 1, 0);

        var layout = new Grid
        {
            Padding = 20,
            RowSpacing = 10,
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)
            }
        };
        layout.Add(heading, 0, 0);
        layout.Add(navigation, 0, 1);
        layout.Add(_search, 0, 2);
        layout.Add(_selection, 0, 3);
        layout.Add(_list, 0, 4);
        layout.Add(actions, 0, 5);
        Content = layout;
        // Runs last because RefreshList and UpdateSelection touch the back button, heading, list
        // and save button built above.
        ShowDepartments();
    }

    private View CreateRow()
    {
        var row = new Grid
        {
            Padding = new Thickness(8, 5),
            MinimumHeightRequest = 48,
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }
        };
        var open = new Button
        {
            FontSize = 16,
            Padding = new Thickness(12, 14),
            BackgroundColor = Colors.White,
            TextColor = Color.FromArgb("#182230"),
            CornerRadius = 6
        };
        // Drilling in clears the search so the new department's rows are not filtered by the
        // previous query.
        open.Clicked += (_, _) =>
        {
            if (row.BindingContext is not AssignmentRow assignmentRow)
                return;
            _parent = assignmentRow.Option.Id;
            _search.Text = "";
            RefreshList();
        };
        var label = new Label
        {
            FontSize = 16,
            VerticalTextAlignment = TextAlignment.Center,
            TextColor = Color.FromArgb("#182230")
        };
        var check = new CheckBox { VerticalOptions = LayoutOptions.Center, Color = Color.FromArgb("#0F5E8C") };
        var tap = new TapGestureRecognizer();
        // Flipping the box raises CheckedChanged, so tapping the label selects exactly as tapping
        // the checkbox does.
        tap.Tapped += (_, _) => check.IsChecked = !check.IsChecked;
        label.GestureRecognizers.Add(tap);
        check.CheckedChanged += (_, args) =>
        {
            if (_changingChecks || row.BindingContext is not AssignmentRow assignmentRow)
                return;
            var option = assignmentRow.Option;
            if (args.Value)
            {
                // In single mode with {5} selected, checking 7 leaves {7}, and the loop below
                // unchecks the box for 5 if it is bound.
                if (_singleSelection)
                    _selected.Clear();
                _selected.Add(option.Id);
            }
            else
                _selected.Remove(option.Id);
            _changingChecks = true;
            try
            {
                // Mirrors the set onto every bound checkbox; the flag keeps these assignments from
                // re-entering this handler.
                foreach (var pair in _checks)
                    pair.Value.IsChecked = _selected.Contains(pair.Key);
            }
            finally
            {
                _changingChecks = false;
            }
            UpdateSelection();
        };

        // The open button and the label share column 0; BindingContextChanged makes only one of
        // them visible.
        row.Add(open, 0, 0);
        row.Add(label, 0, 0);
        row.Add(check, 1, 0);
        row.BindingContextChanged += (_, _) =>
        {
            // Rows are recycled, so any map entry still pointing at this checkbox is dropped
            // before it is rebound to another option.
            foreach (var key in _checks.Where(pair => pair.Value == check).Select(pair => pair.Key).ToArray())
                _checks.Remove(key);
            if (row.BindingContext is not AssignmentRow assignmentRow)
                return;
            var option = assignmentRow.Option;
            // Rows are selectable only inside a department, so every top-level row shows as an
            // open button and never as a checkbox.
            var hasChildren = !assignmentRow.Selectable;
            open.IsVisible = hasChildren;
            label.IsVisible = check.IsVisible = !hasChildren;
            // The 00 format pads to two digits, so Number 3 and Name Sales give "03  Sales"; the
            // opened department's own row shows its name alone.
            open.Text = $"{option.Number:00}  {option.Name}";
            label.Text = option.Id == _parent ? option.Name : $"{option.Number:00}  {option.Name}";
            SemanticProperties.SetDescription(check, option.Name);
            _changingChecks = true;
            try
            {
                // Restores the box from the set without running the selection logic, because a
                // recycled box may have shown another option.
                check.IsChecked = _selected.Contains(option.Id);
            }
            finally
            {
                _changingChecks = false;
            }
            if (!hasChildren)
                _checks[option.Id] = check;
        };
        return row;
    }

    private void ShowDepartments()
    {
        _parent = 0;
        _search.Text = "";
        RefreshList();
    }

    private void RefreshList()
    {
        // Old entries point at rows about to be rebound; the new rows register themselves as they
        // bind.
        _checks.Clear();
        _back.IsVisible = _parent != 0;
        // _parent is only ever set from a shown row's option id, so First finds the opened
        // department.
        _heading.Text = _parent == 0
            ? _labels.Departments
            : _options.First(option => option.Id == _parent).Name;
        // The top level keeps options with ParentId 0; inside a department it keeps that
        // department and its direct children. Names are then matched by case-insensitive
        // substring, so "fin" keeps "Finance", and a null search text keeps everything.
        _list.ItemsSource = _options
            .Where(option =>
                (_parent == 0 ? option.ParentId == 0 : option.Id == _parent || option.ParentId == _parent)
                && option.Name.Contains(_search.Text ?? "", StringComparison.CurrentCultureIgnoreCase))
            .Select(option => new AssignmentRow(option, _parent != 0))
            .ToArray();
        UpdateSelection();
    }

    private void UpdateSelection()
    {
        // Save stays disabled until at least one id is selected.
        _save.IsEnabled = _selected.Count > 0;
        _selection.Text = $"{_labels.Selected}: {_selected.Count}";
    }

    private async Task CloseAsync(IReadOnlyList<int> result)
    {
        // Only the first close goes on; later calls return without touching the result.
        if (_closed)
            return;
        _closed = true;
        try
        {
            // If popping throws, Result faults with that exception instead of completing.
            await Navigation.PopModalAsync();
            _completion.TrySetResult(result);
        }
        catch (Exception exception)
        {
            _completion.TrySetException(exception);
        }
    }

    protected override bool OnBackButtonPressed()
    {
        // Inside a department, the hardware back button returns to the top-level list and is
        // consumed; only at the top level does it fall through to the default handling.
        if (_parent == 0)
            return base.OnBackButtonPressed();
        ShowDepartments();
        return true;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Covers a dismissal that bypassed Save and Cancel, so an awaiting caller still gets an
        // empty list.
        if (!_closed)
            _completion.TrySetResult([]);
    }

    /// <summary>
    /// List item pairing an option with whether it shows as a checkbox (true) or an open button
    /// (false).
    /// </summary>
    private sealed class AssignmentRow(DepartmentAssignmentOption option, bool selectable)
    {
        public DepartmentAssignmentOption Option { get; } = option;
        public bool Selectable { get; } = selectable;
    }
}
