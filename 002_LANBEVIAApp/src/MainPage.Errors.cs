/*
 * Turns exceptions into customer-facing error output for the main page. ShowErrorAsync may record
 * the exception in the crash log, then gets localised text from FriendlyErrorMessage, which it
 * writes to MessageLabel and also shows in an alert. FriendlyErrorMessage checks for signing-step
 * rejections first, then for signature-stamping failures by message text, and otherwise falls back
 * to CustomerUiText.
 */
using LANBEVIA.App.Services;
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace LANBEVIA.App;

public partial class MainPage : ContentPage
{
    private async Task ShowErrorAsync(Exception exception)
    {
        // Logging is skipped until workspace recovery has completed and while a backup restore
        // runs. IO and access failures from the log are swallowed so the alert still appears.
        if (_workspaceRecoveryCompleted && !_restoringBackup)
        {
            try
            {
                await _crashLog.RecordAsync(exception);
            } catch (Exception crashLogException) when (crashLogException is IOException or UnauthorizedAccessException)
            {
                // Failing to log an already handled exception must not hide
                // the original customer-visible error.
            }
        }
        var friendlyMessage = FriendlyErrorMessage(exception);
        MessageLabel.Text = friendlyMessage;
        await DisplayAlert(Texts.ErrorTitle, friendlyMessage, "OK");
    }

    // Localise error messages here, where the UI language is known.
    private string FriendlyErrorMessage(Exception exception)
    {
        if (exception is Core.Services.SigningStepRejectedException rejected)
        {
            // German maps to "de", Hungarian to "hu", and any other language to "en".
            return Core.Services.SigningStepText.Describe(
                rejected.Decision,
                _language == AppLanguage.German ? "de" : _language == AppLanguage.Hungarian ? "hu" : "en");
        }

        var message = exception.Message;
        // The match is on English message fragments, ignoring case; a message without either
        // fragment goes to the generic fallback.
        if (message.Contains("captured signature image", StringComparison.OrdinalIgnoreCase)
            || message.Contains("could not be stamped with the signature", StringComparison.OrdinalIgnoreCase))
        {
            // Signature stamping failures get an explicit sign-again guide
            // in the customer-facing language.
            return _language switch
            {
                AppLanguage.German => "Die Unterschrift konnte nicht korrekt in das PDF geschrieben werden. Bitte erneut unterschreiben. Das Dokument wurde nicht als signiert gespeichert.",
                AppLanguage.Hungarian => "Az aláírást nem sikerült megfelelően a PDF-be írni. Kérjük, írja alá újra. A dokumentum nem lett aláírtként mentve.",
                _ => "The signature could not be written correctly into the PDF. Please sign again. The document was not saved as signed."
            };
        }

        // The fallback gets the enum member's name, such as "German", not a code like "de".
        return CustomerUiText.DescribeError(exception, _language.ToString());
    }
}
