/*
 * Keeps a registry of saved PC workspaces on a tablet and chooses which one the app opens, with
 * the empty Guid standing for the plain root folder. The registry is an encrypted JSON State in a
 * hidden sibling folder of the root. Each change follows the same order: take the lock file,
 * confirm the registry still matches what this instance read at construction, then rewrite it with
 * a higher revision. After a successful change, this instance is stale (IsCurrent turns false and
 * later changes throw) until a new instance is opened.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Maui.Storage;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.App.Services;

public sealed class TabletPcWorkspace
{
    /// <summary>
    /// Limit caps the encrypted registry at 1,048,576 bytes, both when reading and when writing.
    /// </summary>
    private const int Limit = 1 << 20; private const string IdentityKey = "profile-id"; private const string AdminPinHashKey = "garrilin.admin.pin.hash";
    /// <summary>
    /// _revision and ActiveId are taken once in the constructor and let RequireCurrent detect
    /// changes made by any other instance.
    /// </summary>
    private readonly string _normalRoot; private readonly IPreferences _devicePreferences; private readonly ILocalDataProtector _protector; private readonly Action<IReadOnlyList<string>> _flushPreferences; private readonly long _revision; private readonly string _registryRoot;
    public LANBEVIAPathPolicy Paths { get; }
    public Guid ActiveId { get; } public IPreferences ProfilePreferences { get; }
    public string RegistryFile => Path.Combine(_registryRoot, "selection.bin"); private string Marker => Path.Combine(_registryRoot, "selection.configured");
    /// <summary>
    /// Any read or decryption failure counts as not current, so callers get false rather than an
    /// exception.
    /// </summary>
    public bool IsCurrent { get { try { var state = Read(); return state.Active == ActiveId && state.Revision == _revision; } catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or CryptographicException or ArgumentException) { return false; } } }
    /// <summary>
    /// Each entry shows the peer name stored in that workspace's preferences if one is set,
    /// otherwise the name kept in the registry.
    /// </summary>
    public IReadOnlyList<TabletPcWorkspaceEntry> SavedWorkspaces => Read().Entries.Select(entry => new TabletPcWorkspaceEntry(entry.Id, PeerName(entry))).ToArray();
    private TabletPcWorkspace(string root, IPreferences preferences, ILocalDataProtector protector, Action<IReadOnlyList<string>> flushPreferences)
    {
        if (!Path.IsPathFullyQualified(root)) throw new ArgumentException("An absolute tablet workspace is required."); if (protector is NoOpLocalDataProtector) throw new InvalidOperationException("Saved PC work requires local encryption.");
        // The trailing separator is trimmed so GetFileName returns the last folder. For example,
        // root /data/app/work gives registry folder /data/app/.work-tablet-pcs-v1.
        _normalRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar); _registryRoot = Path.Combine(Path.GetDirectoryName(_normalRoot) ?? throw new ArgumentException("A private application folder is required."), "." + Path.GetFileName(_normalRoot) + "-tablet-pcs-v1");
        _devicePreferences = preferences; _protector = protector; _flushPreferences = flushPreferences ?? (_ => { });
        var state = Read(); ActiveId = state.Active; _revision = state.Revision;
        // ProfilePreferences stays null while the root workspace is active; saved workspaces get
        // preferences scoped to their id.
        Paths = new LANBEVIAPathPolicy(WorkspaceRoot(ActiveId)); if (ActiveId != Guid.Empty) { ValidateProfile(ActiveId); ProfilePreferences = new ScopedPreferences(preferences, ActiveId); }
    }
    public static TabletPcWorkspace Open(string root, IPreferences preferences, ILocalDataProtector protector, Action<IReadOnlyList<string>>? flushPreferences = null) => new(root, preferences ?? throw new ArgumentNullException(nameof(preferences)), protector ?? throw new ArgumentNullException(nameof(protector)), flushPreferences);
    public void CreateAndSelect(string currentPcName, string language, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested(); using var lockStream = Acquire(token); var state = RequireCurrent(); if (state.Entries.Count >= 1024) throw new InvalidOperationException("The saved PC workspace limit was reached.");
        // A missing registry (first use) is written with its default state, and the marker, before
        // any folder or preference for the new id is created.
        if (!File.Exists(RegistryFile)) Write(state); var id = Guid.NewGuid();
        var root = WorkspaceRoot(id); WorkspaceBackupArchive.RejectReparseAncestors(root); Directory.CreateDirectory(root);
        // The identity value is what ValidateProfile later checks to accept this workspace folder
        // as complete.
        _devicePreferences.Set(IdentityKey, id.ToString("N"), IdentityContainer(id));
        // Only "de" and "hu" are kept; any other language is stored as "en".
        var scoped = new ScopedPreferences(_devicePreferences, id); scoped.Set("lanbevia.language", language is "de" or "hu" ? language : "en", sharedName: null);
        _flushPreferences([IdentityContainer(id), "garrilin.tablet-pc." + id.ToString("N")]);
        // The current workspace's entry takes the given PC name, and the new entry starts unnamed.
        // A cancellation here still leaves the registry unchanged.
        var entries = state.Entries.Select(entry => entry.Id == ActiveId ? entry with { Name = BoundedName(currentPcName) } : entry).Append(new(id, "")).ToList(); token.ThrowIfCancellationRequested();
        // The checked increment throws rather than wrapping if the revision reaches long.MaxValue.
        Write(state with { Active = id, Revision = checked(state.Revision + 1), Entries = entries });
    }
    /// <summary>
    /// Throws through SavedPinHash when the id is not registered.
    /// </summary>
    public bool RequiresPin(Guid id) => SavedPinHash(id).Length != 0;
    public void Select(Guid id, CancellationToken token = default, string? pin = null)
    {
        token.ThrowIfCancellationRequested(); using var lockStream = Acquire(token); var state = RequireCurrent();
        // Selecting the already active id returns early, without a PIN check or a write.
        if (state.Entries.All(entry => entry.Id != id)) throw new InvalidOperationException("This PC workspace is not registered."); if (id == ActiveId) return; if (id != Guid.Empty) ValidateProfile(id);
        var savedPin = SavedPinHash(id);
        // The PIN is trimmed, UTF-8 encoded and hashed with SHA-256, then compared in constant
        // time with the stored 64 hex characters. A null PIN fails whenever a hash is stored.
        if (savedPin.Length != 0 && (pin is null || !CryptographicOperations.FixedTimeEquals(Convert.FromHexString(savedPin), SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(pin.Trim()))))) throw new UnauthorizedAccessException("The saved PC workspace requires its administrator PIN.");
        _flushPreferences([]); token.ThrowIfCancellationRequested(); Write(state with { Active = id, Revision = checked(state.Revision + 1) });
    }
    private State RequireCurrent() { var state = Read(); if (state.Active != ActiveId || state.Revision != _revision) throw new InvalidOperationException("The active PC changed. Restart before choosing another PC."); return state; }
    /// <summary>
    /// The empty Guid maps to the root itself. Any other id maps to &lt;registry folder&gt;/&lt;32
    /// hex digits&gt;/workspace.
    /// </summary>
    private string WorkspaceRoot(Guid id) { return id == Guid.Empty ? _normalRoot : Path.Combine(_registryRoot, id.ToString("N"), "workspace"); }
    private static string IdentityContainer(Guid id) => "garrilin.tablet-pc-identity." + id.ToString("N");
    private void ValidateProfile(Guid id)
    {
        var root = WorkspaceRoot(id); WorkspaceBackupArchive.RejectReparseAncestors(root);
        // Both the folder and the matching identity preference must exist.
        if (!Directory.Exists(root) || _devicePreferences.Get(IdentityKey, "", IdentityContainer(id)) != id.ToString("N")) throw new InvalidDataException("Saved PC workspace is incomplete. Restore its original files and settings.");
    }
    private string PeerName(TabletPcWorkspaceEntry entry) { var name = (entry.Id == Guid.Empty ? _devicePreferences : new ScopedPreferences(_devicePreferences, entry.Id)).Get("garrilin.lan.peer.name", "", null); return BoundedName(string.IsNullOrWhiteSpace(name) ? entry.Name : name); }
    /// <summary>
    /// The stored hash must be empty (no PIN) or exactly 64 hex digits; anything else is treated as
    /// damaged.
    /// </summary>
    private string SavedPinHash(Guid id) { if (Read().Entries.All(entry => entry.Id != id)) throw new InvalidOperationException("This PC workspace is not registered."); var hash = (id == Guid.Empty ? _devicePreferences : new ScopedPreferences(_devicePreferences, id)).Get(AdminPinHashKey, "", null); if (hash.Length != 0 && (hash.Length != 64 || hash.Any(c => !Uri.IsHexDigit(c)))) throw new InvalidDataException("The saved PC administrator settings need recovery."); return hash; }
    /// <summary>
    /// Null becomes empty, and control characters are removed before the first 128 characters are
    /// kept.
    /// </summary>
    private static string BoundedName(string value) { return new(((value ?? "").Where(c => !char.IsControl(c)).Take(128)).ToArray()); }
    private State Read()
    {
        WorkspaceBackupArchive.RejectReparseAncestors(RegistryFile); WorkspaceBackupArchive.RejectReparseAncestors(Marker);
        // With no registry and no marker, the default is revision 0, with the root active and as
        // the only entry. A marker without a registry means the registry was lost, which raises an
        // error.
        if (!File.Exists(RegistryFile)) { if (File.Exists(Marker)) throw new InvalidDataException("The saved PC selection is missing. Restore it before continuing."); return new(1, _normalRoot, Guid.Empty, 0, [new TabletPcWorkspaceEntry(Guid.Empty, "")]); }
        using var file = new FileStream(RegistryFile, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete); if (file.Length is <= 0 or > Limit) throw new InvalidDataException("Invalid saved PC selection size."); var bytes = new byte[(int)file.Length]; file.ReadExactly(bytes);
        if (!_protector.IsProtected(bytes)) throw new InvalidDataException("The saved PC selection is not protected.");
        State state; try { state = JsonSerializer.Deserialize<State>(_protector.Unprotect(bytes)) ?? throw new InvalidDataException("Missing saved PC selection."); } catch (JsonException exception) { throw new InvalidDataException("Invalid saved PC selection.", exception); }
        // Checks that the registry has version 1, the same root, 1 to 1024 entries with unique
        // ids, exactly one root entry, names of at most 128 characters, and an active id that is
        // among the entries.
        if (state.Version != 1 || state.Root != _normalRoot || state.Revision < 0 || state.Entries is null || state.Entries.Count is < 1 or > 1024 || state.Entries.Any(entry => entry is null) || state.Entries.Select(entry => entry.Id).Distinct().Count() != state.Entries.Count || state.Entries.Count(entry => entry.Id == Guid.Empty) != 1 || !state.Entries.Any(entry => entry.Id == state.Active) || state.Entries.Any(entry => entry.Name is null || entry.Name.Length > 128)) throw new InvalidDataException("Saved PC selection belongs to a different or invalid workspace."); return state;
    }
    private void Write(State state)
    {
        // Data goes to a uniquely named temp file with write-through and is then moved over the
        // registry, so readers never see a half-written file. The marker is created once, after
        // the first successful write, and the finally block removes any leftover temp file.
        var temp = RegistryFile + "." + Guid.NewGuid().ToString("N") + ".tmp"; try { var protectedBytes = _protector.Protect(JsonSerializer.SerializeToUtf8Bytes(state)); if (!_protector.IsProtected(protectedBytes) || protectedBytes.Length > Limit) throw new InvalidDataException("Saved PC selection protection failed."); using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) { file.Write(protectedBytes); file.Flush(true); } WorkspaceBackupArchive.RejectReparseAncestors(RegistryFile); File.Move(temp, RegistryFile, true); if (!File.Exists(Marker)) using (var marker = new FileStream(Marker, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.WriteThrough)) { marker.WriteByte(1); marker.Flush(true); } } finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    private FileStream Acquire(CancellationToken token)
    {
        // The lock is an exclusively opened file. Attempts are retried for about five seconds
        // before the last error propagates.
        WorkspaceBackupArchive.RejectReparseAncestors(_registryRoot); Directory.CreateDirectory(_registryRoot); var lockFile = Path.Combine(_registryRoot, "selection.lock"); var deadline = Environment.TickCount64 + 5000;
        while (true)
        {
            token.ThrowIfCancellationRequested(); WorkspaceBackupArchive.RejectReparseAncestors(lockFile);
            try { return new FileStream(lockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException exception) when ((exception.HResult & 0xFFFF) is 11 or 32 or 33 && Environment.TickCount64 < deadline) { Thread.Sleep(10); }
        }
    }
    private sealed record State(int Version, string Root, Guid Active, long Revision, List<TabletPcWorkspaceEntry> Entries);
    /// <summary>
    /// Passes every call through to the source, but in a container private to one workspace id.
    /// </summary>
    private sealed class ScopedPreferences(IPreferences source, Guid id) : IPreferences
    {
        /// <summary>
        /// A null or empty shared name maps to garrilin.tablet-pc.&lt;id&gt;. Any other name adds a
        /// dot and the uppercase hex SHA-256 of the name, so different names get distinct
        /// containers.
        /// </summary>
        private string Container(string? name) { return "garrilin.tablet-pc." + id.ToString("N") + (string.IsNullOrEmpty(name) ? "" : "." + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(name)))); }
        public bool ContainsKey(string key, string? sharedName = null) => source.ContainsKey(key, Container(sharedName));
        public T Get<T>(string key, T defaultValue, string? sharedName = null) => source.Get(key, defaultValue, Container(sharedName));
        public void Set<T>(string key, T value, string? sharedName = null) => source.Set(key, value, Container(sharedName));
        public void Remove(string key, string? sharedName = null) => source.Remove(key, Container(sharedName));
        public void Clear(string? sharedName = null) => source.Clear(Container(sharedName));
    }
}
