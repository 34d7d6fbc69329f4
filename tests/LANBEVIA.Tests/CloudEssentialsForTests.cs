/*
 * Installs temp-folder and in-memory versions of MAUI's FileSystem, Preferences, DeviceInfo and
 * AppInfo for the test process, once, through a Lazy whose value is the temp root. Before the
 * hooks are set, the app's isolated test mode is turned on. GARRILIN_APPDATA_ROOT is also pointed
 * at a data folder under that root, unless it is already set. ClearAppPreferences empties the
 * app's own preference store between tests. RecordingProgress keeps each progress value at the
 * moment it is reported.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace LANBEVIA.Tests;

/// <summary>
/// What the platform gives MAUI Essentials on a device (FileSystem, Preferences, DeviceInfo,
/// AppInfo), installed once per test process the way stubs/LANBEVIA.Host does: MAUI keeps its
/// SetCurrent/SetDefault hooks internal, so they are reached by reflection.
/// </summary>
internal static class CloudEssentialsForTests
{
    /// <summary>
    /// A Lazy built from a factory alone runs it once even when tests call Install at the same
    /// time, so every caller gets the same root.
    /// </summary>
    private static readonly Lazy<string> Installed = new(() =>
    {
        // A fresh GUID folder per process keeps separate test runs from sharing files.
        var root = Path.Combine(Path.GetTempPath(), "lanbevia-tests", "essentials-" + Guid.NewGuid().ToString("N"));
        // The app's isolated test mode (as LanSyncTests use it) for the whole process, so the app's
        // settings store does not change under a running test; it keeps them under GARRILIN_APPDATA_ROOT.
        Environment.SetEnvironmentVariable("GARRILIN_ISOLATED_TEST", "1");
        // A root that is already set in the environment is kept as it is.
        if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("GARRILIN_APPDATA_ROOT")))
            Environment.SetEnvironmentVariable("GARRILIN_APPDATA_ROOT", Directory.CreateDirectory(Path.Combine(root, "data")).FullName);
        Hook(typeof(FileSystem), "SetCurrent", new TestFileSystem(root));
        Hook(typeof(Preferences), "SetDefault", new TestPreferences());
        Hook(typeof(DeviceInfo), "SetCurrent", new TestDeviceInfo());
        Hook(typeof(AppInfo), "SetCurrent", new TestAppInfo());
        return root;
    });

    public static string Install() => Installed.Value;

    /// <summary>Empties the app's isolated settings store, which the whole test run shares, so no setting carries into another test.</summary>
    public static void ClearAppPreferences() =>
        ((IPreferences)typeof(LANBEVIA.App.Services.AppSettingsService).Assembly.GetType("LANBEVIA.App.Services.ApplicationPreferences")!
            .GetProperty("Default")!.GetValue(null)!).Clear();

    /// <summary>
    /// The hook is found by name whether it is public or not, and the implementation is passed as
    /// its only argument; a hook that can't be found ends in a NullReferenceException here.
    /// </summary>
    private static void Hook(Type holder, string method, object implementation) =>
        holder.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, [implementation]);

    private sealed class TestFileSystem(string root) : IFileSystem
    {
        public string AppDataDirectory { get; } = Directory.CreateDirectory(Path.Combine(root, "AppData")).FullName;
        public string CacheDirectory { get; } = Directory.CreateDirectory(Path.Combine(root, "Cache")).FullName;
        /// <summary>
        /// The method is not async, so the FileNotFoundException is thrown at the call, not through
        /// the returned task.
        /// </summary>
        public Task<Stream> OpenAppPackageFileAsync(string filename) => throw new FileNotFoundException(filename);
        /// <summary>
        /// Every package file is reported missing.
        /// </summary>
        public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(false);
    }

    private sealed class TestPreferences : IPreferences
    {
        private readonly ConcurrentDictionary<string, string> _values = new();
        /// <summary>
        /// A shared name prefixes the key, so key "k" in share "s" is stored as "s/k", separate
        /// from "k" with no share.
        /// </summary>
        private static string Key(string key, string? sharedName) => sharedName is null ? key : sharedName + "/" + key;
        public bool ContainsKey(string key, string? sharedName = null) => _values.ContainsKey(Key(key, sharedName));
        public void Remove(string key, string? sharedName = null) => _values.TryRemove(Key(key, sharedName), out _);
        /// <summary>
        /// Every entry is dropped, whatever sharedName is given.
        /// </summary>
        public void Clear(string? sharedName = null) => _values.Clear();

        public void Set<T>(string key, T value, string? sharedName = null)
        {
            // Setting null removes the key, so a later Get returns its default.
            if (value is null) { Remove(key, sharedName); return; }
            // Dates are kept in the round-trip "O" format, and other formattable values use the
            // invariant culture, so 1.5 is stored as "1.5" under any current culture.
            _values[Key(key, sharedName)] = value switch
            {
                DateTime time => time.ToString("O"),
                DateTimeOffset time => time.ToString("O"),
                IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
                _ => value.ToString()!,
            };
        }

        public T Get<T>(string key, T defaultValue, string? sharedName = null)
        {
            if (!_values.TryGetValue(Key(key, sharedName), out var text)) return defaultValue;
            // A nullable T is read as its underlying type, so Get<int?> parses the text as an int.
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            object value = type == typeof(string) ? text
                : type == typeof(DateTime) ? DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                : type == typeof(DateTimeOffset) ? DateTimeOffset.Parse(text, CultureInfo.InvariantCulture)
                : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            return (T)value;
        }
    }

    private sealed class TestDeviceInfo : IDeviceInfo
    {
        public string Model => "test";
        public string Manufacturer => "LANBEVIA.Tests";
        public string Name => Environment.MachineName;
        public string VersionString => Environment.OSVersion.Version.ToString();
        public Version Version => Environment.OSVersion.Version;
        /// <summary>
        /// Code that branches on platform or idiom sees a Windows desktop.
        /// </summary>
        public DevicePlatform Platform => DevicePlatform.WinUI;
        public DeviceIdiom Idiom => DeviceIdiom.Desktop;
        public DeviceType DeviceType => DeviceType.Physical;
    }

    private sealed class TestAppInfo : IAppInfo
    {
        public string PackageName => "LANBEVIA.App";
        public string Name => "LANBEVIA";
        /// <summary>
        /// The version comes from the App assembly, with 1.0 when that assembly has none.
        /// </summary>
        public Version Version => typeof(LANBEVIA.App.Services.UpdateService).Assembly.GetName().Version ?? new Version(1, 0);
        public string VersionString => Version.ToString();
        public string BuildString => Version.Build.ToString(CultureInfo.InvariantCulture);
        public void ShowSettingsUI() { }
        public AppTheme RequestedTheme => AppTheme.Light;
        public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    }
}

/// <summary>Records every progress value as it is reported (Progress&lt;T&gt; would post them later).</summary>
internal sealed class RecordingProgress : IProgress<double>
{
    public List<double> Values { get; } = [];
    /// <summary>
    /// Each value is added under a lock on the list, so reports from parallel threads don't corrupt
    /// it, and the value is in the list as soon as Report returns.
    /// </summary>
    public void Report(double value) { lock (Values) Values.Add(value); }
}
