/*
 * Immutable pair of a workspace root path and a device id.
 */
using LANBEVIA.Core.Services;
namespace LANBEVIA.App.Services;
public sealed record ReplacementPcCustomerResetIdentity(string WorkspaceRoot,string DeviceId);
