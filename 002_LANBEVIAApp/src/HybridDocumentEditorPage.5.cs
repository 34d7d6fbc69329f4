/*
 * Wires up whole-document PDF actions and the Word paragraph and block editing controls of the
 * editor page. Each PDF action goes through ManagedPdfActionAsync, which takes an undo snapshot,
 * edits the working copy, drops the redo history and then reports the save. The nested Word helper
 * classes keep references to the page and to their controls, and their event handlers run work
 * through the page's RunWordActionAsync. The appended-paragraph state that these helpers share
 * decides whether a new paragraph can still be added.
 */
using System.Globalization;
using Microsoft.Maui.Storage;
using LANBEVIA.App.Services;
using MauiControls = Microsoft.Maui.Controls;

namespace LANBEVIA.App;

public sealed partial class HybridDocumentEditorPage : ContentPage
{
    /// <summary>
    /// The snapshot is taken before the edit so that undo gets back the earlier file. If the action
    /// throws, the redo stack is left alone, SavedAsync is not called and the exception goes up to
    /// the caller.
    /// </summary>
    private async Task ManagedPdfActionAsync(Func<Task> action, string message)
    {
        await CaptureUndoSnapshotAsync(null);
        await action();
        ClearSnapshots(_redoSnapshots);
        await SavedAsync(message);
    }

    /// <summary>
    /// The handler is async void, so the catch here is the only place a failure can be handled and
    /// shown to the user.
    /// </summary>
    private async void RotateAllPagesLeft()
    {
        try
        {
            // An angle of 270 gives a left turn and the right-rotate handler passes 90. Both
            // report the same status message.
            await ManagedPdfActionAsync(async () => await _editor.RotateAllPdfPagesAsync(_document.WorkingCopyPath, 270), "All pages rotated.");
        }
        catch (Exception ex)
        {
            await ShowEditorErrorAsync("PDF editor", ex);
        }
    }

    private async void RotateAllPagesRight()
    {
        try
        {
            await ManagedPdfActionAsync(async () => await _editor.RotateAllPdfPagesAsync(_document.WorkingCopyPath, 90), "All pages rotated.");
        }
        catch (Exception ex)
        {
            await ShowEditorErrorAsync("PDF editor", ex);
        }
    }

    private async void MatchPagesToFirst()
    {
        try
        {
            await ManagedPdfActionAsync(async () => await _editor.MatchPdfPagesToFirstPageAsync(_document.WorkingCopyPath), "Page sizes matched.");
        }
        catch (Exception ex)
        {
            await ShowEditorErrorAsync("PDF editor", ex);
        }
    }

    private async Task AddImageStampAsync(FileResult file, MauiControls.Entry pageEntry, MauiControls.Entry xEntry, MauiControls.Entry yEntry, MauiControls.Entry widthEntry, MauiControls.Entry heightEntry)
    {
        // An entry that does not parse falls back to its default: page 1, x 12, y 20, width 24 and
        // height 8.
        await _editor.AddPdfImageStampAsync(_document.WorkingCopyPath, ParseInt(pageEntry.Text, 1), file.FullPath, ParseDouble(xEntry.Text, 12), ParseDouble(yEntry.Text, 20), ParseDouble(widthEntry.Text, 24), ParseDouble(heightEntry.Text, 8));
    }

    private sealed class WordParagraphActions
    {
        public HybridDocumentEditorPage Page = null!;
        public MauiControls.Editor? AppendedEditor;
        public MauiControls.Button AddButton = null!;

        public void OnAddClicked(object? sender, EventArgs e)
        {
            // Clicks are ignored while a Word action is running or once an appended editor exists,
            // which keeps it to one new paragraph.
            if (Page._wordBusy || AppendedEditor != null)
                return;
            var editor = new MauiControls.Editor
            {
                AutoSize = MauiControls.EditorAutoSizeOption.TextChanges,
                MinimumHeightRequest = 54,
                BackgroundColor = PanelBackground,
                TextColor = HybridDocumentEditorPage.TextColor
            };
            AppendedEditor = editor;
            // The editor goes in before the last two children, at index 1 or later. With 5
            // children it goes at index 3, and with 2 children at Max(1, 0) = 1.
            Page._editorStack.Children.Insert(Math.Max(1, Page._editorStack.Children.Count - 2), editor);
            AddButton.IsEnabled = false;
        }

        public async void OnSaveClicked(object? sender, EventArgs e) => await Page.RunWordActionAsync(SaveAsync);

        private async Task SaveAsync()
        {
            // Appended text is sent only while the new editor exists and is still editable.
            // Otherwise null is sent.
            await Page._editor.SaveWordParagraphsAsync(Page._document.WorkingCopyPath, Page._wordEditors.Select(editor => editor.Text ?? "").ToArray(), AppendedEditor == null || AppendedEditor.IsReadOnly ? null : AppendedEditor.Text ?? "");
            // Making the editor read-only after saving means later saves pass null, so the
            // paragraph is not appended again.
            if (AppendedEditor != null)
                AppendedEditor.IsReadOnly = true;
            await Page.SavedAsync("Word document saved.");
        }
    }

    private sealed partial class WordBlockView
    {
        public HybridDocumentEditorPage Page = null!;
        public WordEditorSession Session = null!;
        public MauiControls.Entry Start = null!;
        public WordEditorWindow Window = null!;
        public MauiControls.VerticalStackLayout AppendArea = null!;
        public MauiControls.Button Add = null!;

        private async Task GoToStartAsync()
        {
            // NumberStyles.None rejects signs and whitespace, so inputs like "-3" or " 5" throw
            // instead of loading a block.
            if (!int.TryParse(Start.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var number))
                throw new ArgumentException("Invalid Word block address.");
            await LoadBlockAsync(number);
        }

        public async void OnStartCompleted(object? sender, EventArgs e) => await Page.RunWordActionAsync(GoToStartAsync);

        public async void OnGoClicked(object? sender, EventArgs e) => await Page.RunWordActionAsync(GoToStartAsync);

        public MauiControls.Button NavigationButton(string symbol, string text, int offset, string id)
        {
            var navigation = new BlockNavigation
            {
                View = this,
                Target = Math.Clamp((long)Window.Start + offset, 1L, Math.Max(1, Window.TotalBlocks))
            };
            var button = Page.Button(symbol, false);
            button.AutomationId = id;
            button.WidthRequest = 44;
            // Forward stays enabled only when blocks are loaded and Start + Count <= TotalBlocks.
            // With Start 1, Count 10 and Total 10, 11 <= 10 is false, so it is disabled.
            button.IsEnabled = offset < 0 ? Window.Start > 1 : Window.Start + Window.Blocks.Count <= Window.TotalBlocks && Window.Blocks.Count > 0;
            MauiControls.ToolTipProperties.SetText(button, Page.WordText(text));
            button.Clicked += navigation.OnClicked;
            return button;
        }

        public void AddAppendEditor()
        {
            var binding = new AppendEditorBinding
            {
                View = this,
                Control = WordRunEditor(Session.AppendedParagraph ?? "", false)
            };
            binding.Control.TextChanged += binding.OnTextChanged;
            AppendArea.Children.Add(binding.Control);
        }

        public void OnAddClicked(object? sender, EventArgs e)
        {
            if (Page._wordBusy || Session.AppendedParagraph != null)
                return;
            // Staging an empty append first makes the guard above turn away any further clicks.
            Session.StageAppend("");
            AddAppendEditor();
            Add.IsEnabled = false;
            Page._statusLabel.Text = Page.WordText("Unsaved changes");
        }
    }
}
