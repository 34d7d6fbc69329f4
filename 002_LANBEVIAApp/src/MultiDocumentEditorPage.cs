/*
 * Builds a page that lists documents as cards and turns each button press into a call to an async
 * callback supplied by the caller, so the page itself never changes any document. The constructor
 * stacks a title, a subtitle, a bar of actions for the whole package and one card per document
 * inside a scrolling layout, and pins a close button below it. CreateDocumentCard and
 * CreatePackageActions lay their buttons out in grids, and every button comes from CreateButton,
 * which picks primary or secondary styling. Labels are fixed when the page is built, so after a
 * toggle the caller must build a new page to show new text.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace LANBEVIA.App;

/// <summary>
/// Display data for one card: ThumbnailColor is parsed with Color.FromArgb, FileType is printed
/// inside the thumbnail, and TabletEnabled only picks which tablet button text is shown.
/// </summary>
public sealed record MultiDocumentEditorItem(
    Guid Id,
    string FileName,
    string Department,
    string FileType,
    string ThumbnailColor,
    bool TabletEnabled,
    string Detail);

public sealed class MultiDocumentEditorPage : ContentPage
{
    /// <summary>
    /// Every callback receives the same record instance that built its card, and the page awaits it
    /// inside an async event handler. If the sequence is empty, the page shows only the header, the
    /// package action bar and the close button.
    /// </summary>
    public MultiDocumentEditorPage(
        string title,
        string subtitle,
        IEnumerable<MultiDocumentEditorItem> documents,
        string openText,
        string tabletOnText,
        string tabletOffText,
        string departmentsText,
        string duplicateText,
        string copyFieldsText,
        string deleteText,
        string closeText,
        Func<MultiDocumentEditorItem, Task> openDocument,
        Func<MultiDocumentEditorItem, Task> toggleTablet,
        Func<MultiDocumentEditorItem, Task> addToDepartments,
        Func<MultiDocumentEditorItem, Task> duplicateDocument,
        Func<MultiDocumentEditorItem, Task> copyFieldsFromDocument,
        Func<MultiDocumentEditorItem, Task> deleteDocument,
        Func<Task> importDocuments,
        string importText,
        Func<Task> enableAllTablet,
        Func<Task> disableAllTablet,
        Func<Task> showSummary,
        string enableAllText,
        string disableAllText,
        string summaryText)
    {
        Title = title;
        BackgroundColor = Color.FromArgb("#E8EDF4");

        var layout = new VerticalStackLayout
        {
            Spacing = 12,
            Padding = 16,
            Children =
            {
                new Label
                {
                    Text = title,
                    FontSize = 24,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Color.FromArgb("#101828")
                },
                new Label
                {
                    Text = subtitle,
                    FontSize = 13,
                    TextColor = Color.FromArgb("#667085"),
                    LineBreakMode = LineBreakMode.WordWrap
                },
                CreatePackageActions(importText, enableAllText, disableAllText, summaryText, importDocuments, enableAllTablet, disableAllTablet, showSummary)
            }
        };

        // Cards follow the enumeration order of documents, and the sequence is read once. The
        // tablet label is chosen here from the state at build time, so a card whose TabletEnabled
        // is true shows tabletOnText.
        foreach (var document in documents)
        {
            layout.Children.Add(CreateDocumentCard(
                document,
                openText,
                document.TabletEnabled ? tabletOnText : tabletOffText,
                departmentsText,
                duplicateText,
                copyFieldsText,
                deleteText,
                openDocument,
                toggleTablet,
                addToDepartments,
                duplicateDocument,
                copyFieldsFromDocument,
                deleteDocument));
        }

        var closeButton = CreateButton(closeText, false);
        closeButton.AutomationId = "MultiDocumentCloseButton";
        closeButton.HorizontalOptions = LayoutOptions.End;
        closeButton.MinimumWidthRequest = 120;
        closeButton.Margin = new Thickness(16, 8);
        // PopModalAsync removes the topmost modal page, so this close button only works as
        // intended when the page was pushed modally.
        closeButton.Clicked += async (_, _) => await Navigation.PopModalAsync();

        // The close button sits below the scrolling list, so it stays
        // visible however many cards there are.
        var stickyFooter = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Star },
                new RowDefinition { Height = GridLength.Auto }
            }
        };
        // The star row gives the ScrollView all the height left after the auto row has been sized
        // to fit the close button. This is what keeps the footer on screen while the list scrolls.
        stickyFooter.Add(new ScrollView { Content = layout }, 0, 0);
        stickyFooter.Add(closeButton, 0, 1);

        Content = stickyFooter;
    }

    /// <summary>
    /// Builds one white card with a thumbnail on the left, and the name, detail and six action
    /// buttons on the right. Each button's handler captures this document, so a click passes the
    /// record as it was when the card was built.
    /// </summary>
    private static Border CreateDocumentCard(
        MultiDocumentEditorItem document,
        string openText,
        string tabletText,
        string departmentsText,
        string duplicateText,
        string copyFieldsText,
        string deleteText,
        Func<MultiDocumentEditorItem, Task> openDocument,
        Func<MultiDocumentEditorItem, Task> toggleTablet,
        Func<MultiDocumentEditorItem, Task> addToDepartments,
        Func<MultiDocumentEditorItem, Task> duplicateDocument,
        Func<MultiDocumentEditorItem, Task> copyFieldsFromDocument,
        Func<MultiDocumentEditorItem, Task> deleteDocument)
    {
        // The thumbnail uses the same color for fill and stroke, so its edge blends into its fill,
        // and the file type text is centred inside it in white.
        var thumbnail = new Border
        {
            WidthRequest = 48,
            HeightRequest = 52,
            BackgroundColor = Color.FromArgb(document.ThumbnailColor),
            Stroke = Color.FromArgb(document.ThumbnailColor),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 7 },
            Content = new Label
            {
                Text = document.FileType,
                FontSize = 11,
                FontAttributes = FontAttributes.Bold,
                TextColor = Colors.White,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            }
        };

        // TailTruncation keeps a long file name on one line, while the detail label below wraps
        // instead.
        var nameLabel = new Label
        {
            Text = document.FileName,
            FontAttributes = FontAttributes.Bold,
            FontSize = 15,
            TextColor = Color.FromArgb("#182230"),
            LineBreakMode = LineBreakMode.TailTruncation
        };

        var detailLabel = new Label
        {
            Text = document.Detail,
            FontSize = 12,
            TextColor = Color.FromArgb("#667085"),
            LineBreakMode = LineBreakMode.WordWrap
        };

        var openButton = CreateButton(openText, true);
        openButton.Clicked += async (_, _) => await openDocument(document);

        var tabletButton = CreateButton(tabletText, false);
        tabletButton.Clicked += async (_, _) => await toggleTablet(document);

        var departmentsButton = CreateButton(departmentsText, false);
        departmentsButton.Clicked += async (_, _) => await addToDepartments(document);

        var duplicateButton = CreateButton(duplicateText, false);
        duplicateButton.Clicked += async (_, _) => await duplicateDocument(document);

        var copyFieldsButton = CreateButton(copyFieldsText, false);
        copyFieldsButton.Clicked += async (_, _) => await copyFieldsFromDocument(document);

        // Only the delete button gets a different text color, but it keeps the secondary
        // background and border from CreateButton.
        var deleteButton = CreateButton(deleteText, false);
        deleteButton.TextColor = Color.FromArgb("#B42318");
        deleteButton.Clicked += async (_, _) => await deleteDocument(document);

        // Every child starts in row 0, column 0. The Grid calls after the initializer then place
        // them in two rows: open, tablet, departments and delete across the first row, and
        // duplicate and copy fields in the second.
        var actions = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto }
            },
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star }
            },
            ColumnSpacing = 8,
            RowSpacing = 8,
            Children =
            {
                openButton,
                tabletButton,
                departmentsButton,
                deleteButton,
                duplicateButton,
                copyFieldsButton
            }
        };
        // Without these placements all six buttons would be drawn on top of each other in the
        // first cell.
        Grid.SetColumn(tabletButton, 1);
        Grid.SetColumn(departmentsButton, 2);
        Grid.SetColumn(deleteButton, 3);
        Grid.SetRow(duplicateButton, 1);
        Grid.SetColumn(duplicateButton, 0);
        Grid.SetRow(copyFieldsButton, 1);
        Grid.SetColumn(copyFieldsButton, 1);
        // Copy fields starts at column 1 and spans three columns, so it fills the second row
        // beside duplicate and lines up with the row above.
        Grid.SetColumnSpan(copyFieldsButton, 3);

        // The first column is 58 wide, which leaves 10 units beside the 48-wide thumbnail. The
        // second column takes the remaining width for the text and the buttons.
        var root = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = 58 },
                new ColumnDefinition { Width = GridLength.Star }
            },
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto }
            },
            ColumnSpacing = 10,
            RowSpacing = 10
        };
        root.Add(thumbnail);
        // Spanning both rows keeps the thumbnail to the left of both the text block and the button
        // grid, rather than only beside the name.
        Grid.SetRowSpan(thumbnail, 2);
        // The name and detail labels share the top-right cell, and the grid of buttons takes the
        // bottom-right cell.
        root.Add(new VerticalStackLayout
        {
            Spacing = 3,
            Children = { nameLabel, detailLabel }
        }, 1, 0);
        Grid.SetColumn(actions, 1);
        Grid.SetRow(actions, 1);
        root.Add(actions);

        return new Border
        {
            Padding = 12,
            BackgroundColor = Colors.White,
            Stroke = Color.FromArgb("#C9D3E1"),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
            Content = root
        };
    }

    /// <summary>
    /// Builds the bar of actions for the whole package. It has one row of four equal columns:
    /// import as the primary button, then enable all, disable all and summary. These callbacks take
    /// no document, because they act on the whole list.
    /// </summary>
    private static Border CreatePackageActions(
        string importText,
        string enableAllText,
        string disableAllText,
        string summaryText,
        Func<Task> importDocuments,
        Func<Task> enableAllTablet,
        Func<Task> disableAllTablet,
        Func<Task> showSummary)
    {
        var importButton = CreateButton(importText, true);
        importButton.Clicked += async (_, _) => await importDocuments();

        var enableAllButton = CreateButton(enableAllText, false);
        enableAllButton.Clicked += async (_, _) => await enableAllTablet();

        var disableAllButton = CreateButton(disableAllText, false);
        disableAllButton.Clicked += async (_, _) => await disableAllTablet();

        var summaryButton = CreateButton(summaryText, false);
        summaryButton.Clicked += async (_, _) => await showSummary();

        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star }
            },
            ColumnSpacing = 8,
            Children =
            {
                importButton,
                enableAllButton,
                disableAllButton,
                summaryButton
            }
        };
        // Import stays in the default column 0, and the other three buttons are moved one column
        // each to the right.
        Grid.SetColumn(enableAllButton, 1);
        Grid.SetColumn(disableAllButton, 2);
        Grid.SetColumn(summaryButton, 3);

        return new Border
        {
            Padding = 10,
            BackgroundColor = Color.FromArgb("#F8FAFC"),
            Stroke = Color.FromArgb("#C9D3E1"),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
            Content = grid
        };
    }

    /// <summary>
    /// A primary button gets a filled background in the same color as its border, with white text.
    /// A secondary button gets a light background, a grey border and dark text. Both share the same
    /// radius, font size, padding and minimum height, so buttons in a row line up.
    /// </summary>
    private static Button CreateButton(string text, bool primary) => new()
    {
        Text = text,
        CornerRadius = 6,
        FontSize = 12,
        Padding = new Thickness(10, 7),
        MinimumHeightRequest = 34,
        BackgroundColor = primary ? Color.FromArgb("#0F5E8C") : Color.FromArgb("#F8FAFC"),
        TextColor = primary ? Colors.White : Color.FromArgb("#182230")
        ,
        BorderColor = primary ? Color.FromArgb("#0F5E8C") : Color.FromArgb("#C9D3E1"),
        BorderWidth = 1
    };
}
