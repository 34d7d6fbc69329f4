/*
 * Three immutable records carrying Dropbox pairing data between a PC and a device. An invitation
 * carries PC identity, endpoint and a validity window. A request carries device identity and key.
 * A decision carries the approval outcome. All three share a Code field.
 */
using System;

namespace LANBEVIA.App.Services;

public sealed record DropboxPairingInvitation(
    string Code,
    string PcId,
    string PcName,
    string Endpoint,
    DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt);

public sealed record DropboxPairingRequest(string Code, string DeviceId, string DeviceName, string DeviceKey, DateTimeOffset RequestedAt);

public sealed record DropboxPairingDecision(string Code, string PcId, string DeviceId, string DeviceKey, bool Approved);
