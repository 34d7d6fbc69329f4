/*
 * Builds the localized strings that MainPage shows for departments, tablet availability, imports,
 * the multi-document editor and quick field actions. Each text depends on the shared _language
 * field, and a few also read _appSettings and _presentationLocalDate. Most methods are direct
 * lookups. TabletDocumentAvailabilityReason works through a fixed order of checks to explain why a
 * document is or is not signable, and TabletDepartmentAvailabilitySummary counts those reasons
 * across a department. DepartmentName turns stored department names into localized display names
 * and is used by many of the messages. Strings are built at call time, so a string that was
 * already produced keeps its old language after _language changes.
 */
using LANBEVIA.Core.Models;
using LANBEVIA.App.Services;

namespace LANBEVIA.App;

public partial class MainPage : ContentPage
{
    private string InspectorFailedText()
    {
        // Every switch in this file gives the discard arm the English text, so any AppLanguage
        // value other than German or Hungarian gets English.
        return _language switch
        {
            AppLanguage.German => "fehlgeschlagen",
            AppLanguage.Hungarian => "sikertelen",
            _ => "failed"
        };
    }

    private string LastSyncLabelText()
    {
        return _language switch
        {
            AppLanguage.German => "Zuletzt synchronisiert",
            AppLanguage.Hungarian => "Utolsó szinkron",
            _ => "Last sync"
        };
    }

    /// <summary>
    /// The counts appear in a fixed order: ready, overdue, blocked, signed today, hidden, and then
    /// the total after a slash. This is not the parameter order. For example, ready 3, total 10,
    /// signed 2, hidden 1, blocked 0 and overdue 1 give "3 ready | 1 overdue | 0 blocked | 2 signed
    /// today | 1 hidden / 10". The counts are printed as passed and are not checked against the
    /// total.
    /// </summary>
    private string AndroidSectorButtonMetaText(int readyCount, int totalCount, int signedToday, int hiddenCount, int blockedCount, int overdueCount)
    {
        // A zero total returns the "no documents" text, even when the other counts are not zero.
        if (totalCount == 0)
        {
            return _language switch
            {
                AppLanguage.German => "Keine Dokumente zugewiesen",
                AppLanguage.Hungarian => "Nincs hozzárendelt dokumentum",
                _ => "No documents assigned"
            };
        }

        return _language switch
        {
            AppLanguage.German => $"{readyCount} bereit | {overdueCount} überfällig | {blockedCount} blockiert | {signedToday} heute unterschrieben | {hiddenCount} ausgeblendet / {totalCount}",
            AppLanguage.Hungarian => $"{readyCount} kész | {overdueCount} lejárt | {blockedCount} blokkolt | {signedToday} ma aláírva | {hiddenCount} rejtett / {totalCount}",
            _ => $"{readyCount} ready | {overdueCount} overdue | {blockedCount} blocked | {signedToday} signed today | {hiddenCount} hidden / {totalCount}"
        };
    }

    /// <summary>
    /// Builds a one-line explanation for a department: a fixed lead sentence with the localized
    /// department name, then at most three of the most frequent per-document reasons, each shown
    /// with its count.
    /// </summary>
    private string TabletDepartmentAvailabilitySummary(
        string sectorName,
        IReadOnlyList<LANBEVIADocument> sectorDocuments)
    {
        // An empty department returns the "nothing added" text, so the lead sentence never appears
        // without any reasons after it.
        if (sectorDocuments.Count == 0)
        {
            return NoSectorDocumentText(sectorName);
        }

        // Each document is mapped to its localized reason string and grouped by that exact string.
        // Groups are ordered by size, largest first, and the first three are kept.
        // OrderByDescending is stable, so groups of equal size stay in the order their reason
        // first appears in sectorDocuments. For example, hidden, ready, hidden, not released,
        // already signed gives "2 hidden | 1 ready | 1 not released". In English and German, the
        // release and status checks return the same words, so they merge into one group; the
        // Hungarian words differ and stay apart. The query is deferred, and only the chosen arm
        // enumerates it, so the reason is computed once per document.
        var reasons = sectorDocuments
            .Select(TabletDocumentAvailabilityReason)
            .GroupBy(reason => reason)
            .OrderByDescending(group => group.Count())
            .Take(3)
            .Select(group => $"{group.Count()} {group.Key}");

        return _language switch
        {
            AppLanguage.German => "Keine signierbaren Dokumente in " + DepartmentName(sectorName) + ". " + string.Join(" | ", reasons),
            AppLanguage.Hungarian => "Nincs aláírható dokumentum ebben a részlegben: " + DepartmentName(sectorName) + ". " + string.Join(" | ", reasons),
            _ => "No signable documents in " + DepartmentName(sectorName) + ". " + string.Join(" | ", reasons)
        };
    }

    /// <summary>
    /// Runs its checks in order, and the first match decides the reason. The order is: hidden,
    /// release pending, already signed, other non-ready status, no fields, then the recurrence date
    /// and weekday. Only a document that passes every check is "ready". Because of this order, a
    /// hidden document that is also signed reports "hidden".
    /// </summary>
    private string TabletDocumentAvailabilityReason(LANBEVIADocument document)
    {
        if (document.TabletDisabled)
        {
            return _language switch
            {
                AppLanguage.German => "ausgeblendet",
                AppLanguage.Hungarian => "rejtett",
                _ => "hidden"
            };
        }

        // The release approval counts only when the RequireTabletRelease setting is on. Otherwise
        // TabletReleaseApproved is ignored here.
        if (_appSettings.RequireTabletRelease && !document.TabletReleaseApproved)
        {
            return _language switch
            {
                AppLanguage.German => "nicht freigegeben",
                AppLanguage.Hungarian => "nincs engedélyezve",
                _ => "not released"
            };
        }

        // Signed and Synced are checked before the general status test. Without this check they
        // would be reported as "not released".
        if (document.Status is DocumentStatus.Signed or DocumentStatus.Synced)
        {
            return _language switch
            {
                AppLanguage.German => "bereits unterschrieben",
                AppLanguage.Hungarian => "már aláírva",
                _ => "already signed"
            };
        }

        // Any status other than ReadyToSign, Signed or Synced is reported as not released.
        if (document.Status != DocumentStatus.ReadyToSign)
        {
            return _language switch
            {
                AppLanguage.German => "nicht freigegeben",
                AppLanguage.Hungarian => "nincs kiadva",
                _ => "not released"
            };
        }

        if (document.Areas.Count == 0)
        {
            return _language switch
            {
                AppLanguage.German => "keine Felder",
                AppLanguage.Hungarian => "nincs mező",
                _ => "no fields"
            };
        }

        // The recurrence checks run only when recurrence is enabled and RecurrenceWorkDate parses
        // with the current culture's date formats. An empty or unparsable date skips both checks,
        // and the document is reported ready.
        if (document.RecurrenceEnabled && DateOnly.TryParse(document.RecurrenceWorkDate, out var workDate))
        {
            var today = _presentationLocalDate;
            // Only a work date after _presentationLocalDate counts as "available later". A work
            // date of today or earlier goes on to the weekday field check.
            if (workDate > today)
            {
                // Formats the date as a short date, passing the enum name of the language to
                // CustomerUiText.Format.
                var dateText = CustomerUiText.Format("{0:d}", _language.ToString(), workDate);
                return _language switch
                {
                    AppLanguage.German => $"verfügbar am {dateText}",
                    AppLanguage.Hungarian => $"elérhető: {dateText}",
                    _ => $"available {dateText}"
                };
            }

            // Casting DayOfWeek gives 0 for Sunday through 6 for Saturday. The document needs at
            // least one area whose Id is in that day's set. For example, for a Monday (index 1),
            // if the day's set holds only ids that none of document.Areas carry, the reason
            // becomes "no fields for" DayName(1).
            var dayAreaIds = RecurringAreaIdsForDay(document, (int)workDate.DayOfWeek);
            if (dayAreaIds.Count == 0 || !document.Areas.Any(area => dayAreaIds.Contains(area.Id)))
            {
                return _language switch
                {
                    AppLanguage.German => $"keine Felder für {DayName((int)workDate.DayOfWeek)}",
                    AppLanguage.Hungarian => $"nincs mező erre: {DayName((int)workDate.DayOfWeek)}",
                    _ => $"no fields for {DayName((int)workDate.DayOfWeek)}"
                };
            }
        }

        return _language switch
        {
            AppLanguage.German => "bereit",
            AppLanguage.Hungarian => "kész",
            _ => "ready"
        };
    }

    /// <summary>
    /// A document is overdue only when it is shown on the tablet, is ReadyToSign, counts as
    /// available today by IsDocumentAvailableOnTabletToday, and the clock hour (0 to 23) has
    /// reached DailyDeadlineHour. For example, with a deadline of 16, documents become overdue from
    /// 16:00. A deadline of 0 never holds the check back, and a deadline of 24 or more never lets
    /// it pass.
    /// </summary>
    private bool IsDocumentOverdueToday(LANBEVIADocument document)
    {
        if (document.TabletDisabled || document.Status != DocumentStatus.ReadyToSign || !IsDocumentAvailableOnTabletToday(document) || DateTime.Now.Hour < _appSettings.DailyDeadlineHour)
        {
            return false;
        }

        // A non-recurring document that passed the guards is overdue. A recurring one also needs a
        // work date that parses and is on or before _presentationLocalDate; an unparsable date
        // means not overdue.
        return !document.RecurrenceEnabled ||
               (DateOnly.TryParse(document.RecurrenceWorkDate, out var workDate) && workDate <= _presentationLocalDate);
    }

    /// <summary>
    /// When release is not required, the text reflects only TabletDisabled (hidden or visible).
    /// When release is required, it reflects only TabletReleaseApproved and ignores TabletDisabled.
    /// The SafeText arguments are given in English, German, Hungarian order.
    /// </summary>
    private string TabletReleaseStateText(LANBEVIADocument document)
    {
        if (!_appSettings.RequireTabletRelease)
        {
            return SafeText(document.TabletDisabled ? "hidden" : "visible", document.TabletDisabled ? "ausgeblendet" : "sichtbar", document.TabletDisabled ? "rejtett" : "látható");
        }

        return document.TabletReleaseApproved
            ? SafeText("released", "freigegeben", "jóváhagyva")
            : SafeText("waiting release", "Freigabe ausstehend", "jóváhagyásra vár");
    }

    /// <summary>
    /// Any overdue count above zero gives the overdue badge, whatever readyCount is.
    /// </summary>
    private string AndroidDepartmentBadgeText(int readyCount, int overdueCount)
    {
        if (overdueCount > 0)
        {
            return SafeText("OVERDUE", "ÜBERFÄLLIG", "LEJÁRT");
        }

        return AndroidSectorReadyBadgeText(readyCount);
    }

    /// <summary>
    /// A readyCount of zero, or a negative one, gives the "nothing open" badge.
    /// </summary>
    private string AndroidSectorReadyBadgeText(int readyCount)
    {
        return _language switch
        {
            AppLanguage.German => readyCount > 0 ? "SIGNIERBEREIT" : "AKTUELL NICHTS OFFEN",
            AppLanguage.Hungarian => readyCount > 0 ? "ALÁÍRÁSRA KÉSZ" : "JELENLEG NINCS NYITOTT",
            _ => readyCount > 0 ? "READY TO SIGN" : "NOTHING OPEN NOW"
        };
    }

    /// <summary>
    /// The sector text is inserted as passed, without going through DepartmentName.
    /// </summary>
    private string SectorVisibilityMessage(string sector, bool isVisible)
    {
        return _language switch
        {
            AppLanguage.German => isVisible ? $"{sector} wird angezeigt." : $"{sector} ist ausgeblendet.",
            AppLanguage.Hungarian => isVisible ? $"{sector} megjelenik." : $"{sector} el van rejtve.",
            _ => isVisible ? $"{sector} is shown." : $"{sector} is hidden."
        };
    }

    private string BackToSectorsText()
    {
        return _language switch
        {
            AppLanguage.German => "Zurück",
            AppLanguage.Hungarian => "Vissza",
            _ => "Back"
        };
    }

    /// <summary>
    /// The text comes from CustomerUiText, keyed by the English sentence and the enum name of the
    /// language.
    /// </summary>
    private string NoSectorDocumentText(string sector)
    {
        return CustomerUiText.Get("Nothing added to this department yet.", _language.ToString());
    }

    private string TabletVisibilityMessage(LANBEVIADocument document, bool enabled)
    {
        return _language switch
        {
            AppLanguage.German => enabled ? $"{document.OriginalFileName} ist auf dem Tablet sichtbar." : $"{document.OriginalFileName} ist auf dem Tablet ausgeblendet.",
            AppLanguage.Hungarian => enabled ? $"{document.OriginalFileName} látható a tableten." : $"{document.OriginalFileName} elrejtve a tableten.",
            _ => enabled ? $"{document.OriginalFileName} is visible on the tablet." : $"{document.OriginalFileName} is hidden from the tablet."
        };
    }

    private string AddToSectorText()
    {
        return _language switch
        {
            AppLanguage.German => "Zu Abteilung hinzufügen",
            AppLanguage.Hungarian => "Hozzaadas reszleghez",
            _ => "Add to department"
        };
    }

    /// <summary>
    /// Only the German text switches between singular and plural nouns, based on count == 1.
    /// </summary>
    private string DocumentAddedToSectorsMessage(string fileName, int count)
    {
        return _language switch
        {
            AppLanguage.German => $"{fileName} wurde {count} {(count == 1 ? "Abteilung" : "Abteilungen")} hinzugefügt.",
            AppLanguage.Hungarian => $"{fileName} hozzaadva {count} reszleghez.",
            _ => $"{fileName} added to {count} departments."
        };
    }

    private string DeleteDocumentFromSectorText()
    {
        return _language switch
        {
            AppLanguage.German => "Dokument löschen",
            AppLanguage.Hungarian => "Dokumentum törlése",
            _ => "Delete document"
        };
    }

    /// <summary>
    /// A blank line (\n\n) separates the question from the note about what is kept. The department
    /// name is localized through DepartmentName(document.Sector).
    /// </summary>
    private string DeleteDocumentFromSectorMessage(LANBEVIADocument document)
    {
        var sectorName = DepartmentName(document.Sector);
        return _language switch
        {
            AppLanguage.German => $"{document.OriginalFileName} aus {sectorName} löschen?\n\nDie Originaldatei und unterschriebene Ausgaben bleiben erhalten. Kopien in anderen Abteilungen bleiben erhalten.",
            AppLanguage.Hungarian => $"Törlöd a(z) {document.OriginalFileName} dokumentumot innen: {sectorName}?\n\nAz eredeti fájl, az aláírt dokumentumok és a más részlegekben lévő másolatok megmaradnak.",
            _ => $"Delete {document.OriginalFileName} from {sectorName}?\n\nThe original file, signed outputs, and copies in other departments will be kept."
        };
    }

    private string DocumentDeletedFromSectorMessage(LANBEVIADocument document)
    {
        var sectorName = DepartmentName(document.Sector);
        return _language switch
        {
            AppLanguage.German => $"{document.OriginalFileName} wurde aus Abteilung {sectorName} entfernt.",
            AppLanguage.Hungarian => $"{document.OriginalFileName} eltavolitva a(z) {sectorName} reszlegbol.",
            _ => $"{document.OriginalFileName} removed from department {sectorName}."
        };
    }

    /// <summary>
    /// Both names go through DepartmentName, so a stored default name such as "Department 2" is
    /// shown in the current language on both sides.
    /// </summary>
    private string SectorRenamedMessage(string oldName, string newName)
    {
        var oldDisplayName = DepartmentName(oldName);
        var newDisplayName = DepartmentName(newName);
        return _language switch
        {
            AppLanguage.German => $"Abteilung {oldDisplayName} wurde in {newDisplayName} umbenannt.",
            AppLanguage.Hungarian => $"{oldDisplayName} reszleg atnevezve erre: {newDisplayName}.",
            _ => $"Department {oldDisplayName} renamed to {newDisplayName}."
        };
    }

    private string ImportSectorScopeTitleText()
    {
        return _language switch
        {
            AppLanguage.German => "Abteilungs-Zuordnung",
            AppLanguage.Hungarian => "Reszleg-hozzarendeles",
            _ => "Department assignment"
        };
    }

    private string ImportOneSectorText()
    {
        return _language switch
        {
            AppLanguage.German => "Eine Abteilung",
            AppLanguage.Hungarian => "Egy reszleg",
            _ => "One department"
        };
    }

    private string ImportMultipleSectorsText()
    {
        return _language switch
        {
            AppLanguage.German => "Mehrere Abteilungen",
            AppLanguage.Hungarian => "Tobb reszleg",
            _ => "Multiple departments"
        };
    }

    private string ImportAllSectorsText()
    {
        return _language switch
        {
            AppLanguage.German => "Alle Abteilungen",
            AppLanguage.Hungarian => "Minden reszleg",
            _ => "All departments"
        };
    }

    private string ImportOneSectorPromptText()
    {
        return _language switch
        {
            AppLanguage.German => "Abteilungsnummer oder Name eingeben.",
            AppLanguage.Hungarian => "Add meg a reszleg szamat vagy nevet.",
            _ => "Enter one department number or name."
        };
    }

    private string ImportMultipleSectorsPromptText()
    {
        return _language switch
        {
            AppLanguage.German => "Abteilungsnummern oder Namen mit Komma trennen.",
            AppLanguage.Hungarian => "Reszleg szamok vagy nevek vesszovel elvalasztva.",
            _ => "Enter department numbers or names separated by commas."
        };
    }

    private string ImportMultipleSectorsPlaceholderText()
    {
        return _language switch
        {
            AppLanguage.German => "1, 2, Finanzen",
            AppLanguage.Hungarian => "1, 2, Penzugy",
            _ => "1, 2, Finance"
        };
    }

    /// <summary>
    /// All three numbers are shown as passed, and none is computed here. For example, 6, 3 and 2
    /// give "6 document assignments imported (3 files x 2 departments)."
    /// </summary>
    private string ImportBatchMessage(int importCount, int fileCount, int sectorCount)
    {
        return _language switch
        {
            AppLanguage.German => $"{importCount} Dokument-Zuordnungen importiert ({fileCount} Dateien x {sectorCount} Abteilungen).",
            AppLanguage.Hungarian => $"{importCount} dokumentum-hozzarendeles importalva ({fileCount} fajl x {sectorCount} reszleg).",
            _ => $"{importCount} document assignments imported ({fileCount} files x {sectorCount} departments)."
        };
    }

    private string MultiDocumentEditorShortText()
    {
        return _language switch
        {
            AppLanguage.German => "Paket",
            AppLanguage.Hungarian => "Csomag",
            _ => "Pack"
        };
    }

    private string MultiDocumentEditorTitleText()
    {
        return _language switch
        {
            AppLanguage.German => "Mehrfach-Dokumenteditor",
            AppLanguage.Hungarian => "Tobb dokumentum szerkeszto",
            _ => "Multi-document editor"
        };
    }

    /// <summary>
    /// A null or blank department shows the plural word for departments; any other value goes
    /// through DepartmentName.
    /// </summary>
    private string MultiDocumentEditorSubtitleText(string department, int count)
    {
        var departmentText = string.IsNullOrWhiteSpace(department) ? DepartmentWordPlural() : DepartmentName(department);
        return _language switch
        {
            AppLanguage.German => $"{departmentText}: {count} {(count == 1 ? "Dokument" : "Dokumente")}. Dokumente öffnen, Tablet-Sichtbarkeit ändern, Abteilungen zuweisen oder entfernen.",
            AppLanguage.Hungarian => $"{departmentText}: {count} dokumentum. Megnyitas, tablet lathatosag, reszleg-hozzarendeles vagy torles.",
            _ => $"{departmentText}: {count} document(s). Open files, change tablet visibility, assign departments, or remove documents."
        };
    }

    private string MultiDocumentOpenText()
    {
        return _language switch
        {
            AppLanguage.German => "Öffnen",
            AppLanguage.Hungarian => "Megnyit",
            _ => "Open"
        };
    }

    private string MultiDocumentTabletOnText()
    {
        return _language switch
        {
            AppLanguage.German => "Tablet an",
            AppLanguage.Hungarian => "Tablet be",
            _ => "Tablet on"
        };
    }

    private string MultiDocumentTabletOffText()
    {
        return _language switch
        {
            AppLanguage.German => "Tablet aus",
            AppLanguage.Hungarian => "Tablet ki",
            _ => "Tablet off"
        };
    }

    /// <summary>
    /// Reuses the Tablet on/off labels, so the visibility part of the detail line matches the
    /// editor buttons. The field count is document.Areas.Count, and the status comes from
    /// StatusLabel.
    /// </summary>
    private string MultiDocumentDetailText(LANBEVIADocument document)
    {
        var visibility = document.TabletDisabled ? MultiDocumentTabletOffText() : MultiDocumentTabletOnText();
        return _language switch
        {
            AppLanguage.German => $"{DepartmentWord()}: {DepartmentName(document.Sector)} | Status: {StatusLabel(document.Status)} | Felder: {document.Areas.Count} | {visibility}",
            AppLanguage.Hungarian => $"{DepartmentWord()}: {DepartmentName(document.Sector)} | Allapot: {StatusLabel(document.Status)} | Mezok: {document.Areas.Count} | {visibility}",
            _ => $"{DepartmentWord()}: {DepartmentName(document.Sector)} | Status: {StatusLabel(document.Status)} | Fields: {document.Areas.Count} | {visibility}"
        };
    }

    private string MultiDocumentDuplicateText()
    {
        return _language switch
        {
            AppLanguage.German => "Duplizieren",
            AppLanguage.Hungarian => "Masolat",
            _ => "Duplicate"
        };
    }

    private string MultiDocumentCopyFieldsText()
    {
        return _language switch
        {
            AppLanguage.German => "Felder kopieren",
            AppLanguage.Hungarian => "Mezok masolasa",
            _ => "Copy fields"
        };
    }

    private string MultiDocumentEnableAllText()
    {
        return _language switch
        {
            AppLanguage.German => "Alle Tablet an",
            AppLanguage.Hungarian => "Mind tablet be",
            _ => "All tablet on"
        };
    }

    private string MultiDocumentDisableAllText()
    {
        return _language switch
        {
            AppLanguage.German => "Alle Tablet aus",
            AppLanguage.Hungarian => "Mind tablet ki",
            _ => "All tablet off"
        };
    }

    private string MultiDocumentSummaryText()
    {
        return _language switch
        {
            AppLanguage.German => "Paketuebersicht",
            AppLanguage.Hungarian => "Csomag attekintes",
            _ => "Package summary"
        };
    }

    private string MultiDocumentApplyText()
    {
        return _language switch
        {
            AppLanguage.German => "Anwenden",
            AppLanguage.Hungarian => "Alkalmaz",
            _ => "Apply"
        };
    }

    private string MultiDocumentNoFieldsText()
    {
        return _language switch
        {
            AppLanguage.German => "Dieses Dokument hat noch keine Felder.",
            AppLanguage.Hungarian => "Ezen a dokumentumon meg nincsenek mezok.",
            _ => "No fields yet."
        };
    }

    /// <summary>
    /// The department in the question is the source document's own Sector, run through
    /// DepartmentName.
    /// </summary>
    private string MultiDocumentCopyFieldsConfirmText(LANBEVIADocument document)
    {
        return _language switch
        {
            AppLanguage.German => $"Felder aus {document.OriginalFileName} auf alle anderen Dokumente in {DepartmentName(document.Sector)} kopieren?",
            AppLanguage.Hungarian => $"Masolod a mezoket ebbol: {document.OriginalFileName}, a(z) {DepartmentName(document.Sector)} tobbi dokumentumara?",
            _ => $"Copy fields from {document.OriginalFileName} to every other document in {DepartmentName(document.Sector)}?"
        };
    }

    private string MultiDocumentFieldsCopiedMessage(int count)
    {
        return _language switch
        {
            AppLanguage.German => $"{count} {(count == 1 ? "Dokument" : "Dokumente")} mit kopierten Feldern aktualisiert.",
            AppLanguage.Hungarian => $"{count} dokumentum frissitve masolt mezokkel.",
            _ => $"{count} document(s) updated with copied fields."
        };
    }

    private string MultiDocumentDuplicatedMessage(LANBEVIADocument document)
    {
        return _language switch
        {
            AppLanguage.German => $"{document.OriginalFileName} dupliziert.",
            AppLanguage.Hungarian => $"{document.OriginalFileName} masolva.",
            _ => $"{document.OriginalFileName} duplicated."
        };
    }

    /// <summary>
    /// The count is shown as passed, and "(e)"/"(s)" covers both singular and plural.
    /// </summary>
    private string MultiDocumentBulkVisibilityMessage(int count, bool enabled)
    {
        return _language switch
        {
            AppLanguage.German => enabled ? $"{count} Dokument(e) auf dem Tablet sichtbar." : $"{count} Dokument(e) auf dem Tablet ausgeblendet.",
            AppLanguage.Hungarian => enabled ? $"{count} dokumentum lathato a tableten." : $"{count} dokumentum elrejtve a tableten.",
            _ => enabled ? $"{count} document(s) visible on the tablet." : $"{count} document(s) hidden from the tablet."
        };
    }

    /// <summary>
    /// Starts from DepartmentDisplay.FromStoredName. If that result begins with "Department " (in
    /// any letter case), the rest is kept and the localized word is put in front. Any other name,
    /// such as "Finance", is returned unchanged. For example, "Department 3" becomes "Abteilung 3"
    /// in German. English returns the display name unchanged, keeping its original casing.
    /// </summary>
    private string DepartmentName(string value)
    {
        var displayName = DepartmentDisplay.FromStoredName(value);
        if (!displayName.StartsWith("Department ", StringComparison.OrdinalIgnoreCase))
        {
            return displayName;
        }

        // The prefix length includes the trailing space, so the slice starts right after it;
        // "Department 12" leaves "12".
        var number = displayName["Department ".Length..];
        return _language switch
        {
            AppLanguage.German => "Abteilung " + number,
            AppLanguage.Hungarian => "Részleg " + number,
            _ => displayName
        };
    }

    private string DepartmentWord()
    {
        return _language switch
        {
            AppLanguage.German => "Abteilung",
            AppLanguage.Hungarian => "Reszleg",
            _ => "Department"
        };
    }

    private string DepartmentWordPlural()
    {
        return _language switch
        {
            AppLanguage.German => "Abteilungen",
            AppLanguage.Hungarian => "Reszlegek",
            _ => "Departments"
        };
    }

    /// <summary>
    /// Ends with a space, so a number can be appended directly to form a default name.
    /// </summary>
    private string DefaultDepartmentPrefix()
    {
        return _language switch
        {
            AppLanguage.German => "Abteilung ",
            AppLanguage.Hungarian => "Részleg ",
            _ => "Department "
        };
    }

    /// <summary>
    /// The index is inserted as passed, with a space after the singular department word, so 4 gives
    /// "Department 4" in English.
    /// </summary>
    private string SectorPlaceholderText(int index)
    {
        return $"{DepartmentWord()} {index}";
    }

    private string QuickDeleteText()
    {
        return _language switch
        {
            AppLanguage.German => "Löschen",
            AppLanguage.Hungarian => "Törlés",
            _ => "Delete"
        };
    }

    private string QuickDuplicateText()
    {
        return _language switch
        {
            AppLanguage.German => "Duplizieren",
            AppLanguage.Hungarian => "Másolás",
            _ => "Duplicate"
        };
    }

    private string QuickMovePageText()
    {
        return _language switch
        {
            AppLanguage.German => "Auf Seite verschieben",
            AppLanguage.Hungarian => "Áthelyezés oldalra",
            _ => "Move to page"
        };
    }

    /// <summary>
    /// Only shows the 1 to maxPage range in the prompt; the entered number is not checked here.
    /// </summary>
    private string QuickMovePagePromptText(int maxPage)
    {
        return _language switch
        {
            AppLanguage.German => $"Seitennummer eingeben (1-{maxPage})",
            AppLanguage.Hungarian => $"Add meg az oldalszámot (1-{maxPage})",
            _ => $"Enter page number (1-{maxPage})"
        };
    }

    /// <summary>
    /// The kind text is inserted as passed and is not translated here.
    /// </summary>
    private string QuickMakeKindText(string kind)
    {
        return _language switch
        {
            AppLanguage.German => "Als " + kind + " festlegen",
            AppLanguage.Hungarian => "Típus: " + kind,
            _ => "Make " + kind
        };
    }

    /// <summary>
    /// Any status other than ReadyToSign, Signed or Synced gets the draft label from Texts.
    /// </summary>
    private string StatusLabel(DocumentStatus status) => status switch
    {
        DocumentStatus.ReadyToSign => Texts.StatusReady,
        DocumentStatus.Signed => Texts.StatusSigned,
        DocumentStatus.Synced => Texts.StatusSynced,
        _ => Texts.StatusDraft
    };
}
