/*
 * Holds unsaved cell edits for one loaded Excel window and replaces that window after saving or
 * navigating. Callers stage edits with Stage, read the content to show through Text and Kind, then
 * call SaveAsync or NavigateAsync, which go through the editor service, load a fresh window and
 * empty the staged set.
 */
namespace LANBEVIA.App.Services;

using System.Collections.Generic;
using System.Linq;
using System;
using System.Threading.Tasks;
using System.Threading;

public sealed record ExcelCellEdit(string Reference, string Value, ExcelCellEditKind Kind);

public sealed class ExcelEditorSession
{
    /// <summary>
    /// Holds one staged edit per cell. References that differ only in letter case share an entry,
    /// and a later Stage replaces the earlier edit.
    /// </summary>
    private readonly Dictionary<string, ExcelCellEdit> _edits = new(StringComparer.OrdinalIgnoreCase);
    public ExcelEditorSession(ExcelEditorWindow window) => Window = window;
    public ExcelEditorWindow Window { get; private set; }
    public bool IsDirty => _edits.Count > 0;
    public IReadOnlyList<ExcelCellEdit> Edits => _edits.Values.ToArray();
    public ExcelCellEditKind Kind(string reference) => _edits.TryGetValue(reference, out var edit) ? edit.Kind : ExcelCellEditKind.Literal;

    /// <summary>
    /// A staged value is returned only if it was staged in the requested kind. Otherwise the cell's
    /// formula (empty when it has none) or its displayed text is returned.
    /// </summary>
    public string Text(string reference, ExcelCellEditKind kind) => _edits.TryGetValue(reference, out var edit) && edit.Kind == kind
        ? edit.Value
        : kind == ExcelCellEditKind.Formula ? Window.Cell(reference).Formula ?? "" : Window.Cell(reference).Text;

    public void Stage(ExcelCellEdit edit)
    {
        var cell = Window.Cell(edit.Reference);
        if (!cell.CanEdit) throw new InvalidOperationException("This formula group cannot be edited.");
        if (!Enum.IsDefined(edit.Kind)) throw new ArgumentException("Invalid edit mode.", nameof(edit));
        if (cell.Formula is not null && edit.Kind == ExcelCellEditKind.Literal) throw new InvalidOperationException("Choose formula editing or explicit literal replacement.");
        // Formula comparison ignores one leading '=', but the stored edit keeps the value as it
        // was entered.
        var normalized = edit.Value.StartsWith('=') ? edit.Value[1..] : edit.Value;
        // An edit that matches the cell's current content removes the staged entry, so typing the
        // original back clears IsDirty. Example: formula SUM(A1:A2) edited as =SUM(A1:A2)
        // normalizes to SUM(A1:A2), which matches, so the entry is removed.
        if (edit.Kind == ExcelCellEditKind.Formula
            ? cell.Formula is not null && string.Equals(cell.Formula, normalized, StringComparison.Ordinal)
            : cell.Formula is null && string.Equals(cell.Text, edit.Value, StringComparison.Ordinal))
            _edits.Remove(edit.Reference);
        else
            _edits[edit.Reference] = edit;
    }

    public async Task SaveAsync(HybridDocumentEditorService service, CancellationToken cancellationToken = default)
    {
        await service.SaveExcelWindowAsync(Window.SourcePath, Window, Edits, cancellationToken);
        // Edits are cleared only after the save and reload finish, so a failed save keeps them.
        Window = await service.LoadExcelWindowAsync(Window.SourcePath, Window.Sheet.RelationshipId, Window.Range);
        _edits.Clear();
    }

    public async Task<bool> NavigateAsync(HybridDocumentEditorService service, string relationshipId, ExcelWindowRange range, ExcelUnsavedChoice choice, CancellationToken cancellationToken = default)
    {
        if (!Enum.IsDefined(choice)) throw new ArgumentException("Invalid unsaved choice.", nameof(choice));
        // Cancel stops before loading only when there are unsaved edits. A session with no edits
        // navigates whatever the choice.
        if (IsDirty && choice == ExcelUnsavedChoice.Cancel) return false;
        var destination = await service.LoadExcelWindowAsync(Window.SourcePath, relationshipId, range, cancellationToken);
        // The destination is loaded again after saving so that it reflects the workbook just
        // written.
        if (IsDirty && choice == ExcelUnsavedChoice.Save) { await SaveAsync(service, cancellationToken); destination = await service.LoadExcelWindowAsync(Window.SourcePath, relationshipId, range); }
        // Checked before the swap, so cancellation leaves the window and edits unchanged. Choices
        // other than Save and Cancel drop the staged edits here.
        cancellationToken.ThrowIfCancellationRequested();
        Window = destination; _edits.Clear(); return true;
    }
}
