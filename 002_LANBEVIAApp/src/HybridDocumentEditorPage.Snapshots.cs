/*
 * Keeps an undo and redo history for the working copy and supplies the page's small UI and parsing
 * helpers. Before each edit, the working copy is copied into the cache directory and that path is
 * pushed onto the undo stack. Undo and redo move copies between the two stacks and the working
 * copy while holding an ownership acquired for the working copy path. SavedAsync then runs the
 * after-save callback and reloads the preview. The remaining static and instance builders create
 * styled panels, buttons, labels, entries and a two-column form, parse numbers leniently and
 * produce spreadsheet-style column letters.
 */
using System.Globalization;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using LANBEVIA.App.Services;

namespace LANBEVIA.App;

public sealed partial class HybridDocumentEditorPage : ContentPage
{
    static readonly Color PageBackground = Color.FromArgb("#EEF3F8");
    static readonly Color PanelBackground = Color.FromArgb("#FFFFFF");
    static readonly Color SoftPanelBackground = Color.FromArgb("#F8FAFC");
    static readonly Color BorderColor = Color.FromArgb("#CCD7E5");
    static readonly Color PrimaryColor = Color.FromArgb("#116A9B");
    static readonly Color TextColor = Color.FromArgb("#101828");
    static readonly Color MutedTextColor = Color.FromArgb("#667085");

    /// <summary>
    /// The status is set before the awaits so it shows during the callback, and the preview is
    /// reloaded only after the callback finishes, with clearCache: true, so it is rebuilt from the
    /// file as it now stands.
    /// </summary>
    async Task SavedAsync(string message)
    {
        _statusLabel.Text = ExcelText("Saving...");
        await _afterSave();
        await LoadPreviewAsync(clearCache: true);
        _statusLabel.Text = ExcelText(message);
    }

    /// <summary>
    /// The mutation takes no arguments, so it must act on the working copy through the page's own
    /// state.
    /// </summary>
    async Task RunPdfMutationAsync(Func<Task> mutation, string message)
    {
        try
        {
            // The snapshot is taken before the change so undo returns to the pre-edit file; a new
            // edit drops the redo history. A failure skips both and shows the error.
            await CaptureUndoSnapshotAsync();
            await mutation();
            ClearSnapshots(_redoSnapshots);
            await SavedAsync(message);
        }
        catch (Exception ex)
        {
            await ShowEditorErrorAsync("PDF editor", ex);
        }
    }

    /// <summary>
    /// Redo passes the ownership it already holds as participant, while edits pass none. Because
    /// the acquired ownership may be null, the finally block checks it before disposing.
    /// </summary>
    async Task CaptureUndoSnapshotAsync(LANBEVIA.Core.Storage.DocumentAssetTransaction.Ownership? participant = null)
    {
        var ownership = await LANBEVIA.Core.Storage.DocumentAssetTransaction.AcquireForPathAsync(
            _document.WorkingCopyPath, participant: participant);
        try
        {
            // With no working copy, nothing is pushed, so the edit that follows gets no undo step.
            if (!File.Exists(_document.WorkingCopyPath))
            {
                return;
            }

            // The "N" format gives 32 hex digits with no dashes, so names never collide, and the
            // working copy's extension is kept, e.g. a ".pdf" copy stays ".pdf".
            var snapshot = Path.Combine(FileSystem.CacheDirectory, $"GarriLin-editor-undo-{Guid.NewGuid():N}{Path.GetExtension(_document.WorkingCopyPath)}");
            File.Copy(_document.WorkingCopyPath, snapshot, overwrite: true);
            _undoSnapshots.Push(snapshot);
            await Task.CompletedTask;
        }
        finally
        {
            if (ownership is not null)
            {
                await ownership.DisposeAsync();
            }
        }
    }

    async Task UndoEditorSnapshotAsync()
    {
        if (_undoSnapshots.Count == 0 || !File.Exists(_document.WorkingCopyPath))
        {
            _statusLabel.Text = ExcelText("Nothing to undo.");
            return;
        }
        var ownership = await LANBEVIA.Core.Storage.DocumentAssetTransaction.AcquireForPathAsync(_document.WorkingCopyPath);
        try
        {
            // The current file is saved as a redo step before it is overwritten, so redo can bring
            // it back.
            var redoSnapshot = Path.Combine(FileSystem.CacheDirectory, $"GarriLin-editor-redo-{Guid.NewGuid():N}{Path.GetExtension(_document.WorkingCopyPath)}");
            File.Copy(_document.WorkingCopyPath, redoSnapshot, overwrite: true);
            _redoSnapshots.Push(redoSnapshot);
            var snapshot = _undoSnapshots.Pop();
            File.Copy(snapshot, _document.WorkingCopyPath, overwrite: true);
            // The popped copy is deleted once its contents are back in the working copy.
            TryDelete(snapshot);
        }
        finally
        {
            if (ownership is not null) await ownership.DisposeAsync();
        }
        // SavedAsync runs after the ownership is released, outside the try block.
        await SavedAsync("Undo applied.");
    }

    async Task RedoEditorSnapshotAsync()
    {
        if (_redoSnapshots.Count == 0 || !File.Exists(_document.WorkingCopyPath))
        {
            _statusLabel.Text = ExcelText("Nothing to redo.");
            return;
        }
        var ownership = await LANBEVIA.Core.Storage.DocumentAssetTransaction.AcquireForPathAsync(_document.WorkingCopyPath);
        try
        {
            // A fresh undo snapshot lets a later undo reverse this redo. Unlike a new edit, redo
            // leaves the rest of the redo stack in place.
            await CaptureUndoSnapshotAsync(ownership);
            var snapshot = _redoSnapshots.Pop();
            File.Copy(snapshot, _document.WorkingCopyPath, overwrite: true);
            TryDelete(snapshot);
        }
        finally
        {
            if (ownership is not null) await ownership.DisposeAsync();
        }
        await SavedAsync("Redo applied.");
    }

    /// <summary>
    /// Each path is popped and its file deleted, so cache copies do not outlive the history.
    /// </summary>
    static void ClearSnapshots(Stack<string> snapshots)
    {
        while (snapshots.Count > 0)
        {
            TryDelete(snapshots.Pop());
        }
    }

    /// <summary>
    /// Null, empty or whitespace paths are ignored.
    /// </summary>
    static void TryDelete(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Snapshots are recovery artifacts only. A failed cache cleanup must not block editing.
        }
    }

    /// <summary>
    /// The title sits in the auto-height row 0 and the content in the star-height row 1, which
    /// takes the remaining space.
    /// </summary>
    static Border Panel(string title, View content)
    {
        var label = new Label { Text = title, FontSize = 16, FontAttributes = FontAttributes.Bold, TextColor = TextColor };
        content.SetValue(Grid.RowProperty, 1);
        return new Border
        {
            Padding = 12,
            BackgroundColor = PanelBackground,
            Stroke = BorderColor,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
            Content = new Grid
            {
                RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Star } },
                RowSpacing = 8,
                Children = { label, content }
            }
        };
    }

    /// <summary>
    /// Primary buttons are filled with the primary color and white text; others are white with a
    /// grey border.
    /// </summary>
    Button Button(string text, bool primary) => new()
    {
        Text = ExcelText(text),
        CornerRadius = 6,
        Padding = new Thickness(12, 7),
        MinimumHeightRequest = 36,
        FontSize = 12,
        BackgroundColor = primary ? PrimaryColor : PanelBackground,
        TextColor = primary ? Colors.White : Color.FromArgb("#182230"),
        BorderColor = primary ? PrimaryColor : Color.FromArgb("#C9D3E1"),
        BorderWidth = 1
    };

    Label SectionLabel(string text) => new()
    {
        Text = ExcelText(text),
        FontSize = 13,
        FontAttributes = FontAttributes.Bold,
        TextColor = Color.FromArgb("#344054"),
        Margin = new Thickness(0, 8, 0, 0)
    };

    Entry Entry(string placeholder, string value) => new()
    {
        Placeholder = ExcelText(placeholder),
        Text = value,
        BackgroundColor = PanelBackground,
        TextColor = TextColor,
        PlaceholderColor = Color.FromArgb("#98A2B3"),
        MinimumWidthRequest = 80
    };

    /// <summary>
    /// Children fill two star-width columns row by row, with child i at row i / 2 and column i % 2,
    /// and a new auto row added at each even index. For example, five children give three rows, and
    /// the fifth sits alone at row 2, column 0.
    /// </summary>
    static Grid FormGrid(params View[] children)
    {
        var grid = new Grid { ColumnSpacing = 8, RowSpacing = 8 };
        for (var c = 0; c < 2; c++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        for (var i = 0; i < children.Length; i++)
        {
            if (i % 2 == 0) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.Children.Add(children[i]);
            children[i].SetValue(Grid.RowProperty, i / 2);
            children[i].SetValue(Grid.ColumnProperty, i % 2);
        }
        return grid;
    }

    /// <summary>
    /// This uses int.TryParse with the current culture, so any text that is not a number or is out
    /// of range returns the fallback.
    /// </summary>
    private static int ParseInt(string value, int fallback) => int.TryParse(value, out var result) ? result : fallback;
    /// <summary>
    /// Parsing first tries the current culture without group separators, so "1,5" becomes 1.5 on a
    /// device whose decimal separator is a comma. Otherwise the invariant culture with
    /// NumberStyles.Number applies, so "1,234.5" becomes 1234.5. ParseInt follows the current culture.
    /// </summary>
    private static double ParseDouble(string value, double fallback) => double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out var result) || double.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out result) ? result : fallback;

    /// <summary>
    /// Letters are in bijective base 26, with 1 as "A" and 26 as "Z", and zero or a negative index
    /// gives an empty string. Tracing 28: module is 1, which adds "B", and the index becomes 1;
    /// then module is 0, which prepends "A", and the index becomes 0, giving "AB".
    /// </summary>
    static string ColumnName(int index)
    {
        var name = "";
        while (index > 0)
        {
            var module = (index - 1) % 26;
            name = Convert.ToChar(65 + module) + name;
            index = (index - module) / 26;
        }

        return name;
    }
}
