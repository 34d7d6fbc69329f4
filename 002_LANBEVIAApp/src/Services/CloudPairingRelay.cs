/*
 * Holds a pairing code and payload along with its creation and expiry times.
 */
namespace LANBEVIA.App.Services;

public sealed record CloudPairingRelay(string Code, string PairingPayload, DateTimeOffset CreatedAt, DateTimeOffset ExpiresAt);
