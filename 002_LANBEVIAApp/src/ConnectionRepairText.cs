/*
 * Supplies the text for a connection repair screen in English, German or Hungarian, picked by an
 * integer language code. Every method passes its three literal variants through one private
 * selector, so all text follows the same language fallback. Some methods map one enum value from a
 * connection diagnosis to a caption. Detail combines a single step result with the whole diagnosis
 * to choose between an issue hint, a blocked or not-checked note, and a success line that quotes
 * counts from the diagnosis. No state is kept between calls, so the methods can be called in any
 * order.
 */
namespace LANBEVIA.App;

public static class ConnectionRepairText
{
    /// <summary>
    /// Code 1 returns the German text, 2 the Hungarian, and every other value (0, 3, -1 and so on)
    /// the English, so an unknown code never throws. Adding a language means a new parameter here
    /// and a new argument at every call below.
    /// </summary>
    private static string Caption(int language, string english, string german, string hungarian)
        => language switch
        {
            1 => german,
            2 => hungarian,
            _ => english
        };

    /// <summary>
    /// The four public members are the fixed screen title and button labels. They depend only on
    /// the language code, unlike the internal members that read diagnosis types.
    /// </summary>
    public static string Title(int language)
        => Caption(language, "Connection repair",
            "Verbindung reparieren",
            "Kapcsolat javítása");

    public static string Retry(int language)
        => Caption(language, "Retry",
            "Erneut prüfen",
            "Újra");
    public static string PairAgain(int language)
        => Caption(language, "Pair again",
            "Neu koppeln",
            "Újrapárosítás");
    public static string Back(int language)
        => Caption(language, "Back",
            "Zurück",
            "Vissza");

    /// <summary>
    /// Progress and early-exit lines for the check itself. AddressMissing covers the case where no
    /// saved PC address exists to test.
    /// </summary>
    internal static string Checking(int language)
        => Caption(language, "Checking connection...",
            "Verbindung wird geprüft...",
            "Kapcsolat ellenőrzése...");
    internal static string Cancelled(int language)
        => Caption(language, "Check cancelled.",
            "Prüfung abgebrochen.",
            "Ellenőrzés megszakítva.");
    internal static string Unavailable(int language)
        => Caption(language, "Check unavailable. Retry.",
            "Prüfung nicht verfügbar. Erneut prüfen.",
            "Az ellenőrzés nem elérhető. Próbálja újra.");
    internal static string AddressMissing(int language)
        => Caption(language, "No PC address saved.",
            "Keine PC-Adresse gespeichert.",
            "Nincs mentett PC-cím.");
    /// <summary>
    /// IsHub is only looked at when the diagnosis is healthy. A healthy hub result says that the
    /// tablet side was not tested, a healthy non-hub result gives the short confirmation, and any
    /// unhealthy diagnosis reads "Action needed" whatever IsHub holds.
    /// </summary>
    internal static string Summary(
        Services.LanConnectionDiagnosis diagnosis, int language)
        => diagnosis.IsHealthy
            ? diagnosis.IsHub
                ? Caption(language,
                    "PC service and local content checked. Tablet connection not checked.",
                    "PC-Dienst und lokale Inhalte geprüft. Tablet-Verbindung nicht geprüft.",
                    "PC-szolgáltatás és helyi tartalom ellenőrizve. A tablet kapcsolata nincs ellenőrizve.")
                : Caption(language, "PC connection checked",
                    "PC-Verbindung geprüft",
                    "PC-kapcsolat ellenőrizve")
            : Caption(language, "Action needed", "Aktion erforderlich", "Beavatkozás szükséges");

    /// <summary>
    /// Passed, Failed and Blocked get their own labels. Every other status value falls into the
    /// default arm and is shown as "Not checked".
    /// </summary>
    internal static string Status(Services.LanConnectionCheckStatus status, int language)
        => status switch
        {
            Services.LanConnectionCheckStatus.Passed
                => Caption(language, "Passed", "OK", "Rendben"),
            Services.LanConnectionCheckStatus.Failed
                => Caption(language, "Failed", "Fehlgeschlagen", "Sikertelen"),
            Services.LanConnectionCheckStatus.Blocked
                => Caption(language, "Blocked", "Blockiert", "Blokkolva"),
            _ => Caption(language, "Not checked", "Nicht geprüft", "Nincs ellenőrizve")
        };

    /// <summary>
    /// Five checks are named explicitly. The default arm labels the download check and also any
    /// other enum value, so a check with no arm of its own appears as "Document download".
    /// </summary>
    internal static string CheckTitle(
        Services.LanConnectionCheck check, int language)
        => check switch
        {
            Services.LanConnectionCheck.PcService
                => Caption(language, "PC service", "PC-Dienst", "PC-szolgáltatás"),
            Services.LanConnectionCheck.Route
                => Caption(language, "TCP connection", "TCP-Verbindung", "TCP-kapcsolat"),
            Services.LanConnectionCheck.Identity
                => Caption(language, "Paired PC identity",
                    "Identität des gekoppelten PCs", "Párosított PC azonosítása"),
            Services.LanConnectionCheck.Approval
                => Caption(language, "Tablet approval", "Tablet-Freigabe", "Tablet jóváhagyása"),
            Services.LanConnectionCheck.ContentCatalog
                => Caption(language, "Document catalog",
                    "Dokumentkatalog", "Dokumentumkatalógus"),
            _ => Caption(language, "Document download",
                "Dokument-Download", "Dokumentum letöltése")
        };

    /// <summary>
    /// Precedence is fixed: a recognised issue hint wins first, then a Blocked note, then a
    /// NotChecked note, and only then a success text chosen by the check. A step that carries a
    /// listed issue therefore shows that hint even when its status is Blocked. The diagnosis may be
    /// null; every IsHub test then counts as false, and the counts quoted in success texts format
    /// as empty.
    /// </summary>
    internal static string Detail(
        Services.LanConnectionStepResult step,
        Services.LanConnectionDiagnosis? diagnosis,
        int language)
    {
        // Each listed issue maps to a remedy sentence, and ContentUnavailable and ContentMissing
        // share one. Any issue value not listed here yields null, which sends control on to the
        // status-based branches below.
        var issue = step.Issue switch
        {
            Services.LanConnectionIssue.NotPaired => Caption(language,
                "Pair this tablet with the PC's current QR or complete pairing code.",
                "Dieses Tablet mit dem aktuellen PC-QR-Code oder dem vollständigen Kopplungscode koppeln.",
                "Párosítsa a tabletet a PC aktuális QR-kódjával vagy teljes párosítási kódjával."),
            Services.LanConnectionIssue.PcServiceStopped => Caption(language,
                "Open DocGarriLin on the PC. The LAN listener is not running.",
                "DocGarriLin am PC öffnen. Der LAN-Dienst läuft nicht.",
                "Nyissa meg a DocGarriLin alkalmazást a PC-n. A LAN-szolgáltatás nem fut."),
            Services.LanConnectionIssue.RouteUnavailable => Caption(language,
                "No connection to the saved PC address. Check the address and network checklist.",
                "Keine Verbindung zur gespeicherten PC-Adresse. Adresse und Netzwerk-Checkliste prüfen.",
                "Nincs kapcsolat a mentett PC-címmel. Ellenőrizze a címet és a hálózati listát."),
            Services.LanConnectionIssue.Timeout => Caption(language,
                "The check timed out. Retry, then check the PC address and network checklist.",
                "Zeitüberschreitung. Erneut prüfen, dann PC-Adresse und Netzwerk-Checkliste prüfen.",
                "Az ellenőrzés ideje lejárt. Próbálja újra, majd ellenőrizze a PC-címet és a hálózati listát."),
            Services.LanConnectionIssue.CertificateMismatch => Caption(language,
                "This address answered with a different PC certificate. Confirm the PC; pair again only if its identity changed.",
                "Diese Adresse antwortet mit einem anderen PC-Zertifikat. PC prüfen; nur bei geänderter Identität neu koppeln.",
                "A cím más PC-tanúsítvánnyal válaszolt. Ellenőrizze a PC-t; csak megváltozott azonosítás esetén párosítsa újra."),
            Services.LanConnectionIssue.TlsUnavailable => Caption(language,
                "TLS handshake failed. Check DocGarriLin and TLS settings on the PC, then Retry.",
                "TLS-Verbindung fehlgeschlagen. DocGarriLin und TLS-Einstellungen am PC prüfen, dann erneut prüfen.",
                "TLS-kapcsolat sikertelen. Ellenőrizze a PC DocGarriLin- és TLS-beállításait, majd próbálja újra."),
            Services.LanConnectionIssue.PendingApproval => Caption(language,
                "Approve this tablet in the PC's paired-device list, then Retry.",
                "Dieses Tablet in der Geräteliste am PC freigeben, dann erneut prüfen.",
                "Hagyja jóvá a tabletet a PC párosított eszközlistájában, majd próbálja újra."),
            Services.LanConnectionIssue.InvalidPairingCode => Caption(language,
                "The PC rejected the pairing code. Pair again with its current code.",
                "Der PC hat den Kopplungscode abgelehnt. Mit dem aktuellen Code neu koppeln.",
                "A PC elutasította a párosítási kódot. Párosítsa újra az aktuális kóddal."),
            Services.LanConnectionIssue.InvalidDeviceKey => Caption(language,
                "The PC rejected this tablet's identity. Update the tablet app if needed, then pair again.",
                "Der PC hat die Tablet-Identität abgelehnt. Tablet-App bei Bedarf aktualisieren, dann neu koppeln.",
                "A PC elutasította a tablet azonosítását. Szükség esetén frissítse a tablet alkalmazását, majd párosítsa újra."),
            Services.LanConnectionIssue.HealthRejected => Caption(language,
                "The paired PC replied but rejected the health check. Check DocGarriLin on the PC, then Retry.",
                "Der gekoppelte PC hat die Dienstprüfung abgelehnt. DocGarriLin am PC prüfen, dann erneut prüfen.",
                "A párosított PC elutasította az állapotellenőrzést. Ellenőrizze a DocGarriLin alkalmazást a PC-n, majd próbálja újra."),
            Services.LanConnectionIssue.ContentUnavailable
            or Services.LanConnectionIssue.ContentMissing => Caption(language,
                "Document metadata is unavailable or incomplete. Check assigned documents and file access on the PC, then Retry.",
                "Dokumentdaten fehlen oder sind unvollständig. Zugewiesene Dokumente und Dateizugriff am PC prüfen, dann erneut prüfen.",
                "A dokumentumadatok hiányoznak vagy hiányosak. Ellenőrizze a PC-n a kiosztott dokumentumokat és a fájlhozzáférést, majd próbálja újra."),
            Services.LanConnectionIssue.NoAssignedDocuments => Caption(language,
                "No assigned documents. Nothing to download.",
                "Keine zugewiesenen Dokumente. Kein Download erforderlich.",
                "Nincs kiosztott dokumentum. Nincs mit letölteni."),
            Services.LanConnectionIssue.DownloadUnsupported => Caption(language,
                "This PC does not support the bounded download check. Update DocGarriLin on the PC, then Retry.",
                "Dieser PC unterstützt die Download-Stichprobe nicht. DocGarriLin am PC aktualisieren, dann erneut prüfen.",
                "A PC nem támogatja a letöltési részlet ellenőrzését. Frissítse a DocGarriLin alkalmazást a PC-n, majd próbálja újra."),
            Services.LanConnectionIssue.ContentChanged => Caption(language,
                "The document changed after the catalog reply. Retry the check.",
                "Das Dokument wurde nach der Katalogantwort geändert. Erneut prüfen.",
                "A dokumentum megváltozott a katalógusválasz után. Ismételje meg az ellenőrzést."),
            Services.LanConnectionIssue.InvalidDownloadChunk => Caption(language,
                "The returned chunk failed its size or identity checks. Check the document on the PC, then Retry.",
                "Größe oder Identität der Dateistichprobe ist ungültig. Dokument am PC prüfen, dann erneut prüfen.",
                "A kapott fájlrészlet mérete vagy azonosítása hibás. Ellenőrizze a dokumentumot a PC-n, majd próbálja újra."),
            Services.LanConnectionIssue.DownloadUnavailable => Caption(language,
                "The PC could not return a document chunk. Check file access on the PC, then Retry.",
                "Der PC konnte keine Dateistichprobe senden. Dateizugriff am PC prüfen, dann erneut prüfen.",
                "A PC nem tudott dokumentumrészletet küldeni. Ellenőrizze a fájlhozzáférést a PC-n, majd próbálja újra."),
            _ => null
        };
        // Returning early means the step's status is never consulted once a listed issue is
        // present.
        if (issue is not null) return issue;

        // A Blocked step with no listed issue only refers the user back to the earlier failing
        // step. The failure details themselves come from that step's own Detail call.
        if (step.Status == Services.LanConnectionCheckStatus.Blocked)
            return Caption(language,
                "Resolve the earlier failed step, then Retry.",
                "Zuerst den vorherigen Fehler beheben, dann erneut prüfen.",
                "Előbb javítsa a korábbi hibát, majd próbálja újra.");
        // For a NotChecked step, a hub diagnosis explains that the test must run on the tablet.
        // Otherwise the result is an empty string, never null, so callers can show it without a
        // null check.
        if (step.Status == Services.LanConnectionCheckStatus.NotChecked)
            return diagnosis?.IsHub == true
                ? Caption(language,
                    "Run this check on the tablet to verify its connection.",
                    "Diese Prüfung am Tablet ausführen, um dessen Verbindung zu prüfen.",
                    "A tablet kapcsolatának ellenőrzéséhez futtassa az ellenőrzést a tableten.")
                : "";

        // Any status other than Blocked or NotChecked reaches this switch when no listed issue
        // applied. The text is then chosen by the step's check and can quote numbers taken from
        // the diagnosis.
        var passed = step.Check switch
        {
            Services.LanConnectionCheck.PcService => diagnosis?.IsHub == true
                ? Caption(language, "LAN listener running on this PC.",
                    "LAN-Dienst läuft auf diesem PC.",
                    "A LAN-szolgáltatás fut ezen a PC-n.")
                : Caption(language, "The PC service replied.",
                    "Der PC-Dienst hat geantwortet.",
                    "A PC-szolgáltatás válaszolt."),
            Services.LanConnectionCheck.Route => Caption(language,
                "TCP reached a listener. UDP discovery is not required.",
                "TCP erreicht einen Dienst. UDP-Erkennung ist nicht erforderlich.",
                "A TCP elért egy szolgáltatást. UDP-felderítés nem szükséges."),
            Services.LanConnectionCheck.Identity => Caption(language,
                "TLS certificate matches the paired PC.",
                "TLS-Zertifikat entspricht dem gekoppelten PC.",
                "A TLS-tanúsítvány egyezik a párosított PC-vel."),
            Services.LanConnectionCheck.Approval => Caption(language,
                "The PC accepted this tablet's authenticated request.",
                "Der PC hat die authentifizierte Tablet-Anfrage akzeptiert.",
                "A PC elfogadta a tablet hitelesített kérését."),
            Services.LanConnectionCheck.ContentCatalog => string.Format(
                Caption(language,
                    "Assigned documents: {0}.",
                    "Zugewiesene Dokumente: {0}.",
                    "Kiosztott dokumentumok: {0}."),
                diagnosis?.CatalogDocumentCount),
            _ => string.Format(
                diagnosis?.IsHub == true
                    ? Caption(language,
                        "One local chunk ({0} bytes) read. Tablet download and PDF opening were not checked.",
                        "Eine lokale Dateistichprobe ({0} Bytes) gelesen. Tablet-Download und PDF-Öffnen nicht geprüft.",
                        "Egy helyi fájlrészlet ({0} bájt) beolvasva. A tablet letöltése és a PDF megnyitása nincs ellenőrizve.")
                    : Caption(language,
                        "One chunk ({0} bytes) received. Remaining content and PDF opening were not checked.",
                        "Eine Dateistichprobe ({0} Bytes) empfangen. Restlicher Inhalt und PDF-Öffnen nicht geprüft.",
                        "Egy fájlrészlet ({0} bájt) fogadva. A többi tartalom és a PDF megnyitása nincs ellenőrizve."),
                diagnosis?.DownloadSampleBytes)
        };
        return passed;
    }

    /// <summary>
    /// Builds a four-step numbered checklist. Steps are separated by \n, so the caller must display
    /// it on multiple lines, and the given address is inserted verbatim into step 2 via {0}. The
    /// address is a format argument rather than part of the template, so braces inside it are not
    /// parsed. An empty address leaves step 2 ending in ": .".
    /// </summary>
    internal static string Checklist(int language, string address)
        => string.Format(Caption(language,
            "1. Keep DocGarriLin open on the PC.\n2. Confirm the saved PC address: {0}.\n" +
            "3. Ask IT whether routing and guest/client isolation allow TCP to that " +
            "address and port.\n" +
            "4. With the PC owner's consent, review the Windows firewall rule for " +
            "DocGarriLin and this TCP port. Keep it limited to the intended network. " +
            "No rules are changed by this check.",
            "1. DocGarriLin am PC geöffnet lassen.\n2. Gespeicherte PC-Adresse bestätigen: {0}.\n" +
            "3. IT fragen, ob Routing und Gast-/Client-Isolation TCP zu dieser Adresse " +
            "und diesem Port zulassen.\n" +
            "4. Mit Zustimmung des PC-Eigentümers die Windows-Firewallregel für DocGarriLin " +
            "und diesen TCP-Port prüfen. Auf das vorgesehene Netzwerk beschränken. " +
            "Diese Prüfung ändert keine Regeln.",
            "1. Tartsa nyitva a DocGarriLin alkalmazást a PC-n.\n2. Ellenőrizze a mentett PC-címet: {0}.\n" +
            "3. Kérdezze meg az IT-t, hogy az útvonal és a vendég-/klienselkülönítés engedi-e a TCP-kapcsolatot erre a címre és portra.\n" +
            "4. A PC tulajdonosának jóváhagyásával ellenőrizze a DocGarriLin Windows-tűzfalszabályát és ezt a TCP-portot. Korlátozza a szándékolt hálózatra. Ez az ellenőrzés nem módosít szabályokat."),
            address);
}
