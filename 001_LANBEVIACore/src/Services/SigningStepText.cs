/*
 * Turns signing-step roles, step decisions and a name-rule notice into user-facing text in German,
 * Hungarian or English. Each method picks the language by matching the string exactly against "de"
 * or "hu". Any other value falls through to English, so "DE", "de-AT", an empty string or null all
 * get English text. The methods are pure static lookups with no shared state, so they can be
 * called in any order and from any thread.
 */
using LANBEVIA.Core.Models;

namespace LANBEVIA.Core.Services;

/// <summary>
/// Each public method has the same three language branches, so a new language or message has to be
/// added to every branch to stay consistent.
/// </summary>
public static class SigningStepText
{
    /// <summary>
    /// The outer switch picks the language and the inner switch maps the role. Any enum value not
    /// listed, such as a cast integer, gets that language's "unknown role" text instead of
    /// throwing. For example, Role(SigningStepRole.Reviewer, "hu") returns "Ellenőrző", while
    /// Role(SigningStepRole.Reviewer, "fr") returns "Reviewer" from the English branch.
    /// </summary>
    public static string Role(SigningStepRole role, string language) => language switch
    {
        "de" => role switch
        {
            SigningStepRole.Worker => "Mitarbeiter",
            SigningStepRole.Reviewer => "Prüfer",
            SigningStepRole.Witness => "Zeuge",
            _ => "Unbekannte Rolle"
        },
        "hu" => role switch
        {
            SigningStepRole.Worker => "Dolgozó",
            SigningStepRole.Reviewer => "Ellenőrző",
            SigningStepRole.Witness => "Tanú",
            _ => "Ismeretlen szerep"
        },
        _ => role switch
        {
            SigningStepRole.Worker => "Worker",
            SigningStepRole.Reviewer => "Reviewer",
            SigningStepRole.Witness => "Witness",
            _ => "Unknown role"
        }
    };

    /// <summary>
    /// Every branch says the same thing: only names are compared, and neither identity nor employee
    /// authorization is checked. Nothing here looks at a role or decision, so the notice is
    /// identical for every step.
    /// </summary>
    public static string NameRuleDisclaimer(string language) => language switch
    {
        "de" => "Es werden nur Namen verglichen. Identität und Mitarbeiterberechtigung sind nicht verifiziert.",
        "hu" => "Csak a nevek összehasonlítása történik. A személyazonosság és a dolgozó jogosultsága nincs ellenőrizve.",
        _ => "Only names are compared. Identity and employee authorization are not verified."
    };

    /// <summary>
    /// Only decision.Status is read, so two decisions with the same status always get the same
    /// text. MissingRevision and StaleRevision share one message asking the user to reopen the
    /// current document version. Any status not listed falls to the final discard arm, a generic
    /// "field assignment invalid or changed" message. A newly added status therefore shows that
    /// text until a case is added in all three branches. Ready and AlreadySaved are the only
    /// non-error wordings.
    /// </summary>
    public static string Describe(SigningStepDecision decision, string language) => language switch
    {
        "de" => decision.Status switch
        {
            SigningStepStatus.Ready => "Bereit zur Unterschrift.",
            SigningStepStatus.AlreadySaved => "Bereits unverändert gespeichert.",
            SigningStepStatus.PredecessorNotConfirmed => "Zuerst die erforderlichen vorherigen Schritte speichern.",
            SigningStepStatus.DifferentNameRequired => "Ein anderer Name als bei den vorherigen Schritten ist erforderlich.",
            SigningStepStatus.ExistingEvidenceConflict => "Gespeicherte Unterschriften dürfen nicht ersetzt werden.",
            SigningStepStatus.MissingRevision or SigningStepStatus.StaleRevision => "Die aktuelle Dokumentversion öffnen und erneut prüfen.",
            SigningStepStatus.UnsupportedCapability => "Die Geräte-App unterstützt diese Unterschriftsschritte nicht. App aktualisieren.",
            SigningStepStatus.UnknownRole => "Unbekannte Unterschriftsrolle. Feldkonfiguration korrigieren.",
            SigningStepStatus.MissingPredecessor => "Ein vorheriger Unterschriftsschritt fehlt in der Feldkonfiguration.",
            SigningStepStatus.CyclicPredecessors => "Die Unterschriftsschritte bilden einen Kreis. Abhängigkeiten korrigieren.",
            SigningStepStatus.DuplicatePredecessor => "Ein vorheriger Schritt ist mehrfach zugewiesen.",
            SigningStepStatus.CrossRoleBinding => "Dieser Schritt darf keine Felder einer anderen Rolle bestätigen.",
            SigningStepStatus.InvalidConfirmation => "Eine gültige Unterschrift oder Bestätigung ist erforderlich.",
            _ => "Die Feldzuweisung ist ungültig oder wurde geändert. Aktuelles Dokument öffnen."
        },
        "hu" => decision.Status switch
        {
            SigningStepStatus.Ready => "Aláírható.",
            SigningStepStatus.AlreadySaved => "Már változatlanul mentve.",
            SigningStepStatus.PredecessorNotConfirmed => "Előbb menteni kell a szükséges korábbi lépéseket.",
            SigningStepStatus.DifferentNameRequired => "A korábbi lépésekben szereplőtől eltérő név szükséges.",
            SigningStepStatus.ExistingEvidenceConflict => "A mentett aláírások nem cserélhetők le.",
            SigningStepStatus.MissingRevision or SigningStepStatus.StaleRevision => "Nyissa meg az aktuális dokumentumverziót, majd ellenőrizze újra.",
            SigningStepStatus.UnsupportedCapability => "Az eszköz alkalmazása nem támogatja ezeket az aláírási lépéseket. Frissítse az alkalmazást.",
            SigningStepStatus.UnknownRole => "Ismeretlen aláírói szerep. Javítsa a mező beállítását.",
            SigningStepStatus.MissingPredecessor => "Egy előző aláírási lépés hiányzik a mezőbeállításból.",
            SigningStepStatus.CyclicPredecessors => "Az aláírási lépések kört alkotnak. Javítsa a függőségeket.",
            SigningStepStatus.DuplicatePredecessor => "Egy előző lépés többször szerepel.",
            SigningStepStatus.CrossRoleBinding => "Ez a lépés nem igazolhat más szerephez tartozó mezőket.",
            SigningStepStatus.InvalidConfirmation => "Érvényes aláírás vagy megerősítés szükséges.",
            _ => "A mező-hozzárendelés érvénytelen vagy megváltozott. Nyissa meg az aktuális dokumentumot."
        },
        _ => decision.Status switch
        {
            SigningStepStatus.Ready => "Ready to sign.",
            SigningStepStatus.AlreadySaved => "Already saved unchanged.",
            SigningStepStatus.PredecessorNotConfirmed => "Save the required earlier steps first.",
            SigningStepStatus.DifferentNameRequired => "A different name from the earlier steps is required.",
            SigningStepStatus.ExistingEvidenceConflict => "Saved signature evidence cannot be replaced.",
            SigningStepStatus.MissingRevision or SigningStepStatus.StaleRevision => "Open the current document version and check again.",
            SigningStepStatus.UnsupportedCapability => "The device app does not support these signing steps. Update the app.",
            SigningStepStatus.UnknownRole => "Unknown signing role. Correct the field configuration.",
            SigningStepStatus.MissingPredecessor => "An earlier signing step is missing from the field configuration.",
            SigningStepStatus.CyclicPredecessors => "Signing steps form a cycle. Correct the dependencies.",
            SigningStepStatus.DuplicatePredecessor => "An earlier step is assigned more than once.",
            SigningStepStatus.CrossRoleBinding => "This step cannot confirm fields belonging to another role.",
            SigningStepStatus.InvalidConfirmation => "A valid signature or confirmation is required.",
            _ => "The field assignment is invalid or changed. Open the current document."
        }
    };
}
