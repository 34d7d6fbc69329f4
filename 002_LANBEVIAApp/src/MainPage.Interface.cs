/*
 * Rebuilds the department panel, the preview panel and a footer status bar in code by moving
 * existing page views into newly built grids. It also resizes the workspace from the window size,
 * switches the left area between three tabs, recolours inspector controls recursively and rescales
 * preview page layers when the surface width or zoom changes. Moving controls into the fields area
 * happens only when `_interfaceFields` already holds a `VerticalStackLayout`.
 * `ApplyInterfaceDimensions`, `SetInterfaceTab` and `ReflowInterfacePreview` do nothing while
 * `_interfaceLeft` is null. A preview reflow reuses or captures one reflow record and starts its
 * asynchronous restore once.
 */
using System.Diagnostics;
using LANBEVIA.App.Services;

namespace LANBEVIA.App;

public partial class MainPage
{
    private void ConfigureInterfaceDepartments()
    {
        // Seven rows, top to bottom: header, search box, "All departments" button, hierarchy bar,
        // column captions, the scrolling department list taking the remaining height, and the
        // visible-count line.
        var content = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = 72 },
                new RowDefinition { Height = 48 },
                new RowDefinition { Height = 48 },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = 28 },
                new RowDefinition { Height = GridLength.Star },
                new RowDefinition { Height = 42 }
            }
        };
        // Replaces whatever the panel held before, so every existing view placed below must be
        // freed from its old parent first.
        SectorsPanel.Content = content;

        var header = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(32)
            },
            Padding = new Thickness(16, 14)
        };
        header.Add(new VerticalStackLayout { Spacing = 4 }, 0, 0);
        // The cast relies on the stack added just above being the header's first child.
        MoveInterfaceView(SectorsTitleLabel, (VerticalStackLayout)header.Children[0], 0);
        _interfaceDepartmentCount = InterfaceLabel("", 11, false, true);
        ((VerticalStackLayout)header.Children[0]).Children.Add(_interfaceDepartmentCount);
        MoveInterfaceView(DepartmentAddButton, header, 1);
        SetInterfaceIcon(DepartmentAddButton, "plus", true);
        content.Add(header, 0, 0);

        _interfaceDepartmentSearch = new Entry
        {
            Margin = new Thickness(13, 0),
            FontSize = 12,
            AutomationId = "DepartmentSearch",
            HeightRequest = 38,
            FontFamily = "Segoe UI"
        };
        // The department list is filtered again on every keystroke.
        _interfaceDepartmentSearch.TextChanged += (_, _) => FilterInterfaceDepartments();
        content.Add(_interfaceDepartmentSearch, 0, 1);

        // If the search box held text, clearing it raises TextChanged, so one filter pass runs
        // before the parent index and sector filter are reset. The sector panel is then rebuilt,
        // and the documents are refreshed while keeping the current selection's id. The view
        // returns to tab 0.
        var allDepartments = InterfaceButton("layers", "All departments", (_, _) =>
        {
            _interfaceDepartmentSearch.Text = "";
            _departmentParentIndex = 0;
            _selectedSectorFilter = null;
            ConfigureSectorPanel();
            RefreshDocuments(_selectedDocument?.Id);
            SetInterfaceTab(0);
        });
        allDepartments.AutomationId = "AllDepartments";
        allDepartments.Margin = new Thickness(13, 0);
        content.Add(allDepartments, 0, 2);

        // A view can have only one parent, so the bar is detached before it is added to the new
        // grid.
        DetachInterfaceView(DepartmentHierarchyBar);
        content.Add(DepartmentHierarchyBar, 0, 3);

        var columns = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            Padding = new Thickness(16, 0)
        };
        // The left caption starts empty. The right one labels the Tablet column.
        columns.Add(InterfaceLabel("", 10, false, true), 0, 0);
        columns.Add(InterfaceLabel("Tablet", 10, false, true), 1, 0);
        content.Add(columns, 0, 4);

        DetachInterfaceView(SectorEntriesScroll);
        SectorEntriesScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Always;
        SectorEntriesStack.Spacing = 0;
        content.Add(SectorEntriesScroll, 0, 5);
        _interfaceDepartmentVisible = InterfaceLabel("", 11, false, true);
        _interfaceDepartmentVisible.Margin = new Thickness(16, 12);
        content.Add(_interfaceDepartmentVisible, 0, 6);

        // The inspector tabs are hidden. The sector header entry is hidden and moved into the
        // fields stack only when that stack exists.
        RightInspectorTabs.IsVisible = false;
        SectorHeaderEntry.IsVisible = false;
        if (_interfaceFields?.Content is VerticalStackLayout fields)
        {
            DetachInterfaceView(SectorHeaderEntry);
            fields.Children.Add(SectorHeaderEntry);
        }
    }

    private void ConfigureInterfacePreview()
    {
        // Columns: readiness text filling the remaining width, page navigator, zoom out (30), fit
        // width (76) and zoom in (30).
        var previewHeader = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(30),
                new ColumnDefinition(76),
                new ColumnDefinition(30)
            },
            ColumnSpacing = 8,
            Padding = new Thickness(18, 0),
            HeightRequest = 38
        };
        _interfacePreviewContext = previewHeader;
        _interfaceReadiness = InterfaceLabel("", 11, false, true);
        // Added without a row or column, so it lands in cell 0,0.
        previewHeader.Children.Add(_interfaceReadiness);
        MoveInterfaceView(PreviewPageNavigatorLabel, previewHeader, 1);
        MoveInterfaceView(ZoomOutButton, previewHeader, 2);
        MoveInterfaceView(FitWidthButton, previewHeader, 3);
        MoveInterfaceView(ZoomInButton, previewHeader, 4);
        SetInterfaceIcon(ZoomOutButton, "zoom_out", true);
        SetInterfaceIcon(ZoomInButton, "zoom_in", true);

        // Rows: the 38-high header, the calendar label sized to its content, then the viewport
        // taking the remaining height.
        var previewFrame = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = 38 },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Star }
            }
        };
        previewFrame.Children.Add(previewHeader);
        SelectedDocumentCalendarLabel.Margin = new Thickness(18, 4);
        _interfaceLabels.Add(SelectedDocumentCalendarLabel);
        MoveInterfaceView(SelectedDocumentCalendarLabel, previewFrame, 0);
        // The row is set after the move so the label sits between the header and the viewport.
        Grid.SetRow(SelectedDocumentCalendarLabel, 1);
        DetachInterfaceView(PreviewViewportBorder);
        PreviewSurface.MinimumHeightRequest = 0;
        // -1 clears any fixed height, so the viewport's row decides how tall the surface is.
        PreviewSurface.HeightRequest = -1;
        previewFrame.Add(PreviewViewportBorder, 0, 2);
        PreviewPanel.Content = previewFrame;

        if (_interfaceFields?.Content is VerticalStackLayout fields)
        {
            var buttons = new HorizontalStackLayout { Spacing = 6 };
            MoveInterfaceView(ZoomResetButton, buttons, 0);
            MoveInterfaceView(FitHeightButton, buttons, 0);
            fields.Children.Add(buttons);
        }
    }

    private void ConfigureInterfaceFooter()
    {
        // Columns: DDS tag, sync status, queue status, message filling the remaining width,
        // language picker (92), version, and update button (32).
        var footer = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(92),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(32)
            },
            ColumnSpacing = 12,
            Padding = new Thickness(16, 0)
        };
        _interfaceFooter = footer;
        footer.Add(InterfaceLabel("DDS", 10, true, true), 0, 0);
        MoveInterfaceView(TopSyncStatusLabel, footer, 1);
        MoveInterfaceView(TopQueueStatusLabel, footer, 2);
        MoveInterfaceView(MessageLabel, footer, 3);
        MoveInterfaceView(LanguagePicker, footer, 4);
        LanguagePicker.MinimumHeightRequest = 0;
        LanguagePicker.HeightRequest = 30;
        LanguagePicker.FontSize = 10;
        MoveInterfaceView(TopVersionLabel, footer, 5);
        MoveInterfaceView(NavUpdateButton, footer, 6);
        SetInterfaceIcon(NavUpdateButton, "refresh_cw", true);
        // Placed in row 2 of the main grid and spanning four of its columns.
        Grid.SetRow(footer, 2);
        Grid.SetColumnSpan(footer, 4);
        MainContentGrid.Children.Add(footer);
        // The tooltip takes the message text as it is at configuration time.
        ToolTipProperties.SetText(MessageLabel, MessageLabel.Text);
    }

    private void ApplyInterfaceDimensions()
    {
        RecordUiDiagnostic(SpinnerUiActivityKind.WorkspaceDimensions);
        if (_interfaceLeft is null)
            return;
        // Both the compact flag and the logo size depend only on the current height of the main
        // grid.
        var compact = WorkspaceInterfacePolicy.CompactDesktopHeading(MainContentGrid.Height);
        var logoSize = WorkspaceInterfacePolicy.DesktopLogoDisplaySize(MainContentGrid.Height);
        HeaderLogoImage.WidthRequest = HeaderLogoImage.HeightRequest = logoSize;
        if (HeaderLogoImage.Parent is Grid headerLogoFrame)
            headerLogoFrame.Padding = new Thickness(20, compact ? 10 : 18);
        // Row heights are changed only when the left grid has exactly six rows, so a different row
        // layout is left alone.
        if (_interfaceLeft.RowDefinitions.Count == 6)
        {
            _interfaceLeft.RowDefinitions[1].Height = compact ? 48 : 58;
            _interfaceLeft.RowDefinitions[2].Height = compact ? 40 : 48;
            _interfaceLeft.RowDefinitions[5].Height = compact ? 48 : 72;
        }
        foreach (var tab in _interfaceTabs)
            tab.HeightRequest = compact ? 40 : 48;

        // In focus mode the documents and sectors columns shrink to zero and their panels and the
        // splitter are hidden. Otherwise the policy splits the width using the stored documents
        // width.
        var columns = WorkspaceInterfacePolicy.Desktop(MainContentGrid.Width, _presentationState.DocumentsWidth);
        DocumentsColumn.Width = _interfaceFocus ? 0 : columns.DocumentsWidth;
        SectorsColumn.Width = _interfaceFocus ? 0 : columns.FieldsWidth;
        DocumentsPanel.IsVisible = !_interfaceFocus;
        SectorsPanel.IsVisible = !_interfaceFocus;
        PreviewSplitter.IsVisible = !_interfaceFocus;
    }

    private void SetInterfaceTab(int tab)
    {
        if (_interfaceLeft is null)
            return;
        // Out-of-range tabs are clamped, for example 5 becomes 2 and -1 becomes 0. Exactly one of
        // the three areas is then visible.
        _interfaceTab = Math.Clamp(tab, 0, 2);
        _interfaceLibrary.IsVisible = _interfaceTab == 0;
        _interfaceFields.IsVisible = _interfaceTab == 1;
        _interfaceSchedule.IsVisible = _interfaceTab == 2;
        SectorEntriesScroll.IsVisible = true;
        RefreshDesktopInterface();
    }

    private void RefreshInterfaceDepartmentScope()
    {
        if (_interfaceLibrary is null)
            return;
        // The scope button is searched among direct children and one level into vertical stacks,
        // and matched by AutomationId.
        var button = _interfaceLibrary.Children.OfType<Button>()
            .Concat(_interfaceLibrary.Children.OfType<VerticalStackLayout>()
                .SelectMany(layout => layout.Children.OfType<Button>()))
            .FirstOrDefault(candidate => candidate.AutomationId == "LibraryDepartmentScope");
        if (button is null)
            return;
        // Shown only while a non-blank sector filter is set. The text joins the department name
        // and a localized "Clear", for example "Name  /  Clear".
        button.IsVisible = !string.IsNullOrWhiteSpace(_selectedSectorFilter);
        button.Text = $"{DepartmentName(_selectedSectorFilter ?? string.Empty)}  /  {SafeText("Clear", "Zurücksetzen", "Törlés")}";
    }

    private void ThemeInterfaceInspector(Element element, Color text, Color muted, bool light)
    {
        switch (element)
        {
            case Label label:
                // The warnings label gets an amber shade for the theme. Other labels get the main
                // text colour when bold or larger than 12, and the muted colour otherwise.
                label.TextColor = ReferenceEquals(label, FieldWarningsLabel)
                    ? Color.FromArgb(light ? "#B54708" : "#FDB022")
                    : label.FontAttributes.HasFlag(FontAttributes.Bold) || label.FontSize > 12 ? text : muted;
                break;
            case Entry entry:
                entry.TextColor = text;
                entry.PlaceholderColor = muted;
                entry.BackgroundColor = Color.FromArgb(light ? "#FFFFFF" : "#293747");
                break;
            case Picker picker:
                picker.TextColor = text;
                picker.BackgroundColor = Color.FromArgb(light ? "#FFFFFF" : "#293747");
                break;
        }
        // Recurses through layout children and border content so that every nested control is
        // themed.
        if (element is Layout layout)
            foreach (var child in layout.Children.OfType<Element>())
                ThemeInterfaceInspector(child, text, muted, light);
        else if (element is Border border && border.Content is { } content)
            ThemeInterfaceInspector(content, text, muted, light);
    }

    private void ReflowInterfacePreview()
    {
        RecordUiDiagnostic(SpinnerUiActivityKind.PreviewReflowRequested);
        if (_interfaceLeft is null || PreviewSurface.Width <= 0)
            return;
        // The surface width less 52 is kept between 200 and 840, then zoom is applied. For a width
        // of 500 at zoom 1.5: 448 × 1.5 = 672. For a width of 1000 at zoom 1: 840.
        var width = Math.Min(840, Math.Max(200, PreviewSurface.Width - 52)) * _previewZoom;
        // Stops early unless at least one sized layer differs from the target width by 0.5 or
        // more.
        if (!_pageLayers.Values.Any(layer => layer.WidthRequest > 0 && layer.HeightRequest > 0 && Math.Abs(layer.WidthRequest - width) >= 0.5))
            return;
        // A reflow that is no longer current is cancelled. The existing record is then reused, or
        // a new one is captured.
        var started = _interfacePreviewReflow;
        if (started is not null && !IsCurrentInterfacePreviewReflow(started))
            CancelInterfacePreviewReflow();
        var current = _interfacePreviewReflow ?? CaptureInterfacePreviewReflow();
        if (current is not null)
            current.LastResize = Stopwatch.GetTimestamp();
        foreach (var layer in _pageLayers.Values)
        {
            if (layer.WidthRequest <= 0 || layer.HeightRequest <= 0)
                continue;
            // The aspect ratio is kept so the height follows the width. For example, 600×800 gives
            // a ratio of 0.75, so a width of 672 gives a height of 896.
            var ratio = layer.WidthRequest / layer.HeightRequest;
            if (Math.Abs(layer.WidthRequest - width) < 0.5)
                continue;
            layer.WidthRequest = width;
            layer.HeightRequest = width / ratio;
            // The border around a page is given the same size, so it matches the page exactly.
            if (layer.Parent is Border border)
            {
                border.WidthRequest = width;
                border.HeightRequest = width / ratio;
            }
            // Field overlays are repositioned to match the page's new size.
            UpdateFieldOverlayBounds(layer);
        }
        // The restore task is started only once per reflow record. Later resizes only update its
        // timestamp.
        if (current is not null && !current.Started)
        {
            current.Started = true;
            _ = RestoreInterfacePreviewReflowAsync(current);
        }
    }
}
