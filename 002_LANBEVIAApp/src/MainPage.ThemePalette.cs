namespace LANBEVIA.App
{
    public partial class MainPage
    {
        private sealed partial record VisualThemePalette
        {
            public Microsoft.Maui.Graphics.Color Nav { get; init; }

            public Microsoft.Maui.Graphics.Color NavSoft { get; init; }

            public Microsoft.Maui.Graphics.Color NavBorder { get; init; }

            public Microsoft.Maui.Graphics.Color NavText { get; init; }

            public Microsoft.Maui.Graphics.Color PreviewPanel { get; init; }

            public Microsoft.Maui.Graphics.Color PreviewInner { get; init; }

            public Microsoft.Maui.Graphics.Color PreviewCanvas { get; init; }

            public Microsoft.Maui.Graphics.Color PreviewBorder { get; init; }

            public static VisualThemePalette Current(bool lightMode)
            {
                // The arguments are positional and all of the same type, so a swapped pair still
                // compiles and silently paints the wrong surface. Keep each list in the same order
                // as the Deconstruct parameters: Page, Panel, SoftPanel, Border, Text, Muted,
                // Placeholder, then the four Nav colours, then the four Preview colours.
                return lightMode
                    ? new VisualThemePalette(
                        Microsoft.Maui.Graphics.Color.FromArgb("#EEF3F8"),
                        Microsoft.Maui.Graphics.Color.FromArgb("#FFFFFF"),
                        Microsoft.Maui.Graphics.Color.FromArgb("#F8FAFC"),
                        Microsoft.Maui.Graphics.Color.FromArgb("#CCD7E5"),
                        Microsoft.Maui.Graphics.Color.FromArgb("#101828"),
                        Microsoft.Maui.Graphics.Color.FromArgb("#667085"),
                        Microsoft.Maui.Graphics.Color.FromArgb("#98A2B3"),
                        Microsoft.Maui.Graphics.Color.FromArgb("#F8FAFC"),
                        Microsoft.Maui.Graphics.Color.FromArgb("#FFFFFF"),
                        Microsoft.Maui.Graphics.Color.FromArgb("#CCD7E5"),
                        Microsoft.Maui.Graphics.Color.FromArgb("#182230"),
                        Microsoft.Maui.Graphics.Color.FromArgb("#F8FAFC"),
                        Microsoft.Maui.Graphics.Color.FromArgb("#FFFFFF"),
                        Microsoft.Maui.Graphics.Color.FromArgb("#E6EDF5"),
                        Microsoft.Maui.Graphics.Color.FromArgb("#CCD7E5"))
                    : new VisualThemePalette(
                        Microsoft.Maui.Graphics.Color.FromArgb("#EEF3F8"),
                        Microsoft.Maui.Graphics.Color.FromArgb("#FFFFFF"),
                        Microsoft.Maui.Graphics.Color.FromArgb("#F8FAFC"),
                        Microsoft.Maui.Graphics.Color.FromArgb("#CCD7E5"),
                        Microsoft.Maui.Graphics.Color.FromArgb("#182230"),
                        Microsoft.Maui.Graphics.Color.FromArgb("#667085"),
                        Microsoft.Maui.Graphics.Color.FromArgb("#98A2B3"),
                        Microsoft.Maui.Graphics.Color.FromArgb("#006EC8"),
                        Microsoft.Maui.Graphics.Color.FromArgb("#07599E"),
                        Microsoft.Maui.Graphics.Color.FromArgb("#2B8FE0"),
                        Microsoft.Maui.Graphics.Color.FromArgb("#FFFFFF"),
                        Microsoft.Maui.Graphics.Color.FromArgb("#FFFFFF"),
                        Microsoft.Maui.Graphics.Color.FromArgb("#F8FAFC"),
                        Microsoft.Maui.Graphics.Color.FromArgb("#E5EAF1"),
                        Microsoft.Maui.Graphics.Color.FromArgb("#C9D3E1"));
            }

            /// <summary>
            /// The out parameters are named after the properties, so a positional pattern such as
            /// var (page, panel, ...) = palette depends on this exact order of fifteen values.
            /// Inserting a new colour anywhere but the end shifts every later variable at each
            /// deconstruction site.
            /// </summary>
            public void Deconstruct(
                out Microsoft.Maui.Graphics.Color Page,
                out Microsoft.Maui.Graphics.Color Panel,
                out Microsoft.Maui.Graphics.Color SoftPanel,
                out Microsoft.Maui.Graphics.Color Border,
                out Microsoft.Maui.Graphics.Color Text,
                out Microsoft.Maui.Graphics.Color Muted,
                out Microsoft.Maui.Graphics.Color Placeholder,
                out Microsoft.Maui.Graphics.Color Nav,
                out Microsoft.Maui.Graphics.Color NavSoft,
                out Microsoft.Maui.Graphics.Color NavBorder,
                out Microsoft.Maui.Graphics.Color NavText,
                out Microsoft.Maui.Graphics.Color PreviewPanel,
                out Microsoft.Maui.Graphics.Color PreviewInner,
                out Microsoft.Maui.Graphics.Color PreviewCanvas,
                out Microsoft.Maui.Graphics.Color PreviewBorder)
            {
                // The names on the left are the out parameters and the names after this are the
                // properties, so the this qualifier is what keeps each line from assigning a
                // parameter to itself.
                Page = this.Page;
                Panel = this.Panel;
                SoftPanel = this.SoftPanel;
                Border = this.Border;
                Text = this.Text;
                Muted = this.Muted;
                Placeholder = this.Placeholder;
                Nav = this.Nav;
                NavSoft = this.NavSoft;
                NavBorder = this.NavBorder;
                NavText = this.NavText;
                PreviewPanel = this.PreviewPanel;
                PreviewInner = this.PreviewInner;
                PreviewCanvas = this.PreviewCanvas;
                PreviewBorder = this.PreviewBorder;
            }
        }

#if LEGACY_REPEAT // repeat of UiText; the positional record callers use is in MainPage.UiText.cs
        private sealed partial record UiText
        {
            /// <summary>
            /// The constructor takes one string per interface text, all positional and all of the
            /// same type. A language set built with two arguments in the wrong order compiles and
            /// shows a label in the wrong place, so keep every call in this parameter order.
            /// </summary>
            public UiText(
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
                string StatusSynced)
            {
                // Each parameter shares its name with a property, so the this qualifier is
                // required. Without it the line assigns the parameter to itself and the property
                // keeps its default.
                this.Language = Language;
                this.Subtitle = Subtitle;
                this.ImportButton = ImportButton;
                this.EditButton = EditButton;
                this.FolderButton = FolderButton;
                this.SyncButton = SyncButton;
                this.DocumentsTitle = DocumentsTitle;
                this.DocumentsSubtitle = DocumentsSubtitle;
                this.EmptyTitle = EmptyTitle;
                this.EmptySubtitle = EmptySubtitle;
                this.NoDocumentSelected = NoDocumentSelected;
                this.AreaLabel = AreaLabel;
                this.AreaTypeTitle = AreaTypeTitle;
                this.PageLabel = PageLabel;
                this.PreviewTitle = PreviewTitle;
                this.PreviewSubtitle = PreviewSubtitle;
                this.OfflineReady = OfflineReady;
                this.DocumentPreviewTitle = DocumentPreviewTitle;
                this.PreviewNoDocument = PreviewNoDocument;
                this.PreviewHint = PreviewHint;
                this.LoadingPreview = LoadingPreview;
                this.PreviewUnavailable = PreviewUnavailable;
                this.PreviewOpenExternally = PreviewOpenExternally;
                this.PreviewCouldNotLoad = PreviewCouldNotLoad;
                this.SignButton = SignButton;
                this.Ready = Ready;
                this.Online = Online;
                this.Offline = Offline;
                this.QueueLabel = QueueLabel;
                this.DefaultStorage = DefaultStorage;
                this.CustomStorage = CustomStorage;
                this.FilePickerTitle = FilePickerTitle;
                this.SectorTitle = SectorTitle;
                this.SectorPrompt = SectorPrompt;
                this.SectorPlaceholder = SectorPlaceholder;
                this.Save = Save;
                this.Cancel = Cancel;
                this.ImportedMessage = ImportedMessage;
                this.EditOpenedMessage = EditOpenedMessage;
                this.FolderTitle = FolderTitle;
                this.FolderPrompt = FolderPrompt;
                this.FolderSavedMessage = FolderSavedMessage;
                this.AreaSavedMessage = AreaSavedMessage;
                this.AreaSelectedMessage = AreaSelectedMessage;
                this.AreaDeletedMessage = AreaDeletedMessage;
                this.AreaUpdatedMessage = AreaUpdatedMessage;
                this.MissingAreaTitle = MissingAreaTitle;
                this.MissingAreaMessage = MissingAreaMessage;
                this.ConfirmDetailsTitle = ConfirmDetailsTitle;
                this.SignerPrompt = SignerPrompt;
                this.Next = Next;
                this.NamePlaceholder = NamePlaceholder;
                this.DateTitle = DateTitle;
                this.DatePrompt = DatePrompt;
                this.TextTitle = TextTitle;
                this.DisplayTextPrompt = DisplayTextPrompt;
                this.TextPlaceholder = TextPlaceholder;
                this.ConfirmedDefault = ConfirmedDefault;
                this.NoteTitle = NoteTitle;
                this.NotePrompt = NotePrompt;
                this.Sign = Sign;
                this.NotePlaceholder = NotePlaceholder;
                this.SignedMessage = SignedMessage;
                this.OfflineSyncMessage = OfflineSyncMessage;
                this.SyncedMessage = SyncedMessage;
                this.SelectDocumentMessage = SelectDocumentMessage;
                this.ErrorTitle = ErrorTitle;
                this.AreaSignature = AreaSignature;
                this.AreaName = AreaName;
                this.AreaText = AreaText;
                this.AreaDate = AreaDate;
                this.AreaDone = AreaDone;
                this.StatusDraft = StatusDraft;
                this.StatusReady = StatusReady;
                this.StatusSigned = StatusSigned;
                this.StatusSynced = StatusSynced;
            }

            /// <summary>
            /// Properties are init-only, so a language set can be copied with a with expression to
            /// change single texts. Assigning a text after construction is not possible.
            /// </summary>
            public string Language { get; init; }

            public string Subtitle { get; init; }

            public string ImportButton { get; init; }

            public string EditButton { get; init; }

            public string FolderButton { get; init; }

            public string SyncButton { get; init; }

            public string DocumentsTitle { get; init; }

            public string DocumentsSubtitle { get; init; }

            public string EmptyTitle { get; init; }

            public string EmptySubtitle { get; init; }

            public string NoDocumentSelected { get; init; }

            public string AreaLabel { get; init; }

            public string AreaTypeTitle { get; init; }

            public string PageLabel { get; init; }

            public string PreviewTitle { get; init; }

            public string PreviewSubtitle { get; init; }

            public string OfflineReady { get; init; }

            public string DocumentPreviewTitle { get; init; }

            public string PreviewNoDocument { get; init; }

            public string PreviewHint { get; init; }

            public string LoadingPreview { get; init; }

            public string PreviewUnavailable { get; init; }

            public string PreviewOpenExternally { get; init; }

            public string PreviewCouldNotLoad { get; init; }

            public string SignButton { get; init; }

            public string Ready { get; init; }

            public string Online { get; init; }

            public string Offline { get; init; }

            /// <summary>
            /// QueueLabel is kept apart from the Online and Offline texts, so the status line can
            /// change its connection word while the queue wording stays the same.
            /// </summary>
            public string QueueLabel { get; init; }

            public string DefaultStorage { get; init; }

            public string CustomStorage { get; init; }
        }
#endif
    }
}
