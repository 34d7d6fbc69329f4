using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Graphics;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using BarcodeFormat = ZXing.Net.Maui.BarcodeFormat;
#if ANDROID
using AndroidGraphics = Android.Graphics;
#endif
#if WINDOWS
using Microsoft.UI.Dispatching;
using Microsoft.Maui.Platform;
using Windows.Storage;
using Windows.System;
using WindowsWebView2 = Microsoft.UI.Xaml.Controls.WebView2;
#endif

namespace LANBEVIA.App;

public partial class MainPage : ContentPage
{
    private async Task<string?> PickHandoverFilePathAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var result = await FilePicker.Default.PickAsync(new PickOptions
        {
            PickerTitle = SafeText("Choose handover file", "Übergabedatei auswählen", "Átadási fájl kiválasztása")
        });
        token.ThrowIfCancellationRequested();
        return result?.FullPath;
    }

    private sealed record UiText(
        string Language,
        string Subtitle,
        string ImportButton,
        string EditButton,
        string FolderButton,
        string SyncButton,
        string DocumentsTitle,
        string DocumentsSubtitle,
        string EmptyTitle,
        string EmptySubtitle,
        string NoDocumentSelected,
        string AreaLabel,
        string AreaTypeTitle,
        string PageLabel,
        string PreviewTitle,
        string PreviewSubtitle,
        string OfflineReady,
        string DocumentPreviewTitle,
        string PreviewNoDocument,
        string PreviewHint,
        string LoadingPreview,
        string PreviewUnavailable,
        string PreviewOpenExternally,
        string PreviewCouldNotLoad,
        string SignButton,
        string Ready,
        string Online,
        string Offline,
        string QueueLabel,
        string DefaultStorage,
        string CustomStorage,
        string FilePickerTitle,
        string SectorTitle,
        string SectorPrompt,
        string SectorPlaceholder,
        string Save,
        string Cancel,
        string ImportedMessage,
        string EditOpenedMessage,
        string FolderTitle,
        string FolderPrompt,
        string FolderSavedMessage,
        string AreaSavedMessage,
        string AreaSelectedMessage,
        string AreaDeletedMessage,
        string AreaUpdatedMessage,
        string MissingAreaTitle,
        string MissingAreaMessage,
        string ConfirmDetailsTitle,
        string SignerPrompt,
        string Next,
        string NamePlaceholder,
        string DateTitle,
        string DatePrompt,
        string TextTitle,
        string DisplayTextPrompt,
        string TextPlaceholder,
        string ConfirmedDefault,
        string NoteTitle,
        string NotePrompt,
        string Sign,
        string NotePlaceholder,
        string SignedMessage,
        string OfflineSyncMessage,
        string SyncedMessage,
        string SelectDocumentMessage,
        string ErrorTitle,
        string AreaSignature,
        string AreaName,
        string AreaText,
        string AreaDate,
        string AreaDone,
        string StatusDraft,
        string StatusReady,
        string StatusSigned,
        string StatusSynced);
}
