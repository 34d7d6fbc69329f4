namespace LANBEVIA.App.Services;

/// <summary>
/// Offline picker that never returns a folder.
/// </summary>
public sealed class ManualFolderPickerService : IFolderPickerService
{
    /// <summary>
    /// Always returns null, so callers must handle the case where no folder is chosen.
    /// </summary>
    public Task<string?> PickFolderAsync(
        string? initialFolder,
        CancellationToken cancellationToken = default)
        => Task.FromResult<string?>(null);
}
