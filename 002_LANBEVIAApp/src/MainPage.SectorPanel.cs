/*
 * Builds the department list for the main page's sector panel on two paths. On Android it fills a
 * bound collection with one summary row per visible department, showing document counts, progress
 * text and a badge. On other platforms it rebuilds a stack of tiles, each holding a number, an
 * editable name, a visibility checkbox on WinUI only, an open button and a manage button. A JSON
 * stamp of what affects the tiles lets the desktop path skip the rebuild and only refresh
 * visibility and language. The _configuringSectorPanel flag is true while tiles are built and is
 * reset in a finally block.
 */
using System.Security.Principal;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using System.Text.Json;
using System.Text.Json.Serialization;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;
using LANBEVIA.App.Services;

namespace LANBEVIA.App;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Runs the hierarchy bar update on every platform, then sends Android to the summary-row path
    /// before any stamp is computed.
    /// </summary>
    private void ConfigureSectorPanel()
    {
        UpdateDepartmentHierarchyBar();
        if (DeviceInfo.Platform == DevicePlatform.Android)
        {
            ConfigureMobileDepartments();
            UpdateSectorPanelLanguage();
            return;
        }
        // The stamp serializes language, theme, parent index and each child's index, full name and
        // displayed-child count, so two equal strings mean the same inputs. Visibility is not part
        // of it; when the stamp matches, visibility changes are picked up by
        // RefreshDepartmentVisibilityRows instead.
        var departmentPanelStamp = JsonSerializer.Serialize(new
        {
            Language = _language,
            LightMode = _appSettings.LightModeEnabled,
            Parent = _departmentParentIndex,
            Children = DepartmentChildren().Select(index => new
            {
                Index = index,
                Name = SectorName(index),
                Children = DepartmentHierarchy.DisplayedChildren(_data, index).Count
            }).ToArray()
        });
        if (_departmentPanelStamp == departmentPanelStamp)
        {
            RefreshDepartmentVisibilityRows();
            UpdateSectorPanelLanguage();
            return;
        }
        var colors = VisualThemePalette.Current(_appSettings.LightModeEnabled);
        _configuringSectorPanel = true;
        // Clearing both the stack and the committed-name map before the rebuild leaves no entries
        // for indexes that are no longer children.
        SectorEntriesStack.Children.Clear();
        _committedSectorNames.Clear();
        try
        {
            foreach (var sectorIndex in DepartmentChildren())
            {
            var isSectorVisible = IsSectorVisible(sectorIndex);
            if (DeviceInfo.Platform == DevicePlatform.Android && !isSectorVisible)
            {
                continue;
            }
            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                continue;
            }
            // Records each tile's full sector name as it was when the tile was built, keyed by
            // sector index.
            _committedSectorNames[sectorIndex] = SectorName(sectorIndex);
            // The entry shows only the leaf of the hierarchical name, passed through
            // DepartmentName. StyleId carries the sector index as text, the same value set on the
            // checkbox and the tile. Hidden sectors use the placeholder colour.
            var editor = new Entry
            {
                StyleId = sectorIndex.ToString(),
                Text = DepartmentName(DepartmentHierarchy.LeafName(SectorName(sectorIndex))),
                FontSize = 13,
                HeightRequest = 38,
                IsReadOnly = DeviceInfo.Platform == DevicePlatform.Android,
                BackgroundColor = Colors.Transparent,
                TextColor = isSectorVisible ? colors.Text : colors.Placeholder,
                PlaceholderColor = colors.Placeholder,
                ClearButtonVisibility = ClearButtonVisibility.WhileEditing
            };
            ToolTipProperties.SetText(editor, editor.Text);
            editor.TextChanged += OnSectorNameChanged;
            // Completed and Unfocused share one handler, so a name is committed either on Enter or
            // when focus leaves the field.
            editor.Completed += OnSectorNameCommitted;
            editor.Unfocused += OnSectorNameCommitted;
            // The five columns are number 26, name star, checkbox 30 on WinUI or 0 elsewhere, open
            // 28 and manage 32. The zero width collapses the checkbox slot when there is no
            // checkbox.
            var row = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = 26 },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = DeviceInfo.Platform == DevicePlatform.WinUI ? 30 : 0 },
                    new ColumnDefinition { Width = 28 },
                    new ColumnDefinition { Width = 32 }
                },
                ColumnSpacing = 6
            };
            // The display number is padded to two digits: 3 becomes "03" and 12 stays "12". Values
            // over 99 keep all their digits, so 105 shows as "105".
            var number = new Label
            {
                Text = DepartmentHierarchy.DisplayNumber(_data, sectorIndex, _departmentParentIndex).ToString("00"),
                FontSize = 12,
                FontAttributes = FontAttributes.Bold,
                TextColor = isSectorVisible ? colors.Muted : colors.Placeholder,
                VerticalTextAlignment = TextAlignment.Center
            };
            // The number label stays in column 0 because no column is set for it.
            row.Children.Add(number);
            row.Children.Add(editor);
            Grid.SetColumn(editor, 1);
            if (DeviceInfo.Platform == DevicePlatform.WinUI)
            {
                var visibility = new CheckBox
                {
                    StyleId = sectorIndex.ToString(),
                    IsChecked = isSectorVisible,
                    WidthRequest = 28,
                    HeightRequest = 28,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    Color = Color.FromArgb("#0F5E8C")
                };
                visibility.CheckedChanged += OnSectorVisibilityChanged;
                row.Children.Add(visibility);
                Grid.SetColumn(visibility, 2);
            }
            var sectorButton = new Button
            {
                Text = "\uE76C",
                FontFamily = "Segoe MDL2 Assets",
                FontSize = 14,
                Padding = 0,
                WidthRequest = 28,
                HeightRequest = 30,
                MinimumWidthRequest = 28,
                MinimumHeightRequest = 30,
                CornerRadius = 5,
                BackgroundColor = isSectorVisible ? Color.FromArgb("#EFF4FF") : Color.FromArgb("#F2F4F7"),
                BorderColor = isSectorVisible ? Color.FromArgb("#B2CCFF") : Color.FromArgb("#E4E7EC"),
                BorderWidth = 1,
                TextColor = isSectorVisible ? Color.FromArgb("#175CD3") : Color.FromArgb("#98A2B3")
            };
            ToolTipProperties.SetText(sectorButton, CustomerUiText.Get("Open", _language.ToString()));
            SemanticProperties.SetDescription(sectorButton, $"{CustomerUiText.Get("Open", _language.ToString())}: {SectorName(sectorIndex)}");
            // sectorIndex is a fresh variable on each foreach iteration, so every button's lambda
            // opens its own sector.
            sectorButton.Clicked += async (_, _) => await SelectSectorAsync(sectorIndex);
            row.Children.Add(sectorButton);
            Grid.SetColumn(sectorButton, 3);
            var manageButton = new Button
            {
                Text = "...",
                FontSize = 16,
                Padding = 0,
                WidthRequest = 32,
                HeightRequest = 32,
                MinimumWidthRequest = 32,
                BackgroundColor = Colors.Transparent,
                TextColor = colors.Text
            };
            // SafeText receives the English, German and Hungarian wording, and the chosen text is
            // reused in the accessibility description together with the full sector name.
            ToolTipProperties.SetText(manageButton, SafeText("Manage department", "Abteilung verwalten", "Részleg kezelése"));
            SemanticProperties.SetDescription(manageButton, $"{SafeText("Manage department", "Abteilung verwalten", "Részleg kezelése")}: {SectorName(sectorIndex)}");
            manageButton.Clicked += async (_, _) => await ManageDepartmentAsync(sectorIndex);
            row.Children.Add(manageButton);
            Grid.SetColumn(manageButton, 4);
            // Hidden sectors get the soft panel background, a fixed grey stroke and 0.72 opacity,
            // so they stay listed but look dimmed.
            var tile = new Border
            {
                StyleId = sectorIndex.ToString(),
                Padding = new Thickness(9, 4),
                BackgroundColor = isSectorVisible ? colors.Panel : colors.SoftPanel,
                Stroke = isSectorVisible ? colors.Border : Color.FromArgb("#E4E7EC"),
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
                {
                    CornerRadius = 6
                },
                Opacity = isSectorVisible ? 1 : 0.72,
                Content = row
            };
            // Tapping anywhere on the tile selects the sector, just as the open button does.
            var tapGesture = new TapGestureRecognizer();
            tapGesture.Tapped += async (_, _) => await SelectSectorAsync(sectorIndex);
            tile.GestureRecognizers.Add(tapGesture);
            AttachDepartmentContextFlyout(sectorIndex, tile, number, editor);
            SectorEntriesStack.Children.Add(tile);
            }
        }
        finally
        {
            _configuringSectorPanel = false;
        }
        UpdateSectorPanelLanguage();
        // The stamp is stored only after the loop finishes. If building throws, the old stamp
        // stays and the next call rebuilds.
        _departmentPanelStamp = departmentPanelStamp;
    }
    /// <summary>
    /// Swaps the desktop scroll area for the mobile list and builds rows only for sectors that pass
    /// IsSectorVisible.
    /// </summary>
    private void ConfigureMobileDepartments()
    {
        SectorEntriesScroll.IsVisible = false;
        MobileDepartmentsView.IsVisible = true;
        var rows = new List<MobileDepartmentRow>();
        // Midnight of the presentation date. It is used both as the DateOnly for progress and for
        // the "signed today" date comparison.
        var today = _presentationLocalDate.ToDateTime(TimeOnly.MinValue);
        foreach (var index in DepartmentChildren())
        {
            if (!IsSectorVisible(index))
            {
                continue;
            }
            var sector = SectorName(index);
            // A document must pass the visibility policy. For a top-level department (parent 0) it
            // matches if its sector lies anywhere within that department. For a deeper department
            // the sector name must be equal.
            var documents = _data.Documents.Where(document =>
                DepartmentVisibilityPolicy.IsDocumentVisible(_data, document.Sector)
                && (DepartmentHierarchy.Parent(_data, index) == 0
                    ? DepartmentDisplay.IsWithin(document.Sector, sector)
                    : DepartmentDisplay.NamesEqual(document.Sector, sector)))
                .ToArray();
            // ready, unavailable and overdue are counted over the same matched documents; signed
            // comes from the workflow progress result.
            var ready = documents.Count(IsDocumentAvailableOnTabletToday);
            var progress = WorkflowProgress.Department(documents, DateOnly.FromDateTime(today), _data);
            var signed = progress.Completed;
            var unavailable = documents.Count(document => document.TabletDisabled);
            var overdue = documents.Count(IsDocumentOverdueToday);
            // The status appends "Download required" when any document lacks a local copy,
            // otherwise "Available offline" when ready > 0, otherwise nothing. The badge reads
            // "Subdepartments" when the department has displayed children. The signing origin
            // looks only at confirmations on documents signed on today's local date.
            rows.Add(new MobileDepartmentRow(
                index,
                DepartmentHierarchy.DisplayNumber(_data, index, _departmentParentIndex),
                DepartmentHierarchy.DisplayName(_data, index, sector),
                ready,
                documents.Length,
                signed,
                unavailable,
                overdue,
                _language,
                _appSettings.LightModeEnabled,
                DepartmentProgressText(progress)
                    + (documents.Any(document => !DocumentAvailability.IsLocalCopyReady(document)) ? $" | {SafeText("Download required", "Download erforderlich", "Letöltés szükséges")}" : ready > 0 ? $" | {SafeText("Available offline", "Offline verfügbar", "Offline elérhető")}" : ""),
                DepartmentHierarchy.DisplayedChildren(_data, index).Count > 0
                    ? SafeText("Subdepartments", "Unterabteilungen", "Alrészlegek")
                    : AndroidDepartmentBadgeText(ready, overdue),
                LatestSigningOrigin(documents
                    .Where(document => document.SignedAt.HasValue && document.SignedAt.Value.LocalDateTime.Date == today)
                    .SelectMany(document => document.Confirmations)),
                _data.SectorIcons.GetValueOrDefault(index),
                _data.SectorTileColors?.GetValueOrDefault(index)));
        }
        // Filter 0 keeps every row, filter 1 keeps rows with ready > 0, and any other value keeps
        // rows with SignedToday > 0.
        var filtered = rows.Where(row => _tabletDepartmentFilter == 0
            || (_tabletDepartmentFilter == 1 ? row.Ready > 0 : row.SignedToday > 0)).ToArray();
        (int Parent, int Filter) context = (_departmentParentIndex, _tabletDepartmentFilter);
        // The first call, with no stored context, counts as a change, as does any change of parent
        // or filter.
        var contextChanged = _mobileDepartmentContext is not { } previous
            || previous.Parent != context.Parent
            || previous.Filter != context.Filter;
        _mobileDepartmentContext = context;
        // Applies the filtered rows to the bound collection, matching old and new rows by Index.
        StableCollectionUpdate.Apply(_mobileDepartmentRows, filtered, row => row.Index);
        RefreshTabletInterface();
        // Scrolls back to the top only when parent or filter changed and there is at least one
        // row, so routine refreshes keep the user's scroll position.
        if (contextChanged && filtered.Length > 0)
        {
            // The scroll is dispatched to run later and is dropped if another call has already
            // replaced the context. Index 0 with group -1 targets the first ungrouped item.
            Dispatcher.Dispatch(() =>
            {
                if (_mobileDepartmentContext is { } current && current == context)
                {
                    MobileDepartmentsView.ScrollTo(0, -1, ScrollToPosition.Start, animate: false);
                }
            });
        }
    }
}
