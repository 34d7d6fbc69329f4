/*
 * Maps English document-editor labels to German and Hungarian text, keyed by the exact English
 * string. Get returns the translation for a recognized language name or code. For any other
 * language it returns the English key unchanged, and it passes strings missing from its own table
 * to CustomerUiText.Get.
 */
using System.Collections.Generic;

namespace LANBEVIA.App.Services;

// UI strings for the document editor.
internal static class ExcelEditorText
{
    /// <summary>
    /// Keys use ordinal comparison, so a lookup matches only with identical case and spelling: a
    /// caller passing "close" instead of "Close" falls through to CustomerUiText. Each value holds
    /// the German text first and the Hungarian text second.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (string De, string Hu)> Translations =
        new Dictionary<string, (string, string)>(System.StringComparer.Ordinal)
        {
            // Entries fall into two groups: general editor and preview labels here, and
            // worksheet-window labels after the blank line.
            ["Document editor"] = ("Dokumenteditor", "Dokumentumszerkesztő"),
            ["Close"] = ("Schließen", "Bezárás"),
            ["Refresh preview"] = ("Vorschau aktualisieren", "Előnézet frissítése"),
            ["Preview"] = ("Vorschau", "Előnézet"),
            ["Edit"] = ("Bearbeiten", "Szerkesztés"),
            ["Loading editor..."] = ("Editor wird geladen...", "Szerkesztő betöltése..."),
            ["Loading preview..."] = ("Vorschau wird geladen...", "Előnézet betöltése..."),
            ["Ready."] = ("Bereit.", "Kész."),

            ["Excel editor"] = ("Excel-Editor", "Excel-szerkesztő"),
            ["Worksheet"] = ("Arbeitsblatt", "Munkalap"),
            ["Start cell"] = ("Startzelle", "Kezdőcella"),
            ["Go"] = ("Öffnen", "Ugrás"),
            ["Previous rows"] = ("Vorherige Zeilen", "Előző sorok"),
            ["Next rows"] = ("Nächste Zeilen", "Következő sorok"),
            ["Previous columns"] = ("Vorherige Spalten", "Előző oszlopok"),
            ["Next columns"] = ("Nächste Spalten", "Következő oszlopok"),
            ["Cell"] = ("Zelle", "Cella"),
            ["Value"] = ("Wert", "Érték"),
            ["Formula"] = ("Formel", "Képlet"),
            ["Replace with value"] = ("Durch Wert ersetzen", "Csere értékre"),
            ["Replace formula?"] = ("Formel ersetzen?", "Képlet cseréje?"),
            ["Replace the selected formula with a literal value?"] = ("Die ausgewählte Formel durch einen festen Wert ersetzen?", "Lecseréli a kijelölt képletet rögzített értékre?"),
            ["Replace"] = ("Ersetzen", "Csere"),
            ["Save Excel window"] = ("Excel-Bereich speichern", "Excel-tartomány mentése"),
            ["Unsaved changes"] = ("Ungespeicherte Änderungen", "Nem mentett módosítások"),
            ["Save"] = ("Speichern", "Mentés"),
            ["Discard"] = ("Verwerfen", "Elvetés"),
            ["Cancel"] = ("Abbrechen", "Mégse"),
            ["Saving..."] = ("Wird gespeichert...", "Mentés..."),
            ["Excel window saved. Recalculation pending in Excel."] = ("Excel-Bereich gespeichert. Neuberechnung in Excel ausstehend.", "Excel-tartomány mentve. Az újraszámítás az Excelben várakozik."),
            ["Invalid address, range, or formula."] = ("Ungültige Adresse, ungültiger Bereich oder ungültige Formel.", "Érvénytelen cím, tartomány vagy képlet."),
            ["Excel could not be updated. Reload the workbook and retry."] = ("Excel konnte nicht aktualisiert werden. Arbeitsmappe erneut laden und wiederholen.", "Az Excel nem frissíthető. Töltse be újra a munkafüzetet, majd próbálja újra."),
            ["Formula group is read-only."] = ("Formelgruppe ist schreibgeschützt.", "A képletcsoport csak olvasható."),
            ["PDF, Word, Excel, PowerPoint, CSV, RTF, and text working copies"] = ("PDF-, Word-, Excel-, PowerPoint-, CSV-, RTF- und Text-Arbeitskopien", "PDF-, Word-, Excel-, PowerPoint-, CSV-, RTF- és szöveges munkapéldányok")
        };

    /// <summary>
    /// Language is matched case-sensitively against the two-letter code, the English name or the
    /// native name. "de", "German" and "Deutsch" all select the German text, while "DE" or "fr"
    /// yields the English key itself.
    /// </summary>
    public static string Get(string text, string language)
    {
        // Only a key missing from this table is forwarded, so a string present here never reaches
        // CustomerUiText, even when the language is unrecognized.
        return !Translations.TryGetValue(text, out var pair)
            ? CustomerUiText.Get(text, language)
            : (language) switch
            {
                "de" or "German" or "Deutsch" => pair.De,
                "hu" or "Hungarian" or "Magyar" => pair.Hu,
                _ => text
            };
    }
}
