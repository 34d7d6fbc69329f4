/*
 * Builds localized display text for a settings-history view in English, German or Hungarian,
 * chosen by an integer code: 1 means German, 2 means Hungarian and any other value English. Pick
 * is the shared selector for every phrase, and Culture maps the same codes to a formatting culture
 * used for percentages, dates and day names. Target names the setting that changed, Value renders
 * one before or after value of it, and Status turns a restore outcome into a message.
 */
using System.Globalization;
using LANBEVIA.Core.Models;

namespace LANBEVIA.App.Services;

public static class SettingsHistoryText
{
    /// <summary>
    /// Unknown codes, including negative ones, fall back to English.
    /// </summary>
    public static string Pick(int language, string en, string de, string hu)
        => language switch { 1 => de, 2 => hu, _ => en };
    public static string Title(int language) => Pick(language, "Settings history", "Einstellungsverlauf", "Beállítási előzmények");
    public static string Before(int language) => Pick(language, "Before", "Vorher", "Előtte");
    public static string After(int language) => Pick(language, "After", "Nachher", "Utána");
    public static string Restore(int language) => Pick(language, "Restore", "Wiederherstellen", "Helyreállítás");
    /// <summary>
    /// Formatting follows the chosen language, with en-GB as the fallback culture.
    /// </summary>
    public static CultureInfo Culture(int language)
        => CultureInfo.GetCultureInfo(language switch { 1 => "de-DE", 2 => "hu-HU", _ => "en-GB" });
    public static string Current(int language) => Pick(language, "Current", "Aktuell", "Jelenlegi");
    public static string Restored(int language) => Pick(language, "Restored value", "Wiederhergestellter Wert", "Helyreállított érték");
    public static string Cancel(int language) => Pick(language, "Cancel", "Abbrechen", "Mégse");
    public static string Empty(int language) => Pick(language, "No settings changes", "Keine Einstellungsänderungen", "Nincsenek beállításmódosítások");
    public static string Error(int language) => Pick(language, "History could not be loaded. Retry.", "Verlauf konnte nicht geladen werden. Erneut versuchen.", "Az előzmények nem tölthetők be. Próbálja újra.");
    /// <summary>
    /// Builds a label from the setting kind, then appends a department number, a document id on a
    /// new line and, for field defaults, the field kind and field id. Example: FieldDefaults,
    /// department 3, kind Date, no ids, in English gives "Field size #3 / Date". An unlisted kind
    /// throws.
    /// </summary>
    public static string Target(int language, SettingsHistoryTarget target)
    {
        var name = target.Kind switch
        {
            SettingsHistoryKind.CompanyName => Pick(language, "Company name", "Firmenname", "Cégnév"),
            SettingsHistoryKind.CompanyLogo => Pick(language, "Company logo", "Firmenlogo", "Céglogó"),
            SettingsHistoryKind.DepartmentName => Pick(language, "Department name", "Abteilungsname", "Részleg neve"),
            SettingsHistoryKind.DepartmentVisibility => Pick(language, "Department visibility", "Abteilungssichtbarkeit", "Részleg láthatósága"),
            SettingsHistoryKind.FieldDefaults => Pick(language, "Field size", "Feldgröße", "Mezőméret"),
            SettingsHistoryKind.Schedule => Pick(language, "Schedule", "Zeitplan", "Ütemezés"),
            SettingsHistoryKind.OutputLocation => Pick(language, "Output folder", "Ausgabeordner", "Kimeneti mappa"),
            _ => throw new ArgumentOutOfRangeException(nameof(target)),
        };
        var result = name;
        // Department ids of zero or below are left out.
        if (target.DepartmentId > 0) result += " #" + target.DepartmentId;
        // The "D" format writes the hyphenated 36-character id.
        if (target.DocumentId != Guid.Empty) result += "\n" + target.DocumentId.ToString("D");
        if (target.Kind == SettingsHistoryKind.FieldDefaults)
        {
            result += " / " + FieldKind(language, target.FieldKind);
            if (target.FieldId != Guid.Empty) result += "\n" + target.FieldId.ToString("D");
        }
        return result;
    }
    /// <summary>
    /// Done is shown as a checkbox; any other kind, listed or not, is shown as Text.
    /// </summary>
    private static string FieldKind(int language, SignatureAreaKind kind) => kind switch
    {
        SignatureAreaKind.Signature => Pick(language, "Signature", "Unterschrift", "Aláírás"),
        SignatureAreaKind.Name => Pick(language, "Name", "Name", "Név"),
        SignatureAreaKind.Date => Pick(language, "Date", "Datum", "Dátum"),
        SignatureAreaKind.Done => Pick(language, "Checkbox", "Kontrollkästchen", "Jelölőnégyzet"),
        _ => Pick(language, "Text", "Text", "Szöveg"),
    };
    /// <summary>
    /// The checks run in a fixed order and the first value present wins: non-empty text, empty
    /// text, visibility, field defaults, logo, schedule, and otherwise "Not scheduled".
    /// </summary>
    public static string Value(int language, SettingsHistoryTarget target, SettingsHistoryValue value)
    {
        var empty = Pick(language, "Empty", "Leer", "Üres");
        if (value.Text is { Length: > 0 } text) return text;
        // Non-null empty text means the default folder for an output location, and "Empty" for any
        // other kind.
        if (value.Text is not null) return target.Kind == SettingsHistoryKind.OutputLocation
                ? Pick(language, "Default output folder", "Standard-Ausgabeordner", "Alapértelmezett kimeneti mappa")
                : empty;
        if (value.Visible is { } visible) return visible
            ? Pick(language, "Visible", "Sichtbar", "Látható")
            : Pick(language, "Hidden", "Ausgeblendet", "Rejtett");
        if (value.FieldDefaults is { } defaults)
            return defaults.Width.ToString("P1", Culture(language)) + " x " + defaults.Height.ToString("P1", Culture(language));
        if (value.Logo is { } logo)
        {
            // An empty image shows as "Empty". Otherwise the decoded bytes are hashed and the
            // first 12 uppercase hex characters are shown; invalid base64 makes Convert throw a
            // FormatException.
            if (logo.ImageBase64.Length == 0) return empty;
            var digest = Convert.ToHexString(System.Security.Cryptography.SHA256
                .HashData(Convert.FromBase64String(logo.ImageBase64)));
            return logo.FileName + "\nSHA-256: " + digest[..12];
        }
        if (value.Schedule is not { } schedule) return Pick(language, "Not scheduled", "Nicht geplant", "Nincs ütemezve");
        string String(DateOnly date) => date.ToString("d", Culture(language));
        // Because + binds tighter than ?:, the start and end line is appended only in the weekday
        // form. Bit n stands for (DayOfWeek)n with Sunday at bit 0, so mask 62 in English lists
        // "Mon, Tue, Wed, Thu, Fri".
        var scheduleText = schedule.Kind == CalendarScheduleKind.ExactDates
            ? string.Join(", ", schedule.ExactDates.Select(String))
            : string.Join(", ", Enumerable.Range(0, 7)
                .Where(day => (schedule.WeekdayMask & 1 << day) != 0)
                .Select(day => Culture(language).DateTimeFormat.GetAbbreviatedDayName((DayOfWeek)day)))
            + "\n" + (schedule.StartDate is { } start ? String(start) : "")
            + (schedule.EndDate is { } end ? " - " + String(end) : "");
        // The holiday note is added in both the exact-date and the weekday form.
        if (schedule.ExcludeAustrianPublicHolidays)
            scheduleText += "\n" + Pick(language, "Austrian public holidays excluded", "Österreichische Feiertage ausgeschlossen", "Osztrák munkaszüneti napok kizárva");
        return scheduleText;
    }
    /// <summary>
    /// Any status not listed falls through to the generic retry message.
    /// </summary>
    public static string Status(int language, SettingsHistoryRestoreStatus status) => status switch
    {
        SettingsHistoryRestoreStatus.Applied => Pick(language, "Setting restored", "Einstellung wiederhergestellt", "Beállítás helyreállítva"),
        SettingsHistoryRestoreStatus.Conflict => Pick(language, "This setting changed. Select it again to review the current value.", "Diese Einstellung wurde geändert. Erneut auswählen und den aktuellen Wert prüfen.", "Ez a beállítás megváltozott. Válassza ki újra a jelenlegi érték ellenőrzéséhez."),
        SettingsHistoryRestoreStatus.RevisionRequired => Pick(language, "A new published revision is required. Captured revisions are kept.", "Eine neue veröffentlichte Revision ist erforderlich. Erfasste Revisionen bleiben erhalten.", "Új közzétett verzió szükséges. A rögzített verziók megmaradnak."),
        SettingsHistoryRestoreStatus.NotAvailable => Pick(language, "This setting is no longer available.", "Diese Einstellung ist nicht mehr verfügbar.", "Ez a beállítás már nem érhető el."),
        SettingsHistoryRestoreStatus.AppliedHistoryUnavailable => Pick(language, "Setting restored, but history could not be saved. Refresh before continuing.", "Einstellung wiederhergestellt, aber der Verlauf konnte nicht gespeichert werden. Vor dem Fortfahren aktualisieren.", "Beállítás helyreállítva, de az előzmény nem menthető. Folytatás előtt frissítsen."),
        _ => Pick(language, "The setting could not be restored. Select it again to retry.", "Die Einstellung konnte nicht wiederhergestellt werden. Zum Wiederholen erneut auswählen.", "A beállítás nem állítható helyre. Az újrapróbáláshoz válassza ki újra."),
    };
}
