namespace LANBEVIA.App;

public partial class MainPage
{
    private void RequestTabletPreviewFocus(
        Guid documentId,
        Guid? selectedAreaId)
    {
        if (!TryGetActiveTabletPreviewView(out var view))
        {
            return;
        }

#if WINDOWS
        view.RequestFocus();
#endif
    }
}
