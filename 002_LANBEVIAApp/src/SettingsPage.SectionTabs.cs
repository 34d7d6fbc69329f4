/*
 * Builds the settings page's section navigation and its row content. SectionTabs swaps the scroll
 * panel between section views, recolours the tab buttons, filters tabs by a search query and
 * adjusts padding to the shell width. SettingsContent adds labelled rows to a stack and passes
 * picker and tap events to callbacks or to the owning page's RunSettingsActionAsync. Both classes
 * keep their collaborators in public fields, which must be set before any handler runs. The
 * buttons, tabLines and tabHosts lists are read with the same index as buttons, so each needs at
 * least as many items as buttons.
 */
namespace LANBEVIA.App;

public sealed partial class SettingsPage : ContentPage
{
    private sealed partial class RowHover
    {
        public View row;

        internal void OnPointerExited(object? sender, PointerEventArgs e)
        {
            // Removes the hover highlight by making the row transparent again, so row must be set
            // before the pointer leaves.
            row.BackgroundColor = Colors.Transparent;
        }
    }

    private sealed class SectionTabs
    {
        /// <summary>
        /// Index into sections of the section being shown. It is kept across searches, so a
        /// selection that still matches stays where it is.
        /// </summary>
        public int selected;
        public Label heading;
        public IReadOnlyList<(string, string, View)> sections;
        public ScrollView panel;
        public Func<bool>? isLight;
        public List<Button> buttons;
        public List<BoxView> tabLines;
        public SearchBar search;
        public List<View> tabHosts;
        public string noMatchesText;
        public Grid shell;
        public Grid body;

        internal async Task SelectSectionAsync(int index)
        {
            selected = index;
            heading.Text = sections[index].Item1;
            panel.Content = sections[index].Item3;
            // isLight is optional, and without it the light palette is used.
            ApplyInterfaceTheme(sections[index].Item3, isLight?.Invoke() ?? true);
            for (var i = 0; i < buttons.Count; i++)
            {
                var light = isLight?.Invoke() ?? true;
                // The selected tab gets blue text and the others get muted text. Only the selected
                // tab's underline gets a colour.
                buttons[i].TextColor = i == selected
                    ? Color.FromArgb(light ? "#185DBA" : "#81B6F5")
                    : light ? InterfaceMuted : Color.FromArgb("#B4C2D1");
                buttons[i].BorderWidth = 0;
                tabLines[i].Color = i == selected ? Color.FromArgb("#2167BC") : Colors.Transparent;
            }
            // The panel only scrolls back to the top once it has a platform handler.
            if (panel.Handler != null)
                await panel.ScrollToAsync(0, 0, false);
        }

        internal Func<Task> CreateTabCommand(int index)
        {
            // Each closure captures its own index, so every tab button opens its own section.
            return () => SelectSectionAsync(index);
        }

        internal Task ToggleSearchAsync()
        {
            // Showing the search bar gives it focus for typing. Hiding it empties the text, so the
            // next search starts from an empty query.
            search.IsVisible = !search.IsVisible;
            if (search.IsVisible)
                search.Focus();
            else
                search.Text = "";
            return Task.CompletedTask;
        }

        internal async void OnSearchTextChanged(object? sender, TextChangedEventArgs e)
        {
            // Null text counts as an empty query, and surrounding spaces are trimmed.
            var query = search.Text?.Trim() ?? "";
            // A section matches if its title contains the query, ignoring case in the current
            // culture, or if MatchesDesktopSearch finds the query in its view. An empty query
            // matches every section. Example: if "net" matches only section 2 while selected is 0,
            // tabs 0 and 1 are hidden and section 2 is selected.
            var matches = Enumerable.Range(0, sections.Count)
                .Where(index => query.Length == 0
                    || sections[index].Item1.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                    || MatchesDesktopSearch(sections[index].Item3, query))
                .ToArray();
            for (var i = 0; i < buttons.Count; i++)
                tabHosts[i].IsVisible = buttons[i].IsVisible = matches.Contains(i);
            if (matches.Length != 0)
                await SelectSectionAsync(matches.Contains(selected) ? selected : matches[0]);
            else
                panel.Content = new Label { Text = noMatchesText, TextColor = InterfaceMuted, FontFamily = "Segoe UI" };
        }

        internal void OnShellSizeChanged(object? sender, EventArgs e)
        {
            var width = shell.Width;
            // A width of 0, before layout, is not treated as compact. Example: 1000 gives a 264
            // column and 24/26 padding, while 1200 gives 288 and 42/36/42/28.
            var compact = width > 0 && width <= 1100;
            shell.ColumnDefinitions[0].Width = compact ? 264d : 288d;
            body.Padding = compact ? new Thickness(24, 26) : new Thickness(42, 36, 42, 28);
        }
    }

    private sealed class SettingsContent
    {
        public SettingsPageText text;
        public VerticalStackLayout content;
        public Func<int, Task>? languageChanged;
        public Picker language;
        public SettingsPage owner;
        public Picker theme;
        public Func<Task> light;
        public Func<Task> dark;
        public Action? signingComfortChanged;
        public Func<Task> lan;
        public View advanced;

        internal string PickName(string english, string german, string hungarian)
        {
            // The language is inferred from the localized SettingsMode text. Exactly
            // "Einstellungen" picks German, text starting with "Be" in any case picks Hungarian,
            // and anything else picks English.
            if (text.SettingsMode == "Einstellungen") return german;
            if (text.SettingsMode.StartsWith("Be", StringComparison.OrdinalIgnoreCase)) return hungarian;
            return english;
        }

        internal void AddSectionHeading(string caption)
        {
            content.Children.Add(new Label
            {
                Text = caption,
                FontSize = 14,
                FontAttributes = FontAttributes.Bold,
                TextColor = InterfaceMuted,
                Margin = new Thickness(0, 26, 0, 14)
            });
        }

        internal void AddRow(string caption, View control, string? detail = null)
        {
            var labels = new VerticalStackLayout { Spacing = 4, VerticalOptions = LayoutOptions.Center };
            labels.Children.Add(new Label { Text = caption, FontSize = 13, TextColor = InterfaceText, LineBreakMode = LineBreakMode.WordWrap });
            if (!string.IsNullOrWhiteSpace(detail))
                labels.Children.Add(new Label { Text = detail, FontSize = 11, TextColor = InterfaceMuted, LineBreakMode = LineBreakMode.WordWrap });

            // Column 0 (star) holds the caption and optional detail, and column 1 (auto) holds the
            // control at its own size. A 1-unit rule spanning both columns sits at the bottom of
            // the row as a divider.
            var row = new Grid { Padding = new Thickness(0, 18), MinimumHeightRequest = 82, ColumnSpacing = 12 };
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            row.Add(labels);
            row.Add(control, 1, 0);
            var rule = new BoxView
            {
                Color = Color.FromArgb("#E3E7ED"),
                HeightRequest = 1,
                VerticalOptions = LayoutOptions.End
            };
            row.Add(rule);
            Grid.SetColumnSpan(rule, 2);
            content.Children.Add(row);
        }

        internal async void OnLanguageChanged(object? sender, EventArgs eventArgs)
        {
            // A negative SelectedIndex, meaning nothing is chosen, is ignored.
            if (languageChanged != null && language.SelectedIndex >= 0)
                await languageChanged(language.SelectedIndex).ConfigureAwait(true);
        }

        internal async void OnThemeSelectionChanged(object? sender, EventArgs eventArgs)
        {
            // Index 0 means light and any other index means dark. The stored flag and the
            // page-wide theme only change when RunSettingsActionAsync returns true.
            if (await owner.RunSettingsActionAsync(
                text.Appearance,
                theme.SelectedIndex == 0 ? light : dark).ConfigureAwait(true))
            {
                owner._interfaceIsLight = theme.SelectedIndex == 0;
                ApplyInterfaceTheme(owner.Content, theme.SelectedIndex == 0);
            }
        }

        internal void OnSigningComfortChanged(object? sender, LANBEVIA.App.Services.SigningComfortOptions options)
        {
            // This only signals that the options changed; the options are not passed on.
            signingComfortChanged?.Invoke();
        }

        internal Task OnLanPairingTappedAsync()
        {
            return owner.RunSettingsActionAsync(text.LanPairing, lan);
        }

        internal async Task ShowInformationAndHelpAsync()
        {
            var page = new ContentPage
            {
                Title = text.SettingsMode,
                BackgroundColor = Color.FromArgb("#F4F6FA")
            };
            // Back pops the modal page pushed below. Row 0 is a fixed 64-unit strip for the
            // button, and row 1 fills the rest with the advanced view.
            var back = CreateButton(PickName("Back", "Zurück", "Vissza"), () => owner.Navigation.PopModalAsync(), false);
            var content = new Grid();
            content.RowDefinitions.Add(new RowDefinition(64));
            content.RowDefinitions.Add(new RowDefinition(GridLength.Star));
            content.Add(back);
            GridExtensions.Add(content, advanced, 0, 1);
            page.Content = content;
            await owner.Navigation.PushModalAsync(page).ConfigureAwait(true);
        }
    }
}
