/*
 * Declares records used by the LAN sync transport. They describe an approved device with a
 * computed display name, a discovery result carrying the endpoint, pairing code and certificate
 * fingerprint, and the outcome of one connection-check step.
 */
using System.Buffers.Binary;
using System.Formats.Asn1;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;
using LANBEVIA.Core.Storage;

namespace LANBEVIA.App.Services;

public sealed record LanApprovedDevice(
    string DeviceId,
    string DeviceName,
    bool Approved,
    DateTimeOffset LastSeenAt,
    string DeviceKey = "",
    string? CustomerName = null)
{
    /// <summary>
    /// Left out of JSON. It uses the trimmed customer name first, then the device name, then the
    /// device id. For example, a blank customer name and the device name "Tablet" give "Tablet".
    /// </summary>
    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(CustomerName) ? (string.IsNullOrWhiteSpace(DeviceName) ? DeviceId : DeviceName) : CustomerName.Trim();
}

public sealed record LanDiscoveryResult(string Endpoint, string DeviceName, string PairingCode, string CertificateFingerprint = "");
public sealed record LanConnectionStepResult(LanConnectionCheck Check, LanConnectionCheckStatus Status, LanConnectionIssue Issue = LanConnectionIssue.None);
