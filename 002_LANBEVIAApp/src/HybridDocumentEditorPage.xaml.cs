/*
 * Builds and runs the in-page editors for Word, Excel, CSV and PowerPoint documents, placing each
 * into the shared _editorStack. Word and Excel edits go through session objects: controls stage
 * edits into the session as text changes, and navigation, saving and closing run through
 * RunWordActionAsync or RunExcelActionAsync, which use a busy flag to block overlapping actions
 * and disable the stack while one runs. After a successful navigation or save, the editor is
 * cleared and rebuilt from the session's current window. CSV and PowerPoint editors read their
 * controls directly when saving.
 */
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;

namespace LANBEVIA.App;

public sealed partial class HybridDocumentEditorPage : ContentPage
{
    /// <summary>
    /// Holds the editor for the one appended Word paragraph; BuildWordWindow creates a new one on
    /// each rebuild.
    /// </summary>
    private VerticalStackLayout _appendArea = null!;
    private Button _add = null!;
    /// <summary>
    /// True while code itself sets Excel control values; TextChanged and SelectedIndexChanged
    /// handlers check it so those changes stage no edits and raise no prompts.
    /// </summary>
    private bool _rendering;
    /// <summary>
    /// Grid entries keyed by cell reference, ignoring case, so RefreshExcelCell can find the grid
    /// cell for a reference typed in any case.
    /// </summary>
    private Dictionary<string, Entry> _entries = null!;
    private Picker _sheetPicker = null!;
    private Entry _startEntry = null!;
    private Picker _cellPicker = null!;
    /// <summary>
    /// Maps a _modePicker index to an edit kind; its order must match the picker's labels.
    /// </summary>
    private ExcelCellEditKind[] _modes = [];
    private Picker _modePicker = null!;
    private Entry _valueEntry = null!;
    private Label _cellStatus = null!;

    /// <summary>
    /// Adds the Word window's controls below the header that RebuildWordEditor writes; a session
    /// that needs a reload gets only a reload button.
    /// </summary>
    private void BuildWordWindow()
    {
        var session = _wordSession!;
        // A session in this state shows no run editors, so nothing can be staged until ReloadAsync
        // succeeds and the editor is rebuilt.
        if (session.RequiresReload)
        {
            var reload = WordText("Word saved, but refresh failed. Reload before editing.");
            _statusLabel.Text = reload;
            _editorStack.Children.Add(new Label { Text = reload, FontSize = 12, TextColor = MutedTextColor });
            var reloadButton = Button(WordText("Reload Word document"), true);
            reloadButton.AutomationId = "WordReload";
            reloadButton.Clicked += async (_, _) => await RunWordActionAsync(async () =>
            {
                await session.ReloadAsync(_wordEditor);
                RebuildWordEditor();
                _statusLabel.Text = WordText("Ready.");
            });
            _editorStack.Children.Add(reloadButton);
            return;
        }
        // Once no reload is needed, the session is expected to hold a window.
        var window = session.Window!;
        var start = Entry(WordText("Start paragraph"), window.Start.ToString(System.Globalization.CultureInfo.InvariantCulture));
        start.Keyboard = Keyboard.Numeric;
        start.AutomationId = "WordAddress";
        var go = Button(WordText("Go"), false);
        go.AutomationId = "WordGo";
        // Typed navigation passes Cancel instead of prompting, unlike the arrow buttons. Text that
        // int.Parse rejects throws a FormatException, which RunWordActionAsync reports with its
        // general failure message because that is not an ArgumentException.
        go.Clicked += async (_, _) => await RunWordActionAsync(() => NavigateWordAsync(int.Parse(start.Text, System.Globalization.CultureInfo.InvariantCulture), WordUnsavedChoice.Cancel));
        // Pressing return in the entry runs the Go button's handler, so both paths share one
        // action and one busy guard.
        start.Completed += (_, _) => go.SendClicked();
        _editorStack.Children.Add(FormGrid(start, go));
        _editorStack.Children.Add(new HorizontalStackLayout
        {
            Spacing = 8,
            Children =
            {
                WordNavigationButton("←", "Previous paragraphs", -12, "WordPrevious"),
                WordNavigationButton("→", "Next paragraphs", 12, "WordNext")
            }
        });
        // For example, with Start 13, 12 blocks and 40 in total, this reads "Blocks 13-24 of 40".
        _editorStack.Children.Add(new Label
        {
            Text = window.Blocks.Count == 0 ? WordText("No paragraph blocks")
                : WordFormat("Blocks {0}-{1} of {2}", window.Start,
                    window.Start + window.Blocks.Count - 1, window.TotalBlocks),
            FontSize = 12,
            TextColor = MutedTextColor
        });
        foreach (var block in window.Blocks)
        {
            _editorStack.Children.Add(SectionLabel(WordFormat("Paragraph {0}", block.Number)));
            // A block that cannot be edited shows its whole text in a read-only editor without run
            // editors, so it never stages an edit.
            if (!block.CanEdit)
            {
                _editorStack.Children.Add(new Label
                {
                    Text = WordText("Read-only: complex content"),
                    FontSize = 12,
                    TextColor = MutedTextColor
                });
                _editorStack.Children.Add(WordRunEditor(block.Text, true));
                continue;
            }
            foreach (var run in block.Runs)
            {
                // Run labels appear only when a block has more than one run; the zero-based
                // run.Index is shown one-based, so index 0 reads "Text run 1".
                if (block.Runs.Count > 1)
                {
                    _editorStack.Children.Add(new Label
                    {
                        Text = run.IsHyperlink ? WordText("Hyperlink text") : WordFormat(
                            "Text run {0}", run.Index + 1),
                        FontSize = 12,
                        TextColor = MutedTextColor
                    });
                }
                // The editor text comes from session.Text, not from the run object itself.
                var control = WordRunEditor(session.Text(block.Id, run.Index), false);
                control.SetValue(ToolTipProperties.TextProperty, block.Id + ":" + run.Index.ToString(System.Globalization.CultureInfo.InvariantCulture));
                // Every keystroke stages a replacement of the whole run, keyed by block id and run
                // index; a null text is staged as an empty string.
                control.TextChanged += (_, e) => { session.Stage(new WordRunEdit(block.Id, run.Index, e.NewTextValue ?? "")); _statusLabel.Text = WordText("Unsaved Word changes."); };
                _editorStack.Children.Add(control);
            }
        }
        _appendArea = new VerticalStackLayout { Spacing = 8 };
        // While an appended paragraph is staged, its editor is shown and the add button stays
        // disabled, so the page offers at most one appended paragraph.
        if (session.AppendedParagraph != null)
            RebuildWordAppendArea();
        _add = Button(WordText("Add paragraph"), false);
        _add.IsEnabled = session.AppendedParagraph == null;
        // Staging an empty append and rebuilding makes the append editor appear and disables this
        // button.
        _add.Clicked += async (_, _) => await RunWordActionAsync(() => { _wordSession!.StageAppend(""); RebuildWordEditor(); return Task.CompletedTask; });
        var save = Button(WordText("Save Word document"), true);
        save.Clicked += async (_, _) => await RunWordActionAsync(SaveWordSessionAsync);
        _editorStack.Children.Add(_appendArea);
        _editorStack.Children.Add(_add);
        _editorStack.Children.Add(save);
    }

    /// <summary>
    /// Shared factory for both editable run editors and read-only block views.
    /// </summary>
    private static Editor WordRunEditor(string text, bool readOnly) => new()
    {
        Text = text,
        IsReadOnly = readOnly,
        AutoSize = EditorAutoSizeOption.TextChanges,
        MinimumHeightRequest = 54,
        BackgroundColor = PanelBackground,
        TextColor = TextColor
    };

    /// <summary>
    /// Clearing the whole stack drops every control and handler from the previous window before
    /// BuildWordWindow adds new ones.
    /// </summary>
    private void RebuildWordEditor()
    {
        _editorStack.Children.Clear();
        _editorStack.Children.Add(SectionLabel(WordText("Word paragraph editor")));
        BuildWordWindow();
    }

    /// <summary>
    /// Moves the Word window to the given start paragraph. If NavigateAsync returns false, the
    /// session did not move, and the page stays as it is.
    /// </summary>
    private async Task NavigateWordAsync(int start, WordUnsavedChoice choice)
    {
        // IsDirty is read before navigating, because it decides whether the success message
        // reports a save.
        var saved = _wordSession!.IsDirty && choice == WordUnsavedChoice.Save;
        if (!await _wordSession.NavigateAsync(_wordEditor, start, choice))
            return;
        RebuildWordEditor();
        if (saved)
            await SavedAsync(WordText("Word document saved."));
        else
            _statusLabel.Text = WordText("Ready.");
    }

    /// <summary>
    /// A session without unsaved changes returns Discard without asking, so callers go on at once.
    /// Dismissing the sheet or choosing Cancel gives Cancel.
    /// </summary>
    private async Task<WordUnsavedChoice> WordUnsavedChoiceAsync()
    {
        if (_wordSession?.IsDirty != true)
            return WordUnsavedChoice.Discard;
        var answer = await DisplayActionSheet(WordText("Unsaved changes"), WordText("Cancel"),
            null, WordText("Save"), WordText("Discard"));
        // Answers are compared against the same WordText translations used to build the sheet, so
        // the match holds in any language.
        return answer == WordText("Save") ? WordUnsavedChoice.Save
            : answer == WordText("Discard") ? WordUnsavedChoice.Discard
            : WordUnsavedChoice.Cancel;
    }

    /// <summary>
    /// Rebuilds after saving so the editors show the session's state after the save; any exception
    /// passes to the caller's RunWordActionAsync.
    /// </summary>
    private async Task SaveWordSessionAsync()
    {
        _statusLabel.Text = WordText("Saving...");
        await _wordSession!.SaveAsync(_wordEditor);
        RebuildWordEditor();
        await SavedAsync(WordText("Word document saved."));
    }

    /// <summary>
    /// A second action started while one runs is ignored, not queued; the stack stays disabled
    /// until the finally block runs.
    /// </summary>
    private async Task RunWordActionAsync(Func<Task> action)
    {
        if (_wordBusy) return;
        _wordBusy = true;
        _editorStack.IsEnabled = false;
        try { await action(); }
        catch (Exception exception)
        {
            // If the failure left the session needing a reload, the rebuild shows the reload
            // button in place of an alert.
            if (_wordSession?.RequiresReload == true) { RebuildWordEditor(); return; }
            var message = WordText(exception is ArgumentException
                ? "Invalid paragraph address or text."
                : "Word could not be updated. Reload the document and retry.");
            _statusLabel.Text = message;
            await DisplayAlert(WordText("Word editor"), message, "OK");
        }
        finally { _editorStack.IsEnabled = true; _wordBusy = false; }
    }

    /// <summary>
    /// Stores a new ExcelEditorSession over the given window, then builds the sheet picker,
    /// navigation buttons, the single-cell editor and the cell grid.
    /// </summary>
    private void BuildExcelEditor(ExcelEditorWindow window)
    {
        var session = _excelSession = new ExcelEditorSession(window);
        // The flag is cleared because a rebuild can start while a previous render or navigation
        // left it set.
        _rendering = false;
        _entries = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        _sheetPicker = new Picker
        {
            Title = ExcelText("Worksheet"),
            ItemsSource = window.Sheets.Select(s => s.Name).ToArray(),
            SelectedIndex = window.Sheets.ToList().IndexOf(window.Sheet)
        };
        _startEntry = Entry(ExcelText("Start cell"), ExcelWindowRange.Reference(window.Range.StartRow, window.Range.StartColumn));
        var goCell = Button(ExcelText("Go"), false);
        goCell.Clicked += async (_, _) => await RunExcelActionAsync(() => NavigateExcelAsync(
            _sheetPicker.SelectedIndex, _startEntry.Text, ExcelUnsavedChoice.Cancel));
        _startEntry.Completed += (_, _) => goCell.SendClicked();
        _sheetPicker.SelectedIndexChanged += async (_, _) =>
        {
            // Ignores the change NavigateExcelAsync makes when it snaps the picker back after a
            // refused move.
            if (_rendering) return;
            await RunExcelActionAsync(async () =>
            {
                var response = await DisplayActionSheet(ExcelText("Worksheet location"),
                    ExcelText("Cancel"), null, ExcelText("Start at A1"),
                    ExcelText("Current start cell"));
                if (response == ExcelText("Start at A1"))
                    await NavigateExcelAsync(_sheetPicker.SelectedIndex, "A1",
                        ExcelUnsavedChoice.Cancel);
                else if (response == ExcelText("Current start cell"))
                    await NavigateExcelAsync(_sheetPicker.SelectedIndex, _startEntry.Text,
                        ExcelUnsavedChoice.Cancel);
                else
                {
                    // On Cancel the picker is restored to the session's sheet. The resulting
                    // SelectedIndexChanged finds _excelBusy still true, so RunExcelActionAsync
                    // returns at once, and no second prompt appears.
                    var sheet = _excelSession?.Window?.Sheet;
                    if (sheet != null) _sheetPicker.SelectedItem = sheet.Name;
                }
            });
        };
        _editorStack.Children.Add(_sheetPicker);
        _editorStack.Children.Add(FormGrid(_startEntry, goCell));
        // The arrow buttons shift the window by 24 rows or 8 columns.
        _editorStack.Children.Add(new HorizontalStackLayout
        {
            Spacing = 8,
            Children =
            {
                ExcelNavigationButton("↑", "Previous rows", -24, 0),
                ExcelNavigationButton("↓", "Next rows", 24, 0),
                ExcelNavigationButton("←", "Previous columns", 0, -8),
                ExcelNavigationButton("→", "Next columns", 0, 8)
            }
        });
        _cellPicker = new Picker
        {
            Title = ExcelText("Cell"),
            ItemsSource = window.Cells.Select(c => c.Reference).ToArray(),
            SelectedIndex = 0
        };
        // Order must match the mode picker labels: Value, Formula, Replace with value.
        _modes =
        [
            ExcelCellEditKind.Literal,
            ExcelCellEditKind.Formula,
            ExcelCellEditKind.ReplaceFormulaWithLiteral
        ];
        _modePicker = new Picker
        {
            ItemsSource = new[] { ExcelText("Value"), ExcelText("Formula"), ExcelText("Replace with value") },
            SelectedIndex = 0
        };
        _valueEntry = Entry(ExcelText("Value"), "");
        _cellStatus = new Label { FontSize = 12, TextColor = MutedTextColor };
        // Cell picker changes go through SelectExcelReference, the same path that focusing a grid
        // entry uses.
        _cellPicker.SelectedIndexChanged += (_, _) => SelectExcelReference(
            _cellPicker.SelectedItem as string);
        _modePicker.SelectedIndexChanged += (_, _) => UpdateExcelCellEditor();
        _valueEntry.TextChanged += (_, _) =>
        {
            if (!_rendering) StageExcelInput(_valueEntry.Text);
        };
        _editorStack.Children.Add(FormGrid(_cellPicker, _modePicker));
        _editorStack.Children.Add(_cellStatus);
        _editorStack.Children.Add(_valueEntry);
        // Column 0 and row 0 hold the row numbers and column headers, so each cell sits at column
        // + 1 and row + 1.
        var grid = new Grid { ColumnSpacing = 4, RowSpacing = 4 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = 48 });
        grid.RowDefinitions.Add(new RowDefinition { Height = 28 });
        for (var column = 0; column < window.Range.ColumnCount; column++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = 110 });
            var header = new Label
            {
                Text = ColumnName(window.Range.StartColumn + column),
                FontSize = 12,
                TextColor = MutedTextColor,
                HorizontalTextAlignment = TextAlignment.Center
            };
            grid.Add(header, column + 1, 0);
        }
        for (var row = 0; row < window.Range.RowCount; row++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = 38 });
            grid.Add(new Label
            {
                Text = (window.Range.StartRow + row).ToString(System.Globalization.CultureInfo.InvariantCulture),
                FontSize = 12,
                TextColor = MutedTextColor,
                VerticalTextAlignment = TextAlignment.Center
            }, 0, row + 1);
            for (var column = 0; column < window.Range.ColumnCount; column++)
            {
                // Cells are read in row-major order and must number RowCount × ColumnCount; with 8
                // columns, row 2 and column 3 read index 2 × 8 + 3 = 19.
                var cell = window.Cells[row * window.Range.ColumnCount + column];
                var entry = Entry(cell.Reference, cell.Text);
                entry.FontSize = 12;
                // Formula cells are read-only in the grid; their formulas change only through the
                // value entry and mode picker.
                entry.IsReadOnly = !cell.CanEdit || cell.Formula != null;
                ToolTipProperties.SetText(entry, cell.Formula is null ? cell.Reference
                    : cell.Reference + ": =" + cell.Formula);
                _entries[cell.Reference] = entry;
                entry.Focused += (_, _) => SelectExcelReference(cell.Reference);
                entry.TextChanged += (_, _) =>
                {
                    // Text written while rendering, or into a read-only entry, is not a user edit.
                    if (_rendering || entry.IsReadOnly) return;
                    // Typing in the grid always stages a literal edit, whatever mode the picker
                    // shows.
                    session.Stage(new ExcelCellEdit(cell.Reference, entry.Text ?? "", ExcelCellEditKind.Literal));
                    _statusLabel.Text = ExcelText(session.IsDirty ? "Unsaved changes" : "Ready.");
                    // If this cell is also shown in the value entry, that entry is re-rendered and
                    // keeps its current mode.
                    if (SelectedExcelReference() == cell.Reference) RenderExcelCell(false);
                };
                grid.Add(entry, column + 1, row + 1);
            }
        }
        // Renders the first cell and sets the mode to the kind the session reports for it.
        RenderExcelCell(true);
        var save = Button(ExcelText("Save Excel window"), true);
        save.Clicked += async (_, _) => await RunExcelActionAsync(SaveExcelSessionAsync);
        _editorStack.Children.Add(new ScrollView
        {
            Orientation = ScrollOrientation.Horizontal,
            Content = grid
        });
        _editorStack.Children.Add(save);
    }

    /// <summary>
    /// Also supplies text for the PowerPoint editor and its errors.
    /// </summary>
    private string ExcelText(string text) => ExcelEditorText.Get(text, _language);

    private string EditorFormat(string text, params object[] values) =>
        CustomerUiText.Format(ExcelText(text), _language, values);

    /// <summary>
    /// Unlike the fixed messages in RunExcelActionAsync, this shows CustomerUiText's description of
    /// the exception; the CSV, PowerPoint and mode-change paths use it.
    /// </summary>
    private async Task ShowEditorErrorAsync(string title, Exception exception)
    {
        var message = CustomerUiText.DescribeError(exception, _language);
        _statusLabel.Text = message;
        await DisplayAlert(ExcelText(title), message, "OK");
    }

    /// <summary>
    /// The header names the current sheet; BuildExcelEditor then replaces the session with one over
    /// the same window.
    /// </summary>
    private void RebuildExcelEditor()
    {
        var window = _excelSession!.Window!;
        _editorStack.Children.Clear();
        _editorStack.Children.Add(SectionLabel(ExcelText("Excel editor") + " - " + window.Sheet.Name));
        BuildExcelEditor(window);
    }

    /// <summary>
    /// Follows the same rules as WordUnsavedChoiceAsync: no prompt without unsaved changes, and
    /// dismissal means Cancel.
    /// </summary>
    private async Task<ExcelUnsavedChoice> ExcelUnsavedChoiceAsync()
    {
        if (_excelSession?.IsDirty != true) return ExcelUnsavedChoice.Discard;
        var answer = await DisplayActionSheet(ExcelText("Unsaved changes"), ExcelText("Cancel"),
            null, ExcelText("Save"), ExcelText("Discard"));
        return answer == ExcelText("Save") ? ExcelUnsavedChoice.Save
            : answer == ExcelText("Discard") ? ExcelUnsavedChoice.Discard
            : ExcelUnsavedChoice.Cancel;
    }

    /// <summary>
    /// Any save failure passes to the caller's RunExcelActionAsync before the rebuild or the
    /// message.
    /// </summary>
    private async Task SaveExcelSessionAsync()
    {
        await _excelSession!.SaveAsync(_editor);
        RebuildExcelEditor();
        await SavedAsync(ExcelText("Excel window saved. Recalculation pending in Excel."));
    }

    /// <summary>
    /// Unlike RunWordActionAsync, a failure here has no reload path; it always ends in the alert.
    /// </summary>
    private async Task RunExcelActionAsync(Func<Task> action)
    {
        if (_excelBusy) return;
        _excelBusy = true;
        _editorStack.IsEnabled = false;
        try { await action(); }
        catch (Exception exception)
        {
            var message = ExcelText(exception is ArgumentException
                ? "Invalid address, range, or formula."
                : "Excel could not be updated. Reload the workbook and retry.");
            _statusLabel.Text = message;
            await DisplayAlert(ExcelText("Excel editor"), message, "OK");
        }
        finally
        {
            _editorStack.IsEnabled = true;
            _excelBusy = false;
        }
    }

    /// <summary>
    /// Cancel keeps the page open. If the save throws, PopModalAsync is not reached and the page
    /// stays open showing the error.
    /// </summary>
    private async Task CloseWordAsync(WordUnsavedChoice choice)
    {
        if (choice == WordUnsavedChoice.Cancel) return;
        if (choice == WordUnsavedChoice.Save) await SaveWordSessionAsync();
        await Navigation.PopModalAsync();
    }

    /// <summary>
    /// A Word session is checked first. The prompt runs inside the busy guard, so repeated back
    /// presses while it is open are ignored.
    /// </summary>
    private async Task CloseAsync()
    {
        if (_wordSession != null)
        {
            await RunWordActionAsync(async () =>
            {
                var choice = await WordUnsavedChoiceAsync();
                await CloseWordAsync(choice);
            });
            return;
        }
        // With no Word or Excel session, as for CSV and PowerPoint, the page closes without
        // asking.
        if (_excelSession == null) { await Navigation.PopModalAsync(); return; }
        await RunExcelActionAsync(async () =>
        {
            var choice = await ExcelUnsavedChoiceAsync();
            if (choice == ExcelUnsavedChoice.Cancel) return;
            if (choice == ExcelUnsavedChoice.Save) await SaveExcelSessionAsync();
            await Navigation.PopModalAsync();
        });
    }

    /// <summary>
    /// Returning true consumes the back press while a session exists, and CloseAsync decides
    /// whether to close. Its action exceptions are handled inside RunWordActionAsync or
    /// RunExcelActionAsync.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        if (_excelSession == null && _wordSession == null) return base.OnBackButtonPressed();
        _ = CloseAsync();
        return true;
    }

    /// <summary>
    /// Save reads every entry row from BuildGrid, so each saved row carries 8 values, including
    /// empty padding.
    /// </summary>
    private void BuildCsvEditor(IReadOnlyList<IReadOnlyList<string>> rows)
    {
        BuildGrid(rows);
        var save = Button("Save CSV file", true);
        save.Clicked += async (_, _) =>
        {
            try
            {
                var values = _excelEntries.Select(row => row.Select(entry => entry.Text ?? "").ToArray()).ToArray();
                await _editor.SaveCsvAsync(_document.WorkingCopyPath, values);
                await SavedAsync("CSV file saved.");
            }
            catch (Exception exception)
            {
                await ShowEditorErrorAsync("CSV editor", exception);
            }
        };
        _editorStack.Children.Add(save);
    }

    /// <summary>
    /// Editors are added to _wordEditors in slide order, and save sends their texts in that same
    /// order, matched by position, not by SlideNumber.
    /// </summary>
    private void BuildPowerPointEditor(IReadOnlyList<HybridPowerPointSlideText> slides)
    {
        // Without slides the page shows only a message and no save button.
        if (slides.Count == 0)
        {
            _editorStack.Children.Add(new Label
            {
                Text = ExcelText("No editable slide text was found."),
                TextColor = MutedTextColor
            });
            return;
        }

        foreach (var slide in slides)
        {
            _editorStack.Children.Add(new Label
            {
                Text = EditorFormat("Slide {0}", slide.SlideNumber),
                FontSize = 12,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.FromArgb("#475467")
            });
            var editor = new Editor
            {
                Text = slide.Text,
                AutoSize = EditorAutoSizeOption.TextChanges,
                MinimumHeightRequest = 76,
                BackgroundColor = PanelBackground,
                TextColor = TextColor
            };
            _wordEditors.Add(editor);
            _editorStack.Children.Add(editor);
        }

        var save = Button("Save PowerPoint text", true);
        save.Clicked += async (_, _) =>
        {
            try
            {
                await _editor.SavePowerPointAsync(_document.WorkingCopyPath,
                    _wordEditors.Select(editor => editor.Text ?? "").ToArray());
                await SavedAsync("PowerPoint text saved.");
            }
            catch (Exception exception)
            {
                await ShowEditorErrorAsync("PowerPoint editor", exception);
            }
        };
        _editorStack.Children.Add(save);
    }

    /// <summary>
    /// The grid has 8 fixed columns: longer rows are cut to 8 values and shorter ones padded with
    /// empty strings. Each placeholder joins ColumnName of the one-based column with the one-based
    /// row number.
    /// </summary>
    private void BuildGrid(IReadOnlyList<IReadOnlyList<string>> rows)
    {
        var grid = new Grid { ColumnSpacing = 4, RowSpacing = 4 };
        for (var column = 0; column < 8; column++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        for (var row = 0; row < rows.Count; row++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var rowEntries = new List<Entry>();
            for (var column = 0; column < 8; column++)
            {
                var entry = Entry("" + ColumnName(column + 1) + (row + 1), column < rows[row].Count ? rows[row][column] : "");
                entry.FontSize = 12;
                grid.Children.Add(entry);
                entry.SetValue(Grid.RowProperty, row);
                entry.SetValue(Grid.ColumnProperty, column);
                rowEntries.Add(entry);
            }
            _excelEntries.Add(rowEntries);
        }
        _editorStack.Children.Add(new ScrollView { Orientation = ScrollOrientation.Horizontal, Content = grid });
    }

    /// <summary>
    /// The target is fixed when the button is built and clamped to 1 through max(1, TotalBlocks):
    /// Start 5 with -12 gives 1, and Start 30 of 35 with +12 gives 35. The long sum avoids int
    /// overflow.
    /// </summary>
    private Button WordNavigationButton(string symbol, string text, int offset, string id)
    {
        var window = _wordSession!.Window;
        var target = (int)Math.Clamp((long)window.Start + offset, 1L, Math.Max(1, window.TotalBlocks));
        var button = Button(symbol, false);
        button.AutomationId = id;
        button.WidthRequest = 44;
        // Next stays off when the window is empty or already reaches the last block.
        button.IsEnabled = offset < 0 ? window.Start > 1 : window.Start + window.Blocks.Count <= window.TotalBlocks && window.Blocks.Count > 0;
        ToolTipProperties.SetText(button, WordText(text));
        // Arrow navigation asks about unsaved changes, unlike the typed Go path.
        button.Clicked += async (_, _) => await RunWordActionAsync(async () => await NavigateWordAsync(target, await WordUnsavedChoiceAsync()));
        return button;
    }

    /// <summary>
    /// Replaces the append area's content with an editor showing the staged appended paragraph.
    /// </summary>
    private void RebuildWordAppendArea()
    {
        var session = _wordSession!;
        var control = WordRunEditor(session.AppendedParagraph ?? "", false);
        control.TextChanged += (_, _) =>
        {
            // Text changes made while a Word action rebuilds the editor are not user edits.
            if (_wordBusy) return;
            session.StageAppend(control.Text ?? "");
            _statusLabel.Text = WordText("Unsaved changes");
        };
        _appendArea.Children.Clear();
        _appendArea.Children.Add(control);
    }

    /// <summary>
    /// Turns a picker index and typed start cell into the sheet's relationship id and a range; a
    /// null start is parsed as an empty string.
    /// </summary>
    private Task NavigateExcelAsync(int sheetIndex, string? start, ExcelUnsavedChoice choice) =>
        NavigateExcelAsync(_excelSession!.Window.Sheets[sheetIndex].RelationshipId, ExcelWindowRange.At(start ?? ""), choice);

    private async Task NavigateExcelAsync(string relationshipId, ExcelWindowRange range, ExcelUnsavedChoice choice)
    {
        var session = _excelSession!;
        // The window is taken before navigating so a refused move can restore the picker to the
        // sheet this window holds.
        var window = session.Window;
        // Captured before navigating, because a successful save clears the dirty state.
        var saveFirst = session.IsDirty && choice == ExcelUnsavedChoice.Save;
        if (await session.NavigateAsync(_editor, relationshipId, range, choice))
        {
            RebuildExcelEditor();
            if (saveFirst) await SavedAsync(ExcelText("Excel window saved. Recalculation pending in Excel.")); else _statusLabel.Text = ExcelText("Ready.");
            return;
        }
        // A refused move snaps the sheet picker back to the sheet the session still holds.
        _rendering = true;
        _sheetPicker.SelectedIndex = window.Sheets.ToList().IndexOf(window.Sheet);
        _rendering = false;
        _statusLabel.Text = ExcelText("Unsaved changes");
    }

    /// <summary>
    /// The handler uses the window captured when the button was built, so the move is relative to
    /// that window.
    /// </summary>
    private Button ExcelNavigationButton(string symbol, string tooltip, int rows, int columns)
    {
        var window = _excelSession!.Window;
        var button = Button(symbol, false);
        button.WidthRequest = 44;
        ToolTipProperties.SetText(button, ExcelText(tooltip));
        button.Clicked += async (_, _) => await RunExcelActionAsync(async () =>
            await NavigateExcelAsync(window.Sheet.RelationshipId, window.Range.Move(rows, columns), await ExcelUnsavedChoiceAsync()));
        // A move that would not shift the range, such as past a sheet edge, is disabled.
        button.IsEnabled = window.Range.Move(rows, columns) != window.Range;
        return button;
    }

    /// <summary>
    /// Requires the cell picker to have a selection; an index of -1 would fail.
    /// </summary>
    private string SelectedExcelReference() => _excelSession!.Window.Cells[_cellPicker.SelectedIndex].Reference;

    /// <summary>
    /// Matches the reference against the window's cells while ignoring case, then selects it in the
    /// picker.
    /// </summary>
    private void SelectExcelReference(string? reference)
    {
        var index = _excelSession!.Window.Cells.Select(c => c.Reference).ToList()
            .FindIndex(r => string.Equals(r, reference, StringComparison.OrdinalIgnoreCase));
        // The picker reports -1 while its items are replaced; a changed index comes back here
        // through SelectedIndexChanged and renders then.
        if (index < 0) return;
        // Setting the index raises SelectedIndexChanged, which calls back here with the same
        // reference and renders once then.
        if (_cellPicker.SelectedIndex != index) { _cellPicker.SelectedIndex = index; return; }
        RenderExcelCell(true);
    }

    /// <summary>
    /// With resetMode, the mode picker jumps to the session's kind for the cell. Its change
    /// handler, UpdateExcelCellEditor, returns early because _rendering is set.
    /// </summary>
    private void RenderExcelCell(bool resetMode)
    {
        var session = _excelSession!;
        // Setting the entry text below raises TextChanged; the flag keeps those programmatic
        // changes from staging an edit.
        _rendering = true;
        var reference = SelectedExcelReference();
        var cell = session.Window.Cell(reference);
        if (resetMode) _modePicker.SelectedIndex = Array.IndexOf(_modes, session.Kind(reference));
        var mode = _modes[_modePicker.SelectedIndex];
        _valueEntry.Text = session.Text(reference, mode);
        // A formula cell cannot be overwritten in Literal mode; only a formula edit or an explicit
        // replace may change it.
        _valueEntry.IsReadOnly = !cell.CanEdit || cell.Formula != null && mode == ExcelCellEditKind.Literal;
        _modePicker.IsEnabled = cell.CanEdit;
        _cellStatus.Text = !cell.CanEdit ? ExcelText("Formula group is read-only.") : reference;
        _rendering = false;
    }

    /// <summary>
    /// Brings a grid entry in line with the session: a staged edit wins over the cell text, and a
    /// staged formula also makes the entry read-only.
    /// </summary>
    private void RefreshExcelCell(string reference)
    {
        var session = _excelSession!;
        _rendering = true;
        var cell = session.Window.Cell(reference);
        var edit = session.Edits.FirstOrDefault(e => e.Reference.Equals(reference, StringComparison.OrdinalIgnoreCase));
        // A staged formula is shown with a leading "=".
        _entries[reference].Text = edit is null ? cell.Text : edit.Kind == ExcelCellEditKind.Formula && !edit.Value.StartsWith('=') ? "=" + edit.Value : edit.Value;
        _entries[reference].IsReadOnly = !cell.CanEdit || cell.Formula != null || edit?.Kind == ExcelCellEditKind.Formula;
        _statusLabel.Text = ExcelText(session.IsDirty ? "Unsaved changes" : "Ready.");
        _rendering = false;
    }

    /// <summary>
    /// Runs as an async void event handler, so the exceptions it catches are shown by
    /// ShowEditorErrorAsync and not left unobserved.
    /// </summary>
    private async void UpdateExcelCellEditor()
    {
        // Skips programmatic changes and the -1 index a picker reports while it has no selection.
        if (_rendering || _modePicker.SelectedIndex < 0 || _cellPicker.SelectedIndex < 0) return;
        try
        {
            var session = _excelSession!;
            var edited = SelectedExcelReference();
            var mode = _modes[_modePicker.SelectedIndex];
            // Replacing an existing formula needs confirmation and is staged at once.
            if (mode == ExcelCellEditKind.ReplaceFormulaWithLiteral && session.Window.Cell(edited).Formula != null)
            {
                if (!await DisplayAlert(ExcelText("Replace formula?"), ExcelText("Replace the selected formula with a literal value?"), ExcelText("Replace"), ExcelText("Cancel")))
                {
                    // On refusal, the mode returns to the cell's staged kind and nothing is
                    // staged.
                    RenderExcelCell(true);
                    return;
                }
                // Stages the text the session returns for replace mode; switching to Value or
                // Formula stages nothing until text is typed.
                session.Stage(new ExcelCellEdit(edited, session.Text(edited, mode), mode));
                RefreshExcelCell(edited);
            }
            RenderExcelCell(false);
        }
        catch (Exception ex)
        {
            await ShowEditorErrorAsync("Excel editor", ex);
        }
    }

    /// <summary>
    /// Stages the value entry's text with the picker's current mode and then updates the matching
    /// grid entry; read-only input and an empty selection are ignored.
    /// </summary>
    private void StageExcelInput(string? text)
    {
        if (_valueEntry.IsReadOnly || _cellPicker.SelectedIndex < 0) return;
        var reference = SelectedExcelReference();
        _excelSession!.Stage(new ExcelCellEdit(reference, text ?? "", _modes[_modePicker.SelectedIndex]));
        RefreshExcelCell(reference);
    }
}
