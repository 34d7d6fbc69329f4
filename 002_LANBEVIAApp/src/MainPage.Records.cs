using Microsoft.Maui.Devices;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
#if WINDOWS
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
#endif
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using SkiaSharp;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Principal;
using System.Text.Json;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Path = System.IO.Path;
using Point = Microsoft.Maui.Graphics.Point;

namespace LANBEVIA.App;

public partial class MainPage : ContentPage
{
#if LEGACY_REPEAT // repeat of CustomerChoices; callers use the copy with Resolve in MainPage.LanguageTexts.cs
    /// <summary>
    /// Each option is a pair of two strings. Cancel is kept apart from the options.
    /// </summary>
    private sealed record CustomerChoices(
        string Title,
        string Cancel,
        System.ValueTuple<string, string>[] Options);
#endif

    private sealed record CustomerInfoScreen(
        string Title,
        string Subtitle,
        IReadOnlyList<InfoListItem> Items,
        IReadOnlyList<InfoListAction> Actions,
        string CloseText);

    private sealed record DropboxArchiveUi(
        bool Configured,
        bool Connected,
        bool Reconnect,
        int Pending,
        bool Scanned,
        string Error);

    /// <summary>
    /// Defaults configure only the signed archive and exit afterwards. ResultPath stays null unless
    /// a caller supplies it.
    /// </summary>
    private sealed partial record GoogleDriveCommandPayload(
        string FolderId,
        string AccessToken,
        bool ConfigureMainSync = false,
        bool ConfigureSignedArchive = true,
        bool ExitAfterConfigure = true,
        string ResultPath = null);

    private sealed record FieldPointerSession(
#if WINDOWS
        Microsoft.UI.Xaml.UIElement Element,
        Microsoft.UI.Xaml.Input.Pointer Pointer,
#else
        object Element,
        object Pointer,
#endif
        AbsoluteLayout Page,
        Guid DocumentId,
        Point Start,
        IReadOnlyList<SignatureArea> Fields,
        ResizeCorner? Corner,
        int PageNumber)
    {
        /// <summary>
        /// False until set, because a new session has not yet recorded any movement.
        /// </summary>
        public bool Moved { get; set; }
        /// <summary>
        /// Starts as the same list passed in as Fields, so Pending equals the original fields until
        /// something assigns a new list.
        /// </summary>
        public IReadOnlyList<SignatureArea> Pending { get; set; } = Fields;
        public Microsoft.Maui.Controls.Border Drawing { get; set; }
        /// <summary>
        /// Guides starts empty for every session and the list itself is never replaced, only its
        /// contents.
        /// </summary>
        public List<BoxView> Guides { get; } = [];
        /// <summary>
        /// Marquee and AddSelection are init-only, so they are fixed when the session is created
        /// and cannot change while the pointer is held.
        /// </summary>
        public bool Marquee { get; init; }
        public bool AddSelection { get; init; }
        public EditorRect Selection { get; set; }
        public Point ViewportPointer { get; set; }
    }
}
