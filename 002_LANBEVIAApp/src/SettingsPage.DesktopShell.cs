/*
 * Builds the desktop settings window and keeps the cloud-backup and LAN status displays in step
 * with whatever state a caller reports. CreateDesktopShell assembles a left navigation pane, a
 * search row, a content body with an optional preview and a footer, and wires navigation, search
 * and close buttons through closures over shared lists. The status-update methods write into
 * either desktop status labels and cards or the plain buttons, depending on which controls exist.
 * RunSettingsActionAsync wraps an async settings operation with a busy indicator, a status line
 * and an alert on failure.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using LANBEVIA.App.Services;

namespace LANBEVIA.App;

public sealed partial class SettingsPage : ContentPage
{
    public void UpdateDropboxStatus(string status, bool connected, bool syncing, bool needsRetry = false, bool? accountConfigured = null)
    {
        Color accent = DropboxStatusColor(connected, syncing, needsRetry);
        // When the desktop label exists the status goes there; otherwise it is appended to the
        // button caption, for example "Dropbox - Syncing" if _dropboxText is "Dropbox".
        if (_desktopDropboxStatus is not null)
        {
            _desktopDropboxStatus.Text = status;
            _desktopDropboxStatus.TextColor = accent;
        }
        else
        {
            _dropboxButton.Text = $"{_dropboxText} - {status}";
        }
        _dropboxButton.BackgroundColor = _interfaceIsLight ? Colors.White : Color.FromArgb("#243141");
        _dropboxButton.BorderColor = BorderColor;
        _dropboxButton.TextColor = _interfaceIsLight ? InterfaceText : Color.FromArgb("#E6EDF5");
        // A non-null accountConfigured overrides connected, so accountConfigured false hides
        // Disconnect even while connected is true.
        if (_disconnectDropbox is not null) _disconnectDropbox.IsVisible = _signedBackupAvailable && (accountConfigured ?? connected);
        _dropboxButton.IsVisible = _signedBackupAvailable;
        // A fresh card is built and only its Content is moved into the existing card, so the card
        // already placed in the layout stays where it is.
        if (_dropboxStatusCard is not null) _dropboxStatusCard.Content = CreateStatusCard(_dropboxStatusTitle, status, accent).Content;
    }

    /// <summary>
    /// Uses the same steps as UpdateDropboxStatus, including DropboxStatusColor for the accent, but
    /// for the Google Drive controls.
    /// </summary>
    public void UpdateGoogleDriveStatus(string status, bool connected, bool syncing, bool needsRetry = false, bool? accountConfigured = null)
    {
        Color accent = DropboxStatusColor(connected, syncing, needsRetry);
        if (_desktopGoogleDriveStatus is not null)
        {
            _desktopGoogleDriveStatus.Text = status;
            _desktopGoogleDriveStatus.TextColor = accent;
        }
        else
        {
            _googleDriveButton.Text = $"{_googleDriveText} - {status}";
        }
        _googleDriveButton.BackgroundColor = _interfaceIsLight ? Colors.White : Color.FromArgb("#243141");
        _googleDriveButton.BorderColor = BorderColor;
        _googleDriveButton.TextColor = _interfaceIsLight ? InterfaceText : Color.FromArgb("#E6EDF5");
        if (_disconnectGoogle is not null) _disconnectGoogle.IsVisible = _signedBackupAvailable && (accountConfigured ?? connected);
        _googleDriveButton.IsVisible = _signedBackupAvailable;
        if (_googleDriveStatusCard is not null) _googleDriveStatusCard.Content = CreateStatusCard(_googleDriveStatusTitle, status, accent).Content;
    }
    /// <summary>
    /// Has no button fallback, so with no desktop label the status appears only on the LAN card, if
    /// that card exists.
    /// </summary>
    public void UpdateLanStatus(string status, bool connected, bool syncing = false)
    {
        Color accent = DropboxStatusColor(connected, syncing, false);
        if (_desktopLanStatus is not null)
        {
            _desktopLanStatus.Text = status;
            _desktopLanStatus.TextColor = accent;
        }
        if (_lanStatusCard is not null) _lanStatusCard.Content = CreateStatusCard("LAN", status, accent).Content;
    }

    /// <summary>
    /// Language code 1 maps to German, 2 to Hungarian, and any other value to English.
    /// </summary>
    private string SettingsErrorMessage(Exception exception) => CustomerUiText.DescribeError(
        exception, _interfaceLanguage == 1 ? "German" : _interfaceLanguage == 2 ? "Hungarian" : "English");

    /// <summary>
    /// Returns true if the action completes and false if it throws, so callers branch on the result
    /// instead of catching the action's exceptions.
    /// </summary>
    private async Task<bool> RunSettingsActionAsync(string actionName, Func<Task> action)
    {
        _actionStatusLabel.Text = $"{actionName}...";
        _actionStatusLabel.TextColor = Color.FromArgb("#0F5E8C");
        _actionIndicator.IsVisible = true;
        _actionIndicator.IsRunning = true;
        try
        {
            await action();
            _actionStatusLabel.Text = _readyStatus;
            _actionStatusLabel.TextColor = Color.FromArgb("#136F38");
            return true;
        }
        catch (Exception exception)
        {
            string message = SettingsErrorMessage(exception);
            _actionStatusLabel.Text = $"{actionName}: {message}";
            _actionStatusLabel.TextColor = Color.FromArgb("#B42318");
            // The alert is awaited inside catch, so the indicator stays visible until the user
            // dismisses it.
            await DisplayAlert(actionName, message, "OK");
            return false;
        }
        finally
        {
            // Runs on both outcomes, so the indicator never stays spinning after the action ends.
            _actionIndicator.IsRunning = false;
            _actionIndicator.IsVisible = false;
        }
    }

    /// <summary>
    /// Requires at least one section, because sections[0] supplies the initial content and heading.
    /// The buttons and navRows lists stay index-aligned with sections, and the search handler
    /// depends on that alignment.
    /// </summary>
    internal static Grid CreateDesktopShell(View header, IReadOnlyList<(string Title, string AutomationId, View Content)> sections,
        View footer, string searchText = "Search settings", string backText = "Back", Func<Task>? close = null, string doneText = "Done",
        View? preview = null, string noMatchesText = "No matching settings")
    {
        VerticalStackLayout navigation = new() { Spacing = 4, Padding = new Thickness(8, 16) };
        ScrollView scroll = new() { Content = sections[0].Content, Padding = new Thickness(24, 16), BackgroundColor = Colors.White };
        Label heading = new() { Text = sections[0].Title, FontSize = 30, FontAttributes = FontAttributes.Bold, TextColor = TextColor };
        List<Button> buttons = [];
        List<Grid> navRows = [];
        // Icons are assigned by position, and the index is clamped to the last entry, so the
        // eighth section (index 7) and every later one reuse the seventh icon.
        string[] icons = ["\uE8A5", "\uE70A", "\uE753", "\uE8FD", "\uE790", "\uE713", "\uE90F"];
        foreach ((string title, string id, View content) in sections)
        {
            Button button = CreateButton(title, () =>
            {
                scroll.Content = content; heading.Text = title;
                foreach (Button candidate in buttons)
                {
                    // Rows are highlighted by matching AutomationId, so two sections sharing an id
                    // would both appear active.
                    bool active = candidate.AutomationId == id;
                    navRows[buttons.IndexOf(candidate)].BackgroundColor = active ? Color.FromArgb("#1E5D86") : Colors.Transparent;
                    candidate.TextColor = Colors.White;
                    candidate.FontAttributes = active ? FontAttributes.Bold : FontAttributes.None;
                }
                return Task.CompletedTask;
            }, false);
            button.AutomationId = id; button.FontSize = 15; button.MinimumHeightRequest = 54; button.BorderWidth = 0;
            button.TextColor = Colors.White; button.BackgroundColor = Colors.Transparent;
            // Only the first row starts highlighted, which matches the first section being shown
            // at startup.
            Grid row = new() { BackgroundColor = buttons.Count == 0 ? Color.FromArgb("#1E5D86") : Colors.Transparent };
            row.ColumnDefinitions.Add(new ColumnDefinition(34));
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            row.Add(new Label { Text = icons[Math.Min(buttons.Count, icons.Length - 1)], FontFamily = "Segoe MDL2 Assets", FontSize = 20, TextColor = Colors.White, VerticalTextAlignment = TextAlignment.Center, HorizontalTextAlignment = TextAlignment.Center }, 0);
            row.Add(button, 1);
            navRows.Add(row); buttons.Add(button);
            navigation.Children.Add(row);
            content.MaximumWidthRequest = 1100;
        }
        Grid body = new() { Padding = new Thickness(26, 24), RowSpacing = 20, ColumnSpacing = 24 };
        // The second column starts at width 0 so that the scroll view fills the body when there is
        // no preview.
        body.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star)); body.ColumnDefinitions.Add(new ColumnDefinition(0));
        body.RowDefinitions.Add(new RowDefinition(GridLength.Auto)); body.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        body.Add(heading, 0, 0); Grid.SetColumnSpan(heading, 2); body.Add(scroll, 0, 1);
        if (preview is not null)
        {
            Border previewFrame = new() { Content = preview, Stroke = BorderColor, BackgroundColor = Colors.White, StrokeShape = new RoundRectangle { CornerRadius = 6 }, VerticalOptions = LayoutOptions.Start };
            body.Add(previewFrame, 1, 1);
            body.SizeChanged += (_, _) =>
            {
                // The preview appears only at widths of 950 or more. At 900 it is hidden and its
                // column collapses to 0, and at 1000 the column becomes 320.
                previewFrame.IsVisible = body.Width >= 950;
                body.ColumnDefinitions[1].Width = previewFrame.IsVisible ? 320 : 0;
            };
        }

        SearchBar search = new() { Placeholder = searchText, WidthRequest = 320, MaximumWidthRequest = 320, FontSize = 14, HorizontalOptions = LayoutOptions.End, AutomationId = "SettingsSearch" };
        search.TextChanged += (_, args) =>
        {
            // An empty query matches every section, because Contains with an empty string is true,
            // so clearing the search restores all rows.
            string query = args.NewTextValue?.Trim() ?? "";
            for (int i = 0; i < sections.Count; i++)
            {
                bool match = MatchesDesktopSearch(sections[i].Content, query) ||
                    sections[i].Title.Contains(query, StringComparison.CurrentCultureIgnoreCase);
                buttons[i].IsVisible = match; navRows[i].IsVisible = match;
            }
            // If the shown content is the no-matches label or a now-hidden section, it is not
            // among the visible sections, so the first visible section is clicked to replace it.
            if (!buttons.Any(button => button.IsVisible))
                scroll.Content = new Label { Text = noMatchesText, FontFamily = "Segoe UI", TextColor = MutedTextColor };
            else if (!sections.Where((_, index) => buttons[index].IsVisible).Any(section => ReferenceEquals(section.Content, scroll.Content)))
                buttons.First(button => button.IsVisible).SendClicked();
        };
        Grid searchRow = new() { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 12 };
        searchRow.Add(header, 0, 0); searchRow.Add(search, 1, 0);
        searchRow.Padding = new Thickness(28, 8);

        HorizontalStackLayout brand = new() { Spacing = 12, Padding = new Thickness(22, 24), Children =
        {
            new Image { Source = "garrilin_logo.png", WidthRequest = 48, HeightRequest = 48, Aspect = Microsoft.Maui.Aspect.AspectFit },
            new Label { Text = "DocGarriLin", FontSize = 25, FontAttributes = FontAttributes.Bold, TextColor = Colors.White, VerticalTextAlignment = TextAlignment.Center }
        } };
        VerticalStackLayout bottom = new() { Padding = new Thickness(12, 16), Spacing = 14 };
        // Back and Done both call the same close delegate, and neither is created when close is
        // null.
        if (close is not null)
        {
            Button back = CreateButton(backText, close, false);
            back.BackgroundColor = Colors.Transparent; back.BorderWidth = 0; back.TextColor = Colors.White;
            bottom.Children.Add(back);
        }
        bottom.Children.Add(new Label { Text = AppVersionDisplay.ShortLabel, FontSize = 12, TextColor = Color.FromArgb("#CAD5E2"), Margin = new Thickness(14, 0) });
        Grid left = new() { BackgroundColor = Color.FromArgb("#253446"), RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) } };
        left.Add(brand, 0, 0); left.Add(new ScrollView { Content = navigation }, 0, 1); left.Add(bottom, 0, 2);
        Grid footerRow = new() { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, Padding = new Thickness(16, 8), BackgroundColor = Colors.White };
        footerRow.Add(footer, 0, 0);
        if (close is not null)
        {
            Button done = CreateButton(doneText, close, true);
            done.MinimumWidthRequest = 140;
            footerRow.Add(done, 1, 0);
        }
        // The 260-wide left pane spans all three rows, while the right column stacks the search
        // row (72), the body and the footer (66).
        Grid shell = new()
        {
            ColumnDefinitions = { new ColumnDefinition(260), new ColumnDefinition(GridLength.Star) },
            RowDefinitions = { new RowDefinition(72), new RowDefinition(GridLength.Star), new RowDefinition(66) },
            BackgroundColor = SoftPanelBackground
        };
        shell.Add(left, 0, 0); Grid.SetRowSpan(left, 3); shell.Add(searchRow, 1, 0); shell.Add(body, 1, 1); shell.Add(footerRow, 1, 2);
        ApplyDesktopFont(shell);
        // Only the first section's content is attached to the shell, so each section is styled
        // separately to cover pages not yet shown.
        foreach ((_, _, View content) in sections) ApplyDesktopFont(content);
        return shell;
    }
    private static void ApplyDesktopFont(View view)
    {
        // Labels and buttons that use the icon font keep it, so the navigation glyphs still
        // render.
        if (view is Label { FontFamily: not "Segoe MDL2 Assets" } label) label.FontFamily = "Segoe UI";
        if (view is Button { FontFamily: not "Segoe MDL2 Assets" } button) button.FontFamily = "Segoe UI";
        if (view is SearchBar search) search.FontFamily = "Segoe UI";
        // Recursion follows only Layout children and Border and ScrollView content, so views
        // nested in any other container keep their font.
        if (view is Layout layout) foreach (View child in layout.Children.OfType<View>()) ApplyDesktopFont(child);
        else if (view is Border { Content: View content }) ApplyDesktopFont(content);
        else if (view is ScrollView { Content: View scrolled }) ApplyDesktopFont(scrolled);
    }

    /// <summary>
    /// Only Label text is searched, so words that appear only on buttons, entries or other controls
    /// never count as a match.
    /// </summary>
    private static bool MatchesDesktopSearch(View view, string query) => view switch
    {
        Label label => label.Text?.Contains(query, StringComparison.CurrentCultureIgnoreCase) == true,
        Layout layout => layout.Children.OfType<View>().Any(child => MatchesDesktopSearch(child, query)),
        Border { Content: View content } => MatchesDesktopSearch(content, query),
        ScrollView { Content: View content } => MatchesDesktopSearch(content, query),
        _ => false
    };
}
