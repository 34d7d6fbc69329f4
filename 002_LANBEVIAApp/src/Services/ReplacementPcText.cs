/*
 * Supplies English, German or Hungarian text for the replacement PC screens, using the language
 * given to the constructor.
 */
using LANBEVIA.Core.Services;

namespace LANBEVIA.App.Services;

internal sealed class ReplacementPcText(string language)
{
    /// <summary>
    /// Matching ignores case and accepts either the code or the English name. For example, "DE" or
    /// "german" gives German, while "fr" or "en-US" falls back to English.
    /// </summary>
    public string Pick(string en, string de, string hu) =>
        language.ToLowerInvariant() switch { "de" or "german" => de, "hu" or "hungarian" => hu, _ => en };
    public string Title => Pick("Replacement PC", "Ersatz-PC", "Csere PC");
    /// <summary>
    /// Each hub state has its own label. An undefined enum value throws ArgumentOutOfRangeException
    /// instead of showing any text.
    /// </summary>
    public string State(ReplacementPcHubState state) => state switch
    {
        ReplacementPcHubState.Unconfigured => Pick("Current profile", "Aktuelles Profil", "Jelenlegi profil"),
        ReplacementPcHubState.DestinationPrepared => Pick("Prepared; offline", "Vorbereitet; offline", "Előkészítve; offline"),
        ReplacementPcHubState.RetirementPending => Pick("Retirement pending; offline", "Stilllegung ausstehend; offline", "Leállítás folyamatban; offline"),
        ReplacementPcHubState.Retired => Pick("Old hub retired", "Alter PC stillgelegt", "Régi központ leállítva"),
        ReplacementPcHubState.ImportPending => Pick("Import incomplete; recovery required", "Import unvollständig; Wiederherstellung erforderlich", "Import hiányos; helyreállítás szükséges"),
        ReplacementPcHubState.Imported => Pick("Imported; offline", "Importiert; offline", "Importálva; offline"),
        ReplacementPcHubState.Activated => Pick("Replacement activated", "Ersatz-PC aktiviert", "Csere PC aktiválva"),
        _ => throw new ArgumentOutOfRangeException(nameof(state)),
    };
}
