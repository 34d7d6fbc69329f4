/*
 * Builds the Android tablet home screen for MainPage by moving existing page views into a
 * three-row grid (header, body, footer), and keeps the department list's scope line, review button
 * and empty-state text current. ConfigureTabletInterface runs once, guarded by _tabletHome. It
 * builds the department heading through CreateTabletDepartmentHeading and re-applies
 * ApplyTabletDimensions whenever the home grid resizes. RefreshTabletDepartmentAvailability
 * composes localized text from shared state: _departmentParentIndex, _tabletDepartmentFilter,
 * _mobileDepartmentRows and _data. UnresolvedTabletDepartments finds active documents whose
 * recorded department matches no visible department name, and ShowTabletDepartmentReviewAsync
 * lists them in a modal page. Spinner diagnostic reports are written as indented JSON into the
 * cache directory on a thread-pool thread.
 */
using System.Globalization;
using System.Text.Json;
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;

namespace LANBEVIA.App;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Serialization and file IO run inside Task.Run, so the caller is not blocked, and every
    /// exception is caught and ignored, so a failed write leaves no file and raises nothing. The
    /// UTC timestamp plus a GUID in "N" format (32 hex digits) keeps file names distinct even for
    /// two reports written in the same second.
    /// </summary>
    private static Task WriteSpinnerDiagnosticReportAsync(SpinnerDiagnosticReport report) =>
        Task.Run(async () =>
        {
            try
            {
                var directory = Path.Combine(FileSystem.CacheDirectory, "spinner-diagnostics");
                Directory.CreateDirectory(directory);
                string path = Path.Combine(directory,
                    $"spinner-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.json");
                string json = JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true });
                await File.WriteAllTextAsync(path, json);
            }
            catch
            {
            }
        });

    /// <summary>
    /// German maps to de-DE and Hungarian to hu-HU; any other language value falls back to en-GB.
    /// </summary>
    private CultureInfo InterfaceCulture => CultureInfo.GetCultureInfo(
        _language == AppLanguage.German ? "de-DE" : _language == AppLanguage.Hungarian ? "hu-HU" : "en-GB");


    /// <summary>
    /// Created on first access and reused after that.
    /// </summary>
    private TabletDepartmentTileLayout TabletTileLayout => _tabletTileLayout ??= new();

    /// <summary>
    /// Does nothing off Android or on a second call, since _tabletHome is set on the first.
    /// Existing page views go through DetachInterfaceView or MoveInterfaceView before joining the
    /// new grids, because a MAUI view can belong to only one parent layout.
    /// </summary>
    private void ConfigureTabletInterface()
    {
        if (DeviceInfo.Platform != DevicePlatform.Android || _tabletHome != null) return;
        // The header row has a fixed height taken from WorkspaceInterfacePolicy, the body takes
        // the remaining height, and the footer sizes to its content.
        _tabletHome = new Grid
        {
            RowDefinitions = { new(WorkspaceInterfacePolicy.TabletLogoHeaderHeight()), new(GridLength.Star), new(GridLength.Auto) },
            RowSpacing = 0
        };
        // The panel's padding, border and shadow are removed so the tablet grid fills it edge to
        // edge.
        SectorsPanel.Content = _tabletHome;
        SectorsPanel.Padding = 0;
        SectorsPanel.StrokeThickness = 0;
        SectorsPanel.StrokeShape = new Microsoft.Maui.Controls.Shapes.Rectangle();
        SectorsPanel.ClearValue(VisualElement.ShadowProperty);

        // The 156-unit column holds the logo, the star column holds the company name and offline
        // text, and the 44-unit column holds the settings button; the logo and the button each
        // span the first two rows.
        _tabletHomeHeader = new Grid
        {
            Padding = new Thickness(32, 18),
            ColumnSpacing = 12,
            RowDefinitions = { new(GridLength.Auto), new(GridLength.Auto), new(GridLength.Auto), new(GridLength.Auto) },
            ColumnDefinitions = { new(156), new(GridLength.Star), new(44) }
        };
        DetachInterfaceView(HeaderLogoImage);
        HeaderLogoImage.WidthRequest = HeaderLogoImage.HeightRequest = 156;
        HeaderLogoImage.Margin = 0;
        HeaderLogoImage.HorizontalOptions = HeaderLogoImage.VerticalOptions = LayoutOptions.Center;
        HeaderLogoImage.IsVisible = true;
        _tabletHomeHeader.Add(HeaderLogoImage);
        Grid.SetRowSpan(HeaderLogoImage, 2);

        _tabletCompanyName = TabletLabel("", 20, true);
        _tabletCompanyName.AutomationId = "CustomerCompanyName";
        _tabletCompanyName.LineBreakMode = LineBreakMode.CharacterWrap;
        _tabletCompanyName.VerticalOptions = LayoutOptions.Center;
        _tabletHomeHeader.Add(_tabletCompanyName, 1, 0);
        ApplyCompanyName();
        _tabletOffline = TabletLabel("", 11, false);
        _tabletOffline.LineBreakMode = LineBreakMode.WordWrap;
        _tabletHomeHeader.Add(_tabletOffline, 1, 1);

        MoveInterfaceView(MobileSettingsButton, _tabletHomeHeader, 2);
        Grid.SetRowSpan(MobileSettingsButton, 2);
        StyleTabletButton(MobileSettingsButton, "ui_settings2_normal.png", true);
        _tabletHome.Add(_tabletHomeHeader);

        // The rows hold, in order, the summary block, the hierarchy bar, the department heading,
        // and the scrolling department list, which takes the leftover height.
        var body = new Grid
        {
            Padding = new Thickness(42, 39, 42, 38),
            RowSpacing = 16,
            RowDefinitions = { new(GridLength.Auto), new(GridLength.Auto), new(GridLength.Auto), new(GridLength.Star) }
        };

        _tabletDate = TabletLabel("", 11);
        _tabletDate.HorizontalTextAlignment = TextAlignment.Center;
        DetachInterfaceView(MobileSectorHeaderLabel);
        MobileSectorHeaderLabel.FontFamily = "ManropeBold";
        MobileSectorHeaderLabel.FontSize = 35;
        MobileSectorHeaderLabel.LineBreakMode = LineBreakMode.WordWrap;
        MobileSectorHeaderLabel.Margin = new(0, 10, 0, 10);
        _tabletCounts = TabletLabel("", 17);
        _tabletCounts.HorizontalTextAlignment = TextAlignment.Center;
        _tabletProgress = new()
        {
            ProgressColor = Color.FromArgb("#438F7A"), BackgroundColor = Color.FromArgb("#E0E6F1"),
            HeightRequest = 4, MaximumWidthRequest = 435, Margin = new(0, 16)
        };
        _tabletSummary = new Grid
        {
            RowSpacing = 4, ColumnSpacing = 16,
            ColumnDefinitions = { new(GridLength.Star), new(GridLength.Auto) },
            RowDefinitions = { new(GridLength.Auto), new(GridLength.Auto), new(GridLength.Auto), new(GridLength.Auto), new(GridLength.Auto) }
        };
        // These four views are added without a row or column, so each goes into row 0, column 0 of
        // _tabletSummary.
        _tabletSummary.Add(_tabletDate);
        _tabletSummary.Add(MobileSectorHeaderLabel);
        _tabletSummary.Add(_tabletCounts);
        _tabletSummary.Add(_tabletProgress);
        body.Add(_tabletSummary);

        DetachInterfaceView(DepartmentHierarchyBar);
        body.Add(DepartmentHierarchyBar, 0, 1);
        // The heading call also installs the list's EmptyView, so it must run before the list is
        // shown.
        body.Add(CreateTabletDepartmentHeading(), 0, 2);
        DetachInterfaceView(MobileDepartmentsView);
        MobileDepartmentsView.Margin = 0;
        MobileDepartmentsView.VerticalScrollBarVisibility = ScrollBarVisibility.Always;
        body.Add(MobileDepartmentsView, 0, 3);
        _tabletHome.Add(body, 0, 1);

        _tabletHomeFooter = new Grid
        {
            Padding = new Thickness(32, 18),
            ColumnSpacing = 14, RowSpacing = 3,
            RowDefinitions = { new(GridLength.Auto), new(GridLength.Auto), new(GridLength.Auto) },
            ColumnDefinitions = { new(GridLength.Star), new(GridLength.Auto), new(GridLength.Auto) }
        };
        // The sync status label takes column 0, the refresh button column 1 and the version label
        // column 2, all in the top footer row; the last-sync text sits beneath the status.
        MoveInterfaceView(MobileSyncStatusLabel, _tabletHomeFooter, 0);
        MobileSyncStatusLabel.FontFamily = "Manrope";
        MobileSyncStatusLabel.FontSize = 11;
        MobileSyncStatusLabel.HorizontalTextAlignment = TextAlignment.Start;
        MobileSyncStatusLabel.FontAttributes = FontAttributes.None;
        _tabletLastSync = TabletLabel("", 10);
        _tabletHomeFooter.Add(_tabletLastSync, 0, 1);
        MoveInterfaceView(MobileRefreshButton, _tabletHomeFooter, 1);
        StyleTabletButton(MobileRefreshButton, "ui_refresh_cw_normal.png", false);
        MobileRefreshButton.MinimumWidthRequest = 104;
        var tabletVersion = TabletLabel(AppVersionDisplay.ShortLabel, 10);
        _tabletHomeFooter.Add(tabletVersion, 2, 0);
        _tabletHome.Add(_tabletHomeFooter, 0, 2);

        // The handler recomputes sizes on every resize, and the direct call sizes the body once
        // for the first layout.
        _tabletHome.SizeChanged += (_, _) => ApplyTabletDimensions(body);
        ApplyTabletDimensions(body);
        ConfigureTabletReader();
        ApplyTabletTouchTargets();
        RefreshTabletInterface();
    }

    /// <summary>
    /// Returns the cached grid on later calls. This matters because each build appends three
    /// buttons to _tabletFilters, so a second build would duplicate them.
    /// </summary>
    private Grid CreateTabletDepartmentHeading()
    {
        if (_tabletDepartmentHeading is not null) return _tabletDepartmentHeading;
        var grid = new Grid
        {
            ColumnDefinitions = { new(GridLength.Star), new(GridLength.Auto) }, ColumnSpacing = 8,
            RowDefinitions = { new(GridLength.Auto), new(GridLength.Auto), new(GridLength.Auto) }, RowSpacing = 4
        };
        DetachInterfaceView(SectorsTitleLabel);
        SectorsTitleLabel.FontFamily = "ManropeBold";
        SectorsTitleLabel.FontSize = 17;
        SectorsTitleLabel.CharacterSpacing = 0;
        grid.Add(SectorsTitleLabel);
        var filters = new HorizontalStackLayout { Spacing = 2 };
        // The filter indices are 0 (all), 1 (to sign) and 2 (completed), matching the status
        // labels built in RefreshTabletDepartmentAvailability.
        for (var filter = 0; filter < 3; filter++)
        {
            // A C# for-loop shares one variable across iterations, so without this copy every
            // handler would read the final value, 3.
            int capturedFilter = filter;
            var control = new Button
            {
                FontFamily = "Manrope", FontSize = 10, HeightRequest = 36,
                Padding = new(10, 0), CornerRadius = 4, MinimumWidthRequest = 0,
                AutomationId = $"TabletDepartmentFilter{filter}"
            };
            // A click stores the chosen filter index and rebuilds the department list.
            control.Clicked += (_, _) => { _tabletDepartmentFilter = capturedFilter; ConfigureMobileDepartments(); };
            _tabletFilters.Add(control);
            filters.Children.Add(control);
        }
        grid.Add(filters, 1, 0);
        _tabletDepartmentScope = TabletLabel("", 11);
        _tabletDepartmentScope.AutomationId = "TabletDepartmentScope";
        _tabletDepartmentScope.LineBreakMode = LineBreakMode.WordWrap;
        grid.Add(_tabletDepartmentScope, 0, 1);
        Grid.SetColumnSpan(_tabletDepartmentScope, 2);
        _tabletDepartmentReview = new()
        {
            AutomationId = "TabletDepartmentReview", IsVisible = false,
            FontFamily = "Manrope", FontSize = 12,
            HorizontalOptions = LayoutOptions.Start, MinimumWidthRequest = 0
        };
        StyleTabletButton(_tabletDepartmentReview, "ui_files_normal.png");
        _tabletDepartmentReview.Clicked += async (_, _) => await ShowTabletDepartmentReviewAsync();
        grid.Add(_tabletDepartmentReview, 0, 2);
        Grid.SetColumnSpan(_tabletDepartmentReview, 2);
        _tabletDepartmentsEmpty = TabletLabel("", 14);
        _tabletDepartmentsEmpty.AutomationId = "TabletDepartmentsEmpty";
        _tabletDepartmentsEmpty.LineBreakMode = LineBreakMode.WordWrap;
        _tabletDepartmentsEmpty.Margin = new(0, 12);
        // The list shows this label whenever it has no rows; its text is filled in by
        // RefreshTabletDepartmentAvailability.
        MobileDepartmentsView.EmptyView = _tabletDepartmentsEmpty;
        return _tabletDepartmentHeading = grid;
    }

    /// <summary>
    /// Known names come from indices 1 to SectorOptionCount plus any keys in _data.SectorNames,
    /// deduplicated, filtered by IsSectorVisible and converted to names. For example,
    /// SectorOptionCount 3 with keys {2, 5} gives indices 1, 2, 3, 5. A document counts as
    /// unresolved when it is not tablet-disabled, not a private draft, not superseded, passes the
    /// visibility policy, and its Sector matches none of those names under NamesEqual.
    /// </summary>
    private LANBEVIADocument[] UnresolvedTabletDepartments()
    {
        var knownNames = Enumerable.Range(1, SectorOptionCount)
            .Concat(_data.SectorNames.Keys)
            .Distinct()
            .Where(IsSectorVisible)
            .Select(SectorName)
            .ToArray();
        return _data.Documents
            .Where(document => !document.TabletDisabled
                && !document.IsPrivateDraft
                && !document.SupersededByDocumentId.HasValue
                && DepartmentVisibilityPolicy.IsDocumentVisible(_data, document.Sector)
                && !knownNames.Any(name => DepartmentDisplay.NamesEqual(document.Sector, name)))
            .ToArray();
    }

    /// <summary>
    /// Does nothing until the tablet home exists. The heading call ensures the scope, review and
    /// empty labels exist before they are written.
    /// </summary>
    private void RefreshTabletDepartmentAvailability()
    {
        if (DeviceInfo.Platform != DevicePlatform.Android || _tabletHome == null) return;
        CreateTabletDepartmentHeading();
        string allDepartments = SafeText("All departments", "Alle Abteilungen", "Összes részleg");
        // An index of 0 means no parent department is selected, so the scope reads as all
        // departments.
        string parentDepartment = _departmentParentIndex == 0
            ? allDepartments
            : LANBEVIA.Core.Services.DepartmentHierarchy.DisplayName(_data, _departmentParentIndex, SectorName(_departmentParentIndex));
        string allStatuses = _tabletDepartmentFilter == 0
            ? SafeText("All", "Alle", "Mind")
            : _tabletDepartmentFilter == 1
                ? SafeText("To sign", "Offen", "Aláírandó")
                : SafeText("Completed", "Erledigt", "Kész");
        _tabletDepartmentScope.Text = $"{parentDepartment} | {allStatuses}";
        // The scope text borrows its color from _tabletCounts, which ConfigureTabletInterface
        // assigned before _tabletHome became non-null.
        _tabletDepartmentScope.TextColor = _tabletCounts!.TextColor;

        var unresolved = UnresolvedTabletDepartments();
        // The review button appears only when at least one document is unresolved, and its caption
        // carries the count.
        _tabletDepartmentReview.IsVisible = unresolved.Any();
        _tabletDepartmentReview.Text = SafeText(
            $"Review departments ({unresolved.Length})",
            $"Abteilungen prüfen ({unresolved.Length})",
            $"Részlegek ellenőrzése ({unresolved.Length})");
        _tabletDepartmentReview.TextColor = SectorsTitleLabel.TextColor;
        _tabletDepartmentReview.BackgroundColor = Colors.Transparent;

        // A selected parent with no children gives the "no subdepartments" message, and every
        // other case gives the generic one. The unresolved-documents hint then takes precedence
        // over the hint that signing documents exist elsewhere, which is added only when the list
        // has no rows and at least one document is available today.
        string message = _departmentParentIndex > 0 && DepartmentChildren().Count == 0
            ? SafeText("No subdepartments added.", "Noch keine Unterabteilungen hinzugefügt.", "Még nincsenek alrészlegek.")
            : SafeText("No matching departments.", "Keine passenden Abteilungen.", "Nincs megfelelő részleg.");
        if (unresolved.Length != 0)
            message += " " + SafeText("Some documents need department review.",
                "Einige Dokumente benötigen eine Abteilungsprüfung.", "Néhány dokumentum részlegét ellenőrizni kell.");
        else if (_mobileDepartmentRows.Count == 0
            && _data.Documents.Any(IsDocumentAvailableOnTabletToday))
            message += " " + SafeText("Signing documents are available in another department or view.",
                "Dokumente zum Unterschreiben sind in einer anderen Abteilung oder Ansicht verfügbar.",
                "Aláírandó dokumentumok más részlegben vagy nézetben érhetők el.");

        // For example, with no parent selected, filter 1 and English text, and no hint added, the
        // result is "All departments | To sign: No matching departments."
        _tabletDepartmentsEmpty.Text = $"{parentDepartment} | {allStatuses}: {message}";
        _tabletDepartmentsEmpty.TextColor = SectorsTitleLabel.TextColor;
    }

    /// <summary>
    /// Shows one row per unresolved document, giving its original file name and recorded
    /// department. The page's close callback pops this same modal.
    /// </summary>
    private Task ShowTabletDepartmentReviewAsync()
    {
        var items = UnresolvedTabletDepartments()
            .Select(document => new InfoListItem(document.OriginalFileName, SafeText(
                "Recorded department: ", "Gespeicherte Abteilung: ", "Rögzített részleg: ") + document.Sector))
            .ToArray();
        return Navigation.PushModalAsync(new InfoListPage(
            SafeText("Department review", "Abteilungsprüfung", "Részlegek ellenőrzése"),
            SafeText("Recorded departments do not match the current list.",
                "Gespeicherte Abteilungen passen nicht zur aktuellen Liste.",
                "A rögzített részlegek nem egyeznek a jelenlegi listával."),
            items, () => Navigation.PopModalAsync(),
            closeText: SafeText("Close", "Schließen", "Bezárás")));
    }
}
