using Microsoft.Maui.Controls;
using LANBEVIA.App.Services;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
#if WINDOWS
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Input;
#endif
using LANBEVIA.Core.Models;
using QRCoder;
using Microsoft.Maui.Handlers;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Maui.Controls.Shapes;
using System.Numerics;
using PathFigure = Microsoft.Maui.Controls.Shapes.PathFigure;
using MauiVisualElement = Microsoft.Maui.Controls.VisualElement;
using ZXing.Net.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
namespace LANBEVIA.App;
public partial class MainPage : ContentPage
{
    private sealed class GuidedCancellation
    {
        public MainPage Owner = null!;
        public Action Cancel = null!;

        internal void Dispatch() => Owner.DispatchGuidedAction(Cancel);
    }

    private sealed class GuidedHostMaintenanceRun
    {
        public Func<CancellationToken, Task> Operation = null!;
        public CancellationTokenSource Lifetime = null!;
        public TaskCompletionSource Completion = null!;
        public MainPage Owner = null!;

        internal async Task RunAsync()
        {
            try
            {
                await Operation(Lifetime.Token);
                Completion.TrySetResult();
            }
            catch (OperationCanceledException exception)
            {
                // The result is passed on as cancelled with the token that was observed, so
                // awaiters see cancellation rather than a fault.
                Completion.TrySetCanceled(exception.CancellationToken);
            }
            catch (Exception exception)
            {
                Completion.TrySetException(exception);
            }
            finally
            {
                // While the host lifecycle is suspended, the owner's task, cancellation fields and
                // token source are left in place. Clearing or disposing them here would break
                // whoever resumes the lifecycle.
                if (!Owner._guidedHostLifecycleSuspended)
                {
                    Owner._guidedHostMaintenanceTask = null;
                    Owner._guidedHostMaintenanceCancellation = null;
                    Lifetime.Dispose();
                }
            }
        }
    }

    private sealed class UnlistedButtonFilter
    {
        public Button[] Buttons = null!;
        public MainPage Owner = null!;

        /// <summary>
        /// The owner's send button counts as listed even when it is not in Buttons.
        /// </summary>
        internal bool IsUnlisted(KeyValuePair<Button, string> pair) =>
            !Buttons.Contains(pair.Key) && pair.Key != Owner._interfaceSend;
    }

    private sealed class InterfacePreviewReflowWatch
    {
        public InterfacePreviewReflow Reflow = null!;
        public ScrollView Scroll = null!;
        public MainPage Owner = null!;

        internal void OnScrolled(object? sender, ScrolledEventArgs args)
        {
            if (Reflow.Applying) return;
            // Reflow.X and Reflow.Y are clamped to the current scrollable range. A target beyond
            // the content size would otherwise look like a user scroll and cancel the reflow.
            var x = Math.Clamp(Reflow.X, 0d, Math.Max(0d, Scroll.ContentSize.Width + Scroll.Padding.HorizontalThickness - Scroll.Width));
            var y = Math.Clamp(Reflow.Y, 0d, Math.Max(0d, Scroll.ContentSize.Height + Scroll.Padding.VerticalThickness - Scroll.Height));
            // Only a scroll that is more than half a pixel away from both the raw target and the
            // clamped target counts as user movement. Sub-pixel rounding and clamped positions
            // leave the reflow running.
            if (Math.Abs(args.ScrollX - Reflow.X) > 0.5 && Math.Abs(args.ScrollX - x) > 0.5 ||
                Math.Abs(args.ScrollY - Reflow.Y) > 0.5 && Math.Abs(args.ScrollY - y) > 0.5)
                Cancel();
        }

        internal void Cancel()
        {
            // The watch may outlive its reflow. A stale watch must not cancel a newer reflow that
            // has replaced it on the owner.
            if (ReferenceEquals(Owner._interfacePreviewReflow, Reflow))
                Owner.CancelInterfacePreviewReflow();
        }

        internal void OnScrollToRequested(object? sender, ScrollToRequestedEventArgs args)
        {
            // Scroll requests issued while the reflow is applying come from the reflow itself, so
            // only outside requests cancel it.
            if (!Reflow.Applying) Cancel();
        }

        internal void OnInteraction(object? sender, EventArgs args) => Cancel();

#if WINDOWS
        internal void OnPointer(object sender, PointerRoutedEventArgs args) => Cancel();

        internal void OnKey(object sender, KeyRoutedEventArgs args) => Cancel();
#endif
    }

    private sealed class PairingInvitationSession
    {
        public MainPage Owner = null!;
        public VerticalStackLayout Details = null!;
        public SemaphoreSlim Refreshing = null!;
        public bool Closed;
        public LanPairingInvitation? Invitation;
        public Image Qr = null!;
        public Label Code = null!;
        public Label Expiry = null!;
        public Button Copy = null!;
        public Label Endpoint = null!;
        public Label Fingerprint = null!;
        public VerticalStackLayout PendingRows = null!;
        public ContentPage Page = null!;
        public Label Status = null!;
        public Microsoft.Maui.Dispatching.IDispatcherTimer Timer = null!;
        public EventHandler<LanPairingPendingApproval>? Handler;

        internal Button CreateActionButton(string id, string en, string de, string hu) => new()
        {
            AutomationId = id,
            Text = Owner.SafeText(en, de, hu),
            MinimumHeightRequest = 48,
            CornerRadius = 4,
            BackgroundColor = Color.FromArgb("#17688B"),
            TextColor = Colors.White
        };

        internal void OnDetailsToggled(object? sender, EventArgs args)
        {
            Details.IsVisible = !Details.IsVisible;
        }

        internal async Task RefreshAsync(bool issue = false, string? consumedId = null)
        {
            // The semaphore serializes refreshes from the timer, button clicks and approval
            // events, so two invitations are never issued concurrently.
            await Refreshing.WaitAsync();
            try
            {
                if (Closed) return;
                var requests = await Owner._lanSync.GetPendingInvitationApprovalsAsync(CancellationToken.None);
                // Closed is checked again after each await, because the page can disappear while a
                // network call is pending and its labels must not be touched afterwards.
                if (Closed) return;
                // A new invitation is issued when one is requested, when none exists, when it has
                // expired, when it was just consumed, or when a device has already used it in a
                // pending request. This keeps the shown code single-use.
                if (issue ||
                    Invitation == null ||
                    Owner._lanSync.IsInvitationExpired(Invitation) ||
                    Invitation.InvitationId == consumedId ||
                    requests.Any(request => request.InvitationId == Invitation!.InvitationId))
                {
                    // The old QR and code are cleared and Copy is disabled before issuing. If
                    // issuing fails, a used or expired invitation can then not be copied or
                    // scanned.
                    Qr.Source = null;
                    Code.Text = "";
                    Expiry.Text = "";
                    Copy.IsEnabled = false;
                    var invitation = await Owner._lanSync.IssueInvitationAsync(CancellationToken.None);
                    if (Closed) return;
                    Invitation = invitation;
                    // The code is assumed to be at least 12 characters long. It is shown as three
                    // groups of four, for example "ABCD EFGH IJKL". A shorter code throws here and
                    // the exception lands in Status.
                    Code.Text = string.Join(" ", Enumerable.Range(0, 3).Select(index => Invitation!.Code.Substring(index * 4, 4)));
                    Expiry.Text = Owner.SafeText("Expires", "Gültig bis", "Lejár") + " " + Invitation.ExpiresAt.ToLocalTime().ToString("HH:mm");
                    Endpoint.Text = Owner._lanSync.PrimaryEndpoint();
                    Fingerprint.Text = Invitation.CertificateFingerprint;
                    var png = Owner._pairingQr.CreatePng(LANBEVIA.App.Services.LanInvitationQr.Encode(Endpoint.Text, Invitation));
                    // The factory returns a new stream over the same bytes on each call, so the
                    // image can be reloaded.
                    Qr.Source = ImageSource.FromStream(() => new MemoryStream(png));
                    Copy.IsEnabled = true;
                }
                PendingRows.Children.Clear();
                foreach (var request in requests)
                {
                    var approve = CreateActionButton("PairingInvitationApprove_" + request.PendingId, "Approve", "Zulassen", "Jóváhagyás");
                    var reject = CreateActionButton("PairingInvitationReject_" + request.PendingId, "Reject", "Ablehnen", "Elutasítás");
                    approve.Clicked += async (_, _) =>
                    {
                        try
                        {
                            // The first 8 characters of the device id are offered as the default
                            // name. This requires DeviceId to be at least 8 characters long.
                            var name = await Owner.DisplayPromptAsync(Page.Title, Owner.SafeText("Device name", "Gerätename", "Eszköz neve"), Owner.Texts.Save, Owner.Texts.Cancel, null, 80, null, request.DeviceId[..8]);
                            // A null result means the prompt was cancelled. Nothing is approved
                            // after the page has closed.
                            if (name == null || Closed) return;
                            var device = await Owner._lanSync.ApproveAsync(request, name, CancellationToken.None);
                            Status.Text = device.DisplayName + ": " + Owner.SafeText("Approved", "Zugelassen", "Jóváhagyva");
                            // The refresh runs after the semaphore was released by the enclosing
                            // refresh, so the wait here cannot deadlock.
                            await RefreshAsync();
                        }
                        catch (Exception exception) { Status.Text = Owner.FriendlyErrorMessage(exception); }
                    };
                    reject.Clicked += async (_, _) =>
                    {
                        try { await Owner._lanSync.RejectPendingInvitationAsync(request.PendingId, CancellationToken.None); await RefreshAsync(); }
                        catch (Exception exception) { Status.Text = Owner.FriendlyErrorMessage(exception); }
                    };
                    PendingRows.Children.Add(new VerticalStackLayout { Spacing = 6, Children = { new Label { Text = Owner.SafeText("Device", "Gerät", "Eszköz") + " " + request.DeviceId[..8], FontSize = 16 }, new HorizontalStackLayout { Spacing = 8, Children = { approve, reject } } } });
                }
                // An empty request list shows a placeholder instead of an empty area.
                if (requests.Count == 0)
                    PendingRows.Children.Add(new Label { FontSize = 14, Text = Owner.SafeText("No pending requests", "Keine offenen Anfragen", "Nincs függő kérés") });
            }
            catch (Exception exception)
            {
                if (!Closed)
                    Status.Text = Owner.FriendlyErrorMessage(exception);
            }
            finally
            {
                Refreshing.Release();
            }
        }

        internal async void OnIssueClicked(object? sender, EventArgs args)
        {
            await RefreshAsync(true);
        }

        internal async void OnCopyClicked(object? sender, EventArgs args)
        {
            if (Invitation != null && !Closed)
                await Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard.Default.SetTextAsync(Invitation.Code);
        }

        internal async void OnRefreshClicked(object? sender, EventArgs args)
        {
            await RefreshAsync();
        }

        internal async void OnCloseClicked(object? sender, EventArgs args)
        {
            if (!Closed)
                await Owner.Navigation.PopModalAsync();
        }

        internal void OnApprovalRequested(object? sender, LanPairingPendingApproval request)
        {
            // Approval events can arrive off the UI thread. Passing the consumed invitation id
            // forces a new invitation to be issued.
            Page.Dispatcher.Dispatch(async () => await RefreshAsync(false, request.InvitationId));
        }

        internal async void OnTimerTick(object? sender, EventArgs args)
        {
            // CurrentCount is zero while a refresh holds the semaphore. In that case the tick is
            // skipped instead of queueing another refresh behind it.
            if (!Closed && Refreshing.CurrentCount != 0 && Invitation != null && Owner._lanSync.IsInvitationExpired(Invitation))
                await RefreshAsync();
        }

        internal void OnPageDisappearing(object? sender, EventArgs args)
        {
            // Closed is set first so that in-flight refreshes stop updating the page. The handler
            // is then detached so the sync service no longer references this session.
            Closed = true;
            Timer.Stop();
            Owner._pairingInvitationOpen = false;
            Owner._lanSync.InvitationApprovalRequested -= Handler;
        }
    }
}
