namespace LANBEVIA.App.Services
{
    /// <summary>
    /// What the desktop keeps of its layout between runs. WorkspacePresentationStore reads, clamps
    /// and saves it.
    /// </summary>
    public sealed record WorkspacePresentationState
    {
        public int SchemaVersion { get; init; } = 1;
        public double DocumentsWidth { get; init; } = 324;
        public double? PreviewHeight { get; init; }
        public Guid? SelectedDocumentId { get; init; }
        public Dictionary<Guid, PreviewViewport> Viewports { get; init; } = new();
    }

    /// <summary>
    /// Column widths of the desktop workspace: the left documents panel and the right departments
    /// panel; the preview takes the rest.
    /// </summary>
    public readonly record struct DesktopInterfaceColumns(double DocumentsWidth, double FieldsWidth);

    /// <summary>
    /// Sizes of the desktop and tablet workspaces, derived from the space the window gives them.
    /// </summary>
    public static class WorkspaceInterfacePolicy
    {
        private const double MinDocumentsWidth = 240, MaxDocumentsWidth = 620;
        private const double FieldsWidth = 280, MinFieldsWidth = 220, MinPreviewWidth = 420;

        /// <summary>
        /// The desktop preview fills its row, so a fixed preview height saved by the older layout
        /// is dropped; the other settings carry over.
        /// </summary>
        public static WorkspacePresentationState Migrate(WorkspacePresentationState state) =>
            state with { PreviewHeight = null };

        /// <summary>
        /// A short window (below 820) gets the compact heading. Before the first layout the height
        /// is not known and the full heading is kept.
        /// </summary>
        public static bool CompactDesktopHeading(double height) => height > 0 && height < 820;

        public static double DesktopLogoDisplaySize(double height) => CompactDesktopHeading(height) ? 96 : 160;

        /// <summary>
        /// The saved documents width is kept within 240..620 and the right panel at 280; on a
        /// narrow window the right panel gives way first (down to 220), then the documents panel,
        /// so the preview keeps at least 420. Example: 1200 wide with 620 saved gives 560 and 220.
        /// Before the first layout the saved width is used as is.
        /// </summary>
        public static DesktopInterfaceColumns Desktop(double width, double documentsWidth)
        {
            var documents = Math.Clamp(double.IsFinite(documentsWidth) ? documentsWidth : 324, MinDocumentsWidth, MaxDocumentsWidth);
            if (width <= 0)
                return new DesktopInterfaceColumns(documents, FieldsWidth);
            var fields = Math.Clamp(width - documents - MinPreviewWidth, MinFieldsWidth, FieldsWidth);
            documents = Math.Clamp(width - fields - MinPreviewWidth, MinDocumentsWidth, documents);
            return new DesktopInterfaceColumns(documents, fields);
        }

        /// <summary>
        /// Department tile columns: one below 700, two below 1100, otherwise three. An unmeasured
        /// width counts as narrow.
        /// </summary>
        public static int TabletColumns(double width) => width < 700 ? 1 : width < 1100 ? 2 : 3;

        public static bool CompactTabletHeading(double width, double height) => height > 0 && height < 900;

        public static bool ShortLandscapeTablet(double width, double height) => height > 0 && width > height && height < 600;

        public static double TabletLogoDisplaySize(bool compactHeading) => compactHeading ? 72 : 156;

        /// <summary>
        /// Header height: the logo plus the header padding; the narrow layout adds the company name
        /// and offline rows below the logo.
        /// </summary>
        public static double TabletLogoHeaderHeight(bool narrow = false, bool compactHeading = false) =>
            TabletLogoDisplaySize(compactHeading) + (compactHeading ? 16 : 36) + (narrow ? 72 : 0);
    }

    /// <summary>
    /// Open while a tablet has a document open for signing (or while a maintenance pause holds
    /// it); the page reads IsOpen to keep background refreshes away from that document.
    /// </summary>
    public sealed class SigningDocumentSyncGate
    {
        private int _open;

        public bool IsOpen => Volatile.Read(ref _open) != 0;

        public Task OpenAsync()
        {
            Volatile.Write(ref _open, 1);
            return Task.CompletedTask;
        }

        public void Close() => Volatile.Write(ref _open, 0);
    }
}
