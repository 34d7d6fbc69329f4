using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;

namespace LANBEVIA.App;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Builds a diagnostics snapshot when the page opens; it is not refreshed live. Actions that
    /// change state, such as clearing the preview cache, pop the modal and reopen this page to show
    /// new values.
    /// </summary>
    async Task OpenDiagnosticsAsync()
    {
        var language = _language.ToString();
        string Display(string text) => CustomerUiText.Get(text, language);
        string Format(string format, params object[] args) => CustomerUiText.Format(format, language, args);
        var health = await _health.CreateSnapshotAsync();
        var queue = await _syncDiagnostics.CreateSnapshotAsync();
        var lastSynced = DeviceInfo.Platform == DevicePlatform.WinUI ? LastCloudSyncDisplayText(language) : LastMobileSyncDisplayText(language);
        // Priority order: the last cloud sync error, then the generic download-failure text when
        // any download failed, then the queue's own last error, and finally "None".
        var lastError = string.IsNullOrWhiteSpace(_lastCloudSyncError) ? (_cloudSync.FailedDownloads > 0 ? SafeText("Document download failed. Retry Sync.", "Dokument-Download fehlgeschlagen. Sync wiederholen.", "Sikertelen dokumentumletoltes. Szinkronizaljon ujra.") : (string.IsNullOrWhiteSpace(queue.LastError) ? Display("None") : queue.LastError)) : _lastCloudSyncError;
        // On Windows this device is the LAN host and shows its own endpoint. Other platforms show
        // the paired peer address or "Not paired".
        var lanAddress = DeviceInfo.Platform == DevicePlatform.WinUI ? _lanSync.PrimaryEndpoint() : (_lanSync.HasPeerAddress ? _lanSync.PeerAddress : Display("Not paired"));
        // ApprovedDevices also holds devices that are not yet approved, so approved and pending
        // counts are both taken from the same list.
        var lanApprovedCount = _lanSync.ApprovedDevices.Count(device => device.Approved);
        var lanPendingCount = _lanSync.ApprovedDevices.Count(device => !device.Approved);
        // The returned array is read by position below: [0] sync queue, [1] downloads, [2] preview
        // cache. Reordering CreateDiagnosticsStatusItems would silently move these rows.
        var queueSummary = CreateDiagnosticsStatusItems(_data, _cloudSync.ActiveDownloads, _cloudSync.FailedDownloads, _previewService.CachedPreviewCount, language);
        var items = new List<InfoListItem>
        {
            new("App version", AppVersionDisplay.DetailLabel),
            new("Health score", $"{health.Score}/100"),
            new("Platform", $"{DeviceInfo.Platform} {DeviceInfo.VersionString}"),
            new("LAN", Format("{0} | Pairing: {1} | Tablets: {2} approved / {3} pending", lanAddress, _lanSync.PairingCode, lanApprovedCount, lanPendingCount)),
            new("Cloud", Format("{0} | Provider: {1} | Endpoint: {2}", CloudStatusText(), _appSettings.CloudProvider, _cloudSync.IsConfigured ? _cloudSync.Endpoint : Display("Not configured"))),
            queueSummary[0],
            queueSummary[1],
            new("Sync diagnostics", Format("{0} pending | {1} duplicate payload(s) | Retry: {2}", FormatByteSize(queue.PendingBytes), queue.DuplicatePayloadCount, queue.NextRetryAt.HasValue ? CustomerUiText.FormatLocalDateTime(queue.NextRetryAt.Value, language) : Display("None"))),
            new("Last synced", lastSynced),
            new("Last error", lastError),
            new("Last update error", string.IsNullOrWhiteSpace(_lastUpdateError) ? Display("None") : _lastUpdateError),
            queueSummary[2],
            new("Signed audit appendix", Display(_data.AppendSignedAuditPage ? "Enabled" : "Disabled")),
            new("Mode", Format("{0} | Kiosk: {1} | Cloud retention: {2} days", _appSettings.Role, Display(_appSettings.KioskModeEnabled ? "On" : "Off"), _appSettings.CloudRetentionDays)),
            new("Output folder", string.IsNullOrWhiteSpace(_data.SignedRootFolder) ? Path.Combine(FileSystem.AppDataDirectory, "GarriLin", "signed") : _data.SignedRootFolder)
        };
        AddProtocolDiagnostics(items);
        // Only the 30 most recently updated queue entries are listed, which keeps the page bounded
        // when the queue is large.
        items.AddRange(_data.SyncQueue
            .OrderByDescending(item => item.UpdatedAt)
            .Take(30)
            .Select(item => CreateDiagnosticsQueueItem(item, language)));
        items.AddRange(_cloudSync.DownloadFailures.Select(failure => new InfoListItem(
            Format("Download failed: {0}", failure.FileName),
            Format("Attempts: {0} | Retry after: {1} | Last seen: {2}", failure.Attempts, failure.NextRetryAt, failure.Revision))));
        items.AddRange(_performance.ReadRecent(8).Select(entry => new InfoListItem(
            Format("Slow operation: {0}", entry.Operation),
            Format("{0:0.#} ms | {1:g}", entry.DurationMilliseconds, entry.EndedAt))));
        items.AddRange(_performance.Summarize().Take(8).Select(summary => new InfoListItem(
            Format("Performance summary: {0}", summary.Operation),
            Format("Avg {0} ms | P95 {1} ms | Samples {2}", Math.Round(summary.AverageMilliseconds), Math.Round(summary.P95Milliseconds), summary.Count))));

        await Navigation.PushModalAsync(CreateDiagnosticsInfoPage(language, items, new InfoListAction[]
        {
            new("Sync now", async () =>
            {
                // Remediation runs only after the sync attempt finishes, so it sees that attempt's
                // result.
                await SyncNowAsync(false);
                await RunMobileRemediationAssistantAsync(false);
            }),
            new("Health check", () => RunHealthCheckAsync(_ => Task.CompletedTask)),
            new(WorkflowTestTitleText(), () => RunWorkflowTestAsync(_ => Task.CompletedTask)),
            new("Connection report", async () => await OpenConnectionReportAsync()),
            new(ConnectionRepairText.Title(LanguagePicker.SelectedIndex), async () => await OpenConnectionRepairAsync()),
            new("Output dry run", () => RunOutputDryRunAsync()),
            new("Compact queue", async () =>
            {
                var compacted = await _sync.CompactPendingAsync();
                MessageLabel.Text = Format("Queue compacted: {0} duplicate item(s) removed.", compacted);
                await Navigation.PopModalAsync();
                await OpenDiagnosticsAsync();
            }),
            new("Performance report", async () => await OpenPerformanceReportAsync()),
            new("Audit viewer", async () => await OpenAuditViewerAsync()),
            // Foreign fragment (another class's vocabulary): kept out of the build, see README.
#if FOREIGN_FRAGMENT
            new("Test signature pad", async () =>
            {
                await Navigation.PushModalAsync(new SignaturePage(
                    _data.BrandColor,
                    SignatureTextStyle,
                    string.IsNullOrWhiteSpace(_appSettings.DefaultSignerName) ? $"{FindStoreName(_data.DefaultStoreId)} GarriLin" : _appSettings.DefaultSignerName,
                    _language == AppLanguage.German ? 1 : _language == AppLanguage.Hungarian ? 2 : 0,
                    _appSettings.LightModeEnabled));
            }),
            new("Create test PDF", async () =>
            {
                var path = await CreateSampleOriginalPdfAsync(_data.Sector, 1);
                var preview = await _previewService.CreatePreviewAsync(path);
                MessageLabel.Text = $"Test PDF: {Path.GetFileName(path)} | {await preview.GetInfoAsync()}";
            }),
#endif
            new("Clear preview cache", async () =>
            {
                _previewService.ClearCache();
                MessageLabel.Text = Display("Preview cache cleared.");
                await Navigation.PopModalAsync();
                // Reopening after pop rebuilds the snapshot so the preview cache count reads as
                // cleared.
                await OpenDiagnosticsAsync();
            })
        }));
    }

    /// <summary>
    /// "pending" counts every item that is not Synced, so failed items are counted both as pending
    /// and as failed. For example, 5 items made of 2 Synced, 1 Failed and 2 Queued show "3 pending
    /// | 1 failed | 2 synced".
    /// </summary>
    internal static InfoListItem[] CreateDiagnosticsStatusItems(LANBEVIADataSet data, int activeDownloads, int failedDownloads, int cachedPreviews, string language) =>
    [
        new("Sync queue", CustomerUiText.Format("{0} pending | {1} failed | {2} synced | {3} conflicts", language,
            data.SyncQueue.Count(item => item.State != SyncState.Synced),
            data.SyncQueue.Count(item => item.State == SyncState.Failed),
            data.SyncQueue.Count(item => item.State == SyncState.Synced),
            data.SyncConflicts.Count(conflict => conflict.Resolution == "Pending"))),
        new("Downloads", CustomerUiText.Format("{0} active | {1} failed", language, activeDownloads, failedDownloads)),
        new("Preview cache", CustomerUiText.Format(cachedPreviews == 1 ? "{0} document preview cached" : "{0} document preview(s) cached", language, cachedPreviews))
    ];

    internal static InfoListItem CreateDiagnosticsQueueItem(SyncQueueItem item, string language) => new(
        CustomerUiText.Format("Queue: {0}", language, CustomerUiText.Get(item.Operation switch
        {
            "import" => "Import document",
            "signed" => "Transfer signed document",
            _ => item.Operation
        }, language)),
        CustomerUiText.Format("{0} | Attempts: {1} | {2}", language, CustomerUiText.Get(item.State.ToString(), language), item.Attempts, item.LastError));

    /// <summary>
    /// Titles and action texts are stored as English keys and translated here. Values are passed
    /// through as-is, so callers must localize them before this point.
    /// </summary>
    internal static InfoListPage CreateDiagnosticsInfoPage(
        string language,
        IEnumerable<InfoListItem> items,
        IEnumerable<InfoListAction> actions,
        Func<Task> close = null) =>
        new(
            CustomerUiText.Get("Diagnostics", language),
            CustomerUiText.Get("LAN, cloud, queue, app version, and last error.", language),
            items.Select(item => item with { Title = CustomerUiText.Get(item.Title, language) }),
            close,
            actions.Select(action => action with { Text = CustomerUiText.Get(action.Text, language) }),
            CustomerUiText.Get("Close", language));

    async Task OpenConnectionReportAsync()
    {
        // An empty string, not null, is passed when there is no error.
        var lastError = string.IsNullOrWhiteSpace(_lastCloudSyncError) ? "" : _lastCloudSyncError;
        var items = _connectionDiagnostics.CreateItems(_data, lastError);
        await Navigation.PushModalAsync(new InfoListPage(
            "Connection report",
            "Network, LAN, cloud, queue, version, and output path.",
            items,
            null,
            [
                new("Copy report", async () =>
                {
                    await Clipboard.Default.SetTextAsync(_connectionDiagnostics.CreateTextReport(_data, lastError));
                    MessageLabel.Text = "Connection report copied.";
                }, true),
                new("Diagnostics", async () =>
                {
                    await Navigation.PopModalAsync();
                    await OpenDiagnosticsAsync();
                })
            ],
            "Close"));
    }

    async Task OpenConnectionRepairAsync()
    {
        await Navigation.PushModalAsync(new ConnectionRepairPage(
            _lanSync,
            _language == AppLanguage.German ? 1 : _language == AppLanguage.Hungarian ? 2 : 0,
            _appSettings.LightModeEnabled,
            async () =>
            {
                await Navigation.PopModalAsync();
                await ConfigureLanSyncAsync(false);
            },
            async () => await Navigation.PopModalAsync()));
    }

    async Task OpenPerformanceReportAsync()
    {
        var cachedPreviews = _previewService.CachedPreviewCount;
        // A working copy that is missing counts as size 0, so it sorts last instead of throwing on
        // FileInfo.
        var largeDocuments = _data.Documents
            .Select(document => new
            {
                Document = document,
                Size = File.Exists(document.WorkingCopyPath) ? new FileInfo(document.WorkingCopyPath).Length : 0
            })
            .OrderByDescending(item => item.Size)
            .Take(8)
            .ToArray();
        // Takes the 30 most recent entries, then the 10 slowest among them; this is not the 10
        // slowest overall.
        var recentSlowOperations = _performance.ReadRecent(30).OrderByDescending(entry => entry.DurationMilliseconds).Take(10).ToArray();
        var items = new List<InfoListItem>();
        items.Add(new("Documents", $"{_data.Documents.Count} total | {_data.Documents.Count(document => document.Status == DocumentStatus.ReadyToSign)} ready | {_data.Documents.Count(document => document.Status == DocumentStatus.Signed)} signed"));
        items.Add(new("Sync", $"{_data.SyncQueue.Count(item => item.State != SyncState.Synced)} pending | {_data.SyncQueue.Count(item => item.State == SyncState.Failed)} failed"));
        items.Add(new("Preview cache", $"{cachedPreviews} cached preview(s)"));
        items.AddRange(largeDocuments.Select(item => new InfoListItem("Large file: " + item.Document.OriginalFileName, FormatByteSize(item.Size) + " | " + DepartmentName(item.Document.Sector))));
        items.AddRange(recentSlowOperations.Select(entry => new InfoListItem("Slow operation: " + entry.Operation, $"{entry.DurationMilliseconds:0.#} ms | {entry.EndedAt:g}")));
        await Navigation.PushModalAsync(new InfoListPage(
            "Performance report",
            "Recent slow operations, queue pressure, preview cache, and large files.",
            items,
            null,
            [
                new("Clear preview cache", async () =>
                {
                    _previewService.ClearCache();
                    MessageLabel.Text = "Preview cache cleared.";
                    await Navigation.PopModalAsync();
                    await OpenPerformanceReportAsync();
                }, true),
                new("Diagnostics", async () =>
                {
                    await Navigation.PopModalAsync();
                    await OpenDiagnosticsAsync();
                })
            ],
            "Close"));
    }

    async Task OpenAuditViewerAsync()
    {
        var entries = await _auditLog.ReadRecentAsync(100);
        // An empty log still shows one row, so the list never renders blank.
        var items = entries.Count == 0
            ? new[] { new InfoListItem("Audit log", "No signed document audit entries yet.") }
            : entries.Select(entry => new InfoListItem($"{entry.SignedAt:g} | {entry.SignerName}", $"{entry.OriginalFileName} | {DepartmentName(entry.Department)} | {entry.SignedFileName}")).ToArray();
        await Navigation.PushModalAsync(new InfoListPage("Audit viewer", "Recent signed document audit entries.", items, null,
            [
                new("Export CSV", async () =>
                {
                    // When no signed output folder is configured, exports go to the app cache
                    // directory.
                    var root = string.IsNullOrWhiteSpace(_data.SignedRootFolder) ? FileSystem.CacheDirectory : _data.SignedRootFolder;
                    var path = await _auditLog.ExportCsvAsync(root);
                    MessageLabel.Text = "Audit exported: " + path;
                    await DisplayAlert("Audit viewer", "Audit exported:\n" + path, "OK");
                }, true),
                new("Export JSON", async () =>
                {
                    var root = string.IsNullOrWhiteSpace(_data.SignedRootFolder) ? FileSystem.CacheDirectory : _data.SignedRootFolder;
                    // JSON export is capped at 1000 entries, while the viewer shows only 100.
                    var path = await _auditLog.ExportJsonAsync(root, 1000);
                    MessageLabel.Text = "Audit exported: " + path;
                    await DisplayAlert("Audit viewer", "Audit exported:\n" + path, "OK");
                }),
                new("Diagnostics", async () =>
                {
                    await Navigation.PopModalAsync();
                    await OpenDiagnosticsAsync();
                })
            ],
            "Close"));
    }

    /// <summary>
    /// These "new" overloads hide the ContentPage dialog methods, so calls made from inside
    /// MainPage are routed through ShowAttachedDialogAsync.
    /// </summary>
    new Task DisplayAlert(string title, string message, string cancel) =>
        ShowAttachedDialogAsync(async page =>
        {
            // When the target is this page, base.DisplayAlert is called directly. Calling
            // page.DisplayAlert on this would resolve to this hiding "new" method and re-enter the
            // gate, which never returns because the gate is already held.
            if (ReferenceEquals(page, this))
            {
                await base.DisplayAlert(title, message, cancel);
            }
            else
            {
                await page.DisplayAlert(title, message, cancel);
            }

            // The result is a placeholder so the generic gate helper can also carry dialogs that
            // return nothing.
            return true;
        });

    new Task<bool> DisplayAlert(string title, string message, string accept, string cancel) =>
        ShowAttachedDialogAsync(page => ReferenceEquals(page, this) ? base.DisplayAlert(title, message, accept, cancel) : page.DisplayAlert(title, message, accept, cancel));

    new Task<string> DisplayActionSheet(string title, string cancel, string destruction, params string[] buttons) =>
        ShowAttachedDialogAsync(page => ReferenceEquals(page, this) ? base.DisplayActionSheet(title, cancel, destruction, buttons) : page.DisplayActionSheet(title, cancel, destruction, buttons));

    new Task<string> DisplayPromptAsync(
        string title,
        string message,
        string accept = "OK",
        string cancel = "Cancel",
        string placeholder = null,
        int maxLength = -1,
        Keyboard keyboard = null,
        string initialValue = "") =>
        ShowAttachedDialogAsync(page => ReferenceEquals(page, this)
            ? base.DisplayPromptAsync(title, message, accept, cancel, placeholder, maxLength, keyboard, initialValue)
            : page.DisplayPromptAsync(title, message, accept, cancel, placeholder, maxLength, keyboard, initialValue));

    /// <summary>
    /// Serializes every dialog through _dialogGate so only one alert, prompt or action sheet is
    /// shown at a time. It polls every 50 ms for up to 15 seconds until the top page has a native
    /// view attached to a XamlRoot, then shows the dialog on that page. The gate is released in
    /// finally, so a timeout or a failing dialog never leaves later dialogs blocked.
    /// </summary>
    async Task<T> ShowAttachedDialogAsync<T>(Func<Page, Task<T>> show)
    {
        await _dialogGate.WaitAsync();
        try
        {
            var deadline = DateTimeOffset.UtcNow.AddSeconds(15);
            while (true)
            {
                // The dialog goes on the topmost modal page when one is open, because a dialog
                // raised on a page under a modal would be hidden behind it. With an empty modal
                // stack it falls back to this page.
                var page = Navigation.ModalStack.LastOrDefault() ?? this;
                // A WinUI dialog needs the element's XamlRoot. Before the handler and platform
                // view exist, or before the view is in a window, showing would fail, so the loop
                // keeps waiting instead.
#if WINDOWS
                if (page.Handler?.PlatformView is Microsoft.UI.Xaml.FrameworkElement { XamlRoot: not null })
#else
                if (page.Handler is not null)
#endif
                {
                    return await show(page);
                }

                // The deadline is checked only after the readiness test, so a page that becomes
                // ready on the last poll still gets its dialog. After 15 seconds the caller gets
                // InvalidOperationException instead of waiting forever.
                if (DateTimeOffset.UtcNow >= deadline)
                {
                    throw new InvalidOperationException("The window is not ready to show a message.");
                }

                await Task.Delay(50);
            }
        }
        finally
        {
            _dialogGate.Release();
        }
    }

    DocumentBatchSelection DocumentBatch
    {
        get
        {
            // Created lazily on first access. The Changed handler is attached only once, so batch
            // controls are not updated twice.
            if (_documentBatch is null)
            {
                _documentBatch = new DocumentBatchSelection();
                _documentBatch.Changed += (_, _) => UpdateDocumentBatchControls();
            }

            return _documentBatch;
        }
    }

    void OnDocumentBatchModeClicked(object sender, EventArgs _)
    {
        DocumentBatch.SetActive(!DocumentBatch.Active);
    }

    void OnDocumentBatchAllChanged(object sender, CheckedChangedEventArgs e)
    {
        // Skips checkbox events raised while the code itself is updating the batch controls, which
        // would otherwise feed back into SelectAll.
        if (_updatingDocumentBatch)
        {
            return;
        }

        DocumentBatch.SelectAll(e.Value);
    }

    Grid CreateDocumentBatchRowControl(CheckBox release)
    {
        var check = new CheckBox
        {
            AutomationId = "DocumentBatchRowSelect",
            WidthRequest = 28,
            HeightRequest = 32,
            Color = Color.FromArgb("#245FD7"),
            IsVisible = DocumentBatch.Active
        };
        // Both checkboxes share one 28-wide cell. The row select is shown only while batch mode is
        // active.
        var grid = new Grid { WidthRequest = 28 };
        grid.Children.Add(release);
        grid.Children.Add(check);
        RegisterDocumentBatchRow(grid);
        return grid;
    }

    void OnDocumentBatchRowLoaded(object sender, EventArgs _)
    {
        if (sender is Grid grid)
        {
            // Rows are registered again when they load, which covers rows whose grid was not
            // created by CreateDocumentBatchRowControl.
            RegisterDocumentBatchRow(grid);
        }
    }
}
