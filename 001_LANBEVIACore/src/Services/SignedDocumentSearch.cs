/*
 * Searches signed PDF documents and returns those with at least one signature confirmation that
 * passes a filter. Query first validates and trims the filter. It then indexes submissions,
 * decisions and occurrences from the snapshot. Ordinary documents are searched first. Each
 * recurring week output stream follows, using only its highest revision and only if that revision
 * passes the structural and history checks and can be projected into a document. Search appends to
 * one shared results list, which is sorted once at the end.
 */
namespace LANBEVIA.Core.Services;

using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Searches signed documents by immutable confirmation facts.</summary>
public static partial class SignedDocumentSearch
{
    /// <summary>Queries immutable signature-capture facts in a loaded snapshot.</summary>
    public static IReadOnlyList<SignedDocumentSearchResult> Query(
        LANBEVIADataSet snapshot,
        SignedDocumentSearchFilter filter)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(filter);
        // Validation runs on the untrimmed filter; trimming below touches only the text fields.
        Validate(filter);

        // Text becomes "" when null so CaptureMatches can read Text.Length directly, while null
        // names and signer stay null and are treated as no constraint.
        filter = filter with
        {
            DepartmentName = filter.DepartmentName?.Trim(),
            FileName = filter.FileName?.Trim(),
            Signer = filter.Signer?.Trim(),
            Text = filter.Text?.Trim() ?? ""
        };
        var results = new List<SignedDocumentSearchResult>();

        // Null rows are dropped before indexing. Lookups return an empty sequence for a missing
        // key, so the Count checks in HistoryValid can detect absent rows as well as duplicates.
        var submissions = (snapshot.RecurringTaskSubmissions
            ?? Array.Empty<RecurringTaskSubmission>())
            .Where(item => item is not null).ToArray();
        var submissionIndex = submissions.ToLookup(item => item.Id);
        // Keyed by the confirmation's own Id, so HistoryValid can require that each confirmation
        // Id occurs on exactly one submission.
        var captureIndex = submissions.Where(item => item.Confirmation is not null)
            .ToLookup(item => item.Confirmation!.Id);
        var decisionIndex = (snapshot.RecurringSubmissionDecisions
            ?? Array.Empty<RecurringSubmissionDecision>())
            .Where(item => item is not null).ToLookup(item => item.SubmissionId);
        var occurrenceIndex = (snapshot.RecurringTaskOccurrences
            ?? Array.Empty<RecurringTaskOccurrence>())
            .Where(item => item is not null).ToLookup(item => item.Id);

        foreach (LANBEVIADocument? document in snapshot.Documents ?? Array.Empty<LANBEVIADocument>())
        {
            // The ordinary pass covers only documents with recurring tasks disabled and no output
            // week; they get no week, revision 0 and a department from OrdinaryDepartment.
            if (document is not null && !document.RecurringTasksEnabled
                && document.RecurringOutputWeek is null)
            {
                Search(document, null, 0,
                    OrdinaryDepartment(snapshot, document), results, filter,
                    submissionIndex, decisionIndex, occurrenceIndex,
                    captureIndex);
            }
        }

        foreach (var stream in (snapshot.RecurringWeekOutputs
            ?? Array.Empty<RecurringWeekOutput>())
            .Where(output => output?.Key is not null)
            .GroupBy(output => output.Key))
        {
            // A malformed key discards the whole stream, every revision included.
            if (!ValidWeek(stream.Key)) continue;
            // Only the highest revision is searched. If several rows share it, they must all agree
            // through SameOutput, or the stream is dropped with no fallback to an older revision;
            // for example, revisions 1, 2, 2 with differing hashes at 2 yield nothing.
            long revision = stream.Max(output => output.Revision);
            RecurringWeekOutput[] revisions = stream
                .Where(output => output.Revision == revision).ToArray();
            RecurringWeekOutput output = revisions[0];
            if (!ValidOutput(output) || revisions.Any(item => !SameOutput(output, item))
                || !HistoryValid(output, submissionIndex, decisionIndex,
                    occurrenceIndex, captureIndex))
            {
                continue;
            }
            // A null projection, including one caused by a caught exception, skips the stream.
            LANBEVIADocument? document = Project(snapshot, output);
            if (document is not null)
            {
                Search(document, output.Key, output.Revision,
                    output.Key.DepartmentId, results, filter,
                    submissionIndex, decisionIndex, occurrenceIndex,
                    captureIndex);
            }
        }

        // Newest matched confirmation first, then file name ignoring case, then document id as a
        // final tie-break.
        return Array.AsReadOnly(results
            .OrderByDescending(result => result.MatchedConfirmedAt)
            .ThenBy(result => result.Document.OriginalFileName,
                StringComparer.OrdinalIgnoreCase)
            .ThenBy(result => result.DocumentId)
            .ToArray());
    }

    /// <summary>
    /// Accepts an output only if every included submission has exactly one submission row, one
    /// Accepted decision, one confirmation whose Id equals the submission Id with a set time and
    /// matching template revision, and one occurrence in this week key. One failing submission
    /// rejects the whole output.
    /// </summary>
    private static bool HistoryValid(RecurringWeekOutput output,
        ILookup<Guid, RecurringTaskSubmission> submissions,
        ILookup<Guid, RecurringSubmissionDecision> decisions,
        ILookup<Guid, RecurringTaskOccurrence> occurrences,
        ILookup<Guid, RecurringTaskSubmission> captures)
    {
        foreach (var submissionId in output.IncludedSubmissionIds)
        {
            var submissionRows = submissions[submissionId];
            var decisionRows = decisions[submissionId];
            if (submissionRows.Count() != 1 || decisionRows.Count() != 1 ||
                decisionRows.First().Disposition !=
                RecurringAdmissionDisposition.Accepted)
            {
                return false;
            }

            var submission = submissionRows.First();
            SignatureConfirmation? capture = submission.Confirmation;
            var occurrenceRows = occurrences[submission.OccurrenceId];
            if (capture is null || capture.Id != submissionId ||
                capture.ConfirmedAt == default ||
                captures[submissionId].Count() != 1 ||
                submission.TemplateRevision != output.Key.TemplateRevision ||
                capture.ExpectedDocumentRevision != output.Key.TemplateRevision ||
                occurrenceRows.Count() != 1 ||
                occurrenceRows.First().WeekKey != output.Key)
            {
                return false;
            }

            // The scheduled date must fall in the key's ISO week. For example, 2024-12-30 is ISO
            // 2025 week 1, so the key needs IsoYear 2025 and IsoWeek 1, not 2024.
            DateOnly scheduledDate = occurrenceRows.First().ScheduledDate;
            IsoWeekIdentity scheduledWeek = IsoWeekIdentity.FromDate(scheduledDate);
            if (scheduledDate == default ||
                scheduledWeek.WeekYear != output.Key.IsoYear ||
                scheduledWeek.WeekNumber != output.Key.IsoWeek)
            {
                return false;
            }
        }

        return true;
    }

    private static void Search(LANBEVIADocument document,
        RecurringWeekKey? week, long revision, int? department,
        List<SignedDocumentSearchResult> results,
        SignedDocumentSearchFilter filter,
        ILookup<Guid, RecurringTaskSubmission> submissions,
        ILookup<Guid, RecurringSubmissionDecision> decisions,
        ILookup<Guid, RecurringTaskOccurrence> occurrences,
        ILookup<Guid, RecurringTaskSubmission> captures)
    {
        // Document-level gate: any failure adds nothing. A null department never equals a
        // requested DepartmentId, so an ordinary document whose department cannot be resolved is
        // excluded whenever that filter is set.
        if (document.IsPrivateDraft || document.Id == Guid.Empty ||
            !document.SignedAt.HasValue ||
            string.IsNullOrWhiteSpace(document.SignedCopyPath) ||
            !document.SignedCopyPath.EndsWith(".pdf",
                StringComparison.OrdinalIgnoreCase) ||
            filter.DepartmentId is { } expectedDepartment &&
            department != expectedDepartment ||
            !string.IsNullOrEmpty(filter.DepartmentName) &&
            !string.Equals(document.Sector, filter.DepartmentName,
                StringComparison.OrdinalIgnoreCase) ||
            !FileMatches(document, filter.FileName))
        {
            return;
        }

        var matches = new List<(SignatureConfirmation Capture,
            DateOnly? Work, DateOnly Search)>();
        foreach (SignatureConfirmation? capture in document.Confirmations
            ?? Array.Empty<SignatureConfirmation>())
        {
            // Captures without an identity or confirmation time are ignored.
            if (capture is null || capture.Id == Guid.Empty ||
                capture.ConfirmedAt == default)
            {
                continue;
            }
            // Week outputs take the work date from the submission's scheduled occurrence, legacy
            // recurring documents take it from LegacyWorkDate, and non-recurring documents have
            // none.
            DateOnly? work = week is null
                ? document.RecurrenceEnabled
                    ? LegacyWorkDate(document, capture)
                    : null
                : occurrences[submissions[capture.Id].First().OccurrenceId]
                    .First().ScheduledDate;
            // The default search date is the calendar date of ConfirmedAt, with no time zone
            // conversion.
            DateOnly search = DateOnly.FromDateTime(capture.ConfirmedAt.Date);
            if (week is not null || document.RecurrenceEnabled)
            {
                // Under the scheduled-workday basis, recurring captures are matched by work date
                // instead. A capture confirmed 2025-03-10 for work scheduled 2025-03-07 then
                // matches a 2025-03-07 to 2025-03-07 range, and a capture with no work date is
                // skipped.
                if (filter.DateBasis ==
                    SignedDocumentSearchDateBasis.ScheduledWorkdayForRecurring)
                {
                    if (work is null) continue;
                    search = work.Value;
                }
            }
            if (CaptureMatches(capture, document, filter, search))
            {
                matches.Add((capture, work, search));
            }
        }
        // Newest capture first, with Id breaking ties. The first capture supplies the result's
        // matched work and search dates.
        var ordered = matches.OrderByDescending(match => match.Capture.ConfirmedAt)
            .ThenBy(match => match.Capture.Id).ToArray();
        if (ordered.Length == 0) return;

        // A missing hash or sector becomes an empty string in the result.
        results.Add(new SignedDocumentSearchResult(document, week, revision,
            document.SignedPayloadHash ?? "", department,
            document.Sector ?? "",
            Array.AsReadOnly(ordered.Select(match => match.Capture).ToArray()))
        { MatchedWorkDate = ordered[0].Work,
            MatchedSearchDate = ordered[0].Search });
    }

    private static bool CaptureMatches(SignatureConfirmation capture,
        LANBEVIADocument document, SignedDocumentSearchFilter filter, DateOnly date)
    {
        // Both range ends are inclusive.
        if (filter.FromDate is { } start && date < start
            || filter.ToDate is { } end && date > end)
            return false;
        if (filter.IsoYear is { } year)
        {
            // Compares ISO week-year, not calendar year. Validate guarantees IsoWeek is set
            // whenever IsoYear is.
            var week = IsoWeekIdentity.FromDate(date);
            if (week.WeekYear != year ||
                week.WeekNumber != filter.IsoWeek)
                return false;
        }
        // The signer filter must match the signer name. A non-empty Text must match either a file
        // name or the signer name.
        return Contains(capture.SignerName, filter.Signer)
            && (filter.Text.Length == 0 || FileMatches(document, filter.Text)
                || Contains(capture.SignerName, filter.Text));
    }

    /// <summary>
    /// Empty text matches everything. Otherwise it is a case-insensitive substring of the original
    /// name or of the signed copy's file name.
    /// </summary>
    private static bool FileMatches(LANBEVIADocument document, string text) =>
        string.IsNullOrEmpty(text) ||
        Contains(document.OriginalFileName, text) ||
        Contains(System.IO.Path.GetFileName(document.SignedCopyPath), text);

    /// <summary>
    /// Empty text always matches, and a null value never matches non-empty text.
    /// </summary>
    private static bool Contains(string? value, string text) =>
        string.IsNullOrEmpty(text) ||
        (value?.Contains(text, StringComparison.OrdinalIgnoreCase) ?? false);

    private static int? OrdinaryDepartment(LANBEVIADataSet data,
        LANBEVIADocument document)
    {
        // A positive recurrence department wins. Otherwise the sector name must map to exactly one
        // positive key. Take(2) is enough to detect ambiguity, so sectors {3:"Kitchen",
        // 7:"kitchen"} with sector "Kitchen" give null.
        if (document.RecurrenceDepartmentId > 0)
        {
            return document.RecurrenceDepartmentId;
        }
        var matches = (data.SectorNames ?? new Dictionary<int, string>())
            .Where(pair => pair.Key > 0 && string.Equals(
                pair.Value, document.Sector, StringComparison.OrdinalIgnoreCase))
            .Select(pair => pair.Key).Take(2).ToArray();
        return matches.Length == 1 ? matches[0] : null;
    }

    /// <summary>
    /// The upper bound comes from ISOWeek.GetWeeksInYear, so week 53 is valid for 2026 but not for
    /// 2025.
    /// </summary>
    private static bool ValidWeek(RecurringWeekKey key) =>
        key.SeriesId != Guid.Empty &&
        !string.IsNullOrWhiteSpace(key.TemplateRevision) &&
        key.DepartmentId > 0 && key.IsoYear is >= 1 and <= 9999 &&
        key.IsoWeek >= 1 && key.IsoWeek <=
            System.Globalization.ISOWeek.GetWeeksInYear(key.IsoYear);

    /// <summary>
    /// Requires a positive revision, a .pdf path, a 64-character hex hash, and a non-empty set of
    /// distinct, non-empty submission ids.
    /// </summary>
    private static bool ValidOutput(RecurringWeekOutput output) =>
        output.Revision > 0 && !string.IsNullOrWhiteSpace(output.Path) &&
        output.Path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) &&
        output.Hash is { Length: 64 } &&
        output.Hash.All(Uri.IsHexDigit) &&
        output.IncludedSubmissionIds is { Count: > 0 } &&
        !output.IncludedSubmissionIds.Contains(Guid.Empty) &&
        output.IncludedSubmissionIds.Distinct().Count() ==
            output.IncludedSubmissionIds.Count;

    /// <summary>
    /// Path is compared case-sensitively and hash case-insensitively. Included ids are compared
    /// after sorting, so their order does not matter.
    /// </summary>
    private static bool SameOutput(RecurringWeekOutput first,
        RecurringWeekOutput other) => ValidOutput(other) &&
        first.Path == other.Path &&
        string.Equals(first.Hash, other.Hash,
            StringComparison.OrdinalIgnoreCase) &&
        first.IncludedSubmissionIds.Order()
            .SequenceEqual(other.IncludedSubmissionIds.Order());

    private static LANBEVIADocument? Project(LANBEVIADataSet data,
        RecurringWeekOutput output)
    {
        // Only these exception types are swallowed; any other propagates out of Query.
        try { return RecurringWeekArchiveProjection.Document(data, output); }
        catch (Exception exception) when (exception is
            InvalidOperationException or ArgumentException or
                NullReferenceException or
                System.Collections.Generic.KeyNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Rejects an undefined date basis, a reversed range, IsoYear without IsoWeek or the reverse,
    /// an out-of-range year or week, an ISO week combined with a date range, and a non-positive
    /// department. Each failure throws ArgumentException naming filter.
    /// </summary>
    private static void Validate(SignedDocumentSearchFilter filter)
    {
        if (!Enum.IsDefined(filter.DateBasis))
            throw new ArgumentException(
                "Choose a valid search date basis.", nameof(filter));
        if (filter.FromDate is { } start && filter.ToDate is { } end &&
            start > end)
            throw new ArgumentException(
                "The signed-date range is reversed.", nameof(filter));
        if (filter.IsoYear.HasValue != filter.IsoWeek.HasValue ||
            filter.IsoYear is { } year && (year is < 1 or > 9999 ||
                filter.IsoWeek is < 1 || filter.IsoWeek is { } week &&
                week > System.Globalization.ISOWeek.GetWeeksInYear(year)))
            throw new ArgumentException(
                "Choose a valid ISO year and week together.", nameof(filter));
        if (filter.IsoYear.HasValue &&
            (filter.FromDate.HasValue || filter.ToDate.HasValue))
            throw new ArgumentException(
                "Choose either a signed-date range or an ISO year and week.",
                nameof(filter));
        if (filter.DepartmentId is <= 0)
            throw new ArgumentException(
                "Choose a positive department identity.", nameof(filter));
    }
}
