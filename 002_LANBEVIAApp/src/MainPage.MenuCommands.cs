using LANBEVIA.Core.Models;

namespace LANBEVIA.App;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Requires the admin PIN before the menu is closed; a failed check leaves the menu open and
    /// nothing changes.
    /// </summary>
    private async Task SelectAreaKindFromMenuAsync(SignatureAreaKind kind)
    {
        if (!await VerifyAdminPinAsync())
            return;

        await Navigation.PopModalAsync();
        SelectAreaKindFromCommand(kind);
        // Page 1 is shown after the area kind is chosen.
        await JumpToPreviewPageAsync(1);
    }

    private Task SelectSignatureAreaFromMenuAsync() =>
        SelectAreaKindFromMenuAsync(SignatureAreaKind.Signature);

#if FOREIGN_FRAGMENT
    // Foreign fragment (another class's vocabulary): kept out of the build, see README.
    private Task SelectFormulaAreaFromMenuAsync() =>
        SelectAreaKindFromMenuAsync(SignatureAreaKind.Formula);
#endif

    private async Task AddDocumentToSectorsFromMenuAsync(LANBEVIADocument document)
    {
        // The menu is closed before the action runs, so any dialog it opens is not stacked on the
        // menu.
        await Navigation.PopModalAsync();
        await AddDocumentToSectorsAsync(document);
    }

    private async Task ConfigureRecurringSigningFromMenuAsync(LANBEVIADocument document)
    {
        await Navigation.PopModalAsync();
        await ConfigureRecurringSigningAsync(document);
    }

    private async Task ConfigureOutputFolderFromMenuAsync()
    {
        await Navigation.PopModalAsync();
        await ConfigureOutputFolderAsync();
    }

    private async Task ReleaseSelectedDocumentToTabletFromMenuAsync()
    {
        await Navigation.PopModalAsync();
        await PreparePackageAsync();
    }
}
