/*
 * Arranges and restyles the tablet version of the main page. ConfigureTabletReader moves the
 * document-reader controls into a three-row grid: toolbar, preview and action bar. Size changes on
 * that grid call ReflowTabletPreview, which on Android rescales each page layer to the preview
 * width. ApplyTabletDimensions moves home-screen header, footer and summary elements based on tile
 * column count and two size flags from WorkspaceInterfacePolicy. RefreshTabletInterface recounts
 * today's documents, rewrites labels in three languages and applies light or dark colors through
 * ApplyTabletChromeTheme. Both home-screen methods return early while _tabletHome is null.
 */
using Microsoft.Maui.Devices;
using LANBEVIA.App.Services;
using LANBEVIA.Core.Services;

namespace LANBEVIA.App;

public partial class MainPage
{
    /// <summary>
    /// Builds the reader grid. Row 0 is sized to the toolbar, row 1 takes all remaining height for
    /// the preview, and row 2 is a fixed 62-unit action bar. Each reused control goes through
    /// DetachInterfaceView or MoveInterfaceView before it is placed in a new container, and the
    /// finished grid replaces PreviewPanel's content.
    /// </summary>
    void ConfigureTabletReader()
    {
        var layout = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(62)
            },
            BackgroundColor = Color.FromArgb("#C6CBD2")
        };

        DetachInterfaceView(MobileDocumentToolbar);
        MobileDocumentToolbar.StrokeThickness = 0;
        MobileDocumentToolbar.Padding = new Thickness(24, 16);
        MobileDocumentToolbar.Margin = new Thickness(0);
        MobileDocumentToolbar.MinimumHeightRequest = 80;
        // With no shadow, no stroke and a plain rectangle shape, the toolbar becomes a flat band
        // across the top row.
        MobileDocumentToolbar.ClearValue(VisualElement.ShadowProperty);
        MobileDocumentToolbar.StrokeShape = new Microsoft.Maui.Controls.Shapes.Rectangle();

        // The columns are a 44-unit slot for the back button, a star column for the stacked title
        // labels and an auto column for the page navigator label.
        var title = new Grid { ColumnSpacing = 14, ColumnDefinitions = { new ColumnDefinition(44), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) } };
        MoveInterfaceView(MobileToolbarBackButton, title, 0);
        StyleTabletButton(MobileToolbarBackButton, "ui_arrow_left_normal.png", true);
        var titleBlock = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
        MoveInterfaceView(MobileDocumentTitleLabel, titleBlock, 0);
        MoveInterfaceView(MobileDocumentCalendarLabel, titleBlock, 0);
        MoveInterfaceView(MobileOperatorLabel, titleBlock, 0);
        title.Add(titleBlock, 1, 0);
        MobileDocumentTitleLabel.FontFamily = "Manrope";
        MobileDocumentTitleLabel.FontSize = 14;
        MoveInterfaceView(PreviewPageNavigatorLabel, title, 2);
        PreviewPageNavigatorLabel.FontFamily = "Manrope";
        PreviewPageNavigatorLabel.FontSize = 11;
        MobileDocumentToolbar.Content = title;
        layout.Add(MobileDocumentToolbar);

        DetachInterfaceView(PreviewViewportBorder);
        PreviewViewportBorder.Padding = new Thickness(0);
        PreviewViewportBorder.StrokeThickness = 0;
        // HeightRequest -1 clears the fixed height and a minimum of 0 lets the surface shrink, so
        // the preview follows the star row instead of forcing its own height.
        PreviewSurface.MinimumHeightRequest = 0;
        PreviewSurface.HeightRequest = -1;
        layout.Add(PreviewViewportBorder, 0, 1);

        var actions = new Grid { Padding = new Thickness(24, 8), BackgroundColor = Colors.White, ColumnSpacing = 8, ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(44) } };
        MoveInterfaceView(MobileNextFieldButton, actions, 0);
        MobileNextFieldButton.HorizontalOptions = LayoutOptions.Start;
        MoveInterfaceView(MobileToolbarSignButton, actions, 1);
        // The chained assignment gives both buttons the same 44-unit height.
        MobileNextFieldButton.HeightRequest = MobileToolbarSignButton.HeightRequest = 44;
        MoveInterfaceView(MobileWorkflowButton, actions, 2);
        StyleTabletButton(MobileWorkflowButton, "ui_layers_normal.png", true);
        layout.Add(actions, 0, 2);
        PreviewPanel.Content = layout;
        // Every resize of the reader grid reflows the page layers, so rotation or split-screen
        // changes rescale the pages.
        layout.SizeChanged += (_, _) => ReflowTabletPreview();
    }

    /// <summary>
    /// Sets each page layer to a width of max(200, surface width - 44) times _previewZoom and keeps
    /// its aspect ratio. For example, with a surface 844 wide and zoom 1 the width is 800, and a
    /// 600×848 layer becomes 800×about 1130.7. On other platforms, or before the surface has a
    /// width, nothing changes.
    /// </summary>
    void ReflowTabletPreview()
    {
        if (DeviceInfo.Platform != DevicePlatform.Android || PreviewSurface.Width <= 0) return;
        foreach (var layer in _pageLayers.Values)
        {
            // A layer without a positive requested size has no usable ratio, and dividing by a
            // zero width would give infinity, so it is skipped.
            if (layer.WidthRequest <= 0 || layer.HeightRequest <= 0) continue;
            var aspect = layer.HeightRequest / layer.WidthRequest;
            var width = Math.Max(200, PreviewSurface.Width - 44) * _previewZoom;
            // A layer already within half a unit of the target is left alone, so repeated
            // SizeChanged events do not keep rewriting sizes and overlays.
            if (Math.Abs(layer.WidthRequest - width) < .5) continue;
            layer.WidthRequest = width; layer.HeightRequest = width * aspect;
            // A wrapping Border gets the same size, and UpdateFieldOverlayBounds then moves the
            // field overlays to the layer's new bounds.
            if (layer.Parent is Border border) { border.WidthRequest = width; border.HeightRequest = width * aspect; }
            UpdateFieldOverlayBounds(layer);
        }
    }

    /// <summary>
    /// Derives three flags from the home grid's current size: narrow (one tile column),
    /// compactHeading and shortLandscape. In every ternary below, shortLandscape is checked first,
    /// then compactHeading, then narrow.
    /// </summary>
    void ApplyTabletDimensions(Grid body)
    {
        if (_tabletHome is null) return;
        var columns = WorkspaceInterfacePolicy.TabletColumns(_tabletHome.Width);
        // The items layout is replaced only when the span changes. If the current layout is not a
        // GridItemsLayout, the null span never equals columns, so it is replaced too.
        if ((MobileDepartmentsView.ItemsLayout as GridItemsLayout)?.Span != columns)
            MobileDepartmentsView.ItemsLayout = new GridItemsLayout(columns, ItemsLayoutOrientation.Vertical) { HorizontalItemSpacing = 16, VerticalItemSpacing = 16 };
        var narrow = columns == 1;
        var compactHeading = WorkspaceInterfacePolicy.CompactTabletHeading(_tabletHome.Width, _tabletHome.Height);
        var shortLandscape = WorkspaceInterfacePolicy.ShortLandscapeTablet(_tabletHome.Width, _tabletHome.Height);
        var logoSize = shortLandscape ? 40d : WorkspaceInterfacePolicy.TabletLogoDisplaySize(compactHeading);
        HeaderLogoImage.WidthRequest = HeaderLogoImage.HeightRequest = logoSize;
        // For example, shortLandscape gives 16,6; a compact narrow heading gives 20,14,20,14; and
        // a wide layout that is neither compact nor short gives 42,39,42,38.
        body.Padding = shortLandscape ? new Thickness(16, 6)
            : compactHeading ? new Thickness(narrow ? 20 : 32, 14, narrow ? 20 : 32, 14)
            : narrow ? new Thickness(20, 29, 20, 20) : new Thickness(42, 39, 42, 38);
        body.RowSpacing = shortLandscape ? 4 : (compactHeading ? 10 : 16);
        _tabletHomeHeader.Padding = shortLandscape ? new Thickness(16, 4)
            : compactHeading ? new Thickness(32, 8)
            : narrow ? new Thickness(19, 14) : new Thickness(32, 18);
        // When narrow, the logo spans a star column and the zero-width second column, and the
        // company name and offline labels drop to rows 2 and 3, spanning three columns and
        // centered. Otherwise the logo gets a fixed column of logoSize and the labels sit beside
        // it in rows 0 and 1.
        _tabletHomeHeader.ColumnDefinitions[0].Width = narrow ? GridLength.Star : (GridLength)logoSize;
        _tabletHomeHeader.ColumnDefinitions[1].Width = narrow ? new GridLength(0) : GridLength.Star;
        Grid.SetColumnSpan(HeaderLogoImage, narrow ? 2 : 1);
        Grid.SetColumn(_tabletCompanyName, narrow ? 0 : 1);
        Grid.SetRow(_tabletCompanyName, narrow ? 2 : 0);
        Grid.SetColumnSpan(_tabletCompanyName, narrow ? 3 : 1);
        Grid.SetColumn(_tabletOffline, narrow ? 0 : 1);
        Grid.SetRow(_tabletOffline, narrow ? 3 : 1);
        Grid.SetColumnSpan(_tabletOffline, narrow ? 3 : 1);
        _tabletCompanyName.HorizontalTextAlignment = narrow ? TextAlignment.Center : TextAlignment.Start;
        _tabletOffline.HorizontalTextAlignment = narrow ? TextAlignment.Center : TextAlignment.Start;
        _tabletHomeHeader.MinimumHeightRequest = shortLandscape ? 52 : WorkspaceInterfacePolicy.TabletLogoHeaderHeight(narrow, compactHeading);
        _tabletHome.RowDefinitions[0].Height = GridLength.Auto;
        _tabletHome.RowDefinitions[2].Height = GridLength.Auto;
        _tabletHomeFooter.Padding = shortLandscape ? new Thickness(16, 6)
            : compactHeading ? new Thickness(narrow ? 20 : 32, 10)
            : new Thickness(32, 18);
        // In the footer, sync status and last sync stay in rows 0 and 1. The refresh button sits
        // beside them across both rows, or below them in row 2 when narrow.
        Grid.SetColumnSpan(MobileSyncStatusLabel, narrow ? 3 : 1);
        Grid.SetRow(MobileSyncStatusLabel, 0);
        Grid.SetColumnSpan(_tabletLastSync, narrow ? 3 : 1);
        Grid.SetRow(_tabletLastSync, 1);
        Grid.SetColumn(MobileRefreshButton, narrow ? 0 : 1);
        Grid.SetRow(MobileRefreshButton, narrow ? 2 : 0);
        Grid.SetColumnSpan(MobileRefreshButton, narrow ? 2 : 1);
        Grid.SetRowSpan(MobileRefreshButton, narrow ? 1 : 2);
        MobileRefreshButton.HorizontalOptions = LayoutOptions.Start;
        // Needs the footer to hold at least one Label, because Last() throws on an empty sequence.
        // The last Label is positioned like the refresh button.
        if (_tabletHomeFooter.Children.OfType<Label>().Last() is View pen) { Grid.SetRow(pen, narrow ? 2 : 0); Grid.SetRowSpan(pen, narrow ? 1 : 2); pen.VerticalOptions = LayoutOptions.Center; }
        // A compact heading with more than one tile column splits the summary into two columns.
        var wideSummary = compactHeading && !narrow;
        MobileSectorHeaderLabel.FontSize = shortLandscape ? 20 : compactHeading ? 24 : narrow ? 28 : 35;
        MobileSectorHeaderLabel.Margin = compactHeading ? new Thickness(0) : new Thickness(0, 10);
        MobileSectorHeaderLabel.HorizontalTextAlignment = compactHeading ? TextAlignment.Start : TextAlignment.Center;
        _tabletDate.HorizontalTextAlignment = compactHeading ? TextAlignment.Start : TextAlignment.Center;
        _tabletCounts.HorizontalTextAlignment = wideSummary ? TextAlignment.End : narrow ? TextAlignment.Start : TextAlignment.Center;
        _tabletCounts.FontSize = compactHeading ? 14 : 17;
        _tabletProgress.IsVisible = _tabletDate.IsVisible = !shortLandscape;
        _tabletProgress.Margin = compactHeading ? new Thickness(0, 6) : new Thickness(0, 16);
        _tabletSummary.ColumnDefinitions[1].Width = wideSummary ? GridLength.Auto : new GridLength(0);
        _tabletSummary.RowSpacing = shortLandscape ? 0 : 4;
        // Each tuple gives a view's row in the stacked layout and in the wide layout. In wide mode
        // the header is at row 0, column 0; counts at row 0, column 1; date at row 1, column 0;
        // and progress at row 1, column 1. Only the entries with a stacked row of 2 or more move
        // to column 1, which has Auto width only in wide mode.
        foreach (var (view, compactRow, wideRow) in new (View View, int Compact, int Wide)[]
        {
            (_tabletDate, 0, 1), (MobileSectorHeaderLabel, 1, 0), (_tabletCounts, 2, 0), (_tabletProgress, 3, 1)
        })
        {
            Grid.SetRow(view, wideSummary ? wideRow : compactRow);
            Grid.SetColumn(view, wideSummary && compactRow >= 2 ? 1 : 0);
            Grid.SetColumnSpan(view, wideSummary ? 1 : 2);
        }
        TabletTileLayout.SetShortLandscape(shortLandscape);
    }

    /// <summary>
    /// Shows the in-progress text while _mobileRefreshRunning is set. SafeText receives English,
    /// German and Hungarian variants.
    /// </summary>
    string MobileRefreshActionText() =>
        _mobileRefreshRunning ? SafeText("Refreshing...", "Aktualisierung...", "Frissítés...") : SafeText("Sync now", "Aktualisieren", "Szinkronizálás");

    void RefreshTabletInterface()
    {
        // Signed-delivery state is refreshed even before the tablet home grid exists. Everything
        // after the null check needs it.
        RefreshMobileSignedDelivery(_data);
        if (_tabletHome is null) return;
        var light = _appSettings.LightModeEnabled;
        var ink = Color.FromArgb(light ? "#405E74" : "#E6EDF5");
        var secondary = Color.FromArgb(light ? "#72808B" : "#B4C2D1");
        _tabletCompanyName.TextColor = ink;
        _tabletHome.BackgroundColor = Color.FromArgb(light ? "#F4F6FA" : "#202B39");
        _tabletHomeHeader.BackgroundColor = _tabletHomeFooter.BackgroundColor = light ? Colors.White : Color.FromArgb("#243141");
        _tabletDate.Text = _presentationLocalDate.ToString("dddd, dd MMMM yyyy", InterfaceCulture);
        // Only documents that are not tablet-disabled and whose department passes
        // DepartmentVisibilityPolicy count toward the totals.
        var visible = _data.Documents.Where(document => !document.TabletDisabled && DepartmentVisibilityPolicy.IsDocumentVisible(_data, document.Sector)).ToArray();
        var pendingTotal = visible.Count(IsDocumentAvailableOnTabletToday);
        // Completed is the number of non-recurring documents signed on _presentationLocalDate
        // (compared in local time) plus the completed count that WorkflowProgress reports for the
        // recurring ones.
        var completedTotal = visible.Count(document =>
            (!document.RecurringTasksEnabled && document.SignedAt is { } signedAt && DateOnly.FromDateTime(signedAt.LocalDateTime) == _presentationLocalDate))
            + WorkflowProgress.Department(visible.Where(document => document.RecurringTasksEnabled), _presentationLocalDate, _data).Completed;
        _tabletCounts.Text = SafeText($"All departments: {pendingTotal} to sign     {completedTotal} signed today",
            $"Alle Abteilungen: {pendingTotal} zu unterschreiben     {completedTotal} heute unterschrieben",
            $"Összes részleg: {pendingTotal} aláírandó     {completedTotal} ma aláírva");
        // For example, 3 pending and 1 completed give 0.25. When both are zero, progress is 0 so
        // the division is never reached.
        _tabletProgress.Progress = pendingTotal + completedTotal == 0 ? 0 : (double)completedTotal / (pendingTotal + completedTotal);
        // A header text that is empty or only whitespace falls back to Texts.DocumentsTitle.
        MobileSectorHeaderLabel.Text = string.IsNullOrWhiteSpace(_data.TabletHeaderText) ? Texts.DocumentsTitle : _data.TabletHeaderText;
        MobileSectorHeaderLabel.IsVisible = true;
        MobileSectorHeaderLabel.TextColor = SectorsTitleLabel.TextColor = ink;
        _tabletDate.TextColor = _tabletCounts.TextColor = secondary;
        RefreshTabletDepartmentAvailability();
        MobileDocumentCalendarLabel.TextColor = secondary; DepartmentPathLabel.TextColor = ink;
        RefreshTabletOfflineAvailability(true);
        _tabletOffline.TextColor = secondary;
        _tabletLastSync.Text = $"{LastMobileSyncDisplayText(_language.ToString())}  |  {MobileLanStatusLabel.Text}";
        _tabletLastSync.TextColor = secondary;
        MobileSyncStatusLabel.BackgroundColor = Colors.Transparent;
        MobileSyncStatusLabel.HorizontalTextAlignment = TextAlignment.Start;
        MobileRefreshButton.Text = MobileRefreshActionText();
        MobileRefreshButton.TextColor = ink;
        MobileRefreshButton.BackgroundColor = Colors.Transparent;
        ApplyTabletChromeTheme(light);
        // The settings button shows only an icon, set in ApplyTabletChromeTheme, so a semantic
        // description is given for screen readers.
        MobileSettingsButton.Text = "";
        SemanticProperties.SetDescription(MobileSettingsButton, SafeText("Settings", "Einstellungen", "Beállítások"));
        SemanticProperties.SetDescription(MobileToolbarBackButton, SafeText("Back", "Zurück", "Vissza"));
        MobileSettingsButton.IsVisible = true;
        MobileHomeWorkflowButton.IsVisible = MobileSyncStatusStrip.IsVisible = false;
        MobileSectorActions.IsVisible = false;
        var labels = new[]
        {
            SafeText("All", "Alle", "Mind"),
            SafeText("To sign", "Offen", "Aláírandó"),
            SafeText("Completed", "Erledigt", "Kész")
        };
        // Each filter takes the label at its own index, so this loop expects at most three filters
        // to match the labels array. The filter at _tabletDepartmentFilter is highlighted and the
        // rest stay transparent.
        for (var index = 0; index < _tabletFilters.Count; index++)
        {
            _tabletFilters[index].Text = labels[index];
            _tabletFilters[index].BackgroundColor = index == _tabletDepartmentFilter
                ? (light ? Colors.White : Color.FromArgb("#304D70")) : Colors.Transparent;
            _tabletFilters[index].TextColor = ink;
        }
    }

    /// <summary>
    /// Switches the sync status color only when it currently equals the day or night color of one
    /// TabletStatusColors pair, and stops at the first match. Any other status color is left
    /// unchanged.
    /// </summary>
    void ApplyTabletChromeTheme(bool light)
    {
        foreach (var (day, night) in TabletStatusColors)
            if (Equals(MobileSyncStatusLabel.TextColor, day) || Equals(MobileSyncStatusLabel.TextColor, night))
            { MobileSyncStatusLabel.TextColor = light ? day : night; break; }
        // Targets the same last footer Label that ApplyTabletDimensions positions, using the same
        // secondary colors as RefreshTabletInterface.
        _tabletHomeFooter.Children.OfType<Label>().Last().TextColor = Color.FromArgb(light ? "#72808B" : "#B4C2D1");
        void SetIcon(Button button, string path)
        {
            // The image source is reassigned only when the current file differs, so a repeated
            // refresh does not reload an unchanged icon.
            if (button.ImageSource is not FileImageSource current || current.File != path)
                button.ImageSource = path;
        }
        SetIcon(MobileRefreshButton, light ? "ui_refresh_cw_normal.png" : "ui_refresh_cw_white.png");
        SetIcon(MobileSettingsButton, light ? "ui_settings2_normal.png" : "ui_settings2_white.png");
    }
}
