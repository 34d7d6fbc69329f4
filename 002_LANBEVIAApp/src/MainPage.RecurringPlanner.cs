/*
 * Drives the recurring-signing setup panel and the sector pickers on the main page.
 * ShowRecurringDayPanelAsync fills the panel with a week overview and option buttons, then returns
 * a task that a button click, cancel or hide completes through _recurringPanelChoiceCompletion.
 * Placement works the same way: WaitForRecurringAreaPlacementAsync parks a
 * RecurringPlacementRequest in _pendingRecurringPlacement until something completes it, and
 * CreateRecurringAreaAtPositionAsync saves a new area and selects it. Weekdays use DayOfWeek
 * numbering (Sunday 0) and are packed into bitmasks as 1 << day. The sector helpers build picker
 * options from DepartmentHierarchy and turn indices or typed tokens into sector names held in
 * preferences.
 */
using Microsoft.Maui.Controls.Shapes;
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;

namespace LANBEVIA.App;

public partial class MainPage
{
    /// <summary>
    /// Only one panel choice can be outstanding. Any earlier awaiter is first resolved with Cancel,
    /// then a fresh completion source is stored for the buttons to finish.
    /// RunContinuationsAsynchronously keeps the awaiting code from running inline inside a button's
    /// Clicked handler. The option buttons appear in this order: week planner, new signature
    /// (always primary), new check, one button per existing area, a divider, "use for remaining
    /// days" (only when this day already has areas), and next day (primary only when the day has
    /// areas).
    /// </summary>
    private Task<RecurringPanelChoice> ShowRecurringDayPanelAsync(LANBEVIADocument document, int day, IReadOnlyList<Guid> selectedAreaIds)
    {
        CompleteRecurringPanelChoice(new RecurringPanelChoice(RecurringPanelAction.Cancel, null));
        var completion = new TaskCompletionSource<RecurringPanelChoice>(TaskCreationOptions.RunContinuationsAsynchronously);
        _recurringPanelChoiceCompletion = completion;

        RecurringSetupPanel.IsVisible = true;
        SetRecurringPanelContextVisible(true);
        ResetRecurringPanelScroll();
        RecurringPanelCancelButton.Text = Texts.Cancel;
        RecurringPanelTitleLabel.Text = RecurringSigningText();
        RecurringPanelSubtitleLabel.Text = RecurringPanelSubtitleText(day);
        RecurringPanelStatusLabel.Text = selectedAreaIds.Count == 0
            ? RecurringPanelEmptyDayText(day)
            : RecurringPanelPlacedCountText(day, selectedAreaIds.Count);
        RecurringPanelOptionsStack.Children.Clear();
        RecurringPanelOptionsStack.Children.Add(CreateRecurringWeekPlanner(document, day));
        RecurringPanelOptionsStack.Children.Add(CreateRecurringPanelButton(NewRecurringSignatureBoxText(day), new RecurringPanelChoice(RecurringPanelAction.NewSignature, null), true));
        RecurringPanelOptionsStack.Children.Add(CreateRecurringPanelButton(NewRecurringCheckBoxText(day), new RecurringPanelChoice(RecurringPanelAction.NewCheck, null), false));

        // The areas are copied once so the heading check and the numbered loop see the same set;
        // buttons are numbered from 1.
        var areas = document.Areas.ToArray();

        if (areas.Length > 0)
        {
            RecurringPanelOptionsStack.Children.Add(new Label
            {
                Text = RecurringPanelExistingBoxesText(),
                FontSize = 12,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.FromArgb("#667085"),
                Margin = new Thickness(0, 8, 0, 0)
            });
        }

        for (var i = 0; i < areas.Length; i++)
        {
            var area = areas[i];
            RecurringPanelOptionsStack.Children.Add(CreateRecurringPanelButton(
                AreaChoiceText(area, i + 1, day),
                new RecurringPanelChoice(RecurringPanelAction.ExistingArea, area),
                false));
        }

        RecurringPanelOptionsStack.Children.Add(new BoxView
        {
            HeightRequest = 1,
            BackgroundColor = Color.FromArgb("#D8E0EA"),
            Margin = new Thickness(0, 8)
        });
        if (selectedAreaIds.Count > 0)
        {
            RecurringPanelOptionsStack.Children.Add(CreateRecurringPanelButton(
                UseRecurringBoxesForRemainingDaysText(),
                new RecurringPanelChoice(RecurringPanelAction.UseForRemainingDays, null),
                false));
        }
        RecurringPanelOptionsStack.Children.Add(CreateRecurringPanelButton(
            NextRecurringDayText(day),
            new RecurringPanelChoice(RecurringPanelAction.NextDay, null),
            selectedAreaIds.Count > 0));

        return completion.Task;
    }

    /// <summary>
    /// Draws one cell per planned weekday, with the active day and days that already have areas
    /// styled differently. On WinUI with more than three days the grid wraps at three columns. For
    /// example, five days give 3 columns and ceil(5/3) = 2 rows, and the fifth day (index 4) lands
    /// in column 4 % 3 = 1, row 4 / 3 = 1. Elsewhere all days share a single row.
    /// </summary>
    private View CreateRecurringWeekPlanner(LANBEVIADocument document, int activeDay)
    {
        // RecurringPlannerDays never returns an empty array, so columnsPerRow is at least 1 and
        // the modulo and division below cannot be by zero.
        var selectedDays = RecurringPlannerDays(document);
        var compact = DeviceInfo.Platform == DevicePlatform.WinUI && selectedDays.Length > 3;
        var columnsPerRow = compact ? Math.Min(3, selectedDays.Length) : selectedDays.Length;
        var grid = new Grid { ColumnSpacing = 6 };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        foreach (var _ in selectedDays.Take(columnsPerRow))
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        }
        // The first row was added above, so this loop adds only the remaining ceil(n / columns) -
        // 1 rows.
        for (var row = 1; row < Math.Ceiling(selectedDays.Length / (double)columnsPerRow); row++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }
        grid.RowSpacing = 6;

        for (var visualIndex = 0; visualIndex < selectedDays.Length; visualIndex++)
        {
            var day = selectedDays[visualIndex];
            // The count merges the areas saved on the document with the unsaved preview areas for
            // the day, and Distinct keeps an id that appears in both from being counted twice.
            var addedCount = RecurringAreaIdsForDay(document, day)
                .Concat(_recurrencePreviewDayAreaIds.TryGetValue(day, out var previewAreaIds)
                    ? previewAreaIds
                    : new List<Guid>())
                .Distinct()
                .Count();
            var active = day == activeDay;
            var dayCell = new Border
            {
                Padding = new Thickness(8, 7),
                BackgroundColor = active
                    ? Color.FromArgb("#0F5E8C")
                    : addedCount > 0
                        ? Color.FromArgb("#ECFDF3")
                        : Color.FromArgb("#FFFFFF"),
                Stroke = active
                    ? Color.FromArgb("#0F5E8C")
                    : addedCount > 0
                        ? Color.FromArgb("#86EFAC")
                        : Color.FromArgb("#C9D3E1"),
                StrokeShape = new RoundRectangle { CornerRadius = 7 },
                Content = new VerticalStackLayout
                {
                    Spacing = 1,
                    Children =
                    {
                        new Label
                        {
                            Text = DayName(day),
                            FontSize = 12,
                            FontAttributes = FontAttributes.Bold,
                            TextColor = active ? Colors.White : Color.FromArgb("#182230"),
                            HorizontalTextAlignment = TextAlignment.Center,
                            LineBreakMode = LineBreakMode.TailTruncation
                        },
                        new Label
                        {
                            Text = addedCount == 0 ? "0" : $"{addedCount}",
                            FontSize = 11,
                            TextColor = active ? Colors.White : addedCount > 0 ? Color.FromArgb("#136F38") : Color.FromArgb("#667085"),
                            HorizontalTextAlignment = TextAlignment.Center
                        }
                    }
                }
            };
            grid.Children.Add(dayCell);
            Grid.SetColumn(dayCell, visualIndex % columnsPerRow);
            Grid.SetRow(dayCell, visualIndex / columnsPerRow);
        }

        return new Border
        {
            Padding = 8,
            BackgroundColor = Color.FromArgb("#F1F5F9"),
            Stroke = Color.FromArgb("#D8E0EA"),
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            Content = grid
        };
    }

    /// <summary>
    /// A preview mask, when set, overrides the document's saved mask. An empty mask falls back to
    /// Monday (1) so the planner always shows at least one day.
    /// </summary>
    private int[] RecurringPlannerDays(LANBEVIADocument document)
    {
        var mask = _recurrencePreviewWeekdayMask;
        return RecurringDaysFromMask(mask ?? document.RecurrenceWeekdayMask).DefaultIfEmpty(1).ToArray();
    }

    /// <summary>
    /// Lists the days whose bits are set in Monday-to-Sunday order, with Sunday (0) last. For
    /// example, mask 11 (bits 0, 1 and 3) yields [1, 3, 0].
    /// </summary>
    private static IReadOnlyList<int> RecurringDaysFromMask(int weekdayMask)
    {
        return new[] { 1, 2, 3, 4, 5, 6, 0 }
            .Where(day => (weekdayMask & (1 << day)) != 0)
            .ToArray();
    }

    /// <summary>
    /// The primary flag only chooses between the PrimaryButton and ToolbarButton styles from the
    /// page resources. Each button captures its own choice and completes whichever panel task is
    /// current when it is clicked.
    /// </summary>
    private Button CreateRecurringPanelButton(string text, RecurringPanelChoice choice, bool primary)
    {
        var button = new Button
        {
            Text = text,
            Style = (Style)Resources[primary ? "PrimaryButton" : "ToolbarButton"],
            HorizontalOptions = LayoutOptions.Fill,
            LineBreakMode = LineBreakMode.WordWrap
        };
        button.Clicked += (_, _) => CompleteRecurringPanelChoice(choice);
        return button;
    }

    /// <summary>
    /// The field is cleared before the result is set, so a later call or a second click finds null
    /// and does nothing. Each completion source is therefore finished at most once.
    /// </summary>
    private void CompleteRecurringPanelChoice(RecurringPanelChoice choice)
    {
        var completion = _recurringPanelChoiceCompletion;
        _recurringPanelChoiceCompletion = null;
        completion?.TrySetResult(choice);
    }

    /// <summary>
    /// Choices are cancelled last, after the panel is cleared and hidden, so an awaiter that
    /// resumes sees the panel already closed.
    /// </summary>
    private void HideRecurringSetupPanel()
    {
        ClearRecurringPreviewFocus();
        _recurringWorkbench = null;
        RecurringPanelOptionsStack.Children.Clear();
        RecurringSetupPanel.IsVisible = false;
        CompleteRecurringPanelChoice(new RecurringPanelChoice(RecurringPanelAction.Cancel, null));
    }

    /// <summary>
    /// Exactly one exit path runs, checked in order: an open workbench closes the panel; otherwise
    /// a task in preparation is finished with null; otherwise both the pending placement and the
    /// panel choice are cancelled.
    /// </summary>
    private void OnRecurringPanelCancelClicked(object? sender, EventArgs e)
    {
        if (_recurringWorkbench is not null)
        {
            HideRecurringSetupPanel();
            MessageLabel.Text = Texts.Ready;
            return;
        }

        if (MessageLabel is not null)
        {
            MessageLabel.Text = SafeText("Cancelled.", "Abgebrochen.", "Megszakítva.");
        }
        if (_taskPreparation is not null)
        {
            FinishRecurringTaskPreparation(null);
            return;
        }

        // The pending request is detached before it is completed, so
        // WaitForRecurringAreaPlacementAsync's identity check finds the field already cleared.
        var pending = _pendingRecurringPlacement;
        _pendingRecurringPlacement = null;
        CompleteRecurringPanelChoice(new RecurringPanelChoice(RecurringPanelAction.Cancel, null));
        pending?.Completion.TrySetResult(null);
    }

    /// <summary>
    /// Keeps a per-day list of preview area ids. The list is created on first use and an id is
    /// added only once.
    /// </summary>
    private void AddRecurrencePreviewArea(int day, Guid areaId)
    {
        if (!_recurrencePreviewDayAreaIds.TryGetValue(day, out var areaIds))
        {
            areaIds = new List<Guid>();
            _recurrencePreviewDayAreaIds[day] = areaIds;
        }
        if (!areaIds.Contains(areaId))
        {
            areaIds.Add(areaId);
        }
    }

    /// <summary>
    /// Selects and redraws the document, then shows the tap-to-place prompt in both the panel and
    /// the message label. The method waits until something completes the request's task: an area,
    /// or null from the cancel handler.
    /// </summary>
    private async Task<SignatureArea?> WaitForRecurringAreaPlacementAsync(LANBEVIADocument document, int day, SignatureAreaKind kind)
    {
        _selectedDocument = document;
        _selectedAreaId = PreferredAreaIdForDocument(document);
        DrawSelectedDocument();

        var request = new RecurringPlacementRequest(
            document.Id,
            day,
            kind,
            new TaskCompletionSource<SignatureArea?>(TaskCreationOptions.RunContinuationsAsynchronously));
        _pendingRecurringPlacement = request;
        RecurringSetupPanel.IsVisible = true;
        RecurringPanelStatusLabel.Text = RecurringTapToPlaceMessage(day, kind);
        RecurringPanelOptionsStack.Children.Clear();
        RecurringPanelOptionsStack.Children.Add(new Label
        {
            Text = RecurringTapToPlaceMessage(day, kind),
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
            TextColor = Color.FromArgb("#0F5E8C"),
            LineBreakMode = LineBreakMode.WordWrap
        });
        MessageLabel.Text = RecurringTapToPlaceMessage(day, kind);

        var area = await request.Completion.Task;
        // The field is cleared only if it still holds this request, so a newer request stored
        // while this one waited is not dropped.
        if (ReferenceEquals(_pendingRecurringPlacement, request))
        {
            _pendingRecurringPlacement = null;
        }
        return area;
    }

    /// <summary>
    /// The area takes the size remembered for its kind, measured on the page's layer or on
    /// PreviewSurface when that page has no layer. The tapped ratios are snapped and then clamped
    /// against that size so the box stays on the page.
    /// </summary>
    private async Task<SignatureArea?> CreateRecurringAreaAtPositionAsync(
        LANBEVIADocument document,
        int day,
        SignatureAreaKind kind,
        int pageNumber,
        double x,
        double y)
    {
        var (width, height) = RememberedFieldSize(kind, _pageLayers.GetValueOrDefault(pageNumber) ?? PreviewSurface);
        var area = new SignatureArea
        {
            Kind = kind,
            PageNumber = pageNumber,
            X = ClampAreaPosition(SnapRatio(x), width),
            Y = ClampAreaPosition(SnapRatio(y), height),
            Width = width,
            Height = height
        };

        // The undo snapshot is taken before the save so that undo returns to the state without the
        // new area.
        PushEditorUndoSnapshot();
        var saved = await SaveFieldAsync(document.Id, area);
        return CompleteRecurringAreaPlacement(saved, area.Id);
    }

    /// <summary>
    /// Returns null when the user switched to another document while the save was awaited, so the
    /// stale result does not change the current selection. Otherwise the new area becomes the only
    /// selected area.
    /// </summary>
    private SignatureArea? CompleteRecurringAreaPlacement(LANBEVIADocument saved, Guid areaId)
    {
        if (_selectedDocument?.Id != saved.Id)
        {
            return null;
        }

        _selectedAreaId = areaId;
        _selectedAreaIds.Clear();
        _selectedAreaIds.Add(areaId);
        UpdateAreaPageSummary();
        RedrawSignatureAreas();
        return saved.Areas.FirstOrDefault(candidate => candidate.Id == areaId);
    }

    /// <summary>
    /// The coordinates are stored as ratios and shown with the P0 format. For example, X 0.25 and Y
    /// 0.5 display as 25%/50%, with the exact layout depending on the current culture.
    /// </summary>
    private string AreaChoiceText(SignatureArea area, int index, int day)
    {
        return $"{DayName(day)} {RecurringBoxWord()} {index}: {RecurringAreaActionWord(area.Kind)} | {Texts.PageLabel} {area.PageNumber} | {area.X:P0}/{area.Y:P0}";
    }

    /// <summary>
    /// ORs one bit per day into the mask. For example, days {1, 3, 0} give 2 | 8 | 1 = 11, and
    /// duplicates do not change the result.
    /// </summary>
    private static int WeekdayMask(IEnumerable<int> days)
    {
        return days.Aggregate(0, (mask, day) => mask | (1 << day));
    }

    private static IEnumerable<int> DaysFromMask(int mask)
    {
        return RecurringDaysFromMask(mask);
    }

    /// <summary>
    /// Moves back to the Monday of the date's week. Wednesday (3) goes back (3 + 6) % 7 = 2 days,
    /// and Sunday (0) goes back 6 days, so Sunday counts as the end of the week.
    /// </summary>
    private static DateOnly StartOfWeek(DateOnly date)
    {
        var day = (int)date.DayOfWeek;
        var distanceToMonday = (day + 6) % 7;
        return date.AddDays(-distanceToMonday);
    }

    /// <summary>
    /// A non-empty group list for the day wins; otherwise the single id in RecurrenceDayAreaIds is
    /// used. Guid.Empty means "no area" in both sources, and duplicates in the group are removed.
    /// </summary>
    private static IReadOnlyList<Guid> RecurringAreaIdsForDay(LANBEVIADocument document, int day)
    {
        if (document.RecurrenceDayAreaGroups.TryGetValue(day, out var areaIds) && areaIds.Count > 0)
        {
            return areaIds.Where(areaId => areaId != Guid.Empty).Distinct().ToArray();
        }
        return document.RecurrenceDayAreaIds.TryGetValue(day, out var areaId) && areaId != Guid.Empty
            ? new[] { areaId }
            : Array.Empty<Guid>();
    }

    private string DayName(int day)
    {
        // Sunday (0) is remapped to 7 so that the localized switches can use it as their default
        // branch. English takes the name from the DayOfWeek enum.
        var weekday = day == 0 ? 7 : day;
        return _language switch
        {
            AppLanguage.German => weekday switch
            {
                1 => "Montag",
                2 => "Dienstag",
                3 => "Mittwoch",
                4 => "Donnerstag",
                5 => "Freitag",
                6 => "Samstag",
                _ => "Sonntag"
            },
            AppLanguage.Hungarian => weekday switch
            {
                1 => "Hetfo",
                2 => "Kedd",
                3 => "Szerda",
                4 => "Csutortok",
                5 => "Pentek",
                6 => "Szombat",
                _ => "Vasarnap"
            },
            _ => ((DayOfWeek)day).ToString()
        };
    }

    private string RecurringFieldWord() => _language switch
    {
        AppLanguage.German => "Feld",
        AppLanguage.Hungarian => "mezo",
        _ => "field"
    };

    private string RecurringBoxWord() => _language switch
    {
        AppLanguage.German => "Feld",
        AppLanguage.Hungarian => "doboz",
        _ => "box"
    };

    private string RecurringSignatureWord() => _language switch
    {
        AppLanguage.German => "Unterschrift",
        AppLanguage.Hungarian => "alairas",
        _ => "signature"
    };

    private string RecurringCheckWord() => _language switch
    {
        AppLanguage.German => "Kontrolle",
        AppLanguage.Hungarian => "pipa",
        _ => "check"
    };

    /// <summary>
    /// Kinds not listed here, including the signature kind, fall back to the signature word.
    /// </summary>
    private string RecurringAreaActionWord(SignatureAreaKind kind) => kind switch
    {
        SignatureAreaKind.Done => RecurringCheckWord(),
        SignatureAreaKind.Name => Texts.AreaName,
        SignatureAreaKind.Text => Texts.AreaText,
        SignatureAreaKind.Date => Texts.AreaDate,
        _ => RecurringSignatureWord()
    };

    /// <summary>
    /// An empty selection means the picker was cancelled, so nothing is copied. After copying, the
    /// view refreshes onto the first copy, or onto the original when no copy came back. Any failure
    /// is shown to the user rather than propagated.
    /// </summary>
    private async Task AddDocumentToSectorsAsync(LANBEVIADocument document)
    {
        try
        {
            var sectors = await ShowSectorPickerAsync(AddToSectorText(), document.Sector);
            if (sectors.Count == 0)
            {
                return;
            }

            var copiedDocuments = await _workflow.AddDocumentToSectorsAsync(document.Id, sectors);
            MessageLabel.Text = DocumentAddedToSectorsMessage(document.OriginalFileName, copiedDocuments.Count);
            await RefreshAsync(copiedDocuments.FirstOrDefault()?.Id ?? document.Id);
            await FlushWhenOnlineAsync();
        }
        catch (Exception ex)
        {
            await ShowErrorAsync(ex);
        }
    }

    /// <summary>
    /// Flattens a two-level hierarchy into options: each top-level department (parent 0) is
    /// followed by its displayed child branches, which carry the department as their parent. The
    /// selected indices are mapped to sector names and de-duplicated case-insensitively. An empty
    /// list comes back if the page yields nothing.
    /// </summary>
    private async Task<IReadOnlyList<string>> ShowSectorPickerAsync(string title, string currentSector, bool singleSelection = false)
    {
        var options = new List<DepartmentAssignmentOption>();
        foreach (var department in DepartmentHierarchy.Children(_data, 0, SectorOptionCount))
        {
            options.Add(new DepartmentAssignmentOption(
                department,
                0,
                DepartmentName(SectorName(department)),
                DepartmentHierarchy.DisplayNumber(_data, department, 0)));
            foreach (var branch in DepartmentHierarchy.DisplayedChildren(_data, department, 0))
            {
                options.Add(new DepartmentAssignmentOption(
                    branch,
                    department,
                    DepartmentHierarchy.DisplayName(_data, branch, SectorName(branch)),
                    DepartmentHierarchy.DisplayNumber(_data, branch, department)));
            }
        }
        var labels = new DepartmentAssignmentLabels(
            DepartmentWordPlural(),
            SafeText("Back", "Zurück", "Vissza"),
            Texts.Save,
            Texts.Cancel,
            SafeText("Selected", "Ausgewählt", "Kiválasztva"));
        var page = new DepartmentAssignmentPage(title, options, labels, singleSelection);
        await Navigation.PushModalAsync(page);
        return (await page.Result).Select(SectorName).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    private void OnBackToSectorsClicked(object? sender, EventArgs e)
    {
        ShowAndroidSectorList();
        ConfigureSectorPanel();
    }

    /// <summary>
    /// Only Android shows the signed-completion overlay. The delivery label first gets the durable
    /// signing text; when a recurring signing task is running, it is overwritten with that task's
    /// stage before the delivery refresh runs.
    /// </summary>
    private void ShowAndroidSignedComplete(LANBEVIADocument signedDocument)
    {
        if (DeviceInfo.Platform != DevicePlatform.Android)
        {
            return;
        }

        SetMobileSignedCompletionVisibility(true);
        _mobileSignedDocument = signedDocument;
        MobileSignedDeliveryLabel.Text = _lastDurableSigningText;
        MobileDocumentTitleLabel.Text = $"{DepartmentName(signedDocument.Sector)} - {signedDocument.OriginalFileName}";
        UpdateCalendarDetailLabels(signedDocument);
        if (_recurringSigningTask is not null)
        {
            UpdateRecurringSigningHeader();
            MobileSignedDeliveryLabel.Text = RecurringSigningStageText(_recurringSigningTask);
        }
        RefreshMobileSignedDelivery(_data);
    }

    /// <summary>
    /// The overlay and the signing controls are shown exclusively: showing one hides the other.
    /// Hiding also drops the remembered signed document, which is why the caller sets the document
    /// after making the overlay visible.
    /// </summary>
    private void SetMobileSignedCompletionVisibility(bool completed)
    {
        MobileSignedOverlay.IsVisible = completed;
        if (!completed)
        {
            _mobileSignedDocument = null;
        }
        MobileSignedDeliveryLabel.IsVisible = completed;
        MobileSignButton.IsVisible = !completed;
        MobileToolbarSignButton.IsVisible = !completed;
        MobileNextFieldButton.IsVisible = !completed;
        MobileWorkflowButton.IsVisible = !completed;
        PreviewPageNavigatorLabel.IsVisible = !completed;
    }

    /// <summary>
    /// The chosen label is matched by its text, in the order all, one, multiple. Cancel or
    /// dismissing the sheet matches none of them, so the empty list is returned.
    /// </summary>
    private async Task<IReadOnlyList<string>> AskImportSectorsAsync()
    {
        var oneSector = ImportOneSectorText();
        var multipleSectors = ImportMultipleSectorsText();
        var allSectors = ImportAllSectorsText();
        var choice = await DisplayActionSheet(
            ImportSectorScopeTitleText(),
            Texts.Cancel,
            null,
            oneSector,
            multipleSectors,
            allSectors);

        if (choice == allSectors)
        {
            return AllSectorNames();
        }

        if (choice == oneSector)
        {
            return await ShowSectorPickerAsync(oneSector, string.Empty, singleSelection: true);
        }

        if (choice == multipleSectors)
        {
            return await ShowSectorPickerAsync(multipleSectors, string.Empty);
        }

        return [];
    }

    /// <summary>
    /// In multiple mode the value is split on commas and semicolons, trimmed, and empty pieces are
    /// dropped. For example, "2; Kitchen,," becomes ["2", "Kitchen"], and "2" becomes SectorName(2)
    /// if 2 is a known index. In single mode the whole trimmed value is one token. Blank results
    /// and case-insensitive duplicates are removed.
    /// </summary>
    private IReadOnlyList<string> ParseSectorSelection(string value, bool allowMultiple)
    {
        return (allowMultiple ? value.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) : [value.Trim()])
            .Select(ResolveSectorSelection)
            .Where(sector => !string.IsNullOrWhiteSpace(sector))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private string ResolveSectorSelection(string token)
    {
        // Only numbers that are valid department indices become sector names; any other token,
        // including an unknown number, is kept as literal text.
        if (int.TryParse(token, out var number) && DepartmentIndices().Contains(number))
        {
            return SectorName(number);
        }
        return token.Trim();
    }

    private IReadOnlyList<string> AllSectorNames()
    {
        return DepartmentIndices()
            .Select(SectorName)
            .Where(sector => !string.IsNullOrWhiteSpace(sector))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// The name comes from the preference keyed by the prefix plus the index. A blank or missing
    /// preference yields the placeholder text for that index, and a stored value is passed through
    /// DepartmentName.
    /// </summary>
    private string SectorName(int index)
    {
        var value = ApplicationPreferences.Default.Get(SectorPreferencePrefix + index, string.Empty);
        return string.IsNullOrWhiteSpace(value) ? SectorPlaceholderText(index) : DepartmentName(value);
    }
}
