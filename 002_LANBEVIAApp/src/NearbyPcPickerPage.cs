/*
 * Runs a five-second nearby-PC scan, shows each interim and final result as a list of tappable
 * buttons, and resolves Completion with the hint the user picks once the confirm callback has
 * finished. One CancellationTokenSource and one TaskCompletionSource connect the parts. Cancel and
 * the back button set null, a failing confirm sets its exception, and once Completion is done no
 * new scan starts and no late result is drawn. _scan holds the running scan, so rescans cannot
 * overlap and DrainAsync can await the same task.
 */
using LANBEVIA.App.Services;

namespace LANBEVIA.App;

/// <summary>
/// Lists the PCs a nearby scan finds and returns the one the user taps (null on cancel). The
/// selection is still only an unauthenticated hint; pairing verifies the PC afterwards.
/// </summary>
public sealed class NearbyPcPickerPage : ContentPage
{
    /// <summary>
    /// Passed to the discovery service as the length of each scan, both the first one and every
    /// rescan.
    /// </summary>
    private static readonly TimeSpan ScanDuration = TimeSpan.FromSeconds(5);
    private readonly NearbyPcDiscoveryService _discovery;
    /// <summary>
    /// Awaited before Completion is set, with the page's cancel token, so Cancel also aborts a
    /// confirmation that is still running.
    /// </summary>
    private readonly Func<NearbyPcSelection, CancellationToken, Task> _confirm;
    private readonly int _language;
    private readonly bool _light;
    private readonly CancellationTokenSource _cancel = new();
    /// <summary>
    /// RunContinuationsAsynchronously keeps code awaiting Completion from running inline on the UI
    /// thread that calls TrySetResult from a tap or Cancel.
    /// </summary>
    private readonly TaskCompletionSource<NearbyPcSelection?> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly VerticalStackLayout _list = new() { Spacing = 8 };
    private readonly Label _status;
    private readonly Button _rescan;
    /// <summary>
    /// Starts as an already completed task, so the first StartScan passes its one-scan-at-a-time
    /// guard and DrainAsync has something to await before any scan.
    /// </summary>
    private Task _scan = Task.CompletedTask;
    /// <summary>
    /// Set while a confirmation is awaited, so a second tap on another PC during that wait is
    /// ignored.
    /// </summary>
    private bool _selecting;

    public NearbyPcPickerPage(NearbyPcDiscoveryService discovery, Func<NearbyPcSelection, CancellationToken, Task> confirm, int language = 0, bool light = true)
    {
        _discovery = discovery ?? throw new ArgumentNullException(nameof(discovery));
        _confirm = confirm ?? throw new ArgumentNullException(nameof(confirm));
        _language = language;
        _light = light;
        _status = new Label { AutomationId = "NearbyPcStatus", FontSize = 14, LineBreakMode = LineBreakMode.WordWrap, TextColor = Color.FromArgb(light ? "#202124" : "#F2F3F4") };
        // The rescan button is created disabled; the finally block of ScanAsync enables it again
        // once a scan stops and the page is still open.
        _rescan = GuidedChoiceUi.Command(GuidedChoiceUi.Text(language, "Search again", "Erneut suchen", "Keresés újra"), "NearbyPcRescan", false, StartScan);
        var panel = new VerticalStackLayout { Spacing = 12 };
        panel.Children.Add(_status);
        panel.Children.Add(_list);
        panel.Children.Add(_rescan);
        GuidedChoiceUi.Frame(this, GuidedChoiceUi.Text(language, "Nearby PCs", "PCs in der Nähe", "Közeli PC-k"), new ScrollView { Content = panel }, language, light, false, Cancel);
        // The first scan starts from the constructor; at this point _scan is completed and
        // Completion is not, so the guard in StartScan lets it through.
        StartScan();
    }

    public Task<NearbyPcSelection?> Completion => _completion.Task;

    /// <summary>Ends the page with no selection and stops the running scan.</summary>
    public void Cancel()
    {
        // Completion is set before the token fires, so Show and StartScan already treat the page
        // as finished when the scan reacts to cancellation; TrySetResult keeps an outcome that was
        // already set by a selection.
        _completion.TrySetResult(null);
        if (!_cancel.IsCancellationRequested) _cancel.Cancel();
    }

    /// <summary>
    /// Waits for the scan to stop; throws when its native cleanup was not acknowledged, so the
    /// caller can keep this page and drain it again later.
    /// </summary>
    public Task DrainAsync() => _scan;

    /// <summary>
    /// Returning true stops the default back navigation; the page is ended only through Completion.
    /// </summary>
    protected override bool OnBackButtonPressed() { Cancel(); return true; }

    private void StartScan()
    {
        // One scan at a time, and none once the page has an outcome.
        if (!_scan.IsCompleted || _completion.Task.IsCompleted) return;
        // Disabled here and enabled again in ScanAsync's finally, so the user cannot start a
        // second scan while one is running.
        _rescan.IsEnabled = false;
        _status.Text = GuidedChoiceUi.Text(_language, "Searching…", "Suche läuft…", "Keresés…");
        // Not awaited here; the task is stored so the next StartScan and DrainAsync can observe
        // it.
        _scan = ScanAsync();
    }

    private async Task ScanAsync()
    {
        try
        {
            // Interim updates may arrive off the UI thread, so each one is dispatched to Show with
            // finished false; the final result is shown with finished true.
            var result = await _discovery.ScanAsync(ScanDuration, update => Dispatcher.Dispatch(() => Show(update, false)), _cancel.Token);
            Show(result, true);
        }
        catch (OperationCanceledException) when (_cancel.IsCancellationRequested) { }
        catch (NearbyPcDiscoveryDrainException) { throw; }
        catch (Exception error)
        {
            // Any other failure only shows its message in the status line, and _scan then
            // completes normally. A drain exception is rethrown by the catch above, which faults
            // _scan so DrainAsync throws; a cancellation the page asked for ends quietly.
            _status.Text = GuidedChoiceUi.Text(_language, "Search failed: ", "Suche fehlgeschlagen: ", "A keresés nem sikerült: ") + error.Message;
        }
        finally { _rescan.IsEnabled = !_completion.Task.IsCompleted; }
    }

    private void Show(NearbyPcScanResult result, bool finished)
    {
        // Results that arrive after the page has an outcome are dropped, so the list stays as it
        // was when the selection or cancel happened.
        if (_completion.Task.IsCompleted) return;
        // Each update replaces the whole list, so the buttons always show the latest result and
        // never collect duplicates.
        _list.Children.Clear();
        var index = 0;
        foreach (var hint in result.Hints)
        {
            // The text shows the name, the endpoint and at most the first 16 characters of the
            // advertised fingerprint. Math.Min keeps a short value from failing the slice: a
            // 64-character fingerprint shows 16 characters, a 10-character one shows all 10.
            // AutomationIds run NearbyPc0, NearbyPc1 and so on. The tap discards the SelectAsync
            // task, because its outcome goes to Completion.
            var button = GuidedChoiceUi.Command(hint.DisplayName + "\n" + hint.Endpoint + "\n" + hint.AdvertisedCertificateFingerprint[..Math.Min(16, hint.AdvertisedCertificateFingerprint.Length)], "NearbyPc" + index++, false, () => _ = SelectAsync(new NearbyPcSelection(hint)));
            button.BackgroundColor = Color.FromArgb(_light ? "#E8F0FE" : "#293747");
            button.TextColor = Color.FromArgb(_light ? "#202124" : "#F2F3F4");
            _list.Children.Add(button);
        }
        // Found hints ask the user to choose. With no hints, the message depends on finished: "No
        // PC found" only for the final result, "Searching" for an interim one.
        _status.Text = result.Hints.Count > 0
            ? GuidedChoiceUi.Text(_language, "Choose your PC.", "Wählen Sie Ihren PC.", "Válassza ki a PC-t.")
            : finished
                ? GuidedChoiceUi.Text(_language, "No PC found.", "Kein PC gefunden.", "Nem található PC.")
                : GuidedChoiceUi.Text(_language, "Searching…", "Suche läuft…", "Keresés…");
        // Failures are appended one per line under the chosen message, even when some PCs were
        // found.
        if (result.Failures.Count > 0) _status.Text += "\n" + string.Join("\n", result.Failures);
    }

    private async Task SelectAsync(NearbyPcSelection selection)
    {
        // Ignores taps while a confirmation runs and after the page has an outcome.
        if (_selecting || _completion.Task.IsCompleted) return;
        _selecting = true;
        try
        {
            // The selection becomes the result only after confirm returns. A cancellation caused
            // by Cancel ends the page with null. Any other exception faults Completion, including
            // a cancellation the page did not ask for.
            await _confirm(selection, _cancel.Token);
            _completion.TrySetResult(selection);
        }
        catch (OperationCanceledException) when (_cancel.IsCancellationRequested) { _completion.TrySetResult(null); }
        catch (Exception error) { _completion.TrySetException(error); }
        finally { _selecting = false; }
    }
}
