/*
 * Turns button presses and search-box edits on the main page into editor, zoom, filter,
 * navigation, sync and support actions, mostly by calling helpers on the rest of the partial
 * class. The handlers share page state: the selected document, the loaded data set, the preview
 * zoom and page layers, the area selection sets, and the single MessageLabel that reports each
 * result. Actions that change stored data follow one order: write through the workflow, reload the
 * data set, refresh the visible list while keeping the selection, update the controls, post a
 * message, then flush. Many async void handlers catch exceptions and hand them to ShowErrorAsync.
 */
using System.Net.Sockets;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Rendering.Skia;
using LANBEVIA.App.Services;
using System.IO.Compression;
using System.Net.Security;
using System.Text.Json;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Microsoft.Maui.ApplicationModel.DataTransfer;


namespace LANBEVIA.App;

public partial class MainPage
{
    /// <summary>
    /// Sizes the settings panel for the page's orientation. Landscape uses margins of 24
    /// horizontally and 14 vertically, and portrait uses DesktopInitialPreviewPages for both. The
    /// width is the page width minus both side margins, but never below 280; an 800-wide landscape
    /// page gives 800 - 48 = 752.
    /// </summary>
    private static void ApplyMobileSettingsLayout(Page page, Border settingsPanel)
    {
        // Until the first layout pass the page has no real size, so there is nothing to measure
        // and the panel is left untouched.
        if (page.Width <= 0 || page.Height <= 0)
        {
            return;
        }

        var landscape = page.Width > page.Height;
        var outerMargin = landscape ? 24 : DesktopInitialPreviewPages;
        var topMargin = landscape ? 14 : DesktopInitialPreviewPages;
        var panelWidth = Math.Max(280, page.Width - outerMargin * 2);

        settingsPanel.Margin = new Thickness(outerMargin, topMargin);
        settingsPanel.WidthRequest = panelWidth;
        settingsPanel.HorizontalOptions = LayoutOptions.Fill;
        settingsPanel.VerticalOptions = LayoutOptions.Fill;
    }

    /// <summary>
    /// Refreshes the Dropbox indicator from the network, then repaints both cloud buttons and their
    /// status labels, green when connected and red otherwise. Google Drive is only read from its
    /// current state here and is not refreshed.
    /// </summary>
    private async Task RefreshMobileCloudStatusAsync(
        Button dropboxButton,
        Label dropboxStatusLabel,
        Button googleDriveButton,
        Label googleDriveStatusLabel)
    {
        try
        {
            await RefreshDropboxConnectionIndicatorAsync();
        }
        catch
        {
            // Keep the local status if a cloud status refresh has a temporary network error.
        }

        // The await above may resume off the UI thread, so every control change is marshalled back
        // to the main thread.
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            ApplyDropboxButtonState(dropboxButton);
            dropboxStatusLabel.Text = DropboxStatusText();
            dropboxStatusLabel.TextColor = IsDropboxConnectedForUi()
                ? Color.FromArgb("#136F38")
                : Color.FromArgb("#B42318");
            ApplyGoogleDriveButtonState(googleDriveButton);
            googleDriveStatusLabel.Text = GoogleDriveStatusText();
            googleDriveStatusLabel.TextColor = IsGoogleDriveConnectedForUi()
                ? Color.FromArgb("#136F38")
                : Color.FromArgb("#B42318");
        });
    }

    /// <summary>
    /// Zoom moves in steps of 0.1 from the current value, and ApplyEditorZoomAsync receives that
    /// raw value with no bounds check here.
    /// </summary>
    private async void OnZoomOutClicked(object sender, EventArgs e)
    {
        await ApplyEditorZoomAsync(_previewZoom - 0.1);
    }

    private async void OnZoomResetClicked(object sender, EventArgs e)
    {
        await ApplyEditorZoomAsync(1);
    }

    private async void OnZoomInClicked(object sender, EventArgs e)
    {
        await ApplyEditorZoomAsync(_previewZoom + 0.1);
    }

    private void OnFitHeightClicked(object sender, EventArgs e)
    {
        FitPreviewToViewport(true);
    }

    private void OnFitWidthClicked(object sender, EventArgs e)
    {
        FitPreviewToViewport(false);
    }

    /// <summary>
    /// Fits the visible page to the viewport by height (true) or width (false). It first clears any
    /// fixed desktop preview height and the minimum heights so the surface can shrink, then defers
    /// the measuring to the dispatcher so it runs after that reset.
    /// </summary>
    private void FitPreviewToViewport(bool fitHeight)
    {
        _desktopPreviewHeight = null;
        PreviewSurface.MinimumHeightRequest = 0;
        PreviewSurface.HeightRequest = -1;
        MainContentGrid.MinimumHeightRequest = 0;

        Dispatcher.Dispatch(() =>
        {
            if (_pageLayers.Count == 0)
            {
                return;
            }

            // Picks the highest-keyed page whose container starts at or above the scroll offset
            // plus 10, which is the page currently at the top of the viewport.
            var page = _pageLayers
                .OrderBy(pair => pair.Key)
                .LastOrDefault(pair =>
                    pair.Value.Parent is View parent
                    && parent.Y <= (_previewScrollView?.ScrollY ?? 0) + 10);
            // When no page matched, LastOrDefault returns a default pair with key 0, so the first
            // page is used instead.
            if (page.Key == 0)
            {
                page = _pageLayers.OrderBy(pair => pair.Key).First();
            }

            // Prefers the scroll view's size and falls back to the viewport border when no scroll
            // view exists.
            var viewport = (VisualElement?)_previewScrollView ?? PreviewViewportBorder;
            var availableWidth = viewport.Width;
            var availableHeight = viewport.Height;

            // Measure through the real parent chain, not only the viewport itself,
            // so fit-to-height stays inside the screen.
            var offsetX = 0d;
            var offsetY = 0d;
            // Walks up the parents to this page, adding each element's offset and capping the
            // space at what each parent still has left. A viewport at Y = 120 inside a 900-high
            // parent is limited to 780.
            VisualElement? cursor = viewport;
            while (cursor?.Parent is VisualElement parent)
            {
                offsetX += cursor.X;
                offsetY += cursor.Y;
                if (parent.Width > 0)
                {
                    availableWidth = Math.Min(availableWidth, parent.Width - offsetX);
                }

                if (parent.Height > 0)
                {
                    availableHeight = Math.Min(availableHeight, parent.Height - offsetY);
                }

                if (ReferenceEquals(parent, this))
                {
                    break;
                }

                cursor = parent;
            }

            // The new zoom is derived from the page layer's requested size at the zoom it was last
            // rendered with, or the current zoom if none, and from the measured space; the
            // document is then redrawn at that zoom.
            _previewZoom = PreviewFitGeometry.Calculate(
                page.Value.WidthRequest,
                page.Value.HeightRequest,
                _renderedPreviewKey?.Zoom ?? _previewZoom,
                availableWidth,
                availableHeight,
                fitHeight);
            DrawSelectedDocument();
        });
    }

    private void OnCommandSignatureClicked(object sender, EventArgs e)
    {
        SelectAreaKindFromCommand(SignatureAreaKind.Signature);
    }

    private void OnCommandNameClicked(object sender, EventArgs e)
    {
        SelectAreaKindFromCommand(SignatureAreaKind.Name);
    }

    private void OnCommandDateClicked(object sender, EventArgs e)
    {
        SelectAreaKindFromCommand(SignatureAreaKind.Date);
    }

    /// <summary>
    /// The check button creates a Done field.
    /// </summary>
    private void OnCommandCheckClicked(object sender, EventArgs e)
    {
        SelectAreaKindFromCommand(SignatureAreaKind.Done);
    }

    private void OnCommandTextClicked(object sender, EventArgs e)
    {
        SelectAreaKindFromCommand(SignatureAreaKind.Text);
    }

    private async void OnSignatureInkBlackClicked(object sender, EventArgs e)
    {
        await SetSelectedSignatureInkColorAsync("#000000");
    }

    private async void OnSignatureInkBlueClicked(object sender, EventArgs e)
    {
        await SetSelectedSignatureInkColorAsync("#145C9E");
    }

    private async void OnSignatureInkGreenClicked(object sender, EventArgs e)
    {
        await SetSelectedSignatureInkColorAsync("#136F38");
    }

    private async void OnSignatureInkRedClicked(object sender, EventArgs e)
    {
        await SetSelectedSignatureInkColorAsync("#B42318");
    }

    /// <summary>
    /// Saves the ink colour for the selected document and returns silently on anything but Windows,
    /// where the colour panel is also hidden. After saving, the whole data set is reloaded and the
    /// list is refreshed on the same document, so the list and the colour buttons show the stored
    /// value.
    /// </summary>
    private async Task SetSelectedSignatureInkColorAsync(string color)
    {
        try
        {
            if (Microsoft.Maui.Devices.DeviceInfo.Platform != Microsoft.Maui.Devices.DevicePlatform.WinUI)
            {
                return;
            }

            if (_selectedDocument is null)
            {
                MessageLabel.Text = Texts.SelectDocumentMessage;
                return;
            }

            // The workflow returns the updated document, which replaces the cached selection
            // before the list is rebuilt.
            var updated = await _workflow.SetSignatureInkColorAsync(_selectedDocument.Id, color);
            _selectedDocument = updated;
            var dataSet = await _workflow.LoadAsync();
            _data = dataSet;
            RefreshDocuments(_selectedDocument.Id);
            UpdateSignatureInkColorControls();
            MessageLabel.Text = SignatureInkColorSavedText(color);
            await FlushWhenOnlineAsync(false, false);
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(ex);
        }
    }

    private async void OnEditorUndoClicked(object sender, EventArgs e)
    {
        try
        {
            await UndoEditorChangeAsync();
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(ex);
        }
    }

    private async void OnEditorRedoClicked(object sender, EventArgs e)
    {
        try
        {
            await RedoEditorChangeAsync();
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(ex);
        }
    }

    private async void OnEditorDeleteSelectedClicked(object sender, EventArgs e)
    {
        await DeleteSelectedAreasAsync();
    }

    private async void OnEditorNudgeUpClicked(object sender, EventArgs e)
    {
        await NudgeSelectedFieldsAsync(0, -1, false);
    }

    private async void OnEditorNudgeDownClicked(object sender, EventArgs e)
    {
        await NudgeSelectedFieldsAsync(0, 1, false);
    }

    private async void OnEditorNudgeLeftClicked(object sender, EventArgs e)
    {
        await NudgeSelectedFieldsAsync(-1, 0, false);
    }

    private async void OnEditorNudgeRightClicked(object sender, EventArgs e)
    {
        await NudgeSelectedFieldsAsync(1, 0, false);
    }

    private async void OnEditorAlignLeftClicked(object sender, EventArgs e)
    {
        // Area positions are fractions of the page, so X = 0 puts the left edge on the page edge.
        await AdjustSelectedAreasAsync(area => area with { X = 0 });
    }

    private async void OnEditorAlignRightClicked(object sender, EventArgs e)
    {
        // X = 1 - Width puts the right edge on the page edge. A width of 0.25 gives X = 0.75,
        // which is then passed through ClampAreaPosition with the width.
        await AdjustSelectedAreasAsync(area => area with { X = ClampAreaPosition(1 - area.Width, area.Width) });
    }

    private async void OnEditorAlignTopClicked(object sender, EventArgs e)
    {
        await AdjustSelectedAreasAsync(area => area with { Y = 0 });
    }

    private async void OnEditorAlignBottomClicked(object sender, EventArgs e)
    {
        await AdjustSelectedAreasAsync(area => area with { Y = ClampAreaPosition(1 - area.Height, area.Height) });
    }

    private async void OnEditorSizeSmallerClicked(object sender, EventArgs e)
    {
        // Shrinks each selected area by 8% around its centre; a width of 0.2 becomes 0.184. The
        // bigger button grows it by 8% the same way.
        await AdjustSelectedAreasAsync(area => ResizeAreaFromCenter(area, 0.92));
    }

    private async void OnEditorSizeBiggerClicked(object sender, EventArgs e)
    {
        await AdjustSelectedAreasAsync(area => ResizeAreaFromCenter(area, 1.08));
    }

    private async void OnEditorDuplicateNextPageClicked(object sender, EventArgs e)
    {
        try
        {
            await DuplicateSelectedAreasToNextPageAsync();
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(ex);
        }
    }

    private async void OnEditorLockAllClicked(object sender, EventArgs e)
    {
        try
        {
            await ToggleAllAreaLocksAsync();
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(ex);
        }
    }

    private async void OnEditorPreviewStampedClicked(object sender, EventArgs e)
    {
        try
        {
            await PreviewStampedOutputAsync();
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(ex);
        }
    }

    private async void OnEditorCopyClicked(object sender, EventArgs e)
    {
        CopySelectedAreas();
    }

    private async void OnEditorPasteClicked(object sender, EventArgs e)
    {
        try
        {
            await PasteCopiedAreasAsync();
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(ex);
        }
    }

    private async void OnEditorLockClicked(object sender, EventArgs e)
    {
        try
        {
            await ToggleSelectedAreaLocksAsync();
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(ex);
        }
    }

    /// <summary>
    /// Toggles multi-select. When it is switched off and a primary area exists, the selection set
    /// is cut down to that single area so later actions touch only one field. If there is no
    /// primary area, the set is left as it is.
    /// </summary>
    private void OnEditorMultiSelectClicked(object sender, EventArgs e)
    {
        _editorMultiSelectMode = !_editorMultiSelectMode;
        if (!_editorMultiSelectMode && _selectedAreaId is not null)
        {
            var selectedId = _selectedAreaId.Value;
            _selectedAreaIds.Clear();
            _selectedAreaIds.Add(selectedId);
        }

        MessageLabel.Text = _editorMultiSelectMode
            ? EditorMultiSelectOnMessageText()
            : EditorMultiSelectOffMessageText();
        RedrawSignatureAreas();
        RefreshRightInspector();
    }

    private void OnEditorGuidesClicked(object sender, EventArgs e)
    {
        _editorGuidesEnabled = !_editorGuidesEnabled;
        // The guides setting is stored in preferences, so it survives a restart.
        ApplicationPreferences.Default.Set(EditorGuidesPreferenceKey, _editorGuidesEnabled);
        DrawSelectedDocument();
        MessageLabel.Text = _editorGuidesEnabled
            ? EditorGuidesOnMessageText()
            : EditorGuidesOffMessageText();
    }

    /// <summary>
    /// Arms field creation for the chosen kind. It first ends marquee selection and any layout
    /// preview so that only one placement mode is active.
    /// </summary>
    private void SelectAreaKindFromCommand(SignatureAreaKind kind)
    {
        _fieldMarqueeMode = false;
        CancelLayoutPreview();

        // Recurring task preparation repurposes the field bar: its buttons place
        // prepared task fields instead of creating document fields.
        if (_taskPreparation is { } taskPreparation)
        {
            // Runs without being awaited, so the handler returns at once and the field bar takes
            // no further action.
            _ = PlaceRecurringTaskFieldAsync(taskPreparation, kind);
            return;
        }

        _fieldCreationArmed = true;
        _createSignatureGroup = false;
        // The picker order is Signature, Name, Text, Date, Done; any other kind leaves the picker
        // unchanged.
        AreaKindPicker.SelectedIndex = kind switch
        {
            SignatureAreaKind.Signature => 0,
            SignatureAreaKind.Name => 1,
            SignatureAreaKind.Text => 2,
            SignatureAreaKind.Date => 3,
            SignatureAreaKind.Done => 4,
            _ => AreaKindPicker.SelectedIndex
        };
        UpdateFieldPlacementControls();
        // German and Hungarian get their own text, and every other language falls back to English.
        MessageLabel.Text = _language switch
        {
            AppLanguage.German => "Feldtyp ausgewählt. Jetzt auf die PDF-Seite klicken.",
            AppLanguage.Hungarian => "Mezotipus kiválasztva. Kattints a PDF oldalra.",
            _ => "Field type selected. Click the PDF page to place it."
        };
    }

    /// <summary>
    /// Shows the ink-colour panel only on Windows and highlights the preset that matches the
    /// selected document's colour. A missing or malformed colour normalises to black, so black is
    /// highlighted. A valid colour that matches none of the four presets highlights none.
    /// </summary>
    private void UpdateSignatureInkColorControls()
    {
        var isWindows = Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.WinUI;
        SignatureInkColorPanel.IsVisible = isWindows;
        if (!isWindows)
        {
            return;
        }

        var color = NormalizeSignatureInkColorForUi(_selectedDocument?.SignatureInkColor ?? "#000000");
        SetSignatureInkButtonState(SignatureInkBlackButton, color == "#000000");
        SetSignatureInkButtonState(SignatureInkBlueButton, color == "#145C9E");
        SetSignatureInkButtonState(SignatureInkGreenButton, color == "#136F38");
        SetSignatureInkButtonState(SignatureInkRedButton, color == "#B42318");
    }

    /// <summary>
    /// Accepts only '#' followed by six hex digits after trimming and returns it upper-cased, so
    /// "#145c9e" matches the preset "#145C9E". Anything else, such as "#abc" or null, becomes
    /// "#000000".
    /// </summary>
    private static string NormalizeSignatureInkColorForUi(string? color)
    {
        var value = (color ?? string.Empty).Trim();
        return value.Length == 7
               && value[0] == '#'
               && value.Skip(1).All(Uri.IsHexDigit)
            ? value.ToUpperInvariant()
            : "#000000";
    }

    private static void SetSignatureInkButtonState(Button button, bool selected)
    {
        // Never fill the button: selection is marked with a border ring and a
        // slightly larger scale instead.
        button.BorderColor = selected ? Color.FromArgb("#FBBF24") : Colors.Transparent;
        button.BorderWidth = selected ? 2 : 0;
        button.Scale = selected ? 1.03 : 1;
    }

    private void OnDocumentFilterAllClicked(object sender, EventArgs e)
    {
        SetDocumentQueueFilter(DocumentQueueFilter.All);
    }

    private void OnDocumentFilterReadyClicked(object sender, EventArgs e)
    {
        SetDocumentQueueFilter(DocumentQueueFilter.Ready);
    }

    private void OnDocumentFilterSignedClicked(object sender, EventArgs e)
    {
        SetDocumentQueueFilter(DocumentQueueFilter.Signed);
    }

    private void OnDocumentFilterHiddenClicked(object sender, EventArgs e)
    {
        SetDocumentQueueFilter(DocumentQueueFilter.Hidden);
    }

    private void OnDocumentFilterAttentionClicked(object sender, EventArgs e)
    {
        SetDocumentQueueFilter(DocumentQueueFilter.Attention);
    }

    /// <summary>
    /// Debounces search by 180 ms. Each keystroke cancels the previous wait, so only the last edit
    /// in a burst refreshes the results.
    /// </summary>
    private async void OnDocumentSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        // Remember where the user was before the filtered search list replaces
        // the queue, so losing the filter can put them back on that document.
        if (string.IsNullOrWhiteSpace(_documentSearchText)
            && !string.IsNullOrWhiteSpace(e.NewTextValue))
        {
            RememberViewport();
            _searchReturnDocumentId = _selectedDocument?.Id;
            _searchReturnListAnchor = _documentListAnchor ?? _selectedDocument?.Id;
        }

        _documentSearchText = string.IsNullOrWhiteSpace(e.NewTextValue)
            ? null
            : e.NewTextValue.Trim();

        // The field always holds the newest token source, so later keystrokes, Enter and filter
        // changes can cancel this wait.
        _documentSearchCts?.Cancel();
        var cts = new CancellationTokenSource();
        _documentSearchCts = cts;

        try
        {
            await Task.Delay(180, cts.Token);
            RefreshSearchResults();
        }
        catch (OperationCanceledException)
        {
            // A newer keystroke replaced this search; only the latest one refreshes.
        }
        finally
        {
            // The field is cleared only if it still holds this handler's source. Otherwise a newer
            // search's source would be lost while its wait is still pending.
            if (ReferenceEquals(_documentSearchCts, cts))
            {
                _documentSearchCts = null;
            }

            cts.Dispose();
        }
    }

    /// <summary>
    /// Enter skips the debounce: the pending wait is cancelled and the results refresh at once.
    /// </summary>
    private void OnDocumentSearchCompleted(object sender, EventArgs e)
    {
        _documentSearchCts?.Cancel();
        RefreshSearchResults();
    }

    /// <summary>
    /// Cancels any pending debounced search refresh so it cannot run after the filter has changed,
    /// then rebuilds the list on the current document and updates the filter buttons.
    /// </summary>
    private void SetDocumentQueueFilter(DocumentQueueFilter filter)
    {
        _documentSearchCts?.Cancel();
        _documentQueueFilter = filter;
        RefreshDocuments(_selectedDocument?.Id);
        UpdateDocumentFilterButtons();
    }

    private void OnRightDepartmentsTabClicked(object sender, EventArgs e)
    {
        SetRightInspectorMode(RightInspectorMode.Departments);
    }

    private void OnRightDocumentTabClicked(object sender, EventArgs e)
    {
        SetRightInspectorMode(RightInspectorMode.Document);
    }

    private void OnRightSyncTabClicked(object sender, EventArgs e)
    {
        SetRightInspectorMode(RightInspectorMode.Sync);
    }

    /// <summary>
    /// With the alternative interface loaded, the Document mode maps to tab 0, and Departments and
    /// Sync share tab 1.
    /// </summary>
    private void SetRightInspectorMode(RightInspectorMode mode)
    {
        _rightInspectorMode = mode;
        if (_interfaceLeft is not null)
        {
            SetInterfaceTab(mode == RightInspectorMode.Document ? 0 : 1);
        }

        RefreshRightInspector();
    }

    /// <summary>
    /// On Windows the PC acts as the LAN server. It first offers the replacement-PC handover, which
    /// ends the action when it is taken, then starts the server and shows the pairing invitation.
    /// Other devices ask for the server address and pairing code, prefilled from saved values.
    /// Cancelling either prompt returns, and invalid input shows an alert. A valid pair pulls data,
    /// refreshes on the same document, reports the pull and flushes.
    /// </summary>
    private async void OnLanSyncClicked(object sender, EventArgs e)
    {
        try
        {
            if (Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.WinUI)
            {
                if (await TryOpenReplacementPcBeforeStartupAsync())
                {
                    return;
                }

                await _lanSync.StartServerAsync();
                await OpenWindowsPairingQrAsync();
                return;
            }

            // The placeholder shows the expected host:port form.
            var address = await DisplayPromptAsync(
                LanSyncTitleText(),
                LanSyncTabletPromptText(),
                Texts.Save,
                Texts.Cancel,
                "192.168.1.10:54731",
                initialValue: _lanSync.PeerAddress);
            if (address is null)
            {
                return;
            }

            var pairingCode = await DisplayPromptAsync(
                LanSyncTitleText(),
                LanSyncPairingPromptText(),
                Texts.Save,
                Texts.Cancel,
                "123456",
                initialValue: _lanSync.SavedPeerPairingCode);
            if (pairingCode is null)
            {
                return;
            }

            if (!_lanSync.ApplyManualPairingInput(address, pairingCode))
            {
                await DisplayAlert(LanSyncTitleText(), InvalidPairingInputText(), "OK");
                return;
            }

            var pulled = await _lanSync.PullFromPeerAsync();
            await RefreshAsync(_selectedDocument?.Id, false);
            MessageLabel.Text = LanSyncPulledMessageText(pulled);
            await FlushWhenOnlineAsync(false, true);
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(ex);
        }
    }

    private Task OpenWindowsPairingQrAsync()
    {
        return OpenPairingInvitationAsync();
    }

    private async void OnCloudSyncClicked(object sender, EventArgs e)
    {
        try
        {
            SetActiveNavSection(NavSection.Cloud);
            await ConfigureCloudSyncAsync();
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(ex);
        }
    }

    private async void OnNavDashboardClicked(object sender, EventArgs e)
    {
        try
        {
            SetActiveNavSection(NavSection.Dashboard);
            await OpenDocumentStatusDashboardAsync();
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(ex);
        }
    }

    /// <summary>
    /// With the alternative interface, leaves focus mode, reapplies its dimensions and shows the
    /// document tab, returning before the message is set. The classic layout instead shows all four
    /// panels, with columns of 300 and 280 and the preview taking the remaining space.
    /// </summary>
    private void OnNavDocumentsClicked(object sender, EventArgs e)
    {
        SetActiveNavSection(NavSection.Documents);
        if (_interfaceLeft is not null)
        {
            _interfaceFocus = false;
            ApplyInterfaceDimensions();
            SetInterfaceTab(0);
            return;
        }
        else
        {
            DocumentsPanel.IsVisible = true;
            PreviewPanel.IsVisible = true;
            SectorsPanel.IsVisible = true;
            PreviewSplitter.IsVisible = true;
            DocumentsColumn.Width = 300;
            SectorsColumn.Width = 280;
            PreviewColumn.Width = GridLength.Star;
        }

        MessageLabel.Text = Texts.Ready;
    }

    private async void OnNavDepartmentsClicked(object sender, EventArgs e)
    {
        try
        {
            SetActiveNavSection(NavSection.Departments);
            await OpenSectorQueueAsync();
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(ex);
        }
    }

    private async void OnNavRecurringClicked(object sender, EventArgs e)
    {
        try
        {
            SetActiveNavSection(NavSection.Recurring);
            if (_selectedDocument is null || _selectedDocument.RecurringTasksEnabled)
            {
                // Without a selection, or for a document that already has recurring
                // tasks, open the week overview; otherwise set up recurring signing.
                await OpenRecurringWeekOverviewAsync();
            }
            else
            {
                await ConfigureRecurringSigningAsync(_selectedDocument);
            }
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(ex);
        }
    }

    private async void OnNavDiagnosticsClicked(object sender, EventArgs e)
    {
        try
        {
            SetActiveNavSection(NavSection.Diagnostics);
            await OpenDiagnosticsAsync();
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(ex);
        }
    }

    private async void OnNavUpdateClicked(object sender, EventArgs e)
    {
        try
        {
            SetActiveNavSection(NavSection.Update);
            await CheckForUpdatesAsync(automatic: true);
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(ex);
        }
    }

    private void OnNavigationMenuClicked(object sender, EventArgs e)
    {
        // SetActiveNavSection also hides this shortcut grid, so choosing a section closes the
        // menu.
        NavShortcutGrid.IsVisible = !NavShortcutGrid.IsVisible;
    }

    /// <summary>
    /// Stores the section before the null check, so it is kept even when the navigation buttons do
    /// not exist yet. It then highlights the one matching button out of the eight.
    /// </summary>
    private void SetActiveNavSection(NavSection section)
    {
        _activeNavSection = section;
        if (NavDashboardButton is null)
        {
            return;
        }

        SetNavButtonState(NavDashboardButton, section == NavSection.Dashboard);
        SetNavButtonState(NavDocumentsButton, section == NavSection.Documents);
        SetNavButtonState(NavDepartmentsButton, section == NavSection.Departments);
        SetNavButtonState(NavRecurringButton, section == NavSection.Recurring);
        SetNavButtonState(NavCloudButton, section == NavSection.Cloud);
        SetNavButtonState(NavDiagnosticsButton, section == NavSection.Diagnostics);
        SetNavButtonState(NavSettingsButton, section == NavSection.Settings);
        SetNavButtonState(NavUpdateButton, section == NavSection.Update);
        NavShortcutGrid.IsVisible = false;
    }

    /// <summary>
    /// The border width stays at 1 in both states, so selecting a button changes only its colours
    /// and not its size.
    /// </summary>
    private void SetNavButtonState(Button button, bool selected)
    {
        button.BackgroundColor = selected ? Color.FromArgb("#1673AD") : Color.FromArgb("#FFFFFF");
        button.TextColor = selected ? Colors.White : Color.FromArgb("#182230");
        button.BorderColor = selected ? Color.FromArgb("#1673AD") : Color.FromArgb("#C9D3E1");
        button.BorderWidth = 1;
    }

    /// <summary>
    /// Builds a support package and shows the resulting path both in the status line and in an
    /// alert.
    /// </summary>
    private async void OnSupportClicked(object sender, EventArgs e)
    {
        try
        {
            var path = await _supportPackage.CreateAsync();
            MessageLabel.Text = SupportPackageCreatedText(path);
            await DisplayAlert(SupportPackageTitleText(), SupportPackageCreatedText(path), "OK");
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(ex);
        }
    }
}
