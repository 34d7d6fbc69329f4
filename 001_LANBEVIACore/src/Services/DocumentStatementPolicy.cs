using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.Core.Services;

/// <summary>
/// Provides one PDF-safe source of user-editable confirmation text. Please change these declarations
/// rather than adding literal confirmation strings to individual presentation layers.
/// </summary>
public static class DocumentStatementPolicy
{
    /// <summary>Default signer statement shown with every per-signature confirmation checkbox.</summary>
    public const string DefaultText =
        "Ich bestätige mit meiner Unterschrift, dass die Reinigung und Desinfektion entsprechend den Vorgaben der Arbeitsanweisung durchgeführt und abgeschlossen wurde.";

    /// <summary>Default checkbox statement used when no custom confirmation is defined.</summary>
    public const string DefaultCheckboxText =
        "Ich bestätige, dass die markierten Punkte durchgeführt und abgeschlossen wurden.";

    /// <summary>Maximum characters accepted by UI and data validation; deliberately multiline-capable.</summary>
    public const int MaximumTextLength = 4000;

    /// <summary>Returns the configured signer statement or the backward-compatible default.</summary>
    /// <returns>Never null, so PDF flattening and multilingual UI caches cannot mistake empty data for absence.</returns>
    /// <param name="language">Signer UI language; not used for the returned text.</param>
    public static string SigningText(LANBEVIADataSet data, string? language = null) => data?.SigningConfirmationText ?? DefaultText;

    /// <summary>Returns the configured checkbox text or the backward-compatible checkbox default.</summary>
    /// <returns>Never null.</returns>
    public static string CheckboxText(LANBEVIADataSet data, string? language = null) => data?.CheckboxConfirmationText ?? DefaultCheckboxText;

    /// <summary>Normalizes and validates a persisted setting before save or deserialize.</summary>
    /// <returns>Null when not supplied by an older settings file.</returns>
    public static string? ValidateSetting(string? text)
    {
        // Null means the setting is absent and keeps the default; whitespace becomes an empty
        // string, which is a deliberate blank statement.
        if (text is null) return null;
        // The length is checked before the whitespace test, so text that is too long is rejected
        // even if it is blank.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(text.Length, MaximumTextLength, nameof(text));
        return string.IsNullOrWhiteSpace(text) ? "" : text;
    }

    /// <summary>
    /// Captures the statement active at signing time so later settings cannot alter historical proof.
    /// </summary>
    public static SignatureConfirmation CaptureSnapshot(LANBEVIADataSet data, SignatureConfirmation confirmation, string? language = null) =>
        confirmation.HasStatementSnapshot ? confirmation : confirmation with
        {
            HasStatementSnapshot = true,
            DisplayText = SigningText(data, language),
            CheckboxStatementText = CheckboxText(data, language)
        };
}
