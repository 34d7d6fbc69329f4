/*
 * Records naming the setting that a history entry targets, plus a logo stored as base64 text.
 */
namespace LANBEVIA.Core.Models;

/// <summary>
/// Parts that are left out default to department 0, empty Guids and Signature kind.
/// </summary>
public sealed record SettingsHistoryTarget(
    SettingsHistoryKind Kind,
    int DepartmentId = 0,
    Guid DocumentId = default,
    Guid FieldId = default,
    SignatureAreaKind FieldKind = SignatureAreaKind.Signature);

public sealed record SettingsHistoryLogo(string FileName, string ImageBase64);
