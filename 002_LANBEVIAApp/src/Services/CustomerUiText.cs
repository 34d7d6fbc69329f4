/*
 * Turns English UI strings into German or Hungarian text and formats values for the chosen
 * interface language. Every lookup goes through one fixed table keyed by the exact English
 * wording, built once and only read afterwards. `Get` looks up the text and picks a column by
 * language name. `Format` and `FormatLocalDateTime` add culture-aware formatting, using `Culture`
 * to map the same language names to a `CultureInfo`. `DescribeError` builds on these to turn an
 * exception into a localized two-part message: a friendly sentence, a blank line, then the raw
 * technical text.
 */
using System.Globalization;

namespace LANBEVIA.App.Services;

/// <summary>
/// Static helper with no mutable state, so any thread can call it. The language argument is a plain
/// string such as "German", "de" or "hu-HU", not a culture object. Any value outside the recognised
/// aliases falls back to English text and en-US formatting. Callers can pass an unset or unknown
/// setting without special handling.
/// </summary>
public static class CustomerUiText
{
    /// <summary>
    /// The table maps each English source string to its German and Hungarian translation. The tuple
    /// element names come from the declared read-only type, which is why `Get` can read
    /// `value.German` and `value.Hungarian`. The comparer is ordinal, so keys are matched
    /// case-sensitively and character for character, including trailing periods, ellipses and
    /// embedded "\n". "Ready" and "Ready." are two separate entries. A caller whose wording differs
    /// by one character gets the English text back unchanged rather than an error. The initializer
    /// uses indexer assignment, so if a key appeared twice, the later entry would replace the
    /// earlier one without an exception.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (string German, string Hungarian)> Translations =
        new Dictionary<string, (string, string)>(StringComparer.Ordinal)
        {
            // Each key is the English text shown to the user, and the pair holds its German then
            // Hungarian rendering. For entries with composite-format placeholders such as {0} or
            // {1:0}, both translations use the same indices as the key. The same argument array
            // passed to `Format` therefore fills every language correctly, even where word order
            // differs. Singular and plural forms are separate keys, for example "{0} field" and
            // "{0} fields". The caller must choose the right key for the count, since nothing here
            // selects a plural form.
            ["Import cancelled."] = ("Import abgebrochen.", "Import megszakítva."),
            ["Optional, not configured"] = ("Optional, nicht eingerichtet", "Opcionális, nincs beállítva"),
            ["LAN ready"] = ("LAN bereit", "LAN kész"),
            ["Connected"] = ("Verbunden", "Csatlakoztatva"),
            ["Uploading"] = ("Wird hochgeladen", "Feltöltés"),
            ["Reconnect"] = ("Erneut verbinden", "Újracsatlakozás"),
            ["Retry needed"] = ("Erneuter Versuch erforderlich", "Újrapróbálás szükséges"),
            ["Connect Google Drive backup"] = ("Google-Drive-Sicherung verbinden", "Google Drive biztonsági mentés csatlakoztatása"),
            ["Back up signed PDFs"] = ("Signierte PDFs sichern", "Aláírt PDF-ek biztonsági mentése"),
            ["Sync repair"] = ("Synchronisierung reparieren", "Szinkronizálás javítása"),
            ["LAN mode"] = ("LAN-Modus", "LAN-mód"),
            ["LAN endpoint"] = ("LAN-Adresse", "LAN-cím"),
            ["Word document"] = ("Word-Dokument", "Word-dokumentum"),
            ["Prepare PDF"] = ("PDF vorbereiten", "PDF előkészítése"),
            ["Preparing Word document..."] = ("Word-Dokument wird vorbereitet...", "Word-dokumentum előkészítése..."),
            ["Word preparation cancelled."] = ("Word-Vorbereitung abgebrochen.", "A Word-dokumentum előkészítése megszakítva."),
            ["Prepare this Word document as PDF? Existing fields must be placed again on the rendered pages."] =
                ("Dieses Word-Dokument als PDF vorbereiten? Vorhandene Felder müssen auf den gerenderten Seiten neu platziert werden.",
                "Előkészíti ezt a Word-dokumentumot PDF-ként? A meglévő mezőket újra el kell helyezni a megjelenített oldalakon."),
            ["Recurring calendar"] = ("Wiederkehrender Kalender", "Ismétlődő naptár"),
            ["Save"] = ("Speichern", "Mentés"),
            ["Cancel"] = ("Abbrechen", "Mégse"),
            ["Document status"] = ("Dokumentstatus", "Dokumentumállapot"),
            ["Weekdays"] = ("Wochentage", "Hétköznapok"),
            ["Exact dates"] = ("Einzelne Tage", "Pontos dátumok"),
            ["Start date"] = ("Startdatum", "Kezdő dátum"),
            ["Set start date"] = ("Startdatum festlegen", "Kezdő dátum beállítása"),
            ["Choose a start date."] = ("Startdatum wählen.", "Válasszon kezdő dátumot."),
            ["End date"] = ("Enddatum", "Záró dátum"),
            ["Week"] = ("KW", "Hét"),
            ["Selected"] = ("Ausgewählt", "Kijelölve"),
            ["Not selected"] = ("Nicht ausgewählt", "Nincs kijelölve"),
            ["Previous month"] = ("Vorheriger Monat", "Előző hónap"),
            ["Next month"] = ("Nächster Monat", "Következő hónap"),
            ["Choose valid days and dates."] = ("Gültige Tage und Daten auswählen.", "Válasszon érvényes napokat és dátumokat."),
            ["Planned"] = ("Geplant", "Tervezett"),
            ["Invalid planned date"] = ("Ungültiger geplanter Tag", "Érvénytelen tervezett dátum"),
            ["No scheduled days"] = ("Keine geplanten Tage", "Nincs tervezett nap"),
            ["No signatures yet"] = ("Noch keine Signaturen", "Még nincs aláírás"),
            ["Signing history"] = ("Signaturverlauf", "Aláírási előzmények"),
            ["Recurring week overview"] = ("Wiederkehrende Wochenübersicht", "Ismétlődő heti áttekintés"),
            ["Documents: {0} | Signed: {1} | Today: {2}"] = ("Dokumente: {0} | Unterschrieben: {1} | Heute: {2}", "Dokumentumok: {0} | Aláírva: {1} | Ma: {2}"),
            ["Confirmations"] = ("Bestätigungen", "Megerősítések"),
            ["Saved"] = ("Gespeichert", "Mentve"),
            ["No fields"] = ("Keine Felder", "Nincsenek mezők"),
            ["Done"] = ("Erledigt", "Kész"),
            ["{0}/{1} pending"] = ("{0}/{1} offen", "{0}/{1} függőben"),
            ["DocGarriLin setup wizard"] = ("DocGarriLin einrichten", "DocGarriLin beállítása"),
            ["Pair tablets with the PC through LAN."] = ("Tablets über LAN mit dem PC koppeln.", "Párosítsa a tableteket a PC-vel LAN-on keresztül."),
            ["Optional: connect Google Drive on the PC for signed-PDF backup."] = ("Optional: Google Drive am PC für das Backup signierter PDFs verbinden.", "Opcionális: csatlakoztassa a Google Drive-ot a PC-n az aláírt PDF-ek biztonsági mentéséhez."),
            ["Google Drive backup"] = ("Google-Drive-Backup", "Google Drive biztonsági mentés"),
            ["Last verified backup"] = ("Letztes geprüftes Backup", "Utolsó ellenőrzött biztonsági mentés"),
            ["Last LAN sync"] = ("Letzte LAN-Synchronisierung", "Utolsó LAN-szinkronizálás"),
            ["Last LAN error"] = ("Letzter LAN-Fehler", "Utolsó LAN-hiba"),
            ["LAN delivery, signed-PDF backup, and pending work."] = ("LAN-Übertragung, Backup signierter PDFs und ausstehende Aufgaben.", "LAN-átvitel, aláírt PDF-ek biztonsági mentése és függőben lévő feladatok."),
            ["Storage, LAN, optional backup, and tablet readiness."] = ("Speicher, LAN, optionales Backup und Tablet-Bereitschaft.", "Tárhely, LAN, opcionális biztonsági mentés és a tabletek készenléte."),
            ["PC ready"] = ("PC bereit", "PC kész"),
            ["PC only"] = ("Nur PC", "Csak PC"),
            ["Waiting for PC"] = ("Wartet auf PC", "Várakozás a PC-re"),
            ["Choose the output folder for signed documents."] = ("Ausgabeordner für signierte Dokumente auswählen.", "Válassza ki az aláírt dokumentumok kimeneti mappáját."),
            ["Choose the interface language."] = ("Sprache auswählen.", "Válassza ki a nyelvet."),
            ["Add logo and branding."] = ("Logo hinzufügen.", "Adjon hozzá emblémát."),
            ["Name your first department."] = ("Erste Abteilung benennen.", "Nevezze el az első részleget."),
            ["Pair tablets through LAN or configure cloud sync."] = ("Tablet über LAN koppeln oder Cloud-Synchronisierung einrichten.", "Párosítsa a táblagépet LAN-on, vagy állítsa be a felhőszinkronizálást."),
            ["Configure Dropbox or Cloud/WebDAV."] = ("Dropbox oder Cloud/WebDAV einrichten.", "Állítsa be a Dropbox vagy a Cloud/WebDAV kapcsolatot."),
            ["Configure Google Drive. Dropbox and LAN are optional."] = ("Google Drive einrichten. Dropbox und LAN sind optional.", "Állítsa be a Google Drive-ot. A Dropbox és a LAN nem kötelező."),
            ["Google Drive login expired. Connect Google Drive again."] = ("Die Google-Drive-Anmeldung ist abgelaufen. Google Drive erneut verbinden.", "A Google Drive bejelentkezés lejárt. Csatlakozzon újra a Google Drive-hoz."),
            ["Google Drive permission is missing. Allow DocGarriLin file read/write access."] = ("Google-Drive-Berechtigung fehlt. DocGarriLin Zugriff auf Dateien erlauben.", "Hiányzik a Google Drive jogosultság. Engedélyezze a DocGarriLin fájlhozzáférését."),
            ["Google Drive connection failed. Try connecting again."] = ("Google-Drive-Verbindung fehlgeschlagen. Erneut verbinden.", "A Google Drive kapcsolat sikertelen. Próbáljon újra csatlakozni."),
            ["Create and sign a sample PDF."] = ("Test-PDF erstellen und unterschreiben.", "Hozzon létre és írjon alá egy teszt-PDF-et."),
            ["Set an admin PIN for settings and setup changes."] = ("Admin-PIN für Einstellungen festlegen.", "Állítson be rendszergazdai PIN-kódot a beállításokhoz."),
            ["Finish setup"] = ("Einrichtung abschließen", "Beállítás befejezése"),
            ["Back"] = ("Zurück", "Vissza"),
            ["Open"] = ("Öffnen", "Megnyitás"),
            ["Nothing added to this department yet."] = ("Dieser Abteilung wurde noch nichts hinzugefügt.", "Ehhez a részleghez még nincs semmi hozzáadva."),
            ["Pending"] = ("Offen", "Függőben"),
            ["Setup"] = ("Einrichtung", "Beállítás"),
            ["Setup not complete"] = ("Einrichtung unvollständig", "A beállítás hiányos"),
            ["Finish these steps before production use:\n{0}"] = ("Diese Schritte zuerst abschließen:\n{0}", "Először végezze el ezeket a lépéseket:\n{0}"),
            ["Setup wizard completed."] = ("Einrichtung abgeschlossen.", "A beállítás befejeződött."),
            ["Choose a writable output folder."] = ("Beschreibbaren Ausgabeordner auswählen.", "Válasszon írható kimeneti mappát."),
            ["Rename at least one department."] = ("Mindestens eine Abteilung benennen.", "Nevezzen el legalább egy részleget."),
            ["Set up LAN pairing or cloud sync."] = ("LAN-Kopplung oder Cloud-Synchronisierung einrichten.", "Állítson be LAN-párosítást vagy felhőszinkronizálást."),
            ["Set an update source."] = ("Update-Quelle festlegen.", "Állítson be frissítési forrást."),
            ["Test-sign one sample PDF and confirm the output."] = ("Test-PDF unterschreiben und Ausgabe prüfen.", "Írjon alá egy teszt-PDF-et, és ellenőrizze a kimenetet."),
            ["Test workflow"] = ("Testdokument", "Tesztdokumentum"),
            ["Test workflow created with name, signature, date, and check boxes."] = ("Testdokument mit Name, Unterschrift, Datum und Kontrollkästchen erstellt.", "A tesztdokumentum név-, aláírás-, dátum- és jelölőmezőkkel elkészült."),
            ["Updates"] = ("Updates", "Frissítések"),
            ["Check updates"] = ("Updates prüfen", "Frissítések keresése"),
            ["Last update error"] = ("Letzter Update-Fehler", "Utolsó frissítési hiba"),
            ["Close"] = ("Schließen", "Bezárás"),
            ["Diagnostics"] = ("Diagnose", "Diagnosztika"),
            ["LAN, cloud, queue, app version, and last error."] = ("LAN, Cloud, Warteschlange, App-Version und letzter Fehler.", "LAN, felhő, várólista, alkalmazásverzió és utolsó hiba."),
            ["App version"] = ("App-Version", "Alkalmazásverzió"),
            ["Health score"] = ("Systemzustand", "Állapotpontszám"),
            ["Platform"] = ("Plattform", "Platform"),
            ["Cloud"] = ("Cloud", "Felhő"),
            ["Sync queue"] = ("Sync-Warteschlange", "Szinkronizálási várólista"),
            ["Downloads"] = ("Downloads", "Letöltések"),
            ["Sync diagnostics"] = ("Sync-Diagnose", "Szinkronizálási diagnosztika"),
            ["Last synced"] = ("Zuletzt synchronisiert", "Utolsó szinkronizálás"),
            ["Last error"] = ("Letzter Fehler", "Utolsó hiba"),
            ["Preview cache"] = ("Vorschau-Cache", "Előnézeti gyorsítótár"),
            ["Signed audit appendix"] = ("Signierter Audit-Anhang", "Aláírt ellenőrzési melléklet"),
            ["Mode"] = ("Modus", "Mód"),
            ["Output folder"] = ("Ausgabeordner", "Kimeneti mappa"),
            ["Not paired"] = ("Nicht gekoppelt", "Nincs párosítva"),
            ["Not configured"] = ("Nicht eingerichtet", "Nincs beállítva"),
            ["Never"] = ("Nie", "Soha"),
            ["Enabled"] = ("Aktiviert", "Engedélyezve"),
            ["Disabled"] = ("Deaktiviert", "Letiltva"),
            ["On"] = ("Ein", "Be"),
            ["Off"] = ("Aus", "Ki"),
            ["Failed"] = ("Fehlgeschlagen", "Sikertelen"),
            ["InProgress"] = ("Synchronisierung läuft", "Szinkronizálás folyamatban"),
            ["{0} pending | {1} failed | {2} synced | {3} conflicts"] = ("{0} ausstehend | {1} fehlgeschlagen | {2} synchronisiert | {3} Konflikte", "{0} függőben | {1} sikertelen | {2} szinkronizálva | {3} ütközés"),
            ["{0} active | {1} failed"] = ("{0} aktiv | {1} fehlgeschlagen", "{0} aktív | {1} sikertelen"),
            ["{0} document preview(s) cached"] = ("{0} Dokumentvorschauen im Cache", "{0} dokumentum-előnézet a gyorsítótárban"),
            ["{0} | Pairing: {1} | Tablets: {2} approved / {3} pending"] = ("{0} | Kopplung: {1} | Tablets: {2} freigegeben / {3} ausstehend", "{0} | Párosítás: {1} | Táblagépek: {2} engedélyezve / {3} függőben"),
            ["{0} | Provider: {1} | Endpoint: {2}"] = ("{0} | Anbieter: {1} | Endpunkt: {2}", "{0} | Szolgáltató: {1} | Végpont: {2}"),
            ["{0} pending | {1} duplicate payload(s) | Retry: {2}"] = ("{0} ausstehend | {1} doppelte Nutzdaten | Neuer Versuch: {2}", "{0} függőben | {1} ismétlődő adatcsomag | Újrapróbálás: {2}"),
            ["{0} | Kiosk: {1} | Cloud retention: {2} days"] = ("{0} | Kiosk: {1} | Cloud-Aufbewahrung: {2} Tage", "{0} | Kioszk: {1} | Felhőmegőrzés: {2} nap"),
            ["Queue: {0}"] = ("Warteschlange: {0}", "Várólista: {0}"),
            ["{0} | Attempts: {1} | {2}"] = ("{0} | Versuche: {1} | {2}", "{0} | Próbálkozások: {1} | {2}"),
            ["Download: {0}"] = ("Download: {0}", "Letöltés: {0}"),
            ["{0} | Attempts: {1} | Retry: {2}"] = ("{0} | Versuche: {1} | Neuer Versuch: {2}", "{0} | Próbálkozások: {1} | Újrapróbálás: {2}"),
            ["Performance: {0}"] = ("Leistung: {0}", "Teljesítmény: {0}"),
            ["{0} runs | Average {1:0} ms | P95 {2:0} ms"] = ("{0} Durchläufe | Mittelwert {1:0} ms | P95 {2:0} ms", "{0} futás | Átlag {1:0} ms | P95 {2:0} ms"),
            ["Sync now"] = ("Jetzt synchronisieren", "Szinkronizálás most"),
            ["Health check"] = ("Systemprüfung", "Állapotellenőrzés"),
            ["Connection report"] = ("Verbindungsbericht", "Kapcsolati jelentés"),
            ["Output dry run"] = ("Ausgabe testen", "Kimeneti próba"),
            ["Compact queue"] = ("Warteschlange bereinigen", "Várólista tömörítése"),
            ["Performance report"] = ("Leistungsbericht", "Teljesítményjelentés"),
            ["Audit viewer"] = ("Audit-Anzeige", "Ellenőrzési napló"),
            ["Test signature pad"] = ("Unterschriftenfeld testen", "Aláírófelület tesztelése"),
            ["Create test PDF"] = ("Test-PDF erstellen", "Teszt-PDF létrehozása"),
            ["Clear preview cache"] = ("Vorschau-Cache leeren", "Előnézeti gyorsítótár törlése"),
            ["Preview cache cleared."] = ("Vorschau-Cache geleert.", "Előnézeti gyorsítótár törölve."),
            ["Queue compacted: {0} duplicate item(s) removed."] = ("Warteschlange bereinigt: {0} doppelte Einträge entfernt.", "Várólista tömörítve: {0} ismétlődő elem eltávolítva."),
            ["None"] = ("Keine", "Nincs"),
            ["Set up LAN or cloud sync first."] = ("Zuerst LAN- oder Cloud-Synchronisierung einrichten.", "Először állítsa be a LAN- vagy felhőszinkronizálást."),
            ["Set up LAN sync or cloud sync first."] = ("Zuerst LAN- oder Cloud-Synchronisierung einrichten.", "Először állítsa be a LAN- vagy felhőszinkronizálást."),
            ["Update source"] = ("Update-Quelle", "Frissítési forrás"),
            ["Manifest URL"] = ("Manifest-URL", "Jegyzék URL-címe"),
            ["Close the update notice first."] = ("Update-Hinweis zuerst schließen.", "Először zárja be a frissítési értesítést."),
            ["Checking updates..."] = ("Updates werden geprüft...", "Frissítések keresése..."),
            ["Checking..."] = ("Prüfung...", "Ellenőrzés..."),
            ["Update postponed."] = ("Update verschoben.", "Frissítés elhalasztva."),
            ["Backing up..."] = ("Sicherung wird erstellt...", "Biztonsági mentés készítése..."),
            ["Backup done."] = ("Sicherung erstellt.", "Biztonsági mentés kész."),
            ["Downloading..."] = ("Download...", "Letöltés..."),
            ["Downloading... {0}%"] = ("Download... {0}%", "Letöltés... {0}%"),
            ["Verified."] = ("Geprüft.", "Ellenőrizve."),
            ["Verifying..."] = ("Überprüfung...", "Ellenőrzés..."),
            ["Approve Windows prompt..."] = ("Windows-Abfrage bestätigen...", "Erősítse meg a Windows kérését..."),
            ["Approve the Windows update prompt."] = ("Windows-Abfrage für das Update bestätigen.", "Erősítse meg a Windows frissítési kérését."),
            ["Installing..."] = ("Installation...", "Telepítés..."),
            ["Restarting..."] = ("Neustart...", "Újraindítás..."),
            ["Complete the Android installation, then tap Open."] = ("Android-Installation abschließen, dann Öffnen antippen.", "Fejezze be az Android-telepítést, majd koppintson a Megnyitás gombra."),
            ["Update available"] = ("Update verfügbar", "Frissítés elérhető"),
            ["Update available."] = ("Update verfügbar.", "Frissítés elérhető."),
            ["Version {0}"] = ("Version {0}", "Verzió: {0}"),
            ["Ready."] = ("Bereit.", "Kész."),
            ["Update now"] = ("Jetzt aktualisieren", "Frissítés most"),
            ["Update later"] = ("Später aktualisieren", "Frissítés később"),
            ["Later"] = ("Später", "Később"),
            ["Update ready."] = ("Update bereit.", "Frissítés kész."),
            ["Update check unavailable."] = ("Update-Prüfung nicht verfügbar.", "A frissítés ellenőrzése nem érhető el."),
            ["Update failed: {0}"] = ("Update fehlgeschlagen: {0}", "A frissítés sikertelen: {0}"),
            ["Version {0}. No update available."] = ("Version {0}. Kein Update verfügbar.", "Verzió: {0}. Nincs elérhető frissítés."),
            ["Installed: {0}."] = ("Installiert: {0}.", "Telepítve: {0}."),
            ["The updated version is not running."] = ("Die aktualisierte Version läuft nicht.", "A frissített verzió nem fut."),
            ["Update verified."] = ("Update bestätigt.", "Frissítés ellenőrizve."),
            ["Update did not complete."] = ("Update nicht abgeschlossen.", "A frissítés nem fejeződött be."),
            ["Signed"] = ("Unterschrieben", "Aláírva"),
            ["Output pending"] = ("Ausgabe ausstehend", "Kimeneti mentés függőben"),
            ["Ready"] = ("Bereit", "Kész"),
            ["Required"] = ("Erforderlich", "Kötelező"),
            ["Locked"] = ("Gesperrt", "Zárolva"),
            ["PDF zoom: {0}%"] = ("PDF-Zoom: {0}%", "PDF nagyítás: {0}%"),
            ["Needs check"] = ("Prüfung erforderlich", "Ellenőrzés szükséges"),
            ["Needs setup"] = ("Einrichtung erforderlich", "Beállítás szükséges"),
            ["Missing signature"] = ("Unterschrift fehlt", "Hiányzó aláírás"),
            ["Missing checkbox"] = ("Kontrollkästchen fehlt", "Hiányzó jelölőmező"),
            ["Not assigned"] = ("Nicht zugewiesen", "Nincs hozzárendelve"),
            ["Sync pending"] = ("Synchronisierung ausstehend", "Szinkronizálás függőben"),
            ["{0} field"] = ("{0} Feld", "{0} mező"),
            ["{0} fields"] = ("{0} Felder", "{0} mező"),
            ["signed {0}"] = ("unterschrieben {0}", "aláírva: {0}"),
            ["hidden on tablet"] = ("auf Tablet ausgeblendet", "táblagépen rejtve"),
            ["Department"] = ("Abteilung", "Részleg"),
            ["Horizontal correction percent (-10 to 10)"] = ("Horizontale Korrektur in Prozent (-10 bis 10)", "Vízszintes korrekció százalékban (-10 és 10 között)"),
            ["Vertical correction percent (-10 to 10)"] = ("Vertikale Korrektur in Prozent (-10 bis 10)", "Függőleges korrekció százalékban (-10 és 10 között)"),
            ["Scale correction percent (-20 to 20). Use 0 for position only."] = ("Größenkorrektur in Prozent (-20 bis 20). Für reine Positionskorrekturen 0 verwenden.", "Méretkorrekció százalékban (-20 és 20 között). Csak pozíciókorrekcióhoz adjon meg 0-t."),
            ["Invalid correction value."] = ("Ungültiger Korrekturwert.", "Érvénytelen korrekciós érték."),
            ["PDF alignment corrected: {0} field(s)."] = ("PDF-Ausrichtung korrigiert: {0} Felder.", "PDF-igazítás javítva: {0} mező."),
            ["PDF alignment corrected: {0} field."] = ("PDF-Ausrichtung korrigiert: {0} Feld.", "PDF-igazítás javítva: {0} mező."),
            ["Document search"] = ("Dokumentsuche", "Dokumentumkeresés"),
            ["Search by department, filename, signer, status, or date."] = ("Nach Abteilung, Dateiname, unterzeichnender Person, Status oder Datum suchen.", "Keresés részleg, fájlnév, aláíró, állapot vagy dátum alapján."),
            ["Search"] = ("Suchen", "Keresés"),
            ["Results for: {0}"] = ("Ergebnisse für: {0}", "Találatok erre: {0}"),
            ["No matches"] = ("Keine Treffer", "Nincs találat"),
            ["Selected document"] = ("Ausgewähltes Dokument", "Kijelölt dokumentum"),
            ["No document selected"] = ("Kein Dokument ausgewählt", "Nincs kijelölt dokumentum"),
            ["Calibration rule"] = ("Kalibrierungsregel", "Kalibrálási szabály"),
            ["Enter small percentage offsets. Example: 1 moves boxes 1% to the right, -1 moves boxes 1% to the left."] = ("Kleine Prozentkorrekturen eingeben. Beispiel: 1 verschiebt die Felder um 1 % nach rechts, -1 um 1 % nach links.", "Adjon meg kis százalékos eltéréseket. Példa: 1 a mezőket 1%-kal jobbra, -1 pedig 1%-kal balra mozgatja."),
            ["Current fields"] = ("Vorhandene Felder", "Jelenlegi mezők"),
            ["{0} placed field"] = ("{0} platziertes Feld", "{0} elhelyezett mező"),
            ["{0} placed field(s)"] = ("{0} platzierte Felder", "{0} elhelyezett mező"),
            ["{0} | page {1}"] = ("{0} | Seite {1}", "{0} | Oldal: {1}"),
            ["Apply to selected document"] = ("Auf ausgewähltes Dokument anwenden", "Alkalmazás a kijelölt dokumentumra"),
            ["Apply to all documents"] = ("Auf alle Dokumente anwenden", "Alkalmazás minden dokumentumra"),
            ["Create test workflow"] = ("Testdokument erstellen", "Tesztmunkafolyamat létrehozása"),
            ["Alignment report"] = ("Ausrichtungsbericht", "Igazítási jelentés"),
            ["Alignment report: {0}"] = ("Ausrichtungsbericht: {0}", "Igazítási jelentés: {0}"),
            ["Alignment report created:\n{0}"] = ("Ausrichtungsbericht erstellt:\n{0}", "Igazítási jelentés elkészült:\n{0}"),
            ["{0} | Areas: {1} | Signed: {2} | Tablet: {3}"] = ("{0} | Felder: {1} | Unterschrieben: {2} | Tablet: {3}", "{0} | Mezők: {1} | Aláírva: {2} | Táblagép: {3}"),
            ["hidden"] = ("Ausgeblendet", "Rejtett"),
            ["visible"] = ("Sichtbar", "Látható"),
            ["released"] = ("Freigegeben", "Engedélyezett"),
            ["waiting release"] = ("Wartet auf Freigabe", "Engedélyezésre vár"),
            ["Template manager"] = ("Vorlagenverwaltung", "Sablonkezelő"),
            ["Save and reuse document layouts and department setup packs."] = ("Dokumentlayouts und Abteilungseinrichtungen speichern und wiederverwenden.", "Dokumentumelrendezések és részlegbeállítások mentése és újrafelhasználása."),
            ["No templates"] = ("Keine Vorlagen", "Nincs sablon"),
            ["Save field layouts or department setups here."] = ("Feldlayouts oder Abteilungseinrichtungen hier speichern.", "Itt mentheti a mezőelrendezéseket vagy a részlegbeállításokat."),
            ["Document - {0}"] = ("Dokument - {0}", "Dokumentum - {0}"),
            ["Department - {0}"] = ("Abteilung - {0}", "Részleg - {0}"),
            ["{0} | Areas: {1} | Updated: {2}"] = ("{0} | Felder: {1} | Aktualisiert: {2}", "{0} | Mezők: {1} | Frissítve: {2}"),
            ["Departments: {0} | Visible rules: {1} | Updated: {2}"] = ("Abteilungen: {0} | Sichtbarkeitsregeln: {1} | Aktualisiert: {2}", "Részlegek: {0} | Láthatósági szabályok: {1} | Frissítve: {2}"),
            ["Cloud cleanup policy"] = ("Cloud-Aufbewahrung", "Felhőmegőrzési szabály"),
            ["Controls how long old signed workflow metadata should remain in the sync cloud."] = ("Legt fest, wie lange ältere signierte Workflow-Metadaten in der Sync-Cloud bleiben.", "Meghatározza, meddig maradjanak a régi aláírt munkafolyamat-metaadatok a szinkronizálási felhőben."),
            ["Provider"] = ("Anbieter", "Szolgáltató"),
            ["Retention"] = ("Aufbewahrung", "Megőrzés"),
            ["{0} day for old signed workflow files"] = ("{0} Tag für ältere signierte Workflow-Dateien", "{0} nap a régi aláírt munkafolyamatfájlokhoz"),
            ["{0} days for old signed workflow files"] = ("{0} Tage für ältere signierte Workflow-Dateien", "{0} nap a régi aláírt munkafolyamatfájlokhoz"),
            ["Old signed records"] = ("Ältere signierte Einträge", "Régi aláírt bejegyzések"),
            ["{0} item older than the retention window"] = ("{0} Eintrag außerhalb des Aufbewahrungszeitraums", "{0} bejegyzés a megőrzési időszakon kívül"),
            ["{0} item(s) older than the retention window"] = ("{0} Einträge außerhalb des Aufbewahrungszeitraums", "{0} bejegyzés a megőrzési időszakon kívül"),
            ["Clean output rule"] = ("Ausgaberegel", "Kimeneti szabály"),
            ["The output folder stores only signed PDFs. Dropbox keeps sync metadata in Dropbox."] = ("Der Ausgabeordner enthält nur signierte PDFs. Dropbox speichert die Sync-Metadaten in Dropbox.", "A kimeneti mappa csak aláírt PDF-eket tárol. A Dropbox a szinkronizálási metaadatokat a Dropboxban tárolja."),
            ["Set retention days"] = ("Aufbewahrungstage festlegen", "Megőrzési napok beállítása"),
            ["Sync manifest"] = ("Sync-Manifest übertragen", "Szinkronjegyzék feltöltése"),
            ["Clears local documents, departments, pairing, Dropbox settings, queue, templates, and preferences. Signed output folders stay in place."] = ("Lokale Dokumente, Abteilungen, Kopplungen, Dropbox-Einstellungen, Warteschlange, Vorlagen und Einstellungen werden gelöscht. Ordner mit signierten Ausgaben bleiben erhalten.", "Törli a helyi dokumentumokat, részlegeket, párosításokat, Dropbox-beállításokat, várólistát, sablonokat és beállításokat. Az aláírt kimeneti mappák megmaradnak."),
            ["Reset"] = ("Zurücksetzen", "Visszaállítás"),
            ["Type RESET to confirm."] = ("Zur Bestätigung RESET eingeben.", "A megerősítéshez írja be: RESET."),
            ["Reset complete. Restart DocGarriLin before handover."] = ("Zurücksetzen abgeschlossen. DocGarriLin vor der Übergabe neu starten.", "A visszaállítás kész. Az átadás előtt indítsa újra a DocGarriLin alkalmazást."),
            ["Templates"] = ("Vorlagen", "Sablonok"),
            ["Save the selected document boxes as a reusable template?"] = ("Die Felder des ausgewählten Dokuments als wiederverwendbare Vorlage speichern?", "Menti a kijelölt dokumentum mezőit újrafelhasználható sablonként?"),
            ["Template saved."] = ("Vorlage gespeichert.", "Sablon mentve."),
            ["Department template"] = ("Abteilungsvorlage", "Részlegsablon"),
            ["Save department names, tablet visibility, and tablet header as a reusable setup?"] = ("Abteilungsnamen, Tablet-Sichtbarkeit und Tablet-Kopfzeile als wiederverwendbare Einrichtung speichern?", "Menti a részlegneveket, a táblagépes láthatóságot és a táblagép fejlécét újrafelhasználható beállításként?"),
            ["Template name"] = ("Vorlagenname", "Sablon neve"),
            ["Setup template"] = ("Einrichtungsvorlage", "Beállítási sablon"),
            ["Department template saved."] = ("Abteilungsvorlage gespeichert.", "Részlegsablon mentve."),
            ["Cloud cleanup"] = ("Cloud-Bereinigung", "Felhőtisztítás"),
            ["Keep old signed workflow metadata for how many days?"] = ("Wie viele Tage sollen ältere signierte Workflow-Metadaten aufbewahrt werden?", "Hány napig maradjanak meg a régi aláírt munkafolyamat-metaadatok?"),
            ["Cloud retention set to {0} days."] = ("Cloud-Aufbewahrung auf {0} Tage festgelegt.", "A felhőmegőrzés {0} napra állítva."),
            ["Cloud retention set to {0} day."] = ("Cloud-Aufbewahrung auf {0} Tag festgelegt.", "A felhőmegőrzés {0} napra állítva."),
            ["Set an admin PIN with at least 4 characters."] = ("Admin-PIN mit mindestens 4 Zeichen festlegen.", "Állítson be legalább 4 karakterből álló rendszergazdai PIN-kódot."),
            ["Role"] = ("Rolle", "Szerepkör"),
            ["Admin"] = ("Administrator", "Rendszergazda"),
            ["Signer"] = ("Unterzeichnende Person", "Aláíró"),
            ["Admin PIN saved. Role: {0}"] = ("Admin-PIN gespeichert. Rolle: {0}", "Rendszergazdai PIN mentve. Szerepkör: {0}"),
            ["Monday-Friday"] = ("Montag-Freitag", "Hétfő-péntek"),
            ["Every day"] = ("Täglich", "Minden nap"),
            ["Custom"] = ("Benutzerdefiniert", "Egyéni"),
            ["First signing date (yyyy-MM-dd):"] = ("Erstes Signierdatum (yyyy-MM-dd):", "Első aláírás dátuma (yyyy-MM-dd):"),
            ["Weekdays: 1=Mon, 2=Tue, 3=Wed, 4=Thu, 5=Fri, 6=Sat, 7=Sun"] = ("Wochentage: 1=Mo, 2=Di, 3=Mi, 4=Do, 5=Fr, 6=Sa, 7=So", "Hét napjai: 1=H, 2=K, 3=Sze, 4=Cs, 5=P, 6=Szo, 7=V"),
            ["Previous version"] = ("Vorherige Version", "Korábbi verzió"),
            ["Signed locally"] = ("Lokal unterschrieben", "Helyben aláírva"),
            ["Local"] = ("Lokal", "Helyi"),
            ["Sync failed"] = ("Synchronisierung fehlgeschlagen", "Szinkronizálás sikertelen"),
            ["Syncing"] = ("Synchronisierung läuft", "Szinkronizálás"),
            ["Queued for sync"] = ("Zur Synchronisierung vorgemerkt", "Szinkronizálásra vár"),
            ["Synced"] = ("Synchronisiert", "Szinkronizálva"),
            ["Recurring"] = ("Wiederkehrend", "Ismétlődő"),
            ["Work date {0}"] = ("Arbeitstag {0}", "Munkanap: {0}"),
            ["{0} document preview cached"] = ("{0} Dokumentvorschau im Cache", "{0} dokumentum-előnézet a gyorsítótárban"),
            ["{0} - Last seen: {1}"] = ("{0} - Zuletzt gesehen: {1}", "{0} - Utoljára elérhető: {1}"),
            ["Import document"] = ("Dokument importieren", "Dokumentum importálása"),
            ["Transfer signed document"] = ("Signiertes Dokument übertragen", "Aláírt dokumentum átvitele"),
            ["The action could not be completed. Please try again."] = ("Die Aktion konnte nicht abgeschlossen werden. Bitte erneut versuchen.", "A művelet nem fejezhető be. Próbálja újra."),
            ["Dropbox sync could not be completed. Check the connection and try again."] = ("Die Dropbox-Synchronisierung konnte nicht abgeschlossen werden. Verbindung prüfen und erneut versuchen.", "A Dropbox-szinkronizálás nem fejezhető be. Ellenőrizze a kapcsolatot, majd próbálja újra."),
            ["Technical details: {0}"] = ("Technische Details: {0}", "Technikai részletek: {0}"),
            ["PDF editor"] = ("PDF-Editor", "PDF-szerkesztő"),
            ["Word editor"] = ("Word-Editor", "Word-szerkesztő"),
            ["Text editor"] = ("Texteditor", "Szövegszerkesztő"),
            ["CSV editor"] = ("CSV-Editor", "CSV-szerkesztő"),
            ["PowerPoint editor"] = ("PowerPoint-Editor", "PowerPoint-szerkesztő"),
            ["PDF text overlay editor"] = ("PDF-Texteditor", "PDF-szövegszerkesztő"),
            ["Word paragraph editor"] = ("Word-Absatzeditor", "Word-bekezdésszerkesztő"),
            ["Plain text editor"] = ("Texteditor", "Szövegszerkesztő"),
            ["RTF text editor"] = ("RTF-Texteditor", "RTF-szövegszerkesztő"),
            ["CSV table editor"] = ("CSV-Tabelleneditor", "CSV-táblázatszerkesztő"),
            ["PowerPoint slide text editor"] = ("PowerPoint-Texteditor", "PowerPoint-diaszövegszerkesztő"),
            ["Unsupported format {0}"] = ("Nicht unterstütztes Format {0}", "Nem támogatott formátum: {0}"),
            ["Page"] = ("Seite", "Oldal"),
            ["Page {0}"] = ("Seite {0}", "Oldal: {0}"),
            ["Paragraph {0}"] = ("Absatz {0}", "Bekezdés: {0}"),
            ["Slide {0}"] = ("Folie {0}", "Dia: {0}"),
            ["No preview content."] = ("Keine Vorschau verfügbar.", "Nincs előnézeti tartalom."),
            ["Preview only. Open externally to edit this format."] = ("Nur Vorschau. Zum Bearbeiten dieses Formats extern öffnen.", "Csak előnézet. A formátum szerkesztéséhez nyissa meg külső alkalmazásban."),
            ["W %"] = ("Breite %", "Szélesség %"),
            ["H %"] = ("Höhe %", "Magasság %"),
            ["Font size"] = ("Schriftgröße", "Betűméret"),
            ["Text to add to the PDF"] = ("Text für das PDF", "A PDF-hez hozzáadandó szöveg"),
            ["Apply text to PDF"] = ("Text in PDF einfügen", "Szöveg hozzáadása a PDF-hez"),
            ["Watermark, footer, or stamp text"] = ("Text für Wasserzeichen, Fußzeile oder Stempel", "Vízjel, lábléc vagy bélyegző szövege"),
            ["Watermark"] = ("Wasserzeichen", "Vízjel"),
            ["Footer"] = ("Fußzeile", "Lábléc"),
            ["Page numbers"] = ("Seitenzahlen", "Oldalszámok"),
            ["Date stamp"] = ("Datumsstempel", "Dátumbélyegző"),
            ["Rotate page"] = ("Seite drehen", "Oldal elforgatása"),
            ["Rotate all right"] = ("Alle nach rechts drehen", "Mind jobbra forgatása"),
            ["Rotate all left"] = ("Alle nach links drehen", "Mind balra forgatása"),
            ["Match first page"] = ("An erste Seite anpassen", "Igazítás az első oldalhoz"),
            ["Add blank page"] = ("Leere Seite hinzufügen", "Üres oldal hozzáadása"),
            ["Delete page"] = ("Seite löschen", "Oldal törlése"),
            ["Delete the selected PDF page?"] = ("Die ausgewählte PDF-Seite löschen?", "Törli a kijelölt PDF-oldalt?"),
            ["Delete"] = ("Löschen", "Törlés"),
            ["Highlight"] = ("Hervorheben", "Kiemelés"),
            ["Rectangle"] = ("Rechteck", "Téglalap"),
            ["Line"] = ("Linie", "Vonal"),
            ["Image stamp"] = ("Bildstempel", "Képbélyegző"),
            ["Select image stamp"] = ("Bildstempel auswählen", "Képbélyegző kiválasztása"),
            ["Duplicate page"] = ("Seite duplizieren", "Oldal másolása"),
            ["Move page up"] = ("Seite nach oben", "Oldal feljebb"),
            ["Move page down"] = ("Seite nach unten", "Oldal lejjebb"),
            ["Undo"] = ("Rückgängig", "Visszavonás"),
            ["Redo"] = ("Wiederholen", "Újra"),
            ["Special PDF tools"] = ("PDF-Werkzeuge", "PDF-eszközök"),
            ["Page tools"] = ("Seitenwerkzeuge", "Oldaleszközök"),
            ["Markup tools"] = ("Markierungswerkzeuge", "Jelölőeszközök"),
            ["Edit history"] = ("Bearbeitungsverlauf", "Szerkesztési előzmények"),
            ["Save text file"] = ("Textdatei speichern", "Szövegfájl mentése"),
            ["Save RTF document"] = ("RTF-Dokument speichern", "RTF-dokumentum mentése"),
            ["Add paragraph"] = ("Absatz hinzufügen", "Bekezdés hozzáadása"),
            ["Save Word document"] = ("Word-Dokument speichern", "Word-dokumentum mentése"),
            ["Save CSV file"] = ("CSV-Datei speichern", "CSV-fájl mentése"),
            ["Save PowerPoint text"] = ("PowerPoint-Text speichern", "PowerPoint-szöveg mentése"),
            ["No editable slide text was found."] = ("Kein bearbeitbarer Folientext gefunden.", "Nem található szerkeszthető diaszöveg."),
            ["PDF text added."] = ("PDF-Text eingefügt.", "PDF-szöveg hozzáadva."),
            ["Watermark added."] = ("Wasserzeichen hinzugefügt.", "Vízjel hozzáadva."),
            ["Footer added."] = ("Fußzeile hinzugefügt.", "Lábléc hozzáadva."),
            ["Page numbers added."] = ("Seitenzahlen hinzugefügt.", "Oldalszámok hozzáadva."),
            ["Date stamp added."] = ("Datumsstempel hinzugefügt.", "Dátumbélyegző hozzáadva."),
            ["Page rotated."] = ("Seite gedreht.", "Oldal elforgatva."),
            ["All pages rotated."] = ("Alle Seiten gedreht.", "Minden oldal elforgatva."),
            ["Page sizes matched."] = ("Seitengrößen angepasst.", "Oldalméretek igazítva."),
            ["Blank page added."] = ("Leere Seite hinzugefügt.", "Üres oldal hozzáadva."),
            ["Page deleted."] = ("Seite gelöscht.", "Oldal törölve."),
            ["Highlight added."] = ("Hervorhebung hinzugefügt.", "Kiemelés hozzáadva."),
            ["Rectangle added."] = ("Rechteck hinzugefügt.", "Téglalap hozzáadva."),
            ["Line added."] = ("Linie hinzugefügt.", "Vonal hozzáadva."),
            ["Image stamp added."] = ("Bildstempel hinzugefügt.", "Képbélyegző hozzáadva."),
            ["Page duplicated."] = ("Seite dupliziert.", "Oldal másolva."),
            ["Page moved."] = ("Seite verschoben.", "Oldal áthelyezve."),
            ["RTF document saved."] = ("RTF-Dokument gespeichert.", "RTF-dokumentum mentve."),
            ["Text file saved."] = ("Textdatei gespeichert.", "Szövegfájl mentve."),
            ["Word document saved."] = ("Word-Dokument gespeichert.", "Word-dokumentum mentve."),
            ["CSV file saved."] = ("CSV-Datei gespeichert.", "CSV-fájl mentve."),
            ["PowerPoint text saved."] = ("PowerPoint-Text gespeichert.", "PowerPoint-szöveg mentve."),
            ["Nothing to undo."] = ("Nichts rückgängig zu machen.", "Nincs visszavonható művelet."),
            ["Nothing to redo."] = ("Nichts zu wiederholen.", "Nincs megismételhető művelet."),
            ["Undo applied."] = ("Bearbeitung rückgängig gemacht.", "Művelet visszavonva."),
            ["Redo applied."] = ("Bearbeitung wiederholt.", "Művelet megismételve.")
        };

    /// <summary>
    /// Returns the translation of `text` for `language`, or `text` itself. This happens when the
    /// string is not in the table, or when the language is English or unrecognised, because the
    /// English wording is the key. For example, Get("Save", "de") gives "Speichern". Get("Save",
    /// "English") and Get("Save", "fr") both give "Save". Get("save", "de") also gives "save",
    /// because lookup is case-sensitive. The default parameter makes a one-argument call return
    /// English.
    /// </summary>
    public static string Get(string text, string language = "English")
    {
        // Lookup comes before the language check, so a missing key short-circuits for every
        // language, and the untranslated English string appears in German or Hungarian UIs. A null
        // `text` is not handled here; dictionary lookup with a null key throws
        // `ArgumentNullException` before any fallback is reached.
        if (!Translations.TryGetValue(text, out var value))
            return text;
        // The language names are matched exactly and case-sensitively. "de-DE" and "Deutsch"
        // select German, but "german" or "DE" fall through to the default arm and return English.
        // A null `language` matches no constant pattern and also lands in the default arm. The
        // alias lists here must match those in `Culture`. If an alias is added to only one switch,
        // that language gets translated text with en-US number and date formatting, or English
        // text with localized formatting.
        return language switch
        {
            "German" or "Deutsch" or "de" or "de-DE" => value.German,
            "Magyar" or "hu" or "hu-HU" or "Hungarian" => value.Hungarian,
            _ => text
        };
    }

    /// <summary>
    /// Translates the template first, then fills it using the culture for the same language.
    /// Numbers and dates in the arguments therefore follow that language's conventions. Example:
    /// Format("{0}/{1} pending", "hu", 3, 5) looks up "{0}/{1} függőben" and produces "3/5
    /// függőben". "{1:0}" rounds a fractional average to a whole number, and any separators come
    /// from the selected culture. `string.Format` throws `FormatException` if the template refers
    /// to an index beyond the supplied values, or if the text contains unbalanced braces. This
    /// applies even when the text was not found and is passed through in English.
    /// </summary>
    public static string Format(string text, string language, params object[] values)
        => string.Format(Culture(language), Get(text, language), values);

    /// <summary>
    /// Converts the timestamp to the machine's local time zone before formatting, so the shown time
    /// reflects the local offset rather than the offset stored in `value`. The "g" standard format
    /// combines the culture's short date pattern and short time pattern. German, Hungarian and
    /// English users see the same moment written in their own order and separators, with no
    /// seconds.
    /// </summary>
    public static string FormatLocalDateTime(DateTimeOffset value, string language)
        => value.ToLocalTime().ToString("g", Culture(language));

    /// <summary>
    /// Maps the same language aliases used by `Get` to a culture. `CultureInfo.GetCultureInfo`
    /// returns a cached, read-only instance, so repeated calls do not build new objects.
    /// Unrecognised or null input yields en-US, not the operating system's current culture. An
    /// English interface therefore formats numbers and dates the US way, whatever the regional
    /// settings of the device.
    /// </summary>
    public static CultureInfo Culture(string language)
        => language switch
        {
            "German" or "Deutsch" or "de" or "de-DE" => CultureInfo.GetCultureInfo("de-DE"),
            "Magyar" or "hu" or "hu-HU" or "Hungarian" => CultureInfo.GetCultureInfo("hu-HU"),
            _ => CultureInfo.GetCultureInfo("en-US")
        };

    /// <summary>
    /// Produces a user-facing error text in two parts separated by a blank line. The first is a
    /// localized, generic instruction; the second is the exception's own message under a translated
    /// "Technical details" label. Only the top-level `Message` is used, so details held only in
    /// inner exceptions do not appear. The message itself is shown as-is and is never translated. A
    /// null `exception` is not handled and fails when `Message` is read.
    /// </summary>
    public static string DescribeError(Exception exception, string language)
    {
        // The sentence is chosen by a case-insensitive substring test on the exception text. A
        // message containing "Dropbox could not" anywhere, in any casing, gets the
        // connection-check wording; everything else gets the general retry wording. Both candidate
        // strings are keys in the table, so they translate for German and Hungarian. The test runs
        // against the exception's raw message, so it only matches when that message carries this
        // exact English phrase.
        var message = exception.Message.Contains("Dropbox could not", StringComparison.OrdinalIgnoreCase)
            ? "Dropbox sync could not be completed. Check the connection and try again."
            : "The action could not be completed. Please try again.";
        // The raw exception message is passed as a format argument, not as part of the template,
        // so braces inside it are inserted literally and are not parsed as placeholders. Example
        // for language "de" and message "Dropbox could not upload": the result is "Die
        // Dropbox-Synchronisierung konnte nicht abgeschlossen werden. Verbindung prüfen und erneut
        // versuchen." followed by two newlines and "Technische Details: Dropbox could not upload".
        return Get(message, language) + "\n\n" + Format("Technical details: {0}", language, exception.Message);
    }
}
