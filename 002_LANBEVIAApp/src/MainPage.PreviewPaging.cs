/*
 * Loads preview page images on demand for the pages currently scrolled into view, and handles LAN
 * protocol checks, device publication status, template withdrawal and scrolling a recurring task's
 * field into view. Preview paging state lives in shared fields: the current session, the last
 * requested page window, and per-page image and status dictionaries keyed by 1-based page number.
 * A scroll computes page bounds, then a visible window, and fetches that window's pages off the UI
 * thread. Results are applied on the main thread only if the session and window are still current;
 * images outside the window are released except page 1. Recurring focus uses a pending request
 * that is checked for staleness at each step and detached through a stored callback.
 */
using Microsoft.Maui.ApplicationModel;
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Graphics;
namespace LANBEVIA.App;

public partial class MainPage
{
    /// <summary>
    /// Drops the whole paged session: every loaded image loses its source and its advanced-page
    /// entry keeps the page but no image source, so nothing still points at released bitmaps.
    /// </summary>
    private void ResetPreviewPaging()
    {
        SuspendPreviewPaging();

        if (_pagedPreviewSession is { } pagedPreviewSession)
        {
            foreach (var image in _previewPageImages)
            {
                image.Value.Source = null;
                // Page numbers start at 1, so page 3 maps to Preview.Pages[2].
                _advancedPages[image.Key] = (pagedPreviewSession.Preview.Pages[image.Key - 1], null);
            }

            if (_magnifierPage != 0)
            {
                HideFieldMagnifier();
            }
        }

        _pagedPreviewSession = null;
        _previewPageImages.Clear();
        _previewPageStatus.Clear();
    }

    /// <summary>
    /// Runs as async void, so only the filtered exception types are caught here. Yielding first
    /// lets the caller return, and the following check discards the call if the scroll view or
    /// session was replaced in the meantime.
    /// </summary>
    private async void QueuePreviewPageWindow(ScrollView scroll)
    {
        try
        {
            await Task.Yield();
            if (scroll != _previewScrollView || _pagedPreviewSession is not { } session)
            {
                return;
            }

            var window = PreviewPagingPolicy.VisibleWindow(GetPreviewPageBounds(scroll), scroll.ScrollY, scroll.Height);
            // An unchanged window is skipped, so repeated scroll events at the same position do
            // not refetch.
            if (window is null || window == _previewPagingWindow)
            {
                return;
            }

            // Stored before the fetch so that ApplyPagedPreviewImages can drop results of an older
            // request that finish after a newer one.
            _previewPagingWindow = window;
            // ConfigureAwait(false) lets the continuation run off the UI thread, which is why the
            // result is marshalled back with InvokeOnMainThreadAsync.
            var output = await Task.Run(() => session.GetPagesAsync(window.FirstPage, window.LastPage)).ConfigureAwait(false);
            await MainThread.InvokeOnMainThreadAsync(() => ApplyPagedPreviewImages(session, window, output));
        }
        catch (Exception error) when (error is InvalidOperationException or IOException or UnauthorizedAccessException or ObjectDisposedException or ArgumentException)
        {
            if (scroll == _previewScrollView && _pagedPreviewSession is { } failedSession && _previewPagingWindow is { } failedWindow)
            {
                ReportPreviewPagingFailure(failedSession, failedWindow);
            }
        }
    }

    /// <summary>
    /// Builds page tops and heights in page order. Measured positions are used when they are
    /// usable; otherwise the tops are recomputed from paddings, margins and spacing.
    /// </summary>
    private PreviewPageBounds[] GetPreviewPageBounds(ScrollView scroll)
    {
        var stack = scroll.Content as VerticalStackLayout;
        var pages = _pageLayers.OrderBy(pair => pair.Key).ToArray();
        var bounds = pages.Select(pair =>
        {
            var frame = pair.Value.Parent as View;
            var pageTop = frame?.Y ?? 0;
            if (stack is not null && frame is Border {Content: AbsoluteLayout paper})
            {
                // For a page layer inside a Border holding an AbsoluteLayout, the top comes from
                // TryGetInterfacePaperTop instead of the frame's Y.
                TryGetInterfacePaperTop(scroll, stack, (Border)frame, out pageTop);
            }

            return new PreviewPageBounds(pair.Key, pageTop, pair.Value.HeightRequest);
        }).ToArray();
        // Measured tops are accepted only when all of them are finite and strictly increasing.
        // This also covers pages whose layout has not run yet and share a top. An empty page set
        // passes this check and returns empty.
        if (bounds.All(page => double.IsFinite(page.Top))
            && bounds.Zip(bounds.Skip(1)).All(pair => pair.Second.Top > pair.First.Top))
        {
            return bounds;
        }

        // Example fallback: stack padding 10, margins 8 on top and bottom, spacing 12 and height
        // 1000 give page 1 a top of 18 and page 2 a top of 18 + 1000 + 8 + 12 + 8 = 1046.
        var top = (stack?.Padding.Top ?? 0) + scroll.Padding.Top;
        for (var index = 0; index < pages.Length; index++)
        {
            var frame = pages[index].Value.Parent as View;
            var margin = frame?.Margin ?? Thickness.Zero;
            top += margin.Top;
            bounds[index] = new PreviewPageBounds(pages[index].Key, top, pages[index].Value.HeightRequest);
            top += pages[index].Value.HeightRequest + margin.Bottom + (stack?.Spacing ?? 0);
        }

        return bounds;
    }

    /// <summary>
    /// Ignored if the session or window has moved on. Clearing the stored window lets the next
    /// scroll to the same position retry, because QueuePreviewPageWindow skips equal windows.
    /// </summary>
    private void ReportPreviewPagingFailure(PdfPreviewSession session, PreviewPageWindow window)
    {
        if (!ReferenceEquals(session, _pagedPreviewSession) || window != _previewPagingWindow)
        {
            return;
        }

        _previewPagingWindow = null;
        foreach (var status in _previewPageStatus)
        {
            if (!window.Contains(status.Key))
            {
                continue;
            }

            status.Value.Text = Texts.PreviewCouldNotLoad;
            status.Value.IsVisible = true;
        }
    }

    /// <summary>
    /// Frees image memory for pages that have scrolled out of the window. Page 1 is always kept,
    /// and pages with no image are skipped. A released page shows the loading text again, and the
    /// magnifier closes if it was on that page.
    /// </summary>
    private void RetainPagedPreviewImages(PdfPreviewSession session, PreviewPageWindow window)
    {
        foreach (var image in _previewPageImages)
        {
            if (image.Key == 1 || window.Contains(image.Key) || image.Value.Source is null)
            {
                continue;
            }

            image.Value.Source = null;
            if (_previewPageStatus.TryGetValue(image.Key, out var status))
            {
                status.Text = Texts.LoadingPreview;
                status.IsVisible = true;
            }
            _advancedPages[image.Key] = (session.Preview.Pages[image.Key - 1], null);
            if (_magnifierPage == image.Key)
            {
                HideFieldMagnifier();
            }
        }
    }

    /// <summary>
    /// Applies fetched pages only while this session and window are still current. Out-of-window
    /// images are released first; pages outside the window or without an image control are ignored.
    /// </summary>
    private void ApplyPagedPreviewImages(PdfPreviewSession session, PreviewPageWindow window, IReadOnlyList<DocumentPreviewPage> pages)
    {
        if (!ReferenceEquals(session, _pagedPreviewSession) || window != _previewPagingWindow)
        {
            return;
        }

        RetainPagedPreviewImages(session, window);
        foreach (var page in pages)
        {
            if (!window.Contains(page.PageNumber) || !_previewPageImages.TryGetValue(page.PageNumber, out var image))
            {
                continue;
            }

            if (_previewPageStatus.TryGetValue(page.PageNumber, out var status))
            {
                status.IsVisible = false;
            }

            // The same page object already shown is left alone, avoiding a new image source and a
            // re-registration.
            if (image.Source is not null
                && _advancedPages.TryGetValue(page.PageNumber, out var current)
                && ReferenceEquals(current.Page, page))
            {
                continue;
            }

            // The factory builds a fresh read-only stream on each call, so the image source can be
            // read more than once from the same byte array.
            var source = ImageSource.FromStream(() => new MemoryStream(page.ImageBytes, writable: false));
            image.Source = source;
            RegisterAdvancedPreview(page.PageNumber, page, _pageLayers[page.PageNumber], source);
        }
    }

    /// <summary>
    /// An empty result means the document is compatible with the connected peer;
    /// EnsureSigningProtocolAsync relies on that.
    /// </summary>
    private string GetSigningProtocolWarning(LANBEVIADocument document) =>
        LanProtocolText.Describe(_lanSync.SigningCompatibility(document), (int)_language);

    /// <summary>
    /// Returns false after showing the warning in the label and an alert, so callers stop before
    /// signing.
    /// </summary>
    private async Task<bool> EnsureSigningProtocolAsync(LANBEVIADocument document)
    {
        var warning = GetSigningProtocolWarning(document);
        if (warning.Length == 0)
        {
            return true;
        }

        MessageLabel.Text = warning;
        await DisplayAlert(SafeText("App compatibility", "App-Kompatibilität", "Alkalmazás-kompatibilitás"), warning, "OK");
        return false;
    }

    /// <summary>
    /// Produces one "device: problem" line for each approved device whose capabilities cannot
    /// handle the document. The result is empty when all devices are compatible or none are
    /// approved.
    /// </summary>
    private string[] PublicationProtocolWarnings(LANBEVIADocument document) => _lanSync.ApprovedDevices
        .Where(device => device.Approved)
        .Select(device => (device, compatibility: LanProtocolCompatibility.CheckDocument(document, _lanSync.CapabilitiesForDevice(device.DeviceId))))
        .Where(item => !item.compatibility.IsCompatible)
        .Select(item => $"{item.device.DisplayName}: {LanProtocolText.Describe(item.compatibility, (int)_language)}")
        .ToArray();

    /// <summary>
    /// A hub shows its own protocol version. Otherwise the peer's version is shown, or a legacy
    /// label when the peer sent no capabilities. The clock row and the readiness error row are
    /// added only when those values exist.
    /// </summary>
    private void AddProtocolDiagnostics(List<InfoListItem> items)
    {
        var peer = _lanSync.PeerCapabilities;
        items.Add(new(SafeText("LAN protocol", "LAN-Protokoll", "LAN-protokoll"), _lanSync.IsHub
            ? $"{LanProtocolCapabilities.Current.MajorVersion}.{LanProtocolCapabilities.Current.MinorVersion}"
            : peer is null ? SafeText("Legacy peer", "Ältere Gegenstelle", "Korábbi eszköz")
                : $"{peer.MajorVersion}.{peer.MinorVersion}"));
        if (_lanSync.FreshPeerClock is { } peerClock)
        {
            items.Add(new(SafeText("Device date", "Gerätedatum", "Eszköz dátuma"),
                peerClock.IsWarning ? LanProtocolText.ClockWarning(peerClock, (int)_language) : SafeText("Date matches the PC.", "Datum stimmt mit dem PC überein.", "A dátum egyezik a PC dátumával.")));
        }
        foreach (var warning in _lanSync.PeerCompatibilityWarnings)
        {
            items.Add(new(warning.FileName, LanProtocolText.Describe(new(false, warning.MissingFeature, false), (int)_language)));
        }

        if (_lanSync.PublicationReadinessLastError is { Length: > 0 } readinessError)
        {
            items.Add(new(SafeText("File status report", "Dokumentstatusmeldung", "Dokumentumállapot-jelentés"), readinessError));
        }
    }

    /// <summary>
    /// Hub-only. Loads data and reads status off the UI thread, one row per approved device and
    /// target. For example, 3 devices and 10 targets give 30 sequential reads.
    /// </summary>
    private async Task OpenPublicationReadinessAsync()
    {
        if (!_lanSync.IsHub)
        {
            return;
        }

        var items = await Task.Run(async () =>
        {
            var data = await _workflow.LoadAsync();
            var loaded = new List<InfoListItem>();
            // Targets are non-draft, non-superseded documents without recurring tasks, plus
            // recurring week snapshots. Each snapshot's name carries its ISO year and week so
            // weekly copies can be told apart.
            var targets = data.Documents
                .Where(document => document is { IsPrivateDraft: false, SupersededByDocumentId: null, RecurringTasksEnabled: false })
                .Select(document => (document.Id, document.Sector, document.OriginalFileName))
                .Concat(data.RecurringWeekSnapshots.Select(snapshot => (snapshot.Id, snapshot.Template.Sector, OriginalFileName: $"{snapshot.Template.OriginalFileName} | {snapshot.Key.IsoYear}/{snapshot.Key.IsoWeek}")))
                .ToArray();
            foreach (var device in _lanSync.ApprovedDevices.Where(static candidate => candidate.Approved))
            {
                foreach (var document in targets)
                {
                    var status = await _lanSync.ReadPublicationReadinessAsync(device.DeviceId, document.Id);
                    var value = PublicationStatusText(status.Decision.Status);
                    // The local time of the last report goes on a second line, only when a report
                    // exists.
                    if (status.LastReportedAt is { } reportedAt)
                    {
                        value += "\n" + CustomerUiText.FormatLocalDateTime(reportedAt, _language.ToString());
                    }

                    loaded.Add(new($"{device.DisplayName} | {DepartmentName(document.Sector)} | {document.OriginalFileName}", value));
                }
            }

            return loaded;
        });
        var page = new InfoListPage(SafeText("Device files", "Gerätedokumente", "Eszközdokumentumok"), "", items, null,
            [new InfoListAction(SafeText("Refresh", "Aktualisieren", "Frissítés"), async () =>
            {
                await Navigation.PopModalAsync();
                await OpenPublicationReadinessAsync();
            })],
            SafeText("Close", "Schließen", "Bezárás"));
        await Navigation.PushModalAsync(page);
    }

    /// <summary>
    /// Values not listed, including a missing status, fall back to "No device report".
    /// </summary>
    private string PublicationStatusText(PublicationDeviceStatus status) => status switch
    {
        PublicationDeviceStatus.Published => SafeText("Published; awaiting device report", "Veröffentlicht; Gerätemeldung ausstehend", "Közzétéve; eszközjelentésre vár"),
        PublicationDeviceStatus.Downloading => SafeText("Downloading", "Wird heruntergeladen", "Letöltés"),
        PublicationDeviceStatus.Downloaded => SafeText("Downloaded", "Heruntergeladen", "Letöltve"),
        PublicationDeviceStatus.HashVerified => SafeText("Files verified", "Dateien geprüft", "Fájlok ellenőrizve"),
        PublicationDeviceStatus.Ready => SafeText("Ready on device", "Auf dem Gerät bereit", "Kész az eszközön"),
        PublicationDeviceStatus.Blocked => SafeText("Needs attention", "Prüfung erforderlich", "Ellenőrzés szükséges"),
        PublicationDeviceStatus.Withdrawn => SafeText("Withdrawn", "Zurückgezogen", "Visszavonva"),
        PublicationDeviceStatus.IdentityChanged => SafeText("Revision changed", "Revision geändert", "A verzió megváltozott"),
        _ => SafeText("No device report", "Keine Gerätemeldung", "Nincs eszközjelentés")
    };

    /// <summary>
    /// Requires hub mode and a verified admin PIN.
    /// </summary>
    private async Task WithdrawDocumentFromDevicesAsync(LANBEVIADocument document)
    {
        if (!_lanSync.IsHub || !await VerifyAdminPinAsync())
        {
            return;
        }

        try
        {
            // Pending field saves finish before the revision is read, so the withdrawal targets
            // the revision that includes them.
            await WaitForFieldSavesAsync();
            var revision = await Task.Run(() => _workflow.GetPublishedTemplateRevisionAsync(document.Id));
            var reason = await DisplayPromptAsync(
                SafeText("Withdraw template", "Vorlage zurückziehen", "Sablon visszavonása"),
                $"{document.OriginalFileName}\n{SafeText("Reason", "Grund", "Indok")}",
                accept: Texts.Save,
                cancel: Texts.Cancel,
                maxLength: 2000);
            // A cancelled prompt or a blank reason aborts without withdrawing.
            if (string.IsNullOrWhiteSpace(reason))
            {
                return;
            }

            await Task.Run(() => _workflow.WithdrawPublishedDocumentAsync(document.Id, revision, reason.Trim(), CancellationToken.None));
            // The withdrawn document stays selected after the refresh, and the editor sync picks
            // up the change.
            await RefreshAsync(preferredSelectionId: document.Id);
            ScheduleEditorSync();
        }
        catch (Exception error)
        {
            await ShowErrorAsync(error);
        }
    }

    /// <summary>
    /// Only legacy recurring documents, with recurrence on but recurring tasks off, are restricted.
    /// A field can be signed when its scheduled day is on or before the presentation date; a
    /// missing schedule or a future day blocks it with a message.
    /// </summary>
    private bool CanStartLegacyRecurringSigning(LANBEVIADocument document, SignatureArea area)
    {
        if (!document.RecurrenceEnabled || document.RecurringTasksEnabled)
        {
            return true;
        }

        if (!LegacyRecurringCaptureDatePolicy.TryScheduledDate(document, area.Id, out var scheduledDate))
        {
            MessageLabel.Text = SafeText(
                "This field has no valid scheduled day.",
                "Dieses Feld hat keinen gültigen geplanten Tag.",
                "Ehhez a mezőhöz nincs érvényes ütemezett nap.");
            return false;
        }

        if (scheduledDate <= _presentationLocalDate)
        {
            return true;
        }

        MessageLabel.Text = SafeText(
            "This signing day is in the future.",
            "Dieser Unterschriftstag liegt in der Zukunft.",
            "Ez az aláírási nap még nem esedékes.");
        return false;
    }
    /// <summary>
    /// A request is queued only while a recurring occurrence is open and a document is selected;
    /// otherwise any earlier request is simply cleared.
    /// </summary>
    private void QueueRecurringPreviewFocus(SignatureArea field)
    {
        ClearRecurringPreviewFocus();
        if (_recurringOccurrenceId is Guid occurrenceId && _selectedDocument is { } document)
        {
            _pendingRecurringPreviewFocus = new(occurrenceId, document.Id, field.Id);
        }
    }

    /// <summary>
    /// Unhooks any size and load handlers before dropping the request, so old handlers cannot
    /// scroll the view.
    /// </summary>
    private void ClearRecurringPreviewFocus()
    {
        _detachRecurringPreviewFocus?.Invoke();
        _detachRecurringPreviewFocus = null;
        _pendingRecurringPreviewFocus = null;
    }

    /// <summary>
    /// Matches by reference, so a newer request replaces an older one even when the ids are equal.
    /// </summary>
    private bool IsCurrentRecurringPreviewFocus(RecurringPreviewFocus request)
        => ReferenceEquals(request, _pendingRecurringPreviewFocus)
            && RecurringSetupPanel.IsVisible
            && _recurringOccurrenceId == request.OccurrenceId
            && _selectedDocument?.Id == request.DocumentId;

    /// <summary>
    /// A stale request is cleared. If the preview for the document is not rendered yet or the field
    /// overlay is missing, the request stays pending and nothing is hooked.
    /// </summary>
    private void ApplyPendingRecurringPreviewFocus()
    {
        if (_pendingRecurringPreviewFocus is not { } request)
        {
            return;
        }

        if (!IsCurrentRecurringPreviewFocus(request))
        {
            ClearRecurringPreviewFocus();
            return;
        }

        if (_renderedPreviewKey?.DocumentId != request.DocumentId
            || _previewScrollView is not { } scroll
            || !_fieldOverlays.TryGetValue(request.AreaId, out var overlay)
            || scroll.Content is not { } content)
        {
            return;
        }

        _detachRecurringPreviewFocus?.Invoke();
        var queued = false;
        // Collapses bursts of layout events into one scroll: while a callback is queued, further
        // events are ignored, and the callback runs 50 ms later.
        void ApplyFocus(object? sender, EventArgs args)
        {
            if (queued)
            {
                return;
            }

            queued = true;
            _ = Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(50), () =>
            {
                queued = false;
                _detachRecurringPreviewFocus = null;
                // Rechecks everything after the delay, because the scroll view, its content or the
                // overlay may have been replaced meanwhile.
                if (!IsCurrentRecurringPreviewFocus(request)
                    || _previewScrollView != scroll
                    || !ReferenceEquals(scroll.Content, content)
                    || !_fieldOverlays.TryGetValue(request.AreaId, out _))
                {
                    ClearRecurringPreviewFocus();
                    return;
                }

                // Clearing the request makes later layout events fail the currency check instead
                // of scrolling again.
                if (_pendingRecurringPreviewFocus == request)
                {
                    _pendingRecurringPreviewFocus = null;
                }

                _ = scroll.ScrollToAsync(overlay.Item1, ScrollToPosition.Center, false);
            });
        }

        scroll.Loaded += ApplyFocus;
        scroll.SizeChanged += ApplyFocus;
        content.SizeChanged += ApplyFocus;
        overlay.Item2.SizeChanged += ApplyFocus;
        overlay.Item1.SizeChanged += ApplyFocus;
        _detachRecurringPreviewFocus = () =>
        {
            scroll.Loaded -= ApplyFocus;
            scroll.SizeChanged -= ApplyFocus;
            content.SizeChanged -= ApplyFocus;
            overlay.Item2.SizeChanged -= ApplyFocus;
            overlay.Item1.SizeChanged -= ApplyFocus;
        };
        // Triggers once directly, in case the layout is already final and no event will fire.
        ApplyFocus(null, EventArgs.Empty);
    }

    /// <summary>
    /// Selection and task are cleared first so that reconciliation picks a fresh active area for
    /// the new occurrence.
    /// </summary>
    private void OpenRecurringTaskProjection(Guid occurrenceId)
    {
        _recurringOccurrenceId = occurrenceId;
        _recurringSigningTask = null;
        _selectedAreaId = null;
        ReconcileRecurringSigningTask();
    }

    /// <summary>
    /// Keeps recurring task mode consistent with the selected document and the current data.
    /// </summary>
    private void ReconcileRecurringSigningTask()
    {
        if (_recurringOccurrenceId is not { } occurrenceId)
        {
            return;
        }

        // Selecting a different document leaves recurring mode and drops any pending focus.
        if (_recurringSigningTask is { } current && _selectedDocument?.Id != current.Document.Id)
        {
            _recurringOccurrenceId = null;
            _recurringSigningTask = null;
            ClearRecurringPreviewFocus();
            return;
        }

        if (!_data.RecurringTaskOccurrences.Any(item => item.Id == occurrenceId))
        {
            _recurringOccurrenceId = null;
            _recurringSigningTask = null;
            return;
        }

        // Rebuilds the task for the presentation date and selects its document. The selected area
        // is kept only while it is still active; otherwise the preferred area is chosen.
        _recurringSigningTask = RecurringTaskPresentation.ForOccurrence(_data, occurrenceId, _presentationLocalDate);
        _selectedDocument = _recurringSigningTask.Document;
        if (_selectedAreaId is not { } selectedAreaId || !_recurringSigningTask.ActiveAreaIds.Contains(selectedAreaId))
        {
            _selectedAreaId = PreferredRecurringSignatureArea(null)?.Id;
        }
    }
}
