/*
 * Defines private helper types nested in MainPage: records for Google Drive command results and
 * OAuth data, disposable scopes that restore page state when disposed, a snapshot for a preview
 * reflow, and a row record for the mobile department list. The disposable helpers reach back into
 * MainPage fields and methods, so each scope must be disposed once the work it guards ends.
 */
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Text.Json;
using ZXing.Net.Maui;
using SkiaSharp;
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;

namespace LANBEVIA.App;

public partial class MainPage : ContentPage
{
    private sealed partial record GoogleDriveCommandPayload;

    private sealed record GoogleDriveCommandResult(
        bool Ok,
        string Provider,
        string Endpoint,
        string Message,
        string UpdatedAt);

    private sealed record GoogleOAuthClient(string ClientId, string ClientSecret);

    /// <summary>
    /// In an OAuth code exchange with a code verifier, the verifier and redirect URI sent with the
    /// code must match the authorization request, so all three travel together.
    /// </summary>
    private sealed record GoogleAuthorizationResult(string Code, string CodeVerifier, string RedirectUri);

    /// <summary>
    /// Shared by nested presentation scopes; Depth counts the open scopes and StylingRequested
    /// defers one refresh until the last scope closes. ThreadId records the thread that created the
    /// pass.
    /// </summary>
    private sealed class DesktopPresentationPass
    {
        public int Depth { get; set; }
        public bool StylingRequested { get; set; }
        public int ThreadId { get; } = Environment.CurrentManagedThreadId;
    }

    private sealed class DesktopPresentationScope : IDisposable
    {
        private readonly MainPage page;
        private readonly DesktopPresentationPass pass;
        private bool _disposed;

        public DesktopPresentationScope(MainPage page, DesktopPresentationPass pass)
        {
            this.page = page;
            this.pass = pass;
        }

        public void Dispose()
        {
            // The flag makes Dispose idempotent, so a second call cannot decrement the shared
            // depth again.
            if (_disposed) return;
            _disposed = true;
            var depth = --pass.Depth;
            // Only the outermost scope clears the pass and possibly refreshes, and only while this
            // pass is still the one installed on the page. For example, with two nested scopes at
            // depth 2, the inner Dispose leaves 1 and returns, and the outer leaves 0 and
            // proceeds.
            if (depth != 0 || !ReferenceEquals(page._desktopPresentationPass, pass)) return;
            page._desktopPresentationPass = null;
            if (pass.StylingRequested)
                page.RefreshDesktopInterface();
        }
    }

    /// <summary>
    /// Holds the inputs of one preview reflow together with its own cancellation source, so a newer
    /// reflow can be told apart from and cancel an older one.
    /// </summary>
    private sealed class InterfacePreviewReflow
    {
        public InterfacePreviewReflow(
            ScrollView scroll,
            VerticalStackLayout stack,
            LANBEVIADocument document,
            PdfPreviewSession session,
            PreviewRenderKey renderKey,
            double zoom,
            KeyValuePair<int, AbsoluteLayout>[] layers,
            Border paper,
            double fraction,
            double leadingOffset,
            double x,
            double y)
        {
            Scroll = scroll;
            // The handler is read once here, so the value reflects the scroll view when the reflow
            // was created, not later.
            Handler = scroll.Handler;
            Stack = stack;
            Document = document;
            Session = session;
            RenderKey = renderKey;
            Zoom = zoom;
            Layers = layers;
            Paper = paper;
            Fraction = fraction;
            LeadingOffset = leadingOffset;
            X = x;
            Y = y;
            Cancellation = new CancellationTokenSource();
        }

        public ScrollView Scroll { get; }
        public object? Handler { get; }
        public VerticalStackLayout Stack { get; }
        public LANBEVIADocument Document { get; }
        public PdfPreviewSession Session { get; }
        public PreviewRenderKey RenderKey { get; }
        public double Zoom { get; }
        public KeyValuePair<int, AbsoluteLayout>[] Layers { get; }
        public Border Paper { get; }
        public double Fraction { get; }
        public double LeadingOffset { get; }
        public double X { get; }
        public double Y { get; }
        public CancellationTokenSource Cancellation { get; }
        public long LastResize { get; set; }
        public bool Started { get; set; }
        public bool Applying { get; set; }
    }

    private sealed record RecurringPreviewFocus(Guid OccurrenceId, Guid DocumentId, Guid AreaId);

    private sealed class ReplacementPcBackgroundRelease : IAsyncDisposable
    {
        private readonly MainPage page;

        public ReplacementPcBackgroundRelease(MainPage page)
        {
            this.page = page;
        }

        /// <summary>
        /// Disposing this object runs the page's background release; the returned Task is wrapped
        /// as a ValueTask.
        /// </summary>
        public ValueTask DisposeAsync() =>
            new(page.ReleaseReplacementPcHostBackgroundAsync());
    }

    private sealed class ReplacementPcBackgroundOwners : IAsyncDisposable
    {
        private readonly IAsyncDisposable background;
        private readonly IAsyncDisposable? tray;

        public ReplacementPcBackgroundOwners(
            IAsyncDisposable background,
            IAsyncDisposable? tray)
        {
            this.background = background;
            this.tray = tray;
        }

        public async ValueTask DisposeAsync()
        {
            // The tray owner, when present, is disposed before the background owner.
            if (tray is not null)
                await tray.DisposeAsync();
            await background.DisposeAsync();
        }
    }

    private sealed class WindowsMaintenancePause : IAsyncDisposable
    {
        private MainPage? _owner;
        public WindowsMaintenancePause(MainPage owner) => _owner = owner;
        public ValueTask DisposeAsync()
        {
            // Exchange hands the owner to exactly one caller, so repeated or concurrent
            // DisposeAsync calls clear the paused flag and call Release on the maintenance cycle
            // only once.
            var owner = Interlocked.Exchange(ref _owner, null);
            if (owner is not null)
            {
                Volatile.Write(ref owner._windowsMaintenancePaused, 0);
                owner._windowsMaintenanceCycle.Release();
            }
            return ValueTask.CompletedTask;
        }
    }

    private sealed partial record MobileDepartmentRow(
        int Index,
        int DisplayIndex,
        string Name,
        int Ready,
        int Total,
        int SignedToday,
        int Hidden,
        int Overdue,
        AppLanguage Language,
        bool LightMode,
        string Summary,
        string Badge,
        string LastSignedBy = "",
        DepartmentIconKind IconKind = default,
        string? TileColorHex = null)
    {
        /// <summary>
        /// The icon text comes from DisplayIndex, not Index.
        /// </summary>
        public string Icon => DepartmentIconText(DisplayIndex);

        /// <summary>
        /// The image source depends on both IconKind and LightMode, so the same kind yields
        /// different sources in light and dark mode.
        /// </summary>
        public string IconSource => DepartmentIconCatalog.Get(IconKind).ImageSource(LightMode);
    }
}
