/*
 * Picks the signing screen's labels and save-status messages for a language code. Only the exact
 * codes "de" and "hu" get German or Hungarian text; every other value, including differently cased
 * codes, gets English.
 */
namespace LANBEVIA.App.Services;

internal sealed record SigningInterfaceText(
    string Worksite,
    string Haptics,
    string Signature,
    string Document,
    string Details,
    string Queued,
    string Received,
    string Failed)
{
    /// <summary>
    /// The positional order of constructor arguments must match the record parameters, since each
    /// language block fills them purely by position.
    /// </summary>
    public static SigningInterfaceText For(string language) => language switch
    {
        "de" => new(
            "Komfortable Bedienung",
            "Vibration beim Speichern",
            "Unterschrift",
            "Dokument",
            "Details",
            "Lokal gespeichert. Wartet auf PC.",
            "Lokal gespeichert. Empfangen vom PC.",
            "Nicht gespeichert."),
        "hu" => new(
            "Kényelmes érintés",
            "Rezgés mentéskor",
            "Aláírás",
            "Dokumentum",
            "Részletek",
            "Helyben mentve. Várakozik a PC-re.",
            "Helyben mentve. Megérkezett a PC-re.",
            "Nincs mentve."),
        _ => new(
            "Worksite touch",
            "Save vibration",
            "Signature",
            "Document",
            "Details",
            "Saved locally. Queued for PC.",
            "Saved locally. Received by PC.",
            "Not saved.")
    };
}
