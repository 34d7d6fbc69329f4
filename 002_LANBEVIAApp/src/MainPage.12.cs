using System.Linq;
using System.Security.Cryptography;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
#if WINDOWS
using Windows.UI;
#endif
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;

namespace LANBEVIA.App;

public partial class MainPage
{
    private async Task RefreshDocumentsAsync(string status = "")
    {
        _selectedAreaId = _selectedArea?.Id;
        _selectedSectors = await _draftService.LoadSectorsAsync();
        _documents = await _draftService.ListAsync();
        GoogleDriveReachabilityClearedDuringRefresh = !_googleDriveRealtimeReachable;
        _googleDriveRealtimeReachable = false;
        if (GoogleDriveReachabilityClearedDuringRefresh)
        {
            UpdateDocumentsButtonVisualState();
        }

        var cachedReadinessSnapshot = _documentReadinessSnapshot;
        var visibleDocuments = _documents
            .Where(document =>
                DepartmentDisplay.NamesEqual(document.Sector, _selectedSectorFilter) &&
                DocumentMatchesSearch(document, _documentSearchText));
        IEnumerable<LANBEVIADocument> queueDocuments;
        if (_documentReadinessFilterId != null)
        {
            queueDocuments = visibleDocuments.Where(document =>
                IsReadinessReady(document, cachedReadinessSnapshot));
        }
        else if (_actionNeededFilterDocumentIds != null)
        {
            queueDocuments = visibleDocuments.Where(document =>
                IsActionNeededDocument(document, cachedReadinessSnapshot));
        }
        else
        {
            var matchingDocumentIds = visibleDocuments.Select(document => document.Id).ToArray();
            if (!cachedReadinessSnapshot.IsCurrent(
                    _documents,
                    _userProfile,
                    _governance,
                    matchingDocumentIds))
            {
                cachedReadinessSnapshot = await _documentReadinessProjectionService
                    .BuildForDocumentsAsync(
                        _documents,
                        _userProfile,
                        _governance,
                        matchingDocumentIds.ToHashSet());
            }
            _documentReadinessSnapshot = cachedReadinessSnapshot;
            queueDocuments = visibleDocuments.OrderBy(document =>
                DocumentQueuePriority(document, cachedReadinessSnapshot));
        }
        _documentAssistantItems = queueDocuments
            .Select(document =>
            {
                var readiness = cachedReadinessSnapshot.Get(document);
                return new DocumentListItem(
                    document,
                    StatusLabel(document.Status),
                    SyncStatusLabel(document),
                    readiness)
                {
                    InterfaceLanguage = _language.ToString(),
                    LocalDate = _presentationLocalDate
                };
            })
            .OrderByDescending(item => item.IsSelected)
            .ToList();
        _selectedDocument = _documentAssistantItems
            .FirstOrDefault(item => item.Document.Id == _selectedDocument?.Id)?.Document;
        var selectedDocumentId = _selectedDocument?.Id;
        EnsureSelectedRecurringPage();
        _documentAssistantItems = _documentAssistantItems
            .Select(item => item with
            {
                IsSelected = item.Document.Id == selectedDocumentId,
                IsWaitingForMe = item.Document.Id == selectedDocumentId && IsWaitingForMe()
            })
            .ToList();
        if (_selectedArea == null ||
            _selectedDocument == null ||
            _selectedArea.DocumentId != _selectedDocument.Id)
        {
            _selectedArea = _selectedDocument?.Areas
                .FirstOrDefault(area => area.Id == _selectedAreaId) ??
                _selectedDocument?.Areas.FirstOrDefault();
        }
        if (_selectedArea != null &&
            (_selectedDocument?.Areas.Any(area => area.Id == _selectedArea.Id) != true))
        {
            _selectedArea = _selectedDocument.Areas.FirstOrDefault();
        }
        _previewNavigationDocumentId = _selectedDocument?.Id;
        UpdateDocumentNavigationVisibility();
        UpdateSignerInterface();
        if (!string.IsNullOrWhiteSpace(status))
        {
            ShowToast(status);
        }

        UpdateButtonsFromCache();
        ScheduleSelectedPreviewWarmup();
        _ = NotifyWhatsAppCompletionReadyAsync();
    }

    private async Task NotifyWhatsAppCompletionReadyAsync()
    {
        var document = _selectedDocument;
        if (document == null)
        {
            return;
        }

        try
        {
            var ready = await _whatsAppCompletionService.TryNotifyCompleteAsync(
                document,
                _userProfile,
                _authSession);
            if (ready &&
                ReferenceEquals(_selectedDocument, document) &&
                !IsCaptureScreenOpen &&
                !IsConfirmationScreenOpen &&
                Math.Abs(InstallationElapsed.TotalMilliseconds) < 1)
            {
                HideSigningScreens();
                if (_previewBeforeSigningDocumentId == document.Id)
                {
                    _previewBeforeSigningDocumentId = null;
                }

                ShowToast(T("El documento está listo para descargar o compartir."));
            }
        }
        catch (Exception ex)
        {
            Diagnostics.Log(nameof(NotifyWhatsAppCompletionReadyAsync), ex);
        }
    }

    private static string DepartmentCardName(string sector, UnitIcon icon)
    {
        return icon switch
        {
            UnitIcon.Administration => DepartmentDisplay.Normalize(DepartmentCatalog.Administration),
            UnitIcon.Accounting => DepartmentDisplay.Normalize(DepartmentCatalog.Accounting),
            UnitIcon.Human => DepartmentDisplay.Normalize(DepartmentCatalog.Human),
            UnitIcon.Technology => DepartmentDisplay.Normalize(DepartmentCatalog.Technology),
            UnitIcon.Exploitation => DepartmentDisplay.Normalize(DepartmentCatalog.Exploitation),
            UnitIcon.Contracting => DepartmentDisplay.Normalize(DepartmentCatalog.Contracting),
            UnitIcon.Legal => DepartmentDisplay.Normalize(DepartmentCatalog.Legal),
            UnitIcon.Other => DepartmentDisplay.Normalize(DepartmentCatalog.Other),
            _ => DepartmentDisplay.Normalize(sector)
        };
    }

    private static bool ExplicitConfirmationHandoff(SignatureConfirmation? confirmation)
    {
        if (confirmation == null)
        {
            return false;
        }

        var signatureMethod = confirmation.SignatureMethod.Trim();
        return confirmation.ProvidedBy == SignatureProvider.Disconnected ||
            string.Equals(signatureMethod, "wrong_visible_signer", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(signatureMethod, "cargar_mi_firma", StringComparison.OrdinalIgnoreCase);
    }

    private async Task ShowValidationHistoryAsync()
    {
        var document = _selectedDocument;
        if (document == null)
        {
            return;
        }

        try
        {
            await AccessControl.RequireAsync(Permission.AdminOperations);
        }
        catch (AccessDeniedException ex)
        {
            ShowToast(ex.Message);
            return;
        }

        try
        {
            EventRecord? issuance = String.IsNullOrWhiteSpace(document.CertificateId)
                ? null
                : await _eventLog.ReadForDocumentAsync(document.Id, EventLogAccessPurpose.InternalRecord);
            var blocks = new List<DocumentContentBlock>();
            void AddSection(string title, params string[] lines)
            {
                var visible = lines.Where(line => !String.IsNullOrWhiteSpace(line)).ToArray();
                if (visible.Length == 0)
                {
                    return;
                }

                blocks.Add(new DocumentContentBlock(title));
                blocks.AddRange(visible.Select(line => new DocumentContentBlock(line)));
            }

            AddSection(
                T("Identificación"),
                $"{T("ID")}: {document.Id:D}",
                $"{T("Documento interno")}: {document.CompatibilityFingerprint}",
                !String.IsNullOrWhiteSpace(document.CertificateId)
                    ? $"{T("ID del certificado de firma")}: {document.CertificateId}"
                    : String.Empty,
                !String.IsNullOrWhiteSpace(document.CertificateHash)
                    ? $"{T("Certificado verificado")}: {document.CertificateHash.Substring(0,12)}"
                    : String.Empty);
            AddSection(
                T("Emisión del documento"),
                $"{T("Emitido por")}: {document.OriginatorName}",
                $"{T("Teléfono del creador")}: {(issuance is { EffectiveKind: DocumentEventKind.DocumentCreated }
                    ? issuance.EffectiveClientPhoneNumber
                    : String.Empty)}",
                issuance?.EffectiveOccurredAtUtc is { } createdAtUtc
                    ? $"{T("Fecha de emisión")}: {FormatAudit(createdAtUtc)}"
                    : String.Empty,
                issuance?.EffectiveClientIpAddress is { Length: > 0 } issuanceIp
                    ? $"IP: {issuanceIp}"
                    : String.Empty);
            AddSection(
                T("Estado y envíos"),
                $"{T("Estado")}: {StatusLabel(document.Status)}",
                $"{T("Creado")}: {FormatAudit(document.CreatedAt)}",
                $"{T("Actualizado")}: {FormatAudit(document.UpdatedAt)}",
                $"{T("Última revisión")}: {FormatAudit(document.LastReviewedAt)}",
                $"{T("Última firma")}: {FormatAudit(document.LastSignedAt)}",
                $"{T("Envío inicial")}: {FormatAudit(document.InitialSendTimestampUtc)}",
                $"{T("Última devolución")}: {FormatAudit(document.LastReturnedAt)}",
                $"{T("Última reanudación")}: {FormatAudit(document.LastResumedAt)}",
                $"{T("Firma finalizada")}: {FormatAudit(document.SignedAt)}",
                $"{T("Quién lo recibió")}: {document.LastReceivedByName}",
                $"{T("Teléfono receptor")}: {document.LastReceivedPhoneNumber}",
                $"IP: {document.LastReceivedClientIpAddress}");
            foreach (var interaction in document.ElvoviaLocalInteractions)
            {
                AddSection(
                    T("Actividad local"),
                    $"{FormatAudit(interaction.InteractionAtUtc)}  {interaction.Title}",
                    interaction.Description);
            }

            if (blocks.Count == 0)
            {
                blocks.Add(new DocumentContentBlock(
                    T("Todavía no hay datos de validación para mostrar.")));
            }

            await Navigation.PushModalAsync(
                new DocumentExportPreviewPage(
                    T("Datos de validación"),
                    blocks,
                    _authSession,
                    _cloudExportService,
                    _layoutLocationCacheService,
                    _layoutLocationService,
                    _sharedRealtimeDatabaseService,
                    _userProfile,
                    _governance,
                    groupId: document.GroupId) { Language = _language });
        }
        catch (Exception ex)
        {
            Diagnostics.Log(nameof(ShowValidationHistoryAsync), ex);
            ShowToast(T("No se pudieron leer los datos de validación."));
        }
    }

    private async Task RepairLocalSignatureRequestAsync()
    {
        var document = _selectedDocument;
        if (document == null)
        {
            ShowToast(T("Seleccioná un documento."));
            return;
        }

        var credentials = await TryGetManagerApprovalCredentialsAsync(T("Completar el envío inicial de firmas"));
        if (credentials == null)
        {
            return;
        }

        try
        {
            var authorizationLevel = await ResolveAuthorizationLevelAsync();
            var recovered = await _documentRecoveryService.RepairMissingLocalSignatureRequestAsync(
                document.Id,
                credentials.Value.Phone,
                credentials.Value.Name,
                authorizationLevel);
            IncrementSectorDocumentChange(recovered.Sector);
            _selectedDocument = recovered;
            _selectedArea = recovered.Areas.FirstOrDefault();
            _selectedAreaId = _selectedArea?.Id;
            InvalidateSigningDraftPreview();
            InvalidatePreview();
            ShowToast(T("Envío inicial restablecido y cola de sincronización actualizada."));
            MarkWorkspacePresentationDirty();
            await RefreshDocumentsAsync();
        }
        catch (Exception ex)
        {
            var technicalDiagnostics = SynchronizationDiagnostics.CaptureForSynchronousRecovery();
            Diagnostics.Log(nameof(RepairLocalSignatureRequestAsync), ex);
            TechnicalDiagnosticReportService.TryCreateAndPresent(
                this,
                T("Reparación del envío inicial"),
                ex.Message,
                ex,
                reportService: _technicalDiagnosticReportService,
                document: document,
                diagnostics: technicalDiagnostics);
            ShowToast(T("No se pudo restablecer el envío inicial."));
        }
    }

    private async Task RepairLocalDocumentAsync()
    {
        var document = _selectedDocument;
        if (document == null)
        {
            ShowToast(T("Seleccioná un documento."));
            return;
        }

        try
        {
            await AccessControl.RequireAsync(Permission.SystemResilience);
        }
        catch (AccessDeniedException ex)
        {
            ShowToast(ex.Message);
            return;
        }

        var authorizedByPassword = await TrySilentSupportAuthorizationAsync();
        var credentials = (TabletAdministratorName: string.Empty, TabletAdministratorPhoneNumber: string.Empty);
        if (!authorizedByPassword)
        {
            if (IsTabletSigningHeld)
            {
                ShowToast(T("No se pudo confirmar la autorización automática."));
                return;
            }

            var resolvedCredentials = await TryGetManagerApprovalCredentialsAsync(
                T("Reparar el documento local"),
                PendingTabletAdministratorName());
            if (resolvedCredentials == null)
            {
                return;
            }

            credentials = resolvedCredentials.Value;
        }

        try
        {
            var result = await _documentRecoveryService.RepairAsync(
                document.Id,
                credentials.TabletAdministratorPhoneNumber,
                credentials.TabletAdministratorName);
            IncrementSectorDocumentChange(result.Document.Sector);
            _selectedDocument = result.Document;
            _selectedArea = result.Document.Areas.FirstOrDefault();
            _selectedAreaId = _selectedArea?.Id;
            InvalidateSigningDraftPreview();
            InvalidatePreview();
            MarkWorkspacePresentationDirty();
            await RefreshDocumentsAsync();
            await RefreshLanServerStatusAsync();
            ShowToast(T("Documento restaurado y cola de sincronización actualizada."));
        }
        catch (Exception ex)
        {
            var technicalDiagnostics = SynchronizationDiagnostics.CaptureForSynchronousRecovery();
            Diagnostics.Log(nameof(RepairLocalDocumentAsync), ex);
            TechnicalDiagnosticReportService.TryCreateAndPresent(this, T("Reparación local"), ex.Message, ex, reportService: _technicalDiagnosticReportService, document: document, diagnostics: technicalDiagnostics);
            ShowToast(T("No se pudo accionar la reparación."));
        }
    }
}
