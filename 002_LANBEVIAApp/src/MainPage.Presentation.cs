using System.Globalization;
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace LANBEVIA.App;

// Desktop and tablet presentation helpers and the field-editor helpers.
public partial class MainPage
{
    /// <summary>
    /// Restyles the desktop workspace: tab captions and markers, header texts, icon colours and
    /// the status row. Inside a presentation pass the refresh is deferred to the end of the pass.
    /// </summary>
    private void RefreshDesktopInterface()
    {
        if (_interfaceLeft is null) return;
        if (_desktopPresentationPass is { } pass && pass.ThreadId == Environment.CurrentManagedThreadId)
        {
            pass.StylingRequested = true;
            return;
        }
        RecordUiDiagnostic(SpinnerUiActivityKind.DesktopStylingRequested);
        var light = _appSettings.LightModeEnabled;
        var text = Color.FromArgb(light ? "#34465F" : "#E6EDF5");
        var muted = Color.FromArgb(light ? "#72808B" : "#B4C2D1");
        var accent = Color.FromArgb(light ? "#245FD7" : "#93C5FD");
        var captions = new[] { NavDocumentsText(), SafeText("Fields", "Felder", "Mezők"), NavRecurringText() };
        for (var index = 0; index < _interfaceTabs.Count; index++)
        {
            _interfaceTabs[index].Text = captions[Math.Min(index, captions.Length - 1)];
            _interfaceTabs[index].TextColor = index == _interfaceTab ? accent : muted;
            _interfaceTabLines[index].Color = index == _interfaceTab ? accent : Colors.Transparent;
        }
        foreach (var label in _interfaceLabels) label.TextColor = text;
        foreach (var (button, icon) in _interfaceIcons)
        {
            SetInterfaceImage(button, $"ui_{icon}_{(light ? "normal" : "white")}.png");
            button.TextColor = text;
        }

        var document = _selectedDocument;
        _interfaceTitle.Text = document?.OriginalFileName ?? CommandCenterTitleText();
        _interfaceSubtitle.Text = document is null
            ? CommandCenterSubtitleText()
            : $"{DepartmentName(document.Sector)} | {StatusLabel(document.Status)}";
        _interfaceSave.Text = _fieldSaveFailure is not null
            ? SafeText("Not saved", "Nicht gespeichert", "Nincs mentve")
            : _fieldSaveTask is { IsCompleted: false } || _pendingFieldEdits.Values.Any(changes => changes.Count > 0)
                ? SafeText("Saving...", "Speichern...", "Mentés...")
                : "";
        _interfaceReadiness.Text = document is null ? "" : AreasByPageLabel.Text;
        _interfaceDepartmentCount.Text = SectorPanelSubtitleText();
        var departments = DepartmentChildren();
        _interfaceDepartmentVisible.Text = $"{departments.Count(IsSectorVisible)} / {departments.Count} "
            + SafeText("shown on tablets", "auf Tablets sichtbar", "látható a tableteken");
        StyleInterfaceDepartmentRows(light);
        _interfaceLanConnectionLabel.Text = LanStatusText();
        _interfaceLanConnectionLabel.TextColor = LanStatusColor();
        _interfaceDriveIndicator.Update(IsGoogleDriveConnectedForUi() || IsDropboxConnectedForUi(), CloudStatusText(), light);
        _interfaceSend.Text = SafeText("Send to devices", "An Geräte senden", "Küldés az eszközökre");
        _interfaceSend.IsEnabled = document is not null && !_signingInProgress && !_restoringBackup;
        RefreshInterfaceDepartmentScope();
        RefreshSignedSearchButton();
        RefreshContextualCommands();
    }

    private void RecordUiDiagnostic(SpinnerUiActivityKind kind) =>
        _spinnerDiagnosticSession?.TryRecordUiActivity(kind);

    private Label TabletLabel(string text, double fontSize, bool bold = false) => new()
    {
        Text = text,
        FontFamily = "Manrope",
        FontSize = fontSize,
        FontAttributes = bold ? FontAttributes.Bold : FontAttributes.None,
        TextColor = Color.FromArgb("#405E74"),
        VerticalTextAlignment = TextAlignment.Center,
        LineBreakMode = LineBreakMode.TailTruncation
    };

    /// <summary>
    /// Gives a tablet button its icon and touch size; an icon-only button keeps its text as the
    /// screen-reader description and tooltip.
    /// </summary>
    private void StyleTabletButton(Button button, string icon, bool iconOnly = false)
    {
        button.ImageSource = icon;
        button.FontFamily = "Manrope";
        button.FontSize = 14;
        button.CornerRadius = 8;
        button.BorderWidth = 0;
        button.BackgroundColor = Colors.Transparent;
        button.TextColor = Color.FromArgb("#405E74");
        button.MinimumHeightRequest = 44;
        if (!iconOnly)
        {
            button.Padding = new Thickness(14, 8);
            button.ContentLayout = new Button.ButtonContentLayout(Button.ButtonContentLayout.ImagePosition.Left, 8);
            return;
        }
        if (!string.IsNullOrWhiteSpace(button.Text))
        {
            SemanticProperties.SetDescription(button, button.Text);
            ToolTipProperties.SetText(button, button.Text);
        }
        button.Text = "";
        button.Padding = new Thickness(10);
        button.WidthRequest = button.HeightRequest = 44;
    }

    /// <summary>
    /// Item template of the tablet department grid. The tile binds to its MobileDepartmentRow and
    /// takes its sizes from the shared tile layout; a tap opens the department once at a time.
    /// </summary>
    private object CreateTabletDepartmentTile()
    {
        var layout = TabletTileLayout;
        Binding Layout(string path) => new(path, source: layout);
        var icon = new Image { Aspect = Aspect.AspectFit, HorizontalOptions = LayoutOptions.Center };
        icon.SetBinding(Image.SourceProperty, nameof(MobileDepartmentRow.IconSource));
        icon.SetBinding(WidthRequestProperty, Layout(nameof(TabletDepartmentTileLayout.IconSize)));
        icon.SetBinding(HeightRequestProperty, Layout(nameof(TabletDepartmentTileLayout.IconSize)));
        var name = TabletLabel("", 22, true);
        name.HorizontalTextAlignment = TextAlignment.Center;
        name.SetBinding(Label.TextProperty, nameof(MobileDepartmentRow.Name));
        name.SetBinding(Label.TextColorProperty, nameof(MobileDepartmentRow.TextColor));
        name.SetBinding(Label.FontSizeProperty, Layout(nameof(TabletDepartmentTileLayout.NameSize)));
        name.SetBinding(Label.MaxLinesProperty, Layout(nameof(TabletDepartmentTileLayout.NameLines)));
        name.SetBinding(Label.LineBreakModeProperty, Layout(nameof(TabletDepartmentTileLayout.NameLineBreak)));
        var summary = TabletLabel("", 13);
        summary.HorizontalTextAlignment = TextAlignment.Center;
        summary.LineBreakMode = LineBreakMode.WordWrap;
        summary.SetBinding(Label.TextProperty, nameof(MobileDepartmentRow.TileSummary));
        summary.SetBinding(Label.TextColorProperty, nameof(MobileDepartmentRow.MutedColor));
        summary.SetBinding(Label.MaxLinesProperty, Layout(nameof(TabletDepartmentTileLayout.SummaryLines)));
        var badgeText = TabletLabel("", 11, true);
        badgeText.HorizontalTextAlignment = TextAlignment.Center;
        badgeText.SetBinding(Label.TextProperty, nameof(MobileDepartmentRow.TileBadge));
        badgeText.SetBinding(Label.TextColorProperty, nameof(MobileDepartmentRow.TileBadgeTextColor));
        var badge = new Border
        {
            Padding = new Thickness(10, 4),
            StrokeShape = new RoundRectangle { CornerRadius = 6 },
            HorizontalOptions = LayoutOptions.Center,
            Content = badgeText
        };
        badge.SetBinding(BackgroundColorProperty, nameof(MobileDepartmentRow.BadgeBackground));
        badge.SetBinding(Border.StrokeProperty, nameof(MobileDepartmentRow.BadgeStroke));
        var stack = new VerticalStackLayout { VerticalOptions = LayoutOptions.Center, Children = { icon, name, summary, badge } };
        stack.SetBinding(VerticalStackLayout.SpacingProperty, Layout(nameof(TabletDepartmentTileLayout.Spacing)));
        var tile = new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            Margin = new Thickness(6),
            Content = stack
        };
        tile.SetBinding(Border.PaddingProperty, Layout(nameof(TabletDepartmentTileLayout.Padding)));
        tile.SetBinding(HeightRequestProperty, Layout(nameof(TabletDepartmentTileLayout.Height)));
        tile.SetBinding(BackgroundColorProperty, nameof(MobileDepartmentRow.Background));
        tile.SetBinding(Border.StrokeProperty, nameof(MobileDepartmentRow.Stroke));
        tile.SetBinding(Border.StrokeThicknessProperty, nameof(MobileDepartmentRow.StrokeWidth));
        tile.SetBinding(SemanticProperties.DescriptionProperty, nameof(MobileDepartmentRow.Name));
        var tap = new TapGestureRecognizer();
        tap.Tapped += async (_, _) =>
        {
            if (tile.BindingContext is not MobileDepartmentRow row || _openingMobileDepartment) return;
            _openingMobileDepartment = true;
            tile.Opacity = 0.72;
            try { await SelectSectorAsync(row.Index); }
            catch (Exception exception) { await ShowErrorAsync(exception); }
            finally
            {
                tile.Opacity = 1;
                _openingMobileDepartment = false;
            }
        };
        tile.GestureRecognizers.Add(tap);
        return tile;
    }

    /// <summary>
    /// Opens a department. On the PC the document list is narrowed to it. On the tablet a
    /// department with subdepartments shows them (unless its own documents are asked for), the
    /// department's recurring tasks open when there are any, and otherwise its next document.
    /// </summary>
    private async Task SelectSectorAsync(int departmentIndex, bool ownDocuments = false)
    {
        var sector = SectorName(departmentIndex);
        if (DeviceInfo.Platform != DevicePlatform.Android)
        {
            _selectedSectorFilter = sector;
            RefreshDocuments(_selectedDocument?.Id);
            SetInterfaceTab(0);
            return;
        }
        if (!ownDocuments && DepartmentHierarchy.DisplayedChildren(_data, departmentIndex).Count > 0)
        {
            _departmentParentIndex = departmentIndex;
            ConfigureSectorPanel();
            RefreshTabletInterface();
            return;
        }
        var documents = _data.Documents.Where(document => DepartmentDisplay.NamesEqual(document.Sector, sector)).ToArray();
        if (await OpenTabletDepartmentTasksAsync(departmentIndex, documents)) return;
        var next = documents.Where(IsDocumentAvailableOnTabletToday)
            .OrderBy(document => document.WorkflowOrder)
            .ThenBy(document => document.UpdatedAt)
            .FirstOrDefault();
        if (next is null)
        {
            await DisplayAlert(DepartmentName(sector), SafeText("No documents to sign.", "Keine Dokumente zu unterschreiben.", "Nincs aláírandó dokumentum."), "OK");
            return;
        }
        _selectedSectorFilter = sector;
        _recurringOccurrenceId = null;
        _recurringSigningTask = null;
        _selectedDocument = next;
        _selectedAreaId = PreferredAreaIdForDocument(next);
        await ShowAndroidDocumentModeAsync();
        RefreshDocuments(next.Id);
        UpdateRecurringSigningHeader();
    }

    /// <summary>
    /// The first field still waiting for a signature, signature fields first and in reading order;
    /// with every field done, the first field; null without fields.
    /// </summary>
    private static Guid? PreferredAreaIdForDocument(LANBEVIADocument? document)
    {
        if (document is null) return null;
        var ordered = document.Areas.OrderBy(area => area.PageNumber).ThenBy(area => area.Y).ThenBy(area => area.X).ToArray();
        var open = ordered.Where(area => !document.Confirmations.Any(confirmation =>
            SignatureFieldCoverage.Covers(document, confirmation, area.Id))).ToArray();
        return (open.FirstOrDefault(area => area.Kind == SignatureAreaKind.Signature) ?? open.FirstOrDefault()
            ?? ordered.FirstOrDefault())?.Id;
    }

    private void RememberViewport()
    {
        if (_selectedDocument is not { } document) return;
        _viewports.Remember(document.Id, new PreviewViewport(_previewZoom,
            _previewScrollView?.ScrollX ?? 0, _previewScrollView?.ScrollY ?? 0, _selectedAreaId));
    }

    /// <summary>
    /// Positions fields as fractions of the page's requested size, or of its laid-out size before
    /// a size is requested.
    /// </summary>
    private static void SetFieldBounds(View fieldView, AbsoluteLayout page, SignatureArea area)
    {
        var width = Math.Max(0, page.WidthRequest > 0 ? page.WidthRequest : page.Width);
        var height = Math.Max(0, page.HeightRequest > 0 ? page.HeightRequest : page.Height);
        AbsoluteLayout.SetLayoutFlags(fieldView, AbsoluteLayoutFlags.None);
        AbsoluteLayout.SetLayoutBounds(fieldView,
            new Rect(area.X * width, area.Y * height, area.Width * width, area.Height * height));
    }

    /// <summary>
    /// Width over height of the page; A4 portrait while the page has no size.
    /// </summary>
    private static double PageAspect(View page)
    {
        var width = page.WidthRequest > 0 ? page.WidthRequest : page.Width;
        var height = page.HeightRequest > 0 ? page.HeightRequest : page.Height;
        return width > 0 && height > 0 ? width / height : 0.7071;
    }

    private void UpdateFieldOverlayBounds(AbsoluteLayout layer)
    {
        RecordUiDiagnostic(SpinnerUiActivityKind.OverlayBoundsRequested);
        foreach (var overlay in _fieldOverlays.Values)
            if (ReferenceEquals(overlay.Item2, layer))
                SetFieldBounds(overlay.Item1, layer, overlay.Item3);
    }

    private void UpdateAdvancedPreviewScale(int pageNumber)
    {
        if (_pageLayers.TryGetValue(pageNumber, out var layer)) UpdateFieldOverlayBounds(layer);
    }

    /// <summary>
    /// Applies a remembered scroll position once the preview has laid out, and only while the user
    /// has not scrolled it yet; the page label then reads the page shown.
    /// </summary>
    private async void PositionPreview(ScrollView scrollView, double scrollX, double scrollY)
    {
        if (scrollX <= 0 && scrollY <= 0 || scrollView.Width <= 0 || scrollView.ContentSize.Height <= 0
            || scrollView.ScrollX != 0 || scrollView.ScrollY != 0)
            return;
        await scrollView.ScrollToAsync(
            Math.Min(scrollX, Math.Max(0, scrollView.ContentSize.Width - scrollView.Width)),
            Math.Min(scrollY, Math.Max(0, scrollView.ContentSize.Height - scrollView.Height)),
            false);
        UpdateAreaPageSummary();
    }

    private void AttachPreviewWheel(ScrollView scrollView)
    {
#if WINDOWS
        if (ReferenceEquals(scrollView, _previewScrollView)) BindMainWheelToPreviewZoom();
#endif
    }

    /// <summary>
    /// Size for a new field of this kind: the remembered size, and for a check box a square on
    /// this page.
    /// </summary>
    private (double Width, double Height) RememberedFieldSize(SignatureAreaKind kind, View page)
    {
        SettingsHistoryFieldDefaults size;
        lock (_rememberedFieldHistoryGate) size = RememberedHistorySize(kind);
        if (kind != SignatureAreaKind.Done) return (size.Width, size.Height);
        var square = FieldPlacementGeometry.CheckboxSize(new SignatureArea { Kind = kind, Width = size.Width, Height = size.Height },
            size.Height, PageAspect(page));
        return (square.Width, square.Height);
    }

    private void RememberFieldSize(SignatureArea area)
    {
        lock (_rememberedFieldHistoryGate)
        {
            ApplicationPreferences.Default.Set($"field-width-{area.Kind}", area.Width);
            ApplicationPreferences.Default.Set($"field-height-{area.Kind}", area.Height);
        }
        _ = ObserveSettingsHistoryAsync();
    }

    private static double ParseMeasurement(Entry entry) =>
        double.Parse(entry.Text ?? "", NumberStyles.Float, CultureInfo.CurrentCulture);

    /// <summary>
    /// Shows which placement mode is armed: the command button of the chosen field kind and the
    /// marquee and magnifier states.
    /// </summary>
    private void UpdateFieldPlacementControls()
    {
        UpdateAdvancedFieldControls();
        var kind = SelectedAreaKind();
        foreach (var (button, buttonKind) in new (Button, SignatureAreaKind)[]
        {
            (CommandSignatureButton, SignatureAreaKind.Signature), (CommandNameButton, SignatureAreaKind.Name),
            (CommandTextButton, SignatureAreaKind.Text), (CommandDateButton, SignatureAreaKind.Date),
            (CommandCheckButton, SignatureAreaKind.Done)
        })
            SetFilterButtonState(button, (_fieldCreationArmed || _fieldDrawMode) && !_fieldMarqueeMode && kind == buttonKind);
    }

    /// <summary>
    /// Removes the views of a saved-layout preview from their pages.
    /// </summary>
    private void CancelLayoutPreview()
    {
        foreach (var (layout, view) in _layoutPreviewViews) layout.Children.Remove(view);
        _layoutPreviewViews.Clear();
        _layoutPreview = null;
    }

    /// <summary>
    /// While a field is dragged near an edge of the preview, the preview scrolls and the drag
    /// follows; the timer stops when the gesture ends.
    /// </summary>
    private void StartFieldAutoScroll()
    {
        if (_fieldScrollTimer is { IsRunning: true }) return;
        _fieldScrollTimer ??= Dispatcher.CreateTimer();
        _fieldScrollTimer.Interval = TimeSpan.FromMilliseconds(40);
        _fieldScrollTimer.IsRepeating = true;
        _fieldScrollTimer.Tick -= OnFieldAutoScrollTick;
        _fieldScrollTimer.Tick += OnFieldAutoScrollTick;
        _fieldScrollTimer.Start();
    }

    private void OnFieldAutoScrollTick(object? sender, EventArgs e)
    {
        RecordUiDiagnostic(SpinnerUiActivityKind.FieldAutoScrollTick);
        if (_fieldPointer is not { } session || _previewScrollView is not { } scroll)
        {
            _fieldScrollTimer?.Stop();
            return;
        }
        const double edge = 32, step = 18;
        var pointer = session.ViewportPointer;
        var dx = pointer.X < edge ? -step : pointer.X > scroll.Width - edge ? step : 0;
        var dy = pointer.Y < edge ? -step : pointer.Y > scroll.Height - edge ? step : 0;
        if (dx == 0 && dy == 0) return;
        var x = Math.Clamp(scroll.ScrollX + dx, 0, Math.Max(0, scroll.ContentSize.Width - scroll.Width));
        var y = Math.Clamp(scroll.ScrollY + dy, 0, Math.Max(0, scroll.ContentSize.Height - scroll.Height));
        _ = scroll.ScrollToAsync(x, y, false);
    }

    /// <summary>
    /// Syncs one list row with batch mode: the selection box shows instead of the tablet box
    /// while batch mode is on, and reports its ticks to the batch.
    /// </summary>
    private void RegisterDocumentBatchRow(Grid row)
    {
        if (row.Children.OfType<CheckBox>().FirstOrDefault(box => box.AutomationId == "DocumentBatchRowSelect") is not { } check)
            return;
        check.CheckedChanged -= OnDocumentBatchRowChecked;
        check.CheckedChanged += OnDocumentBatchRowChecked;
        // A recycled row gets another document, so it is synced again.
        row.BindingContextChanged -= OnDocumentBatchRowLoaded;
        row.BindingContextChanged += OnDocumentBatchRowLoaded;
        _updatingDocumentBatch = true;
        try
        {
            check.IsVisible = DocumentBatch.Active;
            foreach (var release in row.Children.OfType<CheckBox>().Where(box => box != check))
                release.IsVisible = !DocumentBatch.Active;
            check.IsChecked = row.BindingContext is DocumentListItem item && DocumentBatch.Contains(item.Document.Id);
        }
        finally
        {
            _updatingDocumentBatch = false;
        }
    }

    private void OnDocumentBatchRowChecked(object? sender, CheckedChangedEventArgs e)
    {
        if (!_updatingDocumentBatch && sender is CheckBox { BindingContext: DocumentListItem item })
            DocumentBatch.SetChecked(item.Document.Id, e.Value);
    }

    /// <summary>
    /// Shows the batch toolbar while batch mode is on and brings its select-all box and the
    /// visible rows in line with the selection.
    /// </summary>
    private void UpdateDocumentBatchControls()
    {
        var batch = DocumentBatch;
        DocumentBatchToolbar.IsVisible = batch.Active;
        SetFilterButtonState(DocumentBatchModeButton, batch.Active);
        _updatingDocumentBatch = true;
        try
        {
            foreach (var all in DocumentBatchToolbar.GetVisualTreeDescendants().OfType<CheckBox>())
                all.IsChecked = batch.AllSelected;
        }
        finally
        {
            _updatingDocumentBatch = false;
        }
        foreach (var row in DocumentsView.GetVisualTreeDescendants().OfType<Grid>().ToArray())
            RegisterDocumentBatchRow(row);
        DeleteDocumentButton.IsEnabled = !_deletingDocument && (batch.Active ? batch.Count > 0 : _selectedDocument is not null);
    }

    /// <summary>
    /// Deletes the documents ticked in batch mode after the admin PIN and a confirmation.
    /// </summary>
    private async Task DeleteDocumentBatchAsync()
    {
        var targets = DocumentBatch.DeleteTargets(_selectedDocument?.Id);
        if (_deletingDocument || targets.Length == 0) return;
        _deletingDocument = true;
        DeleteDocumentButton.IsEnabled = false;
        try
        {
            if (!await VerifyAdminPinAsync()) return;
            if (!await DisplayAlert(DeleteDocumentFromSectorText(),
                    SafeText($"Delete {targets.Length} selected documents?", $"{targets.Length} ausgewählte Dokumente löschen?", $"{targets.Length} kijelölt dokumentum törlése?"),
                    QuickDeleteText(), Texts.Cancel))
                return;
            await Task.Run(() => _workflow.DeleteDocumentsAsync(targets));
            if (_selectedDocument is { } selected && targets.Contains(selected.Id))
            {
                _selectedDocument = null;
                _selectedAreaId = null;
            }
            DocumentBatch.SetActive(false);
            MessageLabel.Text = SafeText($"{targets.Length} documents deleted.", $"{targets.Length} Dokumente gelöscht.", $"{targets.Length} dokumentum törölve.");
            await RefreshAsync(_selectedDocument?.Id);
            await UploadCloudManifestIfAvailableAsync(announceSuccess: false);
        }
        catch (Exception exception)
        {
            await ShowErrorAsync(exception);
        }
        finally
        {
            _deletingDocument = false;
            UpdateDocumentBatchControls();
        }
    }
}
