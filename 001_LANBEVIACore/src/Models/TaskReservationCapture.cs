namespace LANBEVIA.Core.Models;

/// <summary>
/// 签名瞬间捕获的预约凭证快照。
/// </summary>
/// <param name="LeaseId">签名瞬间的结算凭证。</param>
/// <param name="Revision">签名瞬间的预约修订戳。</param>
/// <param name="PcCertificateFingerprint">签名瞬间本机 PC 证书指纹。</param>
/// <param name="CapturedOffline">签名时网络是否不可达。</param>
public sealed record TaskReservationCapture(
    Guid LeaseId,
    long Revision,
    string? PcCertificateFingerprint,
    bool CapturedOffline = false);
