namespace LANBEVIA.App.Services;

/// <summary>Lets the user choose a folder; null when none was chosen.</summary>
public interface IFolderPickerService
{
    Task<string?> PickFolderAsync(string? initialFolder, CancellationToken cancellationToken = default);
}
