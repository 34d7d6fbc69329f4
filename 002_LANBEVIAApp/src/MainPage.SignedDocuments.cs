using System.Linq;
using System.Runtime.ExceptionServices;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.App;

public partial class MainPage : ContentPage
{
    private void RefreshTabletOfflineAvailability(bool startChecks = true)
    {
        if (_tabletOffline is null)
        {
            return;
        }

        var today = DateOnly.FromDateTime(DateTime.Now);
        var offlineDocuments = _data.Documents.Where(document =>
            DepartmentVisibilityPolicy.IsDocumentVisible(_data, document.Sector)
            && DocumentWorkflowService.IsDocumentAvailableOnTablet(document, today)).ToArray();
        var readiness = offlineDocuments
            .Select(document => _localSigningPreflight.GetCachedResult(document))
            .ToArray();
        // Passing false refreshes the label from cached results only, without queuing further
        // checks.
        if (startChecks)
        {
            // readiness is built index-for-index from offlineDocuments, so the same index names
            // the same document in both arrays.
            for (var index = 0; index < offlineDocuments.Length; index++)
            {
                if (readiness[index] is null)
                {
                    QueueOfflineReadinessCheck(offlineDocuments[index]);
                }
            }
        }

        // Label priority: the first known not-ready document wins; otherwise any unchecked
        // document shows the pending text (null), and only when every document is ready does the
        // first result speak for all. No visible offline documents leaves the label empty.
        _tabletOffline.Text = readiness.Length == 0
            ? ""
            : OfflineReadinessText(readiness.FirstOrDefault(result => result is not null && !result.IsReady)
                ?? (readiness.Any(result => result is null) ? null : readiness[0]));
    }
    private async Task<bool> ValidateLocalSigningFilesAsync(LANBEVIADocument document)
    {
        MessageLabel.Text = OfflineReadinessText(null);
        var readiness = await _localSigningPreflight.VerifyForSigningAsync(document);
        if (readiness.IsReady)
        {
            var cached = _localSigningPreflight.GetCachedResult(document);
            // A pass from the verifier counts only if the cache agrees; a missing or not-ready
            // cached entry turns the result into Indeterminate, so signing proceeds only when both
            // checks say ready.
            if (cached is null || !cached.IsReady) readiness = new(LocalSigningStatus.Indeterminate);
        }
        MessageLabel.Text = OfflineReadinessText(readiness);
        if (readiness.IsReady) return true;
        await DisplayAlert(Texts.SignButton, OfflineReadinessText(readiness) + "\n\n" + SafeText(
            "Saved documents and unfinished signatures are unchanged.",
            "Gespeicherte Dokumente und unfertige Unterschriften bleiben unverändert.",
            "A mentett dokumentumok és befejezetlen aláírások változatlanok."), "OK");
        return false;
    }
    private void AttachFieldSaveCloseGuard()
    {
#if WINDOWS
        // The flag keeps the handler from being added twice; if the native window is not ready
        // yet, nothing is attached and the flag stays false so a later call can retry.
        if (_fieldCloseGuardAttached ||
            (this.GetParentWindow()?.Handler?.PlatformView is not Microsoft.Maui.MauiWinUIWindow nativeWindow)) return;
        _fieldCloseGuardAttached = true;
        nativeWindow.AppWindow.Closing += async (_, args) =>
        {
            SaveWorkspacePresentation();
            // Closing goes ahead at once when no save was ever started, or the last one succeeded
            // with no recorded failure and every pending edit list is empty; anything else holds
            // the window open until saves finish.
            if (_fieldSaveTask is null || (_fieldSaveTask.IsCompletedSuccessfully && _fieldSaveFailure is null &&
                _pendingFieldEdits.Values.All(changes => changes.Count == 0)))
                return;
            // Cancel must be set before the first await, because the close decision is read when
            // the handler yields.
            args.Cancel = true;
            try
            {
                await WaitForFieldSavesAsync();
                // Close runs again after saves complete, so the handler is re-entered and now
                // falls through the early return unless new edits arrived.
                nativeWindow.Close();
            }
            catch (Exception exception)
            {
                // A failed save leaves the window open so unsaved edits are not lost.
                await ShowErrorAsync(exception);
            }
        };
#endif
    }
    private void InitializeSettingsHistory(ILocalDataProtector protector)
    {
        if (DeviceInfo.Platform != DevicePlatform.WinUI)
            return;
        _settingsHistory = new SettingsHistoryService(new JsonDocumentStore(_paths, protector));
        _settingsHistoryAdapter = new SettingsHistoryWorkflowAdapter(_workflow,
            new SettingsHistoryRememberedFieldPreferences(ReadRememberedSizeAsync,
                CompareExchangeRememberedSizeAsync));
    }
    private SettingsHistoryFieldDefaults RememberedHistorySize(SignatureAreaKind kind)
    {
        // Stored sizes are clamped to 0.005–1, so a corrupt or out-of-range preference still
        // yields a usable field size.
        var width = Math.Clamp(ApplicationPreferences.Default.Get($"field-width-{kind}",
            DefaultAreaWidth), 0.005, 1);
        var height = Math.Clamp(ApplicationPreferences.Default.Get($"field-height-{kind}",
            kind == SignatureAreaKind.Date ? 0.025 : DefaultAreaHeight),
            0.005, 1);
        return new SettingsHistoryFieldDefaults(width, height);
    }
    private Task<SettingsHistoryFieldDefaults> ReadRememberedSizeAsync(
        SignatureAreaKind kind, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        lock (_rememberedFieldHistoryGate)
            return Task.FromResult(RememberedHistorySize(kind));
    }
    private Task<bool> CompareExchangeRememberedSizeAsync(SignatureAreaKind kind,
        SettingsHistoryFieldDefaults expected, SettingsHistoryFieldDefaults desired,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        lock (_rememberedFieldHistoryGate)
        {
            // The write happens only if the stored size still equals what the caller read, so
            // concurrent history restores cannot overwrite each other's change; the lock makes the
            // read and both writes one step.
            if (RememberedHistorySize(kind) != expected)
                return Task.FromResult(false);
            ApplicationPreferences.Default.Set($"field-width-{kind}", desired.Width);
            ApplicationPreferences.Default.Set($"field-height-{kind}", desired.Height);
            return Task.FromResult(true);
        }
    }
    private async Task ObserveSettingsHistoryAsync()
    {
        if (_settingsHistory is null || _settingsHistoryAdapter is null ||
            _restoringBackup || Volatile.Read(ref _settingsHistoryModalActive))
            return;
        await _settingsHistoryObservationGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (Volatile.Read(ref _settingsHistoryModalActive))
                return;
            var after = await _settingsHistoryAdapter.CaptureAsync().ConfigureAwait(false);
            var before = _settingsHistorySnapshot;
            // The first observation only records a baseline snapshot; changes are recorded from
            // the second call onward.
            if (before is not null)
                await _settingsHistory.RecordChangesAsync(before, after).ConfigureAwait(false);
            // The snapshot advances only when capture and recording both succeed, so a failed
            // attempt is retried against the same baseline.
            _settingsHistorySnapshot = after;
        }
        catch (Exception)
        {
            // Keep the current settings available; the next safe history attempt can retry.
        }
        finally
        {
            _settingsHistoryObservationGate.Release();
        }
    }
    private async Task OpenSettingsHistoryAsync()
    {
        if (_settingsHistory is null || _restoringBackup || _settingsHistoryAdapter is null)
            return;
        try
        {
            // Set before waiting on the gate so observations starting now back out instead of
            // queueing behind the modal page.
            Volatile.Write(ref _settingsHistoryModalActive, true);
            await _settingsHistoryObservationGate.WaitAsync().ConfigureAwait(true);
            try
            {
                await SettingsHistoryPage.ShowAsync(_settingsHistory,
                    async (target, token) => await _settingsHistoryAdapter.ReadCurrentAsync(target, token),
                    _settingsHistoryAdapter.Handler, (int)_language, _appSettings.LightModeEnabled,
                    page => Navigation.PushModalAsync(page), () => Navigation.PopModalAsync());
                // The history service records each restore itself; the snapshot moves past them so
                // the next observation does not record them again.
                _settingsHistorySnapshot = await _settingsHistoryAdapter.CaptureAsync();
            }
            finally
            {
                _settingsHistoryObservationGate.Release();
            }
        }
        finally
        {
            Volatile.Write(ref _settingsHistoryModalActive, false);
        }
    }
    private bool ShouldOpenSetupWizardOnStartup()
    {
        var hasTrustedWorkstation = _lanSync.ApprovedDevices.Any(device => device.Approved);
        // A hub that already has an approved workstation marks the welcome wizard as dismissed,
        // and that flag is then fed to the auto-open policy below.
        if (_lanSync.IsHub && hasTrustedWorkstation && !_appSettings.WelcomeWizardDismissed)
        {
            _appSettings.WelcomeWizardDismissed = true;
        }
        return SetupWizardPresentationPolicy.ShouldAutoOpen(
            _lanSync.IsHub, _appSettings.IsSetupComplete, _appSettings.WelcomeWizardDismissed,
            hasTrustedWorkstation);
    }

    /// <summary>
    /// A signed document can be opened when it has a signing time and either a stored copy path or
    /// a payload hash from which the copy can be resolved.
    /// </summary>
    private static bool CanOpenSignedDocument(LANBEVIADocument? document) =>
        document?.SignedAt is not null &&
        (!string.IsNullOrWhiteSpace(document.SignedCopyPath) ||
         !string.IsNullOrWhiteSpace(document.SignedPayloadHash));

    private void UpdateSignedDocumentCommand()
    {
        TopOpenSignedButton.IsVisible = DeviceInfo.Platform == DevicePlatform.WinUI &&
            _contextualCommandsHost is null;
        TopOpenSignedButton.IsEnabled = !_openingSignedDocument && !_signingInProgress
            && CanOpenSignedDocument(_selectedDocument);
    }

    private async void OnOpenSignedDocumentClicked(object? sender, EventArgs e)
    {
        if (_openingSignedDocument || _signingInProgress || !CanOpenSignedDocument(_selectedDocument)) return;
        // Captured before the await so a selection change while resolving does not change which
        // document is opened.
        var document = _selectedDocument;
        // The flag and the disabled button block a second click while the first open is still in
        // progress.
        _openingSignedDocument = true;
        UpdateSignedDocumentCommand();
        try
        {
            var resolved = await Task.Run(() => _workflow.ResolveCommittedSignedOutputAsync(document, CancellationToken.None));
            var path = resolved.SignedCopyPath;
            // The path may be resolved yet missing on disk, for example before sync has delivered
            // the file, so existence is checked separately.
            if (string.IsNullOrWhiteSpace(path) || !await Task.Run(() => File.Exists(path)))
            {
                await DisplayAlert(TopOpenSignedButton.Text, SafeText(
                    "The signed file is not available. Sync and try again.",
                    "Die signierte Datei ist nicht verfügbar. Synchronisieren und erneut versuchen.",
                    "Az aláírt fájl nem érhető el. Szinkronizáljon, majd próbálja újra."), "OK");
                return;
            }
            if (!await Launcher.Default.OpenAsync(new OpenFileRequest(Path.GetFileName(path), new ReadOnlyFile(path))))
                await DisplayAlert(TopOpenSignedButton.Text, SafeText(
                    "No application could open the signed file.",
                    "Die signierte Datei konnte mit keiner Anwendung geöffnet werden.",
                    "Nincs alkalmazás az aláírt fájl megnyitásához."), "OK");
        }
        catch (Exception exception)
        {
            await ShowErrorAsync(exception);
        }
        finally
        {
            _openingSignedDocument = false;
            UpdateSignedDocumentCommand();
        }
    }

    private Task<LANBEVIADataSet> LoadSignedSearchSnapshotAsync(CancellationToken token) =>
        _signedSearchOpenService!.LoadSnapshotAsync(token);

    private Button CreateSignedDocumentSearchButton()
    {
        var button = InterfaceButton("search", "", async (_, _) =>
            await OpenSignedDocumentSearchAsync());
        button.AutomationId = "SignedDocumentSearchButton";
        button.WidthRequest = button.HeightRequest = 40;
        _interfaceSignedSearch = button;
        RefreshSignedSearchButton();
        return button;
    }

    private void RefreshSignedSearchButton()
    {
        if (_interfaceSignedSearch is null) return;
        var tooltip = SafeText(
            "Search signed documents",
            "Unterschriebene Dokumente suchen",
            "Aláírt dokumentumok keresése");
        ToolTipProperties.SetText(_interfaceSignedSearch, tooltip);
        SemanticProperties.SetDescription(_interfaceSignedSearch, tooltip);
        _interfaceSignedSearch.IsEnabled = !_signedSearchOpen && !_restoringBackup && !_signingInProgress;
    }

    private async Task OpenSignedDocumentSearchAsync()
    {
        if (_signedSearchOpen || _restoringBackup || _signingInProgress || _signedSearchOpenService is null) return;
        _signedSearchOpen = true;
        RefreshSignedSearchButton();
        try
        {
            await SignedDocumentSearchPage.ShowAsync(
                new SignedDocumentSearchPage(LoadSignedSearchSnapshotAsync,
                    async (result, token) =>
                    {
                        // The prepared file is disposed once the launcher returns, because it is
                        // declared with await using.
                        await using var verified = await _signedSearchOpenService.PrepareAsync(
                            result.Document, token);
                        // A cancellation that arrives during preparation stops the launch from
                        // starting.
                        token.ThrowIfCancellationRequested();
                        if (!await Launcher.Default.OpenAsync(new OpenFileRequest(verified.Title, new ReadOnlyFile(verified.Path))))
                            throw new IOException(SafeText(
                                "The PDF could not be opened.",
                                "PDF konnte nicht geöffnet werden.",
                                "A PDF nem nyitható meg."));
                    },
                    (int)_language, _appSettings.LightModeEnabled),
                item => Navigation.PushModalAsync(item),
                () => Navigation.PopModalAsync());
        }
        catch (Exception exception)
        {
            await ShowErrorAsync(exception);
        }
        finally
        {
            _signedSearchOpen = false;
            RefreshSignedSearchButton();
        }
    }

    private SigningComfortSettings SigningComfort =>
        _signingComfort ??= new SigningComfortSettings(ApplicationPreferences.Default);

    private double TabletTouchTarget() =>
        SigningComfort.Read().WorksiteTouch ? 60 : 48;

    private void NotifyDurableSigningSave()
    {
        if (DeviceInfo.Platform != DevicePlatform.Android) return;
        var result = new DurableSigningFeedback(
            new MauiSigningHaptics(),
            SigningComfort.Read).Notify(
                new SigningDocumentSaveResult(true, false),
                LanguageCode(_language));
        _lastDurableSigningText = result.Text;
        MessageLabel.Text = result.Text;
    }

    private void RefreshMobileSignedDelivery(LANBEVIADataSet snapshot)
    {
        if (DeviceInfo.Platform != DevicePlatform.Android ||
            _mobileSignedDocument is not { } document || !MobileSignedOverlay.IsVisible)
        {
            return;
        }

        // Recurring tasks show their stage text rather than delivery status, and nothing changes
        // if the occurrence is absent from the snapshot.
        if (_recurringSigningTask is { } task)
        {
            if (snapshot.RecurringTaskOccurrences.Any(item => item.Id == task.OccurrenceId))
                MobileSignedDeliveryLabel.Text = RecurringSigningStageText(
                    RecurringTaskPresentation.ForOccurrence(
                        snapshot, task.OccurrenceId, _presentationLocalDate));
            return;
        }

        // Received is shown only when a PC receipt matches this exact queue item, size and hash;
        // the hash is compared case-insensitively and must be 64 characters long. Anything less
        // shows Queued.
        var deliveryRecorded = document.LastSignedQueueItemId != Guid.Empty &&
            document.SignedPayloadHash.Length == 64 &&
            document.SignedPayloadSizeBytes > 0 &&
            snapshot.DeliveryReceipts.Any(receipt =>
                receipt.DocumentId == document.Id &&
                receipt.QueueItemId == document.LastSignedQueueItemId &&
                receipt.Destination == "PC" &&
                receipt.OutputSavedAt is not null &&
                receipt.SizeBytes == document.SignedPayloadSizeBytes &&
                string.Equals(receipt.PayloadHash, document.SignedPayloadHash,
                    StringComparison.OrdinalIgnoreCase));

        var interfaceText = SigningInterfaceText.For(LanguageCode(_language));
        var updatedText = deliveryRecorded
            ? interfaceText.Received
            : interfaceText.Queued;
        _lastDurableSigningText = updatedText;
        MobileSignedDeliveryLabel.Text = updatedText;
    }

    private void ApplyTabletTouchTargets()
    {
        void Resize(View view)
        {
            if (view is Button button)
            {
                var target = TabletTouchTarget();
                button.MinimumHeightRequest = target;
                // Only sizes of 60 or below are replaced, so larger buttons keep their size; 0 and
                // unset sizes are left alone.
                if (button.HeightRequest is > 0 and <= 60) button.HeightRequest = target;
                if (button.WidthRequest is > 0 and <= 60) button.WidthRequest = target;
                // Absolute grid columns from 44 to 60 wide grow with the button so it is not
                // clipped.
                if (button.Parent is Grid grid &&
                    grid.ColumnDefinitions.ElementAtOrDefault(Grid.GetColumn(button)) is { } column &&
                    column.Width.IsAbsolute && column.Width.Value is >= 44 and <= 60)
                    column.Width = new GridLength(target);
            }
            // Walks layouts and single-content containers recursively; views of other types end
            // the descent.
            var contained = view switch
            {
                Layout layout => layout.Children.OfType<View>(),
                ScrollView { Content: not null } scroll => [scroll.Content],
                ContentView { Content: not null } content => [content.Content],
                Border { Content: not null } border => [border.Content],
                _ => Enumerable.Empty<View>()
            };
            foreach (var child in contained)
                Resize(child);
        }

        if (DeviceInfo.Platform != DevicePlatform.Android) return;

        foreach (var root in new View?[] { _tabletHome, PreviewPanel, MobileSignedOverlay })
            if (root is not null) Resize(root);
    }
}
