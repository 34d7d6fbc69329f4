/*
 * Builds parts of the main page: small query helpers for signature areas, department commands,
 * numbered labels and open documents, plus a modal diagnostics page. OpenDiagnosticsAsync reads
 * settings, identity, license and revocation state, then awaits the sync queue, cloud download
 * failures and recent performance timings. It turns all of these into titled groups of label/value
 * rows in one resolved UI language. It then pushes an InfoListPage with actions. Most actions
 * close that modal before opening another screen; the queue compaction action refreshes the page
 * and reopens diagnostics.
 */
using Microsoft.Maui.Controls;
using LANBEVIA.App.Services;
using LANBEVIA.App.Properties;
using LANBEVIA.Core.Interfaces;
using LANBEVIA.Core.Models;
using QRCoder;
using ZXing.Net.Maui;
using ZXing.Net.Maui.Controls;

namespace LANBEVIA.App;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Areas match by Id, not by reference, so a rebuilt copy of an area still finds its
    /// counterpart; the first match wins, and the result is null when no Id matches.
    /// </summary>
    private static SignatureArea? FindSameArea(IEnumerable<SignatureArea> areas, SignatureArea area)
        => areas.FirstOrDefault(candidate => candidate.Id == area.Id);

    /// <summary>
    /// Both the availability check and the text use the same id, so only commands available for
    /// that id produce text.
    /// </summary>
    private IEnumerable<string> AvailableDepartmentCommandTexts(IEnumerable<DepartmentCommand> commands, int id)
        => commands.Where(command => DepartmentCommandAvailable(command, id)).Select(command => DepartmentCommandText(command, id));

    /// <summary>
    /// The number suffix appears only when there is more than one label: ("Seat", 1) gives "Seat",
    /// ("Seat", 3) gives "Seat 1", "Seat 2", "Seat 3", and a count of 0 gives nothing.
    /// </summary>
    private static IEnumerable<string> NumberedLabels(string label, int count)
        => Enumerable.Range(1, count).Select(index => count == 1 ? label : label + " " + index);

    /// <summary>
    /// A document inside the department path counts as open if it has no confirmations yet, or
    /// recurs, or is still Pending; any one of the three is enough.
    /// </summary>
    private static IEnumerable<LANBEVIADocument> OpenDocumentsWithin(IEnumerable<LANBEVIADocument> documents, string path)
        => documents.Where(document => DepartmentDisplay.IsWithin(document.Sector, path) && (document.Confirmations.Count == 0 || document.RecurrenceEnabled || document.Status == DocumentStatus.Pending));

    private async Task OpenDiagnosticsAsync()
    {
        // The language is resolved once, and the two local helpers capture it, so every translated
        // text and formatted date in the page uses the same language.
        var language = CurrentLanguageKey();
        string DiagnosticsText(string text) => CustomerUiText.Get(text, language);
        string DiagnosticsFormat(string text, params object[] values) => CustomerUiText.Format(text, language, values);
        var workflowApi = $"{_settings.LanbeViaWorkflowApiBaseUrl.Trim().TrimEnd('/')}/health";
        var customerBasis = LANBEVIA.Core.Services.EvidenceClassifier.DescribePublicVerification(BaseUrlLabelText(), PublicVerificationSupportText());
        // When no production root is configured, this falls back to the local package folder name,
        // or to an empty string if that is null.
        var storage = _settings.ProductionStorageRoot.IsEmpty() ? (PublicPackageStorage.LocalFolderName ?? "") : _settings.ProductionStorageRoot;
        // This collects the audit lines, key URLs and each live profile's identity fields. It
        // drops values without text and keeps each distinct line once, which is why the later
        // non-null assertion holds.
        var auditLines = new[] { _verificationAudit.LastAuditLine, _revocations.LastAuditLine, _settings.RawContainerPath, _settings.ExternalPublicUrl, _settings.VerificationBaseUrl }.Concat(_profiles.GetLiveProfiles().SelectMany(p => new[] { p.IdentityProfileSource, p.IdentityProfileCacheState, p.AuditLine })).Where(v => v.HasText()).Distinct();
        // The status label shows progress while the queue, failure and telemetry reads below are
        // awaited.
        MessageLabel.Text = Text("Collecting diagnostics...");
        var queue = (await new LANBEVIA.Core.Services.SyncQueueService(_settings.WorkSyncFolder).GetItemsAsync()).Select(item => CreateDiagnosticsQueueItem(item, language)).ToArray();
        var cloudFailures = (await new LANBEVIA.App.Services.CloudDownloadDiagnosticsStore(_settings).GetFailuresAsync()).Select(failure => new InfoListItem(DiagnosticsFormat("Download: {0}", failure.FileName), DiagnosticsFormat("{0} | Attempts: {1} | Retry: {2}", failure.Message, failure.Attempts, CustomerUiText.FormatLocalDateTime(failure.NextRetryAt, language)))).ToArray();
        // Up to 16 recent timing rows are requested. The first one with category "User" feeds the
        // summary sentence in the page header; otherwise the default sentence stays.
        var performanceRows = await new LANBEVIA.App.Services.PerformanceTelemetryStore(_settings).RecentAsync(16);
        var performanceUser = performanceRows.FirstOrDefault(r => r.Category == "User");
        var performancePanel = "No user-interaction timings have been recorded yet.";
        if (performanceUser is not null)
        {
            // A fresh store instance is created only to report where the telemetry file lives.
            performancePanel = DiagnosticsFormat("Last slow interaction: {0} in {1:0} ms. Telemetry file: {2}. Performance events are operational timings only; legal validity still comes from certificate/PAdES evidence.",
                performanceUser.Operation, performanceUser.DurationMilliseconds, new LANBEVIA.App.Services.PerformanceTelemetryStore(_settings).FilePath);
        }
        // Each raw timing row becomes one item; the per-operation summaries with count, average
        // and P95 are appended after them.
        var performanceItems = performanceRows.Select(entry => new InfoListItem(DiagnosticsFormat("Performance: {0}", entry.Operation), $"{entry.DurationMilliseconds:0.#} ms | {CustomerUiText.FormatLocalDateTime(entry.EndedAt, language)}")).ToList();
        performanceItems.AddRange(LANBEVIA.App.Services.PerformanceTelemetryStore.Summarize(performanceRows).Select(item => new InfoListItem(DiagnosticsFormat("Performance: {0}", item.Operation), DiagnosticsFormat("{0} runs | Average {1:0} ms | P95 {2:0} ms", item.Count, item.AverageMilliseconds, item.P95Milliseconds))));
        // A placeholder row keeps the Performance group from rendering empty when no timings
        // exist.
        if (performanceItems.Count == 0)
            performanceItems.Add(new InfoListItem(DiagnosticsText("Performance data"), DiagnosticsText("No timed operations recorded yet.")));
        // The groups appear in array order; empty queue and failure lists are replaced by single
        // explanatory rows.
        var groups = new[]
        {
            new InfoListGroup(DiagnosticsText("Identity"), [new("Activation", _identityStatus.ActivationStatus), new("Active user", _identityStatus.CurrentUserId), new("Active email", _identityStatus.CurrentEmail), new("License", _licenseStatus.Summary)]),
            new InfoListGroup(DiagnosticsText("LANBEVIA Workflow API (required for login/license)"), [new("Workflow API", $"{workflowApi} | {BaseUrlLabelText()}"), new("Local profile", CommonPaths.Firm), new("DB", "SQLite"), new("Data folder", CommonPaths.DataRoot), new("Last audit", _verificationAudit.LastAuditLine)]),
            new InfoListGroup(DiagnosticsText("Verification URL basis"), [new(DiagnosticsText("Resolved basis"), customerBasis), new(DiagnosticsText("Signing mode"), LANBEVIA.Core.Services.EvidenceClassifier.DescribeSigningMode(_settings.EnableDigitalCertificateSigning))]),
            new InfoListGroup(DiagnosticsText("Cloud / shared folders"), [new("Cloud mode", "LANBEVIA"), new("Workflow shared folder", _settings.LanbeViaWorkflowStorageRoot.Nullable() ?? storage), new("Production folder", storage), new("Processing consolidation", _settings.EnableDocumentConsolidationService ? "Enabled" : "Disabled"), new("Processing folder", ProcessingPackageService.FolderName), new("Work folder", new DepartmentPackageService(_settings).DefaultWorkFolder), new("Sync queue", _settings.WorkSyncFolder), new("Sync queue review", DiagnosticsText(LANBEVIA.Core.Services.SyncQueueService.OperatorReviewRequirement)), new("Download failures", _settings.CloudDownloadFailureFolder), new("Normalized files", _settings.NormalizedDocumentFolder), new("Revocations", _settings.RevocationFolder), new("Acknowledged revocations", _settings.AcknowledgedRevocationFolder), new("Revocation server", _settings.RevocationServerUrl.TrimEnd('/') + "/api/revocations")]),
            new InfoListGroup(DiagnosticsText("Revocation status"), [new(DiagnosticsText("Checked at"), _revocationCheck.CheckedAt?.ToString("dd/MM/yy HH:mm:ss") ?? Text("No online check yet")), new(DiagnosticsText("Result"), _revocationCheck.Message), new(DiagnosticsText("Audit trail"), _revocations.LastAuditLine)]),
            new InfoListGroup(DiagnosticsText("Operational audit"), auditLines.Select(v => new InfoListItem(DiagnosticsText("Operational event"), v!)).ToList()),
            new InfoListGroup(DiagnosticsText("Synchronization queue"), queue.Length == 0 ? [new(DiagnosticsText("Queue empty"), DiagnosticsText("No sync activity"))] : queue),
            new InfoListGroup(DiagnosticsText("Download failures"), cloudFailures.Length == 0 ? [new(DiagnosticsText("No active download failures"), DiagnosticsText("No cloud synchronization activity is awaiting an operational retry."))] : cloudFailures),
            new InfoListGroup(DiagnosticsText("Performance"), performanceItems)
        };
        // Each navigation action pops the diagnostics modal first, so the next screen is not
        // stacked on top of it.
        var actions = new List<InfoListAction>
        {
            new(DiagnosticsText("Health check"), async () =>
            {
                await Navigation.PopModalAsync();
                await OpenHealthCheckAsync();
            }),
            new(DiagnosticsText("Workflow test"), async () =>
            {
                await Navigation.PopModalAsync();
                await OpenWorkflowTestAsync();
            }),
            new(DiagnosticsText("Connection report"), async () =>
            {
                await Navigation.PopModalAsync();
                await OpenConnectionReportAsync();
            }),
            new(DiagnosticsText("Repair connection"), async () =>
            {
                await Navigation.PopModalAsync();
                await OpenConnectionRepairAsync();
            }),
            new(DiagnosticsText("Output dry run"), async () =>
            {
                await Navigation.PopModalAsync();
                await RunOutputDryRunAsync();
            }),
            new(DiagnosticsText("Compact queue"), async () =>
            {
                // Compaction removes duplicate pending items and reports how many went. It
                // refreshes the main page while keeping the selected document, then closes and
                // reopens diagnostics so the queue group shows the compacted state.
                var removed = await _sync.CompactPendingAsync(CancellationToken.None);
                MessageLabel.Text = DiagnosticsFormat("Queue compacted: {0} duplicate item(s) removed.", removed);
                await RefreshAsync(_selectedDocument?.Id, false);
                await Navigation.PopModalAsync();
                await OpenDiagnosticsAsync();
            })
        };
        // The status resets before the modal is pushed, because all data has already been
        // gathered.
        MessageLabel.Text = Text("Ready.");
        await Navigation.PushModalAsync(new InfoListPage(Text("System Diagnostics"), DiagnosticsFormat("LANBEVIA Workflow API is required for login, license, cloud access and workflow operations. {0}", performancePanel), groups) { PreviewEnabled = false, Actions = actions });
    }
}
