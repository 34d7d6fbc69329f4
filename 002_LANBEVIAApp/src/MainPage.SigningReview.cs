/*
 * Handles three steps of the signing workflow on the main page: releasing the selected document to
 * signing devices after compatibility and readiness checks, showing a modal review where the
 * signer must tick every required done area, and saving queued field edits in order.
 * PreparePackageAsync reads and replaces the shared _selectedDocument and then refreshes.
 * SaveFieldEditsAsync sends pending edits through _workflow, reloads _data, and updates the
 * selection and status labels. The review returns the statement and the ticked area ids, or null
 * when the review is cancelled or dismissed.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using CsvHelper;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Media;
using Microsoft.Maui.Platform;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Storage;
using ZXing.Net.Maui;
using ZXing.Net.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace LANBEVIA.App;

public partial class MainPage : ContentPage
{
	private async Task PreparePackageAsync()
	{
		if (_selectedDocument is null) { await DisplayAlert("Tablet release", Texts.SelectDocumentMessage, "OK"); return; }
		// The id is captured because the folder check below is awaited and the user may pick
		// another document meanwhile; in that case the release is abandoned.
		var documentId = _selectedDocument.Id;

		var compatibilityWarnings = PublicationProtocolWarnings(_selectedDocument);
		if (compatibilityWarnings.Length > 0)
		{
			await DisplayAlert(
				SafeText("App compatibility", "App-Kompatibilität", "Alkalmazás-kompatibilitás"),
				string.Join(Environment.NewLine, compatibilityWarnings),
				"OK");
			return;
		}

		await CheckOutputFolderReadinessAsync(force: true);
		if (_selectedDocument is null || _selectedDocument.Id != documentId)
			return;

		// Readiness is only analysed after the compatibility and folder checks have passed.
		var readiness = DocumentReadinessAnalyzer.Analyze(
			_selectedDocument,
			_data,
			CreateReadinessOptions(false));
		if (!readiness.ReadyForTablet)
		{
			await Navigation.PushModalAsync(new InfoListPage(
				"Tablet release blocked", _selectedDocument.OriginalFileName + " is not ready for tablet.",
				ReadinessInfoItems(readiness), null,
				[new InfoListAction("Open diagnostics", OpenDiagnosticsAsync),
				new InfoListAction("Open documents", () => Navigation.PopModalAsync(), Primary: true)],
				"Close"));
			return;
		}
		// The returned document replaces the selection, so the refresh uses the id of the updated
		// record.
		_selectedDocument = await _workflow.SetTabletReleaseApprovedAsync(_selectedDocument.Id, true);
		MessageLabel.Text = SafeText(
			"Document released to signing devices.",
			"Dokument für Signiergeräte freigegeben.",
			"Dokumentum közzétéve az aláíró eszközökön.");
		await RefreshAsync(_selectedDocument.Id);
	}

	/// <summary>
	/// The modal page is awaited through a TaskCompletionSource. Continue completes it with true,
	/// and Cancel or the page disappearing completes it with false.
	/// </summary>
	private async Task<SigningReviewResult?> ShowSigningReviewAsync(
		SignatureArea? selectedArea,
		SignatureArea? field)
	{
		var statement = SigningStatementText();
		var checkboxStatement = CheckboxStatementText();
		var requiredDoneAreas = RequiredDoneAreasForSigning(selectedArea);
		var hasRequiredAreas = requiredDoneAreas.Length > 0;
		var completion = new TaskCompletionSource<bool>();
		var closed = false;
		var continueButton = new Button
		{
			AutomationId = "SigningReviewContinueButton",
			Text = Texts.Next,
			Style = (Style)Resources["PrimaryButton"],
			HorizontalOptions = LayoutOptions.Fill,
			IsEnabled = !hasRequiredAreas
		};
		var cancel = new Button
		{
			Text = Texts.Cancel,
			Style = (Style)Resources["ToolbarButton"],
			HorizontalOptions = LayoutOptions.Fill
		};

		void Close(bool result)
		{
			// The first close decides the result, so a later Disappearing cannot turn an accepted
			// review into a cancellation.
			if (closed) return;
			closed = true;
			completion.TrySetResult(result);
		}

		var doneCheckBoxes = new List<(CheckBox CheckBox, SignatureArea Area)>();
		// Continue stays disabled until every required done area is ticked.
		void UpdateContinueState() => continueButton.IsEnabled = doneCheckBoxes.All(item => item.CheckBox.IsChecked);
		void DoneConfirmationChanged(object? sender, CheckedChangedEventArgs e) => UpdateContinueState();
		var requiredAreas = new VerticalStackLayout { Spacing = 8 };
		if (!string.IsNullOrWhiteSpace(checkboxStatement))
		{
			requiredAreas.Children.Add(new Label
			{
				AutomationId = "SigningCheckboxStatement",
				Text = checkboxStatement,
				FontSize = 18,
				LineBreakMode = LineBreakMode.WordWrap,
				TextColor = Color.FromArgb("#14532D")
			});
		}

		for (var index = 0; index < requiredDoneAreas.Length; index++)
		{
			var area = requiredDoneAreas[index];
			var checkBox = new CheckBox
			{
				AutomationId = $"SigningRequiredCheck{index}",
				Color = Color.FromArgb("#136F38"),
				IsChecked = _activeSigningDraft?.Confirmation.CheckedAreaIds.Contains(area.Id) == true,
				MinimumWidthRequest = 44,
				MinimumHeightRequest = 44,
				VerticalOptions = LayoutOptions.Center
			};
			checkBox.CheckedChanged += DoneConfirmationChanged;
			doneCheckBoxes.Add((checkBox, area));
			requiredAreas.Children.Add(new HorizontalStackLayout
			{
				Spacing = 10,
				Children =
				{
					checkBox,
					new Label
					{
						Text = $"{Texts.AreaDone} {index + 1} - {Texts.PageLabel} {area.PageNumber}",
						FontSize = 17,
						FontAttributes = FontAttributes.Bold,
						TextColor = Color.FromArgb("#136F38"),
						VerticalTextAlignment = TextAlignment.Center
					}
				}
			});
		}
		// Run once after building so that pre-ticked boxes count. For example, two required areas
		// already confirmed in the draft enable Continue at once, and with zero areas All returns
		// true.
		UpdateContinueState();
		continueButton.Clicked += (_, _) => Close(true);
		cancel.Clicked += (_, _) => Close(false);

		var page = new ContentPage
		{
			Title = Texts.TextTitle,
			BackgroundColor = Color.FromArgb("#E8EDF4"),
			Content = CreateSigningReviewLayout(
				statement, Texts.DisplayTextPrompt, hasRequiredAreas, requiredAreas,
				cancel, continueButton)
		};
		page.Disappearing += (_, _) => Close(false);
		await Navigation.PushModalAsync(page);
		var ok = await completion.Task;
		// Only ticked ids are returned. Because Continue requires every box, an accepted review
		// returns all required areas.
		return ok
			? new SigningReviewResult(
				statement,
				doneCheckBoxes.Where(item => item.CheckBox.IsChecked).Select(item => item.Area.Id).ToArray())
			: null;
	}

	private async Task<LANBEVIADocument> SaveFieldEditsAsync(Guid key, Task<LANBEVIADocument>? previous)
	{
		// Yielding returns the task to the caller before any work is done. The earlier save is
		// then awaited with its error ignored, so saves run one after another and one failure does
		// not stop the next.
		await Task.Yield();
		if (previous is not null)
		{
			try { await previous; } catch { }
		}
		var pending = _pendingFieldEdits[key];
		// When an earlier save already sent everything, the current document for key is returned.
		// Single throws unless exactly one matches.
		if (pending.Count == 0) return _data.Documents.Single(candidate => candidate.Id == key);
		// Only the captured snapshot is sent and later acknowledged. Edits queued while the save
		// runs stay pending.
		var snapshot = pending.Capture();
		try
		{
			// A save can return a document with a new id. This map keeps the latest id per key, so
			// later saves and undo tracking follow it.
			var documentId = _fieldDraftIds.GetValueOrDefault(key, key);
			var desktop = DeviceInfo.Platform == DevicePlatform.WinUI;
			var source = _data.Documents.FirstOrDefault(candidate => candidate.Id == documentId)
				?? throw new InvalidOperationException("The document is no longer available.");
			// Task.Run keeps the workflow call off the UI thread.
			var saved = await Task.Run(() => _workflow.AddOrUpdateAreasAsync(source.Id, snapshot.Values.Select(change => change.Value).ToArray()));
			_fieldDraftIds[key] = saved.Id;
			if (saved.Id != documentId && _editorUndoDocumentId == documentId)
				_editorUndoDocumentId = saved.Id;
			pending.Acknowledge(snapshot);
			// Recovery data is removed only on WinUI, and only when nothing is left pending for
			// this key.
			if (desktop && pending.Count == 0)
				await RemoveRecoveryAfterSaveAsync(key);
			saved = pending.Merge(saved);
			var reloaded = await _workflow.LoadAsync();
			_data = reloaded;
			// The selection is swapped if it pointed at the key, the previous id or the saved id.
			if (_selectedDocument?.Id == key || _selectedDocument?.Id == documentId || _selectedDocument?.Id == saved.Id)
				_selectedDocument = saved;
			// Status is reset only when every key has no pending edits, so an outstanding failure
			// stays visible.
			if (_pendingFieldEdits.Values.All(changes => changes.Count == 0))
			{
				_fieldSaveFailure = null;
				FieldSaveRetryButton.IsVisible = false;
				RefreshDocumentRows(_selectedDocument?.Id);
				MessageLabel.Text = SafeText("Saved", "Gespeichert", "Mentve");
				ScheduleEditorSync();
			}
			return saved;
		}
		catch (Exception ex)
		{
			// The failure is recorded and the retry button is shown. Rethrowing lets the caller
			// see the error.
			_fieldSaveFailure = ex;
			FieldSaveRetryButton.IsVisible = true;
			MessageLabel.Text = SafeText("Not saved. Retry.", "Nicht gespeichert. Erneut versuchen.", "Nincs mentve. Próbálja újra.");
			throw;
		}
	}
}
