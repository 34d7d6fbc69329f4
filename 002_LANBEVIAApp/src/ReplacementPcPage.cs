/*
 * Drives a replacement-PC workflow on a MAUI page through a settings session. The steps are
 * preparing a destination profile, saving and reading a destination ticket, restarting into the
 * prepared profile, retiring and exporting a handover package, inspecting it, importing it and
 * activating it. Tracked buttons run their actions through RunAsync, which sets a busy flag, runs
 * the action in the shared operation scope, then copies status and evidence from the session into
 * labels. RefreshButtons recomputes which buttons are enabled from the busy and closed flags, the
 * last-read hub state, session properties and the consent boxes. Closing cancels the scope, waits
 * for in-flight work, clears the password and then calls the close callback once.
 */
using Microsoft.Maui.Layouts;
using LANBEVIA.App.Services;
using LANBEVIA.Core.Services;

namespace LANBEVIA.App;

public sealed class ReplacementPcPage : ContentPage
{
    /// <summary>
    /// Supplies the token passed to session and picker calls; it is cancelled by
    /// CancelAndDrainAsync and by OnDisappearing.
    /// </summary>
    private readonly RoadmapOperationScope _scope = new();
    private readonly ReplacementPcText _text;
    private readonly Func<Task> _close;
    private readonly List<Button> _buttons = [];
    private readonly Label _status, _prepared, _inspected, _ticketEvidence;
    private readonly Entry _output, _ticket, _package, _password;
    private readonly CheckBox _retireConsent, _importConsent, _activateConsent, _restartConsent;
    /// <summary>
    /// _busy lets only one tracked operation run at a time; _closed is set by CancelAndDrainAsync
    /// and never reset, which leaves every tracked button disabled.
    /// </summary>
    private bool _busy, _closed;
    /// <summary>
    /// _inflight holds the latest RunAsync task so draining can await it; _closing memoizes the
    /// close sequence.
    /// </summary>
    private Task _inflight, _closing;
    /// <summary>
    /// Holds the state last read by RefreshEvidenceAsync; until the first read it is Unconfigured,
    /// which already allows Prepare and, with a ticket and consent, RetireExport.
    /// </summary>
    private ReplacementPcHubState _state = ReplacementPcHubState.Unconfigured;
    public ReplacementPcSettingsSession Session { get; }
    /// <summary>
    /// Lets a caller await whatever the last command or back press started.
    /// </summary>
    public Task LastOperation { get; private set; } = Task.CompletedTask;
    /// <summary>
    /// Set only by RunAsync for failures other than a cancellation of this scope, and cleared when
    /// each run starts.
    /// </summary>
    public Exception LastError { get; private set; }

    public ReplacementPcPage(ReplacementPcSettingsSession session, string language, bool light, Func<Task> close, ReplacementPcFilePickers pickers = null)
    {
        Session = session; _text = new ReplacementPcText(language); _close = close; Title = _text.Title; BackgroundColor = RoadmapControls.Background(light);
        VerticalStackLayout r = new() { Spacing = 12, Padding = 16, MaximumWidthRequest = 760, HorizontalOptions = LayoutOptions.Fill };
        Grid head = new() { ColumnDefinitions = { new(GridLength.Star), new(48) }, ColumnSpacing = 12 };
        head.Add(RoadmapControls.Text(Title, light, 20));
        // Untracked, so the command ignores _busy and Close works during an operation; only
        // _closed blocks it.
        head.Add(Tool("ReplacementClose", "arrow_left", _text.Pick("Close", "Schließen", "Bezárás"), light, CloseOnceAsync, false), 1, 0);
        r.Add(head); _status = RoadmapControls.Text("", light, 13); _status.AutomationId = "ReplacementStatus"; r.Add(_status);
        _prepared = RoadmapControls.Text("", light, 13); _prepared.AutomationId = "ReplacementPreparedEvidence"; _inspected = RoadmapControls.Text("", light, 13); _inspected.AutomationId = "ReplacementInspectedEvidence";
        _ticketEvidence = RoadmapControls.Text("", light, 13); _ticketEvidence.AutomationId = "ReplacementTicketEvidence";
        _output = Input("ReplacementOutputRoot", light); _ticket = Input("ReplacementTicketPath", light); _package = Input("ReplacementPackagePath", light); _password = Input("ReplacementPassword", light); _password.IsPassword = true;
        r.Add(RoadmapControls.Text(_text.Pick("New PC profile", "Profil des neuen PCs", "Új PC profil"), light, 16));
        r.Add(Field(_text.Pick("New empty output folder", "Neuer leerer Ausgabeordner", "Új üres kimeneti mappa"), _output, light, pickers == null ? null : () => PickFolder(_output, pickers)));
        // Clearing restart consent after a new profile is prepared means restarting needs a fresh
        // tick for that profile.
        r.Add(ActionRow("ReplacementPrepare", "files", _text.Pick("Prepare sibling profile", "Separates Profil vorbereiten", "Külön profil előkészítése"), light, async () => { await Session.PrepareAsync(_output.Text ?? "", _scope.Token); _restartConsent.IsChecked = false; }));
        r.Add(_prepared);
        r.Add(Field(_text.Pick("Destination ticket file", "Zieldatei", "Célazonosító fájl"), _ticket, light, pickers == null ? null : () => PickFile(_ticket, pickers)));
        // A cancelled picker returns null and leaves the path alone; otherwise the fixed file name
        // is put in the chosen folder, and the text change clears the ticket state.
        if (pickers != null) r.Add(ActionRow("ReplacementChooseTicketSave", "files", _text.Pick("Choose ticket save folder", "Zielordner für Zieldatei", "Célfájl mentési mappája"), light, async () => { string folder = await pickers.Folder("", _scope.Token); if (folder != null) _ticket.Text = Path.Combine(folder, "replacement-destination.json"); }));
        r.Add(ActionRow("ReplacementSaveTicket", "save", _text.Pick("Save destination ticket", "Zieldatei speichern", "Célazonosító mentése"), light, () => Session.SaveTicketAsync(_ticket.Text ?? "", _scope.Token)));
        r.Add(ActionRow("ReplacementReadTicket", "files", _text.Pick("Read destination ticket", "Zieldatei prüfen", "Célazonosító ellenőrzése"), light, () => Session.ReadTicketAsync(_ticket.Text ?? "", _scope.Token)));
        r.Add(_ticketEvidence);
        // Consent adds its row to r itself, so the order of these calls is the on-screen order.
        _restartConsent = Consent("ReplacementRestartConsent", _text.Pick("Stop this process and open this prepared profile", "Diesen Prozess stoppen und vorbereitetes Profil öffnen", "Folyamat leállítása és az előkészített profil megnyitása"), light, r);
        r.Add(ActionRow("ReplacementRestart", "refresh_cw", _text.Pick("Restart into prepared profile", "Mit vorbereitetem Profil neu starten", "Újraindítás az előkészített profilba"), light, () => Session.RestartAsync(_restartConsent.IsChecked, _scope.Token)));
        r.Add(RoadmapControls.Text(_text.Pick("Handover package", "Übergabepaket", "Átadási csomag"), light, 16));
        r.Add(Field(_text.Pick("Package file", "Paketdatei", "Csomagfájl"), _package, light, pickers == null ? null : () => PickFile(_package, pickers)));
        if (pickers != null) r.Add(ActionRow("ReplacementChoosePackageSave", "files", _text.Pick("Choose package save folder", "Zielordner für Paket", "Csomag mentési mappája"), light, async () => { string folder = await pickers.Folder("", _scope.Token); if (folder != null) _package.Text = Path.Combine(folder, "replacement-handover.zip"); }));
        r.Add(Field(_text.Pick("Package password", "Paketpasswort", "Csomagjelszó"), _password, light));
        _retireConsent = Consent("ReplacementRetireConsent", _text.Pick("Retire this old hub for the selected destination; keep its evidence", "Alten PC für gewähltes Ziel stilllegen; Belege behalten", "Régi központ leállítása a kijelölt célhoz; bizonyítékok megőrzése"), light, r);
        r.Add(ActionRow("ReplacementRetireExport", "save", _text.Pick("Retire and export", "Stilllegen und exportieren", "Leállítás és exportálás"), light, () => Session.RetireAndExportAsync(_ticket.Text ?? "", _package.Text ?? "", _password.Text ?? "", _retireConsent.IsChecked, _scope.Token)));
        r.Add(ActionRow("ReplacementInspect", "files", _text.Pick("Inspect package", "Paket prüfen", "Csomag ellenőrzése"), light, () => Session.InspectAsync(_package.Text ?? "", _password.Text ?? "", _scope.Token)));
        r.Add(_inspected);
        _importConsent = Consent("ReplacementImportConsent", _text.Pick("Import this verified source into this prepared destination", "Geprüfte Quelle in dieses vorbereitete Ziel importieren", "Ellenőrzött forrás importálása ebbe az előkészített célba"), light, r);
        r.Add(ActionRow("ReplacementImport", "save", _text.Pick("Import offline", "Offline importieren", "Offline importálás"), light, () => Session.ImportAsync(_package.Text ?? "", _password.Text ?? "", _importConsent.IsChecked, _scope.Token)));
        _activateConsent = Consent("ReplacementActivateConsent", _text.Pick("Activate this exact imported hub; the old hub is retired", "Genau diesen importierten PC aktivieren; alter PC ist stillgelegt", "Ezen importált központ aktiválása; régi központ leállítva"), light, r);
        // The password is cleared only after ActivateAsync succeeds; an exception skips this line.
        r.Add(ActionRow("ReplacementActivate", "folder_check", _text.Pick("Verify and activate", "Prüfen und aktivieren", "Ellenőrzés és aktiválás"), light, async () => { await Session.ActivateAsync(_activateConsent.IsChecked, _scope.Token); _password.Text = ""; }));
        Content = new ScrollView { Content = r };
        // Any change to the ticket path, including one from a picker, drops the session's ticket
        // and shown evidence and unticks the retire, import and activate consents.
        _ticket.TextChanged += (_, _) => { Session.ClearTicket(); _ticketEvidence.Text = ""; ResetConsent(); RefreshButtons(); };
        // A changed package path likewise discards the inspection result, so import requires
        // inspecting the new file.
        _package.TextChanged += (_, _) => { Session.ClearInspection(); _inspected.Text = ""; ResetConsent(); RefreshButtons(); };
        RefreshButtons();
    }

    /// <summary>
    /// Runs an empty action so the first status and evidence read happens under the busy guard and
    /// error handling.
    /// </summary>
    public Task InitializeAsync() => LastOperation = _inflight = RunAsync(() => Task.CompletedTask);
    /// <summary>
    /// Restart consent is deliberately left out; only Prepare clears it.
    /// </summary>
    private void ResetConsent() => _retireConsent.IsChecked = _importConsent.IsChecked = _activateConsent.IsChecked = false;
    private Entry Input(string id, bool light) => new() { AutomationId = id, Text = "", TextColor = RoadmapControls.Foreground(light), BackgroundColor = RoadmapControls.Background(light), MinimumHeightRequest = 48, FontSize = 14 };

    /// <summary>
    /// Without a picker the browse column has width 0 and no button; with one, the browse button's
    /// id is the entry's id plus "Browse" and it is tracked.
    /// </summary>
    private View Field(string title, Entry entry, bool light, Func<Task> pick = null)
    {
        VerticalStackLayout c = new() { Spacing = 4 }; c.Add(RoadmapControls.Text(title, light, 13));
        Grid g = new() { ColumnDefinitions = { new(GridLength.Star), new(pick == null ? 0 : 48) }, ColumnSpacing = pick == null ? 0 : 8 };
        g.Add(entry);
        if (pick != null) g.Add(Tool(entry.AutomationId + "Browse", "files", title, light, pick, true), 1, 0);
        c.Add(g); return c;
    }
    /// <summary>
    /// The row gets id plus "Row" while the button keeps id itself, which is the value
    /// RefreshButtons switches on.
    /// </summary>
    private View ActionRow(string id, string icon, string label, bool light, Func<Task> action)
    {
        Grid r = new() { AutomationId = id + "Row", ColumnDefinitions = { new(GridLength.Star), new(48) }, ColumnSpacing = 12, MinimumHeightRequest = 48 };
        r.Add(RoadmapControls.Text(label, light, 13)); r.Add(Tool(id, icon, label, light, action, true), 1, 0); return r;
    }
    private CheckBox Consent(string id, string label, bool light, VerticalStackLayout body)
    {
        CheckBox box = new() { AutomationId = id, WidthRequest = 48, HeightRequest = 48, MinimumWidthRequest = 48, MinimumHeightRequest = 48 };
        // Every tick or untick re-evaluates enablement, so a consent gate takes effect
        // immediately.
        SemanticProperties.SetDescription(box, label); box.CheckedChanged += (_, _) => RefreshButtons();
        Grid g = new() { ColumnDefinitions = { new(48), new(GridLength.Star) }, ColumnSpacing = 8 }; g.Add(box); g.Add(RoadmapControls.Text(label, light, 13), 1, 0);
        body.Add(g); return box;
    }

    /// <summary>
    /// Tracked buttons join _buttons and run through RunAsync. Untracked ones call the action
    /// directly, bypassing the busy flag, error capture and evidence refresh.
    /// </summary>
    private Button Tool(string id, string icon, string label, bool light, Func<Task> action, bool tracked = true)
    {
        Button b = RoadmapControls.Tool(id, icon, label, light);
        // Reads as (_busy && tracked) || _closed: a busy page blocks only tracked buttons, and a
        // closed page blocks all of them.
        b.Command = new Command(() => { if (_busy && tracked || _closed) return; LastOperation = tracked ? _inflight = RunAsync(action) : action(); });
        if (tracked) _buttons.Add(b);
        return b;
    }
    /// <summary>
    /// Repeats the guard because InitializeAsync calls this directly, without going through a
    /// button command.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        if (_busy || _closed) return;
        _busy = true; LastError = null; RefreshButtons();
        // Evidence is refreshed only after the action succeeds. An OperationCanceledException
        // while the scope is not cancelled falls through to the general handler and is reported.
        try { await _scope.Run(action); await RefreshEvidenceAsync(); }
        catch (OperationCanceledException) when (_scope.IsCancelled) { }
        catch (Exception error) { LastError = error; _status.Text = _text.Pick("Operation stopped: ", "Vorgang gestoppt: ", "Művelet megállt: ") + CustomerUiText.DescribeError(error, _text.Pick("English", "German", "Hungarian")); }
        finally { _busy = false; RefreshButtons(); }
    }
    /// <summary>
    /// Reads hub status first because both the labels and later button enablement depend on _state.
    /// </summary>
    private async Task RefreshEvidenceAsync()
    {
        ReplacementPcHubStatus status = await Session.ReadStatusAsync(_scope.Token); _state = status.State;
        // In the Imported or Activated states, imported evidence is observed before
        // Session.ImportedEvidence is read below.
        if (_state is ReplacementPcHubState.Imported or ReplacementPcHubState.Activated) await Session.ObserveImportedEvidenceAsync(_scope.Token);
        _status.Text = _text.State(_state) + (status.Destination == null ? "" : "\n" + status.Destination.InstallationId + "\n" + status.Destination.OutputRoot);
        ReplacementPcPreparedDestinationProfile prepared = Session.PreparedProfile;
        // Labels are only overwritten when data exists; clearing them is left to the TextChanged
        // handlers.
        if (prepared != null) _prepared.Text = prepared.Location.ProfileId + "\n" + prepared.Destination.InstallationId + "\n" + prepared.Location.WorkspaceRoot + "\n" + prepared.Destination.OutputRoot;
        ReplacementPcDestination ticket = Session.SelectedDestination; if (ticket != null) _ticketEvidence.Text = ticket.InstallationId + "\n" + ticket.OutputRoot;
        // Imported evidence wins over inspected evidence, so after import the label shows what was
        // actually imported.
        ReplacementPcHandoverEvidence evidence = Session.ImportedEvidence ?? Session.InspectedEvidence;
        if (evidence != null) _inspected.Text = evidence.Retirement.SourceDeviceId + "\n" + evidence.Retirement.TransferId + "\n" + evidence.Retirement.DestinationInstallationId + "\n" + evidence.Retirement.CertificateSha256 + "\n" + evidence.Retirement.RetiredAt.ToString("O") + "\n" + _text.Pick("Documents: ", "Dokumente: ", "Dokumentumok: ") + evidence.OriginalSnapshot.Documents.Count;
    }
    private void RefreshButtons()
    {
        // The switch binds only after !_busy && !_closed, so busy or closed disables every tracked
        // button. Buttons not listed, such as browse, read ticket and inspect, are otherwise
        // always enabled.
        foreach (Button button in _buttons) button.IsEnabled = !_busy && !_closed && button.AutomationId switch
        {
            "ReplacementSaveTicket" => Session.PreparedProfile != null,
            "ReplacementPrepare" => _state is ReplacementPcHubState.Unconfigured or ReplacementPcHubState.Activated,
            "ReplacementRestart" => Session.PreparedProfile != null && Session.CanRestart && (_restartConsent?.IsChecked ?? false),
            "ReplacementRetireExport" => _state is ReplacementPcHubState.Unconfigured or ReplacementPcHubState.RetirementPending && Session.SelectedDestination != null && (_retireConsent?.IsChecked ?? false),
            "ReplacementImport" => _state == ReplacementPcHubState.DestinationPrepared && Session.InspectedEvidence != null && (_importConsent?.IsChecked ?? false),
            "ReplacementActivate" => _state == ReplacementPcHubState.Imported && (_activateConsent?.IsChecked ?? false),
            _ => true
        };
    }
    /// <summary>
    /// Opens the folder picker at the entry's current text; cancelling with null keeps the old
    /// value.
    /// </summary>
    private async Task PickFolder(Entry entry, ReplacementPcFilePickers pickers) { string folder = await pickers.Folder(entry.Text ?? "", _scope.Token); if (folder != null) entry.Text = folder; }
    /// <summary>
    /// Unlike PickFolder, this ignores the current text and only replaces it on a non-null result.
    /// </summary>
    private async Task PickFile(Entry entry, ReplacementPcFilePickers pickers) { string file = await pickers.OpenFile(_scope.Token); if (file != null) entry.Text = file; }
    /// <summary>
    /// _closed is set before cancelling so new commands no-op at once. The in-flight task is
    /// awaited only if still busy after draining, and the password is wiped last.
    /// </summary>
    public async Task CancelAndDrainAsync() { _closed = true; _scope.Cancel(); RefreshButtons(); await _scope.DrainAsync(); Task inflight = _inflight; if (_busy) await inflight; _password.Text = ""; }
    /// <summary>
    /// Always reports the back press as handled, so navigation happens only through _close after
    /// draining.
    /// </summary>
    protected override bool OnBackButtonPressed() { LastOperation = CloseOnceAsync(); return true; }
    /// <summary>
    /// Repeated close requests share the first task instead of draining and closing twice.
    /// </summary>
    private Task CloseOnceAsync() => _closing ??= CloseCoreAsync();
    /// <summary>
    /// The close callback runs only after cancellation and draining finish.
    /// </summary>
    private async Task CloseCoreAsync() { await CancelAndDrainAsync(); await _close(); }
    /// <summary>
    /// Only cancels the token; setting _closed and clearing the password are left to
    /// CancelAndDrainAsync.
    /// </summary>
    protected override void OnDisappearing() { _scope.Cancel(); base.OnDisappearing(); }
}
