namespace LANBEVIA.App;

// MainPage members that mp3's files call and no other MainPage file declares.
public partial class MainPage
{
    // Preferences a replacement-PC profile binds for the customer reset; null uses the application default.
    private Microsoft.Maui.Storage.IPreferences? _customerResetPreferenceOwner;
    private bool _replacementPcHostStopping;
}
