using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using AppShell = LANBEVIA.App.AppShell;
using ButtonContentLayout = Microsoft.Maui.Controls.Button.ButtonContentLayout;
using Colors = Microsoft.Maui.Graphics.Colors;
using EntryKeyboard = Microsoft.Maui.Keyboard;
using ImagePosition = Microsoft.Maui.Controls.Button.ButtonContentLayout.ImagePosition;
using LayoutOptions = Microsoft.Maui.Controls.LayoutOptions;
using LANBEVIA.App.Services;
using FontAttributes = Microsoft.Maui.Controls.FontAttributes;
#if WINDOWS
using HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment;
using BrushColors = Microsoft.UI.Colors;
using SolidColorBrush = Microsoft.UI.Xaml.Media.SolidColorBrush;
#endif
using ScrollBarVisibility = Microsoft.Maui.ScrollBarVisibility;

namespace LANBEVIA.App;

public sealed partial class SettingsPage : ContentPage
{
    /// <summary>
    /// Builds the whole settings screen: a sidebar spanning all three rows, then header, body and
    /// footer in the right column. Sections must hold at least one entry, since the heading starts
    /// from sections[0]. With a null close, neither the back nor the done button is built.
    /// </summary>
    internal static Grid CreateApprovedSettingsShell(View header, IReadOnlyList<(string Name, string AutomationId, View Content)> sections, View footer, string backText, Func<Task> close, string doneText, IReadOnlyList<(string Text, string IconPath, Func<Task> Command)>? navigation = null, string searchText = "Search settings", string noMatchesText = "No matching settings", Func<bool>? isLight = null)
    {
        // One scroll view is reused for both the selected section and the search results; its
        // Content is replaced for each.
        var panel = new ScrollView { VerticalScrollBarVisibility = ScrollBarVisibility.Always, AutomationId = "SettingsContentScroll" };
        var selected = 0;
        var heading = new Label { Text = sections[0].Name, FontSize = 28, TextColor = InterfaceText, Margin = new Thickness(0, 0, 0, 18) };
        var tabs = new FlexLayout { Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap, Direction = Microsoft.Maui.Layouts.FlexDirection.Row, Margin = new Thickness(0, 0, 0, 22) };
        var buttons = new List<Button>();
        var tabLines = new List<BoxView>();
        var tabHosts = new List<View>();
        for (var position = 0; position < sections.Count; position++)
        {
            // Copy the loop variable so each tab's click handler shows its own section, not the
            // final value of position.
            var index = position;
            var button = CreateButton(sections[index].Name, () => ShowSection(index), false);
            button.AutomationId=sections[index].AutomationId;button.BackgroundColor=Colors.Transparent;button.FontSize=12;button.HeightRequest=36;button.Padding=new Thickness(10,0);button.Margin=new Thickness(0,0,8,4);button.CornerRadius=0;
            // Input-transparent so that clicks on the indicator still reach the tab button beneath
            // it.
            var line = new BoxView { HeightRequest = 2, VerticalOptions = LayoutOptions.End, InputTransparent = true, AutomationId = "SettingsTabIndicator" };
            tabLines.Add(line);
            // The host takes over the button's margin and the button's own margin is cleared, so
            // the indicator line, which shares the host cell, lines up with the button's edges
            // rather than with its outer margin.
            var host = new Grid{Margin=button.Margin};
            button.Margin=0;
            host.Add(button);
            host.Add(line);
            tabHosts.Add(host);
            buttons.Add(button);
            tabs.Children.Add(host);
        }
        var body = new Grid { Padding = new Thickness(42, 36, 42, 28), RowSpacing = 0, RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) } };
        body.Add(heading);
        body.Add(tabs, 0, 1);
        body.Add(panel, 0, 2);

        var sidebarHeader = new Grid { Padding = new Thickness(20, 20), ColumnSpacing = 12, ColumnDefinitions = { new ColumnDefinition(40), new ColumnDefinition(GridLength.Star) } };
        sidebarHeader.Add(new Image { Source = "garrilin_logo.png", WidthRequest = 40, HeightRequest = 40 });
        sidebarHeader.Add(new Label { Text="DocGarriLin", FontSize=24, FontAttributes = FontAttributes.Bold, TextColor = Color.FromArgb("#213B5B"), VerticalTextAlignment = TextAlignment.Center }, 1,0);
        var actions = new VerticalStackLayout { Spacing = 5, Padding = new Thickness(14, 16) };
        // A null navigation list leaves the sidebar with no action buttons.
        foreach (var item in navigation ?? Array.Empty<(string Text, string IconPath, Func<Task> Command)>())
        {
            var button = CreateButton(item.Text, item.Command, false);
            // The WinUI button centres its content by default; setting alignment on the native
            // view once the handler exists left-aligns icon and text. The entry whose icon path
            // contains "settings2" is given a highlighted background.
            button.ImageSource = item.IconPath; button.ContentLayout = new ButtonContentLayout(ImagePosition.Left, 12); button.BackgroundColor = item.IconPath.Contains("settings2") ? Color.FromArgb("#E0EAFA") : Colors.Transparent; button.TextColor = InterfaceText; button.BorderWidth=0;button.HeightRequest=44; button.FontSize=13;
#if WINDOWS
            button.HandlerChanged += (_, _) => { if (button.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.Button native) native.HorizontalContentAlignment = HorizontalAlignment.Left; };
#endif
            actions.Children.Add(button);
        }
        // Sidebar rows: fixed 88 for the logo header, the remaining height for scrolling actions,
        // and 40 for the version label.
        var sidebar = new Grid { BackgroundColor = Color.FromArgb("#F2F5F9"), RowDefinitions = { new RowDefinition(88), new RowDefinition(GridLength.Star), new RowDefinition(40) } };
        sidebar.Add(sidebarHeader);
        sidebar.Add(new ScrollView { Content = actions }, 0, 1);
        sidebar.Add(new Label { Text=AppVersionDisplay.ShortLabel, FontSize = 10, TextColor=InterfaceMuted, Padding=new Thickness(20,10)}, 0,2);

        var header_ = new Grid { Padding = new Thickness(24, 12), ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) } };
        header_.Add(header);
        var topActions = new HorizontalStackLayout { Spacing = 8, VerticalOptions = LayoutOptions.Center };
        // Each keystroke first makes every tab visible and recolours only the selected tab, then
        // rebuilds the results from scratch. Blank or whitespace text returns to the selected
        // section instead of showing results. Sections with no matching rows are left out, and
        // when none match the heading switches to noMatchesText.
        var search = new SearchBar { Placeholder = searchText, AutomationId = "SettingsSearch", FontSize=12, WidthRequest=220,IsVisible=false,BackgroundColor=Colors.Transparent}; var searchButton = CreateButton("", ToggleSearch, false); searchButton.ImageSource = "ui_search_normal.png"; searchButton.WidthRequest = 36; searchButton.MinimumWidthRequest = 0; searchButton.BackgroundColor = Colors.Transparent; searchButton.BorderWidth = 0; SemanticProperties.SetDescription(searchButton,searchText);search.TextChanged+=(_,e)=>{foreach(var host in tabHosts)host.IsVisible=true;for(var i=0;i<sections.Count;i++)buttons[i].TextColor=i==selected?Color.FromArgb("#2D5B91"):InterfaceText; if(string.IsNullOrWhiteSpace(e.NewTextValue)){ShowSection(selected);return;}heading.Text="Search";var results=new VerticalStackLayout{Spacing=10};int shown=0;for(var index=0;index<sections.Count;index++){var matchingRows=FindMatchingSettings(sections[index].Content,e.NewTextValue);if(matchingRows.Count==0)continue;var section=new Grid{Padding=new Thickness(14),RowSpacing=8,RowDefinitions={new RowDefinition(GridLength.Auto),new RowDefinition(GridLength.Auto)}};var title=new Label{Text=sections[index].Name,FontSize=16,FontAttributes=FontAttributes.Bold,TextColor=InterfaceText};GridExtensions.Add(section,title,0,0);var group=new VerticalStackLayout{Spacing=4,BackgroundColor=Colors.Transparent};foreach(var row in matchingRows)group.Children.Add(row);GridExtensions.Add(section,group,0,1);results.Children.Add(section);shown++;}if(shown==0){heading.Text=noMatchesText;results.Children.Add(new Label{Text="No matching settings",FontSize=16,TextColor=InterfaceText,Padding=new Thickness(16)});}panel.Content=results;};
        topActions.Children.Add(search); topActions.Children.Add(searchButton); if (close != null) { var menuButton = CreateButton(backText, close, false); menuButton.ImageSource = "ui_arrow_left_normal.png"; menuButton.BorderWidth=0; menuButton.BackgroundColor=Colors.Transparent; topActions.Children.Add(menuButton); }; header_.Add(topActions, 1, 0);

        var footerGrid = new Grid { Padding = new Thickness(16, 0), ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, BackgroundColor = Color.FromArgb("#F5F7FA") }; footerGrid.Add(footer); if (close != null) { var doneButton = CreateButton(doneText, close, false); doneButton.HeightRequest=30; doneButton.MinimumHeightRequest=0; footerGrid.Add(doneButton, 1, 0); }

        // Fixed 288-wide sidebar column; the header row is 72 high and the footer row 30, and the
        // body takes the remaining height.
        var shell = new Grid { ColumnDefinitions = { new ColumnDefinition(288), new ColumnDefinition(GridLength.Star) }, RowDefinitions = { new RowDefinition(72), new RowDefinition(GridLength.Star), new RowDefinition(30) }, BackgroundColor = Colors.White };
        shell.Add(sidebar); Grid.SetRowSpan(sidebar, 3); shell.Add(header_, 1, 0); shell.Add(body, 1, 1); shell.Add(footerGrid, 1, 2);
        // Tab rows are refitted on every resize because the wrapping flex layout can change how
        // many rows the tabs take up.
        shell.SizeChanged += (_, _) => FitTabsToRows(selected);
        // Shows the first section before theming, so its content is in place when colours and
        // fonts are applied.
        ShowSection(0);
        ApplyDesktopFont(shell);
        // Section contents are not all attached to the shell at this point, so each one gets the
        // desktop font separately.
        foreach (var section in sections)
            ApplyDesktopFont(section.Content);

        // Falls back to the light theme when no isLight callback is supplied.
        ApplyInterfaceTheme(shell, isLight?.Invoke() ?? true);
        return shell;

        Task ShowSection(int index)
        {
            selected = index;
            heading.Text = sections[index].Name;
            panel.Content = sections[index].Content;
            // The section is restyled on every switch, since it may have been built under the
            // other theme; the selected tab gets the accent and its indicator line.
            var light = isLight?.Invoke() ?? true;
            ApplyInterfaceTheme(sections[index].Content, light);
            for (var i = 0; i < buttons.Count; i++)
            {
                buttons[i].TextColor = i == selected ? Color.FromArgb(light ? "#185DBA" : "#81B6F5") : light ? InterfaceMuted : Color.FromArgb("#B4C2D1");
                tabLines[i].Color = i == selected ? Color.FromArgb("#2167BC") : Colors.Transparent;
            }
            FitTabsToRows(index);
            return Task.CompletedTask;
        }

        Task ToggleSearch()
        {
            search.IsVisible = !search.IsVisible;
            // Hiding the bar clears its text, which raises TextChanged and shows the selected
            // section again.
            if (search.IsVisible) search.Focus();
            else search.Text = "";
            return Task.CompletedTask;
        }

        // The rows of a section are the children of its layout (looked up through scroll views
        // and borders); a row matches when one of its labels contains the query.
        static List<View> FindMatchingSettings(View content, string query) => content switch
        {
            ScrollView { Content: View scrolled } => FindMatchingSettings(scrolled, query),
            Border { Content: View inner } => FindMatchingSettings(inner, query),
            Layout layout => layout.Children.OfType<View>().Where(row => MatchesDesktopSearch(row, query.Trim())).ToList(),
            _ => MatchesDesktopSearch(content, query.Trim()) ? [content] : []
        };

        // Tabs of one strip share a width, the widest tab's, so the wrapped rows line up; the
        // selected tab keeps its indicator.
        void FitTabsToRows(int index)
        {
            if (tabs.Width <= 0) return;
            var widest = buttons.Max(button => button.Measure(double.PositiveInfinity, double.PositiveInfinity).Width);
            var margin = tabHosts[0].Margin.HorizontalThickness;
            var perRow = Math.Max(1, (int)(tabs.Width / Math.Max(1, widest + margin)));
            var width = tabs.Width / Math.Min(perRow, tabHosts.Count) - margin;
            foreach (var host in tabHosts) host.WidthRequest = Math.Max(widest, width);
            for (var i = 0; i < tabLines.Count; i++)
                tabLines[i].Color = i == index ? Color.FromArgb("#2167BC") : Colors.Transparent;
        }
    }

    /// <summary>
    /// Builds the credits block: a divider line, a title, and a 48-wide logo beside the publisher
    /// name and version.
    /// </summary>
    internal static View CreatePublisherCredits()
    {
        var creditsStack = new VerticalStackLayout
        {
            Spacing=8, VerticalOptions=LayoutOptions.Center,
            Children =
            {
                new Label { AutomationId="PublisherCredits", FontSize=18, Text="Build and created by Alex Morgan", TextColor=InterfaceText, FontAttributes=FontAttributes.Bold , LineBreakMode=LineBreakMode.WordWrap},
                new Label { Text="DocGarriLin " + AppVersionDisplay.ShortLabel, FontSize=11, TextColor=InterfaceMuted}
            }
        };

        var logoGrid = new Grid { ColumnSpacing = 18, ColumnDefinitions = { new ColumnDefinition(48), new ColumnDefinition(GridLength.Star) } };
        logoGrid.Add(new Image { Source = "garrilin_logo.png", WidthRequest = 48, HeightRequest = 48 });
        logoGrid.Add(creditsStack, 1, 0);

        var panel = new VerticalStackLayout { Padding = new Thickness(12, 24), Spacing = 18 };
        panel.Children.Add(new BoxView { HeightRequest = 1, Color = Color.FromArgb("#E3E7ED") });
        panel.Children.Add(new Label { Text = "Credits", FontSize = 14, FontAttributes = FontAttributes.Bold, TextColor = InterfaceText });
        panel.Children.Add(logoGrid);
        return panel;
    }
}
