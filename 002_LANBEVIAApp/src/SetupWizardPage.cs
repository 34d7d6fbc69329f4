/*
 * Builds a setup checklist page with eight numbered steps. Each step is a card whose Open button
 * runs a caller-supplied async action, and the page also has a Back button and a Finish setup
 * button. All buttons go through RunActionAsync, which sets a shared busy flag so that only one
 * action runs at a time, and which shows an alert if the action throws. RefreshReadiness pulls
 * completion flags and the current language from the injected providers, translates every text
 * again, colours each card, and enables Finish only when SetupWizardReadiness accepts the
 * statuses. It runs at construction, whenever the page appears, and before and after each action.
 */
using LANBEVIA.App.Services;

namespace LANBEVIA.App;

public sealed class SetupWizardPage : ContentPage
{
    private readonly Button _finishButton;
    /// <summary>
    /// One entry per step, added by CreateStep in constructor order. Number is the key looked up in
    /// the status dictionary, and Text is the untranslated label passed to CustomerUiText on every
    /// refresh.
    /// </summary>
    private readonly List<(int Number, Label Status, Border Card, Label StepLabel, string Text, Button Open)> _steps = new();
    /// <summary>
    /// Maps a step number to whether that step is complete.
    /// </summary>
    private readonly Func<IReadOnlyDictionary<int, bool>> _statusProvider;
    private readonly Func<string> _languageProvider;
    private readonly Label _header;
    private readonly Button _back;
    /// <summary>
    /// Kept untranslated so that each refresh translates from the original title rather than from
    /// an already translated one.
    /// </summary>
    private readonly string _titleText;
    /// <summary>
    /// True while an action is awaited. It stops re-entry in RunActionAsync and makes every refresh
    /// disable all buttons.
    /// </summary>
    private bool _actionRunning;

    public SetupWizardPage(
        string title,
        string outputFolder,
        string language,
        string logo,
        string sectors,
        string sync,
        string cloud,
        string health,
        string adminPin,
        Func<Task> configureOutput,
        Func<Task> configureLanguage,
        Func<Task> configureLogo,
        Func<Task> configureDepartments,
        Func<Task> configureSync,
        Func<Task> configureCloud,
        Func<Task> openHealth,
        Func<Task> configurePin,
        Func<Task> finish,
        Func<Task> returnToWorkspace,
        Func<IReadOnlyDictionary<int, bool>> statusProvider,
        Func<string> languageProvider)
    {
        _statusProvider = statusProvider;
        _languageProvider = languageProvider;
        _titleText = title;
        Title = title;
        BackgroundColor = Color.FromArgb("#E8EDF4");

        var heading = new Label { Text = title, FontSize = 24, FontAttributes = FontAttributes.Bold, TextColor = Color.FromArgb("#101828"), Margin = new Thickness(16, 16, 16, 4) };
        _header = heading;
        var stack = new VerticalStackLayout { Spacing = 12, Padding = 16 };
        // Numbers 1 to 8 are the keys later looked up in the status dictionary. The initial texts
        // are replaced by translated ones at the first refresh.
        stack.Children.Add(CreateStep(1, outputFolder, configureOutput));
        stack.Children.Add(CreateStep(2, language, configureLanguage));
        stack.Children.Add(CreateStep(3, logo, configureLogo));
        stack.Children.Add(CreateStep(4, sectors, configureDepartments));
        stack.Children.Add(CreateStep(5, sync, configureSync));
        stack.Children.Add(CreateStep(6, cloud, configureCloud));
        stack.Children.Add(CreateStep(7, health, openHealth));
        stack.Children.Add(CreateStep(8, adminPin, configurePin));

        _finishButton = new Button
        {
            Text = "Finish setup",
            CornerRadius = 6,
            MinimumHeightRequest = 46,
            BackgroundColor = Color.FromArgb("#0F5E8C"),
            TextColor = Colors.White
        };
        _finishButton.Clicked += async (_, _) => await RunActionAsync(finish);
        var back = new Button
        {
            Text = "Back",
            CornerRadius = 6,
            Margin = 16,
            BackgroundColor = Color.FromArgb("#F8FAFC"),
            TextColor = Color.FromArgb("#182230")
        };
        _back = back;
        back.Clicked += async (_, _) => await RunActionAsync(returnToWorkspace);
        var header = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto }
            }
        };
        header.Children.Add(heading);
        Grid.SetColumn(back, 1);
        header.Children.Add(back);

        var scroll = new ScrollView { Content = stack };
        Grid.SetRow(scroll, 1);
        var bottomBar = new Border
        {
            Padding = 16,
            BackgroundColor = Colors.White,
            Stroke = Color.FromArgb("#C9D3E1"),
            Content = _finishButton
        };
        Grid.SetRow(bottomBar, 2);
        var root = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Star },
                new RowDefinition { Height = GridLength.Auto }
            }
        };
        root.Children.Add(header);
        root.Children.Add(scroll);
        root.Children.Add(bottomBar);
        Content = root;
        // Called only after every control exists, because it writes to _header, _back,
        // _finishButton and every step entry.
        RefreshReadiness();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Re-reads statuses and language, so changes made while the page was hidden show up when
        // it returns.
        RefreshReadiness();
    }

    private void RefreshReadiness()
    {
        var statuses = _statusProvider();
        var language = _languageProvider();
        Title = _header.Text = CustomerUiText.Get(_titleText, language);
        _finishButton.Text = CustomerUiText.Get("Finish setup", language);
        _back.Text = CustomerUiText.Get("Back", language);
        _back.IsEnabled = !_actionRunning;
        foreach (var step in _steps)
        {
            // GetValueOrDefault gives false for numbers missing from the dictionary. For example,
            // a dictionary holding only {1: true} shows step 1 as OK and steps 2 to 8 as Pending.
            var complete = statuses.GetValueOrDefault(step.Number);
            // Status is the label CreateStep made with the step number, so from the first refresh
            // on it shows "OK" (not translated) or the translated Pending instead of the digit.
            step.Status.Text = complete ? "OK" : CustomerUiText.Get("Pending", language);
            step.StepLabel.Text = CustomerUiText.Get(step.Text, language);
            step.Open.Text = CustomerUiText.Get("Open", language);
            step.Open.IsEnabled = !_actionRunning;
            step.Status.TextColor = Color.FromArgb(complete ? "#136F38" : "#B42318");
            step.Card.Stroke = Color.FromArgb(complete ? "#7CD4A3" : "#FDA29B");
        }
        // Both conditions use the same statuses snapshot that coloured the cards, so the button
        // state matches what is shown.
        _finishButton.IsEnabled = !_actionRunning && SetupWizardReadiness.RequiredStepsReady(statuses);
    }

    private async Task RunActionAsync(Func<Task> action)
    {
        // A click during a running action returns at once instead of queuing, so actions never
        // overlap.
        if (_actionRunning)
        {
            return;
        }
        _actionRunning = true;
        // Refreshing before the await disables every button while the action runs.
        RefreshReadiness();
        try
        {
            await action();
        }
        catch (Exception error)
        {
            // Any exception from the action becomes an alert showing its Message, so the page
            // stays usable. The alert title is translated but the message is shown as it is.
            await DisplayAlert(CustomerUiText.Get("Setup", _languageProvider()), error.Message, "OK");
        }
        finally
        {
            // Clearing the flag in finally re-enables the buttons after success, failure or the
            // alert.
            _actionRunning = false;
            RefreshReadiness();
        }
    }

    private Border CreateStep(int number, string text, Func<Task> action)
    {
        var open = new Button { Text = "Open", CornerRadius = 6, BackgroundColor = Color.FromArgb("#F8FAFC"), TextColor = Color.FromArgb("#182230"), BorderColor = Color.FromArgb("#C9D3E1"), BorderWidth = 1 };
        // Step buttons share the same busy guard as Back and Finish.
        open.Clicked += async (_, _) => await RunActionAsync(action);

        var number_label = new Label { Text = number.ToString(), FontAttributes = FontAttributes.Bold, TextColor = Color.FromArgb("#0F5E8C"), VerticalTextAlignment = TextAlignment.Center };
        var body = new Label { Text = text, TextColor = Color.FromArgb("#182230"), VerticalTextAlignment = TextAlignment.Center };
        Grid.SetColumn(body, 1);
        Grid.SetColumn(open, 2);
        var row = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = 70 },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto }
            },
            ColumnSpacing = 10
        };
        row.Children.Add(number_label);
        row.Children.Add(body);
        row.Children.Add(open);
        var card = new Border
        {
            Padding = 12,
            BackgroundColor = Colors.White,
            Stroke = Color.FromArgb("#C9D3E1"),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 7 },
            Content = row
        };
        // Registers the controls so RefreshReadiness can restyle them. The order of the CreateStep
        // calls sets the order of the entries.
        _steps.Add((number, number_label, card, body, text, open));
        return card;
    }
}
