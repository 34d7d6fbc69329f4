/*
 * Runs the department commands on the main page, on Windows only. One command comes either from
 * the caller or from an action sheet of localized labels, and the chosen label is matched back
 * against each command's text. Icon and tile-colour edits open modal pickers, save the choice,
 * reload `_data` and restyle the rows directly. Structural edits (add, rename, move, copy, delete)
 * call the workflow and then fall through to one shared refresh.
 */
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;

namespace LANBEVIA.App;

public partial class MainPage
{
    private async Task ManageDepartmentAsync(int id, DepartmentCommand? requestedCommand = null)
    {
        // `_managingDepartment` works as a re-entrancy flag, so a second call made while a prompt
        // or picker is still open is ignored; the `finally` block clears it on every exit path.
        if (_managingDepartment || DeviceInfo.Platform != DevicePlatform.WinUI) return;
        // A requested command that is unavailable for this department is dropped without any
        // prompt.
        if (requestedCommand.HasValue && !DepartmentCommandAvailable(requestedCommand.Value, id))
            return;
        _managingDepartment = true;
        try
        {
            var add = DepartmentCommandText(DepartmentCommand.Add, id);
            var rename = DepartmentCommandText(DepartmentCommand.Rename, id);
            var move = DepartmentCommandText(DepartmentCommand.Move, id);
            var copy = DepartmentCommandText(DepartmentCommand.Copy, id);
            var delete = DepartmentCommandText(DepartmentCommand.Delete, id);
            var openChildren = DepartmentCommandText(DepartmentCommand.OpenChildren, id);
            var icon = DepartmentCommandText(DepartmentCommand.Icon, id);
            var tileColor = DepartmentCommandText(DepartmentCommand.TileColor, id);
            // Tile colour and Delete are left out of this list: Delete is shown as the sheet's
            // destructive button, and tile colour can only be reached through `requestedCommand`.
            var actions = new[] { DepartmentCommand.Add, DepartmentCommand.OpenChildren, DepartmentCommand.Icon, DepartmentCommand.Rename, DepartmentCommand.Move, DepartmentCommand.Copy }
                .Where(command => DepartmentCommandAvailable(command, id))
                .Select(command => DepartmentCommandText(command, id))
                .ToArray();
            // Dispatch compares the localized label strings, not the enum values. A cancelled or
            // dismissed sheet matches no branch and lands in the final `else`.
            var effectiveCommand = requestedCommand.HasValue ? DepartmentCommandText(requestedCommand.Value, id)
                : await DisplayActionSheet(DepartmentName(SectorName(id)), Texts.Cancel, delete, actions);
             // This branch and the icon branch return early and skip the shared refresh at the
             // end, because they reload `_data` and restyle the rows themselves.
             if (effectiveCommand == tileColor)
             {
                 var addedTileColorPage = new DepartmentTileColorPickerPage(tileColor, DepartmentName(SectorName(id)), _data.SectorTileColors?.GetValueOrDefault(id),
                    _data.SectorIcons.GetValueOrDefault(id), _language.ToString(), _appSettings.LightModeEnabled);
                await Navigation.PushModalAsync(addedTileColorPage);
                var selectedColor = await addedTileColorPage.Result;
                if (selectedColor is not null)
                {
                    await _workflow.SetDepartmentTileColorAsync(id, selectedColor);
                    _data = await _workflow.LoadAsync();
                    StyleInterfaceDepartmentRows(_appSettings.LightModeEnabled);
                    QueueDepartmentVisibilitySync();
                }
                return;
            }
            else if (effectiveCommand == icon)
            {
                var addedIconPage = new DepartmentIconPickerPage(icon, DepartmentName(SectorName(id)), _data.SectorIcons.GetValueOrDefault(id), _language.ToString(),
                    _appSettings.LightModeEnabled, Texts.Cancel);
                await Navigation.PushModalAsync(addedIconPage);
                 var selectedIcon = await addedIconPage.Result;
                 if (selectedIcon.HasValue)
                 {
                     await _workflow.SetDepartmentIconAsync(id, selectedIcon.Value);
                    _data = await _workflow.LoadAsync();
                    StyleInterfaceDepartmentRows(_appSettings.LightModeEnabled);
                    QueueDepartmentVisibilitySync();
                }
                return;
            }
            else if (effectiveCommand == openChildren)
            {
                // Opening children only changes which parent the sector panel shows; nothing is
                // written.
                _departmentParentIndex = id;
                ConfigureSectorPanel();
                return;
            }
            else if (effectiveCommand == add)
            {
                var label = await DisplayPromptAsync(add, SafeText("Name", "Name", "Név"), Texts.Save, Texts.Cancel);
                if (label is null) return;
                // Exceptions thrown by the name validation or by a bad count go to the `catch`
                // block, which shows them as an error dialog.
                DepartmentHierarchy.ValidateName(label);
                var countText = await DisplayPromptAsync(add, SafeText("How many?", "Wie viele?", "Hány darab?"), Texts.Save, Texts.Cancel, initialValue: "1", keyboard: Keyboard.Numeric);
                if (countText is null) return;
                if (!int.TryParse(countText, out var count) || count is < 1 or > 1000)
                    throw new ArgumentException(SafeText("Enter a number from 1 to 1000.", "Geben Sie eine Zahl von 1 bis 1000 ein.", "Adjon meg egy számot 1 és 1000 között."));
                // A count of 1 keeps the label as typed. For example, label "Team" with count 3
                // gives "Team 1", "Team 2" and "Team 3".
                var labels = Enumerable.Range(1, count).Select(i => count == 1 ? label : $"{label} {i}").ToArray();
                await _workflow.CreateDepartmentsAsync(id, labels);
                // After adding, the panel shows the department that received the new children.
                _departmentParentIndex = id;
            }
            else if (effectiveCommand == rename)
            {
                var oldPath = SectorName(id);
                var name = await DisplayPromptAsync(rename, SafeText("Name", "Name", "Név"), Texts.Save, Texts.Cancel, initialValue: DepartmentHierarchy.LeafName(oldPath));
                if (name is null) return;
                var slash = oldPath.LastIndexOf('/');
                // Only the last path segment is replaced. For "Sales/East", `slash` is 5, so the
                // prefix kept is "Sales/"; a path with no slash becomes just the new name.
                var newPath = (slash < 0 ? "" : oldPath[..(slash + 1)]) + DepartmentHierarchy.ValidateName(name);
                await _workflow.RenameSectorAsync(oldPath, newPath, sectorIndex: id);
            }
            else if (effectiveCommand == move)
            {
                // Move passes the department's own id as the second argument, while Copy passes
                // `null`, so the two offer their destinations under different settings.
                var destination = await ChooseDepartmentDestinationAsync(move, id, allowRoot: true, hierarchySource: id);
                if (destination is null) return;
                await _workflow.MoveDepartmentAsync(id, destination.Value);
                _departmentParentIndex = destination.Value;
            }
            else if (effectiveCommand == copy)
            {
                var destination = await ChooseDepartmentDestinationAsync(copy, null, allowRoot: true, hierarchySource: id);
                if (destination is null) return;
                var name = await DisplayPromptAsync(copy, SafeText("Name for the copy", "Name der Kopie", "A másolat neve"), Texts.Save, Texts.Cancel,
                    initialValue: $"{DepartmentHierarchy.LeafName(SectorName(id))} {SafeText("copy", "Kopie", "másolat")}");
                if (name is null) return;
                await _workflow.CopyDepartmentAsync(id, destination.Value, name);
                _departmentParentIndex = destination.Value;
            }
            else if (effectiveCommand == delete)
            {
                if (!await DisplayAlert(delete, SafeText("Delete this department and its subdepartments? Signed files are kept.", "Diese Abteilung und ihre Unterabteilungen löschen? Signierte Dateien bleiben erhalten.", "Törli a részleget és alrészlegeit? Az aláírt fájlok megmaradnak."), delete, Texts.Cancel))
                    return;
                var path = SectorName(id);
                int? moved = null;
                // A destination for affected documents is asked for only when some document's
                // sector lies within the path being deleted; cancelling that choice cancels the
                // whole delete.
                if (_data.Documents.Any(document => DepartmentHierarchy.IsWithin(document.Sector, path)))
                {
                    moved = await ChooseDepartmentDestinationAsync(SafeText("Move active documents to", "Aktive Dokumente verschieben nach", "Aktív dokumentumok áthelyezése ide"), id, false, null);
                    if (!moved.HasValue) return;
                }
                await _workflow.DeleteDepartmentAsync(id, moved);
                // `_data` has not been reloaded at this point, so the parent lookup still uses the
                // data loaded before the delete.
                _departmentParentIndex = DepartmentHierarchy.Parent(_data, id);
            }
            else
            {
                return;
            }
            // Only successful structural changes reach this point. The panel stamp is cleared, the
            // page refreshes while keeping the selected document, and an editor sync is scheduled.
            _departmentPanelStamp = null;
            await RefreshAsync(_selectedDocument?.Id, false);
            ScheduleEditorSync();
        }
        catch (Exception exception) { await ShowErrorAsync(exception); }
        finally { _managingDepartment = false; }
    }
}
