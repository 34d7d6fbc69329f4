/*
 * Builds the admin-side modal pages of the main screen: document lifecycle rows, signing history,
 * per-department queue and status counts, the recurring week overview, the template manager and
 * the setup wizard. Each page reads the shared `_data` store (documents, sync queue, recurring
 * outputs) and turns it into `InfoListItem` rows shown in a modal `InfoListPage`. Action buttons
 * pop the current modal before reopening a page, often after a sync and refresh, so the rows are
 * rebuilt from fresh data instead of stacking. The setup wizard and `CustomerSetupBlockers` share
 * one step-status dictionary keyed 1 to 8, in the same order as the wizard's step callbacks.
 */
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Devices;
using LANBEVIA.Core.Storage;
using LANBEVIA.App.Services;
using QRCoder;
using Microsoft.Maui.Graphics;
using GarriLinDocument = LANBEVIA.Core.Models.LANBEVIADocument;
namespace LANBEVIA.App;

public partial class MainPage : ContentPage
{
        /// <summary>
        /// Returns the detail rows for one document. The "Required today" count comes from a
        /// readiness analysis run with `CreateReadinessOptions(true)`, the same option set the
        /// status dashboard uses for tablet readiness.
        /// </summary>
        private IReadOnlyList<InfoListItem> DocumentLifecycleItems(GarriLinDocument document)
        {
            // Only this document's sync entries are kept. They are materialized once so the three
            // counts below do not re-filter the whole queue.
            var queue = _data.SyncQueue.Where(item => item.DocumentId == document.Id).ToArray();
            // The sync row counts every non-Synced entry as pending, so failed entries appear in
            // both pending and failed. For example, states Pending, Failed and Synced give "2
            // pending | 1 failed | 1 synced".
            return
            [
                new InfoListItem("Created", document.CreatedAt.ToLocalTime().ToString("g")),
                new InfoListItem("Updated", document.UpdatedAt.ToLocalTime().ToString("g")),
                new InfoListItem("Status", StatusLabel(document.Status)),
                new InfoListItem("Tablet", TabletReleaseStateText(document)),
                new InfoListItem(CustomerUiText.Get("Planned", _language.ToString()), CalendarDocumentPresentation.Planned(document, _language.ToString(), true)),
                new InfoListItem("Fields", $"{document.Areas.Count} placed | Required today: {DocumentReadinessAnalyzer.Analyze(document, _data, CreateReadinessOptions(true)).RequiredFieldCount}"),
                new InfoListItem("Confirmations", $"{document.Confirmations.Count} confirmation(s)"),
                new InfoListItem(CustomerUiText.Get("Signed", _language.ToString()), CalendarHistoryRow(document, _language.ToString()).Detail),
                new InfoListItem("Saved file", string.IsNullOrWhiteSpace(document.SignedCopyPath) ? "No signed output yet" : document.SignedCopyPath),
                new InfoListItem("Sync", $"{queue.Count(item => item.State != SyncState.Synced)} pending | {queue.Count(item => item.State == SyncState.Failed)} failed | {queue.Count(item => item.State == SyncState.Synced)} synced")
            ];
        }

        private async Task OpenSigningHistoryAsync()
        {
            // For each recurring week output, the first document with the same series and
            // department id is appended. That document can therefore be listed, and counted, more
            // than once.
            var documents = _data.Documents
                .Concat(_data.RecurringWeekOutputs.Select(output => _data.Documents.FirstOrDefault(document => document.RecurrenceSeriesId == output.Key.SeriesId && document.RecurrenceDepartmentId == output.Key.DepartmentId)!))
                .ToArray();
            // Department summary rows come first, ordered by display name, each showing its record
            // count and the alphabetically first file with its status. They are followed by one
            // row per confirmed document, most recently updated first.
            var items = documents
                .GroupBy(document => DepartmentName(document.Sector))
                .OrderBy(group => group.Key)
                .Select(group => new InfoListItem(group.Key, $"{group.Count()} record(s) | {group.OrderBy(document => document.OriginalFileName).Select(document => $"{document.OriginalFileName}: {StatusLabel(document.Status)}").FirstOrDefault()}"))
                .Concat(documents.Where(document => document.Confirmations.Count > 0)
                    .OrderByDescending(document => document.UpdatedAt)
                    .Select(document =>
                    {
                        // The confirmation with the latest `ConfirmedAt` supplies the "Last
                        // confirmed" time. Only documents with at least one confirmation reach
                        // this point.
                        var lastConfirmation = document.Confirmations.MaxBy(confirmation => confirmation.ConfirmedAt);
                        var origin = LatestSigningOrigin(document.Confirmations);
                        var detail = $"{StatusLabel(document.Status)} | {DepartmentName(document.Sector)} | Signed: {CustomerTableState(document)}";
                        if (!string.IsNullOrWhiteSpace(origin)) detail += $" | {origin}";
                        if (lastConfirmation != null) detail += $" | Last confirmed: {lastConfirmation.ConfirmedAt.ToLocalTime():g}";
                        detail += $" | Updated: {document.UpdatedAt:g}";
                        return new InfoListItem(document.OriginalFileName, detail);
                    }));
            // Any document produces a department row, so the "No signatures yet" placeholder only
            // appears when the combined document list is empty.
            await Navigation.PushModalAsync(new InfoListPage(CustomerUiText.Get("Signing history", _language.ToString()), "", items.DefaultIfEmpty(new InfoListItem(CustomerUiText.Get("No signatures yet", _language.ToString()), "")), null, null, CustomerUiText.Get("Close", _language.ToString())));
        }
        /// <summary>
        /// Describes who signed last. It returns an empty string when there are no confirmations,
        /// the signer name alone when the device name is blank, and otherwise something like "Anna
        /// | Tablet 2".
        /// </summary>
        private static string LatestSigningOrigin(IEnumerable<SignatureConfirmation> confirmations)
        {
            var latest = confirmations.OrderByDescending(confirmation => confirmation.ConfirmedAt).FirstOrDefault();
            if (latest == null) return "";
            return string.IsNullOrWhiteSpace(latest.DeviceName)
                ? latest.SignerName
                : latest.SignerName + " | " + latest.DeviceName;
        }
        /// <summary>
        /// Per-department counts use today's date from the local clock. "Ready" uses the
        /// tablet-availability check, and "Signed today" uses the department's completed workflow
        /// count.
        /// </summary>
        private async Task OpenSectorQueueAsync()
        {
            var today = DateOnly.FromDateTime(DateTime.Now);
            var items = AllSectorNames()
                .Select(sector =>
                {
                    // Department matching goes through `DepartmentDisplay.NamesEqual` rather than
                    // plain equality, so each document is counted under the department name it
                    // matches.
                    var documents = _data.Documents.Where(document => DepartmentDisplay.NamesEqual(document.Sector, sector)).ToArray();
                    int ready = documents.Count(IsDocumentAvailableOnTabletToday);
                    int signed = WorkflowProgress.Department(documents, today, _data).Completed;
                    int disabled = documents.Count(document => document.TabletDisabled);
                    return new InfoListItem(DepartmentName(sector), $"Ready: {ready} | Signed today: {signed} | Disabled for tablet: {disabled} | Total: {documents.Length}");
                });
            await Navigation.PushModalAsync(new InfoListPage("Department document queue", "Per-department ready, signed, and disabled counts.", items, null, null, "Close"));
        }
        private async Task OpenRecurringWeekOverviewAsync()
        {
            // When any recurring task occurrences exist, the workbench replaces this overview
            // entirely and no modal is pushed.
            if (_data.RecurringTaskOccurrences.Count > 0)
            {
                ShowRecurringWorkbench();
                return;
            }

            // Only recurrence-enabled documents are listed, sorted case-insensitively by
            // department display name and then by file name. With none, a single "No scheduled
            // days" row is shown.
            var items = _data.Documents
                .Where(document => document.RecurrenceEnabled)
                .OrderBy(document => DepartmentName(document.Sector), StringComparer.OrdinalIgnoreCase)
                .ThenBy(document => document.OriginalFileName, StringComparer.OrdinalIgnoreCase)
                .ToArray()
                .Select(document => CalendarOverviewRow(document, _language.ToString()))
                .DefaultIfEmpty(new InfoListItem(CustomerUiText.Get("No scheduled days", _language.ToString()), ""));
            await Navigation.PushModalAsync(new InfoListPage(
                CustomerUiText.Get("Recurring week overview", _language.ToString()),
                "",
                items,
                null,
                [
                    new InfoListAction(CustomerUiText.Get("Document status", _language.ToString()), async () =>
                    {
                        // The overview is popped before the status dashboard opens, so the
                        // dashboard replaces it instead of stacking on top.
                        await Navigation.PopModalAsync();
                        await OpenDocumentStatusDashboardAsync();
                    }, false),
                    new InfoListAction(CustomerUiText.Get("Sync now", _language.ToString()), async () =>
                    {
                        // Order matters here: sync first, then reload data, then close and reopen
                        // this page, so the reopened rows reflect the sync result.
                        await FlushWhenOnlineAsync(showNoNetworkWarning: true, announceSuccess: true);
                        await RefreshAsync(_selectedDocument?.Id);
                        await Navigation.PopModalAsync();
                        await OpenRecurringWeekOverviewAsync();
                    }, true)
                ],
                CustomerUiText.Get("Close", _language.ToString())));
        }
        /// <summary>
        /// `SetupWizardPage` takes eight step texts, then eight step callbacks in the same order,
        /// then finish, cancel, a step-status provider and a language provider. The callback order
        /// must match the keys of `CreateSetupWizardStepStatus`.
        /// </summary>
        private async Task OpenSetupWizardAsync()
        {
            var page = new SetupWizardPage(
                "DocGarriLin setup wizard",
                "Choose the output folder for signed documents.",
                "Choose the interface language.",
                "Add logo and branding.",
                "Name your first department.",
                "Pair tablets with the PC through LAN.",
                "Optional: connect Google Drive on the PC for signed-PDF backup.",
                "Create and sign a sample PDF.",
                "Set an admin PIN for settings and setup changes.",
                ConfigureOutputFolderAsync,
                async () =>
                {
                    // The same three-name list is used for the sheet and for the lookup, so the
                    // index given to `LanguageFromIndex` follows that order: 0 English, 1 Deutsch,
                    // 2 Magyar.
                    var choice = await DisplayActionSheet(Texts.Language, Texts.Cancel, null, ["English", "Deutsch", "Magyar"]);
                    var index = Array.IndexOf(["English", "Deutsch", "Magyar"], choice);
                    // Cancel, or any choice not in the list, gives -1 and leaves the language
                    // unchanged.
                    if (index < 0) return;
                    ApplyLanguage(LanguageFromIndex(index), save: true);
                    await RefreshAsync(_selectedDocument?.Id);
                },
                ConfigureLogoAsync,
                async () =>
                {
                    // Only department 1 is renamed here, with its current name offered as the
                    // initial value.
                    var oldName = SectorName(1);
                    var name = await DisplayPromptAsync(DepartmentWord(), DepartmentWord() + " 1", Texts.Save, Texts.Cancel, maxLength: 80, initialValue: oldName);
                    // A null result (cancel) or a blank entry leaves the department name
                    // untouched.
                    if (string.IsNullOrWhiteSpace(name)) return;
                    name = name.Trim();
                    // The rename goes to the workflow first. After that the preference and the
                    // `_committedSectorNames` cache are updated, so all three hold the trimmed
                    // name before the refresh and a silent sync run.
                    await _workflow.RenameSectorAsync(oldName, name, sectorIndex: 1);
                    ApplicationPreferences.Default.Set(SectorPreferencePrefix + 1, name);
                    _committedSectorNames[1] = name;
                    await RefreshAsync(_selectedDocument?.Id);
                    await FlushWhenOnlineAsync(showNoNetworkWarning: false, announceSuccess: false);
                },
                () => ConfigureLanSyncAsync(true),
                ConfigureCloudSyncAsync,
                async () =>
                {
                    // The wizard is closed before the demo workflow is created.
                    await Navigation.PopModalAsync();
                    await CreateDemoWorkflowAsync();
                },
                ConfigureAdminPinAsync,
                async () =>
                {
                    // Finishing is refused while any blocker remains, and the alert lists each
                    // blocker on its own "- " line.
                    var blockers = CustomerSetupBlockers().ToArray();
                    if (blockers.Length > 0)
                    {
                        await DisplayAlert(CustomerUiText.Get("Setup not complete", _language.ToString()), CustomerUiText.Format("Finish these steps before production use:\n{0}", _language.ToString(), string.Join("\n", blockers.Select(item => "- " + item))), "OK");
                        return;
                    }
                    // When `SetupRequired` is true, the recorded sample document must also exist
                    // and pass signed-output verification. Verification runs through `Task.Run`,
                    // off the UI thread.
                    if (_appSettings.SetupRequired == true)
                    {
                        var sample = _data.Documents.FirstOrDefault(document => document.Id == _appSettings.SetupSampleDocumentId);
                        if (sample == null || !(await Task.Run(() => _signedVerifier.VerifyAsync(sample))).Passed)
                        {
                            await DisplayAlert(CustomerUiText.Get("Setup not complete", _language.ToString()), CustomerUiText.Get("Test-sign one sample PDF and confirm the output.", _language.ToString()), "OK");
                            return;
                        }
                    }
                    // Both flags are set only after every check above has passed. The wizard then
                    // closes.
                    _appSettings.IsSetupComplete = true;
                    _appSettings.WelcomeWizardDismissed = true;
                    MessageLabel.Text = CustomerUiText.Get("Setup wizard completed.", _language.ToString());
                    await Navigation.PopModalAsync();
                },
                () => Navigation.PopModalAsync(),
                CreateSetupWizardStepStatus,
                () => _language.ToString());
            await Navigation.PushModalAsync(page);
        }

        /// <summary>
        /// Builds the completion map keyed 1 to 8, matching the wizard steps. Language, logo and
        /// cloud backup (2, 3, 6) are always true, so they never show as incomplete.
        /// </summary>
        private IReadOnlyDictionary<int, bool> CreateSetupWizardStepStatus()
        {
            // Step 4 needs at least one department whose display name does not start with the
            // default prefix. Step 5 on a hub needs an approved paired device; otherwise it needs
            // the LAN connection state shown in the UI. Step 7 needs a signed document whose copy
            // exists on disk, and when `SetupRequired` is true it must be the setup sample.
            return new Dictionary<int, bool>
            {
                [1] = !string.IsNullOrWhiteSpace(_data.SignedRootFolder) && Directory.Exists(_data.SignedRootFolder),
                [2] = true,
                [3] = true,
                [4] = AllSectorNames().Any(name => !DepartmentName(name).StartsWith(DefaultDepartmentPrefix(), StringComparison.OrdinalIgnoreCase)),
                [5] = _lanSync.IsHub ? _lanSync.ApprovedDevices.Any(device => device.Approved) : LanConnectedForUi,
                [6] = true,
                [7] = _data.Documents.Any(document => document.SignedAt.HasValue && File.Exists(document.SignedCopyPath) && (_appSettings.SetupRequired != true || document.Id == _appSettings.SetupSampleDocumentId)),
                [8] = _appSettings.HasAdminPin
            };
        }

        /// <summary>
        /// Blockers come from steps 1, 4, 5 and 7 plus a missing update endpoint. The admin PIN
        /// (step 8) and the optional steps do not block finishing. The status map is built when
        /// enumeration starts.
        /// </summary>
        private IEnumerable<string> CustomerSetupBlockers()
        {
            var status = CreateSetupWizardStepStatus();
            if (!status[1]) yield return CustomerUiText.Get("Choose a writable output folder.", _language.ToString());
            if (!status[4]) yield return CustomerUiText.Get("Rename at least one department.", _language.ToString());
            if (!status[5]) yield return CustomerUiText.Get("Set up LAN pairing or cloud sync.", _language.ToString());
            if (string.IsNullOrWhiteSpace(_appSettings.EffectiveUpdateEndpoint)) yield return CustomerUiText.Get("Set an update source.", _language.ToString());
            if (!status[7]) yield return CustomerUiText.Get("Test-sign one sample PDF and confirm the output.", _language.ToString());
        }
        /// <summary>
        /// The selected document's areas can be saved as a template, with its file name used for
        /// both name arguments. This is offered only when the document has at least one area.
        /// </summary>
        private async Task OpenTemplateManagerAsync()
        {
            if (_selectedDocument != null && _selectedDocument.Areas.Count > 0 && await DisplayAlert(SaveAreaTemplateConfirmation()))
            {
                _templates.SaveTemplate(_selectedDocument.OriginalFileName, _selectedDocument.OriginalFileName, _selectedDocument.Areas);
                MessageLabel.Text = CustomerDialogText("Template saved.");
            }
            // The department template stores the current department names, their visibility and
            // the tablet header text under the entered name. A blank name or a cancel saves
            // nothing.
            if (await DisplayAlert(SaveDepartmentTemplateConfirmation()))
            {
                var name = await DisplayPromptAsync(DepartmentTemplateNamePrompt());
                if (!string.IsNullOrWhiteSpace(name))
                {
                    _templates.SaveDepartmentTemplate(name, _data.SectorNames, _data.SectorVisibility, _data.TabletHeaderText);
                    MessageLabel.Text = CustomerDialogText("Department template saved.");
                }
            }
            // Templates are loaded after any saves above, so the screen includes what was just
            // stored.
            await ShowCustomerInfoScreenAsync(TemplateManagerScreen(_templates.LoadTemplates(), _templates.LoadDepartmentTemplates()));
        }
        private async Task OpenDocumentStatusDashboardAsync()
        {
            // The output folder check is forced before any counts are built.
            await CheckOutputFolderReadinessAsync(force: true);
            var today = DateOnly.FromDateTime(DateTime.Now);
            // Two option sets are used. The `true` set decides "Tablet ready" and the per-document
            // tablet state, while the `false` set decides "Prepared" and the "Needs setup" count.
            var readinessOptions = CreateReadinessOptions(true);
            var releasePreparationOptions = CreateReadinessOptions(false);
            // `Select` is deferred, so these per-department analyses run when the page enumerates
            // its items, not at this line.
            var sectorItems = AllSectorNames()
                .Select(sector =>
                {
                    var documents = _data.Documents.Where(document => DepartmentDisplay.NamesEqual(document.Sector, sector)).ToArray();
                    int ready = documents.Count(document => DocumentReadinessAnalyzer.Analyze(document, _data, readinessOptions).ReadyForTablet);
                    int preparedForRelease = documents.Count(document => DocumentReadinessAnalyzer.Analyze(document, _data, releasePreparationOptions).ReadyForTablet);
                    int signed = WorkflowProgress.Department(documents, today, _data).Completed;
                    int recurring = documents.Count(document => document.RecurrenceEnabled);
                    int needsSetup = documents.Count(document => DocumentReadinessAnalyzer.NeedsSetup(document, DocumentReadinessAnalyzer.Analyze(document, _data, releasePreparationOptions)));
                    return new InfoListItem(DepartmentName(sector), $"Tablet ready: {ready} | Prepared: {preparedForRelease} | Signed today: {signed} | Recurring: {recurring} | Needs setup: {needsSetup}");
                });
            // Only the 60 most recently updated documents get individual rows, showing status,
            // tablet visibility, progress and a score out of 100.
            var documentItems = _data.Documents
                .OrderByDescending(document => document.UpdatedAt)
                .Take(60)
                .Select(document =>
                {
                    var readiness = DocumentReadinessAnalyzer.Analyze(document, _data, readinessOptions);
                    var tabletState = readiness.ReadyForTablet ? "tablet visible" : "not ready";
                    return new InfoListItem(
                        DepartmentName(document.Sector) + " - " + document.OriginalFileName,
                        $"{StatusLabel(document.Status)} | {tabletState} | {readiness.ProgressText} | Score: {readiness.Score}/100 | Updated: {document.UpdatedAt:g}");
                });
            // Department rows are listed before document rows. The "No documents" placeholder
            // appears only when both sequences are empty.
            await Navigation.PushModalAsync(new InfoListPage(
                "Document status",
                "Ready, signed, recurring, hidden, and missing setup by department.",
                sectorItems.Concat(documentItems).DefaultIfEmpty(new InfoListItem("No documents", "Import documents to see status.")),
                null,
                [
                    new InfoListAction("Sync now", async () =>
                    {
                        await FlushWhenOnlineAsync(showNoNetworkWarning: true, announceSuccess: true);
                        await RefreshAsync(_selectedDocument?.Id);
                        // After syncing and refreshing, the dashboard closes and reopens itself so
                        // every count is recomputed.
                        await Navigation.PopModalAsync();
                        await OpenDocumentStatusDashboardAsync();
                    }, true),
                    new InfoListAction("Department queue", async () =>
                    {
                        // The dashboard is popped before the department queue opens, so only one
                        // of the two modals is on the stack.
                        await Navigation.PopModalAsync();
                        await OpenSectorQueueAsync();
                    }, false)
                ],
                "Close"));
        }
}
