/*
 * These MainPage members persist signature-area edits through the workflow service and keep a
 * recovery record on desktop. They also open the signing-step editor as a modal page and scroll
 * the document preview to the page that holds a selected signature field. Preview focusing
 * snapshots the preview state, polls until the target page is laid out, and gives up when that
 * state changes or the user scrolls. The remaining helpers build page images, hold paper
 * proportions, and attach WinUI layout diagnostics whose detach step runs on the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;

namespace LANBEVIA.App;

public partial class MainPage
{
    /// <summary>
    /// On desktop a recovery record is written under key before the workflow is touched. The
    /// changes then go to pending areas, a new private draft or the loaded document, and the
    /// resulting document is returned.
    /// </summary>
    private async Task<LANBEVIADocument> ReleaseEditRestoreReferenceAsync(
        LANBEVIADocument journalSource,
        Guid documentId,
        bool desktop,
        Guid key,
        IEnumerable<(long Revision, SignatureArea Change)> changes)
    {
        if (desktop)
        {
            // The record is written before any workflow call, so it already exists if a later load
            // or update throws.
            var store = FieldRecoveryStore;
            var editorHash = await EditorFileHashAsync(journalSource.WorkingCopyPath);
            await store.WriteAsync(key, new FieldEditRecovery(
                journalSource.Id,
                editorHash,
                journalSource.SignedAt,
                journalSource.Areas.ToArray(),
                changes.Select(change => change.Change).ToArray(),
                DateTimeOffset.UtcNow,
                key));
        }

        var release = await _workflow.LoadAsync();
        // Single throws if documentId is missing from the loaded release or appears twice.
        var latest = release.Documents.Single(document => document.Id == documentId);
        if (latest.TabletReleaseApproved && !latest.IsPrivateDraft && desktop)
        {
            var joined = await _workflow.TryUpdatePendingAreasAsync(
                documentId,
                changes.Select(change => change.Change).ToArray());
            // A non-null result means the pending areas took the changes, so no draft is created
            // and AddOrUpdateAreasAsync is skipped.
            if (joined is not null)
            {
                return joined;
            }

            // latest now refers to the draft, so the second recovery record and the final update
            // use the draft's Id rather than documentId.
            latest = await _workflow.CreatePrivateDraftAsync(documentId);

            var store = FieldRecoveryStore;
            var recovery = new FieldEditRecovery(
                latest.Id,
                await EditorFileHashAsync(latest.WorkingCopyPath),
                latest.SignedAt,
                latest.Areas.ToArray(),
                changes.Select(change => change.Change).ToArray(),
                DateTimeOffset.UtcNow,
                key);
            // This record uses the same key as the first one but carries the draft's Id,
            // working-copy hash and areas.
            await store.WriteAsync(key, recovery);
        }

        // When the approved-tablet branch is not taken, the changes go straight to the document
        // loaded above.
        latest = await _workflow.AddOrUpdateAreasAsync(
            latest.Id,
            changes.Select(change => change.Change).ToArray());
        return latest;
    }

    /// <summary>
    /// Returns null when no edit request can be built or the editor yields nothing; otherwise
    /// reloads the workflow and returns the selected document.
    /// </summary>
    private async Task<LANBEVIADocument?> OpenSigningStepEditorAsync(LANBEVIADocument candidate, SignatureArea field)
    {
        var request = _docs.CreateStepEditRequest(candidate, field);
        if (request is null)
        {
            await ShowNoticeAsync("変更する権限がありません。");
            return null;
        }

        // ShowAsync receives a save callback and two callbacks that show and close the modal page.
        var edited = await SigningStepEditorPage.ShowAsync(
            request,
            async (request, token) =>
            {
                var updated = await _workflow.UpdateSigningStepAsync(
                    request.DocumentId,
                    request.OriginalField,
                    request.ProposedField,
                    token);
                // Single throws if the saved document no longer has an area with the original
                // field's Id.
                return updated.Areas.Single(item => item.Id == field.Id);
            },
            page => Navigation.PushModalAsync(page),
            async page =>
            {
                // The page is popped only while it is still on the modal stack, so a late or
                // repeated close cannot pop another modal.
                if (Navigation.ModalStack.Contains(page))
                {
                    await Navigation.PopModalAsync();
                }
            });
        if (edited is null)
        {
            return null;
        }

        var data = await _workflow.LoadAsync();
        // This looks up _selectedDocument, not candidate; First throws if that document is gone
        // after reloading.
        return data.Documents.First(item => item.Id == _selectedDocument!.Id);
    }

    private async void ShowPreviewField(LANBEVIADocument document, SignatureArea field, ScrollView scroll,
        VerticalStackLayout stack)
    {
        // signingPage is one-based: PageNumber 0 becomes 1, which is the key used for _pageLayers
        // and _previewPages. A null or negative PageNumber leaves it null and nothing scrolls.
        int? signingPage = field.PageNumber.HasValue && field.PageNumber.Value >= 0
            ? field.PageNumber.Value + 1
            : null;
        var handler = scroll.Handler;
        var renderCancellation = _previewRenderCts;
        var session = _pagedPreviewSession;
        var key = _renderedPreviewKey;
        double zoom = _previewZoom;
        var layers = _pageLayers.ToArray();
        var overlay = _fieldOverlays.TryGetValue(field.Id, out var active) ? active : default;
        var cancellation = new CancellationTokenSource();
        // This runs before the new source is stored, so it acts on the earlier attempt rather than
        // this one.
        CancelPreviewTargetAttempt();
        _signingFieldFocusCancellation = cancellation;

        // applying becomes true before positioning starts, so ScrollToRequested raised by that
        // positioning does not cancel it.
        var applying = false;
        // Each term compares a value captured above with live state. Any difference means the
        // preview was rebuilt, zoomed, reselected or interrupted, so the focus target is stale.
        bool CurrentContext() => ReferenceEquals(_signingFieldFocusCancellation, cancellation) &&
            _workspaceWindowActive && !_restoringBackup && !_signingInProgress &&
            ReferenceEquals(_selectedDocument, document) && _selectedAreaId == field.Id &&
            document.Areas.FirstOrDefault(area => area.Id == field.Id) == field &&
            ReferenceEquals(_previewScrollView, scroll) && ReferenceEquals(scroll.Content, stack) &&
            ReferenceEquals(scroll.Handler, handler) &&
            ReferenceEquals(_previewRenderCts, renderCancellation) &&
            ReferenceEquals(_pagedPreviewSession, session) &&
            Equals(_renderedPreviewKey, key) && _previewZoom == zoom &&
            _pageLayers.Count == layers.Length && layers.All(pair =>
                _pageLayers.TryGetValue(pair.Key, out var layer) &&
                ReferenceEquals(layer, pair.Value) &&
                ReferenceEquals(layer.Parent?.Parent, stack)) &&
            _fieldOverlays.TryGetValue(field.Id, out var current) &&
            ReferenceEquals(current.Overlay, overlay.Overlay) &&
            ReferenceEquals(current.Layer, overlay.Layer) &&
            overlay.Overlay.Parent == overlay.Layer;
        // Any resize of the scroll view cancels the wait in PositionSigningPreviewAsync.
        void CancelIfReplaced(object? sender, EventArgs args)
        {
            cancellation.Cancel();
        }
        void CancelIfUserScrolls(object? sender, ScrollToRequestedEventArgs args)
        {
            if (!applying)
            {
                cancellation.Cancel();
            }
        }
        scroll.SizeChanged += CancelIfReplaced;
        scroll.ScrollToRequested += CancelIfUserScrolls;
        try
        {
            // The page layer's parent Grid is the element that gets measured and scrolled to.
            if (signingPage.HasValue && CurrentContext() &&
                _pageLayers.TryGetValue(signingPage.Value, out var pageLayer) &&
                pageLayer.Parent is Grid paper)
            {
                applying = true;
                await PositionSigningPreviewAsync(scroll, paper, document.Areas, field.Id,
                    signingPage.Value, cancellation.Token);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // The method is async void, so other errors are logged here instead of escaping to the
            // caller.
            DebugLogger.Exception(exception, "PREVIEW-FIELD-FOCUS");
        }
        finally
        {
            scroll.SizeChanged -= CancelIfReplaced;
            scroll.ScrollToRequested -= CancelIfUserScrolls;
            // The shared slot is cleared only if no newer focus attempt has replaced this one.
            if (ReferenceEquals(_signingFieldFocusCancellation, cancellation))
            {
                CancelPreviewTargetAttempt();
            }
            // The handlers are removed before disposal, so they cannot call Cancel on a disposed
            // source.
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Returns at once if the area or preview page is missing. Otherwise it tries to scroll on each
    /// SizeChanged and polls until the scroll has been attempted; cancelling token ends the poll
    /// with an exception.
    /// </summary>
    private async Task PositionSigningPreviewAsync(
        ScrollView scroll,
        Grid referencePage,
        IReadOnlyList<SignatureArea> areas,
        Guid? areaId,
        int signingPage,
        CancellationToken token)
    {
        if (!areas.Any(area => area.Id == areaId) ||
            _previewPages.FirstOrDefault(candidate => candidate.PageNumber == signingPage) is null)
        {
            return;
        }

        // The ratio is about 1.414, so a page 600 wide is accepted only at a height within 0.5 of
        // 848.6.
        double referenceAspectRatio = 297.0 / 210.0;
        double layoutTolerance = 0.5d;
        var positioned = false;
        async void ScrollToBodyPage(object? sender, EventArgs args)
        {
            // The scroll waits until the page has its final proportions, the scroll view has a
            // height, and the content reaches the page's bottom edge within tolerance.
            if (positioned || referencePage is null || referencePage.Width <= 0 ||
                referencePage.Height <= 0 ||
                Math.Abs(referencePage.Height - (referencePage.Width * referenceAspectRatio)) > layoutTolerance ||
                scroll.Height <= 0 ||
                scroll.ContentSize.Height + layoutTolerance <
                    referencePage.Y + referencePage.Height)
            {
                return;
            }

            // The flag is set before the await, so a later SizeChanged cannot start a second
            // scroll. The polling loop also ends even if ScrollToAsync throws.
            positioned = true;
            try
            {
                await scroll.ScrollToAsync(referencePage, ScrollToPosition.Start, false);
            }
            catch (Exception)
            {
            }
        }
        referencePage.SizeChanged += ScrollToBodyPage;
        try
        {
            ScrollToBodyPage(referencePage, EventArgs.Empty);
            while (!positioned)
            {
                // The delay is 16 ms. If layout never settles, the loop runs until token is
                // cancelled.
                await Task.Delay(16, token);
            }
        }
        finally
        {
            referencePage.SizeChanged -= ScrollToBodyPage;
        }
    }

    /// <summary>
    /// Each stream request gets a new read-only MemoryStream over the same bytes, so the image can
    /// be loaded more than once.
    /// </summary>
    private static ImageSource PreviewPageImageSource(DocumentPreviewPage page) =>
        ImageSource.FromStream(() => new MemoryStream(page.ImageBytes, false));

    private static void KeepPaperAspectRatio(Grid paper, double ratio)
    {
        paper.SizeChanged += (_, _) =>
        {
            // With width 400 and ratio 1.414 the height request becomes 565.6. The 0.5 tolerance
            // avoids resetting it for tiny differences that would trigger another layout pass.
            if (paper.Width > 0 && Math.Abs(paper.HeightRequest - (paper.Width * ratio)) > 0.5)
            {
                paper.HeightRequest = paper.Width * ratio;
            }
        };
    }

    /// <summary>
    /// Non-player nodes give null. OnPage is true only when the player's XamlRoot is the same
    /// object as pageRoot.
    /// </summary>
    private static Func<object, object?> PreviewTransferVisualNode(Microsoft.UI.Xaml.XamlRoot? pageRoot) =>
        node =>
        {
            if (node is not Microsoft.UI.Xaml.Controls.AnimatedVisualPlayer player)
            {
                return null;
            }
            return new
            {
                player.IsLoaded,
                player.IsAnimatedVisualLoaded,
                player.IsPlaying,
                player.AutoPlay,
                Visibility = player.Visibility.ToString(),
                Attached = player.XamlRoot is not null,
                OnPage = pageRoot is not null && ReferenceEquals(player.XamlRoot, pageRoot),
                Source = player.Source?.GetType().FullName
            };
        };

    /// <summary>
    /// The returned action detaches both handlers, directly when already on the dispatcher thread
    /// and through Dispatch otherwise.
    /// </summary>
    private Action StartPreviewTransferVisualLifecycle(
        Microsoft.UI.Xaml.FrameworkElement root,
        Action onLayout,
        Action onUnloaded)
    {
        EventHandler<object?> layoutUpdated = (_, _) => onLayout();
        Microsoft.UI.Xaml.RoutedEventHandler unloaded = (_, _) => onUnloaded();
        var dispatcher = Dispatcher;

        root.LayoutUpdated += layoutUpdated;
        root.Unloaded += unloaded;
        return () =>
        {
            void Cleanup()
            {
                // Each removal is guarded on its own, so a failure on the first one does not skip
                // the second.
                try
                {
                    root.LayoutUpdated -= layoutUpdated;
                }
                catch (Exception)
                {
                }
                try
                {
                    root.Unloaded -= unloaded;
                }
                catch (Exception)
                {
                }
            }
            if (!dispatcher.IsDispatchRequired)
            {
                Cleanup();
                return;
            }
            dispatcher.Dispatch(Cleanup);
        };
    }
}
