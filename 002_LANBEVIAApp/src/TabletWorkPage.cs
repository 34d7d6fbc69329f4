/*
 * Shows one department's recurring task occurrences and plain documents on a modal tablet page,
 * grouped under a today heading and an overdue heading, and reports which entry was picked through
 * the awaitable Result. The constructor turns each task into a WorkItem with a detail line and
 * merges the non-overdue ones with the documents. It then binds the non-empty groups to a grouped
 * CollectionView whose rows CreateRow builds. The back button, the hardware back key and every row
 * tap all end in CloseAsync, which pops the page once and completes Result with the choice or
 * null.
 */
namespace LANBEVIA.App;

/// <summary>
/// OccurrenceId is null for plain documents and set for recurring task occurrences; CreateRow uses
/// this to choose the automation id prefix.
/// </summary>
public sealed record TabletWorkChoice(Guid DocumentId, Guid? OccurrenceId);

public sealed record TabletWorkLabels(
    string Today,
    string Overdue,
    string Back,
    string Open,
    string Checks,
    string Week)
{
    /// <summary>
    /// Unlike the positional labels, Fields has a default and can be overridden with init; it names
    /// the count when a task has no required checks.
    /// </summary>
    public string Fields { get; init; } = "fields";
}

public sealed class TabletWorkPage : ContentPage
{
    /// <summary>
    /// RunContinuationsAsynchronously stops code awaiting Result from running inline inside
    /// CloseAsync while the page is still being popped.
    /// </summary>
    readonly TaskCompletionSource<TabletWorkChoice?> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Set by the first CloseAsync call, so a double tap, or a tap plus a back press, pops and
    /// completes only once.
    /// </summary>
    bool _closing;
    public Task<TabletWorkChoice?> Result => _completion.Task;

    public TabletWorkPage(
        string department,
        IReadOnlyList<LANBEVIA.Core.Services.RecurringTaskPresentationItem> tasks,
        IReadOnlyList<LANBEVIA.Core.Models.LANBEVIADocument> ordinaryDocuments,
        TabletWorkLabels labels)
    {
        Title = department;
        this.SetAppThemeColor(BackgroundColorProperty,
            Color.FromArgb("#F4F7F9"), Color.FromArgb("#172027"));

        var title = new Label
        {
            Text = department,
            FontSize = 24,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center
        };
        title.SetAppThemeColor(Label.TextColorProperty,
            Color.FromArgb("#172027"), Colors.White);

        var back = new Button
        {
            Text = labels.Back,
            AutomationId = "TabletWorkBack",
            CornerRadius = 6,
            MinimumHeightRequest = 48,
            BackgroundColor = Color.FromArgb("#126C88"),
            TextColor = Colors.White
        };
        back.Clicked += async (_, _) => await CloseAsync(null);

        var header = new Grid
        {
            ColumnDefinitions =
            {
                new(GridLength.Auto),
                new(GridLength.Star)
            },
            ColumnSpacing = 16
        };
        header.Add(back, 0, 0);
        header.Add(title, 1, 0);

        // When RequiredCheckCount is above zero the check counts are shown, otherwise the field
        // counts with the Fields label; for example 1 of 3 checks in ISO week 12 gives the date,
        // then "Week 12", then "1 / 3 checks" when the Week label is "Week" and Checks is
        // "checks".
        WorkItem[] dailyItems = tasks.Select(task => new WorkItem(
            new TabletWorkChoice(task.Document.Id, task.OccurrenceId),
            task.TaskName,
            $"{task.ScheduledDate:dd.MM.yyyy}  |  {labels.Week} {task.WeekKey.IsoWeek}  |  " +
                $"{(task.RequiredCheckCount > 0 ? task.CompletedCheckCount : task.CompletedFieldCount)} / " +
                $"{(task.RequiredCheckCount > 0 ? task.RequiredCheckCount : task.RequiredFieldCount)} " +
                $"{(task.RequiredCheckCount > 0 ? labels.Checks : labels.Fields)}",
            task.IsOverdue)).ToArray();
        // The today group lists non-overdue tasks first, then documents named by file name without
        // extension; their empty detail later hides the detail label.
        WorkItem[] ordinaryItems = dailyItems
            .Where(item => !item.Overdue)
            .Concat(ordinaryDocuments.Select(document => new WorkItem(
                new TabletWorkChoice(document.Id, null),
                Path.GetFileNameWithoutExtension(document.OriginalFileName),
                "",
                false)))
            .ToArray();
        WorkItem[] overdueItems = dailyItems.Where(item => item.Overdue).ToArray();
        var groups = new List<WorkGroup>();
        // Empty groups are skipped so no header appears without rows; with no tasks and no
        // documents the list has no groups at all.
        if (ordinaryItems.Length > 0)
            groups.Add(new WorkGroup(labels.Today, ordinaryItems));
        if (overdueItems.Length > 0)
            groups.Add(new WorkGroup(labels.Overdue, overdueItems));
        var list = new CollectionView
        {
            AutomationId = "TabletWorkList",
            IsGrouped = true,
            ItemsSource = groups,
            SelectionMode = SelectionMode.None,
            ItemTemplate = new DataTemplate(CreateRow),
            GroupHeaderTemplate = new DataTemplate(() =>
            {
                var label = new Label
                {
                    FontSize = 17,
                    FontAttributes = FontAttributes.Bold,
                    Margin = new Thickness(0, 20, 0, 10)
                };
                label.SetAppThemeColor(Label.TextColorProperty,
                    Color.FromArgb("#344451"), Color.FromArgb("#D5DFE6"));
                // Binds to WorkGroup.Title, since the header's binding context is the group
                // itself.
                label.SetBinding(Label.TextProperty, "Title");
                return label;
            })
        };

        var layout = new Grid
        {
            Padding = 20,
            RowDefinitions =
            {
                new(GridLength.Auto),
                new(GridLength.Star)
            },
            RowSpacing = 12
        };
        layout.Add(header, 0, 0);
        layout.Add(list, 0, 1);
        Content = layout;
    }

    /// <summary>
    /// A full-size button sits under an input-transparent text stack, so a tap anywhere on the row
    /// reaches the button while the labels stay on top visually.
    /// </summary>
    View CreateRow()
    {
        var button = new Button
        {
            Text = "",
            CornerRadius = 6,
            Padding = 16,
            MinimumHeightRequest = 92
        };
        button.SetAppThemeColor(BackgroundColorProperty,
            Colors.White, Color.FromArgb("#24333E"));

        var name = new Label
        {
            FontSize = 20,
            FontAttributes = FontAttributes.Bold,
            InputTransparent = true,
            HorizontalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.WordWrap
        };
        name.SetAppThemeColor(Label.TextColorProperty,
            Color.FromArgb("#172027"), Colors.White);

        var detail = new Label
        {
            FontSize = 14,
            InputTransparent = true,
            HorizontalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.WordWrap
        };
        detail.SetAppThemeColor(Label.TextColorProperty,
            Color.FromArgb("#526370"), Color.FromArgb("#C4D2DD"));

        var content = new VerticalStackLayout
        {
            Padding = 14,
            Spacing = 6,
            InputTransparent = true,
            VerticalOptions = LayoutOptions.Center,
            Children = { name, detail }
        };
        var row = new Grid
        {
            Margin = new Thickness(0, 0, 0, 12),
            MinimumHeightRequest = 92
        };
        row.Add(button);
        row.Add(content);

        // Rows can be reused for other items, so every value is set again on each binding change,
        // including a border width of 0 for non-overdue items.
        row.BindingContextChanged += (_, _) =>
        {
            if (row.BindingContext is not WorkItem item) return;
            name.Text = item.Name;
            detail.Text = item.Detail;
            detail.IsVisible = item.Detail.Length > 0;
            button.AutomationId = item.Choice.OccurrenceId is { } occurrenceId
                ? $"RecurringTask_{occurrenceId:N}"
                : $"TabletDocument_{item.Choice.DocumentId:N}";
            button.BorderWidth = item.Overdue ? 1 : 0;
            button.BorderColor = Color.FromArgb("#B43C38");
            SemanticProperties.SetDescription(button, item.Name + " " + item.Detail);
        };
        button.Clicked += async (_, _) =>
        {
            // BindingContext is read at click time, so a reused row reports the item it currently
            // shows.
            if (row.BindingContext is WorkItem item) await CloseAsync(item.Choice);
        };
        return row;
    }

    async Task CloseAsync(TabletWorkChoice? choice)
    {
        if (_closing) return;
        _closing = true;
        try
        {
            // The pop is skipped when the page is no longer in the modal stack, yet Result is
            // still completed.
            if (Navigation.ModalStack.Contains(this))
                await Navigation.PopModalAsync();
            _completion.TrySetResult(choice);
        }
        catch (Exception ex)
        {
            // A failed pop surfaces to whoever awaits Result; _closing stays true, so the close is
            // not attempted again.
            _completion.TrySetException(ex);
        }
    }
    protected override bool OnBackButtonPressed()
    {
        // Returning true stops the default back navigation, leaving CloseAsync to pop the page and
        // complete Result with null.
        _ = CloseAsync(null);
        return true;
    }

    sealed record WorkItem(
        TabletWorkChoice Choice,
        string Name,
        string Detail,
        bool Overdue);
    /// <summary>
    /// A grouped CollectionView takes each group as a collection of its items; Title supplies the
    /// header text.
    /// </summary>
    sealed class WorkGroup(
        string title,
        IEnumerable<WorkItem> items) : System.Collections.ObjectModel.ObservableCollection<WorkItem>(items)
    {
        public string Title { get; } = title;
    }
}
