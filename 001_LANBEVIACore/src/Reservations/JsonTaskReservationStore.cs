/*
 * Persists task reservations and review evidence under one root directory, with every read and
 * write serialized through an exclusive lock file. Reservations live in a single protected JSON
 * ledger that is updated by compare-and-exchange on a per-key revision. Evidence is split in two:
 * payload files named by their SHA-256 hash, and small review records named by a hash of their
 * identity fields. Each public method validates its arguments, takes the lock, loads and
 * re-validates what it touches, then writes through a temporary file that is moved into place.
 * Stored bytes pass through the local data protector on write and are checked and unprotected on
 * read.
 */
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.Core.Reservations;

public sealed class JsonTaskReservationStore : ITaskReservationStore
{
    /// <summary>
    /// Largest payload accepted when reading back retained evidence; the frame read limit adds the
    /// prefix length to it.
    /// </summary>
    public const int MaximumEvidenceBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Shared cap for both ledger entries and review records; loading, appending or scanning past
    /// it throws rather than dropping data.
    /// </summary>
    private const int MaximumEntries = 4096;
    private const int MaximumLedgerBytes = 4 * 1024 * 1024;
    /// <summary>
    /// Fixed marker written before each payload and required on read, so a payload file is
    /// recognized as a frame before its hash is checked.
    /// </summary>
    private static readonly byte[] PayloadPrefix = "GARRILIN-RESERVATION-EVIDENCE-1\0"u8.ToArray();
    private readonly string _root;
    private readonly ILocalDataProtector _protector;
    /// <summary>
    /// When true, reads reject bytes the protector does not recognize as protected, and writes
    /// refuse to store output it does not recognize as protected.
    /// </summary>
    private readonly bool _requireProtectedStorage;

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching; unknown members and missing
    /// required constructor parameters fail deserialization instead of being ignored or defaulted.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        MaxDepth = 32
    };
    /// <summary>
    /// On-disk shape of the ledger; only schema 1 is loaded or written.
    /// </summary>
    private sealed record Database(int Schema, TaskReservationSnapshot[] Entries);

    public JsonTaskReservationStore(string root, ILocalDataProtector protector, bool requireProtectedStorage = true)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        // Normalized once so every derived path and the reparse walk start from the same absolute
        // root.
        _root = Path.GetFullPath(root);
        _protector = protector ?? throw new ArgumentNullException(nameof(protector));
        _requireProtectedStorage = requireProtectedStorage;
    }

    public async Task<TaskReservationSnapshot> ReadAsync(TaskReservationKey key, CancellationToken token = default)
    {
        TaskReservationValidation.Key(key);
        // Disposing the lock stream at method exit releases the exclusive lock for other callers
        // and processes.
        await using FileStream? ownership = await LockAsync(token);
        Database database = await LoadAsync(token);
        return Find(database, key);
    }

    public async Task<TaskReservationSnapshot?> CompareExchangeAsync(
        TaskReservationKey key,
        long expectedRevision,
        TaskReservationLease? lease,
        DateTimeOffset observedAtUtc,
        CancellationToken token = default)
    {
        TaskReservationValidation.Key(key);
        // Rejecting long.MaxValue keeps the later Revision + 1 from overflowing.
        if (expectedRevision is < 0 or long.MaxValue) throw new ArgumentOutOfRangeException(nameof(expectedRevision));
        ValidateLease(lease, observedAtUtc);
        await using FileStream? ownership = await LockAsync(token);
        Database database = await LoadAsync(token);
        TaskReservationSnapshot current = Find(database, key);
        // Here current.ObservedAtUtc is the newest observation across the whole ledger, as set by
        // Find. Example: with entries observed at 10:00 and 10:05, a call for the 10:00 key with
        // observedAtUtc 10:03 returns null even when the revision matches, so the stored clock
        // never moves backward.
        if (current.Revision != expectedRevision || observedAtUtc < current.ObservedAtUtc) return null;
        // A null lease still writes an entry with a bumped revision, so later callers must present
        // the new revision.
        TaskReservationSnapshot replacement = new(key, current.Revision + 1, lease, observedAtUtc);
        // Drops the old entry and appends the replacement; a key not yet in the ledger grows the
        // count by one.
        TaskReservationSnapshot[] entries = [.. database.Entries.Where(e => e.Key != key), replacement];
        // Checked before writing, so an over-full ledger stays on disk as it was.
        if (entries.Length > MaximumEntries) throw new IOException("The reservation ledger needs operator review; existing records were retained.");
        await WriteJsonAsync(Path.Combine(_root, "reservations.json"), new Database(1, entries), true, token);
        return replacement;
    }

    public async Task<TaskReservationEvidence> RetainEvidenceAsync(
        TaskReservationKey key,
        TaskReservationActor actor,
        TaskReservationSubmission submission,
        TaskReservationReviewReason reason,
        DateTimeOffset? receivedAtUtc,
        CancellationToken token = default)
    {
        TaskReservationValidation.RequireActor(actor);
        ArgumentNullException.ThrowIfNull(key);
        TaskReservationValidation.Submission(submission);
        // Enum.IsDefined rejects reason values outside the declared members.
        if (key.TemplateRevision is null || System.Text.Encoding.UTF8.GetByteCount(key.TemplateRevision) > 128 || !Enum.IsDefined(reason))
        {
            throw new ArgumentException("Bounded recoverable evidence and its submission identity are required.");
        }

        byte[] bytes = submission.Payload.ToArray();
        string hash = Convert.ToHexString(SHA256.HashData(bytes));
        // EvidenceId is empty here; it is not among the hashed fields, so the identity can be
        // computed before the record is complete.
        TaskReservationEvidence prototype = new(string.Empty, submission.Id, key, actor.DeviceId, hash, submission.CapturedOffline, submission.LeaseId, submission.LeaseRevision, reason, receivedAtUtc);
        string evidenceId = Identity(prototype);
        TaskReservationEvidence record = prototype with { EvidenceId = evidenceId };
        await using FileStream? ownership = await LockAsync(token);
        Directory.CreateDirectory(PayloadDirectory);
        Directory.CreateDirectory(ReviewDirectory);
        string payload = Path.Combine(PayloadDirectory, hash + ".bin");
        // An existing payload with this hash is read back and verified instead of rewritten; a
        // frame or hash mismatch throws and leaves the file untouched.
        if (File.Exists(payload))
        {
            _ = await ReadPayloadAsync(hash, token);
        }
        else
        {
            byte[] frame = new byte[PayloadPrefix.Length + bytes.Length];
            PayloadPrefix.CopyTo(frame, 0);
            bytes.CopyTo(frame, PayloadPrefix.Length);
            // Written without overwrite, so an existing payload file is never replaced.
            await WriteProtectedAsync(payload, frame, false, token);
        }

        List<TaskReservationEvidence> existing = await AllEvidenceAsync(token);
        // Identity excludes Reason and ReceivedAtUtc, so a retry of the same content with a
        // different reason or time returns the first stored record unchanged.
        TaskReservationEvidence? current = existing.SingleOrDefault(r => r.EvidenceId == evidenceId);
        if (current is not null) return current;
        // The capacity check comes after the duplicate lookup, so retries of already stored
        // evidence still succeed when the inbox is full.
        if (existing.Count >= MaximumEntries) throw new IOException("The review inbox is full; retained payload and caller queue must be kept.");
        // When the submission id matches but other identity fields differ (for example another
        // payload hash), the new record is kept and marked as conflicting instead of being
        // rejected.
        if (existing.Any(r => r.SubmissionId == submission.Id)) record = record with { Reason = TaskReservationReviewReason.ConflictingEvidence };
        await WriteJsonAsync(Path.Combine(ReviewDirectory, evidenceId + ".json"), record, false, token);
        return record;
    }

    private string PayloadDirectory => Path.Combine(_root, "evidence", "payload");
    private string ReviewDirectory => Path.Combine(_root, "evidence", "review");

    public async Task<byte[]> ReadEvidenceAsync(string evidenceId, CancellationToken token = default)
    {
        // The id must pass the hash format check before it is used in a file name under
        // ReviewDirectory.
        if (!TaskReservationValidation.Hash(evidenceId)) throw new ArgumentException("A content-bound evidence identity is required.", nameof(evidenceId));
        await using FileStream? ownership = await LockAsync(token);
        // ReadRecordAsync re-derives the identity and compares it with the file name, so a renamed
        // or edited record fails here.
        TaskReservationEvidence record = await ReadRecordAsync(Path.Combine(ReviewDirectory, evidenceId + ".json"), token);
        return await ReadPayloadAsync(record.PayloadHash, token);
    }

    public async Task<IReadOnlyList<TaskReservationEvidence>> ListEvidenceAsync(Guid submissionId, CancellationToken token = default)
    {
        await using FileStream? ownership = await LockAsync(token);
        List<TaskReservationEvidence> records = await AllEvidenceAsync(token);
        // Every review record is read and validated before filtering, so one corrupt record makes
        // this call throw.
        return records.Where(r => r.SubmissionId == submissionId).ToArray();
    }

    public async Task<IReadOnlyList<TaskReservationEvidence>> ListAllEvidenceAsync(CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        // These checks run before the lock file is opened, so a linked root or lock path is
        // rejected before anything is created through it.
        RejectReviewReparse(_root);
        RejectReviewReparse(Path.Combine(_root, "reservations.lock"));
        RejectReviewReparse(ReviewDirectory);
        RejectReviewReparse(PayloadDirectory);
        await using FileStream? ownership = await LockAsync(token);
        // Passing true also checks each record file for reparse points.
        List<TaskReservationEvidence> records = await AllEvidenceAsync(token, true);
        foreach (TaskReservationEvidence record in records)
        {
            token.ThrowIfCancellationRequested();
            if (record.Key.TemplateRevision is null || System.Text.Encoding.UTF8.GetByteCount(record.Key.TemplateRevision) > 128) throw new InvalidDataException("Retained review scope exceeds its safe bound.");
            RejectReviewReparse(Path.Combine(PayloadDirectory, record.PayloadHash + ".bin"));
            // Reading the payload verifies its frame and hash; a zero-length payload is rejected
            // as well.
            if ((await ReadPayloadAsync(record.PayloadHash, token)).Length == 0) throw new InvalidDataException("Retained review evidence is empty.");
        }
        // Newest first; records with a null ReceivedAtUtc sort after all dated ones, and ties are
        // broken by ordinal evidence id so the order is stable.
        return Array.AsReadOnly(records
            .OrderByDescending(record => record.ReceivedAtUtc)
            .ThenBy(record => record.EvidenceId, StringComparer.Ordinal)
            .ToArray());
    }

    private static TaskReservationSnapshot Find(Database database, TaskReservationKey key)
    {
        // The latest observation across all entries, or DateTimeOffset.MinValue for an empty
        // ledger, is stamped on the returned snapshot whatever key is asked for.
        DateTimeOffset staleSafeClock = database.Entries.Select(e => e.ObservedAtUtc).DefaultIfEmpty(DateTimeOffset.MinValue).Max();
        // A missing key yields revision 0 with no lease, which is why stored entries must have
        // revision 1 or more.
        return (database.Entries.SingleOrDefault(e => e.Key == key)
            ?? new TaskReservationSnapshot(key, 0, null, staleSafeClock)) with { ObservedAtUtc = staleSafeClock };
    }

    private async Task<Database> LoadAsync(CancellationToken token)
    {
        string path = Path.Combine(_root, "reservations.json");
        // No ledger yet means an empty schema 1 database; the file is first written by
        // CompareExchangeAsync.
        if (!File.Exists(path)) return new Database(1, []);
        Database database = Deserialize<Database>(await ReadProtectedAsync(path, MaximumLedgerBytes, token));
        if (database.Schema != 1 || database.Entries is null || database.Entries.Length > MaximumEntries) throw new InvalidDataException("Unsupported or oversized reservation ledger.");
        HashSet<TaskReservationKey> keys = [];
        foreach (TaskReservationSnapshot entry in database.Entries)
        {
            // HashSet.Add returning false detects a key that appears twice.
            if (entry is null || entry.Revision <= 0 || !keys.Add(entry.Key)) throw new InvalidDataException("Invalid or duplicate reservation entries.");
            try
            {
                TaskReservationValidation.Key(entry.Key);
                ValidateLease(entry.Lease, entry.ObservedAtUtc);
            }
            catch (ArgumentException exception)
            {
                // Validation failures in stored data are rethrown as InvalidDataException, so
                // callers can tell corrupt storage from bad arguments.
                throw new InvalidDataException("Malformed reservation entry.", exception);
            }
        }
        return database;
    }

    private async Task<List<TaskReservationEvidence>> AllEvidenceAsync(CancellationToken token, bool verifyReparse = false)
    {
        List<TaskReservationEvidence> records = [];
        if (!Directory.Exists(ReviewDirectory)) return records;
        // Only *.json names match, so .tmp files left beside records are not read.
        foreach (string path in Directory.EnumerateFiles(ReviewDirectory, "*.json"))
        {
            // Throws when file 4097 is reached instead of returning a partial list.
            if (records.Count == MaximumEntries) throw new IOException("The review inbox exceeds its safe scan limit.");
            if (verifyReparse) RejectReviewReparse(path);
            records.Add(await ReadRecordAsync(path, token));
        }
        return records;
    }

    private static void RejectReviewReparse(string path)
    {
        // Walks from the full path up to the filesystem root, checking each existing component;
        // components that do not exist yet are skipped.
        for (string? current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
        {
            FileAttributes attributes;
            try { attributes = File.GetAttributes(current); }
            catch (FileNotFoundException) { continue; }
            catch (DirectoryNotFoundException) { continue; }
            // A symbolic link or junction anywhere on the chain, including above the store root,
            // fails the whole call.
            if (attributes.HasFlag(FileAttributes.ReparsePoint)) throw new InvalidDataException("Review evidence paths must not traverse symbolic links or junctions.");
        }
    }

    private async Task<TaskReservationEvidence> ReadRecordAsync(string path, CancellationToken token)
    {
        // Review records are capped at 16 KiB of plaintext.
        TaskReservationEvidence record = Deserialize<TaskReservationEvidence>(await ReadProtectedAsync(path, 16 * 1024, token));
        // The record is accepted only if its stored EvidenceId equals both the recomputed identity
        // hash and the file name.
        if (record.Key is null || record.SubmissionId == Guid.Empty || !TaskReservationValidation.Device(record.AuthenticatedDeviceId) || !TaskReservationValidation.Hash(record.PayloadHash) || !Enum.IsDefined(record.Reason) || Identity(record) != record.EvidenceId || Path.GetFileNameWithoutExtension(path) != record.EvidenceId)
        {
            throw new InvalidDataException("Review identity does not match its retained evidence.");
        }
        return record;
    }

    private static string Identity(TaskReservationEvidence record)
    {
        // Anonymous type members serialize in declaration order, so the same field values always
        // hash to the same id; Reason, ReceivedAtUtc and EvidenceId are left out.
        var identity = new { record.SubmissionId, record.Key, record.AuthenticatedDeviceId, record.PayloadHash, record.CapturedOffline, record.LeaseId, record.LeaseRevision };
        return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(identity, Json)));
    }

    private static void ValidateLease(TaskReservationLease? lease, DateTimeOffset observedAtUtc)
    {
        // The observation must be a real UTC time: a zero offset is required, and an equivalent
        // instant with another offset is rejected.
        if (observedAtUtc == DateTimeOffset.MinValue || observedAtUtc.Offset != TimeSpan.Zero) throw new ArgumentException("A server UTC observation is required.");
        if (lease is null) return;
        // A lease must be issued exactly at the observation time and expire in UTC; its length is
        // then checked by TaskReservationValidation.Lifetime.
        if (lease.Id == Guid.Empty || !TaskReservationValidation.Device(lease.OwnerDeviceId) || lease.IssuedAtUtc != observedAtUtc || lease.ExpiresAtUtc.Offset != TimeSpan.Zero) throw new ArgumentException("Invalid reservation identity or clock.");
        TaskReservationValidation.Lifetime(lease.ExpiresAtUtc - lease.IssuedAtUtc);
    }

    private static void VerifyHash(byte[] bytes, string expected)
    {
        // Compares uppercase hex, the same form Convert.ToHexString produced when the hash was
        // stored.
        if (Convert.ToHexString(SHA256.HashData(bytes)) != expected) throw new InvalidDataException("Retained payload hash mismatch; evidence was not replaced.");
    }

    private async Task<byte[]> ReadPayloadAsync(string hash, CancellationToken token)
    {
        // The limit allows the full evidence size plus the prefix.
        byte[] framed = await ReadProtectedAsync(Path.Combine(PayloadDirectory, hash + ".bin"), MaximumEvidenceBytes + PayloadPrefix.Length, token);
        if (!framed.AsSpan().StartsWith(PayloadPrefix)) throw new InvalidDataException("Invalid retained evidence frame.");
        // Strips the prefix so the hash covers only the caller's bytes.
        byte[] payload = framed[PayloadPrefix.Length..];
        VerifyHash(payload, hash);
        return payload;
    }

    private async Task<FileStream> LockAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        Directory.CreateDirectory(_root);
        Stopwatch timer = Stopwatch.StartNew();
        while (true)
        {
            token.ThrowIfCancellationRequested();
            // FileShare.None makes the open fail while any other holder has the lock file open;
            // this loop retries every 10 ms for 2 seconds, after which the IOException propagates.
            try { return new FileStream(Path.Combine(_root, "reservations.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (timer.Elapsed < TimeSpan.FromSeconds(2)) { await Task.Delay(10, token); }
        }
    }

    private async Task<byte[]> ReadProtectedAsync(string path, int maximum, CancellationToken token)
    {
        await using FileStream file = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous);
        // The raw file may exceed the plaintext limit by 64 KiB to leave room for protection
        // overhead; the decoded size is checked separately below.
        if (file.Length > maximum + 64 * 1024) throw new InvalidDataException("Protected reservation data exceeds its safe bound.");
        using MemoryStream buffer = new();
        await file.CopyToAsync(buffer, token);
        byte[] stored = buffer.ToArray();
        if (_requireProtectedStorage && !_protector.IsProtected(stored)) throw new InvalidDataException("Unprotected reservation data cannot be loaded by a protected store.");
        // When protection is not required, plain stored bytes are accepted as they are.
        byte[] plaintext = _protector.IsProtected(stored) ? _protector.Unprotect(stored) : stored;
        if (plaintext.Length > maximum) throw new InvalidDataException("Reservation data exceeds its decoded bound.");
        return plaintext;
    }

    private Task WriteJsonAsync<T>(string path, T value, bool overwrite, CancellationToken token) =>
        WriteProtectedAsync(path, JsonSerializer.SerializeToUtf8Bytes(value, Json), overwrite, token);

    private async Task WriteProtectedAsync(string path, byte[] bytes, bool overwrite, CancellationToken token)
    {
        byte[] protectedBytes = _protector.Protect(bytes);
        if (_requireProtectedStorage && !_protector.IsProtected(protectedBytes)) throw new InvalidDataException("Protected reservation storage is required; no plaintext was written.");
        // A unique temporary name beside the target keeps the final move within one directory and
        // avoids clashing with other temporaries.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The finally removes the temporary file if anything before or during the move failed.
        try
        {
            await using (FileStream file = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await file.WriteAsync(protectedBytes, token);
                await file.FlushAsync(token);
                // Flush(true) asks the OS to push the data to disk before the move makes it
                // visible.
                file.Flush(true);
            }
            token.ThrowIfCancellationRequested();
            // With overwrite false the move throws if the target exists; the ledger passes true so
            // it can replace itself.
            File.Move(temporary, path, overwrite);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    private static T Deserialize<T>(byte[] bytes)
    {
        using JsonDocument document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 32 });
        // Duplicates are checked on the parsed document first, so repeated fields fail before any
        // binding happens.
        RejectDuplicates(document.RootElement);
        return JsonSerializer.Deserialize<T>(bytes, Json) ?? throw new InvalidDataException("Reservation data is empty.");
    }

    private static void RejectDuplicates(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            // Names compare case-insensitively to match the Web defaults' case-insensitive
            // binding, so fields that differ only in case also count as duplicates.
            HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
            foreach (JsonProperty property in value.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw new InvalidDataException("Duplicate reservation JSON fields are not allowed.");
                RejectDuplicates(property.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            // Arrays are walked so that objects nested inside entries are checked too.
            foreach (JsonElement item in value.EnumerateArray()) RejectDuplicates(item);
        }
    }
}
