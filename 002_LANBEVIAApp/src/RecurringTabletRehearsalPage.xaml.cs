/*
 * Previews, tablet-style, the recurring tasks of one department scheduled for a chosen date, drawn
 * over their document pages. Changing the date rebuilds the task list and clears the preview.
 * Loading a task opens a paged preview session and builds one layout per page, then overlays boxes
 * for the fields still open. It renders a window of up to three pages around the task and scrolls
 * there. Scrolling requests further windows, which one loop renders with the latest request
 * winning, while a generation counter and two cancellation sources discard results from loads
 * overtaken by a new date, task or disappearance.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Microsoft.Maui.Controls.Shapes;
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.App;

public sealed class RecurringTabletRehearsalPage : ContentPage
{
    private readonly LANBEVIADataSet _data;
    private readonly int _departmentId;
    private readonly string _language;
    private readonly DocumentPreviewService _previews;
    private readonly Guid? _preferredDefinitionId;
    private readonly DatePicker _date;
    private readonly Picker _tasks;
    private readonly Label _status;
    private readonly Label _statement;
    private readonly VerticalStackLayout _papers;
    private readonly ScrollView _scroll;
    /// <summary>
    /// Maps page number to its layout, whose first child is always the page image and whose other
    /// children are field borders.
    /// </summary>
    private readonly Dictionary<int, AbsoluteLayout> _pages;
    private PdfPreviewSession? _pdf;
    /// <summary>
    /// Cancels the load in flight; it is cleared only by the load that set it.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;
    private CancellationTokenSource? _scrollCancellation;
    /// <summary>
    /// Latest window asked for by scrolling, or null once it has been taken or discarded.
    /// </summary>
    private PreviewPageWindow? _requestedWindow;
    /// <summary>
    /// Keeps RenderScrolledWindowAsync to one running loop at a time.
    /// </summary>
    private bool _renderingScroll;
    /// <summary>
    /// Set while the code itself changes the pickers, so their change events don't trigger a
    /// reload.
    /// </summary>
    private bool _updatingControls;
    /// <summary>
    /// Bumped whenever work in flight becomes obsolete; awaited results are applied only if it
    /// still matches the value captured before the await.
    /// </summary>
    private long _generation;
    private double _previewWidth;

    public DateOnly SelectedDate { get; private set; }

    /// <summary>
    /// Null until a load finishes, and reset by every date change.
    /// </summary>
    public Guid? SelectedOccurrenceId { get; private set; }

    public IReadOnlyList<RecurringTaskPresentationItem> Tasks { get; private set; }

    public IReadOnlyList<string> Statements { get; }

    /// <summary>
    /// Wraps the live dictionary instead of copying it, so later page rebuilds show through.
    /// </summary>
    public IReadOnlyDictionary<int, AbsoluteLayout> PreviewPages =>
        new ReadOnlyDictionary<int, AbsoluteLayout>(_pages);

    /// <summary>
    /// Shows the rehearsal data as a tablet would: the date and task pickers on top, the status
    /// and the signer statements below them, and the scrolling document pages with the task's
    /// fields. The preferred task definition is preselected for the given date.
    /// </summary>
    public RecurringTabletRehearsalPage(
        LANBEVIADataSet data,
        DateOnly date,
        int departmentId,
        string language,
        DocumentPreviewService previews,
        Guid? preferredDefinitionId = null)
    {
        _data = data;
        _departmentId = departmentId;
        _language = language;
        _previews = previews;
        _preferredDefinitionId = preferredDefinitionId;
        _pages = new Dictionary<int, AbsoluteLayout>();
        Tasks = Array.Empty<RecurringTaskPresentationItem>();
        // Built once from the data and language, so the statements don't change with the date or
        // the task.
        Statements = Array.AsReadOnly(new[]
        {
            DocumentStatementPolicy.SigningText(data, language),
            DocumentStatementPolicy.CheckboxText(data, language)
        });
        // Pages can be built before the scroll view reports its width; they start at this width
        // and follow the real one from the first size change.
        _previewWidth = 600;
        Title = Text("Tablet rehearsal", "Tablet-Probe", "Táblagépes próba");
        BackgroundColor = Color.FromArgb("#F5F7FA");
        _date = new DatePicker { AutomationId = "RehearsalDate", Format = "dd.MM.yyyy", MinimumHeightRequest = 44, TextColor = Color.FromArgb("#101828") };
        _tasks = new Picker { AutomationId = "RehearsalTask", Title = Text("Task", "Aufgabe", "Feladat"), MinimumHeightRequest = 44, TextColor = Color.FromArgb("#101828") };
        _status = new Label { AutomationId = "RehearsalStatus", FontSize = 13, TextColor = Color.FromArgb("#101828"), LineBreakMode = LineBreakMode.WordWrap };
        _statement = new Label { AutomationId = "RehearsalStatement", Text = string.Join("\n\n", Statements), FontSize = 13, TextColor = Color.FromArgb("#475467"), LineBreakMode = LineBreakMode.WordWrap };
        // The 12-unit padding on each side is the 24 units OnScrollSizeChanged leaves as margin.
        _papers = new VerticalStackLayout { Spacing = 12, Padding = new Thickness(12) };
        _scroll = new ScrollView { AutomationId = "RehearsalPreview", Content = _papers };
        var close = new Button { AutomationId = "RehearsalClose", Text = Text("Close", "Schließen", "Bezárás"), MinimumHeightRequest = 44 };
        close.Clicked += OnCloseClicked;
        _date.DateSelected += OnDateSelected;
        _tasks.SelectedIndexChanged += OnTaskSelected;
        _scroll.SizeChanged += OnScrollSizeChanged;
        _scroll.Scrolled += OnPreviewScrolled;
        var controls = new Grid
        {
            ColumnSpacing = 8,
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }
        };
        controls.Add(_date);
        controls.Add(_tasks, 1, 0);
        controls.Add(close, 2, 0);
        var root = new Grid
        {
            Padding = new Thickness(12),
            RowSpacing = 8,
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) }
        };
        root.Add(controls);
        root.Add(_status, 0, 1);
        root.Add(_statement, 0, 2);
        root.Add(_scroll, 0, 3);
        Content = root;
        // Runs while _updatingControls is set, so this only fills and preselects the pickers; the
        // first load waits for OnAppearing.
        UpdateDate(date);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // A page that reappears after a completed load keeps its shown task instead of loading it
        // again.
        if (!SelectedOccurrenceId.HasValue)
        {
            await LoadSelectedTaskFromControlsAsync();
        }
    }

    protected override void OnDisappearing()
    {
        // Any load or scroll render still awaiting sees a changed generation when it resumes and
        // drops its result.
        _generation += 1;
        _loadCancellation?.Cancel();
        _scrollCancellation?.Cancel();
        _requestedWindow = null;
        base.OnDisappearing();
    }

    private void UpdateDate(DateOnly date)
    {
        // The definition of the task on show is carried over, so a new date preselects the same
        // task where it exists.
        RecurringTaskPresentationItem? current = Tasks.FirstOrDefault(
            item => item.OccurrenceId == SelectedOccurrenceId);
        Guid? preferred = current?.DefinitionId ?? _preferredDefinitionId;
        _generation += 1;
        _loadCancellation?.Cancel();
        _scrollCancellation?.Cancel();
        _requestedWindow = null;
        _updatingControls = true;
        try
        {
            SelectedDate = date;
            SelectedOccurrenceId = null;
            Tasks = Array.AsReadOnly(RecurringTaskPresentation.ForDate(_data, date)
                .Where(item => item.WeekKey.DepartmentId == _departmentId)
                .ToArray());
            _date.Date = date.ToDateTime(TimeOnly.MinValue);
            _tasks.ItemsSource = Tasks.Select(item =>
                $"{item.TaskName} · {item.ScheduledDate.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)}")
                .ToArray();
            // Prefers the preferred definition on exactly this date, then that definition on any
            // listed date, then the first item; -1 only when the list is empty.
            int selected = Tasks.ToList().FindIndex(item =>
                item.DefinitionId == preferred && item.ScheduledDate == date);
            if (selected < 0)
            {
                selected = Tasks.ToList().FindIndex(item => item.DefinitionId == preferred);
            }
            _tasks.SelectedIndex = selected >= 0
                ? selected
                : Tasks.Count > 0 ? 0 : -1;
            _status.Text = Tasks.Count == 0
                ? Text("No work scheduled.", "Keine Aufgaben geplant.", "Nincs ütemezett feladat.")
                : "";
            // Dropping the pages and the session means the next load builds fresh layouts instead
            // of reusing ones from the previous date.
            _papers.Children.Clear();
            _pages.Clear();
            _pdf = null;
        }
        finally { _updatingControls = false; }
    }

    private async Task LoadSelectedTaskFromControlsAsync()
    {
        // The picker index is -1 when nothing is selected, and the guard also covers an index left
        // over from a longer list.
        if (_tasks.SelectedIndex < 0 || _tasks.SelectedIndex >= Tasks.Count)
        {
            return;
        }

        Guid occurrenceId = Tasks[_tasks.SelectedIndex].OccurrenceId;
        // Cancellation means a newer action took over, so it is ignored; other failures are shown
        // in the status line.
        try
        {
            await LoadTaskAsync(occurrenceId);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            _status.Text = error.Message;
        }
    }

    public async Task LoadTaskAsync(
        Guid occurrenceId,
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        // The occurrence must be one of the selected date's Tasks; SingleOrDefault also throws if
        // the id appears more than once.
        RecurringTaskPresentationItem item = Tasks.SingleOrDefault(task =>
                task.OccurrenceId == occurrenceId)
            ?? throw new InvalidOperationException(
                "Choose a task scheduled for the selected date.");
        // Starting a load cancels the previous load and any scroll render, and discards a pending
        // scroll window.
        _loadCancellation?.Cancel();
        _scrollCancellation?.Cancel();
        _requestedWindow = null;
        // Linked to the caller's token, so the caller or a later load can cancel this one.
        using var cancellation = CancellationTokenSource
            .CreateLinkedTokenSource(token);
        _loadCancellation = cancellation;
        long generation = ++_generation;
        PdfPreviewSession session;
        try
        {
            session = await _previews.OpenPagedPreviewAsync(
                item.Document.WorkingCopyPath, cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            // Also catches a date change or disappearance that happened during the await.
            if (generation != _generation)
            {
                throw new OperationCanceledException();
            }

            // Pages are rebuilt only for a different file, so switching between tasks on the same
            // document keeps the layouts and images.
            if (_pdf?.FileIdentity != session.FileIdentity)
            {
                BuildPages(session);
            }
            _pdf = session;
            SelectedOccurrenceId = occurrenceId;
            DrawFields(item);
            // The page of the topmost active field on the lowest page number; with no active
            // fields it is page 1.
            int taskPage = item.Document.Areas
                .Where(field => item.ActiveAreaIds.Contains(field.Id))
                .OrderBy(field => field.PageNumber)
                .ThenBy(field => field.Y)
                .Select(field => field.PageNumber)
                .FirstOrDefault(1);
            // One page either side, clamped to the document; for example, task page 1 of 5 gives
            // pages 1–2 and task page 3 gives 2–4.
            var window = new PreviewPageWindow(
                Math.Max(1, taskPage - 1),
                Math.Min(session.Preview.Pages.Count, taskPage + 1));
            IReadOnlyList<DocumentPreviewPage> rendered = await session.GetPagesAsync(
                window.FirstPage, window.LastPage, cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            if (generation != _generation)
            {
                throw new OperationCanceledException();
            }

            ApplyPages(rendered, window);
            // Tasks with required checks report check counts, other tasks report field counts, for
            // example "… · Week 14 · 2/3 checks".
            bool checksOnly = item.RequiredCheckCount > 0;
            _status.Text = item.TaskName + " · " + Text("Week", "KW", "Hét")
                + " " + item.WeekKey.IsoWeek + " · "
                + (checksOnly ? item.CompletedCheckCount : item.CompletedFieldCount) + "/"
                + (checksOnly ? item.RequiredCheckCount : item.RequiredFieldCount) + " "
                + (checksOnly
                    ? Text("checks", "Prüfungen", "ellenőrzés")
                    : Text("fields", "Felder", "mező"));
            // Resyncs the picker when the load came from a direct call, without re-entering
            // OnTaskSelected.
            _updatingControls = true;
            try
            {
                _tasks.SelectedIndex = Tasks.ToList().FindIndex(task =>
                    task.OccurrenceId == occurrenceId);
            }
            finally { _updatingControls = false; }
            // Without a platform handler the scroll view cannot scroll yet, so the load ends
            // without moving it.
            if (_scroll.Handler is not null)
            {
                SignatureArea? first = item.Document.Areas
                    .Where(area => item.ActiveAreaIds.Contains(area.Id)
                                   && area.PageNumber == taskPage)
                    .MinBy(area => area.Y);
                // Field Y is a fraction of page height; for example, a page top at 400, Y 0.25 and
                // height 800 scroll to 600.
                double y = PageBounds().Single(page => page.PageNumber == taskPage).Top;
                await _scroll.ScrollToAsync(0,
                    y + (first?.Y ?? 0) * _pages[taskPage].HeightRequest, false);
            }
        }
        finally
        {
            // A newer load may already have replaced the source, and that one must stay
            // cancellable.
            if (_loadCancellation == cancellation)
            {
                _loadCancellation = null;
            }
        }
    }

    private async void OnCloseClicked(object? sender, EventArgs e) =>
        await Navigation.PopModalAsync();

    private async void OnDateSelected(object? sender, DateChangedEventArgs args)
    {
        if (_updatingControls)
        {
            return;
        }
        // A cleared date falls back to today.
        UpdateDate(DateOnly.FromDateTime(args.NewDate ?? DateTime.Today));
        await LoadSelectedTaskFromControlsAsync();
    }

    private async void OnTaskSelected(object? sender, EventArgs e)
    {
        if (_updatingControls)
        {
            return;
        }
        await LoadSelectedTaskFromControlsAsync();
    }

    /// <summary>
    /// Each page gets a white, clipped layout whose image fills it proportionally and lets touches
    /// pass through; a duplicate page number would make Add throw.
    /// </summary>
    private void BuildPages(PdfPreviewSession pdf)
    {
        _papers.Children.Clear();
        _pages.Clear();
        foreach (DocumentPreviewPage page in pdf.Preview.Pages)
        {
            var layout = new AbsoluteLayout
            {
                BackgroundColor = Colors.White,
                IsClippedToBounds = true
            };
            var image = new Image { Aspect = Aspect.Fill, InputTransparent = true };
            AbsoluteLayout.SetLayoutBounds(image,
                new Microsoft.Maui.Graphics.Rect(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(image, AbsoluteLayoutFlags.All);
            layout.Children.Add(image);
            _pages.Add(page.PageNumber, layout);
            _papers.Children.Add(layout);
        }
        _pdf = pdf;
        // Sizes the new layouts at the width last known, which may still be the starting default.
        SetPreviewWidth(_previewWidth);
    }

    /// <summary>
    /// Resizes every page to the width while keeping its physical aspect ratio, then redraws the
    /// fields, because their pixel boxes depend on page size.
    /// </summary>
    public void SetPreviewWidth(double width)
    {
        if (!double.IsFinite(width) || width <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width));
        }

        // Stored even without a session, so BuildPages can apply it later.
        _previewWidth = width;
        if (_pdf is null)
        {
            return;
        }

        foreach (DocumentPreviewPage page in _pdf.Preview.Pages)
        {
            AbsoluteLayout layout = _pages[page.PageNumber];
            layout.WidthRequest = width;
            // For example, width 576 on a 595 × 842 point page gives a height of about 815.1.
            layout.HeightRequest = width * page.PhysicalHeightPoints
                                   / page.PhysicalWidthPoints;
        }
        if (SelectedOccurrenceId is { } selectedId)
        {
            DrawFields(Tasks.Single(item => item.OccurrenceId == selectedId));
        }
    }

    private void DrawFields(RecurringTaskPresentationItem item)
    {
        // Required fields of every occurrence in the same week that are no longer pending count as
        // complete and get no box.
        HashSet<Guid> complete = _data.RecurringTaskOccurrences
            .Where(occurrence => occurrence.WeekKey == item.WeekKey)
            .SelectMany(occurrence => occurrence.RequiredAreaIds
                .Except(RecurringSubmissionPolicy.PendingFieldIds(
                    occurrence, item.Document, _data.RecurringTaskSubmissions,
                    _data.RecurringSubmissionDecisions)))
            .ToHashSet();
        // Only Border children are removed, so each page's image stays in place.
        foreach (AbsoluteLayout page in _pages.Values)
        {
            foreach (Border existing in page.Children.OfType<Border>().ToArray())
            {
                page.Children.Remove(existing);
            }
        }
        // Every other field of the document is drawn; fields of this task are bold and opaque, the
        // rest faint.
        foreach (SignatureArea field in item.Document.Areas.Where(
                     area => !complete.Contains(area.Id)))
        {
            // Fields on a page number that has no layout are skipped.
            if (!_pages.TryGetValue(field.PageNumber, out AbsoluteLayout? page))
            {
                continue;
            }
            bool active = item.ActiveAreaIds.Contains(field.Id);
            var border = new Border
            {
                AutomationId = "RehearsalField" + field.Id.ToString("N"),
                InputTransparent = true,
                StrokeThickness = active ? 2 : 1,
                Opacity = active ? 1 : 0.35,
                Stroke = (Brush)Color.FromArgb("#175CD3"),
                BackgroundColor = Color.FromArgb("#1C175CD3"),
                Content = new Label
                {
                    Text = FieldName(field.Kind), FontSize = 12,
                    TextColor = Color.FromArgb("#175CD3"),
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                    LineBreakMode = LineBreakMode.TailTruncation,
                    InputTransparent = true
                }
            };
            (double X, double Y, double Width, double Height) region =
                FieldPlacementGeometry.ToPixels(
                    field, page.WidthRequest, page.HeightRequest);
            // Absolute pixel bounds from the page's requested size, unlike the proportional image
            // bounds.
            AbsoluteLayout.SetLayoutBounds(border,
                new Microsoft.Maui.Graphics.Rect(
                    region.X, region.Y, region.Width, region.Height));
            AbsoluteLayout.SetLayoutFlags(border, AbsoluteLayoutFlags.None);
            page.Children.Add(border);
        }
    }

    /// <summary>
    /// Tops accumulate in _pages enumeration order from the stack padding; for example, two
    /// 800-unit pages start at 12 and 824.
    /// </summary>
    private IReadOnlyList<PreviewPageBounds> PageBounds()
    {
        double top = _papers.Padding.Top;
        return _pages.Select(pair =>
        {
            var bounds = new PreviewPageBounds(pair.Key, top, pair.Value.HeightRequest);
            top += pair.Value.HeightRequest + _papers.Spacing;
            return bounds;
        }).ToArray();
    }

    private void ApplyPages(
        IReadOnlyList<DocumentPreviewPage> rendered,
        PreviewPageWindow window)
    {
        // Only pages inside the window keep an image; window pages missing from the result keep
        // whatever they showed before.
        foreach ((int number, AbsoluteLayout layout) in _pages)
        {
            if (!window.Contains(number))
            {
                ((Image)layout.Children[0]).Source = null;
            }
        }
        foreach (DocumentPreviewPage page in rendered)
        {
            ((Image)_pages[page.PageNumber].Children[0]).Source =
                ImageSource.FromStream(() => new MemoryStream(page.ImageBytes, false));
        }
    }

    /// <summary>
    /// Loops while a window is pending, so scroll events that arrive during a render collapse into
    /// one further render of the latest window.
    /// </summary>
    private async Task RenderScrolledWindowAsync()
    {
        // A second call returns at once; the running loop picks up the new request.
        if (_renderingScroll || _pdf is null)
        {
            return;
        }

        _renderingScroll = true;
        try
        {
            while (_requestedWindow is { } window && _pdf is { } pdf)
            {
                _requestedWindow = null;
                long generation = _generation;
                using var cancellation = new CancellationTokenSource();
                // Exposed so a new load or date change can cancel this render.
                _scrollCancellation = cancellation;
                try
                {
                    IReadOnlyList<DocumentPreviewPage> rendered = await pdf.GetPagesAsync(
                        window.FirstPage, window.LastPage, cancellation.Token);
                    // Applied only if no load or date change intervened, the session is unchanged
                    // and the render wasn't cancelled.
                    if (generation == _generation && ReferenceEquals(pdf, _pdf)
                        && !cancellation.IsCancellationRequested)
                    {
                        ApplyPages(rendered, window);
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception error)
                {
                    // Errors from obsolete renders are dropped so they don't overwrite the status
                    // of the newer load.
                    if (generation == _generation)
                    {
                        _status.Text = error.Message;
                    }
                }
                finally
                {
                    if (_scrollCancellation == cancellation)
                    {
                        _scrollCancellation = null;
                    }
                }
            }
        }
        finally
        {
            _renderingScroll = false;
        }
    }

    /// <summary>
    /// Done fields show a bare check box; any kind without a case is labelled as text.
    /// </summary>
    private string FieldName(SignatureAreaKind kind) => kind switch
    {
        SignatureAreaKind.Signature => Text("Signature", "Unterschrift", "Aláírás"),
        SignatureAreaKind.Name => Text("Name", "Name", "Név"),
        SignatureAreaKind.Date => Text("Date", "Datum", "Dátum"),
        SignatureAreaKind.Done => "☐",
        _ => Text("Text", "Text", "Szöveg")
    };

    /// <summary>
    /// Any language value other than exactly "German" or "Hungarian" gives English.
    /// </summary>
    private string Text(string english, string german, string hungarian) =>
        _language == "German" ? german : _language == "Hungarian" ? hungarian : english;

    private void OnScrollSizeChanged(object? sender, EventArgs e)
    {
        // Widths of 24 or less are ignored, since SetPreviewWidth throws on zero or negative
        // widths.
        if (_scroll.Width > 24)
        {
            SetPreviewWidth(_scroll.Width - 24);
        }
    }

    private void OnPreviewScrolled(object? sender, ScrolledEventArgs args)
    {
        // The window follows the visible range of page bounds for the current offset and viewport
        // height.
        _requestedWindow = PreviewPagingPolicy.VisibleWindow(
            PageBounds(), args.ScrollY, _scroll.Height);
        // Not awaited; the loop catches its own errors and reports them in the status line.
        _ = RenderScrolledWindowAsync();
    }
}
