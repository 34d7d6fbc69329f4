/*
 * Handles incoming shared-realtime requests to edit an original document and answers each one with
 * a response payload derived from the request. A request is rejected when live operation is off,
 * when it carries no edit requests, or when the document cannot be found. When the payload reports
 * success and a matching request exists, the page takes a document claim and sends the approval,
 * then under the write gate it repairs, annotates and saves the document. Otherwise a matching
 * active claim is released through an evidence callback that sanitizes the release artifact,
 * dispatches the response and records retention state at each stage. Where an acceptance record is
 * supplied, several replies first record or verify a dispatching retention stage, and a failure
 * there throws a retryable dispatch exception. A separate helper releases a claim while appending
 * a retained event frame, and once that append completes it records receipt protection or checks
 * that no writer is open.
 */
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using LANBEVIA.Core.Models;
using EventLogService = LANBEVIA.Core.Services.EventLogService;
using DocumentPreviewSurface = LANBEVIA.App.Services.DocumentPreviewSurface;

namespace LANBEVIA.App;

public partial class MainPage
{
    /// <summary>
    /// Returns true for payloads of another operation, and after the approval path or the
    /// non-approved-request path finishes. The early exits for disabled live mode, empty requests,
    /// a missing document, a claim conflict, a repair failure or a missing request return false.
    /// </summary>
    private async Task<bool> HandleOriginalEditApprovalRequestAsync(
        SharedRealtimeDatabasePayload payload,
        SharedRealtimePayloadAcceptance? acceptance = null)
    {
        if (!payload.Operation.Equals(
                SharedRealtimeDatabaseService.OriginalEditRequestState,
                StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // When an acceptance record is present, the empty-request, missing-document and
        // claim-conflict branches send a reply. Without it, those branches return false silently.
        var waitForAcceptedBaseline = acceptance != null;
        // With live operation off, a payload without acceptance is dropped. With acceptance, the
        // dispatching retention stage is appended first and a rejection is sent carrying the
        // baseline revision, or an empty string when there is no baseline.
        if (!OperatingMode.IsLiveOperationEnabled(InterfaceMode.SecretariaExpediente))
        {
            if (acceptance == null)
            {
                return false;
            }

            var retentionStarted = await _sharedRealtimeDatabaseService
                .AppendIncomingRetentionStageAsync(
                    acceptance.AcceptedPayload,
                    SharedRealtimePayloadAcceptance.RetentionStageDispatching)
                .ConfigureAwait(false);
            // If the retention stage could not be appended, a retryable dispatch exception is
            // thrown before replying, so no rejection goes out without its retention record.
            if (!retentionStarted)
            {
                throw SharedRealtimePayloadRetentionException.CreateRetryableDispatch(
                    new InvalidOperationException(
                        "El modo de operación dejó de estar activo antes de enviar la solicitud de edición de fábrica."));
            }

            await SendOriginalEditResponseAsync(
                payload,
                false,
                payload.DocumentId,
                T("No hay operación en directo activa."),
                _originalEditRequestBaseline?.LocalMutationRevision ?? String.Empty);
            return false;
        }

        // A blank SigningStateJson yields an empty list without calling the deserializer.
        var requests = string.IsNullOrWhiteSpace(payload.SigningStateJson)
            ? new List<OriginalEditRequest>()
            : SharedRealtimeDatabaseService
                .DeserializeOriginalEditRequests(payload.SigningStateJson)
                .ToList();
        if (requests.Count == 0)
        {
            if (waitForAcceptedBaseline)
            {
                var retentionStarted = await _sharedRealtimeDatabaseService
                    .AppendIncomingRetentionStageAsync(
                        acceptance!.AcceptedPayload,
                        SharedRealtimePayloadAcceptance.RetentionStageDispatching)
                    .ConfigureAwait(false);
                if (!retentionStarted)
                {
                    throw SharedRealtimePayloadRetentionException.CreateRetryableDispatch(
                        new InvalidOperationException(
                            "El modo de operación dejó de estar activo antes de enviar la respuesta vacía de edición de fábrica."));
                }

                await SendOriginalEditResponseAsync(
                    payload,
                    false,
                    payload.DocumentId,
                    T("La solicitud no incluyó información de aprobación."),
                    _originalEditRequestBaseline?.LocalMutationRevision ?? String.Empty);
            }

            return false;
        }

        // The cached current document is reused when its id matches. Otherwise the draft is
        // loaded, and a null result is handled below.
        var document = _cache.Current?.Id == payload.DocumentId
            ? _cache.Current
            : await _draftService.LoadAsync(payload.DocumentId);
        // Picks the newest request for this document by RequestedAt. Requests for other documents
        // are ignored, and no match gives null.
        var relayedRequest = requests
            .Where(request => request.DocumentId == payload.DocumentId)
            .OrderByDescending(request => request.RequestedAt)
            .FirstOrDefault();
        if (document == null)
        {
            // A missing document is answered only when acceptance is present and a baseline
            // request can be built from the relayed request. The reply carries just that baseline
            // request in place of the original list; every other case returns false with no reply.
            if (waitForAcceptedBaseline &&
                relayedRequest != null &&
                DocumentRelayProtocol.TryCreateBaselineRequest(
                    relayedRequest,
                    out var missingDocumentRequest))
            {
                var safeResponsePayload = payload with
                {
                    SigningStateJson = SharedRealtimeDatabaseService.SerializeOriginalEditRequests(
                        new[] { missingDocumentRequest })
                };
                var retentionStarted = await _sharedRealtimeDatabaseService
                    .AppendIncomingRetentionStageAsync(
                        acceptance!.AcceptedPayload,
                        SharedRealtimePayloadAcceptance.RetentionStageDispatching)
                    .ConfigureAwait(false);
                if (!retentionStarted)
                {
                    throw SharedRealtimePayloadRetentionException.CreateRetryableDispatch(
                        new InvalidOperationException(
                            "La solicitud de relevo devolvió un evento inseguro antes de lograr una entrega al menos una vez."));
                }

                await SendOriginalEditResponseAsync(
                    safeResponsePayload,
                    false,
                    payload.DocumentId,
                    T("No se pudo confirmar una reconstrucción local completa e íntegra del documento. La solicitud se mantiene pendiente hasta la recuperación automática."),
                    _originalEditRequestBaseline?.LocalMutationRevision ?? String.Empty);
            }

            return false;
        }

        // On a tablet, the pending tablet administrator's name and phone sign the approval;
        // elsewhere the signed-in user profile does.
        var useTabletProfile = DeviceInfo.Idiom == DeviceIdiom.Tablet;
        var request = requests
            .Where(candidate => candidate.DocumentId == document.Id)
            .OrderByDescending(candidate => candidate.RequestedAt)
            .FirstOrDefault();
        var automatedRelayReason = new[]
        {
                request?.Reason,
                payload.ErrorMessage
            }
            .FirstOrDefault(value => false);
        // Approval needs both the payload's Success flag and a matching request. A successful
        // payload with no request for this document goes to the non-approved branch.
        var approved = payload.Success && request != null;
        var approvalName = useTabletProfile
            ? PendingTabletAdministratorName()
            : _userProfile.FullName;
        var approvalPhone = useTabletProfile
            ? PendingTabletAdministratorPhoneNumber()
            : _userProfile.PhoneNumber;

        // Built with a with-expression, so fields not listed, such as DocumentId and TimestampUtc,
        // are copied from the incoming payload. The request list is reserialized to hold only the
        // chosen request.
        var response = payload with
        {
            Success = approved,
            DeviceName = approvalName,
            PhoneNumber = approvalPhone,
            ErrorMessage = approved
                ? $"Aprobado por {approvalName}"
                : automatedRelayReason ?? T("La solicitud automatizada de relevo no fue aprobada."),
            SigningStateJson = request == null
                ? String.Empty
                : SharedRealtimeDatabaseService.SerializeOriginalEditRequests(new[]
                {
                    request with
                    {
                        RequestingDeviceName = request.RequestingDeviceName,
                        Reason = request.Reason
                    }
                })
        };
        DocumentClaim? claim = null;
        var writeLockHeld = false;
        if (approved)
        {
            try
            {
                // A null claim means another holder is active. The reply names that device, or a
                // translated fallback, and adds a retry hint.
                claim = await _documentClaimService.TryAcquireAsync(
                    document,
                    approvalPhone,
                    approvalName);
                if (claim == null)
                {
                    var activeClaim = await _documentClaimService.GetActiveClaimAsync(document);
                    var deviceName = activeClaim?.DeviceName;
                    if (string.IsNullOrWhiteSpace(deviceName))
                    {
                        deviceName = T("otro dispositivo");
                    }
                    // Remaining minutes are the claim expiration minus the claim's age, rounded up
                    // with a floor of 1. For example, a 10-minute window and a claim 7.5 minutes
                    // old gives 3, and an already expired claim still gives 1. With no active
                    // claim the value is 0 and no suffix is added.
                    var minutes = activeClaim == null
                        ? 0
                        : Math.Max(1, (int)Math.Ceiling((DocumentClaimService.ClaimExpiration - (DateTimeOffset.UtcNow - activeClaim.ClaimedAt)).TotalMinutes));
                    // Without acceptance, the conflict is dropped silently and the text computed
                    // above is unused.
                    if (!waitForAcceptedBaseline)
                    {
                        return false;
                    }

                    await SendOriginalEditResponseAsync(
                        response with
                        {
                            Success = false,
                            ErrorMessage = deviceName + (minutes <= 0
                                ? String.Empty
                                : " · " + T("reintento en {0} min", minutes)),
                            SigningStateJson = String.Empty
                        },
                        false,
                        payload.DocumentId,
                        _originalEditRequestBaseline?.LocalMutationRevision ?? String.Empty);
                    return false;
                }
                // Before the approval is sent, the accepted payload must be confirmed identical in
                // retention. Any result other than true throws, and the catch below turns that
                // into a failure reply.
                if (acceptance != null)
                {
                    if (await _sharedRealtimeDatabaseService
                            .AppendIncomingRetainedIfIdenticalAsync(
                                acceptance.AcceptedPayload,
                                SharedRealtimePayloadAcceptance.RetentionStageDispatching)
                            .ConfigureAwait(false) != true)
                    {
                        throw SharedRealtimePayloadRetentionException.CreateRetryableDispatch(
                            new InvalidOperationException(
                                "No se pudo verificar idénticamente la identidad del evento antes de enviar la aprobación."));
                    }
                }

                // The approval is sent before the write gate is taken and the repair runs. A later
                // failure in this block therefore produces a second, failing reply from the catch.
                await SendOriginalEditResponseAsync(
                    response,
                    false,
                    payload.DocumentId,
                    _originalEditRequestBaseline?.LocalMutationRevision ?? String.Empty);
                // writeLockHeld is set only after WaitAsync returns, so the finally releases the
                // gate only if it was acquired.
                await _writeGate.WaitAsync();
                writeLockHeld = true;
                // If the original is open for another device's edit at this point, the throw is
                // caught below and answered with a failure reply.
                if (await IsDocumentCurrentlyOpenForOtherDeviceEditAsync(document))
                {
                    throw new InvalidOperationException(
                        "El original se abrió localmente antes de aplicar el cambio.");
                }
                // The repaired document is annotated with the handoff change and given the
                // requester's resource manifest and the claim, then saved. Commit artifacts are
                // handled and the response is marked applied only after the save.
                var recovered = await _documentRecoveryService.RepairAsync(document.Id);
                var repaired = recovered.Document;
                repaired = AddOriginalEditHandoffChange(
                    repaired,
                    request,
                    approvalName,
                    automatedRelayReason,
                    payload.OriginalEditHandoffDetail,
                    recovered.ResolvedCenterId);
                // request is non-null here because approved required it.
                AcceptProtocolResourceManifest(repaired, request.RequestingDeviceId);
                ProtocolResourceManifestBuilder.ApplyClaim(repaired, claim);
                await _draftService.SaveAsync(repaired);
                HandleRecoveryAggregateCommitArtifact(document.Id, false);
                _ = ReleasePersistedApiCommitProofsAsync(repaired);
                TryMarkOriginalEditResponseApplied(payload);
                // The selection switches to the repaired instance only when this document is the
                // one selected.
                if (_selectedDocument?.Id == document.Id)
                {
                    _selectedDocument = repaired;
                }

                IncrementSectorDocumentChange(repaired.Sector);
                // Like the proof release above, the sync kick is not awaited, so its failures
                // never reach this catch.
                _ = _cloudSync.KickAsync();
                MarkWorkspacePresentationDirty();
            }
            catch (Exception ex)
            {
                // Any failure in the approval block, including the retention exception thrown
                // above, is logged and answered with a failure reply for this document.
                Diagnostics.Log(nameof(HandleOriginalEditApprovalRequestAsync), ex);
                await SendOriginalEditResponseAsync(
                    response with { Success = false, ErrorMessage = T("No se pudo restaurar el original para edición.") },
                    false,
                    document.Id,
                    _originalEditRequestBaseline?.LocalMutationRevision ?? String.Empty);
                return false;
            }
            finally
            {
                if (writeLockHeld)
                {
                    _writeGate.Release();
                }
            }
        }
        else
        {
            // A non-approved payload with no matching request gets no reply.
            if (request == null)
            {
                return false;
            }

            var activeClaim = await _documentClaimService.GetActiveClaimAsync(document);
            // The claim is released only when the active claim's client claim id and device id
            // both match the request. Otherwise the plain rejection below is sent.
            if (activeClaim?.ClientClaimId == request.ClientClaimId &&
                activeClaim.DeviceId == request.RequestingDeviceId)
            {
                // The evidence callback runs once per retention stage and returns a sanitized
                // clone of the prepared artifact. The release change is looked up in the document
                // by id, falling back to the artifact's own change.
                await _documentClaimService.ReleaseAsync(document, evidenceProvider: async (preparedArtifact, stage) =>
                {
                    var sanitizedArtifact = DocumentProtocolCloner.Clone(preparedArtifact);
                    var sanitizedReleaseChange = document.Changes.FirstOrDefault(change =>
                    {
                        return change.Type == DocumentChangeType.ClaimReleased &&
                            change.Id == preparedArtifact.ReleaseChangeId;
                    }) ?? preparedArtifact.Change;
                    StripDisallowedRetainedEventPayloads(sanitizedArtifact);
                    StripDisallowedRetainedChangePayloads(sanitizedReleaseChange);
                    // Only at the dispatching stage is the request list rewritten with the release
                    // change's device name and reason. Other stages reuse the response's request
                    // list.
                    var stagedResponse = response with
                    {
                        SigningStateJson = stage == SharedRealtimePayloadAcceptance.RetentionStageDispatching
                            ? SharedRealtimeDatabaseService.SerializeOriginalEditRequests(new[]
                            {
                                request with
                                {
                                    RequestingDeviceName = sanitizedReleaseChange.DeviceName,
                                    Reason = sanitizedReleaseChange.Reason
                                }
                            })
                            : response.SigningStateJson
                    };
                    // At dispatching, the acceptance state is set before sending:
                    // transactional-retained when acceptance was supplied, accepted-next-only
                    // otherwise. Only the first case passes the baseline revision; the second
                    // passes null.
                    if (stage == SharedRealtimePayloadAcceptance.RetentionStageDispatching)
                    {
                        var acceptanceStarted = await _sharedRealtimeDatabaseService
                            .SetIncomingDispatchAcceptanceStateAsync(
                                document.Id,
                                payload.TimestampUtc,
                                waitForAcceptedBaseline
                                    ? TransactionalRetainedDispatchAcceptance
                                    : AcceptedNextOnlyDispatchAcceptance)
                            .ConfigureAwait(false);
                        if (!acceptanceStarted)
                        {
                            throw SharedRealtimePayloadRetentionException.CreateRetryableDispatch(
                                new InvalidOperationException(
                                    "No se pudo fijar explícitamente la protección Next antes de liberar el documento."));
                        }

                        try
                        {
                            await SendOriginalEditResponseAsync(
                                stagedResponse,
                                false,
                                payload.DocumentId,
                                waitForAcceptedBaseline
                                    ? _originalEditRequestBaseline?.LocalMutationRevision ?? String.Empty
                                    : null);
                        }
                        catch (Exception nextDispatchException)
                        {
                            // A failed send resets the acceptance state to the removable-retry
                            // value before rethrowing as a retryable dispatch exception.
                            await _sharedRealtimeDatabaseService
                                .SetIncomingDispatchAcceptanceStateAsync(
                                    document.Id,
                                    payload.TimestampUtc,
                                    RemovableDispatchRetry)
                                .ConfigureAwait(false);
                            throw SharedRealtimePayloadRetentionException.CreateRetryableDispatch(
                                nextDispatchException);
                        }
                    }

                    if (stage == SharedRealtimePayloadAcceptance.RetentionStageDispatching)
                    {
                        // After a successful send, the receipt acceptance state moves to the
                        // transactional baseline or next-only value, again chosen by whether
                        // acceptance was supplied.
                        await SetIncomingDispatchAcceptanceStateForReceiptAsync(
                            payload.TimestampUtc,
                            waitForAcceptedBaseline
                                ? TransactionalRetainedBaselineDispatchAcceptance
                                : TransactionalNextOnlyDispatchAcceptance);
                    }

                    // Every stage, dispatching or not, appends the staged response as retained
                    // incoming state.
                    await _sharedRealtimeDatabaseService.AppendRetainedIncomingStateAsync(
                        stagedResponse,
                        stage);
                    return sanitizedArtifact;
                });
            }
            else
            {
                // This reply is sent without any retention staging, and the method then returns
                // true.
                await SendOriginalEditResponseAsync(
                    response,
                    false,
                    payload.DocumentId,
                    _originalEditRequestBaseline?.LocalMutationRevision ?? String.Empty);
            }
        }
        return true;
    }

    /// <summary>
    /// Releases the claim while appending the release event as a retained frame. Once that append
    /// has completed, it either protects the receipt with evidence from the provider or checks that
    /// no retained writer is open.
    /// </summary>
    private async Task ReleaseDocumentClaimWithRetainedEventFrameAsync(
        DocumentClaimService documentClaimService,
        LANBEVIADocument document,
        Func<DocumentClaimReleaseArtifact, LANBEVIADocument> evidenceProvider)
    {
        // The null check runs before the generation reservation, so a null provider reserves
        // nothing.
        if (evidenceProvider == null)
        {
            throw new ArgumentNullException(nameof(evidenceProvider));
        }

        // Reserves generation 0 at the adjusted clock time before any release work starts. The
        // reservation requires an event within the generation and an aggregate commit identity.
        _sharedRealtimeDatabaseService.ReserveReplicatedProtocolGeneration(
            document.Id,
            0,
            INearbyClockService.Default.AdjustedNow,
            eventRequiredWithinGeneration: true,
            aggregateCommitIdentityRequired: true);
        var localCommitStarted = false;
        DocumentClaimReleaseArtifact? preparedArtifact = null;
        Task<bool>? retainedEventTask = null;
        var retainedEventStarted = false;
        var releaseCancelled = false;
        try
        {
            // The first callback runs when the local commit starts: it clones and strips the
            // artifact, starts the retained-frame append and returns that task. The second
            // callback returns the same task, or a completed false task if the first never ran.
            await documentClaimService.ReleaseAsync(
                document,
                change =>
                {
                    localCommitStarted = true;
                    preparedArtifact = DocumentProtocolCloner.Clone(change);
                    StripDisallowedRetainedEventPayloads(preparedArtifact);
                    StripDisallowedRetainedChangePayloads(preparedArtifact.Change);
                    retainedEventStarted = true;
                    retainedEventTask = _sharedRealtimeDatabaseService
                        .AppendRetainedEventFrameIfIdenticalAsync(preparedArtifact.Event);
                    return retainedEventTask;
                },
                _ => retainedEventTask
                    ?? Task.FromResult(false));
        }
        catch (OperationCanceledException)
        {
            // Cancellation is flagged so the finally skips the protection step, then it is
            // rethrown.
            releaseCancelled = true;
            throw;
        }
        finally
        {
            // The follow-up runs only when nothing was cancelled, the commit callback ran and the
            // append task has completed; an unfinished task is left alone. Exceptions from the
            // release other than cancellation still reach this step.
            if (!releaseCancelled &&
                localCommitStarted &&
                preparedArtifact != null &&
                retainedEventStarted &&
                retainedEventTask?.IsCompleted == true)
            {
                try
                {
                    // Result is read only on a completed task. If that task faulted, reading it
                    // throws, and that exception is logged and not rethrown, like any from the
                    // provider or the writer check.
                    if (retainedEventTask.Result)
                    {
                        AppendRetainedReceiptDispatchProtection(
                            preparedArtifact.Event.ReceiptId,
                            evidence: evidenceProvider(preparedArtifact));
                    }
                    else
                    {
                        AssertNoRetainedDocumentWriterOpen();
                    }
                }
                catch (Exception activeWriterException)
                {
                    Diagnostics.Log(
                        nameof(ReleaseDocumentClaimWithRetainedEventFrameAsync),
                        activeWriterException);
                }
            }
        }
    }
}
