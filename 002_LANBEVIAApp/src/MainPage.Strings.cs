/*
 * Supplies the main page's language-dependent UI text. Most members switch on _language, with a
 * German case, a Hungarian case and an English fallback for any other value. A few members do more
 * than translate. UpdateAreaPageSummary groups the selected document's areas by page to fill the
 * header summary, then updates the page navigator and the inspector. UpdateVisiblePreviewPage
 * works out which preview page lies under a reference line in the scroll view, and the editor and
 * inspector formatters turn area geometry and recurrence settings into display lines. Every method
 * reads _language when it runs, so labels change language only when these methods are called
 * again.
 */
using LANBEVIA.Core.Models;

namespace LANBEVIA.App;

public partial class MainPage
{
    // Builds the "Pages: X · Boxes on pages …" label for the document header.
    private void UpdateAreaPageSummary()
    {
        // With no document selected, the summary and navigator get placeholder text. The inspector
        // refresh still runs on this path before returning, so it is not left showing the earlier
        // selection's state.
        if (_selectedDocument == null)
        {
            // Passing 0 rather than null shows "Pages: 0" instead of the unknown "Pages: -" form.
            // The empty array makes PageSummaryText pick the no-boxes wording.
            AreasByPageLabel.Text = PageSummaryText(0, Array.Empty<string>());
            PreviewPageNavigatorLabel.Text = "Page - / -";
            RefreshRightInspector();
            return;
        }

        // Each distinct page becomes "page (count)", in ascending page order. For example, areas
        // on pages 3, 1 and 1 give ["1 (2)", "3 (1)"], which PageSummaryText joins into "1 (2), 3
        // (1)". Pages without areas are left out entirely.
        var groupedPages = _selectedDocument.Areas
            .GroupBy(area => area.PageNumber)
            .OrderBy(group => group.Key)
            .Select(group => $"{group.Key} ({group.Count()})")
            .ToArray();

        // _currentPreviewPageCount may be null here, and PageSummaryText then renders the count as
        // "-".
        AreasByPageLabel.Text = PageSummaryText(_currentPreviewPageCount, groupedPages);
        // This runs after the summary is set, so the navigator label follows the same page count.
        // When no count is known, it clears the navigator instead of showing a page.
        UpdateVisiblePreviewPage();
        RefreshRightInspector();
    }

    private void UpdateVisiblePreviewPage()
    {
        // The pattern "is not > 0" is true for null as well as for zero or negative counts. All of
        // these empty the navigator, and they also guard the .Value read further down.
        if (_currentPreviewPageCount is not > 0)
        {
            PreviewPageNavigatorLabel.Text = "";
            return;
        }

        // If a page count is known but there is no scroll view yet, the existing navigator text is
        // left unchanged.
        if (_previewScrollView is null)
        {
            return;
        }

        // The reference line sits 35% of the viewport height below the current scroll offset. For
        // example, ScrollY 1200 and Height 800 give anchorY 1200 + 280 = 1480. Math.Max turns a
        // negative height into 0, so the anchor never moves above ScrollY.
        var anchorY = _previewScrollView.ScrollY + Math.Max(0, _previewScrollView.Height) * 0.35;
        // LastOrDefault takes the last page whose top is at or above the anchor. This picks the
        // page under the anchor only if GetPreviewPageBounds returns pages in ascending Top order.
        // If no page top has reached the anchor, the default element comes back.
        var visiblePage = GetPreviewPageBounds(_previewScrollView).LastOrDefault(page => page.Top <= anchorY);
        // A non-positive page number, such as the one on the default element from the line above,
        // is shown as page 1.
        var pageNumber = visiblePage.PageNumber > 0 ? visiblePage.PageNumber : 1;
        var pageLabel = _language switch
        {
            AppLanguage.German => "Seite",
            AppLanguage.Hungarian => "Oldal",
            _ => "Page"
        };
        // This produces, for example, "Seite 2 / 5" in German or "Page 2 / 5" otherwise. The
        // .Value read cannot fail because the early return above handles null.
        PreviewPageNavigatorLabel.Text = $"{pageLabel} {pageNumber} / {_currentPreviewPageCount.Value}";
    }

    /// <summary>
    /// Joins the count part and the pages part with " · ". For example, (4, ["1 (2)", "3 (1)"]) in
    /// English gives "Pages: 4 · Boxes on pages: 1 (2), 3 (1)". (null, []) gives "Pages: - · No
    /// boxes placed".
    /// </summary>
    private string PageSummaryText(int? pageCount, IReadOnlyList<string> groupedPages)
    {
        var countText = pageCount.HasValue
            ? PageCountText(pageCount.Value)
            : PageCountUnknownText();
        // An empty list selects the no-boxes text. Otherwise the entries are joined with ", " in
        // the order the caller supplied, which UpdateAreaPageSummary sorts by page number.
        var pagesText = groupedPages.Count == 0
            ? NoAreaPagesText()
            : AreaPagesText(string.Join(", ", groupedPages));

        return $"{countText} · {pagesText}";
    }

    // Locale-aware page-count label.
    private string PageCountText(int pageCount)
    {
        // Any AppLanguage value other than German or Hungarian falls through to the English
        // default arm. The same holds for every language switch below.
        return _language switch
        {
            AppLanguage.German => $"Seiten: {pageCount}",
            AppLanguage.Hungarian => $"Oldalak: {pageCount}",
            _ => $"Pages: {pageCount}"
        };
    }

    private string PageCountUnknownText()
    {
        return _language switch
        {
            AppLanguage.German => "Seiten: -",
            AppLanguage.Hungarian => "Oldalak: -",
            _ => "Pages: -"
        };
    }

    private string AreaPagesText(string pages)
    {
        return _language switch
        {
            AppLanguage.German => $"Felder auf Seite: {pages}",
            AppLanguage.Hungarian => $"Mezok oldalakon: {pages}",
            _ => $"Boxes on pages: {pages}"
        };
    }

    private string NoAreaPagesText()
    {
        return _language switch
        {
            AppLanguage.German => "Keine Felder platziert",
            AppLanguage.Hungarian => "Nincs mezo elhelyezve",
            _ => "No boxes placed"
        };
    }

    // Header labels shown above the Quick-Commands and Departments panels on the left rail.
    private string QuickCommandsTitleText()
    {
        return _language switch
        {
            AppLanguage.German => "Schnellbefehle",
            AppLanguage.Hungarian => "Gyors parancsok",
            _ => "Quick commands"
        };
    }

    private string SectorPanelTitleText()
    {
        return _language switch
        {
            AppLanguage.German => "ABTEILUNGEN",
            AppLanguage.Hungarian => "RÉSZLEGEK",
            _ => "DEPARTMENTS"
        };
    }

    // Inside a department the subdepartment count is shown; at the top level Android shows an
    // instruction and other platforms show the department count.
    private string SectorPanelSubtitleText()
    {
        if (_departmentParentIndex != 0)
        {
            // The child count and the word are joined with one space. SafeText receives the
            // English, German and Hungarian words in that order.
            return DepartmentChildren().Count.ToString() + " " + SafeText("subdepartments", "Unterabteilungen", "alrészleg");
        }

        // The platform is checked at run time. The Android instruction carries no number, so
        // DepartmentChildren is not evaluated on that path.
        if (DeviceInfo.Platform == DevicePlatform.Android)
        {
            return _language switch
            {
                AppLanguage.German => "Abteilung antippen, Dokument unterschreiben",
                AppLanguage.Hungarian => "Koppints egy részlegre az aláíráshoz",
                _ => "Tap a department to sign"
            };
        }

        // This is reached at the top level on any platform other than Android. It counts the
        // departments returned by DepartmentChildren.
        return DepartmentChildren().Count.ToString() + " " + SafeText("departments", "Abteilungen", "részleg");
    }

    private string TabletHeaderPlaceholderText()
    {
        return _language switch
        {
            AppLanguage.German => "Text oben auf dem Tablet",
            AppLanguage.Hungarian => "Felso szoveg a tableten",
            _ => "Top text shown on tablet"
        };
    }

    // Top banner title + subtitle.
    private string CommandCenterTitleText()
    {
        return _language switch
        {
            AppLanguage.German => "DocGarriLin Kontrollzentrum",
            AppLanguage.Hungarian => "DocGarriLin vezerlopult",
            _ => "DocGarriLin Control Center"
        };
    }

    private string CommandCenterSubtitleText()
    {
        return _language switch
        {
            AppLanguage.German => "Dokumente, Abteilungen, Signaturfelder und Synchronisierung",
            AppLanguage.Hungarian => "Dokumentumok, reszlegek, alairasi mezok es szinkron",
            _ => "Documents, departments, signing fields, and sync status"
        };
    }

    private string TopNoDocumentText()
    {
        return _language switch
        {
            AppLanguage.German => "Kein Dokument",
            AppLanguage.Hungarian => "Nincs dokumentum",
            _ => "No document"
        };
    }

    private string TopQueueStatusText(int pending)
    {
        // A pending count of zero gives the "queue clear" wording. Any other value, including a
        // negative one, is printed as a number, for example "3 pending".
        return _language switch
        {
            AppLanguage.German => pending == 0 ? "Warteschlange leer" : $"{pending} ausstehend",
            AppLanguage.Hungarian => pending == 0 ? "Sor ures" : $"{pending} fuggo",
            _ => pending == 0 ? "Queue clear" : $"{pending} pending"
        };
    }

    // Bottom-nav / page titles.

    private string NavDashboardText()
    {
        // The navigation labels below are kept short. Several of them shorten the English meaning
        // in German or Hungarian, for example "Abteilung" and "Optionen".
        return _language switch
        {
            AppLanguage.German => "Dashboard",
            AppLanguage.Hungarian => "Pult",
            _ => "Dashboard"
        };
    }

    private string NavDocumentsText()
    {
        return _language switch
        {
            AppLanguage.German => "Dokumente",
            AppLanguage.Hungarian => "Dokumentum",
            _ => "Documents"
        };
    }

    private string NavDepartmentsText()
    {
        return _language switch
        {
            AppLanguage.German => "Abteilung",
            AppLanguage.Hungarian => "Részleg",
            _ => "Department"
        };
    }

    private string NavRecurringText()
    {
        return _language switch
        {
            AppLanguage.German => "Planung",
            AppLanguage.Hungarian => "Ismétlődés",
            _ => "Recurring"
        };
    }

    private string NavCloudText()
    {
        return _language switch
        {
            AppLanguage.German => "Cloud",
            AppLanguage.Hungarian => "Felhő",
            _ => "Cloud"
        };
    }

    private string NavDiagnosticsText()
    {
        return _language switch
        {
            AppLanguage.German => "Diagnose",
            AppLanguage.Hungarian => "Diagnózis",
            _ => "Diagnostics"
        };
    }

    private string NavSettingsText()
    {
        return _language switch
        {
            AppLanguage.German => "Optionen",
            AppLanguage.Hungarian => "Beállítás",
            _ => "Settings"
        };
    }

    private string NavUpdateText()
    {
        return _language switch
        {
            AppLanguage.German => "Update",
            AppLanguage.Hungarian => "Frissítés",
            _ => "Update"
        };
    }

    private string FitHeightText()
    {
        // The German and Hungarian fit labels name only the dimension, while English keeps the
        // word "Fit".
        return _language switch
        {
            AppLanguage.German => "Höhe",
            AppLanguage.Hungarian => "Magasság",
            _ => "Fit Height"
        };
    }

    private string FitWidthText()
    {
        return _language switch
        {
            AppLanguage.German => "Breite",
            AppLanguage.Hungarian => "Szélesség",
            _ => "Fit Width"
        };
    }

    private string FilterAllText()
    {
        return _language switch
        {
            AppLanguage.German => "Alle",
            AppLanguage.Hungarian => "Mind",
            _ => "All"
        };
    }

    private string DocumentSearchPlaceholderText()
    {
        return _language switch
        {
            AppLanguage.German => "Dokument suchen",
            AppLanguage.Hungarian => "Dokumentum keresése",
            _ => "Search documents"
        };
    }

    private string FilterHiddenText()
    {
        return _language switch
        {
            AppLanguage.German => "Ausgeblendet",
            AppLanguage.Hungarian => "Rejtett",
            _ => "Hidden"
        };
    }

    private string FilterAttentionText()
    {
        return _language switch
        {
            AppLanguage.German => "Aktion",
            AppLanguage.Hungarian => "Teendő",
            _ => "Action"
        };
    }

    private string InspectorDocumentTabText()
    {
        return _language switch
        {
            AppLanguage.German => "Dokument",
            AppLanguage.Hungarian => "Dokumentum",
            _ => "Document"
        };
    }

    private string InspectorSyncTabText()
    {
        return _language switch
        {
            AppLanguage.German => "Sync",
            AppLanguage.Hungarian => "Szinkron",
            _ => "Sync"
        };
    }

    private string InspectorDocumentTitleText()
    {
        return _language switch
        {
            AppLanguage.German => "Ausgewähltes Dokument",
            AppLanguage.Hungarian => "Kiválasztott dokumentum",
            _ => "Selected Document"
        };
    }

    private string InspectorRecurringTitleText()
    {
        return _language switch
        {
            AppLanguage.German => "Wiederholung",
            AppLanguage.Hungarian => "Ismétlődés",
            _ => "Recurring Schedule"
        };
    }

    private string InspectorNoDocumentText()
    {
        return _language switch
        {
            AppLanguage.German => "Kein Dokument ausgewählt.",
            AppLanguage.Hungarian => "Nincs kiválasztott dokumentum.",
            _ => "No document selected."
        };
    }

    private string InspectorSelectDocumentText()
    {
        return _language switch
        {
            AppLanguage.German => "Dokument aus der Liste auswählen.",
            AppLanguage.Hungarian => "Válassz dokumentumot a listából.",
            _ => "Select a document from the queue."
        };
    }

    private string InspectorFieldsText()
    {
        return _language switch
        {
            AppLanguage.German => "Felder",
            AppLanguage.Hungarian => "Mezők",
            _ => "Fields"
        };
    }

    private string InspectorPagesText()
    {
        return _language switch
        {
            AppLanguage.German => "Seiten",
            AppLanguage.Hungarian => "Oldalak",
            _ => "Pages"
        };
    }

    private string EditorInspectorTitleText()
    {
        return _language switch
        {
            AppLanguage.German => "Feldeditor",
            AppLanguage.Hungarian => "Mezoszerkeszto",
            _ => "Field Editor"
        };
    }

    private string EditorUndoText()
    {
        return _language switch
        {
            AppLanguage.German => "Rückgängig",
            AppLanguage.Hungarian => "Vissza",
            _ => "Undo"
        };
    }

    private string EditorRedoText()
    {
        return _language switch
        {
            AppLanguage.German => "Wiederholen",
            AppLanguage.Hungarian => "Újra",
            _ => "Redo"
        };
    }

    private string EditorDeleteSelectedText()
    {
        return _language switch
        {
            AppLanguage.German => "Auswahl löschen",
            AppLanguage.Hungarian => "Kijelölt törlése",
            _ => "Delete selected"
        };
    }

    private string EditorNudgeUpText()
    {
        return _language switch
        {
            AppLanguage.German => "Hoch",
            AppLanguage.Hungarian => "Fel",
            _ => "Up"
        };
    }

    private string EditorNudgeDownText()
    {
        return _language switch
        {
            AppLanguage.German => "Runter",
            AppLanguage.Hungarian => "Le",
            _ => "Down"
        };
    }

    private string EditorNudgeLeftText()
    {
        return _language switch
        {
            AppLanguage.German => "Links",
            AppLanguage.Hungarian => "Balra",
            _ => "Left"
        };
    }

    private string EditorNudgeRightText()
    {
        return _language switch
        {
            AppLanguage.German => "Rechts",
            AppLanguage.Hungarian => "Jobbra",
            _ => "Right"
        };
    }

    private string EditorAlignLeftText()
    {
        return _language switch
        {
            AppLanguage.German => "Links bündig",
            AppLanguage.Hungarian => "Balra igazít",
            _ => "Align left"
        };
    }

    private string EditorAlignRightText()
    {
        return _language switch
        {
            AppLanguage.German => "Rechts bündig",
            AppLanguage.Hungarian => "Jobbra igazít",
            _ => "Align right"
        };
    }

    private string EditorAlignTopText()
    {
        return _language switch
        {
            AppLanguage.German => "Oben bündig",
            AppLanguage.Hungarian => "Felülre igazít",
            _ => "Align top"
        };
    }

    private string EditorAlignBottomText()
    {
        return _language switch
        {
            AppLanguage.German => "Unten bündig",
            AppLanguage.Hungarian => "Alulra igazít",
            _ => "Align bottom"
        };
    }

    private string EditorSizeSmallerText()
    {
        return _language switch
        {
            AppLanguage.German => "Kleiner",
            AppLanguage.Hungarian => "Kisebb",
            _ => "Smaller"
        };
    }

    private string EditorSizeBiggerText()
    {
        return _language switch
        {
            AppLanguage.German => "Größer",
            AppLanguage.Hungarian => "Nagyobb",
            _ => "Bigger"
        };
    }

    private string EditorCopyText()
    {
        return _language switch
        {
            AppLanguage.German => "Kopieren",
            AppLanguage.Hungarian => "Másolás",
            _ => "Copy"
        };
    }

    private string EditorPasteText()
    {
        return _language switch
        {
            AppLanguage.German => "Einfügen",
            AppLanguage.Hungarian => "Beillesztés",
            _ => "Paste"
        };
    }

    /// <summary>
    /// EditorSelectedFieldText also reuses this label as its locked marker, so changing it changes
    /// that line too.
    /// </summary>
    private string EditorLockText()
    {
        return _language switch
        {
            AppLanguage.German => "Sperren",
            AppLanguage.Hungarian => "Zárolás",
            _ => "Lock"
        };
    }

    private string EditorUnlockText()
    {
        return _language switch
        {
            AppLanguage.German => "Entsperren",
            AppLanguage.Hungarian => "Feloldás",
            _ => "Unlock"
        };
    }

    private string EditorMultiSelectText()
    {
        return _language switch
        {
            AppLanguage.German => "Mehrfachauswahl",
            AppLanguage.Hungarian => "Többszörös kijelölés",
            _ => "Multi-select"
        };
    }

    private string EditorGuidesText()
    {
        return _language switch
        {
            AppLanguage.German => "Lineale",
            AppLanguage.Hungarian => "Vezetők",
            _ => "Guides"
        };
    }

    private string EditorNoFieldSelectedText()
    {
        return _language switch
        {
            AppLanguage.German => "Kein Feld ausgewählt. Feld in der PDF oder in der Liste auswählen.",
            AppLanguage.Hungarian => "Nincs kijelölt mező. Válassz mezőt a PDF-en vagy a listában.",
            _ => "No field selected. Select a field on the PDF or in the list."
        };
    }

    private string EditorSelectedFieldText(SignatureArea area, int selectedCount)
    {
        // Area position and size are shown as percentages of the page, with one decimal place. For
        // example, an X of 0.12345 becomes 12.3. Math.Round here uses its default to-even rounding
        // at midpoints.
        var x = Math.Round(area.X * 100, 1);
        var y = Math.Round(area.Y * 100, 1);
        var width = Math.Round(area.Width * 100, 1);
        var height = Math.Round(area.Height * 100, 1);
        // The " | N selected" suffix appears only when more than one area is selected. It is built
        // in English and inserted unchanged into every language's line.
        var multi = selectedCount > 1 ? $" | {selectedCount} selected" : "";
        // The locked marker reuses EditorLockText, so it reads "Lock", "Sperren" or "Zárolás".
        var locked = area.IsLocked ? " | " + EditorLockText() : "";

        // Returns two lines: first the kind label, page, lock marker and selection suffix, then
        // the geometry. In English, an unlocked area alone on page 2 with X 0.1, Y 0.25, width 0.3
        // and height 0.05 gives "<kind> | Page 2" and "X 10% | Y 25% | W 30% | H 5%". Hungarian
        // puts the number before "oldal" and uses SZ and M for width and height. German uses B for
        // width.
        return _language switch
        {
            AppLanguage.German => $"{AreaKindLabel(area.Kind)} | Seite {area.PageNumber}{locked}{multi}\nX {x}% | Y {y}% | B {width}% | H {height}%",
            AppLanguage.Hungarian => $"{AreaKindLabel(area.Kind)} | {area.PageNumber}. oldal{locked}{multi}\nX {x}% | Y {y}% | SZ {width}% | M {height}%",
            _ => $"{AreaKindLabel(area.Kind)} | Page {area.PageNumber}{locked}{multi}\nX {x}% | Y {y}% | W {width}% | H {height}%"
        };
    }

    /// <summary>
    /// The index is printed exactly as the caller passes it, followed by ". ". For example, index 3
    /// on page 1 with day names A and B gives "3. &lt;kind&gt; | &lt;page label&gt; 1 | A, B". With
    /// no day names the days suffix is left off.
    /// </summary>
    private string EditorFieldListItemText(SignatureArea area, int index)
    {
        var dayNames = RecurrenceDaysForArea(area);
        var days = dayNames.Count == 0 ? "" : " | " + string.Join(", ", dayNames);
        // The page label comes from Texts.PageLabel, not from a switch on _language as in the
        // other methods here.
        return $"{index}. {AreaKindLabel(area.Kind)} | {Texts.PageLabel} {area.PageNumber}{days}";
    }

    private string EditorUndoMessageText()
    {
        return _language switch
        {
            AppLanguage.German => "Änderung rückgängig gemacht.",
            AppLanguage.Hungarian => "Módosítás visszavonva.",
            _ => "Editor change undone."
        };
    }

    private string EditorRedoMessageText()
    {
        return _language switch
        {
            AppLanguage.German => "Änderung wiederhergestellt.",
            AppLanguage.Hungarian => "Módosítás újra alkalmazva.",
            _ => "Editor change redone."
        };
    }

    private string EditorCopiedMessageText(int count)
    {
        // German picks "Feld" for a count of exactly 1 and "Felder" otherwise, so 1 gives "1 Feld
        // kopiert." and 0 or 2 give "0 Felder kopiert." and "2 Felder kopiert.". Hungarian uses a
        // single form and English writes "field(s)".
        return _language switch
        {
            AppLanguage.German => $"{count} {(count == 1 ? "Feld" : "Felder")} kopiert.",
            AppLanguage.Hungarian => $"{count} mező másolva.",
            _ => $"{count} field(s) copied."
        };
    }

    private string EditorPastedMessageText(int count)
    {
        // Handles the count the same way as EditorCopiedMessageText.
        return _language switch
        {
            AppLanguage.German => $"{count} {(count == 1 ? "Feld" : "Felder")} eingefügt.",
            AppLanguage.Hungarian => $"{count} mező beillesztve.",
            _ => $"{count} field(s) pasted."
        };
    }

    private string EditorLockedMessageText(int count)
    {
        // Handles the count the same way as EditorCopiedMessageText.
        return _language switch
        {
            AppLanguage.German => $"{count} {(count == 1 ? "Feld" : "Felder")} gesperrt.",
            AppLanguage.Hungarian => $"{count} mező zárolva.",
            _ => $"{count} field(s) locked."
        };
    }

    private string EditorUnlockedMessageText(int count)
    {
        // Handles the count the same way as EditorCopiedMessageText.
        return _language switch
        {
            AppLanguage.German => $"{count} {(count == 1 ? "Feld" : "Felder")} entsperrt.",
            AppLanguage.Hungarian => $"{count} mező feloldva.",
            _ => $"{count} field(s) unlocked."
        };
    }

    private string EditorLockedFieldMessageText()
    {
        return _language switch
        {
            AppLanguage.German => "Feld ist gesperrt. Erst entsperren.",
            AppLanguage.Hungarian => "A mező zárolt. Előbb oldd fel.",
            _ => "Field is locked. Unlock it first."
        };
    }

    private string EditorNoUnlockedFieldsText()
    {
        return _language switch
        {
            AppLanguage.German => "Keine entsperrten Felder ausgewählt.",
            AppLanguage.Hungarian => "Nincs feloldott mező kijelölve.",
            _ => "No unlocked fields selected."
        };
    }

    private string EditorMultiSelectOnMessageText()
    {
        return _language switch
        {
            AppLanguage.German => "Mehrfachauswahl aktiv.",
            AppLanguage.Hungarian => "Többszörös kijelölés aktív.",
            _ => "Multi-select enabled."
        };
    }

    private string EditorMultiSelectOffMessageText()
    {
        return _language switch
        {
            AppLanguage.German => "Mehrfachauswahl aus.",
            AppLanguage.Hungarian => "Többszörös kijelölés kikapcsolva.",
            _ => "Multi-select disabled."
        };
    }

    private string EditorGuidesOnMessageText()
    {
        return _language switch
        {
            AppLanguage.German => "Lineale eingeblendet.",
            AppLanguage.Hungarian => "Vezetők bekapcsolva.",
            _ => "Guides shown."
        };
    }

    private string EditorGuidesOffMessageText()
    {
        return _language switch
        {
            AppLanguage.German => "Lineale ausgeblendet.",
            AppLanguage.Hungarian => "Vezetők kikapcsolva.",
            _ => "Guides hidden."
        };
    }

    private string InspectorEnabledText()
    {
        return _language switch
        {
            AppLanguage.German => "Aktiv",
            AppLanguage.Hungarian => "Aktív",
            _ => "Enabled"
        };
    }

    private string InspectorWorkDateText()
    {
        return _language switch
        {
            AppLanguage.German => "Arbeitstag",
            AppLanguage.Hungarian => "Munkanap",
            _ => "Work date"
        };
    }

    private string InspectorRequiredGroupsText()
    {
        return _language switch
        {
            AppLanguage.German => "Pflichtgruppen",
            AppLanguage.Hungarian => "Kötelező csoportok",
            _ => "Required groups"
        };
    }

    private string InspectorNotRecurringText()
    {
        return _language switch
        {
            AppLanguage.German => "Keine Wiederholung.",
            AppLanguage.Hungarian => "Nem ismétlődő.",
            _ => "Not recurring."
        };
    }

    private string InspectorRecurrenceText(LANBEVIADocument? document)
    {
        // The checks run in order: no document gives the select-a-document prompt, recurrence
        // turned off gives the not-recurring text, and only then are schedule details built.
        if (document == null)
        {
            return InspectorSelectDocumentText();
        }

        if (!document.RecurrenceEnabled)
        {
            return InspectorNotRecurringText();
        }

        // Returns two lines. The first is "<enabled> | <work date label>: <date>". The second
        // shows the required-groups label with the number of entries in RecurrenceDayAreaGroups.
        return $"{InspectorEnabledText()} | {InspectorWorkDateText()}: {RecurrenceWorkDateDisplayText(document.RecurrenceWorkDate)}\n{InspectorRequiredGroupsText()}: {document.RecurrenceDayAreaGroups.Count}";
    }

    // Locale-aware display for the persisted ISO work-date ("yyyy-MM-dd"). Storage keeps the ISO
    // form; only the inspector label is rendered in the active language's date format.
    private string RecurrenceWorkDateDisplayText(string workDate)
    {
        // Only the exact yyyy-MM-dd form under the invariant culture is accepted. Any other form
        // fails the parse.
        if (!DateOnly.TryParseExact(workDate, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out var parsed))
        {
            // Text that fails the parse is shown unchanged instead of being reformatted.
            return workDate;
        }

        // The standard short-date specifier "{0:d}" and the language enum's name, as a string, are
        // passed to CustomerUiText.Format together with the parsed date.
        return LANBEVIA.App.Services.CustomerUiText.Format("{0:d}", _language.ToString(), parsed);
    }

    private string InspectorQueueText()
    {
        return _language switch
        {
            AppLanguage.German => "Warteschlange",
            AppLanguage.Hungarian => "Várólista",
            _ => "Queue"
        };
    }

    private string InspectorPendingText()
    {
        return _language switch
        {
            AppLanguage.German => "offen",
            AppLanguage.Hungarian => "függőben",
            _ => "pending"
        };
    }
}
