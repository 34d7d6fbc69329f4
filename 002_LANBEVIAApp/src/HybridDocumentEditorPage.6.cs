/*
 * Connects the hybrid page's Word and Excel editor controls to their editing sessions. Button
 * clicks go through the page's RunWordActionAsync or RunExcelActionAsync wrappers, while
 * text-change handlers stage edits straight into the session and update the shared status label.
 * Small handler classes hold the run, block, control or target that a callback needs, and each
 * reaches the page and session through its scope. The Excel scope sets a rendering flag while it
 * writes into controls, so that its own writes are not staged back as user edits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using LANBEVIA.App.Services;
namespace LANBEVIA.App;

public sealed partial class HybridDocumentEditorPage : ContentPage
{
  private sealed partial class WordEditorScope
  {
    internal async void OnSaveClicked(object a, EventArgs b)
    {
      await page.RunWordActionAsync(page.SaveWordSessionAsync);
    }
    internal async void OnReloadClicked(object a, EventArgs b)
    {
      await page.RunWordActionAsync(ReloadAsync);
    }
    internal async Task ReloadAsync()
    {
      await session.ReloadAsync(page._wordEditor);
      page.RebuildWordEditor();
      page._statusLabel.Text = page.WordText("Ready.");
    }
    internal async Task NavigateAsync(int number)
    {
      // The unsaved-changes choice is collected before navigating and handed to NavigateWordAsync,
      // which decides what to do with pending edits.
      WordUnsavedChoice choice = await page.WordUnsavedChoiceAsync();
      await page.NavigateWordAsync(number, choice);
      // The start entry is refilled from the session window after navigation, so it shows the
      // start the session actually used.
      start.Text = session.Window.Start.ToString(CultureInfo.InvariantCulture);
    }
  }
  private sealed class WordNavigationHandler
  {
    /// <summary>
    /// Stored as a long and cast to int only when clicked.
    /// </summary>
    public long target;
    public WordEditorScope scope;
    internal async void OnClicked(object a, EventArgs b)
    {
      await scope.page.RunWordActionAsync(() => scope.NavigateAsync((int)target));
    }
  }
  private sealed class WordParagraphScope
  {
    public WordParagraphBlock block;
    public WordEditorScope scope;
  }
  private sealed class WordRunHandler
  {
    public WordTextRun run;
    public Editor control;
    public WordParagraphScope paragraph;
    internal void OnTextChanged(object a, TextChangedEventArgs b)
    {
      // Text changes raised while the page is busy are not staged.
      if (paragraph.scope.page._wordBusy)
        return;
      // The edit is keyed by block id and run index, and null text is staged as an empty string.
      paragraph.scope.session.Stage(new WordRunEdit(paragraph.block.Id, run.Index, control.Text ?? ""));
      // The status follows IsDirty, so typing a run back to its saved text can show Ready again.
      paragraph.scope.page._statusLabel.Text = paragraph.scope.page.WordText(paragraph.scope.session.IsDirty ? "Unsaved changes" : "Ready.");
    }
  }
  private sealed class WordAppendHandler
  {
    public Editor control;
    public WordEditorScope scope;
    internal void OnTextChanged(object a, TextChangedEventArgs b)
    {
      if (scope.page._wordBusy)
        return;
      scope.session.StageAppend(control.Text ?? "");
      scope.page._statusLabel.Text = scope.page.WordText("Unsaved changes");
    }
  }
  private sealed partial class ExcelEditorScope
  {
    public HybridDocumentEditorPage page;
    public ExcelEditorSession session;
    public Picker sheetPicker;
    public ExcelEditorWindow window;
    public Entry startEntry;
    public Picker cellPicker;
    /// <summary>
    /// True while Render or RefreshCell write into controls, so OnValueChanged ignores those
    /// writes.
    /// </summary>
    public bool rendering;
    public Picker modePicker;
    public ExcelCellEditKind[] modes;
    public Entry valueEntry;
    public Label cellStatus;
    /// <summary>
    /// Grid entries keyed by cell reference, as used by RefreshCell.
    /// </summary>
    public Dictionary<string, Entry> entries;
    internal async void OnGoClicked(object a, EventArgs b)
    {
      // The start entry text is parsed by ExcelWindowRange.At, with null treated as empty.
      await page.RunExcelActionAsync(() => NavigateAsync(window.Sheet.RelationshipId, ExcelWindowRange.At(startEntry.Text ?? "")));
    }
    internal async Task ChangeSheetAsync()
    {
      try
      {
        await NavigateAsync(window.Sheets[sheetPicker.SelectedIndex].RelationshipId, window.Range);
      }
      finally
      {
        // The finally block resyncs the picker to the session's current sheet whether navigation
        // succeeded or threw.
        sheetPicker.SelectedIndex = window.Sheets.ToList().IndexOf(session.Window.Sheet);
      }
    }
    internal Button MoveButton(string symbol, string tooltip, int rows, int columns)
    {
      Button button = page.Button(symbol, false);
      button.WidthRequest = 44;
      ToolTipProperties.SetText(button, page.ExcelText(tooltip));
      button.Clicked += async delegate
      {
        await page.RunExcelActionAsync(() => NavigateAsync(window.Sheet.RelationshipId, window.Range.Move(rows, columns)));
      };
      // Disabled when Move returns the current range unchanged, so there is nowhere to move.
      button.IsEnabled = window.Range.Move(rows, columns) != window.Range;
      return button;
    }
    internal string SelectedReference()
    {
      // Indexes Cells by the picker selection, so a cell must be selected; OnCellSelected checks
      // this before rendering.
      return window.Cells[cellPicker.SelectedIndex].Reference;
    }
    internal void Render(bool resetMode)
    {
      rendering = true;
      string reference = SelectedReference();
      ExcelWindowCell cell = window.Cell(reference);
      if (resetMode)
        modePicker.SelectedIndex = Array.IndexOf(modes, session.Kind(reference));
      ExcelCellEditKind mode = modes[modePicker.SelectedIndex];
      valueEntry.Text = session.Text(reference, mode);
      // Read-only for a non-editable cell, or for a formula cell shown in Literal mode.
      valueEntry.IsReadOnly = !cell.CanEdit || cell.Formula != null && mode == ExcelCellEditKind.Literal;
      modePicker.IsEnabled = cell.CanEdit;
      cellStatus.Text = !cell.CanEdit ? page.ExcelText("Formula group is read-only.") : reference;
      rendering = false;
    }
    internal void RefreshCell(string reference)
    {
      rendering = true;
      ExcelWindowCell cell = window.Cell(reference);
      ExcelCellEdit? edit = session.Edits.FirstOrDefault(e => e.Reference.Equals(reference, StringComparison.OrdinalIgnoreCase));
      // A staged edit takes precedence over the cell text, and a formula edit without a leading
      // '=' gets one, so "A1+B1" is shown as "=A1+B1".
      entries[reference].Text = edit is null ? cell.Text : edit.Kind == ExcelCellEditKind.Formula && !edit.Value.StartsWith('=') ? "=" + edit.Value : edit.Value;
      // Grid entries stay read-only for formula cells and staged formula edits; those are edited
      // through the value entry.
      entries[reference].IsReadOnly = !cell.CanEdit || cell.Formula != null || edit?.Kind == ExcelCellEditKind.Formula;
      page._statusLabel.Text = page.ExcelText(session.IsDirty ? "Unsaved changes" : "Ready.");
      rendering = false;
    }
    internal void OnCellSelected(object a, EventArgs b)
    {
      if (cellPicker.SelectedIndex >= 0)
        Render(true);
    }
    internal async Task ApplyModeAsync()
    {
      string edited = SelectedReference();
      ExcelCellEditKind mode = modes[modePicker.SelectedIndex];
      // Confirmation is asked for only when a formula already exists in the cell.
      if (mode == ExcelCellEditKind.ReplaceFormulaWithLiteral && window.Cell(edited).Formula != null)
      {
        if (!await page.DisplayAlert(page.ExcelText("Replace formula?"), page.ExcelText("Replace the selected formula with a literal value?"), page.ExcelText("Replace"), page.ExcelText("Cancel")))
        {
          // Cancelling re-renders with a reset, which puts the picker back to the session's kind
          // for the cell.
          Render(true);
          return;
        }
        session.Stage(new ExcelCellEdit(edited, session.Text(edited, mode), mode));
        RefreshCell(edited);
      }
      // Renders without a reset so the chosen mode stays selected.
      Render(false);
    }
    internal void OnValueChanged(object a, TextChangedEventArgs b)
    {
      // Skips changes caused by rendering and changes to a read-only value.
      if (rendering || valueEntry.IsReadOnly)
        return;
      string reference = SelectedReference();
      session.Stage(new ExcelCellEdit(reference, valueEntry.Text ?? "", modes[modePicker.SelectedIndex]));
      RefreshCell(reference);
    }
    internal async void OnSaveClicked(object a, EventArgs b)
    {
      await page.RunExcelActionAsync(SaveAsync);
    }
    internal async Task SaveAsync()
    {
      await page.SaveExcelSessionAsync();
    }
  }
}
