/*
 * Moves reservation data between storage locations. It reads the files of the task-reservations-v1
 * folder under an exclusive lock file, unprotects them into a map keyed by relative
 * slash-separated name, and validates the whole map. WriteAsync stores that map, re-protected, in
 * another folder, and VerifyAsync reads it back and compares. Validate runs first in both, so the
 * same map rules gate capture, write and verification. The allowed names are reservations.json,
 * evidence/payload/<hash>.bin and evidence/review/<hash>.json, and every review record must point
 * to a payload that is in the same map.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using LANBEVIA.Core.Reservations;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.Core.Services;

// The reservation mechanism keeps a small queryable ledger plus immutable review
// evidence. Portable backup/migration must carry both, and the same validation
// runs before every write.
internal static class ReplacementPcReservationEvidenceArchive
{
    // Bound the total so an extreme local ledger fails before migration rather
    // than creating an unvalidatable archive.
    private const int MaximumBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Every payload .bin must start with this frame, followed by at least one byte whose SHA-256,
    /// as uppercase hex from Convert.ToHexString, equals the file's base name.
    /// </summary>
    private static readonly byte[] Prefix = "GARRILIN-RESERVATION-EVIDENCE-1\0"u8.ToArray();
    /// <summary>
    /// Any JSON property with no matching member throws JsonException, and Validate turns that into
    /// InvalidDataException.
    /// </summary>
    private static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web) { MaxDepth = 32, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };

    /// <summary>
    /// Shape of reservations.json; Validate accepts only Schema 1.
    /// </summary>
    private sealed record Ledger(int Schema, TaskReservationSnapshot[] Entries);

    internal static async Task<Dictionary<string, byte[]>> CaptureAsync(LANBEVIAPathPolicy paths, ILocalDataProtector protector, CancellationToken token)
    {
        var folder = Path.Combine(paths.RootFolder, "task-reservations-v1");
        WorkspaceBackupArchive.RejectReparseAncestors(folder);
        var files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        // A missing folder yields an empty map, which passes Validate and lets WriteAsync run even
        // with the no-op protector.
        if (!Directory.Exists(folder)) return files;
        // The lock is held until the method returns, so no other holder of this lock file can
        // change the folder during enumeration and reads.
        await using var gate = await LockAsync(Path.Combine(folder, "reservations.lock"), token);
        foreach (var source in SafeFiles(folder))
        {
            // Separators are normalized so names match the forms ValidateName checks and
            // WriteAsync splits.
            var name = Path.GetRelativePath(folder, source).Replace('\\', '/');
            if (name == "reservations.lock") continue;
            ValidateName(name);
            await using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
            // File size is checked before the buffer is allocated, with a cap 256 bytes above the
            // total limit for the map.
            if (input.Length > MaximumBytes + 256)
                throw new InvalidDataException("Reservation evidence exceeds the bounded portable archive; source evidence was retained.");
            var raw = new byte[checked((int)input.Length)];
            await input.ReadExactlyAsync(raw, token);
            // Plaintext or fallback-protected source files are refused instead of being copied as
            // they are.
            if (protector is NoOpLocalDataProtector || !protector.IsProtected(raw))
                throw new InvalidDataException("Reservation evidence needs the actual source protector; plaintext/fallback migration is blocked.");
            files.Add(name, protector.Unprotect(raw));
            // Checking after each add stops the read as soon as the map passes 512 files or the
            // total size limit.
            ValidateBound(files);
        }
        // Full validation runs only after every file is read, because a review record may refer to
        // a payload read later.
        Validate(files);
        return files;
    }

    internal static void Validate(Dictionary<string, byte[]> files)
    {
        ValidateBound(files);
        foreach (var (name, bytes) in files)
        {
            ValidateName(name);
            if (name.EndsWith(".bin", StringComparison.Ordinal))
            {
                // For example, evidence/payload/<H>.bin passes only if H equals the hex SHA-256 of
                // the bytes after Prefix. A file that holds only the prefix fails.
                if (!bytes.AsSpan().StartsWith(Prefix) || bytes.Length <= Prefix.Length ||
                    Convert.ToHexString(SHA256.HashData(bytes.AsSpan(Prefix.Length))) != Path.GetFileNameWithoutExtension(name))
                    throw new InvalidDataException("Reservation evidence payload hash/frame changed.");
                continue;
            }
            try
            {
                // Duplicate properties are checked on the parsed tree before typed
                // deserialization, and the parse depth matches the serializer's limit of 32.
                using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 32 });
                ReplacementPcPortablePolicyValidation.RejectDuplicates(document.RootElement);
                if (name == "reservations.json")
                {
                    // The ledger may be up to 4 MiB, while each review record is limited to 16
                    // KiB.
                    if (bytes.Length > 4 * 1024 * 1024)
                        throw new InvalidDataException("Reservation ledger is too large.");
                    var ledger = JsonSerializer.Deserialize<Ledger>(bytes, Json)
                        ?? throw new InvalidDataException("Empty reservation ledger.");
                    // At most 4096 entries, none null, and no two entries may have the same Key
                    // under its default equality.
                    if (ledger.Schema != 1 || ledger.Entries is null || ledger.Entries.Length > 4096 ||
                        ledger.Entries.Any(e => e is null) ||
                        ledger.Entries.Select(e => e.Key).Distinct().Count() != ledger.Entries.Length)
                        throw new InvalidDataException("Invalid reservation ledger scope.");
                    foreach (var entry in ledger.Entries)
                    {
                        TaskReservationValidation.Key(entry.Key);
                        // Observation times must be set and carry a zero UTC offset, and revisions
                        // start at 1.
                        if (entry.Revision <= 0 || entry.ObservedAtUtc == default || entry.ObservedAtUtc.Offset != TimeSpan.Zero)
                            throw new InvalidDataException("Invalid reservation observation/revision.");
                        var lease = entry.Lease;
                        if (lease is null) continue;
                        // A lease is optional. If one is present, it must be issued at exactly the
                        // entry's observation time and stay within the lifetime that Lifetime
                        // accepts.
                        if (lease.Id == Guid.Empty || !TaskReservationValidation.Device(lease.OwnerDeviceId) ||
                            lease.IssuedAtUtc != entry.ObservedAtUtc || lease.ExpiresAtUtc.Offset != TimeSpan.Zero)
                            throw new InvalidDataException("Invalid reservation lease evidence.");
                        TaskReservationValidation.Lifetime(lease.ExpiresAtUtc - lease.IssuedAtUtc);
                    }
                }
                else
                {
                    if (bytes.Length > 16 * 1024)
                        throw new InvalidDataException("Reservation review record is too large.");
                    var evidence = JsonSerializer.Deserialize<TaskReservationEvidence>(bytes, Json)
                        ?? throw new InvalidDataException("Empty reservation evidence.");
                    // The identity is the SHA-256 of seven fields serialized with Web options.
                    // Reason is not hashed, but it must be a defined enum value. Both EvidenceId
                    // and the file's base name must equal this hex string.
                    var id = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
                        { evidence.SubmissionId, evidence.Key, evidence.AuthenticatedDeviceId, evidence.PayloadHash, evidence.CapturedOffline, evidence.LeaseId, evidence.LeaseRevision },
                        Json)));
                    if (evidence.Key is null || evidence.SubmissionId == Guid.Empty || !TaskReservationValidation.Device(evidence.AuthenticatedDeviceId) ||
                        !TaskReservationValidation.Hash(evidence.PayloadHash) ||
                        !Enum.IsDefined(evidence.Reason) || evidence.EvidenceId != id ||
                        Path.GetFileNameWithoutExtension(name) != id || !files.ContainsKey("evidence/payload/" + evidence.PayloadHash + ".bin"))
                        throw new InvalidDataException("Reservation review evidence identity/payload is missing or changed.");
                }
            }
            catch (Exception ex) when (ex is JsonException or ArgumentException)
            {
                // JSON and argument errors, including those from the validation helpers, are
                // rethrown as InvalidDataException. Other exceptions pass through unchanged.
                throw new InvalidDataException("Unsupported reservation evidence. Source was retained; migration is blocked.", ex);
            }
        }
    }

    /// <summary>
    /// CreateNew makes an existing target file throw instead of being overwritten. Files written
    /// before a failure are left in place.
    /// </summary>
    internal static async Task WriteAsync(string folder, Dictionary<string, byte[]> files, ILocalDataProtector protector, CancellationToken token)
    {
        Validate(files);
        if (files.Count != 0 && protector is NoOpLocalDataProtector)
            throw new InvalidDataException("Replacement reservation evidence requires actual protected storage.");
        foreach (var (name, bytes) in files)
        {
            // Stored names always use '/', so they are mapped to the platform separator here.
            var path = Path.Combine(folder, name.Replace('/', Path.DirectorySeparatorChar));
            WorkspaceBackupArchive.RejectReparseAncestors(path);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough);
            await output.WriteAsync(protector.Protect(bytes), token);
            output.Flush(true);
        }
    }

    /// <summary>
    /// Checks that the folder holds exactly the expected files and that each one unprotects to
    /// identical bytes.
    /// </summary>
    internal static async Task VerifyAsync(string folder, Dictionary<string, byte[]> expected, ILocalDataProtector protector, CancellationToken token)
    {
        Validate(expected);
        WorkspaceBackupArchive.RejectReparseAncestors(folder);
        var actual = Directory.Exists(folder)
            ? SafeFiles(folder).Select(path => Path.GetRelativePath(folder, path).Replace('\\', '/'))
                .Where(name => name != "reservations.lock").ToArray()
            : [];
        // Because dictionary keys are unique, equal counts plus every actual name being expected
        // means the two name sets are equal.
        if (actual.Length != expected.Count || actual.Any(name => !expected.ContainsKey(name)))
            throw new InvalidDataException("Archived reservation evidence scope changed.");
        foreach (var (name, bytes) in expected)
        {
            var path = Path.Combine(folder, name.Replace('/', Path.DirectorySeparatorChar));
            WorkspaceBackupArchive.RejectReparseAncestors(path);
            await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (input.Length > MaximumBytes + 256)
                throw new InvalidDataException("Archived reservation evidence is too large.");
            var raw = new byte[checked((int)input.Length)];
            await input.ReadExactlyAsync(raw, token);
            // A file that is not protected fails as a changed file, even if its raw bytes match.
            if (!protector.IsProtected(raw) || !protector.Unprotect(raw).AsSpan().SequenceEqual(bytes))
                throw new InvalidDataException("Archived reservation evidence bytes changed.");
        }
    }

    /// <summary>
    /// Rejects a null map, more than 512 files, null contents, or a total size over MaximumBytes.
    /// The total is summed as long so it cannot overflow.
    /// </summary>
    private static void ValidateBound(Dictionary<string, byte[]> files)
    {
        if (files is null || files.Count > 512 || files.Values.Any(bytes => bytes is null) ||
            files.Values.Sum(bytes => (long)bytes.Length) > MaximumBytes)
            throw new InvalidDataException("Portable reservation evidence limit exceeded; preserve the source and resolve migration explicitly.");
    }

    /// <summary>
    /// The ledger name is accepted directly. Any other name must have three segments: evidence,
    /// then payload with .bin or review with .json, then a base name that Hash accepts.
    /// </summary>
    private static void ValidateName(string name)
    {
        if (name == "reservations.json")
            return;
        var parts = name.Split('/');
        if (parts.Length != 3 || parts[0] != "evidence" || parts[1] is not ("payload" or "review") ||
            !parts[2].EndsWith(parts[1] == "payload" ? ".bin" : ".json", StringComparison.Ordinal) ||
            !TaskReservationValidation.Hash(Path.GetFileNameWithoutExtension(parts[2])))
            throw new InvalidDataException("Unknown reservation evidence file; migration is blocked without deleting it.");
    }

    /// <summary>
    /// Recurses depth-first and checks each entry for reparse ancestors before descending into it
    /// or yielding it.
    /// </summary>
    private static IEnumerable<string> SafeFiles(string folder)
    {
        WorkspaceBackupArchive.RejectReparseAncestors(folder);
        foreach (var path in Directory.EnumerateFileSystemEntries(folder))
        {
            WorkspaceBackupArchive.RejectReparseAncestors(path);
            if (Directory.Exists(path)) foreach (var nested in SafeFiles(path)) yield return nested;
            else yield return path;
        }
    }

    /// <summary>
    /// Retries every 10 ms while opening fails with one of the listed IOException codes, masked to
    /// the low 16 bits. Other errors and cancellation propagate.
    /// </summary>
    private static async Task<FileStream> LockAsync(string path, CancellationToken token)
    {
        while (true)
        {
            token.ThrowIfCancellationRequested();
            WorkspaceBackupArchive.RejectReparseAncestors(path);
            try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException exception) when ((exception.HResult & 0xFFFF) is 11 or 32 or 33)
            { await Task.Delay(10, token); }
        }
    }
}
