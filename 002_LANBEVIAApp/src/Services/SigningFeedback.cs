/*
 * Turns a save result into a localized notification for the signing screen, optionally confirming
 * a durable local save with a haptic pulse. The haptic step runs only after a local commit and
 * when the current options enable it. Any exception from it is folded into the returned flag
 * rather than thrown.
 */
namespace LANBEVIA.App.Services;

public readonly record struct SigningDocumentSaveResult(bool LocalDocumentCommitted, bool PcReceipt);

public sealed record SigningSaveNotification(
    string Text, bool LocalDocumentCommitted, bool PcReceipt, bool HapticPerformed);

public sealed class DurableSigningFeedback(
    ISigningHaptics haptics, Func<SigningComfortOptions> options)
{
    public SigningSaveNotification Notify(
        SigningDocumentSaveResult result, string languageCode = "en")
    {
        var text = SigningInterfaceText.For(languageCode);
        // A failed local commit returns the failure text and skips the options and haptics
        // entirely.
        if (!result.LocalDocumentCommitted)
            return new SigningSaveNotification(text.Failed, false, false, false);

        var performed = false;
        try
        {
            if (options().DurableSaveHaptics)
            {
                // Best-effort, never a blocker or second source of data truth.
                haptics.Success();
                performed = true;
            }
        }
        catch (Exception)
        {
            performed = false;
        }
        return new SigningSaveNotification(
            result.PcReceipt ? text.Received : text.Queued,
            true, result.PcReceipt, performed);
    }
}

public sealed class MauiSigningHaptics : ISigningHaptics
{
    public void Success()
    {
        // Throwing here lets Notify report HapticPerformed as false on devices without haptics.
        if (!Microsoft.Maui.Devices.HapticFeedback.Default.IsSupported)
            throw new NotSupportedException("Haptics are not available on this device.");
        Microsoft.Maui.Devices.HapticFeedback.Default.Perform(
            Microsoft.Maui.Devices.HapticFeedbackType.Click);
    }
}
