/*
 * Implements the MAUI preferences interface over a single JSON file. The file holds a map from
 * shared name to a map of key to JSON value, with a null shared name stored under "". Every call
 * locks, rereads the whole file and, for changes, rewrites it, so instances on the same path see
 * each other's writes.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Maui.Storage;
using LANBEVIA.Core;

namespace LANBEVIA.App.Services;

public sealed record PdfPageEditInfo(int PageNumber, double WidthPoints, double HeightPoints, int Rotation, string Orientation);

public sealed class IsolatedAppPreferences(string path) : IPreferences
{
    /// <summary>
    /// The static table gives every instance pointing at the same full path, compared
    /// case-insensitively, one shared lock object; this lock only coordinates within one process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> Gates =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly string _path = Path.GetFullPath(path);
    private readonly object _gate = Gates.GetOrAdd(Path.GetFullPath(path), _ => new object());

    public bool ContainsKey(string key, string? sharedName = null)
    {
        lock (_gate)
        {
            var all = Read();
            return all.TryGetValue(sharedName ?? "", out var values) && values.ContainsKey(key);
        }
    }

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        lock (_gate)
        {
            var all = Read();
            if (!all.TryGetValue(sharedName ?? "", out var values) || !values.TryGetValue(key, out var element))
                return defaultValue;
            // A stored value that cannot convert to T, or that deserializes to null, returns the
            // default instead of throwing.
            try { return element.Deserialize<T>() ?? defaultValue; }
            catch (JsonException) { return defaultValue; }
        }
    }

    public void Set<T>(string key, T value, string? sharedName = null)
        => Update(sharedName, values =>
        {
            // Setting null removes the key rather than storing a JSON null.
            if (value is null) values.Remove(key);
            else values[key] = JsonSerializer.SerializeToElement(value);
        });

    public void Remove(string key, string? sharedName = null)
        => Update(sharedName, values => values.Remove(key));

    public void Clear(string? sharedName = null)
        => Update(sharedName, values => values.Clear());

    /// <summary>
    /// A missing file reads as empty, a file containing JSON null throws InvalidDataException, and
    /// malformed JSON lets JsonException escape.
    /// </summary>
    private Dictionary<string, Dictionary<string, JsonElement>> Read()
        => !File.Exists(_path)
            ? new(StringComparer.Ordinal)
            : JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, JsonElement>>>(File.ReadAllText(_path))
                ?? throw new InvalidDataException("Invalid test settings.");

    private void Update(string? sharedName, Action<Dictionary<string, JsonElement>> change)
    {
        lock (_gate)
        {
            var all = Read();
            var name = sharedName ?? "";
            // A missing shared-name group is created before the change runs, so even a Remove or
            // Clear on a new group saves an empty group.
            if (!all.TryGetValue(name, out var values)) all[name] = values = new(StringComparer.Ordinal);
            change(values);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // The data is written to a uniquely named temp file and then moved over the target, so
            // the target is never written in place. The finally block deletes the temp file if the
            // write or the move failed.
            var temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, JsonSerializer.Serialize(all));
                File.Move(temp, _path, overwrite: true);
            }
            finally
            {
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
    }
}
