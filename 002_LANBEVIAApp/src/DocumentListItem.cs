/*
 * Turns one stored document, its status texts and an optional readiness check into the strings and
 * colours a document list row shows. Every property is computed on each read from `Document`,
 * `Readiness` and the two status strings. `InterfaceLanguage` selects the translation passed to
 * `CustomerUiText` and `CalendarDocumentPresentation`, and `LocalDate` decides which signatures
 * count as today. Most text properties first branch on whether the document is completed (Signed
 * or Synced). After that they fall back to the readiness result, and `FirstCustomerReadinessIssue`
 * turns its first blocking issue into a short label.
 */
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;

namespace LANBEVIA.App;

public sealed record DocumentListItem(
    LANBEVIADocument Document,
    string StatusText,
    string SyncStatusText,
    DocumentReadinessResult? Readiness = null)
{
    /// <summary>
    /// Defaults to English; set it with an init assignment to get translated row text.
    /// </summary>
    public string InterfaceLanguage { get; init; } = "English";
    /// <summary>
    /// Captured once when the item is created, so a row kept past midnight still compares
    /// signatures against the earlier day.
    /// </summary>
    public DateOnly LocalDate { get; init; } = DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// Joins the planned and signed calendar texts and drops any empty one, so a document with no
    /// plan and no signature yields an empty string rather than a bare separator.
    /// </summary>
    public string CalendarDetail => string.Join(" | ", new[]
    {
        CalendarDocumentPresentation.Planned(Document, InterfaceLanguage, includeDate: true),
        CalendarDocumentPresentation.Signed(Document, InterfaceLanguage)
    }.Where(value => !string.IsNullOrEmpty(value)));

    /// <summary>
    /// Three lines, so the planned and signed calendar text appears twice: on the first line and
    /// again at the start of the compact detail line.
    /// </summary>
    public string PresentationDetail => CalendarDetail + "\n" + CompactDetailText + "\n" + ReadinessText;
    private string Text(string value) => CustomerUiText.Get(value, InterfaceLanguage);
    private string Format(string value, params object[] arguments) => CustomerUiText.Format(value, InterfaceLanguage, arguments);
    private bool IsCompleted => Document.Status is DocumentStatus.Signed or DocumentStatus.Synced;
    /// <summary>
    /// Used only for completed documents, where pending output delivery takes precedence over the
    /// plain signed label.
    /// </summary>
    private string CompletedReadinessText => Text(Document.OutputDeliveryPending ? "Output pending" : "Signed");
    public string OriginalFileName => Document.OriginalFileName;
    public string Department
    {
        get
        {
            // A stored name such as "Department 3" has its word translated while the number is
            // kept: the 11-character prefix is cut off, 3 parses, and the result is the localized
            // word plus " 3". Names whose remainder is not an integer are returned unchanged.
            var name = DepartmentDisplay.FromStoredName(Document.Sector);
            if (name.StartsWith("Department ", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(name[11..], out var number))
                return $"{Text("Department")} {number}";
            return name;
        }
    }
    public bool IsTabletEnabled => !Document.TabletDisabled;
    public string TabletVisibilityDescription => $"{OriginalFileName}, {Department}, {CompactStatusLine}";

    public string FileType
    {
        get
        {
            // A stored extension ".pdf" becomes "PDF"; a missing or blank extension is treated as
            // "DOC".
            if (!string.IsNullOrWhiteSpace(Document.OriginalExtension))
                return Document.OriginalExtension.TrimStart('.').ToUpperInvariant();
            return "DOC";
        }
    }

    public string ThumbnailColor
    {
        get
        {
            // Matches the upper-cased `FileType`, so any extension outside PDF, Word or Excel gets
            // the last, default colour.
            return FileType switch
            {
                "PDF" => "#B42318",
                "DOC" or "DOCX" => "#175CD3",
                "XLS" or "XLSX" => "#087443",
                _ => "#475467"
            };
        }
    }

    public string RowBackgroundColor
    {
        get
        {
            // The checks run in priority order: hidden on tablet wins over completed, and
            // completed wins over not ready. A null `Readiness` counts as ready and gets the plain
            // row colour.
            if (Document.TabletDisabled)
                return "#F8FAFC";
            if (Document.Status is DocumentStatus.Signed or DocumentStatus.Synced)
                return "#F2FFF7";
            return Readiness?.ReadyForTablet == false ? "#FFF7ED" : "#FFFFFF";
        }
    }

    public string RowStrokeColor
    {
        get
        {
            // Uses the same priority order as `RowBackgroundColor`, so fill and border always come
            // from the same branch.
            if (Document.TabletDisabled)
                return "#D0D5DD";
            if (Document.Status is DocumentStatus.Signed or DocumentStatus.Synced)
                return "#7CD4A3";
            return Readiness?.ReadyForTablet == false ? "#FDBA74" : "#DDE5EF";
        }
    }

    public string Badges
    {
        get
        {
            var badges = new List<string>();

            // Only open documents get a readiness badge. Without a readiness result none is added,
            // so the row can still fall through to the final "Ready".
            if (Readiness is not null && !IsCompleted)
                badges.Add(Readiness.ReadyForTablet ? "Ready" : FirstCustomerReadinessIssue());

            if (Document.SignedAt is { } signedAt)
            {
                var signedLocal = signedAt.LocalDateTime;
                // `SignedAt` is converted to local time before its date is compared with
                // `LocalDate`.
                if (DateOnly.FromDateTime(signedLocal) == LocalDate)
                    badges.Add("Today");
            }

            if (Document.RecurrenceEnabled)
                badges.Add("Recurring");

            if (Document.TabletDisabled)
                badges.Add("Hidden on tablet");

            if (Document.Status is DocumentStatus.Signed or DocumentStatus.Synced)
            {
                badges.Add("Signed");
                if (Document.OutputDeliveryPending)
                    badges.Add("Output pending");
            }

            // `All` is true for an empty area list, so a document with no fields gets both
            // "Missing signature" and "Missing checkbox".
            if (!IsCompleted && Document.Areas.All(area => area.Kind != SignatureAreaKind.Signature))
                badges.Add("Missing signature");

            if (!IsCompleted && Document.Areas.All(area => area.Kind != SignatureAreaKind.Done))
                badges.Add("Missing checkbox");

            if (Document.TabletDisabled)
                badges.Add("Not assigned");

            // The sync text is matched by substring, without regard to case, so any status
            // containing "queued", "pending" or "failed" adds the badge.
            if (SyncStatusText.Contains("Queued", StringComparison.OrdinalIgnoreCase) ||
                SyncStatusText.Contains("pending", StringComparison.OrdinalIgnoreCase) ||
                SyncStatusText.Contains("failed", StringComparison.OrdinalIgnoreCase))
                badges.Add("Sync pending");

            // Several checks can add the same label. For example, a readiness issue mapped to
            // "Missing signature" and the area check both add it, so case-insensitive `Distinct`
            // keeps one of each. A document with no badges at all shows "Ready".
            return badges.Count > 0
                ? string.Join("  |  ", badges.Distinct(StringComparer.OrdinalIgnoreCase))
                : "Ready";
        }
    }

    public string ReadinessText
    {
        get
        {
            if (!IsCompleted)
            {
                if (Readiness is null)
                    return "Readiness not checked";

                // When the document is not ready, the first blocking issue is shown. If there is
                // none, the first warning is shown instead, and "Needs review" covers a result
                // with neither.
                return Readiness.ReadyForTablet
                    ? Readiness.ProgressText + " | ready for tablet"
                    : "Action: " + (Readiness.BlockingIssues.FirstOrDefault() ?? Readiness.Warnings.FirstOrDefault() ?? "Needs review");
            }

            return CompletedReadinessText + " | " + SyncStatusText;
        }
    }

    public string ReadinessColor
    {
        get
        {
            if (!IsCompleted)
            {
                if (Readiness is null)
                    return "#667085";

                // Completed documents skip this branch, so readiness never colours a signed row.
                return Readiness.ReadyForTablet ? "#136F38" : "#B42318";
            }

            return Document.OutputDeliveryPending ? "#9A3412" : "#136F38";
        }
    }

    public string HistoryText
    {
        get
        {
            // The confirmation with the newest `ConfirmedAt` is used. Without any confirmations
            // only the signed calendar text is returned.
            var latest = Document.Confirmations
                .OrderByDescending(confirmation => confirmation.ConfirmedAt)
                .FirstOrDefault();
            if (latest is null)
                return CalendarDocumentPresentation.Signed(Document, InterfaceLanguage);
            var signer = string.IsNullOrWhiteSpace(latest.SignerName) ? "Unknown signer" : latest.SignerName;
            return $"{CalendarDocumentPresentation.Signed(Document, InterfaceLanguage)} | {signer} | {CustomerUiText.FormatLocalDateTime(latest.ConfirmedAt, InterfaceLanguage)}";
        }
    }

    public string CompactDetailText
    {
        get
        {
            // Same precedence as `CompactStatusLine` (completed, then unchecked, then ready, then
            // first issue), but these labels stay untranslated.
            var readiness = IsCompleted
                ? CompletedReadinessText
                : Readiness is null ? "Readiness not checked" : Readiness.ReadyForTablet ? "Ready" : FirstCustomerReadinessIssue();
            var latest = Document.Confirmations
                .OrderByDescending(confirmation => confirmation.ConfirmedAt)
                .FirstOrDefault();
            if (latest is null)
                return $"{CalendarDetail} | {readiness} | {Document.Areas.Count} fields";
            var signer = string.IsNullOrWhiteSpace(latest.SignerName) ? "Unknown signer" : latest.SignerName;
            return $"{CalendarDetail} | {readiness} | {signer} | {CustomerUiText.FormatLocalDateTime(latest.ConfirmedAt, InterfaceLanguage)}";
        }
    }

    public string CompactStatusLine
    {
        get
        {
            var readiness = IsCompleted
                ? CompletedReadinessText
                : Readiness is null ? Text("Needs check") : Readiness.ReadyForTablet ? Text("Ready") : FirstCustomerReadinessIssue();
            // Picks the singular pattern only for exactly one area; zero areas reads "0 fields".
            var fields = Format(Document.Areas.Count == 1 ? "{0} field" : "{0} fields", Document.Areas.Count);
            // Recurring documents show only the calendar text and readiness, with no field count
            // or timestamp. The calendar text is the signed one when completed, otherwise the
            // planned one.
            if (Document.RecurrenceEnabled)
                return (IsCompleted ? CalendarDocumentPresentation.Signed(Document, InterfaceLanguage) : CalendarDocumentPresentation.Planned(Document, InterfaceLanguage, includeDate: true))
                    + " | " + readiness;
            // When a signature time exists it wins, even if the document is hidden. The hidden
            // marker appears only on unsigned rows.
            return Document.SignedAt is { } signedAt
                ? $"{CalendarDocumentPresentation.Signed(Document, InterfaceLanguage)} | {readiness} | {CustomerUiText.FormatLocalDateTime(signedAt, InterfaceLanguage)}"
                : Document.TabletDisabled
                    ? $"{readiness} | {Text("hidden on tablet")} | {fields}"
                    : $"{readiness} | {fields}";
        }
    }

    private string FirstCustomerReadinessIssue()
    {
        // Only the first blocking issue is inspected; no readiness result or no issues gives an
        // empty string and so "Needs setup".
        var issue = Readiness?.BlockingIssues.FirstOrDefault() ?? "";
        // The checks run in this order, so an issue mentioning both a signature and a check maps
        // to "Missing signature". The "check" test also matches longer words such as "checkbox".
        if (issue.Contains("signature", StringComparison.OrdinalIgnoreCase))
            return Text("Missing signature");
        if (issue.Contains("check", StringComparison.OrdinalIgnoreCase))
            return Text("Missing checkbox");
        if (issue.Contains("Visible on tablet", StringComparison.OrdinalIgnoreCase) ||
            issue.Contains("Released to tablet", StringComparison.OrdinalIgnoreCase))
            return Text("Not assigned");
        if (issue.Contains("sync", StringComparison.OrdinalIgnoreCase))
            return Text("Sync pending");
        return Text("Needs setup");
    }
}
