/*
 * Decides whether a document may be handed to a tablet for signing by turning document state, its
 * sync-queue counts and environment options into a scored readiness result. The public Analyze
 * counts this document's queue items and passes the counts to the internal overload. That overload
 * runs pass/fail checks, where each failure becomes a blocker, then adds warnings and folds in the
 * quality analyzer's issues. It then computes a score from 0 to 100. For recurring documents, the
 * required fields come from the areas assigned to the work date's weekday. A document is ready
 * only when no blockers remain.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Platform;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;
using Microsoft.Win32;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;
using SkiaSharp;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Rendering.Skia;
using ZXing;
using GraphicsSize = Microsoft.Maui.Graphics.Size;
using GridLength = Microsoft.Maui.GridLength;
using MauiApp = Microsoft.Maui.Controls.Application;
using MauiBorder = Microsoft.Maui.Controls.Border;
using MauiGrid = Microsoft.Maui.Controls.Grid;
using MauiImage = Microsoft.Maui.Controls.Image;
using MauiRectangle = Microsoft.Maui.Graphics.Rect;

namespace LANBEVIA.App;

public sealed record DocumentQualityReport(
    int Score,
    bool CanRelease,
    string Summary,
    IReadOnlyList<DocumentQualityIssue> Issues);

public sealed record DocumentQualityIssue(
    QualitySeverity Severity,
    string Title,
    string Detail);

public static class DocumentReadinessAnalyzer
{
    /// <summary>
    /// Signed or synced documents never need setup, whatever the readiness says; any other status
    /// needs setup only when the document is not ready for tablet.
    /// </summary>
    public static bool NeedsSetup(LANBEVIADocument document, DocumentReadinessResult readiness)
        => document.Status is not (DocumentStatus.Signed or DocumentStatus.Synced) && !readiness.ReadyForTablet;

    /// <summary>
    /// "Pending" counts every item for this document that is not Synced, so failed items are
    /// counted in both numbers. For example, one Pending and one Failed item give pending 2 and
    /// failed 1.
    /// </summary>
    public static DocumentReadinessResult Analyze(
        LANBEVIADocument document,
        LANBEVIADataSet data,
        DocumentReadinessOptions options)
        => Analyze(
            document,
            options,
            data.SyncQueue.Count(item => item.DocumentId == document.Id && item.State != SyncState.Synced),
            data.SyncQueue.Count(item => item.DocumentId == document.Id && item.State == SyncState.Failed));

    internal static DocumentReadinessResult Analyze(
        LANBEVIADocument document,
        DocumentReadinessOptions options,
        int pendingQueue,
        int failedQueue)
    {
        var blockers = new List<string>();
        var warnings = new List<string>();
        var checklist = new List<DocumentReadinessCheck>();
        var requiredAreas = CurrentRequiredAreas(document, options.Today).ToArray();
        // A required area counts as complete when at least one confirmation covers it, as decided
        // by SignatureFieldCoverage.Covers.
        var completeAreas = requiredAreas.Count(area => document.Confirmations.Any(confirmation => ConfirmationCoversArea(document, confirmation, area.Id)));
        var quality = DocumentQualityAnalyzer.Analyze(document);

        // The order of these calls sets the order of both the checklist and the blocker messages.
        AddCheck(checklist, blockers, !document.IsPrivateDraft, "Published version", "Publish the private draft before tablet use.");
        AddCheck(checklist, blockers, document.SupersededByDocumentId is null, "Current version", "Use the replacement version.");
        AddCheck(checklist, blockers, !DocumentWorkflowService.HasOpenException(document, options.Today), "Exceptions resolved", "A supervisor must resolve the reported exception.");
        var readyForWork = document.Status == DocumentStatus.ReadyToSign;
        AddCheck(checklist, blockers, readyForWork, readyForWork ? "Document is ready to sign" : "Document is not ready to sign", $"Status is {document.Status}.");
        AddCheck(checklist, blockers, !document.TabletDisabled, "Visible on tablet", "Document is disabled for tablet.");
        AddCheck(checklist, blockers, document.Areas.Count > 0, "Fields are placed", "No signature, name, date, text, or check fields are placed.");
        // For a recurring document, an empty required set means nothing is assigned to the work
        // date's weekday.
        AddCheck(checklist, blockers, requiredAreas.Length > 0, "Required fields are available", document.RecurrenceEnabled ? "No fields are assigned to the current recurring day." : "No required signature/name/date/check fields are placed.");
        AddCheck(checklist, blockers, options.OutputFolderWritable, "Output folder is writable", options.OutputFolderDetail);
        if (options.IncludeReleaseApproval)
        {
            // The check appears only when IncludeReleaseApproval is set, and it passes
            // automatically when approval is not required.
            AddCheck(checklist, blockers, !options.RequireReleaseApproval || document.TabletReleaseApproved, "Released to tablet", "Release approval is enabled and this document is not released.");
        }

        if (document.RecurrenceEnabled)
        {
            // An unparsable work date still yields required areas, because they fall back to
            // today's weekday, so only this check blocks such a document.
            AddCheck(checklist, blockers, DateOnly.TryParse(document.RecurrenceWorkDate, out _), "Recurring date is valid", "Recurring work date is missing or invalid.");
        }

        AddWarning(warnings, document.Areas.Any(area => area.Kind == SignatureAreaKind.Signature), "No signature field is placed. This is fine only for check-only documents.");
        AddWarning(warnings, document.Areas.Any(area => area.Kind == SignatureAreaKind.Name), "No name field is placed.");
        AddWarning(warnings, document.Areas.Any(area => area.Kind == SignatureAreaKind.Date), "No date field is placed.");
        // AddWarning records the message when the condition is false, so this warns only when
        // pending is above zero.
        AddWarning(warnings, pendingQueue == 0, $"{pendingQueue} sync item(s) are waiting for this document.");
        AddWarning(warnings, failedQueue == 0, $"{failedQueue} sync item(s) failed for this document.");
        // Being offline is worth a warning only while there is queued work to upload.
        AddWarning(warnings, options.NetworkOnline || pendingQueue == 0, "Device is offline; changes will upload after reconnection.");
        AddWarning(warnings, options.CloudConfigured, "Cloud sync is not configured. LAN/offline transfer can still be used.");
        // Quality issues of Blocker severity make the document not ready; all other severities
        // become warnings. Both kinds also lower the score through the counts below.
        foreach (var issue in quality.Issues)
        {
            if (issue.Severity == QualitySeverity.Blocker)
            {
                blockers.Add($"{issue.Title}: {issue.Detail}");
            }
            else
            {
                warnings.Add($"{issue.Title}: {issue.Detail}");
            }
        }

        // Example: 1 blocker and 2 warnings give 100 - 18 - 8 = 74. The score is then capped at
        // the quality score. If 2 of 4 required fields are complete, the weak rate is 0.5, which
        // subtracts 5 and gives 69.
        var score = 100
            - blockers.Count * 18
            - warnings.Count * 4;
        score = Math.Min(score, quality.Score);
        if (requiredAreas.Length > 0)
        {
            var weakFieldRate = 1.0 - completeAreas / (double)requiredAreas.Length;
            score -= (int)Math.Round(weakFieldRate * 10.0);
        }
        // The clamp matters because enough blockers push the score negative; for example, 6
        // blockers alone give -8, which becomes 0.
        score = Math.Clamp(score, 0, 100);

        // Readiness depends only on the blocker count, never on the score.
        var ready = blockers.Count == 0;
        var completeness = requiredAreas.Length == 0
            ? "No required fields"
            : $"{completeAreas}/{requiredAreas.Length} required fields complete";
        var readinessSummary = ready
            ? $"Ready for tablet | {completeness} | Score {score}/100"
            : $"Needs attention | {blockers.Count} blocker(s) | Score {score}/100";
        return new DocumentReadinessResult(
            score,
            ready,
            requiredAreas.Length,
            completeAreas,
            pendingQueue,
            failedQueue,
            completeness,
            readinessSummary,
            blockers,
            warnings,
            checklist);
    }

    private static IEnumerable<SignatureArea> CurrentRequiredAreas(LANBEVIADocument document, DateOnly today)
    {
        if (!document.RecurrenceEnabled)
        {
            return document.Areas.Where(area => area.Kind is SignatureAreaKind.Signature or SignatureAreaKind.Name or SignatureAreaKind.Date or SignatureAreaKind.Done);
        }

        // A missing or invalid work date falls back to today, so a weekday is always available.
        var workDate = DateOnly.TryParse(document.RecurrenceWorkDate, out var parsed) ? parsed : today;
        // DayOfWeek values, Sunday 0 through Saturday 6, are the keys of the recurrence maps.
        var areaIds = RecurringAreaIdsForDay(document, (int)workDate.DayOfWeek).ToHashSet();
        return document.Areas.Where(area => areaIds.Contains(area.Id));
    }

    private static IReadOnlyList<Guid> RecurringAreaIdsForDay(LANBEVIADocument document, int day)
    {
        // A non-empty group list for the day takes precedence; empty GUIDs are dropped and
        // duplicates removed. Otherwise the single-area map is used, and an empty GUID there means
        // no area.
        if (document.RecurrenceDayAreaGroups.TryGetValue(day, out var areaIds) && areaIds.Count > 0)
        {
            return areaIds.Where(areaId => areaId != Guid.Empty).Distinct().ToArray();
        }

        return document.RecurrenceDayAreaIds.TryGetValue(day, out var areaId) && areaId != Guid.Empty
            ? [areaId]
            : Array.Empty<Guid>();
    }

    private static bool ConfirmationCoversArea(LANBEVIADocument document, SignatureConfirmation confirmation, Guid areaId)
        => SignatureFieldCoverage.Covers(document, confirmation, areaId);

    private static void AddCheck(List<DocumentReadinessCheck> checklist, List<string> blockers, bool passed, string title, string detail)
    {
        // A passing check shows "OK" instead of its failure detail, and only failing checks become
        // blockers, formatted as "title: detail".
        checklist.Add(new DocumentReadinessCheck(title, passed, passed ? "OK" : detail));
        if (!passed)
        {
            blockers.Add($"{title}: {detail}");
        }
    }

    private static void AddWarning(List<string> warnings, bool condition, string message)
    {
        if (!condition)
        {
            warnings.Add(message);
        }
    }
}

/// <summary>
/// Environment and policy inputs for the internal Analyze. Today supplies the weekday fallback for
/// recurring documents, and OutputFolderDetail is the text shown when the folder is not writable.
/// </summary>
public sealed record DocumentReadinessOptions(
    DateOnly Today,
    bool RequireReleaseApproval,
    bool IncludeReleaseApproval,
    bool OutputFolderWritable,
    string OutputFolderDetail,
    bool CloudConfigured,
    bool NetworkOnline);
