/*
 * Shows a modal page where the user picks a date, and hands the answer back through the Result
 * task. Next gives the formatted picked date; Cancel, or the page disappearing any other way,
 * gives null. The _completed flag makes sure only the first of these outcomes counts. The starting
 * date is restored from a saved string and kept within the picker's 1900 to 2100 range.
 */
namespace LANBEVIA.App;

public sealed class SigningDatePage : ContentPage
{
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Result does not run inline inside
    /// TrySetResult during a button click or page event.
    /// </summary>
    private readonly TaskCompletionSource<string?> _completion;
    private readonly DatePicker _picker;
    /// <summary>
    /// Set by whichever of CompleteAsync or OnDisappearing runs first; later calls then do nothing.
    /// </summary>
    private bool _completed;

    public Task<string?> Result => _completion.Task;

    public SigningDatePage(
        string title,
        string nextText,
        string cancelText,
        string? restoredDate)
    {
        _completion = new TaskCompletionSource<string?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        Title = title;
        BackgroundColor = Color.FromArgb("#EEF3F8");
        // Today is the fallback. A restored date outside the picker range, for example year 1850,
        // is replaced by today below so it never falls outside MinimumDate or MaximumDate.
        DateTime initialDate = Services.SigningDateSelection.Restore(
            restoredDate,
            DateTime.Today);
        _picker = new DatePicker
        {
            AutomationId = "SigningDatePicker",
            Format = "dd.MM.yyyy",
            MinimumDate = new DateTime(1900, 1, 1),
            MaximumDate = new DateTime(2100, 12, 31),
            Date = initialDate < new DateTime(1900, 1, 1) ||
                initialDate > new DateTime(2100, 12, 31)
                ? DateTime.Today : initialDate,
            TextColor = Color.FromArgb("#101828"),
            BackgroundColor = Colors.White,
            MinimumHeightRequest = 48,
            HorizontalOptions = LayoutOptions.Fill
        };
        SemanticProperties.SetDescription(_picker, title);
        Button next = new()
        {
            AutomationId = "SigningDateNext",
            Text = nextText,
            BackgroundColor = Color.FromArgb("#0F5E8C"),
            TextColor = Colors.White,
            CornerRadius = 6,
            MinimumHeightRequest = 48
        };
        Button cancel = new()
        {
            AutomationId = "SigningDateCancel",
            Text = cancelText,
            BackgroundColor = Colors.White,
            TextColor = Color.FromArgb("#101828"),
            CornerRadius = 6,
            MinimumHeightRequest = 48
        };
        // The picker's Date is nullable; if it is null, today's date is formatted instead.
        next.Clicked += async (_, _) =>
            await CompleteAsync(
                Services.SigningDateSelection.Display(_picker.Date ?? DateTime.Today));
        cancel.Clicked += async (_, _) => await CompleteAsync(null);
        var actions = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 12
        };
        actions.Add(cancel, 0, 0);
        actions.Add(next, 1, 0);
        var panel = new VerticalStackLayout
        {
            Spacing = 20,
            MaximumWidthRequest = 520,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new Label
                {
                    Text = title,
                    FontSize = 22,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Color.FromArgb("#101828")
                },
                _picker,
                actions
            }
        };
        Content = new Grid
        {
            Padding = 20,
            Children = { panel }
        };
    }

    /// <summary>
    /// The flag is set before awaiting the pop, so a second tap during the pop animation returns at
    /// once. The result is set only after the pop finishes, so the caller resumes with the page
    /// already gone; a failed pop faults Result instead.
    /// </summary>
    private async Task CompleteAsync(string? date)
    {
        if (_completed)
        {
            return;
        }
        _completed = true;
        try
        {
            await Navigation.PopModalAsync();
            _completion.TrySetResult(date);
        }
        catch (Exception exception)
        {
            _completion.TrySetException(exception);
        }
    }

    /// <summary>
    /// When CompleteAsync pops the page, _completed is already true and the chosen date stands. Any
    /// other dismissal, such as back navigation, completes Result with null.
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
