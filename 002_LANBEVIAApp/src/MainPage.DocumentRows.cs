using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
#if WINDOWS
using Microsoft.UI.Text;
#endif
using LANBEVIA.App.Services;
using LANBEVIA.Core;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Windows.Input;
using ZXing.Net.Maui;

namespace LANBEVIA.App;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Rebuilds the visible list from the current sector, search and queue filters, then restores
    /// the selection and preview state. A null id selects the first non-hidden row, or the first
    /// row if every row is hidden.
    /// </summary>
    private void RefreshDocumentRows(Guid? selectedDocumentId)
    {
        IReadOnlyList<LANBEVIADocument> sectorScope = string.IsNullOrWhiteSpace(_selectedSectorFilter)
            ? _data.Documents
            : _data.Documents.Where(document => string.Equals(document.Sector, _selectedSectorFilter, StringComparison.OrdinalIgnoreCase)).ToArray();
        // On Android only documents available on the tablet today are listed. The filter button
        // counts use the sector scope alone, so on Android a count can be higher than the rows
        // shown under that filter.
        IReadOnlyList<LANBEVIADocument> candidates = DeviceInfo.Platform == DevicePlatform.Android
            ? sectorScope.Where(IsDocumentAvailableOnTabletToday).ToArray()
            : sectorScope;
        if (!string.IsNullOrWhiteSpace(_documentSearchText))
        {
            candidates = candidates.Where(document => DocumentMatchesSearch(document, _documentSearchText)).ToArray();
        }
        DocumentReadinessOptions readinessOptions = CreateReadinessOptions(true);
        // A single snapshot serves the filter, the sort and every row so that all three agree on
        // each document's readiness.
        DocumentReadinessSnapshot readinessSnapshot = new(_data, readinessOptions);
        // Signed and Hidden both include tablet-disabled documents, so one document can be counted
        // under both filters.
        IReadOnlyList<LANBEVIADocument> filteredDocuments = _documentQueueFilter switch
        {
            DocumentQueueFilter.Ready => candidates.Where(document => readinessSnapshot.Get(document).ReadyForTablet).ToArray(),
            DocumentQueueFilter.Signed => candidates.Where(document => document.TabletDisabled || document.Status is DocumentStatus.Signed or DocumentStatus.Synced).ToArray(),
            DocumentQueueFilter.Hidden => candidates.Where(document => document.TabletDisabled || document.Status is DocumentStatus.Hidden or DocumentStatus.Archived).ToArray(),
            DocumentQueueFilter.Attention => candidates.Where(document => DocumentReadinessAnalyzer.NeedsSetup(document, readinessSnapshot.Get(document))).ToArray(),
            _ => candidates
        };
        // Urgent items come first by priority, then by Order, and within the same Order the newest
        // AddedAt comes first.
        DocumentListItem[] refreshedItems = filteredDocuments
            .OrderBy(document => DocumentQueuePriority(document, readinessSnapshot))
            .ThenBy(document => document.WorkflowOrder)
            .ThenByDescending(document => document.CreatedAt)
            .Select(document => new DocumentListItem(document, StatusLabel(document.Status), SyncStatusLabel(document), readinessSnapshot.Get(document))
            {
                InterfaceLanguage = _language.ToString()
            }).ToArray();
        ApplyDocumentRows(refreshedItems);
        // Batch state is narrowed to the ids still visible, so a selection cannot keep a document
        // that the filters have hidden.
        DocumentBatch.ReconcileVisible(refreshedItems.Select(item => item.Document.Id));
        // When the previous id is no longer visible, the selection falls back to the first row
        // only while a presentation restore is pending. Otherwise it is cleared.
        DocumentListItem? selectedItem = selectedDocumentId is null
            ? Documents.FirstOrDefault(item => item.Document.Status != DocumentStatus.Hidden)
                ?? Documents.FirstOrDefault()
            : Documents.FirstOrDefault(item => item.Document.Id == selectedDocumentId.Value)
                ?? (_presentationRestorePending ? Documents.FirstOrDefault() : null);
        // The selection is looked up again in _data.Documents so that _selectedDocument refers to
        // the stored instance and not to a copy held by the row.
        _selectedDocument = selectedItem is null ? null : _data.Documents.FirstOrDefault(document => document.Id == selectedItem.Document.Id);
        ReconcileRecurringSigningTask();
        // The saved zoom and area are applied only during a pending restore. The area check below
        // still replaces a saved area id that no longer exists on the document.
        if (_presentationRestorePending && _selectedDocument is not null
            && _viewports.Read(_selectedDocument.Id) is { } restoredViewport)
        {
            _previewZoom = restoredViewport.Zoom;
            _selectedAreaId = restoredViewport.AreaId;
        }
        UpdateDocumentBatchControls();
        UpdateTopStatusBar();
        // The selected area must belong to the selected document. A stale id, or having no
        // document selected, falls back to the preferred area.
        if (_selectedDocument is null || _selectedDocument.Areas.All(area => area.Id != _selectedAreaId))
        {
            _selectedAreaId = PreferredAreaIdForDocument(_selectedDocument);
        }
        // SelectedItem is set only when the id changes, which avoids raising selection-changed
        // again for the same document.
        if ((DocumentsView.SelectedItem as DocumentListItem)?.Document.Id != selectedItem?.Document.Id)
        {
            DocumentsView.SelectedItem = selectedItem;
        }
        UpdateDocumentFilterButtons(readinessSnapshot);
        RefreshRightInspector();
    }

    private void ApplyDocumentRows(IReadOnlyList<DocumentListItem> refreshedItems)
    {
        // Grouping by id keeps a duplicate id in Documents from throwing in ToDictionary; only the
        // first row of each id is reused.
        Dictionary<Guid, DocumentListItem> existing = Documents.GroupBy(item => item.Document.Id).ToDictionary(group => group.Key, group => group.First());
        // An existing row object is kept when its signature is unchanged, so the collection view
        // sees no replacement and keeps selection and scroll state for that row.
        DocumentListItem[] preservedItems = refreshedItems.Select(next =>
            existing.TryGetValue(next.Document.Id, out DocumentListItem? current)
            && DocumentRowSignature(current) == DocumentRowSignature(next)
                ? current
                : next).ToArray();
        StableCollectionUpdate.Apply(Documents, preservedItems, item => item.Document.Id);
    }

    /// <summary>
    /// Any field shown in a row must appear here, or a change to it keeps the old row object and
    /// the row never redraws. Numbers use the invariant culture so the same values always give the
    /// same text.
    /// </summary>
    private static string DocumentRowSignature(DocumentListItem item)
    {
        LANBEVIADocument document = item.Document;
        return string.Join("|",
            document.Id.ToString("N"),
            document.OriginalFileName,
            document.OriginalExtension,
            document.Sector,
            document.Status.ToString(),
            document.OutputDeliveryPending.ToString(),
            document.TabletDisabled.ToString(),
            document.TabletReleaseApproved.ToString(),
            document.WorkflowOrder.ToString(CultureInfo.InvariantCulture),
            document.IsPrivateDraft.ToString(),
            document.SupersededByDocumentId?.ToString() ?? "",
            string.Join(";", document.WorkflowExceptions.Select(exception => $"{exception.Id}:{exception.ResolvedAt:O}")),
            document.SignedAt?.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture) ?? "",
            document.Areas.Count.ToString(CultureInfo.InvariantCulture),
            document.Confirmations.Count.ToString(CultureInfo.InvariantCulture),
            document.RecurrenceEnabled.ToString(),
            document.RecurrenceWorkDate,
            document.RecurrenceWeekdayMask.ToString(CultureInfo.InvariantCulture),
            document.RecurrenceSequence.ToString(CultureInfo.InvariantCulture),
            JsonSerializer.Serialize(document.RecurrenceSchedule),
            item.LocalDate.ToString("yyyy-MM-dd"),
            item.CalendarDetail,
            item.HistoryText,
            item.InterfaceLanguage,
            item.StatusText,
            item.SyncStatusText,
            item.Readiness?.ProgressText ?? "",
            item.Readiness?.ReadyForTablet.ToString() ?? "",
            string.Join(";", item.Readiness?.BlockingIssues ?? Array.Empty<string>()),
            string.Join(";", item.Readiness?.Warnings ?? Array.Empty<string>()));
    }

    private void UpdateDocumentFilterButtons(DocumentReadinessSnapshot? readinessSnapshot = null)
    {
        // This can run before the XAML controls exist, in which case it does nothing.
        if (FilterAllButton is null) return;
        IReadOnlyList<LANBEVIADocument> sectorScope = string.IsNullOrWhiteSpace(_selectedSectorFilter)
            ? _data.Documents
            : _data.Documents.Where(document => string.Equals(document.Sector, _selectedSectorFilter, StringComparison.OrdinalIgnoreCase)).ToArray();
        // Without a snapshot passed in, a new one is built from the current options.
        readinessSnapshot ??= new DocumentReadinessSnapshot(_data, CreateReadinessOptions(true));
        int allCount = sectorScope.Count;
        int readyCount = sectorScope.Count(document => readinessSnapshot.Get(document).ReadyForTablet);
        int signedCount = sectorScope.Count(document => document.TabletDisabled || document.Status is DocumentStatus.Signed or DocumentStatus.Synced);
        int hiddenCount = sectorScope.Count(document => document.TabletDisabled || document.Status is DocumentStatus.Hidden or DocumentStatus.Archived);
        int attentionCount = sectorScope.Count(document => DocumentReadinessAnalyzer.NeedsSetup(document, readinessSnapshot.Get(document)));
        FilterAllButton.Text = $"{FilterAllText()} {allCount}";
        FilterReadyButton.Text = $"{CustomerUiText.Get("Ready", _language.ToString())} {readyCount}";
        ToolTipProperties.SetText(FilterReadyButton, $"{Texts.StatusReady}: {readyCount}");
        FilterSignedButton.Text = $"{Texts.StatusSigned} {signedCount}";
        FilterHiddenButton.Text = $"{FilterHiddenText()} {hiddenCount}";
        FilterAttentionButton.Text = $"{FilterAttentionText()} {attentionCount}";
        SetFilterButtonState(FilterAllButton, _documentQueueFilter == DocumentQueueFilter.All);
        SetFilterButtonState(FilterReadyButton, _documentQueueFilter == DocumentQueueFilter.Ready);
        SetFilterButtonState(FilterSignedButton, _documentQueueFilter == DocumentQueueFilter.Signed);
        SetFilterButtonState(FilterHiddenButton, _documentQueueFilter == DocumentQueueFilter.Hidden);
        SetFilterButtonState(FilterAttentionButton, _documentQueueFilter == DocumentQueueFilter.Attention);
    }

    private bool IsReadinessReady(LANBEVIADocument document, DocumentReadinessSnapshot readinessSnapshot)
        => readinessSnapshot.Get(document).ReadyForTablet;

    private bool IsActionNeededDocument(
        LANBEVIADocument document,
        DocumentReadinessSnapshot readinessSnapshot)
        => DocumentReadinessAnalyzer.NeedsSetup(document, readinessSnapshot.Get(document));

    private bool DocumentMatchesSearch(LANBEVIADocument document, string query)
    {
        // A blank query matches everything, and surrounding spaces are ignored.
        if (string.IsNullOrWhiteSpace(query)) return true;
        string search = query.Trim();
        return document.OriginalFileName.Contains(search, StringComparison.OrdinalIgnoreCase)
            || DepartmentName(document.Sector).Contains(search, StringComparison.OrdinalIgnoreCase)
            || StatusLabel(document.Status).Contains(search, StringComparison.OrdinalIgnoreCase)
            || document.OriginalExtension.Contains(search, StringComparison.OrdinalIgnoreCase)
            || (document.SignedAt?.ToString("g").Contains(search, StringComparison.OrdinalIgnoreCase) ?? false)
            || document.Confirmations.Any(confirmation =>
                confirmation.SignerName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                confirmation.ConfirmedAt.ToLocalTime().ToString("g").Contains(search, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Lower values sort first: needs attention is 0, ready is 1, signed or delivered is 2,
    /// anything else is 3 and tablet-disabled is 4. The checks run in that order, so a disabled
    /// document that is signed gets 2, not 4.
    /// </summary>
    private int DocumentQueuePriority(
        LANBEVIADocument document,
        DocumentReadinessSnapshot readinessSnapshot)
    {
        if (IsActionNeededDocument(document, readinessSnapshot)) return 0;
        if (IsReadinessReady(document, readinessSnapshot)) return 1;
        if (document.Status is DocumentStatus.Signed or DocumentStatus.Synced || document.SignedAt is not null) return 2;
        if (document.TabletDisabled) return 4;
        return 3;
    }

    private void SetFilterButtonState(Button button, bool selected)
    {
        VisualThemePalette palette = VisualThemePalette.Current(_appSettings.LightModeEnabled);
        button.BackgroundColor = selected ? Color.FromArgb("#0F5E8C") : palette.Panel;
        button.BorderColor = selected ? Color.FromArgb("#0F5E8C") : palette.Border;
        button.TextColor = selected ? Colors.White : palette.Text;
    }
}
