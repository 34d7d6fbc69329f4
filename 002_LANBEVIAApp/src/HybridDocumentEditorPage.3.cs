/*
 * Button handlers for the PDF tools of the editor page, each changing the document's working copy
 * file through _editor. Every handler reads the page, position and size from the page's entry
 * fields and hands the editor call to RunPdfMutationAsync with a status message. Any exception
 * goes to ShowEditorErrorAsync under the "PDF editor" title. Deleting a page asks for confirmation
 * first, and the image stamp first asks the user to pick an image file.
 */
using LANBEVIA.Core;
using LANBEVIA.Core.Services.Documents;

namespace LANBEVIA.App;

public sealed partial class HybridDocumentEditorPage : ContentPage
{
    private async void OnAddBlankPageClicked(object? sender, EventArgs e)
    {
        // The whole body is wrapped because no caller observes an exception that leaves an async
        // void handler. Catching it here turns it into an error shown to the user.
        try
        {
            await RunPdfMutationAsync(async () =>
            {
                await _editor.AddBlankPdfPageAsync(_document.WorkingCopyPath);
            }, "Blank page added.");
        }
        catch (Exception ex)
        {
            await ShowEditorErrorAsync("PDF editor", ex);
        }
    }

    private async void OnDeletePageClicked(object? sender, EventArgs e)
    {
        var confirmed = await DisplayAlert(
            ExcelText("Delete page"),
            ExcelText("Delete the selected PDF page?"),
            ExcelText("Delete"),
            ExcelText("Cancel"));

        // Declining leaves the working copy untouched, because no mutation is started.
        if (!confirmed)
        {
            return;
        }

        try
        {
            await RunPdfMutationAsync(async () =>
            {
                // The page number comes from pageEntry, with 1 given to ParseInt as the fallback
                // argument.
                await _editor.DeletePdfPageAsync(_document.WorkingCopyPath, ParseInt(pageEntry.Text, 1));
            }, "Page deleted.");
        }
        catch (Exception ex)
        {
            await ShowEditorErrorAsync("PDF editor", ex);
        }
    }

    private async void OnDuplicatePageClicked(object? sender, EventArgs e)
    {
        try
        {
            await RunPdfMutationAsync(async () =>
            {
                // Duplicate reads the same page field as delete, so both act on whatever page
                // number is currently entered.
                await _editor.DuplicatePdfPageAsync(_document.WorkingCopyPath, ParseInt(pageEntry.Text, 1));
            }, "Page duplicated.");
        }
        catch (Exception ex)
        {
            await ShowEditorErrorAsync("PDF editor", ex);
        }
    }

    private async void OnAddHighlightClicked(object? sender, EventArgs e)
    {
        try
        {
            await RunPdfMutationAsync(async () =>
            {
                // The null-coalescing operator passes an empty string instead of null when the
                // text editor has no text. The same rectangle of x, y, width and height is used by
                // the rectangle tool.
                await _editor.AddPdfHighlightAsync(
                    _document.WorkingCopyPath,
                    ParseInt(pageEntry.Text, 1),
                    ParseDouble(xEntry.Text, 12),
                    ParseDouble(yEntry.Text, 20),
                    ParseDouble(widthEntry.Text, 24),
                    ParseDouble(heightEntry.Text, 8),
                    specialTextEditor.Text ?? "");
            }, "Highlight added.");
        }
        catch (Exception ex)
        {
            await ShowEditorErrorAsync("PDF editor", ex);
        }
    }

    private async void OnAddRectangleClicked(object? sender, EventArgs e)
    {
        try
        {
            await RunPdfMutationAsync(async () =>
            {
                await _editor.AddPdfRectangleAsync(
                    _document.WorkingCopyPath,
                    ParseInt(pageEntry.Text, 1),
                    ParseDouble(xEntry.Text, 12),
                    ParseDouble(yEntry.Text, 20),
                    ParseDouble(widthEntry.Text, 24),
                    ParseDouble(heightEntry.Text, 8),
                    specialTextEditor.Text ?? "");
            }, "Rectangle added.");
        }
        catch (Exception ex)
        {
            await ShowEditorErrorAsync("PDF editor", ex);
        }
    }

    private async void OnAddLineClicked(object? sender, EventArgs e)
    {
        try
        {
            await RunPdfMutationAsync(async () =>
            {
                // The end point is the start point offset by width and height. With the fallback
                // arguments 12, 20, 24 and 8, the line runs from (12, 20) to (36, 28).
                await _editor.AddPdfLineAsync(
                    _document.WorkingCopyPath,
                    ParseInt(pageEntry.Text, 1),
                    ParseDouble(xEntry.Text, 12),
                    ParseDouble(yEntry.Text, 20),
                    ParseDouble(xEntry.Text, 12) + ParseDouble(widthEntry.Text, 24),
                    ParseDouble(yEntry.Text, 20) + ParseDouble(heightEntry.Text, 8));
            }, "Line added.");
        }
        catch (Exception ex)
        {
            await ShowEditorErrorAsync("PDF editor", ex);
        }
    }

    private async void OnAddImageStampClicked(object? sender, EventArgs e)
    {
        try
        {
            // Picker filters are given only for WinUI, by file extension, and for Android, by MIME
            // type.
            var file = await Microsoft.Maui.Storage.FilePicker.Default.PickAsync(new Microsoft.Maui.Storage.PickOptions
            {
                PickerTitle = ExcelText("Select image stamp"),
                FileTypes = new Microsoft.Maui.Storage.FilePickerFileType(new Dictionary<Microsoft.Maui.Devices.DevicePlatform, IEnumerable<string>>
                {
                    [Microsoft.Maui.Devices.DevicePlatform.WinUI] = new[] { ".png", ".jpg", ".jpeg" },
                    [Microsoft.Maui.Devices.DevicePlatform.Android] = new[] { "image/png", "image/jpeg" }
                })
            });

            // A cancelled pick, or a file without a usable path, ends the handler before any
            // mutation is run.
            if (file == null || string.IsNullOrWhiteSpace(file.FullPath))
            {
                return;
            }

            await RunPdfMutationAsync(async () =>
            {
                // The stamp passes its own fallback arguments for position and size (72, 720, 180
                // and 48), which differ from those of the shape tools. The picked file's full path
                // is handed to the editor.
                await _editor.AddPdfImageStampAsync(
                    _document.WorkingCopyPath,
                    ParseInt(pageEntry.Text, 1),
                    file.FullPath,
                    ParseDouble(xEntry.Text, 72),
                    ParseDouble(yEntry.Text, 720),
                    ParseDouble(widthEntry.Text, 180),
                    ParseDouble(heightEntry.Text, 48));
            }, "Image stamp added.");
        }
        catch (Exception ex)
        {
            await ShowEditorErrorAsync("PDF editor", ex);
        }
    }
}
