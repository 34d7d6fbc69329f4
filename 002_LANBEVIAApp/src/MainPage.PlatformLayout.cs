/*
 * Switches the main page between its Windows and Android layouts. On Windows it sets a desktop
 * grid whose documents column width and preview height can be dragged, and the drag results are
 * saved. On Android it moves between a full-screen sector list and a full-screen document preview,
 * opening or closing the signing and department-settings sync sessions as it goes. Tapping the
 * preview either places a new signature field (or group) at the tap point or completes a pending
 * recurring placement. Layout state is shared through _presentationState, _desktopPreviewHeight,
 * _interfaceLeft and a stored preference, and the signer-name flow prefers the current operator,
 * then known names, then a typed entry.
 */
using LANBEVIA.App.Services;
using LANBEVIA.Core;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.Configuration.Attributes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Media;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls.Shapes;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Versioning;

namespace LANBEVIA.App;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Only flips visibility in memory; nothing is stored here.
    /// </summary>
    private void OnFieldToolsToggleClicked(object? sender, EventArgs e)
    {
        FieldToolsPanel.IsVisible = !FieldToolsPanel.IsVisible;
    }

    /// <summary>
    /// With _interfaceLeft present, the toggle lives in _interfaceFocus and is applied by
    /// ApplyInterfaceDimensions. Otherwise it is inverted in the preferences (default true) and
    /// applied by ApplyDocumentListFocus.
    /// </summary>
    private void OnDocumentListFocusClicked(object? sender, EventArgs e)
    {
        if (_interfaceLeft is not null)
        {
            _interfaceFocus = !_interfaceFocus;
            ApplyInterfaceDimensions();
            return;
        }

        ApplicationPreferences.Default.Set<bool>("garrilin.documents.focus",
            !ApplicationPreferences.Default.Get<bool>("garrilin.documents.focus", true));
        ApplyDocumentListFocus();
    }

    /// <summary>
    /// Acts only on WinUI and only when _interfaceLeft is null. When the preference is true
    /// (expanded), the selected-document summary, field tools and setup shortcuts are hidden. The
    /// tooltip names the action of the next click: expanded true gives "Show controls".
    /// </summary>
    private void ApplyDocumentListFocus()
    {
        if (_interfaceLeft is not null)
        {
            return;
        }

        if (DeviceInfo.Platform != DevicePlatform.WinUI)
        {
            return;
        }

        var expanded = ApplicationPreferences.Default.Get<bool>("garrilin.documents.focus", true);
        SelectedDocumentSummary.IsVisible = !expanded;
        FieldToolsSection.IsVisible = !expanded;
        WorkspaceSetupShortcuts.IsVisible = !expanded;
        DocumentListFocusButton.Text = expanded ? "\uE73F" : "\uE740";
        ToolTipProperties.SetText(DocumentListFocusButton, _language switch
        {
            AppLanguage.German => expanded ? "Steuerelemente anzeigen" : "Dokumentliste vergrößern",
            AppLanguage.Hungarian => expanded ? "Vezérlők megjelenítése" : "Dokumentumlista nagyítása",
            _ => expanded ? "Show controls" : "Expand document list"
        });
    }

    /// <summary>
    /// Button texts are set before branching so both layouts get them. Android hands off to
    /// ShowAndroidSectorList. Every other platform gets the desktop grid, with the documents width
    /// and preview height restored from _presentationState and the sectors column fixed at 280.
    /// </summary>
    private void ConfigurePlatformLayout()
    {
        MobileSignButton.Text = Texts.SignButton;
        MobileBackToSectorsButton.Text = BackToSectorsText();
        MobileToolbarSignButton.Text = Texts.SignButton;
        MobileToolbarBackButton.Text = BackToSectorsText();
        MobileLanguageLabel.Text = Texts.Language;
        MobileSyncButton.Text = Texts.SyncButton;
        MobileScanQrButton.Text = ScanQrButtonText();
        MobileSettingsButton.Text = SettingsButtonText();

        if (DeviceInfo.Platform == DevicePlatform.Android)
        {
            ShowAndroidSectorList();
            return;
        }

        NavigationRail.IsVisible = false;
        TopCommandBar.IsVisible = true;
        NavRailColumn.Width = new GridLength(0);
        MainContentGrid.SetValue(Grid.ColumnProperty, 1);
        MainContentGrid.SetValue(Grid.ColumnSpanProperty, 1);
        MainContentGrid.SetValue(Grid.RowProperty, 1);
        MainContentGrid.SetValue(Grid.RowSpanProperty, 1);
        // Zero minimums let the desktop grid shrink with the window; the Android document mode
        // sets larger minimums.
        MainContentGrid.MinimumHeightRequest = 0;
        PreviewSurface.MinimumHeightRequest = 0;
        // The saved height is copied before the first apply, and the SizeChanged handler applies
        // it again whenever the viewport border resizes.
        _desktopPreviewHeight = _presentationState.PreviewHeight;
        PreviewViewportBorder.SizeChanged += (_, _) => ApplyDesktopPreviewHeight();
        ApplyDesktopPreviewHeight();
        WorkspaceSetupShortcuts.IsVisible = false;
        DocumentsPanel.IsVisible = true;
        PreviewPanel.IsVisible = true;
        SectorsPanel.IsVisible = true;
        PreviewSplitter.IsVisible = true;
        DocumentsColumn.Width = new GridLength(_presentationState.DocumentsWidth, GridUnitType.Absolute);
        PreviewColumn.Width = GridLength.Star;
        SectorsColumn.Width = new GridLength(280, GridUnitType.Absolute);
        AppRoot.Padding = new Thickness(0);
        // Runs last, so on WinUI the focus preference decides the setup shortcuts' visibility
        // after the line above hid them.
        ApplyDocumentListFocus();
    }

    /// <summary>
    /// Leaves any document view. It clears the recurring occurrence and task, hides documents and
    /// preview, stretches SectorsPanel over four columns and closes both sync sessions.
    /// </summary>
    private void ShowAndroidSectorList()
    {
        if (DeviceInfo.Platform != DevicePlatform.Android)
        {
            return;
        }

        _recurringOccurrenceId = null;
        _recurringSigningTask = null;
        NavigationRail.IsVisible = false;
        TopCommandBar.IsVisible = false;
        NavRailColumn.Width = new GridLength(0);
        MainContentGrid.SetValue(Grid.ColumnProperty, 0);
        MainContentGrid.SetValue(Grid.ColumnSpanProperty, 2);
        MainContentGrid.SetValue(Grid.RowProperty, 0);
        MainContentGrid.SetValue(Grid.RowSpanProperty, 2);
        DocumentsPanel.IsVisible = false;
        PreviewSplitter.IsVisible = false;
        PreviewPanel.IsVisible = false;
        PreviewPanel.Padding = new Thickness(12);
        MobileDocumentToolbar.IsVisible = false;
        MobileSettingsButton.IsVisible = true;
        MobileHomeWorkflowButton.IsVisible = true;
        MobileLanguageLabel.IsVisible = false;
        MobileLanguagePicker.IsVisible = false;
        MobileSectorActions.IsVisible = false;
        MobileSyncStatusLabel.IsVisible = true;
        MobileSyncStatusStrip.IsVisible = true;
        SectorHeaderEntry.IsVisible = false;
        MobileSectorHeaderLabel.IsVisible = true;
        AppRoot.Padding = new Thickness(12);
        SectorsPanel.SetValue(Grid.ColumnProperty, 0);
        SectorsPanel.SetValue(Grid.ColumnSpanProperty, 4);
        SectorsPanel.IsVisible = true;
        MobileSignedOverlay.IsVisible = false;
        _mobileSignedDocument = null;
        DocumentsColumn.Width = new GridLength(0);
        PreviewColumn.Width = new GridLength(0);
        SectorsColumn.Width = GridLength.Star;
        MobileSignButton.IsVisible = false;
        MobileBackToSectorsButton.IsVisible = false;
        // Read before Close, so the check at the end reflects whether signing sync was open on
        // entry; only then does one automatic sync tick start.
        var wasOpen = _signingDocumentSync.IsOpen;
        _signingDocumentSync.Close();
        _departmentSettingsSync.Close();
        UpdateMobileSyncStatus(null);
        UpdateSectorHeaderTextControls();
        // On the tablet home, the 12-unit padding set above is replaced by zero and the tablet
        // interface is refreshed.
        if (_tabletHome is not null)
        {
            AppRoot.Padding = 0;
            MainContentGrid.Padding = 0;
            MainContentGrid.MinimumHeightRequest = 0;
            RefreshTabletInterface();
        }

        if (wasOpen)
        {
            // Not awaited, so the switch to the sector list returns without waiting for the sync
            // tick.
            _ = RunAutomaticSyncTickAsync();
        }
    }

    /// <summary>
    /// Opens both sync sessions in parallel, reloads the data, then rebuilds the full-screen
    /// preview layout. If the previous document id is not in the reloaded list, or none was
    /// selected, _selectedDocument becomes null and the title shows the no-document text.
    /// </summary>
    private async Task ShowAndroidDocumentModeAsync()
    {
        if (DeviceInfo.Platform != DevicePlatform.Android)
        {
            return;
        }

        var selectedDocumentId = _selectedDocument?.Id;
        await Task.WhenAll(_signingDocumentSync.OpenAsync(), _departmentSettingsSync.OpenAsync());
        _data = await _workflow.LoadAsync();
        // Looked up by id so the selection refers to an object in the newly loaded list.
        _selectedDocument = _data.Documents.FirstOrDefault(document => document.Id == selectedDocumentId);
        ReconcileRecurringSigningTask();
        NavigationRail.IsVisible = false;
        TopCommandBar.IsVisible = false;
        NavRailColumn.Width = new GridLength(0);
        MainContentGrid.SetValue(Grid.ColumnProperty, 0);
        MainContentGrid.SetValue(Grid.ColumnSpanProperty, 2);
        MainContentGrid.SetValue(Grid.RowProperty, 0);
        MainContentGrid.SetValue(Grid.RowSpanProperty, 2);
        DocumentsPanel.IsVisible = false;
        PreviewSplitter.IsVisible = false;
        PreviewPanel.IsVisible = true;
        SectorsPanel.IsVisible = false;
        MobileDocumentToolbar.IsVisible = true;
        MobileSyncStatusLabel.IsVisible = false;
        MobileSyncStatusStrip.IsVisible = false;
        AppRoot.Padding = new Thickness(4);
        PreviewPanel.SetValue(Grid.ColumnProperty, 0);
        PreviewPanel.SetValue(Grid.ColumnSpanProperty, 4);
        PreviewPanel.Padding = new Thickness(4, 4);
        DocumentsColumn.Width = new GridLength(0);
        PreviewColumn.Width = GridLength.Star;
        SectorsColumn.Width = new GridLength(0);
        SetMobileSignedCompletionVisibility(false);
        // Keeps any larger zoom but raises it to at least 1.12.
        _previewZoom = Math.Max(_previewZoom, 1.12);
        // Pixel height divided by density gives device-independent units, minus 52 and never below
        // MinPreviewHeight: 2560 px at density 2 gives 1280 - 52 = 1228.
        PreviewSurface.HeightRequest = Math.Max(MinPreviewHeight, DeviceDisplay.MainDisplayInfo.Height / DeviceDisplay.MainDisplayInfo.Density - 52);
        // The grid's minimum is the preview height plus 18, but at least 760; with 1228 above that
        // is 1246.
        MainContentGrid.MinimumHeightRequest = Math.Max(PreviewSurface.HeightRequest + 18, 760);
        MobileDocumentTitleLabel.Text = _selectedDocument is null
            ? Texts.NoDocumentSelected
            : $"{DepartmentName(_selectedDocument.Sector)} - {_selectedDocument.OriginalFileName}";
        UpdateCalendarDetailLabels(_selectedDocument);
        UpdateRecurringSigningHeader();
        MobileSignButton.IsVisible = true;
        MobileBackToSectorsButton.IsVisible = true;
        MobileToolbarSignButton.IsVisible = true;
        // On the tablet home, all padding and minimums are removed and HeightRequest -1 clears the
        // explicit height, so ReflowTabletPreview can size the preview.
        if (_tabletHome is not null)
        {
            PreviewPanel.Padding = MainContentGrid.Padding = AppRoot.Padding = 0;
            MainContentGrid.MinimumHeightRequest = 0;
            PreviewSurface.MinimumHeightRequest = 0;
            PreviewSurface.HeightRequest = -1;
            MobileToolbarBackButton.Text = "";
            ReflowTabletPreview();
        }
    }

    /// <summary>
    /// Started records the current absolute width, or 430 if none. Running adds the horizontal drag
    /// total and clamps the result. Completed saves the presentation.
    /// </summary>
    private void OnPreviewWidthSplitterPanUpdated(object? sender, PanUpdatedEventArgs e)
    {
        switch (e.StatusType)
        {
            case GestureStatus.Started:
                _resizeStartDocumentsWidth = DocumentsColumn.Width.IsAbsolute && DocumentsColumn.Width.Value > 0 ? DocumentsColumn.Width.Value : 430;
                break;
            case GestureStatus.Running:
                // The upper bound leaves room for the sectors column plus 540: a 1600-wide grid
                // with a 280 sectors column gives 780. Before the grid is measured,
                // MaxDocumentsWidth is used.
                var maximum = MainContentGrid.Width > 0 ? MainContentGrid.Width - SectorsColumn.Width.Value - 540 : MaxDocumentsWidth;
                // Lifting the bound to MinDocumentsWidth keeps min no greater than max, which
                // Math.Clamp requires or it throws.
                var availableMaximum = Math.Max(MinDocumentsWidth, Math.Min(maximum, MaxDocumentsWidth));
                var width = Math.Clamp(_resizeStartDocumentsWidth + e.TotalX, MinDocumentsWidth, availableMaximum);
                DocumentsColumn.Width = new GridLength(width, GridUnitType.Absolute);
                break;
            case GestureStatus.Completed:
                SaveWorkspacePresentation();
                break;
        }
    }

    /// <summary>
    /// Starts from HeightRequest if one is set, otherwise from the measured height, floored at
    /// MinPreviewHeight. The vertical drag total is added and clamped to the preview limits.
    /// </summary>
    private void OnPreviewHeightGripPanUpdated(object? sender, PanUpdatedEventArgs e)
    {
        switch (e.StatusType)
        {
            case GestureStatus.Started:
                _resizeStartPreviewHeight = PreviewSurface.HeightRequest > 0
                    ? PreviewSurface.HeightRequest
                    : Math.Max(MinPreviewHeight, PreviewSurface.Height);
                break;
            case GestureStatus.Running:
                var height = Math.Clamp(_resizeStartPreviewHeight + e.TotalY, MinPreviewHeight, MaxPreviewHeight);
                // WinUI routes the height through _desktopPreviewHeight so the same value is used
                // on later size changes. Other platforms set HeightRequest directly and raise the
                // grid minimum to height + 80, at least 940.
                if (DeviceInfo.Platform == DevicePlatform.WinUI)
                {
                    _desktopPreviewHeight = height;
                    ApplyDesktopPreviewHeight();
                }
                else
                {
                    PreviewSurface.HeightRequest = height;
                    MainContentGrid.MinimumHeightRequest = Math.Max(940, height + 80);
                }
                break;
            case GestureStatus.Completed:
                SaveWorkspacePresentation();
                break;
        }
    }

    /// <summary>
    /// Single preview surface, so the field goes to page 1.
    /// </summary>
    private async void OnPreviewTapped(object? sender, TappedEventArgs e)
    {
        await PlaceAreaFromTapAsync(PreviewSurface, 1, e);
    }

    /// <summary>
    /// The page number comes from the handler's subscriber; taps from anything other than an
    /// AbsoluteLayout are ignored.
    /// </summary>
    private async void OnPreviewPageTapped(object? sender, TappedEventArgs e, int pageNumber)
    {
        if (sender is not AbsoluteLayout surface)
        {
            return;
        }

        await PlaceAreaFromTapAsync(surface, pageNumber, e);
    }

    /// <summary>
    /// The position is relative to the tapped view; a null position places nothing.
    /// </summary>
    private async Task PlaceAreaFromTapAsync(View target, int pageNumber, TappedEventArgs e)
    {
        var position = e.GetPosition(target);
        if (position is not null)
        {
            await PlaceAreaAtAsync(target, pageNumber, position.Value);
        }
    }

    /// <summary>
    /// Guards run in order: open tablet signing document, tap-suppression window, page layers, then
    /// document, size and arming checks. A field is placed only when creation is armed or a
    /// recurring placement is pending.
    /// </summary>
    private async Task PlaceAreaAtAsync(View target, int pageNumber, Point position)
    {
        if (TabletSigningDocumentOpen)
        {
            return;
        }

        if (DateTimeOffset.UtcNow < _suppressPreviewTapUntil)
        {
            return;
        }

        // While page layers are shown, only a page's own layout places fields.
        if (target == PreviewSurface && _pageLayers.Count > 0)
        {
            return;
        }

        // The size check also keeps the ratio divisions below from dividing by zero.
        if (!EnsureDocumentSelected() || target.Width <= 0 || target.Height <= 0
            || (!_fieldCreationArmed && _pendingRecurringPlacement is null))
        {
            return;
        }

        var kind = SelectedAreaKind();
        var size = RememberedFieldSize(kind, target);
        var width = size.Width;
        var height = size.Height;
        // Converts the tap to a fraction of the target, centres the field on it by subtracting
        // half its size, snaps, then clamps using the field size. A tap at 300 on a 600-wide
        // target with width 0.2 gives 0.5 - 0.1 = 0.4 before snapping.
        var x = ClampAreaPosition(SnapRatio(position.X / target.Width - width / 2), width);
        var y = ClampAreaPosition(SnapRatio(position.Y / target.Height - height / 2), height);
        // A positive pageNumber wins; otherwise PageEntry is parsed and floored at 1, and
        // unparsable text gives 1. "0" becomes 1.
        var requestedPage = pageNumber > 0
            ? pageNumber
            : int.TryParse(PageEntry.Text, out var parsedPage) ? Math.Max(1, parsedPage) : 1;
        // Held in a local so the catch completes the same placement even if the field changes
        // during the awaits.
        var placement = _pendingRecurringPlacement;
        try
        {
            if (placement is not null)
            {
                // If TryConsume fails, the tap does nothing and the completion is left untouched.
                if (!placement.TryConsume())
                {
                    return;
                }

                // Sized from the placement's own kind, which may differ from the kind selected in
                // the tools.
                var placementSize = RememberedFieldSize(placement.Kind, target);
                var placementX = ClampAreaPosition(SnapRatio(position.X / target.Width - placementSize.Width / 2),
                    placementSize.Width);
                var placementY = ClampAreaPosition(SnapRatio(position.Y / target.Height - placementSize.Height / 2),
                    placementSize.Height);
                // If the selection no longer matches the placement's document, the placement
                // completes with null and no area is made.
                var placementDocument = _selectedDocument?.Id == placement.DocumentId ? _selectedDocument : null;
                if (placementDocument is null)
                {
                    placement.Completion.TrySetResult(null);
                    return;
                }

                var createdArea = await CreateRecurringAreaAtPositionAsync(
                    placementDocument, placement.Day, placement.Kind, requestedPage, placementX, placementY);
                // The preview is updated only when an area was created and nothing has already
                // completed the placement. TrySetResult below does nothing if it was completed
                // first.
                if (createdArea is not null && !placement.Completion.Task.IsCompleted)
                {
                    AddRecurrencePreviewArea(placement.Day, createdArea.Id);
                    _selectedAreaId = createdArea.Id;
                    MessageLabel.Text = RecurringPreviewAssignedMessage(placement.Day, createdArea);
                    RedrawSignatureAreas();
                    UpdateAreaPageSummary();
                }

                placement.Completion.TrySetResult(createdArea);
                return;
            }

            var area = new SignatureArea
            {
                Kind = kind,
                PageNumber = requestedPage,
                X = x,
                Y = y,
                Width = width,
                Height = height
            };
            // The snapshot is taken before the selection and save, so undo returns to the state
            // before this field.
            PushEditorUndoSnapshot();
            _selectedAreaId = area.Id;
            // _selectedAreaId keeps the tapped area's id, while the multi-selection holds every id
            // that SignatureGroup returns when group creation is on.
            var createdAreas = _createSignatureGroup
                ? FieldPlacementGeometry.SignatureGroup(area)
                : new[] { area };
            _selectedAreaIds.Clear();
            foreach (var createdArea in createdAreas)
            {
                _selectedAreaIds.Add(createdArea.Id);
            }
            // Non-null because EnsureDocumentSelected passed above.
            await SaveFieldsAsync(_selectedDocument!.Id, createdAreas);
            MessageLabel.Text = Texts.AreaSavedMessage;
            RedrawSignatureAreas();
            UpdateAreaPageSummary();
            ScheduleEditorSync();
        }
        catch (Exception exception)
        {
            // Completing with null gives whoever awaits the placement a result before the error is
            // shown.
            placement?.Completion.TrySetResult(null);
            await ShowErrorAsync(exception);
        }
    }

    /// <summary>
    /// Accepts only text that decodes as base64 to more than 1200 bytes. Null, whitespace or
    /// malformed input returns false, and exactly 1200 bytes also fails.
    /// </summary>
    private static bool SignatureImageLooksUsable(string? base64)
    {
        if (string.IsNullOrWhiteSpace(base64))
        {
            return false;
        }
        try
        {
            return Convert.FromBase64String(base64).Length > 1200;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Any language other than German or Hungarian falls back to English, as in the two texts
    /// below.
    /// </summary>
    private string SignerNameRequiredText()
    {
        return _language switch
        {
            AppLanguage.German => "Name vor dem Speichern eingeben.",
            AppLanguage.Hungarian => "Mentés előtt adja meg az aláíró nevét.",
            _ => "Enter the signer name before saving."
        };
    }

    private string SigningDateRequiredText()
    {
        return _language switch
        {
            AppLanguage.German => "Datum vor dem Speichern eingeben.",
            AppLanguage.Hungarian => "Mentés előtt adja meg a dátumot.",
            _ => "Enter the signing date before saving."
        };
    }

    private string RequiredChecksText()
    {
        return _language switch
        {
            AppLanguage.German => "Alle erforderlichen Kontrollkästchen markieren.",
            AppLanguage.Hungarian => "Jelölje be az összes kötelező jelölőnégyzetet.",
            _ => "Tick every required check box before signing."
        };
    }

    /// <summary>
    /// With a named operator, it offers that name or a switch. Cancel or dismissal returns null,
    /// and a switch returns the new name only if ChangeOperatorAsync succeeded and left a non-blank
    /// name. Without an operator, the known names are offered, then the typed prompt.
    /// </summary>
    private async Task<string?> ChooseSignerNameAsync(string? restoredName = null)
    {
        if (!string.IsNullOrWhiteSpace(_operatorSession.Name))
        {
            var use = SafeText("Use current operator", "Aktuellen Bediener verwenden", "Aktuális kezelő használata");
            var choice = await DisplayActionSheet(_operatorSession.Name, Texts.Cancel, null, use, SwitchOperatorText);
            if (choice == use)
            {
                return _operatorSession.Name;
            }

            if (choice != SwitchOperatorText)
            {
                return null;
            }

            var changed = await ChangeOperatorAsync();
            return changed && !string.IsNullOrWhiteSpace(_operatorSession.Name) ? _operatorSession.Name : null;
        }

        var peopleNames = OperatorNameList();
        // A restoredName skips the name list and goes straight to the prompt, filled with that
        // name.
        if (peopleNames.Count > 0 && string.IsNullOrWhiteSpace(restoredName))
        {
            var manualText = _language switch
            {
                AppLanguage.German => "Manuell eingeben",
                AppLanguage.Hungarian => "Kézi bevitel",
                _ => "Type manually"
            };
            var selected = await DisplayActionSheet(Texts.SignerPrompt, Texts.Cancel, null,
                [.. peopleNames, manualText]);
            // A dismissed sheet returns null, handled the same as Cancel.
            if (selected is null || selected == Texts.Cancel)
            {
                return null;
            }

            if (selected != manualText)
            {
                return selected;
            }
        }

        // RequestAsync receives one delegate that shows the name prompt with a given initial value
        // and one that shows the name-required alert; restoredName is passed as its last argument.
        return await SigningNamePrompt.RequestAsync(
            initial => DisplayPromptAsync(
                Texts.ConfirmDetailsTitle,
                Texts.SignerPrompt,
                Texts.Next,
                Texts.Cancel,
                Texts.NamePlaceholder,
                initialValue: initial),
            () => DisplayAlert(Texts.SignButton, SignerNameRequiredText(), "OK"),
            restoredName);
    }
}
