/*
 * Builds the text-only info screens (PDF calibration, document search, template manager, cloud
 * cleanup), runs the guarded customer-data reset and drives the department hierarchy panel of the
 * main page. Each screen is a CustomerInfoScreen of localized rows plus actions whose callbacks
 * are supplied by the caller. Department navigation shares one piece of state,
 * _departmentParentIndex, where 0 is the top level. The click handlers change it and then call
 * ConfigureSectorPanel, and UpdateDepartmentHierarchyBar corrects it before drawing the bar. On
 * Android, workspace settings from sync are applied on the UI thread, but only while no signing is
 * under way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.App;

public partial class MainPage : ContentPage
{
	/// <summary>
	/// The screen starts with three summary rows, then lists at most 20 placed areas ordered by
	/// page, then Y, then X. The four actions run the callbacks passed in, and only the first is
	/// given true as its third argument.
	/// </summary>
	private CustomerInfoScreen PdfCalibrationScreen(
		LANBEVIADocument? selected,
		string department,
		Func<Task> applySelected,
		Func<Task> applyAll,
		Func<Task> createTest,
		Func<Task> report)
	{
		var rows = new List<InfoListItem>
		{
			new(CustomerDialogText("Selected document"), selected is null ? CustomerDialogText("No document selected") : selected.OriginalFileName + " | " + department),
			new(CustomerDialogText("Calibration rule"), CustomerDialogText("Enter small percentage offsets. Example: 1 moves boxes 1% to the right, -1 moves boxes 1% to the left.")),
			new(CustomerDialogText("Current fields"), selected is null ? "0" : CustomerDialogFormat(selected.Areas.Count == 1 ? "{0} placed field" : "{0} placed field(s)", selected.Areas.Count))
		};

		if (selected is not null)
		{
			rows.AddRange(selected.Areas
				.OrderBy(area => area.PageNumber)
				.ThenBy(area => area.Y)
				.ThenBy(area => area.X)
				.Take(20)
				.Select(area => new InfoListItem(
					CustomerDialogFormat("{0} | page {1}", AreaKindLabel(area.Kind), area.PageNumber),
					CustomerDialogFormat("X {0:P1} | Y {1:P1} | W {2:P1} | H {3:P1}", area.X, area.Y, area.Width, area.Height))));
		}

		return new CustomerInfoScreen(PdfCalibrationTitleText(), PdfCalibrationSubtitleText(), rows,
			[
				new InfoListAction(CustomerDialogText("Apply to selected document"), applySelected, true),
				new InfoListAction(CustomerDialogText("Apply to all documents"), applyAll),
				new InfoListAction(CustomerDialogText("Create test workflow"), createTest),
				new InfoListAction(CustomerDialogText("Alignment report"), report)
			],
			CustomerDialogText("Close"));
	}

	private string AlignmentReportStatusText(string path)
	{
		return CustomerDialogFormat("Alignment report: {0}", path);
	}

	private string AlignmentReportCreatedText(string path)
	{
		// The newline puts the path on its own line beneath the heading.
		return CustomerDialogFormat("Alignment report created:\n{0}", path);
	}

	/// <summary>
	/// The tablet release value is translated only when it is one of the four known states; any
	/// other value is shown as it is.
	/// </summary>
	private InfoListItem DocumentSearchResultItem(
		string department,
		string filename,
		string status,
		int areas,
		DateTimeOffset? signedAt,
		string tabletRelease)
	{
		return new InfoListItem(
			department + " - " + filename,
			CustomerDialogFormat(
				"{0} | Areas: {1} | Signed: {2} | Tablet: {3}",
				status,
				areas,
				CustomerDialogDateText(signedAt),
				tabletRelease is "hidden" or "visible" or "released" or "waiting release"
					? CustomerDialogText(tabletRelease)
					: tabletRelease));
	}

	private string CustomerDialogDateText(DateTimeOffset? value)
	{
		// A null timestamp gives an empty string, so an unsigned document shows "Signed:" with
		// nothing after it.
		return value is { } timestamp
			? LANBEVIA.App.Services.CustomerUiText.FormatLocalDateTime(timestamp, _language.ToString())
			: "";
	}

	private CustomerInfoScreen DocumentSearchScreen(string query, IEnumerable<InfoListItem> items)
	{
		return new CustomerInfoScreen(
			CustomerDialogText("Document search"),
			DocumentSearchResultsTitleText(query),
			items.DefaultIfEmpty(new InfoListItem(CustomerDialogText("No matches"), query)).ToArray(),
			[],
			CustomerDialogText("Close"));
	}

	private CustomerInfoScreen TemplateManagerScreen(
		IEnumerable<DocumentAreaTemplate> documents,
		IEnumerable<DepartmentTemplate> departments)
	{
		// Each list is sorted newest first on its own, and all document rows come before all
		// department rows.
		var documentRows = documents
			.OrderByDescending(template => template.UpdatedAt)
			.Select(template => new InfoListItem(
				CustomerDialogFormat("Document - {0}", template.Name),
				CustomerDialogFormat("{0} | Areas: {1} | Updated: {2}", template.Extension, template.Areas.Count, CustomerDialogDateText(template.UpdatedAt))));
		var departmentRows = departments
			.OrderByDescending(template => template.UpdatedAt)
			.Select(template => new InfoListItem(
				CustomerDialogFormat("Department - {0}", template.Name),
				CustomerDialogFormat("Departments: {0} | Visible rules: {1} | Updated: {2}", template.SectorNames.Count, template.SectorVisibility.Count, CustomerDialogDateText(template.UpdatedAt))));
		return new CustomerInfoScreen(
			CustomerDialogText("Template manager"),
			CustomerDialogText("Save and reuse document layouts and department setup packs."),
			documentRows.Concat(departmentRows).DefaultIfEmpty(new InfoListItem(CustomerDialogText("No templates"), CustomerDialogText("Save field layouts or department setups here."))).ToArray(),
			[],
			CustomerDialogText("Close"));
	}

	private CustomerInfoScreen CloudCleanupScreen(
		string provider,
		string? endpoint,
		int retention,
		int oldSigned,
		Func<Task> setRetention,
		Func<Task> syncManifest)
	{
		return new CustomerInfoScreen(
			CustomerDialogText("Cloud cleanup policy"),
			CustomerDialogText("Controls how long old signed workflow metadata should remain in the sync cloud."),
			[
				new InfoListItem(CustomerDialogText("Provider"), CloudProviderCaption(provider) + " | " + (endpoint ?? CustomerDialogText("Not configured"))),
				new InfoListItem(CustomerDialogText("Retention"), CustomerDialogFormat(
					retention == 1 ? "{0} day for old signed workflow files" : "{0} days for old signed workflow files",
					retention)),
				new InfoListItem(CustomerDialogText("Old signed records"), CustomerDialogFormat(
					oldSigned == 1 ? "{0} item older than the retention window" : "{0} item(s) older than the retention window",
					oldSigned)),
				new InfoListItem(CustomerDialogText("Clean output rule"), CustomerDialogText("The output folder stores only signed PDFs. Dropbox keeps sync metadata in Dropbox."))
			],
			[
				new InfoListAction(CustomerDialogText("Set retention days"), setRetention, true),
				new InfoListAction(CustomerDialogText("Sync manifest"), syncManifest)
			],
			CustomerDialogText("Close"));
	}

	/// <summary>
	/// Runs inside RunReplacementPcHostMaintenanceAsync, which passes its own token to the body.
	/// The order is: check ownership, reset the LAN identity, clear preferences, then reset
	/// workflow data.
	/// </summary>
	public Task ResetCustomerDataAfterConfirmedResetAsync(
		CancellationToken token = default) =>
		RunReplacementPcHostMaintenanceAsync(async ownedToken =>
		{
			// When no reset preference owner is set, the application-wide default preferences are
			// cleared.
			var preferences = _customerResetPreferenceOwner
				?? LANBEVIA.App.Services.ApplicationPreferences.Default;
			// Only profile preferences carry a workspace root, and a root that differs from this
			// workspace stops the reset before anything has changed.
			if (preferences is LANBEVIA.App.Services.ReplacementPcProfilePreferences profilePreferences
				&& !SameReplacementPcRoot(
					profilePreferences.WorkspaceRoot,
					_paths.RootFolder))
			{
				throw new InvalidOperationException(
					"Customer reset preferences do not belong to this workspace. "
					+ "Nothing was reset.");
			}

			var identity =
				await _lanSync.ReadReplacementPcCustomerResetIdentityAsync(ownedToken);
			// This is the last cancellation check before the first destructive step.
			ownedToken.ThrowIfCancellationRequested();
			if (identity is not null)
			{
				// The host is marked as stopping before its identity is reset.
				_replacementPcHostStopping = true;
				await _lanSync.ResetReplacementPcIdentityAfterConfirmedCustomerResetAsync(
					identity.WorkspaceRoot,
					identity.DeviceId,
					ownedToken);
			}
			else
			{
				ownedToken.ThrowIfCancellationRequested();
			}

			// Once preferences are cleared, the workflow reset runs with CancellationToken.None,
			// so the caller's token cannot stop the data reset partway through.
			preferences.Clear();
			await _workflow.ResetCustomerDataAsync(CancellationToken.None);
		}, token);

	private void QueueDepartmentVisibilitySync()
	{
		_departmentVisibilitySync.RunAsync(async () =>
		{
			// The upload starts only after a 250 ms delay, and upload errors are shown to the
			// user.
			await Task.Delay(250);
			await UploadCloudManifestIfAvailableAsync(showErrors: true);
		});
	}

	/// <summary>
	/// Has an effect only on Android. The work is dispatched to the UI thread, and while a tablet
	/// signing document is open or signing is in progress the settings are ignored; this handler
	/// does not keep them for later.
	/// </summary>
	private void OnWorkspaceSettingsChanged(object? sender, LANBEVIADataSet settings)
	{
		if (DeviceInfo.Platform != DevicePlatform.Android)
		{
			return;
		}

		Dispatcher.Dispatch(() =>
		{
			if (TabletSigningDocumentOpen || _signingInProgress)
			{
				return;
			}

			// The merged data is applied first, because the sector names, panel, header texts,
			// logo and tablet interface that follow are all rebuilt from _data.
			_data = WorkspaceSettingsUpdate.Apply(_data, settings);
			ApplySectorNamesFromData();
			ConfigureSectorPanel();
			UpdateSectorHeaderTextControls();
			ApplyLogo();
			RefreshTabletInterface();
		});
	}

	private void RefreshDepartmentVisibilityRows()
	{
		var palette = VisualThemePalette.Current(_appSettings.LightModeEnabled);
		// The flag stays set while the checkboxes and colours are changed in code and is cleared
		// in finally, even if an update throws.
		_configuringSectorPanel = true;
		try
		{
			foreach (var row in SectorEntriesStack.Children.OfType<Microsoft.Maui.Controls.Border>())
			{
				// Rows are matched to sectors through StyleId; a row without a numeric StyleId or
				// without a Grid as content is skipped.
				if (!int.TryParse(row.StyleId, out var sectorIndex) || row.Content is not Microsoft.Maui.Controls.Grid grid)
				{
					continue;
				}

				var visible = IsSectorVisible(sectorIndex);
				// Hidden departments stay listed but are dimmed to 72 percent opacity.
				row.Opacity = visible ? 1 : 0.72;
				var visibility = grid.Children.OfType<Microsoft.Maui.Controls.CheckBox>().FirstOrDefault();
				// A checkbox whose sector is still being saved keeps the user's state instead of
				// being reset from the data.
				if (visibility is not null && !_savingDepartmentVisibility.Contains(sectorIndex))
				{
					visibility.IsChecked = visible;
				}

				if (grid.Children.OfType<Microsoft.Maui.Controls.Entry>().FirstOrDefault() is { } entry)
				{
					entry.TextColor = visible ? palette.Text : palette.Placeholder;
				}

				if (grid.Children.OfType<Microsoft.Maui.Controls.Label>().FirstOrDefault() is { } requirement)
				{
					requirement.TextColor = visible ? palette.Muted : palette.Placeholder;
				}
			}
		}
		finally
		{
			_configuringSectorPanel = false;
		}
	}

	private IReadOnlyList<int> DepartmentChildren() =>
		LANBEVIA.Core.Services.DepartmentHierarchy.DisplayedChildren(_data, _departmentParentIndex, SectorOptionCount);

	/// <summary>
	/// Gives each top-level child of root 0 followed by its subtree, which yields one flat list of
	/// every reachable department.
	/// </summary>
	private IReadOnlyList<int> DepartmentIndices() =>
		LANBEVIA.Core.Services.DepartmentHierarchy.Children(_data, 0, SectorOptionCount)
			.SelectMany(id => LANBEVIA.Core.Services.DepartmentHierarchy.Subtree(_data, id))
			.ToArray();

	/// <summary>
	/// The parent index is corrected before drawing. On Android it is first replaced by the visible
	/// parent; an id that has no name or is deleted falls back to 0; any other non-zero id is
	/// replaced by its DepartmentHierarchy.Root.
	/// </summary>
	private void UpdateDepartmentHierarchyBar()
	{
		if (DeviceInfo.Platform == DevicePlatform.Android)
		{
			_departmentParentIndex = DepartmentVisibilityPolicy.VisibleParent(
				_data,
				_departmentParentIndex);
		}

		if (_departmentParentIndex != 0 &&
			(!_data.SectorNames.ContainsKey(_departmentParentIndex) ||
			 _data.DeletedSectorIds.Contains(_departmentParentIndex)))
		{
			_departmentParentIndex = 0;
		}

		if (_departmentParentIndex != 0)
		{
			_departmentParentIndex = LANBEVIA.Core.Services.DepartmentHierarchy.Root(
				_data,
				_departmentParentIndex);
		}

		DepartmentHierarchyBar.IsVisible = _departmentParentIndex != 0;
		// The add button is shown only on Windows, whatever the current level.
		DepartmentAddButton.IsVisible = DeviceInfo.Platform == DevicePlatform.WinUI;
		var addText = _departmentParentIndex == 0
			? SafeText("Add department", "Abteilung hinzufügen", "Részleg hozzáadása")
			: SafeText("Add subdepartments", "Unterabteilungen hinzufügen", "Alrészlegek hozzáadása");
		ToolTipProperties.SetText(DepartmentAddButton, addText);
		SemanticProperties.SetDescription(DepartmentAddButton, addText);
		DepartmentRootButton.IsVisible = _departmentParentIndex != 0;
		var rootText = SafeText("All departments", "Alle Abteilungen", "Összes részleg");
		ToolTipProperties.SetText(DepartmentRootButton, rootText);
		SemanticProperties.SetDescription(DepartmentRootButton, rootText);
		// On Windows the root button is a 32-wide icon glyph in the Segoe MDL2 Assets font;
		// elsewhere it is 64-wide localized text.
		DepartmentRootButton.Text = DeviceInfo.Platform == DevicePlatform.WinUI
			? "\uE80F"
			: SafeText("All", "Alle", "Összes");
		DepartmentRootButton.FontFamily = DeviceInfo.Platform == DevicePlatform.WinUI
			? "Segoe MDL2 Assets"
			: null;
		DepartmentRootButton.WidthRequest = DeviceInfo.Platform == DevicePlatform.WinUI
			? 32
			: 64;
		DepartmentBackButton.Text = SafeText("Back", "Zurück", "Vissza");
		DepartmentOwnDocumentsButton.Text = SafeText("Documents", "Dokumente", "Dokumentumok");
		DepartmentPathLabel.Text = _departmentParentIndex == 0 ? "" : DepartmentName(SectorName(_departmentParentIndex));
	}

	private void OnDepartmentBackClicked(object? sender, EventArgs e)
	{
		// Back moves up one level to the parent, and the panel rebuild then redraws the bar from
		// the new index.
		_departmentParentIndex = LANBEVIA.Core.Services.DepartmentHierarchy.Parent(
			_data,
			_departmentParentIndex);
		ConfigureSectorPanel();
	}

	private void OnDepartmentRootClicked(object? sender, EventArgs e)
	{
		_departmentParentIndex = 0;
		ConfigureSectorPanel();
	}

	private async void OnDepartmentAddClicked(object? sender, EventArgs e)
	{
		await ManageDepartmentAsync(
			_departmentParentIndex,
			DepartmentCommand.Add);
	}

	/// <summary>
	/// Context menus are attached only on Windows. Commands that fail DepartmentCommandAvailable
	/// for this id are left out, and each remaining item calls ManageDepartmentAsync with the same
	/// id and command.
	/// </summary>
	private void AttachDepartmentContextFlyout(int id, params View[] targets)
	{
		if (DeviceInfo.Platform != DevicePlatform.WinUI)
		{
			return;
		}

		SetDepartmentContextFlyouts(
			[.. new[]
			{
				DepartmentCommand.Add,
				DepartmentCommand.OpenChildren,
				DepartmentCommand.Icon,
				DepartmentCommand.Rename,
				DepartmentCommand.Move,
				DepartmentCommand.Copy,
				DepartmentCommand.Delete
			}
				.Where(command => DepartmentCommandAvailable(command, id))
				.Select(command => (DepartmentCommandText(command, id), (Func<Task>)(() =>
					ManageDepartmentAsync(id, command))))],
			targets);
	}

	/// <summary>
	/// Each target gets its own MenuFlyout with new items, but all the items share the same command
	/// delegates.
	/// </summary>
	internal static void SetDepartmentContextFlyouts(
		IReadOnlyList<(string Text, Func<Task> Action)> commands,
		params View[] targets)
	{
		foreach (var target in targets)
		{
			var flyout = new MenuFlyout();
			foreach (var command in commands)
			{
				var item = new MenuFlyoutItem { Text = command.Text };
				item.Clicked += async (_, _) => await command.Action();
				flyout.Add(item);
			}

			FlyoutBase.SetContextFlyout(target, flyout);
		}
	}

	/// <summary>
	/// Add and OpenChildren require DepartmentHierarchy.CanAddChildren for the id; every other
	/// command is always offered.
	/// </summary>
	private bool DepartmentCommandAvailable(DepartmentCommand command, int id) =>
		command is not DepartmentCommand.Add and not DepartmentCommand.OpenChildren
		 || LANBEVIA.Core.Services.DepartmentHierarchy.CanAddChildren(_data, id);

	private string DepartmentCommandText(DepartmentCommand command, int id) => command switch
	{
		DepartmentCommand.Add => id is 0
			? SafeText("Add department", "Abteilung hinzufügen", "Részleg hozzáadása")
			: SafeText("Add subdepartments", "Unterabteilungen hinzufügen", "Alrészlegek hozzáadása"),
		DepartmentCommand.OpenChildren => SafeText("Subdepartments", "Unterabteilungen", "Alrészlegek") +
			" (" + LANBEVIA.Core.Services.DepartmentHierarchy.DisplayedChildren(_data, id, 0).Count + ")",
		DepartmentCommand.Rename => SafeText("Rename", "Umbenennen", "Átnevezés"),
		DepartmentCommand.Icon => SafeText("Change icon", "Symbol ändern", "Ikon módosítása"),
		DepartmentCommand.TileColor => SafeText("Tablet colour", "Kachelfarbe", "Csempe színe"),
		DepartmentCommand.Move => SafeText("Move", "Verschieben", "Áthelyezés"),
		DepartmentCommand.Copy => SafeText("Copy setup and documents", "Einrichtung und Dokumente kopieren", "Beállítások és dokumentumok másolása"),
		_ => SafeText("Delete", "Löschen", "Törlés")
	};

	/// <summary>
	/// Does nothing at the top level; inside a department it opens that department's own documents,
	/// and any failure is shown as an error dialog.
	/// </summary>
	private async void OnDepartmentOwnDocumentsClicked(object? sender, EventArgs e)
	{
		try
		{
			if (_departmentParentIndex != 0)
			{
				await SelectSectorAsync(_departmentParentIndex, true);
			}
		}
		catch (Exception ex)
		{
			await ShowErrorAsync(ex);
		}
	}

	private async Task<int?> ChooseDepartmentDestinationAsync(
		string title,
		int? excludedSubtree,
		bool allowRoot,
		int? hierarchySource = null)
	{
		// The whole subtree of excludedSubtree is removed, so a department cannot be chosen as a
		// destination for itself or one of its descendants.
		var excluded = excludedSubtree is { } roots
			? LANBEVIA.Core.Services.DepartmentHierarchy.Subtree(_data, roots).ToHashSet()
			: [];
		var choices = DepartmentIndices()
			.Where(id => !excluded.Contains(id)
				&& (hierarchySource is not { } movingSubtree
					|| LANBEVIA.Core.Services.DepartmentHierarchy.CanPlace(
						_data,
						movingSubtree,
						id)))
			.Select(id => new DepartmentDestination(
				id,
				DepartmentName(SectorName(id))))
			.ToList();
		// "Top level" is offered first, and only when allowed and, for a moving subtree, only when
		// it may be placed at root 0.
		if (allowRoot
			&& (hierarchySource is not { } source
				|| LANBEVIA.Core.Services.DepartmentHierarchy.CanPlace(_data, source, 0)))
		{
			choices.Insert(0, new DepartmentDestination(
				0,
				SafeText("Top level", "Oberste Ebene", "Felső szint")));
		}

		var page = new DepartmentDestinationPage(title, choices, Texts.Cancel);
		await Navigation.PushModalAsync(page);
		// The method returns whatever the destination page's Result yields once the page
		// completes.
		return await page.Result;
	}

	/// <summary>
	/// Requires this device to be the hub and a verified admin PIN. Pending field saves finish
	/// before the access record is read, and the page saves each draft with its revision through
	/// SetDeviceDepartmentAccessAsync.
	/// </summary>
	private async Task ConfigureDeviceDepartmentsAsync(string deviceId)
	{
		if (!_lanSync.IsHub || !await VerifyAdminPinAsync())
		{
			return;
		}

		await WaitForFieldSavesAsync();
		var access = await _lanSync.GetDeviceDepartmentAccessAsync(deviceId);
		var choices =
			LanDeviceDepartmentAccessPolicy.CreateChoices(_data);
		var page = new DeviceDepartmentAccessPage(
			access,
			choices,
			(draft, cancellationToken) =>
				_lanSync.SetDeviceDepartmentAccessAsync(
					deviceId,
					draft.AllowAll,
					draft.DepartmentIds,
					draft.Revision,
					cancellationToken),
			(int)_language,
			_appSettings.LightModeEnabled);
		await Navigation.PushModalAsync(page);
		try
		{
			await page.Completion;
		}
		finally
		{
			// The page is popped only if it is still on the modal stack, even when completion
			// throws.
			if (Navigation.ModalStack.Contains(page))
			{
				await Navigation.PopModalAsync();
			}
		}
	}

	private string WorkflowTestTitleText()
	{
		// Any language other than German or Hungarian gets English.
		return _language switch
		{
			AppLanguage.German => "Workflow-Test",
			AppLanguage.Hungarian => "Munkafolyamat-teszt",
			_ => "Workflow test"
		};
	}

	private string WorkflowTestSubtitleText()
	{
		return _language switch
		{
			AppLanguage.German => "Prüft Ordner, Dokumente, Tablet, Sync, Cloud und Updates.",
			AppLanguage.Hungarian => "Ellenorzi a mappát, dokumentumokat, tabletet, szinkront, felhot és frissítést.",
			_ => "Checks folder, documents, tablet, sync, cloud, and updates."
		};
	}
}
