/*
 * Runs a page-by-page review of a converted Word document and ends with an approval or null. The
 * page wraps a WordPreparationReviewSession, which holds the report, renders pages and tracks
 * which pages are confirmed. Navigation loads pages through the session, the confirm box marks or
 * unmarks the current page, and UpdateControls re-reads the session after each change. The result
 * is published through a TaskCompletionSource that ApproveAsync or Cancel sets once; ShowAsync
 * links the page to the caller's show and close callbacks and to a cancellation token.
 */
using LANBEVIA.App.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace LANBEVIA.App;

/// <summary>
/// Shows the actual converted PDF pages of a prepared Word document. Every page has to be shown and
/// confirmed, and the conversion warnings accepted when there are any, before the PDF is approved.
/// Cancel (or the back button) ends the review with no approval (null).
/// </summary>
public sealed class WordPreparationReviewPage : ContentPage
{
    private readonly WordPreparationReviewSession _session;
    private readonly int _language;
    /// <summary>
    /// Continuations run asynchronously, so an awaiting caller such as ShowAsync (which closes the
    /// page) does not run inline inside a click handler or inside Cancel.
    /// </summary>
    private readonly TaskCompletionSource<WordPreparationApproval?> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Image _image = new() { AutomationId = "WordReviewPageImage", Aspect = Aspect.AspectFit, HeightRequest = 520 };
    private readonly Label _pageLabel = new() { AutomationId = "WordReviewPageLabel", FontSize = 14 };
    private readonly Label _error = new() { AutomationId = "WordReviewError", FontSize = 13, TextColor = Color.FromArgb("#B42318"), IsVisible = false };
    private readonly CheckBox _reviewed = new() { AutomationId = "WordReviewPageConfirmed" };
    private readonly CheckBox _warnings = new() { AutomationId = "WordReviewWarningsAccepted" };
    private readonly Button _previous;
    private readonly Button _next;
    private readonly Button _approve;
    /// <summary>
    /// One-based number of the current page; it stays at 1 before the first render.
    /// </summary>
    private int _page = 1;
    /// <summary>
    /// Set while UpdateControls changes IsChecked in code, so that change is not sent to the
    /// session as a user confirmation.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// A page can appear again after navigation returns to it; this flag keeps the first-page load
    /// to the first appearance.
    /// </summary>
    private bool _started;

    public WordPreparationReviewPage(PreparedWordDocument prepared, int language = 0, bool light = true)
    {
        _session = new WordPreparationReviewSession(prepared);
        _language = language;
        Title = WordPreparationReviewText.Title(language);
        BackgroundColor = Color.FromArgb(light ? "#FFFFFF" : "#243141");
        var text = Color.FromArgb(light ? "#202124" : "#F2F3F4");
        _pageLabel.TextColor = text;
        var report = _session.Report;
        var stack = new VerticalStackLayout { Spacing = 10, Padding = new Thickness(18) };
        stack.Children.Add(new Label { Text = Title, FontSize = 20, FontAttributes = FontAttributes.Bold, TextColor = text });
        foreach (var issue in report.Issues)
            stack.Children.Add(new Label { Text = WordPreparationReviewText.Issue(language, issue, report), FontSize = 12, TextColor = text });
        _previous = new Button { AutomationId = "WordReviewPrevious", Text = "‹" };
        _next = new Button { AutomationId = "WordReviewNext", Text = "›" };
        // LoadPageAsync ignores numbers outside the page range, so a click at either end does
        // nothing.
        _previous.Clicked += async (_, _) => await LoadPageAsync(_page - 1);
        _next.Clicked += async (_, _) => await LoadPageAsync(_page + 1);
        stack.Children.Add(new HorizontalStackLayout { Spacing = 8, Children = { _previous, _pageLabel, _next } });
        stack.Children.Add(_image);
        _reviewed.CheckedChanged += (_, args) => OnPageReviewedChanged(args.Value);
        stack.Children.Add(new HorizontalStackLayout { Spacing = 6, Children = { _reviewed, new Label { Text = WordPreparationReviewText.ConfirmPage(language), VerticalOptions = LayoutOptions.Center, TextColor = text } } });
        // The warnings have to be accepted only when the report lists at least one issue.
        if (report.Issues.Count > 0)
        {
            // Without issues this box is never shown and stays unchecked, and the Approve rule in
            // UpdateControls does not look at it.
            _warnings.CheckedChanged += (_, _) => UpdateControls();
            stack.Children.Add(new HorizontalStackLayout { Spacing = 6, Children = { _warnings, new Label { Text = WordPreparationReviewText.Warnings(language), VerticalOptions = LayoutOptions.Center, TextColor = text } } });
        }
        stack.Children.Add(_error);
        _approve = new Button { AutomationId = "WordReviewApprove", Text = WordPreparationReviewText.Approve(language) };
        _approve.Clicked += async (_, _) => await ApproveAsync();
        var cancel = new Button { AutomationId = "WordReviewCancel", Text = WordPreparationReviewText.Cancel(language) };
        cancel.Clicked += (_, _) => Cancel();
        stack.Children.Add(new HorizontalStackLayout { Spacing = 8, Children = { _approve, cancel } });
        Content = new ScrollView { Content = stack };
        // With zero pages and no issues, reviewed 0 equals total 0, so Approve is enabled at once.
        UpdateControls();
    }

    public Task<WordPreparationApproval?> Completion => _completion.Task;

    /// <summary>Ends the review without approval; later renders and confirmations are refused.</summary>
    public void Cancel()
    {
        _session.Cancel();
        // TrySetResult lets a second cancel, or a cancel after approval, pass without throwing.
        _completion.TrySetResult(null);
    }

    /// <summary>
    /// Exceptions from LoadPageAsync are caught inside it, so this async void override does not
    /// throw.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (_started) return;
        _started = true;
        if (_session.Report.Pages.Count > 0) await LoadPageAsync(1);
    }

    protected override bool OnBackButtonPressed()
    {
        Cancel();
        // Returning true keeps the system from popping the page; closing is left to the caller
        // awaiting Completion.
        return true;
    }

    private async Task LoadPageAsync(int number)
    {
        if (number < 1 || number > _session.Report.Pages.Count) return;
        try
        {
            var page = await _session.GetPageAsync(number);
            // The current page changes only after a successful render, so after a failure the
            // previous page and its image stay in place.
            _page = number;
            // The factory builds a fresh stream each time the image source is read.
            _image.Source = ImageSource.FromStream(() => new MemoryStream(page.ImageBytes));
            _error.IsVisible = false;
        }
        catch (OperationCanceledException) { }
        catch (Exception) { ShowError(); }
        UpdateControls();
    }

    private void OnPageReviewedChanged(bool reviewed)
    {
        if (_updating) return;
        try
        {
            // When the session throws, the error is shown and UpdateControls resets the box to the
            // state the session reports.
            if (reviewed) _session.ConfirmPageReviewed(_page);
            else _session.UnconfirmPageReviewed(_page);
        }
        catch (Exception) { ShowError(); }
        UpdateControls();
    }

    private async Task ApproveAsync()
    {
        try
        {
            // If approval throws, the completion stays unset and the page stays open with the
            // error, so the user can try again or cancel.
            _completion.TrySetResult(await _session.ApproveAsync(_warnings.IsChecked));
        }
        catch (Exception) { ShowError(); }
    }

    private void ShowError()
    {
        _error.Text = WordPreparationReviewText.Error(_language);
        _error.IsVisible = true;
    }

    private void UpdateControls()
    {
        var total = _session.Report.Pages.Count;
        var reviewed = _session.ReviewedPageCount;
        _updating = true;
        // Wrapped in _updating so the CheckedChanged handler does not call back into the session.
        _reviewed.IsChecked = _session.IsPageReviewed(_page);
        _updating = false;
        _reviewed.IsEnabled = total > 0;
        // With no pages the label shows page 0 of 0.
        _pageLabel.Text = WordPreparationReviewText.Page(_language, total == 0 ? 0 : _page, total, reviewed);
        _previous.IsEnabled = _page > 1;
        _next.IsEnabled = _page < total;
        _approve.IsEnabled = reviewed == total && (_session.Report.Issues.Count == 0 || _warnings.IsChecked);
    }

    /// <summary>
    /// Shows the review page and returns the approval, or null when the review is cancelled (also
    /// when the token is cancelled). The page is closed in every case once it was shown.
    /// </summary>
    public static async Task<WordPreparationApproval?> ShowAsync(
        PreparedWordDocument prepared,
        int language,
        bool light,
        Func<WordPreparationReviewPage, Task> show,
        Func<Task> close,
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        var page = new WordPreparationReviewPage(prepared, language, light);
        var shown = false;
        try
        {
            // If show throws, shown stays false, so close is skipped while the finally block still
            // cancels the session.
            await show(page);
            shown = true;
            // Register runs Cancel at once if the token is already cancelled; disposal at return
            // stops later cancellation from touching the page.
            using var registration = token.Register(page.Cancel);
            return await page.Completion;
        }
        finally
        {
            // Covers leaving through an exception, so the session is cancelled on every path
            // without an approval.
            if (!page.Completion.IsCompleted) page.Cancel();
            if (shown) await close();
        }
    }
}
