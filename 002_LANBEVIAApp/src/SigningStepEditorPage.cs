/*
 * Lets the user edit the signing step of one signature or checkmark field: its role, its
 * predecessor fields and whether a different predecessor name is required. The constructor checks
 * the field, copies the document into a snapshot, decides whether the page is read-only and builds
 * the controls. SaveAsync builds a draft from the controls, checks it with
 * SigningStepEditorPolicy.Apply and hands it to the caller's save delegate. A confirmed save ends
 * Completion with the saved area, and Cancel ends it with null once any pending save has finished.
 * The flags _busy, _closed and _binding are shared by every handler and decide which controls are
 * enabled and which checkbox events count.
 */
using Microsoft.Maui;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;
using M = Microsoft.Maui.Controls;

namespace LANBEVIA.App;

public sealed class SigningStepEditorPage : M.ContentPage
{
    /// <summary>
    /// The area, confirmation and binding collections are copied into new read-only arrays, so
    /// adding or removing items in the caller's document later does not change what the policy
    /// checks.
    /// </summary>
    private readonly LANBEVIADocument _snapshot;
    private readonly SignatureArea _original;
    private readonly IReadOnlyCollection<Guid> _capturedIds;
    private readonly Func<SigningStepEditRequest, CancellationToken, Task<SignatureArea>> _save;
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Completion does not run inline inside
    /// TrySetResult on the save or cancel path.
    /// </summary>
    private readonly TaskCompletionSource<SignatureArea?> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// The working set of predecessor ids, seeded from the original field (duplicates collapse). It
    /// is written to the draft only once _selectionTouched is set.
    /// </summary>
    private readonly HashSet<Guid> _selected;
    private readonly IReadOnlyList<SigningStepPredecessorChoice> _choices;
    private readonly Dictionary<Guid, M.CheckBox> _checks = [];
    private readonly M.Picker _role;
    private readonly M.Switch _differentName;
    private readonly M.SearchBar _search;
    private readonly M.CollectionView _predecessors;
    private readonly M.Label _disclaimer;
    private readonly M.Label _status;
    private readonly M.Button _saveButton;
    private readonly M.Button _cancelButton;
    private readonly bool _readOnly;
    private readonly Color _foreground;
    private readonly int _language;
    /// <summary>
    /// The running SaveAndSignalAsync task. DrainAsync awaits it together with _activeSave, the
    /// lease returned to the caller.
    /// </summary>
    private Task _saveRunner = Task.CompletedTask;
    private Task _activeSave = Task.CompletedTask;
    private Task _cancelDrain = Task.CompletedTask;
    /// <summary>
    /// _busy is true while a save is in flight. _closed is set once, by a confirmed save or by
    /// Cancel, and is never reset. _binding mutes checkbox events while code sets IsChecked.
    /// </summary>
    private bool _busy;
    private bool _closed;
    private bool _binding;
    private bool _selectionTouched;
    private bool _disposed;

    public SigningStepEditorPage(
        LANBEVIADocument document,
        Guid fieldId,
        Func<SigningStepEditRequest, CancellationToken, Task<SignatureArea>> save,
        IReadOnlyCollection<Guid>? capturedFieldIds = null,
        int language = 0,
        bool light = true)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(save);
        // Take(2) is enough to tell zero, one or duplicate matches apart. The pattern on the next
        // line accepts only exactly one area of kind Signature or Done, and a null Areas list
        // fails it as well.
        var existing = document.Areas?.Where(area => area is not null && area.Id == fieldId).Take(2).ToArray();
        if (existing is not [{ Kind: SignatureAreaKind.Signature or SignatureAreaKind.Done } only]) throw new ArgumentException("Select one signature or checkmark field.", nameof(fieldId));
        _original = only;
        _snapshot = document with
        {
            Areas = Array.AsReadOnly(document.Areas.ToArray()),
            Confirmations = document.Confirmations is null ? null : Array.AsReadOnly(document.Confirmations.ToArray()),
            ConfirmationAreaBindings = document.ConfirmationAreaBindings is null ? null : document.ConfirmationAreaBindings.ToDictionary(pair => pair.Key, pair => pair.Value is null ? null : (IReadOnlyList<Guid>)Array.AsReadOnly(pair.Value.ToArray()))
        };
        _capturedIds = Array.AsReadOnly((capturedFieldIds ?? Array.Empty<Guid>()).ToArray());
        _save = save;
        _language = language;
        // An empty or null predecessor list starts with an empty selection.
        _selected = (_original.PredecessorAreaIds ?? Array.Empty<Guid>()).ToHashSet();
        var hasEvidence = LANBEVIA.App.Services.SigningStepEditorPolicy.HasCapturedEvidence(_snapshot, fieldId, _capturedIds);
        // A read-only page disables every editing control, and SaveAsync returns false at once.
        _readOnly = hasEvidence || _original.IsLocked;
        Title = Pick("Signing step", "Signaturschritt", "Aláírási lépés");
        BackgroundColor = Color.FromArgb(light ? "#FFFFFF" : "#202124");
        _foreground = Color.FromArgb(light ? "#202124" : "#F4F5F6");
        var secondary = Color.FromArgb(light ? "#555B62" : "#BAC0C7");
        var title = Text(Title, 20);
        title.FontAttributes = M.FontAttributes.Bold;
        var subject = Text(FieldCaption(_original), 13);
        subject.LineBreakMode = LineBreakMode.CharacterWrap;
        var readOnly = Text(hasEvidence ? Pick("Captured field: changes are not allowed.", "Erfasstes Feld: Änderungen sind nicht erlaubt.", "Rögzített mező: nem módosítható.") : Pick("This field is locked.", "Dieses Feld ist gesperrt.", "Ez a mező zárolt."), 14);
        readOnly.AutomationId = "SigningStepReadOnly";
        readOnly.IsVisible = _readOnly;
        // The picker index and the enum's numeric value are used interchangeably here and in the
        // cast in SaveAsync, so the items must stay in the order of those enum values. An
        // undefined role gives -1, which selects nothing.
        _role = new M.Picker
        {
            AutomationId = "SigningStepRole",
            Title = Pick("Role", "Rolle", "Szerep"),
            MinimumHeightRequest = 48,
            ItemsSource = new[]
            {
                SigningStepText.Role(SigningStepRole.Worker, Language),
                SigningStepText.Role(SigningStepRole.Reviewer, Language),
                SigningStepText.Role(SigningStepRole.Witness, Language)
            },
            SelectedIndex = Enum.IsDefined(_original.Role) ? (int)_original.Role : -1
        };
        M.SemanticProperties.SetDescription(_role, _role.Title);
        _differentName = new M.Switch
        {
            AutomationId = "SigningStepDifferentName",
            IsToggled = _original.RequireDifferentPredecessorName,
            MinimumHeightRequest = 48,
            MinimumWidthRequest = 48
        };
        var differentNameLabel = Pick("Different predecessor name", "Anderer Name als Vorgänger", "Eltérő név az előző lépéstől");
        M.SemanticProperties.SetDescription(_differentName, differentNameLabel);
        var hub = new M.Grid { MinimumHeightRequest = 48, ColumnSpacing = 12, ColumnDefinitions = { new M.ColumnDefinition(GridLength.Star), new M.ColumnDefinition(GridLength.Auto) } };
        hub.Add(Text(differentNameLabel, 15));
        M.GridExtensions.Add(hub, _differentName, 1, 0);
        _disclaimer = Text(SigningStepText.NameRuleDisclaimer(Language), 13);
        _disclaimer.TextColor = secondary;
        _disclaimer.AutomationId = "SigningStepDisclaimer";
        _search = new M.SearchBar { Placeholder = Pick("Search fields", "Felder suchen", "Mezők keresése"), AutomationId = "SigningStepSearch", MinimumHeightRequest = 48 };
        // Other signature or checkmark fields become selectable choices, one per id, ordered by
        // page, then Y, then X.
        var choices = document.Areas
            .Where(area => area is not null && area.Id != fieldId && area.Kind is SignatureAreaKind.Signature or SignatureAreaKind.Done)
            .GroupBy(area => area.Id).Select(group => group.First())
            .OrderBy(area => area.PageNumber).ThenBy(area => area.Y).ThenBy(area => area.X)
            .Select(area => new SigningStepPredecessorChoice(
                area.Id,
                FieldCaption(area),
                true))
            .ToList();
        // Selected ids with no matching field, including the edited field's own id, get an
        // unselectable row. The user can still see and uncheck it, but cannot check it again.
        foreach (var id in _selected.Where(id => choices.All(choice => choice.Id != id)))
            choices.Add(new SigningStepPredecessorChoice(id, Pick("Unavailable predecessor", "Nicht verfügbarer Vorgänger", "Nem elérhető előző lépés") + "\n" + id.ToString("D"), false));
        _choices = choices.AsReadOnly();
        // Selection is done through each row's checkbox, so the list's own selection is turned
        // off.
        _predecessors = new M.CollectionView
        {
            AutomationId = "SigningStepPredecessors",
            SelectionMode = M.SelectionMode.None,
            ItemTemplate = new M.DataTemplate(CreateChoiceRow),
            HeightRequest = 260,
            MinimumHeightRequest = 96
        };
        _status = Text("", 13);
        _status.AutomationId = "SigningStepStatus";
        _status.IsVisible = false;
        _status.TextColor = Color.FromArgb(light ? "#A32D35" : "#FFA8AD");
        _saveButton = Command("SigningStepSave", Pick("Save", "Speichern", "Mentés"), "ui_save_white.png", Color.FromArgb("#246B4D"), Colors.White);
        _cancelButton = Command("SigningStepCancel", Pick("Cancel", "Abbrechen", "Mégse"), "ui_arrow_left_normal.png", Color.FromArgb(light ? "#F0F2F4" : "#343638"), _foreground);
        _role.SelectedIndexChanged += (_, _) => UpdateControls();
        _differentName.Toggled += (_, _) => UpdateControls();
        _search.TextChanged += (_, _) => RefreshChoices();
        // The handler awaits the lease from SaveAsync, which completes only after the save attempt
        // has finished.
        _saveButton.Clicked += async (_, _) => await SaveAsync();
        _cancelButton.Clicked += async (_, _) => await CancelAsync();

        var body = new M.VerticalStackLayout
        {
            Padding = new Thickness(16, 12),
            Spacing = 12,
            MaximumWidthRequest = 720,
            HorizontalOptions = M.LayoutOptions.Fill,
            Children =
            {
                title, subject, readOnly,
                Text(Pick("Role", "Rolle", "Szerep"), 15), _role,
                Text(Pick("Predecessor fields", "Vorgängerfelder", "Előző mezők"), 15), _search, _predecessors, hub, _disclaimer, _status
            }
        };
        var footer = new M.FlexLayout
        {
            Padding = new Thickness(12, 8),
            MaximumWidthRequest = 720,
            HorizontalOptions = M.LayoutOptions.Fill,
            Direction = FlexDirection.Row,
            Wrap = FlexWrap.Wrap,
            JustifyContent = FlexJustify.End,
            Children = { _cancelButton, _saveButton }
        };
        M.FlexLayout.SetGrow(_cancelButton, 1);
        M.FlexLayout.SetGrow(_saveButton, 1);
        M.FlexLayout.SetShrink(_cancelButton, 0);
        M.FlexLayout.SetShrink(_saveButton, 0);
        var root = new M.Grid { RowDefinitions = { new M.RowDefinition(GridLength.Star), new M.RowDefinition(GridLength.Auto) } };
        root.Add(new M.ScrollView { Content = body });
        M.GridExtensions.Add(root, footer, 0, 1);
        Content = root;
        // Fills the list and sets the initial enabled state.
        RefreshChoices();
    }

    public Task<SignatureArea?> Completion => _completion.Task;

    /// <summary>
    /// Returns false at once while busy, closed or read-only. Otherwise the returned task ends true
    /// only if the save was accepted and the page closed with it. _activeSave is set before the
    /// runner starts, so DrainAsync always waits for this attempt.
    /// </summary>
    public Task<bool> SaveAsync(CancellationToken token = default)
    {
        if (_busy || _closed || _readOnly) return Task.FromResult(false);
        var lease = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _activeSave = lease.Task;
        _busy = true;
        _status.IsVisible = false;
        UpdateControls();
        _saveRunner = SaveAndSignalAsync(lease, token);
        return lease.Task;
    }

    private async Task SaveAndSignalAsync(TaskCompletionSource<bool> lease, CancellationToken token)
    {
        var started = false;
        // The linked token trips when either the caller's token or the page lifetime is cancelled,
        // so Cancel reaches a save delegate that is still running.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, _lifetime.Token);
        try
        {
            try
            {
                linked.Token.ThrowIfCancellationRequested();
                // The predecessor list is sorted only when the user changed a checkbox. An
                // untouched list keeps the original array as it is.
                var draft = _original with
                {
                    Role = (SigningStepRole)_role.SelectedIndex,
                    RequireDifferentPredecessorName = _differentName.IsToggled,
                    PredecessorAreaIds = _selectionTouched ? _selected.Order().ToArray() : _original.PredecessorAreaIds
                };
                var request = new SigningStepEditRequest(_snapshot.Id, _original, draft);
                // Validation runs against the snapshot before the save delegate is called. A
                // SigningStepRejectedException is shown using its Decision.
                SigningStepEditorPolicy.Apply(_snapshot, request, _capturedIds);
                var saved = await _save(request, linked.Token);
                // Cancellation after the delegate returns discards its result, and Completion then
                // ends with null through Cancel.
                linked.Token.ThrowIfCancellationRequested();
                // A result that differs from the draft under the type's equality is treated as a
                // failure and reaches the generic error message.
                if (saved != draft) throw new InvalidDataException("The saved field does not match this edit.");
                // If Cancel ran while the delegate was awaited, the result is dropped and the
                // lease reports false.
                if (!_closed)
                {
                    _closed = true;
                    started = true;
                    _completion.TrySetResult(saved);
                }
            }
            catch (OperationCanceledException) { Cancel(); }
            catch (SigningStepRejectedException rejected) { ShowError(SigningStepText.Describe(rejected.Decision, Language)); }
            catch (StoreConflictException) { ShowError(Pick("The field changed. Reload it before saving.", "Das Feld wurde geändert. Vor dem Speichern neu laden.", "A mező megváltozott. Mentés előtt töltse be újra.")); }
            catch (Exception) { ShowError(Pick("The signing step could not be saved.", "Der Signaturschritt konnte nicht gespeichert werden.", "Az aláírási lépés nem menthető.")); }
        }
        finally
        {
            // These lines run on every path, so the controls unlock and the lease always
            // completes.
            _busy = false;
            UpdateControls();
            lease.TrySetResult(started);
        }
    }

    /// <summary>
    /// Calling Cancel more than once has no further effect. Completion is set to null only after
    /// the pending save has drained, so a save that finishes late cannot overwrite it.
    /// </summary>
    public void Cancel()
    {
        if (_closed) return;
        _closed = true;
        try { _lifetime.Cancel(); }
        catch (AggregateException) { }
        UpdateControls();
        _cancelDrain = CompleteCancellationAsync();
    }

    private async Task CompleteCancellationAsync()
    {
        await DrainAsync();
        _completion.TrySetResult(null);
    }

    /// <summary>
    /// The second DrainAsync covers the case where Cancel returned early because a save had already
    /// closed the page, so _lifetime is still disposed.
    /// </summary>
    public async Task CancelAsync()
    {
        Cancel();
        await _cancelDrain;
        await DrainAsync();
    }

    /// <summary>
    /// _lifetime is disposed at most once, and only after the page is closed and both save tasks
    /// are done, so the linked token source in SaveAndSignalAsync never outlives it.
    /// </summary>
    public async Task DrainAsync()
    {
        await _activeSave;
        await _saveRunner;
        if (_closed && !_disposed)
        {
            _disposed = true;
            _lifetime.Dispose();
        }
    }

    /// <summary>
    /// Opens a new page through the caller, waits for one result,
    /// cancels any pending save, and closes the page through the caller.
    /// </summary>
    public static async Task<SignatureArea?> ShowAsync(
        LANBEVIADocument document,
        Guid fieldId,
        Func<SigningStepEditRequest, CancellationToken, Task<SignatureArea>> save,
        Func<SigningStepEditorPage, Task> show,
        Func<SigningStepEditorPage, Task> close,
        IReadOnlyCollection<Guid>? capturedFieldIds = null,
        int language = 0,
        bool light = true,
        CancellationToken token = default)
    {
        // Both delegates are checked before the page is built. The caller's token is checked
        // before anything is shown.
        ArgumentNullException.ThrowIfNull(show);
        ArgumentNullException.ThrowIfNull(close);
        token.ThrowIfCancellationRequested();
        var page = new SigningStepEditorPage(document, fieldId, save, capturedFieldIds, language, light);
        try
        {
            await show(page);
            // WaitAsync throws if the caller's token is cancelled first. The finally block still
            // cancels the page and calls close, even when show itself throws.
            return await page.Completion.WaitAsync(token);
        }
        finally
        {
            await page.CancelAsync();
            await close(page);
        }
    }

    /// <summary>
    /// Returning true marks the back press as handled, so the platform does not navigate. The page
    /// only reports a null result through Completion.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        Cancel();
        return true;
    }

    /// <summary>
    /// Any disappearance counts as a cancel. After a save or an earlier cancel the call does
    /// nothing.
    /// </summary>
    protected override void OnDisappearing()
    {
        Cancel();
        base.OnDisappearing();
    }

    /// <summary>
    /// Messages that arrive after the page has closed are dropped.
    /// </summary>
    private void ShowError(string message)
    {
        if (_closed)
        {
            return;
        }
        _status.Text = message;
        _status.IsVisible = true;
    }

    private void RefreshChoices()
    {
        // The dictionary is cleared because the rows rebind to the new items and add their
        // checkboxes back.
        _checks.Clear();
        var query = _search.Text?.Trim() ?? "";
        // An empty query matches every choice. The caption holds the id in dashed form, and the id
        // is also matched in its 32-digit undashed form, so a pasted id matches either way.
        _predecessors.ItemsSource = _choices
            .Where(choice => choice.Caption.Contains(query, StringComparison.CurrentCultureIgnoreCase) || choice.Id.ToString("N").Contains(query, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        UpdateControls();
    }

    /// <summary>
    /// The CollectionView reuses rows, so each row takes its id, caption and checked state from its
    /// BindingContext rather than from captured values.
    /// </summary>
    private M.View CreateChoiceRow()
    {
        var row = new M.Grid { MinimumHeightRequest = 48, ColumnSpacing = 8, Padding = new Thickness(4, 4), ColumnDefinitions = { new M.ColumnDefinition(GridLength.Auto), new M.ColumnDefinition(GridLength.Star) } };
        var check = new M.CheckBox { MinimumWidthRequest = 48, MinimumHeightRequest = 48, Color = Color.FromArgb("#246B4D") };
        var caption = Text("", 13);
        caption.LineBreakMode = LineBreakMode.CharacterWrap;
        row.Add(check);
        M.GridExtensions.Add(row, caption, 1, 0);
        check.CheckedChanged += (_, args) =>
        {
            // Changes made by code under _binding, or while editing is blocked, never reach
            // _selected.
            if (_binding || _busy || _closed || _readOnly || row.BindingContext is not SigningStepPredecessorChoice choice) return;
            // An unavailable choice can be unchecked but not checked again. The box is reset under
            // _binding, so the reset does not re-enter this handler.
            if (args.Value && !choice.CanSelect)
            {
                _binding = true;
                try { check.IsChecked = false; }
                finally { _binding = false; }
                return;
            }
            if (args.Value) _selected.Add(choice.Id);
            else _selected.Remove(choice.Id);
            _selectionTouched = true;
        };
        var tap = new M.TapGestureRecognizer();
        // Tapping the caption toggles the box only when the box is enabled.
        tap.Tapped += (_, _) => { if (check.IsEnabled) check.IsChecked = !check.IsChecked; };
        caption.GestureRecognizers.Add(tap);
        row.BindingContextChanged += (_, _) =>
        {
            // A recycled checkbox is first removed from its previous id, so _checks maps each id
            // only to the row showing it now.
            foreach (var key in _checks.Where(pair => pair.Value == check).Select(pair => pair.Key).ToArray()) _checks.Remove(key);
            _binding = true;
            try
            {
                if (row.BindingContext is not SigningStepPredecessorChoice choice)
                {
                    check.IsEnabled = false;
                    return;
                }
                caption.Text = choice.Caption;
                check.AutomationId = "SigningStepPredecessor_" + choice.Id.ToString("N");
                M.SemanticProperties.SetDescription(check, choice.Caption);
                check.IsChecked = _selected.Contains(choice.Id);
                _checks[choice.Id] = check;
                // This matches the enabled rule in UpdateControls for rows bound after the last
                // update.
                check.IsEnabled = !_readOnly && !_busy && !_closed;
            }
            finally { _binding = false; }
        };
        return row;
    }

    /// <summary>
    /// Cancel stays enabled while a save is busy, so the user can abort it. The name-rule
    /// disclaimer is shown only while the different-name switch is on.
    /// </summary>
    private void UpdateControls()
    {
        var editable = !_readOnly && !_busy && !_closed;
        _role.IsEnabled = _differentName.IsEnabled = _search.IsEnabled = _predecessors.IsEnabled = _saveButton.IsEnabled = editable;
        _cancelButton.IsEnabled = !_closed;
        foreach (var check in _checks.Values) check.IsEnabled = editable;
        _disclaimer.IsVisible = _differentName.IsToggled;
    }

    private string FieldCaption(SignatureArea field) =>
        $"{Pick("Page", "Seite", "Oldal")} {field.PageNumber}: {SigningStepText.Role(field.Role, Language)} / " +
        $"{(field.Kind == SignatureAreaKind.Signature ? Pick("Signature", "Unterschrift", "Aláírás") : Pick("Checkmark", "Häkchen", "Jelölés"))}" +
        "\n" + field.Id.ToString("D");

    private M.Button Command(string id, string text, string icon, Color background, Color foreground) => new()
    {
        AutomationId = id,
        Text = text,
        ImageSource = icon,
        BackgroundColor = background,
        TextColor = foreground,
        MinimumHeightRequest = 48,
        MinimumWidthRequest = 160,
        CornerRadius = 6,
        Padding = new Thickness(12, 8),
        Margin = 4
    };

    private M.Label Text(string value, double size) => new()
    {
        Text = value,
        FontSize = size,
        TextColor = _foreground,
        LineBreakMode = LineBreakMode.WordWrap,
        VerticalTextAlignment = TextAlignment.Center
    };

    /// <summary>
    /// Any value other than 1 or 2 falls back to "en", the same choice Pick makes for the page's
    /// own texts.
    /// </summary>
    private string Language => _language == 1 ? "de" : _language == 2 ? "hu" : "en";
    private string Pick(string en, string de, string hu) => _language == 1 ? de : _language == 2 ? hu : en;
}
