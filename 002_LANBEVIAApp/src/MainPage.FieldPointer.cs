using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Platform;
using LANBEVIA.Core.Services;
using ZXing.Net.Maui;
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Sync;
using System.Diagnostics;
using System.Net.Sockets;

namespace LANBEVIA.App;

public partial class MainPage
{

    private void OnFieldDrawClicked(object sender, EventArgs e)
 
    {
        _fieldDrawMode = !_fieldDrawMode;
        _fieldMarqueeMode = false;
        _fieldCreationArmed = true;
        UpdateFieldPlacementControls();
           }
    private void OnFieldGroupClicked(object sender, EventArgs e)
    {
        SelectAreaKindFromCommand(SignatureAreaKind.Signature);
        _createSignatureGroup = true;
        UpdateFieldPlacementControls();
        
    }

    private void OnFieldSnapChanged(object sender, CheckedChangedEventArgs e)
    {
        _fieldSnapEnabled = e.Value;
    }


    private void OnFieldSizeChanged(object sender, EventArgs e)
    {
        if (_updatingFieldControls || FieldSizePicker.SelectedIndex is < 0 or > 2)
        {
            return;
        }
        lock (_rememberedFieldHistoryGate)
        {
            ApplicationPreferences.Default.Set("field-height-Done", new[] { .018, .025, .035 }[FieldSizePicker.SelectedIndex]);
        }
    }

    private async void OnFieldArrangeClicked(object sender, EventArgs e)
    {
        var match = SafeText("Match size", "Größe angleichen", "Azonos méret");
        var horizontal = SafeText("Distribute horizontally", "Horizontal verteilen", "Vízszintes elosztás");
        var vertical = SafeText("Distribute vertically", "Vertikal verteilen", "Függőleges elosztás");
        var left = SafeText("Align left", "Links ausrichten", "Balra igazítás");
        var top = SafeText("Align top", "Oben ausrichten", "Felülre igazítás");
        try
        {
            var action = await DisplayActionSheet(SafeText("Arrange fields", "Felder anordnen", "Mezők rendezése"), Texts.Cancel, null, match, horizontal, vertical, left, top);
            var areas = SelectedAreas().Where(area => !area.IsLocked).ToArray();
            if (areas.Length < 2 || _selectedDocument is null || action == Texts.Cancel)
            {
                return;
            }
            IReadOnlyList<SignatureArea> arranged;
            if (action == match)
            {
                var source = areas.FirstOrDefault(area => area.Id == _selectedAreaId) ?? areas[0];
                arranged = FieldPlacementGeometry.MatchSizes(areas, source);
            }
            else if (action == horizontal || action == vertical)
            {
                arranged = FieldPlacementGeometry.Distribute(areas, action == horizontal);
            }
            else if (action == left || action == top)
            {
                arranged = areas.GroupBy(area => area.PageNumber)
                    .SelectMany(page => page.Select(area => action == left ? area with { X = page.Min(peer => peer.X) } : area with { Y = page.Min(peer => peer.Y) }))
                    .ToArray();
            }
            else
            {
                return;
            }
            PushEditorUndoSnapshot();
            await SaveFieldsAsync(_selectedDocument.Id, arranged);
            RedrawSignatureAreas();
            RefreshRightInspector();
        }
        catch (Exception error)
        {
            await ShowErrorAsync(error);
        }
    }

    private void AttachFieldPageInput(AbsoluteLayout page, int pageNumber)
    {
        AttachFieldPointerInput(page, page, null, null, pageNumber);
#if !WINDOWS
        page.GestureRecognizers.Add(CreatePageTapRecognizer(pageNumber));
#endif
    }

    private void AttachFieldPointerInput(View target, AbsoluteLayout page, Guid? fieldId, ResizeCorner? corner, int pageNumber = 1)
    {
        object? attached = null;
        void Attach()
        {
#if WINDOWS
            if (target.Handler?.PlatformView is not Microsoft.UI.Xaml.UIElement element || ReferenceEquals(attached, element))
            {
                return;
            }
            attached = element;
            element.PointerPressed += (_, args) => BeginFieldPointer(target, page, fieldId, corner, pageNumber, element, args);
            element.PointerMoved += (_, args) => MoveFieldPointer(page, args);
            async void HandlePointerEnd(object? _, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs args) => await EndFieldPointerAsync(page, args);
            element.PointerReleased += HandlePointerEnd;
            element.PointerCanceled += HandlePointerEnd;
            element.PointerCaptureLost += (_, args) =>
            {
                if (_fieldPointer?.Pointer.PointerId == args.Pointer.PointerId && _fieldPointer.Page == page)
                {
                    CancelFieldPointer();
                    args.Handled = true;
                }
            };
#endif
        }
        target.HandlerChanged += (_, _) => Attach();
        Attach();
    }

    private Guid? ResolveFieldPointerTarget(Guid? fieldId, int pageNumber, Microsoft.Maui.Graphics.Point position, double pageWidth, double pageHeight)
    {
        if (fieldId.HasValue || _fieldDrawMode || _fieldMarqueeMode || _pendingRecurringPlacement is not null || _selectedDocument is null)
        {
            return fieldId;
        }
        if (!double.IsFinite(pageWidth) || !double.IsFinite(pageHeight) || pageWidth <= 0 || pageHeight <= 0 || !double.IsFinite(position.X) || !double.IsFinite(position.Y))
        {
            return null;
        }
        var x = position.X / pageWidth;
        var y = position.Y / pageHeight;
        if (x is < 0 or > 1 || y is < 0 or > 1)
        {
            return null;
        }
        return _selectedDocument.Areas.LastOrDefault(area => area.PageNumber == pageNumber && area.Width > 0 && area.Height > 0
            && x >= area.X && x <= area.X + area.Width && y >= area.Y && y <= area.Y + area.Height)?.Id;
    }
#if WINDOWS
    /// <summary>Handles a left drag on a document-field overlay.</summary>
    private void BeginFieldPointer(View target, AbsoluteLayout page, Guid? fieldId, ResizeCorner? corner, int pageNumber,
        Microsoft.UI.Xaml.UIElement element, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs args)
    {
        if (args.Handled || _fieldPointer is not null || _signingInProgress || _layoutPreview is not null || _selectedDocument is null
            || page.Handler?.PlatformView is not Microsoft.UI.Xaml.UIElement platformPage
            || !args.GetCurrentPoint(platformPage).Properties.IsLeftButtonPressed)
        {
            return;
        }
        if (fieldId is null && page == PreviewSurface && _pageLayers.Count > 0)
        {
            return;
        }
        var point = args.GetCurrentPoint(platformPage).Position;
        fieldId = ResolveFieldPointerTarget(fieldId, pageNumber, new Microsoft.Maui.Graphics.Point(point.X, point.Y), page.Width, page.Height);
        if (fieldId is null && !_fieldCreationArmed && !_fieldMarqueeMode && _pendingRecurringPlacement is null)
        {
            return;
        }
        FocusFieldCanvas();
        IReadOnlyList<SignatureArea> originals = [];
        if (fieldId is { } movedFieldId)
        {
            var fieldAtPointer = _selectedDocument.Areas.FirstOrDefault(field => field.Id == movedFieldId);
            if (fieldAtPointer is null)
            {
                return;
            }
            if (!IsAreaSelected(movedFieldId))
            {
                SelectSignatureArea(movedFieldId);
            }
            _selectedAreaId = movedFieldId;
            if (fieldAtPointer.IsLocked)
            {
                args.Handled = true;
                return;
            }
            originals = corner is null ? SelectedAreas().Where(field => !field.IsLocked).ToArray() : [fieldAtPointer];
        }
        _fieldPointer = new(element, args.Pointer, page, _selectedDocument.Id, new Microsoft.Maui.Graphics.Point(point.X, point.Y), originals, corner, pageNumber)
        {
            Marquee = _fieldMarqueeMode && fieldId is null,
            AddSelection = Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Shift).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down)
        };
        if (!element.CapturePointer(args.Pointer))
        {
            _fieldPointer = null;
            return;
        }
        _fieldGestureActive = true;
        DocumentsView.IsEnabled = false;
        args.Handled = true;
    }
#endif

#if WINDOWS
    /// <summary>Continues moving, resizing or creating a field overlay.</summary>
    private void MoveFieldPointer(AbsoluteLayout page, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs args)
    {
        if (_fieldPointer is not { } session || session.Pointer.PointerId != args.Pointer.PointerId || session.Page != page
            || page.Handler?.PlatformView is not Microsoft.UI.Xaml.UIElement platformPage || page.Width <= 0 || page.Height <= 0)
        {
            return;
        }
        var point = args.GetCurrentPoint(platformPage).Position;
        if (_previewScrollView?.Handler?.PlatformView is Microsoft.UI.Xaml.UIElement viewport)
        {
            var viewportPoint = args.GetCurrentPoint(viewport).Position;
            session.ViewportPointer = new Microsoft.Maui.Graphics.Point(viewportPoint.X, viewportPoint.Y);
        }
        UpdateFieldPointerAt(session, new Microsoft.Maui.Graphics.Point(point.X, point.Y));
        if (session.Moved)
        {
            StartFieldAutoScroll();
        }
        args.Handled = true;
    }
#endif

    private void UpdateFieldPointerAt(FieldPointerSession session, Microsoft.Maui.Graphics.Point point)
    {
        var start = Stopwatch.GetTimestamp();
        try
        {
        var page = session.Page;
        void AddGuide(Microsoft.Maui.Graphics.Rect bounds)
        {
            var line = new BoxView { Color = Color.FromArgb("#608D46C6"), InputTransparent = true, ZIndex = 190 };
            AbsoluteLayout.SetLayoutFlags(line, AbsoluteLayoutFlags.None);
            AbsoluteLayout.SetLayoutBounds(line, bounds);
            page.Children.Add(line);
            session.Guides.Add(line);
        }
        var delta = new Microsoft.Maui.Graphics.Point(point.X - session.Start.X, point.Y - session.Start.Y);
        if (!session.Moved && Math.Abs(delta.X) < 4 && Math.Abs(delta.Y) < 4)
        {
            return;
        }
        session.Moved = true;
        _editorQuietPeriod.Touch(DateTimeOffset.UtcNow);
        if (session.Marquee)
        {
            session.Selection = EditorInteractionGeometry.Rectangle(
                session.Start.X / page.Width, session.Start.Y / page.Height,
                Math.Clamp(point.X / page.Width, 0, 1), Math.Clamp(point.Y / page.Height, 0, 1));
            if (session.Drawing is null)
            {
                session.Drawing = new Border { InputTransparent = true, Stroke = Color.FromArgb("#175CD3"), StrokeThickness = 1,
                    BackgroundColor = Color.FromArgb("#22175CD3"), ZIndex = 180 };
                page.Children.Add(session.Drawing);
            }
            AbsoluteLayout.SetLayoutBounds(session.Drawing, new Microsoft.Maui.Graphics.Rect(
                session.Selection.X * page.Width, session.Selection.Y * page.Height,
                session.Selection.Width * page.Width, session.Selection.Height * page.Height));
        }
        else if (session.Fields.Count == 0)
        {
            if (!_fieldDrawMode)
            {
                return;
            }
            var draft = new SignatureArea { Kind = _pendingRecurringPlacement?.Kind ?? SelectedAreaKind(), PageNumber = session.PageNumber };
            var drawn = FieldPlacementGeometry.Draw(draft, session.Start.X / page.Width, session.Start.Y / page.Height,
                Math.Clamp(point.X / page.Width, 0, 1), Math.Clamp(point.Y / page.Height, 0, 1), _fieldSnapEnabled, PageAspect(page));
            session.Pending = [drawn];
            if (session.Drawing is null)
            {
                session.Drawing = new Border { InputTransparent = true, Stroke = Color.FromArgb("#145C9E"), StrokeThickness = 1,
                    BackgroundColor = Color.FromArgb("#18145C9E"), ZIndex = 180 };
                page.Children.Add(session.Drawing);
            }
            SetFieldBounds(session.Drawing, page, drawn);
        }
        else
        {
            session.Pending = session.Corner is { } corner
                ? [ResizeArea(session.Fields[0], corner, delta.X / page.Width, delta.Y / page.Height)]
                : FieldPlacementGeometry.MoveGroup(session.Fields, delta.X / page.Width, delta.Y / page.Height, _fieldSnapEnabled);
            if (_fieldSnapEnabled && session.Pending.Count == 1 && session.Corner is null)
            {
                session.Pending = [FieldPlacementGeometry.AlignToNeighbours(
                    session.Pending[0], _selectedDocument.Areas, 5.0 / page.Width, 5.0 / page.Height)];
                foreach (var guide in session.Guides)
                {
                    page.Children.Remove(guide);
                }
                session.Guides.Clear();
                var (guideX, guideY) = FieldPlacementGeometry.AlignmentGuides(session.Pending[0], _selectedDocument.Areas);
                if (guideX is { } lineX)
                {
                    AddGuide(new Microsoft.Maui.Graphics.Rect(lineX * page.Width, 0, 1, page.Height));
                }
                if (guideY is { } lineY)
                {
                    AddGuide(new Microsoft.Maui.Graphics.Rect(0, lineY * page.Height, page.Width, 1));
                }
            }
            foreach (var area in session.Pending)
            {
                if (_fieldOverlays.TryGetValue(area.Id, out var field))
                {
                    SetFieldBounds(field.Item1, page, area);
                }
            }
        }
        ShowFieldMagnifier(session.PageNumber, point, session.Pending.FirstOrDefault());
        }
        finally
        {
            _editorInteractions.Record("Pointer move", Stopwatch.GetElapsedTime(start));
        }
    }

#if WINDOWS
    /// <summary>Completes field move, resize, or creation gestures.</summary>
    private async Task EndFieldPointerAsync(AbsoluteLayout page, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs args)
    {
        if (_fieldPointer is not { } session || session.Pointer.PointerId != args.Pointer.PointerId || session.Page != page)
        {
            return;
        }
        MoveFieldPointer(page, args);
        _fieldPointer = null;
        _fieldScrollTimer?.Stop();
        HideFieldMagnifier();
        _fieldGestureActive = false;
        DocumentsView.IsEnabled = true;
        session.Element.ReleasePointerCapture(session.Pointer);
        if (session.Drawing is not null)
        {
            page.Children.Remove(session.Drawing);
        }
        foreach (var guide in session.Guides)
        {
            page.Children.Remove(guide);
        }
        args.Handled = true;
        _suppressPreviewTapUntil = DateTimeOffset.MinValue;
        try
        {
            if (_selectedDocument?.Id != session.DocumentId)
            {
                return;
            }
            if (session.Marquee)
            {
                if (!session.AddSelection)
                {
                    _selectedAreaIds.Clear();
                }
                if (session.Moved)
                {
                    foreach (var id in EditorInteractionGeometry.SelectRectangle(_selectedDocument.Areas, session.PageNumber, session.Selection))
                    {
                        _selectedAreaIds.Add(id);
                    }
                }
                _selectedAreaId = _selectedAreaIds.Count > 0 ? _selectedAreaIds.Last() : null;
                _editorMultiSelectMode = true;
                RefreshRightInspector();
            }
            else if (session.Fields.Count == 0)
            {
                if (!session.Moved)
                {
                    var tappedId = ResolveFieldPointerTarget(null, session.PageNumber, session.Start, page.Width, page.Height);
                    if (tappedId is { } tapped)
                    {
                        SelectSignatureArea(tapped);
                    }
                    else
                    {
                        await PlaceAreaAtAsync(page, session.PageNumber, session.Start);
                    }
                }
                else if (_fieldDrawMode && session.Pending.Count > 0)
                {
                    var drawn = session.Pending[0];
                    RememberFieldSize(drawn);
                    if (_pendingRecurringPlacement is not null)
                    {
                        await PlaceAreaAtAsync(page, session.PageNumber, new Microsoft.Maui.Graphics.Point((drawn.X + drawn.Width / 2) * page.Width, (drawn.Y + drawn.Height / 2) * page.Height));
                    }
                    else
                    {
                        PushEditorUndoSnapshot();
                        IReadOnlyList<SignatureArea> fields = _createSignatureGroup ? FieldPlacementGeometry.SignatureGroup(drawn) : [drawn];
                        _selectedAreaId = drawn.Id;
                        _selectedAreaIds.Clear();
                        foreach (var field in fields)
                        {
                            _selectedAreaIds.Add(field.Id);
                        }
                        await SaveFieldsAsync(_selectedDocument.Id, fields);
                    }
                }
            }
            else if (session.Moved && !session.Pending.SequenceEqual(session.Fields))
            {
                PushEditorUndoSnapshot();
                if (session.Corner is not null)
                {
                    RememberFieldSize(session.Pending[0]);
                }
                await SaveFieldsAsync(_selectedDocument.Id, session.Pending);
            }
            RedrawSignatureAreas();
            UpdateAreaPageSummary();
            FocusFieldCanvas();
            ScheduleEditorSync();
        }
        catch (Exception error)
        {
            await ShowErrorAsync(error);
        }
    }
#endif

    /// <summary>Returns editor keyboard ownership to the scrollable canvas.</summary>
    private void FocusFieldCanvas()
    {
#if WINDOWS
        if (_previewScrollView?.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.Control canvas)
        {
            canvas.IsTabStop = true;
            canvas.Focus(Microsoft.UI.Xaml.FocusState.Programmatic);
        }
#endif
    }

    /// <summary>Restores the last valid field after runtime input loss.</summary>
    private void CancelFieldPointer()
    {
        if (_fieldPointer is not { } session)
        {
            return;
        }
        _fieldPointer = null;
        _fieldScrollTimer?.Stop();
        HideFieldMagnifier();
        _fieldGestureActive = false;
        DocumentsView.IsEnabled = true;
        if (session.Drawing is not null)
        {
            session.Page.Children.Remove(session.Drawing);
        }
        foreach (var guide in session.Guides)
        {
            session.Page.Children.Remove(guide);
        }
#if WINDOWS
        session.Element.ReleasePointerCapture(session.Pointer);
#endif
        foreach (var field in session.Fields)
        {
            if (_fieldOverlays.TryGetValue(field.Id, out var overlay))
            {
                SetFieldBounds(overlay.Item1, session.Page, field);
            }
        }
        ScheduleEditorSync();
    }

    private bool UseSeparateGoogleArchive => AppSyncRoutingPolicy.SignedArchiveEnabled(_lanSync.IsHub) && _googleArchive.HasConfiguredConnectionMetadata;


}
