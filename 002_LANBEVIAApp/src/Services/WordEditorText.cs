/*
 * Translates the Word editor's fixed English strings into German or Hungarian. Any string not in
 * its table goes to ExcelEditorText.Get with the same language.
 */
namespace LANBEVIA.App.Services;

internal static class WordEditorText
{
    /// <summary>
    /// Keys are the exact English text compared ordinally, so callers must pass the string
    /// unchanged. Placeholders such as {0} stay in the translations, so formatting happens after
    /// lookup.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (string German, string Hungarian)> Translations =
        new Dictionary<string, (string, string)>(StringComparer.Ordinal)
        {
            ["Start paragraph"] = ("Startabsatz", "Kezdő bekezdés"),
            ["Blocks {0}-{1} of {2}"] = ("Absätze {0}-{1} von {2}", "Bekezdések: {0}-{1} / {2}"),
            ["Previous paragraphs"] = ("Vorherige Absätze", "Előző bekezdések"),
            ["Next paragraphs"] = ("Nächste Absätze", "Következő bekezdések"),
            ["Text run {0}"] = ("Textabschnitt {0}", "Szövegrész {0}"),
            ["Hyperlink text"] = ("Linktext", "Hivatkozás szövege"),
            ["Read-only: complex content"] = ("Schreibgeschützt: komplexer Inhalt", "Csak olvasható: összetett tartalom"),
            ["No paragraph blocks"] = ("Keine Absätze", "Nincsenek bekezdések"),
            ["Reload Word document"] = ("Word-Dokument erneut laden", "Word-dokumentum újratöltése"),
            ["Word saved, but refresh failed. Reload before editing."] = (
                "Word wurde gespeichert, aber nicht neu geladen. Vor dem Bearbeiten erneut laden.",
                "A Word-dokumentum mentve, de az újratöltés sikertelen. Szerkesztés előtt töltse be újra."),
            ["Invalid paragraph address or text."] = ("Ungültige Absatzadresse oder ungültiger Text.", "Érvénytelen bekezdéscím vagy szöveg."),
            ["Word could not be updated. Reload the document and retry."] = (
                "Word konnte nicht aktualisiert werden. Dokument erneut laden und wiederholen.",
                "A Word-dokumentum nem frissíthető. Töltse be újra, majd próbálja újra.")
        };

    public static string Get(string text, string language)
    {
        // Known strings are translated for "de", "German" or "Deutsch" and for "hu", "Hungarian"
        // or "Magyar", matched case-sensitively. Any other language returns the English key
        // itself. For example, Get("No paragraph blocks", "hu") returns the Hungarian entry, and
        // with "fr" it returns the input.
        if (Translations.TryGetValue(text, out var translation))
            return language switch
            {
                "de" or "German" or "Deutsch" => translation.German,
                "hu" or "Hungarian" or "Magyar" => translation.Hungarian,
                _ => text
            };

        return ExcelEditorText.Get(text, language);
    }
}
