/*
 * Covers the page's setup and readiness tools: the overdue hour, offline zip export and import of
 * the local data root, document search, the guarded clean reset, the first-run checklist, output
 * folder write checks, readiness options, and the field quality, lifecycle and page setup screens.
 * The methods share the page's state (_data, _selectedDocument, _appSettings, _paths), read it
 * when a screen is built, and show results in MessageLabel or in modal InfoListPage screens. Most
 * screen actions pop the current modal before opening the next one. Actions that change data
 * (compacting the queue, syncing, applying a field preset) refresh the page, pop the screen and
 * rebuild it, so its counts show the new state.
 */
using LANBEVIA.App.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;
using SkiaSharp;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace LANBEVIA.App;

public partial class MainPage : ContentPage
{
    private async Task ConfigureDailyDeadlineAsync() {
        // The prompt is pre-filled with the current hour. Cancelling returns null, which
        // int.TryParse rejects like any non-numeric text, so the setting stays unchanged.
        var answer = await DisplayPromptAsync("Overdue hour", "Enter hour 0-23.", Texts.Save, Texts.Cancel, "18", maxLength: -1, keyboard: null, initialValue: _appSettings.DailyDeadlineHour.ToString());
        if (int.TryParse(answer, out var hour)) {
            _appSettings.DailyDeadlineHour = hour;
            // The "00" format pads to two digits, so an hour of 7 shows as "07:00".
            MessageLabel.Text = $"Overdue hour set to {_appSettings.DailyDeadlineHour:00}:00.";
        }
    }

    private async Task ExportOfflineTransferPackageAsync() {
        // The folder picker starts at the desktop. A null or blank result means the user
        // cancelled, and nothing is written.
        var target = await _folderPicker.PickFolderAsync(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        if (string.IsNullOrWhiteSpace(target)) return;
        Directory.CreateDirectory(target);
        // The name carries a timestamp to the second, so exports made in different seconds never
        // share a name.
        var package = Path.Combine(target, $"DocGarriLin-transfer-{DateTimeOffset.Now:yyyyMMdd-HHmmss}.zip");
        // ZipFile.CreateFromDirectory throws when the destination file already exists, so any file
        // with the same name is removed first.
        if (File.Exists(package)) File.Delete(package);
        // With includeBaseDirectory false, zip entries are relative to the data root. Import
        // relies on this, because it copies the extracted tree straight into RootFolder.
        System.IO.Compression.ZipFile.CreateFromDirectory(_paths.RootFolder, package, System.IO.Compression.CompressionLevel.Fastest, false);
        MessageLabel.Text = "Offline transfer exported: " + package;
        await DisplayAlert("USB/offline transfer", MessageLabel.Text, "OK");
    }

    private async Task ImportOfflineTransferPackageAsync() {
        // File types are listed only for Windows and Android. On Windows the picker filters by
        // extension, and on Android by MIME type.
        var file = await FilePicker.Default.PickAsync(new Microsoft.Maui.Storage.PickOptions {
            PickerTitle = "Choose DocGarriLin transfer package",
            FileTypes = new Microsoft.Maui.Storage.FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>> {
                { DevicePlatform.WinUI, new[] { ".zip" } },
                { DevicePlatform.Android, new[] { "application/zip", "application/octet-stream" } }
            })
        });
        if (file is null) return;
        if (!await DisplayAlert("USB/offline transfer", "Import package into local DocGarriLin data?", "Import", Texts.Cancel)) return;
        // A fresh GUID-named folder under the cache directory keeps each import's extraction
        // separate from earlier runs.
        var temp = Path.Combine(FileSystem.CacheDirectory, $"garrilin-transfer-{Guid.NewGuid():N}");
        Directory.CreateDirectory(temp);
        try {
            // Extracting into the temporary folder, rather than into the data root, means an
            // archive that fails to extract leaves the live data untouched.
            System.IO.Compression.ZipFile.ExtractToDirectory(file.FullPath, temp, overwriteFiles: true);
            // The copy merges the package into existing data. Files in the package overwrite files
            // with the same relative path, and local files absent from the package remain.
            CopyDirectory(temp, _paths.RootFolder);
            // Imported files may replace documents whose previews are cached, so the preview cache
            // is cleared before the refresh redraws the page.
            _previewService.ClearCache();
            await RefreshAsync(null, false);
            MessageLabel.Text = "Offline transfer imported.";
        } finally {
            // Runs whether extraction or copying succeeds or throws. An exception still reaches
            // the caller after the temporary folder is removed.
            TryDeleteDirectory(temp);
        }
    }

    /// <summary>
    /// Rebuilds the full directory tree first, so empty subfolders from the source also exist in
    /// the target. It then copies every file to the same relative path, overwriting existing files.
    /// </summary>
    private static void CopyDirectory(string source, string target) {
        Directory.CreateDirectory(target);
        foreach (var directory in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories)) {
            Directory.CreateDirectory(Path.Combine(target, Path.GetRelativePath(source, directory)));
        }
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories)) {
            var destination = Path.Combine(target, Path.GetRelativePath(source, file));
            // Creating a directory that already exists does nothing, so this call only matters
            // when a file's folder was not created by the first loop.
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination, overwrite: true);
        }
    }

    private static void TryDeleteDirectory(string path) {
        // Every exception is swallowed, so a failed cleanup never replaces the result or exception
        // of the work it follows.
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); } catch { }
    }

    private async Task SearchDocumentsAsync() {
        var query = await DisplayPromptAsync(DocumentSearchPrompt());
        // A cancelled prompt returns null, and blank input is treated the same way, so no search
        // runs.
        if (string.IsNullOrWhiteSpace(query)) return;
        var q = query.Trim();
        // The trimmed query is matched case-insensitively against the file name, the department
        // display name, the status label, the formatted signed date and every confirmation's
        // signer name. The newest updates come first, and at most 100 results are kept.
        var rows = _data.Documents
            .Where(document =>
                document.OriginalFileName.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                DepartmentName(document.Sector).Contains(q, StringComparison.OrdinalIgnoreCase) ||
                StatusLabel(document.Status).Contains(q, StringComparison.OrdinalIgnoreCase) ||
                CustomerDialogDateText(document.SignedAt).Contains(q, StringComparison.OrdinalIgnoreCase) ||
                document.Confirmations.Any(confirmation => confirmation.SignerName.Contains(q, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(document => document.UpdatedAt)
            .Take(100)
            .Select(document => DocumentSearchResultItem(
                DepartmentName(document.Sector),
                document.OriginalFileName,
                StatusLabel(document.Status),
                document.Areas.Count,
                document.SignedAt,
                TabletReleaseStateText(document)));
        // The result rows are built lazily, so the filter runs when the search screen enumerates
        // them.
        await ShowCustomerInfoScreenAsync(DocumentSearchScreen(q, rows));
    }

    private async Task CleanCustomerResetAsync() {
        // Three gates run in order: the admin PIN, a confirmation dialog, and a typed confirmation
        // token. Failing any one returns before anything is changed.
        if (!await VerifyAdminPinAsync()) return;
        if (!await DisplayAlert(CleanResetConfirmation())) return;
        var confirmation = await DisplayPromptAsync(CleanResetTokenPrompt());
        if (!IsCleanResetConfirmation(confirmation)) return;

        // Guided pairing is cancelled before the customer data is reset.
        await CancelGuidedPairingAsync();
        await ResetCustomerDataAfterConfirmedResetAsync();
        _previewService.ClearCache();
        // Selections are cleared because they could refer to documents, areas or sectors that no
        // longer exist after the reset.
        _selectedDocument = null;
        _selectedAreaId = null;
        _selectedSectorFilter = null;
        // Data is reloaded from the workflow so that _data reflects the reset storage. The
        // language picker and sector panel are rebuilt from it before the final refresh.
        _data = await _workflow.LoadAsync();
        ConfigureLanguagePicker();
        ApplyLanguage(_language);
        ConfigureSectorPanel();
        await RefreshAsync();
        MessageLabel.Text = CustomerDialogText("Reset complete. Restart DocGarriLin before handover.");
        await DisplayAlert(CleanResetTitleText(), MessageLabel.Text, "OK");
    }

    private bool IsAreaRequiredNowForDocument(SignatureArea area) {
        // With no document selected, no area counts as required.
        if (_selectedDocument is null) return false;
        return IsAreaRequiredNow(area);
    }

    private async Task OpenSetupChecklistAsync() {
        var root = _paths.GetSignedRootFolder(_data.SignedRootFolder);
        // Counts only sectors whose display name does not start with the default department
        // prefix, that is, sectors that have been given their own name.
        var departments = AllSectorNames().Count(name => !DepartmentName(name).StartsWith(DefaultDepartmentPrefix(), StringComparison.OrdinalIgnoreCase));
        var readyOnTablet = _data.Documents.Count(IsDocumentAvailableOnTabletToday);
        // Several rows pass true unconditionally (language, backup, audit appendix, setup mode,
        // retention), so they always show DONE. Tablet pairing counts as done on any platform
        // other than Windows. On Windows it needs at least one approved device.
        var rows = new List<InfoListItem> {
            SetupChecklistItem("Output folder", Directory.Exists(root), root),
            SetupChecklistItem("Language", true, LanguagePicker.SelectedItem?.ToString() ?? "English"),
            SetupChecklistItem("Logo", !string.IsNullOrWhiteSpace(_data.LogoImageBase64), string.IsNullOrWhiteSpace(_data.LogoFileName) ? "Default DocGarriLin logo" : _data.LogoFileName),
            SetupChecklistItem(DepartmentWordPlural(), departments > 0, $"{departments} named {DepartmentWord().ToLowerInvariant()}"),
            SetupChecklistItem("Documents", _data.Documents.Count > 0, $"{_data.Documents.Count} imported | {readyOnTablet} ready for tablet"),
            SetupChecklistItem("Tablet LAN pairing", DeviceInfo.Platform != DevicePlatform.WinUI || _lanSync.ApprovedDevices.Any(device => device.Approved), $"{_lanSync.ApprovedDevices.Count(device => device.Approved)} approved tablets"),
            SetupChecklistItem("LAN", LanConnectedForUi, LanStatusText()),
            SetupChecklistItem("Google Drive backup", true, GoogleDriveStatusText()),
            SetupChecklistItem("Automatic backup", _appSettings.AutomaticBackupEnabled, _appSettings.AutomaticBackupEnabled ? "Enabled" : "Disabled"),
            SetupChecklistItem("Signed audit appendix", true, _data.AppendSignedAuditPage ? "Enabled" : "Disabled"),
            SetupChecklistItem("Admin PIN", _appSettings.HasAdminPin, _appSettings.HasAdminPin ? "Protected" : "Not protected"),
            SetupChecklistItem("Setup mode", true, _appSettings.Role),
            SetupChecklistItem("Tablet kiosk mode", _appSettings.KioskModeEnabled, _appSettings.KioskModeEnabled ? "Keeps signing screen awake" : "Optional"),
            SetupChecklistItem("Cloud retention", true, $"{_appSettings.CloudRetentionDays} days"),
            SetupChecklistItem("Updates", !string.IsNullOrWhiteSpace(_appSettings.EffectiveUpdateEndpoint), _appSettings.EffectiveUpdateEndpoint)
        };
        // The diagnostics and test workflow actions close the checklist first. Choosing a folder
        // and pairing a tablet run with the checklist still open, so its rows are not rebuilt
        // afterwards.
        await Navigation.PushModalAsync(new InfoListPage(
            "First-run setup checklist",
            "Complete the main setup steps.",
            rows,
            actions: new[] {
                new InfoListAction("Choose output folder", ConfigureOutputFolderAsync),
                new InfoListAction("Pair tablet", () => ConfigureLanSyncAsync(true)),
                new InfoListAction("Run diagnostics", async () => { await Navigation.PopModalAsync(); await OpenDiagnosticsAsync(); }),
                new InfoListAction("Create test workflow", async () => { await Navigation.PopModalAsync(); await CreateDemoWorkflowAsync(); })
            },
            closeText: "Close"));
    }

    private static InfoListItem SetupChecklistItem(string title, bool done, string detail)
        => new((done ? "DONE - " : "TODO - ") + title, detail);

    /// <summary>
    /// Returns text that starts with "Writable:" or "Not writable:". CreateReadinessOptions tests
    /// for the "Writable:" prefix in its output state string.
    /// </summary>
    internal static string CheckWritableFolder(string folder) {
        try
        {
            Directory.CreateDirectory(folder);
            // A uniquely named hidden probe file is written and deleted to prove write access
            // without leaving anything behind.
            var probe = Path.Combine(folder, $".garrilin-health-{Guid.NewGuid():N}.tmp");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            var notes = new List<string>();
            var free = OutputStorageSpace.ReadAvailableBytes(folder);
            // The threshold is 500 MiB (524,288,000 bytes), so 300 MiB free adds a note. An
            // unknown (null) free space fails the pattern and adds no note.
            if (free is < 500L * 1024 * 1024) notes.Add("low disk space: " + FormatByteSize(free.Value) + " free");
            // The search is recursive, so a JSON file in any subfolder triggers the warning.
            if (Directory.EnumerateFiles(folder, "*.json", SearchOption.AllDirectories).Any())
                notes.Add("contains JSON files; output folder should contain signed documents only");
            // With both notes present, the result reads "Writable: <folder> | Warning: low disk
            // space: ... free; contains JSON files; ...".
            return notes.Count == 0 ? "Writable: " + folder : "Writable: " + folder + " | Warning: " + string.Join("; ", notes);
        }
        catch (Exception ex) { return "Not writable: " + folder + " | " + ex.Message; }
    }

    /// <summary>
    /// Shows where a signed document would be written, without writing one, and tests writing with
    /// a temporary file in a hidden subfolder of the root.
    /// </summary>
    private async Task RunOutputDryRunAsync() {
        var root = _paths.GetSignedRootFolder(_data.SignedRootFolder);
        var timestamp = DateTimeOffset.Now;
        var department = _selectedDocument is null ? "Department test" : DepartmentName(_selectedDocument.Sector);
        // Without a selection the name is "<timestamp>-test.pdf". With one, it is the timestamp
        // plus the sanitized base file name plus the document's original extension.
        var outputName = _selectedDocument is null
            ? $"{timestamp:yyyyMMdd-HHmmss}-test.pdf"
            : $"{timestamp:yyyyMMdd-HHmmss}-{LANBEVIAPathPolicy.SanitizePathSegment(Path.GetFileNameWithoutExtension(_selectedDocument.OriginalFileName))}{_selectedDocument.OriginalExtension}";
        var folder = _paths.GetSignedFolder(root, department, timestamp);
        var fullPath = Path.Combine(folder, outputName);
        var writeProbeFolder = Path.Combine(root, ".garrilin-output-test");
        var writeProbe = Path.Combine(writeProbeFolder, $"{Guid.NewGuid():N}.tmp");
        var rows = new List<InfoListItem> {
            new("Root folder", root),
            new("Expected signed folder", folder),
            new("Expected signed filename", outputName),
            new("Expected full path", fullPath)
        };
        try {
            Directory.CreateDirectory(writeProbeFolder);
            File.WriteAllText(writeProbe, "ok");
            File.Delete(writeProbe);
            // The probe folder is deleted non-recursively, so it is removed only if nothing else
            // is left in it. Any exception in these steps is reported as a failed write test.
            Directory.Delete(writeProbeFolder);
            // The write test row goes in at index 0, so it appears above the four path rows.
            rows.Insert(0, new("Write test", "OK"));
        } catch (Exception ex) {
            rows.Insert(0, new("Write test", "Failed: " + ex.Message));
        }
        await Navigation.PushModalAsync(new InfoListPage(
            "Output dry run",
            "Checks write access and shows the signed-document path format.",
            rows,
            closeText: "Close"));
    }

    /// <summary>
    /// includeReleaseApproval is passed through unchanged, while RequireReleaseApproval comes from
    /// the settings. Cloud counts as configured only when working cloud sync is enabled and the
    /// cloud service reports it is configured.
    /// </summary>
    private DocumentReadinessOptions CreateReadinessOptions(bool includeReleaseApproval) {
        var outputFolder = _paths.GetSignedRootFolder(_data.SignedRootFolder);
        var outputState = _outputFolderReadiness.Read(outputFolder);
        return new DocumentReadinessOptions(
            Today: _presentationLocalDate,
            RequireReleaseApproval: _appSettings.RequireTabletRelease,
            IncludeReleaseApproval: includeReleaseApproval,
            OutputFolderWritable: outputState.StartsWith("Writable:", StringComparison.OrdinalIgnoreCase),
            OutputFolderDetail: outputState,
            CloudConfigured: WorkingCloudSyncEnabled && _cloudSync.IsConfigured,
            NetworkOnline: _networkStatus.IsOnline);
    }

    /// <summary>
    /// force is handed to the readiness checker unchanged.
    /// </summary>
    private Task<string> CheckOutputFolderReadinessAsync(bool force = false)
        => _outputFolderReadiness.CheckAsync(_paths.GetSignedRootFolder(_data.SignedRootFolder), force);
    private static IReadOnlyList<InfoListItem> ReadinessInfoItems(DocumentReadinessResult readiness) {
        // There are three summary rows first, then one row per checklist entry, then one row per
        // warning.
        var rows = new List<InfoListItem> {
            new("Readiness score", $"{readiness.Score}/100"),
            new("Required fields", readiness.ProgressText),
            new("Sync for this document", $"{readiness.PendingSyncItems} pending | {readiness.FailedSyncItems} failed")
        };
        // Each failed check is labelled "BLOCKED" rather than "failed".
        rows.AddRange(readiness.Checklist.Select(check => new InfoListItem((check.Passed ? "OK - " : "BLOCKED - ") + check.Title, check.Detail)));
        rows.AddRange(readiness.Warnings.Select(warning => new InfoListItem("Warning", warning)));
        return rows;
    }

    private async Task OpenSelectedDocumentQualityAsync() {
        if (_selectedDocument is null) { await DisplayAlert("Field quality", Texts.SelectDocumentMessage, "OK"); return; }
        // The quality report is computed fresh each time the screen opens.
        var report = DocumentQualityAnalyzer.Analyze(_selectedDocument);
        var rows = new List<InfoListItem> {
            new("Quality score", $"{report.Score}/100"),
            new("Summary", report.Summary),
            new("Fields", $"{_selectedDocument.Areas.Count} placed | Pages used: {string.Join(", ", _selectedDocument.Areas.Select(area => area.PageNumber).Distinct().Order())}")
        };
        // With no issues, a single placeholder row is shown, so the list is never empty.
        rows.AddRange(report.Issues.Count == 0
            ? new[] { new InfoListItem("Layout", "No placement issues found.") }
            : report.Issues.Select(issue => new InfoListItem($"{issue.Severity} - {issue.Title}", issue.Detail)));
        // Both actions close this screen before opening the readiness fixes or the document
        // editor.
        await Navigation.PushModalAsync(new InfoListPage("Field quality", _selectedDocument.OriginalFileName + " | " + DepartmentName(_selectedDocument.Sector), rows,
            closeText: "Close",
            actions: new[] {
                new InfoListAction("Open readiness", async () => { await Navigation.PopModalAsync(); await OpenReadinessFixesAsync(); }, Primary: true),
                new InfoListAction("Open editor", async () => { await Navigation.PopModalAsync(); OnNavDocumentsClicked(this, EventArgs.Empty); })
            }));
    }
	
    private async Task OpenSelectedDocumentLifecycleAsync() {
        // Without a selection, only an alert is shown and no screen is pushed.
        if (_selectedDocument is null) { await DisplayAlert("Document lifecycle", Texts.SelectDocumentMessage, "OK"); return; }
        await Navigation.PushModalAsync(new InfoListPage("Document lifecycle", _selectedDocument.OriginalFileName + " | " + DepartmentName(_selectedDocument.Sector), DocumentLifecycleItems(_selectedDocument),
            closeText: "Close",
            actions: new[] { new InfoListAction("Field quality", async () => { await Navigation.PopModalAsync(); await OpenSelectedDocumentQualityAsync(); }, Primary: true) }));
    }
    	
    private async Task OpenPageSignatureSetupAsync() {
        var selected = _selectedDocument;
        // Pending counts every item not in the Synced state, including failed ones, so failed
        // items are a subset. Two unsynced items plus one Failed item show "3 pending | 1 failed".
        var pending = _data.SyncQueue.Count(item => item.State != SyncState.Synced);
        var failed = _data.SyncQueue.Count(item => item.State == SyncState.Failed);
        var rows = new List<InfoListItem> {
            new("Selected document", selected is null ? "No document selected" : selected.OriginalFileName + " | " + DepartmentName(selected.Sector)),
            new("Fields", selected is null ? "No document selected" : $"{selected.Areas.Count} placed | {DocumentQualityAnalyzer.Analyze(selected).Summary}"),
            new("Signature rules", "Signer name, date, visible signature ink, confirmation text, and required check boxes are validated before save."),
            new("Page setup", "Balanced preset keeps fields inside the page and snaps them to a clean grid."),
            new("Queue speed", $"{pending} pending | {failed} failed | compact before sync removes duplicate work.")
        };
        // The preset actions do not pop this screen themselves. ApplyFieldPresetAsync pops it and
        // reopens it after the layout changes.
        await Navigation.PushModalAsync(new InfoListPage(
            "Page and signing setup",
            "Field layout, signing rules, and offline queue tune-up.",
            rows,
            closeText: "Close",
            actions: new[] {
                new InfoListAction("Balanced fields", async () => await ApplyFieldPresetAsync(DocumentFieldPreset.Balanced), Primary: true),
                new InfoListAction("Larger signatures", async () => await ApplyFieldPresetAsync(DocumentFieldPreset.LargeSignature)),
                new InfoListAction("Compact check boxes", async () => await ApplyFieldPresetAsync(DocumentFieldPreset.CompactChecks)),
                new InfoListAction("Field quality", async () => { await Navigation.PopModalAsync(); await OpenSelectedDocumentQualityAsync(); }),
                new InfoListAction("Compact queue", async () => {
                    // After compacting, the page is refreshed, then this screen is popped and
                    // rebuilt, so the queue counts reflect the smaller queue.
                    var compacted = await _sync.CompactPendingAsync();
                    MessageLabel.Text = $"Queue compacted: {compacted} duplicate item(s) removed.";
                    await RefreshAsync(_selectedDocument?.Id);
                    await Navigation.PopModalAsync();
                    await OpenPageSignatureSetupAsync();
                }),
                new InfoListAction("Sync now", async () => { await FlushWhenOnlineAsync(showNoNetworkWarning: true, forceSync: true); await RefreshAsync(_selectedDocument?.Id); await Navigation.PopModalAsync(); await OpenPageSignatureSetupAsync(); })
            }));
    }

    private async Task ApplyFieldPresetAsync(DocumentFieldPreset preset) {
        // With no selection, the alert is shown and the page setup screen stays open.
        if (_selectedDocument is null) { await DisplayAlert("Page setup", Texts.SelectDocumentMessage, "OK"); return; }
        // The tuning call is timed under a name that includes the preset. The returned document
        // replaces the selection, so later steps use the tuned layout.
        using (_performance.Measure($"Apply field preset {preset}"))
            _selectedDocument = await _workflow.TuneFieldLayoutAsync(_selectedDocument.Id, preset);
        MessageLabel.Text = $"Field layout applied: {preset}.";
        await RefreshAsync(_selectedDocument.Id, false);
        // The document is redrawn after the refresh so the canvas shows the new field positions.
        DrawSelectedDocument();
        // This method pops the top modal, which is the page setup screen whenever it is started
        // from that screen's preset actions. It then reopens that screen with the updated field
        // summary.
        await Navigation.PopModalAsync();
        await OpenPageSignatureSetupAsync();
    }

}
