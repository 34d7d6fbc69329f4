/*
 * Toolbar handlers for the PDF editor: each one reads the tool's entry fields, parses them with
 * fallback values, and runs one edit on the document's working copy through RunEditorStepAsync,
 * which also receives the success message. Failures are caught and shown through the page's
 * ShowEditorErrorAsync dialog. Undo and redo skip RunEditorStepAsync and go straight to the page's
 * snapshot history.
 */
using System.Text.Json;
using Microsoft.Maui.Controls;
using RequestConfirmation = LANBEVIA.Core.RequestConfirmationRecord;
using RequestPolicy = LANBEVIA.Core.RequestEditPolicyRecord;
using RequestSignature = LANBEVIA.Core.RequestSignatureRecord;

namespace LANBEVIA.App;

public sealed partial class HybridDocumentEditorPage : ContentPage
{
    private sealed partial class PdfToolScope
    {
        /// <summary>
        /// The page number is parsed with a fallback of 1, and X and Y with fallbacks of 12 and 20.
        /// A null special-text field is sent as an empty string.
        /// </summary>
        public async void EditorAddPdfDateStampAsync()
        {
            try
            {
                // These handlers are async void, so an exception escaping them would be raised on
                // the synchronization context rather than returned to a caller; the catch turns it
                // into an error dialog instead.
                await RunEditorStepAsync(
                    () => page._editor.AddPdfDateStampAsync(
                    page._document.WorkingCopyPath,
                    ParseInt(pageEntry.Text, 1),
                    specialTextEditor.Text ?? "",
                    ParseDouble(xEntry.Text, 12),
                    ParseDouble(yEntry.Text, 20)),
                "Date stamp added.");
            }
            catch (Exception ex)
            {
                await page.ShowEditorErrorAsync("PDF editor", ex);
            }
        }

        public async void EditorRotatePdfPageAsync()
        {
            try
            {
                await RunEditorStepAsync(
                    () => page._editor.RotatePdfPageAsync(page._document.WorkingCopyPath, ParseInt(pageEntry.Text, 1), 90),
                    "Page rotated.");
            }
            catch (Exception ex)
            {
                await page.ShowEditorErrorAsync("PDF editor", ex);
            }
        }

        public async void EditorMovePdfPageUpAsync()
        {
            try
            {
                await RunEditorStepAsync(
                    () => page._editor.MovePdfPageAsync(page._document.WorkingCopyPath, ParseInt(pageEntry.Text, 1), -1),
                    "Page moved.");
            }
            catch (Exception ex)
            {
                await page.ShowEditorErrorAsync("PDF editor", ex);
            }
        }

        public async void EditorMovePdfPageDownAsync()
        {
            try
            {
                await RunEditorStepAsync(
                    () => page._editor.MovePdfPageAsync(page._document.WorkingCopyPath, ParseInt(pageEntry.Text, 1), 1),
                    "Page moved.");
            }
            catch (Exception ex)
            {
                await page.ShowEditorErrorAsync("PDF editor", ex);
            }
        }

        public async void EditorUndoAsync()
        {
            // Unlike the edit handlers, undo has no try/catch here and is not wrapped in
            // RunEditorStepAsync.
            await page.UndoEditorSnapshotAsync();
        }

        public async void EditorRedoAsync()
        {
            await page.RedoEditorSnapshotAsync();
        }

        public async void EditorAddPdfWatermarkAsync()
        {
            try
            {
                await RunEditorStepAsync(
                    () => page._editor.AddPdfWatermarkAsync(page._document.WorkingCopyPath, specialTextEditor.Text ?? ""),
                    "Watermark added.");
            }
            catch (Exception ex)
            {
                await page.ShowEditorErrorAsync("PDF editor", ex);
            }
        }

        public async void EditorAddPdfFooterAsync()
        {
            try
            {
                await RunEditorStepAsync(
                    () => page._editor.AddPdfFooterAsync(page._document.WorkingCopyPath, specialTextEditor.Text ?? ""),
                    "Footer added.");
            }
            catch (Exception ex)
            {
                await page.ShowEditorErrorAsync("PDF editor", ex);
            }
        }

        public async void EditorAddPdfPageNumbersAsync()
        {
            try
            {
                await RunEditorStepAsync(
                    () => page._editor.AddPdfPageNumbersAsync(page._document.WorkingCopyPath),
                    "Page numbers added.");
            }
            catch (Exception ex)
            {
                await page.ShowEditorErrorAsync("PDF editor", ex);
            }
        }

        public async void EditorAddPdfTextAsync()
        {
            try
            {
                // Free text comes from textEditor, and the font size is parsed from sizeEntry with
                // a fallback of 11. The page and position use the same fallbacks as the date
                // stamp.
                await RunEditorStepAsync(
                    () => page._editor.AddPdfTextAsync(
                    page._document.WorkingCopyPath,
                    ParseInt(pageEntry.Text, 1),
                    textEditor.Text ?? "",
                    ParseDouble(xEntry.Text, 12),
                    ParseDouble(yEntry.Text, 20),
                    ParseDouble(sizeEntry.Text, 11)),
                "PDF text added.");
            }
            catch (Exception ex)
            {
                await page.ShowEditorErrorAsync("PDF editor", ex);
            }
        }
    }
}
