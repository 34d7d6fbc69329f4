namespace LANBEVIA.Core.Models;

/// <summary>
/// One captured signature or check-off on a document (LANBEVIADocument.Confirmations). Changes
/// are made with "with" expressions; every property starts from a usable default.
/// </summary>
public sealed record SignatureConfirmation
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid AreaId { get; init; }
    public string SignerName { get; init; } = string.Empty;
    /// <summary>
    /// PNG ink as base64; empty when the capture carries no ink (for example a plain check-off).
    /// </summary>
    public string SignatureImageBase64 { get; init; } = string.Empty;
    public string DateText { get; init; } = string.Empty;
    public string DisplayText { get; init; } = string.Empty;
    public string CheckboxStatementText { get; init; } = string.Empty;
    /// <summary>
    /// True once DisplayText and CheckboxStatementText hold the statement as it was shown at
    /// signing time.
    /// </summary>
    public bool HasStatementSnapshot { get; init; }
    public IReadOnlyList<Guid> CheckedAreaIds { get; init; } = Array.Empty<Guid>();
    /// <summary>
    /// Taken in UTC at construction, unless the serializer or initializer supplies one.
    /// </summary>
    public DateTimeOffset ConfirmedAt { get; init; } = DateTimeOffset.UtcNow;
    public string DeviceId { get; init; } = string.Empty;
    public string DeviceName { get; init; } = string.Empty;
    /// <summary>
    /// The document (or template) revision the signer saw; empty for legacy captures.
    /// </summary>
    public string ExpectedDocumentRevision { get; init; } = string.Empty;
    /// <summary>
    /// The reservation held at the signing moment; null when none was captured.
    /// </summary>
    public TaskReservationCapture? ReservationClaim { get; init; }
}
