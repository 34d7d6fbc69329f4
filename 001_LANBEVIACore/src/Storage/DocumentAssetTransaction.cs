using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using LANBEVIA.Core.Models;

namespace LANBEVIA.Core.Storage;

/// <summary>
/// Writes document assets under the asset ownership of an owned store. Every write goes to a temp
/// file that replaces the target, and the whole transaction is journaled in
/// asset-publication/pending.bin until it is disposed; a journal left behind by a crash is
/// resolved by the next owner: an unchanged database rolls the written files back, a saved one
/// keeps them.
/// </summary>
public sealed class DocumentAssetTransaction : IAsyncDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly StringComparer PathComparer =
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
    // One gate per ownership key for the process; gates are never removed, like the signing gates.
    private static readonly ConcurrentDictionary<string, Gate> Gates = new(PathComparer);
    // Workspace roots of every store built in this process. A path below one of them is owned
    // through that workspace, so the store's ownership covers all of its assets.
    private static readonly ConcurrentDictionary<string, byte> WorkspaceRoots = new(PathComparer);

    private readonly JsonDocumentStore _store;
    private readonly Journal _journal;
    private int _disposed;

    private DocumentAssetTransaction(JsonDocumentStore store, Journal journal)
    {
        _store = store;
        _journal = journal;
    }

    /// <summary>
    /// Holds one ownership key. A participant's nested ownership releases nothing, so re-entering
    /// through the participant never waits for the gate it already holds.
    /// </summary>
    public sealed class Ownership : IAsyncDisposable
    {
        private readonly Gate? _gate;
        private int _released;

        internal Ownership(string key, Gate? gate, bool readOnly)
        {
            Key = key;
            _gate = gate;
            ReadOnly = readOnly;
        }

        internal string Key { get; }
        internal bool ReadOnly { get; }

        public async ValueTask DisposeAsync()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0 && _gate is not null)
                await _gate.ExitAsync(ReadOnly).ConfigureAwait(false);
        }
    }

    public static Task<Ownership> AcquireForPathAsync(
        string path,
        CancellationToken cancellationToken = default,
        Ownership? participant = null) =>
        AcquireAsync(path, readOnly: false, cancellationToken, participant);

    public static async Task RunForPathAsync(string path, Func<Task> operation, CancellationToken cancellationToken = default)
    {
        await using var ownership = await AcquireForPathAsync(path, cancellationToken).ConfigureAwait(false);
        await operation().ConfigureAwait(false);
    }

    public static async Task<T> RunForPathAsync<T>(string path, Func<Task<T>> operation, CancellationToken cancellationToken = default)
    {
        await using var ownership = await AcquireForPathAsync(path, cancellationToken).ConfigureAwait(false);
        return await operation().ConfigureAwait(false);
    }

    /// <summary>
    /// Starts a transaction for one document over a store that already holds asset ownership. A
    /// journal left by an earlier run is resolved first.
    /// </summary>
    public static async Task<DocumentAssetTransaction> BeginAsync(
        JsonDocumentStore store,
        LANBEVIADocument document,
        CancellationToken cancellationToken = default)
    {
        if (!store.HasAssetOwnership)
            throw new InvalidOperationException("Document assets can be written only under asset ownership.");
        await RecoverAsync(store, cancellationToken).ConfigureAwait(false);
        var journal = new Journal(document.Id, await DatabaseHashAsync(store.Paths, cancellationToken).ConfigureAwait(false), []);
        var transaction = new DocumentAssetTransaction(store, journal);
        await transaction.WriteJournalAsync(cancellationToken).ConfigureAwait(false);
        return transaction;
    }

    /// <summary>Copies the stream to a temp file beside the target and moves it over the target.</summary>
    public async Task WriteAtomicallyAsync(Stream source, string path, CancellationToken cancellationToken = default)
    {
        path = Path.GetFullPath(path);
        await RecordAsync(path, cancellationToken).ConfigureAwait(false);
        await WriteFileAsync(source, path, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Journals the target like WriteAtomicallyAsync, then lets the caller's writer write it.</summary>
    public async Task WriteAsync(
        Stream source,
        string path,
        Func<Stream, string, CancellationToken, Task> writer,
        CancellationToken cancellationToken = default)
    {
        path = Path.GetFullPath(path);
        await RecordAsync(path, cancellationToken).ConfigureAwait(false);
        await writer(source, path, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Commits: the written files stay, their backups and the journal are removed. Repeated
    /// disposal does nothing.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
            Commit(_store.Paths, _journal);
        return ValueTask.CompletedTask;
    }

    internal static async Task<Ownership> AcquireAsync(
        string path, bool readOnly, CancellationToken cancellationToken, Ownership? participant = null)
    {
        var key = KeyFor(path);
        // The participant already holds this key, so the call re-enters without waiting.
        if (participant is not null && PathComparer.Equals(participant.Key, key))
            return new Ownership(key, null, participant.ReadOnly);
        var gate = Gates.GetOrAdd(key, _ => new Gate());
        await gate.EnterAsync(readOnly, cancellationToken).ConfigureAwait(false);
        return new Ownership(key, gate, readOnly);
    }

    internal static void RegisterWorkspace(LANBEVIAPathPolicy paths) =>
        WorkspaceRoots.TryAdd(Path.TrimEndingDirectorySeparator(Path.GetFullPath(paths.RootFolder)), 0);

    /// <summary>
    /// A path inside a known workspace maps to that workspace's root (the innermost one), the
    /// database file to its folder, and any other path to its full path.
    /// </summary>
    private static string KeyFor(string path)
    {
        var full = Path.GetFullPath(path);
        var root = WorkspaceRoots.Keys
            .Where(root => PathComparer.Equals(full, root) ||
                full.StartsWith(root + Path.DirectorySeparatorChar, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            .MaxBy(root => root.Length);
        if (root is not null) return root;
        return string.Equals(Path.GetFileName(full), "lanbevia-store.json", StringComparison.OrdinalIgnoreCase)
            ? Path.GetDirectoryName(full)!
            : full;
    }

    /// <summary>
    /// Resolves a journal left behind by an interrupted transaction. Runs only while the store's
    /// ownership is held, so no transaction of this workspace is active.
    /// </summary>
    internal static async Task RecoverAsync(JsonDocumentStore store, CancellationToken cancellationToken)
    {
        var journalPath = JournalPath(store.Paths);
        if (!File.Exists(journalPath)) return;
        var raw = await File.ReadAllBytesAsync(journalPath, cancellationToken).ConfigureAwait(false);
        var clear = store.DataProtector.IsProtected(raw) ? store.DataProtector.Unprotect(raw) : raw;
        var journal = JsonSerializer.Deserialize<Journal>(clear, Json)
                      ?? throw new InvalidDataException("The asset journal is invalid.");
        // The database was not saved after the transaction began, so no record points at the
        // written files: the originals come back, newest write undone first.
        if (await DatabaseHashAsync(store.Paths, cancellationToken).ConfigureAwait(false) == journal.DatabaseHash)
        {
            foreach (var entry in journal.Entries.AsEnumerable().Reverse())
            {
                if (entry.Backup is null) File.Delete(entry.Target);
                else if (File.Exists(entry.Backup)) File.Copy(entry.Backup, entry.Target, overwrite: true);
            }
        }
        Commit(store.Paths, journal);
    }

    internal static async Task WriteFileAsync(Stream source, string path, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A unique temp file is forced to disk and then moved over the target, so readers see
        // either the old file or the whole new one.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await source.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
                await output.FlushAsync(cancellationToken).ConfigureAwait(false);
                output.Flush(flushToDisk: true);
            }
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    private async Task RecordAsync(string path, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed != 0, this);
        // The original is kept before the target is touched, and the journal names it first, so
        // recovery can always put it back.
        string? backup = null;
        if (File.Exists(path))
        {
            backup = Path.Combine(Path.GetDirectoryName(JournalPath(_store.Paths))!, Guid.NewGuid().ToString("N") + ".bak");
            File.Copy(path, backup);
        }
        _journal.Entries.Add(new JournalEntry(path, backup));
        await WriteJournalAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task WriteJournalAsync(CancellationToken cancellationToken)
    {
        var journalPath = JournalPath(_store.Paths);
        using var bytes = new MemoryStream(_store.DataProtector.Protect(JsonSerializer.SerializeToUtf8Bytes(_journal, Json)));
        await WriteFileAsync(bytes, journalPath, cancellationToken).ConfigureAwait(false);
    }

    private static void Commit(LANBEVIAPathPolicy paths, Journal journal)
    {
        foreach (var entry in journal.Entries)
            if (entry.Backup is not null && File.Exists(entry.Backup)) File.Delete(entry.Backup);
        File.Delete(JournalPath(paths));
    }

    private static string JournalPath(LANBEVIAPathPolicy paths) =>
        Path.Combine(paths.RootFolder, "asset-publication", "pending.bin");

    private static async Task<string?> DatabaseHashAsync(LANBEVIAPathPolicy paths, CancellationToken cancellationToken)
    {
        if (!File.Exists(paths.DatabasePath)) return null;
        await using var input = new FileStream(paths.DatabasePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536, true);
        return Convert.ToHexString(await SHA256.HashDataAsync(input, cancellationToken).ConfigureAwait(false));
    }

    private sealed record Journal(Guid DocumentId, string? DatabaseHash, List<JournalEntry> Entries);
    private sealed record JournalEntry(string Target, string? Backup);

    /// <summary>
    /// Exclusive owners take the writer slot; read-only owners share it, the first one taking it
    /// and the last one giving it back.
    /// </summary>
    internal sealed class Gate
    {
        private readonly SemaphoreSlim _writer = new(1, 1);
        private readonly SemaphoreSlim _readers = new(1, 1);
        private int _readerCount;

        public async Task EnterAsync(bool readOnly, CancellationToken cancellationToken)
        {
            if (!readOnly)
            {
                await _writer.WaitAsync(cancellationToken).ConfigureAwait(false);
                return;
            }
            await _readers.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (_readerCount == 0) await _writer.WaitAsync(cancellationToken).ConfigureAwait(false);
                _readerCount++;
            }
            finally { _readers.Release(); }
        }

        public async Task ExitAsync(bool readOnly)
        {
            if (!readOnly)
            {
                _writer.Release();
                return;
            }
            await _readers.WaitAsync().ConfigureAwait(false);
            try
            {
                if (--_readerCount == 0) _writer.Release();
            }
            finally { _readers.Release(); }
        }
    }
}
