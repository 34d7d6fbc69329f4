using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Microsoft.Maui.Controls.PlatformConfiguration.WindowsSpecific;
using Label = Microsoft.Maui.Controls.Label;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
#if WINDOWS && !ANDROID && !IOS && !MACCATALYST
using Microsoft.UI.Xaml.Data;
#endif
using LANBEVIA.App.Services;
using QRCoder;
using LANBEVIA.Core.Models;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Windows.Input;
using System.Xml.Linq;
using System.Runtime.InteropServices;

namespace LANBEVIA.App;

public partial class MainPage
{
    private void RefreshRightInspector()
    {
        if (RightInspectorTabs is null)
        {
            return;
        }

        using var __ = BeginCloudUiStatusPass();
        var isDesktop = DeviceInfo.Platform == DevicePlatform.WinUI;
        RightInspectorTabs.IsVisible = isDesktop && _interfaceLeft is null;
        if (!isDesktop)
        {
            SectorEntriesScroll.IsVisible = DeviceInfo.Platform != DevicePlatform.Android;
            MobileDepartmentsView.IsVisible = DeviceInfo.Platform == DevicePlatform.Android;
            RightInspectorScroll.IsVisible = false;
            return;
        }

        var showDepartments = _interfaceLeft is not null || _rightInspectorMode == RightInspectorMode.Departments;
        SectorEntriesScroll.IsVisible = showDepartments;
        RightInspectorScroll.IsVisible = _interfaceLeft is not null
            ? _interfaceTab == 1
            : !showDepartments;
        SetFilterButtonState(RightDepartmentsTabButton, showDepartments);
        SetFilterButtonState(RightDocumentTabButton, _rightInspectorMode == RightInspectorMode.Document);
        SetFilterButtonState(RightSyncTabButton, _rightInspectorMode == RightInspectorMode.Sync);

        var document = _selectedDocument;
        InspectorDocumentLabel.Text = document is null
            ? InspectorNoDocumentText()
            : $"{document.OriginalFileName}\n{DepartmentName(document.Sector)}";
        InspectorDocumentStatusLabel.Text = document is null
            ? InspectorSelectDocumentText()
            : $"{StatusLabel(document.Status)} | {InspectorFieldsText()}: {document.Areas.Count} | {InspectorPagesText()}: {_currentPreviewPageCount?.ToString() ?? "-"}" +
              (document.Status is DocumentStatus.Signed or DocumentStatus.Archived ? string.Empty
                  : "\n" + TabletReadinessDisplayText(DocumentReadinessAnalyzer.Analyze(document, _data, CreateReadinessOptions(true))));
        InspectorRecurringLabel.Text = InspectorRecurrenceText(document);
        if (document?.RecurrenceEnabled == true)
        {
            InspectorRecurringLabel.Text += "\n" + CalendarDocumentPresentation.Planned(document, _language.ToString(), true);
            InspectorRecurringLabel.Text += "\n" + CalendarDocumentPresentation.Signed(document, _language.ToString());
        }
        InspectorOutputLabel.Text = _paths.GetSignedRootFolder(_data.SignedRootFolder);
        var syncAttention = _data.SyncQueue.Count(item => item.State != SyncState.Synced);
        var syncFailed = _data.SyncQueue.Count(item => item.State == SyncState.Failed);
        InspectorSyncLabel.Text = $"{LanStatusText()}\n{InspectorQueueText()}: {syncAttention} {InspectorPendingText()} | {syncFailed} {InspectorFailedText()}\n{LastSyncLabelText()}: {LastMobileSyncDisplayText(_language.ToString())}";
        RefreshEditorInspector(document);
        RefreshDesktopInterface();
    }

    private string TabletReadinessDisplayText(DocumentReadinessResult readiness)
    {
        if (!readiness.ReadyForTablet)
        {
            return SafeText($"Needs attention | {readiness.BlockingIssues.Count} issue(s)", $"Prüfung erforderlich | {readiness.BlockingIssues.Count} Problem(e)", $"Ellenőrzés szükséges | {readiness.BlockingIssues.Count} probléma");
        }

        return SafeText($"Ready for tablet | {readiness.CompletedRequiredFieldCount}/{readiness.RequiredFieldCount} complete", $"Bereit für Tablet | {readiness.CompletedRequiredFieldCount}/{readiness.RequiredFieldCount} vollständig", $"Kész a tabletre | {readiness.CompletedRequiredFieldCount}/{readiness.RequiredFieldCount} kész");
    }

    private void RefreshEditorInspector(LANBEVIADocument? document)
    {
        var hasStampedOutput = document is not null && File.Exists(document.SignedCopyPath);
        EditorPreviewStampedButton.IsEnabled = hasStampedOutput;
        QuickOutputPreviewButton.IsEnabled = hasStampedOutput;
        if (EditorFieldsStack is null)
        {
            return;
        }

        if (document?.Id != _editorUndoDocumentId)
        {
            _editorUndoDocumentId = document?.Id;
            _editorUndoStack.Clear();
            _editorRedoStack.Clear();
        }

        EditorUndoButton.IsEnabled = _editorUndoStack.Count > 0;
        EditorRedoButton.IsEnabled = _editorRedoStack.Count > 0;

        var selectedAreas = SelectedAreas();
        var selectedArea = selectedAreas.FirstOrDefault() ?? SelectedArea();
        var hasSelectedArea = selectedAreas.Count > 0 || selectedArea is not null;
        var selectedLocked = selectedAreas.Count > 0 && selectedAreas.All(area => area.IsLocked);
        var hasUnlocked = selectedAreas.Any(area => !area.IsLocked);
        EditorDeleteSelectedButton.IsEnabled = hasSelectedArea;
        EditorNudgeUpButton.IsEnabled = hasSelectedArea;
        EditorNudgeDownButton.IsEnabled = hasSelectedArea;
        EditorNudgeLeftButton.IsEnabled = hasSelectedArea;
        EditorNudgeRightButton.IsEnabled = hasSelectedArea;
        EditorAlignLeftButton.IsEnabled = hasSelectedArea;
        EditorAlignRightButton.IsEnabled = hasSelectedArea;
        EditorAlignTopButton.IsEnabled = hasSelectedArea;
        EditorAlignBottomButton.IsEnabled = hasSelectedArea;
        EditorSizeSmallerButton.IsEnabled = hasSelectedArea;
        EditorSizeBiggerButton.IsEnabled = hasSelectedArea;
        EditorCopyButton.IsEnabled = hasSelectedArea;
        EditorPasteButton.IsEnabled = _editorClipboardAreas.Count > 0 && document is not null;
        EditorLockButton.IsEnabled = hasSelectedArea;
        EditorLockButton.Text = selectedLocked && !hasUnlocked ? EditorUnlockText() : EditorLockText();
        SetFilterButtonState(EditorMultiSelectButton, _editorMultiSelectMode);
        SetFilterButtonState(EditorGuidesButton, _editorGuidesEnabled);
        SelectedAreaInspectorLabel.Text = selectedArea is null
            ? EditorNoFieldSelectedText()
            : EditorSelectedFieldText(selectedArea, selectedAreas.Count);
        RefreshFieldMeasurements(selectedArea);

        var model = EditorInspectorRows.Create(
            document,
            _currentPreviewPageCount,
            Texts.PageLabel,
            InspectorSelectDocumentText(),
            NoAreaPagesText(),
            EditorFieldListItemText);

        if (!model.Matches(_editorInspectorRows))
        {
            EditorPagesStack.Children.Clear();
            EditorFieldsStack.Children.Clear();
            _editorFieldButtons.Clear();

            if (model.Pages.Count == 0)
            {
                EditorPagesStack.Children.Add(CreateEditorInfoLabel(model.EmptyPagesText));
            }

            foreach (var page in model.Pages)
            {
                var pageButton = CreateEditorSmallButton(page.Text);
                pageButton.Clicked += async (_, _) => await JumpToPreviewPageAsync(page.PageNumber);
                EditorPagesStack.Children.Add(pageButton);
            }

            if (model.Fields.Count == 0)
            {
                EditorFieldsStack.Children.Add(CreateEditorInfoLabel(model.EmptyFieldsText));
            }

            foreach (var field in model.Fields)
            {
                var fieldButton = CreateEditorSmallButton(field.Text);
                fieldButton.Clicked += async (_, _) =>
                {
                    SelectSignatureArea(field.FieldId);
                    await JumpToPreviewPageAsync(field.PageNumber);
                };
                _editorFieldButtons.Add(field.FieldId, fieldButton);
                EditorFieldsStack.Children.Add(fieldButton);
            }

            _editorInspectorRows = model;
        }

        foreach (var (fieldId, fieldButton) in _editorFieldButtons)
        {
            var isSelected = IsAreaSelected(fieldId);
            fieldButton.BackgroundColor = isSelected ? Color.FromArgb("#DFF1FF") : Color.FromArgb("#FFFFFF");
            fieldButton.BorderColor = isSelected ? Color.FromArgb("#0F5E8C") : Color.FromArgb("#D7E0EA");
        }
    }

    private Label CreateEditorInfoLabel(string text)
    {
        return new Label { Text = text, FontSize = 12, TextColor = Color.FromArgb("#667085"), LineBreakMode = LineBreakMode.WordWrap };
    }

    private Button CreateEditorSmallButton(string text)
    {
        return new Button
        {
            Text = text,
            FontSize = 12,
            Padding = new Thickness(8, 5),
            MinimumHeightRequest = 32,
            CornerRadius = 6,
            BackgroundColor = Colors.White,
            TextColor = Color.FromArgb("#182230"),
            BorderColor = Color.FromArgb("#D7E0EA"),
            BorderWidth = 1
        };
    }

    private SignatureArea? SelectedArea()
    {
        var document = _selectedDocument;
        return document?.Areas.FirstOrDefault(area => area.Id == _selectedAreaId);
    }

    private IReadOnlyList<SignatureArea> SelectedAreas()
    {
        if (_selectedDocument is null)
        {
            return Array.Empty<SignatureArea>();
        }

        var selectedIds = _selectedAreaIds.Count == 0
            ? (_selectedAreaId is Guid id ? new[] { id } : Array.Empty<Guid>())
            : _selectedAreaIds.ToArray();
        return _selectedDocument.Areas.Where(area => selectedIds.Contains(area.Id)).ToArray();
    }

    private bool IsAreaSelected(Guid areaId)
    {
        return _selectedAreaIds.Contains(areaId) || _selectedAreaId == areaId;
    }

    private async Task JumpToPreviewPageAsync(int pageNumber)
    {
        PageEntry.Text = Math.Max(1, pageNumber).ToString();
        if (_previewScrollView is not null && _pageLayers.TryGetValue(pageNumber, out var layer))
        {
            await _previewScrollView.ScrollToAsync(layer, ScrollToPosition.Start, true);
        }
        UpdateAreaPageSummary();
    }

    private async Task AdjustSelectedAreasAsync(Func<SignatureArea, SignatureArea> transform)
    {
        if (!EnsureDocumentSelected())
        {
            return;
        }

        var areas = SelectedAreas().Where(area => !area.IsLocked).ToArray();
        if (areas.Length == 0)
        {
            MessageLabel.Text = EditorNoUnlockedFieldsText();
            return;
        }

        try
        {
            PushEditorUndoSnapshot();
            await SaveFieldsAsync(_selectedDocument!.Id, areas.Select(transform).ToArray());
            _selectedAreaId = areas.Last().Id;
            MessageLabel.Text = Texts.AreaUpdatedMessage;
            RedrawSignatureAreas();
            UpdateAreaPageSummary();
            ScheduleEditorSync();
        }
        catch
        {
            PopEditorUndoSnapshot();
            throw;
        }
    }

    private void CopySelectedAreas()
    {
        var selectedAreas = SelectedAreas();
        if (selectedAreas.Count == 0)
        {
            return;
        }

        _editorClipboardAreas = CloneAreas(selectedAreas);
        MessageLabel.Text = EditorCopiedMessageText(selectedAreas.Count);
        RefreshRightInspector();
    }

    private async Task PasteCopiedAreasAsync()
    {
        if (!EnsureDocumentSelected() || _editorClipboardAreas.Count == 0)
        {
            return;
        }

        PushEditorUndoSnapshot();
        _selectedAreaIds.Clear();
        var pastedAreas = new List<SignatureArea>();
        foreach (var source in _editorClipboardAreas)
        {
            var copy = source with
            {
                Id = Guid.NewGuid(),
                X = ClampAreaPosition(source.X + 0.03, source.Width),
                Y = ClampAreaPosition(source.Y + 0.03, source.Height),
                IsLocked = false
            };
            pastedAreas.Add(copy);
            _selectedAreaId = copy.Id;
            _selectedAreaIds.Add(copy.Id);
        }

        await SaveFieldsAsync(_selectedDocument!.Id, pastedAreas);
        MessageLabel.Text = EditorPastedMessageText(_editorClipboardAreas.Count);
        RedrawSignatureAreas();
        UpdateAreaPageSummary();
        ScheduleEditorSync();
    }

    private async Task ToggleSelectedAreaLocksAsync()
    {
        if (!EnsureDocumentSelected())
        {
            return;
        }

        var areas = SelectedAreas();
        if (areas.Count == 0)
        {
            return;
        }

        var lockFields = areas.Any(area => !area.IsLocked);
        PushEditorUndoSnapshot();
        await SaveFieldsAsync(_selectedDocument!.Id, areas.Select(area => area with { IsLocked = lockFields }).ToArray());
        MessageLabel.Text = lockFields ? EditorLockedMessageText(areas.Count) : EditorUnlockedMessageText(areas.Count);
        RedrawSignatureAreas();
        UpdateAreaPageSummary();
        ScheduleEditorSync();
    }

    private async Task DuplicateSelectedAreasToNextPageAsync()
    {
        if (!EnsureDocumentSelected())
        {
            return;
        }

        var areas = SelectedAreas().Where(area => !area.IsLocked).ToArray();
        if (areas.Length == 0)
        {
            MessageLabel.Text = EditorNoUnlockedFieldsText();
            return;
        }

        if (_currentPreviewPageCount is not { } pageCount
            || pageCount <= 0
            || areas.Any(area => area.PageNumber >= _currentPreviewPageCount.Value))
        {
            MessageLabel.Text = SafeText("Every selected field needs an existing next page.", "Für jedes ausgewählte Feld muss eine nächste Seite vorhanden sein.", "Minden kijelölt mezőhöz szükséges egy meglévő következő oldal.");
            return;
        }

        PushEditorUndoSnapshot();
        _selectedAreaIds.Clear();
        var duplicated = new List<SignatureArea>();
        foreach (var source in areas)
        {
            var copy = source with { Id = Guid.NewGuid(), PageNumber = source.PageNumber + 1, IsLocked = false };
            duplicated.Add(copy);
            _selectedAreaId = copy.Id;
            _selectedAreaIds.Add(copy.Id);
        }

        await SaveFieldsAsync(_selectedDocument!.Id, duplicated);
        MessageLabel.Text = $"Duplicated {areas.Length} field(s) to the next page.";
        RedrawSignatureAreas();
        UpdateAreaPageSummary();
        ScheduleEditorSync();
    }

    private async Task ToggleAllAreaLocksAsync()
    {
        if (!EnsureDocumentSelected() || _selectedDocument!.Areas.Count == 0)
        {
            return;
        }

        var lockFields = _selectedDocument.Areas.Any(area => !area.IsLocked);
        PushEditorUndoSnapshot();
        await SaveFieldsAsync(_selectedDocument.Id, _selectedDocument.Areas.Select(area => area with { IsLocked = lockFields }).ToArray());
        MessageLabel.Text = lockFields ? "All fields locked." : "All fields unlocked.";
        RedrawSignatureAreas();
        UpdateAreaPageSummary();
        ScheduleEditorSync();
    }

    private async Task PreviewStampedOutputAsync()
    {
        await WaitForFieldSavesAsync();
        var document = _selectedDocument;
        if (document is null || !File.Exists(document.SignedCopyPath))
        {
            return;
        }

        await ShowSignedDocumentPreviewAsync(document);
    }

    private async Task DeleteSelectedAreasAsync()
    {
        await WaitForFieldSavesAsync();
        await PrepareFieldDeletionAsync();
        if (!EnsureDocumentSelected())
        {
            return;
        }

        var selectedAreas = SelectedAreas().Where(area => !area.IsLocked).ToArray();
        if (selectedAreas.Length == 0)
        {
            MessageLabel.Text = EditorNoUnlockedFieldsText();
            return;
        }

        try
        {
            SuppressPreviewTapBriefly();
            PushEditorUndoSnapshot();
            foreach (var area in selectedAreas)
            {
                _selectedDocument = await _workflow.DeleteAreaAsync(_selectedDocument!.Id, area.Id);
                _selectedAreaIds.Remove(area.Id);
            }

            _selectedAreaId = null;
            MessageLabel.Text = Texts.AreaDeletedMessage;
            RedrawSignatureAreas();
            UpdateAreaPageSummary();
            ScheduleEditorSync();
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(ex);
        }
    }

    private async Task UndoEditorChangeAsync()
    {
        if (!EnsureDocumentSelected() || _editorUndoStack.Count == 0)
        {
            return;
        }

        _editorRedoStack.Push(CloneAreas(_selectedDocument!.Areas));
        var snapshot = _editorUndoStack.Pop();
        await RestoreAreaSnapshotAsync(snapshot);
        MessageLabel.Text = EditorUndoMessageText();
    }

    private async Task RedoEditorChangeAsync()
    {
        if (!EnsureDocumentSelected() || _editorRedoStack.Count == 0)
        {
            return;
        }

        _editorUndoStack.Push(CloneAreas(_selectedDocument!.Areas));
        var snapshot = _editorRedoStack.Pop();
        await RestoreAreaSnapshotAsync(snapshot);
        MessageLabel.Text = EditorRedoMessageText();
    }

}
