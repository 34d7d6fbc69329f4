/*
 * Builds the main document preview and a scrollable reference view for signing, both from the
 * per-page layers held in _pageLayers. DrawSelectedDocument first checks whether the current
 * render can be reused. Otherwise it cancels any earlier render, loads pages (a paged session for
 * PDFs, a page-limited preview for other files) and passes them to DrawDocumentPreview. A render
 * key and a cancellation token let results that arrive after the selection or file has changed be
 * dropped. CreateSigningReferencePreviewAsync reuses page images that are already drawn, fetches
 * the signing page from the paged session only when it has no image, and hooks layout events so
 * PositionSigningReference can place the signing area.
 */
using System.IO;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;

namespace LANBEVIA.App
{
    public partial class MainPage : ContentPage
    {
        private async Task<View> CreateSigningReferencePreviewAsync()
        {
            var documentId = _selectedDocument?.Id;
            // The draft's confirmed area is used only when the draft belongs to the selected
            // document; otherwise the area selected in the page applies.
            var areaId = _activeSigningDraft?.DocumentId == documentId
                ? _activeSigningDraft?.Confirmation.AreaId
                : _selectedAreaId;
            // Falls back to page 1 when there is no document or no area with that id.
            var signingPage = _selectedDocument?.Areas.FirstOrDefault(area => area.Id == areaId)?.PageNumber ?? 1;
            var signingImage = _pageLayers.GetValueOrDefault(signingPage)?.Children.OfType<Image>().FirstOrDefault()?.Source;
            // Only a paged PDF session can supply a missing image. After the await, a different
            // document or session would mix pages from two sources, so the method throws
            // OperationCanceledException instead.
            if (signingImage is null && _pagedPreviewSession is { } session)
            {
                var pages = await session.GetPagesAsync(signingPage, signingPage, default);
                if (_selectedDocument?.Id != documentId || session != _pagedPreviewSession)
                    throw new OperationCanceledException("The document changed while preparing the signing reference.");
                // Single throws unless the session returned exactly one page with the requested
                // number.
                var page = pages.Single(candidate => candidate.PageNumber == signingPage);
                // The factory opens a new MemoryStream over the same bytes on each call, so the
                // image can be loaded more than once.
                signingImage = ImageSource.FromStream(() => new MemoryStream(page.ImageBytes));
            }

            var stack = new VerticalStackLayout
            {
                Spacing = 18,
                Padding = new Thickness(22, 20),
                BackgroundColor = Color.FromArgb("#C6CBD2")
            };
            Grid? referencePage = null;
            var referenceAspectRatio = 1d;
            // Pages are added in page-number order. referencePage stays null when the signing page
            // has no usable layer.
            foreach (var (pageNumber, layer) in _pageLayers.OrderBy(pair => pair.Key))
            {
                var source = pageNumber == signingPage
                    ? signingImage
                    : layer.Children.OfType<Image>().FirstOrDefault()?.Source;
                // A layer with no image or no positive size would give an undefined aspect ratio,
                // so it is skipped.
                if (source is null || layer.WidthRequest <= 0 || layer.HeightRequest <= 0) continue;
                // Height over width; for example, a 595 by 842 layer gives about 1.415, so paper
                // drawn 560 wide is set to about 792 high.
                var ratio = layer.HeightRequest / layer.WidthRequest;
                var paper = new Grid
                {
                    BackgroundColor = Colors.White,
                    MaximumWidthRequest = 560,
                    HorizontalOptions = LayoutOptions.Center
                };
                paper.Add(new Image
                {
                    Source = source,
                    Aspect = Aspect.AspectFit,
                    HorizontalOptions = LayoutOptions.Fill,
                    VerticalOptions = LayoutOptions.Fill
                });
                paper.SizeChanged += (_, _) =>
                {
                    // The 0.5 margin stops sub-pixel differences from setting HeightRequest again
                    // each time the size changes.
                    if (paper.Width > 0 && Math.Abs(paper.HeightRequest - paper.Width * ratio) > 0.5)
                        paper.HeightRequest = paper.Width * ratio;
                };
                stack.Children.Add(paper);
                if (pageNumber == signingPage)
                {
                    referencePage = paper;
                    referenceAspectRatio = ratio;
                }
            }

            var scroll = new ScrollView
            {
                Content = stack,
                VerticalScrollBarVisibility = ScrollBarVisibility.Always,
                BackgroundColor = Color.FromArgb("#C6CBD2"),
                AutomationId = "SigningReferencePreview"
            };
            // With an Android density of 2.75 the tolerance is 0.5 + 1/2.75 ≈ 0.86. On other
            // platforms, or with a non-finite or non-positive density, it is 1.5.
            var density = DeviceInfo.Platform == DevicePlatform.Android ? DeviceDisplay.Current.MainDisplayInfo.Density : 1;
            var layoutTolerance = 0.5 + 1 / (double.IsFinite(density) && density > 0 ? density : 1);
            var positioned = false;
            // One handler serves four layout events because the final page offset is known only
            // after the scroll view, stack and page have all been measured. The positioned flag is
            // shared between these calls by ref.
            void PositionReference(object? sender, EventArgs e) =>
                PositionSigningReference(scroll, referencePage, referenceAspectRatio, areaId, layoutTolerance, ref positioned);
            scroll.Loaded += PositionReference;
            scroll.SizeChanged += PositionReference;
            stack.SizeChanged += PositionReference;
            if (referencePage is not null)
                referencePage.SizeChanged += PositionReference;
            return scroll;
        }

        private async void DrawSelectedDocument()
        {
            if (await PrepareSelectedWordForSigningAsync()) return;
            UpdateCalendarDetailLabels(_selectedDocument);
            RecordUiDiagnostic(SpinnerUiActivityKind.PreviewDrawRequested);
            // On Android, nothing is rendered while the preview panel is hidden.
            if (DeviceInfo.Platform == DevicePlatform.Android && !PreviewPanel.IsVisible) return;
            if (_selectedDocument is null)
            {
                // All cached render state is cleared so that a later selection cannot be treated
                // as a reusable render.
                _previewRenderCts?.Cancel();
                ResetPreviewPaging();
                _pendingPreview = null;
                _renderedPreviewKey = null;
                _lastPreviewDocumentId = null;
                _lastPreviewFilePath = null;
                _lastPreviewFileWriteUtc = default;
                _lastPreviewFullDocumentId = null;
                SelectedDocumentLabel.Text = Texts.NoDocumentSelected;
                PreviewSurface.Children.Clear();
                DrawEmptyPreview();
                UpdateAreaPageSummary();
                return;
            }

            var documentId = _selectedDocument.Id;
            var path = _selectedDocument.WorkingCopyPath;
            var fileWriteUtc = PreviewFileWriteUtc(path);
            var key = CreatePreviewRenderKey(documentId, path, fileWriteUtc);
            SelectedDocumentLabel.Text = _selectedDocument.OriginalFileName + " - " + DepartmentName(_selectedDocument.Sector);
            // When the render key still matches drawn layers, only the overlays and focus are
            // refreshed.
            if (PreviewReusePolicy.CanReuse(_renderedPreviewKey, key, _pageLayers.Count > 0))
            {
                _previewRenderCts?.Cancel();
                _pendingPreview = null;
                RedrawSignatureAreas();
                ApplyPendingRecurringPreviewFocus();
                UpdateAreaPageSummary();
                return;
            }
            // An identical render that is still running and not cancelled is left alone, so
            // repeated calls do not restart it.
            if (_pendingPreview == key && _previewRenderCts?.IsCancellationRequested == false) return;

            _pendingPreview = key;
            ResetPreviewPaging();
            _previewRenderCts?.Cancel();
            _previewRenderCts?.Dispose();
            _previewRenderCts = new CancellationTokenSource();
            var cancellationToken = _previewRenderCts.Token;
            // Re-rendering the same document keeps its scroll position, scaled by the zoom change.
            // For example, ScrollY 400 at zoom 1.0 becomes 600 at zoom 1.5. Math.Max guards
            // against a zero previous zoom.
            var keepScroll = _lastPreviewDocumentId == documentId && _previewScrollView is not null;
            var zoomRatio = _previewZoom / Math.Max(0.01, _lastPreviewZoom);
            var scrollX = keepScroll ? _previewScrollView!.ScrollX * zoomRatio : 0;
            var scrollY = keepScroll ? _previewScrollView!.ScrollY * zoomRatio : 0;
            // For a newly selected document, the viewport saved for it is restored instead.
            if (!keepScroll && _viewports.Read(documentId) is { } viewport)
            {
                scrollX = viewport.X;
                scrollY = viewport.Y;
            }
            // The loading placeholder replaces the surface only when the scroll position is not
            // kept, so the old pages stay visible while the same document is re-rendered.
            if (!keepScroll)
            {
                PreviewSurface.Children.Clear();
                DrawLoadingPreview(_selectedDocument.OriginalFileName);
            }

            try
            {
                using (_performance.Measure("Render preview"))
                {
                    // A document marked for full preview has no page limit; otherwise Android
                    // loads 6 pages and desktop loads DesktopInitialPreviewPages. Only the non-PDF
                    // branch uses this limit.
                    int? pageLimit = _fullPreviewDocumentId == documentId
                        ? null
                        : DeviceInfo.Platform == DevicePlatform.Android ? 6 : DesktopInitialPreviewPages;
                    PdfPreviewSession? session = null;
                    DocumentPreview preview;
                    if (string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase))
                    {
                        session = await _previewService.OpenPagedPreviewAsync(path, cancellationToken);
                        preview = session.Preview;
                        // For PDFs, only page 1's image is fetched up front and copied into the
                        // preview; the other pages are left for the session to supply.
                        var pages = preview.Pages.ToArray();
                        if (pages.Length > 0)
                        {
                            var firstPage = (await session.GetPagesAsync(1, 1, cancellationToken))[0];
                            pages[0] = pages[0] with { ImageBytes = firstPage.ImageBytes };
                        }
                        preview = preview with { Pages = pages };
                    }
                    else
                    {
                        preview = await _previewService.CreatePreviewAsync(path, pageLimit, cancellationToken);
                    }

                    // After the await, the result is discarded if it was cancelled or the
                    // selection moved to another document.
                    if (cancellationToken.IsCancellationRequested || _selectedDocument?.Id != documentId) return;
                    // If the working copy's path or write time changed during loading, the render
                    // starts over with a fresh key.
                    if (CreatePreviewRenderKey(documentId, _selectedDocument.WorkingCopyPath, PreviewFileWriteUtc(_selectedDocument.WorkingCopyPath)) != key)
                    {
                        DrawSelectedDocument();
                        return;
                    }
                    DrawDocumentPreview(preview, scrollX, scrollY, session);
                    RememberCurrentPreview(key);
                    RedrawSignatureAreas();
                    ApplyPendingRecurringPreviewFocus();
                    if (DeviceInfo.Platform == DevicePlatform.Android)
                        MessageLabel.Text = OfflineAvailabilityText(_selectedDocument);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
                // A failed load shows an explanatory fallback preview with the signature areas,
                // unless the render is already stale.
                if (cancellationToken.IsCancellationRequested || _selectedDocument?.Id != documentId) return;
                DrawDocumentPreview(new DocumentPreview(_selectedDocument.OriginalFileName, Texts.PreviewCouldNotLoad,
                    [Texts.PreviewOpenExternally], Array.Empty<DocumentPreviewPage>(), false, null, null), 0, 0, null);
                DrawSignatureAreas(_selectedDocument.Areas);
            }
            finally
            {
                // The pending key is cleared only when this render still owns it, so a newer
                // render's key is not wiped.
                if (!cancellationToken.IsCancellationRequested && _pendingPreview == key)
                    _pendingPreview = null;
            }
        }
    }
}
