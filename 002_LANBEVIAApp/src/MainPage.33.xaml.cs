/*
 * Defines, as part of MainPage, a private immutable record that holds one set of display strings:
 * button captions, titles, prompts, messages and status names. One instance holds the wording for
 * one language, named by its Language value. Creating an instance needs the positional strings
 * passed in constructor order. The remaining properties can be set in an object initializer after
 * that. Since it is a record, two instances whose strings all match compare equal.
 */
using System.Text.Json;
using Microsoft.Maui.Storage;

namespace LANBEVIA.App;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Each positional parameter becomes a required constructor argument and a public init-only
    /// property. Every instance must therefore pass all of them, in exactly this order. All of them
    /// are strings, so two swapped arguments still compile and only show up as wrong text on
    /// screen.
    /// </summary>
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
        string CustomStorage)
    {
        /// <summary>
        /// From here on, each property is init-only and defaults to an empty string. A language can
        /// leave any of them out of its object initializer, and that text then reads as "" instead
        /// of null. None of them can be reassigned after construction.
        /// </summary>
        public string FilePickerTitle { get; init; } = string.Empty;
        public string SectorTitle { get; init; } = string.Empty;
        public string SectorPrompt { get; init; } = string.Empty;
        public string SectorPlaceholder { get; init; } = string.Empty;
        public string Save { get; init; } = string.Empty;
        public string Cancel { get; init; } = string.Empty;
        public string ImportedMessage { get; init; } = string.Empty;
        public string EditOpenedMessage { get; init; } = string.Empty;
        public string FolderTitle { get; init; } = string.Empty;
        public string FolderPrompt { get; init; } = string.Empty;
        public string FolderSavedMessage { get; init; } = string.Empty;
        public string AreaSavedMessage { get; init; } = string.Empty;
        public string AreaSelectedMessage { get; init; } = string.Empty;
        public string AreaDeletedMessage { get; init; } = string.Empty;
        public string AreaUpdatedMessage { get; init; } = string.Empty;
        public string MissingAreaTitle { get; init; } = string.Empty;
        public string MissingAreaMessage { get; init; } = string.Empty;
        public string ConfirmDetailsTitle { get; init; } = string.Empty;
        public string SignerPrompt { get; init; } = string.Empty;
        public string Next { get; init; } = string.Empty;
        public string NamePlaceholder { get; init; } = string.Empty;
        public string DateTitle { get; init; } = string.Empty;
        public string DatePrompt { get; init; } = string.Empty;
        public string TextTitle { get; init; } = string.Empty;
        public string DisplayTextPrompt { get; init; } = string.Empty;
        public string TextPlaceholder { get; init; } = string.Empty;
        public string ConfirmedDefault { get; init; } = string.Empty;
        public string NoteTitle { get; init; } = string.Empty;
        public string NotePrompt { get; init; } = string.Empty;
        public string Sign { get; init; } = string.Empty;
        public string NotePlaceholder { get; init; } = string.Empty;
        public string SignedMessage { get; init; } = string.Empty;
        public string OfflineSyncMessage { get; init; } = string.Empty;
        public string SyncedMessage { get; init; } = string.Empty;
        public string SelectDocumentMessage { get; init; } = string.Empty;
        public string ErrorTitle { get; init; } = string.Empty;
        /// <summary>
        /// The area texts are separate strings, so each language gives its own wording for each of
        /// these labels.
        /// </summary>
        public string AreaSignature { get; init; } = string.Empty;
        public string AreaName { get; init; } = string.Empty;
        public string AreaText { get; init; } = string.Empty;
        public string AreaDate { get; init; } = string.Empty;
        public string AreaDone { get; init; } = string.Empty;
        /// <summary>
        /// The status texts are plain display strings. Nothing in this record links them to a
        /// status value, so that mapping has to be made wherever they are read.
        /// </summary>
        public string StatusDraft { get; init; } = string.Empty;
        public string StatusReady { get; init; } = string.Empty;
        public string StatusSigned { get; init; } = string.Empty;
        public string StatusSynced { get; init; } = string.Empty;
    }
}
