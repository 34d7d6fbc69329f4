using System.Net.NetworkInformation;
using System.Linq;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Networking;
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
using DocxBody = DocumentFormat.OpenXml.Wordprocessing.Body;
using DocxOpenXmlElement = DocumentFormat.OpenXml.OpenXmlElement;
using DocxParagraph = DocumentFormat.OpenXml.Wordprocessing.Paragraph;
using DocxTable = DocumentFormat.OpenXml.Wordprocessing.Table;
using DocxTableCell = DocumentFormat.OpenXml.Wordprocessing.TableCell;
using DocxTableRow = DocumentFormat.OpenXml.Wordprocessing.TableRow;
using DocxText = DocumentFormat.OpenXml.Wordprocessing.Text;
using ZXingBarcodeFormat = ZXing.BarcodeFormat;
using ZXingBarcodeReaderOptions = ZXing.Common.DecodingOptions;
using LANBEVIA.Core.Services;
using Microsoft.Maui.Devices;
using LANBEVIA.Views;
using Path = System.IO.Path;
#if WINDOWS
using WinBrush = Microsoft.UI.Xaml.Media.Brush;
using WinElementTheme = Microsoft.UI.Xaml.ElementTheme;
using WinDocumentDialog = Microsoft.UI.Xaml.Controls.ContentDialog;
using WinDocumentDialogResult = Microsoft.UI.Xaml.Controls.ContentDialogResult;
using WinFlyout = Microsoft.UI.Xaml.Controls.Flyout;
using WinColorHelper = Microsoft.UI.ColorHelper;
using WinCombinedGeometry = Microsoft.UI.Xaml.Media.CombinedGeometry;
using WinCoreElement = Microsoft.UI.Xaml.UIElement;
using WinDocumentToolWindow = Microsoft.UI.Windowing.DisplayArea;
using WinFixedRegion = Microsoft.UI.Windowing.RectInt32;
using WinGeometryGroup = Microsoft.UI.Xaml.Media.GeometryGroup;
using WinHorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment;
using WinMenuFlyout = Microsoft.UI.Xaml.Controls.MenuFlyout;
using WinMenuFlyoutItem = Microsoft.UI.Xaml.Controls.MenuFlyoutItem;
using WinModalWindow = Microsoft.UI.Xaml.Window;
using WinRect = Microsoft.UI.Xaml.Rect;
using WinParagraph = Microsoft.UI.Xaml.Documents.Paragraph;
using WinRichTextBlock = Microsoft.UI.Xaml.Controls.RichTextBlock;
using WinRun = Microsoft.UI.Xaml.Documents.Run;
using WinScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility;
using WinScrollViewer = Microsoft.UI.Xaml.Controls.ScrollViewer;
using WinSize = Microsoft.UI.Xaml.Size;
using WinSolidColorBrush = Microsoft.UI.Xaml.Media.SolidColorBrush;
using WinTextBox = Microsoft.UI.Xaml.Controls.TextBox;
using WinTextWrapping = Microsoft.UI.Xaml.TextWrapping;
using WinThickness = Microsoft.UI.Xaml.Thickness;
using WinVerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment;
using WinVirtualKey = global::Windows.System.VirtualKey;
using WinVirtualKeyModifiers = global::Windows.System.VirtualKeyModifiers;
using WinWindowActiveEventArgs = Microsoft.UI.Xaml.WindowActivatedEventArgs;
using WinWindowClosedEventArgs = Microsoft.UI.Xaml.WindowEventArgs;
#endif

namespace LANBEVIA.App;

public partial class MainPage : ContentPage
{
    private async Task CreateDemoWorkflowAsync()
    {
        string sectorName = AllSectorNames().FirstOrDefault(name => !string.IsNullOrWhiteSpace(name)) ?? "Department 1";
        string demoRoot = Path.Combine(_paths.RootFolder, "demo");
        Directory.CreateDirectory(demoRoot);
        string demoPath = Path.Combine(demoRoot, "GarriLin-demo-workflow.pdf");
        WriteDemoPdf(demoPath);
        LANBEVIADocument document = await _workflow.ImportDocumentAsync(demoPath, sectorName);
        _appSettings.SetupSampleDocumentId = document.Id;
        await _workflow.AddOrUpdateAreaAsync(document.Id, new SignatureArea { PageNumber = 1, Kind = SignatureAreaKind.Name, X = 0.12, Y = 0.64, Width = 0.26, Height = DefaultAreaHeight });
        await _workflow.AddOrUpdateAreaAsync(document.Id, new SignatureArea { PageNumber = 1, Kind = SignatureAreaKind.Signature, X = 0.12, Y = 0.73, Width = 0.42, Height = 0.09 });
        await _workflow.AddOrUpdateAreaAsync(document.Id, new SignatureArea { PageNumber = 1, Kind = SignatureAreaKind.Date, X = 0.62, Y = 0.73, Width = DefaultAreaWidth, Height = DefaultAreaHeight });
        await _workflow.AddOrUpdateAreaAsync(document.Id, new SignatureArea { PageNumber = 1, Kind = SignatureAreaKind.Done, X = 0.62, Y = 0.64, Width = 0.08, Height = DefaultAreaHeight });
        await RefreshAsync(document.Id);
        ScheduleEditorSync();
        MessageLabel.Text = CustomerUiText.Get("Test workflow created with name, signature, date, and check boxes.", _language.ToString());
        await DisplayAlert(CustomerUiText.Get("Test workflow", _language.ToString()), MessageLabel.Text, "OK");
    }

    private static void WriteDemoPdf(string path)
    {
        string content = "BT\n/F1 22 Tf\n72 720 Td\n(DocGarriLin Workflow Test) Tj\n/F1 12 Tf\n0 -42 Td\n(Import, placement, tablet signing, and saving.) Tj\n1 0 0 1 73.44 299.12 Tm\n(Name:) Tj\n1 0 0 1 379.44 299.12 Tm\n(Done:) Tj\n1 0 0 1 73.44 227.84 Tm\n(Signature:) Tj\n1 0 0 1 379.44 227.84 Tm\n(Date:) Tj\nET\n";
        string[] objects =
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            $"<< /Length {Encoding.ASCII.GetByteCount(content)} >>\nstream\n{content}endstream"
        };
        StringBuilder pdf = new();
        List<int> offsets = new() { 0 };
        pdf.Append("%PDF-1.4\n");
        for (int i = 0; i < objects.Length; i++)
        {
            offsets.Add(Encoding.ASCII.GetByteCount(pdf.ToString()));
            pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
        }
        int xref = Encoding.ASCII.GetByteCount(pdf.ToString());
        pdf.Append("xref\n0 ").Append(objects.Length + 1).Append('\n');
        pdf.Append("0000000000 65535 f \n");
        foreach (int offset in offsets.Skip(1))
        {
            pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
        }
        pdf.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\n");
        pdf.Append("startxref\n").Append(xref).Append("\n%%EOF\n");
        File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
    }

    private async Task ToggleKioskModeAsync()
    {
        _appSettings.KioskModeEnabled = !_appSettings.KioskModeEnabled;
        ApplyKioskMode();
        string state = _appSettings.KioskModeEnabled ? "enabled" : "disabled";
        MessageLabel.Text = "Tablet kiosk mode " + state + ".";
        await DisplayAlert("Kiosk mode", "Kiosk mode is " + state + ". The app keeps the screen awake during signing.", "OK");
    }

    private async Task SetAppearanceModeAsync(bool lightMode)
    {
        _appSettings.AppearanceMode = lightMode ? "Light" : "Dark";
        ApplyVisualTheme();
        ConfigureSectorPanel();
        DrawSelectedDocument();
        await Task.CompletedTask;
    }

    private void ApplyVisualTheme()
    {
        VisualThemePalette palette = VisualThemePalette.Current(_appSettings.LightModeEnabled);
        Application.Current!.UserAppTheme = _appSettings.LightModeEnabled ? AppTheme.Light : AppTheme.Dark;

        BackgroundColor = palette.Page;
        AppRoot.BackgroundColor = palette.Page;
        MainContentGrid.BackgroundColor = palette.Page;
        TopCommandBar.BackgroundColor = palette.Page;
        TopCommandBar.Stroke = palette.Page;
        NavigationRail.BackgroundColor = palette.Nav;
        NavigationRail.Stroke = palette.NavBorder;
        DocumentsPanel.BackgroundColor = palette.SoftPanel;
        DocumentsPanel.Stroke = palette.Border;
        SectorsPanel.BackgroundColor = palette.Panel;
        SectorsPanel.Stroke = palette.Border;
        PreviewPanel.BackgroundColor = palette.PreviewPanel;
        PreviewPanel.Stroke = palette.PreviewBorder;
        PreviewSurface.BackgroundColor = palette.PreviewCanvas;
        RecurringSetupPanel.BackgroundColor = palette.Panel;
        RecurringSetupPanel.Stroke = palette.Border;
        MobileDocumentToolbar.BackgroundColor = palette.Panel;
        MobileDocumentToolbar.Stroke = palette.Border;
        UpdateToastOverlay.BackgroundColor = Color.FromArgb("#F8FAFC");
        ApplyVisualThemeToElement(AppRoot, palette);
        SetActiveNavSection(_activeNavSection);
        UpdateDocumentFilterButtons(null);
        UpdateSignatureInkColorControls();
        RefreshRightInspector();
        UpdateNetworkStatus();
        UpdateCloudStatus();
        UpdateMobileSyncStatus(null);
        RefreshDesktopInterface();
        RefreshTabletInterface();
    }

    private void ApplyVisualThemeToElement(Element element, VisualThemePalette palette)
    {
        if (element is Border border)
        {
            border.BackgroundColor = MapThemeColor(border.BackgroundColor, palette);
            border.Stroke = MapThemeColor(BrushColor(border.Stroke), palette);
            if (border.Content is Element content)
                ApplyVisualThemeToElement(content, palette);
        }
        else if (element is Button button)
        {
            button.BackgroundColor = MapThemeColor(button.BackgroundColor, palette);
            button.BorderColor = MapThemeColor(button.BorderColor, palette);
            button.TextColor = MapTextColor(button.TextColor, palette);
        }
        else if (element is Label label)
        {
            label.TextColor = MapTextColor(label.TextColor, palette);
        }
        else if (element is Entry entry)
        {
            entry.BackgroundColor = MapThemeColor(entry.BackgroundColor, palette);
            entry.TextColor = MapTextColor(entry.TextColor, palette);
            entry.PlaceholderColor = palette.Placeholder;
        }
        else if (element is Picker picker)
        {
            picker.BackgroundColor = MapThemeColor(picker.BackgroundColor, palette);
            picker.TextColor = MapTextColor(picker.TextColor, palette);
        }
        else if (element is BoxView boxView)
        {
            boxView.BackgroundColor = MapThemeColor(boxView.BackgroundColor, palette);
        }

        switch (element)
        {
            case Layout layout:
                foreach (Element child in layout.Children.OfType<Element>())
                    ApplyVisualThemeToElement(child, palette);
                break;
            case ScrollView scrollView when scrollView.Content is not null:
                ApplyVisualThemeToElement(scrollView.Content, palette);
                break;
            case ContentView contentView when contentView.Content is not null:
                ApplyVisualThemeToElement(contentView.Content, palette);
                break;
            case ContentPage page when page.Content is not null:
                ApplyVisualThemeToElement(page.Content, palette);
                break;
        }
    }

    private static Color? MapThemeColor(Color? color, VisualThemePalette palette)
    {
        if (color is null)
            return Colors.Transparent;
        string hex = color.ToArgbHex(false).ToUpperInvariant();
        return hex switch
        {
            "#FFFFFFFF" or "#FFF8FAFC" or "#FFF7F9FC" => palette.Panel,
            "#FFF3F6FA" or "#FFEEF3F8" or "#FFEEF2F6" or "#FFE8EDF4" or "#FFE9EEF5" => palette.Page,
            "#FFD7E0EA" or "#FFD0D7E2" or "#FFCCD7E5" or "#FFC9D3E1" or "#FFDDE5EF" or "#FFC7D0DD" or "#FFD8E0EA" => palette.Border,
            "#FFEFF8FF" => palette.SoftPanel,
            "#FFB9E6FE" => palette.Border,
            "#FF252B33" or "#FF202832" => palette.PreviewPanel,
            "#FF1A2029" or "#FF1F252D" or "#FF151C25" => palette.PreviewInner,
            "#FF2E3540" or "#FF28313C" => palette.PreviewCanvas,
            "#FF374151" or "#FF3E4A59" or "#FF344151" or "#FF48515D" => palette.PreviewBorder,
            "#FF08233D" or "#FF0B1F34" => palette.Nav,
            "#FF0D2F50" or "#FF102B46" or "#FF103A61" or "#FF173D5F" => palette.NavSoft,
            "#FF315C7C" or "#FF2B5877" => palette.NavBorder,
            _ => color
        };
    }

    private static Color? BrushColor(Brush? brush)
    {
        return brush is SolidColorBrush solid ? solid.Color : null;
    }

    private static Color MapTextColor(Color? color, VisualThemePalette palette)
    {
        string hex = color?.ToArgbHex(false).ToUpperInvariant() ?? "";
        return hex switch
        {
            "#FF0B1220" or "#FF101828" or "#FF182230" or "#FF344054" => palette.Text,
            "#FF5F6B7A" or "#FF667085" or "#FF475467" or "#FFAFC5D8" or "#FFDDEAF7" or "#FFD7E6F4" => palette.Muted,
            "#FFFFFFFF" => palette.NavText,
            _ => color!
        };
    }

    private void ApplyAppearanceButtonState(Button button, bool selected)
    {
        VisualThemePalette palette = VisualThemePalette.Current(_appSettings.LightModeEnabled);
        button.BackgroundColor = selected ? Color.FromArgb("#136F38") : palette.Panel;
        button.BorderColor = selected ? Color.FromArgb("#136F38") : palette.Border;
        button.TextColor = selected ? Colors.White : palette.Text;
    }

    private async Task OpenCloudCleanupAsync()
    {
        int retentionDays = _appSettings.CloudRetentionDays;
        int eligibleCount = _data.Documents.Count(document => document.SignedAt.HasValue && document.SignedAt.Value < DateTimeOffset.Now.AddDays(-retentionDays));
        await ShowCustomerInfoScreenAsync(CloudCleanupScreen(
            _appSettings.CloudProvider,
            _cloudSync.IsConfigured ? _cloudSync.Endpoint : null,
            retentionDays,
            eligibleCount,
            async () =>
            {
                if (int.TryParse(await DisplayPromptAsync(CloudRetentionPrompt(retentionDays)), out int value))
                {
                    _appSettings.CloudRetentionDays = value;
                    MessageLabel.Text = CloudRetentionSavedMessageText(_appSettings.CloudRetentionDays);
                }
                await Navigation.PopModalAsync();
                await OpenCloudCleanupAsync();
            },
            async () =>
            {
                if (WorkingCloudSyncEnabled && _cloudSync.IsConfigured)
                {
                    MarkCloudSyncStarted(null);
                    await _cloudSync.UploadManifestAsync();
                    MarkCloudSyncSuccess(true);
                }
                await Navigation.PopModalAsync();
                await OpenCloudCleanupAsync();
            }));
    }

    private async Task OpenCustomerModeAsync()
    {
        InfoListItem[] items =
        {
            new("Current mode", _appSettings.Role),
            new("Admin PIN", _appSettings.HasAdminPin ? "Protected" : "Not set"),
            new("Signer mode", "Setup actions remain behind the admin PIN."),
            new("Admin mode", "Configure departments, cloud, output folders, and updates.")
        };
        await Navigation.PushModalAsync(new InfoListPage(
            "Admin / signer mode",
            "Separate signing from protected setup work.",
            items,
            null,
            [
                new InfoListAction("Set signer mode", async () =>
                {
                    await CancelGuidedPairingAsync();
                    _appSettings.Role = "Signer";
                    MessageLabel.Text = "Signer mode enabled.";
                    await Navigation.PopModalAsync();
                    await OpenCustomerModeAsync();
                }, true),
                new InfoListAction("Set admin mode", async () =>
                {
                    if (await EnsureAdminAccessAsync())
                    {
                        await CancelGuidedPairingAsync();
                        _appSettings.Role = "Admin";
                        MessageLabel.Text = "Admin mode enabled.";
                    }
                    await Navigation.PopModalAsync();
                    await OpenCustomerModeAsync();
                }, false)
            ],
            "Close"));
    }

    private async Task ChooseCloudPresetAsync()
    {
        await Navigation.PushModalAsync(new CloudPresetPage(
            _appSettings.CloudProvider,
            async preset =>
            {
                _appSettings.CloudProvider = preset;
                await Navigation.PopModalAsync();
                if (preset == "Google Drive")
                    await ConfigureGoogleDriveSyncAsync();
                else if (preset == "Dropbox")
                    await ConfigureDropboxSyncAsync();
                else
                    MessageLabel.Text = "Cloud preset selected: " + preset;
            },
            async () => await Navigation.PopModalAsync()));
    }

    private async Task CreateBackupAsync()
    {
        string? password = await PromptBackupPasswordAsync(forBackup: true);
        if (password is null)
            return;
        if (password.Length < 12)
            throw new ArgumentException("Use a backup password of at least 12 characters.");
        string archive = await CreateIdleWorkspaceBackupAsync(password);
        MessageLabel.Text = "Backup created: " + archive;
        if (_backup.MissingFiles.Count > 0)
            MessageLabel.Text += $" | {_backup.MissingFiles.Count} documents were not downloaded on this device.";
        await DisplayAlert("Backup", MessageLabel.Text, "OK");
    }

    private async Task RestoreBackupAsync()
    {
        FileResult? file = await FilePicker.Default.PickAsync(new PickOptions
        {
            PickerTitle = "Choose DocGarriLin backup",
            FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
            {
                { DevicePlatform.WinUI, new[] { ".zip" } },
                { DevicePlatform.Android, new[] { "application/zip", "application/octet-stream" } }
            })
        });

        if (file is null)
            return;

        bool accepted = await DisplayAlert(
            "Restore backup",
            "DocGarriLin creates a safety backup, then restores documents, unfinished signatures, settings and audit history. Your current output-folder choice is retained.",
            "Restore",
            Texts.Cancel);
        if (!accepted)
            return;

        string? password = null;
        try
        {
            if (BackupService.RequiresPassword(file.FullPath))
            {
                password = await PromptBackupPasswordAsync(forBackup: false);
                if (password is null)
                    return;
            }
        }
        catch (InvalidDataException)
        {
        }

        await RestoreWorkspaceBackupAsync(file.FullPath, password);
        MessageLabel.Text = "Backup restored.";
    }

    private async Task ToggleSignedAuditPageAsync()
    {
        bool enabled = !_data.AppendSignedAuditPage;
        await _workflow.SetAppendSignedAuditPageAsync(enabled);
        await RefreshAsync(_selectedDocument?.Id);
        MessageLabel.Text = enabled ? "Signed audit appendix enabled." : "Signed audit appendix disabled.";
    }

    private async Task OpenUpdateHistoryAsync()
    {
        InfoListItem[] items =
        {
            new(AppVersionDisplay.DetailLabel, SafeText("Running on this device.", "Auf diesem Gerät aktiv.", "Ezen az eszközön fut.")),
            new(CustomerUiText.Get("Update source", _language.ToString()), UpdateSourceCaption(_appSettings.ReleaseChannel))
        };
        await Navigation.PushModalAsync(new InfoListPage(
            UpdateHistoryTitleText(),
            UpdateHistorySubtitleText(),
            items,
            null,
            [
                new InfoListAction(CustomerUiText.Get("Check updates", _language.ToString()), async () =>
                {
                    await Navigation.PopModalAsync();
                    await SettingsPage.CheckForUpdatesFromSettingsAsync(Navigation, () => CheckForUpdatesAsync(automatic: true));
                }, true)
            ],
            CustomerUiText.Get("Close", _language.ToString())));
    }

    private string UpdateHistoryTitleText() => _language switch
    {
        AppLanguage.German => "Update-Historie",
        AppLanguage.Hungarian => "Frissítési elozmények",
        _ => "Update history"
    };

    private string UpdateHistorySubtitleText() => _language switch
    {
        AppLanguage.German => "Aktive Version und Update-Quelle.",
        AppLanguage.Hungarian => "Aktív verzió és frissítési forrás.",
        _ => "Running version and update source."
    };

    private async Task ExportCustomerConfigAsync()
    {
        string path = await _customerConfig.ExportAsync();
        MessageLabel.Text = "Configuration exported: " + path;
        await DisplayAlert("Configuration", MessageLabel.Text, "OK");
    }

    private async Task ImportCustomerConfigAsync()
    {
        await CancelGuidedPairingAsync();
        FileResult? file = await FilePicker.Default.PickAsync(new PickOptions
        {
            PickerTitle = "Choose DocGarriLin configuration",
            FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
            {
                { DevicePlatform.WinUI, new[] { ".json" } },
                { DevicePlatform.Android, new[] { "application/json", "text/json", "text/plain" } }
            })
        });
        if (file is null)
            return;
        await _customerConfig.ImportAsync(file.FullPath);
        ConfigureSectorPanel();
        await RefreshAsync(_selectedDocument?.Id);
        MessageLabel.Text = "Configuration imported.";
    }

    private async Task ConfigureAdminPinAsync()
    {
        string? pin = await DisplayPromptAsync(AdminPinSetupPrompt());
        if (pin is null)
            return;
        _appSettings.SetAdminPin(pin);
        CustomerChoices roleChoices = AdminRoleChoices();
        string? selectedChoice = await DisplayActionSheet(roleChoices);
        string? role = roleChoices.Resolve(selectedChoice);
        if (role is not null)
        {
            await CancelGuidedPairingAsync();
            _appSettings.Role = role;
        }
        MessageLabel.Text = AdminPinSavedMessageText(_appSettings.Role);
    }

    private async Task<bool> VerifyAdminPinAsync()
    {
        if (!_appSettings.HasAdminPin)
            return true;
        string? pin = await DisplayPromptAsync(
            AdminPinTitleText(),
            AdminPinPromptText(),
            "OK",
            Texts.Cancel,
            "PIN");
        return pin is not null && _appSettings.VerifyAdminPin(pin);
    }

    private void QueueAutomaticBackupIfEnabled() => _automaticBackupPending = _appSettings.AutomaticBackupEnabled;

    private async Task TryCreateQueuedAutomaticBackupAsync()
    {
        if (!_automaticBackupPending || _automaticBackupRunning || _signingInProgress || _restoringBackup || DateTimeOffset.UtcNow < _nextAutomaticBackupAttempt)
            return;
        _automaticBackupRunning = true;
        try
        {
            await CreateIdleWorkspaceBackupAsync(null);
            _automaticBackupPending = false;
            _nextAutomaticBackupAttempt = default;
        }
        catch
        {
            _nextAutomaticBackupAttempt = DateTimeOffset.UtcNow.AddMinutes(1);
        }
        finally
        {
            _automaticBackupRunning = false;
        }
    }
}
