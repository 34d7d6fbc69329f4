/*
 * A MAUI page shows the state of one GuidedPairingSession and passes the user's input back to it.
 * The constructor builds a step header, a PC pane, a details pane that switches between credential
 * entry and document display, and a Cancel/primary action bar. Session.Changed snapshots are
 * marshalled through _dispatch and drawn by Render, but only when they are still the latest
 * version. While Render writes into controls, the _rendering flag stops control events from
 * echoing back into the session. The cancel paths (Cancel, Change PC, back button, disappearing)
 * all go through ObserveCancelAsync, and DrainAsync waits for the session and the last recorded
 * cancel.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using LANBEVIA.App.Services;

namespace LANBEVIA.App;

/// <summary>Single-task UI for guided pairing. The page observes one session.</summary>
public sealed class GuidedPairingPage : ContentPage
{
    /// <summary>
    /// Selects the UI language in Pick: 1 is German, 2 is Hungarian, and any other value falls back
    /// to English.
    /// </summary>
    readonly int _language;
    readonly bool _worksite;
    /// <summary>
    /// Marshals session notifications onto the UI thread. Callers may inject their own dispatcher,
    /// for example to run actions inline.
    /// </summary>
    readonly Action<Action> _dispatch;
    readonly Color _foreground;
    readonly Color _muted;
    readonly Grid _body;
    readonly Grid _actions;
    readonly VerticalStackLayout _pcPane;
    readonly VerticalStackLayout _detailsPane;
    readonly VerticalStackLayout _credentialPane;
    readonly VerticalStackLayout _documentPane;
    readonly Label _pcName;
    readonly Label _endpoint;
    readonly Label _fingerprint;
    readonly Label _status;
    readonly Label _error;
    readonly Label _qrState;
    readonly Label _documentName;
    readonly Entry _name;
    readonly Entry _code;
    readonly RadioButton _codeMode;
    readonly RadioButton _qrMode;
    readonly Button _choose;
    readonly Button _scan;
    readonly Button _primary;
    readonly Button _cancel;
    readonly Button _changePc;
    readonly ActivityIndicator _busy;
    /// <summary>
    /// True only while Render is writing into controls. The TextChanged and CheckedChanged handlers
    /// check it so that programmatic updates are not sent back into the session setters.
    /// </summary>
    bool _rendering;
    /// <summary>
    /// Version of the last snapshot drawn. Starting at -1 lets the first snapshot with version 0 or
    /// higher pass the staleness check.
    /// </summary>
    long _renderedVersion = -1;
    /// <summary>
    /// Holds the last cancellation started from the back button or OnDisappearing, so DrainAsync
    /// can await it. It starts completed so draining does not wait when no such cancel ran. Cancels
    /// started from the Cancel and Change PC buttons are not stored here.
    /// </summary>
    Task _cancelObservation = Task.CompletedTask;

    public GuidedPairingSession Session { get; }
    /// <summary>Set when the user asked to change the PC; the session is then cancelled.</summary>
    public bool ChangePcRequested { get; private set; }

    /// <summary>Completion of the guided pairing session.</summary>
    public Task<GuidedPairingOutcome> Completion => Session.Completion;

    public GuidedPairingPage(
        GuidedPairingCallbacks callbacks,
        string deviceName = "",
        int language = 0,
        bool light = true,
        bool worksite = false,
        Action<Action>? dispatch = null)
    {
        _language = language;
        _worksite = worksite;
        _foreground = Color.FromArgb(light ? "#202124" : "#F2F3F4");
        _muted = Color.FromArgb(light ? "#5F6368" : "#BDC1C6");
        // The default dispatcher runs the action inline when already on the UI thread and queues
        // it through the page's Dispatcher otherwise.
        _dispatch = dispatch ?? (action =>
        {
            if (Dispatcher.IsDispatchRequired) Dispatcher.Dispatch(action);
            else action();
        });
        // deviceName seeds both the session and the tablet-name entry.
        Session = new GuidedPairingSession(callbacks, deviceName);
        Title = Pick("Pair with a PC", "Mit PC verbinden", "Csatlakozás PC-hez");
        BackgroundColor = Color.FromArgb(light ? "#FFFFFF" : "#202124");
        // Minimum touch size for every command and input: 60 in worksite mode, 48 otherwise.
        int target = _worksite ? 60 : 48;

        var heading = Text(Title, 22);
        heading.FontAttributes = FontAttributes.Bold;
        // Horizontal Grid height is the tallest step label, so a localized
        // multi-line tile expands the header and cannot be clipped by another visual cell.
        var steps = new Grid { ColumnSpacing = 12 };
        // Four equal star columns, one for each step label.
        steps.ColumnDefinitions.Add(new(GridLength.Star)); steps.ColumnDefinitions.Add(new(GridLength.Star));
        steps.ColumnDefinitions.Add(new(GridLength.Star)); steps.ColumnDefinitions.Add(new(GridLength.Star));
        string[] labels = new[]
        {
            "1. PC",
            Pick("2. Code / QR", "2. Code / QR", "2. Kód / QR"),
            Pick("3. Approval", "3. Genehmigung", "3. Jóváhagyás"),
            Pick("4. Document", "4. Dokument", "4. Dokumentum")
        };
        // Grid.Add(view, column, row) places label i in column i of the single row.
        for (int index = 0; index < labels.Length; index++) steps.Add(Text(labels[index], 12), index, 0);
        var header = new VerticalStackLayout { Spacing = 12, Padding = 16, Children = { heading, steps } };

        _pcName = Text(Pick("No PC selected", "Kein PC ausgewählt", "Nincs kiválasztott PC"), 18,
            "GuidedPcName");
        _pcName.FontAttributes = FontAttributes.Bold;
        _endpoint = Text("", 13, "GuidedPcEndpoint");
        _fingerprint = Text("", 11);
        _fingerprint.TextColor = _muted;
        _status = Text("", 14, "GuidedPairingStatus");
        _error = Text("", 14, "GuidedPairingError");
        _error.TextColor = Color.FromArgb(light ? "#B3261E" : "#FFB4AB");
        _busy = new ActivityIndicator { WidthRequest = 24, HeightRequest = 24, IsVisible = false };
        _choose = Command(Pick("Choose PC", "PC auswählen", "PC kiválasztása"), "GuidedChoosePc", target);
        // The IsEnabled check ignores clicks that arrive while Render has disabled the button.
        _choose.Clicked += async (_, _) =>
        {
            if (_choose.IsEnabled) await Session.ChoosePcAsync();
        };
        _changePc = Command(Pick("Change PC", "PC wechseln", "PC cseréje"), "GuidedChangePc", target);
        _changePc.Clicked += async (_, _) =>
        {
            // Ignored unless the session reports that an explicit PC change is required.
            if (!_changePc.IsEnabled || Session.State.Error != GuidedPairingError.PcChangeRequired) return;
            // The flag is set before cancelling. Render then keeps Change PC disabled, because its
            // enable rule includes !ChangePcRequested, so the request cannot be sent twice.
            ChangePcRequested = true;
            await ObserveCancelAsync();
        };
        _pcPane = new VerticalStackLayout { Spacing = 12, Children = { _pcName, _endpoint, _fingerprint,
            _choose, _busy, _status, _error, _changePc } };

        // Text prediction and spell checking are off, and names are capped at 128 characters.
        _name = new Entry { FontSize = 16, Text = deviceName, MaxLength = 128,
            MinimumHeightRequest = target, TextColor = _foreground, AutomationId = "GuidedDeviceName",
            IsTextPredictionEnabled = false, IsSpellCheckEnabled = false };
        // IsPassword masks the pairing code while it is typed.
        _code = new Entry { FontSize = 16, IsPassword = true, MaxLength = 128,
            MinimumHeightRequest = target, TextColor = _foreground, AutomationId = "GuidedCode",
            IsTextPredictionEnabled = false, IsSpellCheckEnabled = false };
        // User edits go to the session immediately. The _rendering guard drops the TextChanged
        // events caused by Render's own writes.
        _name.TextChanged += (_, args) => { if (!_rendering) Session.SetDeviceName(args.NewTextValue); };
        _code.TextChanged += (_, args) => { if (!_rendering) Session.SetCode(args.NewTextValue); };
        // A GUID-based group name makes these two radio buttons exclusive only with each other,
        // even if several pages exist.
        string group = "guided-pairing-" + Guid.NewGuid().ToString("N");
        _codeMode = new RadioButton { AutomationId = "GuidedCodeMode",
            Content = Pick("Code", "Code", "Kód"), GroupName = group, IsChecked = true,
            MinimumHeightRequest = target, TextColor = _foreground, FontSize = 14 };
        _qrMode = new RadioButton { AutomationId = "GuidedQrMode", Content = "QR", GroupName = group,
            MinimumHeightRequest = target, TextColor = _foreground, FontSize = 14 };
        // Only checked-true events are forwarded. Switching modes also unchecks the other button,
        // which fires with false and is ignored, so each switch calls SetMethod once.
        _codeMode.CheckedChanged += (_, args) => { if (!_rendering && args.Value) Session.SetMethod(GuidedPairingMethod.Code); };
        _qrMode.CheckedChanged += (_, args) => { if (!_rendering && args.Value) Session.SetMethod(GuidedPairingMethod.Qr); };
        var method = new Grid();
        method.ColumnDefinitions.Add(new(GridLength.Star));
        method.ColumnDefinitions.Add(new(GridLength.Star));
        method.Add(_codeMode);
        // Grid.Add(view, column 1, row 0) puts QR beside Code.
        method.Add(_qrMode, 1, 0);
        _scan = Command(Pick("Scan QR", "QR scannen", "QR beolvasása"), "GuidedScanQr", target);
        _scan.Clicked += async (_, _) => { if (_scan.IsEnabled) await Session.ScanQrAsync(); };
        _qrState = Text("", 13, "GuidedQrState");
        _credentialPane = new VerticalStackLayout { Spacing = 12, Children = {
            Text(Pick("Tablet name", "Tabletname", "Táblagép neve"), 14), _name, method,
            Text(Pick("Pairing code", "Verbindungscode", "Párosítási kód"), 14), _code, _scan, _qrState } };

        _documentName = Text("", 16, "GuidedDocumentName");
        _documentPane = new VerticalStackLayout { Spacing = 8, Children = {
            Text(Pick("Document", "Dokument", "Dokumentum"), 18), _documentName } };

        // Both panes sit in one container, and Render decides which one is visible.
        _detailsPane = new VerticalStackLayout { Spacing = 20, Children = { _credentialPane, _documentPane } };
        _body = new Grid { AutomationId = "GuidedPairingBody",
            Padding = 16, RowSpacing = 20, ColumnSpacing = 24 };
        // Both panes are added at their default cell. ApplyLayout assigns their real row and
        // column.
        _body.Add(_pcPane); _body.Add(_detailsPane);
        var scroller = new ScrollView { Content = _body,
            Orientation = ScrollOrientation.Vertical };

        _primary = Command(Pick("Connect", "Verbinden", "Csatlakozás"), "GuidedPairingPrimary", target);
        _primary.BackgroundColor = Color.FromArgb("#146C43");
        _primary.TextColor = Colors.White;
        _primary.Clicked += async (_, _) => { if (_primary.IsEnabled) await Session.SubmitAsync(); };
        _cancel = Command(Pick("Cancel", "Abbrechen", "Mégse"), "GuidedPairingCancel", target);
        _cancel.Clicked += async (_, _) => { if (_cancel.IsEnabled) await ObserveCancelAsync(); };
        _actions = new Grid { AutomationId = "GuidedPairingActions", Padding = 16, RowSpacing = 8, ColumnSpacing = 12 };
        _actions.Add(_cancel);
        _actions.Add(_primary);

        // The header and action bar take their natural height, and the star row gives the scroller
        // all remaining space, so the actions stay pinned to the bottom.
        var outer = new Grid();
        outer.RowDefinitions.Add(new(GridLength.Auto));
        outer.RowDefinitions.Add(new(GridLength.Star));
        outer.RowDefinitions.Add(new(GridLength.Auto));
        outer.Add(header);
        outer.Add(scroller, row: 1);
        outer.Add(_actions, row: 2);
        Content = outer;

        // A snapshot is drawn only if it is still the session's current version and is not older
        // than the one already drawn. For example, if notifications for versions 5 and 6 are
        // queued and run after the state reached 6, the version 5 callback is skipped and only 6
        // renders.
        Session.Changed += snapshot => _dispatch(() =>
        {
            // An old notification must not erase a newer editor value.
            if (snapshot.Version == Session.State.Version && snapshot.Version >= _renderedVersion) Render(snapshot);
        });
        // Creates grid definitions and cell positions before the first size allocation.
        // OnSizeAllocated replaces them once a real size is known.
        ApplyLayout(0, 0);
        // Draws the initial state directly and records its version.
        Render(Session.State);
    }
    /// <summary>
    /// Unlike ObserveCancelAsync, this passes any exception from the session on to the caller.
    /// </summary>
    public Task CancelAsync() => Session.CancelAsync();
    /// <summary>
    /// Waits for the session to drain first, then for the last cancel observation started by the
    /// back button or OnDisappearing.
    /// </summary>
    public async Task DrainAsync()
    {
        await Session.DrainAsync(); await _cancelObservation;
    }
    /// <summary>
    /// Only GuidedPairingDrainException is swallowed. Any other exception still propagates to the
    /// awaiting handler.
    /// </summary>
    async Task ObserveCancelAsync()
    {
        // Keep the drain-failed failure inside this page.
        try { await CancelAsync(); } catch (GuidedPairingDrainException) { }
    }
    /// <summary>
    /// Returning true consumes the back press, so the platform does not navigate back on its own. A
    /// cancellation is started instead and recorded for DrainAsync.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        _cancelObservation = ObserveCancelAsync();
        return true;
    }
    /// <summary>
    /// When the page disappears during ChoosingPc, ReadingQr or SelectingDocument, the session is
    /// left running. Any other stage, including Ready and Cancelled, starts a cancellation that
    /// replaces _cancelObservation.
    /// </summary>
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        var stage = Session.State.Stage;
        if (stage != GuidedPairingStage.ChoosingPc && stage != GuidedPairingStage.ReadingQr
            && stage != GuidedPairingStage.SelectingDocument)
            _cancelObservation = ObserveCancelAsync();
    }
    /// <summary>
    /// Every new size re-evaluates the layout. The grids are rebuilt only when the column or row
    /// count actually changes.
    /// </summary>
    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
        ApplyLayout(width, height);
    }
    void ApplyLayout(double width, double height)
    {
        // Guards calls made before the constructor has assigned these grids.
        if (_body is null || _actions is null) return;
        var layout = GuidedPairingLayout.Create(width, height, _worksite);
        // Rebuilds only when the column count differs. With one column, the PC pane is in row 0
        // and the details in row 1. With two columns, they sit side by side in row 0, columns 0
        // and 1.
        if (_body.ColumnDefinitions.Count != layout.ContentColumns)
        {
            _body.ColumnDefinitions.Clear(); _body.RowDefinitions.Clear();
            for (int index = 0; index < layout.ContentColumns; index++)
                _body.ColumnDefinitions.Add(new(GridLength.Star));
            _body.RowDefinitions.Add(new(GridLength.Auto));
            if (layout.ContentColumns == 1) _body.RowDefinitions.Add(new(GridLength.Auto));
            Grid.SetRow(_pcPane, 0); Grid.SetColumn(_pcPane, 0);
            Grid.SetRow(_detailsPane, layout.ContentColumns == 1 ? 1 : 0);
            Grid.SetColumn(_detailsPane, layout.ContentColumns == 1 ? 0 : 1);
        }
        // With one action row, Cancel is on the left and the primary button on the right. With any
        // other row count, Cancel is in row 0 and the primary button below it in row 1, both in
        // column 0.
        if (_actions.RowDefinitions.Count != layout.ActionRows)
        {
            _actions.RowDefinitions.Clear(); _actions.ColumnDefinitions.Clear();
            for (int index = 0; index < layout.ActionRows; index++)
                _actions.RowDefinitions.Add(new(GridLength.Auto));
            _actions.ColumnDefinitions.Add(new(GridLength.Star));
            if (layout.ActionRows == 1) _actions.ColumnDefinitions.Add(new(GridLength.Star));
            Grid.SetRow(_cancel, 0); Grid.SetColumn(_cancel, 0);
            Grid.SetRow(_primary, layout.ActionRows == 1 ? 0 : 1);
            Grid.SetColumn(_primary, layout.ActionRows == 1 ? 1 : 0);
        }
    }

    /// <summary>
    /// The version is recorded before any control is touched. The try/finally ensures _rendering is
    /// cleared even if a property setter throws.
    /// </summary>
    void Render(GuidedPairingSnapshot state)
    {
        _renderedVersion = state.Version;
        _rendering = true;
        try
        {
            // Stages with a request in flight or a cancel in progress make the whole page
            // read-only. Cancel depends only on this value.
            bool editable = state.Stage is not (GuidedPairingStage.Pairing
                or GuidedPairingStage.ApprovalPending or GuidedPairingStage.CheckingReadiness
                or GuidedPairingStage.Cancelling);
            // Inputs also lock while busy or once approval exists. For example, in
            // AwaitingApproval when not busy they stay editable, but after approval only Cancel
            // and the primary button can still be active.
            bool actionsEditable = editable && !state.IsBusy && state.Approval is null;
            // An approved PC's name wins over the selected PC's advertised name, and the
            // placeholder is used only when neither exists.
            _pcName.Text = state.Approval?.PcName
                ?? state.SelectedPc?.Hint.DisplayName ?? Pick("No PC selected", "Kein PC ausgewählt", "Nincs kiválasztott PC");
            _endpoint.Text = state.SelectedPc?.Endpoint ?? "";
            _fingerprint.Text = state.SelectedPc is null ? ""
                : "SHA-256: " + state.SelectedPc.Hint.AdvertisedCertificateFingerprint;
            _status.Text = Status(state);
            _status.TextColor = state.Stage == GuidedPairingStage.Ready
                ? Color.FromArgb("#146C43") : _foreground;
            _error.Text = Error(state.Error); _error.IsVisible = state.Error != GuidedPairingError.None;
            _changePc.IsVisible = state.Error == GuidedPairingError.PcChangeRequired;
            _changePc.IsEnabled = actionsEditable && !ChangePcRequested;
            // The spinner also runs during Cancelling, even when IsBusy is false.
            _busy.IsVisible = _busy.IsRunning = state.IsBusy || state.Stage == GuidedPairingStage.Cancelling;
            // These writes raise TextChanged, which the _rendering flag suppresses.
            _name.Text = state.DeviceName; _code.Text = state.Code;
            _name.IsEnabled = _code.IsEnabled = _codeMode.IsEnabled = _qrMode.IsEnabled = actionsEditable;
            _codeMode.IsChecked = state.Method == GuidedPairingMethod.Code;
            _qrMode.IsChecked = state.Method == GuidedPairingMethod.Qr;
            _code.IsVisible = state.Method == GuidedPairingMethod.Code;
            // QR mode hides the code entry and shows the Scan button and the capture status
            // instead.
            _scan.IsVisible = _qrState.IsVisible = state.Method == GuidedPairingMethod.Qr;
            // Scanning also needs a selected PC.
            _scan.IsEnabled = actionsEditable && state.SelectedPc is not null;
            _qrState.Text = state.HasQrCredential ? Pick("QR captured", "QR erfasst", "QR beolvasva")
                : Pick("No QR captured", "Kein QR erfasst", "Nincs beolvasott QR");
            _choose.IsEnabled = actionsEditable;
            // Completed approval switches the lower pane to read-only document selection.
            _detailsPane.IsVisible = state.SelectedPc is not null;
            _credentialPane.IsVisible = state.Approval is null;
            _documentPane.IsVisible = state.Approval is not null;
            _documentName.Text = state.Document?.DisplayName ?? Pick("No document selected", "Kein Dokument ausgewählt", "Nincs kiválasztott dokumentum");
            // The primary button follows the session's own submit rule, not actionsEditable.
            _primary.IsEnabled = Session.CanSubmit;
            // The label follows the next step: check the document after approval, check approval
            // while awaiting it, and connect otherwise.
            _primary.Text = state.Approval is not null ? Pick("Check document", "Dokument prüfen", "Dokumentum ellenőrzése")
                : state.Stage == GuidedPairingStage.AwaitingApproval
                    ? Pick("Check approval", "Genehmigung prüfen", "Jóváhagyás ellenőrzése")
                : Pick("Connect", "Verbinden", "Csatlakozás");
            // Cancel stays usable while busy or after approval, unless the stage is one of the
            // read-only stages above.
            _cancel.IsEnabled = editable;
        }
        finally { _rendering = false; }
    }

    /// <summary>
    /// Stages not listed, such as the starting stage, fall to the default arm, which reports
    /// whether any PC is selected yet.
    /// </summary>
    string Status(GuidedPairingSnapshot state) => state.Stage switch
    {
        GuidedPairingStage.ChoosingPc => Pick("Choosing PC", "PC wird ausgewählt", "PC kiválasztása"),
        GuidedPairingStage.ReadingQr => Pick("Reading QR", "QR wird gelesen", "QR beolvasása"),
        GuidedPairingStage.Pairing => Pick("Pairing request", "Verbindungsanfrage", "Párosítási kérelem"),
        GuidedPairingStage.AwaitingApproval => Pick("Waiting for PC approval", "Warten auf PC-Genehmigung", "Várakozás a PC jóváhagyására"),
        GuidedPairingStage.SelectingDocument => Pick("Approved; choosing document", "Genehmigt; Dokument auswählen", "Jóváhagyva; dokumentum kiválasztása"),
        GuidedPairingStage.CheckingReadiness => Pick("Checking exact document", "Exaktes Dokument wird geprüft", "Pontos dokumentum ellenőrzése"),
        GuidedPairingStage.DocumentPending => Pick("Approved; document not ready", "Genehmigt; Dokument nicht bereit", "Jóváhagyva; dokumentum nem kész"),
        GuidedPairingStage.Ready => Pick("Approved; exact document ready", "Genehmigt; exaktes Dokument bereit", "Jóváhagyva; pontos dokumentum kész"),
        GuidedPairingStage.Cancelling => Pick("Cancelling", "Abbruch läuft", "Megszakítás"),
        GuidedPairingStage.Cancelled => Pick("Cancelled", "Abgebrochen", "Megszakítva"),
        GuidedPairingStage.DrainFailed => Pick("Cancellation needs attention", "Abbruch muss geprüft werden", "A megszakítás ellenőrzést igényel"),
        _ => state.SelectedPc is null ? Pick("No PC selected", "Kein PC ausgewählt", "Nincs kiválasztott PC")
            : Pick("PC selected; unverified", "PC ausgewählt; ungeprüft", "PC kiválasztva; nem ellenőrzött")
    };
    /// <summary>
    /// Error values not listed get the generic request-failed message.
    /// </summary>
    string Error(GuidedPairingError error) => error switch
    {
        GuidedPairingError.None => "",
        GuidedPairingError.InputRequired => Pick("PC, tablet name and code or QR required", "PC, Tabletname und Code oder QR fehlen", "PC, táblagépnév és kód vagy QR szükséges"),
        GuidedPairingError.ApprovalRequired => Pick("PC approval is required", "PC-Genehmigung erforderlich", "PC-jóváhagyás szükséges"),
        GuidedPairingError.ApprovalRejected => Pick("PC approval was rejected", "PC-Genehmigung wurde abgelehnt", "A PC elutasította a jóváhagyást"),
        GuidedPairingError.IdentityMismatch => Pick("PC identity did not match", "PC-Identität stimmt nicht überein", "A PC azonosítója eltér"),
        GuidedPairingError.PcChangeRequired => Pick("This app contains work from another PC. Reconnect to that PC. Your saved work is unchanged.", "Diese App enthält Daten eines anderen PCs. Verbinden Sie sie mit diesem PC. Gespeicherte Daten bleiben erhalten.", "Az alkalmazás egy másik PC adatait tartalmazza. Csatlakozzon ahhoz a PC-hez. A mentett adatok változatlanok."),
        GuidedPairingError.DocumentUnavailable => Pick("Choose a published document", "Veröffentlichtes Dokument auswählen", "Válasszon közzétett dokumentumot"),
        GuidedPairingError.DocumentIdentityMismatch => Pick("Exact document identity did not match", "Exakte Dokumentidentität stimmt nicht überein", "A pontos dokumentum azonosítója eltér"),
        GuidedPairingError.DocumentNotReady => Pick("Exact document is not ready; retry", "Exaktes Dokument nicht bereit; erneut prüfen", "A pontos dokumentum nem kész; próbálja újra"),
        GuidedPairingError.DrainFailed => Pick("Cancellation did not finish", "Abbruch konnte nicht abgeschlossen werden", "A megszakítás nem fejeződött be"),
        GuidedPairingError.NetworkUnavailable => Pick("PC not reachable. Check the network or VPN connection.", "PC nicht erreichbar. Netzwerk- oder VPN-Verbindung prüfen.", "A PC nem érhető el. Ellenőrizze a hálózati vagy VPN-kapcsolatot."),
        GuidedPairingError.InvitationUnavailable => Pick("Code invalid, expired or already used. Scan a new QR from the PC.", "Code ungültig, abgelaufen oder bereits verwendet. Neuen QR-Code vom PC scannen.", "A kód érvénytelen, lejárt vagy már felhasználták. Olvasson be új QR-kódot a PC-ről."),
        GuidedPairingError.RateLimited => Pick("Too many pairing attempts. Wait one minute before trying again.", "Zu viele Verbindungsversuche. Vor dem nächsten Versuch eine Minute warten.", "Túl sok párosítási kísérlet. Várjon egy percet az újabb próbálkozás előtt."),
        _ => Pick("Request failed; check values and retry", "Anfrage fehlgeschlagen; Angaben prüfen und wiederholen", "Sikertelen kérelem; ellenőrizze az adatokat és próbálja újra")
    };
    /// <summary>
    /// For example, _language 1 returns de, 2 returns hu, and 0, -1 or 5 all return en.
    /// </summary>
    string Pick(string en, string de, string hu) => _language switch { 1 => de, 2 => hu, _ => en };
    /// <summary>
    /// Labels word-wrap in the foreground colour. The optional id becomes the AutomationId for UI
    /// tests.
    /// </summary>
    Label Text(string value, double size, string? id = null) =>
        new() { Text = value, FontSize = size, TextColor = _foreground,
            LineBreakMode = LineBreakMode.WordWrap, AutomationId = id };
    /// <summary>
    /// The minimum width and height both equal target, so each button is at least 48×48, or 60×60
    /// in worksite mode, and its text wraps rather than clipping.
    /// </summary>
    Button Command(string text, string id, double target) => new()
    {
        Text = text, AutomationId = id, FontSize = 14, FontAutoScalingEnabled = true,
        LineBreakMode = LineBreakMode.WordWrap,
        TextColor = _foreground, MinimumHeightRequest = target, MinimumWidthRequest = target,
        CornerRadius = 6, Padding = new Thickness(16, 10), HorizontalOptions = LayoutOptions.Fill
    };
}
