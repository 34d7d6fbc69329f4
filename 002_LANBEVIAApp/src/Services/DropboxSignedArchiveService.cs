/*
 * Backs up signed PDFs and weekly recurring outputs to a Dropbox folder, and only on the hub
 * machine (Windows by default). Setup tries a candidate CloudSyncService that keeps its settings
 * only in memory and prepares the remote archive root. Only after that succeeds are its connection
 * values copied into the stored preferences under an archive namespace, and the live service
 * reopened. FlushAsync loads the store and copies each candidate into a staging file while holding
 * asset ownership. It checks the copy's size, hash and signature, uploads it to a stable path and
 * saves per-item progress after each success. One semaphore keeps flushes and connection changes
 * from overlapping, and a cancellation source that is replaced on every connection change aborts a
 * running flush.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.App.Services;

/// <summary>Uploads already-signed PDFs only.</summary>
public sealed class DropboxSignedArchiveService
{
    /// <summary>
    /// Holds a JSON dictionary from document Id to DropboxArchiveProgress, rewritten after every
    /// verified upload and cleared on connect and disconnect.
    /// </summary>
    private const string ProgressKey = "garrilin.archive.dropbox.progress";
    /// <summary>
    /// A random GUID string written on each successful connect; progress rows from any other
    /// session are ignored, so a new connection uploads everything again.
    /// </summary>
    private const string SessionKey = "garrilin.archive.dropbox.session";
    private const string DisconnectedKey = "garrilin.archive.dropbox.disconnected";
    /// <summary>
    /// Round-trip ("O") UTC timestamp of the latest verified upload; LastVerifiedAt shows "Never"
    /// when it is absent.
    /// </summary>
    private const string VerifiedAtKey = "garrilin.archive.dropbox.verifiedAt";
    // One base URL for the Dropbox API and content hosts (a local stand-in); unset means Dropbox itself.
    private const string ApiBaseUrlKey = "garrilin.archive.dropbox.apiBaseUrl";
    private readonly JsonDocumentStore _store;
    private readonly ICloudSyncPreferences _preferences;
    private readonly HttpClient _client;
    /// <summary>
    /// Held for a whole flush (taken without waiting) and by connection changes (taken with
    /// waiting), so an upload and a connection swap never run together.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Serializes connection changes among themselves, before they compete with a flush for _gate.
    /// </summary>
    private readonly SemaphoreSlim _setupGate = new(1, 1);
    private readonly bool _isHub;
    private readonly DropboxApiEndpoints _endpoints;
    /// <summary>
    /// Not readonly: connect and disconnect replace it with a service reopened over the current
    /// stored values.
    /// </summary>
    private CloudSyncService _dropbox;
    private readonly object _connectionLock = new();
    /// <summary>
    /// Its token is linked into each flush; ChangeConnectionAsync cancels it and then installs a
    /// fresh one.
    /// </summary>
    private CancellationTokenSource _connectionCancellation = new();
    /// <summary>
    /// While set, FlushAsync returns 0 at once instead of queuing behind a connection change.
    /// </summary>
    private bool _changingConnection;
    private bool _paused;
    /// <summary>
    /// The session for which root preparation last succeeded; IsConnectionValidated compares it
    /// with the stored session.
    /// </summary>
    private string _validatedSession = "";
    public string LastError { get; private set; } = "";

    public DropboxSignedArchiveService(
        JsonDocumentStore store,
        ICloudSyncPreferences preferences,
        HttpClient client,
        bool? isHub = null,
        DropboxApiEndpoints? endpoints = null)
    {
        // Precedence: an explicit endpoints argument, then a stored base URL used for both hosts,
        // then the defaults.
        _endpoints = endpoints ?? (preferences.Get(ApiBaseUrlKey, "") is { Length: > 0 } baseUrl
            ? new DropboxApiEndpoints(baseUrl, baseUrl) : DropboxApiEndpoints.Default);
        _store = store;
        _preferences = preferences;
        _client = client;
        _isHub = isHub ?? OperatingSystem.IsWindows();
        _dropbox = OpenDropbox();
    }

    /// <summary>
    /// False after a disconnect, off the hub, or when the live service's endpoint is not a Dropbox
    /// one.
    /// </summary>
    public bool HasConfiguredConnectionMetadata =>
        _isHub && _preferences.Get(DisconnectedKey, "") != "true" && _dropbox.IsDropbox;

    /// <summary>Reflect recoverable local I/O problems instead of faulting UI initialization.</summary>
    public bool IsConfigured
    {
        get
        {
            try
            {
                // The session must also be non-empty; disconnect removes it, so a disconnected
                // archive never reports as configured here.
                return HasConfiguredConnectionMetadata && _dropbox.IsConfigured &&
                       !string.IsNullOrEmpty(ConnectionSession());
            }
            catch (IOException exception)
            {
                LastError = exception.Message;
                return false;
            }
        }
    }
    public bool RequiresReconnect => _dropbox.RequiresReconnect;
    /// <summary>
    /// Becomes true only after a connect or a flush prepared the root under the same session value
    /// that is stored now.
    /// </summary>
    public bool IsConnectionValidated => IsConfigured && !RequiresReconnect &&
                                         _validatedSession == ConnectionSession();
    /// <summary>
    /// Drops the "dropbox:" prefix: "dropbox:/Backup" gives "/Backup", a bare "dropbox:" gives "/",
    /// and a non-Dropbox endpoint gives "".
    /// </summary>
    public string FolderPath => _dropbox.IsDropbox
        ? _dropbox.Endpoint["dropbox:".Length..] is { Length: > 0 } folder
            ? folder : "/"
        : "";
    public bool IsUploading { get; private set; }
    public int PendingCount { get; private set; }
    public int VerifiedCount { get; private set; }
    public bool HasScanned { get; private set; }
    public string LastVerifiedAt => _preferences.Get(VerifiedAtKey, "Never");

    /// <summary>Stops starting new uploads while paused.</summary>
    public void SetPaused(bool paused)
    {
        // FlushAsync reads this before uploading and between items; an item already in progress
        // still finishes.
        Volatile.Write(ref _paused, paused);
    }

    public Task ConnectAsync(string folder, string accessToken,
        CancellationToken cancellationToken = default)
    {
        if (!_isHub) throw new InvalidOperationException("Dropbox backup is available only on the PC.");
        if (string.IsNullOrWhiteSpace(accessToken))
            throw new ArgumentException("Dropbox authorisation is required.");
        // The folder check in ParseFolder may throw before anything is stored; the token is held
        // only by the candidate until validation succeeds.
        var candidate = CreateSetupCandidate();
        candidate.Endpoint = "dropbox:" + ParseFolder(folder);
        candidate.SetManualDropboxToken(accessToken);
        return ApplyValidatedSetupAsync(candidate, cancellationToken);
    }

    internal CloudSyncService CreateSetupCandidate()
    {
        if (!_isHub) throw new InvalidOperationException("Dropbox backup is available only on the PC.");
        // In-memory preferences keep a failed or cancelled setup from touching the stored
        // connection.
        return new CloudSyncService(_store, _client, new TemporaryPreferences(), _endpoints,
            isHub: false);
    }

    internal Task ApplyValidatedSetupAsync(CloudSyncService candidate,
        CancellationToken cancellationToken = default) => ChangeConnectionAsync(async () =>
    {
        if (!_isHub) throw new InvalidOperationException("Dropbox backup is available only on the PC.");
        // Nothing is saved unless the candidate can prepare the archive root, and a cancellation
        // after that still abandons the change.
        await candidate.PrepareDropboxSignedArchiveRootAsync(cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        SaveConnection(candidate.DropboxArchiveConnectionValues());
        // The live service is reopened over the just-saved values, and the fresh session counts as
        // validated because preparation just succeeded.
        _dropbox = OpenDropbox();
        _validatedSession = ConnectionSession();
        ResetStatus();
    }, cancellationToken);

    /// <summary>
    /// Goes through ChangeConnectionAsync, so a running flush is cancelled and finishes before the
    /// keys below are removed.
    /// </summary>
    public Task DisconnectAsync() => ChangeConnectionAsync(() =>
    {
        // The flag is written before any secrets are removed, so a failure partway through still
        // leaves the archive reported as disconnected.
        _preferences.Set(DisconnectedKey, "true");
        _validatedSession = "";
        // A visible destructive disconnect must revoke every durable archive secret.
        foreach (var key in CloudSyncService.DropboxArchiveConnectionKeys)
            _preferences.Remove(ArchivePreferences.Key(key));
        _preferences.Remove(SessionKey);
        _preferences.Remove(ProgressKey);
        _preferences.Remove(VerifiedAtKey);
        // Reopened so the live service sees the removed keys instead of values it loaded earlier.
        _dropbox = OpenDropbox();
        ResetStatus();
        return Task.CompletedTask;
    }, CancellationToken.None);

    /// <summary>Uploads every durable signed PDF and weekly recurring output to Dropbox.</summary>
    public async Task<int> FlushAsync(CancellationToken cancellationToken = default)
    {
        // These early exits return 0 and leave LastError as it is; IsConfigured reads preferences
        // synchronously, so it runs on the thread pool.
        if (!_isHub || Volatile.Read(ref _changingConnection) || !await Task.Run(
                () => IsConfigured, cancellationToken)) return 0;

        // A zero timeout means a second flush, or one that arrives during a connection change,
        // returns 0 instead of waiting.
        if (!await _gate.WaitAsync(0, cancellationToken)) return 0;
        using var connection = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, UploadCancellationToken());
        var token = connection.Token;
        IsUploading = true;
        var uploaded = 0;
        try
        {
            // Preserve both cancellation sources: UI shutdown uses the outer token, while
            // Disconnect/replacement cancels the copied connection token used by HTTP.
            token.ThrowIfCancellationRequested();
            var progress = ReadProgress();
            var data = await _store.LoadAsync(token);
            // Recurring-task documents are skipped here because their uploads come from the weekly
            // outputs; in each tuple exactly one of Document and Week is set.
            var candidates = data.Documents.Where(IsDurableSignedPdf)
                .Where(document => !document.RecurringTasksEnabled)
                .Select(document => (Document: (LANBEVIADocument?)document, Week: (RecurringWeekKey?)null))
                .Concat(data.RecurringWeekOutputs.Select(output =>
                    ((LANBEVIADocument?)null, (RecurringWeekKey?)output.Key))).ToArray();
            VerifiedCount = 0;
            // Pending starts at the full count and drops only on success, so failed items stay
            // counted as pending.
            PendingCount = candidates.Length;
            HasScanned = true;
            var errors = new List<string>();
            // A pause after the scan leaves the counts showing the backlog but uploads nothing;
            // the finally below still releases the gate.
            if (Volatile.Read(ref _paused)) return 0;
            // Prepared once per run; success marks the current session as validated even if every
            // item then fails.
            await _dropbox.PrepareDropboxSignedArchiveRootAsync(token);
            _validatedSession = ConnectionSession();

            foreach (var (document, week) in candidates)
            {
                if (Volatile.Read(ref _paused)) break;
                token.ThrowIfCancellationRequested();
                string? stagedPath = null;
                try
                {
                    // From here on the code works on a private staged copy, so later edits to the
                    // original file cannot change the bytes that are hashed and uploaded.
                    var (uploadDocument, departmentId) = await FreezeSignedOutputAsync(
                        document?.Id, week, token);
                    stagedPath = uploadDocument.SignedCopyPath;
                    await using var stream = File.Open(stagedPath, FileMode.Open,
                        FileAccess.Read, FileShare.Read);
                    var length = stream.Length;
                    // SHA-256 as uppercase hex. The stored hash is checked only when it is
                    // non-empty and the stored size only when it is positive, so records without
                    // them skip that check.
                    var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, token));
                    // The ledger row is kept even if an old local PDF is gone; local verification
                    // must never cause a remote disaster-recovery copy to be deleted or forgotten.
                    if (!string.IsNullOrEmpty(uploadDocument.SignedPayloadHash) &&
                        !string.Equals(hash, uploadDocument.SignedPayloadHash,
                            StringComparison.OrdinalIgnoreCase) ||
                        uploadDocument.SignedPayloadSizeBytes > 0 &&
                        uploadDocument.SignedPayloadSizeBytes != length)
                        throw new IOException("Signed output checksum verification failed. No PDF was uploaded.");

                    // The staged file is verified as a PDF, whatever extension the original upload
                    // had.
                    var verification = await new SignedDocumentVerificationService()
                        .VerifyAsync(uploadDocument with { OriginalExtension = ".pdf" }, token);
                    if (!verification.Passed)
                        throw new IOException("Signed output verification failed. No PDF was uploaded.");

                    // Hashing read the stream to the end, so it is rewound before the second hash
                    // that the upload call takes.
                    stream.Position = 0;
                    var contentHash = await CloudSyncService.DropboxArchiveContentHashAsync(stream, token);
                    var session = ConnectionSession();
                    var cycle = ArchiveCycle(uploadDocument);
                    progress.TryGetValue(uploadDocument.Id, out var previous);
                    // A progress row is reused only for the same session, destination endpoint and
                    // cycle; otherwise the item is treated as never uploaded.
                    if (previous?.Session != session || previous.Destination != _dropbox.Endpoint ||
                        previous.Cycle != cycle) previous = null;
                    // Rejects an older revision and any change of week. It also rejects, for a
                    // weekly output, a different hash or submission set under the same revision.
                    // For example, stored revision 3 against current 2 throws, while current 4 is
                    // accepted and overwrites the same path.
                    if (previous is not null && (previous.Week != uploadDocument.RecurringOutputWeek ||
                                                 previous.Revision > uploadDocument.RecurringOutputRevision ||
                                                 (previous.Revision == uploadDocument.RecurringOutputRevision &&
                                                  uploadDocument.RecurringOutputWeek is not null &&
                                                  (previous.Hash != hash ||
                                                   !previous.SubmissionIds.ToHashSet().SetEquals(
                                                       uploadDocument.Confirmations.Select(capture => capture.Id))))))
                        throw new IOException("A different or newer weekly backup exists. The remote PDF was kept.");
                    // Reusing the recorded path makes a re-upload replace the same remote file
                    // rather than create a second one.
                    var path = previous?.Path
                               ?? DestinationPath(uploadDocument, departmentId);
                    // The previous row is passed along so the upload can take the remote Id and
                    // revision recorded for that path into account.
                    var remote = await _dropbox.UploadDropboxSignedPdfArchiveAsync(
                        uploadDocument, path, length, contentHash, previous, token);
                    // A cancellation after the upload leaves no progress row, so the next run
                    // handles this item again.
                    token.ThrowIfCancellationRequested();
                    var verifiedAt = DateTimeOffset.UtcNow;
                    // The weekly backup proof is stored before the progress row, so a failure
                    // there leaves the item pending and it is retried.
                    await RecordWeeklyBackupAsync(uploadDocument, verifiedAt, token);
                    var record = new DropboxArchiveProgress(_dropbox.Endpoint, session, path, length, hash,
                        contentHash, remote.Id, remote.Revision, uploadDocument.RecurringOutputWeek,
                        uploadDocument.RecurringOutputRevision,
                        uploadDocument.Confirmations.Select(capture => capture.Id).ToArray(), verifiedAt, cycle);
                    progress[uploadDocument.Id] = record;
                    // Progress is written after every item, so earlier successes survive a later
                    // crash or cancellation.
                    _preferences.Set(ProgressKey, JsonSerializer.Serialize(progress));
                    _preferences.Set(VerifiedAtKey, verifiedAt
                        .ToString("O", CultureInfo.InvariantCulture));
                    VerifiedCount++;
                    PendingCount--;
                    // Re-verifying unchanged content counts as verified but not as uploaded; a new
                    // hash or a new remote revision counts as uploaded.
                    if (previous is null || previous.Hash != hash || previous.RemoteRevision != remote.Revision)
                        uploaded++;
                    previous = null;
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    // One item's failure does not stop the others; its message goes into
                    // LastError.
                    errors.Add(exception.Message);
                }
                finally
                {
                    // The staged copy is removed whether the item succeeded or failed.
                    DeleteStagedFile(stagedPath);
                }
                stagedPath = null;
            }

            // Repeated messages appear once, joined with " | "; LastError is empty when every item
            // succeeded.
            LastError = string.Join(" | ", errors.Distinct());
            return uploaded;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception exception)
        {
            // Failures before the loop, such as loading the store or preparing the root, end the
            // run with no uploads.
            LastError = exception.Message;
            return 0;
        }
        finally
        {
            IsUploading = false;
            // Released on every path, including the paused return, so connection changes waiting
            // on the gate can go ahead.
            _gate.Release();
        }
    }

    private async Task<(LANBEVIADocument Document, int DepartmentId)> FreezeSignedOutputAsync(
        Guid? documentId, RecurringWeekKey? week, CancellationToken token)
    {
        // Ownership is held only while the record is reloaded and copied; it is released when this
        // method returns, before hashing and upload.
        await using var ownership = await _store.AcquireAssetOwnershipAsync(token);
        var owned = _store.WithAssetOwnership(ownership);
        var data = await owned.LoadAsync(token);
        LANBEVIADocument current;
        if (week is not null)
        {
            var output = data.RecurringWeekOutputs.SingleOrDefault(output => output.Key == week) ??
                         throw new IOException("The weekly signed output is no longer available.");
            // Weekly outputs become a document-shaped projection so the rest of the pipeline
            // handles both kinds the same way.
            current = RecurringWeekArchiveProjection.Document(data, output);
        }
        else
        {
            current = data.Documents.SingleOrDefault(document => document.Id == documentId) ??
                      throw new IOException("Signed output is no longer available.");
        }
        // Checked again on freshly loaded data because the record may have changed since
        // FlushAsync scanned it.
        if (!IsDurableSignedPdf(current)) throw new IOException("The signed PDF has not been delivered to the PC output.");

        var submissionIds = current.Confirmations.Select(capture => capture.Id).ToArray();
        // An empty Guid or a repeated ID fails; for example IDs [a, a] give one distinct value
        // against a length of 2.
        if (submissionIds.Any(id => id == Guid.Empty) ||
            submissionIds.Distinct().Count() != submissionIds.Length)
            throw new IOException("Signing record IDs are invalid or duplicated. No PDF was uploaded.");
        RequireWeeklyDeliveryProof(data, current);
        var departmentId = ResolveDepartmentId(data, current);
        var stagingFolder = Path.Combine(_store.Paths.RootFolder, "dropbox-archive-staging");
        Directory.CreateDirectory(stagingFolder);
        // A random file name opened with CreateNew never overwrites an existing staged file.
        var staged = Path.Combine(stagingFolder, Guid.NewGuid().ToString("N") + ".pdf");
        try
        {
            await using var input = File.Open(current.SignedCopyPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            await using var output = File.Open(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            await input.CopyToAsync(output, token);
            // Only SignedCopyPath changes; the recorded hash and size still come from the store,
            // and FlushAsync compares them with the copy.
            return (current with { SignedCopyPath = staged }, departmentId);
        }
        catch
        {
            // A partial copy is removed before the error is rethrown.
            DeleteStagedFile(staged);
            throw;
        }
    }

    /// <summary>
    /// Records the backup for weekly outputs only, on freshly loaded data under ownership. A proof
    /// for the same key and revision but a different hash is rejected. A matching one is replaced,
    /// so each key and revision keeps at most one proof. The stored hash is the record's
    /// SignedPayloadHash, which FlushAsync has already matched against the bytes.
    /// </summary>
    private async Task RecordWeeklyBackupAsync(LANBEVIADocument document,
        DateTimeOffset verifiedAt, CancellationToken token)
    {
        if (document.RecurringOutputWeek is not { } key) return;
        await using var ownership = await _store.AcquireAssetOwnershipAsync(token);
        var owned = _store.WithAssetOwnership(ownership);
        var data = await owned.LoadAsync(token);
        RequireWeeklyDeliveryProof(data, document);
        if (data.RecurringWeekBackupProofs.Any(proof =>
            proof.Key == key && proof.Revision == document.RecurringOutputRevision &&
            proof.Hash != document.SignedPayloadHash))
            throw new IOException("The backup revision has different PDF content.");
        await owned.SaveAsync(data with
        {
            RecurringWeekBackupProofs = data.RecurringWeekBackupProofs
                .Where(proof => proof.Key != key || proof.Revision != document.RecurringOutputRevision)
                .Append(new RecurringWeekBackupProof(key, document.SignedPayloadHash,
                    document.RecurringOutputRevision, verifiedAt)).ToArray()
        }, token);
    }

    private static void RequireWeeklyDeliveryProof(LANBEVIADataSet data, LANBEVIADocument document)
    {
        // Non-weekly documents need no delivery proof.
        if (document.RecurringOutputWeek is not { } key) return;
        var ids = document.Confirmations.Select(capture => capture.Id).ToHashSet();
        // A proof must match key, revision and hash, and include exactly the same submission IDs,
        // with none missing and none extra.
        if (!data.RecurringWeekDeliveryProofs.Any(proof => proof.Key == key &&
                proof.Revision == document.RecurringOutputRevision &&
                proof.Hash == document.SignedPayloadHash && ids.SetEquals(proof.IncludedSubmissionIds)))
            throw new IOException("The backup does not match an exact durable PC weekly output.");
    }

    /// <summary>
    /// Signed, with at least one confirmation, delivery not pending, not a private draft, and a
    /// ".pdf" signed copy in any letter case.
    /// </summary>
    internal static bool IsDurableSignedPdf(LANBEVIADocument document) =>
        document.SignedAt.HasValue && document.Confirmations.Count > 0 && !document.OutputDeliveryPending &&
        !document.IsPrivateDraft &&
        string.Equals(Path.GetExtension(document.SignedCopyPath), ".pdf",
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Uses the week's department, then the recurrence department, then a case-insensitive match of
    /// the sector name against stored names plus a "Department N" label for each ID from
    /// DepartmentHierarchy.Children. TryAdd keeps stored names. If both "Kitchen" and "kitchen"
    /// exist, or nothing matches, it throws.
    /// </summary>
    internal static int ResolveDepartmentId(LANBEVIADataSet data, LANBEVIADocument document)
    {
        if (document.RecurringOutputWeek is { } week && week.DepartmentId > 0) return week.DepartmentId;
        if (document.RecurrenceDepartmentId > 0) return document.RecurrenceDepartmentId;
        var names = data.SectorNames.ToDictionary();
        foreach (var departmentId in DepartmentHierarchy.Children(data, 0, 50))
            names.TryAdd(departmentId, "Department " + departmentId);
        var matches = names.Where(pair => string.Equals(pair.Value, document.Sector,
                StringComparison.OrdinalIgnoreCase)).Select(pair => pair.Key).ToArray();
        if (matches.Length != 1)
            throw new IOException("The signed PDF needs an unambiguous local department before Dropbox backup.");
        return matches[0];
    }

    /// <summary>
    /// Builds "Dept {id}/{year}/{month folder}/{cycle}-{sector}-{name}-{document Id}.pdf". The Id
    /// suffix keeps two documents with the same name and cycle apart.
    /// </summary>
    internal static string DestinationPath(LANBEVIADocument document, int departmentId)
    {
        if (departmentId <= 0) throw new ArgumentException("A stable department ID is required.");
        var (local, cycle) = ArchiveTimestamp(document);
        var sector = LANBEVIAPathPolicy.SanitizePathSegment(document.Sector);
        var safeName = LANBEVIAPathPolicy.SanitizePathSegment(
            Path.GetFileNameWithoutExtension(document.OriginalFileName));
        return FormattableString.Invariant(
            $"Dept {departmentId}/{local:yyyy}/{LANBEVIAPathPolicy.MonthFolderName(local)}/{cycle}-{sector}-{safeName}-{document.Id:N}.pdf");
    }

    internal static string ArchiveCycle(LANBEVIADocument document)
    {
        // A one-off document's cycle is its exact signing instant. FlushAsync only passes durable
        // documents, so SignedAt is set.
        if (!document.RecurrenceEnabled) return document.SignedAt!.Value
            .ToString("O", CultureInfo.InvariantCulture);
        // Recurring documents share one cycle per week, so every revision of a week maps to the
        // same progress row and remote path.
        return ArchiveTimestamp(document).Cycle;
    }

    private static (DateTimeOffset Local, string Cycle) ArchiveTimestamp(LANBEVIADocument document)
    {
        if (document.SignedAt is not { } signed) throw new InvalidOperationException("The document is not signed.");
        // For recurring documents, the year and month folders come from the week's Monday, not the
        // signing time.
        var local = signed;
        var cycle = local.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        if (document.RecurrenceEnabled)
        {
            // The week comes from the ISO week key, then the parsed work date, then the signing
            // date.
            var monday = document.RecurringOutputWeek is { } week
                ? DateOnly.FromDateTime(ISOWeek.ToDateTime(week.IsoYear, week.IsoWeek, DayOfWeek.Monday))
                : DateOnly.TryParse(document.RecurrenceWorkDate, out var work)
                    ? work : DateOnly.FromDateTime(local.Date);
            // Moves back to Monday: Sunday (0) goes back 6 days, Wednesday (3) goes back 2 days,
            // and Monday stays.
            monday = monday.AddDays(-((int)monday.DayOfWeek == 0 ? 6 : (int)monday.DayOfWeek - 1));
            // Midnight of that Monday, keeping the signing offset.
            local = new DateTimeOffset(monday.ToDateTime(TimeOnly.MinValue), local.Offset);
            cycle = monday.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "-week";
        }
        return (local, cycle);
    }

    /// <summary>
    /// Exactly 64 ASCII hex digits in either case, the length of a hex SHA-256 digest.
    /// </summary>
    internal static bool IsValidContentHash(string? value) =>
        value is { Length: 64 } && value.All(char.IsAsciiHexDigit);

    /// <summary>The archive file under the GarriLin root, e.g. "/Backup/GarriLin" + "Dept 1/…pdf".</summary>
    internal static string ArchivePath(string root, string relativePath) =>
        root.TrimEnd('/') + "/" + relativePath.Replace('\\', '/').TrimStart('/');

    /// <summary>The upload target before the copy to the final path; the content hash keeps retries of other bytes apart.</summary>
    internal static string TemporaryArchivePath(string root, string relativePath, string contentHash) =>
        root.TrimEnd('/') + "/.uploading/" + contentHash[..16].ToLowerInvariant() + "-" + Path.GetFileName(relativePath.Replace('\\', '/'));

    internal static string ParseFolder(string input)
    {
        // Surrounding spaces and trailing slashes are removed, so " /Backup/Signed/ " becomes
        // "/Backup/Signed", and "/" or "///" becomes "/".
        var folder = input.Trim().TrimEnd('/');
        if (folder.Length == 0 && input.Trim().StartsWith('/')) return "/";
        // Rejects a relative path, backslashes, colons (which also rules out web links), control
        // characters, and empty, "." or ".." segments, so "/a//b" and "" both throw.
        if (!folder.StartsWith('/') || folder.Contains('\\') || folder.Contains(':') ||
            folder.Any(char.IsControl) || folder.Split('/').Skip(1).Any(part =>
                string.IsNullOrWhiteSpace(part) || part is "." or ".."))
            throw new ArgumentException("Enter an absolute Dropbox folder path, not a website link.");
        return folder;
    }

    /// <summary>
    /// A missing value reads as "{}", and malformed JSON counts as no progress, so items are
    /// uploaded again rather than the flush failing.
    /// </summary>
    private Dictionary<Guid, DropboxArchiveProgress> ReadProgress()
    {
        try
        {
            return JsonSerializer.Deserialize<Dictionary<Guid, DropboxArchiveProgress>>(
                       _preferences.Get(ProgressKey, "{}")) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private void SaveConnection(IReadOnlyDictionary<string, string> values)
    {
        // Snapshots every key this method can touch; an absent key is stored as "" and SetValue
        // removes it again, so absent keys stay absent after a rollback.
        var previous = CloudSyncService.DropboxArchiveConnectionKeys
            .Select(ArchivePreferences.Key).Concat([SessionKey, DisconnectedKey, ProgressKey, VerifiedAtKey])
            .ToDictionary(key => key, key => _preferences.Get(key, ""));
        try
        {
            // Connection keys are mapped into the archive namespace before being written directly
            // to the stored preferences.
            foreach (var (key, value) in values) SetValue(ArchivePreferences.Key(key), value);
            _preferences.Remove(DisconnectedKey);
            // Progress and the verified time belong to the old connection and are cleared.
            _preferences.Remove(ProgressKey);
            _preferences.Remove(VerifiedAtKey);
            // A fresh session forces one backup;
            // identical content is still safe because it uses Dropbox ID/content hash guards.
            _preferences.Set(SessionKey, Guid.NewGuid().ToString("N"));
        }
        catch
        {
            // If the rollback cannot restore a key, the archive is marked disconnected so a
            // half-written connection is not reported as configured.
            var persistDisconnected = false;
            foreach (var (key, value) in previous)
            {
                try { SetValue(key, value); }
                catch (IOException) { persistDisconnected = true; }
            }
            if (persistDisconnected)
            {
                _preferences.Set(DisconnectedKey, "true");
                _validatedSession = "";
            }
            throw;
        }
    }

    private void SetValue(string key, string value)
    {
        // An empty value means the key is absent.
        if (string.IsNullOrEmpty(value)) _preferences.Remove(key);
        else _preferences.Set(key, value);
    }

    private async Task ChangeConnectionAsync(Func<Task> change, CancellationToken token)
    {
        // Order matters. New flushes are blocked first and the running one is cancelled. Then the
        // gate is awaited, which a cancelled flush releases in its finally, and only then is the
        // change applied.
        await _setupGate.WaitAsync(token);
        var entered = false;
        try
        {
            Volatile.Write(ref _changingConnection, true);
            // Locked because UploadCancellationToken may read the source while it is being
            // swapped.
            lock (_connectionLock) _connectionCancellation.Cancel();
            await _gate.WaitAsync(token);
            entered = true;
            await change();
        }
        finally
        {
            lock (_connectionLock)
            {
                _connectionCancellation.Dispose();
                // Always replaced, even on failure, so later flushes do not start with an
                // already-cancelled token.
                _connectionCancellation = new CancellationTokenSource();
            }
            Volatile.Write(ref _changingConnection, false);
            // If waiting on the gate was cancelled, the gate was never taken and must not be
            // released.
            if (entered) _gate.Release();
            _setupGate.Release();
        }
    }

    private CloudSyncService OpenDropbox() =>
        new(_store, _client, new ArchivePreferences(_preferences), _endpoints, isHub: false);
    private string ConnectionSession() => _preferences.Get(SessionKey, "");
    private CancellationToken UploadCancellationToken()
    {
        lock (_connectionLock) return _connectionCancellation.Token;
    }

    private void ResetStatus()
    {
        LastError = "";
        HasScanned = false;
        VerifiedCount = 0;
        PendingCount = 0;
    }

    private static void DeleteStagedFile(string? path)
    {
        if (path is null) return;
        // Best effort: a file that cannot be removed stays in the staging folder, and the item's
        // result is unchanged.
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    // Adapter: persistence remains in the injected preference store, not in memory.
    private sealed class ArchivePreferences(ICloudSyncPreferences source) : ICloudSyncPreferences
    {
        private readonly ICloudSyncPreferences _source = source;
        /// <summary>
        /// The app-key name is mapped on its own. The other cloud keys lose the "garrilin.cloud."
        /// prefix and are moved under the archive namespace, which keeps them apart from the
        /// regular cloud sync settings.
        /// </summary>
        internal static string Key(string key) => key == "garrilin.dropbox.app.key"
            ? "garrilin.archive.dropbox.appKey"
            : "garrilin.archive.dropbox." + key.Replace("garrilin.cloud.", "", StringComparison.Ordinal);
        /// <summary>
        /// "garrilin.cloud.x" is read and written as "garrilin.archive.dropbox.x"; a key without
        /// that prefix has the archive prefix added in front of it.
        /// </summary>
        public string Get(string key, string fallback) => _source.Get(Key(key), fallback);
        public void Set(string key, string value) => _source.Set(Key(key), value);
        public void Remove(string key) => _source.Remove(Key(key));
    }

    private sealed class TemporaryPreferences : ICloudSyncPreferences
    {
        /// <summary>
        /// Lives only as long as the candidate service, so abandoned setup values vanish with it.
        /// </summary>
        private readonly Dictionary<string, string> _values = [];
        public string Get(string key, string fallback) => _values.GetValueOrDefault(key, fallback);
        public void Set(string key, string value) => _values[key] = value;
        public void Remove(string key) => _values.Remove(key);
    }
}
