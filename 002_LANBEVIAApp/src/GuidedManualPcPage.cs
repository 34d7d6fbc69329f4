/*
 * Collects a PC address, a certificate SHA-256 fingerprint and a name by hand, and turns them into
 * a NearbyPcSelection for the caller awaiting Completion. The submit button runs TrySubmit, which
 * passes the three entry texts to GuidedPairingManualPc.Parse and shows the error label whenever
 * Parse returns null. Cancel, the Cancel button and the back button complete the task with null
 * instead. Whichever completes first wins; later submits or cancels change nothing.
 */
using LANBEVIA.App.Services;

namespace LANBEVIA.App;

public sealed class GuidedManualPcPage : ContentPage
{
    private readonly Entry _endpoint;
    private readonly Entry _fingerprint;
    private readonly Entry _name;
    private readonly Label _error;
    /// <summary>
    /// Asynchronous continuations keep the awaiting caller from running inside the submit or cancel
    /// click.
    /// </summary>
    private readonly TaskCompletionSource<NearbyPcSelection?> _completion = new(
        TaskCreationOptions.RunContinuationsAsynchronously);

    public GuidedManualPcPage(
        int language = 0,
        bool light = true,
        bool worksite = false)
    {
        var target = worksite ? 60d : 48d;
        Color foreground = Color.FromArgb(light ? "#202124" : "#F2F3F4");
        // Each entry limits how much can be typed: 512 characters for the address, 64 for the
        // fingerprint and 128 for the name.
        _endpoint = CreateEntry("GuidedManualEndpoint", 512, target, foreground);
        _endpoint.Placeholder = "192.168.1.12:54731";
        _fingerprint = CreateEntry("GuidedManualFingerprint", 64, target, foreground);
        _name = CreateEntry("GuidedManualName", 128, target, foreground);
        _error = new Label
        {
            AutomationId = "GuidedManualError",
            IsVisible = false,
            FontSize = 14,
            LineBreakMode = LineBreakMode.WordWrap,
            TextColor = Color.FromArgb(light ? "#B3261E" : "#FFB4AB"),
            Text = GuidedChoiceUi.Text(
                language,
                "Invalid PC address or fingerprint",
                "Ungültige PC-Adresse oder Fingerabdruck",
                "Hibás PC-cím vagy ujjlenyomat")
        };
        VerticalStackLayout form = new() { Spacing = 12 };
        form.Children.Add(Label(
            "PC address",
            "PC-Adresse",
            "PC-cím",
            language,
            target,
            foreground));
        form.Children.Add(_endpoint);
        form.Children.Add(Label(
            "Certificate SHA-256",
            "Zertifikat SHA-256",
            "Tanúsítvány SHA-256",
            language,
            target,
            foreground));
        form.Children.Add(_fingerprint);
        form.Children.Add(Label(
            "PC name",
            "PC-Name",
            "PC neve",
            language,
            target,
            foreground));
        form.Children.Add(_name);
        form.Children.Add(_error);
        form.Children.Add(GuidedChoiceUi.Command(
            GuidedChoiceUi.Text(language, "Choose PC", "PC auswählen", "PC kiválasztása"),
            "GuidedManualSubmit",
            worksite,
            () => TrySubmit()));
        GuidedChoiceUi.Frame(
            this,
            GuidedChoiceUi.Text(language, "Manual IP", "IP eingeben", "IP megadása"),
            new ScrollView { Content = form },
            language,
            light,
            worksite,
            Cancel);
    }

    public Task<NearbyPcSelection?> Completion => _completion.Task;

    public bool TrySubmit()
    {
        // Once a result exists, further submits return false without parsing or touching the error
        // label.
        if (_completion.Task.IsCompleted)
        {
            return false;
        }
        // An entry with no text is passed to Parse as an empty string rather than null.
        NearbyPcSelection? selection = GuidedPairingManualPc.Parse(
            _endpoint.Text ?? "",
            _fingerprint.Text ?? "",
            _name.Text ?? "");
        // The error label reflects only the latest attempt: it is hidden again after a valid
        // submit and shown after an invalid one.
        _error.IsVisible = selection is null;
        // Returns true only when the input parsed and this call was the one that set the result.
        return selection is not null && _completion.TrySetResult(selection);
    }

    public void Cancel()
    {
        _completion.TrySetResult(null);
    }

    /// <summary>
    /// Returning true consumes the back press, so the system does not navigate, and the awaiting
    /// caller receives null instead.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        Cancel();
        return true;
    }

    private static Entry CreateEntry(
        string id,
        int limit,
        double target,
        Color foreground)
    {
        // Prediction and spell check are off, so the keyboard does not alter addresses or
        // fingerprints while they are typed.
        return new Entry
        {
            AutomationId = id,
            FontSize = 16,
            MaxLength = limit,
            MinimumHeightRequest = target,
            TextColor = foreground,
            IsTextPredictionEnabled = false,
            IsSpellCheckEnabled = false
        };
    }

    private static Label Label(
        string en,
        string de,
        string hu,
        int language,
        double target,
        Color foreground)
    {
        return new Label
        {
            Text = GuidedChoiceUi.Text(language, en, de, hu),
            FontSize = 14,
            TextColor = foreground,
            LineBreakMode = LineBreakMode.WordWrap
        };
    }
}
