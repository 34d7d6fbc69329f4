/*
 * Runs three modal flows for the main page: capturing signature ink, checking for and installing
 * app updates, and choosing a PC for guided pairing. Signature capture builds a localized capture
 * page from the active signing draft and selected document, then waits for the page's result. The
 * update check is guarded by `_updateOperationRunning` and disables the navigation buttons until
 * its finally block runs. PC choice starts from a choice page and branches to QR scanning, a
 * manual entry page, or nearby discovery that can be cancelled through the token.
 */
using Microsoft.Extensions.DependencyInjection;
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using SkiaSharp;
using System.IO.Compression;
using System.Linq;
using Controls = Microsoft.Maui.Controls;
using System.Threading;
using ZXing.Net.Maui;

namespace LANBEVIA.App;

public partial class MainPage
{
    /// <summary>
    /// Builds the capture page from localized strings, the active draft and the selected document,
    /// pushes it modally, and returns whatever the page's Completion task yields. A reference
    /// preview is created only on Android. When `saveInk` is given, it is wrapped so the page's
    /// quality flag is stored on the draft before the ink is saved.
    /// </summary>
    private async Task<string?> CapturePersonalSignatureInkAsync(SignatureArea? slot, string defaultName, Func<string, Task>? saveInk = null, string? restoredInk = null)
    {
        var page = new SignatureCapturePage(
            SignaturePadTitleText(),
            SignaturePadHintText(),
            SignaturePadClearText(),
            Texts.Cancel,
            SignaturePadUseText(),
            SignaturePadRequiredText(),
            SignaturePadQualityText(),
            restoredInk,
            saveInk,
            SafeText("Thin", "Dünn", "Vékony"),
            SafeText("Normal", "Normal", "Normál"),
            SafeText("Thick", "Dick", "Vastag"),
            _activeSigningDraft?.Confirmation.SignerName ?? "",
            _selectedDocument?.OriginalFileName ?? "",
            _selectedDocument is null ? "" : DepartmentName(_selectedDocument.Sector),
            _selectedDocument?.RecurrenceWorkDate ?? DateTime.Now.ToString("dd.MM.yyyy"),
            SigningStatementText(),
            DeviceInfo.Platform == DevicePlatform.Android ? await CreateSigningReferencePreviewAsync() : null,
            SafeText("Details", "Angaben", "Adatok"),
            SafeText("Confirm", "Bestätigen", "Megerősítés"),
            SafeText("Undo last stroke", "Letzten Strich rückgängig machen", "Utolsó vonás visszavonása"),
            _activeSigningDraft?.InkQualityApproved ?? true,
            saveInk is null ? null : async (ink, qualityApproved) =>
            {
                // Records are immutable, so `with` makes a copy carrying the new quality flag and
                // replaces the draft before `saveInk` runs.
                if (_activeSigningDraft is not null) _activeSigningDraft = _activeSigningDraft with { InkQualityApproved = qualityApproved };
                await saveInk(ink);
            },
            SafeText("The signature could not be saved. Try again.", "Unterschrift konnte nicht gespeichert werden. Erneut versuchen.", "Az aláírás nem menthető. Próbálja újra."),
            SigningComfort.Read(),
            LanguageCode(_language));
        await Navigation.PushModalAsync(page);
        // Completion is awaited only after the push, so the caller resumes when the page finishes
        // rather than when it appears.
        return await page.Completion;
    }

    /// <summary>
    /// `automatic` marks a background check; the presentation policy uses it to pick a message and
    /// action, and failure handling uses it as well.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool automatic)
    {
        // A second call while one is running returns at once without touching the UI. The flag is
        // cleared only in the outer finally block.
        if (_updateOperationRunning)
        {
            return;
        }
        _updateOperationRunning = true;
        NavMenuButton.IsEnabled = false;
        NavUpdateButton.IsEnabled = false;
        // Stays false until the user accepts the prompt. On failure, `automatic &&
        // !installStarted` then reports a failed install like a manual check, even if the check
        // began automatically.
        bool installStarted = false;
        try
        {
            try
            {
                MessageLabel.Text = UpdateText("Checking updates...");
                UpdateToastStatusLabel.Text = UpdateText("Checking...");
                UpdateCheckResult result = await _updates.CheckAsync(default);
                UpdatePresentationDecision decision = UpdatePresentationPolicy.ForSuccessfulCheck(result, automatic, _language.ToString());
                MessageLabel.Text = decision.Message;
                if (decision.Action == UpdatePromptAction.None)
                {
                    HideUpdatePrompt();
                    return;
                }
                if (decision.Action == UpdatePromptAction.ShowUpToDateAlert)
                {
                    HideUpdatePrompt();
                    await DisplayAlert(UpdateText("Updates"), decision.Message, "OK");
                    return;
                }
                // A false result from the prompt means the user declined, so nothing is backed up
                // or downloaded.
                if (!await ShowUpdatePromptAsync(result, decision.ReleaseNotes))
                {
                    MessageLabel.Text = UpdateText("Update postponed.");
                    return;
                }

                installStarted = true;
                SetUpdatePromptBusy(UpdateText("Backing up..."));
                // The workspace backup runs before the download, so a failing backup goes to the
                // catch block and nothing is installed.
                await CreateIdleWorkspaceBackupAsync(null);
                SetUpdatePromptBusy(UpdateText("Backup done."));
                MessageLabel.Text = UpdateText("Downloading...");
                SetUpdatePromptBusy(UpdateFormat("Downloading... {0}%", 0));
                DownloadedUpdate download = await _updates.DownloadAsync(result, new Progress<double>(progress =>
                {
                    // Progress is a fraction. A value of 1 or more means verified, 0.99 or more
                    // means verifying, and anything lower is shown as a rounded percent. For
                    // example, 0.456 becomes 46%.
                    if (progress >= 1d)
                    {
                        MessageLabel.Text = UpdateText("Verified.");
                        SetUpdatePromptBusy(UpdateText("Verified."));
                        return;
                    }
                    if (progress >= 0.99)
                    {
                        MessageLabel.Text = UpdateText("Verifying...");
                        SetUpdatePromptBusy(UpdateText("Verifying..."));
                        return;
                    }
                    double percent = Math.Round(progress * 100d);
                    MessageLabel.Text = UpdateFormat("Downloading... {0}%", percent);
                    SetUpdatePromptBusy(UpdateFormat("Downloading... {0}%", percent));
                }), default);
                // On Windows the installer asks for system approval, so the text tells the user to
                // approve that prompt instead of saying the app is installing.
                if (DeviceInfo.Platform == DevicePlatform.WinUI)
                {
                    SetUpdatePromptBusy(UpdateText("Approve Windows prompt..."));
                    MessageLabel.Text = UpdateText("Approve the Windows update prompt.");
                }
                else
                {
                    SetUpdatePromptBusy(UpdateText("Installing..."));
                    MessageLabel.Text = UpdateText("Installing...");
                }
                await _updates.InstallAsync(download, default);
                if (DeviceInfo.Platform == DevicePlatform.WinUI)
                {
                    SetUpdatePromptBusy(UpdateText("Restarting..."));
                    // The 900 ms pause leaves the "Restarting..." text visible before the app
                    // quits.
                    await Task.Delay(900);
                    Controls.Application.Current?.Quit();
                }
                else
                {
                    HideUpdatePrompt();
                    MessageLabel.Text = UpdateText("Complete the Android installation, then tap Open.");
                }
            }
            catch (Exception ex)
            {
                // Keeps a timestamped failure description in `_lastUpdateError`, separate from the
                // crash log.
                _lastUpdateError = $"{DateTimeOffset.Now:g}{Environment.NewLine}{CrashLogService.DescribeFailure(ex)}";
                UpdatePresentationDecision failure = UpdatePresentationPolicy.ForFailedCheck(ex, automatic && !installStarted, _language.ToString());
                MessageLabel.Text = failure.Message;
                // For None or Hide, the error is only written to the crash log, with file and
                // permission errors swallowed, and no alert is shown. Any other action hides the
                // prompt and shows the error.
                if (failure.Action is UpdatePromptAction.None or UpdatePromptAction.Hide)
                {
                    try
                    {
                        await _crashLog.RecordAsync(ex, default);
                    }
                    catch (Exception recordError) when (recordError is IOException or UnauthorizedAccessException)
                    {
                    }
                    HideUpdatePrompt();
                    return;
                }
                HideUpdatePrompt();
                await ShowErrorAsync(ex);
            }
        }
        finally
        {
            // Runs on every path, including the early returns, so the guard and the buttons are
            // always restored.
            _updateOperationRunning = false;
            NavMenuButton.IsEnabled = true;
            NavUpdateButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Returns the selected PC, or null when no choice is made or the choice is unrecognized.
    /// Cancelling the token throws OperationCanceledException.
    /// </summary>
    private async Task<NearbyPcSelection?> ChooseGuidedPcAsync(
        int language,
        bool light,
        bool worksite,
        CancellationToken token,
        Action<NearbyPcSelection> scanFirstAccepted)
    {
        var page = new GuidedPcChoicePage(language, light, worksite);
        // Clears any earlier QR attempt so a stale selection is not reused.
        _guidedPairingQrAttempt?.Clear();
        GuidedPcChoice? choice = await ShowGuidedChildPageAsync(page, page.Completion, page.Cancel, token);
        token.ThrowIfCancellationRequested();
        if (choice == GuidedPcChoice.ScanQr)
        {
            // The scan-first flow requires the owned scanner and throws NotSupportedException
            // without it; each scanned candidate is checked by ValidateScanFirstAsync.
            GuidedPairingQrSelection? qrSelection = await GuidedPairingScanFirst.ChooseAsync(
                _guidedPairingScanFirst ?? throw new NotSupportedException("An owned invitation scanner is required."),
                (candidate, scannerToken) => ValidateScanFirstAsync(candidate, scannerToken),
                token);
            // The attempt is given the selection even when it is null.
            _guidedPairingQrAttempt?.Select(qrSelection);
            return qrSelection?.Pc;
        }
        if (choice == GuidedPcChoice.Manual)
        {
            var manualPage = new GuidedManualPcPage(language, light, worksite);
            return await ShowGuidedChildPageAsync(manualPage, manualPage.Completion, manualPage.Cancel, token);
        }
        if (choice != GuidedPcChoice.Nearby)
        {
            return null;
        }
        // Snapshot of the modal pages present before discovery, handed to PopToCurrentAsync
        // together with the cancel task.
        HashSet<Page> existing = Navigation.ModalStack.ToHashSet();
        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside the
        // token's callback.
        var cancelled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void DismissNearbyPicker() => _ = PopToCurrentAsync(cancelled.Task, existing);
        // When the token is cancelled, this completes the cancel task and schedules a pop on the
        // main thread, because the callback may run on another thread.
        CancellationTokenRegistration registration = token.Register(() =>
        {
            cancelled.TrySetResult();
            _ = MainThread.InvokeOnMainThreadAsync(
                async () => await PopToCurrentAsync(cancelled.Task, existing));
        });
        try
        {
            token.ThrowIfCancellationRequested();
            Task<NearbyPcSelection?> discovery = SelectNearbyPcAsync();
            // The cancelled task is completed by the cancellation registration, so either
            // discovery or a cancel ends this wait.
            Task winner = await Task.WhenAny(discovery, cancelled.Task);
            if (ReferenceEquals(winner, cancelled.Task))
            {
                // Discovery may still be running after a cancel, so the picker is dismissed again
                // every 20 ms until discovery's task completes.
                while (!discovery.IsCompleted)
                {
                    DismissNearbyPicker();
                    await Task.WhenAny(discovery, Task.Delay(20));
                }
            }
            NearbyPcSelection? nearby = await discovery;
            // After a cancelled wait, this throws instead of returning the discovery result.
            token.ThrowIfCancellationRequested();
            return nearby;
        }
        finally
        {
            // Disposing the registration keeps the cancel callback from popping pages after the
            // method has returned.
            registration.Dispose();
        }
    }
}
