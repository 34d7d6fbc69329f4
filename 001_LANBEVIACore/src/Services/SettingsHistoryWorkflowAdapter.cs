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
    public Task<SettingsHistoryCurrent> ReadCurrentAsync(SettingsHistoryTarget target, CancellationToken token = default) => _workflow.ReadSettingsHistoryCurrentAsync(target, _preferences, token);
    /// <summary>
    /// Passes the same preferences as reading and capturing, so a restore applies to the fields
    /// that were captured.
    /// </summary>
    public Task<SettingsHistoryRestoreResult> ApplyAsync(SettingsHistoryRestoreRequest request, CancellationToken token = default) => _workflow.ApplySettingsHistoryRestoreAsync(request, _preferences, token);
    /// <summary>
    /// A null preferences value is passed through unchanged to the workflow.
    /// </summary>
    public Task<IReadOnlyList<SettingsHistorySetting>> CaptureAsync(CancellationToken token = default) => _workflow.CaptureSettingsHistoryAsync(_preferences, token);
}
