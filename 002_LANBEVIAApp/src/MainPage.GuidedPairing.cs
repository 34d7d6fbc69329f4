using Microsoft.Maui.Controls;
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LANBEVIA.App;

public partial class MainPage : ContentPage
{
    private async Task OnPerformanceClicked()
    {
        await Navigation.PopModalAsync(); await OpenPerformanceReportAsync();
    }

    private async Task OnAuditViewerClicked()
    {
        await Navigation.PopModalAsync(); await OpenAuditViewerAsync();
    }

    private async Task OnSignaturePadTestClicked()
    {
        await Navigation.PopModalAsync(); await OpenSignaturePadTestAsync();
    }

    private async Task OnDemoClicked()
    {
        await Navigation.PopModalAsync(); await CreateDemoWorkflowAsync();
    }

#if FOREIGN_FRAGMENT
    // Foreign fragment (another class's vocabulary): kept out of the build, see README.
    private async Task OnClearCacheClicked()
    {
        _previewService.ClearCache();
        MessageLabel.Text = T("Preview cache cleared.");
        await Navigation.PopModalAsync();
        await OpenDiagnosticsAsync();
    }
#endif

    private async Task OnSyncMobileSourcesClicked()
    {
        await SyncMobileSourcesAsync();
        await RefreshAsync(_selectedDocument?.Id);
        await Navigation.PopModalAsync();
        await OpenDiagnosticsAsync();
    }

    /// <summary>
    /// Subscribes pointer handlers on the WinUI element behind a MAUI view; the handler can be
    /// replaced later, so attaching is repeated whenever it changes.
    /// </summary>
#if WINDOWS
    private void AttachFieldPointerHandlers(View target, AbsoluteLayout page, Guid? fieldId, ResizeCorner? corner, int pageNumber)
    {
        Microsoft.UI.Xaml.UIElement attached = null;

        void AttachPlatformView()
        {
            // Skips when no native element exists yet or this element is already wired, so one
            // element never gets the same handlers twice.
            if (target.Handler?.PlatformView is not Microsoft.UI.Xaml.UIElement element || element == attached)
            {
                return;
            }

            attached = element;
            element.PointerPressed += (_, args) => BeginFieldPointer(target, page, fieldId, corner, pageNumber, element, args);
            element.PointerMoved += (_, args) => MoveFieldPointer(page, args);
            element.PointerReleased += async (_, args) => await EndFieldPointerAsync(page, args);
            element.PointerCanceled += (_, _) => CancelFieldPointer();
            element.PointerCaptureLost += (_, _) =>
            {
                // Capture loss only cancels when this element owns the active drag, so another
                // field's gesture is left alone.
                if (_fieldPointer?.Element == element)
                {
                    CancelFieldPointer();
                }
            };
        }

        target.HandlerChanged += (_, _) => AttachPlatformView();
        AttachPlatformView();
    }
#endif

    private Func<SignatureArea, bool> AreaWithId(Guid id)
    {
        return area => area.Id == id;
    }

    /// <summary>
    /// The page is looked up again on each call of the predicate, so it reflects the area's current
    /// page; it throws if the id is absent or duplicated.
    /// </summary>
    private Func<SignatureArea, bool> UnlockedAreaOnPageOf(Guid id)
    {
        return area => !area.IsLocked && area.PageNumber == PageOfArea(id);
    }

    private int PageOfArea(Guid id)
    {
        return _selectedDocument.Areas.Single(area => area.Id == id).PageNumber;
    }

    private async Task RunGuidedPairingSessionAsync(
        TaskCompletionSource<GuidedPairingOutcome> completion,
        GuidedPairingHostHooks hooks,
        int language,
        bool light,
        bool worksite,
        CancellationTokenSource lifetime)
    {
        try
        {
            // TrySet is used because the outcome may already be set elsewhere; a second result is
            // ignored instead of throwing.
            completion.TrySetResult(await RunGuidedPairingAsync(hooks, language, light, worksite, lifetime.Token));
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            completion.TrySetResult(null);
        }
        catch (Exception ex)
        {
            completion.TrySetException(ex);
        }
        finally
        {
            // The lifetime source is disposed only once the pairing UI has closed, since an open
            // session may still use its token.
            if (!_guidedPairingOpen)
            {
                lifetime.Dispose();
                _guidedPairingLifetime = null;
            }
        }
    }

    private Task<NearbyPcSelection> ConfirmGuidedQrPcAsync(NearbyPcSelection pc, int language, bool light, bool worksite, CancellationToken ct)
    {
        return InvokeGuidedUiAsync(async () =>
        {
            var confirmation = new GuidedQrPcConfirmationPage(pc, language, light, worksite);
            return await ShowGuidedChildPageAsync(confirmation, confirmation.Completion, confirmation.Cancel, ct);
        });
    }

    private void CancelNewPcPickers(HashSet<Page> existing)
    {
        // Copied to an array because cancelling a picker can change the modal stack while it is
        // enumerated.
        foreach (var picker in Navigation.ModalStack.OfType<NearbyPcPickerPage>().Where(p => !existing.Contains(p)).ToArray())
        {
            picker.Cancel();
        }
    }

    private void CancelGuidedPcSearch(TaskCompletionSource cancelled, HashSet<Page> existing)
    {
        cancelled.TrySetResult();
        DispatchGuidedAction(() => CancelNewPcPickers(existing));
    }
}
