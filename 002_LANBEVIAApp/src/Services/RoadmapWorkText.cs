/*
 * Supplies English, German and Hungarian display strings for roadmap commands, unavailable-action
 * reasons, issue kinds and comparison errors, all selected through Pick by a numeric language
 * code. Also declares the exception that carries a comparison error kind and the record describing
 * one page of an original-versus-saved PDF comparison.
 */
namespace LANBEVIA.App.Services;

internal static class RoadmapWorkText
{
    /// <summary>
    /// Language 1 selects German and 2 selects Hungarian. Any other value, including 0 or a
    /// negative number, falls back to English; for example Pick(2, "Closed.", "Geschlossen.",
    /// "Bezárva.") returns "Bezárva.".
    /// </summary>
    public static string Pick(int language, string en, string de, string hu) => language switch
    {
        1 => de,
        2 => hu,
        _ => en
    };

    /// <summary>
    /// The key "Deliver" maps to the label "Delivery". Any unrecognised key, including a misspelled
    /// one, gets the compare-saved-PDF label rather than failing.
    /// </summary>
    public static string Command(int language, string command) => command switch
    {
        "Prepare" => Pick(language, "Prepare", "Vorbereiten", "Előkészítés"),
        "Publish" => Pick(language, "Publish", "Veröffentlichen", "Közzététel"),
        "Deliver" => Pick(language, "Delivery", "Übertragung", "Továbbítás"),
        "Repair" => Pick(language, "Repair", "Beheben", "Javítás"),
        "OpenOutput" => Pick(language, "Open saved PDF", "Gespeicherte PDF öffnen", "Mentett PDF megnyitása"),
        _ => Pick(language, "Compare saved PDF", "Gespeicherte PDF vergleichen", "Mentett PDF összehasonlítása")
    };

    /// <summary>
    /// Keys are case-sensitive literals. Any key not listed, such as "Busy" or null, produces the
    /// closed message.
    /// </summary>
    public static string Reason(int language, string reason) => reason switch
    {
        "selection" => Pick(language, "Select a document.", "Dokument auswählen.", "Válasszon dokumentumot."),
        "draft" => Pick(language, "Create a draft first.", "Zuerst einen Entwurf erstellen.", "Előbb hozzon létre piszkozatot."),
        "ready" => Pick(language, "Complete preparation first.", "Zuerst die Vorbereitung abschließen.", "Előbb fejezze be az előkészítést."),
        "delivery" => Pick(language, "No pending delivery.", "Keine ausstehende Übertragung.", "Nincs függő továbbítás."),
        "repair" => Pick(language, "No reported problem.", "Kein gemeldetes Problem.", "Nincs jelzett probléma."),
        "output" => Pick(language, "No saved output available.", "Keine gespeicherte Ausgabe verfügbar.", "Nincs elérhető mentett kimenet."),
        "callback" => Pick(language, "Action unavailable.", "Aktion nicht verfügbar.", "A művelet nem elérhető."),
        "busy" => Pick(language, "Operation in progress.", "Vorgang läuft.", "Művelet folyamatban."),
        _ => Pick(language, "Closed.", "Geschlossen.", "Bezárva.")
    };

    /// <summary>
    /// Any kind other than the five listed, including an empty string, is reported as preparation
    /// blocked.
    /// </summary>
    public static string Issue(int language, string kind) => kind switch
    {
        "Queue" => Pick(language, "Delivery needs attention", "Übertragung prüfen", "Továbbítás ellenőrzése"),
        "Conflict" => Pick(language, "Conflicting evidence", "Widersprüchliche Nachweise", "Ütköző adatok"),
        "Download" => Pick(language, "Tablet download missing or outdated", "Tablet-Download fehlt oder ist veraltet", "Hiányzó vagy elavult tabletletöltés"),
        "Output" => Pick(language, "Output folder unavailable", "Ausgabeordner nicht verfügbar", "A kimeneti mappa nem elérhető"),
        "Archive" => Pick(language, "Signed PDF backup failed", "Sicherung der signierten PDF fehlgeschlagen", "Az aláírt PDF mentése sikertelen"),
        _ => Pick(language, "Preparation blocked", "Vorbereitung blockiert", "Az előkészítés blokkolva")
    };

    /// <summary>
    /// Unlisted kinds, including a listed key with different casing, fall back to the message that
    /// the actual PDF could not be read.
    /// </summary>
    public static string Error(int language, string kind) => kind switch
    {
        "Missing" => Pick(language, "The original or saved PDF is missing.", "Die Original-PDF oder gespeicherte PDF fehlt.", "Az eredeti vagy a mentett PDF hiányzik."),
        "Changed" => Pick(language, "A PDF changed. Reopen the comparison.", "Eine PDF wurde geändert. Vergleich erneut öffnen.", "A PDF megváltozott. Nyissa meg újra az összehasonlítást."),
        "Evidence" => Pick(language, "No matching saved-output receipt.", "Kein passender Speichernachweis.", "Nincs megfelelő mentési bizonylat."),
        "Root" => Pick(language, "The saved PDF is outside the chosen output folder.", "Die gespeicherte PDF liegt außerhalb des gewählten Ausgabeordners.", "A mentett PDF a kiválasztott kimeneti mappán kívül van."),
        "Geometry" => Pick(language, "PDF pages, rotation or crop do not match.", "PDF-Seiten, Drehung oder Zuschnitt stimmen nicht überein.", "A PDF-oldalak, forgatás vagy kivágás nem egyezik."),
        "Stale" => Pick(language, "This issue changed. Refresh the inbox.", "Das Problem wurde geändert. Liste aktualisieren.", "A probléma megváltozott. Frissítse a listát."),
        "Action" => Pick(language, "The action failed. Evidence is retained.", "Die Aktion ist fehlgeschlagen. Nachweise bleiben erhalten.", "A művelet sikertelen. Az adatok megmaradnak."),
        _ => Pick(language, "The actual PDF could not be read.", "Die tatsächliche PDF konnte nicht gelesen werden.", "A tényleges PDF nem olvasható.")
    };
}

/// <summary>
/// Derives from IOException, so handlers that catch I/O failures also catch it. The message
/// prefixes the kind, for example "Saved PDF comparison: Geometry", while Kind keeps the raw key
/// for lookup.
/// </summary>
public sealed class SavedPdfComparisonException(string kind, Exception? inner = null)
    : IOException("Saved PDF comparison: " + kind, inner)
{
    public string Kind { get; } = kind;
}

/// <summary>
/// Describes one compared page: the original and saved previews, a rotation counted in quarter
/// turns, a rectangle in the core editor's coordinates, and an optional field id that may be null.
/// </summary>
public sealed record SavedPdfComparisonFrame(
    int PageNumber,
    DocumentPreviewPage Original,
    DocumentPreviewPage Saved,
    int QuarterTurns,
    LANBEVIA.Core.Services.EditorRect Bounds,
    Guid? FieldId);
