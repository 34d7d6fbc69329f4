using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;

namespace LANBEVIA.App;

// Signing, backup and restore, the update prompt and the replacement-PC host.
public partial class MainPage
{
    /// <summary>
    /// Sign button of the desktop inspector, the command bar and the tablet toolbars. Runs one
    /// signing pass on the selected field: checks, signer name, date, signature, review, then
    /// DocumentWorkflowService.ConfirmSignatureAsync. A draft keeps name, date and ink until the
    /// confirmation is saved, so an interrupted pass resumes.
    /// </summary>
    private async void OnSignClicked(object? sender, EventArgs e)
    {
        if (_signingInProgress || _restoringBackup || !EnsureDocumentSelected()) return;
        _signingInProgress = true;
        (Guid Occurrence, Guid Area, TaskReservationCapture Claim)? reservation = null;
        try
        {
            var document = _selectedDocument!;
            // A Word document on Windows is prepared as PDF first; its fields are placed again.
            if (await PrepareSelectedWordForSigningAsync()) return;
            await WaitForFieldSavesAsync();
            var task = _recurringSigningTask;
            if (!await EnsureSigningProtocolAsync(document) || !await ConfirmTabletSigningConditionsAsync()
                || (task is null && !await ValidateLocalSigningFilesAsync(document)))
                return;
            var selected = SelectedArea()
                ?? document.Areas.FirstOrDefault(area => area.Id == PreferredAreaIdForDocument(document));
            if (selected is null)
            {
                await DisplayAlert(Texts.MissingAreaTitle, Texts.MissingAreaMessage, "OK");
                return;
            }
            var area = PreferredSignatureAreaForSigning(selected) ?? selected;
            if (!CanStartLegacyRecurringSigning(document, area)) return;
            // A recurring task's field is reserved on the PC for this pass, so no other tablet
            // signs it meanwhile; without the PC the capture goes ahead offline.
            if (task is not null)
            {
                try
                {
                    if (await _lanSync.ReserveRecurringFieldAsync(task.OccurrenceId, area.Id) is { } claim)
                        reservation = (task.OccurrenceId, area.Id, claim);
                }
                catch (TaskReservationConnectionException offline)
                {
                    MessageLabel.Text = offline.Message;
                }
            }

            var revision = task?.WeekKey.TemplateRevision ?? await DocumentSigningRevision.CreateAsync(document);
            var draft = await _draftStore.ReadAsync(document.Id, revision);
            var name = await ChooseSignerNameAsync(draft?.Confirmation.SignerName);
            if (string.IsNullOrWhiteSpace(name)) return;
            var datePage = new SigningDatePage(Texts.DateTitle, Texts.Next, Texts.Cancel, draft?.Confirmation.DateText);
            await Navigation.PushModalAsync(datePage);
            var date = await datePage.Result;
            if (string.IsNullOrWhiteSpace(date))
            {
                MessageLabel.Text = SigningDateRequiredText();
                return;
            }

            var confirmation = (draft?.Confirmation ?? new SignatureConfirmation()) with
            {
                AreaId = area.Id,
                SignerName = name.Trim(),
                DateText = task is null ? date : "",
                DeviceId = _lanSync.LocalDeviceId,
                DeviceName = DeviceInfo.Name,
                ExpectedDocumentRevision = revision
            };
            _activeSigningDraft = new SigningDraft(document.Id, revision, confirmation, DateTimeOffset.UtcNow)
            {
                InkQualityApproved = draft?.InkQualityApproved ?? true
            };
            async Task SaveInkDraftAsync(string ink)
            {
                _activeSigningDraft = _activeSigningDraft! with
                {
                    Confirmation = confirmation with { SignatureImageBase64 = ink },
                    SavedAt = DateTimeOffset.UtcNow
                };
                await _draftStore.SaveAsync(_activeSigningDraft);
            }
            await _draftStore.SaveAsync(_activeSigningDraft);
            var restoredInk = draft?.Confirmation.SignatureImageBase64 is { Length: > 0 } ink ? ink : null;
            var signature = await CapturePersonalSignatureInkAsync(default!, confirmation.SignerName, SaveInkDraftAsync, restoredInk);
            if (signature is null) return;
            if (!SignatureImageLooksUsable(signature))
            {
                await DisplayAlert(Texts.SignButton, SignaturePadRequiredText(), "OK");
                return;
            }

            // The review page stays open until it is closed here.
            var depth = Navigation.ModalStack.Count;
            var review = await ShowSigningReviewAsync(area, default!);
            while (Navigation.ModalStack.Count > depth) await Navigation.PopModalAsync();
            if (review is null) return;

            confirmation = confirmation with
            {
                SignatureImageBase64 = signature,
                DisplayText = review.DisplayText,
                CheckedAreaIds = review.CheckedAreaIds,
                ConfirmedAt = DateTimeOffset.UtcNow
            };
            if (task is not null)
            {
                var claimed = confirmation with { ReservationClaim = reservation?.Claim };
                await Task.Run(() => _recurringTasks.CaptureForDeliveryAsync(task.OccurrenceId, claimed));
                // The signed field keeps its lease until the PC has reviewed the capture.
                reservation = null;
                await _draftStore.DeleteAsync(document.Id);
                _activeSigningDraft = null;
                await FlushWhenOnlineAsync(keepStatusMessage: true, showSendErrors: false);
                await PresentSavedRecurringTaskAsync(task);
                return;
            }
            var signed = await Task.Run(() => _workflow.ConfirmSignatureAsync(document.Id, confirmation));
            await _draftStore.DeleteAsync(document.Id);
            _activeSigningDraft = null;
            _selectedDocument = signed;
            MessageLabel.Text = string.Format(Texts.SignedMessage, signed.OriginalFileName);
            NotifyDurableSigningSave();
            await RefreshAsync(signed.Id, false);
            ShowAndroidSignedComplete(signed);
            await FlushWhenOnlineAsync(keepStatusMessage: true, showSendErrors: false);
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(ex);
        }
        finally
        {
            // Leaving the pass without signing hands the field back.
            if (reservation is { } held)
            {
                try
                {
                    await _lanSync.ReleaseRecurringReservationAsync(held.Occurrence, held.Area, held.Claim);
                }
                catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException
                    or System.Security.Authentication.AuthenticationException or OperationCanceledException)
                {
                    // The lease runs out on the PC by itself.
                }
            }
            _signingInProgress = false;
            UpdateSignedDocumentCommand();
        }
    }

    private async Task<string?> PromptBackupPasswordAsync(bool forBackup)
    {
        var page = new LANBEVIA.Views.BackupPasswordPage((int)_language, _appSettings.LightModeEnabled, forBackup,
            () => Navigation.PopModalAsync());
        await Navigation.PushModalAsync(page);
        return await page.Result;
    }

    /// <summary>
    /// Writes a workspace backup while no writer is active; returns the archive path.
    /// </summary>
    private async Task<string> CreateIdleWorkspaceBackupAsync(string? password)
    {
        var archive = "";
        await RunWorkspaceBackupMaintenanceAsync(token => RunWorkspaceExclusiveAsync(
            async owned => archive = await _backup.CreateAsync(owned, password), token));
        return archive;
    }

    private Task RestoreWorkspaceBackupAsync(string path, string? password) =>
        RunWorkspaceBackupMaintenanceAsync(
            token => RunWorkspaceExclusiveAsync(owned => _backup.RestoreAsync(path, owned, password), token),
            async () =>
            {
                _previewService.ClearCache();
                _selectedDocument = null;
                _selectedAreaId = null;
                await RefreshAsync(null, false);
            });

    /// <summary>
    /// Asks whether to install the found update now; the update notice shows the progress after
    /// that.
    /// </summary>
    private async Task<bool> ShowUpdatePromptAsync(UpdateCheckResult result, string? releaseNotes)
    {
        var message = UpdateFormat("Version {0}", result.LatestVersion)
            + (string.IsNullOrWhiteSpace(releaseNotes) ? "" : "\n\n" + releaseNotes);
        if (!await DisplayAlert(UpdateText("Update available"), message, UpdateText("Update now"), UpdateText("Later")))
        {
            HideUpdatePrompt();
            return false;
        }
        SetUpdatePromptBusy(UpdateText("Ready."));
        return true;
    }

    private void SetUpdatePromptBusy(string status)
    {
        UpdateToastStatusLabel.Text = status;
        UpdateToastOverlay.IsVisible = true;
    }

    private void HideUpdatePrompt() => UpdateToastOverlay.IsVisible = false;

    private string UpdateSourceCaption(string releaseChannel) =>
        new ReleaseChannelService().Channels.FirstOrDefault(channel =>
            string.Equals(channel.Name, releaseChannel, StringComparison.OrdinalIgnoreCase)) is { } option
            ? $"{option.Name} | {CustomerUiText.Get(option.Description, _language.ToString())}"
            : releaseChannel;

    /// <summary>
    /// Chooses the release channel; the Local channel takes a manifest URL.
    /// </summary>
    private async Task ConfigureUpdateSourceAsync()
    {
        if (!await VerifyAdminPinAsync()) return;
        var channels = new ReleaseChannelService().Channels;
        var title = CustomerUiText.Get("Update source", _language.ToString());
        var choice = await DisplayActionSheet(title, Texts.Cancel, null, channels.Select(channel => UpdateSourceCaption(channel.Name)).ToArray());
        if (channels.FirstOrDefault(channel => UpdateSourceCaption(channel.Name) == choice) is not { } selected) return;
        if (selected.Name == "Local")
        {
            var url = await DisplayPromptAsync(title, CustomerUiText.Get("Manifest URL", _language.ToString()), Texts.Save,
                Texts.Cancel, "https://", initialValue: _appSettings.UpdateEndpoint);
            if (url is null) return;
            _appSettings.UpdateEndpoint = url;
        }
        _appSettings.ReleaseChannel = selected.Name;
        MessageLabel.Text = title + ": " + UpdateSourceCaption(_appSettings.ReleaseChannel);
    }

    /// <summary>
    /// Installs the replacement-PC host of a hub started with a replacement-PC context.
    /// </summary>
    private void InitializeReplacementPcHost(ReplacementPcStartupContext context,
        ReplacementPcDestinationProfileLauncher? launcher,
        Func<Func<CancellationToken, Task>, CancellationToken, Task>? runSafeOperation,
        ReplacementPcDestinationProfileService? preservedProfileLocator)
    {
        if (!_lanSync.IsHub) return;
        InitializeReplacementPc(context.Protector);
        preservedProfileLocator ??= context.PreservedProfileLocator;
        // The restart runs this executable again once the server has drained, then this process quits.
        launcher ??= new ReplacementPcDestinationProfileLauncher(preservedProfileLocator, context.ProfileProtectorFactory,
            Environment.ProcessPath ?? "", _ => _replacementPcFacade!.StopServerAndDrainAsync(),
            () => MainThread.InvokeOnMainThreadAsync(() => Application.Current?.Quit()));
        ConfigureReplacementPcUi(runSafeOperation ?? RunReplacementPcHostMaintenanceAsync, launcher,
            preservedProfileLocator);
        // A start into a prepared profile continues with that profile.
        if (context.Selection is not null) _replacementPcSession!.BindSelectedStartup(context);
    }

    /// <summary>
    /// Opens the replacement-PC page before the normal hub starts when the handover state asks for
    /// it; returns whether it did.
    /// </summary>
    private async Task<bool> TryOpenReplacementPcBeforeStartupAsync()
    {
        if (_replacementPcSession is null) return false;
        var route = new ReplacementPcStartupRoute(await _replacementPcSession.ReadStatusAsync());
        if (!route.OpenBeforeNormalStartup) return false;
        await OpenReplacementPcPageCoreAsync();
        return true;
    }

    private async Task OpenReplacementPcPageCoreAsync()
    {
        var page = new ReplacementPcPage(_replacementPcSession!, _language.ToString(), _appSettings.LightModeEnabled,
            () => Navigation.PopModalAsync(),
            new ReplacementPcFilePickers((current, _) => _folderPicker.PickFolderAsync(current), PickHandoverFilePathAsync));
        await Navigation.PushModalAsync(page);
        await page.InitializeAsync();
    }

    /// <summary>
    /// Runs a replacement-PC step as the page's maintenance owner with every background writer
    /// paused.
    /// </summary>
    private Task RunReplacementPcHostMaintenanceAsync(Func<CancellationToken, Task> operation, CancellationToken token = default) =>
        RunMainPageMaintenanceOwnedAsync(WithReplacementPcMaintenancePause(operation), token);

    private static bool SameReplacementPcRoot(string first, string second) => string.Equals(
        Path.GetFullPath(first).TrimEnd('\\', '/'),
        Path.GetFullPath(second).TrimEnd('\\', '/'),
        StringComparison.OrdinalIgnoreCase);

    private void SetReplacementPcTrayMaintenancePause(Func<CancellationToken, Task<IAsyncDisposable>> pause) =>
        _replacementPcTrayPause = pause;

    private Func<CancellationToken, Task<IAsyncDisposable>>? _replacementPcTrayPause;

    /// <summary>
    /// Pauses the page's background writers and the tray receiver's maintenance; disposing the
    /// handle resumes both.
    /// </summary>
    private async Task<IAsyncDisposable> PauseReplacementPcHostBackgroundAsync(CancellationToken token)
    {
        var background = await PauseGuidedHostBackgroundCoreAsync(token, true);
        try
        {
            return new ReplacementPcBackgroundOwners(background,
                _replacementPcTrayPause is { } pause ? await pause(token) : null);
        }
        catch
        {
            await background.DisposeAsync();
            throw;
        }
    }

    private Task ReleaseReplacementPcHostBackgroundAsync()
    {
        if (IsWorkspaceActive && !_restoringBackup && !GuidedPairingBlocksBackgroundResume) StartAutoCloudSyncLoop();
        return Task.CompletedTask;
    }
}
