/*
 * Shows retained reservation captures in a searchable list beside or instead of a detail pane, and
 * lets an admin approve one after the PC confirms it saved the output. Every load, selection and
 * approval goes through RunAsync, which runs one operation at a time. It links the caller's token
 * to the page lifetime and hands back a lease task that yields true only on success while the page
 * is still open. Cancel, the back button or leaving the page close it for good: the lifetime token
 * is cancelled, in-flight work is drained, the token source is disposed and Completion finishes.
 * The injected delegates do all data access, while the page renders results and gates its buttons
 * through UpdateControls.
 */
using System.IO;
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Reservations;
using LANBEVIA.Core.Services;

namespace LANBEVIA.App;
public sealed class ReservationReviewPage : ContentPage
{
    /// <summary>
    /// Loads the inbox; each refresh replaces _records with its result.
    /// </summary>
    private readonly Func<CancellationToken, Task<IReadOnlyList<TaskReservationEvidence>>> _list;
    /// <summary>
    /// Loads the detail preview for one evidence id.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<ReservationReviewPreview>> _read;
    /// <summary>
    /// Submits approval for an evidence id; the page checks the returned acknowledgement against
    /// the preview before it reports success.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<RecurringDeliveryAcknowledgement>> _accept;
    /// <summary>
    /// Runs before _accept; a false result ends the approval with a false lease and no status
    /// message.
    /// </summary>
    private readonly Func<CancellationToken, Task<bool>> _verifyAdmin;
    /// <summary>
    /// Finishes once the page is closed and the in-flight operation has drained; continuations run
    /// asynchronously so awaiters don't run inside the call that sets the result.
    /// </summary>
    private readonly TaskCompletionSource _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Every operation token is linked to this source; Cancel cancels it and DrainAsync disposes it
    /// after closing.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly CollectionView _inbox;
    private readonly SearchBar _search;
    private readonly Label _name, _date, _role, _scope, _claim, _reason, _status;
    private readonly Image _ink;
    private readonly CheckBox _checkmark;
    private readonly Button _approve, _keep, _refresh, _close, _back;
    private readonly Grid _body;
    private readonly ScrollView _details;
    private readonly Grid _listPane;
    private readonly Color _foreground;
    /// <summary>
    /// 1 selects German, 2 Hungarian, and any other value English, in both Pick and Language.
    /// </summary>
    private readonly int _language;
    /// <summary>
    /// Unfiltered inbox; FilterRows derives the visible rows from it.
    /// </summary>
    private IReadOnlyList<TaskReservationEvidence> _records = Array.Empty<TaskReservationEvidence>();
    private ReservationReviewPreview? _preview;
    /// <summary>
    /// _active is the lease of the latest operation and _runner the task that resolves it;
    /// DrainAsync awaits both.
    /// </summary>
    private Task _active = Task.CompletedTask;
    private Task _runner = Task.CompletedTask;
    /// <summary>
    /// Set by Cancel so CancelAsync can wait on the same drain that finishes Completion.
    /// </summary>
    private Task _cancelDrain = Task.CompletedTask;
    /// <summary>
    /// _binding suppresses the selection handler during changes made by code, _inkValid gates
    /// approval, and _wide with _detailsActive chooses which panes show.
    /// </summary>
    private bool _busy, _closed, _disposed, _binding, _inkValid, _wide, _detailsActive;
    public ReservationReviewPage(Func<CancellationToken,Task<IReadOnlyList<TaskReservationEvidence>>> list,
        Func<string,CancellationToken,Task<ReservationReviewPreview>> read,
        Func<string,CancellationToken,Task<RecurringDeliveryAcknowledgement>> accept,
        Func<CancellationToken,Task<bool>> verifyAdmin, int language = 0, bool light = true)
    {
        // All four delegates are required; a null one throws at construction.
        _list = list ?? throw new ArgumentNullException(nameof(list));
        _read = read ?? throw new ArgumentNullException(nameof(read));
        _accept = accept ?? throw new ArgumentNullException(nameof(accept));
        _verifyAdmin = verifyAdmin ?? throw new ArgumentNullException(nameof(verifyAdmin));
        _language = language;
        Title = Pick("Retained captures", "Aufbewahrte Erfassungen", "Megőrzött rögzítések");
        BackgroundColor = Color.FromArgb(light ? "#FFFFFF" : "#202124");
        _foreground = Color.FromArgb(light ? "#202124" : "#F4F5F6");
        _name = Value("ReservationReviewName"); _date = Value("ReservationReviewDate"); _role = Value("ReservationReviewRole"); _scope = Value("ReservationReviewScope");
        _claim = Value("ReservationReviewClaim"); _reason = Value("ReservationReviewReason"); _status = Value("ReservationReviewStatus"); _status.IsVisible = false;
        _ink = new Image { AutomationId = "ReservationReviewInk", HeightRequest = 160, Aspect = Aspect.AspectFit, IsVisible = false };
        _checkmark = new CheckBox { AutomationId = "ReservationReviewCheckmark", IsEnabled = false, IsVisible = false, MinimumHeightRequest = 48, MinimumWidthRequest = 48,
            Color = Color.FromArgb("#246B4D") };
        SemanticProperties.SetDescription(_checkmark, Pick("Captured checkmark", "Erfasstes Häkchen", "Rögzített jelölés"));
        _search = new SearchBar { AutomationId = "ReservationReviewSearch", Placeholder = Pick("Search captures", "Erfassungen suchen", "Rögzítések keresése"), MinimumHeightRequest = 48 };
        _inbox = new CollectionView
        {
            AutomationId = "ReservationReviewInbox",
            SelectionMode = SelectionMode.Single,
            VerticalOptions = LayoutOptions.Fill,
            ItemTemplate = new DataTemplate(CreateRow),
            EmptyView = Text(Pick("No retained captures.", "Keine aufbewahrten Erfassungen.", "Nincs megőrzött rögzítés."), 15)
        };
        _approve = Command("ReservationReviewApprove", Pick("Approve", "Freigeben", "Jóváhagyás"), "ui_square_check_white.png",
            Color.FromArgb("#246B4D"), Colors.White);
        _keep = Command("ReservationReviewKeep", Pick("Keep for review", "Zur Prüfung behalten", "Megőrzés ellenőrzésre"),
            "ui_folder_check_normal.png", Color.FromArgb(light ? "#F0F2F4" : "#343638"), _foreground);
        _close = Command("ReservationReviewClose", Pick("Close", "Schließen", "Bezárás"), "ui_arrow_left_normal.png",
            Color.FromArgb(light ? "#F0F2F4" : "#343638"), _foreground);
        _refresh = new Button { AutomationId = "ReservationReviewRefresh", ImageSource = "ui_refresh_cw_normal.png", MinimumHeightRequest = 48,
            MinimumWidthRequest = 48, WidthRequest = 48, HeightRequest = 48, CornerRadius = 6, BackgroundColor = Colors.Transparent };
        SemanticProperties.SetDescription(_refresh, Pick("Refresh", "Aktualisieren", "Frissítés")); ToolTipProperties.SetText(_refresh, Pick("Refresh", "Aktualisieren", "Frissítés"));
        _back = new Button { AutomationId = "ReservationReviewBack", ImageSource = "ui_arrow_left_normal.png", MinimumHeightRequest = 48,
            MinimumWidthRequest = 48, WidthRequest = 48, HeightRequest = 48, CornerRadius = 6, BackgroundColor = Colors.Transparent };
        SemanticProperties.SetDescription(_back, Pick("Back to inbox", "Zurück zur Liste", "Vissza a listához"));
        ToolTipProperties.SetText(_back, Pick("Back to inbox", "Zurück zur Liste", "Vissza a listához"));
        // Returns to the list in the narrow layout; ignored while an operation runs or after
        // closing.
        _back.Clicked += (_,_) => { if (!_busy && !_closed) { _detailsActive = false; UpdateControls(); } };
        _search.TextChanged += (_,_) => FilterRows();
        // Picking a row starts a preview load; _binding skips selection changes made by code, such
        // as ClearPreview clearing the item.
        _inbox.SelectionChanged += async (_, args) =>
        {
            if (_binding) return;
            var selected = args.CurrentSelection.FirstOrDefault() as TaskReservationEvidence;
            if (selected is not null) await SelectAsync(selected.EvidenceId);
        };
        _refresh.Clicked += async (_,_) => await RefreshAsync();
        _approve.Clicked += async (_,_) => await ApproveAsync();
        _keep.Clicked += (_,_) => Keep();
        _close.Clicked += async (_,_) => await CancelAsync();
        var header = new Grid { Padding = new Thickness(16, 8), ColumnDefinitions = { new(GridLength.Auto), new(GridLength.Star), new(GridLength.Auto) } };
        var title = Text(Title, 20); title.FontAttributes = FontAttributes.Bold;
        header.Add(_back); header.Add(title, 1); header.Add(_refresh, 2);
        _listPane = new Grid
        {
            Padding = new Thickness(12, 0), RowSpacing = 8,
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) }
        };
        _listPane.Add(_search); _listPane.Add(_inbox, 0, 1);
        var content = new VerticalStackLayout { Padding = new Thickness(16, 8), Spacing = 8, MaximumWidthRequest = 720 };
        content.Children.Add(Caption(Pick("Name", "Name", "Név"))); content.Children.Add(_name);
        content.Children.Add(Caption(Pick("Date", "Datum", "Dátum"))); content.Children.Add(_date);
        content.Children.Add(Caption(Pick("Role", "Rolle", "Szerep"))); content.Children.Add(_role);
        content.Children.Add(_ink); content.Children.Add(_checkmark);
        content.Children.Add(Caption(Pick("Task scope", "Aufgabenbereich", "Feladat hatóköre"))); content.Children.Add(_scope);
        content.Children.Add(Caption(Pick("Original reservation claim", "Ursprünglicher Reservierungsnachweis", "Eredeti foglalási adat"))); content.Children.Add(_claim);
        content.Children.Add(Caption(Pick("Review reason", "Prüfgrund", "Ellenőrzés oka"))); content.Children.Add(_reason);
        content.Children.Add(_status);
        _details = new ScrollView { Content = content };
        _body = new Grid { ColumnSpacing = 8, RowSpacing = 8 };
        // Both panes start in row 0, column 0; ArrangeBody moves _details to column 1 in the wide
        // layout, and in the narrow one UpdateControls hides one pane.
        _body.Add(_listPane);
        _body.Add(_details);
        var actions = new FlexLayout { Wrap = FlexWrap.Wrap, Direction = FlexDirection.Row, JustifyContent = FlexJustify.SpaceBetween, Padding = new Thickness(12, 8),
            Children = { _close, _keep, _approve } };
        foreach (var action in new[] { _close, _keep, _approve })
        {
            FlexLayout.SetGrow(action, 1); FlexLayout.SetShrink(action, 0);
        }
        var root = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) }
        };
        root.Add(header); root.Add(_body, 0, 1); root.Add(actions, 0, 2);
        Content = root;
        // Starts in the narrow layout until OnSizeAllocated supplies the real width.
        ArrangeBody(320);
        UpdateControls();
    }
    public Task Completion => _completion.Task;
    /// <summary>
    /// Reloads the inbox, drops any open preview, reapplies the search filter and shows the count,
    /// for example "3 retained captures".
    /// </summary>
    public Task<bool> RefreshAsync(CancellationToken token = default) => RunAsync(async linked =>
    {
        var list = await _list(linked); linked.ThrowIfCancellationRequested();
        _records = list; ClearPreview(); FilterRows(); ShowStatus($"{list.Count} {Pick("retained captures", "aufbewahrte Erfassungen", "megőrzött rögzítés")}"); return true;
    }, token);
    /// <summary>
    /// Clears the current preview before loading, so a failed or cancelled read leaves nothing
    /// approvable on screen.
    /// </summary>
    public Task<bool> SelectAsync(string evidenceId, CancellationToken token = default) => RunAsync(async linked =>
    {
        ClearPreview();
        var preview = await _read(evidenceId, linked); linked.ThrowIfCancellationRequested();
        _preview = preview; RenderPreview(preview); return true;
    }, token);
    /// <summary>
    /// These checks run before RunAsync, so a blocked approval returns false without marking the
    /// page busy; they mirror the conditions UpdateControls uses to enable Approve.
    /// </summary>
    public Task<bool> ApproveAsync(CancellationToken token = default)
    {
        // Taken as a local because _preview can be cleared or replaced while the operation awaits.
        var selected = _preview;
        if (selected is null || !selected.CanApprove || !_inkValid || !(_wide || _detailsActive)) return Task.FromResult(false);
        return RunAsync(async linked =>
        {
            // A failed admin check returns false with no message and leaves the preview in place.
            if (!await _verifyAdmin(linked)) return false;
            linked.ThrowIfCancellationRequested();
            var acknowledgement = await _accept(selected.Evidence.EvidenceId, linked); linked.ThrowIfCancellationRequested();
            // The acknowledgement passes only if it is Accepted, has a saved week, and names the
            // same submission and occurrence. The week must list the submission among its included
            // ids, and there must be at least one receipt. Each receipt must match submission,
            // occurrence, output hash and revision. Any mismatch throws, which RunAndSignalAsync
            // shows as a generic failure with a false lease.
            if (acknowledgement.Disposition != RecurringAdmissionDisposition.Accepted ||
                acknowledgement.SavedWeek is not { } output || acknowledgement.SubmissionId != selected.Submission.Id ||
                acknowledgement.OccurrenceId != selected.Submission.OccurrenceId ||
                !output.IncludedSubmissionIds.Contains(selected.Submission.Id) || acknowledgement.Receipts.Count == 0 ||
                acknowledgement.Receipts.Any(receipt => receipt.SubmissionId != selected.Submission.Id ||
                    receipt.OccurrenceId != selected.Submission.OccurrenceId || receipt.OutputHash != output.Hash ||
                    receipt.OutputRevision != output.Revision))
                throw new InvalidOperationException("The PC did not return a matching saved-output receipt.");
            // The with-expression copies the preview, flagged as captured and saved; the labels on
            // screen are not re-rendered.
            _preview = selected with { AlreadyCaptured = true, HasSavedOutput = true };
            ShowStatus(Pick("Saved on PC. Original evidence retained.", "Auf dem PC gespeichert. Originalnachweis bleibt erhalten.", "A PC-n mentve. Az eredeti bizonyíték megmarad."));
            return true;
        }, token);
    }
    /// <summary>
    /// Clears the preview and selection only on this page; no delegate is called, so the capture
    /// stays in the inbox.
    /// </summary>
    public void Keep()
    {
        if (_busy || _closed) return;
        ClearPreview();
        ShowStatus(Pick("Kept for review.", "Zur Prüfung aufbewahrt.", "Ellenőrzésre megőrizve."));
        UpdateControls();
    }
    /// <summary>
    /// While an operation runs or after closing, new requests return false at once. Busy is set and
    /// controls are disabled before the action starts, so a second click can't start another
    /// operation.
    /// </summary>
    private Task<bool> RunAsync(Func<CancellationToken,Task<bool>> action, CancellationToken token)
    {
        if (_busy || _closed) return Task.FromResult(false);
        // This lease goes back to the caller and is resolved in RunAndSignalAsync's finally block,
        // including on failure.
        var lease = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _active = lease.Task; _busy = true; _status.IsVisible = false; UpdateControls();
        _runner = RunAndSignalAsync(action, token, lease);
        return lease.Task;
    }
    private async Task RunAndSignalAsync(Func<CancellationToken,Task<bool>> action, CancellationToken token, TaskCompletionSource<bool> lease)
    {
        var success = false;
        // Linked to both the caller's token and the page lifetime, so either can cancel the
        // action; disposed when this method ends.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, _lifetime.Token);
        // Any cancellation, including one from the caller's own token, closes the whole page
        // through Cancel. A rejected signing step shows its decision text and any other exception
        // a generic message; in each case success stays false. The lease yields success &&
        // !_closed, so even an action that succeeded reports false once the page has closed.
        try
        {
            // A cancellation that arrives after the action has returned still counts as cancelled.
            success = await action(linked.Token); linked.Token.ThrowIfCancellationRequested();
        }
        catch (OperationCanceledException) { Cancel(); success = false; }
        catch (SigningStepRejectedException rejection) { ShowStatus(SigningStepText.Describe(rejection.Decision, Language)); }
        catch (Exception) { ShowStatus(Pick("The capture could not be accepted or loaded. Original evidence is retained.", "Die Erfassung konnte nicht freigegeben oder geladen werden. Der Originalnachweis bleibt erhalten.", "A rögzítés nem hagyható jóvá vagy tölthető be. Az eredeti bizonyíték megmarad.")); }
        finally { _busy = false; UpdateControls(); lease.TrySetResult(success && !_closed); }
    }
    /// <summary>
    /// Only the first call has an effect. An AggregateException from cancellation callbacks is
    /// discarded, so closing always goes on to the drain.
    /// </summary>
    public void Cancel()
    {
        if (_closed) return;
        _closed = true;
        try { _lifetime.Cancel(); } catch (AggregateException) { }
        UpdateControls();
        // Kept so CancelAsync can await the drain started here.
        _cancelDrain = CompleteCancelAsync();
    }
    /// <summary>
    /// Completion finishes only after the in-flight work has ended.
    /// </summary>
    private async Task CompleteCancelAsync()
    {
        await DrainAsync();
        _completion.TrySetResult();
    }
    /// <summary>
    /// Awaits the drain Cancel started, then drains again; by then _disposed is set, so the token
    /// source is disposed only once.
    /// </summary>
    public async Task CancelAsync()
    {
        Cancel();
        await _cancelDrain;
        await DrainAsync();
    }
    /// <summary>
    /// Waits for the lease and its runner, then disposes _lifetime only if the page is closed. On
    /// an open page it just waits, leaving the token source usable.
    /// </summary>
    public async Task DrainAsync()
    {
        await _active;
        await _runner;
        if (_closed && !_disposed)
        {
            _disposed = true;
            _lifetime.Dispose();
        }
    }
    /// <summary>
    /// Back navigation closes the page, and returning true marks the press as handled.
    /// </summary>
    protected override bool OnBackButtonPressed() { Cancel(); return true; }
    /// <summary>
    /// Leaving the page also closes it; Cancel ignores repeat calls.
    /// </summary>
    protected override void OnDisappearing() { Cancel(); base.OnDisappearing(); }
    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height); ArrangeBody(width);
    }
    /// <summary>
    /// Wide means a width of 760 or more: a fixed 300-unit list column plus a star column for
    /// details. Below that, one star column holds both panes and UpdateControls shows one of them.
    /// A width of 800 gives two columns with details in column 1, while 320 gives a single column.
    /// </summary>
    private void ArrangeBody(double width)
    {
        // Cleared first so repeated size changes don't pile up columns and rows.
        _body.ColumnDefinitions.Clear(); _body.RowDefinitions.Clear();
        _wide = width >= 760;
        _body.ColumnDefinitions.Add(new ColumnDefinition(_wide ? new(300) : GridLength.Star));
        if (_wide) _body.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        _body.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        Grid.SetRow(_details, 0); Grid.SetColumn(_details, _wide ? 1 : 0);
        UpdateControls();
    }
    /// <summary>
    /// Fills the detail labels from the preview and sets _inkValid, which Approve requires.
    /// </summary>
    private void RenderPreview(ReservationReviewPreview preview)
    {
        _detailsActive = true;
        var confirmation = preview.Submission.Confirmation; var key = preview.Evidence.Key;
        _name.Text = confirmation.SignerName; _date.Text = confirmation.DateText;
        // A missing role shows as "Unknown" in the page language.
        _role.Text = preview.Role is { } role ? SigningStepText.Role(role, Language) : Pick("Unknown", "Unbekannt", "Ismeretlen");
        // One item per line: document name, document id, sector with ISO year, week and day, area
        // id, template revision, device id and submission id. Week 5 shows as W05.
        _scope.Text = $"{preview.DocumentName}\n{key.DocumentId:D}\n{key.SectorId} / {key.IsoYear}-W{key.IsoWeek:00} / {key.Day:yyyy-MM-dd}\n{key.AreaId:D}\n{key.TemplateRevision}\n{confirmation.DeviceId}\n{preview.Submission.Id:D}";
        _claim.Text = confirmation.ReservationClaim is { } claim
            ? $"{claim.LeaseId:D}\n{claim.Revision}\n{claim.PcCertificateFingerprint}\n{Pick("Offline", "Offline", "Offline")}: {claim.CapturedOffline}"
            : Pick("No reservation claim", "Kein Reservierungsnachweis", "Nincs foglalási adat");
        _reason.Text = Reason(preview.Evidence.Reason);
        // The checkmark shows only for Done areas, ticked when the confirmation's checked area ids
        // include this area.
        _checkmark.IsVisible = preview.Kind == SignatureAreaKind.Done;
        _checkmark.IsChecked = confirmation.CheckedAreaIds.Contains(key.AreaId);
        // For a Done area, _inkValid starts true only when no ink string is present; for any other
        // kind it starts false. A successful decode below then sets it true.
        _inkValid = preview.Kind == SignatureAreaKind.Done
            ? string.IsNullOrWhiteSpace(confirmation.SignatureImageBase64)
            : false;
        // Clears the previous image first, so a failed decode never leaves old ink on screen.
        _ink.Source = null; _ink.IsVisible = false;
        if (!string.IsNullOrWhiteSpace(confirmation.SignatureImageBase64))
        {
            try
            {
                // Invalid base64 throws here, and the catch below shows a message and leaves
                // _inkValid false.
                var bytes = Convert.FromBase64String(confirmation.SignatureImageBase64);
                // Limits are at most 4 MiB of bytes, each side 1 to 4096 pixels, and at most
                // 8,388,608 pixels in total, computed in long. A 4096×2048 image hits that total
                // exactly and passes, while 4096×4096 gives 16,777,216 and is rejected.
                if (bytes.Length > 4 * 1024 * 1024) throw new InvalidDataException("Ink preview exceeds its safe bound.");
                using var probe = new MemoryStream(bytes);
                // The codec supplies the image size; a null codec means SkiaSharp did not
                // recognize the bytes as an image.
                using var codec = SkiaSharp.SKCodec.Create(probe);
                if (codec is null || codec.Info.Width <= 0 || codec.Info.Width > 4096 ||
                    codec.Info.Height <= 0 || codec.Info.Height > 4096 ||
                    (long)codec.Info.Width * codec.Info.Height > 8L * 1024 * 1024)
                    throw new InvalidDataException("Ink preview is too large.");
                // The factory opens a fresh read-only stream over the same bytes each time the
                // image asks for one.
                _ink.Source = ImageSource.FromStream(() => new MemoryStream(bytes, writable: false));
                _ink.IsVisible = true; _inkValid = true;
            }
            catch { ShowStatus(Pick("Ink preview unavailable. Evidence retained.", "Signaturvorschau nicht verfügbar. Nachweis bleibt erhalten.", "Az aláírás előnézete nem elérhető. A bizonyíték megmarad.")); }
        }
        // Each ShowStatus overwrites the last, so a block reason replaces an ink warning, and a
        // block reason wins over the saved-output message.
        if (preview.BlockReason is not null) ShowStatus(Pick("Approval is blocked. ", "Freigabe ist gesperrt. ", "A jóváhagyás tiltva. ") + preview.BlockReason);
        else if (preview.HasSavedOutput) ShowStatus(Pick("Saved output verified. Evidence retained.", "Gespeicherte Ausgabe geprüft. Nachweis bleibt erhalten.", "A mentett kimenet ellenőrizve. A bizonyíték megmarad."));
    }
    /// <summary>
    /// Resets everything that could enable Approve or Keep, and clears the list selection under
    /// _binding so the handler doesn't start a new load.
    /// </summary>
    private void ClearPreview()
    {
        _preview = null; _inkValid = false; _detailsActive = false;
        foreach (var label in new[] { _name, _date, _role, _scope, _claim, _reason }) label.Text = "";
        _ink.Source = null; _ink.IsVisible = false;
        _checkmark.IsVisible = false; _checkmark.IsChecked = false;
        _binding = true;
        try { _inbox.SelectedItem = null; } finally { _binding = false; }
    }
    private void FilterRows()
    {
        // A blank query matches every row, because every string contains the empty string.
        var query = _search.Text?.Trim() ?? "";
        _binding = true;
        // Matching uses the same caption the row shows, so a search covers device id, sector, day,
        // reason text and area id, ignoring case in the current culture. _binding stops the
        // selection handler from reacting to the new source.
        try { _inbox.ItemsSource = _records.Where(r => RowCaption(r).Contains(query, StringComparison.CurrentCultureIgnoreCase)).ToArray(); }
        finally { _binding = false; }
    }
    private View CreateRow()
    {
        var label = Text("", 13);
        var row = new Grid { MinimumHeightRequest = 64, Padding = new Thickness(8,8), Children = { label } };
        // The label follows the collection view as it assigns a record to the reused row.
        row.BindingContextChanged += (_,_) => label.Text = row.BindingContext is TaskReservationEvidence record ? RowCaption(record) : "";
        return row;
    }
    private string RowCaption(TaskReservationEvidence record)
        => $"{record.AuthenticatedDeviceId} / {record.Key.SectorId}\n{record.Key.Day:yyyy-MM-dd} / {Reason(record.Reason)}\n{record.Key.AreaId:D}";
    /// <summary>
    /// Derives button states and pane visibility from _busy, _closed, layout and preview; call it
    /// after changing any of them.
    /// </summary>
    private void UpdateControls()
    {
        var idle = !_busy && !_closed;
        _approve.IsEnabled = idle && (_wide || _detailsActive) && _preview is { CanApprove: true } && _inkValid;
        _keep.IsEnabled = idle && _preview is not null;
        _refresh.IsEnabled = _search.IsEnabled = _inbox.IsEnabled = idle;
        _close.IsEnabled = !_closed;
        // Back shows only in the narrow layout while details are open.
        _back.IsVisible = !_wide && _detailsActive; _back.IsEnabled = idle;
        // The wide layout shows both panes; the narrow one swaps between list and details.
        _listPane.IsVisible = _wide || !_detailsActive;
        _details.IsVisible = _wide || _detailsActive;
    }
    /// <summary>
    /// Messages are dropped once the page is closed, so an operation that finishes late can't write
    /// status onto a closed page.
    /// </summary>
    private void ShowStatus(string message)
    {
        if (_closed) return;
        _status.Text = message; _status.IsVisible = true;
    }
    private Label Value(string id) { var l = Text("", 14); l.AutomationId = id; return l; }
    private Label Caption(string text) { var l = Text(text, 12); l.FontAttributes = FontAttributes.Bold; return l; }
    private Label Text(string text, double size) => new()
    {
        Text = text, FontSize = size, TextColor = _foreground, LineBreakMode = LineBreakMode.WordWrap
    };
    private Button Command(string id, string text, string icon, Color background, Color foreground) => new()
    {
        AutomationId = id, Text = text, ImageSource = icon, BackgroundColor = background, TextColor = foreground,
        MinimumHeightRequest = 48, MinimumWidthRequest = 160, Padding = new(12,8), Margin = 4, CornerRadius = 6
    };
    /// <summary>
    /// Reason values not listed here fall back to the enum name.
    /// </summary>
    private string Reason(TaskReservationReviewReason reason) => reason switch
    {
        TaskReservationReviewReason.OfflineSubmission => Pick("Offline capture", "Offline-Erfassung", "Offline rögzítés"),
        TaskReservationReviewReason.LeaseExpired => Pick("Reservation expired", "Reservierung abgelaufen", "Lejárt foglalás"),
        TaskReservationReviewReason.ClaimMismatch => Pick("Reservation mismatch", "Abweichender Nachweis", "Eltérő foglalás"),
        TaskReservationReviewReason.ReservationMissing => Pick("Reservation missing", "Reservierung fehlt", "Hiányzó foglalás"),
        TaskReservationReviewReason.ClockUnsafe => Pick("Clock requires review", "Uhrzeit prüfen", "Az idő ellenőrzendő"),
        TaskReservationReviewReason.InvalidScope => Pick("Invalid task scope", "Ungültiger Aufgabenbereich", "Érvénytelen feladathatókör"),
        TaskReservationReviewReason.ConflictingEvidence => Pick("Conflicting capture", "Widersprüchliche Erfassung", "Ütköző rögzítés"),
        _ => reason.ToString()
    };
    /// <summary>
    /// Code passed to SigningStepText, using the same mapping as Pick.
    /// </summary>
    private string Language => _language switch { 1 => "de", 2 => "hu", _ => "en" };
    private string Pick(string en, string de, string hu) => _language switch { 1 => de, 2 => hu, _ => en };
}
