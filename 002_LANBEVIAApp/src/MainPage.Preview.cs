using LANBEVIA.Core.Models;
using System.Diagnostics;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using LANBEVIA.App.Services;
using LANBEVIA.Core.Services;
using MG = Microsoft.Maui.Graphics;

namespace LANBEVIA.App;

public partial class MainPage
{
    /// <summary>
    /// Zooms the preview to the clamped value, keeping the page point under the pointer fixed when
    /// both anchor points are given.
    /// </summary>
    private async Task ApplyEditorZoomAsync(
        double zoom,
        AbsoluteLayout? anchor = null,
        MG.Point? pagePoint = null,
        MG.Point? viewportPoint = null)
    {
        // Re-entrant zooms and zooms during a field gesture are dropped, as are NaN and infinite
        // values.
        if (_editorZooming || _fieldGestureActive ||
            !double.IsFinite(zoom))
        {
            return;
        }
        // Changes under 0.001 are ignored, so a clamp that lands on the current zoom does nothing.
        zoom = Math.Clamp(zoom, 0.05, 4d);
        if (Math.Abs(zoom - _previewZoom) < 0.001)
            return;
        // Zoom only reuses bitmaps that are already in memory. Without them the
        // selected document is drawn again at the new zoom.
        if (!(_pendingPreview is null && _pageLayers.Count != 0 &&
            _renderedPreviewKey?.DocumentId == _selectedDocument?.Id))
        {
            _previewZoom = zoom;
            DrawSelectedDocument();
            return;
        }

        _editorZooming = true;
        var stopwatch = Stopwatch.GetTimestamp();
        try
        {
            // Relative factor, e.g. 1.0 to 1.5 gives 1.5, and a scroll offset of 200 becomes 300
            // as a fallback when no anchor resolves.
            var scale = zoom / _previewZoom;
            var scroll = _previewScrollView;
            var previousScrollX = (scroll?.ScrollX ?? 0d) * scale;
            var previousScrollY = (scroll?.ScrollY ?? 0d) * scale;
            // Stored before the loop so the field boxes are recomputed against the new zoom.
            _previewZoom = zoom;
            foreach (var page in _pageLayers.Values)
            {
                // A zoom command is discrete: scale the already-built preview
                // object once for this command.
                page.WidthRequest *= scale;
                page.HeightRequest *= scale;
                if (page.Parent is Border pageBorder)
                {
                    pageBorder.WidthRequest = page.WidthRequest;
                    pageBorder.HeightRequest = page.HeightRequest;
                }
                // The hit/focus boxes live on the page; scale them together.
                foreach (var (box, _, area, _) in _fieldOverlays.Values.Where(o => o.Item2 == page))
                    SetFieldBounds(box, page, area);
            }
            PreviewZoomLabel.Text = CustomerUiText.Format(
                "PDF zoom: {0}%", _language.ToString(), Math.Round(zoom * 100d));
            // Ask for a sharp render at the new zoom while the scaled frame holds the view.
            if (_renderedPreviewKey is { } rest)
                RememberCurrentPreview(rest with { Zoom = zoom });
            // Short pause lets layout apply the new sizes before the platform transform is read.
            await Task.Delay(30);

#if WINDOWS
            // WinUI uses its own coordinate space, so resolve the anchor once
            // in px after layout.
            var anchorView = anchor?.Handler?.PlatformView as Microsoft.UI.Xaml.UIElement;
            var viewport = scroll?.Handler?.PlatformView as Microsoft.UI.Xaml.UIElement;
            if (anchorView is not null && viewport is not null &&
                pagePoint is MG.Point pageAnchor && viewportPoint is MG.Point pointerPosition)
            {
                // Zoom adjusts the two scrollbars together around the shared pointer focus.
                var origin = anchorView.TransformToVisual(viewport).TransformPoint(new Windows.Foundation.Point(0f, 0f));
                // Origin plus current scroll gives the anchor's position in scroll content, which
                // the anchored scroll uses with the pointer position and scale.
                previousScrollX = EditorInteractionGeometry.AnchoredScroll(
                    0d, origin.X + scroll!.ScrollX, pageAnchor.X, pointerPosition.X, scale);
                previousScrollY = EditorInteractionGeometry.AnchoredScroll(
                    0d, origin.Y + scroll.ScrollY, pageAnchor.Y, pointerPosition.Y, scale);
            }
#endif
            if (scroll is not null)
                await RestoreEditorZoomScrollAsync(scroll, previousScrollX, previousScrollY);
            ScheduleWorkspacePresentationSave();
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(ex);
        }
        finally
        {
            // Cleared in finally so an exception cannot leave zoom blocked.
            _editorZooming = false;
            _editorInteractions.Record("Zoom", Stopwatch.GetElapsedTime(stopwatch));
        }
    }
}
