using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls.Shapes;
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;

namespace LANBEVIA.App;

public partial class MainPage : ContentPage
{
    InterfacePreviewReflow? CaptureInterfacePreviewReflow()
    {
        // A capture is only taken while a document is shown in the active workspace and no backup
        // restore or editor zoom is underway. Those states move the preview themselves.
        if (_previewScrollView is not { Content: VerticalStackLayout stack } scroll || _selectedDocument is null
            || !_workspaceWindowActive || _restoringBackup || _editorZooming)
            return null;
        var layers = _pageLayers.OrderBy(pair => pair.Key).ToArray();
        // Every page layer must sit in a laid-out Border that is a direct child of the preview
        // stack, because the later maths reads page.Y and page.Height relative to the stack.
        if (layers.Length == 0 || layers.Any(pair => pair.Value.Parent is not Border page || page.Height <= 0
            || !ReferenceEquals(page.Parent, stack)))
            return null;
        // Picks the first page, in key order, whose bottom edge is at or below the current scroll
        // offset. That is the page under the top of the viewport. If none qualifies, the last page
        // is used.
        var paper = (Border)(layers.FirstOrDefault(pair => stack.Y + ((Border)pair.Value.Parent).Y
            + ((Border)pair.Value.Parent).Height >= scroll.ScrollY).Value
            ?? layers[^1].Value).Parent;
        if (!TryGetInterfacePaperTop(scroll, stack, paper, out var top))
            return null;
        var lead = scroll.ScrollY - top;
        var reflow = new InterfacePreviewReflow(scroll, stack, _selectedDocument, _pagedPreviewSession,
            _renderedPreviewKey, _previewZoom, layers, paper,
            Math.Clamp(lead / paper.Height, 0, 1), Math.Min(0, lead), scroll.ScrollX, scroll.ScrollY);
        _interfacePreviewReflow = reflow;
        return reflow;
    }

    static bool TryGetInterfacePaperTop(ScrollView scroll, VerticalStackLayout stack, Border paper,
        out double top)
    {
        top = stack.Y + paper.Y;
#if WINDOWS
        if (scroll.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.ScrollViewer native)
        {
            if (paper.Handler?.PlatformView is not Microsoft.UI.Xaml.UIElement element) return false;
            try
            {
                // On Windows the page's real position inside the native ScrollViewer is used,
                // because MAUI's Y values can lag behind the native layout. TransformToVisual
                // throws if the element is not in the scroller's visual tree, and that case counts
                // as failure.
                top = element.TransformToVisual(native).TransformPoint(new Windows.Foundation.Point(0, 0)).Y
                    + native.VerticalOffset;
            }
            catch (Exception) { return false; }
        }
#endif
        // A NaN or infinite top would produce an invalid scroll target, so only finite values
        // count as success.
        return double.IsFinite(top);
    }

    bool IsCurrentInterfacePreviewReflow(InterfacePreviewReflow reflow)
    {
        // The reflow is still valid only if nothing it captured has been replaced: document,
        // session, render key, zoom, handler and the exact set of page layers. Any change means
        // the stored position refers to a different layout.
        return ReferenceEquals(_interfacePreviewReflow, reflow) && _workspaceWindowActive
            && !_restoringBackup && !_editorZooming && ReferenceEquals(_selectedDocument, reflow.Document)
            && ReferenceEquals(_previewScrollView, reflow.Scroll)
            && ReferenceEquals(reflow.Scroll.Handler, reflow.Handler)
            && ReferenceEquals(reflow.Paper.Parent, reflow.Stack) && ReferenceEquals(reflow.Scroll.Content, reflow.Stack)
            && ReferenceEquals(_pagedPreviewSession, reflow.Session)
            && Equals(_renderedPreviewKey, reflow.RenderKey) && _previewZoom == reflow.Zoom
            && _pageLayers.Count == reflow.Layers.Length
            && reflow.Layers.All(pair => _pageLayers.TryGetValue(pair.Key, out var layer)
                && ReferenceEquals(layer, pair.Value)
                && ReferenceEquals(layer.Parent?.Parent, reflow.Stack));
    }

    void CancelInterfacePreviewReflow()
    {
        // The field is cleared before cancelling, so handlers triggered during Cancel see no
        // current reflow.
        var reflow = _interfacePreviewReflow;
        _interfacePreviewReflow = null;
        reflow?.Cancellation.Cancel();
    }

    static bool IsInterfacePreviewLayoutSettled(InterfacePreviewReflow reflow)
    {
        // Rebuilds the expected vertical stack layout page by page, with a tolerance of 1.5 for
        // rounding. The layout counts as settled only when every page has its requested size and
        // the position the stack implies.
        var y = reflow.Stack.Padding.Top;
        foreach (var expected in reflow.Layers)
        {
            if (expected.Value.Parent is not Border page) return false;
            y += page.Margin.Top;
            if (Math.Abs(page.Width - page.WidthRequest) > 1.5
                || Math.Abs(page.Height - page.HeightRequest) > 1.5 || Math.Abs(page.Y - y) > 1.5)
                return false;
            y = page.Y + page.Height + page.Margin.Bottom + reflow.Stack.Spacing;
        }
        // The final spacing is subtracted because spacing falls only between pages. For example,
        // with padding 10/10, one page of margin 0 and height 500, and spacing 8, the expected
        // height is 520.
        return reflow.Scroll.Height > 0 && Math.Abs(reflow.Stack.Height
            - (y - reflow.Stack.Spacing + reflow.Stack.Padding.Bottom)) <= 1.5;
    }

    async Task RestoreInterfacePreviewReflowAsync(InterfacePreviewReflow reflow)
    {
        var scroll = reflow.Scroll;
        void cancel(object? sender, object _) => CancelInterfacePreviewReflow();
        // Any scroll, programmatic scroll request or unload cancels the pending restore, so user
        // navigation always wins over the stored position.
        scroll.Scrolled += cancel;
        scroll.ScrollToRequested += cancel;
        void unload(object? sender, EventArgs _) => CancelInterfacePreviewReflow();
        scroll.Unloaded += unload;
#if WINDOWS
        var native = scroll.Handler?.PlatformView as Microsoft.UI.Xaml.Controls.ScrollViewer;
        Microsoft.UI.Xaml.Input.PointerEventHandler pointerInput = (_, _) => CancelInterfacePreviewReflow();
        Microsoft.UI.Xaml.Input.KeyEventHandler keyInput = (_, _) => CancelInterfacePreviewReflow();
        // handledEventsToo is true, so pointer and key input that the ScrollViewer marks as
        // handled still cancels the restore.
        native?.AddHandler(Microsoft.UI.Xaml.UIElement.PointerPressedEvent, pointerInput, true);
        native?.AddHandler(Microsoft.UI.Xaml.UIElement.PointerWheelChangedEvent, pointerInput, true);
        native?.AddHandler(Microsoft.UI.Xaml.UIElement.KeyDownEvent, keyInput, true);
#endif
        try
        {
            var stablePasses = 0;
            var lastResize = reflow.LastResize;
            while (IsCurrentInterfacePreviewReflow(reflow))
            {
                // The 30 ms poll ends early when the token is cancelled, and that is caught below
                // as OperationCanceledException.
                await Task.Delay(30, reflow.Cancellation.Token);
                if (!IsCurrentInterfacePreviewReflow(reflow)) return;
                // A newer resize restarts the stability count, so the position is only applied
                // after the latest resize has settled.
                if (lastResize != reflow.LastResize) { lastResize = reflow.LastResize; stablePasses = 0; }
                var elapsed = System.Diagnostics.Stopwatch.GetElapsedTime(lastResize);
                // The restore is abandoned once two seconds pass after the last resize without the
                // layout settling.
                if (elapsed > TimeSpan.FromSeconds(2)) return;
                if (elapsed.TotalMilliseconds < 80 || !IsInterfacePreviewLayoutSettled(reflow))
                {
                    stablePasses = 0;
                    continue;
                }
                // Two consecutive settled polls, each at least 80 ms after the resize, are
                // required. This avoids a transient layout that matches only by chance.
                if (++stablePasses < 2) continue;
                // The exact pixel must be observed on the structurally stable target layout.
#if WINDOWS
                native?.UpdateLayout();
#endif
                if (!IsCurrentInterfacePreviewReflow(reflow) || !IsInterfacePreviewLayoutSettled(reflow)) return;
                if (!TryGetInterfacePaperTop(scroll, reflow.Stack, reflow.Paper, out var top)) return;
                // For example, if the page top is 1200, the page is 1000 tall, the fraction is
                // 0.25 and the lead is 0, the target is 1450. The same fraction is applied to the
                // page's new height.
                var y = top + reflow.Fraction * reflow.Paper.Height + reflow.LeadingOffset;
                // This marks the scroll as coming from the restore, set before the scroll call
                // raises its events.
                reflow.Applying = true;
#if WINDOWS
                if (native is not null)
                    native.ChangeView(Math.Clamp(reflow.X, 0, native.ScrollableWidth),
                        Math.Clamp(y, 0, native.ScrollableHeight), null, true);
                else
#endif
                    await scroll.ScrollToAsync(reflow.X, Math.Clamp(y, 0, Math.Max(0,
                        scroll.ContentSize.Height + scroll.Padding.VerticalThickness - scroll.Height)), false);
                break;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception) { }
        finally
        {
            scroll.Scrolled -= cancel;
            scroll.ScrollToRequested -= cancel;
            scroll.Unloaded -= unload;
#if WINDOWS
            native?.RemoveHandler(Microsoft.UI.Xaml.UIElement.PointerPressedEvent, pointerInput);
            native?.RemoveHandler(Microsoft.UI.Xaml.UIElement.PointerWheelChangedEvent, pointerInput);
            native?.RemoveHandler(Microsoft.UI.Xaml.UIElement.KeyDownEvent, keyInput);
#endif
            // The field is only cleared if no newer reflow has replaced this one in the meantime.
            if (ReferenceEquals(_interfacePreviewReflow, reflow)) _interfacePreviewReflow = null;
            reflow.Cancellation.Dispose();
        }
    }

    void FilterInterfaceDepartments()
    {
        if (_interfaceDepartmentSearch is null) return;
        var query = _interfaceDepartmentSearch.Text?.Trim() ?? "";
        foreach (var row in SectorEntriesStack.Children.OfType<Border>())
            row.IsVisible = query.Length == 0 || row.Content is Grid grid && grid.Children.OfType<VerticalStackLayout>()
                .SelectMany(stack => stack.Children.OfType<Entry>())
                .Any(entry => (entry.Text ?? "").Contains(query, StringComparison.CurrentCultureIgnoreCase));
    }

    void StyleInterfaceDepartmentRows(bool light)
    {
        foreach (var outer in SectorEntriesStack.Children.OfType<Border>())
        {
            if (!int.TryParse(outer.StyleId, out var index) || outer.Content is not Grid grid) continue;
            var sectorName = SectorName(index);
            var entry = grid.Children.OfType<Entry>().FirstOrDefault();
            // The grid is only rebuilt while the Entry is still a direct child of it. After the
            // first pass the Entry moves into the count stack, so repeated styling calls skip this
            // block.
            if (entry is not null)
            {
                var name = grid.Children.OfType<Label>().First();
                var check = grid.Children.OfType<CheckBox>().First();
                grid.Children.Clear(); grid.ColumnDefinitions.Clear();
                foreach (var width in new GridLength[] { 22, 36, GridLength.Star, 28, 29 })
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
                name.FontSize = 10; grid.Children.Add(name);
                entry.HeightRequest = 30; entry.MinimumHeightRequest = 0;
                entry.FontFamily = "Segoe UI"; entry.FontAttributes = FontAttributes.Bold; entry.FontSize = 13;
                entry.ClearButtonVisibility = ClearButtonVisibility.Never;
                var documentCount = InterfaceLabel("", 10, trackTheme: false);
                documentCount.AutomationId = $"DepartmentDocumentCount{index}";
                var documentCountContainer = new VerticalStackLayout
                {
                    Spacing = 0,
                    VerticalOptions = LayoutOptions.Center,
                    Children = { entry, documentCount }
                };
                var iconButton = new ImageButton
                {
                    WidthRequest = 34, HeightRequest = 38, Padding = new Thickness(5),
                    BackgroundColor = Colors.Transparent, CornerRadius = 4,
                    VerticalOptions = LayoutOptions.Center, AutomationId = $"DepartmentIconButton{index}"
                };
                // The index is copied into a local so that each click handler captures its own
                // row's value.
                var sectorIndex = index;
                iconButton.Clicked += async (_, _) => await ManageDepartmentAsync(sectorIndex, DepartmentCommand.Icon);
                grid.Add(iconButton, 1, 0);
                grid.Add(documentCountContainer, 2, 0);
                var colourButton = new Button
                {
                    WidthRequest = 24, HeightRequest = 24, MinimumWidthRequest = 0, MinimumHeightRequest = 0,
                    Padding = new Thickness(0), CornerRadius = 4, BorderWidth = 1,
                    BorderColor = Color.FromArgb("#7D8B99"), VerticalOptions = LayoutOptions.Center,
                    AutomationId = $"DepartmentTileColorButton{index}"
                };
                colourButton.Clicked += async (_, _) => await ManageDepartmentAsync(sectorIndex, DepartmentCommand.TileColor);
                grid.Add(colourButton, 3, 0);
                check.WidthRequest = 29; check.HeightRequest = 34; check.Color = Color.FromArgb("#245FD7");
                grid.Add(check, 4, 0);
            }
            var colourButtonView = grid.Children.OfType<Button>().FirstOrDefault(button =>
                button.AutomationId == $"DepartmentTileColorButton{index}");
            if (colourButtonView is not null)
            {
                var hex = _data.SectorTileColors?.GetValueOrDefault(index);
                // An invalid or missing stored colour falls back to the theme's row background.
                var colour = Color.FromArgb(DepartmentTileColorPolicy.TryNormalize(hex)
                    ?? (light ? "#F8F9FB" : "#243141"));
                // Properties are only assigned when they change, which avoids needless native
                // updates each time styling runs.
                if (colourButtonView.BackgroundColor != colour)
                    colourButtonView.BackgroundColor = colour;
                var tooltip = SafeText("Tablet colour", "Kachelfarbe", "Csempe színe") + ": " + sectorName;
                ToolTipProperties.SetText(colourButtonView, tooltip);
                SemanticProperties.SetDescription(colourButtonView, tooltip);
            }
            var button = grid.Children.OfType<ImageButton>().FirstOrDefault();
            if (button is not null)
            {
                var iconPath = DepartmentIconCatalog.Get(_data.SectorIcons.GetValueOrDefault(index))
                    .ImageSource(light);
                if (button.Source is not FileImageSource current || current.File != iconPath)
                    button.Source = iconPath;
                var tooltip = SafeText("Change icon", "Symbol ändern", "Ikon módosítása") + ": " + sectorName;
                ToolTipProperties.SetText(button, tooltip);
                SemanticProperties.SetDescription(button, tooltip);
            }
            outer.StrokeThickness = 0;
            if (outer.StrokeShape is not Rectangle { RadiusX: 0, RadiusY: 0 })
                outer.StrokeShape = new Rectangle();
            outer.Margin = new Thickness(8, 0);
            outer.Padding = new Thickness(8, 0);
            outer.MinimumHeightRequest = 52;
            grid.HeightRequest = 52; grid.ColumnSpacing = 3;
            var selected = DepartmentDisplay.NamesEqual(_selectedSectorFilter, sectorName);
            outer.BackgroundColor = Color.FromArgb(selected ? (light ? "#E7EFFF" : "#304D70") : (light ? "#F8F9FB" : "#243141"));
            var stack = grid.Children.OfType<VerticalStackLayout>().FirstOrDefault();
            if (stack is not null)
            {
                ((Entry)stack.Children[0]).TextColor = Color.FromArgb(light ? "#34465F" : "#E6EDF5");
                ((Entry)stack.Children[0]).BackgroundColor = Colors.Transparent;
                ((Label)stack.Children[1]).TextColor = Color.FromArgb(light ? "#63758D" : "#AFC0D4");
                var count = _data.Documents.Count(document => DepartmentDisplay.IsWithin(document.Sector, sectorName));
                ((Label)stack.Children[1]).Text = count switch { 0 => SafeText("No documents", "Keine Dokumente", "Nincs dokumentum"), 1 => SafeText("1 document", "1 Dokument", "1 dokumentum"), _ => SafeText($"{count} documents", $"{count} Dokumente", $"{count} dokumentum") };
            }
        }
    }
    Label InterfaceLabel(string text, double size, bool bold = false, bool trackTheme = true)
    {
        var label = new Label
        {
            Text = text,
            FontFamily = "Segoe UI",
            FontSize = size,
            FontAttributes = bold ? FontAttributes.Bold : FontAttributes.None,
            TextColor = Color.FromArgb("#34465F"),
            VerticalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        // Only labels that follow the theme are registered for later recolouring. The count label
        // opts out because its row styling sets its colour.
        if (trackTheme) _interfaceLabels.Add(label);
        return label;
    }

    static void SetInterfaceImage(Button button, string path)
    {
        if (button.ImageSource is not FileImageSource current || current.File != path)
            button.ImageSource = path;
    }
}
