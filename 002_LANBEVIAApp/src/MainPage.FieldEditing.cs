/*
 * Handles the field-editing side of the main page: recovering unsaved field edits, tracking
 * per-page preview data, showing measurements, placement warnings and a magnifier, and nudging
 * selected fields. Each registered preview page is stored in _advancedPages by page number. The
 * measurement, warning, magnifier and nudge code read a page's physical size, text regions or
 * image source from there. Field changes push an undo snapshot, save through SaveFieldsAsync, then
 * redraw the areas and refresh the right inspector. Recovery, the measurements panel and placement
 * warnings only take effect on WinUI.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.Maui.Layouts;
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;

namespace LANBEVIA.App;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Created on first access and cached in _fieldRecoveryStore, in an "editor-recovery" folder
    /// under the app root, with a MauiLocalDataProtector passed to the store.
    /// </summary>
    private EditorStateStore FieldRecoveryStore =>
        _fieldRecoveryStore ??= new EditorStateStore(Path.Combine(_paths.RootFolder, "editor-recovery"), new MauiLocalDataProtector());

    /// <summary>
    /// Same lazy pattern as the recovery store, but in its own "field-layouts" folder, so saved
    /// layouts and recovery entries are kept apart.
    /// </summary>
    private EditorStateStore FieldLayoutsStore =>
        _fieldLayoutsStore ??= new EditorStateStore(Path.Combine(_paths.RootFolder, "field-layouts"), new MauiLocalDataProtector());

    /// <summary>
    /// Streams the file with a 64 KiB buffer and asynchronous reads, and returns the SHA-256 digest
    /// as 64 uppercase hex characters; recovery passes it to CanRecover.
    /// </summary>
    private static async Task<string> EditorFileHashAsync(string path)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.Asynchronous);
        var hash = await SHA256.HashDataAsync(stream);
        return Convert.ToHexString(hash);
    }

    private async Task OfferFieldRecoveryAsync()
    {
        // The flag is set before the first await, so a second call made while this one is running
        // also returns, and recovery is offered at most once per page instance.
        if (DeviceInfo.Platform != DevicePlatform.WinUI || _fieldRecoveryOffered)
            return;

        _fieldRecoveryOffered = true;
        // Stays true for the whole loop and is cleared in finally, even when an entry throws.
        _fieldRecoveryPromptActive = true;
        try
        {
            var entries = await Task.Run(() => FieldRecoveryStore.ReadAllAsync<FieldEditRecovery>());
            foreach (var entry in entries)
            {
                var document = _data.Documents.FirstOrDefault(doc => doc.Id == entry.DocumentId);
                if (document is null)
                    continue;

                // If a private draft was made from this document, the first such draft becomes the
                // recovery target instead of the original.
                document = _data.Documents.FirstOrDefault(doc => doc.IsPrivateDraft && doc.DraftSourceDocumentId == document.Id) ?? document;
                // A missing working copy skips the entry without deleting it.
                if (!File.Exists(document.WorkingCopyPath))
                    continue;

                var hash = await Task.Run(() => EditorFileHashAsync(document.WorkingCopyPath));
                // Entries with an empty StorageId fall back to DocumentId as the key to delete.
                var recoveryKey = entry.StorageId == Guid.Empty ? entry.DocumentId : entry.StorageId;
                // A rejected entry is kept and only a status message is shown; with several
                // rejected entries the label ends up showing the last one.
                if (!entry.CanRecover(document, hash))
                {
                    MessageLabel.Text = SafeText("Recovery kept: the document has changed.", "Wiederherstellung behalten: Das Dokument wurde geändert.", "A helyreállítás megmaradt: a dokumentum megváltozott.");
                }
                else if (entry.PendingFields.All(field => document.Areas.Contains(field)))
                {
                    // Every pending field already matches a stored area (by the type's equality),
                    // so the edits were already saved and the entry is dropped without asking.
                    // Choosing "Later" below keeps the entry.
                    await RemoveRecoveryAfterSaveAsync(recoveryKey);
                }
                else if (await DisplayAlert(
                    SafeText("Recover field edits", "Feldänderungen wiederherstellen", "Mezőmódosítások helyreállítása"),
                    $"{document.OriginalFileName}\n{entry.PendingFields.Count} " + SafeText("unsaved fields", "ungespeicherte Felder", "nem mentett mező"),
                    SafeText("Recover", "Wiederherstellen", "Helyreállítás"),
                    SafeText("Later", "Später", "Később")))
                {
                    _selectedDocument = document;
                    // The recovered document is selected first, and the entry is deleted only
                    // after the save finishes. If the save throws, the catch shows the error and
                    // the remaining entries are not processed.
                    await SaveFieldsAsync(document.Id, entry.PendingFields);
                    await RemoveRecoveryAfterSaveAsync(recoveryKey);
                }
            }
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(ex);
        }
        finally
        {
            _fieldRecoveryPromptActive = false;
        }
    }

    /// <summary>
    /// IO and access errors are swallowed, so the entry simply stays in the store; any other
    /// exception still propagates.
    /// </summary>
    private async Task RemoveRecoveryAfterSaveAsync(Guid key)
    {
        try
        {
            await Task.Run(() => FieldRecoveryStore.DeleteAsync(key));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Clears all per-page preview state. Warnings get a new empty dictionary rather than being
    /// cleared in place.
    /// </summary>
    private void ResetAdvancedPreview()
    {
        CancelLayoutPreview();
        HideFieldMagnifier();
        _advancedPages.Clear();
        _warningCache.Clear();
        _placementWarnings = new Dictionary<Guid, string>();
    }

    private void RegisterAdvancedPreview(int pageNumber, DocumentPreviewPage page, AbsoluteLayout host, ImageSource source)
    {
        // Overwrites any earlier entry for the same page. Item1 is the page model and Item2 the
        // image source, as read by the measurement and magnifier code.
        _advancedPages[pageNumber] = (page, source);
    }

    private void UpdateAdvancedFieldControls()
    {
        // The margin is reapplied on every call, together with the highlight state below.
        foreach (var button in new[] { FieldMarqueeButton, FieldMagnifierButton, FieldMeasureButton, FieldLayoutsButton })
            button.Margin = new Thickness(2);

        FieldMarqueeButton.BackgroundColor = _fieldMarqueeMode ? Color.FromArgb("#DCECF8") : Colors.Transparent;
        FieldMagnifierButton.BackgroundColor = _fieldMagnifierEnabled ? Color.FromArgb("#DCECF8") : Colors.Transparent;
        ToolTipProperties.SetText(FieldMarqueeButton, SafeText("Rectangle selection", "Rechteckauswahl", "Téglalapos kijelölés"));
        ToolTipProperties.SetText(FieldMagnifierButton, SafeText("Placement magnifier", "Platzierungslupe", "Elhelyezési nagyító"));
        ToolTipProperties.SetText(FieldMeasureButton, SafeText("Measurements", "Maße", "Méretek"));
        ToolTipProperties.SetText(FieldLayoutsButton, SafeText("Saved field layouts", "Gespeicherte Feldlayouts", "Mentett mezőelrendezések"));
    }

    private void OnFieldMarqueeClicked(object sender, EventArgs e)
    {
        // Toggling marquee mode disarms both single-field and signature-group creation before the
        // placement controls refresh.
        _fieldMarqueeMode = !_fieldMarqueeMode;
        _fieldCreationArmed = false;
        _createSignatureGroup = false;
        UpdateFieldPlacementControls();
    }

    private void OnFieldMagnifierClicked(object sender, EventArgs e)
    {
        _fieldMagnifierEnabled = !_fieldMagnifierEnabled;
        // Turning the magnifier off removes any visible lens at once instead of waiting for the
        // next pointer move.
        if (!_fieldMagnifierEnabled)
            HideFieldMagnifier();
        UpdateAdvancedFieldControls();
    }

    private void OnFieldMeasureClicked(object sender, EventArgs e)
    {
        SetRightInspectorMode(RightInspectorMode.Document);
    }

    private void RefreshFieldMeasurements(SignatureArea area)
    {
        // Measurements need a selected area and a registered page with a known physical width. A
        // width of 0 hides the panel; height is not checked.
        var available = area is not null
            && _advancedPages.TryGetValue(area.PageNumber, out var preview)
            && preview.Item1.PhysicalWidthPoints > 0;
        FieldMeasurementsPanel.IsVisible = DeviceInfo.Platform == DevicePlatform.WinUI && available;
        if (!available || area is null)
            return;

        var page = _advancedPages[area.PageNumber].Item1;
        var millimetres = EditorInteractionGeometry.Millimetres(area, page.PhysicalWidthPoints, page.PhysicalHeightPoints);
        FieldMeasurementsTitle.Text = SafeText("Measurements (mm)", "Maße (mm)", "Méretek (mm)");
        FieldWidthEntry.Placeholder = SafeText("Width (mm)", "Breite (mm)", "Szélesség (mm)");
        FieldHeightEntry.Placeholder = SafeText("Height (mm)", "Höhe (mm)", "Magasság (mm)");
        FieldMeasurementsApply.Text = SafeText("Apply", "Anwenden", "Alkalmazás");
        FieldMeasurementsApply.IsEnabled = !area.IsLocked;

        // While any entry has focus it is left alone, so a refresh during typing does not
        // overwrite what the user is entering.
        if (!new[] { FieldXEntry, FieldYEntry, FieldWidthEntry, FieldHeightEntry }.Any(entry => entry.IsFocused))
        {
            // "0.###" keeps up to three decimals and uses the current culture's separator, so
            // 12.3456 becomes "12.346" and 20 becomes "20".
            FieldXEntry.Text = millimetres.X.ToString("0.###", CultureInfo.CurrentCulture);
            FieldYEntry.Text = millimetres.Y.ToString("0.###", CultureInfo.CurrentCulture);
            FieldWidthEntry.Text = millimetres.Width.ToString("0.###", CultureInfo.CurrentCulture);
            FieldHeightEntry.Text = millimetres.Height.ToString("0.###", CultureInfo.CurrentCulture);
        }

        // An area with no warnings gets an empty code string. WarningText adds a leading newline
        // for non-empty codes, and Trim removes it here.
        FieldWarningsLabel.Text = WarningText(_placementWarnings.GetValueOrDefault(area.Id, "")).Trim();
    }

    /// <summary>
    /// This async void handler catches everything itself, because an exception escaping it would
    /// reach the UI thread.
    /// </summary>
    private async void OnFieldMeasurementsApplyClicked(object sender, EventArgs e)
    {
        try
        {
            if (_selectedDocument is null)
                return;

            var area = SelectedArea();
            if (area is null || area.IsLocked || !_advancedPages.TryGetValue(area.PageNumber, out var preview))
                return;

            // Ends any layout preview before the entries are read and the area is replaced.
            CancelLayoutPreview();
            // Format, overflow and out-of-range exceptions raised while parsing or converting
            // these values show the "positive sizes inside the page" alert below.
            var millimetres = new EditorRect(
                ParseMeasurement(FieldXEntry),
                ParseMeasurement(FieldYEntry),
                ParseMeasurement(FieldWidthEntry),
                ParseMeasurement(FieldHeightEntry));
            var updated = EditorInteractionGeometry.FromMillimetres(area, millimetres, preview.Item1.PhysicalWidthPoints, preview.Item1.PhysicalHeightPoints);
            // The snapshot is pushed only after conversion succeeds, so invalid input leaves the
            // undo stack unchanged.
            PushEditorUndoSnapshot();
            await SaveFieldsAsync(_selectedDocument.Id, [updated]);
            RedrawSignatureAreas();
            RefreshRightInspector();
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentOutOfRangeException)
        {
            await DisplayAlert(
                SafeText("Measurements", "Maße", "Méretek"),
                SafeText("Enter positive sizes inside the page.", "Positive Größen innerhalb der Seite eingeben.", "Adjon meg pozitív méreteket az oldalon belül."),
                "OK");
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(ex);
        }
    }

    private void UpdatePlacementWarnings(IReadOnlyList<SignatureArea> areas)
    {
        if (DeviceInfo.Platform != DevicePlatform.WinUI)
            return;

        var started = Stopwatch.GetTimestamp();
        // Every registered page supplies its text regions, and a null list becomes an empty array.
        // The result is keyed by area id and read back through GetValueOrDefault. Elapsed time is
        // recorded under "Warnings".
        _placementWarnings = _warningCache.Evaluate(
            areas,
            _advancedPages.ToDictionary(
                pair => pair.Key,
                pair => (IReadOnlyList<EditorRect>)(pair.Value.Item1.TextRegions ?? Array.Empty<EditorRect>())));
        _editorInteractions.Record("Warnings", Stopwatch.GetElapsedTime(started));
    }

    private string WarningText(string codes)
    {
        if (codes.Length == 0)
            return "";

        // Codes are comma separated. Any code other than "outside" or "overlap" is shown as
        // covering printed text, so "outside,overlap" becomes "\nOutside page · Overlapping
        // fields" in English.
        return "\n" + string.Join(" · ", codes.Split(',').Select(code => code switch
        {
            "outside" => SafeText("Outside page", "Außerhalb der Seite", "Oldalon kívül"),
            "overlap" => SafeText("Overlapping fields", "Überlappende Felder", "Átfedő mezők"),
            _ => SafeText("Covers printed text", "Überdeckt gedruckten Text", "Nyomtatott szöveget takar")
        }));
    }

    private void HideFieldMagnifier()
    {
        // Resetting every reference and _magnifierPage to 0 makes the next ShowFieldMagnifier
        // rebuild the lens and reload the page image.
        if (_fieldMagnifier is not null)
            PreviewSurface.Children.Remove(_fieldMagnifier);
        _fieldMagnifier = null;
        _magnifierImage = null;
        _magnifierField = null;
        _magnifierPage = 0;
    }

    private void ShowFieldMagnifier(int pageNumber, Point point, SignatureArea field)
    {
        // Nothing is drawn in marquee mode, or when the page lacks either a registered preview or
        // a page layer.
        if (!_fieldMagnifierEnabled || _fieldMarqueeMode
            || !_advancedPages.TryGetValue(pageNumber, out var preview)
            || !_pageLayers.TryGetValue(pageNumber, out var layer))
            return;

        if (_fieldMagnifier is null)
        {
            // The 172×124 lens, plus 2 of padding and a 1-wide stroke on each side, fills exactly
            // the 178×130 bounds set below.
            var lens = new AbsoluteLayout
            {
                IsClippedToBounds = true,
                WidthRequest = 172,
                HeightRequest = 124,
                InputTransparent = true
            };
            _magnifierImage = new Image { Aspect = Aspect.Fill, InputTransparent = true };
            _magnifierField = new Border { Stroke = Color.FromArgb("#145C9E"), StrokeThickness = 1, InputTransparent = true };
            lens.Children.Add(_magnifierImage);
            lens.Children.Add(_magnifierField);

            var crosshairVertical = new BoxView { Color = Color.FromArgb("#E11D48"), InputTransparent = true };
            // The crosshair lines cross at (86, 62), the lens centre, which is also the anchor
            // used for the image and field offsets.
            AbsoluteLayout.SetLayoutBounds(crosshairVertical, new Rect(85, 52, 1, 20));
            lens.Children.Add(crosshairVertical);

            var crosshairHorizontal = new BoxView { Color = Color.FromArgb("#E11D48"), InputTransparent = true };
            AbsoluteLayout.SetLayoutBounds(crosshairHorizontal, new Rect(76, 61, 20, 1));
            lens.Children.Add(crosshairHorizontal);

            _fieldMagnifier = new Border
            {
                Content = lens,
                Padding = 2,
                Stroke = Color.FromArgb("#145C9E"),
                StrokeThickness = 1,
                BackgroundColor = Colors.White,
                InputTransparent = true,
                ZIndex = 400
            };
            // With proportional positioning, X = 1 pins the magnifier to the right edge of the
            // surface and Y = 0 to the top.
            AbsoluteLayout.SetLayoutBounds(_fieldMagnifier, new Rect(1, 0, 178, 130));
            AbsoluteLayout.SetLayoutFlags(_fieldMagnifier, AbsoluteLayoutFlags.PositionProportional);
            PreviewSurface.Children.Add(_fieldMagnifier);
        }

        // The image source is replaced only when the pointer moves to another page.
        if (_magnifierPage != pageNumber)
        {
            _magnifierImage.Source = preview.Item2;
            _magnifierPage = pageNumber;
        }

        // Draws the page at 2× zoom, shifted so that the pointer lands at the lens centre. For a
        // pointer at (100, 50) the image starts at (−114, −38), and page pixel 100 lands at −114 +
        // 200 = 86.
        AbsoluteLayout.SetLayoutBounds(_magnifierImage, new Rect(86 - point.X * 2, 62 - point.Y * 2, layer.Width * 2, layer.Height * 2));
        _magnifierField.IsVisible = field is not null;
        if (field is not null)
        {
            // The field's fractional coordinates are scaled by the layer size into layer pixels,
            // then go through the same 2× shift as the image, so the outline sits over the field.
            AbsoluteLayout.SetLayoutBounds(_magnifierField, new Rect(
                86 + (field.X * layer.Width - point.X) * 2,
                62 + (field.Y * layer.Height - point.Y) * 2,
                field.Width * layer.Width * 2,
                field.Height * layer.Height * 2));
        }
    }

    private async Task NudgeSelectedFieldsAsync(double x, double y, bool coarse)
    {
        // Ignored while a drag or resize gesture is in progress; locked fields are filtered out
        // next.
        if (_selectedDocument is null || _fieldGestureActive)
            return;

        CancelLayoutPreview();
        var movable = SelectedAreas().Where(area => !area.IsLocked).ToArray();
        if (movable.Length == 0)
            return;

        // Grouped by page because each page has its own physical size. x and y scale a per-page
        // step ratio, which falls back to 0.005 of the page when that size is unknown.
        var moved = movable
            .GroupBy(area => area.PageNumber)
            .SelectMany(group =>
            {
                var page = _advancedPages.GetValueOrDefault(group.Key).Item1;
                var width = page?.PhysicalWidthPoints ?? 0;
                var height = page?.PhysicalHeightPoints ?? 0;
                return FieldPlacementGeometry.MoveGroup(
                    group.ToArray(),
                    x * (width > 0 ? EditorInteractionGeometry.NudgeRatio(width, coarse) : 0.005),
                    y * (height > 0 ? EditorInteractionGeometry.NudgeRatio(height, coarse) : 0.005),
                    false);
            })
            .ToArray();

        // One undo snapshot covers the whole multi-page move, taken before the save.
        PushEditorUndoSnapshot();
        await SaveFieldsAsync(_selectedDocument.Id, moved);
        RedrawSignatureAreas();
        RefreshRightInspector();
    }
}
