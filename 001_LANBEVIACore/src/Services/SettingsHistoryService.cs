/*
 * Keeps an encrypted, append-only log of settings changes on disk and restores earlier values with
 * optimistic concurrency checks. Capture flattens a data set into target/value pairs.
 * RecordChangesAsync compares two captures and appends one entry per changed target, and ReadAsync
 * returns the entries newest first. PrepareRestoreAsync snapshots an entry, the live value and the
 * target's newest entry id. RestoreAsync rechecks that snapshot, calls the handler, verifies the
 * result and appends a restore entry. All file access runs under a per-path semaphore plus a lock
 * file, and each save replaces the log through a temporary file.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.Core.Services;

public sealed partial class SettingsHistoryService
{
    /// <summary>
    /// These gates are static and keyed by the full history path, ignoring case, so every instance
    /// in this process that points at the same file shares one semaphore.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> HistoryGates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// This gate serializes whole restores. RestoreAsync holds it while ReadAsync and
    /// WithHistoryAsync take the history gate inside, so the order is always restore gate, then
    /// history gate.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> RestoreGates = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Unknown JSON properties make deserialization fail, which LoadAsync reports as unreadable
    /// history. ValuesEqual uses the same options, so comparisons match the stored form.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    private readonly ILocalDataProtector _protector;
    private readonly SemaphoreSlim _historyGate;
    private readonly SemaphoreSlim _restoreGate;

    public SettingsHistoryService(JsonDocumentStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        // The full path normalizes the key used by both gate dictionaries.
        HistoryPath = Path.GetFullPath(Path.Combine(store.Paths.RootFolder, "settings-history", "history.json"));
        _protector = store.DataProtector;
        _historyGate = HistoryGates.GetOrAdd(HistoryPath, _ => new SemaphoreSlim(1, 1));
        _restoreGate = RestoreGates.GetOrAdd(HistoryPath, _ => new SemaphoreSlim(1, 1));
    }

    public string HistoryPath { get; }

    public static IReadOnlyList<SettingsHistorySetting> Capture(
        LANBEVIADataSet data,
        IReadOnlyDictionary<SignatureAreaKind, SettingsHistoryFieldDefaults>? rememberedFieldSizes = null)
    {
        ArgumentNullException.ThrowIfNull(data);
        List<SettingsHistorySetting> settings = new()
        {
            new SettingsHistorySetting(new(SettingsHistoryKind.CompanyName), new() { Text = data.CompanyName }),
            new SettingsHistorySetting(new(SettingsHistoryKind.CompanyLogo), new()
            {
                Logo = new SettingsHistoryLogo(data.LogoFileName, data.LogoImageBase64)
            }),
            new SettingsHistorySetting(new(SettingsHistoryKind.OutputLocation), new() { Text = data.SignedRootFolder })
        };

        // Ids come from name keys, visibility keys and the fixed range 1..50, minus deleted and
        // non-positive ids, deduplicated and sorted. For example, names {3, 60}, visibility {0}
        // and deleted {5} give 1–4, 6–50 and 60.
        foreach (int id in data.SectorNames.Keys.Concat(data.SectorVisibility.Keys)
                     .Concat(Enumerable.Range(1, 50))
                     .Where(id => id > 0 && !data.DeletedSectorIds.Contains(id))
                     .Distinct()
                     .Order())
        {
            // Every id gets a visibility setting (true when absent), but a name setting only when
            // a name is stored.
            if (data.SectorNames.TryGetValue(id, out string? name))
                settings.Add(new SettingsHistorySetting(new(SettingsHistoryKind.DepartmentName, DepartmentId: id), new() { Text = name }));

            settings.Add(new SettingsHistorySetting(new(SettingsHistoryKind.DepartmentVisibility, DepartmentId: id),
                new() { Visible = data.SectorVisibility.GetValueOrDefault(id, true) }));
        }

        // Superseded documents are skipped.
        IEnumerable<LANBEVIADocument> documents = data.Documents.Where(document => document.SupersededByDocumentId is null);
        foreach (LANBEVIADocument document in documents)
        {
            CalendarSchedule? schedule = document.RecurrenceSchedule;
            // With no stored schedule, the mask and work date are turned into one, but only when
            // recurrence is on, the mask is nonzero and the date parses.
            if (schedule is null && document.RecurrenceEnabled && document.RecurrenceWeekdayMask > 0
                && CalendarSchedulePolicy.TryWorkDate(document.RecurrenceWorkDate, out DateOnly start))
            {
                schedule = new CalendarSchedule { WeekdayMask = document.RecurrenceWeekdayMask, StartDate = start };
            }

            // The schedule is recorded as null whenever recurrence is disabled, even if a schedule
            // object exists.
            settings.Add(new SettingsHistorySetting(
                new(SettingsHistoryKind.Schedule, DocumentId: document.Id),
                new() { Schedule = document.RecurrenceEnabled ? schedule : null }));

            // Only fields whose width and height are finite and within (0, 1] are captured.
            foreach (SignatureArea field in document.Areas.Where(field => ValidSize(field.Width) && ValidSize(field.Height)))
            {
                settings.Add(new SettingsHistorySetting(
                    new(SettingsHistoryKind.FieldDefaults, DocumentId: document.Id, FieldId: field.Id, FieldKind: field.Kind),
                    new()
                    {
                        FieldDefaults = new SettingsHistoryFieldDefaults(field.Width, field.Height)
                    }));
            }
        }

        // Remembered sizes become per-kind targets with no document or field id.
        if (rememberedFieldSizes is not null)
        {
            foreach (KeyValuePair<SignatureAreaKind, SettingsHistoryFieldDefaults> remembered in rememberedFieldSizes)
            {
                settings.Add(new SettingsHistorySetting(
                    new(SettingsHistoryKind.FieldDefaults, FieldKind: remembered.Key),
                    new() { FieldDefaults = remembered.Value }));
            }
        }

        // Each value goes through Freeze with its target, as Snapshot and LoadAsync also do, so
        // later serialized comparisons see the same form.
        return Array.AsReadOnly(settings.Select(setting => setting with
        {
            Value = Freeze(setting.Target, setting.Value)
        }).ToArray());
    }

    /// <summary>
    /// The file stores entries oldest first. Reversing puts the newest at index 0, which the
    /// restore methods rely on when First picks a target's head.
    /// </summary>
    public Task<IReadOnlyList<SettingsHistoryEntry>> ReadAsync(CancellationToken token = default)
        => WithHistoryAsync<IReadOnlyList<SettingsHistoryEntry>>(async () => Array.AsReadOnly((await LoadAsync(token)).Entries.Reverse().ToArray()), token);

    public async Task<IReadOnlyList<SettingsHistoryEntry>> RecordChangesAsync(
        IReadOnlyList<SettingsHistorySetting> before,
        IReadOnlyList<SettingsHistorySetting> after,
        CancellationToken token = default)
    {
        var oldValues = Snapshot(before);
        var newValues = Snapshot(after);
        // Only targets present in both captures whose values differ produce entries; targets added
        // or removed between captures are ignored. Each entry gets a new id and the current UTC
        // time.
        SettingsHistoryEntry[] changes = newValues
            .Where(pair => oldValues.TryGetValue(pair.Key, out SettingsHistoryValue? old) && !ValuesEqual(old, pair.Value))
            .Select(pair => new SettingsHistoryEntry(
                Guid.NewGuid(), DateTimeOffset.UtcNow, pair.Key, oldValues[pair.Key], pair.Value))
            .ToArray();
        token.ThrowIfCancellationRequested();
        // Nothing is read or written when no value changed.
        if (changes.Length == 0) return changes;

        return await WithHistoryAsync(async () =>
        {
            HistoryFile current = await LoadAsync(token);
            // Loading and saving inside one gate and lease keeps concurrent appends from
            // overwriting each other.
            await SaveAsync(current with { Entries = current.Entries.Concat(changes).ToArray() }, token);
            return Array.AsReadOnly(changes);
        }, token);
    }

    public async Task<SettingsHistoryRestoreRequest?> PrepareRestoreAsync(
        Guid entryId,
        Func<SettingsHistoryTarget, CancellationToken, Task<SettingsHistoryCurrent?>> readCurrent,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(readCurrent);
        IReadOnlyList<SettingsHistoryEntry> entries = await ReadAsync(token);
        SettingsHistoryEntry? entry = entries.SingleOrDefault(a => a.Id == entryId);
        if (entry is null) return null;
        SettingsHistoryCurrent? current = await readCurrent(entry.Target, token);
        if (current is null) return null;
        current = current with { Value = Freeze(entry.Target, current.Value) };
        // The last argument is the newest entry id for this target at preparation time.
        // RestoreAsync compares it to detect any change recorded since.
        return new SettingsHistoryRestoreRequest(entry, current, entries.First(item => item.Target == entry.Target).Id);
    }

    public async Task<SettingsHistoryRestoreResult> RestoreAsync(
        SettingsHistoryRestoreRequest request,
        Func<SettingsHistoryTarget, CancellationToken, Task<SettingsHistoryCurrent?>> readCurrent,
        SettingsHistoryRestoreHandler handler,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(readCurrent);
        ArgumentNullException.ThrowIfNull(handler);

        await _restoreGate.WaitAsync(token);
        try
        {
            IReadOnlyList<SettingsHistoryEntry> entries = await ReadAsync(token);
            // An entry that is no longer in the history cannot be restored.
            if (!entries.Any(entry => entry.Id == request.Entry.Id))
                return new SettingsHistoryRestoreResult(SettingsHistoryRestoreStatus.NotAvailable, null);
            if (entries.First(entry => entry.Target == request.Target).Id != request.ObservedHeadId)
                return new SettingsHistoryRestoreResult(SettingsHistoryRestoreStatus.Conflict, null);
            SettingsHistoryCurrent? current = await readCurrent(request.Target, token);
            if (current is null) return new SettingsHistoryRestoreResult(SettingsHistoryRestoreStatus.NotAvailable, null);
            // The live value, revision and published flag must all still match the prepared
            // snapshot. On a mismatch the live value is returned so the caller can show it.
            if (!ValuesEqual(Freeze(request.Target, current.Value), request.ExpectedCurrent.Value)
                || current.Revision != request.ExpectedCurrent.Revision
                || current.IsPublished != request.ExpectedCurrent.IsPublished)
                return new SettingsHistoryRestoreResult(SettingsHistoryRestoreStatus.Conflict, current);
            // History is read again after readCurrent, so an entry recorded while the live value
            // was being read still causes a conflict.
            entries = await ReadAsync(token);
            Guid? head = entries.FirstOrDefault(entry => entry.Target == request.Target)?.Id;
            if (head != request.ObservedHeadId)
                return new SettingsHistoryRestoreResult(SettingsHistoryRestoreStatus.Conflict, current);
            // A restore that needs a new revision is refused up front when the handler lacks
            // published revisions or the live value has no revision.
            if (request.RequiresNewRevision && (!handler.SupportsPublishedRevisions || string.IsNullOrWhiteSpace(current.Revision)))
                return new SettingsHistoryRestoreResult(SettingsHistoryRestoreStatus.RevisionRequired, current);

            SettingsHistoryRestoreResult applied;
            // Cancellation through this token propagates. Any other exception, including a
            // cancellation from another source, becomes Failed.
            try { applied = await handler.ApplyAsync(request, token); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (Exception) { return new SettingsHistoryRestoreResult(SettingsHistoryRestoreStatus.Failed, null); }
            if (applied.Status != SettingsHistoryRestoreStatus.Applied) return applied;
            // An Applied result must carry a current value that equals the desired value after
            // Freeze.
            if (applied.Current is null || !ValuesEqual(Freeze(request.Target, applied.Current.Value), request.DesiredValue))
                return new SettingsHistoryRestoreResult(SettingsHistoryRestoreStatus.Failed, null);
            // When a new revision is required, the result must be published and carry a non-blank
            // revision different from the prepared one.
            if (request.RequiresNewRevision
                && (!applied.Current.IsPublished || string.IsNullOrWhiteSpace(applied.Current.Revision)
                    || applied.Current.Revision == request.ExpectedCurrent.Revision))
                return new SettingsHistoryRestoreResult(SettingsHistoryRestoreStatus.RevisionRequired, null);
            // The change is already applied here, so the history write ignores the token. The
            // entry stores the prepared value as Before and the applied value as After, and links
            // the restored entry's id. If this write fails, the caller gets
            // AppliedHistoryUnavailable with the applied value.
            try
            {
                await WithHistoryAsync(async () =>
                {
                    HistoryFile current = await LoadAsync(CancellationToken.None);
                    var entry = new SettingsHistoryEntry(Guid.NewGuid(), DateTimeOffset.UtcNow, request.Target,
                        request.ExpectedCurrent.Value, Freeze(request.Target, applied.Current.Value), request.Entry.Id);
                    await SaveAsync(current with { Entries = current.Entries.Append(entry).ToArray() }, CancellationToken.None);
                    return true;
                }, CancellationToken.None);
            }
            catch (Exception) { return new SettingsHistoryRestoreResult(SettingsHistoryRestoreStatus.AppliedHistoryUnavailable, applied.Current); }
            return applied;
        }
        finally { _restoreGate.Release(); }
    }

    /// <summary>
    /// A target that appears twice throws ArgumentException, because each target maps to one value.
    /// </summary>
    private static Dictionary<SettingsHistoryTarget, SettingsHistoryValue> Snapshot(IReadOnlyList<SettingsHistorySetting> settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        Dictionary<SettingsHistoryTarget, SettingsHistoryValue> values = new();
        foreach (SettingsHistorySetting setting in settings)
        {
            if (!values.TryAdd(setting.Target, Freeze(setting.Target, setting.Value)))
                throw new ArgumentException("Duplicate setting target.", nameof(settings));
        }
        return values;
    }

    /// <summary>
    /// Equality compares serialized JSON text, so null properties are left out on both sides.
    /// </summary>
    private static bool ValuesEqual(SettingsHistoryValue left, SettingsHistoryValue right)
        => JsonSerializer.Serialize(left, JsonOptions) == JsonSerializer.Serialize(right, JsonOptions);
    /// <summary>
    /// Sizes are fractions: 0.5 and 1 pass, while 0, 1.2 and NaN fail.
    /// </summary>
    private static bool ValidSize(double value) => double.IsFinite(value) && value > 0 && value <= 1;

    /// <summary>
    /// The semaphore serializes work within this process, and the lock file serializes it across
    /// processes. The await-using scope ends before the finally block, so the lease is released
    /// before the gate.
    /// </summary>
    private async Task<T> WithHistoryAsync<T>(Func<Task<T>> action, CancellationToken token)
    {
        await _historyGate.WaitAsync(token);
        try
        {
            // The folder must exist before the lock file or log can be created in it.
            Directory.CreateDirectory(Path.GetDirectoryName(HistoryPath)!);
            await using FileStream? lease = await AcquireLeaseAsync(token);
            return await action();
        }
        finally
        {
            _historyGate.Release();
        }
    }

    private async Task<FileStream> AcquireLeaseAsync(CancellationToken token)
    {
        // An IOException is retried 40 times with 50 ms delays, roughly two seconds. A failure on
        // attempt 41 propagates.
        for (int attempt = 0; ; attempt++)
        {
            token.ThrowIfCancellationRequested();
            try { return new FileStream(HistoryPath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (attempt < 40) { await Task.Delay(50, token); }
        }
    }

    private async Task<HistoryFile> LoadAsync(CancellationToken token)
    {
        // A missing log reads as an empty version-1 history.
        if (!File.Exists(HistoryPath)) return new HistoryFile();
        try
        {
            byte[] protectedBytes = await File.ReadAllBytesAsync(HistoryPath, token);
            HistoryFile history = JsonSerializer.Deserialize<HistoryFile>(_protector.Unprotect(protectedBytes), JsonOptions)
                ?? throw new InvalidDataException("Settings history is unreadable.");
            // The log is rejected on any other version, a missing list, null or empty ids, or
            // duplicate ids. Later lookups by id depend on ids being unique.
            if (history.Version != 1 || history.Entries is null
                || history.Entries.Any(entry => entry is null || entry.Id == Guid.Empty)
                || history.Entries.Select(entry => entry.Id).Distinct().Count() != history.Entries.Count)
                throw new InvalidDataException("Settings history is unreadable.");
            return history with { Entries = history.Entries.Select(entry => entry with
            {
                Before = Freeze(entry.Target, entry.Before), After = Freeze(entry.Target, entry.After)
            }).ToArray() };
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or FormatException)
        {
            // Failures of these three types are reported as one InvalidDataException; other
            // exceptions, such as I/O errors, propagate unchanged.
            throw new InvalidDataException("Settings history is unreadable.");
        }
    }

    private async Task SaveAsync(HistoryFile history, CancellationToken token)
    {
        // New bytes are written and flushed to disk in a uniquely named sibling file, then moved
        // over the log, so the log is never left half written.
        string temporary = HistoryPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            byte[] protectedBytes = _protector.Protect(JsonSerializer.SerializeToUtf8Bytes(history, JsonOptions));
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                             bufferSize: 4096, options: FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await stream.WriteAsync(protectedBytes, token);
                await stream.FlushAsync(token);
                stream.Flush(flushToDisk: true);
            }
            // Cancellation is checked last before the move, since the move cannot be undone.
            token.ThrowIfCancellationRequested();
            File.Move(temporary, HistoryPath, overwrite: true);
        }
        finally
        {
            // The temporary file remains only when the move did not happen, and it is removed
            // here.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    private sealed record HistoryFile
    {
        /// <summary>
        /// LoadAsync accepts only version 1.
        /// </summary>
        public int Version { get; init; } = 1;
        public IReadOnlyList<SettingsHistoryEntry> Entries { get; init; } = Array.Empty<SettingsHistoryEntry>();
    }
}
