/*
 * Builds a page that shows a titled list of items (each a title and a detail) with optional action
 * buttons and a close button, in one of two layouts picked by platform. On WinUI the constructor
 * hands everything to CreateDesktopSurface, which adds a search box, a live match count, rows that
 * reflow when narrow, and a "copy report" button. Its labels come in English, German or Hungarian,
 * and it takes a light or dark colour set. Other platforms get a scrolling stack of cards with
 * wrapping action buttons and a close button pinned below. Both paths run button handlers through
 * a guard that disables the button while its task runs and reports exceptions as an alert. A
 * second constructor hosts an existing view in a scroll view instead.
 */
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Controls.Shapes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AppServices = LANBEVIA.App.Services;

namespace LANBEVIA.App;
public sealed partial class InfoListPage : ContentPage
{
    private static readonly Color PageBackground = Color.FromArgb("#EEF3F8");
    private static readonly Color PanelBackground = Color.FromArgb("#FFFFFF");
    private static readonly Color SoftBackground = Color.FromArgb("#F8FAFC");
    private static readonly Color BorderColor = Color.FromArgb("#CCD6E2");
    private static readonly Color TextColor = Color.FromArgb("#101828");
    private static readonly Color MutedColor = Color.FromArgb("#667085");
    private static readonly Color AccentColor = Color.FromArgb("#0F5E8C");

    /// <summary>
    /// The items and actions are enumerated once per layout: the desktop path copies them into
    /// arrays first, while the mobile path walks each sequence a single time. When close is null,
    /// closing pops this page from the modal stack.
    /// </summary>
    public InfoListPage(string title, string subtitle, IEnumerable<InfoListItem> items, Func<Task>? close = null, IEnumerable<InfoListAction>? actions = null, string closeText = "Close")
    {
        Title = title;
        BackgroundColor = PageBackground;
        if (DeviceInfo.Platform == DevicePlatform.WinUI)
        {
            // Items are materialised here so that every search keystroke in the desktop surface
            // filters the same fixed list rather than enumerating the caller's sequence again.
            // Errors from actions become an alert whose text comes from the friendly message
            // translator.
            Content = CreateDesktopSurface(title, subtitle, items.ToArray(), actions?.ToArray() ?? Array.Empty<InfoListAction>(), close ?? (() => Navigation.PopModalAsync()), closeText, text => Clipboard.Default.SetTextAsync(text), new AppServices.AppSettingsService().LightModeEnabled, reportError: exception => DisplayAlert("Error", AppServices.FriendlyErrorMessageService.Translate(exception), "OK"));
            return;
        }
        var stack = new VerticalStackLayout { Spacing = 10, Padding = new Thickness(18) };
        stack.Children.Add(CreateHeader(title, subtitle));
        foreach (var item in items)
            stack.Children.Add(CreateItemCard(item));

        var buttons = new FlexLayout { Direction = FlexDirection.Row, Wrap = FlexWrap.Wrap, AlignItems = FlexAlignItems.Start, JustifyContent = FlexJustify.Start, Margin = new Thickness(0, 6, 0, 0) };
        foreach (var action in actions ?? Array.Empty<InfoListAction>())
        {
            var button = CreateButton(action.Text, action.Primary);
            // Like the desktop path, this handler disables the button while the action runs and
            // reports a thrown exception instead of letting it escape the event handler.
            button.Clicked += async (_, _) => await RunGuardedAsync(button, action.Action);
            buttons.Children.Add(button);
        }
        // Passing true gives the close button the primary (filled accent) style.
        var closeButton = CreateButton(closeText, true);
        closeButton.Clicked += async (_, _) => await RunGuardedAsync(closeButton, () => close != null ? close() : Navigation.PopModalAsync());
        stack.Children.Add(buttons);

        // Row 0 takes the remaining height and scrolls, while row 1 sizes to the close button, so
        // the button stays visible however many cards there are.
        var footer = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Star },
                new RowDefinition { Height = GridLength.Auto }
            }
        };
        footer.Add(new ScrollView { Content = stack });
        closeButton.AutomationId = "InfoListClose";
        var footerActions = new HorizontalStackLayout
        {
            Padding = new Thickness(18, 8),
            HorizontalOptions = LayoutOptions.End,
            Children = { closeButton }
        };
        footer.Add(footerActions, 0, 1);
        Content = footer;
    }
    /// <summary>
    /// Hosts a ready-made view, such as the advanced settings, under the given title in the given
    /// theme. A view has one parent, so it is first taken from the page that showed it before.
    /// </summary>
    public InfoListPage(string title, Microsoft.Maui.Controls.View content, bool lightTheme)
    {
        Title = title;
        BackgroundColor = Color.FromArgb(lightTheme ? "#FFFFFF" : "#243141");
        // Detaching the view from the scroll view it was last hosted in lets it be re-parented
        // below; other parent types are left untouched.
        if (content.Parent is ScrollView previous) previous.Content = null;
        Content = new ScrollView { Content = content };
        SettingsPage.ApplyInterfaceTheme(content, lightTheme);
    }
    /// <summary>
    /// Serves as a re-entry guard: a second click while the first action is still awaited finds the
    /// button disabled and returns at once, so the action never overlaps itself. The finally block
    /// re-enables the button after success or failure alike.
    /// </summary>
    private async Task RunGuardedAsync(Button command, Func<Task> action)
    {
        if (!command.IsEnabled) return;
        command.IsEnabled = false;
        try { await action(); }
        catch (Exception exception) { await DisplayAlert("Error", AppServices.FriendlyErrorMessageService.Translate(exception), "OK"); }
        finally { command.IsEnabled = true; }
    }
    /// <summary>
    /// Lays out a fixed 58-wide logo column beside a star column for the title and subtitle, all
    /// inside a rounded white panel.
    /// </summary>
    private static Microsoft.Maui.Controls.View CreateHeader(string title, string subtitle)
    {
        var logo = new Microsoft.Maui.Controls.Image { Source = "garrilin_logo.png", Aspect = Aspect.AspectFit, Margin = 7};
        var logoBadge = new Border { WidthRequest = 58, HeightRequest = 48, BackgroundColor = Colors.Transparent, Stroke = Colors.Transparent, StrokeShape = new RoundRectangle { CornerRadius = 7 }, Content = logo };
        var text = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
        text.Children.Add(new Microsoft.Maui.Controls.Label { Text = title, FontSize = 24, FontAttributes = FontAttributes.Bold, TextColor = TextColor });
        text.Children.Add(new Microsoft.Maui.Controls.Label { Text = subtitle, FontSize = 13, TextColor = MutedColor, LineBreakMode = LineBreakMode.WordWrap });

        var row = new Grid
        {
            ColumnSpacing = 14,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = 58 },
                new ColumnDefinition { Width = GridLength.Star }
            }
        };
        row.Children.Add(logoBadge);
        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        return new Border
        {
            Padding = 14,
            BackgroundColor = PanelBackground,
            Stroke = BorderColor,
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            Content = row
        };
    }

    /// <summary>
    /// Each card has a 4-wide accent bar in the first column that stretches to the text's height,
    /// with the wrapping title and detail in the second column.
    /// </summary>
    private static Microsoft.Maui.Controls.View CreateItemCard(InfoListItem item)
    {
        var accent = new Microsoft.Maui.Controls.BoxView
        {
            BackgroundColor = AccentColor,
            CornerRadius = 2,
            VerticalOptions = LayoutOptions.Fill
        };
        var text = new VerticalStackLayout { Spacing = 4 };
        text.Children.Add(new Microsoft.Maui.Controls.Label { Text = item.Title, FontAttributes = FontAttributes.Bold, FontSize = 14, TextColor = TextColor });
        text.Children.Add(new Microsoft.Maui.Controls.Label { Text = item.Detail, FontSize = 12, TextColor = MutedColor, LineBreakMode = LineBreakMode.WordWrap });

        var row = new Grid
        {
            ColumnSpacing = 10,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = 4 },
                new ColumnDefinition { Width = GridLength.Star }
            }
        };
        row.Children.Add(accent);
        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        return new Border
        {
            Padding = 12,
            BackgroundColor = PanelBackground,
            Stroke = BorderColor,
            StrokeShape = new RoundRectangle { CornerRadius = 7 },
            Content = row
        };
    }

    /// <summary>
    /// Primary buttons are filled in the accent colour with white text; other buttons get a pale
    /// fill with dark text.
    /// </summary>
    private static Button CreateButton(string text, bool primary)
    {
        var button = new Button
        {
            Text = text,
            BackgroundColor = primary ? Color.FromArgb("#0F5E8C") : Color.FromArgb("#F8FAFC"),
            TextColor = primary ? Colors.White : Color.FromArgb("#182230"),
            BorderColor = primary ? Color.FromArgb("#0F5E8C") : Color.FromArgb("#C9D3E1"),
            BorderWidth = 1,
            CornerRadius = 6,
            Margin = new Thickness(0, 0, 8, 8),
            Padding = new Thickness(14, 8),
            MinimumHeightRequest = 38
        };
        // A fixed (non-relative) basis of 180 makes each button start at 180 units wide along the
        // row, which decides how many fit before the FlexLayout wraps.
        FlexLayout.SetBasis(button, new FlexBasis(180f, false));
        return button;
    }

    /// <summary>
    /// Maps a language code to the index used by the En helper below: "de" gives 1, "hu" gives 2,
    /// and null or any other code gives 0 (English).
    /// </summary>
    internal static int DesktopLanguageIndex(string? code) => code switch { "de" => 1, "hu" => 2, _ => 0 };
    internal static Grid CreateDesktopSurface(
        string title,
        string subtitle,
        IReadOnlyList<InfoListItem> items,
        IReadOnlyList<InfoListAction> actions,
        Func<Task> close,
        string closeText,
        Func<string, Task> copy,
        bool light,
        int language = -1,
        Func<Exception, Task>? reportError = null)
    {
        // Any negative language, including the default -1, means the stored preference is read. A
        // missing preference falls back to "en" and so to index 0.
        if (language < 0)
            language = DesktopLanguageIndex(AppServices.ApplicationPreferences.Default.Get("lanbevia.language", "en"));
        // Despite its name, picks the German or Hungarian string for index 1 or 2 and English for
        // anything else.
        string En(string en, string de, string hu) => language switch { 1 => de, 2 => hu, _ => en };
        var text = Color.FromArgb(light ? "#405E74" : "#E6EDF5");
        var muted = Color.FromArgb(light ? "#72808B" : "#B4C2D1");
        var line = Color.FromArgb(light ? "#DCE4EF" : "#40536A");
        var background = Color.FromArgb(light ? "#FFFFFF" : "#243141");
        // Factory for labels sharing the font, the current text colour and word wrapping; other
        // properties are set afterwards where a label needs to differ.
        Microsoft.Maui.Controls.Label L(string value, double size = 13, bool bold = false) => new()
        {
            Text = value,
            FontFamily = "Segoe UI",
            FontSize = size,
            FontAttributes = bold ? FontAttributes.Bold : FontAttributes.None,
            TextColor = text,
            LineBreakMode = LineBreakMode.WordWrap,
            VerticalTextAlignment = TextAlignment.Center
        };

        var count = L(string.Empty, 11);
        count.FontSize = 11;
        count.TextColor = muted;
        count.AutomationId = "InfoListCount";
        count.WidthRequest = 160;
        count.HorizontalTextAlignment = TextAlignment.End;
        count.HorizontalOptions = LayoutOptions.End;
        count.VerticalOptions = LayoutOptions.Center;
        var search = new SearchBar { AutomationId = "InfoListSearch", Placeholder = En("Search results", "Ergebnisse suchen", "Eredmények keresése"), FontFamily = "Segoe UI", FontSize = 12, MaximumWidthRequest = 300, HorizontalOptions = LayoutOptions.Start, BackgroundColor = Colors.Transparent, TextColor = text, PlaceholderColor = muted };
        // Serves as the DataTemplate factory, so each realised row is a new grid with its own
        // compactState and SizeChanged handler. Its labels bind to Title and Detail of the item
        // set as binding context.
        Microsoft.Maui.Controls.View Content()
        {
            var value = L(string.Empty);
            value.SetBinding(Microsoft.Maui.Controls.Label.TextProperty, "Detail");
            var title = L(string.Empty, 13, true);
            title.SetBinding(Microsoft.Maui.Controls.Label.TextProperty, "Title");
            var row = new Grid
            {
                ColumnSpacing = 24,
                Padding = new Thickness(16, 14),
                BackgroundColor = background,
                MinimumHeightRequest = 52,
                ColumnDefinitions = { new ColumnDefinition(200), new ColumnDefinition(GridLength.Star) },
                RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) }
            };
            row.Add(title);
            row.Add(value, 1, 0);
            var divider = new BoxView { HeightRequest = 1, Color = line, Margin = new Thickness(0, 13, 0, 0) };
            row.Add(divider, 0, 1);
            Grid.SetColumnSpan(divider, 2);
            // Starting at null ensures the first SizeChanged always applies a layout, even when it
            // would be the wide one.
            bool? compactState = null;
            row.SizeChanged += (_, _) =>
            {
                // Width 0 (not yet measured) counts as wide. A row 450 wide is compact: the detail
                // moves under the title in column 0, column 1 collapses to 0, and the divider
                // drops to row 2. A row 700 wide keeps the 200-wide title column beside the
                // detail.
                var compact = row.Width is > 0 and < 580;
                // Re-applying is skipped unless the mode actually flips, so repeated size events
                // during a resize do no grid work.
                if (compactState == compact) return;
                compactState = compact;
                row.ColumnDefinitions[0].Width = compact ? GridLength.Star : new GridLength(200);
                row.ColumnDefinitions[1].Width = compact ? 0 : GridLength.Star;
                Grid.SetColumn(value, compact ? 0 : 1);
                Grid.SetRow(value, compact ? 1 : 0);
                Grid.SetRow(divider, compact ? 2 : 1);
                // The third row is added only the first time the row turns compact; the count
                // check stops a second switch into compact mode from adding more rows.
                if (compact && row.RowDefinitions.Count == 2) row.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                row.RowSpacing = compact ? 6 : 0;
            };
            return row;
        }
        var list = new CollectionView { AutomationId = "InfoListResults", SelectionMode = SelectionMode.None, VerticalOptions = LayoutOptions.Fill, ItemsSource = items, EmptyView = L(En("No matching results", "Keine passenden Ergebnisse", "Nincs találat"), 13) };
        list.ItemTemplate = new DataTemplate(Content);
        // An empty or whitespace query matches every item; otherwise an item matches when its
        // title or detail contains the trimmed text, ignoring case under the current culture. For
        // example, query "dns" over 10 items with two matches shows "2 of 10 results" in English.
        void Filter()
        {
            var query = search.Text?.Trim() ?? string.Empty;
            var matched = items.Where(item => query.Length == 0 || item.Title.Contains(query, StringComparison.CurrentCultureIgnoreCase) || item.Detail.Contains(query, StringComparison.CurrentCultureIgnoreCase)).ToArray();
            // Assigning a new array replaces the whole source, and the EmptyView label appears
            // when nothing matches.
            list.ItemsSource = matched;
            count.Text = En($"{matched.Length} of {items.Count} results", $"{matched.Length} von {items.Count} Ergebnissen", $"{matched.Length} / {items.Count} eredmény");
        }
        search.TextChanged += (_, _) => Filter();
        // Called once up front so the count label is filled before the user types anything.
        Filter();
        var header = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, Padding = new Thickness(0, 6), MinimumHeightRequest = 52 };
        header.Add(search);
        header.Add(count, 1, 0);
        var titleRow = new Grid { ColumnDefinitions = { new ColumnDefinition(40), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 16, Padding = new Thickness(32, 18), BackgroundColor = background };
        titleRow.Add(new Microsoft.Maui.Controls.Image { Source = "garrilin_logo.png", WidthRequest = 40, HeightRequest = 40 });
        var titleText = L(subtitle, 11);
        titleText.TextColor = muted;
        titleRow.Add(new VerticalStackLayout { Spacing = 4, Children = { L(title, 22, true), titleText } }, 1, 0);
        var columnHeads = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(200), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 24,
            BackgroundColor = Color.FromArgb(light ? "#F2F5F9" : "#202B39"),
            Padding = new Thickness(16, 10)
        };
        columnHeads.Add(L(En("Item", "Eintrag", "Tétel"), 11, true));
        var detailsHeading = L(En("Details", "Details", "Részletek"), 11, true);
        columnHeads.Add(detailsHeading, 1, 0);
        // Hides the details heading below the same 580 width at which rows move their detail under
        // the title.
        columnHeads.SizeChanged += (_, _) => detailsHeading.IsVisible = columnHeads.Width >= 580;
        var content = new Grid
        {
            HorizontalOptions = LayoutOptions.Fill,
            Margin = new Thickness(32, 12, 32, 20),
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) }
        };
        content.Add(header);
        content.Add(columnHeads, 0, 1);
        content.Add(list, 0, 2);
        var footer = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            Padding = new Thickness(32, 10),
            BackgroundColor = Color.FromArgb(light ? "#F5F7FA" : "#1B2634")
        };
        var actionButtons = new FlexLayout { Direction = FlexDirection.Row, Wrap = FlexWrap.Wrap, AlignItems = FlexAlignItems.Center };
        // Works like RunGuardedAsync but routes exceptions to reportError. When reportError is
        // null the exception is swallowed, and in every case the button is re-enabled.
        async Task Run(Button command, Func<Task> action)
        {
            if (!command.IsEnabled) return;
            command.IsEnabled = false;
            try { await action(); }
            catch (Exception exception) { if (reportError != null) await reportError(exception); }
            finally { command.IsEnabled = true; }
        }
        foreach (var action in actions)
        {
            var command = CreateButton(action.Text, action.Primary);
            command.FontFamily = "Segoe UI";
            command.FontSize = 12;
            command.Margin = new Thickness(0, 0, 8, 0);
            command.Clicked += async (_, _) => await Run(command, action.Action);
            actionButtons.Children.Add(command);
        }
        var copyButton = CreateButton(En("Copy report", "Bericht kopieren", "Jelentés másolása"), false);
        copyButton.AutomationId = "InfoListCopy";
        copyButton.Margin = 0;
        copyButton.FontFamily = "Segoe UI";
        copyButton.ImageSource = light ? "ui_copy_normal.png" : "ui_copy_white.png";
        // The report always covers all items, not just those the search currently shows. With
        // title "Scan" and items A/1 and B/2 the copied text is "Scan", "A: 1" and "B: 2" on
        // separate lines.
        copyButton.Clicked += async (_, _) => await Run(copyButton, () => copy((title + Environment.NewLine + string.Join(Environment.NewLine, items.Select(item => item.Title + ": " + item.Detail)))));
        actionButtons.Children.Add(copyButton);
        footer.Add(actionButtons);
        var done = CreateButton(closeText, true);
        done.AutomationId = "InfoListClose";
        done.Margin = 0;
        done.FontFamily = "Segoe UI";
        done.MinimumWidthRequest = 100;
        // The close delegate goes through the same guard, so a second click cannot start a second
        // close while the first is still awaited.
        done.Clicked += async (_, _) => await Run(done, close);
        footer.Add(done, 1, 0);
        var surface = new Grid { BackgroundColor = background, RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) } };
        surface.Add(titleRow);
        surface.Add(content, 0, 1);
        surface.Add(footer, 0, 2);
        // The theme is applied after the whole tree is built, so it covers every child added
        // above.
        SettingsPage.ApplyInterfaceTheme(surface, light);
        return surface;
    }
}
