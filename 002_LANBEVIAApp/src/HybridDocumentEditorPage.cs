/*
 * Shows a document's working copy next to an editor for it: a rendered preview on the left, a
 * panel for its format on the right, and a status line below. When the page first appears it loads
 * the preview, then asks the hybrid editor service for an edit model of the working copy, and
 * BuildEditor picks a panel from the model's kind. PDF buttons hand the working copy path and the
 * values parsed from shared fields to service calls run through RunPdfMutationAsync. Text, RTF and
 * Word panels collect edited text and send it to a save call. The Word and Excel sessions and the
 * undo and redo snapshot stacks live on the page, and the snapshot stacks are emptied each time
 * the page disappears.
 */
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
using SkiaSharp;

namespace LANBEVIA.App;

public sealed partial class HybridDocumentEditorPage : ContentPage
{
    /// <summary>
    /// Supplies OriginalFileName for the header and WorkingCopyPath, which every preview, load and
    /// save call in this class passes along.
    /// </summary>
    private readonly LANBEVIADocument _document;
    private readonly HybridDocumentEditorService _editor;
    /// <summary>
    /// The shorter constructor passes the same HybridDocumentEditorService here, so that service
    /// must also implement IWordEditorService.
    /// </summary>
    private readonly IWordEditorService _wordEditor;
    private readonly DocumentPreviewService _previewService;
    private readonly Func<Task> _afterSave;
    private readonly VerticalStackLayout _previewStack = new() { Spacing = 12 };
    private readonly VerticalStackLayout _editorStack = new() { Spacing = 12 };
    private readonly Label _statusLabel = new() { FontSize = 12, TextColor = MutedTextColor };
    /// <summary>
    /// Holds one Editor per Word paragraph in display order, including those added with "Add
    /// paragraph". The save handler sends their texts in this order, and BuildEditor empties the
    /// list before each rebuild.
    /// </summary>
    private readonly List<Editor> _wordEditors = [];
    private readonly List<List<Entry>> _excelEntries = [];
    /// <summary>
    /// Undo and redo history as snapshot strings. Both stacks are emptied in OnDisappearing, so
    /// history does not outlast a visit to the page.
    /// </summary>
    private readonly Stack<string> _undoSnapshots = [];
    private readonly Stack<string> _redoSnapshots = [];
    private readonly string _language;
    private ExcelEditorSession? _excelSession;
    private bool _excelBusy;
    /// <summary>
    /// Set only when the edit model carries a Word window. BuildEditor resets it to null before
    /// each rebuild.
    /// </summary>
    private WordEditorSession? _wordSession;
    private bool _wordBusy;

    /// <summary>
    /// Chains to the full constructor, using the editor service as the Word editor service as well.
    /// </summary>
    public HybridDocumentEditorPage(LANBEVIADocument document, HybridDocumentEditorService editor, DocumentPreviewService previewService, Func<Task> afterSave)
        : this(document, editor, previewService, afterSave, editor)
    {
    }

    public HybridDocumentEditorPage(LANBEVIADocument document, HybridDocumentEditorService editor, DocumentPreviewService previewService, Func<Task> afterSave, IWordEditorService wordEditor)
    {
        _document = document;
        _editor = editor;
        _wordEditor = wordEditor;
        _previewService = previewService;
        _afterSave = afterSave;
        // Read once, when the page is built, and kept in a readonly field. A language change
        // therefore only affects pages opened after it.
        _language = ApplicationPreferences.Default.Get("lanbevia.language", "en");
        Title = ExcelText("Document editor");
        BackgroundColor = PageBackground;
        // Only the empty layout is built here; the preview and editor contents are filled in later
        // by LoadAsync from OnAppearing.
        Content = CreateLayout();
    }

    /// <summary>
    /// Reloads only while neither session is set. Once a Word or Excel session exists, coming back
    /// to the page keeps it. For kinds that set no session, each appearance rebuilds the editor
    /// from the file.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (_excelSession is null && _wordSession is null)
        {
            await LoadAsync();
        }
    }

    /// <summary>
    /// Emptying both snapshot stacks here means undo and redo start fresh on the next visit.
    /// </summary>
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        ClearSnapshots(_undoSnapshots);
        ClearSnapshots(_redoSnapshots);
    }

    /// <summary>
    /// Builds three rows: the header (auto height), the preview and edit panels (taking the
    /// remaining height), and the status bar (auto height). The content columns are weighted 1.25
    /// to 0.75, so the preview gets 1.25 / 2.0 = 62.5% of the width and the editor 37.5%.
    /// </summary>
    private View CreateLayout()
    {
        var closeButton = Button("Close", false);
        closeButton.Clicked += async (_, _) => await CloseAsync();

        var refreshButton = Button("Refresh preview", false);
        // Passes true so the cached preview is dropped and the file is rendered again. The
        // try/catch is needed because an exception escaping an async event handler is not returned
        // to any caller that could handle it.
        refreshButton.Clicked += async (_, _) =>
        {
            try
            {
                await LoadPreviewAsync(true);
            }
            catch (Exception ex)
            {
                await ShowEditorErrorAsync("Document editor", ex);
            }
        };

        var titleStack = new VerticalStackLayout
        {
            Spacing = 2,
            Children =
            {
                new Label { Text = _document.OriginalFileName, FontSize = 17, FontAttributes = FontAttributes.Bold, TextColor = TextColor, LineBreakMode = LineBreakMode.MiddleTruncation },
                new Label { Text = ExcelText("PDF, Word, Excel, PowerPoint, CSV, RTF, and text working copies"), FontSize = 12, TextColor = MutedTextColor }
            }
        };

        var header = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Auto }
            },
            ColumnSpacing = 10,
            Padding = new Thickness(16, 12),
            BackgroundColor = PanelBackground,
            Children =
            {
                titleStack,
            }
        };
        // The title stack stays in the default column 0 (the star column). The two buttons are
        // placed in the auto-width columns 1 and 2.
        header.Children.Add(refreshButton);
        header.Children.Add(closeButton);
        Grid.SetColumn(refreshButton, 1);
        Grid.SetColumn(closeButton, 2);

        var preview = Panel(ExcelText("Preview"), new ScrollView { Content = _previewStack });
        var edit = Panel(ExcelText("Edit"), new ScrollView { Content = _editorStack });
        // The preview stays in column 0 and the edit panel takes column 1.
        Grid.SetColumn(edit, 1);

        var content = new Grid
        {
            Padding = 12,
            ColumnSpacing = 12,
            ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(1.25, GridUnitType.Star) }, new ColumnDefinition { Width = new GridLength(0.75, GridUnitType.Star) } },
        };
        content.Children.Add(preview);
        content.Children.Add(edit);
        // The header uses the default row 0, so only the content and status panels need explicit
        // rows.
        Grid.SetRow(content, 1);

        var statusPanel = new Border
        {
            Padding = new Thickness(16, 9),
            BackgroundColor = PanelBackground,
            Stroke = BorderColor,
            Content = _statusLabel
        };
        Grid.SetRow(statusPanel, 2);

        return new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Star },
                new RowDefinition { Height = GridLength.Auto }
            },
            Children =
            {
                header,
                content,
                statusPanel
            }
        };
    }

    /// <summary>
    /// The preview is loaded before the edit model, in the same try block, so if the preview
    /// throws, the editor is not built.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            _statusLabel.Text = ExcelText("Loading editor...");
            // Passes false, so a cached preview can be reused on the first load.
            await LoadPreviewAsync(false);
            var model = await _editor.LoadAsync(_document.WorkingCopyPath);
            BuildEditor(model);
            _statusLabel.Text = ExcelText("Ready.");
        }
        catch (Exception ex)
        {
            await ShowEditorErrorAsync("Document editor", ex);
        }
    }

    /// <summary>
    /// Shows a placeholder label while the preview is created, then replaces it. Rendered pages
    /// produce a horizontal strip of thumbnails followed by one full image per page. A preview with
    /// no pages falls back to text lines.
    /// </summary>
    private async Task LoadPreviewAsync(bool clearCache)
    {
        if (clearCache)
        {
            _previewService.ClearCache();
        }

        _previewStack.Children.Clear();
        _previewStack.Children.Add(new Label { Text = ExcelText("Loading preview..."), TextColor = MutedTextColor });
        var preview = await _previewService.CreatePreviewAsync(_document.WorkingCopyPath);
        _previewStack.Children.Clear();

        if (preview.Pages.Count > 0)
        {
            var thumbnails = new HorizontalStackLayout { Spacing = 8 };
            // Each iteration declares its own page variable, so every image's stream factory
            // captures that iteration's bytes. pageIndex is read only while the labels are being
            // built.
            for (var pageIndex = 0; pageIndex < preview.Pages.Count; pageIndex++)
            {
                var page = preview.Pages[pageIndex];
                thumbnails.Children.Add(new Border
                {
                    Padding = 3,
                    WidthRequest = 82,
                    BackgroundColor = SoftPanelBackground,
                    Stroke = BorderColor,
                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 5 },
                    Content = new VerticalStackLayout
                    {
                        Spacing = 3,
                        Children =
                        {
                            new Image
                            {
                                // The factory builds a new MemoryStream each time the image asks
                                // for one. This lets the same bytes back both the thumbnail and
                                // the full-size image.
                                Source = ImageSource.FromStream(() => new MemoryStream(page.ImageBytes)),
                                Aspect = Aspect.AspectFit,
                                HeightRequest = 92
                            },
                            new Label
                            {
                                Text = $"{pageIndex + 1}",
                                FontSize = 11,
                                FontAttributes = FontAttributes.Bold,
                                TextColor = MutedTextColor,
                                HorizontalTextAlignment = TextAlignment.Center
                            }
                        }
                    }
                });
            }

            _previewStack.Children.Add(new ScrollView { Orientation = ScrollOrientation.Horizontal, Content = thumbnails });
            for (var pageIndex = 0; pageIndex < preview.Pages.Count; pageIndex++)
            {
                var page = preview.Pages[pageIndex];
                _previewStack.Children.Add(new Label
                {
                    Text = EditorFormat("Page {0}", pageIndex + 1),
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Color.FromArgb("#344054")
                });
                // The image height is 70% of the page height, clamped to between 420 and 920.
                // Examples: a height of 842 gives 589.4; 400 gives 280, raised to 420; 1500 gives
                // 1050, capped at 920.
                _previewStack.Children.Add(new Border
                {
                    Padding = 0,
                    BackgroundColor = PanelBackground,
                    Stroke = BorderColor,
                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 4 },
                    Content = new Image
                    {
                        Source = ImageSource.FromStream(() => new MemoryStream(page.ImageBytes)),
                        Aspect = Aspect.AspectFit,
                        HeightRequest = Math.Min(920, Math.Max(420, page.Height * 0.7))
                    }
                });
            }
            // When page images exist, any text lines in the preview are not shown.
            return;
        }

        // DefaultIfEmpty turns an empty line list into a single "No preview content." label, so
        // the panel is never blank.
        foreach (var line in preview.Lines.DefaultIfEmpty(ExcelText("No preview content.")))
        {
            _previewStack.Children.Add(new Label
            {
                Text = line,
                FontSize = 13,
                TextColor = Color.FromArgb("#344054"),
                LineBreakMode = LineBreakMode.WordWrap
            });
        }
    }

    /// <summary>
    /// Clears the panel, the Word editors, the Word session and the Excel entry rows before
    /// building, so a rebuild leaves no stale controls behind. The heading shows "Excel editor -
    /// sheet name" for Excel, "Unsupported format" with the file extension for unsupported files,
    /// and the translated subtitle otherwise.
    /// </summary>
    private void BuildEditor(HybridDocumentEditModel model)
    {
        _editorStack.Children.Clear();
        _wordEditors.Clear();
        _wordSession = null;
        _excelEntries.Clear();
        _editorStack.Children.Add(new Label
        {
            Text = model.Kind == HybridDocumentEditKind.Excel ? $"{ExcelText("Excel editor")} - {model.ExcelSheetName}" :
                model.Kind == HybridDocumentEditKind.Unsupported ? EditorFormat("Unsupported format {0}", Path.GetExtension(model.FileName)) : ExcelText(model.Subtitle),
            FontAttributes = FontAttributes.Bold,
            TextColor = TextColor
        });

        switch (model.Kind)
        {
            case HybridDocumentEditKind.Pdf:
                BuildPdfEditor();
                break;
            case HybridDocumentEditKind.Word:
                // A loaded Word window switches to the session-based editor. Without one, the page
                // falls back to one editor per paragraph.
                if (model.WordWindow is { } wordWindow)
                {
                    _wordSession = new WordEditorSession(wordWindow);
                    BuildWordWindow();
                }
                else
                {
                    BuildWordEditor(model.WordParagraphs);
                }
                break;
            case HybridDocumentEditKind.Excel:
                // An Excel model without a window throws here. LoadAsync's catch then reports the
                // error, and the Excel panel is left unbuilt.
                BuildExcelEditor(model.ExcelWindow ?? throw new InvalidOperationException("Excel window was not loaded."));
                break;
            // Plain text and RTF share one text editor; the last argument picks which save call
            // and message are used.
            case HybridDocumentEditKind.PlainText:
                BuildTextEditor(model.TextContent, "Save text file", false);
                break;
            case HybridDocumentEditKind.Rtf:
                BuildTextEditor(model.TextContent, "Save RTF document", true);
                break;
            case HybridDocumentEditKind.Csv:
                BuildCsvEditor(model.ExcelRows);
                break;
            case HybridDocumentEditKind.PowerPoint:
                BuildPowerPointEditor(model.PowerPointSlides);
                break;
            // Covers the Unsupported kind and any kind without a case above.
            default:
                _editorStack.Children.Add(new Label { Text = ExcelText("Preview only. Open externally to edit this format."), TextColor = Color.FromArgb("#667085") });
                break;
        }
    }

    /// <summary>
    /// The page, X, Y, W, H and font size fields are shared by every PDF button, and each handler
    /// reads them when it is clicked. When a field is blank or cannot be parsed, each call uses its
    /// own fallback value.
    /// </summary>
    private void BuildPdfEditor()
    {
        var pageEntry = Entry("Page", "1");
        var xEntry = Entry("X %", "12");
        var yEntry = Entry("Y %", "20");
        var widthEntry = Entry("W %", "24");
        var heightEntry = Entry("H %", "8");
        var sizeEntry = Entry("Font size", "11");
        var textEditor = new Editor
        {
            Placeholder = ExcelText("Text to add to the PDF"),
            AutoSize = EditorAutoSizeOption.TextChanges,
            MinimumHeightRequest = 92,
            BackgroundColor = PanelBackground,
            TextColor = TextColor
        };
        var applyButton = Button("Apply text to PDF", true);
        applyButton.Clicked += async (_, _) =>
        {
            try
            {
                _statusLabel.Text = ExcelText("Applying text...");
                // Blank or unreadable numbers fall back to the same defaults the fields start
                // with: page 1, X 12%, Y 20%, font size 11.
                // After a change is applied, the callback runs first and then the preview is
                // rebuilt with its cache cleared. Without clearing the cache, the preview could
                // keep showing the file as it was before the change.
                await RunPdfMutationAsync(() => _editor.AddPdfTextAsync(_document.WorkingCopyPath, ParseInt(pageEntry.Text, 1), textEditor.Text ?? "", ParseDouble(xEntry.Text, 12), ParseDouble(yEntry.Text, 20), ParseDouble(sizeEntry.Text, 11)), "Text added.");
            }
            catch (Exception ex)
            {
                await ShowEditorErrorAsync("Document editor", ex);
            }
        };

        var specialTextEditor = new Editor
        {
            Placeholder = ExcelText("Watermark, footer, or stamp text"),
            AutoSize = EditorAutoSizeOption.TextChanges,
            MinimumHeightRequest = 76,
            BackgroundColor = PanelBackground,
            TextColor = TextColor
        };
        var watermarkButton = Button("Watermark", false);
        // The watermark takes no size from the font size field: the service scales it to the page width.
        watermarkButton.Clicked += async (_, _) => await RunPdfMutationAsync(() => _editor.AddPdfWatermarkAsync(_document.WorkingCopyPath, specialTextEditor.Text ?? ""), "Watermark added.");
        var footerButton = Button("Footer", false);
        footerButton.Clicked += async (_, _) => await RunPdfMutationAsync(() => _editor.AddPdfFooterAsync(_document.WorkingCopyPath, specialTextEditor.Text ?? ""), "Footer added.");
        var headerButton = Button("Page numbers", false);
        headerButton.Clicked += async (_, _) => await RunPdfMutationAsync(() => _editor.AddPdfPageNumbersAsync(_document.WorkingCopyPath), "Page numbers added.");
        var datestampButton = Button("Date stamp", false);
        // Takes the page, the special text and the X and Y position, but not the font size.
        datestampButton.Clicked += async (_, _) => await RunPdfMutationAsync(() => _editor.AddPdfDateStampAsync(_document.WorkingCopyPath, ParseInt(pageEntry.Text, 1), specialTextEditor.Text ?? "", ParseDouble(xEntry.Text, 12), ParseDouble(yEntry.Text, 20)), "Date stamp added.");

        var rotateButton = Button("Rotate page", false);
        // Rotates only the page named in the page field, by 90. The two "all" buttons below rotate
        // every page by 90 or by -90.
        rotateButton.Clicked += async (_, _) => await RunPdfMutationAsync(() => _editor.RotatePdfPageAsync(_document.WorkingCopyPath, ParseInt(pageEntry.Text, 1), 90), "Page rotated.");
        var rotateRightButton = Button("Rotate all right", false);
        rotateRightButton.Clicked += async (_, _) => await RunPdfMutationAsync(() => _editor.RotateAllPdfPagesAsync(_document.WorkingCopyPath, 90), "All pages rotated.");
        var rotateLeftButton = Button("Rotate all left", false);
        rotateLeftButton.Clicked += async (_, _) => await RunPdfMutationAsync(() => _editor.RotateAllPdfPagesAsync(_document.WorkingCopyPath, -90), "All pages rotated.");
        var matchSizeButton = Button("Match first page", false);
        matchSizeButton.Clicked += async (_, _) => await RunPdfMutationAsync(() => _editor.MatchPdfPagesToFirstPageAsync(_document.WorkingCopyPath), "Page sizes matched.");
        var addPageButton = Button("Add blank page", false);
        addPageButton.Clicked += async (_, _) => await RunPdfMutationAsync(() => _editor.AddBlankPdfPageAsync(_document.WorkingCopyPath), "Blank page added.");
        var removePageButton = Button("Delete page", false);
        removePageButton.Clicked += async (_, _) => await RunPdfMutationAsync(() => _editor.DeletePdfPageAsync(_document.WorkingCopyPath, ParseInt(pageEntry.Text, 1)), "Page deleted.");

        var highlightButton = Button("Highlight", false);
        // When the H field cannot be read, the highlight height falls back to 4 instead of the
        // field's starting value of 8.
        highlightButton.Clicked += async (_, _) => await RunPdfMutationAsync(() => _editor.AddPdfHighlightAsync(_document.WorkingCopyPath, ParseInt(pageEntry.Text, 1), ParseDouble(xEntry.Text, 12), ParseDouble(yEntry.Text, 20), ParseDouble(widthEntry.Text, 24), ParseDouble(heightEntry.Text, 4), specialTextEditor.Text ?? ""), "Highlight added.");
        var shapeButton = Button("Rectangle", false);
        shapeButton.Clicked += async (_, _) => await RunPdfMutationAsync(() => _editor.AddPdfRectangleAsync(_document.WorkingCopyPath, ParseInt(pageEntry.Text, 1), ParseDouble(xEntry.Text, 12), ParseDouble(yEntry.Text, 20), ParseDouble(widthEntry.Text, 24), ParseDouble(heightEntry.Text, 8), specialTextEditor.Text ?? ""), "Rectangle added.");
        var lineButton = Button("Line", false);
        // The end point is the start point plus W and H. With X 12, W 24, Y 20 and H 8, the line
        // runs from (12, 20) to (36, 28). A blank H field falls back to 1, giving an end Y of 21.
        lineButton.Clicked += async (_, _) => await RunPdfMutationAsync(() => _editor.AddPdfLineAsync(_document.WorkingCopyPath, ParseInt(pageEntry.Text, 1), ParseDouble(xEntry.Text, 12), ParseDouble(yEntry.Text, 20), ParseDouble(xEntry.Text, 12) + ParseDouble(widthEntry.Text, 24), ParseDouble(yEntry.Text, 20) + ParseDouble(heightEntry.Text, 1)), "Line added.");
        var imageButton = Button("Image stamp", false);
        imageButton.Clicked += async (_, _) =>
        {
            try
            {
                // File types are listed only for WinUI. A cancelled pick returns null, and then
                // nothing is applied.
                var result = await FilePicker.Default.PickAsync(new PickOptions { PickerTitle = ExcelText("Add image to PDF"), FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>> { [DevicePlatform.WinUI] = [".png", ".jpg", ".jpeg", ".webp", ".bmp"] }) });
                if (result is not null)
                {
                    _statusLabel.Text = ExcelText("Applying PDF change...");
                    // The image height falls back to 12 when the H field cannot be read.
                    await RunPdfMutationAsync(() => _editor.AddPdfImageStampAsync(_document.WorkingCopyPath, ParseInt(pageEntry.Text, 1), result.FullPath, ParseDouble(xEntry.Text, 12), ParseDouble(yEntry.Text, 20), ParseDouble(widthEntry.Text, 24), ParseDouble(heightEntry.Text, 12)), "Image stamp added.");
                }
            }
            catch (Exception ex)
            {
                await ShowEditorErrorAsync("Document editor", ex);
            }
        };
        var duplicateButton = Button("Duplicate page", false);
        duplicateButton.Clicked += async (_, _) => await RunPdfMutationAsync(() => _editor.DuplicatePdfPageAsync(_document.WorkingCopyPath, ParseInt(pageEntry.Text, 1)), "Page duplicated.");
        var moveUpButton = Button("Move page up", false);
        // A direction of -1 moves the page one place toward the front; page 1 stays where it is.
        moveUpButton.Clicked += async (_, _) => await RunPdfMutationAsync(() => _editor.MovePdfPageAsync(_document.WorkingCopyPath, ParseInt(pageEntry.Text, 1), -1), "Page moved.");
        var moveDownButton = Button("Move page down", false);
        // A direction of +1 moves the page one place later; the last page stays where it is.
        moveDownButton.Clicked += async (_, _) => await RunPdfMutationAsync(() => _editor.MovePdfPageAsync(_document.WorkingCopyPath, ParseInt(pageEntry.Text, 1), 1), "Page moved.");
        var undoButton = Button("Undo", false);
        // Undo and redo swap the working copy with the snapshots taken before each change.
        undoButton.Clicked += async (_, _) => { try { await UndoEditorSnapshotAsync(); } catch (Exception ex) { await ShowEditorErrorAsync("Document editor", ex); } };
        var redoButton = Button("Redo", false);
        redoButton.Clicked += async (_, _) => { try { await RedoEditorSnapshotAsync(); } catch (Exception ex) { await ShowEditorErrorAsync("Document editor", ex); } };

        // Groups the controls in order: the position fields, the text and apply button, special
        // text tools, page tools, markup tools, then undo and redo.
        _editorStack.Children.Add(FormGrid(pageEntry, xEntry, yEntry, sizeEntry, widthEntry, heightEntry));
        _editorStack.Children.Add(textEditor);
        _editorStack.Children.Add(applyButton);
        _editorStack.Children.Add(SectionLabel("Special PDF tools"));
        _editorStack.Children.Add(specialTextEditor);
        _editorStack.Children.Add(FormGrid(watermarkButton, footerButton, headerButton, datestampButton));
        _editorStack.Children.Add(SectionLabel("Page tools"));
        _editorStack.Children.Add(FormGrid(rotateButton, rotateRightButton, rotateLeftButton, matchSizeButton, addPageButton, duplicateButton, removePageButton, moveUpButton, moveDownButton));
        _editorStack.Children.Add(SectionLabel("Markup tools"));
        _editorStack.Children.Add(FormGrid(highlightButton, shapeButton, lineButton, imageButton));
        _editorStack.Children.Add(SectionLabel("Edit history"));
        _editorStack.Children.Add(FormGrid(undoButton, redoButton));
    }

    /// <summary>
    /// One Editor holds the whole file text. A null Text is saved as an empty string, and errors
    /// from either save are titled "Text editor".
    /// </summary>
    private void BuildTextEditor(string text, string saveLabel, bool saveAsRtf)
    {
        var editor = new Editor
        {
            Text = text,
            AutoSize = EditorAutoSizeOption.TextChanges,
            MinimumHeightRequest = 360,
            BackgroundColor = PanelBackground,
            TextColor = TextColor
        };
        var save = Button(saveLabel, true);
        save.Clicked += async (_, _) =>
        {
            try
            {
                if (saveAsRtf)
                {
                    await _editor.SaveRtfAsync(_document.WorkingCopyPath, editor.Text ?? "");
                    await SavedAsync("RTF document saved.");
                }
                else
                {
                    await _editor.SavePlainTextAsync(_document.WorkingCopyPath, editor.Text ?? "");
                    await SavedAsync("Text file saved.");
                }
            }
            catch (Exception ex)
            {
                await ShowEditorErrorAsync("Text editor", ex);
            }
        };
        _editorStack.Children.Add(editor);
        _editorStack.Children.Add(save);
    }

    /// <summary>
    /// Only the first 12 paragraphs get editors, and the save sends only the editors' texts. For a
    /// 20-paragraph document, the list passed to SaveWordAsync therefore starts with 12 entries.
    /// </summary>
    private void BuildWordEditor(IReadOnlyList<string> paragraphs)
    {
        paragraphs = paragraphs.Take(12).ToArray();
        // An empty document still gets one blank editor to type into.
        if (paragraphs.Count == 0)
        {
            paragraphs = [""];
        }

        for (var index = 0; index < paragraphs.Count; index++)
        {
            _editorStack.Children.Add(new Label { Text = EditorFormat("Paragraph {0}", index + 1), FontSize = 12, FontAttributes = FontAttributes.Bold, TextColor = Color.FromArgb("#475467") });
            var editor = new Editor
            {
                Text = paragraphs[index],
                AutoSize = EditorAutoSizeOption.TextChanges,
                MinimumHeightRequest = 54,
                BackgroundColor = PanelBackground,
                TextColor = TextColor
            };
            _wordEditors.Add(editor);
            _editorStack.Children.Add(editor);
        }

        // Reassigned on each click, so it only ever refers to the most recent new editor. Every
        // new editor is also added to _wordEditors, which the save handler uses.
        Editor? appendedEditor = null;
        var addButton = Button("Add paragraph", false);
        addButton.Clicked += (_, _) =>
        {
            appendedEditor = new Editor
            {
                Placeholder = ExcelText("New paragraph"),
                AutoSize = EditorAutoSizeOption.TextChanges,
                MinimumHeightRequest = 54,
                BackgroundColor = PanelBackground,
                TextColor = TextColor
            };
            _wordEditors.Add(appendedEditor);
            // The Add and Save buttons are the last two children, so inserting at Count - 2 places
            // the new editor just above them. With 12 paragraphs the panel has 27 children (a
            // heading, 12 labels, 12 editors and 2 buttons), so the insert goes at index 25. New
            // editors get no "Paragraph n" label.
            _editorStack.Children.Insert(_editorStack.Children.Count - 2, appendedEditor);
        };
        var saveButton = Button("Save Word document", true);
        saveButton.Clicked += async (_, _) =>
        {
            try
            {
                // Texts are taken in _wordEditors order, so appended paragraphs are saved after
                // the loaded ones.
                var saved = _wordEditors.Select(editor => editor.Text ?? "").ToList();
                await _editor.SaveWordAsync(_document.WorkingCopyPath, saved);
                await SavedAsync("Word document saved.");
            }
            catch (Exception ex)
            {
                await ShowEditorErrorAsync("Word editor", ex);
            }
        };
        _editorStack.Children.Add(addButton);
        _editorStack.Children.Add(saveButton);
    }

    /// <summary>
    /// Looks up the text in WordEditorText for the language read when the page was built.
    /// </summary>
    private string WordText(string text)
    {
        return WordEditorText.Get(text, _language);
    }

    /// <summary>
    /// Translates the pattern first, then fills in the values through CustomerUiText.Format for the
    /// same language.
    /// </summary>
    private string WordFormat(string text, params object?[]? values)
    {
        return CustomerUiText.Format(WordText(text), _language, values);
    }
}
