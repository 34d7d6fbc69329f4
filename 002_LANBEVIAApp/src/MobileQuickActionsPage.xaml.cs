/*
 * Nested records that the main page uses for mobile department tiles, recurring signature
 * placement and theme colors. MobileDepartmentRow turns a department's counts and language into
 * tile colors and localized text. For each tile property, a normalized custom tile color takes
 * precedence over the light or dark palette. RecurringPlacementRequest carries a
 * TaskCompletionSource that completes with the chosen area, and guards its completion with a
 * one-time consume flag.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;

namespace LANBEVIA.App;

public partial class MainPage : ContentPage
{
    /// <summary>Compact department model for mobile department tile grid.</summary>
    private sealed partial record MobileDepartmentRow
    {
        /// <summary>
        /// Precedence runs overdue, then ready, then signed today, then hidden or still-open
        /// documents, then neutral; e.g. Total 5, Ready 0, SignedToday 2, Overdue 0 leaves 3 open,
        /// so the fourth color applies.
        /// </summary>
        public Color Accent => Color.FromArgb(Overdue > 0 ? "#B42318"
            : Ready > 0 ? "#0F5E8C"
            : SignedToday > 0 ? "#136F38"
            : (Hidden > 0 || Total - Ready - SignedToday > 0) ? "#B54708"
            : "#CBD5E1");
        /// <summary>
        /// A null result means no usable custom color, so Background, TextColor and the muted and
        /// badge colors fall back to the theme.
        /// </summary>
        private string? CustomTileColor => DepartmentTileColorPolicy.TryNormalize(TileColorHex);
        /// <summary>
        /// Outside light mode the background always comes from the non-light palette's Panel color.
        /// </summary>
        public Color Background => CustomTileColor is { } customTile
            ? Color.FromArgb(customTile)
            : LightMode
                ? Color.FromArgb(SignedToday > 0 && Ready == 0 ? "#F8FBFA" : "#FFFFFF")
                : VisualThemePalette.Current(false).Panel;
        public Color Stroke => Color.FromArgb(SignedToday > 0 && Ready == 0 ? "#D6E6DF" : "#DCE4EF");
        public double StrokeWidth => 1;
        public Color TextColor => CustomTileColor is { } customTile
            ? Color.FromArgb(DepartmentTileColorPolicy.TextFor(customTile))
            : LightMode
                ? Color.FromArgb(SignedToday > 0 && Ready == 0 ? "#527B6C" : "#405E74")
                : VisualThemePalette.Current(false).Text;
        /// <summary>
        /// With a custom tile, muted text uses the same color as the main text instead of the
        /// palette's muted color.
        /// </summary>
        public Color MutedColor => CustomTileColor is not null
            ? TextColor
            : VisualThemePalette.Current(LightMode).Muted;
        /// <summary>
        /// Ready count wins, then today's signer name or a localized "completed today", then "no
        /// documents" when Total is 0, otherwise Summary; Hungarian uses one form for any count.
        /// </summary>
        public string TileSummary => Ready > 0
            ? Language switch { AppLanguage.German => Ready == 1 ? "1 Dokument bereit" : $"{Ready} Dokumente bereit", AppLanguage.Hungarian => $"{Ready} dokumentum kész", _ => Ready == 1 ? "1 document ready" : $"{Ready} documents ready" }
            : SignedToday > 0
                ? (string.IsNullOrWhiteSpace(LastSignedBy) ? Language switch { AppLanguage.German => "Heute erledigt", AppLanguage.Hungarian => "Ma befejezve", _ => "Completed today" } : LastSignedBy)
                : Total == 0 ? Language switch { AppLanguage.German => "Keine Dokumente", AppLanguage.Hungarian => "Nincs dokumentum", _ => "No documents" } : Summary;
        /// <summary>
        /// Empty departments show no badge unless the badge equals the localized subdepartments
        /// label.
        /// </summary>
        public string TileBadge => Total == 0 && Badge != (Language switch { AppLanguage.German => "Unterabteilungen", AppLanguage.Hungarian => "Alrészlegek", _ => "Subdepartments" }) ? "" : Badge;
        public Color BadgeBackground => Color.FromArgb(Overdue > 0 ? "#FEF3F2" : Ready > 0 ? "#E8FFF1" : "#F2F5F8");
        public Color BadgeStroke => Color.FromArgb(Overdue > 0 ? "#FDA29B" : Ready > 0 ? "#75D89A" : "#D7E0EA");
        public Color BadgeTextColor => Color.FromArgb(Overdue > 0 ? "#B42318" : Ready > 0 ? "#0B6B3A" : "#667085");
        public Color TileBadgeTextColor => CustomTileColor is not null ? TextColor : BadgeTextColor;
    }

    private sealed record RecurringPanelChoice(RecurringPanelAction Action, SignatureArea? Area = null);

    /// <summary>Pending request used while a template-bound release waits for the visible PDF tap.</summary>
    private sealed record RecurringPlacementRequest(
        Guid DocumentId,
        int Day,
        SignatureAreaKind Kind,
        TaskCompletionSource<SignatureArea?> Completion)
    {
        private int _consumed;

        /// <summary>Ensures that a consume request is accepted once.</summary>
        public bool TryConsume() =>
            Interlocked.Exchange(ref _consumed, 1) == 0;
    }
    private sealed record SigningReviewResult(string DisplayText, IReadOnlyList<Guid> CheckedAreaIds);
    private sealed partial record VisualThemePalette
        (Color Page, Color Panel, Color SoftPanel, Color Border, Color Text, Color Muted, Color Placeholder,
         Color Nav, Color NavSoft, Color NavBorder, Color NavText,
         Color PreviewPanel, Color PreviewInner, Color PreviewCanvas, Color PreviewBorder);
}
