/*
 * Captures a signed document's state as an immutable snapshot stored with a queued "signed"
 * operation, and later applies that state to the current document when the queue entry is
 * processed. Capture checks that the queue item and the document point at the same signed payload
 * (id, SHA-256 hex hash, size) and copies every list and dictionary into new instances.
 * ProjectDocument checks that binding again, requires each referenced confirmation to still exist
 * exactly once with unchanged content, and returns a new document. Equality and hashing are
 * written by hand so that collections compare by content.
 */
namespace LANBEVIA.Core.Models;

/// <summary>
/// Value-comparable record: two snapshots with equal field values and equal collection contents are
/// equal, even if they hold different collection instances.
/// </summary>
public sealed record QueuedSigningSnapshot
{
    /// <summary>
    /// ProjectDocument rejects any snapshot whose Version is not 1.
    /// </summary>
    public int Version { get; init; } = 1;
    public Guid DocumentId { get; init; }
    public string PayloadHash { get; init; } = "";
    public long PayloadSizeBytes { get; init; }
    public IReadOnlyList<SignatureArea> Areas { get; init; } = Array.Empty<SignatureArea>();
    public string SignatureInkColor { get; init; } = "#000000";
    public string ConfirmationText { get; init; } = "";
    /// <summary>
    /// Each record keeps only a confirmation id and a content hash; the full confirmation is looked
    /// up in the current document during projection.
    /// </summary>
    public IReadOnlyList<QueuedSigningRecord> Records { get; init; } = Array.Empty<QueuedSigningRecord>();
    public DateTimeOffset SignedAt { get; init; }
    public DocumentStatus Status { get; init; }
    public bool OutputDeliveryPending { get; init; }
    public bool RecurrenceEnabled { get; init; }
    public string RecurrenceWorkDate { get; init; } = "";
    public int RecurrenceWeekdayMask { get; init; }
    public CalendarSchedule? RecurrenceSchedule { get; init; }
    /// <summary>
    /// The default is an empty dictionary, but init can still assign null, which the null-tolerant
    /// comparison and hashing helpers handle.
    /// </summary>
    public IReadOnlyDictionary<int, Guid> RecurrenceDayAreaIds { get; init; }
        = new Dictionary<int, Guid>();
    public IReadOnlyDictionary<int, IReadOnlyList<Guid>> RecurrenceDayAreaGroups { get; init; }
        = new Dictionary<int, IReadOnlyList<Guid>>();

    /// <summary>
    /// Lists are compared element by element in order, while dictionaries are compared entry by
    /// entry regardless of enumeration order; elements use their own default equality.
    /// </summary>
    public bool Equals(QueuedSigningSnapshot? other)
    {
        return other is not null &&
               Version == other.Version &&
               DocumentId == other.DocumentId &&
               PayloadHash == other.PayloadHash &&
               PayloadSizeBytes == other.PayloadSizeBytes &&
               ListEquals(Areas, other.Areas) &&
               SignatureInkColor == other.SignatureInkColor &&
               ConfirmationText == other.ConfirmationText &&
               ListEquals(Records, other.Records) &&
               SignedAt == other.SignedAt &&
               Status == other.Status &&
               OutputDeliveryPending == other.OutputDeliveryPending &&
               RecurrenceEnabled == other.RecurrenceEnabled &&
               RecurrenceWorkDate == other.RecurrenceWorkDate &&
               RecurrenceWeekdayMask == other.RecurrenceWeekdayMask &&
               CalendarEquals(RecurrenceSchedule, other.RecurrenceSchedule) &&
               MapEquals(RecurrenceDayAreaIds, other.RecurrenceDayAreaIds, (left, right) => left == right) &&
               MapEquals(RecurrenceDayAreaGroups, other.RecurrenceDayAreaGroups, ListEquals);
    }

    /// <summary>
    /// Must agree with Equals, so it hashes the same members in the same way; presence flags keep a
    /// null collection distinct from an empty one.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Version);
        hash.Add(DocumentId);
        hash.Add(PayloadHash);
        hash.Add(PayloadSizeBytes);
        AddListHash(ref hash, Areas);
        hash.Add(SignatureInkColor);
        hash.Add(ConfirmationText);
        AddListHash(ref hash, Records);
        hash.Add(SignedAt);
        hash.Add(Status);
        hash.Add(OutputDeliveryPending);
        hash.Add(RecurrenceEnabled);
        hash.Add(RecurrenceWorkDate);
        hash.Add(RecurrenceWeekdayMask);
        // The schedule members hashed here are the same ones CalendarEquals compares.
        hash.Add(RecurrenceSchedule is not null);
        if (RecurrenceSchedule is not null)
        {
            hash.Add(RecurrenceSchedule.Kind);
            hash.Add(RecurrenceSchedule.WeekdayMask);
            hash.Add(RecurrenceSchedule.StartDate);
            hash.Add(RecurrenceSchedule.EndDate);
            hash.Add(RecurrenceSchedule.ExcludeAustrianPublicHolidays);
            AddListHash(ref hash, RecurrenceSchedule.ExactDates);
        }
        hash.Add(RecurrenceDayAreaIds is not null);
        if (RecurrenceDayAreaIds is not null)
        {
            hash.Add(RecurrenceDayAreaIds.Count);
            // Sorting by key makes the hash independent of insertion order, matching MapEquals,
            // which ignores order.
            foreach (var pair in RecurrenceDayAreaIds.OrderBy(pair => pair.Key))
            {
                hash.Add(pair.Key);
                hash.Add(pair.Value);
            }
        }
        hash.Add(RecurrenceDayAreaGroups is not null);
        if (RecurrenceDayAreaGroups is not null)
        {
            hash.Add(RecurrenceDayAreaGroups.Count);
            foreach (var pair in RecurrenceDayAreaGroups.OrderBy(pair => pair.Key))
            {
                hash.Add(pair.Key);
                AddListHash(ref hash, pair.Value);
            }
        }
        return hash.ToHashCode();
    }

    /// <summary>
    /// ReferenceEquals covers two nulls or the same instance; if exactly one side is null the
    /// result is false.
    /// </summary>
    private static bool ListEquals<T>(IReadOnlyList<T>? left, IReadOnlyList<T>? right) =>
        ReferenceEquals(left, right) ||
        (left is not null && right is not null && left.SequenceEqual(right));

    /// <summary>
    /// The equal Count plus every left key being found in right means both maps have the same key
    /// set. For example, {1:a, 2:b} equals {2:b, 1:a}, but {1:a} fails against {1:a, 2:b} on Count.
    /// </summary>
    private static bool MapEquals<T>(
        IReadOnlyDictionary<int, T>? left,
        IReadOnlyDictionary<int, T>? right,
        Func<T, T, bool> valueEquals)
    {
        return ReferenceEquals(left, right) ||
               (left is not null &&
                right is not null &&
                left.Count == right.Count &&
                left.All(pair => right.TryGetValue(pair.Key, out var other) &&
                                 valueEquals(pair.Value, other)));
    }

    private static bool CalendarEquals(CalendarSchedule? left, CalendarSchedule? right)
    {
        return ReferenceEquals(left, right) ||
               (left is not null &&
                right is not null &&
                left.Kind == right.Kind &&
                left.WeekdayMask == right.WeekdayMask &&
                left.StartDate == right.StartDate &&
                left.EndDate == right.EndDate &&
                left.ExcludeAustrianPublicHolidays == right.ExcludeAustrianPublicHolidays &&
                ListEquals(left.ExactDates, right.ExactDates));
    }

    /// <summary>
    /// A null list adds only false, while an empty list adds true and 0, so the two hash
    /// differently.
    /// </summary>
    private static void AddListHash<T>(
        ref HashCode hash,
        IReadOnlyList<T>? values)
    {
        hash.Add(values is not null);
        if (values is null) return;
        hash.Add(values.Count);
        foreach (var value in values) hash.Add(value);
    }

    /// <summary>
    /// Throws unless the queue item is a "signed" operation for this document, and the document has
    /// a SignedAt value and a stored payload hash and size equal to the item's.
    /// </summary>
    public static QueuedSigningSnapshot Capture(
        LANBEVIADocument document,
        SyncQueueItem item)
    {
        // The hash comparison ignores case, so uppercase hex from Convert.ToHexString matches
        // lowercase hex from elsewhere.
        if (item.Operation != "signed" ||
            item.DocumentId != document.Id ||
            !document.SignedAt.HasValue ||
            !IsSha256(item.PayloadHash) ||
            !string.Equals(item.PayloadHash, document.SignedPayloadHash,
                StringComparison.OrdinalIgnoreCase) ||
            item.PayloadSizeBytes != document.SignedPayloadSizeBytes)
        {
            throw new InvalidOperationException(
                "Signing snapshot does not match the signed payload.");
        }
        var snapshot = new QueuedSigningSnapshot
        {
            DocumentId = document.Id,
            PayloadHash = item.PayloadHash,
            PayloadSizeBytes = item.PayloadSizeBytes,
            Areas = document.Areas.ToArray(),
            SignatureInkColor = document.SignatureInkColor,
            ConfirmationText = document.ConfirmationText,
            Records = document.Confirmations.Select(record => new QueuedSigningRecord
            {
                Id = record.Id,
                ContentHash = ContentHash(record)
            }).ToArray(),
            SignedAt = document.SignedAt.Value,
            Status = document.Status,
            OutputDeliveryPending = document.OutputDeliveryPending,
            RecurrenceEnabled = document.RecurrenceEnabled,
            RecurrenceWorkDate = document.RecurrenceWorkDate,
            RecurrenceWeekdayMask = document.RecurrenceWeekdayMask,
            RecurrenceSchedule = document.RecurrenceSchedule is { } schedule
                ? schedule with
                {
                    ExactDates = schedule.ExactDates.ToArray()
                }
                : null,
            RecurrenceDayAreaIds = document.RecurrenceDayAreaIds.ToDictionary(
                pair => pair.Key,
                pair => pair.Value),
            RecurrenceDayAreaGroups = document.RecurrenceDayAreaGroups.ToDictionary(
                pair => pair.Key,
                pair => (IReadOnlyList<Guid>)pair.Value.ToArray())
        };
        return snapshot;
    }

    /// <summary>
    /// Throws to keep the queue entry whenever the binding or the confirmations fail to check out;
    /// on success, returns a new document and leaves current unchanged.
    /// </summary>
    public static LANBEVIADocument ProjectDocument(LANBEVIADocument current, SyncQueueItem item)
    {
        if (item.DocumentId != current.Id)
            throw new InvalidOperationException("Queued signing document identity does not match.");
        var snapshot = item.SigningSnapshot;
        // An entry with no snapshot only updates the payload fields, after an optional hash check.
        if (snapshot is null)
        {
            // The hash check runs only when the item's hash is a well-formed SHA-256 hex string;
            // otherwise the payload fields are taken as they are.
            if (IsSha256(item.PayloadHash))
            {
                var currentHash = current.SignedPayloadHash;
                // With no stored hash, the hash is computed from the signed copy on disk, giving
                // uppercase hex that the case-insensitive comparison below accepts.
                if (string.IsNullOrWhiteSpace(currentHash) &&
                    File.Exists(current.SignedCopyPath))
                {
                    using var stream = File.OpenRead(current.SignedCopyPath);
                    currentHash = Convert.ToHexString(
                        System.Security.Cryptography.SHA256.HashData(stream));
                }
                if (!string.Equals(currentHash, item.PayloadHash, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        "Older signed payload has no recoverable signing snapshot. Queue entry retained.");
                }
            }
            // Only the payload location, hash, size and queue item id change; all other signing
            // state on the current document stays as it is.
            return current with
            {
                SignedCopyPath = item.PayloadPath,
                SignedPayloadHash = item.PayloadHash,
                SignedPayloadSizeBytes = item.PayloadSizeBytes,
                LastSignedQueueItemId = item.Id
            };
        }
        // Besides the binding, the snapshot must hold at least one record, and all record ids must
        // be distinct.
        if (item.Operation != "signed" ||
            snapshot.Version != 1 ||
            snapshot.DocumentId != current.Id ||
            !IsSha256(snapshot.PayloadHash) ||
            !string.Equals(snapshot.PayloadHash, item.PayloadHash, StringComparison.OrdinalIgnoreCase) ||
            snapshot.PayloadSizeBytes != item.PayloadSizeBytes ||
            snapshot.Records.Count == 0 ||
            snapshot.Records.Select(record => record.Id).Distinct().Count() != snapshot.Records.Count)
        {
            throw new InvalidOperationException(
                "Queued signing snapshot binding is invalid. Queue entry retained.");
        }
        var confirmations = new List<SignatureConfirmation>(snapshot.Records.Count);
        foreach (var reference in snapshot.Records)
        {
            // Take(2) stops after a second match, which is enough to tell "exactly one" from none
            // or duplicates.
            var matches = current.Confirmations.Where(record => record.Id == reference.Id).Take(2).ToArray();
            // An empty Guid never counts as a valid reference, even if a confirmation carries it.
            if (reference.Id == Guid.Empty ||
                matches.Length != 1 ||
                !string.Equals(ContentHash(matches[0]), reference.ContentHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "Queued signing confirmation is missing or changed. Queue entry retained.");
            // CheckedAreaIds gets a new array, so the projected document does not share it with
            // current.
            confirmations.Add(matches[0] with
            {
                CheckedAreaIds = matches[0].CheckedAreaIds.ToArray()
            });
        }
        // UpdatedAt is set to the signing time rather than the current time, so projecting the
        // same entry twice gives the same value.
        var projected = current with
        {
            Areas = snapshot.Areas.ToArray(),
            SignatureInkColor = snapshot.SignatureInkColor,
            ConfirmationText = snapshot.ConfirmationText,
            Confirmations = confirmations.ToArray(),
            SignedAt = snapshot.SignedAt,
            UpdatedAt = snapshot.SignedAt,
            Status = snapshot.Status,
            OutputDeliveryPending = snapshot.OutputDeliveryPending,
            RecurrenceEnabled = snapshot.RecurrenceEnabled,
            RecurrenceWorkDate = snapshot.RecurrenceWorkDate,
            RecurrenceWeekdayMask = snapshot.RecurrenceWeekdayMask,
            RecurrenceSchedule = snapshot.RecurrenceSchedule is { } schedule
                ? schedule with
                {
                    ExactDates = schedule.ExactDates.ToArray()
                }
                : null,
            RecurrenceDayAreaIds = snapshot.RecurrenceDayAreaIds.ToDictionary(
                pair => pair.Key,
                pair => pair.Value),
            RecurrenceDayAreaGroups = snapshot.RecurrenceDayAreaGroups.ToDictionary(
                pair => pair.Key,
                pair => (IReadOnlyList<Guid>)pair.Value.ToArray()),
            SignedCopyPath = item.PayloadPath,
            SignedPayloadHash = item.PayloadHash,
            SignedPayloadSizeBytes = item.PayloadSizeBytes,
            LastSignedQueueItemId = item.Id
        };
        return projected;
    }

    /// <summary>
    /// The hash covers whatever System.Text.Json serializes for the record with default options, so
    /// any change to a serialized property changes the result; the output is uppercase hex.
    /// </summary>
    private static string ContentHash(SignatureConfirmation record) =>
        Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(
                System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(record)));

    /// <summary>
    /// 64 hex characters encode the 32 bytes of a SHA-256 digest; both upper and lower case are
    /// accepted.
    /// </summary>
    private static bool IsSha256(string hash) =>
        hash.Length == 64 && hash.All(Uri.IsHexDigit);
}
