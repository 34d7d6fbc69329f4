namespace LANBEVIA.App.Services;

/// <summary>
/// The window and notification-area side the tray receiver controller drives; every member other
/// than DispatchAsync is called on the UI thread through DispatchAsync.
/// </summary>
public interface IWindowsTrayReceiverSurface
{
    Task DispatchAsync(Action callback);
    bool TryAddTrayIcon(string status);
    void UpdateTrayStatus(string status);
    void RemoveTrayIcon();
    void HideEditor();
    void ShowEditor();
    void CloseEditor();
}
