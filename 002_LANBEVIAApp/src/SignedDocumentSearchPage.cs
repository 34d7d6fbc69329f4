/*
 * Presents a searchable list of signed document captures taken from a snapshot that a loader
 * callback supplies, and passes a chosen row to an open callback. Refresh, search, clear and open
 * all go through RunAsync, which admits one operation at a time under a lock, disables the
 * controls, and runs the work with a token linked to the page's lifetime. Those tasks finish with
 * a bool and turn caught failures into a status message. Snapshot queries run on the thread pool,
 * while control updates go through OnUiAsync to the dispatcher captured at construction. Cancel
 * marks the page closed, cancels the lifetime source, drains running work, clears its state and
 * then completes Completion; ShowAsync wraps push, refresh, wait, close and pop into one call.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Windows.Input;
using LANBEVIA.Core;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.App;

/// <summary>
/// Native .NET MAUI search screen for confirmed document captures.
/// It owns no signature state; the caller supplies a freshly loaded snapshot and
/// a callback that opens already-verified local data.
/// </summary>
public sealed partial class SignedDocumentSearchPage : ContentPage, IAsyncDisposable
{
  /// <summary>
  /// Thrown by ReadQuery for an unusable week, year or date range. RunAndSignalAsync catches it
  /// separately so it can clear the rows and show a filter hint instead of the generic error.
  /// </summary>
  private sealed class InvalidSearchFilterException : ArgumentException;

  /// <summary>
  /// Department picker entry. An Id means a numbered department. A null Id with a Name means a
  /// department known only by name. Both null marks the "All departments" entry at index 0.
  /// SetDepartments fills in Caption as the display text.
  /// </summary>
  private sealed record DepartmentOption(int? Id, string? Name, string Caption);

  private readonly Func<CancellationToken, Task<LANBEVIADataSet>> _loadSnapshot;
  private readonly Func<SignedDocumentSearchResult, CancellationToken, Task> _openVerified;
  private readonly int _language;
  private readonly bool _light;
  private readonly Color _foreground;
  private readonly Color _muted;
  /// <summary>
  /// Taken from the constructing thread. When it is null, OnUiAsync runs actions inline.
  /// </summary>
  private readonly IDispatcher? _dispatcher;
  /// <summary>
  /// Cancelled by Cancel and linked into every operation's token, so closing the page aborts
  /// running work. It is disposed once, in CompleteCloseAsync, after the drain.
  /// </summary>
  private readonly CancellationTokenSource _lifetime = new();
  /// <summary>
  /// Continuations run asynchronously so that code awaiting Completion does not resume inline
  /// inside CompleteCloseAsync.
  /// </summary>
  private readonly TaskCompletionSource _completion =
    new(TaskCreationOptions.RunContinuationsAsynchronously);
  private readonly SearchBar _text;
  private readonly Picker _mode;
  private readonly Picker _dateBasis;
  private readonly Grid _dateFilters;
  private readonly View _basisField;
  private readonly View _modeField;
  private readonly Picker _department;
  private readonly DatePicker _from;
  private readonly DatePicker _to;
  private readonly Entry _week;
  private readonly Entry _year;
  private readonly View _rangeControls;
  private readonly View _weekControls;
  private readonly CollectionView _results;
  private readonly Label _status;
  private readonly Label _empty;
  private readonly ActivityIndicator _indicator;
  private readonly Button _search;
  private readonly Button _clear;
  private readonly Button _refresh;
  private readonly Button _close;
  /// <summary>
  /// Holds the Open button of every row the CollectionView has created, so UpdateControls can
  /// enable or disable them together. It only grows while the page is open and is cleared on close.
  /// </summary>
  private readonly HashSet<Button> _rowButtons = [];
  /// <summary>
  /// Guards the check-and-set of _busy and _closed in RunAsync and Cancel.
  /// </summary>
  private readonly object _gate = new();
  private LANBEVIADataSet? _snapshot;
  /// <summary>
  /// The rows currently displayed. OpenAsync accepts only results that are reference-equal to one
  /// of these.
  /// </summary>
  private IReadOnlyList<SignedDocumentSearchResult> _rows = [];
  private IReadOnlyList<DepartmentOption> _departments = [];
  /// <summary>
  /// _defaultFrom and _defaultTo hold the earliest and latest matched day from the last refresh.
  /// ResetFilters uses them, and ReadQuery falls back to them when a date picker has no value.
  /// </summary>
  private DateTime _defaultFrom = DateTime.Today;
  private DateTime _defaultTo = DateTime.Today;
  /// <summary>
  /// _active is the lease task of the current operation and _runner is its body. DrainAsync awaits
  /// both.
  /// </summary>
  private Task _active = Task.CompletedTask;
  private Task _runner = Task.CompletedTask;
  private bool _busy;
  /// <summary>
  /// Volatile because continuations on other threads read it outside the lock.
  /// </summary>
  private volatile bool _closed;
  private bool _disposed;
  private bool _hasLoadedSnapshot;
  /// <summary>
  /// While true, range mode sends no date bounds, so every date matches. Picking a date by hand
  /// clears it.
  /// </summary>
  private bool _allHistory = true;
  /// <summary>
  /// Suppresses the DateSelected handlers while ResetFilters sets the dates from code, so a reset
  /// does not switch off all-history mode.
  /// </summary>
  private bool _resetting;

  public SignedDocumentSearchPage(
    Func<CancellationToken, Task<LANBEVIADataSet>> loadSnapshot,
    Func<SignedDocumentSearchResult, CancellationToken, Task> openVerified,
    int language = 0,
    bool light = true)
  {
    ArgumentNullException.ThrowIfNull(loadSnapshot);
    ArgumentNullException.ThrowIfNull(openVerified);
    _loadSnapshot = loadSnapshot;
    _openVerified = openVerified;
    _language = language;
    _light = light;
    _dispatcher = DispatcherProvider.Current.GetForCurrentThread();
    Title = Pick("Signed documents", "Unterschriebene Dokumente", "Aláírt dokumentumok");
    BackgroundColor = Color.FromArgb(light ? "#FFFFFF" : "#202124");
    _foreground = Color.FromArgb(light ? "#202124" : "#F4F5F6");
    _muted = Color.FromArgb(light ? "#555B62" : "#BAC0C7");

    var title = Text(Title, 20);
    title.FontAttributes = FontAttributes.Bold;
    _refresh = Tool("SignedSearchRefresh", "ui_refresh_cw_normal.png", Pick("Refresh", "Aktualisieren", "Frissítés"));
    _close = Tool("SignedSearchClose", null, Pick("Close", "Schließen", "Bezárás"));
    // The close button gets no image from Tool and shows a glyph instead.
    _close.Text = "×"; _close.FontSize = 24;
    var header = new Grid { Padding = new Thickness(16, 8), ColumnSpacing = 8 };
    header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
    header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
    header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
    header.Add(title);
    header.Add(_refresh, 1, 0);
    header.Add(_close, 2, 0);

    _text = new SearchBar { AutomationId = "SignedSearchText", MinimumHeightRequest = 48, TextColor = _foreground, PlaceholderColor = _muted, Placeholder = Pick("Filename or signer", "Dateiname oder Unterzeichner", "Fájlnév vagy aláíró") };
    _mode = new Picker { AutomationId = "SignedSearchMode", Title = Pick("Date filter", "Datumsfilter", "Dátumszűrő"), MinimumHeightRequest = 48, TextColor = _foreground, TitleColor = _muted };
    _mode.Items.Add(Pick("Date range", "Datumsbereich", "Dátumtartomány"));
    _mode.Items.Add(Pick("ISO week", "ISO-Woche", "ISO-hét"));
    _mode.SelectedIndex = 0;
    _dateBasis = new Picker
    {
      AutomationId = "SignedSearchDateBasis", MinimumHeightRequest = 48,
      TextColor = _foreground, TitleColor = _muted,
      Title = Pick("Date basis", "Datumsbasis", "Dátum alapja")
    };
    _dateBasis.Items.Add(Pick("Scheduled workday (recurring)", "Geplanter Arbeitstag (wiederkehrend)", "Tervezett munkanap (ismétlődő)"));
    _dateBasis.Items.Add(Pick("Actual signed date", "Tatsächliches Unterschriftsdatum", "Tényleges aláírási dátum"));
    _dateBasis.SelectedIndex = 0;
    // The two pickers are also held as plain views so ArrangeDateFilters can position them.
    _basisField = _dateBasis;
    _modeField = _mode;
    _dateFilters = new Grid
    {
      AutomationId = "SignedSearchDateFilters",
      ColumnSpacing = 12,
      RowSpacing = 6
    };
    // Both pickers start in cell (0,0). ArrangeDateFilters then moves the mode picker to column 1
    // or row 1.
    _dateFilters.Add(_basisField);
    _dateFilters.Add(_modeField);
    _from = DateControl("SignedSearchFrom", Pick("From", "Von", "Ettől"));
    _to = DateControl("SignedSearchTo", Pick("To", "Bis", "Eddig"));
    _rangeControls = new Grid { ColumnSpacing = 12, ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) } };
    ((Grid)_rangeControls).Add(Field(Pick("From", "Von", "Ettől"), _from));
    ((Grid)_rangeControls).Add(Field(Pick("To", "Bis", "Eddig"), _to), 1, 0);

    // A late-December day can belong to week 1 of the next ISO year. The year therefore comes from
    // ISOWeek.GetYear, not from the calendar year, so the week and year pair stays valid.
    _week = NumberControl("SignedSearchWeek", Pick("Week", "Woche", "Hét"), ISOWeek.GetWeekOfYear(DateTime.Today).ToString(CultureInfo.InvariantCulture));
    _year = NumberControl("SignedSearchYear", Pick("Year", "Jahr", "Év"), ISOWeek.GetYear(DateTime.Today).ToString(CultureInfo.InvariantCulture));
    _weekControls = new Grid { ColumnSpacing = 12, ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) } };
    ((Grid)_weekControls).Add(Field(Pick("Week", "Woche", "Hét"), _week));
    ((Grid)_weekControls).Add(Field(Pick("Year", "Jahr", "Év"), _year), 1, 0);
    _department = new Picker
    {
      AutomationId = "SignedSearchDepartment",
      MinimumHeightRequest = 48,
      TextColor = _foreground,
      TitleColor = _muted,
      Title = Pick("Department", "Abteilung", "Részleg"),
      ItemDisplayBinding = new Binding(nameof(DepartmentOption.Caption))
    };
    // Before any snapshot exists, the picker holds only the "All departments" entry, selected at
    // index 0.
    SetDepartments([], null);
    _search = Command("SignedSearchSearch", Pick("Search", "Suchen", "Keresés"), "ui_search_white.png", true);
    _clear = Command("SignedSearchClear", Pick("Clear", "Zurücksetzen", "Visszaállítás"), "ui_undo2_normal.png", false);
    var actions = new FlexLayout
    {
      Wrap = FlexWrap.Wrap,
      Direction = FlexDirection.Row,
      JustifyContent = FlexJustify.End,
      Children = { _clear, _search }
    };
    foreach (var action in new[] { _clear, _search })
    {
      // Grow 1 and shrink 0 let the buttons stretch across a wrapped row but never squeeze below
      // their 128 minimum width.
      FlexLayout.SetGrow(action, 1f); FlexLayout.SetShrink(action, 0f);
    }
    var search = new VerticalStackLayout
    {
      Padding = new Thickness(16, 0),
      Spacing = 6,
      Children = { _text, _dateFilters, _rangeControls, _weekControls, _department, actions }
    };
    _empty = Text(Pick("No signed documents found.", "Keine unterschriebenen Dokumente gefunden.", "Nem található aláírt dokumentum."), 14);
    _empty.AutomationId = "SignedSearchEmpty";
    _empty.Margin = new Thickness(16, 16);
    _empty.TextColor = _muted;
    // Selection is off, so a result can be opened only through its row's Open button.
    _results = new CollectionView
    {
      AutomationId = "SignedSearchResults",
      SelectionMode = SelectionMode.None,
      ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Vertical) { ItemSpacing = 0 },
      ItemTemplate = new DataTemplate(CreateRow),
      EmptyView = _empty,
      VerticalOptions = LayoutOptions.Fill
    };
    _status = Text("", 13);
    _status.AutomationId = "SignedSearchStatus";
    _status.IsVisible = false;
    _indicator = new ActivityIndicator
    {
      AutomationId = "SignedSearchBusy", WidthRequest = 24, HeightRequest = 24,
      Color = Color.FromArgb(light ? "#246B4D" : "#89D0AC"), IsVisible = false
    };
    var footer = new Grid { Padding = new Thickness(16, 8), ColumnSpacing = 8, ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) } };
    footer.Add(_indicator);
    footer.Add(_status, 1, 0);
    var layout = new Grid
    {
      RowDefinitions =
      {
        new RowDefinition(GridLength.Auto),
        new RowDefinition(GridLength.Auto),
        new RowDefinition(GridLength.Star),
        new RowDefinition(GridLength.Auto)
      }
    };
    layout.Add(header);
    layout.Add(search, 0, 1);
    layout.Add(_results, 0, 2);
    layout.Add(footer, 0, 3);
    Content = layout;

    // These handlers ignore the bool result. Errors caught in RunAndSignalAsync appear as status
    // text rather than as a faulted task.
    _mode.SelectedIndexChanged += (_, _) => UpdateMode();
    // Choosing either date by hand switches from all history to an explicit range.
    _from.DateSelected += (_, _) => { if (!_resetting) _allHistory = false; };
    _to.DateSelected += (_, _) => { if (!_resetting) _allHistory = false; };
    _search.Clicked += async (_, _) => await SearchAsync();
    _text.SearchButtonPressed += async (_, _) => await SearchAsync();
    _clear.Clicked += async (_, _) => await ClearAsync();
    _refresh.Clicked += async (_, _) => await RefreshAsync();
    _close.Clicked += async (_, _) => await CancelAsync();
    // Starts with the narrow stacked layout, since 320 is below the 640 threshold, until
    // OnSizeAllocated reports the real width.
    ArrangeDateFilters(320);

    UpdateMode();
    UpdateControls();
  }

  /// <summary>Completes after Cancel() once the page's running work has drained.</summary>
  public Task Completion => _completion.Task;

  /// <summary>Replaces the existing result with a newly loaded snapshot and reapplies the active date filter.</summary>
  public Task<bool> RefreshAsync(CancellationToken token = default) => RunAsync(async linked =>
  {
    // Saves whether a snapshot existed and which department was chosen. The first load then resets
    // the filters to the fitted defaults, while later refreshes keep the user's filters and
    // department.
    var hadSnapshot = _hasLoadedSnapshot;
    var selectedDepartment = SelectedDepartment;
    // Drops the old snapshot and rows first. A failed or cancelled load then leaves nothing stale,
    // and a later search returns false.
    _snapshot = null;
    SetRows([]);
    var snapshot = await _loadSnapshot(linked);
    ArgumentNullException.ThrowIfNull(snapshot);
    linked.ThrowIfCancellationRequested();
    // Runs two unfiltered queries on the thread pool: one with a default-constructed filter and
    // one by actual signed date. The combined rows feed only the department list and the default
    // date span, so rows that appear in both lists do no harm.
    var all = await Task.Run(() =>
    {
      var defaults = SignedDocumentSearch.Query(
        snapshot,
        new SignedDocumentSearchFilter());
      linked.ThrowIfCancellationRequested();
      var captures = SignedDocumentSearch.Query(snapshot, new SignedDocumentSearchFilter
      { DateBasis = SignedDocumentSearchDateBasis.ActualSignedDate });
      return defaults.Concat(captures).ToArray();
    }, linked);
    linked.ThrowIfCancellationRequested();
    await OnUiAsync(() =>
    {
      if (_closed) return;
      _snapshot = snapshot;
      _hasLoadedSnapshot = true;
      // The default span covers every confirmation day and every non-default matched search date.
      // For example, confirmations on days 3 and 20 plus a matched date on day 25 give a span from
      // day 3 to day 25. With no dates, both ends are today.
      var matchedDates = all
        .SelectMany(static row => row.MatchedConfirmations)
        .Select(static capture => capture.ConfirmedAt.Date)
        .Concat(all.Where(static row => row.MatchedSearchDate != default)
          .Select(static row => row.MatchedSearchDate.ToDateTime(TimeOnly.MinValue)))
        .ToArray();
      _defaultFrom = matchedDates.Length == 0 ? DateTime.Today : matchedDates.Min();
      _defaultTo = matchedDates.Length == 0 ? DateTime.Today : matchedDates.Max();
      SetDepartments(all, selectedDepartment);
      // Only the first successful load resets the filters. A later refresh keeps what the user
      // set.
      if (!hadSnapshot)
        ResetFilters();
    });
    linked.ThrowIfCancellationRequested();
    // Searches directly rather than through SearchAsync. This operation already holds the busy
    // flag, so a SearchAsync call would be rejected and return false.
    return await SearchSnapshotAsync(linked);
  }, token, LoadError);

  /// <summary>Replaces the displayed rows with the currently selected search criteria.</summary>
  public Task<bool> SearchAsync(CancellationToken token = default) =>
    RunAsync(SearchSnapshotAsync, token, Pick("The search could not be completed.", "Die Suche konnte nicht abgeschlossen werden.", "A keresés nem fejezhető be."));

  /// <summary>
  /// Resets the filters and searches inside one busy operation, with no caller token.
  /// </summary>
  private Task<bool> ClearAsync() =>
    RunAsync(async token =>
    {
      ResetFilters();
      return await SearchSnapshotAsync(token);
    }, default, LoadError);

  private async Task<bool> SearchSnapshotAsync(CancellationToken token)
  {
    // Without a loaded snapshot there is nothing to search, so the result is false.
    if (_snapshot is not { } snapshot)
      return false;
    var selectedDepartment = SelectedDepartment;
    // Reads the controls on the calling thread before moving to the thread pool. ReadQuery may
    // throw InvalidSearchFilterException, which RunAndSignalAsync handles.
    var query = ReadQuery();
    var rows = await Task.Run(
      () => SignedDocumentSearch.Query(snapshot, query),
      token);
    // For a department known only by name, keeps just the rows that have no id and whose name
    // matches while ignoring case. This runs on top of the DepartmentName that ReadQuery puts into
    // the filter.
    if (selectedDepartment is not null
        && selectedDepartment.Id is null
        && selectedDepartment.Name is not null)
      rows = [.. rows.Where(row => row.DepartmentId is null
        && string.Equals(row.DepartmentName, selectedDepartment.Name, StringComparison.OrdinalIgnoreCase))];
    token.ThrowIfCancellationRequested();
    await OnUiAsync(() =>
    {
      if (_closed) return;
      SetRows(rows);
      // Hungarian uses the same word for one result and for many.
      var noun = rows.Count == 1
        ? Pick("result", "Ergebnis", "találat")
        : Pick("results", "Ergebnisse", "találat");
      ShowStatus($"{rows.Count} {noun}");
    });
    return true;
  }

  /// <summary>Opens a currently visible result through the verified-open callback.</summary>
  public Task<bool> OpenAsync(SignedDocumentSearchResult result, CancellationToken token = default)
  {
    // Only a result object currently on screen can be opened. A result from an earlier search
    // returns false, and the callback is not invoked.
    if (!_rows.Any(row => ReferenceEquals(row, result)))
      return Task.FromResult(false);
    return RunAsync(async linked =>
    {
      await _openVerified(result, linked);
      // If cancellation arrives after the callback has finished, the result still becomes false.
      linked.ThrowIfCancellationRequested();
      return true;
    }, token, Pick("The signed document could not be opened.", "Das signierte Dokument konnte nicht geöffnet werden.", "Az aláírt dokumentum nem nyitható meg."));
  }

  /// <summary>
  /// Starts one operation at a time. While busy or closed it returns false at once, without
  /// queuing. The lease is created under the lock, so a second caller already sees _busy, and
  /// DrainAsync can wait on _active.
  /// </summary>
  private Task<bool> RunAsync(
    Func<CancellationToken, Task<bool>> action,
    CancellationToken token,
    string error)
  {
    TaskCompletionSource<bool> lease;
    lock (_gate)
    {
      if (_busy || _closed)
        return Task.FromResult(false);
      lease = new TaskCompletionSource<bool>(
        TaskCreationOptions.RunContinuationsAsynchronously);
      _active = lease.Task;
      _busy = true;
    }
    // Disables the inputs and hides any earlier status before the work starts.
    UpdateControls();
    _status.IsVisible = false;
    // The action runs synchronously on this thread up to its first await.
    _runner = RunAndSignalAsync(action, token, error, lease);
    return lease.Task;
  }

  private async Task RunAndSignalAsync(
    Func<CancellationToken, Task<bool>> action,
    CancellationToken token,
    string error,
    TaskCompletionSource<bool> lease)
  {
    var success = false;
    // Either the caller's token or the page lifetime can cancel the work.
    using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, _lifetime.Token);
    try
    {
      linked.Token.ThrowIfCancellationRequested();
      success = await action(linked.Token);
      linked.Token.ThrowIfCancellationRequested();
    }
    catch (OperationCanceledException) when (linked.IsCancellationRequested)
    {
      await OnUiAsync(() => { if (!_closed) ShowStatus(Pick("Cancelled.", "Abgebrochen.", "Megszakítva.")); });
    }
    catch (InvalidSearchFilterException)
    {
      await OnUiAsync(() => { if (!_closed) { SetRows([]); ShowStatus(Pick("Choose a valid date range or ISO week and year.", "Gültigen Datumsbereich oder ISO-Woche und Jahr wählen.", "Válasszon érvényes dátumtartományt vagy ISO-hetet és évet.")); } });
    }
    catch (Exception)
    {
      await OnUiAsync(() => { if (!_closed) ShowStatus(error); });
    }
    finally
    {
      // Clears the busy flag on the UI thread before resolving the lease, so the caller sees
      // enabled controls and can start the next operation. The lease is true only if the action
      // succeeded, the page is still open and nothing was cancelled.
      await OnUiAsync(() => { _busy = false; UpdateControls(); });
      lease.TrySetResult(success && !_closed && !linked.IsCancellationRequested);
    }
  }

  /// <summary>
  /// Builds the filter from the controls. Date-basis index 1 means actual signed date; anything
  /// else means the scheduled workday. A numbered department sends its Id, a name-only department
  /// sends its Name, and "All departments" sends neither.
  /// </summary>
  private SignedDocumentSearchFilter ReadQuery()
  {
    var department = SelectedDepartment;
    var query = new SignedDocumentSearchFilter
    {
      Text = _text.Text?.Trim() ?? "",
      DateBasis = _dateBasis.SelectedIndex == 1
        ? SignedDocumentSearchDateBasis.ActualSignedDate
        : SignedDocumentSearchDateBasis.ScheduledWorkdayForRecurring,
      DepartmentId = department?.Id,
      DepartmentName = department?.Id is null ? department?.Name : null
    };
    if (_mode.SelectedIndex == 1)
    {
      // NumberStyles.None rejects signs, spaces and separators. The year is checked first because
      // GetWeeksInYear needs a valid year. For example, week 53 entered with a 52-week year
      // throws.
      if (!int.TryParse(_year.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var year)
          || year is < 1 or > 9999
          || !int.TryParse(_week.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var week)
          || week < 1 || week > ISOWeek.GetWeeksInYear(year))
        throw new InvalidSearchFilterException();
      return query with { IsoYear = year, IsoWeek = week };
    }

    // Range mode rejects a start after the end, even while all-history mode would ignore both
    // dates.
    if (_from.Date > _to.Date)
      throw new InvalidSearchFilterException();
    // In all-history mode no bounds are sent. Otherwise the picker dates are used, falling back to
    // the fitted defaults when a picker has no value.
    return _allHistory
      ? query
      : query with
      {
        FromDate = DateOnly.FromDateTime(_from.Date ?? _defaultFrom),
        ToDate = DateOnly.FromDateTime(_to.Date ?? _defaultTo)
      };
  }

  /// <summary>
  /// Returns null when nothing is selected (index -1) or the index lies outside the current list.
  /// </summary>
  private DepartmentOption? SelectedDepartment =>
    _department.SelectedIndex >= 0 && _department.SelectedIndex < _departments.Count
      ? _departments[_department.SelectedIndex]
      : null;

  /// <summary>
  /// Builds the picker entries from the given rows, keeping the earlier choice selected when
  /// possible. Rows with an id of zero or below are left out. Numbered departments are grouped by
  /// id and named from the snapshot's SectorNames, or else from the first row in the group.
  /// Name-only departments are de-duplicated while ignoring case.
  /// </summary>
  private void SetDepartments(
    IReadOnlyList<SignedDocumentSearchResult> rows,
    DepartmentOption? selected = null)
  {
    var options = rows.Where(row => row.DepartmentId is > 0)
      .GroupBy(row => row.DepartmentId)
      .Select(group =>
      {
        var id = group.Key!.Value;
        return new DepartmentOption(id, _snapshot?.SectorNames.GetValueOrDefault(group.Key.Value) ?? group.First().DepartmentName, "");
      })
      .Concat(rows.Where(row => row.DepartmentId is null)
        .Select(row => row.DepartmentName)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .Select(name => new DepartmentOption(null, name, "")))
      .ToList();
    // Keeps the previous choice even if the new rows lack it, so a refresh does not quietly widen
    // the filter to all departments.
    if (selected?.Name is not null
        && !options.Any(option => SameDepartment(option, selected)))
      options.Add(selected);
    // Counts names while ignoring case. Numbered departments that share a name get a two-digit id
    // prefix. For example, ids 3 and 12 both named Assembly become "03 - Assembly" and "12 -
    // Assembly". Name-only entries always show just the name.
    var nameCounts = options
      .GroupBy(option => option.Name ?? "", StringComparer.OrdinalIgnoreCase)
      .ToDictionary(static group => group.Key, static group => group.Count(), StringComparer.OrdinalIgnoreCase);
    var all = new DepartmentOption(null, null, Pick("All departments", "Alle Abteilungen", "Minden részleg"));
    // "All departments" stays at index 0. The rest are sorted by name in the current culture, then
    // by id.
    _departments = [all, .. options
    .OrderBy(option => option.Name, StringComparer.CurrentCulture)
    .ThenBy(option => option.Id)
    .Select(option => option with
    {
      Caption = option.Id is int id && nameCounts[option.Name ?? ""] > 1
        ? $"{id.ToString("D2", CultureInfo.InvariantCulture)} - {option.Name}"
        : option.Name ?? ""
    })];
    _department.ItemsSource = _departments.ToArray();
    // Restores the previous choice. If it is not found, FindIndex gives -1 and Math.Max falls back
    // to "All departments".
    var selectedIndex = selected is null
      ? 0
      : _departments.ToList().FindIndex(option => SameDepartment(option, selected));
    _department.SelectedIndex = Math.Max(0, selectedIndex);
  }

  /// <summary>
  /// When either side has an id, the ids must match, so a numbered entry never equals a name-only
  /// entry. Otherwise the names are compared while ignoring case.
  /// </summary>
  private static bool SameDepartment(DepartmentOption left, DepartmentOption right) =>
    left.Id is not null || right.Id is not null
      ? left.Id == right.Id
      : string.Equals(left.Name, right.Name, StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// Puts every filter back to its default. Week and year come from the default end date.
  /// _allHistory is set to true, so range mode sends no bounds even though the pickers show the
  /// fitted span. The finally block clears _resetting even if a setter throws.
  /// </summary>
  private void ResetFilters()
  {
    _resetting = true;
    try
    {
      _text.Text = "";
      _mode.SelectedIndex = 0;
      _dateBasis.SelectedIndex = 0;
      _department.SelectedIndex = 0;
      _from.Date = _defaultFrom;
      _to.Date = _defaultTo;
      _week.Text = ISOWeek.GetWeekOfYear(_defaultTo).ToString(CultureInfo.InvariantCulture);
      _year.Text = ISOWeek.GetYear(_defaultTo).ToString(CultureInfo.InvariantCulture);
      _allHistory = true;
      // Re-applies range-mode visibility after the reset.
      UpdateMode();
    }
    finally
    {
      _resetting = false;
    }
  }

  /// <summary>
  /// Keeps _rows and the displayed source the same, which OpenAsync relies on.
  /// </summary>
  private void SetRows(IReadOnlyList<SignedDocumentSearchResult> rows)
  {
    _rows = rows;
    _results.ItemsSource = rows;
  }

  private void UpdateMode()
  {
    // Index 1 is ISO week mode. It shows the week and year entries and hides the range pickers;
    // any other index does the reverse.
    var week = _mode.SelectedIndex == 1;
    ((_rangeControls.IsVisible = _from.IsVisible = _to.IsVisible = !week), _weekControls.IsVisible = _week.IsVisible = _year.IsVisible = week).ToString();
  }

  private void UpdateControls()
  {
    // While busy, every input is off. The close button stays enabled until the page closes, so a
    // running operation can still be cancelled.
    var enabled = !_busy && !_closed;
    foreach (var control in new VisualElement[] { _text, _mode, _dateBasis, _department, _from, _to, _week, _year, _search, _clear, _refresh, _results })
      control.IsEnabled = enabled;
    foreach (var button in _rowButtons)
      button.IsEnabled = enabled;
    _close.IsEnabled = !_closed;
    _indicator.IsRunning = _indicator.IsVisible = _busy;
    // Hides "No signed documents found" while busy, so it does not flash during a load.
    _empty.IsVisible = !_busy;
  }

  /// <summary>
  /// Template factory for one row container. The labels are filled in BindRow whenever the row's
  /// BindingContext changes, which also covers recycled rows. The Open button is registered in
  /// _rowButtons and starts with the page's current enabled state.
  /// </summary>
  private View CreateRow()
  {
    var name = Text("", 14);
    name.FontAttributes = FontAttributes.Bold;
    name.AutomationId = "SignedSearchRowFilename";
    var department = Text("", 12);
    department.TextColor = _muted;
    department.AutomationId = "SignedSearchRowDepartment";
    var workdate = Text("", 12);
    workdate.AutomationId = "SignedSearchRowWorkDate";
    var captures = Text("", 12);
    captures.AutomationId = "SignedSearchRowCaptures";
    var open = Command("SignedSearchOpen", Pick("Open", "Öffnen", "Megnyitás"), "ui_files_normal.png", false);
    open.MinimumWidthRequest = 96;
    _rowButtons.Add(open);
    open.IsEnabled = !_busy && !_closed;
    var row = new Grid
    {
      Padding = new Thickness(16, 10),
      ColumnSpacing = 12,
      MinimumHeightRequest = 76,
      ColumnDefinitions =
      {
        new ColumnDefinition(GridLength.Star),
        new ColumnDefinition(GridLength.Auto)
      }
    };
    row.Add(new VerticalStackLayout
    {
      Spacing = 3,
      Children = { name, department, workdate, captures }
    });
    row.Add(open, 1, 0);
    row.BindingContextChanged += (_, _) => BindRow(row, name, department, workdate, captures);
    // Reads the bound result when the button is clicked, so a recycled row opens what it currently
    // shows.
    open.Clicked += async (_, _) => { if (row.BindingContext is SignedDocumentSearchResult result) await OpenAsync(result); };
    return row;
  }

  /// <summary>
  /// Fills a recycled row from its bound result; a row without a result is blanked. Recurring
  /// results show their scheduled workday next to the signed date.
  /// </summary>
  private void BindRow(Grid row, Label name, Label department, Label workdate, Label captures)
  {
    // A row without a result, or with no matched confirmations, is blanked.
    if (row.BindingContext is not SignedDocumentSearchResult result || result.MatchedConfirmations.Count == 0)
    {
      name.Text = department.Text = workdate.Text = captures.Text = "";
      return;
    }
    name.Text = result.Document.OriginalFileName;
    // Takes the name from the snapshot's SectorNames by id first, then from the row's department
    // name, then from the document's Sector.
    department.Text = (result.DepartmentId is int id ? _snapshot?.SectorNames.GetValueOrDefault(id) : null)
      ?? result.DepartmentName ?? result.Document.Sector;
    var signed = $"{Pick("Signed", "Unterschrieben", "Aláírva")}: {result.SignedDate.ToString("d", Culture)}";
    workdate.Text = result.MatchedWorkDate is { } day
      ? $"{Pick("Workday", "Arbeitstag", "Munkanap")}: {day.ToString("d", Culture)} | {signed}"
      : signed;
    // Lists the distinct signer names, ignoring case and skipping blanks. For example,
    // confirmations by "X", "x" and a blank signer give "3 captures | X".
    var signers = string.Join(", ", result.MatchedConfirmations
      .Select(confirmation => confirmation.SignerName)
      .Where(signer => !string.IsNullOrWhiteSpace(signer))
      .Distinct(StringComparer.CurrentCultureIgnoreCase));
    captures.Text = $"{result.MatchedConfirmations.Count} {(result.MatchedConfirmations.Count == 1 ? Pick("capture", "Erfassung", "rögzítés") : Pick("captures", "Erfassungen", "rögzítés"))}"
      + (signers.Length > 0 ? $" | {signers}" : "");
  }

  /// <summary>Requests cancellation without blocking the native lifecycle callback.</summary>
  public void Cancel()
  {
    // The lock makes closing happen once. Any later call returns at once.
    lock (_gate)
    {
      if (_closed) return;
      _closed = true;
    }
    // Swallows AggregateException, which Cancel raises when registered callbacks throw.
    try { _lifetime.Cancel(); } catch (AggregateException) { }
    // Runs the rest of the close without waiting, so lifecycle callbacks are not blocked.
    _ = CompleteCloseAsync();
  }

  /// <summary>
  /// The order is: disable the controls, wait for running work (which now sees cancellation), clear
  /// the snapshot, rows and row buttons, dispose the lifetime source once, then complete. Disposal
  /// waits for the drain so no running operation still holds the lifetime token. A failure faults
  /// Completion.
  /// </summary>
  private async Task CompleteCloseAsync()
  {
    try
    {
      await OnUiAsync(UpdateControls);
      await DrainAsync();
      await OnUiAsync(() => { _snapshot = null; SetRows([]); _rowButtons.Clear(); });
      if (!_disposed)
      {
        _disposed = true;
        _lifetime.Dispose();
      }
      _completion.TrySetResult();
    }
    catch (Exception exception)
    {
      _completion.TrySetException(exception);
    }
  }

  /// <summary>Requests cancellation and waits until the page has completed.</summary>
  public async Task CancelAsync()
  {
    Cancel();
    // Completion may fault if closing failed, and that exception reaches the caller here.
    await Completion;
  }

  /// <summary>Waits for visible search work started by this page.</summary>
  public async Task DrainAsync()
  {
    await _active;
    await _runner;
  }

  /// <summary>
  /// Disposing closes the page the same way as CancelAsync.
  /// </summary>
  public ValueTask DisposeAsync() => new(CancelAsync());

  protected override bool OnBackButtonPressed()
  {
    // Returns true so the platform does not navigate. Cancel closes the page, and the owner is
    // left to pop it.
    Cancel();
    return true;
  }

  protected override void OnDisappearing()
  {
    // Disappearing also closes the page, so it cannot be shown again afterwards.
    Cancel();
    base.OnDisappearing();
  }

  protected override void OnSizeAllocated(double width, double height)
  {
    base.OnSizeAllocated(width, height);
    ArrangeDateFilters(width);
  }

  /// <summary>
  /// Rebuilds the filter grid for each width. At 640 or more, the mode picker sits beside the basis
  /// picker (row 0, column 1); below that, it drops beneath it (row 1, column 0). For example, 800
  /// gives two columns and 400 gives two rows.
  /// </summary>
  private void ArrangeDateFilters(double width)
  {
    _dateFilters.ColumnDefinitions.Clear();
    _dateFilters.RowDefinitions.Clear();
    _dateFilters.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
    _dateFilters.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
    var horizontal = width >= 640;
    if (horizontal)
      _dateFilters.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
    else
      _dateFilters.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
    Grid.SetColumn(_modeField, horizontal ? 1 : 0);
    Grid.SetRow(_modeField, horizontal ? 0 : 1);
  }

  /// <summary>
  /// Pushes a page, loads it, waits until it closes or the token is cancelled, then closes and pops it.
  /// </summary>
  public static async Task ShowAsync(
    SignedDocumentSearchPage page,
    Func<ContentPage, Task> push,
    Func<Task> pop,
    CancellationToken token = default)
  {
    ArgumentNullException.ThrowIfNull(page);
    ArgumentNullException.ThrowIfNull(push);
    ArgumentNullException.ThrowIfNull(pop);
    token.ThrowIfCancellationRequested();
    var pushed = false;
    // Cancelling the caller's token closes the page through Cancel.
    using var registration = token.Register(page.Cancel);
    Exception? failure = null;
    try
    {
      await push(page);
      pushed = true;
      // The refresh result is ignored because failures already show on the page. The call then
      // waits until the page closes.
      _ = await page.RefreshAsync(token);
      // If the token is cancelled, WaitAsync throws. That exception is kept as the failure and
      // rethrown after cleanup.
      await page.Completion.WaitAsync(token);
    }
    catch (Exception error)
    {
      failure = error;
    }
    finally
    {
      // Always closes the page, and pops it only if the push succeeded.
      await page.CancelAsync();
      if (pushed)
        await pop();
    }
    if (failure is not null)
      System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
  }

  private Task OnUiAsync(Action action)
  {
    // Runs inline when there is no dispatcher or the caller is already on its thread. Otherwise it
    // dispatches the action and returns a task that carries the action's exception.
    if (_dispatcher is null || !_dispatcher.IsDispatchRequired)
    {
      action();
      return Task.CompletedTask;
    }
    var completion = new TaskCompletionSource(
      TaskCreationOptions.RunContinuationsAsynchronously);
    if (!_dispatcher.Dispatch(() =>
    {
      try { action(); completion.TrySetResult(); }
      catch (Exception exception) { completion.TrySetException(exception); }
    }))
      completion.TrySetException(new InvalidOperationException("The search-page dispatcher is unavailable."));
    return completion.Task;
  }

  private DatePicker DateControl(string id, string description)
  {
    // Shows dates in the page culture's short date pattern.
    var control = new DatePicker { AutomationId = id, MinimumHeightRequest = 48, TextColor = _foreground, Format = Culture.DateTimeFormat.ShortDatePattern };
    SemanticProperties.SetDescription(control, description);
    return control;
  }

  private Entry NumberControl(string id, string description, string value)
  {
    // MaxLength 4 fits years up to 9999. The numeric keyboard does not prevent other input, so
    // ReadQuery still validates the text.
    var control = new Entry { AutomationId = id, Text = value, Placeholder = description, Keyboard = Keyboard.Numeric, MinimumHeightRequest = 48, TextColor = _foreground, PlaceholderColor = _muted, MaxLength = 4 };
    SemanticProperties.SetDescription(control, description);
    return control;
  }

  private View Field(string caption, View control)
  {
    return new VerticalStackLayout { Spacing = 0, Children = { Text(caption, 12), control } };
  }

  private Label Text(string value, double size) => new()
  { Text = value, FontSize = size, TextColor = _foreground, LineBreakMode = LineBreakMode.TailTruncation, VerticalTextAlignment = TextAlignment.Center };

  private Button Tool(string id, string? image, string description)
  {
    // Fixed 48 by 48 icon button. Its description serves both screen readers and the tooltip.
    var button = new Button
    {
      AutomationId = id,
      ImageSource = image is null ? null : Icon(image),
      TextColor = _foreground,
      MinimumHeightRequest = 48,
      MinimumWidthRequest = 48,
      WidthRequest = 48,
      HeightRequest = 48,
      BackgroundColor = Colors.Transparent,
      CornerRadius = 6,
      Padding = 8
    };
    SemanticProperties.SetDescription(button, description);
    ToolTipProperties.SetText(button, description);
    return button;
  }

  private Button Command(string id, string text, string icon, bool primary) => new()
  {
    AutomationId = id, Text = text, ImageSource = primary ? icon : Icon(icon),
    MinimumHeightRequest = 48, MinimumWidthRequest = 128,
    BackgroundColor = primary ? Color.FromArgb("#246B4D") : Color.FromArgb(_light ? "#F0F2F4" : "#343638"),
    TextColor = primary ? Colors.White : _foreground, Padding = new Thickness(12, 8), Margin = 3, CornerRadius = 6
  };

  /// <summary>
  /// In the dark theme, "_normal" becomes "_white". For example, "ui_undo2_normal.png" becomes
  /// "ui_undo2_white.png". Names without "_normal" stay unchanged.
  /// </summary>
  private string Icon(string image) => _light ? image : image.Replace("_normal", "_white", StringComparison.Ordinal);

  private void ShowStatus(string message) { _status.Text = message; _status.IsVisible = true; }

  private string LoadError => Pick("The signed documents could not be loaded.", "Die signierten Dokumente konnten nicht geladen werden.", "Az aláírt dokumentumok nem tölthetők be.");

  /// <summary>
  /// 1 selects de-DE and 2 selects hu-HU. Any other value falls back to en-GB, matching Pick's
  /// fallback to English.
  /// </summary>
  private CultureInfo Culture => CultureInfo.GetCultureInfo(_language == 1 ? "de-DE" : _language == 2 ? "hu-HU" : "en-GB");

  private string Pick(string en, string de, string hu) => _language == 1 ? de : _language == 2 ? hu : en;
}
