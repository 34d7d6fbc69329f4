/*
 * Immutable record pairing a sync route name with its reason text.
 */
using System.Text.Json;

namespace LANBEVIA.App.Services;

public sealed record SmartSyncRoute(string Route, string Reason);
