// Stand-in for the MAUI platform host (WinUI on the PC, Android on tablets): what the platform gives
// MAUI Essentials. MAUI keeps its SetCurrent/SetDefault hooks internal, so they are reached by reflection.
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using LANBEVIA.App.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace LANBEVIA.Host;

/// <summary>
/// Stands in for MAUI Essentials by handing each Essentials class a local implementation through
/// reflection, backed by files under the host's data root, the console and fixed values.
/// </summary>
internal static class HostEssentials
{
    public static void Install(Host host)
    {
        Directory.CreateDirectory(host.DataRoot);
        Hook(typeof(FileSystem), "SetCurrent", new HostFileSystem(host.DataRoot));
        Hook(typeof(Preferences), "SetDefault", new HostPreferences(Path.Combine(host.DataRoot, "preferences.json")));
        Hook(typeof(SecureStorage), "SetDefault", new HostSecureStorage(Path.Combine(host.DataRoot, "secure-storage.json")));
        Hook(typeof(Connectivity), "SetCurrent", new HostConnectivity(host.Tablet));
        Hook(typeof(DeviceInfo), "SetCurrent", new HostDeviceInfo(host.Tablet));
        Hook(typeof(Launcher), "SetDefault", new HostLauncher(host));
        Hook(typeof(FilePicker), "SetDefault", new HostFilePicker(host));
        Hook(typeof(AppInfo), "SetCurrent", new HostAppInfo(host));
        Hook(typeof(Clipboard), "SetDefault", new HostClipboard(host));
        typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.Static | BindingFlags.NonPublic)!
            .Invoke(null, [(Func<bool>)(() => !host.Ui.IsDispatchRequired), (Action<Action>)(action => host.Ui.Dispatch(action))]);
    }

    private static void Hook(Type holder, string method, object implementation) =>
        holder.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, [implementation]);

    /// <summary>A dictionary kept in a JSON file, written on every change.</summary>
    private sealed class JsonFile(string path)
    {
        private readonly Dictionary<string, string> _values = File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new()
            : new();

        public string? Get(string key) { lock (_values) return _values.GetValueOrDefault(key); }

        public void Change(Action<Dictionary<string, string>> change)
        {
            lock (_values)
            {
                change(_values);
                File.WriteAllText(path, JsonSerializer.Serialize(_values, new JsonSerializerOptions { WriteIndented = true }));
            }
        }
    }

    private sealed class HostFileSystem(string root) : IFileSystem
    {
        public string AppDataDirectory { get; } = Directory.CreateDirectory(Path.Combine(root, "AppData")).FullName;
        public string CacheDirectory { get; } = Directory.CreateDirectory(Path.Combine(root, "Cache")).FullName;

        private static string? Package(string name) => new[] { name, Path.Combine("Resources", "Raw", name) }
            .Select(relative => Path.Combine(AppContext.BaseDirectory, relative)).FirstOrDefault(File.Exists);

        public Task<Stream> OpenAppPackageFileAsync(string filename) =>
            Task.FromResult<Stream>(File.OpenRead(Package(filename) ?? throw new FileNotFoundException(filename)));

        public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(Package(filename) is not null);
    }

    private sealed class HostPreferences(string path) : IPreferences
    {
        private readonly JsonFile _file = new(path);
        private static string Key(string key, string? sharedName) => sharedName is null ? key : sharedName + "/" + key;

        public bool ContainsKey(string key, string? sharedName = null) => _file.Get(Key(key, sharedName)) is not null;
        public void Remove(string key, string? sharedName = null) => _file.Change(values => values.Remove(Key(key, sharedName)));

        public void Clear(string? sharedName = null) => _file.Change(values =>
        {
            foreach (var key in values.Keys.Where(key => sharedName is null ? !key.Contains('/') : key.StartsWith(sharedName + "/")).ToList())
                values.Remove(key);
        });

        public void Set<T>(string key, T value, string? sharedName = null)
        {
            if (value is null) { Remove(key, sharedName); return; }
            var text = value switch
            {
                DateTime time => time.ToString("O"),
                DateTimeOffset time => time.ToString("O"),
                IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
                _ => value.ToString()!,
            };
            _file.Change(values => values[Key(key, sharedName)] = text);
        }

        public T Get<T>(string key, T defaultValue, string? sharedName = null)
        {
            if (_file.Get(Key(key, sharedName)) is not { } text) return defaultValue;
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            object value = type == typeof(string) ? text
                : type == typeof(DateTime) ? DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                : type == typeof(DateTimeOffset) ? DateTimeOffset.Parse(text, CultureInfo.InvariantCulture)
                : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            return (T)value;
        }
    }

    /// <summary>
    /// Values are kept as plain text in a JSON file, unlike MAUI, whose SecureStorage encrypts them
    /// with the platform's protected store.
    /// </summary>
    private sealed class HostSecureStorage(string path) : ISecureStorage
    {
        private readonly JsonFile _file = new(path);
        public Task<string?> GetAsync(string key) => Task.FromResult(_file.Get(key));
        public Task SetAsync(string key, string value) { _file.Change(values => values[key] = value); return Task.CompletedTask; }
        public bool Remove(string key) { var removed = false; _file.Change(values => removed = values.Remove(key)); return removed; }
        public void RemoveAll() => _file.Change(values => values.Clear());
    }

    private sealed class HostConnectivity(bool tablet) : IConnectivity
    {
        /// <summary>
        /// The profile and Internet access are fixed, unlike MAUI, which reports the device's real
        /// network state.
        /// </summary>
        public IEnumerable<ConnectionProfile> ConnectionProfiles => [tablet ? ConnectionProfile.WiFi : ConnectionProfile.Ethernet];
        public NetworkAccess NetworkAccess => NetworkAccess.Internet;
        /// <summary>
        /// Handlers are dropped, so ConnectivityChanged is never raised, unlike MAUI, which raises
        /// it when the network changes.
        /// </summary>
        public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged { add { } remove { } }
    }

    private sealed class HostDeviceInfo(bool tablet) : IDeviceInfo
    {
        public string Model => "LANBEVIA.Host stand-in";
        public string Manufacturer => "LANBEVIA.Host";
        public string Name => Environment.MachineName;
        public string VersionString => Environment.OSVersion.Version.ToString();
        public Version Version => Environment.OSVersion.Version;
        public DevicePlatform Platform => tablet ? DevicePlatform.Android : DevicePlatform.WinUI;
        public DeviceIdiom Idiom => tablet ? DeviceIdiom.Tablet : DeviceIdiom.Desktop;
        public DeviceType DeviceType => DeviceType.Physical;
    }

    private sealed class HostLauncher(Host host) : ILauncher
    {
        /// <summary>
        /// Gives true for every URI, unlike MAUI, which checks whether some app can open it.
        /// </summary>
        public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
        public Task<bool> OpenAsync(Uri uri) => Open(uri.ToString());
        public Task<bool> OpenAsync(OpenFileRequest request) => Open(request.File?.FullPath ?? "(no file)");
        public Task<bool> TryOpenAsync(Uri uri) => Open(uri.ToString());
        /// <summary>
        /// Only prints what would be opened and reports success, unlike MAUI, which opens the URI
        /// or file in another app.
        /// </summary>
        private Task<bool> Open(string what) { host.Print("launcher: would open " + what); return Task.FromResult(true); }
    }

    private sealed class HostFilePicker(Host host) : IFilePicker
    {
        public async Task<FileResult?> PickAsync(PickOptions? options = null) =>
            (await PickMultipleAsync(options))?.FirstOrDefault();

        public async Task<IEnumerable<FileResult>?> PickMultipleAsync(PickOptions? options = null)
        {
            string types;
            try { types = string.Join(" ", options?.FileTypes?.Value ?? []); } catch (Exception) { types = ""; }
            // Asks the host's console for semicolon-separated paths instead of showing the system
            // file dialog.
            var paths = await host.AskPathAsync($"pick a file: {options?.PickerTitle} {types}".TrimEnd());
            return paths is null ? [] : paths.Split(';').Select(path => new FileResult(Path.GetFullPath(path))).ToList();
        }
    }

    /// <summary>The PC's folder dialog (the WinUI shell dialog, left out of this build): the page's folder picker asks the console (`file <folder>`).</summary>
    public static void InstallFolderPicker(Host host, object? page)
    {
        foreach (var field in page?.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(field => field.FieldType == typeof(IFolderPickerService)) ?? [])
            field.SetValue(page, new HostFolderPicker(host));
    }

    private sealed class HostFolderPicker(Host host) : IFolderPickerService
    {
        public Task<string?> PickFolderAsync(string? initialFolder, CancellationToken cancellationToken = default) =>
            host.AskPathAsync($"pick a folder (now {initialFolder})");
    }

    private sealed class HostAppInfo(Host host) : IAppInfo
    {
        private AssemblyName App => (host.Application?.GetType().Assembly ?? Assembly.GetEntryAssembly()!).GetName();
        public string PackageName => App.Name!;
        public string Name => App.Name!;
        public Version Version => App.Version ?? new Version(1, 0);
        public string VersionString => Version.ToString();
        public string BuildString => Version.Build.ToString();
        public void ShowSettingsUI() => host.Print("app info: would show the system settings");
        /// <summary>
        /// Always Light, unlike MAUI, which follows the system theme.
        /// </summary>
        public AppTheme RequestedTheme => AppTheme.Light;
        public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    }

    private sealed class HostClipboard(Host host) : IClipboard
    {
        /// <summary>
        /// Text lives only in this object, unlike MAUI, which reads and writes the system clipboard
        /// shared with other apps.
        /// </summary>
        private string? _text;
        public bool HasText => !string.IsNullOrEmpty(_text);
        public event EventHandler<EventArgs>? ClipboardContentChanged;
        public Task<string?> GetTextAsync() => Task.FromResult(_text);

        public Task SetTextAsync(string? text)
        {
            _text = text;
            host.Print("clipboard: " + text);
            ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }
    }
}
