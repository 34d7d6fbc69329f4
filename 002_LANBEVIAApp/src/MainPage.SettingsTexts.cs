/*
 * Supplies the localized captions, prompts and status messages that the main page shows for
 * settings, cloud sync, Dropbox sign-in, LAN pairing, tablet approval, support export and the
 * signature pad. Each method reads the shared _language field and returns a German or Hungarian
 * string, and falls through to English for any other value, so adding a language means adding an
 * arm to every switch. Some members also read _appSettings.CloudProvider or _cloudSync to choose
 * Dropbox-specific wording, and CreateSettingsPageText gathers the settings page labels into one
 * SettingsPageText object. None of the methods writes any field, so they can be called in any
 * order, and each call reflects the current values of the fields it reads.
 */
using System.Text.Json;
using LANBEVIA.Core.Models;
using LANBEVIA.App.Services;
using ZXing.Net.Maui;
using ZXing.Net.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Graphics;
using SkiaSharp;
using System.Linq;

namespace LANBEVIA.App;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// The discard arm covers English and any AppLanguage value that has no arm of its own, so an
    /// unlisted language shows English text instead of failing.
    /// </summary>
    private string GoogleDriveSyncingStatusText() => _language switch
    {
        AppLanguage.German => "Google Drive synchronisiert...",
        AppLanguage.Hungarian => "Google Drive szinkronizalas...",
        _ => "Google Drive syncing..."
    };

    /// <summary>
    /// Section title only; unlike the provider-dependent prompts below, it does not depend on the
    /// provider or on the sync state.
    /// </summary>
    private string CloudSyncTitleText() => _language switch
    {
        AppLanguage.German => "Cloud-Sync",
        AppLanguage.Hungarian => "Felhőszinkron",
        _ => "Cloud sync"
    };

    /// <summary>
    /// Heading for the provider choice; the choices themselves are not built here, only their
    /// title.
    /// </summary>
    private string CloudProviderTitleText() => _language switch
    {
        AppLanguage.German => "Cloud-Anbieter auswählen",
        AppLanguage.Hungarian => "Felho szolgaltato kivalasztasa",
        _ => "Choose cloud provider"
    };

    /// <summary>
    /// Only the German arm passes provider through CloudProviderCaption, while the Hungarian and
    /// English arms insert the provider string exactly as given, so the same argument can be shown
    /// in two different forms depending on language.
    /// </summary>
    private string CurrentCloudProviderText(string provider) => _language switch
    {
        AppLanguage.German => $"Aktuell verwenden: {CloudProviderCaption(provider)}",
        AppLanguage.Hungarian => $"Jelenlegi hasznalata: {provider}",
        _ => $"Use current: {provider}"
    };

    /// <summary>
    /// Message for the LAN-only choice; it tells the user cloud sync is off but does not itself
    /// change any setting.
    /// </summary>
    private string LanOnlySelectedMessageText() => _language switch
    {
        AppLanguage.German => "Nur LAN ausgewählt. Cloud-Synchronisierung ist deaktiviert.",
        AppLanguage.Hungarian => "Csak LAN kivalasztva. A felhoszinkron ki van kapcsolva.",
        _ => "LAN only selected. Cloud sync is disabled."
    };

    /// <summary>
    /// Chooses the prompt from the configured provider name: any CloudProvider containing "Dropbox"
    /// in any letter case gets the Dropbox folder prompt, and every other value gets the
    /// Cloud/WebDAV URL prompt.
    /// </summary>
    private string CloudSyncEndpointPromptText()
    {
        // The ordinal, case-insensitive substring test matches "Dropbox", "dropbox" or any longer
        // name containing it. Because Contains is an instance call, CloudProvider must not be null
        // here. The same test appears in the token prompt and in both placeholders, so all four
        // always agree on which wording is active.
        if (_appSettings.CloudProvider.Contains("Dropbox", StringComparison.OrdinalIgnoreCase))
        {
            // The Dropbox wording gives a dropbox:/ path as the example form rather than a URL.
            return _language switch
            {
                AppLanguage.German => "Dropbox-Ordner eingeben. Beispiel: dropbox:/GarriLin.",
                AppLanguage.Hungarian => "Add meg a Dropbox mappát. Példa: dropbox:/GarriLin.",
                _ => "Enter the Dropbox folder. Example: dropbox:/GarriLin."
            };
        }

        // Reached for every non-Dropbox provider, including an empty provider string, which never
        // contains "Dropbox".
        return _language switch
        {
            AppLanguage.German => "Cloud/WebDAV-Ordner-URL eingeben.",
            AppLanguage.Hungarian => "Add meg a Cloud/WebDAV mappa URL-címét.",
            _ => "Enter the Cloud/WebDAV folder URL."
        };
    }

    /// <summary>
    /// Uses the same provider test as the endpoint prompt, so the endpoint and token prompts switch
    /// to Dropbox wording together.
    /// </summary>
    private string CloudSyncTokenPromptText()
    {
        if (_appSettings.CloudProvider.Contains("Dropbox", StringComparison.OrdinalIgnoreCase))
        {
            return _language switch
            {
                AppLanguage.German => "Dropbox-Zugriffstoken eingeben.",
                AppLanguage.Hungarian => "Add meg a Dropbox hozzáférési tokent.",
                _ => "Enter the Dropbox access token."
            };
        }

        // The generic prompt tells the user that a WebDAV credential may be a Basic or Bearer
        // header value; this method only supplies the hint and does not check the token's format.
        return _language switch
        {
            AppLanguage.German => "Zugriffstoken eingeben. Für WebDAV kann ein Basic- oder Bearer-Header genutzt werden.",
            AppLanguage.Hungarian => "Add meg a hozzáférési tokent. WebDAV-hoz Basic vagy Bearer fejléc használható.",
            _ => "Enter the access token. WebDAV can use a Basic or Bearer authorization header."
        };
    }

    /// <summary>
    /// Placeholder for the endpoint entry field. Unlike the prompts, it ignores _language, so the
    /// example path or URL reads the same in every language.
    /// </summary>
    private string CloudSyncEndpointPlaceholderText() =>
        _appSettings.CloudProvider.Contains("Dropbox", StringComparison.OrdinalIgnoreCase)
            ? "dropbox:/GarriLin"
            : "https://cloud.example.com/garrilin";

    /// <summary>
    /// An existing endpoint is always kept. Only a Dropbox provider with an empty or
    /// whitespace-only endpoint is seeded with "dropbox:/GarriLin", and for any other provider a blank
    /// endpoint comes back unchanged.
    /// </summary>
    private string CloudSyncInitialEndpoint() =>
        _appSettings.CloudProvider.Contains("Dropbox", StringComparison.OrdinalIgnoreCase) &&
        string.IsNullOrWhiteSpace(_cloudSync.Endpoint)
            ? "dropbox:/GarriLin"
            : _cloudSync.Endpoint;

    /// <summary>
    /// Also independent of language; the non-Dropbox hint names the same two token forms that the
    /// WebDAV prompt mentions.
    /// </summary>
    private string CloudSyncTokenPlaceholderText() =>
        _appSettings.CloudProvider.Contains("Dropbox", StringComparison.OrdinalIgnoreCase)
            ? "Dropbox access token"
            : "Bearer token or Basic base64";

    /// <summary>
    /// Per its own text, a blank app key is meant only when an access token already exists. That is
    /// the case DropboxManualTokenMessageText announces.
    /// </summary>
    private string DropboxAppKeyPromptText() => _language switch
    {
        AppLanguage.German => "Dropbox App Key eingeben. Leer lassen nur, wenn bereits ein Dropbox Access Token vorhanden ist.",
        AppLanguage.Hungarian => "Add meg a Dropbox App Key értéket. Csak akkor hagyd üresen, ha már van Dropbox access token.",
        _ => "Enter the Dropbox app key. Leave it empty only if you already have a Dropbox access token."
    };

    /// <summary>
    /// Gives two example paths, a top-level one and a nested one, to show that a subfolder may
    /// follow dropbox:/. The middle folder name in the second example is translated per language.
    /// </summary>
    private string DropboxFolderPromptText() => _language switch
    {
        AppLanguage.German => "Dropbox-Ordner eingeben. Beispiele: dropbox:/GarriLin oder dropbox:/Firma/GarriLin.",
        AppLanguage.Hungarian => "Add meg a Dropbox mappát. Példák: dropbox:/GarriLin vagy dropbox:/Ceg/GarriLin.",
        _ => "Enter the Dropbox folder. Examples: dropbox:/GarriLin or dropbox:/Company/GarriLin."
    };

    /// <summary>
    /// Shown when no app key is stored. It tells the user that the next step asks for the access
    /// token directly, in place of the browser sign-in.
    /// </summary>
    private string DropboxManualTokenMessageText() => _language switch
    {
        AppLanguage.German => "Kein Dropbox App Key gespeichert. Im naechsten Schritt den Access Token einfuegen.",
        AppLanguage.Hungarian => "Nincs Dropbox App Key mentve. A következo lépésben illeszd be az access tokent.",
        _ => "No Dropbox app key is saved. Paste the access token in the next step."
    };

    /// <summary>
    /// First step of the browser sign-in. The user is told to copy the code that Dropbox shows,
    /// which DropboxAuthorizationCodePromptText then asks for.
    /// </summary>
    private string DropboxLoginMessageText() => _language switch
    {
        AppLanguage.German => "Dropbox-Anmeldung im Browser öffnen. Danach den angezeigten Code kopieren.",
        AppLanguage.Hungarian => "Megnyitjuk a Dropbox bejelentkezést a böngészoben. Ezután másold be a megjeleno kódot.",
        _ => "Open Dropbox sign-in in the browser, then copy the code shown by Dropbox."
    };

    /// <summary>
    /// Second step of the browser flow: the code copied after sign-in is pasted here.
    /// </summary>
    private string DropboxAuthorizationCodePromptText() => _language switch
    {
        AppLanguage.German => "Den von Dropbox angezeigten Autorisierungscode hier einfuegen.",
        AppLanguage.Hungarian => "Illeszd be ide a Dropbox által megjelenített engedélyezési kódot.",
        _ => "Paste the authorization code shown by Dropbox."
    };

    /// <summary>
    /// Direct token prompt with no provider branch, unlike CloudSyncTokenPromptText, which switches
    /// between Dropbox and generic wording.
    /// </summary>
    private string DropboxTokenPromptText() => _language switch
    {
        AppLanguage.German => "Dropbox Access Token einfuegen.",
        AppLanguage.Hungarian => "Illeszd be a Dropbox access tokent.",
        _ => "Paste the Dropbox access token."
    };

    /// <summary>
    /// pulled is inserted as given. Only the German arm picks singular or plural: 1 gives "1
    /// Dokument geladen" and 3 gives "3 Dokumente geladen". The Hungarian and English nouns stay
    /// the same for any count, and zero or a negative number is printed unchanged.
    /// </summary>
    private string CloudSyncReadyMessageText(int pulled) => _language switch
    {
        AppLanguage.German => $"Cloud-Synchronisierung gespeichert. {pulled} {(pulled == 1 ? "Dokument" : "Dokumente")} geladen.",
        AppLanguage.Hungarian => $"Felhoszinkron elmentve. {pulled} dokumentum betöltve.",
        _ => $"Cloud sync saved. {pulled} documents loaded."
    };

    /// <summary>
    /// Same count handling as the ready message: German checks count == 1 for the singular noun,
    /// and the other two arms do not vary with the count.
    /// </summary>
    private string CloudSyncPulledMessageText(int count) => _language switch
    {
        AppLanguage.German => $"{count} {(count == 1 ? "Dokument" : "Dokumente")} aus der Cloud geladen.",
        AppLanguage.Hungarian => $"{count} dokumentum betöltve a felhobol.",
        _ => $"{count} documents loaded from the cloud."
    };

    /// <summary>
    /// error is embedded verbatim after the localized prefix, so the text after the colon is in
    /// whatever language the error itself uses. A null error renders as empty, because string
    /// interpolation writes null as an empty string.
    /// </summary>
    private string CloudSyncWaitingMessageText(string error) => _language switch
    {
        AppLanguage.German => $"Cloud-Sync wartet: {error}",
        AppLanguage.Hungarian => $"A felhoszinkron vár: {error}",
        _ => $"Cloud sync waiting: {error}"
    };

    /// <summary>
    /// German and English share the same word here, so only the Hungarian arm changes this label.
    /// </summary>
    private string SupportButtonText() => _language switch
    {
        AppLanguage.German => "Support",
        AppLanguage.Hungarian => "Támogatás",
        _ => "Support"
    };

    /// <summary>
    /// Dialog title that goes with the confirmation produced by SupportPackageCreatedText.
    /// </summary>
    private string SupportPackageTitleText() => _language switch
    {
        AppLanguage.German => "Support-Paket",
        AppLanguage.Hungarian => "Támogatási csomag",
        _ => "Support package"
    };

    /// <summary>
    /// path is appended as passed, after the sentence that says the package holds no documents. The
    /// method does not check or shorten the path, so a long path is shown in full.
    /// </summary>
    private string SupportPackageCreatedText(string path) => _language switch
    {
        AppLanguage.German => $"Support-Paket erstellt. Es enthaelt keine Dokumente: {path}",
        AppLanguage.Hungarian => $"Támogatási csomag létrehozva. Nem tartalmaz dokumentumokat: {path}",
        _ => $"Support package created. It contains no documents: {path}"
    };

    /// <summary>
    /// Short button label. The longer heading and the subtitle come from SettingsTitleText and
    /// SettingsSubtitleText.
    /// </summary>
    private string SettingsButtonText() => _language switch
    {
        AppLanguage.German => "Einstellungen",
        AppLanguage.Hungarian => "Beállítások",
        _ => "Settings"
    };

    /// <summary>
    /// The same words are also passed as the light-mode entry in CreateSettingsPageText for each
    /// language, so editing one without the other leaves two different labels for the same mode.
    /// </summary>
    private string LightModeButtonText() => _language switch
    {
        AppLanguage.German => "Heller Modus",
        AppLanguage.Hungarian => "Világos mód",
        _ => "Light mode"
    };

    /// <summary>
    /// Matches the dark-mode entry in CreateSettingsPageText in each language, so both places need
    /// the same edit to stay consistent.
    /// </summary>
    private string DarkModeButtonText() => _language switch
    {
        AppLanguage.German => "Dunkler Modus",
        AppLanguage.Hungarian => "Sötét mód",
        _ => "Dark mode"
    };

    /// <summary>
    /// The app name is a fixed literal inside each arm, so renaming it means editing all three
    /// strings, and the tablet approval prompt as well.
    /// </summary>
    private string SettingsTitleText() => _language switch
    {
        AppLanguage.German => "DocGarriLin Einstellungen",
        AppLanguage.Hungarian => "DocGarriLin beallitasok",
        _ => "DocGarriLin settings"
    };

    /// <summary>
    /// One-line summary of the settings page sections: storage, pairing, cloud, logo and tablet
    /// approvals.
    /// </summary>
    private string SettingsSubtitleText() => _language switch
    {
        AppLanguage.German => "Speicherort, Kopplung, Cloud, Logo und Tablet-Freigaben.",
        AppLanguage.Hungarian => "Tárhely, párosítás, felho, logó és tabletengedélyek.",
        _ => "Storage, pairing, cloud, logo, and tablet approvals."
    };

    /// <summary>
    /// Title for the QR code that pairs with the Windows PC.
    /// </summary>
    private string PairingQrTitleText() => _language switch
    {
        AppLanguage.German => "Windows-Kopplungs-QR-Code",
        AppLanguage.Hungarian => "Windows parositasi QR",
        _ => "Windows pairing QR"
    };

    /// <summary>
    /// The same wording as the scan entry passed to CreateSettingsPageText in each language.
    /// </summary>
    private string ScanQrButtonText() => _language switch
    {
        AppLanguage.German => "QR scannen",
        AppLanguage.Hungarian => "QR beolvasás",
        _ => "Scan QR"
    };

    /// <summary>
    /// Label for the option of typing the LAN address instead of scanning the QR code.
    /// </summary>
    private string ManualLanButtonText() => _language switch
    {
        AppLanguage.German => "Manuelle LAN-Eingabe",
        AppLanguage.Hungarian => "Kézi LAN-beírás",
        _ => "Manual LAN entry"
    };

    /// <summary>
    /// Title for the dialog where pairing text copied from the Windows PC is pasted.
    /// </summary>
    private string ImportPairingPayloadTitleText() => _language switch
    {
        AppLanguage.German => "Kopplung importieren",
        AppLanguage.Hungarian => "Párosítás importálása",
        _ => "Import pairing"
    };

    /// <summary>
    /// Prompt text for that dialog. It does not say which format the text must have;
    /// InvalidPairingInputText lists the accepted forms.
    /// </summary>
    private string ImportPairingPayloadPromptText() => _language switch
    {
        AppLanguage.German => "Kopplungstext vom Windows-PC einfügen.",
        AppLanguage.Hungarian => "Illeszd be a Windows PC párosítási szövegét.",
        _ => "Paste the pairing text from the Windows PC."
    };

    /// <summary>
    /// Button label for copying the pairing text; PairingTextCopiedMessageText confirms the copy.
    /// </summary>
    private string CopyPairingTextButtonText() => _language switch
    {
        AppLanguage.German => "Kopplungstext kopieren",
        AppLanguage.Hungarian => "Párosítási szöveg másolása",
        _ => "Copy pairing text"
    };

    /// <summary>
    /// Confirmation text only; this method does not touch the clipboard.
    /// </summary>
    private string PairingTextCopiedMessageText() => _language switch
    {
        AppLanguage.German => "Kopplungstext kopiert.",
        AppLanguage.Hungarian => "Párosítási szöveg másolva.",
        _ => "Pairing text copied."
    };

    /// <summary>
    /// Lists the three accepted input forms: one Windows address, several addresses, or the pairing
    /// text. This method only supplies the message and does not parse the input.
    /// </summary>
    private string InvalidPairingInputText() => _language switch
    {
        AppLanguage.German => "Eine Windows-Adresse, mehrere Adressen oder den Kopplungstext eingeben.",
        AppLanguage.Hungarian => "Adj meg egy Windows címet, több címet vagy párosítási szöveget.",
        _ => "Enter a Windows address, multiple addresses, or the pairing text."
    };

    /// <summary>
    /// Branches on both _language and _cloudSync.IsDropbox. The label names Dropbox when that flag
    /// is set and a generic cloud code otherwise, and it reflects the flag at the moment of each
    /// call.
    /// </summary>
    private string CloudPairingCodeButtonText() => _language switch
    {
        AppLanguage.German => _cloudSync.IsDropbox ? "Dropbox-Code erstellen" : "Cloud-Code erstellen",
        AppLanguage.Hungarian => _cloudSync.IsDropbox ? "Dropbox-kód létrehozása" : "Felhőkód létrehozása",
        _ => _cloudSync.IsDropbox ? "Create Dropbox code" : "Create cloud code"
    };

    /// <summary>
    /// Tells the user to connect Dropbox or cloud sync first. The method does not check whether a
    /// connection exists.
    /// </summary>
    private string CloudPairingNeedsCloudText() => _language switch
    {
        AppLanguage.German => "Zuerst Dropbox oder Cloud-Synchronisierung verbinden.",
        AppLanguage.Hungarian => "Először csatlakoztasd a Dropboxot vagy a felhőszinkront.",
        _ => "Connect Dropbox or cloud sync first."
    };

    /// <summary>
    /// code is placed on its own first line. The 20-minute lifetime on the second line is a fixed
    /// literal that is not computed from any value here, so changing the stated lifetime means
    /// editing all three arms.
    /// </summary>
    private string CloudPairingCodeCreatedText(string code) => _language switch
    {
        AppLanguage.German => $"Cloud-Code: {code}\nGültig für 20 Minuten.",
        AppLanguage.Hungarian => $"Felhőkód: {code}\n20 percig érvényes.",
        _ => $"Cloud code: {code}\nValid for 20 minutes."
    };

    /// <summary>
    /// Short confirmation after a tablet is approved.
    /// </summary>
    private string DeviceApprovedMessageText() => _language switch
    {
        AppLanguage.German => "Tablet freigegeben.",
        AppLanguage.Hungarian => "Tablet engedélyezve.",
        _ => "Tablet approved."
    };

    /// <summary>
    /// Dialog title paired with TabletApprovalMessageText and the Approve and Later button labels.
    /// </summary>
    private string TabletApprovalTitleText() => _language switch
    {
        AppLanguage.German => "Tablet-Freigabe",
        AppLanguage.Hungarian => "Tablet engedélyezése",
        _ => "Tablet approval"
    };

    /// <summary>
    /// Builds the approval question for a connecting tablet and names the tablet by deviceName, or
    /// by deviceId when there is no usable name.
    /// </summary>
    private string TabletApprovalMessageText(string deviceName, string deviceId)
    {
        // A null, empty or whitespace-only deviceName falls back to deviceId: deviceName "  " with
        // deviceId "tab-7" shows "tab-7". deviceId is not checked itself, so if it is blank or
        // null too, the line between the blank lines stays empty.
        var display = string.IsNullOrWhiteSpace(deviceName) ? deviceId : deviceName;
        // display sits between two blank lines in every language, so the device name stands apart
        // from the question.
        return _language switch
        {
            AppLanguage.German => $"Ein Tablet möchte sich mit DocGarriLin verbinden:\n\n{display}\n\nDieses Tablet freigeben?",
            AppLanguage.Hungarian => $"Egy tablet csatlakozni szeretne a DocGarriLin alkalmazáshoz:\n\n{display}\n\nEngedélyezed ezt a tabletet?",
            _ => $"A tablet wants to connect to DocGarriLin:\n\n{display}\n\nApprove this tablet?"
        };
    }

    /// <summary>
    /// Label for the positive button of the approval dialog.
    /// </summary>
    private string TabletApprovalApproveText() => _language switch
    {
        AppLanguage.German => "Freigeben",
        AppLanguage.Hungarian => "Engedélyezés",
        _ => "Approve"
    };

    /// <summary>
    /// Label for postponing the decision; TabletApprovalPendingText says where the approval can be
    /// given later.
    /// </summary>
    private string TabletApprovalLaterText() => _language switch
    {
        AppLanguage.German => "Später",
        AppLanguage.Hungarian => "Késobb",
        _ => "Later"
    };

    /// <summary>
    /// Status text saying that approval is still open in Settings.
    /// </summary>
    private string TabletApprovalPendingText() => _language switch
    {
        AppLanguage.German => "Tablet wartet auf Freigabe in den Einstellungen.",
        AppLanguage.Hungarian => "A tablet engedélyezésre vár a Beállításokban.",
        _ => "Tablet is waiting for approval in Settings."
    };

    /// <summary>
    /// Confirmation after a tablet is removed from the list.
    /// </summary>
    private string DeviceRemovedMessageText() => _language switch
    {
        AppLanguage.German => "Tablet entfernt.",
        AppLanguage.Hungarian => "Tablet eltávolítva.",
        _ => "Tablet removed."
    };

    /// <summary>
    /// Title for the PIN dialog. No PIN is checked or stored here.
    /// </summary>
    private string AdminPinTitleText() => _language switch
    {
        AppLanguage.German => "Admin-PIN",
        AppLanguage.Hungarian => "Admin PIN",
        _ => "Admin PIN"
    };

    /// <summary>
    /// Prompt shown in the PIN dialog; the entered value is not handled by this method.
    /// </summary>
    private string AdminPinPromptText() => _language switch
    {
        AppLanguage.German => "Admin-PIN eingeben.",
        AppLanguage.Hungarian => "Add meg az admin PIN-t.",
        _ => "Enter the admin PIN."
    };

    /// <summary>
    /// German and English match the PDF alignment entry in CreateSettingsPageText.
    /// </summary>
    private string PdfCalibrationTitleText() => _language switch
    {
        AppLanguage.German => "PDF-Ausrichtung",
        AppLanguage.Hungarian => "PDF igazítás",
        _ => "PDF alignment"
    };

    /// <summary>
    /// Subtitle that describes the calibration as a small offset for field positions on the signed
    /// PDF.
    /// </summary>
    private string PdfCalibrationSubtitleText() => _language switch
    {
        AppLanguage.German => "Kleine Korrektur für Feldpositionen auf dem signierten PDF.",
        AppLanguage.Hungarian => "Kis korrekció az aláírt PDF mezőpozícióihoz.",
        _ => "Small correction for field positions on the signed PDF."
    };

    /// <summary>
    /// Title only; the checklist items are not defined here.
    /// </summary>
    private string DailyChecklistTitleText() => _language switch
    {
        AppLanguage.German => "Tagescheckliste",
        AppLanguage.Hungarian => "Napi ellenőrzőlista",
        _ => "Daily checklist"
    };

    /// <summary>
    /// Title only, matching the wording of the sync repair entry on the settings page in Hungarian
    /// and English.
    /// </summary>
    private string SyncRepairTitleText() => _language switch
    {
        AppLanguage.German => "Sync-Reparatur",
        AppLanguage.Hungarian => "Szinkron javítás",
        _ => "Sync repair"
    };

    /// <summary>
    /// Title for the reset dialog. Its German wording differs from the German cleanup label passed
    /// to CreateSettingsPageText.
    /// </summary>
    private string CleanResetTitleText() => _language switch
    {
        AppLanguage.German => "Kunden-Reset",
        AppLanguage.Hungarian => "Ügyfél reset",
        _ => "Clean reset"
    };

    /// <summary>
    /// Title for the confirmation shown before a signature is saved.
    /// </summary>
    private string ConfirmBeforeSaveTitleText() => _language switch
    {
        AppLanguage.German => "Signatur prüfen",
        AppLanguage.Hungarian => "Aláírás ellenorzése",
        _ => "Review signature"
    };

    /// <summary>
    /// signer, dateText and displayText are inserted as given, each on its own line, then a blank
    /// line and the save question. dateText arrives as text, so any date formatting has to happen
    /// before this call.
    /// </summary>
    private string ConfirmBeforeSaveMessageText(string signer, string dateText, string displayText) => _language switch
    {
        AppLanguage.German => $"Name: {signer}\nDatum: {dateText}\nText: {displayText}\n\nJetzt speichern?",
        AppLanguage.Hungarian => $"Név: {signer}\nDátum: {dateText}\nSzöveg: {displayText}\n\nMentés most?",
        _ => $"Name: {signer}\nDate: {dateText}\nText: {displayText}\n\nSave now?"
    };

    /// <summary>
    /// Builds every settings page label in one call with a positional SettingsPageText constructor,
    /// so a label's meaning comes only from its position. Inserting, removing or reordering one
    /// entry in one arm shifts every later label for that language while the other languages keep
    /// their order, so all three argument lists must be edited at the same position. The lists
    /// share several literals with other methods in this class, such as the light and dark mode,
    /// scan QR and PDF alignment texts.
    /// </summary>
    private SettingsPageText CreateSettingsPageText() =>
        _language switch
        {
            AppLanguage.German => new SettingsPageText(
                "Dropbox",
                "Google-Drive-Backup",
                "Tablets",
                "Einstellungen",
                "Desktop-Dashboard",
                "Bereit.",
                "QR mit dem Tablet scannen. Danach das Tablet unten freigeben.",
                "Adresse",
                "Kopplungscode",
                "Speicher und Synchronisierung",
                "Ausgabeordner",
                "LAN-Kopplung",
                "QR scannen",
                "Kopplungstext importieren",
                "Google-Drive-Backup",
                "Logo",
                "Support-Paket exportieren",
                "Betrieb",
                "Synchronisierungsübersicht",
                "Systemprüfung",
                "Workflow-Test",
                "PDF-Ausrichtung",
                "Tagescheckliste",
                "Synchronisierung reparieren",
                "Erweiterte Werkzeuge",
                "Abteilungs-Warteschlange",
                "Signaturhistorie",
                "Einrichtungsassistent",
                "Vorlagen",
                "Dokumentstatus",
                "Test-Workflow",
                "Tablet-Kioskmodus",
                "Heller Modus",
                "Dunkler Modus",
                "Unterschriften und Tablet",
                "Tablet-Freigabe",
                "Bedienernamen",
                "Fällig ab",
                "Feldraster",
                "Seiten und Unterschriften einrichten",
                "Ansicht",
                "Öffnen",
                "Ein",
                "Aus",
                "Administration",
                "Cloud-Vorlage",
                "Cloud bereinigen",
                "Admin/Signaturmodus",
                "Sicherung erstellen",
                "Sicherung wiederherstellen",
                "Audit-Anhang",
                "Konfiguration exportieren",
                "Konfiguration importieren",
                "Admin-PIN",
                "Updates prüfen",
                "Update-Historie",
                "Bereinigung",
                "Freigegebene Tablets",
                "Noch kein Tablet hat LAN-Zugriff angefragt.",
                "Freigegeben",
                "Wartet auf Freigabe",
                "Freigeben",
                "Entfernen",
                "Schließen",
                "Kopplungscode kopieren"),
            AppLanguage.Hungarian => new SettingsPageText(
                "Dropbox",
                "Google Drive biztonsági mentés",
                "Tabletek",
                "Beállítások",
                "Asztali irányítópult",
                "Kész.",
                "Olvasd be a QR-kódot a tablettel, majd engedélyezd lent a tabletet.",
                "Cím",
                "Párosítási kód",
                "Tárhely és szinkron",
                "Kimeneti mappa",
                "LAN-párosítás",
                "QR beolvasás",
                "Párosítási szöveg importálása",
                "Google Drive biztonsági mentés",
                "Logo",
                "Támogatási csomag exportálása",
                "Muveletek",
                "Szinkron irányítópult",
                "Rendszerellenorzés",
                "Munkafolyamat-teszt",
                "PDF igazítás",
                "Napi ellenőrzőlista",
                "Szinkron javítás",
                "Haladó eszközök",
                "Reszleg varolista",
                "Aláírási elozmények",
                "Beállítási varázsló",
                "Sablonok",
                "Dokumentumstatusz",
                "Teszt munkafolyamat",
                "Tablet kiosk mod",
                "Világos mód",
                "Sötét mód",
                "Aláírás és tablet",
                "Tablet jóváhagyás",
                "Kezelő nevek",
                "Határidő óra",
                "Mezőrács",
                "Oldal és aláírás beállítás",
                "Megjelenés",
                "Megnyitás",
                "Be",
                "Ki",
                "Adminisztráció",
                "Felhosablon",
                "Felho takaritas",
                "Admin/alairo mod",
                "Backup készítése",
                "Backup visszaállítása",
                "Audit melléklet",
                "Konfiguráció export",
                "Konfiguráció import",
                "Admin PIN",
                "Frissítés ellenorzése",
                "Frissítési elozmények",
                "Tiszta reset",
                "Engedélyezett tabletek",
                "Még nem kért tablet LAN-hozzáférést.",
                "Engedélyezve",
                "Engedélyre vár",
                "Engedélyez",
                "Eltávolít",
                "Bezár",
                "Párosítási kód másolása"),
            _ => new SettingsPageText(
                "Dropbox",
                "Google Drive backup",
                "Tablets",
                "Settings",
                "Desktop dashboard",
                "Ready.",
                "Scan QR with the tablet, then approve it below.",
                "Endpoint",
                "Pairing code",
                "Storage and sync",
                "Output folder",
                "LAN pairing",
                "Scan QR",
                "Import pairing text",
                "Google Drive backup",
                "Logo",
                "Export support package",
                "Operations",
                "Sync dashboard",
                "Health check",
                "Workflow test",
                "PDF alignment",
                "Daily checklist",
                "Sync repair",
                "Advanced tools",
                "Department queue",
                "Signing history",
                "Setup wizard",
                "Templates",
                "Document status",
                "Test workflow",
                "Tablet kiosk mode",
                "Light mode",
                "Dark mode",
                "Signing and tablet",
                "Tablet release",
                "Operator names",
                "Overdue hour",
                "Field grid",
                "Page and signature setup",
                "Appearance",
                "Open",
                "On",
                "Off",
                "Administration",
                "Cloud preset",
                "Cloud cleanup",
                "Admin/signer mode",
                "Create backup",
                "Restore backup",
                "Signed audit page",
                "Export configuration",
                "Import configuration",
                "Admin PIN",
                "Check updates",
                "Update history",
                "Clean reset",
                "Approved tablets",
                "No tablets have requested LAN access yet.",
                "Approved",
                "Pending approval",
                "Allow",
                "Remove",
                "Close",
                "Copy pairing code")
        };

    /// <summary>
    /// Heading of the signature pad dialog that the following pad texts belong to.
    /// </summary>
    private string SignaturePadTitleText() => _language switch
    {
        AppLanguage.German => "Unterschrift zeichnen",
        AppLanguage.Hungarian => "Aláírás rajzolása",
        _ => "Draw signature"
    };

    /// <summary>
    /// Hint that points to the Clear button, whose label comes from SignaturePadClearText.
    /// </summary>
    private string SignaturePadHintText() => _language switch
    {
        AppLanguage.German => "Im Feld unterschreiben. Mit Löschen kann neu begonnen werden.",
        AppLanguage.Hungarian => "Írj alá a mezoben. A Törlés gombbal újrakezdheted.",
        _ => "Sign inside the box. Use Clear to start again."
    };

    /// <summary>
    /// Clear button label, referenced by name in the pad hint, so a change here should be matched
    /// there.
    /// </summary>
    private string SignaturePadClearText() => _language switch
    {
        AppLanguage.German => "Löschen",
        AppLanguage.Hungarian => "Törlés",
        _ => "Clear"
    };

    /// <summary>
    /// Label for confirming the drawn signature.
    /// </summary>
    private string SignaturePadUseText() => _language switch
    {
        AppLanguage.German => "Unterschrift verwenden",
        AppLanguage.Hungarian => "Aláírás használata",
        _ => "Use signature"
    };

    /// <summary>
    /// Message for confirming with an empty pad.
    /// </summary>
    private string SignaturePadRequiredText() => _language switch
    {
        AppLanguage.German => "Bitte zuerst eine Unterschrift zeichnen.",
        AppLanguage.Hungarian => "Eloször rajzolj aláírást.",
        _ => "Please draw a signature first."
    };

    /// <summary>
    /// Message for a signature that is rejected as too small or too short. The size and length
    /// limits are not defined in this method.
    /// </summary>
    private string SignaturePadQualityText() => _language switch
    {
        AppLanguage.German => "Die Unterschrift ist zu klein oder zu kurz. Bitte deutlicher unterschreiben.",
        AppLanguage.Hungarian => "Az aláírás túl kicsi vagy túl rövid. Kérlek, írj alá egyértelmubben.",
        _ => "The signature is too small or too short. Please sign more clearly."
    };

    /// <summary>
    /// Title for the signature test, which captures a signature without saving a document.
    /// </summary>
    private string SignaturePadTestTitleText() => _language switch
    {
        AppLanguage.German => "Unterschrift-Test",
        AppLanguage.Hungarian => "Aláírás teszt",
        _ => "Signature test"
    };

    /// <summary>
    /// Result text for a successful test. It states that no document was saved.
    /// </summary>
    private string SignaturePadTestOkText() => _language switch
    {
        AppLanguage.German => "Die Unterschrift wurde korrekt erfasst. Es wurde kein Dokument gespeichert.",
        AppLanguage.Hungarian => "Az aláírás rögzítése sikeres. Dokumentum nem lett mentve.",
        _ => "The signature was captured correctly. No document was saved."
    };

    /// <summary>
    /// Message when the signature test is cancelled.
    /// </summary>
    private string SignaturePadTestCancelledText() => _language switch
    {
        AppLanguage.German => "Unterschrift-Test abgebrochen.",
        AppLanguage.Hungarian => "Aláírás teszt megszakítva.",
        _ => "Signature test cancelled."
    };
}
