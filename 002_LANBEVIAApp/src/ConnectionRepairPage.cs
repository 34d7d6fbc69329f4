// 接続診断の結果を段階ごとに分けて見せる修復ページ。
using Microsoft.Maui.Layouts;
using LANBEVIA.App.Services;

namespace LANBEVIA.App;

/// <summary>
/// Hosts a connection diagnosis: it runs the injected check, maps each returned step onto a
/// pre-built row, and locks its buttons while a run or a navigation is in progress. The page-wide
/// token, the navigation flag and the active-run fields together keep at most one diagnosis on
/// screen and stop stale results after leaving.
/// </summary>
public sealed class ConnectionRepairPage : ContentPage
{
    /// <summary>
    /// The delegate that produces a diagnosis; it receives a token linked to both the caller's
    /// token and the page lifetime.
    /// </summary>
    private readonly Func<CancellationToken, Task<LanConnectionDiagnosis>> _checkConnection;
    private readonly int _language;
    private readonly Color _foreground;
    private readonly Color _muted;
    private readonly Label _summary;
    private readonly Label _checklist;
    private readonly ActivityIndicator _busy;
    private readonly Button _retry;
    private readonly Button _pairAgain;
    private readonly Button _back;
    private readonly Func<Task> _close;
    /// <summary>
    /// Filled once in the constructor with one entry per LanConnectionCheck value; results are
    /// looked up here by step.Check.
    /// </summary>
    private readonly Dictionary<LanConnectionCheck, (Label Status, Label Detail)> _rows = [];
    /// <summary>
    /// Lets only one RunDiagnosisCoreAsync body touch the rows at a time; it is released in that
    /// method's finally.
    /// </summary>
    private readonly SemaphoreSlim _runGate = new(1, 1);
    /// <summary>
    /// Cancelled in OnDisappearing and linked into every run, so leaving the page stops any
    /// in-flight check and blocks later runs.
    /// </summary>
    private readonly CancellationTokenSource _pageCancellation = new();
    /// <summary>
    /// The linked source of the run currently holding the gate, so InvokeNavigationAsync can cancel
    /// it; null between runs.
    /// </summary>
    private CancellationTokenSource? _activeCheck;
    /// <summary>
    /// The most recently started run, shared by concurrent callers of RunDiagnosisAsync.
    /// </summary>
    private Task<LanConnectionDiagnosis>? _activeTask;
    /// <summary>
    /// 0 or 1, changed only through Interlocked; once it is 1, new runs are refused and every
    /// button is disabled.
    /// </summary>
    private int _navigating;
    /// <summary>
    /// Makes the automatic first diagnosis happen only on the first appearance.
    /// </summary>
    private bool _appeared;
    /// <summary>
    /// Seeded from the service in the second constructor and then overwritten by each diagnosis
    /// result; it decides whether Pair again can be enabled.
    /// </summary>
    private bool _isHub;

    // 最新の診断スナップショットだけを保持する。
    public LanConnectionDiagnosis? LastDiagnosis { get; private set; }
    /// <summary>
    /// Lets navigation wait for the current run to unwind; with no run it is already completed.
    /// </summary>
    internal Task DrainTask => _activeTask ?? Task.CompletedTask;

    /// <summary>
    /// Builds the whole layout up front, picking every color from the light flag; nothing runs
    /// until the page appears.
    /// </summary>
    public ConnectionRepairPage(
        int language,
        bool light,
        Func<CancellationToken, Task<LanConnectionDiagnosis>> check,
        Func<Task> pairAgain,
        Func<Task> close)
    {
        _checkConnection = check;
        _close = close;
        _language = language;
        Title = ConnectionRepairText.Title(language);
        BackgroundColor = Color.FromArgb(light ? "#F5F7FA" : "#20252B");
        _foreground = Color.FromArgb(light ? "#182230" : "#F1F5F9");
        _muted = Color.FromArgb(light ? "#667085" : "#B9C0C9");
        var surface = Color.FromArgb(light ? "#FFFFFF" : "#2C323A");
        var line = Color.FromArgb(light ? "#D0D5DD" : "#47505B");

        // 項目と状態は行ごとに並べて置き、失敗した段階と次にやることを読み取りやすくする。
        var rows = new VerticalStackLayout { Spacing = 0, Padding = new Thickness(20, 8) };
        // Each row starts as NotChecked with its detail hidden; AutomationIds are built from the
        // enum member name, e.g. ConnectionRepairHubNotFoundStatus if such a member exists.
        foreach (var checkItem in Enum.GetValues<LanConnectionCheck>())
        {
            var title = TextLabel(ConnectionRepairText.CheckTitle(checkItem, language), 14);
            title.FontAttributes = FontAttributes.Bold;
            title.AutomationId = $"ConnectionRepair{checkItem}Title";
            var status = TextLabel(
                ConnectionRepairText.Status(LanConnectionCheckStatus.NotChecked, language), 12);
            status.AutomationId = $"ConnectionRepair{checkItem}Status";
            status.TextColor = _muted;
            status.HorizontalTextAlignment = TextAlignment.End;
            status.MaximumWidthRequest = 150;
            var titleRow = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 12
            };
            titleRow.Add(title);
            titleRow.Add(status, 1, 0);
            var detail = TextLabel("", 13);
            detail.AutomationId = $"ConnectionRepair{checkItem}Detail";
            detail.TextColor = _muted;
            detail.IsVisible = false;
            rows.Children.Add(new VerticalStackLayout
            {
                Padding = new Thickness(0, 14), Spacing = 5,
                Children = { titleRow, detail }
            });
            rows.Children.Add(new BoxView { HeightRequest = 1, Color = line, HorizontalOptions = LayoutOptions.Fill });
            // Registering the labels here is what allows results and ResetRows to reach every row
            // later.
            _rows.Add(checkItem, (status, detail));
        }

        // The checklist sits at the end of the scrolled rows and stays hidden until a diagnosis
        // reports one of the issues that needs manual steps.
        _checklist = TextLabel("", 13);
        _checklist.AutomationId = "ConnectionRepairChecklist";
        _checklist.Margin = new Thickness(0, 18, 0, 8);
        _checklist.IsVisible = false;
        rows.Children.Add(_checklist);
        _summary = TextLabel(
            ConnectionRepairText.Status(LanConnectionCheckStatus.NotChecked, language), 14);
        _summary.AutomationId = "ConnectionRepairSummary";
        _busy = new ActivityIndicator
        {
            AutomationId = "ConnectionRepairBusy",
            Color = Color.FromArgb("#116A9B"),
            WidthRequest = 24,
            HeightRequest = 24,
            IsVisible = false
        };
        var header = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 12,
            Padding = new Thickness(20, 20, 20, 8)
        };
        var titleLabel = TextLabel(Title, 22);
        titleLabel.FontAttributes = FontAttributes.Bold;
        header.Add(new VerticalStackLayout { Spacing = 8, Children = { titleLabel, _summary } });
        header.Add(_busy, 1, 0);
        _retry = Action("ConnectionRepairRetry", ConnectionRepairText.Retry(language), true);
        _retry.ImageSource = "ui_refresh_cw_white.png";
        // Retry goes through RunForUiAsync so that failures are absorbed instead of escaping the
        // event handler.
        _retry.Clicked += async (_, _) => await RunForUiAsync();
        _pairAgain = Action("ConnectionRepairPairAgain", ConnectionRepairText.PairAgain(language), false);
        _pairAgain.ImageSource = "ui_tablet_normal.png";
        _pairAgain.Clicked += async (_, _) => await InvokeNavigationAsync(pairAgain);
        _back = Action("ConnectionRepairBack", ConnectionRepairText.Back(language), false);
        _back.ImageSource = "ui_arrow_left_normal.png";
        _back.Clicked += async (_, _) => await InvokeNavigationAsync(close);
        var actions = new FlexLayout
        {
            Direction = FlexDirection.Column,
            Wrap = FlexWrap.Wrap,
            JustifyContent = FlexJustify.Center,
            AlignItems = FlexAlignItems.Center,
            Padding = new Thickness(16, 8)
        };
        actions.Children.Add(_retry);
        actions.Children.Add(_pairAgain);
        actions.Children.Add(_back);
        var content = new Grid
        {
            MaximumWidthRequest = 780,
            HorizontalOptions = LayoutOptions.Fill,
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)
            }
        };
        content.Add(header);
        // The middle row is Star sized, so only the checks scroll while the header and buttons
        // stay in place.
        content.Add(new ScrollView { Content = rows }, 0, 1);
        content.Add(actions, 0, 2);
        Content = content;

        // Only Retry is primary: it is filled with the accent color and has no border, while the
        // other buttons are outlined on the surface color.
        Button Action(string id, string text, bool primary) => new()
        {
            AutomationId = id,
            Text = text,
            CornerRadius = 6,
            MinimumHeightRequest = 48,
            Padding = new Thickness(14, 10),
            Margin = new Thickness(4),
            BackgroundColor = primary ? Color.FromArgb("#116A9B") : surface,
            TextColor = primary ? Colors.White : _foreground,
            BorderColor = line,
            BorderWidth = primary ? 0 : 1
        };
    }

    /// <summary>
    /// Adapts a LanSyncService by passing its DiagnoseConnectionAsync as the check delegate.
    /// </summary>
    public ConnectionRepairPage(
        LanSyncService service,
        int language,
        bool light,
        Func<Task> pairAgain,
        Func<Task> close)
        : this(language, light, service.DiagnoseConnectionAsync, pairAgain, close)
    {
        // Hub mode cannot pair again; keep the diagnosis view observational there.
        _isHub = service.IsHub;
        _pairAgain.IsEnabled = !_isHub;
    }

    // 再入しても、実行中の診断を常に一つに保つ。
    public Task<LanConnectionDiagnosis> RunDiagnosisAsync(CancellationToken cancellationToken = default)
    {
        // A run is refused with an already-cancelled task once the page has disappeared or a
        // navigation has started.
        if (_pageCancellation.IsCancellationRequested || Volatile.Read(ref _navigating) != 0)
            return Task.FromCanceled<LanConnectionDiagnosis>(new CancellationToken(true));
        var activeTask = _activeTask;
        // While a run is unfinished, later callers only wait on it. Their own token ends their
        // wait but not the run, whereas the first caller's token is linked into the run and
        // cancels it for everyone.
        return activeTask is { IsCompleted: false }
            ? activeTask.WaitAsync(cancellationToken)
            : _activeTask = RunDiagnosisCoreAsync(cancellationToken);
    }

    private async Task<LanConnectionDiagnosis> RunDiagnosisCoreAsync(CancellationToken cancellationToken)
    {
        // The linked source fires on either the caller's cancellation or the page lifetime, and it
        // is disposed when the method exits.
        using var check = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, _pageCancellation.Token);
        // If cancellation happens while waiting for the gate, the exception leaves before the try
        // block, so the gate is not released and the rows are left untouched.
        await _runGate.WaitAsync(check.Token);
        _activeCheck = check;
        try
        {
            LastDiagnosis = null;
            ResetRows();
            SetBusy(true);
            _summary.Text = ConnectionRepairText.Checking(_language);
            var diagnosis = await _checkConnection(check.Token);
            // A result that arrives after cancellation is thrown away here instead of being drawn
            // onto a page that is being left.
            check.Token.ThrowIfCancellationRequested();
            LastDiagnosis = diagnosis;
            _isHub = diagnosis.IsHub;
            _summary.Text = ConnectionRepairText.Summary(diagnosis, _language);
            foreach (var step in diagnosis.Steps)
            {
                var row = _rows[step.Check];
                row.Status.Text = ConnectionRepairText.Status(step.Status, _language);
                // Passed is shown green and Failed red; every other status keeps the muted color.
                row.Status.TextColor = step.Status switch
                {
                    LanConnectionCheckStatus.Passed => Color.FromArgb("#238636"),
                    LanConnectionCheckStatus.Failed => Color.FromArgb("#D92D20"),
                    _ => _muted
                };
                row.Detail.Text = ConnectionRepairText.Detail(step, diagnosis, _language);
                // Steps without detail text keep their detail label collapsed.
                row.Detail.IsVisible = row.Detail.Text.Length > 0;
            }

            // The checklist is shown when any step reports one of these four issues. When
            // PcAddress is null or whitespace, the AddressMissing text is put in place of the
            // address.
            var needsManualChecklist = diagnosis.Steps.Any(step => step.Issue is
                LanConnectionIssue.HubNotFound or LanConnectionIssue.RoutePublicationMissing
                or LanConnectionIssue.DirectReachabilityFailed or LanConnectionIssue.HealthRejected);
            _checklist.IsVisible = needsManualChecklist;
            if (needsManualChecklist)
            {
                var address = diagnosis.PcAddress;
                _checklist.Text = ConnectionRepairText.Checklist(
                    _language, string.IsNullOrWhiteSpace(address)
                        ? ConnectionRepairText.AddressMissing(_language) : address);
            }
            return diagnosis;
        }
        catch (OperationCanceledException)
        {
            // Cancellation clears the partial results and shows the cancelled summary, then
            // rethrows so that waiters see the cancellation.
            LastDiagnosis = null;
            ResetRows();
            _summary.Text = ConnectionRepairText.Cancelled(_language);
            throw;
        }
        catch
        {
            LastDiagnosis = null;
            ResetRows();
            _summary.Text = ConnectionRepairText.Unavailable(_language);
            throw;
        }
        finally
        {
            // The active-run field is cleared before the using statement disposes the source, so
            // navigation never cancels a finished run.
            _activeCheck = null;
            SetBusy(false);
            _runGate.Release();
        }
    }

    private Label TextLabel(string text, double size) => new()
    {
        Text = text,
        FontSize = size,
        TextColor = _foreground,
        LineBreakMode = LineBreakMode.WordWrap
    };

    /// <summary>
    /// Returns every row to NotChecked with its detail hidden and hides the checklist; the summary
    /// text is left to the caller.
    /// </summary>
    private void ResetRows()
    {
        foreach (var row in _rows.Values)
        {
            row.Status.Text = ConnectionRepairText.Status(LanConnectionCheckStatus.NotChecked, _language);
            row.Status.TextColor = _muted;
            row.Detail.Text = "";
            row.Detail.IsVisible = false;
        }
        _checklist.IsVisible = false;
    }

    /// <summary>
    /// Back ignores the busy state so the user can leave during a run. For example, during a run on
    /// a non-hub page, Retry and Pair again are disabled and Back is enabled.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy.IsRunning = busy;
        _busy.IsVisible = busy;
        var navigating = Volatile.Read(ref _navigating) != 0;
        var pageActive = !_pageCancellation.IsCancellationRequested;
        _retry.IsEnabled = !busy && !navigating && pageActive;
        _pairAgain.IsEnabled = !busy && !_isHub && !navigating && pageActive;
        _back.IsEnabled = !navigating && pageActive;
    }

    /// <summary>
    /// Fire-and-forget callers cannot observe exceptions, so cancellation is ignored here and any
    /// other failure only updates the summary.
    /// </summary>
    private async Task RunForUiAsync()
    {
        try { await RunDiagnosisAsync(); }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            _summary.Text = ConnectionRepairText.Unavailable(_language);
        }
    }

    // 診断を止めてから画面遷移し、古い結果を現在の画面へ戻さない。
    private async Task InvokeNavigationAsync(Func<Task> action)
    {
        // The compare-exchange lets only the first of several rapid taps proceed; the rest return
        // at once.
        if (_pageCancellation.IsCancellationRequested ||
            Interlocked.CompareExchange(ref _navigating, 1, 0) != 0) return;
        // Reapplies the enabled rules with the navigating flag now set, keeping the spinner as it
        // is while disabling all three buttons.
        SetBusy(_busy.IsRunning);
        try
        {
            _activeCheck?.Cancel();
            // Waiting for the run lets its cancelled summary and reset finish before the
            // navigation action runs; its outcome is ignored.
            try { await DrainTask; }
            catch (OperationCanceledException) { }
            catch (Exception) { }
            await action();
        }
        catch (Exception)
        {
            _summary.Text = ConnectionRepairText.Unavailable(_language);
            // After a failed navigation on a page that is still active, the lock is lifted and the
            // buttons come back so the user can try again. After a successful one the flag stays
            // set.
            if (!_pageCancellation.IsCancellationRequested)
            {
                Interlocked.Exchange(ref _navigating, 0);
                SetBusy(false);
            }
        }
    }

    protected override bool OnBackButtonPressed()
    {
        // Returning true consumes the system back, and the exit goes through the same
        // cancel-then-navigate path as the Back button.
        _ = InvokeNavigationAsync(_close);
        return true;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        if (_appeared) return;
        _appeared = true;
        _ = RunForUiAsync();
    }

    protected override void OnDisappearing()
    {
        // 戻っていった画面の診断結果が残っている画面へ表示されないように止める。
        Interlocked.Exchange(ref _navigating, 1);
        // This cannot be undone, so the page never runs a diagnosis or navigates again, even if it
        // is shown again later.
        _pageCancellation.Cancel();
        base.OnDisappearing();
    }
}
