/*
 * Persists workspace layout state as JSON through injected read and write delegates. By default
 * these use MAUI Preferences, or a file when isolated test preferences are active. Both reading
 * and saving pass through Normalize, so stored and returned values stay in the same ranges. For
 * the listed exception types, Read falls back to a fresh state and Save returns false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Maui.Storage;
using LANBEVIA.App.ViewModels;

namespace LANBEVIA.App.Services;

public sealed class WorkspacePresentationStore
{
    private const string Key = "garrilin.workspace.presentation.v1";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly Func<string> _read;
    private readonly Action<string> _write;
    public WorkspacePresentationStore() : this(ReadPreferences, WritePreferences) { }
    /// <summary>
    /// When isolated test preferences are enabled and GARRILIN_APPDATA_ROOT is non-empty, state goes
    /// to a JSON file under that root instead of MAUI Preferences.
    /// </summary>
    private static string? IsolatedPath => IsolatedTestPreferences.Enabled && Environment.GetEnvironmentVariable("GARRILIN_APPDATA_ROOT") is { Length: > 0 } root ? Path.Combine(root, "workspace-presentation.json") : null;
    /// <summary>
    /// A missing file or key yields "". Deserialize rejects that with a JsonException, which Read
    /// turns into a default state.
    /// </summary>
    private static string ReadPreferences() => IsolatedPath is { } path ? File.Exists(path) ? File.ReadAllText(path) : "" : Preferences.Default.Get(Key, "");
    private static void WritePreferences(string value) { if (IsolatedPath is { } path) { Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, value); } else Preferences.Default.Set(Key, value); }
    public WorkspacePresentationStore(Func<string> read, Action<string> write) { _read = read; _write = write; }
    public WorkspacePresentationState Read()
    {
        // Only schema version 1 is accepted; another version, or JSON "null", gives a new default
        // state.
        try { var state = JsonSerializer.Deserialize<WorkspacePresentationState>(_read(), JsonOptions); return state?.SchemaVersion == 1 ? Normalize(state) : new(); }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or InvalidOperationException) { return new(); }
    }
    public bool Save(WorkspacePresentationState state)
    {
        try { _write(JsonSerializer.Serialize(Normalize(state), JsonOptions)); return true; }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or InvalidOperationException) { return false; }
    }
    /// <summary>
    /// Out-of-range values are clamped rather than rejected. A DocumentsWidth of 900 becomes 620,
    /// NaN becomes 324, and a PreviewHeight of 500 becomes 720.
    /// </summary>
    private static WorkspacePresentationState Normalize(WorkspacePresentationState state) => state with
    {
        SchemaVersion = 1,
        DocumentsWidth = double.IsFinite(state.DocumentsWidth) ? Math.Clamp(state.DocumentsWidth, 240, 620) : 324,
        PreviewHeight = state.PreviewHeight is { } height && double.IsFinite(height) ? Math.Clamp(height, 720, 1250) : null,
        SelectedDocumentId = state.SelectedDocumentId is { } id && id != Guid.Empty ? id : null,
        Viewports = (state.Viewports ?? new Dictionary<Guid, PreviewViewport>()).Where(pair => pair.Key != Guid.Empty && pair.Value is not null && double.IsFinite(pair.Value.Zoom) && double.IsFinite(pair.Value.X) && double.IsFinite(pair.Value.Y)).TakeLast(100).ToDictionary(pair => pair.Key, pair => pair.Value with { Zoom = Math.Clamp(pair.Value.Zoom, .65, 1.6), X = Math.Clamp(pair.Value.X, 0, 1000000), Y = Math.Clamp(pair.Value.Y, 0, 1000000) })
    };
}
