using System;
using System.Linq;
using System.Threading.Tasks;
using LANBEVIA.App.Services;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace LANBEVIA.App;

public sealed partial class HybridDocumentEditorPage : ContentPage
{
    /// <summary>
    /// Builds a click handler that shifts the current range by the given rows and columns on the
    /// same sheet, going through the unsaved-changes prompt.
    /// </summary>
    private EventHandler MoveWindow(int rows, int columns) => async (_, _) => await RunExcelActionAsync(() => NavigateWorkspaceAsync(window.Sheet.RelationshipId, window.Range.Move(rows, columns)));
    private async void SelectCell(object? sender, EventArgs e)
    {
        if (cellPicker.SelectedIndex < 0) return;
        var cell = window.Cells[cellPicker.SelectedIndex];
        // The entry is read-only when the cell cannot be edited or holds a formula, and it gets a
        // numeric keyboard when the cell's current text is numeric.
        var entry = new Entry { Text = cell.Text, IsReadOnly = !cell.CanEdit || cell.Formula != null, Keyboard = ExcelInputContract.IsNumeric(cell.Text) ? Keyboard.Numeric : Keyboard.Default };
        // Focusing the entry selects its cell in the picker again, looked up by its position in
        // window.Cells.
        entry.Focused += (_, _) => cellPicker.SelectedIndex = window.Cells.ToList().IndexOf(cell);
        entry.TextChanged += (_, _) =>
        {
            // Text changes made while rendering are not staged as user edits.
            if (rendering || entry.IsReadOnly) return;
            // Each text change stages the entry's whole text as a literal value for this cell.
            session.Stage(new ExcelCellEdit(cell.Reference, entry.Text ?? "", ExcelCellEditKind.Literal));
            _statusLabel.Text = ExcelText(session.IsDirty ? "Unsaved changes" : "Ready.");
            if (focusedReference() == cell.Reference) syncControl(true);
        };
        await showSoftwareInputAsync(entry);
    }
    private async void Preview(object? sender, EventArgs e)
    {
        // The picker index is used as an index into RenderMode.OrderedForSelection(), so the
        // picker's items must follow that order.
        if (rendering || modePicker.SelectedIndex < 0) return;
        var modes = RenderMode.OrderedForSelection();
        await RunExcelActionAsync(() => projectionHost.ShowAsync(window, modes[modePicker.SelectedIndex]));
    }
    private async void SelectSheet(object? sender, EventArgs e)
    {
        // Does nothing when no sheet is selected or when the session already shows that sheet.
        if (sheetPicker.SelectedIndex < 0 || window.Sheets[sheetPicker.SelectedIndex] == session.Window.Sheet) return;
        await RunExcelActionAsync(() => NavigateWorkspaceAsync(window.Sheets[sheetPicker.SelectedIndex].RelationshipId, window.Range));
    }
    private async void OpenRange()
    {
        await RunExcelActionAsync(() => NavigateWorkspaceAsync(window.Sheet.RelationshipId, ExcelWindowRange.At(startEntry.Text ?? "")));
    }
    private async Task NavigateWorkspaceAsync(string sheet, ExcelWindowRange range)
    {
        var choice = await ExcelUnsavedChoiceAsync();
        // The save message is chosen only when there were unsaved changes and the user picked
        // Save.
        var saveFirst = session.IsDirty && choice == ExcelUnsavedChoice.Save;
        // When NavigateAsync returns false, the sheet picker is set back to the sheet the window
        // still shows.
        if (await session.NavigateAsync(_editor, sheet, range, choice))
        {
            RebuildExcelEditor();
            if (saveFirst) await SavedAsync(ExcelText("Excel window saved. Recalculation pending in Excel.")); else _statusLabel.Text = ExcelText("Ready.");
        }
        else sheetPicker.SelectedIndex = window.Sheets.ToList().IndexOf(window.Sheet);
    }
}
