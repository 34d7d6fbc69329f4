/*
 * Holds guided pairing values: a layout picked from screen size, a request whose device name and
 * credential stay out of JSON and text output, a parser turning typed endpoint and fingerprint
 * input into a manual PC selection, and result records.
 */
namespace LANBEVIA.App.Services;

using System;
using System.Linq;
using System.Net;
using System.Text.Json.Serialization;
using LANBEVIA.Core.Models;

public sealed record GuidedPairingLayout(int ContentColumns, int ActionRows, double TouchTarget)
{
    /// <summary>
    /// An 800 by 400 worksite screen gets two content columns, one action row and a touch target of
    /// 60. A 500 by 900 screen gets one column, two rows and 48. Non-finite sizes fall back to one
    /// column and two rows.
    /// </summary>
    public static GuidedPairingLayout Create(double width, double height, bool worksite)
    {
        var landscape = double.IsFinite(width) && double.IsFinite(height) &&
            width >= 640 && height >= 280 && width > height;
        var enough = double.IsFinite(width) && width >= 600;
        return new GuidedPairingLayout(
            landscape ? 2 : 1, enough ? 1 : 2, worksite ? 60d : 48d);
    }
}

public sealed record GuidedPairingRequest(
    Guid AttemptId, NearbyPcSelection Pc, GuidedPairingMethod Method,
    [property: JsonIgnore] string DeviceName,
    [property: JsonIgnore] string Credential)
{
    /// <summary>
    /// Replacing the generated ToString keeps DeviceName and Credential out of string output.
    /// </summary>
    public override string ToString() => "Guided pairing request";
}

public static class GuidedPairingManualPc
{
    public const NearbyPcSource ManualOrigin = NearbyPcSource.Manual;

    public static NearbyPcSelection Parse(
        string endpoint, string fingerprint, string displayName = "")
    {
        Uri target = null;
        var endpointValid = !string.IsNullOrEmpty(endpoint) && endpoint.Length <= 512 &&
            !endpoint.Any(c => char.IsControl(c) || char.IsWhiteSpace(c)) &&
            Uri.TryCreate("tcp://" + endpoint, UriKind.Absolute, out target) &&
            target.UserInfo == "" && target.AbsolutePath == "/" &&
            target.Query == "" && target.Fragment == "";
        if (!endpointValid || target.Port is < 1 or > 65535 ||
            !IPAddress.TryParse(target.IdnHost, out var address) ||
            !DnsSdNearbyPcProtocol.Usable(address) ||
            !DnsSdNearbyPcProtocol.Fingerprint(fingerprint) ||
            displayName == null || displayName.Any(char.IsControl) ||
            displayName.Length > 128)
        {
            return null;
        }
        // A blank display name falls back to the address text, and the fingerprint is stored
        // upper-cased.
        var name = string.IsNullOrWhiteSpace(displayName) ? address.ToString() : displayName.Trim();
        return new NearbyPcSelection(new NearbyPcHint(
            DnsSdNearbyPcProtocol.Endpoint(address, target.Port), name,
            fingerprint.ToUpperInvariant(), "", "", "manual-input", ManualOrigin));
    }
}

public sealed record GuidedPairingApproval(
    GuidedPairingApprovalStatus Status, string Endpoint, string PcName,
    string HubId, string CertificateFingerprint, string DeviceId,
    bool PinVerified, bool DeviceAuthenticated, bool DeviceApproved);

public sealed record GuidedPairingDocumentTarget(
    PublicationReadinessBinding Binding, string DisplayName);
