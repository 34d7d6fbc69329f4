using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.App.Services;
using LANBEVIA.Core.Storage;
using LANBEVIA.Core.Sync;

namespace LANBEVIA.App;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Shows the pre-signing warnings and returns whether signing may go ahead. On platforms other
    /// than Android it always returns true without checking anything.
    /// </summary>
    private async Task<bool> ConfirmTabletSigningConditionsAsync()
    {
        if (DeviceInfo.Platform != DevicePlatform.Android)
            return true;

        // Each condition that holds adds one line. All of them are shown together in a single
        // dialog instead of one prompt per condition.
        var warnings = new List<string>();
        // ClockWarning returns an empty string when there is nothing to report, so only a
        // non-empty result becomes a warning.
        var clockWarning = LanProtocolText.ClockWarning(_lanSync.FreshPeerClock, (int)_language);
        if (clockWarning.Length > 0)
            warnings.Add(clockWarning);
        if (!_networkStatus.IsOnline)
            warnings.Add(_language switch
            {
                AppLanguage.German => "Tablet ist offline.",
                AppLanguage.Hungarian => "A tablet offline.",
                _ => "Tablet is offline."
            });

        // Any queue item that has not reached Completed counts as waiting, whatever state it is
        // in.
        var unfinished = _data.SyncQueue.Count(item => item.State != SyncState.Synced);
        if (unfinished > 0)
            warnings.Add(_language switch
            {
                AppLanguage.German => $"{unfinished} Uploads warten.",
                AppLanguage.Hungarian => $"{unfinished} feltöltés vár.",
                _ => $"{unfinished} uploads are waiting."
            });

        // The value is null when the battery cannot be read. Null and exactly 0 both fail the
        // range test, so a platform that cannot report the battery never causes a false
        // low-battery warning.
        var battery = TryReadBatteryChargeLevel();
        // ChargeLevel is a fraction from 0 to 1, so 0.15 is 15%. For example, 0.12 warns and 0.15
        // does not.
        if (battery is > 0 and < 0.15)
            warnings.Add(_language switch
            {
                AppLanguage.German => "Akkustand ist unter 15%.",
                AppLanguage.Hungarian => "Az akkumulátor 15% alatt van.",
                _ => "Battery is below 15%."
            });
        if (warnings.Count == 0)
            return true;

        // The Next button returns true and the Cancel button returns false, so the caller goes
        // ahead only when the user accepts the listed warnings.
        return await DisplayAlert("Tablet status", string.Join(Environment.NewLine, warnings), Texts.Next, Texts.Cancel);
    }

    /// <summary>
    /// Any exception from the battery API is swallowed and reported as null, so a platform or
    /// permission failure cannot block signing.
    /// </summary>
    private static double? TryReadBatteryChargeLevel()
    {
        try
        {
            return Microsoft.Maui.Devices.Battery.Default.ChargeLevel;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Chooses the signature area that a new confirmation is stamped into. Returns null only when
    /// no document is selected and the chosen area is not a signature area, or when the document
    /// has no signature areas at all.
    /// </summary>
    private SignatureArea? PreferredSignatureAreaForSigning(SignatureArea selectedArea)
    {
        if (_recurringSigningTask is not null)
            return PreferredRecurringSignatureArea(selectedArea);
        if (_selectedDocument is null)
            return selectedArea.Kind == SignatureAreaKind.Signature ? selectedArea : null;

        var currentAreas = _selectedDocument.Areas.AsEnumerable();
        // For a recurring document with a work date that parses, the candidates shrink to the
        // areas for that weekday. DayOfWeek counts Sunday as 0. An empty day set leaves every area
        // as a candidate instead of none.
        if (_selectedDocument.RecurrenceEnabled && DateOnly.TryParse(_selectedDocument.RecurrenceWorkDate, out var workDate))
        {
            var currentDayAreaIds = RecurringAreaIdsForDay(_selectedDocument, (int)workDate.DayOfWeek).ToHashSet();
            if (currentDayAreaIds.Count > 0)
                currentAreas = currentAreas.Where(area => currentDayAreaIds.Contains(area.Id));
        }

        var placedAreas = currentAreas.ToArray();
        // A signature area the user tapped directly wins, but only if it is among the current
        // candidates.
        if (selectedArea.Kind == SignatureAreaKind.Signature && placedAreas.Any(area => area.Id == selectedArea.Id))
            return selectedArea;

        // Areas that an existing confirmation already covers are skipped, so the next open field
        // on the same page is preferred.
        var remainingAreas = placedAreas
            .Where(candidate => !_selectedDocument.Confirmations.Any(confirmation => SignatureFieldCoverage.Covers(_selectedDocument, confirmation, candidate.Id)))
            .ToArray();
        // Fallback order: an open signature area on the same page, then any open one, then a
        // signature area on the same page even if it is already covered, then any signature area.
        // Once every field is covered, the last two steps still return an area.
        return remainingAreas.FirstOrDefault(area => area.Kind == SignatureAreaKind.Signature && area.PageNumber == selectedArea.PageNumber)
            ?? remainingAreas.FirstOrDefault(area => area.Kind == SignatureAreaKind.Signature)
            ?? _selectedDocument.Areas.FirstOrDefault(area => area.Kind == SignatureAreaKind.Signature && area.PageNumber == selectedArea.PageNumber)
            ?? _selectedDocument.Areas.FirstOrDefault(area => area.Kind == SignatureAreaKind.Signature);
    }

    /// <summary>
    /// Shows the signed output. It uses a rendered page preview when the file exists and renders,
    /// and otherwise falls back to a details list with the verification result.
    /// </summary>
    private async Task ShowSignedDocumentPreviewAsync(LANBEVIADocument document)
    {
        // The document is resolved again first, so the path and the verification both refer to the
        // current signed output.
        document = await _workflow.ResolveCommittedSignedOutputAsync(document, CancellationToken.None);
        var path = document.SignedCopyPath;
        var exists = !string.IsNullOrWhiteSpace(path) && File.Exists(path);
        // Verification runs even when the file is missing, because the fallback list reports what
        // the verifier found.
        var verification = await Task.Run(() => _signedVerifier.VerifyAsync(document));
        if (exists)
        {
            try
            {
                var preview = await _previewService.CreatePreviewAsync(path!);
                // A preview with zero pages falls through to the details list, the same as a
                // render exception does.
                if (preview.Pages.Count > 0)
                {
                    await ShowRenderedSignedPreviewAsync(document, path!, preview, verification);
                    return;
                }
            }
            catch
            {
                // The verification result below gives the user an actionable fallback.
            }
        }
        var details = new List<InfoListItem>
        {
            new("Signed document", document.OriginalFileName),
            new(DepartmentWord(), DepartmentName(document.Sector)),
            new("Saved file", string.IsNullOrWhiteSpace(path) ? "No saved file path is recorded." : path),
            new("Validation", verification.Passed ? "OK - name, signature, date, and checkmarks were detected." : "Needs review - " + string.Join(" | ", verification.Items.Where(item => !item.Passed).Select(item => item.Name).Take(4))),
            new("Verification", exists ? "Open the preview now and confirm the name, signature, date, and checkmarks are visible." : "The signed file was not found at the recorded path.")
        };
        var actions = new List<InfoListAction>();
        if (exists)
        {
            actions.Add(new InfoListAction("Open signed document", async () => await Launcher.Default.OpenAsync(new OpenFileRequest(Path.GetFileName(path), new ReadOnlyFile(path!))), true));
        }
        else
        {
            // Retry pulls from the cloud, closes this modal, and then opens the preview again
            // recursively with the same document. The path is resolved again on the next call.
            actions.Add(new InfoListAction(SafeText("Retry sync", "Synchronisierung erneut versuchen", "Szinkronizálás újra"), async () =>
            {
                try
                {
                    await PullCloudDocumentsIfAvailableAsync(quiet: true, forceImport: true);
                    await Navigation.PopModalAsync();
                    await ShowSignedDocumentPreviewAsync(document);
                }
                catch (Exception ex)
                {
                    await ShowErrorAsync(ex);
                }
            }, true));
        }

        await Navigation.PushModalAsync(new InfoListPage(
            exists ? "Signed document preview" : SafeText("Signed copy unavailable", "Signierte Kopie nicht verfügbar", "Az aláírt másolat nem érhető el"),
            exists ? "Review the saved document before leaving." : SafeText("The recorded PDF is missing. Sync to retrieve it from the connected device or cloud.", "Die gespeicherte PDF fehlt. Synchronisieren, um sie vom verbundenen Gerät oder aus der Cloud abzurufen.", "A rögzített PDF hiányzik. Szinkronizáljon a csatlakoztatott eszközzel vagy a felhővel."),
            details,
            null,
            actions,
            "Close"));
    }

    /// <summary>
    /// Builds a scrollable page of preview images together with Close and Open actions.
    /// </summary>
    private async Task ShowRenderedSignedPreviewAsync(LANBEVIADocument document, string path, DocumentPreview preview, SignedDocumentVerificationResult verification)
    {
        var pages = new VerticalStackLayout { Spacing = 12 };
        // Page width follows the window minus a 70-unit margin, kept between 300 and 950. For
        // example, a 1200-wide window gives 950 and a 320-wide window gives 300.
        var pageWidth = Math.Clamp(Width - 70, 300, 950);
        foreach (var page in preview.Pages)
        {
            // The factory builds a new stream from the page bytes each time MAUI asks for one, so
            // the image can reload.
            pages.Children.Add(new Image
            {
                Source = ImageSource.FromStream(() => new MemoryStream(page.ImageBytes)),
                Aspect = Aspect.AspectFit,
                WidthRequest = pageWidth,
                HeightRequest = pageWidth * page.Height / Math.Max(1, page.Width),
                BackgroundColor = Colors.White
            });
        }

        var close = new Button { Text = SafeText("Close", "Schließen", "Bezárás"), Style = (Style)Resources["ToolbarButton"] };
        close.Clicked += async (_, _) =>
        {
            await Navigation.PopModalAsync();
            // Deletes the file on close only when it is a temporary placement preview that sits
            // directly in the cache directory. Real signed copies are never removed here.
            if (Path.GetFileName(path).StartsWith("placement-preview-", StringComparison.Ordinal) &&
                string.Equals(Path.GetDirectoryName(path), FileSystem.CacheDirectory, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(path);
            }
        };
        var open = new Button { Text = SafeText("Open file", "Datei öffnen", "Fájl megnyitása"), Style = (Style)Resources["PrimaryButton"] };
        open.Clicked += async (_, _) => await Launcher.Default.OpenAsync(new OpenFileRequest(Path.GetFileName(path), new ReadOnlyFile(path)));
        var header = new Label { Text = document.OriginalFileName + " | " + DepartmentName(document.Sector), FontSize = 16, FontAttributes = FontAttributes.Bold, TextColor = Color.FromArgb("#101828"), LineBreakMode = LineBreakMode.TailTruncation };
        var status = new Label { Text = verification.Passed ? SafeText("Output verified.", "Ausgabe geprüft.", "Kimenet ellenőrizve.") : SafeText("Check the signed output.", "Signierte Ausgabe prüfen.", "Ellenőrizze az aláírt dokumentumot."), FontSize = 13, FontAttributes = FontAttributes.Bold, TextColor = verification.Passed ? Color.FromArgb("#136F38") : Color.FromArgb("#B42318"), LineBreakMode = LineBreakMode.WordWrap };
        var frame = new Border
        {
            Padding = 8,
            BackgroundColor = Color.FromArgb("#CBD5E1"),
            Stroke = Color.FromArgb("#94A3B8"),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
            Content = new ScrollView
            {
                Orientation = Microsoft.Maui.ScrollOrientation.Both,
                Content = pages,
                VerticalScrollBarVisibility = ScrollBarVisibility.Always,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Always,
                BackgroundColor = Color.FromArgb("#CBD5E1")
            }
        };
        var actions = new Grid { ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star }, new ColumnDefinition { Width = GridLength.Star } }, ColumnSpacing = 8 };
        actions.Children.Add(close);
        actions.Children.Add(open);
        var content = new Grid { Padding = 14, RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Star }, new RowDefinition { Height = GridLength.Auto } }, RowSpacing = 10 };
        content.Children.Add(header);
        content.Children.Add(status);
        content.Children.Add(frame);
        content.Children.Add(actions);
        // The header keeps the default row 0 and the close button keeps the default column 0.
        Grid.SetRow(status, 1);
        Grid.SetRow(frame, 2);
        Grid.SetRow(actions, 3);
        Grid.SetColumn(open, 1);
        await Navigation.PushModalAsync(new ContentPage
        {
            Title = SafeText("Signed document", "Signiertes Dokument", "Aláírt dokumentum"),
            BackgroundColor = Color.FromArgb("#E8EDF4"),
            Content = content
        });
    }

    // Foreign fragment (another class's vocabulary): kept out of the build, see README.
#if FOREIGN_FRAGMENT
    /// <summary>
    /// Opens the signature pad. A non-null restoredInk resumes a saved drawing, and saveInk is
    /// called to persist ink as the user draws.
    /// </summary>
    private async Task<string?> CaptureSignatureAsync(string? restoredInk = null, Func<string, Task>? saveInk = null)
    {
        var signatureContext = _recurringSigningTask is null
            ? null
            : new RecurringSigningContext(RecurringTaskTitle(_recurringSigningTask), RecurringTaskDayLine(_recurringSigningTask));
        // The mode is "recurring" when recurring checks exist and "signature" otherwise.
        var request = new SignatureCaptureRequest(RecurringSigningChecks().Length == 0 ? "signature" : "recurring", Texts.SignatureTitle, Texts.DrawSignature, SigningStatementText(), Texts.Clear, Texts.CancelSigning, Texts.FinishSigning,
            signatureContext is null
                ? "Place the page near landscape and sign inside the border"
                : "Place the page near landscape, then sign for each task below.",
            restoredInk,
            saveInk,
            signatureContext,
            _recurringSigningTask is not null ? SelectedRecurringWorker()?.TabletSignatureOpacity ?? 0.5 : 0.5,
            _recurringSigningTask is not null || _selectedDocument is null
                ? 1
                : LANBEVIA.Core.Services.SigningStepPolicy.ConfiguredOpacity(_selectedDocument),
            LANBEVIA.Core.Services.DocumentStatementPolicy.IsWorkerResponsible(_data, _selectedDocument));
        return await PresentSignatureAsync(request);
    }

    /// <summary>
    /// Runs one full signing pass: it resolves the target area, captures ink, checks the required
    /// conditions, and saves the confirmation and output. Every path currently returns a result
    /// with false as its first value, including a successful save.
    /// </summary>
    private async Task<SigningReviewResult> ReviewConfirmationTextAsync(SignatureArea selectedArea)
    {
        // The stamp can land on a different area from the one selected. Several later branches
        // compare the two ids to tell a direct signing from a redirected one.
        var stampArea = PreferredSignatureAreaForSigning(selectedArea) ?? selectedArea;
        var statement = SigningStatementText();
        var cancelled = new SigningReviewResult(false, null, statement);
        var recurringInstanceId = _recurringOccurrenceId;
        var restoredInk = _activeSigningDraft?.State.SignatureInk;
        if (_recurringSigningTask is not null)
        {
            // A recurring task with no occurrence id, or with an unknown id, ends the pass without
            // showing a message.
            if (recurringInstanceId is null)
                return cancelled;
            var occurrence = _data.RecurringTaskOccurrences.FirstOrDefault(item => item.Id == recurringInstanceId.Value);
            if (occurrence is null)
                return cancelled;
            var recurrence = _recurringSigningTask.TargetType == RecurringTaskTargetType.Component
                ? null
                : _data.Recurrences.FirstOrDefault(item => item.Id == _recurringSigningTask.RecurrenceId && !item.IsDeleted);
            // Ensures the occurrence instance exists, then rebuilds the presentation item from the
            // normalized occurrence and recurrence. The Signing state is carried over from the
            // previous item.
            occurrence = RecurringTaskInstanceResolver.Ensure(_data.RecurringTaskOccurrences, occurrence, recurrence);
            var normalized = RecurringTaskInstanceResolver.ResolveActionTask(_data.Recurrences, _data.RecurringTaskOccurrences, occurrence);
            _recurringSigningTask = new RecurringTaskPresentationItem(normalized.Occurrence, normalized.Recurrence, _recurringSigningTask.Kind, occurrence.PeriodReference)
            {
                Signing = _recurringSigningTask.Signing
            };
            // A rejected task is blocked until its rejection note has been opened.
            if (_recurringSigningTask.Rejected)
            {
                await DisplayAlert(Texts.Cancel, SafeText("Open the rejection note before signing or printing.", "Öffnen Sie den Ablehnungsvermerk, bevor Sie unterzeichnen oder drucken.", "A visszautasítási megjegyzés megnyitása aláírás vagy nyomtatás előtt szükséges."), Texts.Ok);
                return new SigningReviewResult(false, null, statement);
            }
            recurringInstanceId = occurrence.Id;
            _recurringOccurrenceId = occurrence.Id;
            // The "Started signing" event is added to the in-memory data, which is saved and then
            // reloaded from the repository.
            _data.SigningEvents.Add(new SigningEvent
            {
                OccurrenceId = occurrence.Id,
                AreaId = stampArea.Id,
                Action = "Started signing",
                OccurredAtUtc = DateTimeOffset.UtcNow,
                DeviceId = _data.Devices.FirstOrDefault()?.Id ?? Guid.Empty
            });
            await _repository.SaveDataAsync(_data);
            _data = await _repository.LoadDataAsync();
            // The task is looked up again after the reload and can become null when no occurrence
            // matches. Later code branches on that null as if no recurring task were active.
            _recurringSigningTask = RecurringTaskPresentations(_selectedDocument is null ? _data.RecurringTaskOccurrences.Where(item => !item.IsDeleted && item.Id == recurringInstanceId.Value) : _data.RecurringTaskOccurrences.Where(item => !item.IsDeleted && item.DocumentId == _selectedDocument.Id && item.Id == recurringInstanceId.Value)).FirstOrDefault();
            RefreshMerkzetten();
        }
        // A final checklist that is still open blocks signing only when the stamp would land on
        // the selected area itself.
        if (RequiresFinalChecklistCompletion(selectedArea) && stampArea.Id == selectedArea.Id)
        {
            await DisplayAlert(Texts.Cancel, Texts.DocumentPageBlocked, Texts.Ok);
            return new SigningReviewResult(false, null, statement);
        }
        var confirmationId = Guid.NewGuid();
        var confirmationStartedUtc = DateTimeOffset.UtcNow;
        // A draft's restored ink takes precedence. Otherwise the ink is looked up under the new
        // confirmation id. That id is fresh on every call, so the lookup can only find ink saved
        // during this same call.
        var storedInk = restoredInk ?? await AppSettingsStorage.GetAsync($"confirmation-ink:{confirmationId:N}");
        var hasPersistedInk = !string.IsNullOrWhiteSpace(storedInk);
        // Called from the capture UI on each ink change. It stores the ink and, when a draft is
        // active, rebuilds the draft confirmation and checkpoints it so an interrupted signing can
        // resume.
        async Task PersistInkAsync(string encoded)
        {
            await AppSettingsStorage.SetAsync($"confirmation-ink:{confirmationId:N}", encoded);
            if (_activeSigningDraft is null)
                return;
            var signature = new SignatureArea
            {
                DepartmentId = stampArea.DepartmentId,
                PageNumber = stampArea.PageNumber,
                Kind = SignatureAreaKind.Signature,
                Role = stampArea.Role,
                X = stampArea.X,
                Y = stampArea.Y,
                Width = stampArea.Width,
                Height = stampArea.Height
            };
            var hasTargetSignature = (_selectedDocument?.Confirmations ?? [])
                .Any(capture => SignatureFieldCoverage.Covers(_selectedDocument!, capture, stampArea.Id));
            var result = LANBEVIA.Core.Services.PagePlacementRenderer.Render(encoded, LANBEVIA.Core.Services.SignatureFailsafeCatalogue.MaximumSignature.WidthPoints, LANBEVIA.Core.Services.SignatureFailsafeCatalogue.MaximumSignature.HeightPoints, _language, signature, 1, selectedArea.Id, !hasTargetSignature);
            // The draft confirmation takes the newest step timestamp as its signing time, or the
            // start of this pass when there are none.
            _activeSigningDraft.ConfirmationId = confirmationId;
            _activeSigningDraft.Confirmation = new SignatureConfirmation
            {
                Id = confirmationId,
                AreaId = stampArea.Id,
                AreaIds = selectedArea.Id == stampArea.Id ? [] : [selectedArea.Id],
                SignedAtUtc = _activeSigningDraft.TimestampsUtc.Values.DefaultIfEmpty(confirmationStartedUtc).Max(),
                IpAddress = LocalAddress(),
                SignatureSectionJson = result.Content.SignatureSectionJson,
                SignatureTextJson = result.Content.SignatureTextJson,
                AcceptedStatement = statement,
                CheckboxStatement = result.Content.StampText,
                SigningStartedUtc = confirmationStartedUtc,
                ChecklistItems = [.. _activeSigningDraft.Checks.Select(check => new SignatureChecklistItem { ItemId = check.Key, Text = check.Value.Text, Checked = check.Value.Checked, Trigger = check.Value.Trigger, ScriptSectionId = check.Value.ScriptSectionId })],
                PlacementRevision = _activeSigningDraft.SourceRevision
            };
            await _activeSigningDraft.CheckpointAsync();
        }

        // Recurring tasks use the plain signature pad. Documents use the page placement view,
        // which returns an encoded payload instead of raw ink.
        var ink = _recurringSigningTask is not null
            ? await CaptureSignatureAsync(storedInk, PersistInkAsync)
            : await PresentPagePlacementAsync(selectedArea, storedInk, statement, PersistInkAsync, hasPersistedInk);
        // Null means the user cancelled. Empty ink is a separate case and is rejected below with a
        // message.
        if (ink is null)
            return new SigningReviewResult(false, null, statement);
        // For documents, the payload must decode to a non-empty signature PNG. Raw ink text alone
        // is not enough.
        if ((_recurringSigningTask is not null && string.IsNullOrWhiteSpace(ink)) || (_recurringSigningTask is null && string.IsNullOrWhiteSpace(SignaturePayload.TryDecode(ink)?.SignaturePngBase64)))
        {
            await DisplayAlert(Texts.Cancel, _language == AppLanguage.German ? "Unterschrift wird benötigt." : _language == AppLanguage.Hungarian ? "Aláírás szükséges." : "A signature is required.", Texts.Ok);
            return new SigningReviewResult(false, null, statement);
        }
        var signatureSignedAtUtc = DateTimeOffset.UtcNow;
        // Recurring checks are recorded as checked. Document checks copy the draft state, and they
        // are null when no draft exists.
        var checklistItems = _recurringSigningTask is not null
            ? RecurringSigningChecks()
                .Select(area => new SignatureChecklistItem { ItemId = area.Id, Text = SigningCheckText(area), Checked = true })
                .ToArray()
            : _activeSigningDraft?.Checks
                .Select(check => new SignatureChecklistItem { ItemId = check.Key, Text = check.Value.Text, Checked = check.Value.Checked, Trigger = check.Value.Trigger, ScriptSectionId = check.Value.ScriptSectionId })
                .ToArray();
        var missingRecurringCheck = _recurringSigningTask is not null && checklistItems?.Any(item => !item.Checked) == true;
        // Conditions are evaluated only for documents. Default texts are used on a fresh start,
        // and the workflow step texts are used when resuming from saved ink.
        var evaluation = _recurringSigningTask is null ? _workflow.EvaluateTextConditions(restoredInk is null ? await LoadDefaultConditionTextsAsync() : await WorkflowStepPageTexts(), checklistItems ?? []) : null;
        var checklistComplete = _recurringSigningTask is null ? AreChecksComplete() : !missingRecurringCheck;
        var conditionsMet = _recurringSigningTask is null ? (evaluation?.IsMet ?? false) : checklistComplete;
        // This is always false, so incomplete recurring tasks are never let through here.
        var allowIncompleteRecurring = false;
        var conditionsMissingMessage = _recurringSigningTask is not null && checklistComplete
            ? _language == AppLanguage.German ? "Unterschrift gespeichert und Aufgabe abgeschlossen." : _language == AppLanguage.Hungarian ? "Aláírás mentve és feladat lezárva." : "Signature saved and task completed."
            : _language == AppLanguage.German ? "Unterschrift gespeichert. Pflichtangaben fehlen noch." : _language == AppLanguage.Hungarian ? "Aláírás mentve. Kötelező adatok hiányoznak." : "Signature saved. Required information is missing.";
        if (!conditionsMet)
        {
            var stepAction = _activeSigningDraft?.Components
                .FirstOrDefault(component => component.AreaId == stampArea.Id && component.ComponentType == SignatureAreaKind.Condition)
                ?.Parameters["missing_action"] ?? "";
            // The missing-field prompt runs when the condition component asks for it, or for a
            // recurring task, and only when an evaluation reports at least one missing field.
            bool missingField = (string.Equals(stepAction, "missing_field", StringComparison.OrdinalIgnoreCase) || _recurringSigningTask is not null) && evaluation is not null && evaluation.MissingFields.Count > 0;
            string? missingFieldValue = null;
            string? missingFieldLabel = null;
            string[] suggestedDocuments = [];
            if (missingField)
            {
                var documentText = await WorkflowStepPageTexts();
                // Only the first missing field is prompted in each pass.
                var missingIndex = evaluation!.MissingFields[0];
                missingFieldLabel = RequiredFieldLabel(documentText, missingIndex);
                missingFieldValue = await DisplayPromptAsync(Texts.Cancel, missingFieldLabel, Texts.Next, Texts.Cancel, initialValue: RequiredFieldValue(missingIndex), maxLength: 160);
                var normalizedValue = Texts.NormalizeMonthText(missingFieldValue, SelectedRecurringWorker()?.Category, SelectedRecurringWorker()?.EmploymentType);
                // Cancelling the prompt or entering blank text ends the pass without saving.
                if (string.IsNullOrWhiteSpace(normalizedValue))
                {
                    await DisplayAlert(Texts.Cancel, _language == AppLanguage.German ? "Der Pflichtwert wird benötigt." : _language == AppLanguage.Hungarian ? "A kötelező adat megadása szükséges." : "The required value is needed.", Texts.Ok);
                    return cancelled;
                }
                if (evaluation is null)
                    throw new InvalidOperationException("The evaluated document is missing.");
                SetRequiredFieldValue(missingIndex, normalizedValue);
                _data = await _repository.LoadDataAsync();
                // First() throws if the occurrence is gone after the reload.
                if (_recurringSigningTask is not null)
                    _recurringSigningTask = RecurringTaskPresentations(_data.RecurringTaskOccurrences.Where(item => !item.IsDeleted && item.Id == recurringInstanceId!.Value)).First();
                evaluation = _workflow.EvaluateTextConditions(documentText, checklistItems ?? []);
                conditionsMet = evaluation.IsMet;
                // Met criteria are written to the draft only when there are some, so an empty
                // evaluation never clears earlier criteria.
                if (_activeSigningDraft is not null && evaluation.MetCriteria.Count > 0)
                {
                    await _activeSigningDraft.PatchAsync(draft => draft.ConditionCriteria = evaluation.MetCriteria);
                }
                conditionsMissingMessage = conditionsMet
                    ? _language == AppLanguage.German ? "Pflichtangabe gespeichert. Standarddokumente werden aktualisiert." : _language == AppLanguage.Hungarian ? "A kötelező adat mentve. Az alapértelmezett dokumentumok frissítése folyamatban." : "Required value saved. Updating the default documents."
                    : _language == AppLanguage.German ? "Unterschrift gespeichert. Noch weitere Angaben fehlen." : _language == AppLanguage.Hungarian ? "Aláírás mentve. További adatok hiányoznak." : "Signature saved. More information is still missing.";
            }
            else
            {
                // When conditions are met, the suggested documents follow workflow step order and
                // then the order of ids within each step.
                suggestedDocuments = conditionsMet
                    ? _data.WorkflowSteps.SelectMany(step => step.DocumentIds.Select((id, index) => new { step.SequenceNumber, DocumentId = id, Index = index })).OrderBy(item => item.SequenceNumber).ThenBy(item => item.Index).Select(item => item.DocumentId).ToArray()
                    : await SuggestedOutputDocumentsAsync();
                var action = await DisplayActionSheetAsync(conditionsMet ? _language == AppLanguage.German ? $"Unterschrift gespeichert. Standarddokumente aktualisiert. Nächste: {DefaultDocumentTargetLabels(suggestedDocuments)}." : _language == AppLanguage.Hungarian ? $"Aláírás mentve. Alapértelmezett dokumentumok frissítve. Következő: {DefaultDocumentTargetLabels(suggestedDocuments)}." : $"Signature saved. Default documents updated. Next: {DefaultDocumentTargetLabels(suggestedDocuments)}." : _language == AppLanguage.German ? "Unterschrift gespeichert. Pflichtangaben fehlen noch." : _language == AppLanguage.Hungarian ? "Aláírás mentve. Kötelező adatok hiányoznak." : "Signature saved. Required information is missing.", Texts.Cancel, null, _language == AppLanguage.German ? "GEHE ZU DEN FEHLENDEN" : _language == AppLanguage.Hungarian ? "A hiányzó helyekre" : "GO TO MISSING ITEMS", _language == AppLanguage.German ? "MASSE SPEICHERN" : _language == AppLanguage.Hungarian ? "MÉRETEK MENTÉSE" : "SIZES SAVED");
                // Only the "go to missing items" choice continues to saving. Any other choice,
                // including dismissing the sheet, ends the pass.
                if (action != _language switch { AppLanguage.German => "GEHE ZU DEN FEHLENDEN", AppLanguage.Hungarian => "A hiányzó helyekre", _ => "GO TO MISSING ITEMS" })
                    return new SigningReviewResult(false, null, statement);
            }
        }
        var verb = Texts.Signed;
        if (_recurringSigningTask is null)
        {
            // The document path needs an evaluation, because the confirmation and the draft result
            // both take values from it.
            if (evaluation is null)
                throw new InvalidOperationException("The conditional step was not evaluated before saving.");
            var draft = _activeSigningDraft;
            if (draft is null)
            {
                // Without an active draft, one is created for the current worker. First() throws
                // if the current worker id matches no worker.
                draft = await SigningDraftStore.CreateAsync(_data, _selectedDocument!.Id, _data.Workers.First(worker => worker.Id == _data.User.CurrentWorkerId).Id, "tablet", LocalAddress(), restoredInk is not null, new[] { stampArea.Id });
                await draft.PatchAsync(state =>
                {
                    state.WorkflowId = _data.SigningWorkflows.FirstOrDefault(workflow => workflow.DocumentIds.Contains(_selectedDocument!.Id))?.Id;
                    state.Result = evaluation.NextAction;
                    state.SignatureInk = ink;
                    state.Language = LanguageCode(_language);
                    state.PlacementRevision = LANBEVIA.Core.Services.FieldPlacementCatalogue.PageSignatureArea;
                    state.ChecklistItemIds = checklistItems?.Select(item => item.ItemId).ToArray() ?? [];
                    state.ConditionCriteria = evaluation.MetCriteria;
                    state.FinalizationStarted = true;
                });
            }
            // The stored result is updated from the evaluation unless the draft was already parked
            // for the paper method.
            if (checklistItems is not null && !string.Equals(draft.State.ConditionsResult, "SAVED UNTIL PAPER METHOD", StringComparison.Ordinal))
            {
                await draft.PatchAsync(state => state.Result = evaluation.NextAction);
            }
            _activeSigningDraft = draft;
            try
            {
        var confirmation = await _workflow.CreateConfirmationAsync(_data, stampArea, draft.State.DocumentId, _data.Workers.First(worker => worker.Id == _data.User.CurrentWorkerId).Id, ink, checklistItems, evaluation, draft.State.RemainingPageNumbers, selectedArea.Id, draft.Confirmation);
        // The workflow stage result is attached only when the stamp went to the selected area and
        // the document belongs to a workflow.
        if (stampArea.Id == selectedArea.Id && _selectedDocument is not null && _data.SigningWorkflows.FirstOrDefault(workflow => workflow.DocumentIds.Contains(_selectedDocument.Id)) is { } workflow)
            confirmation = confirmation with { WorkflowResult = _workflow.StageEvaluation(workflow, conditionsMet, evaluation).NextAction };
                draft.ConfirmationId = confirmation.Id;
                draft.Confirmation = confirmation;
                await draft.PatchAsync(state => state.FinalizationStarted = true);
                await draft.CheckpointAsync();
                // The draft is checkpointed before the data is saved, so a failed save still
                // leaves a recoverable draft.
                await _repository.SaveDataAsync(_data);
                SigningLog.Step("step-saved", draft.State.CurrentStepInstanceId ?? draft.State.WorkflowStepId, draft.State.DocumentId, new { confirmation_id = confirmation.Id });
            }
            catch (Exception ex)
            {
                SigningLog.Failure("step-save", ex, _data, _selectedDocument?.Id, _activeSigningDraft?.State.WorkflowId, _activeSigningDraft?.State.CurrentStepInstanceId ?? _activeSigningDraft?.State.WorkflowStepId);
                await DisplayAlert(Texts.Cancel, SafeText("This step could not be saved locally. Check that the app can update its data, then try signing again before starting another step.", "Dieser Schritt konnte lokal nicht gespeichert werden. Prüfen Sie, ob die App ihre Daten aktualisieren kann, und unterzeichnen Sie dann erneut, bevor Sie einen anderen Schritt starten.", "Ez a lépés helyben nem menthető. Ellenőrizze, hogy az alkalmazás frissítheti-e adatait, majd aláírás előtt ismét próbálkozzon, mielőtt belép egy másik lépésbe."), Texts.Ok);
                // A failed local save stops the pass, so no output or sync starts from unsaved
                // state.
                return cancelled;
            }
        }

        if (_recurringSigningTask is not null)
        {
            var draft = _activeSigningDraft;
            if (draft is null)
            {
                draft = await SigningDraftStore.CreateAsync(_data, _selectedDocument?.Id ?? recurringInstanceId!.Value, _data.Workers.First(worker => worker.Id == _data.User.CurrentWorkerId).Id, "tablet", LocalAddress(), restoredInk is not null, new[] { stampArea.Id });
                await draft.PatchAsync(state =>
                {
                    state.ScriptedChecks = state.ScriptedChecks
                        .Select(item => KeyValuePair.Create(item.Key, item.Value with { Checked = true }))
                        .ToDictionary(item => item.Key, item => item.Value, StringComparer.Ordinal);
                });
            }
            _activeSigningDraft = draft;
            // The PDF source is tried in order: an existing signed file, keeping its earlier
            // stamps; a copy of the document; the worker document; the source file; and finally a
            // new PDF built from the stamp alone. The first non-empty result wins.
            byte[] pdfBytes = [];
            var pngSignature = SignaturePayload.TryDecode(ink)?.SignaturePngBase64 is { } base64 ? Convert.FromBase64String(base64) : null;
            var finalPdfPath = _selectedDocument is not null
                ? Path.Combine(FileSystem.AppDataDirectory, "signed", $"signed-{_selectedDocument.Id:N}.pdf")
                : Path.Combine(FileSystem.AppDataDirectory, "signed", $"signed-occurrence-{_recurringOccurrenceId:N}.pdf");
            if (_selectedDocument is not null)
            {
                if (File.Exists(finalPdfPath) && pngSignature is not null)
                {
                    pdfBytes = await _signatureStamping.ReadFilePreservingExistingStampsAsync(finalPdfPath, _data.User.CurrentWorkerId, _language, [stampArea], 1, stampArea.Id, [pngSignature]);
                    // pngSignature is cleared once it has been stamped, so later fallbacks never
                    // stamp it a second time.
                    pngSignature = null;
                }
                else
                {
                    var (source, cleanup, handoffKey) = await CopiedDocumentForSigningAsync(_selectedDocument.Id);
                    if (source is not null)
                        await using (cleanup is null ? null : cleanup as System.IO.Stream)
                            pdfBytes = pngSignature is not null
                                ? await _signatureStamping.StampAsync(source, _data.User.CurrentWorkerId, _language, [stampArea], 1, stampArea.Id, [pngSignature])
                                : await source.ReadAllBytesAsync();
                    // The content handoff is cleared whether or not a source was returned.
                    if (handoffKey is not null) await FileAccessService.ClearContentHandoffAsync(handoffKey);
                }
            }
            if (pdfBytes.Length == 0 && _recurringSigningTask.DocumentId.HasValue)
            {
                var workerDocumentBytes = await _workerDocumentStorage.ResolveDocumentBytesAsync(_recurringSigningTask.DocumentId.Value);
                if (workerDocumentBytes is not null)
                    pdfBytes = pngSignature is null ? workerDocumentBytes : await _signatureStamping.StampAsync(new MemoryStream(workerDocumentBytes), _data.User.CurrentWorkerId, _language, [stampArea], 1, stampArea.Id, [pngSignature]);
            }
            if (pdfBytes.Length == 0 && _recurringSigningTask.SourceFileId is { } sourceFileId)
            {
                var sourceBytes = await _workerFileStorage.ResolveFileBytesAsync(sourceFileId);
                if (sourceBytes is not null)
                    pdfBytes = pngSignature is null ? sourceBytes : await _signatureStamping.StampAsync(new MemoryStream(sourceBytes), _data.User.CurrentWorkerId, _language, [stampArea], 1, stampArea.Id, [pngSignature]);
            }
            if (pdfBytes.Length == 0 && pngSignature is not null)
                pdfBytes = _signatureStamping.CreateStampedPdf(_data.User.CurrentWorkerId, _language, [stampArea], 1, stampArea.Id, [pngSignature]);
            if (pdfBytes.Length == 0)
                throw new InvalidOperationException("The signed PDF could not be prepared.");

            var confirmation = new SignatureConfirmation
            {
                DocumentId = _selectedDocument?.Id,
                AreaId = stampArea.Id,
                SignedAtUtc = signatureSignedAtUtc,
                IpAddress = LocalAddress(),
                PdfSha256Base64 = Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(pdfBytes)),
                SignatureSectionJson = LANBEVIA.Core.Services.SignaturePayload.TryDecode(ink)?.SignaturePngBase64,
                AcceptedStatement = statement,
                CheckboxStatement = evaluation?.ApprovedText ?? statement,
                ChecklistItems = checklistItems?.ToList() ?? [],
                SigningStartedUtc = confirmationStartedUtc,
                PlacementRevision = draft.SourceRevision
            };
            // Replaces any earlier artifact for this occurrence, so each occurrence keeps only
            // one.
            _signingArtifacts = _signingArtifacts.Where(item => item.Occurrence.Id != recurringInstanceId).Append(new SignedTaskArtifact(_recurringSigningTask, pdfBytes, confirmation, verb, checklistItems?.ToArray())).ToList();
            await draft.PatchAsync(state =>
            {
                state.Confirmation = confirmation;
                state.PrintArtifactPath = finalPdfPath;
                state.FinalizationStarted = true;
                state.ScriptedChecks = state.ScriptedChecks.ToDictionary(item => item.Key, item => item.Value with { Checked = true }, StringComparer.Ordinal);
            });
            var artifactPath = finalPdfPath;
            // The draft records the artifact path before the bytes are written to that path.
            await File.WriteAllBytesAsync(artifactPath, pdfBytes);

            if (_data.Workers.First(worker => worker.Id == _data.User.CurrentWorkerId).AutomaticReceipt)
                await _mail.SendSignedDocumentCopyAsync(_data, artifactPath);
            // This branch runs only with an active recurring task, so the condition is always
            // false and the save never happens here.
            if (_recurringSigningTask is null)
                await _repository.SaveDataAsync(_data);
            await _lanSync.SyncNowAsync();
            return cancelled;
        }

        _data.SigningEvents.Add(new SigningEvent
        {
            DocumentId = _selectedDocument!.Id,
            AreaId = stampArea.Id,
            Action = _activeSigningDraft?.ConfirmationId is not null ? verb : "Step incomplete",
            OccurredAtUtc = DateTimeOffset.UtcNow,
            DeviceId = _data.Devices.First().Id,
            Language = _language,
            Role = stampArea.Role,
            SignatureInk = ink
        });

        // Signing an area undoes an earlier decline of that area.
        _declinedSigningAreaIds.Remove(stampArea.Id);
        await _repository.SaveDataAsync(_data);
        if (conditionsMet)
        {
            RefreshMerkzetten();
            var completedOutputSource = _workflow.ResolveDraftDocument(_data, _selectedDocument!);
            // Falls back to the stored document when the resolved draft has no signed copy on
            // disk.
            completedOutputSource = completedOutputSource.SignedCopyPath is not null && File.Exists(completedOutputSource.SignedCopyPath)
                ? completedOutputSource
                : _data.LANBEVIADocuments.First(document => document.Id == _selectedDocument!.Id);
            byte[]? outputBytes;
            if (completedOutputSource.SignedCopyPath is not null && File.Exists(completedOutputSource.SignedCopyPath))
            {
                var draft = _activeSigningDraft;
                var handoffKey = draft is null ? null : $"final-step:{draft.State.DraftId:N}";
                var output = handoffKey is null ? null : await FileAccessService.ReadContentHandoffAsync(handoffKey);
                // Bytes from the final-step handoff take precedence over the file on disk when
                // they are non-empty.
                outputBytes = output?.Length > 0 ? output : await File.ReadAllBytesAsync(completedOutputSource.SignedCopyPath);
            }
            else outputBytes = null;
            var doneArea = stampArea;
            if (outputBytes is not null)
            {
                var requiredDoneAreas = RequiredDoneAreasForSigning(selectedArea);
                // When checkbox areas still need a "done" stamp, the output is parked under the
                // pending key and the UI switches to the checklist flow. Output handling resumes
                // after those areas are done.
                if (requiredDoneAreas.Length > 0)
                {
                    // A document with the empty id stores the PDF inline as Base64. Any other
                    // document stores it as a file reference under its own name.
                    await _preferences.SetAsync(PendingOutputPdfStorageKey, _selectedDocument!.Id == Guid.Empty ? Convert.ToBase64String(outputBytes) : AppSettingsStorage.FileReference(Convert.ToBase64String(outputBytes), Path.Combine(FileSystem.AppDataDirectory, "documents", $"{_selectedDocument.Id:N}-final-output.pdf")));
                    _declinedSigningAreaIds.Remove(stampArea.Id);
                    _activeSigningDraft = null;
                    _selectedDocument = completedOutputSource;
                    ActivateMerkzettelModeForPostSignatureOutput();
                    declineButton.IsEnabled = true;
                    MessageLabel.Text = Texts.CheckboxStampedMessage(_selectedDocument.OriginalFileName);
                    RenderDocumentRows();
                    await UpdateGuideAsync();
                    return cancelled;
                }
                completedOutputSource = NoteSignedMerkzettelOutput(WithRequiredLetterheadHeader(completedOutputSource ?? _selectedDocument!), doneArea);
            }

            if (_activeSigningDraft is null)
                throw new InvalidOperationException("The active signing draft is missing.");
            // Starts the output transform. While it has work, a progress view is shown, and
            // IsRunning is cleared in the finally block even if the pipeline throws.
            var transform = AsyncDocumentTransform.Create(completedOutputSource, source => HandleOutputChain(source, restoredInk));
            completedOutputSource = transform.InitialSource;
            OutputTransformProgressView? transformView = null;
            if (transform.HasWork)
            {
                ActivateMerkzettelModeForPostSignatureOutput();
                transformView = MerkzettelModeHost.Content as OutputTransformProgressView;
                if (transformView is null)
                    MerkzettelModeHost.Content = transformView = new OutputTransformProgressView(OperationalTexts, () => Dispatcher.DispatchAsync(RefreshMerkzetten));
                else await Dispatcher.DispatchAsync(RefreshMerkzetten);
                transformView.Render(transform.Status);
            }
            var transformProgress = new Progress<AsyncDocumentTransformStatus>(status => transformView?.Render(status));
            byte[]? outputContentHandoff = null;
            try
            {
                completedOutputSource = await OpenPostSignaturePipelineAsync(completedOutputSource, _activeSigningDraft, restoredInk, transform.Run, transformProgress);
                outputContentHandoff = completedOutputSource.SignedCopyPath is null ? null : await FileAccessService.ReadContentHandoffAsync($"final-step:{_activeSigningDraft.State.DraftId:N}");
            }
            finally
            {
                if (transformView is not null)
                    transformView.IsRunning = false;
            }
            // Replaces the entry with the same id, or appends the document when there is no match.
            var completedOutputIndex = _data.LANBEVIADocuments.FindIndex(entry => entry.Id == completedOutputSource.Id);
            if (completedOutputIndex >= 0)
                _data.LANBEVIADocuments[completedOutputIndex] = completedOutputSource;
            else
                _data.LANBEVIADocuments.Add(completedOutputSource);
            _selectedDocument = completedOutputSource;
            var hasRemainingAreas = completedOutputSource.Areas.Any(area => !completedOutputSource.Confirmations.Any(confirmation => SignatureFieldCoverage.Covers(completedOutputSource, confirmation, area.Id)));
            await _repository.SaveDataAsync(_data);
            // The handoff bytes are preferred over reading the signed file again. The storage rule
            // is the same as for the parked output above.
            await _preferences.SetAsync(PendingOutputPdfStorageKey, _selectedDocument.Id == Guid.Empty ? Convert.ToBase64String(outputContentHandoff ?? await File.ReadAllBytesAsync(_selectedDocument.SignedCopyPath!)) : AppSettingsStorage.FileReference(Convert.ToBase64String(outputContentHandoff ?? await File.ReadAllBytesAsync(_selectedDocument.SignedCopyPath!)), Path.Combine(FileSystem.AppDataDirectory, "documents", $"{_selectedDocument.Id:N}-final-output.pdf")));
            // The draft is dropped only when no output handler still needs it.
            if (_activeSigningDraft.State.OutputHandler == LANBEVIA.Core.Services.OutputHandler.None)
                _activeSigningDraft = null;
            // While areas remain open and the transform did not fail, the output is routed to the
            // next worker and the pass ends there.
            if (hasRemainingAreas && !transform.Failed)
            {
                ActivateMerkzettelModeForPostSignatureOutput();
                var handler = (OutputHandlerProcess ?? OutputHandler.None) switch { OutputHandler.Print => "print", OutputHandler.Share => "mail", _ => null };
                var suggestedWorker = handler is null ? null : SuggestedOutputWorker(_selectedDocument, handler);
                // The user chooses the next receiver when no worker is suggested or the document
                // requires confirmation. Cancelling that choice ends the pass.
                if (handler is not null && (suggestedWorker is null || RequireOutputReceiverConfirmation(_selectedDocument)))
                {
                    if (!await ChooseNextOutputReceiverAsync(_selectedDocument, handler))
                        return cancelled;
                }
                else if (handler is not null)
                    await _workerDocumentSync.MoveToWorkerAsync(_selectedDocument.Id, suggestedWorker!.Id);
                declineButton.IsEnabled = true;
                MessageLabel.Text = Texts.CheckboxStampedMessage(_selectedDocument.OriginalFileName);
                RenderDocumentRows();
                await UpdateGuideAsync();
                return cancelled;
            }
        }

        await MarkDeviceOnlineAndSyncAsync();

        if (OutputHandlerProcess is OutputHandler.Print)
        {
            // A non-null result is a print failure message. The confirmation is shown with a
            // warning flag and the checklist mode is reopened.
            if (await PrintDocumentAsync(_selectedDocument!) is { } failure)
            {
                MessageLabel.Text = failure;
                await ShowConfirmationAsync(Texts.CheckboxStampedMessage(_selectedDocument!.OriginalFileName), true);
                ActivateMerkzettelModeForPostSignatureOutput();
            }
        }
        else if (OutputHandlerProcess is OutputHandler.Share)
        {
            await ShowConfirmationAsync(Texts.CheckboxStampedMessage(_selectedDocument!.OriginalFileName), true);
            ActivateMerkzettelModeForPostSignatureOutput();
            await CreateEmailDocumentAsync();
        }
        else
        {
            await ShowConfirmationAsync(Texts.CheckboxStampedMessage(_selectedDocument!.OriginalFileName));
        }

        RefreshMerkzetten();
        if (AutoCommitDocument(_selectedDocument!) is { } committed)
            _selectedDocument = committed;
        LoadSignedCopyReference();
        RenderDocumentRows();
        return cancelled;
    }
#endif

    private SignatureArea[] RequiredDoneAreasForSigning(SignatureArea selectedArea)
    {
        if (_recurringSigningTask is not null)
        {
            var recurringChecks = RecurringSigningChecks();
            var recurring = _selectedDocument;
            if (recurring is null || !LANBEVIA.Core.Services.SigningStepPolicy.RequiresCapability(recurring))
                return recurringChecks;
            return recurringChecks
                .Where(area => area.Role == selectedArea.Role && !recurring.Confirmations.Any(capture => SignatureFieldCoverage.Covers(recurring, capture, area.Id)))
                .ToArray();
        }
        if (_selectedDocument is null)
            return [];

        var doneAreas = _selectedDocument.Areas.Where(area => area.Kind == SignatureAreaKind.Done);
        if (LANBEVIA.Core.Services.SigningStepPolicy.RequiresCapability(_selectedDocument))
            doneAreas = doneAreas.Where(area => area.Role == selectedArea.Role && !_selectedDocument.Confirmations.Any(capture => SignatureFieldCoverage.Covers(_selectedDocument, capture, area.Id)));
        if (_selectedDocument.RecurrenceEnabled && DateOnly.TryParse(_selectedDocument.RecurrenceWorkDate, out var workDate))
        {
            var currentDayAreaIds = RecurringAreaIdsForDay(_selectedDocument, (int)workDate.DayOfWeek).ToHashSet();
            doneAreas = doneAreas.Where(area => currentDayAreaIds.Contains(area.Id));
        }
        if (selectedArea.Kind == SignatureAreaKind.Done)
            doneAreas = doneAreas.Append(selectedArea);

        return doneAreas
            .GroupBy(area => area.Id)
            .Select(group => group.First())
            .OrderBy(area => area.PageNumber)
            .ThenBy(area => area.Y)
            .ThenBy(area => area.X)
            .ToArray();
    }

    private async Task OpenSignaturePadTestAsync()
    {
        var ink = await CapturePersonalSignatureInkAsync(default!, "");
        if (string.IsNullOrWhiteSpace(ink))
        {
            MessageLabel.Text = SignaturePadTestCancelledText();
            return;
        }

        MessageLabel.Text = SignaturePadTestOkText();
        await DisplayAlert(SignaturePadTestTitleText(), SignaturePadTestOkText(), "OK");
    }

    private string SigningStatementText()
    {
        return CurrentStatementSnapshot()?.DisplayText
            ?? DocumentStatementPolicy.SigningText(_data, LanguageCode(_language));
    }

    private string CheckboxStatementText()
    {
        return CurrentStatementSnapshot()?.CheckboxStatementText
            ?? DocumentStatementPolicy.CheckboxText(_data, LanguageCode(_language));
    }

    private SignatureConfirmation? CurrentStatementSnapshot()
    {
        var draft = _activeSigningDraft;
        if (draft?.Confirmation is { HasStatementSnapshot: true }
            && (_selectedDocument?.Id == draft.DocumentId || _recurringOccurrenceId == draft.DocumentId))
            return draft.Confirmation;
        return null;
    }

    // Foreign fragment (another class's vocabulary): kept out of the build, see README.
#if FOREIGN_FRAGMENT
    /// <summary>
    /// Switching documents commits the current document and resets the step and preview state
    /// before the new document is loaded.
    /// </summary>
    private async void OnDocumentSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection events raised while the picker list is being rebuilt.
        if (_isRefreshing)
            return;

        var picker = (Picker)sender;
        var index = picker.SelectedIndex;
        // The palace entry is an action rather than a document. The picker is moved back to a real
        // entry before the palace opens, and the palace is opened without waiting for it.
        if (index == EmployeePalaceIndex)
        {
            picker.SelectedIndex = _documentPickerEntries.Count > 1
                ? 1
                : _selectedDocument is null ? 0 : _documentPickerEntries.FindIndex(entry => entry.Document?.Id == _selectedDocument.Id);
            _ = OpenEmployeePalaceAsync();
            return;
        }
        AutoCommitDocument(_selectedDocument);
        ResetActiveStepState();
        ResetPreviewState();
        if (index == NewDocumentIndex)
        {
            await BeginNewDocumentAsync();
            return;
        }
        // An entry with the empty id clears the selection.
        _selectedDocument = EntryID(index) == Guid.Empty ? null : _data.LANBEVIADocuments.FirstOrDefault(document => document.Id == EntryID(index));
        _data.User.UploadedDocumentSelected = _selectedDocument is not null;
        // Only a positive sector replaces the user's current sector.
        if (_selectedDocument?.Sector is > 0)
            _data.User.Sector = _selectedDocument.Sector;
        await _repository.SaveDataAsync(_data);
        RenderDocumentRows();
        if (_selectedDocument is not null)
        {
            var handler = (OutputHandlerProcess ?? OutputHandler.None) switch { OutputHandler.Print => "print", OutputHandler.Share => "mail", _ => null };
            if (handler is null)
                _activePipeline = null;
            else if (_data.SigningWorkflows.FirstOrDefault(workflow => workflow.DocumentIds.Contains(_selectedDocument.Id)) is { } selectedDocumentWorkflow)
            {
                // Uses the earliest step that contains the document. First() throws if the
                // workflow has no such step.
                var configuredStep = _data.WorkflowSteps.Where(step => selectedDocumentWorkflow.WorkflowStepIds.Contains(step.Id) && step.DocumentIds.Contains(_selectedDocument.Id)).OrderBy(step => step.SequenceNumber).First();
                _activePipeline = new ActiveOutputPipeline(selectedDocumentWorkflow.Id, configuredStep.Id, null, handler, _selectedDocument.SignedCopyPath, false, 0);
            }
            else _activePipeline = new ActiveOutputPipeline(null, null, null, handler, _selectedDocument.SignedCopyPath, false, 0);
        }
        // The signature reader opens automatically only for a document without a current
        // signature, and not while the printer is busy.
        if (_selectedDocument is not null && !HasCurrentDocumentSignature() && await ShouldAutoOpenSignatureReaderAsync(_selectedDocument.Id))
        {
            MessageLabel.Text = Texts.WaitingMessageFor(_selectedDocument!.OriginalFileName);
            if (!_isPrinterBusy)
                _ = OpenSignatureReaderAsync(SignatureAreaKind.Signature);
        }
    }
#endif
}
