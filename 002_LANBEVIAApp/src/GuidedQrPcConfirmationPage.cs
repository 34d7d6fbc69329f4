/*
 * Confirmation page that shows a PC's endpoint and advertised certificate fingerprint. It resolves
 * Completion with that same selection on confirm, or with null on cancel or back.
 */
using LANBEVIA.App.Services;
namespace LANBEVIA.App;

public sealed class GuidedQrPcConfirmationPage : ContentPage
{
    private readonly NearbyPcSelection _pc;
    private readonly TaskCompletionSource<NearbyPcSelection?> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public GuidedQrPcConfirmationPage(NearbyPcSelection pc, int language = 0, bool light = true, bool worksite = false)
    {
        // Null is rejected up front because the labels below dereference pc and Confirm returns
        // it.
        _pc = pc ?? throw new ArgumentNullException(nameof(pc));
        var color = Color.FromArgb(light ? "#202124" : "#F2F3F4");
        var panel = new VerticalStackLayout { Spacing = 12 };
        // Character wrapping lets long endpoint and fingerprint strings break at any character
        // instead of overflowing.
        panel.Children.Add(new Label { Text = pc.Endpoint, AutomationId = "GuidedQrPcEndpoint", FontSize = 18, LineBreakMode = LineBreakMode.CharacterWrap, TextColor = color });
        panel.Children.Add(new Label { Text = pc.Hint.AdvertisedCertificateFingerprint, AutomationId = "GuidedQrPcPin", FontSize = 14, LineBreakMode = LineBreakMode.CharacterWrap, TextColor = color });
        panel.Children.Add(GuidedChoiceUi.Command(GuidedChoiceUi.Text(language, "Choose this PC", "Diesen PC auswählen", "Ezt a PC-t választom"), "GuidedQrConfirmPc", worksite, Confirm));
        GuidedChoiceUi.Frame(this, GuidedChoiceUi.Text(language, "PC from QR", "PC aus QR", "PC a QR-ból"), new ScrollView { Content = panel }, language, light, worksite, Cancel);
    }

    public Task<NearbyPcSelection?> Completion => _completion.Task;
    /// <summary>
    /// Only the first of Confirm or Cancel sets the result; later calls are ignored.
    /// </summary>
    public void Confirm() => _completion.TrySetResult(_pc);
    public void Cancel() => _completion.TrySetResult(null);
    /// <summary>
    /// The back press is consumed and treated as a cancel.
    /// </summary>
    protected override bool OnBackButtonPressed() { Cancel(); return true; }
}
