/*
 * Shows a modal page where the user picks a department icon, and hands the choice back through the
 * Result task, which completes with the chosen kind or null. The constructor builds a header with
 * the current icon, a search bar, a category picker, an empty-results label, a tile grid and a
 * cancel button. The search bar and the picker both refill the grid through one local
 * UpdateChoices routine. Tile taps and cancel both go through CloseAsync, and OnDisappearing
 * completes Result with null when the page leaves any other way.
 */
using Microsoft.Maui.Graphics;
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;

namespace LANBEVIA.App;

public sealed class DepartmentIconPickerPage : ContentPage
{
    /// <summary>
    /// Set by the first CloseAsync call, so later taps are ignored and OnDisappearing does not
    /// overwrite the chosen result with null.
    /// </summary>
    private bool _closing;

    public Task<DepartmentIconKind?> Result => _completion.Task;
    /// <summary>
    /// Continuations run asynchronously, so a caller awaiting Result does not resume inline inside
    /// the modal pop or the disappearing handler.
    /// </summary>
    private readonly TaskCompletionSource<DepartmentIconKind?> _completion =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public DepartmentIconPickerPage(string title, string department, DepartmentIconKind selected,
        string language, bool lightMode, string cancelText)
    {
        Title = title;
        // The light or dark colours are chosen once here and captured by the tile template below,
        // so a built page keeps its theme.
        var palette = (
            surface: Color.FromArgb(lightMode ? "#FFFFFF" : "#243141"),
            controlSurface: Color.FromArgb(lightMode ? "#EFF4FF" : "#304D70"),
            primaryText: Color.FromArgb(lightMode ? "#34465F" : "#E6EDF5"),
            secondaryText: Color.FromArgb(lightMode ? "#63758D" : "#AFC0D4"),
            border: Color.FromArgb(lightMode ? "#DCE4EF" : "#41536A")
        );
        BackgroundColor = palette.surface;
        // Rows in order: header, search, category, empty message, the star-sized icon grid that
        // takes the remaining height, and the cancel button.
        var layout = new Grid
        {
            Padding = 24,
            RowSpacing = 12,
            MaximumWidthRequest = 720,
            HorizontalOptions = LayoutOptions.Fill,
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

        var header = new Grid
        {
            ColumnSpacing = 16,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(64))
            }
        };
        header.Add(new VerticalStackLayout
        {
            Spacing = 4,
            Children =
            {
                new Label { Text = title, FontSize = 24, FontAttributes = FontAttributes.Bold, TextColor = palette.primaryText },
                new Label { Text = department, FontSize = 14, TextColor = palette.secondaryText,
                    LineBreakMode = LineBreakMode.WordWrap }
            }
        }, 0, 0);
        header.Add(new Image
        {
            Source = DepartmentIconCatalog.Get(selected).ImageSource(lightMode),
            WidthRequest = 52, HeightRequest = 52
        }, 1, 0);
        layout.Add(header);

        var search = new SearchBar
        {
            Placeholder = language is "German" or "de" ? "Symbole suchen" :
                language is "Hungarian" or "hu" ? "Ikonok keresése" : "Search icons",
            TextColor = palette.primaryText, PlaceholderColor = palette.secondaryText,
            BackgroundColor = palette.surface, AutomationId = "DepartmentIconSearch"
        };
        layout.Add(search, 0, 1);
        var all = language is "German" or "de" ? "Alle Kategorien" :
            language is "Hungarian" or "hu" ? "Minden kategória" : "All categories";
        // Index 0 is the all-categories entry, so picker index n maps to catalog category n - 1;
        // UpdateChoices depends on this offset.
        var category = new Picker
        {
            Title = language is "German" ? "Kategorie" : language is "Hungarian" ? "Kategória" : "Category",
            ItemsSource = new[] { all }.Concat(DepartmentIconCatalog.Categories.Select(item => item.Name(language))).ToList(),
            TextColor = palette.primaryText, BackgroundColor = palette.controlSurface,
            AutomationId = "DepartmentIconCategory"
        };
        layout.Add(category, 0, 2);
        var empty = new Label
        {
            Text = language is "German" or "de" ? "Keine passenden Symbole" :
                language is "Hungarian" or "hu" ? "Nincs megfelelő ikon" : "No matching icons",
            FontSize = 14, TextColor = palette.secondaryText, IsVisible = false,
            AutomationId = "DepartmentIconSearchEmpty"
        };
        layout.Add(empty, 0, 3);

        // Selection is turned off; a transparent button laid over each tile handles the pick
        // instead.
        var choices = new CollectionView
        {
            SelectionMode = SelectionMode.None,
            ItemsLayout = new GridItemsLayout(4, ItemsLayoutOrientation.Vertical)
            {
                HorizontalItemSpacing = 10, VerticalItemSpacing = 10
            },
            VerticalScrollBarVisibility = ScrollBarVisibility.Always,
            AutomationId = "DepartmentIconChoices",
            ItemTemplate = new DataTemplate(() =>
            {
                var icon = new Image
                {
                    WidthRequest = 72, HeightRequest = 72,
                    HorizontalOptions = LayoutOptions.Center, Aspect = Aspect.AspectFit
                };
                var name = new Label
                {
                    FontSize = 12, TextColor = palette.primaryText,
                    HorizontalTextAlignment = TextAlignment.Center,
                    LineBreakMode = LineBreakMode.WordWrap, MaxLines = 3
                };
                var content = new Grid
                {
                    Padding = 10, RowSpacing = 8, HeightRequest = 152,
                    RowDefinitions = { new RowDefinition(GridLength.Star), new RowDefinition(48) }
                };
                content.Add(icon);
                content.Add(name, 0, 1);
                var choose = new Button
                {
                    Text = "", BackgroundColor = Colors.Transparent, BorderWidth = 0,
                    Padding = 0, CornerRadius = 6
                };
                content.Add(choose);
                // Spanning both rows makes the whole tile, icon and caption, clickable.
                Grid.SetRowSpan(choose, 2);
                var tile = new Border
                {
                    Content = content, StrokeThickness = 1,
                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 }
                };
                // Tiles are recycled, so every visual property is set again each time a tile is
                // bound to a new option; the currently selected kind gets a blue stroke and the
                // control-surface fill.
                tile.BindingContextChanged += (_, _) =>
                {
                    // Ignores contexts that are not icon options, such as null while a tile is
                    // unbound.
                    if (tile.BindingContext is not DepartmentIconOption option) return;
                    icon.Source = option.ImageSource(lightMode);
                    name.Text = option.Name(language);
                    tile.Stroke = option.Kind == selected ? Color.FromArgb("#245FD7") : palette.border;
                    tile.BackgroundColor = option.Kind == selected
                        ? palette.controlSurface : palette.surface;
                    choose.AutomationId = $"DepartmentIcon{option.Kind}";
                    SemanticProperties.SetDescription(choose, name.Text);
                    ToolTipProperties.SetText(choose, name.Text);
                };
                choose.Clicked += async (_, _) =>
                {
                    if (tile.BindingContext is DepartmentIconOption option)
                        await CloseAsync(option.Kind);
                };
                return tile;
            })
        };
        void UpdateChoices()
        {
            // Before the initial selection below the index is still negative, and no search runs.
            if (category.SelectedIndex < 0) return;
            var categoryKey = category.SelectedIndex == 0 ? null
                : DepartmentIconCatalog.Categories[category.SelectedIndex - 1].Key;
            var matches = DepartmentIconCatalog.Search(search.Text, categoryKey);
            choices.ItemsSource = matches;
            empty.IsVisible = matches.Count == 0;
            // Each refill jumps back to the first tile so a new filter does not leave the view
            // scrolled partway down; it is skipped when there are no matches because there is no
            // item 0.
            if (matches.Count > 0) choices.ScrollTo(0, position: ScrollToPosition.Start, animate: false);
        }
        category.SelectedIndexChanged += (_, _) => UpdateChoices();
        search.TextChanged += (_, args) =>
        {
            // When typing starts in an empty box, the category resets to all so the search covers
            // the whole catalog; later edits keep any category the user then picks. The reset may
            // itself run UpdateChoices, so that keystroke can refill the grid twice.
            if (string.IsNullOrWhiteSpace(args.OldTextValue) && !string.IsNullOrWhiteSpace(args.NewTextValue))
                category.SelectedIndex = 0;
            UpdateChoices();
        };
        // FindIndex gives -1 when the selected icon's category is not listed, which becomes 0, the
        // all-categories entry; a category at catalog index 2 becomes picker index 3. Changing the
        // index raises SelectedIndexChanged, which fills the grid for the first time.
        category.SelectedIndex = DepartmentIconCatalog.Categories.ToList()
            .FindIndex(item => item.Key == DepartmentIconCatalog.Get(selected).Category) + 1;
        layout.Add(choices, 0, 4);

        var cancel = new Button
        {
            Text = cancelText, HeightRequest = 40, WidthRequest = 120, HorizontalOptions = LayoutOptions.End,
            TextColor = palette.primaryText, BackgroundColor = palette.controlSurface, CornerRadius = 6
        };
        cancel.Clicked += async (_, _) => await CloseAsync(null);
        layout.Add(cancel, 0, 5);

        // A layout narrower than 440 shows two tiles per row, for example at width 400; a wider
        // one shows four.
        layout.SizeChanged += (_, _) =>
        {
            if (choices.ItemsLayout is GridItemsLayout grid)
                grid.Span = layout.Width < 440 ? 2 : 4;
        };
        Content = layout;
    }

    /// <summary>
    /// Pops the modal first and only then completes Result, so the caller resumes after the picker
    /// is gone; a failed pop faults Result instead of escaping into the click handler.
    /// </summary>
    private async Task CloseAsync(DepartmentIconKind? icon)
    {
        // Stops a double tap, or cancel after a pick, from starting a second pop.
        if (_closing)
            return;

        _closing = true;
        try
        {
            await Navigation.PopModalAsync();
            _completion.TrySetResult(icon);
        }
        catch (Exception exception)
        {
            _completion.TrySetException(exception);
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();

        // Covers dismissal that bypasses CloseAsync, such as system back, so awaiting callers are
        // not left pending; during a CloseAsync pop the flag is already set and the result is left
        // to CloseAsync.
        if (!_closing)
            _completion.TrySetResult(null);
    }
}
