/*
 * Holds the tray receiver's user-facing strings for one language. The controller shows Running and
 * Stopped as tray status text.
 */
namespace LANBEVIA.App.Services;

public sealed record WindowsTrayReceiverText(
    string Setting,
    string AwakeOnly,
    string Running,
    string Stopped,
    string Open,
    string Quit)
{
    /// <summary>
    /// Matches exact lowercase codes only: "de" gives German, "hu" gives Hungarian, and anything
    /// else, such as "en", "DE" or null, falls back to English. Each call builds a new record.
    /// </summary>
    public static WindowsTrayReceiverText For(string language) => language switch
    {
        "de" => new WindowsTrayReceiverText(
            "Beim Schließen weiter empfangen",
            "Nur bei wachem PC. Kein Empfang im Ruhezustand oder bei ausgeschaltetem PC.",
            "DocGarriLin: LAN-Empfänger aktiv. PC muss wach bleiben.",
            "DocGarriLin: LAN-Empfänger gestoppt.",
            "DocGarriLin öffnen",
            "Beenden"),
        "hu" => new WindowsTrayReceiverText(
            "Fogadás az ablak bezárása után",
            "Csak éber PC-n. Alvó vagy kikapcsolt PC-n nincs fogadás.",
            "DocGarriLin: LAN-fogadó aktív. A PC maradjon ébren.",
            "DocGarriLin: LAN-fogadó leállítva.",
            "DocGarriLin megnyitása",
            "Kilépés"),
        _ => new WindowsTrayReceiverText(
            "Keep receiving when the window closes",
            "Only while the PC is awake. Cannot receive while asleep or powered off.",
            "DocGarriLin: LAN receiver running. PC must stay awake.",
            "DocGarriLin: LAN receiver stopped.",
            "Open DocGarriLin",
            "Quit")
    };
}
