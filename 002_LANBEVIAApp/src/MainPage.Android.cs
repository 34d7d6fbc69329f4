/*
 * Builds the Android department card and handles the sector panel's events: visibility checkboxes,
 * the tablet header text and sector renames, plus the checks that decide whether a sector or
 * document is offered on a tablet. After visibility and header saves, the shared _data snapshot is
 * replaced with a fresh LoadAsync result from _workflow. Flags stop handlers from running again
 * while they are still busy: _openingMobileDepartment for card taps, _savingDepartmentVisibility
 * for each sector index, and _updatingSectorHeaderText so that text set by code does not start a
 * save. On Windows, header edits are debounced through a cancellation token source that each
 * keystroke replaces.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using LANBEVIA.App.Services;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.App;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Builds one reusable card whose look comes from bindings to a MobileDepartmentRow. The
    /// literal counters, colours and texts set below are only the starting values. Child controls
    /// inherit the card's BindingContext, so setting a row on the card drives every bound label and
    /// border.
    /// </summary>
    private View CreateAndroidSectorButton()
    {
        VisualThemePalette appearance = VisualThemePalette.Current(_appSettings.LightModeEnabled);
        const int departmentIndex = 1;
        string imagePath = string.Empty;
        {
            // Every counter starts at zero, so publishedRemaining works out to Max(0, 0 - 0 - 0) =
            // 0.
            int pending = 0;
            int inProgress = 0;
            int completed = 0;
            int publishedTotal = 0;
            int publishedCompleted = 0;
            int publishedRemaining = Math.Max(0, publishedTotal - pending - completed);
            // The accent is picked in priority order: published-completed, then pending, then
            // completed, then in-progress or remaining. With all counters at zero, the last
            // fallback colour is used.
            Color accent = publishedCompleted > 0
                ? Color.FromArgb("#B42318")
                : pending > 0
                    ? Color.FromArgb("#0F5E8C")
                    : completed > 0
                        ? Color.FromArgb("#136F38")
                        : inProgress > 0 || publishedRemaining > 0
                            ? Color.FromArgb("#B54708")
                            : Color.FromArgb("#CBD5E1");
            Label nameLabel = new()
            {
                Text = DepartmentName(imagePath),
                FontSize = 32,
                FontAttributes = FontAttributes.Bold,
                TextColor = appearance.Text,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.TailTruncation
            };

            Label counterLabel = new()
            {
                Text = AndroidSectorButtonMetaText(pending, publishedTotal, completed, inProgress, publishedRemaining, publishedCompleted),
                FontSize = 15,
                TextColor = appearance.Muted,
                HorizontalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            // The badge colours follow the same priority as the accent, but only the
            // published-completed and pending cases differ from the neutral look.
            Border counterBadge = new()
            {
                Padding = new Thickness(14, 6),
                BackgroundColor = publishedCompleted > 0 ? Color.FromArgb("#FEF3F2") : pending > 0 ? Color.FromArgb("#E8FFF1") : Color.FromArgb("#F2F5F8"),
                Stroke = publishedCompleted > 0 ? Color.FromArgb("#FDA29B") : pending > 0 ? Color.FromArgb("#75D89A") : Color.FromArgb("#D7E0EA"),
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 },
                HorizontalOptions = LayoutOptions.Center,
                Content = new Label
                {
                    Text = AndroidDepartmentBadgeText(pending, publishedCompleted),
                    FontSize = 12,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = publishedCompleted > 0 ? Color.FromArgb("#B42318") : pending > 0 ? Color.FromArgb("#0B6B3A") : Color.FromArgb("#667085"),
                    HorizontalTextAlignment = TextAlignment.Center
                }
            };

            // The fixed 112-unit first column holds the 88-unit round icon. The star column takes
            // the rest of the width for the text stack.
            Grid cardContent = new()
            {
                Padding = new Thickness(26, 22),
                MinimumHeightRequest = 138,
                ColumnSpacing = 22,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = 112 },
                    new ColumnDefinition { Width = GridLength.Star }
                }
            };
            // This icon border must stay the first child added, because the bindings below find it
            // as cardContent.Children[0].
            cardContent.Children.Add(new Border
            {
                WidthRequest = 88,
                HeightRequest = 88,
                BackgroundColor = Color.FromArgb("#EAF5FF"),
                Stroke = Color.FromArgb("#D6E9FA"),
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 44 },
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Content = new Label
                {
                    Text = DepartmentIconText(departmentIndex),
                    FontSize = 34,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = accent,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center
                }
            });
            VerticalStackLayout departmentCopy = new()
            {
                Spacing = 7,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Center,
                Children =
                {
                    nameLabel,
                    counterLabel,
                    counterBadge
                }
            };
            // Moves the text stack into the star column. Without this, it would overlap the icon
            // in column 0.
            Grid.SetColumn(departmentCopy, 1);
            cardContent.Children.Add(departmentCopy);

            // StyleId holds the index as text ("1" here). The visual properties set here are later
            // bound to the row's Background, Stroke and StrokeWidth.
            Border card = new()
            {
                StyleId = departmentIndex.ToString(),
                BackgroundColor = pending > 0 ? Color.FromArgb("#FFFFFF") : appearance.SoftPanel,
                Stroke = pending > 0 || publishedCompleted > 0 ? accent : Color.FromArgb("#D6E0EA"),
                StrokeThickness = pending > 0 || publishedCompleted > 0 ? 2 : 1.2,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
                Margin = new Thickness(2, 0, 2, 16),
                Content = cardContent
            };
            TapGestureRecognizer tapRecognizer = new();
            tapRecognizer.Tapped += async (_, _) =>
            {
                // Taps are ignored until a row is bound, and while any card is still opening a
                // department. The flag is a page field, so it blocks every card built here, not
                // just this one.
                if (card.BindingContext is not MobileDepartmentRow row || _openingMobileDepartment)
                {
                    return;
                }
                _openingMobileDepartment = true;
                // Dims the card while the department opens. The finally block restores full
                // opacity and clears the flag even when SelectSectorAsync throws.
                card.Opacity = 0.72;
                try
                {
                    await SelectSectorAsync(row.Index);
                }
                catch (Exception exception)
                {
                    await ShowErrorAsync(exception);
                }
                finally
                {
                    card.Opacity = 1;
                    _openingMobileDepartment = false;
                }
            };
            card.GestureRecognizers.Add(tapRecognizer);
            card.SetBinding(SemanticProperties.DescriptionProperty, new Microsoft.Maui.Controls.Binding(nameof(MobileDepartmentRow.Name)));
            nameLabel.SetBinding(Label.TextProperty, new Microsoft.Maui.Controls.Binding(nameof(MobileDepartmentRow.Name)));
            nameLabel.SetBinding(Label.TextColorProperty, new Microsoft.Maui.Controls.Binding(nameof(MobileDepartmentRow.TextColor)));
            counterLabel.SetBinding(Label.TextProperty, new Microsoft.Maui.Controls.Binding(nameof(MobileDepartmentRow.Summary)));
            counterLabel.SetBinding(Label.TextColorProperty, new Microsoft.Maui.Controls.Binding(nameof(MobileDepartmentRow.MutedColor)));
            counterBadge.SetBinding(Border.BackgroundColorProperty, new Microsoft.Maui.Controls.Binding(nameof(MobileDepartmentRow.BadgeBackground)));
            counterBadge.SetBinding(Border.StrokeProperty, new Microsoft.Maui.Controls.Binding(nameof(MobileDepartmentRow.BadgeStroke)));
            ((Label)counterBadge.Content).SetBinding(Label.TextProperty, new Microsoft.Maui.Controls.Binding(nameof(MobileDepartmentRow.Badge)));
            ((Label)counterBadge.Content).SetBinding(Label.TextColorProperty, new Microsoft.Maui.Controls.Binding(nameof(MobileDepartmentRow.BadgeTextColor)));
            ((Label)((Border)cardContent.Children[0]).Content)
                .SetBinding(Label.TextProperty, new Microsoft.Maui.Controls.Binding(nameof(MobileDepartmentRow.Icon)));
            ((Label)((Border)cardContent.Children[0]).Content)
                .SetBinding(Label.TextColorProperty, new Microsoft.Maui.Controls.Binding(nameof(MobileDepartmentRow.Accent)));
            card.SetBinding(BackgroundColorProperty, new Microsoft.Maui.Controls.Binding(nameof(MobileDepartmentRow.Background)));
            card.SetBinding(Border.StrokeProperty, new Microsoft.Maui.Controls.Binding(nameof(MobileDepartmentRow.Stroke)));
            card.SetBinding(Border.StrokeThicknessProperty, new Microsoft.Maui.Controls.Binding(nameof(MobileDepartmentRow.StrokeWidth)));
            return card;
        }
    }

    /// <summary>
    /// Pads the index to two digits and clamps it to at least 1. For example, 7 gives "07", 0 or -3
    /// gives "01", and 123 stays "123".
    /// </summary>
    private static string DepartmentIconText(int index)
    {
        return Math.Max(1, index).ToString("00");
    }

    /// <summary>
    /// On Android, a sector must also be one the LAN peer lets this device navigate to. Other
    /// platforms check only the department hierarchy.
    /// </summary>
    private bool IsSectorVisible(int index)
    {
        return DepartmentHierarchy.IsVisible(_data, index)
            && (DeviceInfo.Platform != DevicePlatform.Android || _lanSync.PeerCanNavigateDepartment(_data, index));
    }

    private bool IsDocumentAvailableOnTabletToday(LANBEVIA.Core.Models.LANBEVIADocument document)
    {
        // The withdrawal policy is checked first, so a document that cannot start new work is
        // hidden even if it is recurring.
        if (!LANBEVIA.Core.Publications.PublishedDocumentWithdrawalPolicy.CanStartNewWork(_data, document))
        {
            return false;
        }
        if (document.RecurringTasksEnabled)
        {
            // Recurring-task documents skip every check below. They count as available only when
            // the department's recurring task list holds a task for this same document Id.
            return AvailableRecurringTasks(document.RecurrenceDepartmentId).Any(task => task.Document.Id == document.Id);
        }
        {
            // Any single failure hides the document: the peer disallows it, its sector is hidden,
            // the local copy is not ready, the workflow rejects today's date, it has no areas, or
            // tablet release is required but not approved.
            if (!_lanSync.PeerAllowsDocument(_data, document)
                || !DepartmentVisibilityPolicy.IsDocumentVisible(_data, document.Sector)
                || !Core.Services.DocumentAvailability.IsLocalCopyReady(document)
                || !Core.Services.DocumentWorkflowService.IsDocumentAvailableOnTablet(document, _presentationLocalDate)
                || document.Areas.Count == 0
                || (_appSettings.RequireTabletRelease && !document.TabletReleaseApproved))
            {
                return false;
            }
            if (!document.RecurrenceEnabled)
            {
                return true;
            }
            DateOnly workDate;
            // A missing or unparsable work date leaves the document available rather than hiding
            // it.
            if (!DateOnly.TryParse(document.RecurrenceWorkDate, out workDate))
            {
                return true;
            }
            // DayOfWeek is cast to its enum number (Sunday 0, Monday 1). The document passes only
            // if at least one of its areas is scheduled for that weekday. A weekday with no
            // scheduled areas hides it.
            IReadOnlyList<Guid> daysAreaIds = RecurringAreaIdsForDay(document, (int)workDate.DayOfWeek);
            return daysAreaIds.Count > 0 && document.Areas.Any(area => daysAreaIds.Contains(area.Id));
        }
    }

    private async void OnSectorVisibilityChanged(object? sender, CheckedChangedEventArgs e)
    {
        // Ignores changes made while the panel is being built, senders whose StyleId is not an
        // integer, and repeat toggles while a save for the same index is still running. Add
        // returns false for an index that is already saving.
        if (_configuringSectorPanel
            || sender is not CheckBox { StyleId: string styleId } checkBox
            || !int.TryParse(styleId, out int index)
            || !_savingDepartmentVisibility.Add(index))
        {
            return;
        }

        checkBox.IsEnabled = false;
        try
        {
            // Runs the save and the reload off the UI thread. The awaited continuation then
            // updates _data and the controls.
            _data = await Task.Run(async () =>
            {
                await _workflow.SetSectorVisibilityAsync(index, e.Value);
                return await _workflow.LoadAsync();
            });
            MessageLabel.Text = SectorVisibilityMessage(SectorName(index), e.Value);
            ConfigureSectorPanel();
            RefreshDesktopInterface();
            QueueDepartmentVisibilitySync();
        }
        catch (Exception exception)
        {
            await ShowErrorAsync(exception);
        }
        finally
        {
            _savingDepartmentVisibility.Remove(index);
            checkBox.IsEnabled = true;
            // These cleanup steps are in finally so that the index is released and the checkbox
            // re-enabled after a failed save too.
            RefreshDepartmentVisibilityRows();
        }
    }

    private void UpdateSectorHeaderTextControls()
    {
        // The flag makes OnSectorHeaderTextChanged ignore the Text assignment below, so loading
        // the header does not start a save.
        _updatingSectorHeaderText = true;
        string headerText = _data.TabletHeaderText ?? string.Empty;
        SectorHeaderEntry.Text = headerText;
        SectorHeaderEntry.Placeholder = TabletHeaderPlaceholderText();
        SectorHeaderEntry.IsVisible = DeviceInfo.Platform == DevicePlatform.WinUI;

        // A blank or whitespace-only header falls back to the documents title on the Android
        // label.
        MobileSectorHeaderLabel.Text = string.IsNullOrWhiteSpace(headerText)
            ? Texts.DocumentsTitle
            : headerText;
        MobileSectorHeaderLabel.IsVisible = DeviceInfo.Platform == DevicePlatform.Android;
        _updatingSectorHeaderText = false;
    }

    private void OnSectorHeaderTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_updatingSectorHeaderText || DeviceInfo.Platform != DevicePlatform.WinUI)
        {
            return;
        }

        string text = e.NewTextValue ?? string.Empty;
        // Updates the in-memory copy and the mobile label at once. The stored value is written
        // later by the debounced save.
        _data = _data with { TabletHeaderText = text };
        MobileSectorHeaderLabel.Text = text;
        // Cancelling the previous token ends its pending delay before it saves. Typing "A" then
        // "Ab" within 700 ms therefore stores only "Ab".
        _sectorHeaderSaveCts?.Cancel();
        _sectorHeaderSaveCts?.Dispose();
        _sectorHeaderSaveCts = new CancellationTokenSource();
        _ = SaveSectorHeaderAfterDelayAsync(text, _sectorHeaderSaveCts.Token);
    }

    private async void OnSectorHeaderCommitted(object? sender, EventArgs e)
    {
        if (_updatingSectorHeaderText || DeviceInfo.Platform != DevicePlatform.WinUI)
        {
            return;
        }

        // Committing cancels any pending debounced save and writes the entry's current text at
        // once. The cancelled source is disposed on the next text change.
        _sectorHeaderSaveCts?.Cancel();
        try
        {
            await SaveSectorHeaderTextAsync(SectorHeaderEntry.Text ?? string.Empty);
        }
        catch (Exception exception)
        {
            await ShowErrorAsync(exception);
        }
    }

    private async Task SaveSectorHeaderAfterDelayAsync(string text, CancellationToken cancellationToken)
    {
        try
        {
            // The save starts only after 700 ms with no new keystroke. A cancellation during the
            // delay or the save is swallowed silently.
            await Task.Delay(700, cancellationToken);
            await SaveSectorHeaderTextAsync(text, cancellationToken);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Other failures are reported through ShowErrorAsync on the main thread, because this
            // task is not awaited by its caller.
            await MainThread.InvokeOnMainThreadAsync(async () => await ShowErrorAsync(exception));
        }
    }

    private async Task SaveSectorHeaderTextAsync(string text, CancellationToken cancellationToken = default)
    {
        await _workflow.SetTabletHeaderTextAsync(text, cancellationToken);
        // The reload replaces the locally edited _data with the stored state. The cloud upload
        // after it does not take the token, so it cannot be cancelled.
        _data = await _workflow.LoadAsync(cancellationToken);
        await UploadCloudManifestIfAvailableAsync(false);
    }

    private void OnSectorNameChanged(object? sender, TextChangedEventArgs e)
    {
        if (sender is not Entry { StyleId: string styleId }
            || !int.TryParse(styleId, out int index))
        {
            return;
        }

        // Keeps the parent path of the last committed name and replaces only the leaf with the
        // typed text. For example, committed "Production/Line A" plus typed "Line B" stores
        // "Production/Line B". A name with no '/' has an empty prefix.
        string oldName = _committedSectorNames.GetValueOrDefault(index, SectorName(index));
        int separator = oldName.LastIndexOf('/');
        string parentPath = separator < 0 ? "" : oldName[..(separator + 1)];
        ApplicationPreferences.Default.Set(
            SectorPreferencePrefix + index,
            parentPath + (e.NewTextValue ?? string.Empty));
    }

    private async void OnSectorNameCommitted(object? sender, EventArgs e)
    {
        if (sender is not Entry entry
            || entry.StyleId is not string styleId
            || !int.TryParse(styleId, out int index))
        {
            return;
        }

        // Falls back to the placeholder text when nothing was committed for this index. An
        // unchanged name (compared ordinally) ends the handler without a rename.
        string oldName = _committedSectorNames.GetValueOrDefault(index, SectorPlaceholderText(index));
        string newName = SectorName(index);
        if (string.Equals(oldName, newName, StringComparison.Ordinal))
        {
            return;
        }

        try
        {
            // Only the typed leaf is validated, not the full path with its parent prefix.
            DepartmentHierarchy.ValidateName(entry.Text ?? "");
            await _workflow.RenameSectorAsync(oldName, newName, sectorIndex: index);
            _committedSectorNames[index] = newName;
            // Keeps the active sector filter pointing at the renamed sector, so the list does not
            // lose its selection.
            if (DepartmentDisplay.NamesEqual(_selectedSectorFilter, oldName))
            {
                _selectedSectorFilter = newName;
            }
            MessageLabel.Text = SectorRenamedMessage(oldName, newName);
            await RefreshAsync(_selectedDocument?.Id);
            await FlushWhenOnlineAsync(showSendErrors: false);
        }
        catch (Exception exception)
        {
            // On any failure, the stored preference goes back to the old full name and the entry
            // shows only its leaf again.
            ApplicationPreferences.Default.Set(SectorPreferencePrefix + index, oldName);
            entry.Text = DepartmentHierarchy.LeafName(oldName);
            await ShowErrorAsync(exception);
        }
    }

    private void UpdateSectorPanelLanguage()
    {
        SectorsTitleLabel.Text = SectorPanelTitleText();
        SectorsSubtitleLabel.Text = SectorPanelSubtitleText();
        MobileLanguageLabel.Text = Texts.Language;
        MobileSyncButton.Text = Texts.SyncButton;
        MobileScanQrButton.Text = ScanQrButtonText();
        ApplyCommandAccessibility();
        // Copies EditorPreviewStampedButton's text, so that button must already show the new
        // language.
        ToolTipProperties.SetText(QuickOutputPreviewButton, EditorPreviewStampedButton.Text);
        SemanticProperties.SetDescription(QuickOutputPreviewButton, EditorPreviewStampedButton.Text);
        MobileSettingsButton.Text = SettingsButtonText();
        UpdateMobileSyncStatus(null);
        MobileSignButton.Text = Texts.SignButton;
        MobileBackToSectorsButton.Text = BackToSectorsText();
        MobileToolbarSignButton.Text = Texts.SignButton;
        MobileToolbarBackButton.Text = BackToSectorsText();
        SectorHeaderEntry.Placeholder = TabletHeaderPlaceholderText();
        UpdateSectorHeaderTextControls();

        // Each sector row is found by an integer StyleId and a Grid content. Rows that do not
        // match are skipped, and only the first Entry in a row gets the localized placeholder.
        foreach (Border sectorRow in SectorEntriesStack.Children.OfType<Border>())
        {
            if (!int.TryParse(sectorRow.StyleId, out int index)
                || sectorRow.Content is not Grid details)
            {
                continue;
            }
            Entry? entry = details.Children.OfType<Entry>().FirstOrDefault();
            if (entry is not null)
            {
                entry.Placeholder = SectorPlaceholderText(index);
            }
        }
    }
}
