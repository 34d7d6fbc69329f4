/*
 * Lets the user edit a shared RecurringCalendarSelection, either as ticked weekdays over a start
 * and optional end date or as exact dates picked on a month grid, and returns the resulting
 * CalendarSchedule through the Result task. The constructor builds every control and wires each
 * handler to change the selection and then call RenderMonth, which rebuilds the month grid, week
 * buttons, summary, signing-day count and holiday list from that selection. Save passes
 * BuildSchedule's result to CompleteAsync, Cancel passes null, and leaving the page any other way
 * resolves the task with null in OnDisappearing. The _completed flag lets the task resolve once.
 * Width changes switch between a side-by-side and a stacked layout and resize the calendar cells.
 */
using System.Globalization;
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;

namespace LANBEVIA.App;

/// <summary>
/// A modal page whose caller awaits Result. All edits go straight into the selection passed to the
/// constructor.
/// </summary>
public sealed class RecurringCalendarPage : ContentPage
{
    private readonly RecurringCalendarSelection _selection;
    private readonly Func<Task> _close;
    /// <summary>
    /// RunContinuationsAsynchronously keeps code awaiting Result from running inline inside
    /// TrySetResult, which is called from a button handler or OnDisappearing.
    /// </summary>
    private readonly TaskCompletionSource<CalendarSchedule?> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// The starting width is eight 40-wide columns plus seven 3-wide gaps: 8 × 40 + 21 = 341.
    /// ApplyResponsiveLayout recomputes it the same way when the cell size changes.
    /// </summary>
    private readonly Grid _calendar = new() { ColumnSpacing = 3, RowSpacing = 3, WidthRequest = 341 };
    private readonly Label _month = new()
    {
        AutomationId = "CalendarMonth", TextColor = Color.FromArgb("#101828"), FontSize = 18,
        FontAttributes = FontAttributes.Bold, HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center
    };
    private readonly Label _summary = new()
    {
        AutomationId = "CalendarSelectedDates", TextColor = Color.FromArgb("#101828"), FontSize = 12,
        LineBreakMode = LineBreakMode.WordWrap
    };
    private readonly Label _error = new() { AutomationId = "CalendarError", TextColor = Color.FromArgb("#B42318"), FontSize = 13 };
    private readonly Label _signingDays = new()
    {
        AutomationId = "CalendarSigningDays", TextColor = Color.FromArgb("#0F5E8C"), FontSize = 14, FontAttributes = FontAttributes.Bold
    };
    private readonly VerticalStackLayout _holidays = new() { AutomationId = "CalendarHolidays", Spacing = 8 };
    /// <summary>
    /// In the wide layout both panes share row 0. The zero-height second row is only used when the
    /// compact layout moves the month view below the configuration.
    /// </summary>
    private readonly Grid _body = new()
    {
        AutomationId = "CalendarBody", ColumnSpacing = 28, RowSpacing = 20,
        ColumnDefinitions = { new(248), new(GridLength.Star) }, RowDefinitions = { new(GridLength.Star), new(0) }
    };
    private readonly ScrollView _configuration;
    private readonly ScrollView _monthView;
    private readonly ScrollView _calendarView;
    /// <summary>
    /// Side length of each calendar cell. ApplyResponsiveLayout keeps it between 36 and 52, and
    /// RenderMonth reads it for row heights and button sizes.
    /// </summary>
    private double _cellSize = 40;
    private readonly Button _previous;
    private readonly Button _next;
    private readonly Button _setStart;
    private readonly Picker _monthPicker;
    private readonly Entry _year;
    private readonly Entry _weekYear;
    private readonly Entry _weekNumber;
    /// <summary>
    /// The month the month, year and ISO-week inputs were last filled from. While it matches the
    /// selection's month, RenderMonth leaves those inputs alone, so text the user is typing
    /// survives re-renders. It starts null, so the first render always fills them.
    /// </summary>
    private DateOnly? _navigationMonth;
    /// <summary>
    /// Set once the Result task has been or is being resolved. Save, CompleteAsync and
    /// OnDisappearing all check it, so the task is only resolved once.
    /// </summary>
    private bool _completed;

    public Task<CalendarSchedule?> Result => _completion.Task;
    private string Text(string key) => CustomerUiText.Get(key, _selection.Language);

    /// <summary>
    /// Chooses among three inline translations by the two-letter ISO language of the selection's
    /// culture. Any language other than German or Hungarian gets the English text.
    /// </summary>
    private string Caption(string english, string german, string hungarian) =>
        CustomerUiText.Culture(_selection.Language).TwoLetterISOLanguageName switch
        {
            "de" => german,
            "hu" => hungarian,
            _ => english
        };

    public RecurringCalendarPage(RecurringCalendarSelection selection, Func<Task>? close = null)
    {
        _selection = selection;
        // Without a close callback, the page pops itself from the modal stack of its own
        // Navigation.
        _close = close ?? (async () => await Navigation.PopModalAsync());
        Title = Text("Recurring calendar");
        BackgroundColor = Colors.White;

        // The item order must match the numeric values of CalendarScheduleKind, because the
        // selected index is cast to the enum here and again in ApplyMode.
        var mode = new Picker
        {
            AutomationId = "CalendarMode",
            ItemsSource = new[] { Text("Weekdays"), Text("Exact dates") },
            SelectedIndex = (int)selection.Kind,
            MinimumHeightRequest = 44,
            BackgroundColor = Colors.White,
            TextColor = Color.FromArgb("#101828"),
            TitleColor = Color.FromArgb("#101828")
        };

        // Lays the weekday checkboxes out two per row, column index % 2 and row index / 2. For
        // example, the seventh day (index 6) lands in column 0 of row 3, which is why four rows
        // are created.
        Grid BuildWeekdayGrid()
        {
            var grid = new Grid { ColumnDefinitions = { new(GridLength.Star), new(GridLength.Star) }, RowSpacing = 3 };
            foreach (var _ in Enumerable.Range(0, 4))
                grid.RowDefinitions.Add(new(40));

            var index = 0;
            foreach (var day in RecurringCalendarSelection.MondayFirstDays)
            {
                // Each entry of MondayFirstDays is used both as a DayOfWeek value and as a bit
                // position in WeekdayMask. Bit n therefore stands for (DayOfWeek)n, so Monday (1)
                // is bit 0x02 and Sunday (0) is bit 0x01.
                var name = CustomerUiText.Culture(selection.Language).DateTimeFormat.GetDayName((DayOfWeek)day);
                var checkBox = new CheckBox
                {
                    AutomationId = "CalendarWeekday" + day,
                    IsChecked = (selection.WeekdayMask & (1 << day)) != 0,
                    Color = Color.FromArgb("#0F5E8C")
                };
                SemanticProperties.SetDescription(checkBox, name);
                checkBox.CheckedChanged += (_, args) =>
                {
                    // Sets or clears just this day's bit and leaves the other days unchanged. The
                    // month is then re-rendered so allowed dates and the signing-day count follow.
                    selection.WeekdayMask = args.Value
                        ? selection.WeekdayMask | (1 << day)
                        : selection.WeekdayMask & ~(1 << day);
                    RenderMonth();
                };
                grid.Add(new HorizontalStackLayout
                {
                    Spacing = 3,
                    Children =
                    {
                        checkBox,
                        new Label { Text = name, TextColor = Color.FromArgb("#101828"), FontSize = 13, VerticalTextAlignment = TextAlignment.Center }
                    }
                }, index % 2, index / 2);
                index++;
            }
            return grid;
        }

        // While StartDate is still null, the picker shows the selection's month only as a
        // placeholder. The selection gets a start date only when the user picks a date or presses
        // Set start date.
        var start = DateControl("CalendarStart", selection.StartDate ?? selection.Month);
        var end = DateControl("CalendarEnd", selection.EndDate);
        _setStart = ActionButton("CalendarSetStart", "Set start date", false);
        // Copies whatever date the start picker shows into the selection. This is how a user
        // accepts the placeholder date without changing it. The button is only visible while a
        // Weekdays schedule lacks a start date.
        _setStart.Clicked += (_, _) =>
        {
            // Falls back to today's date if the picker holds no date.
            selection.StartDate = DateOnly.FromDateTime(start.Date ?? DateTime.Today);
            RenderMonth();
        };
        start.DateSelected += (_, args) =>
        {
            selection.StartDate = DateOnly.FromDateTime(args.NewDate ?? DateTime.Today);
            RenderMonth();
        };
        end.DateSelected += (_, args) =>
        {
            selection.EndDate = DateOnly.FromDateTime(args.NewDate ?? DateTime.Today);
            RenderMonth();
        };
        var hasEnd = new CheckBox { AutomationId = "CalendarHasEnd", IsChecked = selection.HasEndDate, Color = Color.FromArgb("#0F5E8C") };
        // The end picker is only visible while the end-date box is ticked. The ticked state is
        // also copied into HasEndDate, so a hidden end date stays stored in the selection.
        end.IsVisible = hasEnd.IsChecked;
        hasEnd.CheckedChanged += (_, args) => { selection.HasEndDate = args.Value; end.IsVisible = args.Value; RenderMonth(); };

        var range = new VerticalStackLayout
        {
            Spacing = 4,
            Children =
            {
                new Label { Text = Text("Start date"), TextColor = Color.FromArgb("#101828"), FontSize = 13 },
                start,
                _setStart,
                new HorizontalStackLayout
                {
                    Children =
                    {
                        hasEnd,
                        new Label { Text = Text("End date"), TextColor = Color.FromArgb("#101828"), FontSize = 13, VerticalTextAlignment = TextAlignment.Center }
                    }
                },
                end
            }
        };

        var excludeHolidays = new CheckBox
        {
            AutomationId = "CalendarExcludePublicHolidays",
            IsChecked = selection.ExcludeAustrianPublicHolidays,
            Color = Color.FromArgb("#0F5E8C")
        };
        // The same localized sentence is the checkbox's accessible description and the visible
        // label next to it.
        var excludeHolidaysText = Caption(
            "Skip Austrian public holidays",
            "Österreichische Feiertage auslassen",
            "Osztrák ünnepnapok kihagyása");
        SemanticProperties.SetDescription(excludeHolidays, excludeHolidaysText);
        excludeHolidays.CheckedChanged += (_, args) =>
        {
            selection.ExcludeAustrianPublicHolidays = args.Value;
            RenderMonth();
        };
        // A fixed 40-wide column holds the checkbox, and the label in the star column wraps long
        // translations.
        var exclusion = new Grid { ColumnDefinitions = { new(40), new(GridLength.Star) } };
        exclusion.Add(excludeHolidays);
        exclusion.Add(
            new Label
            {
                Text = excludeHolidaysText,
                TextColor = Color.FromArgb("#101828"),
                FontSize = 13,
                LineBreakMode = LineBreakMode.WordWrap,
                VerticalTextAlignment = TextAlignment.Center
            },
            1,
            0);


        // DateTimeFormatInfo.MonthNames has a thirteenth entry for thirteen-month calendars.
        // Take(12) keeps picker indexes 0–11 matched to months 1–12.
        _monthPicker = new Picker
        {
            AutomationId = "CalendarMonthPicker",
            ItemsSource = CustomerUiText.Culture(selection.Language).DateTimeFormat.MonthNames.Take(12).ToArray(),
            SelectedIndex = selection.Month.Month - 1,
            TextColor = Color.FromArgb("#101828"),
            TitleColor = Color.FromArgb("#101828"),
            BackgroundColor = Colors.White,
            MinimumHeightRequest = 44
        };
        _year = NumberEntry("CalendarYear", selection.Month.Year);
        var goToMonth = ActionButton("CalendarGoToMonth", ">", false);
        goToMonth.WidthRequest = 44;
        goToMonth.Padding = 0;
        SemanticProperties.SetDescription(goToMonth, Caption("Go to month", "Zum Monat", "Ugrás a hónapra"));
        ToolTipProperties.SetText(goToMonth, SemanticProperties.GetDescription(goToMonth));
        goToMonth.Clicked += (_, _) =>
        {
            // The year must parse as plain digits and fall within 1–9999, the range DateOnly
            // accepts. The month picker must have a selection, which means its index is not -1. On
            // failure, only the error text changes and the month stays where it is.
            if (!TryNumber(_year, out var year) || year is < 1 or > 9999 ||
                _monthPicker.SelectedIndex < 0)
            {
                _error.Text = Caption(
                    "Choose a valid month and year.",
                    "Gültigen Monat und Jahr wählen.",
                    "Válassz érvényes hónapot és évet.");
                return;
            }
            // Moving to a new month makes RenderMonth refill the month, year and week inputs,
            // because _navigationMonth no longer matches.
            selection.MoveToMonth(year, _monthPicker.SelectedIndex + 1);
            RenderMonth();
        };
        var monthPanel = new Grid { ColumnDefinitions = { new(GridLength.Star), new(88), new(44) }, ColumnSpacing = 8 };
        monthPanel.Add(new VerticalStackLayout { Spacing = 3, Children = { FieldLabel(Caption("Month", "Monat", "Hónap")), _monthPicker } });
        monthPanel.Add(new VerticalStackLayout { Spacing = 3, Children = { FieldLabel(Caption("Year", "Jahr", "Év")), _year } }, 1, 0);
        goToMonth.VerticalOptions = LayoutOptions.End;
        monthPanel.Add(goToMonth, 2, 0);
        SemanticProperties.SetDescription(_year, Caption("Calendar year", "Kalenderjahr", "Naptári év"));

        _weekYear = NumberEntry("CalendarWeekYear", selection.Month.Year);
        // These start values are placeholders. The first RenderMonth replaces them with the ISO
        // week-year and week of the first day of the month. For example, 1 January 2021 belongs to
        // week 53 of ISO year 2020, not to 2021.
        _weekNumber = NumberEntry("CalendarWeekNumber", IsoWeekIdentity.FromDate(selection.Month).WeekNumber);
        var selectWeek = ActionButton("CalendarSelectWeek", "✓", false);
        selectWeek.WidthRequest = 44;
        selectWeek.Padding = 0;
        SemanticProperties.SetDescription(selectWeek, Caption("Select week", "Woche auswählen", "Hét kiválasztása"));
        ToolTipProperties.SetText(selectWeek, SemanticProperties.GetDescription(selectWeek));
        selectWeek.Clicked += (_, _) =>
        {
            // Both the ISO year and the week number must parse as plain digits before ToggleWeek
            // is tried. Range checks happen in the selection, which signals problems through
            // ArgumentException or an empty week.
            if (!TryNumber(_weekYear, out var year) || !TryNumber(_weekNumber, out var week))
            {
                ShowWeekError();
                return;
            }
            ToggleWeek(year, week);
        };
        var weekInputs = new Grid { ColumnDefinitions = { new(GridLength.Star), new(GridLength.Star), new(44) }, ColumnSpacing = 8 };
        weekInputs.Add(new VerticalStackLayout { Spacing = 3, Children = { FieldLabel(Caption("ISO year", "ISO-Jahr", "ISO-év")), _weekYear } });
        weekInputs.Add(new VerticalStackLayout { Spacing = 3, Children = { FieldLabel( Text("Week")), _weekNumber } }, 1, 0);
        weekInputs.Add(selectWeek, 2, 0);

        // The start/end range only applies to Weekdays mode, and the ISO-week inputs only to
        // ExactDates mode. Switching mode re-renders, because enabled cells, week buttons and the
        // summary all depend on the kind.
        void ApplyMode()
        {
            selection.Kind = (CalendarScheduleKind)mode.SelectedIndex;
            range.IsVisible = selection.Kind == CalendarScheduleKind.Weekdays;
            weekInputs.IsVisible = selection.Kind == CalendarScheduleKind.ExactDates;
            RenderMonth();
        }
        mode.SelectedIndexChanged += (_, _) => ApplyMode();
        _previous = NavigationButton("CalendarPreviousMonth", "<", "Previous month", -1);
        _next = NavigationButton("CalendarNextMonth", ">", "Next month", 1);
        var today = ActionButton("CalendarToday", Caption("Today", "Heute", "Ma"), false);
        today.Clicked += (_, _) =>
        {
            // Jumps to the month containing the selection's Today, which is also the date
            // RenderMonth marks in bold.
            selection.MoveToMonth(selection.Today.Year, selection.Today.Month);
            RenderMonth();
        };
        var month = new Grid
        {
            ColumnDefinitions =
            {
                new(44),
                new(GridLength.Star),
                new(44),
                new(80)
            },
            ColumnSpacing = 4
        };
        month.Add(_previous);
        month.Add(_month, 1, 0);
        month.Add(_next, 2, 0);
        month.Add(today, 3, 0);

        // Column 0 holds ISO week numbers and columns 1–7 hold Monday to Sunday. Row 0 is a
        // 28-high heading, and six 40-high rows follow, enough for any month in a Monday-first
        // grid.
        for (var column = 0; column < 8; column++)
            _calendar.ColumnDefinitions.Add(new ColumnDefinition(40));
        _calendar.RowDefinitions.Add(new RowDefinition(28));
        for (var row = 0; row < 6; row++)
            _calendar.RowDefinitions.Add(new RowDefinition(40));

        var confirm = ActionButton("CalendarSave", "Save", true);
        var cancel = ActionButton("CalendarCancel", "Cancel", false);
        confirm.Clicked += async (_, _) =>
        {
            // Ignores further clicks once the page has started closing, so a double tap cannot
            // build and submit twice.
            if (_completed)
                return;
            try
            {
                // BuildSchedule signals invalid input with ArgumentException. That case keeps the
                // page open and shows a message instead of resolving Result.
                var schedule = selection.BuildSchedule();
                await CompleteAsync(schedule);
            }
            catch (ArgumentException)
            {
                // Picks the most specific message. Holiday conflicts only come up for exact dates
                // when holidays are excluded and a chosen date is one. A missing start date only
                // comes up in Weekdays mode. Everything else gets the generic message.
                _error.Text = selection.Kind == CalendarScheduleKind.ExactDates &&
                              selection.ExcludeAustrianPublicHolidays &&
                              selection.SelectedDates.Any(AustrianHolidayCalendar.IsPublicHoliday)
                    ? Caption(
                        "Remove selected holidays or include public holidays.",
                        "Ausgewählte Feiertage entfernen oder Feiertage zulassen.",
                        "Töröld a kijelölt ünnepnapokat, vagy engedélyezd az ünnepnapokat.")
                    : Text(selection.Kind == CalendarScheduleKind.Weekdays && selection.StartDate is null
                        ? "Choose a start date."
                        : "Choose valid days and dates.");
            }
        };
        // Cancelling resolves Result with null. CompleteAsync ignores the click if the page is
        // already closing.
        cancel.Clicked += async (_, _) => await CompleteAsync(null);
        var actions = new Grid { ColumnDefinitions = { new(GridLength.Star), new(GridLength.Star) }, ColumnSpacing = 12, AutomationId = "CalendarActions" };
        actions.Add(cancel);
        actions.Add(confirm, 1, 0);

        var configuration = new VerticalStackLayout
        {
            Spacing = 12,
            Children =
            {
                FieldLabel(Text("Mode")),
                mode,
                FieldLabel(Caption("Signing days", "Unterschriftstage", "Aláírási napok")),
                BuildWeekdayGrid(),
                range,
                exclusion,
                _error
            }
        };
        _configuration = new ScrollView { AutomationId = "CalendarConfiguration", Content = configuration };
        var legend = new HorizontalStackLayout
        {
            Spacing = 10,
            Children =
            {
                new BoxView { Color = Color.FromArgb("#FEE4E2"), WidthRequest = 16, HeightRequest = 16, VerticalOptions = LayoutOptions.Center },
                new Label
                {
                    Text = Caption("Public holiday", "Gesetzlicher Feiertag", "Munkaszüneti nap"),
                    TextColor = Color.FromArgb("#B42318"), FontSize = 12, VerticalTextAlignment = TextAlignment.Center
                }
            }
        };
        // Scrolls sideways, so a grid wider than the pane (at least 8 × 36 + 21 = 309 units) still
        // fits narrow windows. Its height is recomputed on every render.
        _calendarView = new ScrollView { Orientation = ScrollOrientation.Horizontal, Content = _calendar, HeightRequest = 286 };
        _monthView = new ScrollView
        {
            AutomationId = "CalendarMonthView",
            Content = new VerticalStackLayout
            {
                Spacing = 16,
                Children =
                {
                    monthPanel, month, weekInputs, _holidays, _calendarView, _signingDays, _summary, legend
                }
            }
        };
        _body.Add(_configuration);
        _body.Add(_monthView, 1, 0);

        var header = new Grid { ColumnDefinitions = { new(GridLength.Star), new(GridLength.Auto) }, ColumnSpacing = 12 };
        header.Add(new Label { Text = Title, TextColor = Color.FromArgb("#101828"), FontSize = 22, FontAttributes = FontAttributes.Bold });
        header.Add(new Label
        {
            AutomationId = "CalendarCountry", Text = Caption("Austria", "Österreich", "Ausztria"),
            TextColor = Color.FromArgb("#475467"), FontSize = 13, VerticalTextAlignment = TextAlignment.Center
        }, 1, 0);

        var root = new Grid
        {
            Padding = 24, RowSpacing = 20, MaximumWidthRequest = 960, HorizontalOptions = LayoutOptions.Fill,
            RowDefinitions = { new(GridLength.Auto), new(GridLength.Star), new(GridLength.Auto) }
        };
        root.Add(header);
        root.Add(_body, 0, 1);
        root.Add(actions, 0, 2);
        // Recomputes the layout and cell size each time the root grid is resized.
        root.SizeChanged += (_, _) => ApplyResponsiveLayout(root.Width);
        Content = root;
        // Must run last, because the RenderMonth call inside ApplyMode touches the buttons, labels
        // and inputs created above. It also shows or hides the range and week inputs for the
        // starting mode.
        ApplyMode();
    }

    /// <summary>
    /// Allows the full DateTime range, so the picker itself never clamps a date. The display format
    /// follows the short date pattern of the selection's language.
    /// </summary>
    private DatePicker DateControl(string id, DateOnly value) => new()
    {
        AutomationId = id,
        MinimumDate = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc),
        MaximumDate = DateTime.SpecifyKind(DateTime.MaxValue.Date, DateTimeKind.Utc),
        Date = value.ToDateTime(TimeOnly.MinValue),
        Format = CustomerUiText.Culture(_selection.Language).DateTimeFormat.ShortDatePattern,
        MinimumHeightRequest = 44,
        BackgroundColor = Colors.White,
        TextColor = Color.FromArgb("#101828")
    };

    private Label FieldLabel(string text) => new()
    {
        Text = text,
        TextColor = Color.FromArgb("#101828"),
        FontSize = 13
    };

    /// <summary>
    /// MaxLength 4 caps typed numbers at 9999. Values are written with the invariant culture, so
    /// TryNumber can read them back.
    /// </summary>
    private Entry NumberEntry(string id, int value) => new()
    {
        AutomationId = id,
        Text = value.ToString(CultureInfo.InvariantCulture),
        Keyboard = Keyboard.Numeric,
        MaxLength = 4,
        BackgroundColor = Colors.White,
        TextColor = Color.FromArgb("#101828"),
        MinimumHeightRequest = 44
    };

    /// <summary>
    /// NumberStyles.None accepts only digits, so signs, inner spaces and group separators fail.
    /// Null text also fails. Leading and trailing spaces are trimmed first.
    /// </summary>
    private static bool TryNumber(Entry entry, out int value) =>
        int.TryParse(entry.Text?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out value);

    private void ShowWeekError() => _error.Text = Caption(
        "Choose a valid ISO week, year and signing days.",
        "Gültige ISO-Woche, Jahr und Unterschriftstage wählen.",
        "Válassz érvényes ISO-hetet, évet és aláírási napokat.");

    /// <summary>
    /// Adds or removes every date the selection returns for the ISO week, then shows the month of
    /// the week's first date. An empty date list, or an ArgumentException from the selection, shows
    /// the week error and changes nothing.
    /// </summary>
    private void ToggleWeek(int year, int week)
    {
        try
        {
            var dates = _selection.WeekDates(year, week);
            if (dates.Count == 0)
            {
                ShowWeekError();
                return;
            }
            var first = dates[0];
            _selection.ToggleWeek(year, week);
            _selection.MoveToMonth(first.Year, first.Month);
            RenderMonth();
            // Written after RenderMonth on purpose: if the week starts in another month,
            // RenderMonth refills the inputs with that month's first week. Writing them afterwards
            // keeps the week just toggled visible.
            _weekYear.Text = year.ToString(CultureInfo.InvariantCulture);
            _weekNumber.Text = week.ToString(CultureInfo.InvariantCulture);
        }
        catch (ArgumentException)
        {
            ShowWeekError();
        }
    }

    private Button ActionButton(string id, string text, bool primary) => new()
    {
        AutomationId = id,
        Text = Text(text),
        BackgroundColor = primary ? Color.FromArgb("#0F5E8C") : Colors.White,
        TextColor = primary ? Colors.White : Color.FromArgb("#101828"),
        CornerRadius = 6,
        MinimumHeightRequest = 44
    };

    private Button NavigationButton(string id, string glyph, string description, int offset)
    {
        // The glyph is passed through ActionButton's text lookup like any other caption. The
        // localized description supplies the screen-reader text and tooltip.
        var button = ActionButton(id, glyph, false);
        button.WidthRequest = 44;
        button.Padding = 0;
        SemanticProperties.SetDescription(button, Text(description));
        ToolTipProperties.SetText(button, Text(description));
        button.Clicked += (_, _) =>
        {
            // Moves by offset months (-1 or +1). RenderMonth then disables either button when
            // CanMoveMonth reports that no further move is possible.
            _selection.MoveMonth(offset);
            RenderMonth();
        };
        return button;
    }

    private void ApplyResponsiveLayout(double width)
    {
        // Below 760 units wide, the configuration goes full width in a 230-high top row and the
        // month view drops into the star row beneath it. Otherwise the two panes sit side by side.
        var compact = width < 760;
        _body.ColumnDefinitions[0].Width = compact ? GridLength.Star : new GridLength(248);
        _body.ColumnDefinitions[1].Width = compact ? new GridLength(0) : GridLength.Star;
        _body.RowDefinitions[0].Height = compact ? new GridLength(230) : GridLength.Star;
        _body.RowDefinitions[1].Height = compact ? GridLength.Star : new GridLength(0);
        Grid.SetColumn(_monthView, compact ? 0 : 1);
        Grid.SetRow(_monthView, compact ? 1 : 0);

        // Width left for the calendar: minus 48 for the root padding, minus 276 in the wide layout
        // (the 248 configuration column plus 28 spacing), minus 21 for the seven cell gaps. At
        // width 960: 960 − 48 − 276 − 21 = 615, and 615 / 8 = 76.9, which clamps to 52. At width
        // 400 (compact): 331 / 8 = 41.4, which floors to 41.
        var available = width - 48 - (compact ? 0 : 276) - 21;
        var next = Math.Clamp(Math.Floor(available / 8), 36, 52);
        // Size events arrive often. Skipping changes under 0.1 avoids rebuilding the whole grid
        // when the cell size would stay the same.
        if (Math.Abs(next - _cellSize) < 0.1)
            return;
        _cellSize = next;
        _calendar.WidthRequest = _cellSize * 8 + 21;
        foreach (var column in _calendar.ColumnDefinitions)
            column.Width = _cellSize;
        RenderMonth();
    }

    /// <summary>
    /// Looks up every holiday name the calendar lists for the date and joins several with " / ". A
    /// date without an entry gives an empty string. Known German names are translated through
    /// Caption, German keeps the name as it is, and unknown names pass through untranslated.
    /// </summary>
    private string HolidayName(DateOnly date) => string.Join(
        " / ",
        AustrianHolidayCalendar.Holidays(date.Year).GetValueOrDefault(date, []).Select(name => name switch
        {
            "Neujahr" => Caption("New Year's Day", name, "Újév"),
            "Heilige Drei Könige" => Caption("Epiphany", name, "Vízkereszt"),
            "Ostermontag" => Caption("Easter Monday", name, "Húsvéthétfő"),
            "Staatsfeiertag" => Caption("Labour Day", name, "A munka ünnepe"),
            "Christi Himmelfahrt" => Caption("Ascension Day", name, "Áldozócsütörtök"),
            "Pfingstmontag" => Caption("Whit Monday", name, "Pünkösdhétfő"),
            "Fronleichnam" => Caption("Corpus Christi", name, "Úrnapja"),
            "Mariä Himmelfahrt" => Caption("Assumption Day", name, "Nagyboldogasszony"),
            "Nationalfeiertag" => Caption("Austrian National Day", name, "Osztrák nemzeti ünnep"),
            "Allerheiligen" => Caption("All Saints' Day", name, "Mindenszentek"),
            "Mariä Empfängnis" => Caption("Immaculate Conception", name, "Szeplőtelen fogantatás"),
            "Christtag" => Caption("Christmas Day", name, "Karácsony"),
            "Stefanitag" => Caption("St Stephen's Day", name, "Karácsony másnapja"),
            _ => name
        }));

    private void RenderMonth()
    {
        // A Weekdays schedule with no start date cannot be saved. The Set start date button and
        // the message stay up until one is chosen.
        var needsStart = _selection.Kind == CalendarScheduleKind.Weekdays && _selection.StartDate is null;
        _setStart.IsVisible = needsStart;
        // Every render clears any earlier error, so a validation message only lasts until the next
        // change that re-renders.
        _error.Text = needsStart ? Text("Choose a start date.") : "";
        _month.Text = _selection.Month.ToString("Y", CustomerUiText.Culture(_selection.Language));

        if (_navigationMonth != _selection.Month)
        {
            _navigationMonth = _selection.Month;
            _monthPicker.SelectedIndex = _selection.Month.Month - 1;
            _year.Text = _selection.Month.Year.ToString(CultureInfo.InvariantCulture);
            var week = IsoWeekIdentity.FromDate(_selection.Month);
            _weekYear.Text = week.WeekYear.ToString(CultureInfo.InvariantCulture);
            _weekNumber.Text = week.WeekNumber.ToString(CultureInfo.InvariantCulture);
        }

        _previous.IsEnabled = _selection.CanMoveMonth(-1);
        _next.IsEnabled = _selection.CanMoveMonth(1);
        // The grid is rebuilt from scratch each time. Old buttons and their click handlers are
        // dropped, and the row and column definitions are kept.
        _calendar.Children.Clear();
        _calendar.Add(new Label
        {
            AutomationId = "CalendarWeekHeading",
            Text = Text("Week"),
            TextColor = Color.FromArgb("#101828"),
            FontSize = 11,
            HorizontalTextAlignment = TextAlignment.Center
        });
        for (var column = 0; column < 7; column++)
        {
            _calendar.Add(new Label
            {
                Text = CustomerUiText.Culture(_selection.Language).DateTimeFormat
                    .GetShortestDayName((DayOfWeek)RecurringCalendarSelection.MondayFirstDays[column]),
                TextColor = Color.FromArgb("#101828"), FontSize = 11,
                HorizontalTextAlignment = TextAlignment.Center
            }, column + 1, 0);
        }
        // Number of blank cells before day 1 in a Monday-first row. DayOfWeek counts Sunday as 0,
        // so Sunday gives (0 + 6) % 7 = 6 and Monday gives 0. A month starting on Wednesday (3)
        // gets 2. This relies on the selection's Month being the first day of the month.
        var leading = ((int)_selection.Month.DayOfWeek + 6) % 7;
        var days = DateTime.DaysInMonth(_selection.Month.Year, _selection.Month.Month);
        // Ceiling of (leading + days) / 7. For example, 31 days starting on a Sunday gives (6 + 31
        // + 6) / 7 = 6 rows, and a 28-day February starting on a Monday gives 34 / 7 = 4 rows.
        var rows = (leading + days + 6) / 7;
        // Unused rows get zero height, so short months collapse instead of leaving empty space.
        for (var row = 1; row <= 6; row++)
            _calendar.RowDefinitions[row].Height = row <= rows ? _cellSize : 0;
        // 28 for the heading row, each row's cell plus 3 spacing, and 8 spare. Five rows of 40
        // give 28 + 5 × 43 + 8 = 251.
        _calendarView.HeightRequest = 28 + rows * (_cellSize + 3) + 8;
        for (var row = 0; row < 6; row++)
        {
            // Zero-based offset from day 1 to this row's Monday. It is negative in the first row
            // when the month starts mid-week, and the loop stops once a row would begin after the
            // last day.
            var first = row * 7 - leading;
            if (first >= days)
                break;
            // Using the first in-month day of the row is enough to find its ISO week, since every
            // cell in a row falls in the same Monday-to-Sunday week.
            var day = _selection.Month.AddDays(Math.Max(0, first));
            var week = IsoWeekIdentity.FromDate(day);
            // Week dates are only requested while the mask holds at least one of the seven day
            // bits and nothing above them. Otherwise the list is empty and the week never shows as
            // selected.
            var fullWeek = _selection.WeekdayMask is > 0 and <= 0x7F
                ? _selection.WeekDates(week.WeekYear, week.WeekNumber)
                : Array.Empty<DateOnly>();
            // A week number is highlighted only in ExactDates mode, and only when every date the
            // selection returns for that week is selected.
            var weekSelected = _selection.Kind == CalendarScheduleKind.ExactDates && fullWeek.Count > 0 &&
                               fullWeek.All(_selection.IsSelected);
            var weekButton = new Button
            {
                AutomationId = $"CalendarWeek{week.WeekYear}-{week.WeekNumber}",
                Text = week.WeekNumber.ToString(),
                TextColor = weekSelected ? Colors.White : Color.FromArgb("#101828"),
                BackgroundColor = weekSelected ? Color.FromArgb("#0F5E8C") : Colors.White,
                FontSize = 11,
                WidthRequest = _cellSize,
                HeightRequest = _cellSize,
                MinimumHeightRequest = _cellSize,
                Padding = 0,
                CornerRadius = 4,
                IsEnabled = _selection.Kind == CalendarScheduleKind.ExactDates
            };
            SemanticProperties.SetDescription(weekButton, CalendarDocumentPresentation.Week(week, _selection.Language));
            ToolTipProperties.SetText(weekButton, SemanticProperties.GetDescription(weekButton));
            weekButton.Clicked += (_, _) =>
            {
                ToggleWeek(week.WeekYear, week.WeekNumber);
            };
            _calendar.Add(weekButton, 0, row + 1);

            for (var column = 0; column < 7; column++)
            {
                // Cells whose day offset falls before day 1 or after the last day get no button
                // and stay empty.
                var number = first + column;
                if (number < 0 || number >= days)
                    continue;
                var date = _selection.Month.AddDays(number);
                var selected = _selection.IsSelected(date);
                var holiday = AustrianHolidayCalendar.IsPublicHoliday(date);
                var weekend = date.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;
                // Holidays stay enabled, as do dates the selection allows. In ExactDates mode,
                // already selected dates also stay enabled so they can be removed. The background
                // goes holiday first, then selected, then weekend, so a selected holiday is marked
                // by a 2-wide border instead. Today gets a 1-wide border and bold text.
                var button = new Button
                {
                    AutomationId = "CalendarDate" + date.ToString("yyyy-MM-dd"),
                    Text = date.Day.ToString(),
                    WidthRequest = _cellSize,
                    HeightRequest = _cellSize,
                    MinimumHeightRequest = _cellSize,
                    Padding = 0,
                    FontSize = 13,
                    CornerRadius = 6,
                    IsEnabled = (holiday ||
                                _selection.IsAllowed(date) ||
                                (_selection.Kind == CalendarScheduleKind.ExactDates && selected)),
                    BackgroundColor = holiday ? Color.FromArgb("#FEE4E2")
                        : selected ? Color.FromArgb("#0F5E8C")
                        : weekend ? Color.FromArgb("#F2F4F7")
                        : Colors.White,
                    TextColor = holiday ? Color.FromArgb("#B42318") : selected ? Colors.White : Color.FromArgb("#101828"),
                    BorderColor = Color.FromArgb("#0F5E8C"),
                    BorderWidth = holiday && selected ? 2 : date == _selection.Today ? 1 : 0,
                    FontAttributes = date == _selection.Today ? FontAttributes.Bold : FontAttributes.None
                };
                // Long date, the holiday name when there is one, and the selected state. This
                // string is both the screen-reader text and the tooltip.
                var description = CustomerUiText.Format("{0:D}", _selection.Language, date) +
                    (holiday ? ", " + HolidayName(date) : "") +
                    ", " + Text(selected ? "Selected" : "Not selected");
                SemanticProperties.SetDescription(button, description);
                ToolTipProperties.SetText(button, description);
                button.Clicked += (_, _) =>
                {
                    // Clicks only change anything in ExactDates mode, and only for dates that are
                    // allowed or already selected. An enabled holiday the selection does not allow
                    // does nothing until it is allowed.
                    if (_selection.Kind == CalendarScheduleKind.ExactDates &&
                        (_selection.IsAllowed(date) || _selection.IsSelected(date)))
                    {
                        _selection.ToggleDate(date);
                        RenderMonth();
                    }
                };
                _calendar.Add(button, column + 1, row + 1);
            }
        }

        // The summary shows at most six dates and a count of the rest. With nine dates, it shows
        // six followed by " +3". The tooltip and description carry the full list.
        var selectedDates = _selection.SelectedDates;
        _summary.IsVisible = _selection.Kind == CalendarScheduleKind.ExactDates;
        var full = string.Join(", ", selectedDates.Select(date => CustomerUiText.Format("{0:d}", _selection.Language, date)));
        _summary.Text = string.Join(", ", selectedDates.Take(6).Select(date => CustomerUiText.Format("{0:d}", _selection.Language, date)))
                        + (selectedDates.Count > 6 ? $" +{selectedDates.Count - 6}" : "");
        ToolTipProperties.SetText(_summary, full);
        SemanticProperties.SetDescription(_summary, full);
        // In ExactDates mode, this is the number of entries in SelectedDates. In Weekdays mode, it
        // counts the dates of the displayed month that IsAllowed accepts.
        var signingDays = _selection.Kind == CalendarScheduleKind.ExactDates
            ? selectedDates.Count
            : Enumerable.Range(0, days).Count(day => _selection.IsAllowed(_selection.Month.AddDays(day)));
        _signingDays.Text = string.Format(CustomerUiText.Culture(_selection.Language),
            Caption("{0} signing days", "{0} Unterschriftstage", "{0} aláírási nap"), signingDays);
        _holidays.Children.Clear();
        // Lists the displayed month's holidays in date order. The list is cleared first, since it
        // is rebuilt on every render.
        foreach (var date in AustrianHolidayCalendar.Holidays(_selection.Month.Year).Keys
                     .Where(date => date.Month == _selection.Month.Month).Order())
        {
            var holidayGrid = new Grid { ColumnDefinitions = { new(3), new(GridLength.Star) }, ColumnSpacing = 10 };
            holidayGrid.Add(new BoxView { Color = Color.FromArgb("#B42318"), WidthRequest = 3 });
            holidayGrid.Add(new Label
            {
                AutomationId = "CalendarHoliday" + date.ToString("yyyy-MM-dd"),
                Text = CustomerUiText.Format("{0:d}", _selection.Language, date) + "  ·  " + HolidayName(date),
                TextColor = Color.FromArgb("#B42318"), FontSize = 13,
                LineBreakMode = LineBreakMode.WordWrap
            }, 1, 0);
            _holidays.Add(holidayGrid);
        }
    }

    /// <summary>
    /// Sets _completed before awaiting the close callback, because popping the modal raises
    /// OnDisappearing. That handler then sees the flag and does not resolve Result with null ahead
    /// of the real schedule. If closing throws, Result faults with that exception instead.
    /// </summary>
    private async Task CompleteAsync(CalendarSchedule? schedule)
    {
        if (_completed)
            return;
        _completed = true;
        try
        {
            await _close();
            _completion.TrySetResult(schedule);
        }
        catch (Exception exception)
        {
            _completion.TrySetException(exception);
        }
    }

    /// <summary>
    /// Covers the page leaving without Save or Cancel: Result still completes, with null, so
    /// awaiting callers are never left waiting.
    /// </summary>
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        if (!_completed)
        {
            _completed = true;
            _completion.TrySetResult(null);
        }
    }
}
