/*
 * Supplies the main page's fixed interface data and small helpers: color pairs for tablet status,
 * a full set of interface texts for English, German and Hungarian, number parsing for entry
 * fields, and status text for update download progress. Menu handlers dismiss the top modal page
 * and then start the chosen action. Department summary rows and history rows are built from groups
 * of documents. A short-lived helper object reads the cloud and archive configuration flags once
 * per pass and detaches itself from the page when disposed.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Net.Sockets;
using System.Text.Json;
using ZXing.Net.Maui;
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.App;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Four pairs of colors built from hex strings. The array is static, so every MainPage instance
    /// shares the same pairs.
    /// </summary>
    private static readonly (Color, Color)[] TabletStatusColors =
    {
        (Color.FromArgb("#136F38"), Color.FromArgb("#75E0A7")),
        (Color.FromArgb("#9A3412"), Color.FromArgb("#FDBA74")),
        (Color.FromArgb("#B42318"), Color.FromArgb("#FDA29B")),
        (Color.FromArgb("#0F5E8C"), Color.FromArgb("#8BCDF6"))
    };

    /// <summary>
    /// One UiText per supported language, passed positionally. Every language block must keep the
    /// same order and count as the UiText constructor, or a text lands in the wrong slot. Entries
    /// with {0} are format templates that expect one argument. The long confirmation sentence is
    /// identical in all three blocks, so it reads the same whatever language is chosen.
    /// </summary>
    private static readonly IReadOnlyDictionary<AppLanguage, UiText> UiTexts = new Dictionary<AppLanguage, UiText>
    {
        [AppLanguage.English] = new(
            "Language",
            "Prepare, sign, and sync documents offline",
            "Upload document",
            "Edit",
            "Output folder",
            "Sync",
            "Documents",
            "Local working copies and signed files",
            "No documents yet",
            "Upload a PDF, Word, or Excel file first.",
            "No document selected",
            "Area",
            "Area type",
            "Page",
            "Preview and areas",
            "Tap or click to place the selected area on the page.",
            "Offline ready",
            "Document preview",
            "Upload and select a document.",
            "Select an area, check the page, and click the preview surface.",
            "Loading preview...",
            "Preview is not available for this file type.",
            "Use Edit to open the document with an installed app.",
            "Could not load preview",
            "Sign and confirm",
            "Ready",
            "Online",
            "Offline",
            "Sync queue: {0}",
            "Storage: AppData/GarriLin/signed",
            "Storage: {0}",
            "Choose a PDF, Word, or Excel document",
            "Department",
            "Which department should this document be saved under?",
            "e.g. Finance",
            "Save",
            "Cancel",
            "Document imported offline and queued for sync.",
            "Opened in the installed document editor. Changes stay in the local working copy.",
            "Output folder",
            "Choose the root folder. DocGarriLin creates department/date folders inside it.",
            "Output folder saved: {0}",
            "Area saved. Add more fields before signing.",
            "Area selected. Drag a corner to resize it, or press X to delete it.",
            "Area deleted.",
            "Area resized.",
            "Area missing",
            "Please select a signature, name, text, or date area first.",
            "Confirm details",
            "Name for the signature:",
            "Next",
            "Name",
            "Date",
            "Date for the document:",
            "Text",
            "Text/confirmation for this area:",
            "Text",
            "Ich bestätige mit meiner Unterschrift, dass die Reinigung und Desinfektion entsprechend den Vorgaben der Arbeitsanweisung durchgeführt und abgeschlossen wurde.",
            "Note",
            "Optional note before saving:",
            "Sign",
            "Note",
            "Signed and saved: {0}",
            "Offline: changes remain local and will sync after reconnection.",
            "{0} entries synced.",
            "Please select a document first.",
            "Error",
            "Signature",
            "Name",
            "Text",
            "Date",
            "Checkbox",
            "Draft",
            "Ready to sign",
            "Signed",
            "Synced"),
        [AppLanguage.German] = new(
            "Sprache",
            "Dokumente offline vorbereiten, unterschreiben und später synchronisieren",
            "Dokument hochladen",
            "Bearbeiten",
            "Ablageordner",
            "Synchronisieren",
            "Dokumente",
            "Lokale Arbeitskopien und signierte Dateien",
            "Noch keine Dokumente",
            "Lade zuerst eine PDF-, Word- oder Excel-Datei hoch.",
            "Kein Dokument ausgewählt",
            "Bereich",
            "Bereichstyp",
            "Seite",
            "Vorschau und Bereiche",
            "Tippen oder klicken, um den ausgewählten Bereich auf der Seite zu platzieren.",
            "Offline bereit",
            "Dokumentvorschau",
            "Dokument hochladen und auswählen.",
            "Bereich auswählen, Seite prüfen und direkt auf diese Fläche klicken.",
            "Vorschau wird geladen...",
            "Für diesen Dateityp ist keine Vorschau verfügbar.",
            "Mit Bearbeiten kann das Dokument in einer installierten App geöffnet werden.",
            "Vorschau konnte nicht geladen werden",
            "Unterschreiben und bestätigen",
            "Bereit",
            "Online",
            "Offline",
            "Sync-Warteschlange: {0}",
            "Ablage: AppData/GarriLin/signed",
            "Ablage: {0}",
            "PDF-, Word- oder Excel-Dokument wählen",
            "Abteilung",
            "In welcher Abteilung soll das Dokument abgelegt werden?",
            "z. B. Finanzen",
            "Speichern",
            "Abbrechen",
            "Dokument wurde offline importiert und für die Synchronisierung vorgemerkt.",
            "Bearbeitung im installierten Dokumentprogramm geöffnet. Änderungen bleiben in der lokalen Arbeitskopie.",
            "Ablageordner",
            "Hauptordner auswählen. DocGarriLin erstellt darin Ordner nach Abteilung, Jahr und Monat.",
            "Ablageordner gespeichert: {0}",
            "Feld gespeichert. Vor dem Unterschreiben können weitere Felder hinzugefügt werden.",
            "Feld ausgewählt. Zum Anpassen eine Ecke ziehen oder zum Löschen X drücken.",
            "Bereich gelöscht.",
            "Bereich angepasst.",
            "Bereich fehlt",
            "Bitte zuerst ein Unterschrifts-, Namens-, Text-, Datumsfeld oder Kontrollkästchen auswählen.",
            "Details bestätigen",
            "Name für die Signatur:",
            "Weiter",
            "Name",
            "Datum",
            "Datum für das Dokument:",
            "Text",
            "Text/Bestätigung für diesen Bereich:",
            "Text",
            "Ich bestätige mit meiner Unterschrift, dass die Reinigung und Desinfektion entsprechend den Vorgaben der Arbeitsanweisung durchgeführt und abgeschlossen wurde.",
            "Notiz",
            "Optionale Notiz vor dem Speichern:",
            "Unterschreiben",
            "Notiz",
            "Unterschrieben und gespeichert: {0}",
            "Offline: Änderungen bleiben lokal gespeichert und werden bei Wiederverbindung synchronisiert.",
            "{0} Einträge synchronisiert.",
            "Bitte zuerst ein Dokument auswählen.",
            "Fehler",
            "Unterschrift",
            "Name",
            "Text",
            "Datum",
            "Kontrollkästchen",
            "Entwurf",
            "Bereit zum Unterschreiben",
            "Unterschrieben",
            "Synchronisiert"),
        [AppLanguage.Hungarian] = new(
            "Nyelv",
            "Dokumentumok elokészítése, aláírása és szinkronizálása offline",
            "Dokumentum feltöltése",
            "Szerkesztés",
            "Mentési mappa",
            "Szinkronizálás",
            "Dokumentumok",
            "Helyi munkapéldányok és aláírt fájlok",
            "Még nincsenek dokumentumok",
            "Eloször tölts fel egy PDF-, Word- vagy Excel-fájlt.",
            "Nincs kiválasztott dokumentum",
            "Terület",
            "Terület típusa",
            "Oldal",
            "Elonézet és területek",
            "Koppints vagy kattints a kijelölt terület elhelyezéséhez.",
            "Offline kész",
            "Dokumentum elonézete",
            "Tölts fel és válassz ki egy dokumentumot.",
            "Válassz területet, ellenorizd az oldalt, majd kattints erre a felületre.",
            "Elonézet betöltése...",
            "Ehhez a fájltípushoz nem érheto el elonézet.",
            "A Szerkesztés gombbal megnyithatod a dokumentumot egy telepített alkalmazásban.",
            "Az elonézet nem töltheto be",
            "Aláírás és megerosítés",
            "Kész",
            "Online",
            "Offline",
            "Szinkronizálási sor: {0}",
            "Mentés: AppData/GarriLin/signed",
            "Mentés: {0}",
            "Válassz PDF-, Word- vagy Excel-dokumentumot",
            "Department",
            "Melyik department ala legyen mentve a dokumentum?",
            "pl. Pénzügy",
            "Mentés",
            "Mégse",
            "A dokumentum offline importálva, szinkronizálásra elokészítve.",
            "Megnyitva a telepített dokumentumszerkesztoben. A módosítások a helyi munkapéldányban maradnak.",
            "Mentési mappa",
            "Valaszd ki a fo mappat. A DocGarriLin department/datum mappakat hoz letre benne.",
            "Mentési mappa elmentve: {0}",
            "Terület elmentve. Aláírás elott további területeket is elhelyezhetsz.",
            "Terület kijelölve. Húzd a sarkot az átméretezéshez, vagy nyomd meg az X-et a törléshez.",
            "Terület törölve.",
            "Terület átméretezve.",
            "Hiányzó terület",
            "Eloször válassz aláírás-, név-, szöveg- vagy dátumterületet.",
            "Adatok megerosítése",
            "Név az aláíráshoz:",
            "Tovább",
            "Név",
            "Dátum",
            "Dátum a dokumentumhoz:",
            "Szöveg",
            "Szöveg/megerosítés ehhez a területhez:",
            "Szöveg",
            "Ich bestätige mit meiner Unterschrift, dass die Reinigung und Desinfektion entsprechend den Vorgaben der Arbeitsanweisung durchgeführt und abgeschlossen wurde.",
            "Megjegyzés",
            "Opcionális megjegyzés mentés elott:",
            "Aláírás",
            "Megjegyzés",
            "Aláírva és mentve: {0}",
            "Offline: a módosítások helyben maradnak, és újracsatlakozás után szinkronizálódnak.",
            "{0} elem szinkronizálva.",
            "Eloször válassz ki egy dokumentumot.",
            "Hiba",
            "Aláírás",
            "Név",
            "Szöveg",
            "Dátum",
            "Jelölőnégyzet",
            "Piszkozat",
            "Aláírásra kész",
            "Aláírva",
            "Szinkronizálva")
    };

    /// <summary>
    /// Parses with NumberStyles.Float in the current culture, so the decimal separator follows the
    /// device locale and group separators are rejected. Under German settings "1,5" gives 1.5,
    /// while "1.5" throws FormatException. Null text becomes an empty string, which also throws, so
    /// callers must handle the exception.
    /// </summary>
    internal static double ParseEntryNumber(Entry entry)
        => double.Parse(entry.Text ?? string.Empty, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// Takes progress as a fraction from 0 to 1 and writes the same text to the message label and
    /// to the busy update prompt. Thresholds are tested from highest to lowest, so exactly one
    /// branch runs.
    /// </summary>
    private void UpdateProgress(double progress)
    {
        // Checked first, so a finished download shows "Verified." and not "Verifying...".
        if (progress >= 1.0)
        {
            MessageLabel.Text = UpdateText("Verified.");
            SetUpdatePromptBusy(UpdateText("Verified."));
            return;
        }

        // Values from 0.99 up to just below 1 show "Verifying..." instead of a percentage. Without
        // this branch, 0.995 would give Math.Round(99.5), which is 100 under banker's rounding,
        // and the prompt would show 100% before the download finishes.
        if (progress >= 0.99)
        {
            MessageLabel.Text = UpdateText("Verifying...");
            SetUpdatePromptBusy(UpdateText("Verifying..."));
            return;
        }

        // Math.Round uses banker's rounding. For example, 0.456 gives 46, but 0.125 gives 12.5,
        // which rounds to 12.
        var percent = Math.Round(progress * 100);
        MessageLabel.Text = UpdateFormat("Downloading... {0}%", percent);
        SetUpdatePromptBusy(UpdateFormat("Downloading... {0}%", percent));
    }

    /// <summary>
    /// Pops the topmost modal page, which is the open choice dialog.
    /// </summary>
    private async Task CloseCustomerChoiceAsync()
    {
        await Navigation.PopModalAsync();
    }

    /// <summary>
    /// Closes the modal first and then calls the settings click handler directly, with this page as
    /// sender and empty event arguments.
    /// </summary>
    private async Task RunSettingsChoiceAsync()
    {
        await CloseCustomerChoiceAsync();
        OnSettingsClicked(this, EventArgs.Empty);
        await Task.CompletedTask;
    }

    /// <summary>
    /// The modal is popped before package preparation starts, so the follow-up work runs with the
    /// main page back on top of the modal stack.
    /// </summary>
    private async Task RunOperatorChoiceAsync()
    {
        await Navigation.PopModalAsync();
        await PreparePackageAsync();
    }

    /// <summary>
    /// Same steps as the info choice: pop the modal, then go to the documents view through its
    /// click handler.
    /// </summary>
    private async Task RunCustomerInfoChoiceAsync()
    {
        await Navigation.PopModalAsync();
        OnNavDocumentsClicked(this, EventArgs.Empty);
    }

    /// <summary>
    /// Awaits the modal pop before opening diagnostics, so the two navigations do not overlap.
    /// </summary>
    private async Task RunDiagnosticsChoiceAsync()
    {
        await Navigation.PopModalAsync();
        await OpenDiagnosticsAsync();
    }

    /// <summary>
    /// Same steps as the customer info choice.
    /// </summary>
    private async Task RunInfoChoiceAsync()
    {
        await Navigation.PopModalAsync();
        OnNavDocumentsClicked(this, EventArgs.Empty);
    }

    /// <summary>
    /// Passes the page's data and the weekly output to the archive projection. The result may be
    /// null, so callers must check it.
    /// </summary>
    private LANBEVIADocument? ProjectRecurringOutput(RecurringWeekOutput output)
        => RecurringWeekArchiveProjection.Document(_data, output);

    /// <summary>
    /// A document's department is the display name of its Sector value.
    /// </summary>
    private string InfoDepartment(LANBEVIADocument document)
        => DepartmentName(document.Sector);

    /// <summary>
    /// Builds one summary row per department group. "Signed" counts presentation documents, while
    /// "Today" counts every document in the group signed on the presentation date. For example, 5
    /// documents with 3 presentation documents and 1 signed today fill the template as "Documents:
    /// 5 | Signed: 3 | Today: 1".
    /// </summary>
    private InfoListItem CreateInfoSummary(IGrouping<string, LANBEVIADocument> group)
    {
        var signed = group.Count(IsPresentationDocument);
        var today = group.Count(IsSignedToday);
        // Sorting by SignedAt in descending order puts null timestamps after real ones, so a
        // signed presentation document is picked before an unsigned one. An empty filter gives
        // null.
        var latest = group
            .Where(IsPresentationDocument)
            .OrderByDescending(Document => Document.SignedAt)
            .FirstOrDefault();

        // The signing origin is only looked up when there is a latest document; otherwise it stays
        // empty.
        var origin = latest is null ? "" : LatestSigningOrigin(latest.Confirmations);
        var detail = CustomerUiText.Format("Documents: {0} | Signed: {1} | Today: {2}", _language.ToString(), group.Count(), signed, today);
        // The signed text and the origin are appended only when a latest document exists, so a
        // group with no presentation documents shows counts alone.
        if (latest is not null)
        {
            detail += " | " + CalendarDocumentPresentation.Signed(latest, _language.ToString()) + " | " + origin;
        }

        // The row title is the localized department word, a colon and the group key. The detail
        // string becomes the second value.
        return new InfoListItem(DepartmentWord() + ": " + group.Key, detail);
    }

    /// <summary>
    /// SignedAt is converted to device local time before its date is taken. For example, a
    /// signature at 23:30 UTC counts for the next day on a device at UTC+2. Unsigned documents
    /// (null SignedAt) return false.
    /// </summary>
    private bool IsSignedToday(LANBEVIADocument document)
        => document.SignedAt is { } signedAt && DateOnly.FromDateTime(signedAt.LocalDateTime) == _presentationLocalDate;

    /// <summary>
    /// The current language is passed as its enum name string.
    /// </summary>
    private InfoListItem GetHistoryRow(LANBEVIADocument document)
        => CalendarHistoryRow(document, _language.ToString());

    /// <summary>
    /// With no selection (null id), no area counts as selected.
    /// </summary>
    private bool GetIsSelectedArea(SignatureArea area)
        => _selectedAreaId is not null && area.Id == _selectedAreaId;

    /// <summary>
    /// Uses exactly the same test as the selection check, so the highlighted area is always the
    /// selected area.
    /// </summary>
    private bool GetIsHighlightedArea(SignatureArea area)
        => _selectedAreaId is not null && area.Id == _selectedAreaId;

    /// <summary>
    /// Describes a text prompt. Placeholder defaults to null, MaxLength to -1 and InitialValue to
    /// an empty string.
    /// </summary>
    private sealed record CustomerPrompt(
        string Title,
        string Message,
        string Accept,
        string Cancel,
        string? Placeholder = null,
        int MaxLength = -1,
        string InitialValue = "");

    /// <summary>
    /// Describes a yes/no confirmation with its title, message and button captions.
    /// </summary>
    private sealed record CustomerConfirmation(string Title, string Message, string Accept, string Cancel);

    private sealed partial record CustomerChoices(
        string Title,
        string? Cancel,
        params (string Label, string Value)[] Options)
    {
        /// <summary>
        /// Looks up by Value and returns the matching Label, so it maps an internal value back to
        /// its display text. The match is ordinal and case-sensitive, and the first match wins when
        /// values repeat. For example, with option ("Settings", "settings"), Resolve("settings")
        /// gives "Settings" and Resolve("Settings") gives null.
        /// </summary>
        public string? Resolve(string choice)
            => (from option in Options
                where string.Equals(option.Value, choice, StringComparison.Ordinal)
                select option.Label)
                .FirstOrDefault();
    }

    /// <summary>
    /// Holds configuration flags for one UI refresh pass, so repeated reads within the pass ask the
    /// services only once. Disposing it clears the page's reference to it.
    /// </summary>
    private sealed class CloudUiStatusPass : IDisposable
    {
        private readonly MainPage _page;
        /// <summary>
        /// Null means the flag has not been read yet. After the first read, false is cached just
        /// like true.
        /// </summary>
        private bool? _configured;
        private bool? _archiveConfigured;

        public CloudUiStatusPass(MainPage page)
        {
            _page = page;
            // Records the managed thread that created the pass.
            ThreadId = Environment.CurrentManagedThreadId;
        }

        public int ThreadId { get; }

        /// <summary>
        /// The first read asks the cloud sync service, and later reads return the cached value even
        /// if the service's state changes during the pass.
        /// </summary>
        public bool IsConfigured => _configured ??= _page._cloudSync.IsConfigured;

        /// <summary>
        /// Cached the same way, from the archive service's connection metadata check.
        /// </summary>
        public bool IsArchiveConfigured
            => _archiveConfigured ??= _page._googleArchive.HasConfiguredConnectionMetadata;

        public void Dispose()
        {
            // The page's field is cleared only if it still points to this instance, so disposing
            // an older pass cannot remove a newer one.
            if (ReferenceEquals(_page._cloudUiStatusPass, this))
                _page._cloudUiStatusPass = null;
        }
    }
}
