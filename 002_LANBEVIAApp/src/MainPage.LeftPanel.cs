using CsvHelper;
using CsvHelper.Configuration;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Win32;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using Path = System.IO.Path;
using GraphicsRect = Microsoft.Maui.Graphics.Rect;
using UglyToad.PdfPig;
using System.Security.Cryptography;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Fonts;
using WordOpenXml = DocumentFormat.OpenXml.Wordprocessing;
using QRCoder;
#if WINDOWS
using Microsoft.Maui.Handlers;
#endif
#if WINDOWS
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.Data.Pdf;
#endif

namespace LANBEVIA.App;

public partial class MainPage : ContentPage
{
    private void ConfigureInterfaceLeftPanel()
    {
        _interfaceLeft = new Grid
        {
            RowSpacing = 0
        };

        foreach (var height in new GridLength[]
        {
            GridLength.Auto,
            new GridLength(58),
            new GridLength(48),
            GridLength.Auto,
            GridLength.Star,
            new GridLength(72)
        })
        {
            _interfaceLeft.RowDefinitions.Add(new RowDefinition
            {
                Height = height
            });
        }

        DocumentsPanel.Content = _interfaceLeft;

        var identity = new Grid();
        identity.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        identity.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        identity.RowSpacing = 8;
        identity.Padding = new Thickness(20, 18);
        DetachInterfaceView(HeaderLogoImage);
        HeaderLogoImage.WidthRequest = HeaderLogoImage.HeightRequest = 160;
        HeaderLogoImage.Margin = 0;
        HeaderLogoImage.HorizontalOptions = HeaderLogoImage.VerticalOptions = LayoutOptions.Center;
        HeaderLogoImage.IsVisible = true;
        identity.Add(HeaderLogoImage);
        _desktopCompanyName = InterfaceLabel("", 18, true, true);
        _desktopCompanyName.AutomationId = "CustomerCompanyName";
        _desktopCompanyName.HorizontalTextAlignment = TextAlignment.Center;
        _desktopCompanyName.LineBreakMode = LineBreakMode.CharacterWrap;
        identity.Add(_desktopCompanyName, 0, 1);
	        ApplyCompanyName();
        _interfaceLeft.Add(identity);

        var navigation = new Grid
        {
            ColumnSpacing = 6
        };
        navigation.Padding = new Thickness(17, 8);
        for (var index = 0; index < 6; index++)
        {
            navigation.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Star
            });
        }

        var navigationIndex = 0;
        (Button button, string icon)[] navigationItems =
        {
            (NavDocumentsButton, "files"),
            (NavDepartmentsButton, "building2"),
            (NavRecurringButton, "calendar_days"),
            (FilterSignedButton, "folder_check"),
            (NavCloudButton, "refresh_cw"),
            (TopSettingsButton, "settings2")
        };
        foreach (var (button, icon) in navigationItems)
        {
            MoveInterfaceView(button, navigation, navigationIndex++);
            SetInterfaceIcon(button, icon);
            button.WidthRequest = -1;
            button.HorizontalOptions = LayoutOptions.Fill;
            button.Padding = 7;
        }
        FilterSignedButton.Clicked += (_, _) => SetInterfaceTab(0);
        _interfaceLeft.Add(navigation, 0, 1);

        var tabs = new Grid
        {
            ColumnSpacing = 4
        };
        tabs.Padding = new Thickness(14, 0);
        tabs.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        tabs.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        tabs.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        for (var index = 0; index < 3; index++)
        {
            var tabIndex = index;
            var button = InterfaceButton(null, "", (_, _) => SetInterfaceTab(tabIndex));
            button.WidthRequest = -1;
            button.FontSize = 12;
            button.Padding = 0;
            button.HeightRequest = 48;
            _interfaceTabs.Add(button);
            var line = new BoxView
            {
                HeightRequest = 2,
                VerticalOptions = LayoutOptions.End,
                InputTransparent = true
            };
            _interfaceTabLines.Add(line);
            var tabCell = new Grid();
            tabCell.Add(button);
            tabCell.Add(line);
            tabs.Add(tabCell, index, 0);
        }
        _interfaceLeft.Add(tabs, 0, 2);

        _interfacePalette = new Grid
        {
            ColumnSpacing = 8,
            RowSpacing = 3,
            Margin = new Thickness(17, 10, 17, 14)
        };
        _interfacePalette.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        _interfacePalette.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        _interfacePalette.RowDefinitions.Add(new RowDefinition { Height = 32 });
        _interfacePalette.RowDefinitions.Add(new RowDefinition { Height = 32 });
        _interfacePalette.RowDefinitions.Add(new RowDefinition { Height = 32 });
        var commands = new[]
        {
            (CommandSignatureButton, "pen_line"),
            (CommandCheckButton, "square_check"),
            (CommandNameButton, "user_round"),
            (CommandDateButton, "calendar"),
            (CommandTextButton, "type")
        };
        for (var index = 0; index < commands.Length; index++)
        {
            var button = commands[index].Item1;
            DetachInterfaceView(button);
            SetInterfaceIcon(button, commands[index].Item2, false);
            button.WidthRequest = -1;
            button.HorizontalOptions = LayoutOptions.Fill;
            button.ContentLayout = new Button.ButtonContentLayout(Button.ButtonContentLayout.ImagePosition.Left, 8);
            button.Padding = new Thickness(7, 0);
            button.HeightRequest = 32;
            _interfacePalette.Add(button, index % 2, index / 2);
        }
        _interfaceLeft.Add(_interfacePalette, 0, 3);

        _interfaceLibrary = new Grid
        {
            Padding = new Thickness(16, 0, 16, 0)
        };
        _interfaceLibrary.RowDefinitions.Add(new RowDefinition { Height = 48 });
        _interfaceLibrary.RowDefinitions.Add(new RowDefinition { Height = 48 });
        _interfaceLibrary.RowDefinitions.Add(new RowDefinition { Height = 40 });
        _interfaceLibrary.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _interfaceLibrary.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
	        var titleLayout = new Grid();
	        titleLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
	        titleLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = 34 });
	        titleLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = 34 });
	        titleLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = 34 });
	        MoveInterfaceView(DocumentsTitleLabel, titleLayout, 0);
	        MoveInterfaceView(DocumentBatchModeButton, titleLayout, 1);
	        SetInterfaceIcon(DocumentBatchModeButton, "square_check");
	        MoveInterfaceView(TopImportButton, titleLayout, 2);
	        SetInterfaceIcon(TopImportButton, "plus");
	        MoveInterfaceView(DeleteDocumentButton, titleLayout, 3);
	        SetInterfaceIcon(DeleteDocumentButton, "trash2");
        _interfaceLibrary.Add(titleLayout);
        DetachInterfaceView(DocumentSearchEntry);
        DocumentSearchEntry.HeightRequest = 38;
        DocumentSearchEntry.FontSize = 12;
        _interfaceLibrary.Add(DocumentSearchEntry, 0, 1);
        var scopeButtons = new HorizontalStackLayout
        {
            Spacing = 6
        };
        foreach (var button in new[] { FilterAllButton, FilterReadyButton })
        {
            MoveInterfaceView(button, scopeButtons, 0);
            button.WidthRequest = -1;
        }
	        var signedFilterButton = InterfaceButton(null, "", (_, _) =>
	        {
	            SetDocumentQueueFilter(DocumentQueueFilter.Signed);
	            SetInterfaceTab(0);
	        });
	        signedFilterButton.AutomationId = "LibrarySignedFilter";
	        scopeButtons.Children.Add(signedFilterButton);
	        var moreButton = InterfaceButton(null, "...", async (_, _) =>
	        {
	            var action = await DisplayActionSheet(
	                Texts.DocumentsTitle,
	                Texts.Cancel,
	                null,
	                FilterHiddenButton.Text,
	                FilterAttentionButton.Text,
	                PackEditorButton.Text);
	            if (action == FilterHiddenButton.Text)
	                SetDocumentQueueFilter(DocumentQueueFilter.Hidden);
	            else if (action == FilterAttentionButton.Text)
	                SetDocumentQueueFilter(DocumentQueueFilter.Attention);
	            else if (action == PackEditorButton.Text)
	                OnPackEditorClicked(this, EventArgs.Empty);
	        });
	        scopeButtons.Children.Add(moreButton);
        _interfaceLibrary.Add(scopeButtons, 0, 2);
        var departmentScopeButton = InterfaceButton(null, "", (_, _) =>
        {
            _selectedSectorFilter = null;
            RefreshDocuments(_selectedDocument?.Id);
            RefreshDesktopInterface();
        });
        departmentScopeButton.AutomationId = "LibraryDepartmentScope";
        DetachInterfaceView(DocumentBatchToolbar);
        _interfaceLibrary.Add(new VerticalStackLayout
        {
            Spacing = 3,
            Children =
            {
                departmentScopeButton,
                DocumentBatchToolbar
            }
        }, 0, 3);
        DetachInterfaceView(DocumentsView);
        ConfigureInterfaceDocumentRows();
        _interfaceLibrary.Add(DocumentsView, 0, 4);
        _interfaceLeft.Add(_interfaceLibrary, 0, 4);

        DetachInterfaceView(RightInspectorScroll);
        _interfaceFields = RightInspectorScroll;
        _interfaceFields.Padding = new Thickness(16, 12);
        _interfaceFields.IsVisible = false;
        if (_interfaceFields.Content is VerticalStackLayout fields)
        {
            DetachInterfaceView(FieldToolsPanel);
            FieldToolsPanel.IsVisible = true;
            QueueLabel.IsVisible = false;
            Grid.SetColumn(SignButton, 0);
            Grid.SetColumnSpan(SignButton, 2);
            SignButton.FontSize = 12;
            SignButton.HeightRequest = 36;
            fields.Children.Insert(0, FieldToolsPanel);
            if (EditorUndoButton.Parent is FlexLayout undoActions)
            {
                DetachInterfaceView(undoActions);
                fields.Children.Add(undoActions);
            }
            FlattenInterfaceSections(fields);
        }
        _interfaceLeft.Add(_interfaceFields, 0, 4);

        var scheduleContent = new VerticalStackLayout
        {
            Spacing = 14,
            Padding = new Thickness(18, 20),
            Children =
            {
                InterfaceLabel("", 16, true, true)
            }
        };
        DetachInterfaceView(InspectorRecurringLabel);
        scheduleContent.Children.Add(InspectorRecurringLabel);
        scheduleContent.Children.Add(InterfaceButton("calendar_days", "Configure schedule", async (_, _) =>
        {
            var activeDocument = _selectedDocument;
            if (activeDocument == null)
                return;
            try
            {
                await ConfigureRecurringSigningAsync(activeDocument);
            }
            catch (Exception exception)
            {
                await ShowErrorAsync(exception);
            }
        }));
        _interfaceSchedule = new ScrollView
        {
            Content = scheduleContent,
            IsVisible = false
        };
        _interfaceLeft.Add(_interfaceSchedule, 0, 4);
        DetachInterfaceView(RecurringSetupPanel);
        Grid.SetColumnSpan(RecurringSetupPanel, 1);
        RecurringSetupPanel.Padding = new Thickness(16, 12);
        RecurringSetupPanel.StrokeThickness = 0;
        RecurringSetupPanel.StrokeShape = new Rectangle();
        RecurringPanelTitleLabel.FontSize = 16;
        RecurringPanelSubtitleLabel.FontSize = RecurringPanelStatusLabel.FontSize = 11;
        _interfaceLeft.Add(RecurringSetupPanel, 0, 4);
        RecurringSetupPanel.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == VisualElement.IsVisibleProperty.PropertyName && RecurringSetupPanel.IsVisible)
                SetInterfaceTab(2);
        };

        var status = new Grid();
        status.Padding = new Thickness(17, 12);
        status.ColumnSpacing = 10;
        status.ColumnDefinitions.Add(new ColumnDefinition { Width = 24 });
        status.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        status.ColumnDefinitions.Add(new ColumnDefinition { Width = 34 });
        _interfaceDriveIndicator = new DriveConnectionIndicatorView(() => OnSettingsClicked(this, EventArgs.Empty));
        status.Add(_interfaceDriveIndicator, 0, 0);
        _interfaceLanConnectionLabel = InterfaceLabel("", 11);
        status.Add(_interfaceLanConnectionLabel, 1, 0);
        CloudStatusLabel.IsVisible = false;
        MoveInterfaceView(TopSyncButton, status, 2);
        SetInterfaceIcon(TopSyncButton, "refresh_cw");
        _interfaceLeft.Add(status, 0, 5);
    }
}
