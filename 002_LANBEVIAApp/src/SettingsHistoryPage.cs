/*
 * Shows a list of recorded settings changes, previews restoring one of them, and applies the
 * restore after the user confirms. Appearing triggers RefreshAsync, which fills one row per entry.
 * A row's button calls SelectEntryAsync, which prepares a restore request, stores it in
 * SelectedRestore and builds the preview. The apply button runs RestoreSelectedAsync, which asks
 * for confirmation, restores through the history service, reloads rows and raises
 * RestoreCompleted. The _busy flag makes these operations exclusive, _lifetime cancels pending
 * work once the page closes, and Close completes the Completion task that ShowAsync waits on.
 */
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;

namespace LANBEVIA.App;

public sealed class SettingsHistoryPage : ContentPage
{
    readonly SettingsHistoryService _history;
    /// <summary>
    /// Passed to the history service to read a target's live value when preparing or applying a
    /// restore; the result may be null.
    /// </summary>
    readonly Func<SettingsHistoryTarget, CancellationToken, Task<SettingsHistoryCurrent?>> _readCurrent;
    readonly SettingsHistoryRestoreHandler _restore;
    /// <summary>
    /// Defaults to the page's own alert dialog, but a caller can supply another confirmation, for
    /// example one that answers without a dialog.
    /// </summary>
    readonly Func<SettingsHistoryRestoreRequest, Task<bool>> _confirm;
    /// <summary>
    /// Cancelled by Close and linked into every operation's token, so loads and restores still
    /// pending stop once the page is closed.
    /// </summary>
    readonly CancellationTokenSource _lifetime = new();
    readonly VerticalStackLayout _rows = new() { Padding = new Thickness(16, 4), Spacing = 0 };
    readonly VerticalStackLayout _preview;
    readonly Label _status;
    readonly Label _empty;
    readonly Button _apply;
    readonly Button _refresh;
    readonly Color _foreground;
    readonly Color _muted;
    readonly Color _divider;
    readonly int _language;
    /// <summary>
    /// Continuations run asynchronously so that code awaiting Completion does not run inline inside
    /// Close, which is called from OnDisappearing and the back-button handler.
    /// </summary>
    readonly TaskCompletionSource _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Set only through SetBusy; while true, RefreshAsync, SelectEntryAsync and
    /// RestoreSelectedAsync return at once instead of overlapping.
    /// </summary>
    bool _busy;

    public SettingsHistoryPage(
        SettingsHistoryService history,
        Func<SettingsHistoryTarget, CancellationToken, Task<SettingsHistoryCurrent?>> readCurrent,
        SettingsHistoryRestoreHandler restore,
        int language = 0,
        bool light = true,
        Func<SettingsHistoryRestoreRequest, Task<bool>>? confirm = null)
    {
        _history = history;
        _readCurrent = readCurrent;
        _restore = restore;
        _language = language;
        _confirm = confirm ?? ConfirmAsync;
        Title = SettingsHistoryText.Title(language);
        // The light flag selects one of two fixed palettes; LoadRowsAsync later infers it again by
        // comparing the background with white.
        BackgroundColor = Color.FromArgb(light ? "#FFFFFF" : "#202124");
        _foreground = Color.FromArgb(light ? "#202124" : "#F4F5F6");
        _muted = Color.FromArgb(light ? "#555B62" : "#BAC0C7");
        _divider = Color.FromArgb(light ? "#DDE1E5" : "#44484E");
        var title = Text(Title, 20);
        title.FontAttributes = FontAttributes.Bold;
        _refresh = Tool("SettingsHistoryRefresh", "ui_refresh_cw_normal.png", SettingsHistoryText.Pick(language, "Refresh", "Aktualisieren", "Frissítés"), light);
        _refresh.Clicked += async (_, _) => await RefreshAsync();
        var close = Tool("SettingsHistoryClose", "ui_arrow_left_normal.png", SettingsHistoryText.Pick(language, "Back", "Zurück", "Vissza"), light);
        close.Clicked += (_, _) => Close();
        var header = new Grid { Padding = new Thickness(16, 12), ColumnSpacing = 8 };
        header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        header.Add(close);
        header.Add(title, 1);
        header.Add(_refresh, 2);
        _empty = Text(SettingsHistoryText.Empty(language), 14);
        _empty.AutomationId = "SettingsHistoryEmpty";
        _empty.IsVisible = false;
        _preview = new VerticalStackLayout { Spacing = 8, IsVisible = false };
        _status = Text(string.Empty, 13);
        _status.AutomationId = "SettingsHistoryStatus";
        _status.IsVisible = false;
        _apply = new Button
        {
            AutomationId = "SettingsHistoryRestore",
            Text = SettingsHistoryText.Restore(language),
            ImageSource = "ui_undo2_white.png",
            CornerRadius = 6,
            MinimumHeightRequest = 48,
            Padding = new Thickness(16, 8),
            BackgroundColor = Color.FromArgb("#246B4D"),
            TextColor = Colors.White,
            IsEnabled = false,
            HorizontalOptions = LayoutOptions.End
        };
        _apply.Clicked += async (_, _) => await RestoreSelectedAsync();
        var bottom = new VerticalStackLayout { Spacing = 8, Padding = new Thickness(16, 12) };
        // The preview is capped at 240 units of height, so large values or logos scroll instead of
        // pushing the apply button off the page.
        bottom.Children.Add(new ScrollView { Content = _preview, MaximumHeightRequest = 240 });
        bottom.Children.Add(_status);
        bottom.Children.Add(_apply);
        var rowsHost = new VerticalStackLayout();
        rowsHost.Children.Add(_empty);
        rowsHost.Children.Add(_rows);
        var layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        layout.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        layout.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        layout.Add(header);
        // Only the middle row takes the remaining height, so the entry list scrolls while the
        // header and bottom panel stay fixed.
        layout.Add(new ScrollView { Content = rowsHost }, 0, 1);
        layout.Add(bottom, 0, 2);
        Content = layout;
    }

    public SettingsHistoryRestoreRequest? SelectedRestore { get; private set; }
    public event EventHandler<SettingsHistoryRestoreResult>? RestoreCompleted;
    public Task Completion => _completion.Task;

    public async Task RefreshAsync(CancellationToken token = default)
    {
        // A call made while busy is dropped, not queued, and the caller gets a completed task.
        if (_busy) return;
        SetBusy(true);
        // Any pending selection is discarded, so the apply button stays disabled after a refresh.
        ClearPreview();
        _status.IsVisible = false;
        // On cancellation the exception is swallowed; because LoadRowsAsync clears rows only after
        // reading, the previous rows remain.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, _lifetime.Token);
        try
        {
            await LoadRowsAsync(linked.Token);
        }
        catch (OperationCanceledException) when (linked.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
            // On a load error, rows and the empty hint are hidden so that only the error status is
            // shown.
            _rows.Children.Clear();
            _empty.IsVisible = false;
            ShowStatus(SettingsHistoryText.Error(_language));
        }
        finally
        {
            SetBusy(false);
        }
    }

    public async Task SelectEntryAsync(Guid entryId, CancellationToken token = default)
    {
        if (_busy) return;
        SetBusy(true);
        ClearPreview();
        _status.IsVisible = false;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, _lifetime.Token);
        try
        {
            // A null request is reported to the user with the Conflict status text and leaves
            // nothing selected.
            SelectedRestore = await _history.PrepareRestoreAsync(entryId, _readCurrent, linked.Token);
            var request = SelectedRestore;
            if (request == null)
            {
                ShowStatus(SettingsHistoryText.Status(_language, SettingsHistoryRestoreStatus.Conflict));
                return;
            }
            _preview.Children.Add(Text(SettingsHistoryText.Target(_language, request.Target), 14));
            _preview.Children.Add(ValueView(SettingsHistoryText.Current(_language), request.Target, request.ExpectedCurrent.Value));
            _preview.Children.Add(ValueView(SettingsHistoryText.Restored(_language), request.Target, request.DesiredValue));
            _preview.IsVisible = true;
            // The restore stays previewable, but when a new revision is needed and the handler
            // cannot publish one or the current revision is blank, this status explains why
            // SetBusy will keep the apply button disabled.
            if (request.RequiresNewRevision &&
                (!_restore.SupportsPublishedRevisions || string.IsNullOrWhiteSpace(request.ExpectedCurrent.Revision)))
                ShowStatus(SettingsHistoryText.Status(_language, SettingsHistoryRestoreStatus.RevisionRequired));
        }
        catch (OperationCanceledException) when (linked.IsCancellationRequested)
        {
            ClearPreview();
        }
        catch (Exception)
        {
            ClearPreview();
            ShowStatus(SettingsHistoryText.Error(_language));
        }
        finally
        {
            // SetBusy re-evaluates the apply button against the selection just stored.
            SetBusy(false);
        }
    }

    public async Task<SettingsHistoryRestoreResult?> RestoreSelectedAsync(CancellationToken token = default)
    {
        // Returns null when another operation is running or when no request has been prepared.
        if (_busy || SelectedRestore is not { } selected) return null;
        SetBusy(true);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, _lifetime.Token);
        try
        {
            // The dialog runs while busy, so rows and refresh stay disabled; declining returns
            // null and keeps the selection, and finally re-enables apply.
            if (!await _confirm(selected)) return null;
            // The page may have been closed while the dialog was open.
            linked.Token.ThrowIfCancellationRequested();
            var result = await _history.RestoreAsync(selected, _readCurrent, _restore, linked.Token);
            // The preview is cleared whatever the outcome, so another restore needs a new
            // selection.
            ClearPreview();
            if (result.Status == SettingsHistoryRestoreStatus.Applied)
            {
                try
                {
                    // A failed reload does not change the result returned or reported below.
                    await LoadRowsAsync(linked.Token);
                }
                catch (Exception)
                {
                    ShowStatus(SettingsHistoryText.Error(_language));
                }
            }
            ShowStatus(SettingsHistoryText.Status(_language, result.Status));
            // Raised for every outcome that reaches a result, including statuses other than
            // Applied.
            NotifyRestore(result);
            return result;
        }
        catch (OperationCanceledException) when (linked.IsCancellationRequested)
        {
            ClearPreview();
            return null;
        }
        catch (Exception)
        {
            ClearPreview();
            // Any other failure, including one thrown by the confirmation delegate, becomes a
            // Failed result with no second value and is reported the same way as a normal result.
            var result = new SettingsHistoryRestoreResult(SettingsHistoryRestoreStatus.Failed, null);
            ShowStatus(SettingsHistoryText.Status(_language, result.Status));
            NotifyRestore(result);
            return result;
        }
        finally
        {
            SetBusy(false);
        }
    }

    async Task LoadRowsAsync(CancellationToken token)
    {
        // Reading happens before rows are cleared, so a failed or cancelled read leaves the old
        // list in place.
        var entries = await _history.ReadAsync(token);
        token.ThrowIfCancellationRequested();
        _rows.Children.Clear();
        _empty.IsVisible = entries.Count == 0;
        foreach (var entry in entries)
        {
            // Each button's AutomationId embeds the entry id in "N" format, 32 hex digits without
            // hyphens, giving one distinct id per row.
            var select = Tool("SettingsHistorySelect-" + entry.Id.ToString("N"), "ui_undo2_normal.png",
                SettingsHistoryText.Restore(_language), Equals(BackgroundColor, Colors.White));
            // Each handler captures its own loop entry, so a button selects the entry of the row
            // it sits in.
            select.Clicked += async (_, _) => await SelectEntryAsync(entry.Id);
            var target = Text(SettingsHistoryText.Target(_language, entry.Target), 14);
            target.FontAttributes = FontAttributes.Bold;
            // "g" is the culture's short date and short time pattern, applied after converting the
            // timestamp to local time.
            var time = Text(entry.ChangedAt.ToLocalTime().ToString("g", SettingsHistoryText.Culture(_language)), 12);
            time.TextColor = _muted;
            var header = new Grid { ColumnSpacing = 8 };
            header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            header.Add(new VerticalStackLayout { Spacing = 4, Children = { target, time } });
            header.Add(select, 1);
            _rows.Children.Add(new VerticalStackLayout
            {
                Padding = new Thickness(0, 12),
                Spacing = 8,
                Children =
                {
                    header,
                    ValueView(SettingsHistoryText.Before(_language), entry.Target, entry.Before),
                    ValueView(SettingsHistoryText.After(_language), entry.Target, entry.After)
                }
            });
            // A divider follows every entry, including the last.
            _rows.Children.Add(new BoxView { HeightRequest = 1, Color = _divider });
        }
    }

    View ValueView(string caption, SettingsHistoryTarget target, SettingsHistoryValue value)
    {
        var label = Text(caption, 12);
        label.TextColor = _muted;
        var stack = new VerticalStackLayout { Spacing = 4 };
        stack.Children.Add(label);
        stack.Children.Add(Text(SettingsHistoryText.Value(_language, target, value), 13));
        // An image is added only for a non-empty base64 logo; invalid base64 throws here and
        // reaches the caller's error handling.
        if (value.Logo?.ImageBase64 is { Length: > 0 } encoded)
        {
            var bytes = Convert.FromBase64String(value.Logo.ImageBase64);
            stack.Children.Add(new Image
            {
                Source = ImageSource.FromStream(() => new MemoryStream(bytes, false)),
                Aspect = Aspect.AspectFit,
                WidthRequest = 120,
                HeightRequest = 64,
                HorizontalOptions = LayoutOptions.Start
            });
        }
        return stack;
    }

    Label Text(string value, double size) => new()
    {
        Text = value,
        FontSize = size,
        TextColor = _foreground,
        LineBreakMode = LineBreakMode.WordWrap,
        VerticalOptions = LayoutOptions.Center
    };

    /// <summary>
    /// In dark mode the icon name's "_normal" part is swapped for the "_white" variant; the tooltip
    /// also serves as the screen-reader description.
    /// </summary>
    static Button Tool(string id, string image, string tooltip, bool light)
    {
        var button = new Button
        {
            AutomationId = id,
            ImageSource = light ? image : image.Replace("_normal", "_white", StringComparison.Ordinal),
            WidthRequest = 48,
            HeightRequest = 48,
            CornerRadius = 6,
            Padding = 12,
            BackgroundColor = Colors.Transparent
        };
        ToolTipProperties.SetText(button, tooltip);
        SemanticProperties.SetDescription(button, tooltip);
        return button;
    }

    /// <summary>
    /// DisplayAlert returns true when the user picks the Restore button and false on Cancel.
    /// </summary>
    Task<bool> ConfirmAsync(SettingsHistoryRestoreRequest selected)
        => DisplayAlert(
            SettingsHistoryText.Restore(_language),
            SettingsHistoryText.Target(_language, selected.Target) + "\n\n" +
            SettingsHistoryText.Current(_language) + ":\n" +
            SettingsHistoryText.Value(_language, selected.Target, selected.ExpectedCurrent.Value) + "\n\n" +
            SettingsHistoryText.Restored(_language) + ":\n" +
            SettingsHistoryText.Value(_language, selected.Target, selected.DesiredValue),
            SettingsHistoryText.Restore(_language),
            SettingsHistoryText.Cancel(_language));

    void ShowStatus(string message)
    {
        _status.Text = message;
        _status.IsVisible = true;
    }

    /// <summary>
    /// Subscriber exceptions are swallowed, because inside RestoreSelectedAsync they would
    /// otherwise turn a finished restore into a second, Failed notification.
    /// </summary>
    void NotifyRestore(SettingsHistoryRestoreResult result)
    {
        try
        {
            RestoreCompleted?.Invoke(this, result);
        }
        catch (Exception)
        {
        }
    }

    void ClearPreview()
    {
        SelectedRestore = null;
        _preview.Children.Clear();
        _preview.IsVisible = false;
        _apply.IsEnabled = false;
    }

    void SetBusy(bool value)
    {
        _busy = value;
        _refresh.IsEnabled = !value;
        // Apply is enabled only when idle with a selection, and, if a new revision is required,
        // only when the handler supports published revisions and the current revision is not
        // blank.
        _apply.IsEnabled = !value && SelectedRestore is { } selected &&
            (!selected.RequiresNewRevision ||
             (_restore.SupportsPublishedRevisions && !string.IsNullOrWhiteSpace(selected.ExpectedCurrent.Revision)));
        // Disabling the row container also blocks every row's select button during an operation.
        _rows.IsEnabled = !value;
    }

    /// <summary>
    /// Can be called repeatedly: cancelling an already cancelled source has no further effect and
    /// TrySetResult completes the task only once.
    /// </summary>
    public void Close()
    {
        _lifetime.Cancel();
        ClearPreview();
        _completion.TrySetResult();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // RefreshAsync handles its own exceptions, so this async void handler does not rethrow
        // them.
        await RefreshAsync();
    }

    protected override void OnDisappearing()
    {
        Close();
        base.OnDisappearing();
    }

    protected override bool OnBackButtonPressed()
    {
        Close();
        // Returning true consumes the back press; the page is dismissed by whoever awaits
        // Completion, such as ShowAsync.
        return true;
    }

    /// <summary>
    /// Displays a new page through show, waits until the page closes or the token is cancelled,
    /// then always closes the page and calls close only if show succeeded. Cancellation surfaces as
    /// an OperationCanceledException after that cleanup.
    /// </summary>
    public static async Task ShowAsync(
        SettingsHistoryService history,
        Func<SettingsHistoryTarget, CancellationToken, Task<SettingsHistoryCurrent?>> readCurrent,
        SettingsHistoryRestoreHandler restore,
        int language,
        bool light,
        Func<SettingsHistoryPage, Task> show,
        Func<Task> close,
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        var page = new SettingsHistoryPage(history, readCurrent, restore, language, light);
        var shown = false;
        try
        {
            await show(page);
            shown = true;
            await page.Completion.WaitAsync(token);
        }
        finally
        {
            page.Close();
            if (shown) await close();
        }
    }
}
