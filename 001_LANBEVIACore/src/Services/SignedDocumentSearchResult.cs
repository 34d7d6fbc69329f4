/*
 * Bundles a matched signed document with its week key, revision, hash, department and matching
 * confirmations, and derives the signer, signing time, date and week from the first confirmation.
 */
using LANBEVIA.Core.Models;

namespace LANBEVIA.Core.Services;

/// <summary>Search hit for a signed document together with the signer confirmations that matched the query.</summary>
public sealed record SignedDocumentSearchResult(
    LANBEVIADocument Document,
    RecurringWeekKey WeekKey,
    long Revision,
    string Hash,
    int? DepartmentId,
    string? DepartmentName,
    IReadOnlyList<SignatureConfirmation> MatchedConfirmations)
{
    public DateOnly? MatchedWorkDate { get; init; }
    public DateOnly MatchedSearchDate { get; init; }
    public Guid DocumentId => Document.Id;
    /// <summary>
    /// Any week key yields an empty id; only key-less results expose the document's last signed
    /// queue item.
    /// </summary>
    public Guid QueueItemId => WeekKey is not null ? Guid.Empty : Document.LastSignedQueueItemId;
    /// <summary>
    /// Needs at least one confirmation; an empty list makes this and every member below it fail.
    /// </summary>
    public SignatureConfirmation MatchedConfirmation => MatchedConfirmations[0];
    public DateTimeOffset MatchedConfirmedAt => MatchedConfirmation.ConfirmedAt;
    /// <summary>
    /// Takes the date in the confirmation's own offset, not converted to UTC.
    /// </summary>
    public DateOnly SignedDate => DateOnly.FromDateTime(MatchedConfirmedAt.Date);
    public IsoWeekIdentity SignedWeek => IsoWeekIdentity.FromRecordedTime(MatchedConfirmedAt);
    public string MatchedSignerName => MatchedConfirmation.SignerName ?? string.Empty;
}
