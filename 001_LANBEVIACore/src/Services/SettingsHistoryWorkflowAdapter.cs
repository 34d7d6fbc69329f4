using LANBEVIA.Core.Models;

namespace LANBEVIA.Core.Services;

/// <summary>Supplies the default workflow implementation for settings history.</summary>
public sealed class SettingsHistoryWorkflowAdapter
{
    private DocumentWorkflowService _workflow;
    private SettingsHistoryRememberedFieldPreferences? _preferences;
    public SettingsHistoryWorkflowAdapter(DocumentWorkflowService workflow, SettingsHistoryRememberedFieldPreferences? preferences = null) {
        _workflow = workflow;
        _preferences = preferences;
    }
    /// <summary>
    /// Each read builds a new handler bound to ApplyAsync, so restores always go through this
    /// adapter's workflow and remembered-field preferences.
    /// </summary>
    public SettingsHistoryRestoreHandler Handler => new(ApplyAsync, true);
    /// <summary>Reads the current values for this history target.</summary>
    /// <param name="target">The history target to read.</param>
    /// <param name="token">Cancels the read.</param>
    public Task<SettingsHistoryCurrent> ReadCurrentAsync(SettingsHistoryTarget target, CancellationToken token = default) => _workflow.GetSettingsHistoryCurrentAsync(target, _preferences, token)!;
    /// <summary>
    /// Passes the same preferences as reading and capturing, so a restore applies to the fields
    /// that were captured.
    /// </summary>
    public Task<SettingsHistoryRestoreResult> ApplyAsync(SettingsHistoryRestoreRequest request, CancellationToken token = default) => _workflow.RestoreSettingsHistoryAsync(request, _preferences!, token);
    /// <summary>
    /// A null preferences value is passed through unchanged to the workflow.
    /// </summary>
    public async Task<IReadOnlyList<SettingsHistorySetting>> CaptureAsync(CancellationToken token = default)
    {
        var data = await _workflow.LoadAsync(token);
        if (_preferences is null) return SettingsHistoryService.Capture(data);
        // Remembered sizes are read for every field kind, the same targets a restore writes back.
        var remembered = new Dictionary<SignatureAreaKind, SettingsHistoryFieldDefaults>();
        foreach (var kind in Enum.GetValues<SignatureAreaKind>())
            remembered[kind] = await _preferences.ReadAsync(kind, token);
        return SettingsHistoryService.Capture(data, remembered);
    }
}
