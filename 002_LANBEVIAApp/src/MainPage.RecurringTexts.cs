/*
 * Turns document and account state into display strings for the main page, in English, German or
 * Hungarian. SyncStatusLabel ranks a document's draft, version, signature, delivery, conflict and
 * sync-queue state to pick one label. AppendRecurrenceStatus then adds recurrence details, but
 * only to the queue-based outcomes. Most other members switch on the page's _language field to
 * return fixed or lightly parameterised texts, with English as the fallback arm. These cover
 * recurring signing setup, logo picking, LAN pairing, and the Dropbox and Google Drive
 * connections. Two static helpers build the per-platform file-type filters for the document and
 * logo pickers.
 */
using LANBEVIA.Core.Models;
using LANBEVIA.App.Services;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace LANBEVIA.App;

public partial class MainPage
{
    /// <summary>
    /// Checks states in a fixed order and returns at the first match, so an earlier state hides
    /// every later one: a private draft reads as a draft even if it is also superseded or queued.
    /// Only the sync-queue outcomes at the end pass through AppendRecurrenceStatus. The draft,
    /// superseded, signed, delivery-pending and conflict labels never carry the recurrence suffix.
    /// </summary>
    private string SyncStatusLabel(LANBEVIADocument document)
    {
        if (document.IsPrivateDraft)
        {
            // SafeText receives the English, German and Hungarian variants in that order; the
            // superseded and delivery-pending labels below use the same pattern.
            return SafeText("Private draft", "Privater Entwurf", "Privát vázlat");
        }

        // A document replaced by another version is labelled as previous before its signature or
        // sync state is considered.
        if (document.SupersededByDocumentId.HasValue)
        {
            return SafeText("Previous version", "Vorherige Version", "Korábbi verzió");
        }

        // The signed branch needs both a signing time and a hash of exactly 64 characters. A
        // document with SignedAt set but a shorter or empty hash falls through to the delivery,
        // conflict and queue checks below.
        if (document.SignedAt.HasValue && document.SignedPayloadHash.Length == 64)
        {
            return DeliveryText(document);
        }

        if (document.OutputDeliveryPending)
        {
            return SafeText("Output delivery pending", "Ausgabeübertragung ausstehend", "Kimeneti mentés függőben");
        }

        // Only conflicts for this document still marked "Pending" count; when several exist, the
        // one with the latest DetectedAt supplies the source named in the label.
        var conflict = _data.SyncConflicts
            .Where(item => item.DocumentId == document.Id && item.Resolution == "Pending")
            .OrderByDescending(item => item.DetectedAt)
            .FirstOrDefault();
        if (conflict is not null)
        {
            return "Conflict: keep local or review " + conflict.Source;
        }

        // Gathers every queue entry for the document; an empty result means it was never queued,
        // so the label then reflects only local state.
        var queue = _data.SyncQueue.Where(item => item.DocumentId == document.Id).OrderByDescending(item => item.UpdatedAt).ToArray();
        if (queue.Length == 0)
        {
            // Status Signed picks the "Signed locally" key and any other status picks "Local";
            // either key is passed to CustomerUiText.Get with the language name.
            return AppendRecurrenceStatus(document, CustomerUiText.Get(document.Status == DocumentStatus.Signed ? "Signed locally" : "Local", _language.ToString()));
        }

        // Queue states are ranked failed, then in progress, then pending, whatever the entry
        // order: with one Failed and one InProgress entry the label is "Sync failed".
        if (queue.Any(item => item.State == SyncState.Failed))
        {
            return AppendRecurrenceStatus(document, CustomerUiText.Get("Sync failed", _language.ToString()));
        }

        if (queue.Any(item => item.State == SyncState.InProgress))
        {
            return AppendRecurrenceStatus(document, CustomerUiText.Get("Syncing", _language.ToString()));
        }

        if (queue.Any(item => item.State == SyncState.Pending))
        {
            return AppendRecurrenceStatus(document, CustomerUiText.Get("Queued for sync", _language.ToString()));
        }

        // Reached only when the queue is non-empty and no entry is Failed, InProgress or Pending.
        return AppendRecurrenceStatus(document, CustomerUiText.Get("Synced", _language.ToString()));
    }

    /// <summary>
    /// Leaves the status untouched for non-recurring documents. Otherwise it appends a "Recurring"
    /// segment and, when a work date is stored, a work-date segment, each joined with " | ". For
    /// example, "Synced" on a recurring document with a work date becomes "Synced | Recurring |
    /// Work date …", using the texts CustomerUiText returns for the current language.
    /// </summary>
    private string AppendRecurrenceStatus(LANBEVIADocument document, string status)
    {
        if (!document.RecurrenceEnabled)
        {
            return status;
        }

        // An empty or whitespace-only work date adds nothing, so the result then ends at the
        // recurring segment.
        var workDate = string.IsNullOrWhiteSpace(document.RecurrenceWorkDate)
            ? ""
            : " | " + CustomerUiText.Format("Work date {0}", _language.ToString(), RecurrenceWorkDateDisplayText(document.RecurrenceWorkDate));
        return status + " | " + CustomerUiText.Get("Recurring", _language.ToString()) + workDate;
    }
    /// <summary>
    /// Each _language switch below returns German or Hungarian text for those two values and
    /// English for every other value.
    /// </summary>
    private string RecurringSigningText()
    {
        return _language switch
        {
            AppLanguage.German => "Wiederkehrende Signatur",
            AppLanguage.Hungarian => "Ismétlodo aláírás",
            _ => "Recurring signing"
        };
    }

    /// <summary>
    /// Static, so it takes the language as a string rather than reading _language. "German",
    /// "Deutsch" and "de" select German; "Hungarian", "Magyar" and "hu" select Hungarian. Any other
    /// string, including the "English" default, selects English.
    /// </summary>
    private static string RecurrenceConfiguredMessage(int documentCount, int sectorCount, string language = "English")
    {
        // The German pattern is an interpolated string whose doubled braces emit literal {0} and
        // {1} placeholders, while the noun forms are chosen now from the counts. For 1 document in
        // 3 departments it yields "…für {0} Dokument in {1} Abteilungen eingerichtet." before the
        // numbers are filled in.
        var message = language switch
        {
            "German" or "Deutsch" or "de" => $"Wiederkehrendes Signieren für {{0}} {(documentCount == 1 ? "Dokument" : "Dokumente")} in {{1}} {(sectorCount == 1 ? "Abteilung" : "Abteilungen")} eingerichtet.",
            "Hungarian" or "Magyar" or "hu" => "Ismétlődő aláírás beállítva {0} dokumentumhoz, {1} részlegben.",
            _ => "Recurring signing configured for {0} document(s) in {1} department(s)."
        };
        // The placeholders are left for CustomerUiText.Format, which receives the chosen pattern,
        // the language string and both counts in placeholder order.
        return CustomerUiText.Format(message, language, documentCount, sectorCount);
    }

    /// <summary>
    /// Combines the day name and the action word for the area's kind with the area's page number,
    /// so the message states both what was assigned and where.
    /// </summary>
    private string RecurringPreviewAssignedMessage(int day, SignatureArea area)
    {
        return _language switch
        {
            AppLanguage.German => $"{DayName(day)} {RecurringAreaActionWord(area.Kind)} ist dem Feld auf Seite {area.PageNumber} zugeordnet.",
            AppLanguage.Hungarian => $"{DayName(day)} {RecurringAreaActionWord(area.Kind)} hozzarendelve a(z) {area.PageNumber}. oldal mezojehez.",
            _ => $"{DayName(day)} {RecurringAreaActionWord(area.Kind)} assigned to the box on page {area.PageNumber}."
        };
    }

    /// <summary>
    /// The German text names the field through AreaKindLabel, while the Hungarian and English texts
    /// use RecurringAreaActionWord for the same kind.
    /// </summary>
    private string RecurringTapToPlaceMessage(int day, SignatureAreaKind kind)
    {
        return _language switch
        {
            AppLanguage.German => $"Zum Platzieren auf das PDF tippen oder klicken. Tag: {DayName(day)} | Feld: {AreaKindLabel(kind)}.",
            AppLanguage.Hungarian => $"Kattints a PDF-re a(z) {DayName(day)} {RecurringAreaActionWord(kind)} doboz elhelyezesehez.",
            _ => $"Click the PDF to place the {DayName(day)} {RecurringAreaActionWord(kind)} box."
        };
    }

    /// <summary>
    /// Each panel text takes the day number and renders it through DayName, so the day wording
    /// comes from that helper in every language.
    /// </summary>
    private string RecurringPanelSubtitleText(int day)
    {
        return _language switch
        {
            AppLanguage.German => DayName(day) + ": Links das gewünschte Feld auswählen. Das PDF bleibt rechts sichtbar.",
            AppLanguage.Hungarian => DayName(day) + ": Valaszd ki bal oldalon, mit helyezel el. A PDF jobb oldalon marad.",
            _ => DayName(day) + ": choose what to place. The PDF stays open on the right."
        };
    }

    private string RecurringPanelEmptyDayText(int day)
    {
        return _language switch
        {
            AppLanguage.German => "Noch kein Feld für " + DayName(day) + " platziert.",
            AppLanguage.Hungarian => "Meg nincs doboz elhelyezve erre: " + DayName(day) + ".",
            _ => "No boxes placed for " + DayName(day) + " yet."
        };
    }

    /// <summary>
    /// The German singular or plural noun is computed before the switch, but only the German arm
    /// uses it: count 1 gives "1 Feld", any other count gives "Felder". The English text avoids the
    /// choice with "box(es)", and the Hungarian text uses one form.
    /// </summary>
    private string RecurringPanelPlacedCountText(int day, int count)
    {
        var countLabelDe = count == 1 ? "Feld" : "Felder";
        return _language switch
        {
            AppLanguage.German => $"{count} {countLabelDe} für {DayName(day)} platziert. Weitere hinzufügen oder zum nächsten Tag wechseln.",
            AppLanguage.Hungarian => $"{count} doboz elhelyezve erre: {DayName(day)}. Adj hozza tobbet vagy menj tovabb.",
            _ => $"{count} box(es) placed for {DayName(day)}. Add more or move to the next day."
        };
    }

    private string RecurringPanelExistingBoxesText()
    {
        return _language switch
        {
            AppLanguage.German => "Vorhandenes Feld wiederverwenden",
            AppLanguage.Hungarian => "Meglevo doboz ujrahasznalata",
            _ => "Reuse an existing box"
        };
    }

    private string NewRecurringSignatureBoxText(int day)
    {
        return _language switch
        {
            AppLanguage.German => "Neues Unterschriftsfeld für " + DayName(day),
            AppLanguage.Hungarian => "Uj alairas doboz: " + DayName(day),
            _ => "New signature box for " + DayName(day)
        };
    }

    private string NewRecurringCheckBoxText(int day)
    {
        return _language switch
        {
            AppLanguage.German => "Neues Kontrollkästchen für " + DayName(day),
            AppLanguage.Hungarian => "Uj pipa doboz: " + DayName(day),
            _ => "New check box for " + DayName(day)
        };
    }

    /// <summary>
    /// Only the Hungarian and English texts name the day being left; the German text is the same
    /// for every day.
    /// </summary>
    private string NextRecurringDayText(int day)
    {
        return _language switch
        {
            AppLanguage.German => "Nächster Tag",
            AppLanguage.Hungarian => "Tovabb a(z) " + DayName(day) + " utan",
            _ => "Next day after " + DayName(day)
        };
    }

    private string UseRecurringBoxesForRemainingDaysText()
    {
        return _language switch
        {
            AppLanguage.German => "Diese Felder für alle restlichen Tage verwenden",
            AppLanguage.Hungarian => "Ezek a dobozok a tobbi napra is",
            _ => "Use these boxes for the remaining days"
        };
    }

    private string RecurringPlaceBoxesFirstText()
    {
        return _language switch
        {
            AppLanguage.German => "Bitte zuerst Unterschriftsfelder oder Kontrollkästchen platzieren.",
            AppLanguage.Hungarian => "Eloszor helyezz el alairas vagy pipa mezoket.",
            _ => "Place signature or check boxes first."
        };
    }

    /// <summary>
    /// The four recurrence scope labels below cover the current department, one named department, a
    /// chosen set and all departments; RecurrenceOneSectorPromptText asks for the number or name
    /// that the one-department choice needs.
    /// </summary>
    private string RecurrenceCurrentSectorText()
    {
        return _language switch
        {
            AppLanguage.German => "Nur aktuelle Abteilung",
            AppLanguage.Hungarian => "Csak az aktualis reszleg",
            _ => "Current department only"
        };
    }

    private string RecurrenceOneSectorText()
    {
        return _language switch
        {
            AppLanguage.German => "Eine bestimmte Abteilung",
            AppLanguage.Hungarian => "Egy adott reszleg",
            _ => "One specific department"
        };
    }

    private string RecurrenceOneSectorPromptText()
    {
        return _language switch
        {
            AppLanguage.German => "Abteilungsnummer oder Abteilungsname für dieses wiederkehrende Dokument eingeben.",
            AppLanguage.Hungarian => "Add meg az ismetlodo dokumentum reszleg szamat vagy nevet.",
            _ => "Enter the department number or department name for this recurring document."
        };
    }

    private string RecurrenceSelectedSectorsText()
    {
        return _language switch
        {
            AppLanguage.German => "Ausgewählte Abteilungen",
            AppLanguage.Hungarian => "Kivalasztott reszlegek",
            _ => "Selected departments"
        };
    }

    private string RecurrenceAllSectorsText()
    {
        return _language switch
        {
            AppLanguage.German => "Alle Abteilungen",
            AppLanguage.Hungarian => "Minden reszleg",
            _ => "All departments"
        };
    }

    /// <summary>
    /// Maps the language enum to a two-letter code, with "en" for English and for any value other
    /// than German or Hungarian.
    /// </summary>
    private static string LanguageCode(AppLanguage language)
    {
        return language switch
        {
            AppLanguage.German => "de",
            AppLanguage.Hungarian => "hu",
            _ => "en"
        };
    }

    /// <summary>
    /// Builds the picker filter per platform: WinUI entries are file extensions, and Android
    /// entries are the MIME types for the same PDF, Word and Excel formats, legacy and Open XML
    /// variants alike.
    /// </summary>
    private static FilePickerFileType CreateDocumentFileTypes()
    {
        return new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
        {
            { DevicePlatform.WinUI, new[] { ".pdf", ".doc", ".docx", ".xls", ".xlsx" } },
            { DevicePlatform.Android, new[] { "application/pdf", "application/msword", "application/vnd.openxmlformats-officedocument.wordprocessingml.document", "application/vnd.ms-excel", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" } }
        });
    }
    /// <summary>
    /// Same structure for the logo picker, listing PNG, JPEG, BMP and GIF as extensions on WinUI
    /// and as MIME types on Android, where .jpg and .jpeg share the single image/jpeg entry.
    /// </summary>
    private static FilePickerFileType CreateLogoFileTypes()
    {
        return new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
        {
            { DevicePlatform.WinUI, new[] { ".png", ".jpg", ".jpeg", ".bmp", ".gif" } },
            { DevicePlatform.Android, new[] { "image/png", "image/jpeg", "image/bmp", "image/gif" } }
        });
    }
    /// <summary>
    /// The German and English arms return the same word; only the Hungarian text differs.
    /// </summary>
    private string LogoButtonText()
    {
        return _language switch
        {
            AppLanguage.German => "Logo",
            AppLanguage.Hungarian => "Logó",
            _ => "Logo"
        };
    }

    private string LogoPickerTitleText()
    {
        return _language switch
        {
            AppLanguage.German => "Logo-Bild wählen",
            AppLanguage.Hungarian => "Logókép kiválasztása",
            _ => "Choose logo image"
        };
    }
    private string LogoSavedMessageText()
    {
        return _language switch
        {
            AppLanguage.German => "Logo gespeichert.",
            AppLanguage.Hungarian => "Logó elmentve.",
            _ => "Logo saved."
        };
    }
    /// <summary>
    /// The LAN sync texts below cover the Windows hub message, the tablet's address and
    /// pairing-code prompts, the discovery confirmation, and the pull and waiting results.
    /// </summary>
    private string LanSyncButtonText()
    {
        return _language switch
        {
            AppLanguage.German => "LAN-Sync",
            AppLanguage.Hungarian => "LAN szinkron",
            _ => "LAN sync"
        };
    }

    private string LanSyncTitleText()
    {
        return _language switch
        {
            AppLanguage.German => "Lokale LAN-Synchronisierung",
            AppLanguage.Hungarian => "Helyi LAN-szinkron",
            _ => "Local LAN sync"
        };
    }

    /// <summary>
    /// The endpoints string is inserted as given between blank lines, so the caller decides how
    /// several addresses are separated; the pairing code follows after another blank line.
    /// </summary>
    private string LanSyncWindowsMessageText(string endpoints, string pairingCode)
    {
        return _language switch
        {
            AppLanguage.German => $"Windows ist der lokale DocGarriLin-Hub. Das Tablet mit demselben WLAN/LAN verbinden und dort eine dieser Adressen eingeben:\n\n{endpoints}\n\nKopplungscode: {pairingCode}\n\nKeine Cloud. Keine externen Server.",
            AppLanguage.Hungarian => $"A Windows alkalmazás a helyi DocGarriLin-központ. Csatlakoztasd a tabletet ugyanarra a Wi-Fi/LAN hálózatra, majd add meg az egyik címet:\n\n{endpoints}\n\nPárosítási kód: {pairingCode}\n\nNincs felho. Nincs külso szerver.",
            _ => $"Windows is the local DocGarriLin hub. Connect the tablet to the same Wi-Fi/LAN and enter one of these addresses there:\n\n{endpoints}\n\nPairing code: {pairingCode}\n\nNo cloud. No external server."
        };
    }

    private string LanSyncTabletPromptText()
    {
        return _language switch
        {
            AppLanguage.German => "LAN-Adresse des Windows-PCs eingeben. Beispiel: 192.168.1.10:54731",
            AppLanguage.Hungarian => "Add meg a Windows PC LAN-címét. Példa: 192.168.1.10:54731",
            _ => "Enter the Windows PC LAN address. Example: 192.168.1.10:54731"
        };
    }

    /// <summary>
    /// Shows the discovered device name and endpoint on separate lines before asking whether to use
    /// that connection.
    /// </summary>
    private string AutoDiscoveryFoundText(string deviceName, string endpoint)
    {
        return _language switch
        {
            AppLanguage.German => $"DocGarriLin Windows wurde automatisch gefunden:\n\n{deviceName}\n{endpoint}\n\nDiese Verbindung verwenden?",
            AppLanguage.Hungarian => $"A DocGarriLin Windows automatikusan megtalálva:\n\n{deviceName}\n{endpoint}\n\nHasználjuk ezt a kapcsolatot?",
            _ => $"DocGarriLin Windows found:\n\n{deviceName}\n{endpoint}\n\nUse connection?"
        };
    }

    private string LanSyncPairingPromptText()
    {
        return _language switch
        {
            AppLanguage.German => "Kopplungscode vom Windows-PC eingeben.",
            AppLanguage.Hungarian => "Add meg a Windows PC párosítási kódját.",
            _ => "Enter the pairing code from the Windows PC."
        };
    }

    /// <summary>
    /// Only the German text chooses singular or plural from the count.
    /// </summary>
    private string LanSyncPulledMessageText(int count)
    {
        return _language switch
        {
            AppLanguage.German => $"{count} {(count == 1 ? "Dokument" : "Dokumente")} vom Windows-PC geladen.",
            AppLanguage.Hungarian => $"{count} dokumentum betöltve a Windows PC-rol.",
            _ => $"{count} documents loaded from the Windows PC."
        };
    }

    /// <summary>
    /// The error text is appended unchanged after the localized prefix.
    /// </summary>
    private string LanSyncWaitingMessageText(string error)
    {
        return _language switch
        {
            AppLanguage.German => "LAN-Sync wartet auf den Windows-PC: " + error,
            AppLanguage.Hungarian => "A LAN-szinkron vár a Windows PC-re: " + error,
            _ => "LAN sync waiting for the Windows PC: " + error
        };
    }

    private string MobileSyncNeedsPairingText()
    {
        return _language switch
        {
            AppLanguage.German => "Dieses Tablet ist noch nicht verbunden. DocGarriLin-Einstellungen auf dem Windows-PC öffnen, den Kopplungs-QR-Code anzeigen und hier auf QR scannen tippen.",
            AppLanguage.Hungarian => "Ez a tablet még nincs csatlakoztatva. Nyisd meg a DocGarriLin beállításokat a Windows PC-n, jelenítsd meg a párosítási QR-kódot, majd itt koppints a QR beolvasás gombra.",
            _ => "Tablet not connected. Open DocGarriLin settings on Windows, show the pairing QR, then tap Scan QR here."
        };
    }

    /// <summary>
    /// The text tells the user to approve the tablet on the Windows PC and then start sync again
    /// from the tablet.
    /// </summary>
    private string MobilePairingApprovalNeededText()
    {
        return _language switch
        {
            AppLanguage.German => "Kopplung gespeichert. Das Tablet wartet auf Freigabe am Windows-PC. Dort Einstellungen öffnen und dieses Tablet freigeben. Danach auf dem Tablet erneut auf Synchronisieren tippen.",
            AppLanguage.Hungarian => "A párosítás el lett mentve. A tablet most jóváhagyásra vár a Windows PC-n. Nyisd meg ott a Beállításokat, engedélyezd ezt a tabletet, majd a tableten koppints újra a Szinkron gombra.",
            _ => "Pairing saved. Approve the tablet in Windows settings, then tap Sync again."
        };
    }

    private string CloudSyncButtonText()
    {
        return _language switch
        {
            AppLanguage.German => "Cloud-Sync",
            AppLanguage.Hungarian => "Felhőszinkron",
            _ => "Cloud sync"
        };
    }

    /// <summary>
    /// The reconnect check comes first and takes precedence over the connected check. A connected
    /// account then shows the synced status text rather than an action label. Only the remaining
    /// case offers to connect.
    /// </summary>
    private string DropboxButtonText()
    {
        if (DropboxNeedsReconnect())
        {
            return _language switch
            {
                AppLanguage.German => "Dropbox erneut verbinden",
                AppLanguage.Hungarian => "Dropbox ujracsatlakoztatasa",
                _ => "Reconnect Dropbox"
            };
        }

        if (IsDropboxConnectedForUi())
        {
            return DropboxSyncedStatusText();
        }

        return _language switch
        {
            AppLanguage.German => "Dropbox verbinden",
            AppLanguage.Hungarian => "Dropbox csatlakoztatása",
            _ => "Connect Dropbox"
        };
    }

    /// <summary>
    /// Fixed labels for the Dropbox sync-now, folder-change, re-sign-in and disconnect actions.
    /// </summary>
    private string DropboxSyncNowActionText()
    {
        return _language switch
        {
            AppLanguage.German => "Jetzt synchronisieren",
            AppLanguage.Hungarian => "Szinkronizálás most",
            _ => "Sync now"
        };
    }

    private string DropboxChangeFolderActionText()
    {
        return _language switch
        {
            AppLanguage.German => "Dropbox-Ordner ändern",
            AppLanguage.Hungarian => "Dropbox mappa módosítása",
            _ => "Change Dropbox folder"
        };
    }

    private string DropboxReconnectActionText()
    {
        return _language switch
        {
            AppLanguage.German => "Dropbox neu anmelden",
            AppLanguage.Hungarian => "Dropbox újrabejelentkezés",
            _ => "Reconnect Dropbox"
        };
    }

    private string DisconnectDropboxButtonText()
    {
        return _language switch
        {
            AppLanguage.German => "Dropbox-Konto trennen",
            AppLanguage.Hungarian => "Dropbox leválasztása",
            _ => "Disconnect Dropbox account"
        };
    }

    /// <summary>
    /// The English text asks a question, while the German and Hungarian texts state what will
    /// happen.
    /// </summary>
    private string DisconnectDropboxConfirmText()
    {
        return _language switch
        {
            AppLanguage.German => "Dieses Gerät wird vom aktuellen Dropbox-Konto getrennt.",
            AppLanguage.Hungarian => "Ez az eszköz leválasztásra kerül a jelenlegi Dropbox-fiókról.",
            _ => "Disconnect the current Dropbox account?"
        };
    }

    private string DropboxDisconnectedMessageText()
    {
        return _language switch
        {
            AppLanguage.German => "Dropbox getrennt.",
            AppLanguage.Hungarian => "Dropbox leválasztva.",
            _ => "Dropbox disconnected."
        };
    }

    /// <summary>
    /// DropboxButtonText reuses this text as its connected label. The three status texts after it
    /// cover not synced, reconnect required and syncing in progress.
    /// </summary>
    private string DropboxSyncedStatusText()
    {
        return _language switch
        {
            AppLanguage.German => "Dropbox synchronisiert",
            AppLanguage.Hungarian => "Dropbox szinkronizalva",
            _ => "Dropbox synced"
        };
    }

    private string DropboxNotSyncedStatusText()
    {
        return _language switch
        {
            AppLanguage.German => "Dropbox nicht synchronisiert",
            AppLanguage.Hungarian => "Dropbox nincs szinkronizálva",
            _ => "Dropbox not synced"
        };
    }

    /// <summary>
    /// The German reconnect-required status is the same string as the German reconnect button
    /// label.
    /// </summary>
    private string DropboxReconnectRequiredStatusText()
    {
        return _language switch
        {
            AppLanguage.German => "Dropbox erneut verbinden",
            AppLanguage.Hungarian => "Dropbox ujracsatlakoztatas szukseges",
            _ => "Dropbox reconnect required"
        };
    }

    private string DropboxSyncingStatusText()
    {
        return _language switch
        {
            AppLanguage.German => "Dropbox synchronisiert...",
            AppLanguage.Hungarian => "Dropbox szinkronizalas...",
            _ => "Dropbox syncing..."
        };
    }

    /// <summary>
    /// Same precedence as DropboxButtonText: reconnect, then connected, then sign in. The connected
    /// label comes from SafeText instead of a _language switch.
    /// </summary>
    private string GoogleDriveButtonText()
    {
        if (GoogleDriveNeedsReconnectForUi())
        {
            return _language switch
            {
                AppLanguage.German => "Google Drive erneut verbinden",
                AppLanguage.Hungarian => "Google Drive ujracsatlakoztatasa",
                _ => "Reconnect Google Drive"
            };
        }

        if (IsGoogleDriveConnectedForUi())
        {
            return SafeText("Google Drive backup connected", "Google-Drive-Backup verbunden", "Google Drive biztonsági mentés csatlakoztatva");
        }

        return _language switch
        {
            AppLanguage.German => "Mit Google anmelden",
            AppLanguage.Hungarian => "Bejelentkezés a Google-fiókba",
            _ => "Sign in with Google"
        };
    }

    private string DisconnectGoogleDriveButtonText()
    {
        return _language switch
        {
            AppLanguage.German => "Google-Drive-Backup trennen",
            AppLanguage.Hungarian => "Google Drive biztonsági mentés leválasztása",
            _ => "Disconnect Google Drive backup"
        };
    }

    /// <summary>
    /// The Google Drive status texts cover synced, not synced and reconnect required, matching
    /// those Dropbox states but with no syncing variant.
    /// </summary>
    private string GoogleDriveSyncedStatusText()
    {
        return _language switch
        {
            AppLanguage.German => "Google Drive synchronisiert",
            AppLanguage.Hungarian => "Google Drive szinkronizalva",
            _ => "Google Drive synced"
        };
    }

    private string GoogleDriveNotSyncedStatusText()
    {
        return _language switch
        {
            AppLanguage.German => "Google Drive nicht synchronisiert",
            AppLanguage.Hungarian => "Google Drive nincs szinkronizálva",
            _ => "Google Drive not synced"
        };
    }

    private string GoogleDriveReconnectRequiredStatusText()
    {
        return _language switch
        {
            AppLanguage.German => "Google Drive erneut verbinden",
            AppLanguage.Hungarian => "Google Drive ujracsatlakoztatas szukseges",
            _ => "Google Drive reconnect required"
        };
    }
}
