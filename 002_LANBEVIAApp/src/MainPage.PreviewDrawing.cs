using Microsoft.Maui.Layouts;
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
using Microsoft.Maui.Devices;
using RoundRectangle = Microsoft.Maui.Controls.Shapes.RoundRectangle;

namespace LANBEVIA.App;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Records the current areas of the selected document as an undo state.
    /// </summary>
    private void PushEditorUndoSnapshot()
    {
        // Without a selected document there are no areas to snapshot, so the call is a no-op.
        if (_selectedDocument is null)
        {
            return;
        }

        // Undo history belongs to one document. When the snapshot is for a different document than
        // the stacks hold, both stacks are emptied so undo can never restore another document's
        // areas.
        if (_editorUndoDocumentId is not { } editorDocumentId
            || editorDocumentId != _selectedDocument.Id)
        {
            _editorUndoStack.Clear();
            _editorRedoStack.Clear();
            _editorUndoDocumentId = _selectedDocument.Id;
        }

        // Store copied areas rather than the document object so a later
        // mutation cannot rewrite the undo state.
        _editorUndoStack.Push(CloneAreas(_selectedDocument.Areas));
        // Any new edit invalidates the redo branch, as in a standard undo model.
        _editorRedoStack.Clear();
    }

    /// <summary>
    /// Discards the most recent undo state.
    /// </summary>
    private void PopEditorUndoSnapshot()
    {
        // Tolerates an empty stack, so a caller can drop the snapshot it pushed for an edit that
        // was cancelled without checking first.
        if (_editorUndoStack.Count > 0)
        {
            _editorUndoStack.Pop();
        }
    }

    /// <summary>
    /// Creates copies of the areas.
    /// </summary>
    private static IReadOnlyList<SignatureArea> CloneAreas(IEnumerable<SignatureArea> areas)
        => areas.Select(area => area with { }).ToArray();

    /// <summary>
    /// Resizes an area while keeping its center fixed and all edges inside the page.
    /// </summary>
    private SignatureArea ResizeAreaFromCenter(SignatureArea area, double scale)
    {
        // Each dimension is snapped, then held between 0.005 and 1 of the page. Scaling up cannot
        // exceed the page, and scaling down cannot collapse an area to nothing.
        var width = Math.Clamp(SnapRatio(area.Width * scale), 0.005, 1d);
        var height = Math.Clamp(SnapRatio(area.Height * scale), 0.005, 1d);
        // The centre is taken from the original size, before scaling. For example, X 0.2 with
        // Width 0.2 gives centre 0.3; scaling by 1.5 gives Width 0.3 and a new X of 0.15.
        var centerX = area.X + (area.Width / 2d);
        var centerY = area.Y + (area.Height / 2d);
        // The position is clamped against the new width and height. Near an edge the centre can
        // therefore shift so that the whole area stays on the page.
        return area with
        {
            Width = width,
            Height = height,
            X = ClampAreaPosition(SnapRatio(centerX - (width / 2d)), width),
            Y = ClampAreaPosition(SnapRatio(centerY - (height / 2d)), height)
        };
    }
    // Foreign fragment (another class's vocabulary): kept out of the build, see README.
#if FOREIGN_FRAGMENT
    /// <summary>
    /// Starts first-page rendering immediately and continues the remaining pages without blocking the UI.
    /// </summary>
    private async void DrawSelectedDocument()
    {
        // The id, path and zoom are captured before any await. Each step after an await compares
        // against them and abandons the work when the user has switched document or zoomed in the
        // meantime.
        if (_selectedDocument is null) return;
        var id = _selectedDocument.Id;
        var path = _selectedDocument.SourcePath;
        var zoomAtStart = _previewZoom;

        try
        {
            DrawLoadingPreview(Path.GetFileName(path));

            var renderSourcePath = await Task.Run(() => _pdfService.ResolveRenderableSource(path));
            // This staleness check is repeated after every await. Drawing a result that belongs to
            // a previous selection or zoom would replace the current preview.
            if (_selectedDocument is null ||
                _selectedDocument.Id != id ||
                _selectedDocument.SourcePath != path ||
                Math.Abs(_previewZoom - zoomAtStart) > 0.001)
            {
                return;
            }

            // A missing file yields a default timestamp rather than an exception. The cache key
            // still forms, and it differs from the key of a real file.
            var written = File.Exists(renderSourcePath)
                ? File.GetLastWriteTimeUtc(renderSourcePath)
                : default;

            var cacheKey = CreatePreviewRenderKey(id, renderSourcePath, written);
            var session = await Task.Run(() => _pdfService.TryCreateProgressivePreview(
                renderSourcePath,
                _previewZoom * 0.42));
            if (_selectedDocument is null ||
                _selectedDocument.Id != id ||
                _selectedDocument.SourcePath != path ||
                Math.Abs(_previewZoom - zoomAtStart) > 0.001)
            {
                // A stale session is disposed here, because this method is its only owner and
                // nothing else would release it.
                session?.Dispose();
                return;
            }

            if (session is not null)
            {
                var firstPage = session.Preview.Pages.FirstOrDefault();
                var firstPageHasImage = firstPage?.ImageBytes is { Length: > 0 };
                var hasVectorPagePreview = firstPage is not null &&
                    firstPage.VectorOperations.Count > 0 &&
                    firstPage.Width >= 8d &&
                    firstPage.Height >= 8d;
                // Before layout the surface reports a size of 0, so a 520 by 700 viewport is
                // assumed for the fit calculation.
                var viewportWidth = PreviewSurface.Width > 0 ? PreviewSurface.Width : 520d;
                var viewportHeight = PreviewSurface.Height > 0 ? PreviewSurface.Height : 700d;
                // The first page is fitted to the viewport height minus a margin: 46 when more
                // pages follow, otherwise 16. For example, a viewport 700 high showing a 792-high
                // page of a multi-page PDF gives (700-46)/792 ≈ 0.83. Pages narrower or shorter
                // than 8 units count as unusable and fall back to 0.42.
                var fitZoom = firstPage is not null
                              && firstPage.Width >= 8d
                              && firstPage.Height >= 8d
                              && viewportHeight >= MinimumUsablePreviewDimension
                    ? Math.Clamp(
                        (viewportHeight - (session.Preview.PageCount > 1 ? 46d : 16d)) / firstPage.Height,
                        0.12,
                        2d)
                    : 0.42;
                // The first frame is never magnified above 100%, even when fitting would allow it.
                var immediateZoom = firstPage is null || firstPage.Width < 8d || firstPage.Height < 8d
                    ? fitZoom
                    : Math.Clamp(Math.Min(fitZoom, 1d), 0.12, 2d);
                var pageWidth = firstPage is not null && firstPage.Width >= 8d
                    ? Math.Clamp(firstPage.Width * immediateZoom, 80d, 2200d)
                    : 0d;
                var pageHeight = firstPage is not null && firstPage.Height >= 8d
                    ? Math.Clamp(firstPage.Height * immediateZoom, 100d, 2600d)
                    : 0d;
                // The page counts as centred only when its width is within 4% of the viewport
                // width, with a floor of 2 units. For example, a 520 viewport allows about 20.8
                // units of difference.
                var isCentered = pageWidth > 0 &&
                    Math.Abs(viewportWidth - pageWidth) <= Math.Max(2d, viewportWidth * 0.04);
                var firstFrameIsLegible = pageWidth >= MinimumFirstFramePreviewWidth &&
                    pageHeight >= MinimumFirstFramePreviewHeight &&
                    isCentered;
                // A legible vector-only first page is rebuilt with an empty image array, so it is
                // drawn from its vector operations alone.
                if (hasVectorPagePreview &&
                    !firstPageHasImage &&
                    firstPage is not null &&
                    firstFrameIsLegible)
                {
                    firstPage = new DocumentPreviewPage(
                        firstPage.PageNumber,
                        firstPage.Width,
                        firstPage.Height,
                        [],
                        firstPage.VectorOperations,
                        firstPage.VectorHash);
                }

                // When the source's first frame is illegible or blank and a generated draft exists
                // for this document, the multi-page preview is rebuilt from that draft.
                if ((!firstFrameIsLegible || !(firstPageHasImage || hasVectorPagePreview)) &&
                    session.PageCount > 1 &&
                    _generatedDraftSourceHashes.TryGetValue(id, out var generatedHash))
                {
                    var draftPath = EnsurePlaceholderDraftSource(
                        generatedHash,
                        _languageService.Current);
                    // When the source already is the draft, rebuilding would produce the same
                    // session again, so the step is skipped.
                    if (!string.Equals(renderSourcePath, draftPath, StringComparison.OrdinalIgnoreCase))
                    {
                        var draftWritten = File.Exists(draftPath)
                            ? File.GetLastWriteTimeUtc(draftPath)
                            : default;
                        var draftKey = CreatePreviewRenderKey(id, draftPath, draftWritten);

                        // Replace the source-PDF session with a complete, centered
                        // generated draft before any page renderer is started.
                        await Task.Run(() => session.Dispose());
                        session = await Task.Run(() => _pdfService.TryCreateProgressivePreview(
                            draftPath,
                            _previewZoom * 0.42));
                        if (_selectedDocument is null ||
                            _selectedDocument.Id != id ||
                            _selectedDocument.SourcePath != path ||
                            Math.Abs(_previewZoom - zoomAtStart) > 0.001)
                        {
                            session?.Dispose();
                            return;
                        }

                        if (session is not null)
                        {
                            firstPage = session.Preview.Pages.FirstOrDefault();
                            firstPageHasImage = firstPage?.ImageBytes is { Length: > 0 };
                            // The fit values are recomputed for the draft's first page.
                            // hasVectorPagePreview keeps its value from the source session.
                            fitZoom = firstPage is not null
                                      && firstPage.Width >= 8d
                                      && firstPage.Height >= 8d
                                      && viewportHeight >= MinimumUsablePreviewDimension
                                ? Math.Clamp(
                                    (viewportHeight - (session.Preview.PageCount > 1 ? 46d : 16d))
                                    / firstPage.Height,
                                    0.12,
                                    2d)
                                : 0.42;
                            immediateZoom = firstPage is null
                                            || firstPage.Width < 8d
                                            || firstPage.Height < 8d
                                ? fitZoom
                                : Math.Clamp(Math.Min(fitZoom, 1d), 0.12, 2d);
                            pageWidth = firstPage is not null && firstPage.Width >= 8d
                                ? Math.Clamp(firstPage.Width * immediateZoom, 80d, 2200d)
                                : 0d;
                            pageHeight = firstPage is not null && firstPage.Height >= 8d
                                ? Math.Clamp(firstPage.Height * immediateZoom, 100d, 2600d)
                                : 0d;
                            isCentered = pageWidth > 0 &&
                                Math.Abs(viewportWidth - pageWidth)
                                <= Math.Max(2d, viewportWidth * 0.04);
                            // The draft becomes the render source, so that the key and the later
                            // fallbacks all refer to the file actually drawn.
                            renderSourcePath = draftPath;
                            cacheKey = draftKey;
                        }
                    }
                }

                if (session is not null)
                {
                    // Only a first page with content is shown at once. Otherwise the session is
                    // dropped and the loading state stays visible while the editable preview is
                    // built below.
                    if (hasVectorPagePreview || firstPageHasImage)
                    {
                        _renderedPreviewKey = cacheKey;
                        DrawDocumentPreview(session.Preview, 0d, 0d, session);
                        _lastPreviewDocumentId = id;
                        _lastPreviewFilePath = renderSourcePath;
                        // The source file's timestamp is recorded here even when the draft
                        // replaced renderSourcePath.
                        _lastPreviewFileWriteUtc = written;
                        _lastPreviewFullDocumentId = cacheKey.FullDocumentId;
                        _lastPreviewZoom = cacheKey.Zoom;
                    }
                    else
                    {
                        session.Dispose();
                        DrawLoadingPreview(Path.GetFileName(path));
                    }
                }
            }

            // A live session supplies its own preview. A disposed or absent one falls back to a
            // full editable render of the source.
            var preview = session is not null && !session.IsDisposed
                ? session.Preview
                : await Task.Run(() => _pdfService.TryCreateEditablePreview(
                    renderSourcePath,
                    _previewZoom * AppSettingsService.DefaultReferenceImageScalePercent / 100.0));
            if (_selectedDocument is null ||
                _selectedDocument.Id != id ||
                _selectedDocument.SourcePath != path ||
                Math.Abs(_previewZoom - zoomAtStart) > 0.001)
            {
                return;
            }

            // When the render has neither images nor vectors, the best embedded image becomes a
            // single-page preview. An empty result yields no pages.
            if (!preview.HasImages && !preview.HasVectorDrawing)
            {
                var embeddedBytes = await Task.Run(() => _embeddedImageService.TryExtractBestImage(renderSourcePath));
                if (_selectedDocument is null ||
                    _selectedDocument.Id != id ||
                    _selectedDocument.SourcePath != path ||
                    Math.Abs(_previewZoom - zoomAtStart) > 0.001)
                {
                    return;
                }

                if (embeddedBytes is not null)
                {
                    preview = preview with
                    {
                        Image = embeddedBytes,
                        Pages = embeddedBytes.Length > 0
                            ? [new DocumentPreviewPage(1, 0, 0, embeddedBytes)]
                            : []
                    };
                }
            }

            // The session's key is reused only when the final preview has the same pages, in the
            // same numbering, as the session that produced it.
            var renderedPagePreviewIsValid = session is not null
                && preview.PageCount == session.PageCount
                && preview.Pages.Count == session.Preview.Pages.Count
                && preview.Pages.Zip(
                    session.Preview.Pages,
                    static (left, right) => left.PageNumber == right.PageNumber).All(static same => same);

            // Any mismatch in path, timestamp, full-preview flag or zoom forces a fresh key, so
            // that an outdated key cannot suppress the redraw below.
            if (session is null
                || !renderedPagePreviewIsValid
                || cacheKey.Path != renderSourcePath
                || cacheKey.WrittenUtc != written
                || cacheKey.FullDocumentId != _fullPreviewDocumentId
                || Math.Abs(cacheKey.Zoom - _previewZoom) > 0.001)
            {
                cacheKey = CreatePreviewRenderKey(id, renderSourcePath, written);
            }

            // When the key is unchanged, the preview already drawn is kept, which avoids a second
            // rebuild of the same content.
            if (_renderedPreviewKey != cacheKey)
            {
                DrawDocumentPreview(preview, pagingSession: session);
                _renderedPreviewKey = cacheKey;
            }
            RememberCurrentPreview(cacheKey);
        }
        catch (Exception ex)
        {
            // Any failure is shown inside the preview surface as an error document instead of
            // propagating from this async void method.
            DrawDocumentPreview(new DocumentPreview(
                false,
                false,
                path.Length < 64,
                path.Length < 64 ? null : "PDF文档",
                false,
                "Document preview could not be loaded",
                ex.Message));
        }
    }
#endif

    private PreviewRenderKey CreatePreviewRenderKey(Guid id, string path, DateTime written)
    {
        long fileLength;
        try
        {
            // Length is read as part of the fingerprint because a rewrite can keep the same
            // timestamp. An unreadable file is marked -1 instead of throwing.
            fileLength = new FileInfo(path).Length;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            fileLength = -1;
        }

        // The file fingerprint and zoom are both part of the render identity.
        return new PreviewRenderKey(id, path, written, fileLength, _fullPreviewDocumentId, _previewZoom);
    }

    private void RememberCurrentPreview(PreviewRenderKey key)
    {
        _renderedPreviewKey = key;
        _lastPreviewDocumentId = key.DocumentId;
        _lastPreviewFilePath = key.Path;
        _lastPreviewFileWriteUtc = key.WrittenUtc;
        _lastPreviewFullDocumentId = key.FullDocumentId;
        _lastPreviewZoom = key.Zoom;
    }

    /// <summary>
    /// Any failure, or a missing file, is reported as a default timestamp.
    /// </summary>
    private static DateTime PreviewFileWriteUtc(string previewFilePath)
    {
        try
        {
            return File.Exists(previewFilePath)
                ? File.GetLastWriteTimeUtc(previewFilePath)
                : default;
        }
        catch
        {
            return default;
        }
    }

    /// <summary>
    /// Prompts the user to import a PDF when no document has been chosen yet.
    /// </summary>
    private void DrawEmptyPreview()
    {
        // The page registry is cleared so input and paging code do not refer to layers that are no
        // longer shown.
        _pageLayers.Clear();
        _currentPreviewPageCount = null;
        var layout = new VerticalStackLayout
        {
            Spacing = 8,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new Label
                {
                    Text = Texts.DocumentPreviewTitle,
                    FontSize = 20,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Color.FromArgb("#344054"),
                    HorizontalTextAlignment = TextAlignment.Center
                },
                new Label
                {
                    Text = Texts.PreviewNoDocument,
                    TextColor = Color.FromArgb("#667085"),
                    HorizontalTextAlignment = TextAlignment.Center,
                    WidthRequest = 340
                }
            }
        };
        // A relative bounding box keeps the copy centered as the surroundings resize.
        AbsoluteLayout.SetLayoutBounds(layout, new Rect(0.5, 0.5, 0.86, 0.42));
        // With the All flag, the bounds 0.5, 0.5, 0.86, 0.42 are read as fractions of the surface.
        AbsoluteLayout.SetLayoutFlags(layout, AbsoluteLayoutFlags.All);
        PreviewSurface.Children.Add(layout);
    }

    private void DrawLoadingPreview(string fileName)
    {
        _pageLayers.Clear();
        _currentPreviewPageCount = null;
        var label = new Label
        {
            Text = Texts.LoadingPreview + "\n" + fileName,
            TextColor = Color.FromArgb("#667085"),
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center
        };
        AbsoluteLayout.SetLayoutBounds(label, new Rect(0.5, 0.5, 0.86, 0.32));
        AbsoluteLayout.SetLayoutFlags(label, AbsoluteLayoutFlags.All);
        PreviewSurface.Children.Add(label);
    }

    /// <summary>
    /// Lays out the preview pages with their images, placement grid and ruler guides.
    /// </summary>
    private void DrawDocumentPreview(
        DocumentPreview preview,
        double scrollX = 0,
        double scrollY = 0,
        PdfPreviewSession? pagingSession = null)
    {
        // Paging state from the previous session is reset before the new session is assigned, so
        // that any callback still queued works against the new pages.
        ResetPreviewPaging();
        _pagedPreviewSession = pagingSession;
        ResetAdvancedPreview();
        _fieldOverlays.Clear();
        _lastOverlayStamp = null;
        // The surface and all per-page registries are emptied, because every page layer is
        // recreated below.
        PreviewSurface.Children.Clear();
        _pageLayers.Clear();
        _currentPreviewPageCount = preview.PageCount;
        PreviewZoomLabel.Text = CustomerUiText.Format(
            "PDF zoom: {0}%",
            _language.ToString(),
            Math.Round(_previewZoom * 100));
        var compactMobilePreview = DeviceInfo.Platform == DevicePlatform.Android
                                   && MobileDocumentToolbar.IsVisible;
        var stack = new VerticalStackLayout
        {
            Spacing = compactMobilePreview ? 8 : 14,
            Padding = new Thickness(compactMobilePreview ? 0 : 6)
        };
        // The button appears only for a partial preview, when fewer pages are loaded than the
        // document has. Compact Android layouts never show it.
        if (!compactMobilePreview
            && preview.PageCount is > 0
            && preview.Pages.Count > 0
            && preview.Pages.Count < preview.PageCount)
        {
            var loadAll = new Button
            {
                Text = $"Load full preview ({preview.PageCount} pages)",
                CornerRadius = 6,
                Padding = new Thickness(10, 5),
                FontSize = 12,
                HorizontalOptions = LayoutOptions.Start,
                BackgroundColor = Color.FromArgb("#F8FAFC"),
                TextColor = Color.FromArgb("#182230"),
                BorderColor = Color.FromArgb("#C9D3E1"),
                BorderWidth = 1
            };
            loadAll.Clicked += async (_, _) =>
            {
                if (_selectedDocument is null)
                {
                    return;
                }

                var id = _selectedDocument.Id;
                var path = _selectedDocument.WorkingCopyPath;
                var zoomBeforeLoad = _previewZoom;
                var fullPreview = await _previewService.CreatePreviewAsync(path);
                // The full preview is applied only when the document, the path (compared
                // case-insensitively) and the zoom are unchanged since the click.
                if (_selectedDocument?.Id == id
                    && string.Equals(
                        _selectedDocument.WorkingCopyPath,
                        path,
                        StringComparison.OrdinalIgnoreCase)
                    && Math.Abs(zoomBeforeLoad - _previewZoom) < 0.001)
                {
                    _fullPreviewDocumentId = id;
                    // The current scroll offsets are passed on, so the reader keeps their place
                    // when the full page set replaces the partial one.
                    DrawDocumentPreview(fullPreview, scrollX, scrollY);
                }
            };
            stack.Children.Add(loadAll);
        }

        if (preview.Pages.Count > 0)
        {
            for (var pageIndex = 0; pageIndex < preview.Pages.Count; pageIndex++)
            {
                var page = preview.Pages[pageIndex];
                // A page number of 0 or below falls back to the page's one-based position in the
                // list.
                var pageNumber = page.PageNumber > 0 ? page.PageNumber : pageIndex + 1;
                // An unknown height assumes a portrait ratio of 0.72. Every later use clamps the
                // ratio to 0.2 through 3.
                var pageRatio = page.Height > 0 ? page.Width / page.Height : 0.72;
                var baseHeight = compactMobilePreview && pageRatio > 1
                    ? 760d
                    : 1120d;
                if (_interfaceLeft is not null)
                {
                    // In this layout the page width is capped at 840 or at the surface width minus
                    // 52, whichever is smaller, with a floor of 200. The height follows from that
                    // width. For example, a 640-wide surface with ratio 0.75 gives 588/0.75 = 784.
                    baseHeight = Math.Min(
                        840d,
                        PreviewSurface.Width > 0
                            ? Math.Max(200d, PreviewSurface.Width - 52d)
                            : 840d) / Math.Clamp(pageRatio, 0.2, 3d);
                }
                else if (_tabletHome is not null
                         && compactMobilePreview
                         && PreviewSurface.Width > 0)
                {
                    // On wide tablets the preview can occupy the space protected
                    // for the tools in portrait orientation. Compute from the
                    // actual page aspect ratio so landscape PDFs are not clipped.
                    baseHeight = Math.Max(200d, PreviewSurface.Width - 44d)
                                / Math.Clamp(pageRatio, 0.2, 3d);
                }
                // Zoom scales the height, and the width follows from it, so the aspect ratio is
                // kept.
                var pageHeight = baseHeight * _previewZoom;
                var pageWidth = pageHeight * Math.Clamp(pageRatio, 0.2, 3d);
                var image = new Image
                {
                    Source = page.ImageBytes.Length > 0 ? ImageSource.FromStream(() => new MemoryStream(page.ImageBytes)) : null,
                    Aspect = Aspect.Fill,
                    BackgroundColor = Colors.White,
                    InputTransparent = true,
                    ZIndex = 0
                };
                var pageLayer = new AbsoluteLayout
                {
                    BackgroundColor = Colors.White,
                    WidthRequest = pageWidth,
                    HeightRequest = pageHeight,
                    HorizontalOptions = LayoutOptions.Center
                };
                AttachFieldPageInput(pageLayer, pageNumber);
                pageLayer.SizeChanged += (_, _) => UpdateAdvancedPreviewScale(pageNumber);
                AbsoluteLayout.SetLayoutBounds(image, new Rect(0, 0, 1, 1));
                AbsoluteLayout.SetLayoutFlags(image, AbsoluteLayoutFlags.All);
                pageLayer.Children.Add(image);
                // Loading labels are kept only for progressively paged previews. Each label is
                // visible until its page has image bytes.
                if (pagingSession is not null)
                {
                    // Keep loading inside page-sized native layers.
                    var pageLoading = new Label
                    {
                        Text = Texts.LoadingPreview,
                        FontSize = 13,
                        TextColor = Color.FromArgb("#667085"),
                        HorizontalTextAlignment = TextAlignment.Center,
                        VerticalTextAlignment = TextAlignment.Center,
                        InputTransparent = true,
                        IsVisible = page.ImageBytes.Length == 0,
                        ZIndex = 1
                    };
                    AbsoluteLayout.SetLayoutBounds(pageLoading, new Rect(0, 0, 1, 1));
                    AbsoluteLayout.SetLayoutFlags(pageLoading, AbsoluteLayoutFlags.All);
                    pageLayer.Children.Add(pageLoading);
                    // The label and image are registered under the page number so the pager can
                    // update them later.
                    _previewPageStatus[pageNumber] = pageLoading;
                }
                // The grid is added before the guides; their ZIndex values of 10 and 20 keep the
                // guides on top.
                DrawPlacementGrid(pageLayer);
                DrawRulerGuides(pageLayer);
                _pageLayers[pageNumber] = pageLayer;
                RegisterAdvancedPreview(pageNumber, page, pageLayer, image.Source);
                if (pagingSession is not null)
                {
                    _previewPageImages[pageNumber] = image;
                }
                stack.Children.Add(new Border
                {
                    Padding = 0,
                    Margin = new Thickness(0, compactMobilePreview ? 0 : 6, 0, compactMobilePreview ? 8 : 14),
                    BackgroundColor = Colors.White,
                    Stroke = Color.FromArgb("#B8C2D0"),
                    StrokeShape = new RoundRectangle { CornerRadius = 3 },
                    HorizontalOptions = LayoutOptions.Center,
                    WidthRequest = pageWidth,
                    HeightRequest = pageHeight,
                    Content = pageLayer
                });
            }
        }
        else
        {
            foreach (var line in preview.HasContent && preview.Lines.Count > 0
                         ? preview.Lines
                         : [Texts.PreviewUnavailable, Texts.PreviewOpenExternally])
            {
                stack.Children.Add(new Label { Text = line, FontSize = 13, TextColor = Color.FromArgb("#344054"), LineBreakMode = LineBreakMode.WordWrap });
            }
        }

        var scrollView = new ScrollView
        {
            Orientation = ScrollOrientation.Both,
            VerticalScrollBarVisibility = ScrollBarVisibility.Always,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Always,
            Content = stack,
            Padding = _interfaceLeft is not null
                ? new Thickness(20, 12, 20, 20)
                : new Thickness(compactMobilePreview ? 4 : 8),
            BackgroundColor = Color.FromArgb(_interfaceLeft is not null ? "#959BA3" : "#B8C4D2")
        };
        _previewScrollView = scrollView;
        AttachPreviewWheel(scrollView);
        scrollView.AutomationId = "DocumentPreviewScroll";
        scrollView.Scrolled += (_, _) => QueuePreviewPageWindow(scrollView);
        // Positioning is reapplied on every resize because the final sizes of the stack and the
        // scroll view are known only after layout.
        stack.SizeChanged += (_, _) => PositionPreview(scrollView, scrollX, scrollY);
        scrollView.SizeChanged += (_, _) => PositionPreview(scrollView, scrollX, scrollY);
        // The one-time restore handler removes itself once either element has a size, provided the
        // same document is still selected.
        if (scrollX > 0 || scrollY > 0)
        {
            var documentId = _selectedDocument?.Id;
            EventHandler? restore = null;
            restore = (_, _) =>
            {
                if (_selectedDocument?.Id != documentId
                    || (stack.Width <= 0 && scrollView.Width <= 0))
                {
                    return;
                }

                stack.SizeChanged -= restore;
                scrollView.SizeChanged -= restore;
                PositionPreview(scrollView, scrollX, scrollY);
            };
            stack.SizeChanged += restore;
            scrollView.SizeChanged += restore;
        }
        // Allow taps on the placeholder document to select the surface.
        if (preview.Pages.Count == 0)
        {
            scrollView.GestureRecognizers.Add(CreatePreviewTapRecognizer());
        }
        var frame = new Border
        {
            Padding = 0,
            Stroke = Color.FromArgb("#8E9CAF"),
            StrokeShape = new RoundRectangle { CornerRadius = 6 },
            BackgroundColor = Color.FromArgb("#B8C4D2"),
            Content = scrollView
        };
        if (preview.Pages.Count == 0)
        {
            frame.GestureRecognizers.Add(CreatePreviewTapRecognizer());
        }
        AbsoluteLayout.SetLayoutBounds(frame, compactMobilePreview
            ? new Rect(0, 0, 1, 1)
            : new Rect(0.010, 0.015, 0.980, 0.965));
        AbsoluteLayout.SetLayoutFlags(frame, AbsoluteLayoutFlags.All);
        PreviewSurface.Children.Add(frame);
        QueuePreviewPageWindow(scrollView);
        UpdateAreaPageSummary();
    }

    private void DrawPlacementGrid(AbsoluteLayout pageLayer)
    {
        if (!_appSettings.PlacementGridEnabled)
        {
            return;
        }
        // Draw a stable 10 by 10 grid inside the page content.
        var line = Color.FromArgb("#332563EB");
        // Steps 1 to 9 give the nine inner lines in each direction. The page border itself is
        // never drawn.
        for (var step = 1; step < 10; step++)
        {
            var x = step / 10d;
            var vertical = new BoxView { BackgroundColor = line, InputTransparent = true, ZIndex = 10 };
            // The width and height of 1 here are absolute, so each line is one unit thick, while
            // position and length are proportional.
            AbsoluteLayout.SetLayoutBounds(vertical, new Rect(x, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(vertical,
                                          AbsoluteLayoutFlags.PositionProportional | AbsoluteLayoutFlags.HeightProportional);
            pageLayer.Children.Add(vertical);

            var y = step / 10d;
            var horizontal = new BoxView { BackgroundColor = line, InputTransparent = true, ZIndex = 10 };
            AbsoluteLayout.SetLayoutBounds(horizontal, new Rect(0, y, 1, 1));
            AbsoluteLayout.SetLayoutFlags(horizontal,
                                          AbsoluteLayoutFlags.PositionProportional | AbsoluteLayoutFlags.WidthProportional);
            pageLayer.Children.Add(horizontal);
        }
    }

    private void DrawRulerGuides(AbsoluteLayout pageLayer)
    {
        // Guides are never drawn on Android.
        if (!_editorGuidesEnabled || DeviceInfo.Platform == DevicePlatform.Android)
        {
            return;
        }

        var line = Color.FromArgb("#55344054");
        var label = Color.FromArgb("#E6344054");
        // Steps 0 to 10 include both edges, giving eleven lines each way, so 0% and 100% are
        // marked.
        for (var step = 0; step <= 10; step++)
        {
            // Guides use page percentages instead of fixed pixel sizes.
            var ratio = step / 10d;
            var vertical = new BoxView { BackgroundColor = line, InputTransparent = true, ZIndex = 20 };
            AbsoluteLayout.SetLayoutBounds(vertical, new Rect(ratio, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(vertical,
                                          AbsoluteLayoutFlags.PositionProportional | AbsoluteLayoutFlags.HeightProportional);
            pageLayer.Children.Add(vertical);

            var horizontal = new BoxView { BackgroundColor = line, InputTransparent = true, ZIndex = 20 };
            AbsoluteLayout.SetLayoutBounds(horizontal, new Rect(0, ratio, 1, 1));
            AbsoluteLayout.SetLayoutFlags(horizontal,
                                          AbsoluteLayoutFlags.PositionProportional | AbsoluteLayoutFlags.WidthProportional);
            pageLayer.Children.Add(horizontal);

            // Only 0%, 50% and 100% get labels, each a fixed 42 by 18 box placed proportionally
            // along its axis.
            if (step is 0 or 5 or 10)
            {
                var xValue = new Label
                {
                    Text = $"{step * 10}%",
                    FontSize = 10,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = label,
                    BackgroundColor = Color.FromArgb("#CCFFFFFF"),
                    Padding = new Thickness(3, 1),
                    InputTransparent = true,
                    ZIndex = 25
                };
                AbsoluteLayout.SetLayoutBounds(xValue, new Rect(ratio, 0, 42, 18));
                AbsoluteLayout.SetLayoutFlags(xValue, AbsoluteLayoutFlags.PositionProportional);
                pageLayer.Children.Add(xValue);

                var yValue = new Label
                {
                    Text = $"{step * 10}%",
                    FontSize = 10,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = label,
                    BackgroundColor = Color.FromArgb("#CCFFFFFF"),
                    Padding = new Thickness(3, 1),
                    InputTransparent = true,
                    ZIndex = 25
                };
                AbsoluteLayout.SetLayoutBounds(yValue, new Rect(0, ratio, 42, 18));
                AbsoluteLayout.SetLayoutFlags(yValue, AbsoluteLayoutFlags.PositionProportional);
                pageLayer.Children.Add(yValue);
            }
        }
    }
}
