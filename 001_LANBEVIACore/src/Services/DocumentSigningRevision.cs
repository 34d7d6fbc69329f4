using LANBEVIA.Core.Models;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LANBEVIA.Core.Services;

/// <summary>
/// Computes a cryptographic revision of a document's content and signing layout.
/// </summary>
public static class DocumentSigningRevision
{
    /// <summary>Checks the signer's independently captured fields against the current list authority.</summary>
    /// <returns><see langword="true"/> only when both field layouts still have matching top-level field kinds.</returns>
    public static bool CapturedFieldsMatch(
        LANBEVIADocument authoritative, LANBEVIADocument captured, IReadOnlyList<SignatureConfirmation> confirmations)
    {
        // Areas are compared separately below, so the captured areas are swapped in here and only
        // the settings that do not involve areas are checked.
        if (!LayoutMatches(authoritative, captured with { Areas = authoritative.Areas }) ||
            authoritative.Areas.Count != captured.Areas.Count)
            return false;
        var capturedById = new Dictionary<Guid, SignatureArea>();
        // A duplicate area identifier in the captured copy makes the lookup ambiguous, so it
        // counts as a mismatch.
        foreach (var area in captured.Areas)
            if (!capturedById.TryAdd(area.Id, area))
                return false;
        var seen = new HashSet<Guid>();
        foreach (var area in authoritative.Areas)
            if (!seen.Add(area.Id) || !capturedById.TryGetValue(area.Id, out var snapshot) || snapshot.Kind != area.Kind)
                return false;
        return confirmations.All(confirmation =>
        {
            // A confirmation must refer to an area that exists in both copies.
            if (!authoritative.Areas.Any(area => area.Id == confirmation.AreaId) ||
                !captured.Areas.Any(area => area.Id == confirmation.AreaId))
                return false;
            // The lock flag is cleared on both sides so that a local lock never counts as a
            // difference.
            var currentProofs = SignatureFieldCoverage.Areas(authoritative, confirmation)
                .Select(area => area with { IsLocked = false })
                .OrderBy(area => area.Id)
                .ToArray();
            var capturedProofs = SignatureFieldCoverage.Areas(captured, confirmation)
                .Select(area => area with { IsLocked = false })
                .OrderBy(area => area.Id)
                .ToArray();
            // If no area is covered, there is nothing to prove, so this counts as a mismatch
            // rather than trivially equal.
            return currentProofs.Length > 0 && currentProofs.SequenceEqual(capturedProofs);
        });
    }

    /// <summary>Checks every configuration the row recurrence invariant depends on.</summary>
    public static bool LayoutMatches(LANBEVIADocument left, LANBEVIADocument right)
    {
        if (!string.Equals(left.SignatureInkColor, right.SignatureInkColor, StringComparison.OrdinalIgnoreCase) ||
            left.RecurrenceEnabled != right.RecurrenceEnabled || left.RecurrenceWeekdayMask != right.RecurrenceWeekdayMask ||
            CalendarSchedulePolicy.Identity(left.RecurrenceSchedule) != CalendarSchedulePolicy.Identity(right.RecurrenceSchedule) ||
            !left.RecurrenceDayAreaIds.OrderBy(pair => pair.Key).SequenceEqual(right.RecurrenceDayAreaIds.OrderBy(pair => pair.Key)) ||
            left.RecurrenceDayAreaGroups.Count != right.RecurrenceDayAreaGroups.Count ||
            !left.RecurrenceDayAreaGroups.All(pair => right.RecurrenceDayAreaGroups.TryGetValue(pair.Key, out var other) &&
                pair.Value.Order().SequenceEqual(other.Order())))
            return false;
        // A locally marked read-only review helper is not signed identity. Sorting keeps an
        // equivalent snapshot comparable even when a port preserves collection order differently.
        return left.Areas.Select(area => area with { IsLocked = false }).OrderBy(area => area.Id)
        .SequenceEqual(right.Areas.Select(area => area with { IsLocked = false }).OrderBy(area => area.Id));
    }

    /// <summary>Streams and computes the current immutable candidate's SHA-256.</summary>
    /// <returns>An uppercase revision of the working copy's content and signing layout.</returns>
    public static async Task<string> CreateAsync(
        LANBEVIADocument document, CancellationToken cancellationToken = default)
    {
        // Reading is sequential and only FileShare.Read is allowed, so writers are blocked while
        // the file is being hashed.
        await using var stream = new FileStream(
            document.WorkingCopyPath, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        return CreateForContentHash(document, Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken)));
    }

    /// <summary>Computes from already verified immutable bytes without retrying a path that may have changed.</summary>
    public static string CreateForContentHash(LANBEVIADocument document, string contentHash)
    {
        // Exactly 64 hex characters are required; the case is unified next so that the same bytes
        // always give the same revision.
        if (contentHash is not { Length: 64 } || !contentHash.All(Uri.IsHexDigit))
            throw new ArgumentException("A verified SHA-256 content identity is required.", nameof(contentHash));
        contentHash = contentHash.ToUpperInvariant();
        // Areas and groups are ordered by key so the same layout always serialises to the same
        // bytes before it is hashed.
        var layout = JsonSerializer.SerializeToUtf8Bytes(new
        {
            document.Id,
            ContentHash = contentHash,
            document.SignatureInkColor,
            Areas = document.Areas.OrderBy(area => area.Id),
            document.RecurrenceEnabled,
            document.RecurrenceWorkDate,
            document.RecurrenceWeekdayMask,
            RecurrenceDayAreaGroups = document.RecurrenceDayAreaGroups.OrderBy(pair => pair.Key)
        });
        // The calendar is added only when a schedule exists, so the revisions of documents without
        // one stay unchanged.
        if (document.RecurrenceSchedule is { } schedule)
        {
            var node = JsonNode.Parse(layout)!;
            node["Calendar"] = CalendarSchedulePolicy.Identity(schedule);
            layout = JsonSerializer.SerializeToUtf8Bytes(node);
        }
        return Convert.ToHexString(SHA256.HashData(layout));
    }
}
