namespace LANBEVIA.App;

public partial class MainPage
{
    // Preferences a replacement-PC profile binds for the customer reset; null uses the application default.
    private Microsoft.Maui.Storage.IPreferences? _customerResetPreferenceOwner;
    private bool _replacementPcHostStopping;
}
