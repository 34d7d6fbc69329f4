using System.Security.Cryptography;
using System.Text.Json;
using System.Linq;
using Microsoft.Maui.Controls.Shapes;
using LANBEVIA.App.Services;
using LANBEVIA.Core;
using LANBEVIA.Core.Sync;
using SkiaSharp;
using ZXing;
using ZXing.Common;
using ZXing.Net.Maui;

namespace LANBEVIA.App;

public partial class MainPage : ContentPage
{
    private void ConfigureInterfaceDocumentRows()
    {
        // Both labels are taken from their old parents first, since a view with a parent cannot be
        // added to the new empty view.
        DetachInterfaceView(EmptyTitleLabel);
        DetachInterfaceView(EmptySubtitleLabel);
        DocumentsView.EmptyView = new VerticalStackLayout
        {
            Padding = new Thickness(8, 24), Spacing = 8,
            Children = { EmptyTitleLabel, EmptySubtitleLabel }
        };
        EmptyTitleLabel.FontSize = 13; EmptyTitleLabel.TextColor = Color.FromArgb("#63758D");
        EmptySubtitleLabel.WidthRequest = -1; EmptySubtitleLabel.FontSize = 11;
        DocumentsView.ItemTemplate = new DataTemplate(() =>
        {
            var name = new Label { FontFamily = "Segoe UI", FontSize = 13, FontAttributes = FontAttributes.Bold, TextColor = Color.FromArgb("#34465F"), LineBreakMode = LineBreakMode.TailTruncation };
            name.SetBinding(Label.TextProperty, "OriginalFileName");
            name.SetBinding(ToolTipProperties.TextProperty, "OriginalFileName");
            var subtitle = new Label { FontFamily = "Segoe UI", FontSize = 10, TextColor = Color.FromArgb("#63758D"), LineBreakMode = LineBreakMode.TailTruncation };
            subtitle.SetBinding(Label.TextProperty, "Department");
            var status = new Label
            {
                FontFamily = "Segoe UI", FontSize = 10,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            status.SetBinding(Label.TextProperty,
                "CompactStatusLine");
            status.SetBinding(Label.TextColorProperty,
                "ReadinessColor");
            status.SetBinding(ToolTipProperties.TextProperty,
                "PresentationDetail");
            status.SetBinding(SemanticProperties.DescriptionProperty,
                "PresentationDetail");
            var fileType = new Label { FontSize = 8, TextColor = Colors.White, HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center, LineBreakMode = LineBreakMode.TailTruncation };
            fileType.SetBinding(Label.TextProperty, "FileType");
            var badge = new Border { Content = fileType, WidthRequest = 26, HeightRequest = 34, StrokeThickness = 0, StrokeShape = new RoundRectangle { CornerRadius = 3 }, VerticalOptions = LayoutOptions.Center };
            badge.SetBinding(VisualElement.BackgroundColorProperty, "ThumbnailColor");
            var check = new CheckBox { WidthRequest = 26, HeightRequest = 32, Color = Color.FromArgb("#245FD7") };
            check.SetBinding(CheckBox.IsCheckedProperty, "IsTabletEnabled");
            check.SetBinding(SemanticProperties.DescriptionProperty, "TabletVisibilityDescription");
            // Each row's checkbox shares one handler; the row it belongs to comes from the binding
            // context.
            check.CheckedChanged += OnTabletEnabledChanged;
            var grid = new Grid { ColumnDefinitions = { new ColumnDefinition { Width = 26 }, new ColumnDefinition { Width = GridLength.Star }, new ColumnDefinition { Width = 26 } }, ColumnSpacing = 8, Padding = new Thickness(8, 5), HeightRequest = 62 };
            grid.Add(badge);
            var textStack = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center, Children = { name, subtitle, status } };
            grid.Add(textStack, 1, 0);
            grid.Add(CreateDocumentBatchRowControl(check), 2, 0);
            var rowBorder = new Border { Content = grid, StrokeThickness = 0, StrokeShape = new RoundRectangle { CornerRadius = 4 }, Margin = new Thickness(0, 0, 0, 2) };
            rowBorder.SetBinding(VisualElement.BackgroundColorProperty, "RowBackgroundColor");
            // Only a secondary click (right button) opens the document's context menu.
            var gesture = new TapGestureRecognizer { Buttons = ButtonsMask.Secondary };
            gesture.Tapped += OnDocumentContextTapped;
            rowBorder.GestureRecognizers.Add(gesture);
            return rowBorder;
        });
    }

    private Button InterfaceButton(string icon, string text, EventHandler action)
    {
        var b = new Button
        {
            Text = text,
            FontFamily = "Segoe UI",
            FontSize = 12,
            CornerRadius = 4,
            BackgroundColor = Colors.Transparent,
            TextColor = Color.FromArgb("#34465F"),
            BorderWidth = 0,
            MinimumWidthRequest = 0,
            MinimumHeightRequest = 0,
            HeightRequest = 34,
            Padding = new Thickness(7, 0)
        };
        b.Clicked += action;
        if (icon is not null)
        {
            // An empty text makes the button icon only.
            SetInterfaceIcon(b, icon, text.Length == 0);
        }
        return b;
    }

    private void SetInterfaceIcon(Button button, string icon,
        bool iconOnly = true)
    {
        _interfaceIcons[button] = icon;
        button.ImageSource = $"ui_{icon}_normal.png";
        if (iconOnly)
        {
            _interfaceIconOnly.Add(button);
            // An icon only button gets its text as a tooltip, or the icon name with underscores as
            // spaces, e.g. "new_file" shows "new file".
            ToolTipProperties.SetText(button, string.IsNullOrWhiteSpace(button.Text)
                ? icon.Replace('_', ' ') : button.Text);
            SemanticProperties.SetDescription(button,
                ToolTipProperties.GetText(button)?.ToString() ?? icon);
            button.Text = "";
            button.WidthRequest = 36;
            button.Padding = 8;
        }
        button.FontFamily = "Segoe UI";
        button.FontSize = 12;
        button.MinimumWidthRequest = 0;
        button.MinimumHeightRequest = 0;
        button.HeightRequest = 34;
        button.CornerRadius = 4;
        button.BorderWidth = 0;
        button.BackgroundColor = Colors.Transparent;
    }

    private static void DetachInterfaceView(View view)
    {
        // The content slot is cleared only when the view is that container's child; other parents
        // are left as they are.
        switch (view.Parent)
        {
            case Layout l: l.Children.Remove(view); break;
            case Border b when b.Content == view: b.Content = null; break;
            case ContentView c when c.Content == view: c.Content = null; break;
            case ScrollView s when s.Content == view: s.Content = null; break;
        }
        view.Margin = new Thickness(0);
        // Old grid position and spans are reset so a view moved into a grid does not keep its
        // previous cell.
        Grid.SetRow(view, 0);
        Grid.SetColumn(view, 0);
        Grid.SetRowSpan(view, 1);
        Grid.SetColumnSpan(view, 1);
    }

    private static void MoveInterfaceView(View view, Layout layout,
        int column = 0)
    {
        DetachInterfaceView(view);
        layout.Children.Add(view);
        Grid.SetColumn(view, column);
    }

    private static void FlattenInterfaceSections(
        VerticalStackLayout stack)
    {
        // Only Border children are flattened; other views in the stack are left as they are.
        foreach (var section in stack.Children.OfType<Border>())
        {
            section.BackgroundColor = Colors.Transparent;
            section.StrokeThickness = 0;
            section.Padding = new Thickness(0, 12);
            section.StrokeShape = new Rectangle();
        }
    }

    private async Task OpenPairingInvitationAsync()
    {
        // Only a hub opens invitations, and the flag stops a second dialog while one is already
        // open or waiting for the PIN.
        if (!_lanSync.IsHub || _pairingInvitationOpen)
        {
            return;
        }
        _pairingInvitationOpen = true;
        try
        {
            if (!await VerifyAdminPinAsync())
            {
                // Reset on a failed PIN so the next attempt can open the dialog; on success the
                // flag stays set while the dialog is open, and the dialog clears it when it leaves.
                _pairingInvitationOpen = false;
                return;
            }
            await ShowPairingInvitationAsync();
        }
        catch
        {
            // Any failure also clears the flag, otherwise no later invitation could open, and the
            // exception still reaches the caller.
            _pairingInvitationOpen = false;
            throw;
        }
    }

    private async Task ShowPairingInvitationAsync()
    {
        // The server is started before any code is shown, so a device that scans the QR right away
        // has something to connect to.
        await _lanSync.StartServerAsync();
        var closed = false;
        // Gate with one slot: a timer tick, the refresh button and the approval event can all call
        // RefreshRequestsAsync, and only one run at a time may rebuild the pending rows.
        var refreshing = new SemaphoreSlim(1, 1);
        var code = new Label
        {
            AutomationId = "PairingInvitationCode",
            FontSize = 30,
            FontAttributes = FontAttributes.Bold,
            TextColor = Color.FromArgb("#162B34"),
            HorizontalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.CharacterWrap
        };
        var expiry = new Label
        {
            AutomationId = "PairingInvitationExpiry",
            FontSize = 13,
            HorizontalTextAlignment = TextAlignment.Center,
            TextColor = Color.FromArgb("#54636A")
        };
        var qr = new Image
        {
            AutomationId = "PairingInvitationQr",
            WidthRequest = 320, HeightRequest = 320,
            Aspect = Aspect.AspectFit,
            BackgroundColor = Colors.White,
            HorizontalOptions = LayoutOptions.Center
        };
        var pendingRows = new VerticalStackLayout
        {
            AutomationId = "PairingInvitationPending",
            Spacing = 8
        };
        var status = new Label
        {
            AutomationId = "PairingInvitationStatus",
            FontSize = 14,
            LineBreakMode = LineBreakMode.WordWrap
        };
        LanPairingInvitation? invitation = null;
        var page = new ContentPage
        {
            AutomationId = "DevicePairingPage",
            Title = SafeText("Connect devices", "Geräte verbinden", "Eszközök csatlakoztatása"),
            BackgroundColor = Color.FromArgb("#F5F7F8")
        };
        Button PairingButton(string automationId, string english, string german, string hungarian)
        {
            var button = InterfaceButton(null, SafeText(english, german, hungarian), null);
            button.AutomationId = automationId;
            return button;
        }
        var refresh = PairingButton("PairingInvitationNew",
            "New code", "Neuer Code", "Új kód");
        var copy = PairingButton("PairingInvitationCopy", "Copy code",
            "Code kopieren", "Kód másolása");
        var requestsButton = PairingButton("PairingInvitationRefresh", "Refresh requests",
            "Anfragen aktualisieren", "Kérések frissítése");
        var close = PairingButton("PairingInvitationClose", "Close",
            "Schließen", "Bezárás");
        var details = PairingButton("PairingInvitationShowDetails", "Connection details",
            "Verbindungsdetails", "Kapcsolat részletei");
        var endpoint = new Label
        {
            AutomationId = "PairingInvitationEndpoint",
            FontSize = 16, LineBreakMode = LineBreakMode.CharacterWrap
        };
        var fingerprint = new Label
        {
            AutomationId = "PairingInvitationFingerprint",
            FontSize = 13, LineBreakMode = LineBreakMode.CharacterWrap
        };
        var detailsPanel = new VerticalStackLayout
        {
            AutomationId = "PairingInvitationDetails",
            IsVisible = false,
            Spacing = 8,
            Children =
            {
                new Label { Text = SafeText("PC address", "PC-Adresse", "PC-cím"), FontSize = 13 },
                endpoint,
                new Label { Text = SafeText("Certificate SHA-256", "Zertifikat SHA-256", "Tanúsítvány SHA-256"), FontSize = 13 },
                fingerprint
            }
        };
        details.Clicked += (_, _) => { detailsPanel.IsVisible = !detailsPanel.IsVisible;
            details.Text = detailsPanel.IsVisible
                ? SafeText("Hide details", "Details ausblenden", "Részletek elrejtése")
                : SafeText("Connection details", "Verbindungsdetails", "Kapcsolat részletei"); };
        var timer = page.Dispatcher.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(2);
        timer.IsRepeating = true;
        // The tick handler is async void in effect; exceptions are caught inside
        // RefreshRequestsAsync so they show in the status label instead of escaping the timer.
        timer.Tick += async (_, _) => await RefreshRequestsAsync();
        async Task LoadAsync(bool newCode, string? invitationId)
        {
            try
            {
                // Every load issues a fresh invitation, whether "New code" or a reload asked for it.
                invitation = await _lanSync.IssueInvitationAsync();
                // The raw code is kept on the copy button, and the label shows it split after four
                // characters, e.g. "ABCD1234" becomes "ABCD 1234". A code shorter than four
                // characters would throw here and land in the catch below.
                copy.CommandParameter = invitation.Code;
                code.Text = SafeText(
                    $"{invitation.Code[..4]} {invitation.Code[4..]}",
                    $"{invitation.Code[..4]} {invitation.Code[4..]}",
                    $"{invitation.Code[..4]} {invitation.Code[4..]}");
                expiry.Text = SafeText(
                    $"Valid until {invitation.ExpiresAt.UtcDateTime:G} UTC",
                    $"Gültig bis {invitation.ExpiresAt.UtcDateTime:G} UTC",
                    $"Érvényes: {invitation.ExpiresAt.UtcDateTime:G} UTC");
                endpoint.Text = _lanSync.PrimaryEndpoint();
                fingerprint.Text = invitation.CertificateFingerprint;
                // The factory runs each time the image needs the stream, so it serialises the
                // invitation captured now into a 720-pixel PNG. The QR carries the same JSON the
                // device parses.
                qr.Source = ImageSource.FromStream(() =>
                    new MemoryStream(_pairingQr.CreatePng(
                        LanInvitationQr.Encode(endpoint.Text, invitation))));
            }
            catch (Exception ex)
            {
                status.Text = ex.Message;
                status.TextColor = Color.FromArgb("#B42318");
                // Only a failed fresh invitation stops polling; a failed reload of a known id
                // leaves the timer to the refresh finally.
                if (invitationId is null && !closed)
                {
                    timer.Stop();
                }
            }
        }
        async Task RefreshRequestsAsync(
            bool allowOpenNewCode = false)
        {
            // WaitAsync(0) returns at once when a refresh is already running, so overlapping calls
            // are dropped, not queued.
            if (closed || !await refreshing.WaitAsync(0))
            {
                return;
            }
            try
            {
                // The timer is stopped while this runs and restarted in finally, so ticks do not
                // pile up behind slow database calls.
                timer.Stop();
                var pending = (await _lanSync.GetPendingInvitationApprovalsAsync())
                    .Where(item => invitation?.InvitationId is null || item.InvitationId == invitation.InvitationId).ToArray();
                pendingRows.Children.Clear();
                pendingRows.IsVisible = pending.Length > 0;
                // Reached only after an approval: with nothing left pending and a different valid
                // invitation stored, that one is loaded in place of the one on screen. An id of
                // null makes LoadAsync ask for a fresh code.
#if FOREIGN_FRAGMENT
                // Foreign fragment (another class's vocabulary): kept out of the build, see README.
                if (allowOpenNewCode && pending.Length == 0 && active?.Invitation.InvitationId != invitation?.InvitationId)
                {
                    await LoadAsync(true, active?.Invitation.InvitationId);
                    return;
                }
#endif
                foreach (var entry in pending)
                {
                    var approve = InterfaceButton(null,
                        SafeText("Approve", "Zulassen", "Elfogadás"), null);
                    // The request id travels on the button so the handler reads the id of the row
                    // it belongs to, not a loop variable.
                    approve.CommandParameter = entry.PendingId;
                    approve.Clicked += async (_, _) =>
                    {
                        // Disabled at once so a double click cannot approve the same request
                        // twice; it is re-enabled only on failure.
                        approve.IsEnabled = false;
                        approve.Text = SafeText("Approving...", "Wird genehmigt...", "Elfogadás...");
                        try
                        {
#if FOREIGN_FRAGMENT
                            // Foreign fragment (another class's vocabulary): kept out of the build, see README.
                            var id = (string)approve.CommandParameter;
                            var repository = new SqliteLibraryRepository(LibraryDatabase.Path);
                            var device = LocalDeviceIdentifier.GetOrCreate(LibraryDatabase.LocalAppDataDirectory);
                            var started = new PairingService(repository, 0);
                            var pins = new LanPinSecurityService();
                            // The request must first be moved to the pending identity state; a
                            // false result means it is no longer open, and nothing is approved.
                            if (!await started.SetIdentityGenerationPendingAsync(id))
                            {
                                throw new InvalidOperationException(
                                    SafeText(
                                        "This request is not open. Close the opening and refresh.",
                                        "Diese Anfrage ist nicht offen. Schließen Sie die Eröffnung und aktualisieren Sie die Liste.",
                                        "A kérés nem nyitott. Zárja be az eröffnüngöt és frissítse a listát."));
                            }
                            var result = await started.ApproveAsync(id,
                                pins.GetEffectiveRequiredPin(repository, device.DeviceId),
                                pins.HashPin(repository));
                            // A fixed pause of 1.6 seconds after approval, before the hub client
                            // identity is set up and synced.
                            await Task.Delay(1600);
                            var approvedPeer = result.Peer;
                            try
                            {
                                // A code is used only when the identity was generated during
                                // approval and the approval carries one; in every other case the
                                // next check throws.
                                var pairingCode = !result.PairingIdentityGenerated
                                    || string.IsNullOrWhiteSpace(result.Approval.PairingIdentityCode)
                                        ? null
                                        : result.Approval.PairingIdentityCode;
                                if (string.IsNullOrWhiteSpace(pairingCode))
                                {
                                    throw new InvalidOperationException(SafeText("The connection code is missing.", "Der Verbindungscode fehlt.", "A kapcsolat kódja hiányzik."));
                                }
                                await _lanSync.ConfigureHubClientIdentityAsync(result.Peer.DeviceId, pairingCode,
                                    result.IdentityExpiresAt ?? DateTimeOffset.UtcNow.AddDays(30));
                                _lanSync.SetActivePeer(result.Peer);
                                await _lanSync.SynchronizeAsync();
                                // A revision of 0 means no PIN set travels to this peer, so there
                                // is nothing to mark complete.
                                if (approvedPeer.PinSetRevision != 0)
                                {
                                    await repository.CompleteOutboundPinSetAsync(result.Peer.DeviceId, approvedPeer.PinSetRevision);
                                }
                                // The device must confirm the generated identity; without that the
                                // pairing counts as unfinished and the catch below runs.
                                if (!await pins.AcknowledgeGeneratedIdentityAsync(
                                    CreateLanApiAsync, result.Peer, result.Approval.Request))
                                {
                                    throw new InvalidOperationException(
                                        SafeText(
                                            "Please open the connection again.",
                                            "Bitte öffnen Sie das Kapitel für die Verbindung erneut.",
                                            "Kérem, nyissa meg ismét a kapcsolat fejezetet."));
                                }
                            }
                            catch (Exception ex)
                            {
                                // On any failure after approval the device is still saved with
                                // status Creating, and its PIN set is queued as pending, so setup
                                // can be finished later instead of lost.
                                await repository.UpsertDeviceAsync(
                                    new SyncDevice
                                    {
                                        DeviceId = approvedPeer.DeviceId,
                                        DeviceName = approvedPeer.DeviceName,
                                        Platform = approvedPeer.Platform,
                                        CreatedAt = approvedPeer.ApprovedAt ?? DateTimeOffset.UtcNow,
                                        IsLocal = false,
                                        Status = DeviceAccess.Creating,
                                        CertificateThumbprint = approvedPeer.CertificateThumbprint,
                                        UpdatedAt = DateTimeOffset.UtcNow
                                    });
                                if (approvedPeer.PinSetRevision != 0)
                                {
                                    await repository.UpsertOutboundPinSetPendingAsync(
                                        approvedPeer.DeviceId, approvedPeer.SigningPinHash,
                                        approvedPeer.ConfidentialPinHash, approvedPeer.PinSetRevision,
                                        null, approvedPeer.PinSetUpdatedAt ?? DateTimeOffset.UtcNow);
                                }
                                // The original error is kept as the inner exception and its
                                // message is shown to the user.
                                throw new InvalidOperationException(
                                    SafeText(
                                        $"Device created. Continue to finish setup. Details: {ex.Message}",
                                        $"Gerät erstellt. Bereit fertigzustellen. Details: {ex.Message}",
                                        $"Készülék létrehozva, Készen van a setup befejezéséhez. Részletek: {ex.Message}"),
                                    ex);
                            }
                            finally
                            {
                                // Session secrets are cleared whether the follow-up steps succeed
                                // or fail.
                                pins.ClearSessionSecrets();
                            }
#else
                            await _lanSync.ApproveAsync(entry);
#endif
                            status.Text = SafeText("Device is now marked as trusted.",
                                "Gerät wurde nun als vertrauenswürdig markiert.",
                                "Eszköz megjelölve meghitként."); status.TextColor = Color.FromArgb("#136F38");
                            await RefreshAsync(_selectedDocument?.Id);
                            // Passing true lets the refresh move to a newer valid invitation once
                            // this request is gone.
                            await RefreshRequestsAsync(true);
                        }
                        catch (Exception ex)
                        {
                            approve.IsEnabled = true;
                            approve.Text = SafeText("Approve", "Zulassen", "Elfogadás");
                            status.Text = ex.Message; status.TextColor = Color.FromArgb("#B42318");
                        }
                        finally
                        {
                            // The timer restarts after every approval attempt, even if the refresh
                            // above stopped it.
                            timer?.Start();
                        }
                    };
                    var row = new Grid
                    {
                        ColumnDefinitions =
                        {
                            new ColumnDefinition(GridLength.Star),
                            new ColumnDefinition(GridLength.Star)
                        },
                        ColumnSpacing = 8
                    };
                    row.Add(new Label { Text = entry.DeviceId, FontSize = 15,
                        VerticalTextAlignment = TextAlignment.Center }, 0, 0);
                    row.Add(approve, 1, 0);
                    pendingRows.Children.Add(row);
                }
                if (pending.Length > 0)
                {
                    status.Text = SafeText("Please verify the same name on the device before approving.",
                        "Prüfen Sie den Namen vor der Freigabe auf dem Gerät.",
                        "Ellenőrizze a név egyezését az engedélyezés előtt."); status.TextColor = Color.FromArgb("#8A5B00");
                }
                else if (invitation is null)
                {
                    status.Text = SafeText("No invitation open.", "Keine Einladung offen.", "Meghívott nyitott: Nincs megnyitva."); status.TextColor = Color.FromArgb("#54636A");
                }
                else if (invitation.ExpiresAt <= DateTimeOffset.UtcNow)
                {
                    status.Text = SafeText("Connection invitation expired. Create a new one to continue.",
                        "Der Verbindungscode ist abgelaufen. Erstellen Sie einen neuen Code.",
                        "A kapcsolat meghívója lejárt. Hozzon létre újat a folytatáshoz.");
                    status.TextColor = Color.FromArgb("#8A5B00");
                }
                else
                {
                    status.Text = SafeText(
                        "Waiting for scan... (requests will refresh while open)",
                        "Warte auf Scan... (Anfragen werden automatisch aktualisiert)",
                        "Várakozás a beolvasásra... (a kérések automatikusan frissülnek)"); status.TextColor = Color.FromArgb("#54636A");
                }
            }
            catch (Exception ex)
            {
                status.Text = ex.Message;
                status.TextColor = Color.FromArgb("#B42318");
                // After an error, polling stops until a later call restarts it, so a lasting fault
                // does not repeat every two seconds.
                if (!closed)
                {
                    timer.Stop();
                }
            }
            finally
            {
                refreshing.Release();
                // The slot is released before the restart, so the next tick can enter. A closed
                // page never restarts the timer.
                if (!closed)
                {
                    timer?.Start();
                }
            }
        }
        refresh.Clicked += async (_, _) => await LoadAsync(true, null);
        copy.Clicked += async (_, _) =>
        {
            await Clipboard.Default.SetTextAsync((string)copy.CommandParameter);
            status.Text = SafeText("Code copied to clipboard", "Der Code wurde in die Zwischenablage kopiert", "Kód másolása vágólapra");
            status.TextColor = Color.FromArgb("#136F38");
        };
        requestsButton.Clicked += async (_, _) => await RefreshRequestsAsync();
        // Setting closed first makes any refresh in flight skip its timer restart.
        close.Clicked += async (_, _) =>
        {
            closed = true;
            timer.Stop();
            await page.Navigation.PopModalAsync();
        };
        // The event handler is kept in a variable so the same delegate can be removed on close and
        // on failure; a lambda written again would not match.
        EventHandler<LanPairingPendingApproval> pendingHandler = async (_, _) => await RefreshRequestsAsync();
        _lanSync.InvitationApprovalRequested += pendingHandler;
        var pageLayout = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)
            }
        };
        pageLayout.Add(new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(24),
                Spacing = 18,
                MaximumWidthRequest = MinPreviewHeight,
                HorizontalOptions = LayoutOptions.Center,
                Children =
                {
                    new Label { Text = page.Title, FontSize = 22, FontAttributes = FontAttributes.Bold },
                    new Label { Text = Environment.MachineName, FontSize = 16 },
                    qr, code, expiry,
                    new HorizontalStackLayout
                    {
                        Spacing = 8,
                        Children = { refresh, copy, requestsButton }
                    },
                    details,
                    detailsPanel,
                    new Label { Text = SafeText("Device requests", "Geräteanfragen", "Eszközkérések"), FontSize = 17, FontAttributes = FontAttributes.Bold },
                    pendingRows, status
                }
            }
        });
        close.Margin = new Thickness(24, 8, 24, 24); close.HorizontalOptions = LayoutOptions.End;
        pageLayout.Add(close, 0, 1);
        page.Content = pageLayout;
        // Disappearing covers every way the page leaves, not only the Close button, detaches the
        // hub event so it no longer refreshes a page that is gone, and lets the dialog open again.
        page.Disappearing += (_, _) => { closed = true; timer.Stop(); _pairingInvitationOpen = false; _lanSync.InvitationApprovalRequested -= pendingHandler; };
        try
        {
            await Navigation.PushModalAsync(page);
            // The modal is pushed before the code loads, so errors from loading show in the
            // dialog's status label.
            await LoadAsync(true, null);
            if (!closed)
            {
                timer.Start();
            }
        }
        catch
        {
            closed = true;
            timer.Stop();
            _lanSync.InvitationApprovalRequested -= pendingHandler;
            throw;
        }
    }

    private void StartLanChangeWatch(CancellationToken token)
    {
        // Only an Android device that is not the hub watches for LAN peer changes.
        if (_lanSync.IsHub
            || DeviceInfo.Platform != DevicePlatform.Android)
        { return; }
        // CancellationToken.None keeps the task from being cancelled before it starts; the token
        // passed to the watch loop ends it.
        _lanChangeWatchTask = Task.Run(() => WatchLanChangesAsync(token),
            CancellationToken.None);
    }

    private async Task WatchLanChangesAsync(
        CancellationToken token)
    {
        var pump = new LanNotificationPump(
            _lanSync.WaitForPeerChangeAsync,
            cancellation => MainThread.InvokeOnMainThreadAsync(() =>
                SynchronizeLanChangeAsync(true, false, cancellation)),
            () => _networkStatus.IsOnline && _lanSync.HasPeerAddress);
        await pump.RunAsync(token).ConfigureAwait(false);
    }

    private static async Task DisposeChangeLoopAfterDrainAsync(
        CancellationTokenSource loop, Task watch)
    {
        try
        {
            // Any fault or cancellation of the watch loop is swallowed here; the source is
            // disposed only after the loop has ended, so it never sees a disposed token.
            await watch.ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
        finally
        {
            loop.Dispose();
        }
    }

    private bool WorkingCloudSyncEnabled =>
        AppSyncRoutingPolicy.WorkingCloudEnabled;
    /// <summary>
    /// A hub always counts as connected; a device needs network, a peer address and a live peer
    /// status.
    /// </summary>
    private bool LanConnectedForUi => _lanSync.IsHub
        || (_networkStatus.IsOnline && _lanSync.HasPeerAddress
            && _lanSync.PeerStatus.IsConnected(
                DateTimeOffset.UtcNow));
    private string LanStatusText() => _lanSync.IsHub
            ? SafeText("LAN: PC ready", "LAN: PC bereit", "LAN: PC kész")
            : LanConnectedForUi
                ? SafeText("LAN: connected", "LAN: verbunden", "LAN: csatlakoztatva")
                : _lanSync.HasPeerAddress
                    ? SafeText("LAN: waiting for PC", "LAN: wartet auf PC", "LAN: várakozás a PC-re")
                    : SafeText("LAN: not paired", "LAN: nicht gekoppelt", "LAN: nincs párosítva");
    /// <summary>
    /// While any sync runs, blue takes priority over the connected or disconnected colours.
    /// </summary>
    private Color LanStatusColor() => _cloudSyncing || _syncActivity is not null
        ? Color.FromArgb("#0F5E8C")
        : Color.FromArgb(LanConnectedForUi ? "#136F38" : "#B42318");

    private bool GoogleArchiveBusyForUi
        => _googleArchiveRunning || _googleArchive.IsUploading;
    /// <summary>
    /// A retry is shown when Drive needs reconnecting or the last archive error is not blank.
    /// </summary>
    private bool GoogleArchiveNeedsRetryForUi
        => GoogleDriveNeedsReconnectForUi()
            || !string.IsNullOrWhiteSpace(_googleArchive.LastError);

    private Task ShowLanPrimaryGuidanceAsync() => DisplayAlert(
        LanSyncTitleText(), MobileSyncNeedsPairingText(), "OK");
}
