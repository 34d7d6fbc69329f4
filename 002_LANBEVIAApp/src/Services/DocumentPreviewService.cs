/*
 * Builds previews of PDF, first-sheet .xlsx and Word files and keeps them in a bounded in-memory
 * cache keyed by file path, size and write time. Word files are turned into a PDF by the office
 * preparation service and then read the same way as any PDF. PDFs become PNG page images with
 * normalized word boxes, and workbooks become short text lines. For large PDFs, a paged session
 * first caches page sizes and text without images, then renders chosen page ranges on demand and
 * caches each page separately. All rendering goes one at a time through a shared gate, and a
 * generation counter lets ClearCache discard results that were still rendering when the cache was
 * cleared.
 */
using System.Collections.Concurrent;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Rendering.Skia;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;
using SkiaSharp;
using Cell = DocumentFormat.OpenXml.Spreadsheet.Cell;

namespace LANBEVIA.App.Services;

public sealed class DocumentPreviewService
{
    /// <summary>
    /// Limits applied by NormalizeLines: at most 34 lines, and any line longer than 160 characters
    /// is cut to 160 followed by "...".
    /// </summary>
    private const int MaxLines = 34;
    private const int MaxLineLength = 160;
    /// <summary>
    /// Entry count that CachePreview evicts down to after each insert, applied together with the
    /// byte budget.
    /// </summary>
    private const int MaxCachedPreviews = 16;
    /// <summary>
    /// Budget compared against the sum of CachedPreview.EstimatedBytes, which is an estimate rather
    /// than a measured size.
    /// </summary>
    private readonly long _maxCachedBytes;
    /// <summary>
    /// Read before each render and compared in CachePreview, so a result rendered while ClearCache
    /// ran is dropped instead of being cached.
    /// </summary>
    private long _cacheGeneration;
    private readonly OfficeDocumentPreparationService _officeDocuments;
    private readonly ConcurrentDictionary<string, CachedPreview> _cache = new();
    /// <summary>
    /// Serializes every rasterizing or parsing step across the plain, paged and Word paths.
    /// </summary>
    private readonly SemaphoreSlim _renderGate = new(1, 1);
    /// <summary>
    /// Makes the generation check, insert and eviction in CachePreview atomic with respect to
    /// ClearCache; cache reads do not take it.
    /// </summary>
    private readonly object _cacheLock = new();
    /// <summary>
    /// Lets only one Word preview run at a time, held across both preparation and rendering.
    /// </summary>
    private readonly SemaphoreSlim _wordPreviewGate = new(1, 1);

    public DocumentPreviewService(
        long maxCachedBytes = 32L * 1024L * 1024L,
        OfficeDocumentPreparationService? officeDocuments = null)
    {
        // A zero or negative budget is rejected; the default is 32 MiB, or 33,554,432 bytes.
        if (maxCachedBytes <= 0)
            throw new ArgumentOutOfRangeException(nameof(maxCachedBytes));

        _maxCachedBytes = maxCachedBytes;
        _officeDocuments = officeDocuments ?? new OfficeDocumentPreparationService();
    }

    /// <summary>
    /// Passes no page limit, so PDFs render every page.
    /// </summary>
    public Task<DocumentPreview> CreatePreviewAsync(
        string path,
        CancellationToken cancellationToken = default) =>
        CreatePreviewAsync(
            path,
            maxPdfPages: null,
            cancellationToken: cancellationToken);

    public async Task<DocumentPreview> CreatePreviewAsync(
        string path,
        int? maxPdfPages,
        CancellationToken cancellationToken = default)
    {
        // Word files branch off before any lock is taken, because CreateWordPreviewAsync acquires
        // its own gates in a different order.
        if (OfficeDocumentPreparationService
            .IsWordDocument(path))
        {
            return await CreateWordPreviewAsync(
                path,
                maxPdfPages,
                cancellationToken);
        }

        // Disposed only when the method returns, so the lookup and the render both happen while it
        // is held.
        await using var _ = await DocumentAssetTransaction
            .AcquireForPathAsync(path, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();

        // Captured before rendering so that a ClearCache during the render makes CachePreview
        // discard this result.
        var generation = Volatile.Read(ref _cacheGeneration);
        // The key carries file length and write time, so an edited file misses the old entry.
        var cacheKey = CreateCacheKey(path, maxPdfPages);

        // The fast path skips the render gate entirely.
        if (_cache.TryGetValue(cacheKey, out var cached))
        {
            cached.LastAccessedUtc = DateTimeOffset.UtcNow;

            cancellationToken.ThrowIfCancellationRequested();
            return cached.Preview;
        }

        await _renderGate.WaitAsync(cancellationToken);

        try
        {
            // Checked again after waiting, since a caller that held the gate may have cached the
            // same key in the meantime.
            if (_cache.TryGetValue(cacheKey, out cached))
            {
                cached.LastAccessedUtc = DateTimeOffset.UtcNow;

                cancellationToken.ThrowIfCancellationRequested();
                return cached.Preview;
            }

            // Parsing and rasterizing are blocking, so they run on the thread pool while the gate
            // is held.
            var preview = await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();

                var extension = Path.GetExtension(path).ToLowerInvariant();
                // Any other extension yields an empty preview whose description is the bare
                // upper-cased extension, such as "TXT" for ".txt", with no content flag; it is
                // cached like any other result.
                DocumentPreview result = extension switch
                {
                    ".pdf" => ReadPdf(path, maxPdfPages, cancellationToken),
                    ".xlsx" => ReadExcel(path, cancellationToken),
                    _ => new DocumentPreview(
                        Path.GetFileName(path),
                        extension.TrimStart('.').ToUpperInvariant(),
                        [],
                        [],
                        false)
                };

                cancellationToken.ThrowIfCancellationRequested();
                CachePreview(cacheKey, result, generation);

                return result;
            }, cancellationToken);

            return preview;
        }
        finally
        {
            _renderGate.Release();
        }
    }

    public int CachedPreviewCount => _cache.Count;

    /// <summary>
    /// Recomputed by walking every entry on each call; CachePreview calls it once per eviction
    /// step.
    /// </summary>
    public long CachedEstimatedBytes =>
        _cache.Values.Sum(static item => item.EstimatedBytes);

    /// <summary>
    /// Skips blank or missing paths and case-insensitive duplicates. Concurrency is clamped to
    /// 1..4, so 0 becomes 1 and 10 becomes 4. The real rendering still passes one at a time through
    /// _renderGate.
    /// </summary>
    public async Task WarmCacheAsync(
        IEnumerable<string> paths,
        int? maxPdfPages = 1,
        int maxConcurrency = 2,
        CancellationToken cancellationToken = default)
    {
        using var gate = new SemaphoreSlim(
            Math.Clamp(maxConcurrency, 1, 4));

        await Task.WhenAll(paths
            .Where(static path =>
                !string.IsNullOrWhiteSpace(path) &&
                File.Exists(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(async path =>
            {
                // The local gate bounds how many previews are in flight; it is released in finally
                // even when the preview fails.
                await gate.WaitAsync(cancellationToken);

                try
                {
                    await CreatePreviewAsync(
                        path,
                        maxPdfPages,
                        cancellationToken);
                }
                catch when (!cancellationToken.IsCancellationRequested)
                {
                    // Prefetch is opportunistic; selected preview reports real failures.
                }
                finally
                {
                    gate.Release();
                }
            }));
    }

    /// <summary>
    /// Bumping the generation under the same lock as CachePreview ensures renders that started
    /// earlier cannot repopulate the cleared cache.
    /// </summary>
    public void ClearCache()
    {
        lock (_cacheLock)
        {
            Interlocked.Increment(ref _cacheGeneration);
            _cache.Clear();
        }
    }

    /// <summary>
    /// Inserts or replaces the entry, then removes entries oldest-accessed first until there are at
    /// most 16 and the estimate fits the budget. The new entry has the newest timestamp but can
    /// still be removed if it alone exceeds the budget. OrderBy buffers a snapshot, so removing
    /// inside the loop is allowed.
    /// </summary>
    private void CachePreview(
        string cacheKey,
        DocumentPreview preview,
        long generation)
    {
        lock (_cacheLock)
        {
            // A stale generation means ClearCache ran after this render began.
            if (generation != _cacheGeneration)
                return;

            _cache[cacheKey] = new CachedPreview(preview);

            foreach (var pair in _cache
                .OrderBy(static pair => pair.Value.LastAccessedUtc))
            {
                if (_cache.Count <= MaxCachedPreviews &&
                    CachedEstimatedBytes <= _maxCachedBytes)
                    break;

                _cache.TryRemove(pair.Key, out _);
            }
        }
    }

    /// <summary>
    /// Produces "fullpath|length|ticks|pages:N", with "all" for no limit. When FileInfo fails, for
    /// instance because a missing file has no Length, it falls back to the raw path with no size or
    /// time, so edits are not detected.
    /// </summary>
    private static string CreateCacheKey(string path, int? maxPdfPages)
    {
        try
        {
            var info = new FileInfo(path);

            return
                $"{info.FullName}|{info.Length}|{info.LastWriteTimeUtc.Ticks}|pages:{maxPdfPages?.ToString() ?? "all"}";
        }
        catch
        {
            return $"{path}|pages:{maxPdfPages?.ToString() ?? "all"}";
        }
    }

    /// <summary>
    /// Renders the first pagesToRead pages to PNG and records each page's pixel size, point size
    /// and word boxes. The bounded-raster mode, used for Word output, asks PreviewPagingPolicy for
    /// a scale based on the page count; otherwise the scale is a fixed 1.15.
    /// </summary>
    private static DocumentPreview ReadPdf(
        string path,
        int? maxPdfPages,
        CancellationToken cancellationToken,
        bool boundedRaster = false)
    {
        using var document = PdfDocument.Open(
            path,
            SkiaRenderingParsingOptions.Instance);

        var totalPages = document.NumberOfPages;
        // A null limit means every page. A limit of 0 or less becomes 1, and 50 on a 10-page file
        // becomes 10.
        var pagesToRead = Math.Clamp(
            maxPdfPages ?? totalPages,
            1,
            totalPages);
        // Registered before any page is rendered to PNG below.
        document.AddSkiaPageFactory();

        var pages = new List<DocumentPreviewPage>(pagesToRead);

        for (var index = 1; index <= pagesToRead; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var pdfPage = document.GetPage(index);
            var renderScale = boundedRaster
                ? PreviewPagingPolicy.RasterScale(
                    pdfPage.Width,
                    pdfPage.Height,
                    pagesToRead)
                : 1.15f;
            using var rendered = UglyToad.PdfPig.Rendering.Skia
                .PdfPigExtensions.GetPageAsPng(
                document,
                index,
                renderScale,
                82);
            var bytes = rendered.ToArray();
            using var bitmap = SkiaSharp.SKBitmap.Decode(bytes);
            // Falls back to the page size in points when the PNG cannot be decoded.
            var renderedWidth = bitmap?.Width > 0
                ? bitmap.Width
                : document.GetPage(index).Width;
            var renderedHeight = bitmap?.Height > 0
                ? bitmap.Height
                : document.GetPage(index).Height;
            // Up to 5000 words per page become boxes in 0..1 page fractions with a top-left
            // origin. PDF y grows upward, so Y is 1 minus top over height. On a 612x792 page, a
            // word spanning x 72..144 with top 692 gives X and Width of about 0.118 and Y of about
            // 0.126.
            var textRegions = pdfPage.GetWords()
                .Take(5000)
                .Select(word =>
                {
                    var box = word.BoundingBox;
                    // All four corners are used so that a rotated word still gets an axis-aligned
                    // box enclosing it.
                    var points = new[]
                    {
                            box.TopLeft,
                            box.TopRight,
                            box.BottomLeft,
                            box.BottomRight
                        };
                    var left = points.Min(point => point.X);
                    var right = points.Max(point => point.X);
                    var bottom = points.Min(point => point.Y);
                    var top = points.Max(point => point.Y);

                    return new EditorRect(
                            X: left / pdfPage.Width,
                            Y: 1d - top / pdfPage.Height,
                            Width: (right - left) / pdfPage.Width,
                            Height: (top - bottom) / pdfPage.Height);
                })
                .ToArray();

            pages.Add(new DocumentPreviewPage(
                bytes,
                renderedWidth,
                renderedHeight,
                pdfPage.Width,
                pdfPage.Height,
                textRegions));
        }

        // A partial render is described, for example, as "PDF - showing 3 of 10 pages".
        return new DocumentPreview(
            Path.GetFileName(path),
            pagesToRead == totalPages
                ? $"PDF - {totalPages} page(s)"
                : $"PDF - showing {pagesToRead} of {totalPages} pages",
            [],
            pages,
            pages.Count > 0,
            PageCount: totalPages,
            RenderedPageCount: pagesToRead);
    }

    /// <summary>
    /// Reads only the first sheet in workbook order: the first 18 rows, then the first 8 cell
    /// elements of each row. Blank values are dropped, the rest are joined with " | ", and rows
    /// that end up empty are omitted.
    /// </summary>
    private static DocumentPreview ReadExcel(
        string path,
        CancellationToken cancellationToken)
    {
        using var document = SpreadsheetDocument.Open(path, false);
        cancellationToken.ThrowIfCancellationRequested();
        var workbookPart = document.WorkbookPart;
        var sheet = workbookPart?.Workbook?.Sheets?.Elements<Sheet>().FirstOrDefault();

        // A workbook with no workbook part or no sheet id gives an empty preview instead of an
        // error.
        if (workbookPart is null || sheet?.Id?.Value is null)
        {
            return new DocumentPreview(Path.GetFileName(path), "Excel workbook", [], [], false);
        }

        var worksheetPart = (WorksheetPart)workbookPart.GetPartById(sheet.Id.Value);
        var rows = worksheetPart.Worksheet?.Descendants<Row>().Take(18) ?? [];
        var lines = rows
            .Select(row => string.Join(
                " | ",
                row.Elements<Cell>().Take(8)
                    .Select(cell => ReadCellText(workbookPart, cell))
                    .Where(static value => !string.IsNullOrWhiteSpace(value))))
            .Where(static row => !string.IsNullOrWhiteSpace(row))
            .ToArray();

        return new DocumentPreview(
            Path.GetFileName(path),
            $"Excel workbook - {sheet.Name}",
            NormalizeLines(lines),
            [],
            lines.Length > 0);
    }

    /// <summary>
    /// Inline strings return their text, and shared strings are looked up by index in the shared
    /// string table. Every other cell returns its raw stored value, so numbers and dates appear
    /// without number formatting.
    /// </summary>
    private static string ReadCellText(
        WorkbookPart workbookPart,
        Cell cell)
    {
        if (cell.DataType?.Value == CellValues.InlineString)
            return cell.InlineString?.InnerText ?? "";

        var value = cell.CellValue?.InnerText;
        if (string.IsNullOrWhiteSpace(value))
            return "";

        if (cell.DataType?.Value == CellValues.SharedString)
        {
            // An index past the end of the table gives "" via ElementAtOrDefault; a value that is
            // not an integer makes int.Parse throw.
            return workbookPart.SharedStringTablePart?
                .SharedStringTable?
                .Elements<SharedStringItem>()
                .ElementAtOrDefault(int.Parse(value))?
                .InnerText ?? "";
        }

        return value;
    }

    /// <summary>
    /// Splits on CR and LF, trims each piece, drops empty pieces and applies the length and count
    /// limits.
    /// </summary>
    private static IReadOnlyList<string> NormalizeLines(
        IEnumerable<string> lines) =>
        lines
            .SelectMany(static line => line.Split(
                ['\r', '\n'],
                StringSplitOptions.RemoveEmptyEntries))
            .Select(static line => line.Trim())
            .Where(static line => line.Length > 0)
            .Select(static line => line.Length <= MaxLineLength
                ? line
                : line[..MaxLineLength] + "...")
            .Take(MaxLines)
            .ToArray();

    /// <summary>
    /// Replaces control characters other than CR, LF and tab with spaces before the same line
    /// limits are applied.
    /// </summary>
    private static IReadOnlyList<string> NormalizeLines(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return [];

        var cleaned = new System.Text.StringBuilder(text.Length);

        foreach (var ch in text)
            cleaned.Append(
                char.IsControl(ch) &&
                ch is not '\r' and not '\n' and not '\t'
                    ? ' '
                    : ch);

        return NormalizeLines(
            cleaned
                .ToString()
                .Split(
                    ['\r', '\n'],
                    StringSplitOptions.RemoveEmptyEntries));
    }
    /// <summary>
    /// Builds a session from a metadata-only preview: sizes and text regions for every page, with
    /// no image bytes and a rendered count of 0. It is cached under the file identity plus
    /// "|metadata". Planned pixel size is the point size times 1.15 rounded up, so 612x792 becomes
    /// 704x911.
    /// </summary>
    public async Task<PdfPreviewSession> OpenPagedPreviewAsync(
        string path,
        CancellationToken cancellationToken = default)
    {
        await using var _ = await DocumentAssetTransaction
            .AcquireForPathAsync(path, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        var identity = CreateCacheKey(path, null);
        var key = identity + "|metadata";
        var generation = Volatile.Read(ref _cacheGeneration);
        await _renderGate.WaitAsync(cancellationToken);
        try
        {
            // Rechecked after waiting on the gate, since the file may have changed while this call
            // was queued.
            EnsureFileIdentity(path, identity);
            if (_cache.TryGetValue(key, out var cached))
            {
                cached.LastAccessedUtc = DateTimeOffset.UtcNow;
                cancellationToken.ThrowIfCancellationRequested();
                return new PdfPreviewSession(
                    this,
                    path,
                    identity,
                    cached.Preview);
            }
            var preview = await Task.Run(() =>
            {
                using var document = PdfDocument.Open(
                    path,
                    SkiaRenderingParsingOptions.Instance);
                var pages = new List<DocumentPreviewPage>(
                    document.NumberOfPages);
                for (var page = 1;
                    page <= document.NumberOfPages;
                    page++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var pdfPage = document.GetPage(page);
                    var renderWidth =
                        Math.Ceiling(pdfPage.Width * 1.15);
                    var renderHeight =
                        Math.Ceiling(pdfPage.Height * 1.15);
                    pages.Add(new DocumentPreviewPage(
                        [],
                        renderWidth,
                        renderHeight,
                        pdfPage.Width,
                        pdfPage.Height,
                        ReadTextRegions(pdfPage),
                        page));
                }
                cancellationToken.ThrowIfCancellationRequested();
                // Checked again after reading, so text and sizes taken from a file that changed
                // mid-read are never cached.
                EnsureFileIdentity(path, identity);
                var result = new DocumentPreview(
                    Path.GetFileName(path),
                    $"PDF - {document.NumberOfPages} page(s)",
                    [],
                    pages,
                    pages.Count > 0,
                    document.NumberOfPages,
                    0);
                CachePreview(key, result, generation);
                return result;
            }, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            return new PdfPreviewSession(
                this,
                path,
                identity,
                preview);
        }
        finally
        {
            _renderGate.Release();
        }
    }
    /// <summary>
    /// Renders the 1-based inclusive range firstPage..lastPage of a session and reuses each
    /// metadata page, replacing only the image and pixel size. The pixel budget comes from the
    /// range length, so the same page requested within ranges of different lengths is cached under
    /// different keys.
    /// </summary>
    internal async Task<IReadOnlyList<DocumentPreviewPage>>
        RenderPagedPreviewAsync(
            PdfPreviewSession session,
            int firstPage,
            int lastPage,
            CancellationToken cancellationToken)
    {
        await using var _ = await DocumentAssetTransaction
            .AcquireForPathAsync(session.Path, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        // Pages beyond the session's page count are rejected, so a session built before a file
        // grew cannot ask for new pages.
        if (firstPage < 1 || lastPage < firstPage ||
            lastPage > session.Preview.Pages.Count)
            throw new ArgumentOutOfRangeException(nameof(firstPage));
        var generation = Volatile.Read(ref _cacheGeneration);
        var pixelBudget = PreviewPagingPolicy.RasterPixelBudget(
            lastPage - firstPage + 1);
        await _renderGate.WaitAsync(cancellationToken);
        try
        {
            return await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                EnsureFileIdentity(session.Path,
                    session.FileIdentity);
                var rendered = new List<DocumentPreviewPage>();
                var toCache = new List<(string Key, DocumentPreviewPage Page)>();
                PdfDocument? document = null;
                try
                {
                    for (var page = firstPage; page <= lastPage; page++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var cacheKey =
                            $"{session.FileIdentity}|page:{page}|pixels:{pixelBudget}";
                        if (_cache.TryGetValue(cacheKey, out var cached))
                        {
                            cached.LastAccessedUtc = DateTimeOffset.UtcNow;
                            // Cached pages are stored wrapped in a one-page DocumentPreview, hence
                            // Pages[0].
                            rendered.Add(cached.Preview.Pages[0]);
                            continue;
                        }
                        // The PDF is opened only on the first cache miss, so a fully cached range
                        // never touches the file.
                        if (document is null)
                        {
                            document = PdfDocument.Open(
                                session.Path,
                                SkiaRenderingParsingOptions.Instance);
                            document.AddSkiaPageFactory();
                        }
                        var sourcePage =
                            session.Preview.Pages[page - 1];
                        var renderScale = PreviewPagingPolicy.RasterScale(
                            sourcePage.PhysicalWidthPoints,
                            sourcePage.PhysicalHeightPoints,
                            lastPage - firstPage + 1);
                        using var renderedImage =
                            UglyToad.PdfPig.Rendering.Skia.PdfPigExtensions
                                .GetPageAsPng(
                                    document,
                                    page,
                                    renderScale,
                                    82);
                        var bytes = renderedImage.ToArray();
                        using var bitmap = SkiaSharp.SKBitmap.Decode(bytes);
                        var preview =
                            sourcePage with
                            {
                                ImageBytes = bytes,
                                Width = bitmap.Width,
                                Height = bitmap.Height
                            };
                        toCache.Add((cacheKey, preview));
                        rendered.Add(preview);
                    }
                }
                finally { document?.Dispose(); }
                // Rechecked after rendering so pages from a file that changed during the render
                // are not cached.
                EnsureFileIdentity(session.Path,
                    session.FileIdentity);
                // The cancellation check runs before any insert, so a cancelled call caches none
                // of its pages. Holding the lock across the batch keeps ClearCache from landing
                // halfway through. CachePreview takes the same lock again, which Monitor allows.
                lock (_cacheLock)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    foreach (var item in toCache)
                        CachePreview(
                            item.Key,
                            new DocumentPreview(
                                "", "", [],
                                [item.Page], true),
                            generation);
                }
                return rendered;
            }, cancellationToken);
        }
        finally { _renderGate.Release(); }
    }

    /// <summary>
    /// Compares the file's current key with the one captured when the session opened; any change of
    /// path, length or write time throws PdfPreviewFileChangedException.
    /// </summary>
    private static void EnsureFileIdentity(
        string path,
        string identity)
    {
        if (CreateCacheKey(path, null) != identity)
            throw new PdfPreviewFileChangedException();
    }
    /// <summary>
    /// Same word-box normalization as the inline version in ReadPdf.
    /// </summary>
    private static IReadOnlyList<EditorRect> ReadTextRegions(
        UglyToad.PdfPig.Content.Page pdfPage) =>
        pdfPage.GetWords().Take(5000).Select(word =>
        {
            var box = word.BoundingBox;
            var points = new[] { box.TopLeft, box.TopRight, box.BottomLeft,
                box.BottomRight };
            var left = points.Min(point => point.X);
            var right = points.Max(point => point.X);
            var bottom = points.Min(point => point.Y);
            var top = points.Max(point => point.Y);
            return new EditorRect(
                X: left / pdfPage.Width,
                Y: 1d - top / pdfPage.Height,
                Width: (right - left) / pdfPage.Width,
                Height: (top - bottom) / pdfPage.Height);
        }).ToArray();

    private async Task<DocumentPreview> CreateWordPreviewAsync(
        string path,
        int? maxPages,
        CancellationToken token)
    {
        // Held for the whole call, outside the asset transaction and the render gate.
        await _wordPreviewGate.WaitAsync(token);

        try
        {
            long generation;
            string cacheKey;

            // The asset transaction covers only the cache lookup and is released before the slower
            // preparation step.
            await using (await DocumentAssetTransaction
                .AcquireForPathAsync(path, token))
            {
                generation = Volatile.Read(ref _cacheGeneration);
                cacheKey = CreateCacheKey(path, maxPages);

                if (_cache.TryGetValue(cacheKey, out var cached))
                {
                    cached.LastAccessedUtc = DateTimeOffset.UtcNow;
                    token.ThrowIfCancellationRequested();
                    return cached.Preview;
                }
            }

            // Preparation produces a PDF at prepared.PdfPath, which is read like any other PDF.
            var prepared = await _officeDocuments.PrepareAsync(path, token);

            // Disposed after the render below has finished.
            using var preparedDocument = prepared;

            await _renderGate.WaitAsync(token);

            try
            {
                return await Task.Run(() =>
                {
                    token.ThrowIfCancellationRequested();

                    // Defaults to 12 pages with bounded scaling, and the title is set back to the
                    // Word file's name instead of the prepared PDF's.
                    var preview = ReadPdf(
                        prepared.PdfPath,
                        maxPdfPages: maxPages ?? 12,
                        cancellationToken: token,
                        boundedRaster: true) with
                    {
                        Title = Path.GetFileName(path)
                    };

                    token.ThrowIfCancellationRequested();
                    // The key comes from the original Word path, so a change to that file during
                    // preparation or rendering throws instead of caching stale pages.
                    if (CreateCacheKey(path, maxPages) != cacheKey)
                        throw new PdfPreviewFileChangedException();
                    CachePreview(cacheKey, preview, generation);
                    return preview;
                }, token);
            }
            finally
            {
                _renderGate.Release();
            }
        }
        finally
        {
            _wordPreviewGate.Release();
        }
    }

    /// <summary>
    /// Each page is estimated as its PNG size, plus width times height times 4 when an image is
    /// present, plus 128, plus 32 per text region; each line character counts as 2 bytes. A
    /// 1000x1300 page with a 200 KB PNG and 400 words is 204800 + 5200000 + 128 + 12800 =
    /// 5,417,728, so about 6 such pages fit in 32 MiB.
    /// </summary>
    private sealed class CachedPreview
    {
        public CachedPreview(DocumentPreview preview)
        {
            Preview = preview;
            EstimatedBytes =
                preview.Pages.Sum(static page =>
                    page.ImageBytes.Length +
                    (page.ImageBytes.Length == 0
                        ? 0L
                        : (long)Math.Ceiling(page.Width * page.Height * 4)) +
                    128L +
                    ((page.TextRegions?.Count) ?? 0) * 32L) +
                preview.Lines.Sum(static line => line.Length * 2L);
            LastAccessedUtc = DateTimeOffset.UtcNow;
        }

        public DocumentPreview Preview { get; }
        public long EstimatedBytes { get; }
        /// <summary>
        /// Updated on every cache hit without a lock; CachePreview evicts the entries with the
        /// oldest values first.
        /// </summary>
        public DateTimeOffset LastAccessedUtc { get; set; }
    }
}
