/*
 * Modal page that offers three ways to pick a PC and exposes the user's pick, or null on cancel,
 * through Completion.
 */
namespace LANBEVIA.App;

public sealed class GuidedPcChoicePage : ContentPage
{
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Completion does not run inline inside the
    /// button or back-button handler.
    /// </summary>
    private readonly TaskCompletionSource<GuidedPcChoice?> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public GuidedPcChoicePage(int language = 0, bool light = true, bool worksite = false)
    {
        var title = GuidedChoiceUi.Text(language, "Choose PC", "PC auswählen", "PC kiválasztása");
        var panel = new VerticalStackLayout { Spacing = 12 };
        panel.Children.Add(GuidedChoiceUi.Command(GuidedChoiceUi.Text(language, "Nearby PCs", "PCs in der Nähe", "Közeli PC-k"), "GuidedNearbyChoice", worksite, () => Select(GuidedPcChoice.Nearby)));
        panel.Children.Add(GuidedChoiceUi.Command(GuidedChoiceUi.Text(language, "Scan invitation QR", "Einladungs-QR scannen", "Meghívó QR beolvasása"), "GuidedScanFirstChoice", worksite, () => Select(GuidedPcChoice.ScanQr)));
        panel.Children.Add(GuidedChoiceUi.Command(GuidedChoiceUi.Text(language, "Manual IP", "IP eingeben", "IP megadása"), "GuidedManualChoice", worksite, () => Select(GuidedPcChoice.Manual)));
        GuidedChoiceUi.Frame(this, title, new ScrollView { Content = panel }, language, light, worksite, Cancel);
    }

    public Task<GuidedPcChoice?> Completion => _completion.Task;
    /// <summary>
    /// Undefined enum values are ignored. Because TrySetResult is used, the first choice or cancel
    /// wins and later calls do nothing.
    /// </summary>
    public void Select(GuidedPcChoice mode) { if (Enum.IsDefined(mode)) _completion.TrySetResult(mode); }
    public void Cancel() => _completion.TrySetResult(null);
    /// <summary>
    /// Returning true consumes the back press, so Completion resolves with null instead of the
    /// platform handling the back navigation.
    /// </summary>
    protected override bool OnBackButtonPressed() { Cancel(); return true; }
}
