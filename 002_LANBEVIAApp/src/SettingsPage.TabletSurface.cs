/*
 * Builds the tablet settings surface as a scrollable column of titled sections and
 * label-plus-control rows inside a three-row grid, then walks the finished tree to apply fonts and
 * the light or dark theme. ApplyInterfaceTheme and ApplyTabletSettingsFont both recurse through
 * layouts, scroll views and borders, so they reach nested controls. Theme colors are always
 * derived from the colors a view had when first themed, which are cached per view. PC-related
 * actions are attached afterwards: tablet buttons fill the shared _tabletPcActions layout once,
 * and the replacement-PC row is added to the administration panel when its section button is
 * clicked.
 */
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using LANBEVIA.App.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace LANBEVIA.App;

public sealed partial class SettingsPage : ContentPage
{
    /// <summary>
    /// Each callback is wired straight to its control, and the page keeps no reference to the
    /// surface. The language index selects texts and the language code, and isLight sets both the
    /// theme picker's initial item and the theme applied at the end.
    /// </summary>
    private View CreateTabletSettingsSurface(SettingsPageText text, Func<Task> close, Func<Task> lan, Func<Task> sync,
        Func<Task> updates, Func<Task> diagnostics, Func<Task> light, Func<Task> dark, bool isLight,
        Func<int, Task> languageChanged, int languageIndex, Func<string> syncStatus, View advanced,
        SigningComfortSettings? signingComfort = null, Action? signingComfortChanged = null)
    {
        var content = new VerticalStackLayout { Padding = new Thickness(38, 35), Spacing = 0 };
        // Texts follow the language picker order: 1 German, 2 Hungarian, anything else English.
        string Txt(string english, string german, string hungarian) => languageIndex switch { 1 => german, 2 => hungarian, _ => english };
        // The 24-unit top margin gives each section its visual gap, since the stack itself has
        // zero spacing.
        void Section(string title) => content.Children.Add(new Label { Text = title, FontSize = 13, FontAttributes = FontAttributes.Bold, TextColor = InterfaceMuted, Margin = new Thickness(0, 24, 0, 8) });
        // A row shows its title (and an optional detail line) on the left and the control on the right.
        void Row(string title, View control, string? detail = null)
        {
            var labels = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
            labels.Children.Add(new Label { Text = title, FontSize = 14, TextColor = InterfaceText });
            if (!string.IsNullOrEmpty(detail)) labels.Children.Add(new Label { Text = detail, FontSize = 12, TextColor = InterfaceMuted });
            // The star column lets the labels take all spare width, and the auto column sizes to
            // the control, so controls line up at the right edge.
            var row = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 12, Padding = new Thickness(0, 8) };
            row.Add(labels);
            row.Add(control, 1);
            content.Children.Add(row);
        }
        content.Children.Add(new Label { Text = text.SettingsMode, FontSize = 28, FontAttributes = FontAttributes.Bold, TextColor = InterfaceText, Margin = new Thickness(0, 0, 0, 24) });
        Section(Txt("Language & appearance", "Sprache & Darstellung", "Nyelv és megjelenés"));
        var language = new Picker { ItemsSource = new[] { "English", "Deutsch", "Magyar" }, SelectedIndex = languageIndex, AutomationId = "SettingsLanguagePicker", WidthRequest = 128, HeightRequest = 44, FontSize = 12, BackgroundColor = Colors.White, TextColor = InterfaceText };
        // Any change of selection is forwarded as the raw index, which must match the order used
        // by Txt: 0 English, 1 German, 2 Hungarian.
        language.SelectedIndexChanged += async (_, __) => await languageChanged(language.SelectedIndex);
        Row(Txt("Language", "Sprache", "Nyelv"), language);
        var theme = new Picker { ItemsSource = new[] { text.LightMode, text.DarkMode }, SelectedIndex = isLight ? 0 : 1, WidthRequest = 128, HeightRequest = 44, FontSize = 12, BackgroundColor = Colors.White, TextColor = InterfaceText, AutomationId = "SettingsThemePicker" };
        // Item 0 is the light text, so index 0 calls light and any other index calls dark.
        theme.SelectedIndexChanged += async (_, __) => await (theme.SelectedIndex == 0 ? light() : dark());
        Row(text.Appearance, theme);
        // Without signing settings the whole Signing section is left out; the change callback may
        // still be null and is guarded on each change.
        if (signingComfort is not null)
        {
            Section(Txt("Signing", "Unterschreiben", "Aláírás"));
            // Uses the same index mapping as Txt, e.g. index 2 gives "hu".
            var signingView = new SigningComfortSettingsView(signingComfort, languageIndex switch { 1 => "de", 2 => "hu", _ => "en" });
            signingView.OptionsChanged += (_, __) => signingComfortChanged?.Invoke();
            content.Children.Add(signingView);
        }
        Section(Txt("Connections", "Verbindungen", "Kapcsolatok"));
        // The cloud rows are built from the page's own status and button fields, not from new
        // controls.
        content.Children.Add(CloudAccountRow("Google Drive", "ui_hard_drive_normal.png", _desktopGoogleDriveStatus, _googleDriveButton, _disconnectGoogle));
        content.Children.Add(CloudAccountRow("Dropbox", "ui_cloud_normal.png", _desktopDropboxStatus, _dropboxButton, _disconnectDropbox));
        Row(text.LanPairing, CreateButton(Txt("Pair tablet", "Tablet koppeln", "Párosítás"), lan), null);
        // Added here even when empty; AttachTabletPcActions fills this layout later and makes it
        // visible.
        content.Children.Add(_tabletPcActions);
        Section(Txt("Sync", "Synchronisierung", "Szinkronizálás"));
        // syncStatus is read only once, while the surface is built, so the detail line does not
        // change afterwards. A null callback gives no detail line.
        Row(Txt("Last synced", "Zuletzt synchronisiert", "Utolsó szinkron"), CreateButton(Txt("Sync now", "Jetzt synchronisieren", "Szinkronizálás"), sync), syncStatus?.Invoke());
        Section(Txt("App", "App", "Alkalmazás"));
        Row(text.CheckUpdates, CreateButton(Txt("Check", "Prüfen", "Ellenőrzés"), updates), null);
        Row(DiagnosticsText(text), CreateButton(text.Open, diagnostics), null);
        // The Advanced view is shown inside a modal InfoListPage. Its theme is read from
        // _interfaceIsLight when the button is clicked, not from isLight.
        Row(Txt("Advanced", "Erweitert", "Speciális"), CreateButton(text.Open, async () => await Navigation.PushModalAsync(new InfoListPage(Txt("Advanced", "Erweitert", "Speciális"), advanced, lightTheme: _interfaceIsLight))), null);

        Grid footer = new()
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            Padding = new Thickness(32, 18),
            BackgroundColor = Colors.White
        };
        var back = CreateButton(Txt("Back", "Zurück", "Vissza"), close);
        back.AutomationId = "SettingsBackButton";
        back.HorizontalOptions = LayoutOptions.Start;
        back.ImageSource = "ui_arrow_left_normal.png";
        footer.Add(back);
        footer.Add(new Label { Text = $"FenvaLin {AppVersionDisplay.ShortLabel}", FontSize = 11, TextColor = InterfaceMuted, VerticalTextAlignment = TextAlignment.Center }, 1);

        // Row heights are 80 fixed, star, then auto. The footer is added without a row, so it sits
        // in row 0.
        Grid root = new()
        {
            RowDefinitions = { new RowDefinition(80), new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) },
            BackgroundColor = Color.FromArgb("#F4F6FA"),
            Children = { footer }
        };
        // The star row gives the scroll view all height left over after the fixed and auto rows.
        root.Add(new ScrollView { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Always }, 0, 1);
        // The null-forgiving operators assume the action indicator and status label were created
        // before this method runs.
        root.Add(new HorizontalStackLayout { Padding = new Thickness(38, 4), Children = { _actionIndicator!, _actionStatusLabel! } }, 0, 2);
        // Both passes run after every row is added, so all of them are styled. Views added later,
        // such as the replacement-PC row, are not covered by this call.
        ApplyTabletSettingsFont(root);
        ApplyInterfaceTheme(root, isLight);
        return root;
    }

    /// <summary>
    /// Themes one view and then its descendants. Colors are always transformed from the cached
    /// first-seen colors, so switching themes repeatedly does not drift.
    /// </summary>
    internal static void ApplyInterfaceTheme(View view, bool light)
    {
        // Needed because the recursion passes ScrollView and Border content without checking it
        // for null.
        if (view is null) return;

        // The factory runs only on a view's first visit. It records the background, the text color
        // for labels, buttons and pickers, the button border, and the BoxView line color.
        var original = OriginalInterfaceColors.GetValue(view, item =>
        {
            Color? text = item switch { Label label => label.TextColor, Button button => button.TextColor, Picker picker => picker.TextColor, _ => null };
            return new InterfaceColors(item.BackgroundColor, text, (item as Button)?.BorderColor, (item as BoxView)?.Color);
        })!;
        // The two appearance buttons keep their own background. Every other view gets its
        // background transformed.
        if (view is not Button button || (button.AutomationId != "SettingsAppearanceLight" && button.AutomationId != "SettingsAppearanceDark"))
            view.BackgroundColor = TransformInterfaceColor(original.Background, light);
        // A label is recolored only if its first-seen text color is a key of InterfaceDarkColors
        // and is not white. Other label colors stay as they were.
        if (view is Label label && original.Text is not null && !original.Text.Equals(Colors.White) && InterfaceDarkColors.ContainsKey(original.Text))
            label.TextColor = TransformInterfaceColor(original.Text, light);
        if (view is Button themedButton)
        {
            if (themedButton.StyleId == "DesktopSettingsCommand")
                SetDesktopCommandStates(themedButton, light);
            // Section buttons are checked against their current color: either blue shade counts as
            // selected and gets the blue for the target theme. Any other color gets the muted
            // color for that theme.
            if (themedButton.AutomationId?.StartsWith("SettingsSection", StringComparison.Ordinal) == true)
                themedButton.TextColor = themedButton.TextColor?.Equals(Color.FromArgb("#185DBA")) == true || themedButton.TextColor?.Equals(Color.FromArgb("#81B6F5")) == true ? Color.FromArgb(light ? "#185DBA" : "#81B6F5") : light ? InterfaceMuted : Color.FromArgb("#B4C2D1");
            else if (themedButton.AutomationId != "SettingsAppearanceLight" && themedButton.AutomationId != "SettingsAppearanceDark" && !(original.Text?.Equals(Colors.White) == true))
                themedButton.TextColor = TransformInterfaceColor(original.Text, light);
            themedButton.BorderColor = TransformInterfaceColor(original.Border, light);
        }
        // A picker with no recorded text color falls back to InterfaceText.
        if (view is Picker picker) picker.TextColor = TransformInterfaceColor(original.Text ?? InterfaceText, light);
        // The tab indicator keeps its color, while other BoxViews are recolored as lines.
        if (view is BoxView box && box.AutomationId != "SettingsTabIndicator") box.Color = TransformInterfaceColor(original.Line, light);
        // Only file assets whose names start with "ui_" are swapped for their theme variant. Other
        // images stay unchanged.
        if (view is Image image && image.Source is FileImageSource imageSource && imageSource.File.StartsWith("ui_", StringComparison.Ordinal))
            image.Source = TransformAssetPath(imageSource.File, light);
        if (view is Button imageButton && imageButton.ImageSource is FileImageSource buttonSource && buttonSource.File.StartsWith("ui_", StringComparison.Ordinal))
            imageButton.ImageSource = TransformAssetPath(buttonSource.File, light);
        // Layout takes precedence, so a view is descended into by exactly one of the three
        // branches.
        if (view is Layout layout)
            foreach (var child in layout.Children.OfType<View>()) ApplyInterfaceTheme(child, light);
        else if (view is ScrollView scrollView)
            ApplyInterfaceTheme(scrollView.Content, light);
        else if (view is Border border)
            ApplyInterfaceTheme(border.Content, light);
    }

    /// <summary>
    /// Overrides button height and font size on every button, including the 44 and 12 already set
    /// by the surface.
    /// </summary>
    private static void ApplyTabletSettingsFont(View view)
    {
        // Bold labels, such as section headers and the page title, use the bold font face.
        if (view is Label label)
            label.FontFamily = label.FontAttributes.HasFlag(FontAttributes.Bold) ? "ManropeBold" : "Manrope";
        if (view is Button button) { button.FontFamily = "Manrope"; button.CornerRadius = 4; button.HeightRequest = 44; button.FontSize = 12; }
        if (view is Picker picker) picker.FontFamily = "Manrope";
        if (view is Layout layout)
            foreach (var child in layout.Children.OfType<View>()) ApplyTabletSettingsFont(child);
        else if (view is ScrollView scrollView && scrollView.Content is { } content) ApplyTabletSettingsFont(content);
        else if (view is Border border && border.Content is { } borderContent) ApplyTabletSettingsFont(borderContent);
    }

    /// <summary>
    /// Removes the view from a Layout parent, if any, and resets its grid position and spans to
    /// defaults. This way no old row or column carries over when it is placed in another grid.
    /// </summary>
    private static void DetachSettingsView(View view)
    {
        if (view.Parent is Layout parent) parent.Children.Remove(view);
        Grid.SetRow(view, 0);
        Grid.SetColumn(view, 0);
        Grid.SetColumnSpan(view, 1);
        Grid.SetRowSpan(view, 1);
    }

    /// <summary>
    /// Allowed only once, and only when a signed backup is available. Single throws unless exactly
    /// one administration button and exactly one content scroll exist.
    /// </summary>
    public void AttachReplacementPcAction(Func<Task> open)
    {
        ArgumentNullException.ThrowIfNull(open);
        if (_replacementPcAttached) throw new InvalidOperationException("Replacement-PC Settings action is already attached.");
        if (!_signedBackupAvailable) throw new InvalidOperationException("Replacement-PC handover is a desktop administration action.");
        var admin = ReplacementDescendants(this).OfType<Button>().Single(button => button.AutomationId == "SettingsSectionAdministration");
        var panel = ReplacementDescendants(this).OfType<ScrollView>().Single(view => view.AutomationId == "SettingsContentScroll");
        // Set only after both lookups succeed, so a failed lookup leaves the method callable
        // again.
        _replacementPcAttached = true;
        admin.Clicked += (_, _) =>
        {
            // The panel content is checked on each click, because the section may have replaced it
            // since the handler was attached.
            if (panel.Content is not VerticalStackLayout content)
                throw new InvalidOperationException("Administration section changed; replacement action was not attached.");
            // Repeated clicks see the existing row and add nothing more.
            if (ReplacementDescendants(content).Any(view => view.AutomationId == "SettingsReplacementPc"))
                return;
            var replacementText = new ReplacementPcText(_interfaceLanguage switch { 1 => "de", 2 => "hu", _ => "en" });
            var title = replacementText.Title;
            var row = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(new GridLength(48)) },
                ColumnSpacing = 12,
                MinimumHeightRequest = 48
            };
            row.Add(RoadmapControls.Text(title, _interfaceIsLight, 13));
            var button = RoadmapControls.Tool("SettingsReplacementPc", "files", title, _interfaceIsLight);
            // Runs the action through RunSettingsActionAsync under the localized title.
            button.Command = new Command(async () => await RunSettingsActionAsync(title, open));
            row.Add(button, 1, 0);
            content.Children.Add(row);
        };
    }

    /// <summary>
    /// Yields the elements depth-first, in pre-order, along logical children. Elements that are not
    /// visual are skipped, but their children are still visited.
    /// </summary>
    private static IEnumerable<VisualElement> ReplacementDescendants(Element root)
    {
        if (root is VisualElement visual) yield return visual;
        foreach (var child in ((IElementController)root).LogicalChildren)
            foreach (var item in ReplacementDescendants(child)) yield return item;
    }

    /// <summary>
    /// Tablet-only and one-time: it throws when a signed backup is available or when buttons were
    /// already added.
    /// </summary>
    public void AttachTabletPcActions(Func<Task> changePc, Func<Task> savedWork)
    {
        ArgumentNullException.ThrowIfNull(changePc);
        ArgumentNullException.ThrowIfNull(savedWork);
        if (_signedBackupAvailable || _tabletPcActions.Children.Count != 0)
            throw new InvalidOperationException("Tablet PC actions require one tablet settings surface.");
        var changeText = _interfaceLanguage switch { 1 => "PC wechseln", 2 => "PC cseréje", _ => "Change PC" };
        var savedText = _interfaceLanguage switch { 1 => "Gespeicherte PC-Daten", 2 => "Mentett PC-adatok", _ => "Saved PC work" };
        var change = CreateButton(changeText, () => RunSettingsActionAsync(changeText, changePc));
        change.AutomationId = "SettingsChangePc";
        change.ImageSource = "ui_refresh_cw_normal.png";
        var saved = CreateButton(savedText, () => RunSettingsActionAsync(savedText, savedWork));
        saved.AutomationId = "SettingsSavedPcWork";
        saved.ImageSource = "ui_files_normal.png";
        _tabletPcActions.Add(change);
        _tabletPcActions.Add(saved);
        // The layout is made visible only once both buttons are in it.
        _tabletPcActions.IsVisible = true;
    }
    /// <summary>
    /// Pops the top modal only if it is a SettingsPage, then always runs the update check.
    /// </summary>
    internal static async Task CheckForUpdatesFromSettingsAsync(INavigation navigation, Func<Task> checkUpdates)
    {
        if (navigation.ModalStack.LastOrDefault() is SettingsPage) await navigation.PopModalAsync();
        await checkUpdates();
    }
}
