/*
 * Draws the rectangles that mark signature areas on a document preview and keeps them in step with
 * the current area list. DrawSignatureAreas compares the incoming areas with the _fieldOverlays
 * cache, which is keyed by area id. It removes overlays whose ids are gone, reuses a border that
 * still sits in the same host, and rebuilds styling and content only when a state signature string
 * changes. The helper methods work out each area's state (selected, completed, required now,
 * recurrence days) and build its label, delete button, resize handles and input handlers. WinUI
 * uses pointer input, other non-Android platforms use gesture recognizers, and Android gets tap
 * selection only.
 */
using ZXing.Net.Maui;
using ZXing.Net.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using System.Collections.Generic;
using System.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using LANBEVIA.App.Services;
using LANBEVIA.App;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;

namespace LANBEVIA.App;

public partial class MainPage : ContentPage
{
    private void DrawSignatureAreas(IEnumerable<SignatureArea> areas)
    {
        // The areas are materialised once because they are enumerated several times below: for
        // warnings, for the id set and in the main loop.
        var fields = areas.ToArray();
        // Warnings are refreshed first so that the _placementWarnings lookups in the loop match
        // this set of areas.
        UpdatePlacementWarnings(fields);
        var activeIds = fields.Select(area => area.Id).ToHashSet();
        // ToArray snapshots the stale keys so that removing entries from _fieldOverlays does not
        // change the collection being enumerated. Each stale border is detached from the host it
        // was added to.
        foreach (var removedId in _fieldOverlays.Keys.Where(id => !activeIds.Contains(id)).ToArray())
        {
            var overlay = _fieldOverlays[removedId];
            overlay.Host.Children.Remove(overlay.Border);
            _fieldOverlays.Remove(removedId);
        }
        foreach (var area in fields)
        {
            // An area whose page has no registered layer falls back to PreviewSurface.
            var overlayHost = _pageLayers.GetValueOrDefault(area.PageNumber) ?? PreviewSurface;
            var isSelected = IsAreaSelected(area.Id);
            var recurrenceDays = RecurrenceDaysForArea(area);
            var hasRecurrenceDays = recurrenceDays.Count > 0;
            var isCompleted = IsAreaCompleted(area);
            var isRequiredNow = IsAreaRequiredNow(area);
            var placementWarning = _placementWarnings.GetValueOrDefault(area.Id, "");
            // The signature joins every input that affects colours, text, content and handles,
            // including the language, so that a language switch rebuilds the labels. Position,
            // size and opacity are not part of it and are handled separately.
            var signature = $"{isSelected}|{isCompleted}|{isRequiredNow}|{area.IsLocked}|{area.Kind}|{string.Join('/', recurrenceDays)}|{_language}|{placementWarning}";
            // A border is reused only when it is in the same host and is still that host's child;
            // otherwise a new border is built.
            var canPatchExisting = _fieldOverlays.TryGetValue(area.Id, out var existing) &&
                ReferenceEquals(existing.Host, overlayHost) &&
                overlayHost.Children.Contains(existing.Border);
            if (canPatchExisting)
            {
                // Opacity and input transparency are refreshed on every reused border, even when
                // the signature matches, because they depend on the recurring task, which the
                // signature does not capture.
                existing.Border.Opacity = RecurringPreparationOpacity(area.Id);
                // While a recurring signing task runs, only that task's active areas accept input.
                existing.Border.InputTransparent = _recurringSigningTask is not null && !_recurringSigningTask.ActiveAreaIds.Contains(area.Id);
            }
            // When the signature is unchanged, only the bounds and the cached area snapshot are
            // updated, and content rebuilding is skipped.
            if (canPatchExisting && existing.Signature == signature)
            {
                SetFieldBounds(existing.Border, overlayHost, area);
                _fieldOverlays[area.Id] = (existing.Border, overlayHost, area, signature);
                continue;
            }

            // A reused border keeps the gesture recognizers and pointer handlers attached when it
            // was created. That is why the attach calls below check !canPatchExisting: attaching
            // them again would stack duplicate handlers.
            var areaBorder = canPatchExisting ? existing.Border : new Border
            {
                StyleId = AreaOverlayStyleId,
                StrokeShape = new RoundRectangle { CornerRadius = 2 },
                ZIndex = 100
            };
            areaBorder.BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb(
                isSelected ? "#20145C9E" : isCompleted ? "#10136F38" : "#0C145C9E");
            // Stroke priority runs from locked, through selected, completed and required now, to
            // having recurrence days, with a final fallback colour.
            areaBorder.Stroke = area.IsLocked
                ? Microsoft.Maui.Graphics.Color.FromArgb("#344054")
                : isSelected
                ? Microsoft.Maui.Graphics.Color.FromArgb("#145C9E")
                : isCompleted
                    ? Microsoft.Maui.Graphics.Color.FromArgb("#136F38")
                    : isRequiredNow
                        ? Microsoft.Maui.Graphics.Color.FromArgb("#B42318")
                        : hasRecurrenceDays ? Microsoft.Maui.Graphics.Color.FromArgb("#0B1F66") : Microsoft.Maui.Graphics.Color.FromArgb("#B54708");
            areaBorder.StrokeThickness = isSelected ? 2 : 1;
            areaBorder.Opacity = RecurringPreparationOpacity(area.Id);
            areaBorder.InputTransparent = _recurringSigningTask is not null && !_recurringSigningTask.ActiveAreaIds.Contains(area.Id);
            // The tooltip carries the full state text plus any placement warning, even where the
            // in-field label is shorter.
            ToolTipProperties.SetText(areaBorder, AreaOverlayText(area, recurrenceDays, isCompleted, isRequiredNow) + WarningText(placementWarning));
            areaBorder.Content = CreateAreaContent(area, isSelected, recurrenceDays, isCompleted, isRequiredNow, areaBorder, overlayHost);
            // On WinUI a warning marker is laid over the top-left corner. The Grid pattern check
            // only adds it when the content is a Grid.
            if (placementWarning.Length > 0 && DeviceInfo.Platform == DevicePlatform.WinUI &&
                areaBorder.Content is Grid warningContent)
            {
                warningContent.Children.Add(new Label
                {
                    Text = "!",
                    TextColor = Microsoft.Maui.Graphics.Color.FromArgb("#B54708"),
                    FontAttributes = FontAttributes.Bold,
                    InputTransparent = true,
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Start,
                    Margin = new Thickness(5, 2)
                });
            }
            // Off Android, the context flyout is attached on every rebuild, including on reused
            // borders. The recognizers and pointer input are attached only to new borders.
            if (DeviceInfo.Platform != DevicePlatform.Android)
            {
                AttachAreaContextFlyout(areaBorder, area);

                if (!canPatchExisting && DeviceInfo.Platform == DevicePlatform.WinUI)
                {
                    AttachFieldPointerInput(
                        areaBorder,
                        overlayHost,
                        fieldId: area.Id,
                        corner: null,
                        pageNumber: area.PageNumber);
                }
                else if (!canPatchExisting)
                {
                    areaBorder.GestureRecognizers.Add(CreateAreaTapRecognizer(area.Id));
                    areaBorder.GestureRecognizers.Add(CreateAreaContextRecognizer(area));
                    areaBorder.GestureRecognizers.Add(CreateAreaMoveRecognizer(area.Id, areaBorder, overlayHost));
                }
            }
            else if (!canPatchExisting)
            {
                areaBorder.GestureRecognizers.Add(CreateAreaTapRecognizer(area.Id));
            }
            // Bounds are set for both new and reused borders before a new border is added to its
            // host.
            SetFieldBounds(areaBorder, overlayHost, area);
            if (!canPatchExisting)
            {
                overlayHost.Children.Add(areaBorder);
            }
            // The cache keeps the border, its host, the area snapshot and the signature for the
            // next comparison.
            _fieldOverlays[area.Id] = (areaBorder, overlayHost, area, signature);
        }
    }

    private Grid CreateAreaContent(SignatureArea area, bool isSelected, IReadOnlyList<string> recurrenceDays, bool isCompleted, bool isRequiredNow, Border areaBorder, AbsoluteLayout overlayHost)
    {
        var content = new Grid { IsClippedToBounds = false };
        // Done areas show a check or an empty box depending on completion. On WinUI, other kinds
        // show the joined day list and the kind on one line. Elsewhere they show the multi-line
        // overlay text. The font is one point larger when recurrence days exist.
        content.Children.Add(new Label
        {
            Text = area.Kind == SignatureAreaKind.Done
                ? (isCompleted ? "✓" : "☐")
                : DeviceInfo.Platform == DevicePlatform.WinUI
                    ? recurrenceDays.Count > 0
                        ? $"{string.Join(" / ", recurrenceDays)}: {AreaKindLabel(area.Kind)}"
                        : AreaKindLabel(area.Kind)
                    : AreaOverlayText(area, recurrenceDays, isCompleted, isRequiredNow),
            FontSize = recurrenceDays.Count > 0 ? 13 : 12,
            FontAttributes = FontAttributes.Bold,
            TextColor = isCompleted ? Microsoft.Maui.Graphics.Color.FromArgb("#136F38") : isRequiredNow && !isSelected ? Microsoft.Maui.Graphics.Color.FromArgb("#B42318") : recurrenceDays.Count > 0 && !isSelected ? Microsoft.Maui.Graphics.Color.FromArgb("#145C9E") : isSelected ? Microsoft.Maui.Graphics.Color.FromArgb("#145C9E") : Microsoft.Maui.Graphics.Color.FromArgb("#344054"),
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center,
            Margin = new Thickness(3),
            LineBreakMode = LineBreakMode.TailTruncation,
            InputTransparent = true
        });
        // The delete button appears only for selected, unlocked areas that are not Done, and not
        // on Android. The top margin of 13 keeps it below the 12-unit top-right resize handle.
        if (DeviceInfo.Platform != DevicePlatform.Android && isSelected && !area.IsLocked && area.Kind != SignatureAreaKind.Done)
        {
            var deleteArea = new Button
            {
                Text = "X",
                FontSize = 11,
                FontAttributes = FontAttributes.Bold,
                Padding = 0,
                WidthRequest = 18,
                HeightRequest = 18,
                MinimumWidthRequest = 18,
                MinimumHeightRequest = 18,
                BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#B42318"),
                TextColor = Colors.White,
                CornerRadius = 4,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Start,
                Margin = new Thickness(0, 13, 3, 0),
                ZIndex = 140
            };
            // The handler captures only the area id, so it deletes by id whatever object the area
            // is replaced with later.
            deleteArea.Clicked += async (_, _) => await DeleteSignatureAreaAsync(area.Id);
            content.Children.Add(deleteArea);
        }
        // Resize handles need only selection and an unlocked area, so Done areas can be resized
        // but not deleted. Each handle is aligned to its corner with Start and End options.
        if (DeviceInfo.Platform != DevicePlatform.Android && isSelected && !area.IsLocked)
        {
            content.Children.Add(CreateResizeHandle(area.Id, ResizeCorner.TopLeft, LayoutOptions.Start, LayoutOptions.Start, areaBorder, overlayHost));
            content.Children.Add(CreateResizeHandle(area.Id, ResizeCorner.TopRight, LayoutOptions.End, LayoutOptions.Start, areaBorder, overlayHost));
            content.Children.Add(CreateResizeHandle(area.Id, ResizeCorner.BottomLeft, LayoutOptions.Start, LayoutOptions.End, areaBorder, overlayHost));
            content.Children.Add(CreateResizeHandle(area.Id, ResizeCorner.BottomRight, LayoutOptions.End, LayoutOptions.End, areaBorder, overlayHost));
        }
        return content;
    }

    /// <summary>
    /// Lines are built bottom-up: the kind, then the day list above it, then Locked, then one
    /// status line. Signed wins over Required. Example: a locked, completed area with one day gives
    /// "Signed", "Locked", the day, then the kind label.
    /// </summary>
    private string AreaOverlayText(SignatureArea area, IReadOnlyList<string> recurrenceDays, bool isCompleted, bool isRequiredNow)
    {
        var kind = recurrenceDays.Count > 0 ? $"{string.Join(" / ", recurrenceDays)}\n{AreaKindLabel(area.Kind)}" : AreaKindLabel(area.Kind);
        if (area.IsLocked) kind = $"{CustomerUiText.Get("Locked", _language.ToString())}\n{kind}";
        return isCompleted ? $"{CustomerUiText.Get("Signed", _language.ToString())}\n{kind}" : isRequiredNow ? $"{CustomerUiText.Get("Required", _language.ToString())}\n{kind}" : kind;
    }
    /// <summary>
    /// Returns false without a selected document. Otherwise it is true when any confirmation covers
    /// the area according to SignatureFieldCoverage.Covers.
    /// </summary>
    private bool IsAreaCompleted(SignatureArea area) => _selectedDocument is { } d && d.Confirmations.Any(confirmation => ConfirmationCoversArea(_selectedDocument, confirmation, area.Id));

    /// <summary>
    /// An active recurring task decides first, even for completed areas. Without recurrence,
    /// Signature and Done areas are required until completed. With recurrence, the work date must
    /// parse and the area must be in that weekday's set. The DayOfWeek cast gives 0 for Sunday
    /// through 6 for Saturday.
    /// </summary>
    private bool IsAreaRequiredNow(SignatureArea area)
    {
        if (_recurringSigningTask is { } task)
        {
            return task.ActiveAreaIds.Contains(area.Id);
        }
        if (_selectedDocument is null || IsAreaCompleted(area)) return false;
        if (!_selectedDocument.RecurrenceEnabled) return area.Kind is SignatureAreaKind.Signature or SignatureAreaKind.Done;
        if (!DateOnly.TryParse(_selectedDocument.RecurrenceWorkDate, out var date)) return false;
        return RecurringAreaIdsForDay(_selectedDocument, (int)date.DayOfWeek).Contains(area.Id);
    }

    private static bool ConfirmationCoversArea(LANBEVIADocument document, SignatureConfirmation confirmation, Guid areaId) =>
        LANBEVIA.Core.Services.SignatureFieldCoverage.Covers(document, confirmation, areaId);

    /// <summary>
    /// During task preparation, labels read "task name · day" from each definition's day bindings.
    /// Otherwise preview days are used, and when the document has recurrence enabled they are
    /// merged with its days. Day groups are preferred over the single-id map whenever any groups
    /// exist, and Distinct removes overlaps. Sorting maps Sunday from 0 to 7, so the days 0, 1, 3
    /// are ordered 1, 3, 0.
    /// </summary>
    private IReadOnlyList<string> RecurrenceDaysForArea(SignatureArea area)
    {
        if (_taskPreparation is not null)
        {
            return _taskPreparation.Definitions
                .SelectMany(task => task.DayAreaBindings
                    .Where(pair => pair.Value.Contains(area.Id))
                    .Select(pair => new { day = pair.Key, text = task.Name + " · " + DayName(pair.Key) }))
                .OrderBy(item => item.day == 0 ? 7 : item.day)
                .Select(item => item.text)
                .ToArray();
        }
        var previewDays = _recurrencePreviewDayAreaIds
            .Where(pair => pair.Value.Contains(area.Id))
            .OrderBy(pair => pair.Key == 0 ? 7 : pair.Key)
            .Select(pair => DayName(pair.Key) + " " + RecurringAreaActionWord(area.Kind))
            .ToArray();
        if (_selectedDocument is null || !_selectedDocument.RecurrenceEnabled)
        {
            return previewDays;
        }
        var documentDays = _selectedDocument.RecurrenceDayAreaGroups.Count > 0
            ? _selectedDocument.RecurrenceDayAreaGroups.Where(pair => pair.Value.Contains(area.Id)).Select(pair => pair.Key)
            : _selectedDocument.RecurrenceDayAreaIds.Where(pair => pair.Value == area.Id).Select(pair => pair.Key);
        return documentDays
            .Concat(_recurrencePreviewDayAreaIds.Where(pair => pair.Value.Contains(area.Id)).Select(pair => pair.Key))
            .Distinct()
            .OrderBy(day => day == 0 ? 7 : day)
            .Select(day => DayName(day) + " " + RecurringAreaActionWord(area.Kind))
            .ToArray();
    }

    /// <summary>
    /// The negative margin pushes each 12-unit handle partly outside the border corner. On WinUI,
    /// pointer input does the resizing. Elsewhere a pan gesture drives OnResizeHandlePanUpdated,
    /// and a tap recognizer lets touching a handle also select the area.
    /// </summary>
    private Border CreateResizeHandle(Guid areaId, ResizeCorner corner, LayoutOptions horizontalOptions, LayoutOptions verticalOptions, Border areaBorder, AbsoluteLayout overlayHost)
    {
        var handle = new Border
        {
            WidthRequest = 12,
            HeightRequest = 12,
            BackgroundColor = Colors.White,
            Stroke = Microsoft.Maui.Graphics.Color.FromArgb("#B42318"),
            StrokeThickness = 2,
            StrokeShape = new RoundRectangle { CornerRadius = 4 },
            HorizontalOptions = horizontalOptions,
            VerticalOptions = verticalOptions,
            Margin = new Thickness(-3),
            ZIndex = 150
        };
        if (DeviceInfo.Platform == DevicePlatform.WinUI)
        {
            AttachFieldPointerInput(handle, overlayHost, fieldId: areaId, corner: corner, pageNumber: 1);
            return handle;
        }
        var pan = new PanGestureRecognizer();
        pan.PanUpdated += (sender, args) => OnResizeHandlePanUpdated(sender, args, areaId, corner, areaBorder, overlayHost);
        handle.GestureRecognizers.Add(pan);
        handle.GestureRecognizers.Add(CreateAreaTapRecognizer(areaId));
        return handle;
    }

    private TapGestureRecognizer CreateAreaTapRecognizer(Guid areaId)
    {
        var recognizer = new TapGestureRecognizer();
        recognizer.Tapped += (_, _) => SelectSignatureArea(areaId);
        return recognizer;
    }

    /// <summary>
    /// The recognizer fires only for the secondary mouse button and opens quick commands for the
    /// area captured when it was created.
    /// </summary>
    private TapGestureRecognizer CreateAreaContextRecognizer(SignatureArea area)
    {
        var recognizer = new TapGestureRecognizer { Buttons = Microsoft.Maui.Controls.ButtonsMask.Secondary };
        recognizer.Tapped += async (_, _) => await ShowAreaQuickCommandsAsync(area);
        return recognizer;
    }
}
